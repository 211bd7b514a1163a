/*
 * Ties a role name to a chat scope, with a flag marking that membership closed.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ChatScopeRole
    {
        public string RoleName { get; set; }
        public long ScopeId { get; set; }
        public bool Closed { get; set; }
    }
}
