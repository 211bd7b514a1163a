/*
 * Reports how publishing one activity would affect an environment: whether publishing is allowed,
 * the impact type and the list of changes. It also holds the local and environment ids, versions
 * and publish times, any of which may be null.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class ActivityPublishImpact
    {
        public string Name { get; set; }
        public string EnvActivityName { get; set; }
        public bool AllowedToPublish { get; set; }

        public double? LocalPublishTime { get; set; }
        public long? LocalActivityVersion { get; set; }

        public ActivityPublishImpactType ImpactType { get; set; }

        public List<ActivityChangeItem> Changes { get; set; }
        public long? EnvActivityId { get; set; }
        public long? EnvActivityVersion { get; set; }
        public double? EnvPublishTime { get; set; }
    }

}
