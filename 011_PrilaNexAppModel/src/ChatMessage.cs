/*
 * Carries chat messages in two shapes. ChatMessage holds thread, scope, urgency, mentions, title
 * and the sender's name and email. RawChatMessage holds only id, sender, creation time and
 * content. In both, Content is a JSON string passed through RawJsonConverter during serialization.
 */
using Newtonsoft.Json;
using System;

namespace PrilaNex.AppModel
{
    public class ChatMessage
    {
        public long ThreadId { get; set; }
        public long MsgId { get; set; }
        public long UserId { get; set; }
        public DateTime Created { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string Content { get; set; }

        public string Mentions { get; set; }

        public bool Urgent { get; set; }

        public long ScopeId { get; set; }

        public string UniquePath { get; set; }
        public string Title { get; set; }


        public string UserFullName { get; set; }
        public string Email { get; set; }
    }

    public class RawChatMessage
    {
        public long MsgId { get; set; }
        public long UserId { get; set; }
        public DateTime Created { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string Content { get; set; }
    }
}
