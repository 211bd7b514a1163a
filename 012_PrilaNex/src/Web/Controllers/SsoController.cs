using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.OAuth2;
using PrilaNex.AppModel.Saml2;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Web.Identity;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Single sign-on through the providers of the saml2 ("saml2") and oauth2 ("oidc") settings. The
    /// add-in asks for the provider's login URL (ssourl) and opens it in the browser; the provider
    /// sends the browser back here, where its answer signs in the user whose auth source
    /// "protocol:key" has the provider's user name. The page then tells the add-in's listener on the
    /// user's machine, and the add-in takes its login token with the one-time token (api/sso/login).
    /// </summary>
    public class SsoController : DbController
    {
        const string StatePrefix = "sso:";
        readonly AuthProvidersConfig authProvidersConfig;
        readonly UserManager userManager;
        readonly OAuthAuthorizationServerOptions options;

        public SsoController(DbContext db, AuthProvidersConfig authProvidersConfig, UserManager userManager, OAuthAuthorizationServerOptions options) : base(db)
        {
            this.authProvidersConfig = authProvidersConfig;
            this.userManager = userManager;
            this.options = options;
        }

        public class SsoUrlInput
        {
            /// <summary>"desktop:&lt;port&gt;": the add-in's WebSocket listener on the user's machine.</summary>
            public string client { get; set; }
        }

        public class SsoRedirectState
        {
            public string Path { get; set; }
            public string OneTimeToken { get; set; }
        }

        /// <summary>A sign-in between ssourl and the provider's answer; RequestId is the SAML2 request's id or the OpenID Connect nonce.</summary>
        class SsoState
        {
            public string Protocol { get; set; }
            public string Key { get; set; }
            public int Port { get; set; }
            public string OneTimeToken { get; set; }
            public string RequestId { get; set; }
            public string ReturnUrl { get; set; }
        }

        /// <summary>
        /// The provider's login URL for a new sign-in, with the one-time token the add-in logs in with
        /// once the sign-in is done. The sign-in's state is kept for ten minutes.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("api/ssourl/{protocol}/{key}")]
        public async Task<SsoRedirectState> GetSsoUrl(string protocol, string key, SsoUrlInput input)
        {
            var client = input?.client ?? "";
            if (!client.StartsWith("desktop:") || !int.TryParse(client.Substring("desktop:".Length), NumberStyles.None, CultureInfo.InvariantCulture, out var port) || port < 1 || port > 65535)
                throw new ApiException(HttpStatusCode.BadRequest, "Unknown client");
            var stateId = UsersController.RequestId(32);
            var state = new SsoState
            {
                Protocol = protocol, Key = key, Port = port, OneTimeToken = UsersController.RequestId(20), RequestId = "_" + UsersController.RequestId(32),
                ReturnUrl = new Uri(Request.RequestUri, RequestContext.VirtualPathRoot.TrimEnd('/') + "/api/sso/" + protocol + "/" + Uri.EscapeDataString(key)).ToString(),
            };
            string path;
            if (protocol == "oidc" && authProvidersConfig.OAuth2.TryGetValue(key, out var oidc))
                path = await oidc.GetAuthorizationUrlAsync(state.ReturnUrl, stateId, state.RequestId, Logger.LogException)
                    ?? throw new ApiException(HttpStatusCode.BadGateway, "The single sign-on provider cannot be reached");
            else if (protocol == "saml2" && authProvidersConfig.Saml2.TryGetValue(key, out var saml2))
                path = saml2.GetLoginUrl(state.ReturnUrl, stateId, state.RequestId);
            else
                throw new ApiException(HttpStatusCode.NotFound, "Unknown single sign-on provider");
            await db.StoreTemporaryKeyForUserAsync(StatePrefix + stateId, JsonConvert.SerializeObject(state), DateTime.UtcNow.ToOADate(), RemoteIpAddress);
            return new SsoRedirectState { Path = path, OneTimeToken = state.OneTimeToken };
        }

        /// <summary>An OpenID Connect provider's return: the authorization code is redeemed for the id token.</summary>
        [AllowAnonymous]
        [HttpGet]
        [Route("api/sso/oidc/{key}")]
        public async Task<HttpResponseMessage> OidcReturn(string key, string code = null, string state = null)
        {
            var storedState = await TakeStateAsync("oidc", key, state);
            IAuthResponse response = null;
            if (storedState != null && !string.IsNullOrEmpty(code) && authProvidersConfig.OAuth2.TryGetValue(key, out var info))
            {
                var values = await info.RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = storedState.ReturnUrl }, Logger.LogException);
                response = values == null ? null : new OidcTokenResponse(info, values);
            }
            return await CompleteAsync(storedState, response);
        }

        /// <summary>A SAML2 provider's return: the Response and the relay state posted by the browser.</summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("api/sso/saml2/{key}")]
        public async Task<HttpResponseMessage> Saml2Return(string key)
        {
            var form = await Request.Content.ReadAsFormDataAsync();
            var storedState = await TakeStateAsync("saml2", key, form["RelayState"]);
            var response = storedState != null && authProvidersConfig.Saml2.TryGetValue(key, out var info) ? new Saml2Response(info, form["SAMLResponse"]) : null;
            return await CompleteAsync(storedState, response);
        }

        /// <summary>
        /// Renews the provider's token of the caller's session and answers its new expiry (OLE
        /// Automation date) as a bare number; 0 when the session has no token of this provider or the
        /// provider refuses. A SAML2 session cannot be renewed: its expiry stays.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("api/sso/refresh/{protocol}/{key}")]
        public async Task<double> RefreshSsoToken(string protocol, string key)
        {
            var token = await db.GetAuthTokenByUniqueIdAsync(db.LoggedInSessionId);
            if (token == null || !string.Equals(token.ProviderName, protocol + ":" + key, StringComparison.OrdinalIgnoreCase))
                return 0;
            if (protocol != "oidc" || string.IsNullOrEmpty(token.RefreshToken) || !authProvidersConfig.OAuth2.TryGetValue(key, out var info))
                return token.Expiry;
            var values = await info.RequestTokenAsync(new Dictionary<string, string> { ["grant_type"] = "refresh_token", ["refresh_token"] = token.RefreshToken }, Logger.LogException);
            var response = values == null ? null : new OAuth2RefreshTokenResponse(values);
            if (response == null || !response.IsSuccessful())
                return 0;
            token.CreationTime = DateTime.UtcNow.ToOADate();
            token.Expiry = response.GetExpiryUtc().ToOADate();
            token.AccessToken = response.GetAccessToken();
            token.RefreshToken = response.GetRefreshToken() ?? token.RefreshToken;
            await db.UpsertAuthProviderTokenAsync(token);
            return token.Expiry;
        }

        /// <summary>The sign-in the state names (used once, within ten minutes), when it was started for this provider.</summary>
        async Task<SsoState> TakeStateAsync(string protocol, string key, string stateId)
        {
            if (string.IsNullOrEmpty(stateId))
                return null;
            var value = await db.DeleteTemporaryKeyForUserAsync(StatePrefix + stateId, DateTime.UtcNow.AddMinutes(-10).ToOADate(), RemoteIpAddress, authProvidersConfig.ValidateRequestIP, Logger.LogException);
            var state = value == null ? null : JsonConvert.DeserializeObject<SsoState>(value);
            return state != null && state.Protocol == protocol && string.Equals(state.Key, key, StringComparison.OrdinalIgnoreCase) ? state : null;
        }

        /// <summary>
        /// Signs the provider's user in when the answer is valid, answers the request the sign-in
        /// made, and an enabled auth-source user of this provider has that name (with internet access
        /// when the request came from the internet): a login session with the provider's token, and
        /// the one-time token the add-in redeems (api/sso/login). Anything else is refused.
        /// </summary>
        async Task<HttpResponseMessage> CompleteAsync(SsoState state, IAuthResponse response)
        {
            if (state == null)
                return Page(null, "The sign-in request is not known or has expired.");
            var source = state.Protocol + ":" + state.Key;
            if (response == null || !response.IsSuccessful())
                return Page(state, "The single sign-on provider refused the sign-in.");
            await response.ValidateAsync(null, Logger.LogException);
            if (response.GetInResponseTo() != state.RequestId)
                return Page(state, "The single sign-on provider's answer is not valid.");
            var userName = response.GetUserName();
            var authSource = await db.GetUserAuthSourceByUserNameAsync(source, userName);
            var user = authSource == null ? null : await userManager.FindByIdAsync(authSource.UserId);
            if (user == null || user.Source != UserSource.AuthSource || !user.Enabled || user.NeedsReactivation(authProvidersConfig.InactivityPeriodDays)
                || (IsInternetRequest && !await db.HasAccessAsync(user.Id, false, "sk.InternetAccess")))
            {
                Logger.LogMessage(LogSeverity.Info, "Single sign-on of " + userName + " through " + source + " refused");
                return Page(state, "Login failed.");
            }
            var uniqueId = Guid.NewGuid();
            db.SetLoggedInUserInfo(user.Id, uniqueId);
            var login = await (options.Provider as AppOAuthAuthorizationServerProvider).GenerateNewTokenResponse(options, Request.GetOwinContext(), uniqueId, user, "full", "", true);
            var now = DateTime.UtcNow.ToOADate();
            await db.UpsertAuthProviderTokenAsync(new AuthProviderToken
            {
                UniqueId = uniqueId, Key = source, CreationTime = now, ProviderName = source, Expiry = response.GetExpiryUtc().ToOADate(),
                AccessToken = response.GetAccessToken(), RefreshToken = response.GetRefreshToken(), Address = RemoteIpAddress,
            });
            await db.StoreTemporaryKeyForUserAsync(state.OneTimeToken, $"{user.Id:0}:app_{login["access_token"]}::full", now, RemoteIpAddress);
            Logger.LogMessage(LogSeverity.Info, "Single sign-on of " + user.UserName + " through " + source);
            return Page(state, null);
        }

        /// <summary>
        /// The browser's page at the end of a sign-in: it says how it went and sends the add-in's
        /// listener on the user's machine "OK", or "Error:" and the reason.
        /// </summary>
        static HttpResponseMessage Page(SsoState state, string error)
        {
            var text = error ?? "You are signed in. You may close this window and return to the application.";
            var script = state == null ? "" : $@"<script>var ws = new WebSocket(""ws://127.0.0.1:{state.Port}/""); ws.onopen = function () {{ ws.send({
                JsonConvert.SerializeObject(error == null ? "OK" : "Error:" + error, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml })}); ws.close(); }};</script>";
            return new HttpResponseMessage(error == null ? HttpStatusCode.OK : HttpStatusCode.Unauthorized)
            {
                Content = new StringContent($"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>Sign-in</title></head><body><p>{WebUtility.HtmlEncode(text)}</p>{script}</body></html>",
                    Encoding.UTF8, "text/html"),
            };
        }
    }
}
