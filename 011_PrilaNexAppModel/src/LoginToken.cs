using System;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Represents a users’ login session.
    /// </summary>
    public class LoginToken
    {
        public string Token { get; set; }
        public double LoginTime { get; set; }
        public long UserId { get; set; }
        public double LogoutTime { get; set; }
        public string LogoutType { get; set; }
        public Guid UniqueId { get; set; }
        /// <summary>
        /// Write-only: takes a hex string and stores its converted Guid in UniqueId.
        /// </summary>
        public string UniqueIdStr { set { UniqueId = Extensions.OracleToDotNetGuid(value); } }
        public double RenewTime { get; set; }
        public string Address { get; set; }
        public string Scope { get; set; }
    }

    /// <summary>
    /// Represents a short lived authentication token issued and signed by authentication provider.
    /// </summary>
    public class AuthProviderToken
    {
        public Guid UniqueId { get; set; }
        public string Key { get; set; }
        public double CreationTime { get; set; }
        public string ProviderName { get; set; }
        public double Expiry { get; set; }

        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Address { get; set; }
    }

    /// <summary>
    /// The member names are lowercase so they serialize exactly as the client expects.
    /// </summary>
    public class ClientLoginToken
    {
        /// <summary>
        /// This token is also sent in an authorization header by the client with every request.
        /// </summary>
        public string access_token { get; set; }

        /// <summary>
        /// The type of token; always "Bearer".
        /// </summary>
        public string token_type { get; set; }

        /// <summary>
        /// Lifetime of the token in seconds.
        /// </summary>
        public double expires_in { get; set; }

        /// <summary>
        /// When the token expires.
        /// </summary>
        public double expiry { get; set; }

        /// <summary>
        /// Sent to the client together with the token expiry.
        /// </summary>
        public double inactivityTimeout { get; set; }

        /// <summary>
        /// When the authentication provider token expires.
        /// </summary>
        public double? ssoExpiry { get; set; }

        /// <summary>
        /// Name of the SSO provider which issued the current token.
        /// </summary>
        public string ssoProvider { get; set; }

        /// <summary>
        /// Last successful login time (token creation time)
        /// </summary>
        public double lastLoginTime { get; set; }

        /// <summary>
        /// Description of the last login method
        /// </summary>
        public string lastLoginToken { get; set; }

        public string version { get; set; }

        /// <summary>
        /// A display name (full name or email) for the logged in user.
        /// </summary>
        public string userInfo { get; set; }
    }
}
