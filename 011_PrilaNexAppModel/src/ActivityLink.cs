/*
 * Holds one link from an activity to another: both ids, optional loaded Activity objects for each
 * side, the linked activity's name and version, a LinkInfo string, a link name and the link's most
 * recent run.
 */
namespace PrilaNex.AppModel
{
    public class ActivityLink
    {
        public long Id { get; set; }
        public long ActivityId { get; set; }
        public long LinkedActivityId { get; set; }
        public string LinkInfo { get; set; }
        public Activity Activity { get; set; }
        public Activity LinkedActivity { get; set; }
        public string LinkedActivityName { get; set; }
        public long LinkedActivityVersion { get; set; }
        public string Name { get; set; }
        public ActivityRun LastRun { get; set; }
    }
}
