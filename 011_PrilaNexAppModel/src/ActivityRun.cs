/*
 * Describes one run of an activity. It holds ids, status, timing, run type and the parent,
 * checklist or activity link the run hangs off, then details copied from the activity, its inputs,
 * outputs, log entries, child-run counters and email records. The JSON string in Info is parsed on
 * demand by WorkflowActivityIndex as ActivityRunInfo. The Inputs setter marks inputs that carry no
 * value as using defaults. ReserializeInfos rewrites each input and output ParameterInfo string
 * through its typed info class.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class ActivityRun
    {
        public long Id { get; set; }
        public long ActivityId { get; set; }
        public long ActivityVersion { get; set; }
        public long UserId { get; set; }
        public ActivityRunStatus Status { get; set; }
        public long? LatestId { get; set; }
        public ActivityRunStatus? LatestStatus { get; set; }
        public Guid Server { get; set; }
        public double QueueTime { get; set; }
        public double? PickupTime { get; set; }
        public double? StartTime { get; set; }
        public double? EndTime { get; set; }
        public long? ParentRunId { get; set; }
        public long? ActivityLinkId { get; set; }
        public ActivityRunType RunType { get; set; }
        public long? ChecklistRunId { get; set; }
        /// <summary>
        /// Info is kept as a JSON string and goes through RawJsonConverter when this object is
        /// serialized; WorkflowActivityIndex reads it as ActivityRunInfo.
        /// </summary>
        [JsonConverter(typeof(RawJsonConverter))]
        public string Info { get; set; }
        public List<User> ApprovalUsers { get; set; }

        public long? DraftId { get; set; }

        /// <summary>
        /// Left out of JSON so it is not written next to Info. Each read parses Info again, so
        /// every access costs a full deserialize. A null or empty Info gives null, and so does Info
        /// text that deserializes to a null object.
        /// </summary>
        [JsonIgnore]
        public int? WorkflowActivityIndex
        {
            get
            {
                if (!String.IsNullOrEmpty(Info))
                {
                    ActivityRunInfo info = JsonConvert.DeserializeObject<ActivityRunInfo>(Info);
                    return info?.WorkflowActivityIndex;
                }
                return null;
            }
        }

        // activity details
        public long ChecklistId { get; set; }
        public string ChecklistName { get; set; }
        public string Schema { get; set; }
        public string UserFullName { get; set; }
        public string Name { get; set; }
        public ActivityType Type { get; set; }
        public string ProcedureName { get; set; }
        public Guid UniqueId { get; set; }
        public string Description { get; set; }
        public bool SingleRun { get; set; }
        public bool IsActive { get; set; }

        public ActivityLink[] ActivityLinks { get; set; }

        // results
        private ActivityRunInput[] _Inputs;
        public ActivityRunInput[] Inputs
        {
            get
            {
                return _Inputs;
            }
            // Storing the array also flags entries: an input with no preset, no file id and no
            // value gets UseDefault set to true. Flags are only ever set here, never cleared, so
            // an input that was already flagged stays flagged. A null array is stored and the loop
            // is skipped.
            set
            {
                _Inputs = value;
                if (_Inputs == null)
                {
                    return;
                }
                foreach (ActivityRunInput input in Inputs)
                {
                    if (!input.HasPresetValue && input.FileId == null && input.Value == null) // Value will be null unless it has been explicitly set!
                    {
                        input.UseDefault = true;
                    }
                }
            }
        }
        public ActivityRunOutput[] Outputs { get; set; }
        /// <summary>
        /// Round-trips each ParameterInfo string through ActivityInputInfo or ActivityOutputInfo
        /// and back, so the stored JSON takes whatever shape those types serialize to. A null
        /// Inputs or Outputs array is skipped, and each entry is rebuilt from its own string only.
        /// </summary>
        public void ReserializeInfos()
        {
            if (Inputs != null)
            {
                foreach (ActivityRunInput input in Inputs)
                {
                    input.ParameterInfo = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<ActivityInputInfo>(input.ParameterInfo));
                }
            }
            if (Outputs != null)
            {
                foreach (ActivityRunOutput output in Outputs)
                {
                    output.ParameterInfo = JsonConvert.SerializeObject(JsonConvert.DeserializeObject<ActivityOutputInfo>(output.ParameterInfo));
                }
            }
        }

        public ActivityRunLogEntry[] LogEntries { get; set; }

        // counters for child runs
        public int SuccessfulChildRuns { get; set; }
        public int FailedChildRuns { get; set; }
        public int RunningChildRuns { get; set; }
        public double? MaxChildRunEndTime { get; set; }
        public Dictionary<long, ActivityRunStatus> ChildStatuses { get; set; }
        public bool CanPurge { get; set; }

        public double MemoryCost { get; set; }

        public Activity Activity { get; set; } // populated only on ActivityRun cache.


        public Dictionary<string, string> StoredFileNames { get; set; }

        public TableViewInfo AnalysisDataSource { get; set; }
        public ProcInfo ProcedureInfo { get; set; }
        public TableDefinition AnalysisTableDefinition { get; set; }

        public EmailRetryRecord EmailRetryRecord { get; set; }
        public SentEmail[] SentEmails { get; set; }

        public List<ActivityRun> WorkflowActivityRuns { get; set; }
    }
}
