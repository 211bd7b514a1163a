using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Web.Identity;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Sign-in helpers: the per-login key the client encrypts the password with (generatekey), its
    /// decryption, the password rules and password change.
    /// </summary>
    [RoutePrefix("api/users")]
    public partial class UsersController : DbController
    {
        const string RequestIdChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        readonly AuthProvidersConfig authProvidersConfig;
        readonly Identity.UserManager userManager;
        readonly OAuthAuthorizationServerOptions options;

        public UsersController(DbContext db, AuthProvidersConfig authProvidersConfig, Identity.UserManager userManager, OAuthAuthorizationServerOptions options) : base(db)
        {
            this.authProvidersConfig = authProvidersConfig;
            this.userManager = userManager;
            this.options = options;
        }

        public class GenerateKeyInput
        {
            public string username { get; set; }
        }

        public class RenewTokenResponse
        {
            public string access_token { get; set; }
            public double expiry { get; set; }
            public double inactivityTimeout { get; set; }
            public double? ssoExpiry { get; set; }
            public string ssoProvider { get; set; }
        }

        /// <summary>
        /// The state of a login to another environment, shared between the two servers; UserId is
        /// set once a user logged in with it.
        /// </summary>
        public class CrossEnvLogin
        {
            public string Id { get; set; }
            public string Key { get; set; }
            public long? UserId { get; set; }
        }

        /// <summary>
        /// A fresh AES-128 key and IV, 24 Base64 characters each, kept for this user name until
        /// the next token request reads it (at most two minutes).
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("generatekey")]
        public async Task<string> GenerateKey(GenerateKeyInput input)
        {
            if (string.IsNullOrEmpty(input?.username))
                throw new ApiException(HttpStatusCode.BadRequest, "username is required");
            var keyAndIV = new byte[32];
            secureRandom.GetBytes(keyAndIV);
            var key = Convert.ToBase64String(keyAndIV, 0, 16) + Convert.ToBase64String(keyAndIV, 16, 16);
            await db.StoreTemporaryKeyForUserAsync(input.username, key, DateTime.UtcNow.ToOADate(), RemoteIpAddress);
            return key;
        }

        /// <summary>
        /// Logs the add-in in with the one-time token a web login asked for (x-for-app-ott-login):
        /// the token is used once, within two minutes, and gives a new token of the same session
        /// and scope, with the full login response.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("~/api/sso/login/{ott}")]
        public async Task<Dictionary<string, object>> SsoLogin(string ott)
        {
            var value = await db.DeleteTemporaryKeyForUserAsync(ott, DateTime.UtcNow.AddMinutes(-2).ToOADate(), RemoteIpAddress, authProvidersConfig.ValidateRequestIP, Logger.LogException);
            // userId:app_<token>:<cross-environment login id>:<escaped scope>
            var parts = (value ?? "").Split(':');
            if (parts.Length != 4 || !parts[1].StartsWith("app_") || !long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var userId))
                throw new ApiException(HttpStatusCode.Unauthorized, "Login failed");
            var session = await db.VerifyLoginTokenAsync(parts[1].Substring("app_".Length));
            var user = session?.UserId == userId ? await userManager.FindByIdAsync(userId) : null;
            if (user == null)
                throw new ApiException(HttpStatusCode.Unauthorized, "Login failed");
            db.SetLoggedInUserInfo(userId, session.UniqueId);
            return await (options.Provider as AppOAuthAuthorizationServerProvider).GenerateNewTokenResponse(options, Request.GetOwinContext(), session.UniqueId,
                user, Uri.UnescapeDataString(parts[3]), parts[2], false);
        }

        /// <summary>
        /// Another environment's server starts a login of one of this environment's users: the
        /// returned id goes to the user's browser, which logs in here with it
        /// (x-cross-env-login-id); the key stays with the other server, which completes the login.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("crossenv/preparelogin/{envKey}")]
        public async Task<CrossEnvLogin> PrepareCrossEnvLogin(string envKey)
        {
            var state = new CrossEnvLogin { Id = RequestId(20), Key = RequestId(40) };
            await db.StoreTemporaryKeyForUserAsync(ApiKeyAuthController.CrossEnvPrefix + state.Id, JsonConvert.SerializeObject(state), DateTime.UtcNow.ToOADate(), RemoteIpAddress);
            return state;
        }

        /// <summary>
        /// Gives the other environment's server a token of the user who logged in with the
        /// prepared id, once, within ten minutes, and only for the matching key.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        [Route("crossenv/completelogin")]
        public async Task<Dictionary<string, object>> CompleteCrossEnvLogin(CrossEnvLogin state)
        {
            var stored = string.IsNullOrEmpty(state?.Id) ? null
                : await db.DeleteTemporaryKeyForUserAsync(ApiKeyAuthController.CrossEnvPrefix + state.Id, DateTime.UtcNow.AddMinutes(-10).ToOADate(), "", false, Logger.LogException);
            var login = stored == null ? null : JsonConvert.DeserializeObject<CrossEnvLogin>(stored);
            if (login?.UserId == null || login.Key != state.Key)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid request");
            var user = await userManager.FindByIdAsync(login.UserId.Value)
                ?? throw new ApiException(HttpStatusCode.BadRequest, "Invalid request");
            var uniqueId = Guid.NewGuid();
            db.SetLoggedInUserInfo(user.Id, uniqueId);
            return await (options.Provider as AppOAuthAuthorizationServerProvider).GenerateNewTokenResponse(options, Request.GetOwinContext(), uniqueId,
                user, "full", "", false);
        }

        /// <summary>
        /// Reverses the client's encryption: AES-128-CBC with PKCS7 padding, the key and IV being
        /// the first and second 24 Base64 characters of the generated key. Any failure, a missing
        /// key included, gives an empty string.
        /// </summary>
        public static string Decrypt(string text, string randomKey)
        {
            if (string.IsNullOrEmpty(text) || randomKey == null || randomKey.Length < 48)
                return string.Empty;
            try
            {
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = Convert.FromBase64String(randomKey.Substring(0, 24));
                    aes.IV = Convert.FromBase64String(randomKey.Substring(24, 24));
                    var cipher = Convert.FromBase64String(text);
                    using (var dec = aes.CreateDecryptor())
                        return Encoding.UTF8.GetString(dec.TransformFinalBlock(cipher, 0, cipher.Length));
                }
            }
            catch (Exception ex) when (ex is FormatException || ex is CryptographicException || ex is ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Weak: shorter than 8 or longer than 128 characters, or lacking a digit, an upper-case
        /// letter, a lower-case letter or a special character.
        /// </summary>
        public static bool IsWeakPassword(string password)
        {
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
                return true;
            return !(password.Any(char.IsDigit) && password.Any(char.IsUpper) && password.Any(char.IsLower)
                && password.Any(c => !char.IsLetterOrDigit(c)));
        }

        /// <summary>A random id of the given length from letters and digits.</summary>
        public static string RequestId(int length)
        {
            var bytes = new byte[length * 4];
            secureRandom.GetBytes(bytes);
            var sb = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                sb.Append(RequestIdChars[(int)(BitConverter.ToUInt32(bytes, i * 4) % (uint)RequestIdChars.Length)]);
            return sb.ToString();
        }

        /// <summary>
        /// Changes a local user's password after checking the current one. A weak new password is
        /// refused with 400, as is one equal to the current password.
        /// </summary>
        public static async Task<IdentityResult> ChangePasswordActualAsync(DbContext db, UserValidationConfig userValidation, Identity.UserManager manager,
            long userId, string password, string newPassword, string changeRef)
        {
            var user = await manager.FindByIdAsync(userId);
            if (user == null)
                throw new ApiException(HttpStatusCode.NotFound, "User not found");
            if (user.Source != UserSource.Local)
                throw new ApiException(HttpStatusCode.BadRequest, "Only the password of a local user can be changed here");
            if (IsWeakPassword(newPassword))
                throw new ApiException(HttpStatusCode.BadRequest, "Password must be at least 8 characters, must contain at least one number, upper-case letter, lower-case letter, and special character. It cannot be longer than 128 characters.");
            if (!await manager.CheckPasswordAsync(user, password))
                return IdentityResult.Failed("Incorrect password");
            if (userValidation.PreviousPasswords > 0
                && manager.PasswordHasher.VerifyHashedPassword(user.HashedPassword, newPassword) != PasswordVerificationResult.Failed)
                throw new ApiException(HttpStatusCode.BadRequest, "The new password must differ from the current password");
            user.ChangeRef = changeRef;
            await manager.SetNewPasswordAsync(user, manager.PasswordHasher.HashPassword(newPassword));
            // Rewriting the stamp records now as the password's set date.
            user.ForcePasswordChange = false;
            await manager.ForcePasswordChange(user);
            return IdentityResult.Success;
        }
    }
}
