/*
 * Parsed form of a connection's Info, whose flag WorkflowConnection.AutoStart reads.
 */
namespace PrilaNex.AppModel
{
    public class WorkflowConnectionInfo
    {
        public bool AutoStart { get; set; }
    }
}
