using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Web.Identity;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Base of controllers whose routes also serve callers without a bearer token: they
    /// authenticate in the action through AuthorizeAsync instead of the [Authorize] filter.
    /// </summary>
    public class ApiKeyAuthController : DbController
    {
        protected readonly UserManager userManager;
        protected readonly ClientFeaturesConfig clientFeatures;
        protected readonly JwtHelper jwtHelper;
        protected readonly OAuthAuthorizationServerOptions options;

        public ApiKeyAuthController(DbContext db, UserManager userManager, ClientFeaturesConfig clientFeatures, JwtHelper jwtHelper, OAuthAuthorizationServerOptions options)
            : base(db)
        {
            this.userManager = userManager;
            this.clientFeatures = clientFeatures;
            this.jwtHelper = jwtHelper;
            this.options = options;
        }

        /// <summary>The sign-in settings, from the request's container scope.</summary>
        protected AuthProvidersConfig ts => (AuthProvidersConfig)Request.GetDependencyScope().GetService(typeof(AuthProvidersConfig));

        /// <summary>
        /// The caller's user id, or 401. With allowBasicAuth a user name and password in basic
        /// authentication are accepted too. With whiteList, a caller who did not sign in through
        /// the token endpoint and comes from the internet needs the sk.InternetAccess right, which
        /// the token endpoint checks for the others.
        /// </summary>
        protected async Task<long> AuthorizeAsync(bool allowBasicAuth = false, bool whiteList = true)
        {
            var hadToken = GetUserId() != 0;
            var userId = await LoadAuthAsync(this, db, userManager, options, ts, clientFeatures, allowBasicAuth);
            if (userId == null)
                throw new ApiException(HttpStatusCode.Unauthorized, "Authorization has been denied for this request.");
            if (whiteList && !hadToken && IsInternetRequest && !await db.HasAccessAsync(userId.Value, false, "sk.InternetAccess"))
                throw new ApiException(HttpStatusCode.Forbidden, "The user does not have rights to access over the internet") { MessageIsInternal = true };
            return userId.Value;
        }

        /// <summary>
        /// The id of the signed-in user: from the bearer token, else (allowBasicAuth) from a
        /// user name and password in basic authentication, which then signs the request in.
        /// Null when neither gives a user.
        /// </summary>
        public static async Task<long?> LoadAuthAsync(ControllerBase controller, DbContext db, UserManager manager, OAuthAuthorizationServerOptions options,
            AuthProvidersConfig authConfig, ClientFeaturesConfig clientFeatures, bool allowBasicAuth)
        {
            var userId = controller.GetUserId();
            if (userId != 0)
                return userId;
            var auth = controller.Request.Headers.Authorization;
            if (allowBasicAuth && auth != null && "Basic".Equals(auth.Scheme, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(auth.Parameter))
            {
                var (basicUserId, userName) = await AppOAuthAuthorizationServerProvider.GetBasicAuthUserAsync(auth, manager);
                if (basicUserId.HasValue)
                {
                    ControllerBase.SetNonTokenUser(controller, new NonTokenUser(basicUserId.Value, userName, null, "full"));
                    db.SetLoggedInUserInfo(basicUserId.Value, Guid.NewGuid());
                    return basicUserId;
                }
            }
            return null;
        }

        public class ProfileDetails
        {
            public long Id { get; set; }
            public string UserName { get; set; }
            public string FirstName { get; set; }
            public string MiddleName { get; set; }
            public string LastName { get; set; }
            public string Email { get; set; }
            /// <summary>Those of the requested rights the user holds.</summary>
            public string[] Rights { get; set; }
            public ClientFeaturesConfig Features { get; set; }
        }

        /// <summary>Who the user is, which of the asked rights they hold, and the client features.</summary>
        public static async Task<ProfileDetails> GetProfileDetailsAsync(UserManager manager, long userId, DbContext db, string[] rights, bool isInternetRequest, ClientFeaturesConfig clientFeatures)
        {
            var user = await manager.FindByIdAsync(userId);
            var held = new List<string>();
            foreach (var right in rights ?? new string[0])
                if (await db.HasAccessAsync(userId, isInternetRequest, right))
                    held.Add(right);
            return new ProfileDetails
            {
                Id = userId,
                UserName = user?.UserName,
                FirstName = user?.FirstName,
                MiddleName = user?.MiddleName,
                LastName = user?.LastName,
                Email = user?.Email,
                Rights = held.ToArray(),
                Features = clientFeatures,
            };
        }

        internal const string CrossEnvPrefix = "crossenv:";

        /// <summary>
        /// A login made for another environment (x-cross-env-login-id) records its user under the
        /// prepared login id, for that environment to complete. The prepared key must still be
        /// there; otherwise nothing is stored.
        /// </summary>
        public static async Task StoreCrossEnvLoginAsync(DbContext db, long userId, string crossEnvLoginId, IDictionary<string, object> properties, LogExceptionDelegate log)
        {
            if (string.IsNullOrEmpty(crossEnvLoginId))
                return;
            try
            {
                var prepared = await db.DeleteTemporaryKeyForUserAsync(CrossEnvPrefix + crossEnvLoginId, DateTime.UtcNow.AddMinutes(-10).ToOADate(), "", false, log);
                if (string.IsNullOrEmpty(prepared))
                    return;
                var record = JsonConvert.DeserializeObject<UsersController.CrossEnvLogin>(prepared);
                record.UserId = userId;
                await db.StoreTemporaryKeyForUserAsync(CrossEnvPrefix + crossEnvLoginId, JsonConvert.SerializeObject(record), DateTime.UtcNow.ToOADate(), "");
            }
            catch (Exception ex)
            {
                log(LogSeverity.Error, ex, "Failed to store the login for another environment");
            }
        }
    }
}
