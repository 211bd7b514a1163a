/*
 * Per-user, per-thread status: a notification level plus ReadId and DismissedId, either of which
 * may be null when unset.
 */
namespace PrilaNex.AppModel
{
    public class ChatThreadUserStatus
    {
        public long ThreadId { get; set; }
        public long UserId { get; set; }
        public long? ReadId { get; set; }
        public long? DismissedId { get; set; }
        public ChatNotificationLevel Notifications { get; set; }
    }
}
