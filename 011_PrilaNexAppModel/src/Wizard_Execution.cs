/*
 * Records that tie a checklist to its activities and inputs. ChecklistActivity places an activity
 * at an Order, ChecklistInput names a checklist-level input, and ChecklistInputMapping links that
 * input's InputId to a named input of one activity. ChecklistRun and ChecklistRunDetails describe
 * one execution, the latter with queue and end times, status, user and input values.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    public class ChecklistActivity
    {
        public long ChecklistId { get; set; }
        public long ActivityId { get; set; }
        public int Order { get; set; }

        public Activity Activity { get; set; }
    }

    public class ChecklistInput
    {
        public long ChecklistId { get; set; }
        public long InputId { get; set; } // Local index
        public string InputName { get; set; }
        public long Order { get; set; }

        /// <summary>
        /// A single checklist input can feed several activity inputs, which is why this is a list.
        /// </summary>
        public List<ActivityInput> ActivityInputs { get; set; }
    }

    public class ChecklistInputMapping
    {
        public long ChecklistId { get; set; }
        public long InputId { get; set; } // Local index
        public long ActivityId { get; set; }
        public string ActivityInputName { get; set; }
    }

    public class ChecklistRun
    {
        public long Id { get; set; }
        public bool IsWorkflow { get; set; }
        public long ChecklistId { get; set; }
        public Checklist Checklist { get; set; }
        public List<ActivityRun> ActivityRuns { get; set; }
    }

    public class ChecklistRunDetails
    {
        public bool IsWorkflow { get; set; }
        public long Id { get; set; }
        public double QueueTime { get; set; }
        /// <summary>
        /// EndTime is nullable, so a run with no end time leaves it null.
        /// </summary>
        public double? EndTime { get; set; }
        public ActivityRunStatus Status { get; set; }
        public long UserId { get; set; }
        public string UserFullName { get; set; }
        public List<ActivityRunInput> Inputs { get; set; }
    }
}
