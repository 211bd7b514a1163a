/*
 * Stores a user's overall chat notification level, with no scope or thread attached.
 */
namespace PrilaNex.AppModel
{
    public class ChatUserStatus
    {
        public long UserId { get; set; }
        public ChatNotificationLevel Notifications { get; set; }
    }
}
