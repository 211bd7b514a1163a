/*
 * Wraps the key/value map from a token endpoint's reply to a refresh request and reads the access
 * token, refresh token and expiry from it. A reply counts as successful when it has an
 * access_token entry. The expiry is the current clock plus the expires_in value. ToString
 * serializes the whole map back to JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using PrilaNex.Utils;

namespace PrilaNex.AppModel.OAuth2
{
    public class OAuth2RefreshTokenResponse
    {
        Dictionary<string, object> values;

        public OAuth2RefreshTokenResponse(
            Dictionary<string, object> values
        )
        {
            this.values = values;
        }

        public bool IsSuccessful()
        {
            return values.ContainsKey("access_token");
        }

        public DateTime GetExpiryUtc()
        {
            DateTime issued = DateTime.UtcNow;

            object expires_in;
            // expires_in may be a whole number, a floating value or text, depending on how the
            // JSON was deserialized. For example, 3600 read at 12:00:00 UTC gives 13:00:00. A
            // missing key or any other value type leaves the result at the current time.
            if (values.TryGetValue("expires_in", out expires_in))
            {
                if (expires_in is Int64)
                {
                    Int64 val = (Int64)expires_in;
                    issued = issued.AddSeconds(val);
                }
                else if (expires_in is Double)
                {
                    Double val = (Double)expires_in;
                    issued = issued.AddSeconds(val);
                }
                else if (expires_in is string)
                {
                    string val = (string)expires_in;
                    issued = issued.AddSeconds(Double.Parse(val));
                }
            }

            return issued;
        }

        public string GetAccessToken()
        {
            return values.GetValueOrDefault("access_token") as string;
        }

        public string GetRefreshToken()
        {
            return values.GetValueOrDefault("refresh_token") as string;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(values);
        }
    }
}
