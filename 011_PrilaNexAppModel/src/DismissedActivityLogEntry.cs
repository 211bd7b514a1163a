/*
 * Records that one user dismissed one log entry of an activity run.
 */
namespace PrilaNex.AppModel
{
    public class DismissedActivityLogEntry
    {
        public long ActivityRunId { get; set; }
        public long LogEntryId { get; set; }
        public long UserId { get; set; }
    }
}
