/*
 * Holds a draft activity link: its content, an output name with an optional row, and the run it
 * came from.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;

namespace PrilaNex.AppModel.Api
{
    public class ActivityLinkDraft
    {
        [JsonConverter(typeof(PrilaNex.AppModel.RawJsonConverter))]
        public string LinkContent { get; set; }
        public string OutputName { get; set; }
        public int? OutputRow { get; set; }
        public ActivityRun SourceRun { get; set; }
    }
}
