/*
 * Data shapes for a saved activity-run draft and for a named approval flow that a draft can point
 * to through ApprovalFlowId. Status is read and written through RawJsonConverter rather than the
 * default string handling, and the last four draft properties carry display names next to the
 * stored ids.
 */
using System;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class Draft
    {
        public long Id { get; set; }
        public long UserId { get; set; }
        public string Name { get; set; }
        public long ActivityId { get; set; }
        public DraftType Type { get; set; }
        public double CreationTime { get; set; }
        public double ModificationTime { get; set; }
        public string Value { get; set; }
        [JsonConverter(typeof(RawJsonConverter))]
        public string Status { get; set; }
        public long? ApprovalFlowId { get; set; }
        public string Schema { get; set; } // Empty for default.

        public string UserFullName { get; set; } 
        public string ActivityName { get; set; }
        public string NextStage { get; set; }
        public string ExcelFileName { get; set; }

    }

    public class ApprovalFlow
    {
        public long Id { get; set; }
        public Guid UniqueId { get; set; }
        public string Name { get; set; }
        public string Info { get; set; }
    }
}
