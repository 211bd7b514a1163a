/*
 * Implements approval rules as a polymorphic flow chosen by FlowType. The converter attribute
 * points deserialization at the FlowType property and the Create factory, which maps only
 * MakerChecker and throws for any other type. Callers ask a Can method whether a user may act on
 * an ApprovalFlowStatus, then call Approve or Reject, which append an item and move NextStageName.
 * CanApprove and CanReject return null when the status names no known stage, meaning no stage
 * remains to act on.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel
{
    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ApprovalFlowInfo, ApprovalFlowType>), "FlowType", "Create")]
    public abstract class ApprovalFlowInfo
    {
        /// <summary>
        /// Order = int.MinValue makes FlowType the first property written, ahead of subclass
        /// properties such as Stages.
        /// </summary>
        [JsonProperty(Order = int.MinValue)]
        public readonly ApprovalFlowType FlowType;

        public ApprovalFlowInfo(ApprovalFlowType flowType)
        {
            FlowType = flowType;
        }

        public static ApprovalFlowInfo Create(ApprovalFlowType flowType)
        {
            switch (flowType)
            {
                case ApprovalFlowType.MakerChecker: return new MakerCheckerInfo();
                default:throw new NotImplementedException();
            }
        }

        // StageSetup
        public abstract bool? CanApprove(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin);
        public abstract void Approve(ApprovalFlowStatus status, long userId, string comment, double time);
        public abstract bool? CanReject(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin);
        public abstract void Reject(ApprovalFlowStatus status, long userId, string comment, double time);
        public abstract bool? CanEdit(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin);
    }

    public class MakerCheckerInfo : ApprovalFlowInfo
    {
        public MakerCheckerInfo() : base(ApprovalFlowType.MakerChecker)
        {
        }
        public MakerCheckerStage[] Stages { get; set; }

        /// <summary>
        /// With no status or no items, the first stage's roles decide. Otherwise the latest
        /// rejection splits the history, and a non-admin who appears in any later item is refused.
        /// Example: items [A approve, B reject, C approve] give lastRejectorIndex 1, so only C is
        /// compared with userId.
        /// </summary>
        public override bool? CanApprove(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin)
        {
            if (status == null || (status.Items?.Length ?? 0) == 0)
                return roles.Overlaps(Stages[0].Roles) || isUserAdmin;
            int lastRejectorIndex = Comparisons.LastIndexOf(status.Items, s => !s.Approved);
            if (status.Items.Skip(lastRejectorIndex + 1).Any(i => i.UserId == userId) && !isUserAdmin)
                return false; // Rejector can't approve again
            var stage = Stages.FirstOrDefault(s => s.Name.EqualsI(status.NextStageName));
            if (stage != null)
                return roles.Overlaps(stage.Roles) || isUserAdmin;
            // No stage, its applied
            return null;
        }

        /// <summary>
        /// A user may reject when their roles overlap any stage up to and including the next one,
        /// so earlier-stage roles keep this right. Example: with stages [Maker, Checker, Final] and
        /// NextStageName Checker, stageIndex is 1, so Maker or Checker roles qualify. status is
        /// used without a null check.
        /// </summary>
        public override bool? CanReject(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin)
        {
            var stageIndex = Comparisons.IndexOf(Stages, s => s.Name.EqualsI(status.NextStageName));
            if (stageIndex < 0)
                return null;
            return Stages.Take(stageIndex + 1).Any(s => roles.Overlaps(s.Roles)) || isUserAdmin;
        }

        /// <summary>
        /// The first approval creates the item array and moves straight to Stages[1], so this path
        /// needs at least two stages. Later approvals copy the items into an array one longer and
        /// advance past NextStageName. Example: with three stages and NextStageName equal to
        /// Stages[2].Name, the index becomes 3, so NextStageName becomes null.
        /// </summary>
        public override void Approve(ApprovalFlowStatus status, long userId, string comment, double time)
        {
            var item = new ApprovalFlowStatusItem()
            {
                Approved = true,
                UserId = userId,
                Comment = comment,
                Time = time
            };
            if ((status.Items?.Length ?? 0) == 0)
            {
                status.Items = new[]{item};
                status.NextStageName = Stages[1].Name;
                return;
            }
            var nextStageIndex = Comparisons.IndexOf(Stages, s => s.Name == status.NextStageName) + 1;
            var nItems = new ApprovalFlowStatusItem[status.Items.Length + 1];
            status.Items.CopyTo(nItems, 0);
            nItems[status.Items.Length] = item;
            status.Items = nItems;
            status.NextStageName = nextStageIndex < Stages.Length ? Stages[nextStageIndex].Name : null;
        }

        /// <summary>
        /// Appends a rejection and sends the flow back to the first stage, which also makes CanEdit
        /// return true. status.Items must be non-null here, unlike in Approve.
        /// </summary>
        public override void Reject(ApprovalFlowStatus status, long userId, string comment, double time)
        {
            var item = new ApprovalFlowStatusItem()
            {
                Approved = false,
                UserId = userId,
                Comment = comment,
                Time = time
            };
            var nItems = new ApprovalFlowStatusItem[status.Items.Length + 1];
            status.Items.CopyTo(nItems, 0);
            nItems[status.Items.Length] = item;
            status.Items = nItems;
            status.NextStageName = Stages[0].Name;
        }

        /// <summary>
        /// Editing is allowed only while NextStageName equals the first stage's name, as after a
        /// rejection. The user, roles and admin flag are not consulted.
        /// </summary>
        public override bool? CanEdit(ApprovalFlowStatus status, long userId, HashSet<string> roles, bool isUserAdmin)
        {
            return status.NextStageName == Stages[0].Name;
        }
    }
}
