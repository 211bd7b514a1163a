/*
 * Workflow-level option holding a single flag, CancelOnAnyFailure.
 */
namespace PrilaNex.AppModel
{
    public class WorkflowInfo
    {
        public bool CancelOnAnyFailure { get; set; }
    }
}
