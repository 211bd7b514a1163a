/*
 * Ties a user to a chat scope, with a flag marking that membership closed.
 */
namespace PrilaNex.AppModel
{
    public class ChatScopeUser
    {
        public long UserId { get; set; }
        public long ScopeId { get; set; }
        public bool Closed { get; set; }
    }
}
