/*
 * Records for the maker-checker flow: each stage lists the roles allowed to act, and a status
 * holds the next stage's name plus one item per approve or reject, appended in order.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class MakerCheckerStage
    {
        public string Name { get; set; }
        public string[] Roles { get; set; }
    }
    #region Execution Objects
    public class ApprovalFlowStatus
    {
        public string NextStageName { get; set; }
        public ApprovalFlowStatusItem[] Items { get; set; }
    }

    public class ApprovalFlowStatusItem
    {
        public long UserId { get; set; }
        public double Time { get; set; }
        public string Comment { get; set; }
        public bool Approved { get; set; }
    }
    #endregion
}
