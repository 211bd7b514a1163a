/*
 * Holds the optional run metadata that ActivityRun keeps as JSON in its Info string. Every member
 * is left out when serialized while it holds its default value. For the nullable members that
 * default is null; for ApprovalFlowStatus it is the enum's zero value.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ActivityRunInfo
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ActivityRunType? OriginalRunType { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public int? WorkflowActivityIndex { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public ApprovalFlowStatus ApprovalFlowStatus { get; set; }


        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool? GenerateDiagnostics { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public long? DiagnosticsFileId { get; set; }
    }
}
