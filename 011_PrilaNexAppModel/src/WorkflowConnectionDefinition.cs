/*
 * Connection between two activities given by unique id and index, plus raw Info, as used in a
 * WorkflowDefinition.
 */
using System;

namespace PrilaNex.AppModel
{
    public class WorkflowConnectionDefinition
    {
        public Guid FromActivityUniqueId { get; set; }

        public int FromActivityIndex { get; set; }

        public Guid ToActivityUniqueId { get; set; }

        public int ToActivityIndex { get; set; }

        public string Info { get; set; }
    }
}
