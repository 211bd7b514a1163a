/*
 * Pairs an activity link id with an activity run id, and adds that run's output transforms and
 * inputs.
 */
namespace PrilaNex.AppModel.Api
{
    public class ActivityLinkRunInfo
    {
        public long ActivityLinkId { get; set; }
        public long ActivityRunId { get; set; }
        public ActivityOutputTransform[] OutputTransforms { get; set; }
        public ActivityRunInput[] Inputs { get; set; }
    }
}
