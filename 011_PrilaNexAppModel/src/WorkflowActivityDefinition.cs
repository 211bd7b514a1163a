/*
 * An activity entry keyed by unique id and index, with raw Info text.
 */
using System;

namespace PrilaNex.AppModel
{
    public class WorkflowActivityDefinition
    {
        public Guid ActivityUniqueId { get; set; }

        public int Index { get; set; }

        public string Info { get; set; }
    }
}
