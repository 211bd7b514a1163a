/*
 * Stores one user's notification level for one chat scope.
 */
namespace PrilaNex.AppModel
{
    public class ChatScopeUserStatus
    {
        public long ScopeId { get; set; }
        public long UserId { get; set; }
        public ChatNotificationLevel Notifications { get; set; }
    }
}
