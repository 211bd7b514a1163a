/*
 * Links two activities in a workflow version by id and index, and adds derived read-only views
 * that are kept out of JSON.
 */
using Newtonsoft.Json;
using System;

namespace PrilaNex.AppModel
{
    public class WorkflowConnection
    {
        public long WorkflowId { get; set; }
        public long WorkflowVersion { get; set; }
        public int Index { get; set; }
        public long FromActivityId { get; set; }
        public int FromActivityIndex { get; set; }
        public long ToActivityId { get; set; }
        public int ToActivityIndex { get; set; }

        [JsonIgnore]
        public (long Id, int Index) SourceActivity { get => (FromActivityId, FromActivityIndex); }
        [JsonIgnore]
        public (long Id, int Index) TargetActivity { get => (ToActivityId, ToActivityIndex); }

        [JsonIgnore]
        public bool AutoStart
        {
            // False when Info is null or empty; otherwise Info is deserialized on every read and
            // its AutoStart flag is returned.
            get => !string.IsNullOrEmpty(Info) && JsonConvert.DeserializeObject<WorkflowConnectionInfo>(Info).AutoStart;
        }

        public string Info { get; set; }
    }
}
