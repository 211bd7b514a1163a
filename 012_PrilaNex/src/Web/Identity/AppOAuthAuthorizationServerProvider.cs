/*
 * Runs the OAuth password grant for the web app and issues, renews and checks the bearer tokens
 * that result. GrantResourceOwnerCredentials screens the user name, decrypts the password field
 * with a salt fetched from a short-lived temporary key, runs account, password, OTP and
 * password-expiry checks, and builds a claims identity with name, UserId and scope. TokenEndpoint
 * then sets the ticket expiry from the scope, and TokenEndpointResponse stores the login token and
 * fills the JSON reply through FillLoginResponseAsync. RenewToken and GenerateNewTokenResponse
 * build tickets outside the OWIN pipeline through UpdateTicket and share the same expiry rule in
 * GetTokenValidity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.Security.Provider;
using Newtonsoft.Json;

using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Utils;
using PrilaNex.net;
using PrilaNex.Web.Controllers;

using ApiException = PrilaNex.Web.Controllers.ApiException;

namespace PrilaNex.Web.Identity
{
	internal class AppOAuthAuthorizationServerProvider : OAuthAuthorizationServerProvider
	{
		/// <summary>
		/// Factory called each time a database context is needed, so each handler works with
		/// whatever context it returns.
		/// </summary>
		private Func<DbContext> getDb;
		private AuthProvidersConfig authProvidersConfig;
		private ClientFeaturesConfig clientFeatures;
		private UserValidationConfig userValidation;
		private string appTitle;
		private InputValidationConfig inputValidation;

		private Func<UserManager> getManager;
		/// <summary>
		/// Used here only in the lockout message text and does not decide whether an account is
		/// locked.
		/// </summary>
		private double lockoutTime;

		public AppOAuthAuthorizationServerProvider(Func<DbContext> db, UserValidationConfig userValidation, AuthProvidersConfig authProvidersConfig,
			ClientFeaturesConfig clientFeatures, InputValidationConfig inputValidation, Func<UserManager> getManager, double lockoutTime)
		{
			getDb = db;
			this.authProvidersConfig = authProvidersConfig;
			this.userValidation = userValidation;
			this.clientFeatures = clientFeatures;
			this.inputValidation = inputValidation;
			this.getManager = getManager;
			this.lockoutTime = lockoutTime;
			// Used as the subject prefix of login emails, falling back to "PrilaNex" when the
			// client settings are missing or have no title.
			this.appTitle = UrlController.ClientAppSettings.Load()?.title;
			if (string.IsNullOrEmpty(appTitle))
				appTitle = "PrilaNex";
		}

		/// <summary>
		/// Keeps the first three characters and replaces each later one, because the lookbehind
		/// needs four characters up to the matched one; "jsmith" becomes "jsm***".
		/// </summary>
		static string Mask(string username)
		{
			return Regex.Replace(username, @".(?<=.{4})", "*");
		}

		/// <summary>
		/// Marks every client as validated without inspecting it, so all checks happen in
		/// GrantResourceOwnerCredentials.
		/// </summary>
		public override async Task ValidateClientAuthentication(OAuthValidateClientAuthenticationContext context)
		{
			await Task.FromResult(context.Validated());
		}

		/// <summary>
		/// Runs each check in a fixed order and returns at the first failure with an
		/// "invalid_grant" error whose "display:" text is the message meant for the user.
		/// </summary>
		public override async Task GrantResourceOwnerCredentials(OAuthGrantResourceOwnerCredentialsContext context)
		{
			// Rejects before any database lookup when the name is flagged as malicious or matches
			// neither the local nor the AD user name pattern.
			if (inputValidation.DetectMaliciousInputs(new string[] { context.UserName })
				|| (!userValidation.AllowedLocalUserNameRegex.IsMatch(context.UserName) && !userValidation.AllowedADUserNameRegex.IsMatch(context.UserName)))
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:The user name was disallowed by security policy.");
				return;
			}
			var manager = getManager();
			var user = await manager.FindByNameAsync(context.UserName);
			var db = getDb();
			var emailBody = string.Empty;
			// Captured before user may be set to null below, so the account owner can still be
			// emailed about a denied internet login.
			var emailUserId = user?.Id;

			// Internet logins need the "sk.InternetAccess" right; without it the user is dropped
			// and the attempt ends as an ordinary "Login failed".
			if (user != null && context.OwinContext.IsInternetRequest()
				&& !await db.HasAccessAsync(user.Id, false, "sk.InternetAccess"))
			{
				var msg = "Login attempt for " + Mask(context.UserName)
					+ " denied because user does not have rights to login over the internet.";
				Logger.LogMessage(LogSeverity.Info, msg);
				emailBody = msg;
				user = null;
			}

			string password = null;
			string newPassword = null;
			string otp = null;
			if (context.Password != null)
			{
				// The password field carries up to three newline-separated parts: current
				// password, new password, OTP. "pw\nnew" gives an OTP of null, and a field with no
				// newline gives only a password.
				var parts = context.Password.Split('\n');
				password = parts.ElementAtOrDefault(0);
				newPassword = parts.ElementAtOrDefault(1);
				otp = parts.ElementAtOrDefault(2);
			}
			const double MAX_PWD_RETRY_IN_MINUTES = 2;
			var now = DateTime.UtcNow;
			// OLE Automation dates count in days, so 2 / 1440 is two minutes, and beforeTime is a
			// cutoff two minutes before now.
			double beforeTime = now.ToOADate() - (MAX_PWD_RETRY_IN_MINUTES / 1440);
			// Deletes the temporary key for this user name and returns the salt that all encrypted
			// parts of the password field are decrypted with.
			var salt = await db.DeleteTemporaryKeyForUserAsync(context.UserName, beforeTime, context.Request.RemoteIpAddress, authProvidersConfig.ValidateRequestIP, Logger.LogException);

			password = UsersController.Decrypt(password, salt);
			if (!string.IsNullOrEmpty(newPassword))
				newPassword = UsersController.Decrypt(newPassword, salt);
			if (!string.IsNullOrEmpty(otp))
				otp = UsersController.Decrypt(otp, salt);

			// A null user covers an unknown name and an internet-denied user; both get the same
			// generic error, and only the log says which.
			if (user == null || string.IsNullOrEmpty(password))
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:Login failed.");
				var msg = "Login attempt for " + Mask(context.UserName) + " failed. Incorrect "
					+ (user == null ? "username" : "password");
				Logger.LogMessage(LogSeverity.Info, msg);
				if (emailUserId != null)
				{
					emailBody = (!string.IsNullOrEmpty(emailBody) ? emailBody + "\r\n" : "") + msg;
					try
					{
						await manager.SendEmailAsync((long)emailUserId, appTitle + " login failed", emailBody);
					}
					catch (Exception ex)
					{
						Logger.LogException(LogSeverity.Error, ex, $"Failed to send email for login failure for user {emailUserId}");
					}
				}
				return;
			}
			if (user.NeedsReactivation(authProvidersConfig.InactivityPeriodDays))
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:Login failed.");
				var msg = $"Login attempt for {Mask(context.UserName)} was rejected because of inactivity in the last {authProvidersConfig.InactivityPeriodDays} days. The account needs to be reactivated by an administrator.";
				Logger.LogMessage(LogSeverity.Info, msg);
				if (emailUserId != null)
				{
					try
					{
						await manager.SendEmailAsync((long)emailUserId, appTitle + " login failed", msg);
					}
					catch (Exception ex)
					{
						Logger.LogException(LogSeverity.Error, ex, $"Failed to send email for login failure for user {emailUserId}");
					}
				}
				return;
			}
			// Checked before the password, so a locked account is refused without its password
			// being tested.
			if (user.LockedOut)
			{
				context.Rejected();
				context.SetError("invalid_grant", FormattableString.Invariant($"display:Account locked. Retry after {lockoutTime} minutes."));
				var msg = "Login attempt for " + Mask(context.UserName) + " denied. Too many incorrect password attempts.";
				Logger.LogMessage(LogSeverity.Info, msg);
				return;
			}

			if (user.Source == UserSource.ActiveDirectory && authProvidersConfig.ActiveDirectory == null)
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:Login failed.");
				var msg = "Login attempt for AD user " + Mask(context.UserName) + " failed because Active Directory is not configured";
				Logger.LogMessage(LogSeverity.Error, msg);
				emailBody = (!string.IsNullOrEmpty(emailBody) ? emailBody + "\r\n" : "") + msg;
				try
				{
					await manager.SendEmailAsync(user.Id, appTitle + " login failed", emailBody);
				}
				catch (Exception ex)
				{
					Logger.LogException(LogSeverity.Error, ex, $"Failed to send email for login failure for user {emailUserId}");
				}
				return;
			}

			// On a wrong password any earlier internet-denial text is joined to this message with
			// CRLF in the email body.
			if (!await manager.CheckPasswordAsync(user, password))
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:Login failed.");
				var msg = "Login attempt for " + Mask(context.UserName) + " failed. Incorrect password";
				Logger.LogMessage(LogSeverity.Info, msg);
				emailBody = (!string.IsNullOrEmpty(emailBody) ? emailBody + "\r\n" : "") + msg;
				try
				{
					await manager.SendEmailAsync(user.Id, appTitle + " login failed", emailBody);
				}
				catch (Exception ex)
				{
					Logger.LogException(LogSeverity.Error, ex, $"Failed to send email for login failure for user {emailUserId}");
				}
				return;
			}

			// First phase of OTP: no code was sent yet, so a code is emailed and the login is
			// rejected with a prompt for the client to resend with the OTP as the third part.
			if (string.IsNullOrEmpty(otp) && authProvidersConfig.EnableOTP)
			{
				// The OTP key is bytes 1 to 20 of the base64-decoded password hash, so the code
				// changes whenever the password hash changes. "d6" pads to six digits, so 4213 is
				// sent as "004213".
				var code = Rfc6238AuthenticationService.GenerateCode(Convert.FromBase64String(user.HashedPassword).AsSpan(1, 20).ToArray());
				var sent = false;
				try
				{
					await manager.SendEmailAsync(user.Id, appTitle + " OTP", "Your OTP is " + code.ToString("d6"));
					sent = true;
				}
				catch (Exception ex)
				{
					Logger.LogException(LogSeverity.Error, ex, $"Failed to send OTP email for user {emailUserId}");
				}
				context.Rejected();
				context.SetError("invalid_grant", sent ? "display:Please enter OTP" : "display:Could not send OTP");
				return;
			}

			if (!string.IsNullOrEmpty(otp) && authProvidersConfig.EnableOTP)
			{
				if (!Int32.TryParse(otp, out var code))
				{
					context.Rejected();
					context.SetError("invalid_grant", "display:Invalid OTP");
					return;
				}
				// A non-numeric OTP fails parsing above; a numeric one is checked against the same
				// 20-byte key used when the code was sent.
				if (!Rfc6238AuthenticationService.ValidateCode(Convert.FromBase64String(user.HashedPassword).AsSpan(1, 20).ToArray(), code, -5, 0))
				{
					context.Rejected();
					context.SetError("invalid_grant", "display:Invalid OTP");
					return;
				}
			}

			// Skipped when a new password is being supplied or the policy is "NeverExpire". An
			// unset date always forces a change; otherwise with PasswordExpiry 90, a password set
			// 100 days ago is expired, and a PasswordExpiry of 0 turns the age check off.
			if (string.IsNullOrEmpty(newPassword) && !user.PasswordExpiryPolicy.EqualsI("NeverExpire"))
			{
				if (user.PasswordSetDateUtc == DateTime.MinValue
					|| (manager.PasswordExpiry != 0 && user.PasswordSetDateUtc.AddDays(manager.PasswordExpiry) < DateTime.UtcNow))
				{
					context.Rejected();
					context.SetError("invalid_grant", "display:You must change your password");
					return;
				}
			}

			if (!string.IsNullOrEmpty(newPassword) && UsersController.IsWeakPassword(newPassword))
			{
				context.Rejected();
				context.SetError("invalid_grant", "display:Password must be at least 8 characters, must contain at least one number, upper-case letter, lower-case letter, and special character. It cannot be longer than 128 characters.");
				return;
			}

			// Called with a new Guid before any password change; TokenEndpointResponse later reads
			// LoggedInSessionId from the context getDb returns.
			db.SetLoggedInUserInfo(user.Id, Guid.NewGuid());
			if (!string.IsNullOrEmpty(newPassword))
			{
				bool sent = false;
				var changeErrorMsg = "";
				var changeErrorLog = "";
				try
				{
					// Errors come back either as a failed result, whose errors go only to the log,
					// or as an ApiException, whose message reaches the user unless it is marked
					// internal.
					var res = await UsersController.ChangePasswordActualAsync(db, userValidation, manager, user.Id, password, newPassword, "");
					sent = res.Succeeded;
					if (!sent)
					{
						changeErrorMsg = "Failed to change password.";
						changeErrorLog = string.Join(",", res.Errors);
					}
				}
				catch (ApiException ex)
				{
					changeErrorMsg = ex.MessageIsInternal ? "Failed to change password." : ex.Message;
					changeErrorLog = ex.ToDetailedString();
				}
				if (!sent)
				{
					var msg = "Change password attempt for " + Mask(context.UserName) + " failed. " + changeErrorLog;
					context.Rejected();
					context.SetError("invalid_grant", "display:" + changeErrorMsg);
					Logger.LogMessage(LogSeverity.Info, msg);
					return;
				}
			}

			var identity = new ClaimsIdentity(context.Options.AuthenticationType);
			identity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.UserName));
			identity.AddClaim(new Claim("UserId", user.Id.ToString(CultureInfo.InvariantCulture)));
			var scopes = context.Scope;
			// No scope, or a single empty scope, becomes "full"; otherwise scopes are joined with
			// spaces, so ["read","write"] becomes "read write".
			if (scopes.Count == 0 || (scopes.Count == 1 && string.IsNullOrEmpty(scopes[0])))
				identity.AddClaim(new Claim("scope", "full"));
			else
				identity.AddClaim(new Claim("scope", string.Join(" ", context.Scope)));

			context.Validated(identity);
			// Tells the client when the last failed login happened, in invariant culture format.
			context.Response.Headers.Append("x-LastFailedLogin", user.LastFailedLoginTime.ToString(CultureInfo.InvariantCulture));
			Logger.LogMessage(LogSeverity.Info, "Login Successful for " + context.UserName + ".");
		}

		/// <summary>
		/// Overrides the server's default expiry with a scope-based lifetime starting at the
		/// ticket's issue time.
		/// </summary>
		public override Task TokenEndpoint(OAuthTokenEndpointContext context)
		{
			var scope = context.Identity.FindFirst("scope").Value;
			context.Properties.ExpiresUtc = context.Properties.IssuedUtc.Value.Add(GetTokenValidity(context.Options, scope));
			return base.TokenEndpoint(context);
		}

		public override async Task TokenEndpointResponse(OAuthTokenEndpointResponseContext context)
		{
			// Runs only when a non-empty access token was really issued, so rejected grants store
			// nothing.
			if (context.TokenIssued && !string.IsNullOrEmpty(context.AccessToken) /*validation error*/)
			{
				var uid = context.Identity.FindFirst("UserId").Value;
				var scope = context.Identity.FindFirst("scope").Value;
				var userId = long.Parse(uid);
				var db = getDb();
				context.Request.Headers.TryGetValue("x-cross-env-login-id", out var xCrossEnvLoginId);
				context.Request.Headers.TryGetValue("x-for-app-ott-login", out var xForAppOttLogin);
				var ottForAppLogin = "";
				// A header value of "true" in the first position asks for a 20-character one-time
				// token that is returned as "ott" and stored below.
				if ("true".EqualsI(xForAppOttLogin?.ElementAtOrDefault(0) ?? ""))
					ottForAppLogin = UsersController.RequestId(20);
				var crossEnvLoginId = xCrossEnvLoginId?.ElementAtOrDefault(0) ?? "";
				await FillLoginResponseAsync(context, context.Properties, userId, db.LoggedInSessionId, context.AccessToken, scope, crossEnvLoginId, ottForAppLogin,
					context.AdditionalResponseParameters);

				if (!string.IsNullOrEmpty(ottForAppLogin))
				{
					// The stored value has the form userId:app_token:crossEnvLoginId:scope, with
					// the scope URL-escaped and empty scope saved as "full", e.g.
					// "42:app_abc:xyz:read%20write".
					var token = context.AccessToken;
					//Store the ott in the temporary key table
					await db.StoreTemporaryKeyForUserAsync(ottForAppLogin
						, $"{userId:0}:app_{token}:{crossEnvLoginId}:{Uri.EscapeDataString(string.IsNullOrEmpty(scope) ? "full" : scope)}"
						, DateTime.UtcNow.ToOADate(), context.Request.RemoteIpAddress);
				}
			}
		}

		/// <summary>
		/// Adds expiry, SSO, login-token, version and profile entries to the given dictionary with
		/// Add, so a key already present throws.
		/// </summary>
		async Task FillLoginResponseAsync(BaseContext<OAuthAuthorizationServerOptions> context, AuthenticationProperties ticketProps,
			long userId, Guid uniqueId, string accessToken, string scope, string crossEnvLoginId, string ottForAppLogin, IDictionary<string, object> properties)
		{
			// expiry is an OLE Automation date, while inactivityTimeout is the server's configured
			// token span in seconds.
			properties.Add("expiry", ticketProps.ExpiresUtc.Value.DateTime.ToOADate());
			properties.Add("inactivityTimeout", context.Options.AccessTokenExpireTimeSpan.TotalSeconds);

			var manager = getManager();
			var db = getDb();
			var tokenInfo = await db.GetAuthTokenByUniqueIdAsync(uniqueId);
			if (tokenInfo != null)
			{
				properties.Add("ssoExpiry", tokenInfo.Expiry);
				properties.Add("ssoProvider", tokenInfo.ProviderName);
			}

			//Store the login token
			var tokenExpiryInDays = (ticketProps.ExpiresUtc.Value - ticketProps.IssuedUtc.Value).TotalDays;
			// Token lifetime is stored in days, computed from the ticket, and a "full" scope is
			// saved as an empty string.
			var loginToken = await db.InsertLoginTokenAsync(userId, accessToken,
				ticketProps.IssuedUtc.Value.DateTime.ToOADate(), tokenExpiryInDays, uniqueId,
				context.Request.RemoteIpAddress, scope == "full" ? ""	: scope);

			properties.Add("lastLoginTime", loginToken?.RenewTime);
			properties.Add("lastLoginToken", loginToken?.Token);
			properties.Add("version", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

			string[] rights = null;
			// The optional form field "rights" is read as a JSON string array; when absent or JSON
			// null, an empty array is passed for the profile lookup.
			var requestedRightsStr = (await context.Request.ReadFormAsync()).Get("rights");
			if (requestedRightsStr != null)
				rights = JsonConvert.DeserializeObject<string[]>(requestedRightsStr);
			if (rights == null)
				rights = new string[0];

			var userInfo = await ApiKeyAuthController.GetProfileDetailsAsync(manager, userId, db, rights, context.Request.Context.IsInternetRequest(), clientFeatures);
			properties.Add("userInfo", JsonConvert.SerializeObject(userInfo));
			if (!string.IsNullOrEmpty(ottForAppLogin))
				properties.Add("ott", ottForAppLogin);
			await ApiKeyAuthController.StoreCrossEnvLoginAsync(db, userId, crossEnvLoginId, properties, Logger.LogException);
		}

		/// <summary>
		/// Issues a replacement token for the bearer token in the request and moves the stored
		/// login-token record to the new one.
		/// </summary>
		public async Task<UsersController.RenewTokenResponse> RenewToken(OAuthAuthorizationServerOptions options, IOwinContext owinContext, string userName, long userId, string scope)
		{
			//Generate the new token
			var context = new OAuthGrantResourceOwnerCredentialsContext(owinContext, options, "", "", "", new List<string>());
			// Cuts the first seven characters ("bearer ") from the Authorization header without
			// checking them.
			var oldToken = context.Request.Headers["Authorization"].Substring("bearer ".Length);
			var validity = UpdateTicket(context, userName, userId, scope);
			var newToken = options.AccessTokenFormat.Protect(context.Ticket);

			//Update the DB
			var now = context.Ticket.Properties.IssuedUtc.Value.DateTime;
			var db = getDb();
			var tokenInfo = await db.RenewLoginTokenAsync(oldToken, now.ToOADate(), newToken, owinContext.Request.RemoteIpAddress);

			var result = new UsersController.RenewTokenResponse();
			result.access_token = newToken;
			// Expiry matches the one UpdateTicket set, returned as an OLE Automation date.
			result.expiry = now.Add(validity).ToOADate();
			result.inactivityTimeout = context.Options.AccessTokenExpireTimeSpan.TotalSeconds;
			var ssoToken = await db.GetAuthTokenByUniqueIdAsync(tokenInfo.UniqueId);
			if (ssoToken != null)
			{
				result.ssoExpiry = ssoToken.Expiry;
				result.ssoProvider = ssoToken.ProviderName;
			}
			return result;
		}

		public async Task<Dictionary<string, object>> GenerateNewTokenResponse(OAuthAuthorizationServerOptions options, IOwinContext owinContext, Guid uniqueId,
			User user, string scope, string crossEnvLoginId, bool forApiKey)
		{
			// A context with empty credentials is built only to gain Validated and Ticket for a
			// token made outside the token endpoint.
			var context = new OAuthGrantResourceOwnerCredentialsContext(owinContext, options, "", "", "", new List<string>());
			var validity = UpdateTicket(context, user.UserName, user.Id, scope);
			var newToken = options.AccessTokenFormat.Protect(context.Ticket);

			var response = new Dictionary<string, object>();
			response["access_token"] = newToken;

			var db = getDb();
			// API-key requests only store the token; client logins also receive token type,
			// lifetime and the full login details.
			if (forApiKey)//Get a token for subsequent API requests
			{
				await db.InsertLoginTokenAsync(user.Id, newToken,
					context.Ticket.Properties.IssuedUtc.Value.DateTime.ToOADate(), validity.TotalDays, uniqueId,
					context.Request.RemoteIpAddress, scope == "full" ? "" : scope);
			}
			else//Get a response meant for client app to login to PrilaNex. Fill in all the required information about the user.
			{
				response["token_type"] = "bearer";
				response["expires_in"] = validity.TotalSeconds;
				await FillLoginResponseAsync(context, context.Ticket.Properties, user.Id, uniqueId, newToken, scope, crossEnvLoginId, "", response);
				context.Response.Headers.Append("x-LastFailedLogin", user.LastFailedLoginTime.ToString(CultureInfo.InvariantCulture));
			}
			return response;
		}

		/// <summary>
		/// Builds an identity carrying the same three claims as GrantResourceOwnerCredentials,
		/// validates it, and stamps the ticket with the current time and the scope-based expiry,
		/// returning that lifetime.
		/// </summary>
		static TimeSpan UpdateTicket(OAuthGrantResourceOwnerCredentialsContext context, string userName, long userId, string scope)
		{
			var identity = new ClaimsIdentity(context.Options.AuthenticationType);
			identity.AddClaim(new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userName));
			identity.AddClaim(new Claim("UserId", userId.ToString(CultureInfo.InvariantCulture)));
			identity.AddClaim(new Claim("scope", scope));
			context.Validated(identity);

			//Update the ticket
			var ticket = context.Ticket;
			var now = DateTime.UtcNow;
			ticket.Properties.IssuedUtc = now;
			var validity = GetTokenValidity(context.Options, scope);
			ticket.Properties.ExpiresUtc = now.Add(validity);
			return validity;
		}

		static TimeSpan GetTokenValidity(OAuthAuthorizationServerOptions options, string scope)
		{
			// Only a scope list with a "full" entry gets the configured lifetime; "read write"
			// gets one day, "full read" the configured span.
			if (!scope.Split(new char[]{' '}, StringSplitOptions.RemoveEmptyEntries).Contains("full"))
				return TimeSpan.FromDays(1);
			return options.AccessTokenExpireTimeSpan;
		}

		public static bool ExtractAndValidateToken(OAuthAuthorizationServerOptions options, string token)
		{
			try
			{
				// Any failure, including a null ticket that throws on property access, is caught
				// and treated as invalid.
				var ticket = options.AccessTokenFormat.Unprotect(token);
				return (ticket.Properties.ExpiresUtc > DateTime.UtcNow);
			}
			catch
			{
				return false;
			}
		}

		public static async Task<(long? userId, string username)> GetBasicAuthUserAsync(System.Net.Http.Headers.AuthenticationHeaderValue auth, UserManager manager)
		{
			// The decoded credentials split at the first ':'. A password may itself contain ':'
			// (RFC 7617).
			var credentials = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Parameter));
			// "alice:pa:ss" gives user "alice" and password "pa:ss"; input with no ':' returns no
			// user.
			int sep = credentials.IndexOf(':');
			if (sep >= 0)
			{
				var username = credentials.Substring(0, sep);
				var password = credentials.Substring(sep + 1);
				var user = await manager.FindByNameAsync(username);
				// For a locked-out user the password is not checked here, and the branch below
				// refuses the login.
				if(user == null || password == null || (!user.LockedOut && !(await manager.CheckPasswordAsync(user, password))))
				{
					var msg = "Login attempt for " + Mask(username) + " failed. Incorrect "
						+ (user == null ? "username" : "password");
					Logger.LogMessage(LogSeverity.Info, msg);
					return (null, "");
				}
				if (user.LockedOut)
				{
					var msg = "Login attempt for " + Mask(username) + " denied. Too many incorrect password attempts.";
					Logger.LogMessage(LogSeverity.Info, msg);
					return (null, "");
				}

				return (user.Id, user.UserName);
			}
			else
				return (null, "");
		}
	}
}
