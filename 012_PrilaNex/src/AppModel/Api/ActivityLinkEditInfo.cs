/*
 * Bundles an activity link with its activity and the linked activity, for editing.
 */
namespace PrilaNex.AppModel.Api
{
    public class ActivityLinkEditInfo
    {
        public ActivityLink ActivityLink { get; set; }
        public Activity Activity { get; set; }
        public Activity LinkedActivity { get; set; }
    }
}
