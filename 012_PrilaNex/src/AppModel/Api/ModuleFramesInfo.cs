/*
 * Holds bookmarks and recent entries as JSON text, and each is serialized through
 * RawJsonConverter.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel.Api
{
    public class ModuleFramesInfo
    {
        [JsonConverter(typeof(PrilaNex.AppModel.RawJsonConverter))]
        public string Bookmarks { get; set; }

        [JsonConverter(typeof(PrilaNex.AppModel.RawJsonConverter))]
        public string Recent { get; set; }
    }
}
