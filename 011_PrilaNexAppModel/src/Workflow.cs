/*
 * Extends Activity with a workflow's graph: activities, connections, parameter mappings, loaded
 * activity details, a raw JSON Info string and an optional checklist link.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class Workflow : Activity
    {
        [JsonConverter(typeof(RawJsonConverter))]
        public string Info { get; set; }

        public List<WorkflowActivity> Activities { get; set; }
        public List<WorkflowConnection> Connections { get; set; }
        public List<WorkflowParameterMapping> ParameterMappings { get; set; }
        public List<Activity> ActivitiesDetails { get; set; }

        public long? ChecklistId { get; set; }
    }
}
