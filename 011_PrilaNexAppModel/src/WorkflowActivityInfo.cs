/*
 * Display name and integer X and Y position of an activity.
 */
namespace PrilaNex.AppModel
{
    public class WorkflowActivityInfo
    {
        public string DisplayName { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
    }
}
