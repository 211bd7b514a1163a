/*
 * Bundles what an internal activity run needs: the activity's ids and version, the user, a file
 * name, the inputs, and which input and column changed, if any. It also carries the activity type
 * and optional analysis and procedure details.
 */
using System;

namespace PrilaNex.AppModel
{
    public class InternalActivityRunInfo
    {
        public long ActivityId { get; set; }
        public Guid ActivityUniqueId { get; set; }
        public long ActivityVersion { get; set; }
        public long UserId { get; set; }
        public string FileName { get; set; }
        public ActivityRunInput[] Inputs { get; set; }
        public int? ChangedInputIndex { get; set; }
        public int? ChangedInputColumn { get; set; }
        public ActivityType Type { get; set; }

        public TableViewInfo AnalysisDataSource { get; set; }
        public TableDefinition AnalysisTableDefinition { get; set; }
        public ProcInfo ProcedureInfo { get; set; }
    }
}
