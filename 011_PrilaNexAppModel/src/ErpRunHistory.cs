/*
 * Query shapes for run history. ActivityRunHistoryQuery filters one activity's runs by users, a
 * queue-time window, statuses, draft types, versions and input or output conditions, bounded by
 * PrevRunId and NextRunId. RunHistoryDownloadQuery wraps one of these and selects which parameters
 * and folders to export. ChecklistRunHistoryQuery is the checklist counterpart.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class RunHistoryDownloadQuery
    {
        public ActivityRunHistoryQuery RunQuery { get; set; }
        public bool AllInputs { get; set; }
        public bool AllOutputs { get; set; }
        public long[] InputParameters { get; set; }
        public long[] OutputParameters { get; set; }
        public string[] FolderStr { get; set; }
    }

    public class ActivityRunHistoryQuery
    {
        public long? ActivityId { get; set; }
        public int ApproxRows { get; set; }
        public long[] UserIds { get; set; }
        /// <summary>
        /// Both bounds are nullable, so either end of the queue-time window can be left open.
        /// </summary>
        public double? QueueTimeMin { get; set; }
        public double? QueueTimeMax { get; set; }
        public ActivityRunStatus[] Statuses { get; set; }
        public DraftType[] DraftFilter { get; set; }
        public long? PrevRunId{ get; set; }
        public long? NextRunId { get; set; }
        public bool AllowFallback { get; set; }
        public string RunIdType { get; set; }
        public long? LinkId { get; set; }
        /// <summary>
        /// The filter conditions are untyped objects, so their shape is set by whatever code reads
        /// them.
        /// </summary>
        public object[] InputFilterConditions { get; set; }
        public object[] OutputFilterConditions { get; set; }
        public int[] Versions { get; set; }
    }

    public class ChecklistRunHistoryQuery
    {
        public long ChecklistId { get; set; }
        public int ApproxRows { get; set; }
        public bool FetchWorkflowRuns { get; set; }
        public long[] UserIds { get; set; }
        public double? QueueTimeMin { get; set; }
        public double? QueueTimeMax { get; set; }
        public ActivityRunStatus[] Statuses { get; set; }
        public long? PrevRunId { get; set; }
        public long? NextRunId { get; set; }
    }
}
