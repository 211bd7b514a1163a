/*
 * Bundles a workflow, its definition and a change description into one request.
 */
namespace PrilaNex.AppModel
{
    public class CreateWorkflowRequest
    {
        public Workflow Workflow { get; set; }
        public string ChangeDescription { get; set; }
        public WorkflowDefinition WorkflowDefinition { get; set; }
    }
}
