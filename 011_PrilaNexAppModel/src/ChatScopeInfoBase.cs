/*
 * Lists the user ids and role names that a chat scope covers; TopicChatScopeInfo adds nothing to
 * this shape.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ChatScopeInfoBase
    {
        public long[] UserIds { get; set; }
        public string[] Roles { get; set; }
    }

    public class TopicChatScopeInfo : ChatScopeInfoBase
    {
    }
}
