/*
 * Links an activity and a user to a schedule stored as text.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ActivitySchedule
    {
        public long   ActivityId { get; set; }
        public long   UserId     { get; set; }
        public string Schedule   { get; set; }
    }
}
