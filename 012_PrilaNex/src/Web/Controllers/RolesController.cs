/*
 * Manages roles and role membership through two route families. Routes under api/roles sit behind
 * the class-level [Authorize] and take the caller from GetUserId(). Routes under api/idam are
 * marked AllowAnonymous and call AuthorizeAsync(whiteList: false) themselves to get the caller's
 * id. Overloads that take a request body (RoleInput, UserInput, UserRoleInput) just forward to the
 * overload with route parameters. Each change follows the same order: permission check, Change
 * Reference check when EnforceChangeRef is set, DetectMaliciousInputs, database write, then an
 * Info log line. The bulk include and exclude actions end by returning the role's refreshed active
 * members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

using Microsoft.Owin.Security.OAuth;

using PrilaNex.Database;
using PrilaNex.AppModel;
using User = PrilaNex.AppModel.User;
using PrilaNex.AppModel.Api;
using PrilaNex.net;
using PrilaNex.Web.Identity;

namespace PrilaNex.Web.Controllers
{
    [Authorize]
    [RoutePrefix("api/roles")]
    public class RolesController : ApiKeyAuthController
    {
        /// <summary>
        /// Used only by the change actions, for the malicious-input check and the EnforceChangeRef
        /// switch.
        /// </summary>
        InputValidationConfig inputValidation;
        AuthProvidersConfig authProvidersConfig;

        /// <summary>
        /// Everything except inputValidation and authProvidersConfig goes to ApiKeyAuthController,
        /// which supplies AuthorizeAsync, GetUserId and IsInternetRequest.
        /// </summary>
        public RolesController(DbContext db, InputValidationConfig inputValidation, UserManager userManager, ClientFeaturesConfig clientFeatures, 
            AuthProvidersConfig authProvidersConfig, JwtHelper jwtHelper, OAuthAuthorizationServerOptions options): 
            base(db, userManager, clientFeatures, jwtHelper, options)
        {
            this.authProvidersConfig = authProvidersConfig;
            this.inputValidation = inputValidation;
        }

        [Route("")]
        [HttpGet]
        public async Task<ListItems<Role>> Get()
        {
            // Role visibility depends on both the caller and IsInternetRequest, so the same user
            // can get a different list depending on where the request comes from.
            return WrapInList(await db.GetRolesAsync(GetUserId(), IsInternetRequest));
        }

        [HttpPost]
        [HttpGet]
        [AllowAnonymous]
        [Route("~/api/idam/roles")]
        public async Task<ListItems<Role>> GetRoles()
        {
            // AuthorizeAsync runs only to authenticate the idam caller. Its returned id is
            // discarded, and GetUserId() supplies the id for the query.
            await AuthorizeAsync(whiteList: false);

            return WrapInList(await db.GetRolesAsync(GetUserId(), IsInternetRequest));
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/users/byrole")]
        public Task<ListItems<UserRole>> GetUsers(RoleInput input)
        {
            // Forwards the role name from the body to the route-based overload below, so both
            // paths share one access check.
            return GetUsers(input.Role);
        }

        [HttpPost]
        [HttpGet]
        [AllowAnonymous]
        [Route("~/api/idam/role/{name}/users")]
        public async Task<ListItems<UserRole>> GetUsers(string name)
        {
            // A null from CanManageRoleAsync means the caller cannot manage this role. The check
            // uses the id returned by AuthorizeAsync.
            long userId = await AuthorizeAsync(whiteList: false);

            if (await db.CanManageRoleAsync(userId, IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for idam users in role API") { MessageIsInternal = true };
            }

            // nonActiveToo: false lists only active members, while GetAllUsers below passes true.
            return WrapInList(await db.GetUsersInRoleAsync(name, nonActiveToo: false));
        }

        [Route("{name}")]
        [HttpGet]
        public async Task<ListItems<UserRole>> GetAllUsers(string name)
        {
            // Authenticates again on top of [Authorize], and then applies the same manage-role
            // check as the idam variant.
            long userId = await AuthorizeAsync(whiteList: false);

            if (await db.CanManageRoleAsync(userId, IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for idam users in role API") { MessageIsInternal = true };
            }

            return WrapInList(await db.GetUsersInRoleAsync(name, nonActiveToo: true));
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/roles/byuser")]
        public Task<ListItems<string>> GetRolesOfUser(UserInput input)
        {
            return GetRolesOfUser(input.UserName);
        }

        [HttpPost]
        [HttpGet]
        [AllowAnonymous]
        [Route("~/api/idam/user/{name}/roles")]
        public async Task<ListItems<string>> GetRolesOfUser(string name)
        {
            // Any authenticated idam caller may list any user's roles; there is no per-role check
            // here.
            await AuthorizeAsync(whiteList: false);

            return WrapInList(await db.GetRolesOfUserByNameAsync(name));
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/userhasrole")]
        public Task<bool> DoesUserBelongToRole(UserRoleInput input)
        {
            return DoesUserBelongToRole(input.UserName, input.RoleName);
        }

        [HttpPost]
        [HttpGet]
        [AllowAnonymous]
        [Route("~/api/idam/user/{userName}/role/{roleName}")]
        public async Task<bool> DoesUserBelongToRole(string userName, string roleName)
        {
            await AuthorizeAsync(whiteList: false);

            IEnumerable<string> roles = await db.GetRolesOfUserByNameAsync(userName);

            // Enumerable.Contains uses default string equality, which is case-sensitive: with
            // roles ["Admin"], a roleName of "admin" returns false.
            return roles.Contains(roleName);
        }

        [Route("create/{name}")]
        [HttpPost]
        public async Task Create(string name, SecurityActionInput input)
        {
            // Creating a role needs the global "sk.CreateRoles" permission, not a per-role manage
            // check.
            if (!await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.CreateRoles"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to create a role failed") { MessageIsInternal = true };
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must be provided");
            }

            // Rejects names containing characters not allowed in file names. For example, "a/b"
            // fails because '/' is invalid on every platform.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must not contain special characters");
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                // input may be null when no body is sent. The null-conditional then treats the
                // Change Reference as missing.
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            // Both the role name and the Change Reference are checked; later actions check only
            // the Change Reference.
            if (inputValidation.DetectMaliciousInputs(name, input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            await db.CreateRoleAsync(name, input?.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "New role created with name " + name);
        }

        [Route("{name}/include")]
        [HttpPost]
        public async Task<ListItems<UserRole>> IncludeUsers(string name, UpdateRoleUsersInput input)
        {
            // Membership changes by user id need manage rights on this particular role.
            if (await db.CanManageRoleAsync(GetUserId(), IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to include users in role") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // The whole UserIds array goes to the database in one call.
            await db.IncludeUsersInRoleAsync(name, input.UserIds, input.ChangeRef);

            // For UserIds [5, 9] and role "Ops" this logs "Users 5, 9 included in role Ops".
            Logger.LogMessage(LogSeverity.Info, "Users " + string.Join(", ", input.UserIds.Select(u => u.ToString())) + " included in role " + name);

            // Calls the idam GetUsers(string) overload, which runs AuthorizeAsync and the
            // manage-role check again and returns only active members.
            return await GetUsers(name);
        }

        [Route("~/api/idam/includeuserinrole")]
        [HttpPost]
        [AllowAnonymous]
        public Task IncludeUsers(UserRoleInput input)
        {
            // UserRoleInput derives from SecurityActionInput, so one body supplies the role name,
            // the user name and the Change Reference.
            return IncludeUsers(input.RoleName, input.UserName, input);
        }

        [Route("~/api/idam/role/{name}/include/{userName}")]
        [HttpPost]
        [AllowAnonymous]
        public async Task IncludeUsers(string name, string userName, SecurityActionInput input)
        {
            long userId = await AuthorizeAsync(whiteList: false);

            if (await db.CanManageRoleAsync(userId, IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to include users in role via API failed") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Users are resolved by user name. An unknown name gives 400, not 404.
            User user = await db.GetUserByUserNameAsync(userName);

            if (user == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "User not found");
            }

            // IncludeRolesForUserAsync takes a list of role names, so the single role is wrapped
            // in a one-element list.
            List<string> roles = new List<string>() { name };

            await db.IncludeRolesForUserAsync(user.Id, roles, input?.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "User " + user.UserName + " included in role " + name);
        }

        [Route("{name}/exclude")]
        [HttpPost]
        public async Task<ListItems<UserRole>> ExcludeUsers(string name, UpdateRoleUsersInput input)
        {
            // Exclusion uses the same manage-role permission as inclusion.
            if (await db.CanManageRoleAsync(GetUserId(), IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to exclude users from role") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Removes every listed id from the role in a single database call.
            await db.ExcludeUsersFromRoleAsync(name, input.UserIds, input.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "Users " + string.Join(", ", input.UserIds.Select(u => u.ToString())) + " excluded from role " + name);

            // Like IncludeUsers, the response is the role's active membership after the change,
            // fetched through the idam GetUsers path.
            return await GetUsers(name);
        }

        [Route("~/api/idam/excludeuserfromrole")]
        [HttpPost]
        [AllowAnonymous]
        public Task ExcludeUsers(UserRoleInput input)
        {
            // Forwards to the route overload using the body's role and user names, with the body
            // itself as the Change Reference source.
            return ExcludeUsers(input.RoleName, input.UserName, input);
        }

        [Route("~/api/idam/role/{name}/exclude/{userName}")]
        [HttpPost]
        [AllowAnonymous]
        public async Task ExcludeUsers(string name, string userName, SecurityActionInput input)
        {
            long userId = await AuthorizeAsync(whiteList: false);

            if (await db.CanManageRoleAsync(userId, IsInternetRequest, name) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to exclude users from role via API failed") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            User user = await db.GetUserByUserNameAsync(userName);

            if (user == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "User not found");
            }

            // The role is again wrapped in a one-element list for the per-user exclusion call.
            List<string> roles = new List<string>() { name };

            await db.ExcludeRolesForUserAsync(user.Id, roles, input?.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "User " + user.UserName + " excluded from role " + name);
        }

        [Route("{name}/enable")]
        [HttpPost]
        public async Task EnableRole(string name, SecurityActionInput input)
        {
            // Enabling and disabling roles need "sk.CreateRoles", the same permission as creation,
            // not per-role manage rights.
            if (!await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.CreateRoles"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to enable role failed") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // The role is marked active again by name. Membership is not touched.
            await db.SetRoleActiveAsync(name, true, input?.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "Role with name " + name + " enabled");
        }

        [Route("{name}/disable")]
        [HttpPost]
        public async Task DisableRole(string name, SecurityActionInput input)
        {
            if (!await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.CreateRoles"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to disable role failed") { MessageIsInternal = true };
            }

            if (authProvidersConfig.EnforceChangeRef)
            {
                if (string.IsNullOrEmpty(input?.ChangeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input?.ChangeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Marks the role inactive by name. Members stay assigned, and GetAllUsers still lists
            // them because it includes non-active entries.
            await db.SetRoleActiveAsync(name, false, input?.ChangeRef);

            Logger.LogMessage(LogSeverity.Info, "Role with name " + name + " disabled");
        }

        /// <summary>
        /// Body for the POST variant of users-by-role: {"Role": "..."}.
        /// </summary>
        public class RoleInput
        {
            public string Role { get; set; }
        }

        /// <summary>
        /// Body for the POST variant of roles-by-user: {"UserName": "..."}.
        /// </summary>
        public class UserInput
        {
            public string UserName { get; set; }
        }

        /// <summary>
        /// Body for the idam single-user include, exclude and membership checks. Because it
        /// inherits SecurityActionInput, it also carries the Change Reference.
        /// </summary>
        public class UserRoleInput: SecurityActionInput
        {
            public string UserName { get; set; }
            public string RoleName { get; set; }
        }

        /// <summary>
        /// Body for the bulk include and exclude actions: the user ids to change plus the inherited
        /// Change Reference.
        /// </summary>
        public class UpdateRoleUsersInput: SecurityActionInput
        {
            public long[] UserIds { get; set; }
        }
    }
}
