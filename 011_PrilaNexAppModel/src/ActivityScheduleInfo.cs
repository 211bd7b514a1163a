/*
 * Settings holder: schedule type, time of day, retry interval and retry count.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ActivityScheduleInfo
    {
        public string ScheduleType { get; set; }
        public double TimeOfDay { get; set; }
        public long RetryInterval { get; set; }
        public long RetryCount { get; set; }
    }
}
