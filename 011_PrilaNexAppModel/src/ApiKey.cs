/*
 * Converts between a stored user setting and an API key. The setting's Value holds JSON with only
 * the hashed secret, while Key and CreationTime come from the setting's own Key and Time.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using System.Security.Cryptography;
using PrilaNex.AppModel;

namespace PrilaNex.AppModel
{
    public class ApiKey
    {
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Key { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string HashedSecret { get; set; }
        public double CreationTime { get; set; }

        public static ApiKey FromUserSetting(UserSetting setting, bool dropSecret)
        {
            var apiKey = JsonConvert.DeserializeObject<ApiKey>(setting.Value);
            apiKey.Key = setting.Key;
            apiKey.CreationTime = setting.Time;
            // When dropSecret is set the hash is cleared; because of the Ignore handling, a null
            // HashedSecret is then left out of any JSON written from this object.
            if (dropSecret)
                apiKey.HashedSecret = null;
            return apiKey;
        }

        public string ToSettingValue()
        {
            return JsonConvert.SerializeObject(new { HashedSecret });
        }
    }
}
