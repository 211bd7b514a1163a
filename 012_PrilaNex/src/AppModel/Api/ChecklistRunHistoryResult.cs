/*
 * Returns a checklist together with the details of each of its runs.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class ChecklistRunHistoryResult
    {
        public Checklist Checklist { get; set; }
        public List<ChecklistRunDetails> Runs { get; set; }
    }
}
