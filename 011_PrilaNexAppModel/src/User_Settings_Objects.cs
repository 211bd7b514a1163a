/*
 * Setting records and the fixed names they are stored under. Names with the Temp. prefix sit next
 * to persistent ones, and ActivityRunDraft builds a separate name for each activity.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class ConfigurationEntry
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public static class UserSettingNames
    {
        public const string TempActivityRun = "Temp.ActivityRun";
        public const string TempValroRixProjectInfo = "Temp.CK_Project";
        public const string TempEnvAuthTokens = "Temp.EnvAuthTokens";
        
        public const string FramesState = "Frames";
        public const string RecentUrls = "RecentUrls";
        public const string Bookmarks = "Bookmarks";
        
        public const string PasswordResetAttempts = "PswdResets";
        public const string ApiKey = "ApiKey";

        public static string ActivityRunDraft(long activityId)
        {
            // Format 0 writes the id as a plain integer, so 42 gives Drafts.ActivityRun.42 and -42
            // keeps its sign.
            return $"Drafts.ActivityRun.{activityId:0}";
        }
    }

    /// <summary>
    /// ApiKey.FromUserSetting reads Key, Value and Time from this record.
    /// </summary>
    public class UserSetting
    {
        public long UserId { get; set; }
        public string Name { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public double Time { get; set; }
    }
}
