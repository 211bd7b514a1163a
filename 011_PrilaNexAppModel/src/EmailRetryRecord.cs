namespace PrilaNex.AppModel
{
    /// <summary>
    /// Bookkeeping for retrying an activity run's email; one record per activity run, keyed by
    /// ActivityRunId.
    /// </summary>
    public class EmailRetryRecord
    {
        /// <summary>
        /// ID of the activity run that this retry record is for
        /// </summary>
        public long ActivityRunId { get; set; }

        /// <summary>
        /// Number of failed attempts to date for this activity run
        /// </summary>
        public int FailedAttempts { get; set; }

        /// <summary>
        /// Time that the next attempt should take place
        /// </summary>
        public double NextAttemptTime { get; set; }

        /// <summary>
        /// Interval between attempts.
        /// </summary>
        public double AttemptInterval { get; set; }
    }
}
