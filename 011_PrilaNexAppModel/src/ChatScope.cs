/*
 * One chat scope, known by Id and UniquePath, with a type, a JSON Info string passed through
 * RawJsonConverter, and a closed flag.
 */
using Newtonsoft.Json;
using System;

namespace PrilaNex.AppModel
{
    public class ChatScope
    {
        public long Id { get; set; }

        public string UniquePath { get; set; }
        public ChatScopeType Type { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string Info { get; set; }

        public bool Closed { get; set; }
    }
}
