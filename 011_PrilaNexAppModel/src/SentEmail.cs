/*
 * Records one email sent for an activity run: its config, subject, recipients and reply address, a
 * retain flag and retry limit, message key, optional file, status, send time and any error
 * message.
 */
namespace PrilaNex.AppModel
{
    public class SentEmail
    {
        public int ActivityRunId { get; set; }
        public long Id { get; set; }
        public string Config { get; set; }
        public string Subject { get; set; }
        public string To { get; set; }
        public string ReplyTo { get; set; }
        public bool Retain { get; set; }
        public double MaxRetryTime { get; set; }
        public string MessageKey { get; set; }
        public long? FileId { get; set; }
        public SentEmailStatus Status { get; set; }
        public double? SentTime { get; set; }
        public string ErrorMessage { get; set; }
    }
}
