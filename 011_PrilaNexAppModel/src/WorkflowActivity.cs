/*
 * One activity placed in a workflow version, identified by activity id and index, with raw Info.
 */
using System;

namespace PrilaNex.AppModel
{
    public class WorkflowActivity
    {
        public long WorkflowId { get; set; }
        public long WorkflowVersion { get; set; }
        public long ActivityId { get; set; }
        public int Index { get; set; }
        public string Info { get; set; }
    }
}
