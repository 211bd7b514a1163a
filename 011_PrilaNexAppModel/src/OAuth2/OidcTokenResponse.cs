/*
 * Holds an OpenID Connect token endpoint reply and reads from it the user identity, profile
 * claims, tokens and expiry, as an IAuthResponse. The constructor takes the raw values map and the
 * OAuth2Info settings. ValidateAsync must run before any id-token claim is read, because it alone
 * sets idToken through info.ValidateTokenAsync. Profile getters map claim names configured in info
 * to values from the id token. A name with an access_token. prefix reads from the access token
 * instead, which is parsed as a JWT lazily and at most once.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrilaNex.Utils;
namespace PrilaNex.AppModel.OAuth2
{
    public class OidcTokenResponse : IAuthResponse
    {
        OAuth2Info info;
        Dictionary<string, object> values;
        JwtSecurityToken idToken;

        public OidcTokenResponse(
	    	OAuth2Info info,
	    	Dictionary<string, object> values
    	)
	    {
	    	this.info = info;
		    this.values = values;
	    }

        bool _parsedAccTokAsJwt;
        JwtSecurityToken _accessToken;

        /// <summary>
        /// The flag is set before parsing, so an access token that is not a JWT is tried only once
        /// and afterwards yields null without another attempt.
        /// </summary>
        JwtSecurityToken accessToken 
            { get
              {
                if (_parsedAccTokAsJwt)
                    return _accessToken;
                try
                {
                    _parsedAccTokAsJwt = true;
                    _accessToken = new JwtSecurityToken(this.GetAccessToken());
                }
                catch
                {
                }
                return _accessToken;
              } 
            }

        public bool IsSuccessful()
        {
            // Success needs only an id_token entry to be present; its signature and claims are
            // checked later by ValidateAsync.
            return values.ContainsKey("id_token");
        }

        public async Task ValidateAsync(string audience, LogExceptionDelegate log)
        {
            idToken = await info.ValidateTokenAsync(values.GetValueOrDefault("id_token") as string, log)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Returns the earlier of two times: the id token's ValidTo, and its IssuedAt plus
        /// expires_in. For example, IssuedAt 10:00, expires_in 1800 and ValidTo 11:00 give 10:30.
        /// Without expires_in, ValidTo is returned. With neither a validated token nor expires_in,
        /// the current time is returned.
        /// </summary>
        public DateTime GetExpiryUtc()
        {
            var expiry = DateTime.MaxValue;
            DateTime issued = DateTime.UtcNow;
            if (idToken != null)
            {
                expiry = idToken.ValidTo.ToUniversalTime();
                issued = idToken.IssuedAt.ToUniversalTime();
            }

            object expires_in;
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
            else if (idToken != null)
            {
                return expiry;
            }

            return issued < expiry ? issued : expiry;
        }

        public string GetUserName()
        {
            // A missing user-name claim or a non-string value gives an empty string. The
            // configured prefix is then stripped, then the suffix.
            var userName = idToken.Payload.GetValueOrDefault(info.UserNameClaim ?? "") as string ?? "";

            if (!string.IsNullOrEmpty(info.RemoveUserNamePrefix))
            {
                userName = Comparisons.RemovePrefix(userName, info.RemoveUserNamePrefix);
            }

            if (!string.IsNullOrEmpty(info.RemoveUserNameSuffix))
            {
                userName = Comparisons.RemoveSuffix(userName, info.RemoveUserNameSuffix);
            }

            return userName;
        }

        string GetProfileAttr(string claimName)
        {
            if (String.IsNullOrEmpty(claimName)) 
                return "";
            // A name such as access_token.groups reads the claim groups from the access token. If
            // that token could not be parsed as a JWT, the result is an empty string.
            if (claimName.StartsWith("access_token.", StringComparison.OrdinalIgnoreCase))
                return (string)accessToken?.Payload.GetValueOrDefault(claimName.Substring("access_token.".Length)) ?? "";
            return (string)idToken.Payload.GetValueOrDefault(claimName) ?? "";
        }

        public string GetEmail()
        {
            return this.GetProfileAttr(info.EmailClaim);
        }

        public string GetFirstName()
        {
            return this.GetProfileAttr(info.FirstNameClaim);
        }

        public string GetMiddleName()
        {
            return this.GetProfileAttr(info.MiddleNameClaim);
        }

        public string GetLastName()
        {
            return this.GetProfileAttr(info.LastNameClaim);
        }

        public string GetInResponseTo()
        {
            object value;
            // Gives the id token's nonce claim. The result is null when ValidateAsync has not set
            // a token, or when the claim is missing or not a string.
            if (idToken != null && idToken.Payload.TryGetValue("nonce", out value))
                return value as string;
            return null;
        }

        public string GetAccessToken()
        {
            return values.GetValueOrDefault("access_token") as string;
        }

        public string GetRefreshToken()
        {
            return values.GetValueOrDefault("refresh_token") as string;
        }

        public bool IsolateUserNames()
        {
            return info.IsolateUserNames;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(values);
        }
    }
}
