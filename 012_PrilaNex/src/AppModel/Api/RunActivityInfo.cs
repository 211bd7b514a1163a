using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel.Api
{
    /// <summary>
    /// Request to run one activity version with the given inputs, optionally saving the result as a
    /// draft.
    /// </summary>
    public class RunActivityInfo
    {
        public Guid? UniqueId { get; set; }
        public long ActivityId { get; set; }
        public long ActivityVersion { get; set; }
        public ActivityRunInput[] Inputs { get; set; }
        public long? DraftId { get; set; }
        public string NewDraftName { get; set; }
        public string Comment { get; set; }
        public DraftType? DraftType { get; set; }
        public bool SkipRun { get; set; }
        /// <summary>
        /// Together with ChangedInputRow and ChangedInputColumn, identifies the single input cell
        /// whose edit triggered this run.
        /// </summary>
        public int? ChangedInputIndex { get; set; }
        public int? ChangedInputRow { get; set; }
        public int? ChangedInputColumn { get; set; }
        public string ClickedWidgetName { get; set; }
        public bool WaitForCompletion { get; set; }
        /// <summary>
        /// WorkflowRunId and WorkflowActivityIndex place this run inside a workflow run when it is
        /// part of one.
        /// </summary>
        public long? WorkflowRunId { get; set; }
        public int? WorkflowActivityIndex { get; set; }
        public long? LinkId { get; set; }
        public bool GenerateDiagnostics { get; set; }

        /// <summary>
        /// A map from activity input label (exactly or normalized case insensitively) to stored request file name
        /// Only used for log versions of queries -- not to be used when the query is actually run
        /// </summary>
        public Dictionary<string, string> StoredFileNames { get; set; }
    }
}
