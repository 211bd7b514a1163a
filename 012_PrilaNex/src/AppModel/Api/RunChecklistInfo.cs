/*
 * Requests a checklist run for a given workflow id and version, with its inputs.
 */
namespace PrilaNex.AppModel.Api
{
    public class RunChecklistInfo
    {
        public long ChecklistId { get; set; }
        public long WorkflowId { get; set; }
        public long WorkflowVersion { get; set; }
        public ActivityRunInput[] Inputs { get; set; }
    }
}
