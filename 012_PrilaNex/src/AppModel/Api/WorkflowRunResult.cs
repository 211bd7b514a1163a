/*
 * Returns a workflow together with its activity runs and the log entries for them.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class WorkflowRunResult
    {
        public Workflow Workflow { get; set; }
        public List<ActivityRun> ActivityRuns { get; set; }
        public List<ActivityRunLogEntry> LogEntries { get; set; }
    }
}
