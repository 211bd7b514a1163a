/*
 * Data shape for a checklist: its definition fields, an optional linked workflow (id, version and
 * loaded object), a summary of its last run, and lists of activities and inputs. It has no
 * behaviour, so callers fill and read the properties directly.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class Checklist
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Schema { get; set; }
        public string Group { get; set; }
        public int Order { get; set; }
        public string Description { get; set; }
        public long? WorkflowId { get; set; }
        public Guid UniqueId { get; set; }

        public Activity Workflow { get; set; }

        public long? WorkflowVersion { get; set; }
        public long LastRunId { get; set; }
        public bool IsLastRunWorkflow { get; set; }
        public double LastRunQueueTime { get; set; }
        /// <summary>
        /// Pickup, start and end times are nullable and may be absent, while the queue time always
        /// holds a value.
        /// </summary>
        public double? LastRunPickupTime { get; set; }
        public double? LastRunStartTime { get; set; }
        public double? LastRunEndTime { get; set; }
        public ActivityRunStatus LastRunStatus { get; set; }
        public long LastRunUserId { get; set; }
        public string LastRunUserFullName { get; set; }

        public List<Activity> Activities { get; set; }

        public List<ChecklistInput> Inputs { get; set; }
        public List<ActivityInput> UnmappedInputs { get; set; }
    }
}
