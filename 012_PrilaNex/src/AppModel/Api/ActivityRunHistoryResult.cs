/*
 * Returns an activity together with a list of its runs.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class ActivityRunHistoryResult
    {
        public Activity Activity { get; set; }
        public List<ActivityRun> Runs { get; set; }
    }
}
