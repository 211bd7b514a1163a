/*
 * Workflow graph whose activities and connections refer to activities by unique id and index, plus
 * parameter mappings and a checklist-active flag.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class WorkflowDefinition
    {
        public List<WorkflowActivityDefinition> Activities { get; set; }
        public List<WorkflowConnectionDefinition> Connections { get; set; }
        public List<WorkflowParameterMappingDefinition> ParameterMappings { get; set; }

        public bool IsChecklistActive { get; set; }
    }
}
