/*
 * Serves the rights administration API: listing rights and their grants, granting, denying and
 * deleting rights for users, roles and internet access, defining rights, exporting security
 * matrices, and paging through the security audit trail. Most actions first ask the database
 * whether the caller holds a permission, using CanManageRightAsync for a named right or
 * HasAccessAsync for fixed ones such as sk.ViewSecurityMatrix. They then validate input, call the
 * database and log. The idam routes carry AllowAnonymous and get the caller from AuthorizeAsync.
 * Audit rows become AccessControlAction records in GetFilteredAccessControlActions, which
 * AccessControlActions pages through and DownloadAllActionsWithToken exports in full once
 * DownloadAllActions has issued a token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Net;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Web.Identity;
using Microsoft.Owin.Security.OAuth;
using OfficeOpenXml;
using PrilaNex.AppModel.Sql;
using PrilaNex.net;
using System.IO;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Authorize applies to every action unless the action carries AllowAnonymous, as the idam
    /// routes do. Routes that start with ~ ignore the api/rights prefix.
    /// </summary>
    [Authorize]
    [RoutePrefix("api/rights")]
    public class RightsController: ApiKeyAuthController
    {
        /// <summary>
        /// Its ExtApps keys are handed to Role.Split whenever an audit row names a role, to
        /// separate a product from the role name.
        /// </summary>
        private readonly ExtAppsConfig extAppsConfig;
        /// <summary>
        /// Screens free-text request fields through DetectMaliciousInputs before any database write
        /// or definition change.
        /// </summary>
        private readonly InputValidationConfig inputValidation;

        /// <summary>
        /// db, userManager, clientFeatures, jwtHelper and options go to the base controller; only
        /// the two configs are kept here.
        /// </summary>
        public RightsController(DbContext db, UserManager userManager, ExtAppsConfig extAppsConfig, 
            ClientFeaturesConfig clientFeatures, JwtHelper jwtHelper, InputValidationConfig inputValidation, OAuthAuthorizationServerOptions options) :
            base(db, userManager, clientFeatures, jwtHelper, options)
        {
            this.extAppsConfig = extAppsConfig;
            this.inputValidation = inputValidation;
        }

        [Route]
        [HttpGet]
        public async Task<ListItems<Right>> Get ()
        {
            // No separate permission check runs here: GetRightsWithAccessCheckAsync receives the
            // caller's id and the internet flag and does the filtering itself, and WrapInList
            // packs the result into the ListItems shape.
            return WrapInList(await db.GetRightsWithAccessCheckAsync(GetUserId(), IsInternetRequest));
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/grant/run")]
        public async Task GrantRights(IdamRight input)
        {
            // AllowAnonymous lifts the class-level Authorize filter, so the caller's id comes from
            // AuthorizeAsync, and the permission check below runs on it.
            long adminUserId = await AuthorizeAsync (false);
            // The caller must be able to manage sk.RunActivity. An empty result from
            // CanManageRightAsync gives 403 before any input is looked at.
            if (!(await db.CanManageRightAsync (adminUserId, IsInternetRequest, "sk.RunActivity")).Any()) {
                throw new ApiException (
                    HttpStatusCode.Forbidden, "Request to grant rights by " + GetUserName () + " denied") {
                    MessageIsInternal = true
                };
            }

            // Role and module must be non-blank. A null role is caught here, before IndexOfAny
            // would be called on it.
            if (String.IsNullOrWhiteSpace(input.role)) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must be provided");
            }

            // Rejects a role name containing any character from Path.GetInvalidFileNameChars, such
            // as '/' or the null character. The same rule applies to role names in
            // ListRightsByRole and to right names in NewRight.
            if (input.role.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must not contain special characters");
            }

            if (String.IsNullOrWhiteSpace(input.module)) {
                throw new ApiException(HttpStatusCode.BadRequest, "Module name must be provided");
            }

            // The change reference is required only when ts.EnforceChangeRef is set. Otherwise a
            // null or empty changeRef passes on to the database call.
            if (ts.EnforceChangeRef)
            {
                if (String.IsNullOrEmpty(input?.changeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            // Runs after the shape checks, so a blank role or module gets its specific 400 message
            // first. group and changeRef may still be null or empty at this point.
            if (inputValidation.DetectMaliciousInputs(input.role, input.module, input.group, input.changeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Without a group the grant covers the whole module: key column Schema, value the
            // module name. With a group it uses key column SchemaGroup and the value module.group,
            // so module Sales with group Q1 gives Sales.Q1. SecurityInfosToIdamRights and
            // ListRightsByModule read that form back.
            if (String.IsNullOrEmpty(input.group))
            {
                await db.UpdateRoleRightsAsync(new List<string> { input.role }, "sk.RunActivity", "Schema", input.module, RightUpdateType.Grant, input.changeRef);
            }
            else
            {
                await db.UpdateRoleRightsAsync(new List<string> { input.role }, "sk.RunActivity", "SchemaGroup", input.module + "." + input.group, RightUpdateType.Grant, input.changeRef
                    );
            }

            // Only the log wording depends on the group; the grant has already been written.
            string appendGroup = String.IsNullOrWhiteSpace(input.group) ? "" : " that belong to the group " + input.group;

            Logger.LogMessage(LogSeverity.Info, "Role with name " + input.role + " has been granted the right to run all activities in module " + input.module + appendGroup
                );
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/delete/run")]
        public async Task DeleteRights(IdamRight input)
        {
            // Same caller resolution and sk.RunActivity gate as GrantRights, with its own denial
            // message.
            long adminUserId = await AuthorizeAsync (false);
            if (!(await db.CanManageRightAsync (adminUserId, IsInternetRequest, "sk.RunActivity")).Any()) {
                throw new ApiException (
                    HttpStatusCode.Forbidden, "Request to delete rights by " + GetUserName () + " denied") {
                    MessageIsInternal = true
                };
            }

            // Same role, module, change reference and screening rules as GrantRights, in the same
            // order.
            if (String.IsNullOrWhiteSpace(input.role)) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must be provided");
            }

            if (input.role.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must not contain special characters");
            }

            if (String.IsNullOrWhiteSpace(input.module)) {
                throw new ApiException(HttpStatusCode.BadRequest, "Module name must be provided");
            }

            if (ts.EnforceChangeRef)
            {
                if (String.IsNullOrEmpty(input?.changeRef))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
                }
            }

            if (inputValidation.DetectMaliciousInputs(input.role, input.module, input.group, input.changeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // A named group removes only that one SchemaGroup rule. With no group, every group
            // rule under the module and then the module rule are removed below.
            if (!String.IsNullOrEmpty(input.group))
            {
                await db.UpdateRoleRightsAsync(new List<string> { input.role }, "sk.RunActivity", "SchemaGroup", input.module + "." + input.group, RightUpdateType.Delete, input.changeRef
                    );
            }
            else
            {
                // Revoke rights from groups first (will fail if the Schema knowledge is lost first)
                var inputModule = input.module + ".";
                // Candidates are the SchemaGroup rules for sk.RunActivity whose value starts with
                // the module plus a dot. Module Sales matches Sales.Q1 but not SalesEU.Q1, because
                // the trailing dot excludes SalesEU. The rules are read for every role, and each
                // matching value is then deleted for input.role.
                var groups = (await db.GetRoleAccessRulesAsync()).Where(r => r.RightName == "sk.RunActivity" && r.KeyColumnName == "SchemaGroup" && r.KeyColumnValue.StartsWith(inputModule)).Select(r => r.KeyColumnValue);
                // The group deletions and the module deletion share one transaction, and Commit is
                // reached only after all of them have returned. An exception leaves the using
                // block without committing.
                using (db.BeginTransaction())
                {
                    // The Where query is evaluated here, over the rule list that was already read.
                    foreach (var group in groups)
                    {
                        await db.UpdateRoleRightsAsync(new List<string> { input.role }, "sk.RunActivity", "SchemaGroup", group, RightUpdateType.Delete, input.changeRef
                            );
                    }

                    // The Schema rule goes last, after its groups, as the comment above requires.
                    await db.UpdateRoleRightsAsync(new List<string> { input.role }, "sk.RunActivity", "Schema", input.module, RightUpdateType.Delete, input.changeRef
                        );
                    db.Transaction.Commit();
                }
            }

            // Mirrors the GrantRights log text. The group wording appears only for a non-blank
            // group.
            string appendGroup = String.IsNullOrWhiteSpace(input.group) ? "" : " which belong to the group " + input.group;

            Logger.LogMessage(LogSeverity.Info, "The right to run all activities in module " + input.module + appendGroup + " have been revoked from the role with name " + input.role
                );
        }

        /// <summary>
        /// Turns sk.RunActivity rules into IdamRight records for the idam list endpoints. Rows
        /// whose Source is Direct are dropped, and the remaining Source is reported as the role
        /// name.
        /// </summary>
        List<IdamRight> SecurityInfosToIdamRights(List<SecurityInfo> rights)
        {
            return rights
                .Where(r => r.Source != "Direct")
                .Select(r =>
                {
                    // isModule is true for SchemaGroup rows, and only those take Module and Group
                    // from SplitByFirst on '.'. For any other key column, such as Schema, the
                    // whole KeyColumnValue becomes the module and the group is empty.
                    bool isModule = r.KeyColumnName.EqualsI("SchemaGroup");
                    r.KeyColumnValue.SplitByFirst('.', out var Module, out var Group);
                    return new IdamRight
                    {
                        module = isModule ? Module : r.KeyColumnValue,
                        group = isModule ? Group : "",
                        role = r.Source,
                    };
                })
                .ToList();
        }

        /// <summary>
        /// Request body for the POST form of ListRightsByRole; the role name is read from Role.
        /// </summary>
        public class RoleInput
        {
            public string Role { get; set; }
        }

        /// <summary>
        /// Request body for the POST form of ListRightsByModule; the module name is read from
        /// Module.
        /// </summary>
        public class ModuleInput
        {
            public string Module { get; set; }
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/run/listbyrole")]
        public Task<List<IdamRight>> ListRightsByRole(RoleInput input)
        {
            // Forwards to the string overload, which does the authorisation and validation.
            return ListRightsByRole(input.Role);
        }

        /// <summary>
        /// Also reachable by GET or POST with the role in the path. Viewing needs
        /// sk.ViewSecurityMatrix through HasAccessAsync, not the manage check that the grant
        /// endpoints use.
        /// </summary>
        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/run/listbyrole/{role}")]
        public async Task<List<IdamRight>> ListRightsByRole(string role)
        {
            long adminUserId = await AuthorizeAsync (false);
            if (!(await db.HasAccessAsync (adminUserId, IsInternetRequest, "sk.ViewSecurityMatrix"))) {
                throw new ApiException (
                    HttpStatusCode.Forbidden, "Request to list rights by " + GetUserName () + " denied") {
                    MessageIsInternal = true
                };
            }

            // The role is checked after the permission check, so an unauthorised caller gets 403
            // even when the role is blank.
            if (String.IsNullOrWhiteSpace(role)) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must be provided");
            }

            if (role.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ApiException(HttpStatusCode.BadRequest, "Role name must not contain special characters");
            }

            // Rules are read for all roles and filtered in memory, with an exact match on Source
            // and only sk.RunActivity rules kept.
            var rights = (await db.GetRoleAccessRulesAsync())
                .Where(r => r.Source == role && r.RightName == "sk.RunActivity")
                .ToList();
            return SecurityInfosToIdamRights(rights);
        }

        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/run/listall")]
        public async Task<List<IdamRight>> ListAllRights()
        {
            // Same sk.ViewSecurityMatrix gate as ListRightsByRole.
            long adminUserId = await AuthorizeAsync (false);
            if (!(await db.HasAccessAsync (adminUserId, IsInternetRequest, "sk.ViewSecurityMatrix"))) {
                throw new ApiException (
                    HttpStatusCode.Forbidden, "Request to list rights by " + GetUserName () + " denied") {
                    MessageIsInternal = true
                };
            }

            // Same as ListRightsByRole without the role filter. Direct rows are still removed by
            // SecurityInfosToIdamRights.
            var rights = (await db.GetRoleAccessRulesAsync())
                .Where(r => r.RightName == "sk.RunActivity")
                .ToList();
            return SecurityInfosToIdamRights(rights);
        }

        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/run/listbymodule")]
        public Task<List<IdamRight>> ListRightsByModule(ModuleInput input)
        {
            // Forwards to the string overload, which does the authorisation.
            return ListRightsByModule(input.Module);
        }

        [HttpGet]
        [HttpPost]
        [AllowAnonymous]
        [Route("~/api/idam/rights/run/listbymodule/{module}")]
        public async Task<List<IdamRight>> ListRightsByModule(string module)
        {
            long adminUserId = await AuthorizeAsync (false);
            if (!(await db.HasAccessAsync (adminUserId, IsInternetRequest, "sk.ViewSecurityMatrix"))) {
                throw new ApiException (
                    HttpStatusCode.Forbidden, "Request to list rights by " + GetUserName () + " denied") {
                    MessageIsInternal = true
                };
            }

            // Matching follows the keys that GrantRights writes. A Schema rule must equal the
            // module exactly, and a SchemaGroup rule must start with the module plus '.'. So Sales
            // matches Sales and Sales.Q1 but not SalesEU.Q1. Rules for other rights or other key
            // columns return false.
            var inputModule = module + ".";
            var rights = (await db.GetRoleAccessRulesAsync()).Where(r =>
            {
                if (r.RightName == "sk.RunActivity")
                {
                    if (!(r.KeyColumnName.EqualsI("Schema") || r.KeyColumnName.EqualsI("SchemaGroup")))
                    {
                        return false;
                    }

                    return r.KeyColumnName.EqualsI("SchemaGroup") ? r.KeyColumnValue.StartsWith(inputModule) : r.KeyColumnValue == @module;
                }
                return false;
            })
                .ToList();

            return SecurityInfosToIdamRights(rights);
        }

        /// <summary>
        /// Returns the Right definition for rightName and keyColumnName if the caller can manage
        /// that right.
        /// </summary>
        [Route("{rightName}/{keyColumnName}")]
        [HttpGet]
        public async Task<Right> GetSpecificRights(string rightName, string keyColumnName)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view rights failed")
                {
                    MessageIsInternal = true
                };
            }

            // A null right is reported as 400 Invalid inputs rather than 404.
            var right = await db.GetSpecificRightsAsync(rightName, keyColumnName);
            if (right == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid inputs");
            }
            return right;
        }

        [Route("{rightName}")]
        [HttpGet]
        public Task<RightGrantInfo> GetGrants(string rightName)
        {
            // The unscoped form passes db.Dialect.Empty for both key column name and value. The
            // unscoped update routes use the same values, so this reads the grants those routes
            // write.
            return GetGrants(rightName, db.Dialect.Empty, db.Dialect.Empty);
        }

        /// <summary>
        /// The catch-all {*keyColumnValue} takes the rest of the path, so a value containing '/'
        /// arrives whole. UpdateRights calls this after each change to return the refreshed grants.
        /// </summary>
        [Route("{rightName}/{keyColumnName}/{*keyColumnValue}")]
        [HttpGet]
        public async Task<RightGrantInfo> GetGrants(string rightName, string keyColumnName, string keyColumnValue)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view rights failed")
                {
                    MessageIsInternal = true
                };
            }

            // A result without a Right means the right or key column was not recognised, reported
            // as 400.
            var grantInfo = await db.GetRightGrantsAsync(rightName, keyColumnName, keyColumnValue);
            if (grantInfo.Right == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid inputs");
            }
            return grantInfo;
        }

        [Route("internet/{rightName}")]
        [HttpGet]
        public Task<RightGrantInfo> GetInternetGrants(string rightName)
        {
            // Unscoped internet grants, using the same Dialect.Empty pair as the unscoped internet
            // update route.
            return GetInternetGrants(rightName, db.Dialect.Empty, db.Dialect.Empty);
        }

        /// <summary>
        /// Internet counterpart of GetGrants: the same manage check, but the data comes from
        /// GetInternetRightGrantsAsync.
        /// </summary>
        [Route("internet/{rightName}/{keyColumnName}/{*keyColumnValue}")]
        [HttpGet]
        public async Task<RightGrantInfo> GetInternetGrants(string rightName, string keyColumnName, string keyColumnValue)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view internet rights failed")
                {
                    MessageIsInternal = true
                };
            }

            var grantInfo = await db.GetInternetRightGrantsAsync(rightName, keyColumnName, keyColumnValue);
            if (grantInfo.Right == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid inputs");
            }
            return grantInfo;
        }

        /// <summary>
        /// Body for user grant changes: the user ids plus the ChangeRef inherited from
        /// SecurityActionInput.
        /// </summary>
        public class UpdateUserRightsInput : SecurityActionInput
        {
            public long[] UserIds { get; set; }
        }
        /// <summary>
        /// The route constraint admits only grant, deny or delete as the type segment, which
        /// MakeRightUpdateType then maps to the enum.
        /// </summary>
        [Route("{rightName}/users/{type:regex(^(grant|deny|delete)$)}")]
        [HttpPost]
        public Task<RightGrantInfo> UpdateUserRights(string rightName, string type, UpdateUserRightsInput input)
        {
            // Unscoped user change: both key column arguments are db.Dialect.Empty. The long[] of
            // ids selects the user overload of UpdateRights.
            return UpdateRights(rightName, db.Dialect.Empty, db.Dialect.Empty, MakeRightUpdateType(type), input.UserIds, input.ChangeRef);
        }

        [Route("{rightName}/users/{type:regex(^(grant|deny|delete)$)}/{keyColumnName}/{*keyColumnValue}")]
        [HttpPost]
        public Task<RightGrantInfo> UpdateUserRights(string rightName, string type, string keyColumnName, string keyColumnValue, UpdateUserRightsInput input)
        {
            return UpdateRights(rightName, keyColumnName, keyColumnValue, MakeRightUpdateType(type), input.UserIds, input.ChangeRef);
        }

        /// <summary>
        /// Body for role grant changes. Its string[] RoleNames selects the role overload of
        /// UpdateRights.
        /// </summary>
        public class UpdateRoleRightsInput : SecurityActionInput
        {
            public string[] RoleNames { get; set; }
        }
        [Route("{rightName}/roles/{type:regex(^(grant|deny|delete)$)}")]
        [HttpPost]
        public Task<RightGrantInfo> UpdateRoleRights(string rightName, string type, UpdateRoleRightsInput input)
        {
            // Unscoped role change, with the same Dialect.Empty pair as the unscoped user route.
            return UpdateRights(rightName, db.Dialect.Empty, db.Dialect.Empty, MakeRightUpdateType(type), input.RoleNames, input.ChangeRef);
        }

        [Route("{rightName}/roles/{type:regex(^(grant|deny|delete)$)}/{keyColumnName}/{*keyColumnValue}")]
        [HttpPost]
        public Task<RightGrantInfo> UpdateRoleRights(string rightName, string type, string keyColumnName, string keyColumnValue, UpdateRoleRightsInput input)
        {
            return UpdateRights(rightName, keyColumnName, keyColumnValue, MakeRightUpdateType(type), input.RoleNames, input.ChangeRef);
        }

        [Route("{rightName}/internet/{type:regex(^(grant|deny|delete)$)}")]
        [HttpPost]
        public Task UpdateInternetRight(string rightName, string type, SecurityActionInput input)
        {
            // Internet rights name no user or role, so the body carries only the change reference.
            // input?.ChangeRef gives null when no body is sent, which is rejected only when change
            // references are enforced.
            return UpdateInternetRights(rightName, db.Dialect.Empty, db.Dialect.Empty, MakeRightUpdateType(type), input?.ChangeRef
            );
        }

        [Route("{rightName}/internet/{type:regex(^(grant|deny|delete)$)}/{keyColumnName}/{*keyColumnValue}")]
        [HttpPost]
        public Task UpdateInternetRight(string rightName, string type, string keyColumnName, string keyColumnValue, SecurityActionInput input)
        {
            // Scoped form; keyColumnValue may contain '/' through the catch-all segment.
            return UpdateInternetRights(rightName, keyColumnName, keyColumnValue, MakeRightUpdateType(type), input?.ChangeRef
            );
        }

        /// <summary>
        /// Shared by both UpdateInternetRight routes. It checks permission on the right, then the
        /// change reference rule and input screening, then updates and logs. Unlike UpdateRights it
        /// returns nothing.
        /// </summary>
        async Task UpdateInternetRights(string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, string changeRef)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to update internet rights failed")
                {
                    MessageIsInternal = true
                };
            }

            if (ts.EnforceChangeRef && String.IsNullOrEmpty(changeRef))  // change reference is only compulsory if enforced
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
            }

            // Only changeRef is screened here; the right name and key column values come from the
            // route.
            if (inputValidation.DetectMaliciousInputs(changeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            await db.UpdateInternetRightsAsync(rightName, keyColumnName, keyColumnValue, updateType, changeRef);

            // The enum name leads the message, for example "Grant internet access for right R at
            // Col = 5".
            Logger.LogMessage(LogSeverity.Info, updateType.ToString() + " internet access for right " + rightName + " at " + keyColumnName + " = " + keyColumnValue);
        }

        /// <summary>
        /// Turns the route segment into RightUpdateType with a case-insensitive Enum.Parse, so
        /// grant maps to Grant and delete to Delete. A name that is not an enum member makes
        /// Enum.Parse throw.
        /// </summary>
        private static RightUpdateType MakeRightUpdateType(string type)
        {
            return (RightUpdateType)Enum.Parse(typeof(RightUpdateType), type, true);
        }

        /// <summary>
        /// User overload. It runs the same checks as the role overload and then calls
        /// UpdateUserRightsAsync.
        /// </summary>
        async Task<RightGrantInfo> UpdateRights(string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, long[] userIds, string changeRef)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to update rights failed")
                {
                    MessageIsInternal = true
                };
            }

            if (ts.EnforceChangeRef && String.IsNullOrEmpty(changeRef))  // change reference is only compulsory if enforced
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
            }

            if (inputValidation.DetectMaliciousInputs(changeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Every id in userIds gets the same update type for the same right and scope.
            await db.UpdateUserRightsAsync(userIds, rightName, keyColumnName, keyColumnValue, updateType, changeRef);

            // Ids are joined with ", ", so ids 3 and 7 are logged as "3, 7".
            Logger.LogMessage(LogSeverity.Info, updateType.ToString() + " right " + rightName + " for users " + String.Join(", ", userIds.Select(u => u.ToString())) + " at " + keyColumnName + " = " + keyColumnValue
                );

            // GetGrants repeats the manage check and reads back the grants for the same scope, so
            // the response shows the state after the change.
            return await GetGrants(rightName, keyColumnName, keyColumnValue);
        }

        /// <summary>
        /// Role overload. It is the same as the user overload except for UpdateRoleRightsAsync and
        /// the role names in the log.
        /// </summary>
        async Task<RightGrantInfo> UpdateRights(string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, string[] roleNames, string changeRef)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to update rights failed")
                {
                    MessageIsInternal = true
                };
            }

            if (ts.EnforceChangeRef && String.IsNullOrEmpty(changeRef))  // change reference is only compulsory if enforced
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Change Reference must be provided");
            }

            if (inputValidation.DetectMaliciousInputs(changeRef))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            await db.UpdateRoleRightsAsync(roleNames, rightName, keyColumnName, keyColumnValue, updateType, changeRef);

            // Role names are joined with ", " the same way user ids are.
            Logger.LogMessage(LogSeverity.Info, updateType.ToString() + " right " + rightName + " for roles " + String.Join(", ", roleNames) + " at " + keyColumnName + " = " + keyColumnValue
                );

            // Returns the refreshed grants for the scope just changed.
            return await GetGrants(rightName, keyColumnName, keyColumnValue);
        }

        [Route("newright")]
        [HttpPost]
        public async Task<Right> NewRight(Right r)
        {
            // Defining a right requires sk.DefineRights, checked with HasAccessAsync rather than a
            // manage check on a named right.
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.DefineRights")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to create a right failed")
                {
                    MessageIsInternal = true
                };
            }

            // Tested before the special-character check so a null name never reaches IndexOfAny.
            if ((String.IsNullOrWhiteSpace(r.Name)))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Right Name must be provided");
            }

            if (r.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) {
                throw new ApiException(HttpStatusCode.BadRequest, "Right Name must not contain special characters");
            }

            // All six fields are screened together; a hit on any one rejects the whole request.
            if (inputValidation.DetectMaliciousInputs(r.Name, r.Description, r.SchemaName, r.TableName, r.KeyColumnName, r.DisplayInfo))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // The fields go to CreateRightAsync in the same order, and the created Right is
            // returned.
            return await db.CreateRightAsync(r.Name, r.Description, r.SchemaName, r.TableName, r.KeyColumnName, r.DisplayInfo);
        }

        [Route("editright")]
        [HttpPost]
        public async Task<Right> EditRight(Right r)
        {
            // Same sk.DefineRights requirement as NewRight.
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.DefineRights")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to modify a right failed")
                {
                    MessageIsInternal = true
                };
            }

            if (inputValidation.DetectMaliciousInputs(r.Name, r.Description, r.SchemaName, r.TableName, r.KeyColumnName, r.DisplayInfo))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // Returns whatever Right UpdateRightAsync produces for these fields.
            return await db.UpdateRightAsync(r.Name, r.Description, r.SchemaName, r.TableName, r.KeyColumnName, r.DisplayInfo);
        }

        [Route("userRightList")]
        [HttpGet]
        public async Task<List<SecurityInfo>> UserRightList()
        {
            // The three list endpoints below all require sk.ViewSecurityMatrix and return the
            // database rows unchanged: user, internet and role rules in turn.
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityMatrix")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view user rights failed")
                {
                    MessageIsInternal = true
                };
            }

            return await db.GetUserAccessRulesAsync();
        }

        [Route("internetRightList")]
        [HttpGet]
        public async Task<List<SecurityInfo>> InternetRightList()
        {
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityMatrix")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view internet rights failed")
                {
                    MessageIsInternal = true
                };
            }

            return await db.GetInternetAccessRulesAsync();
        }

        [Route("roleRightList")]
        [HttpGet]
        public async Task<List<SecurityInfo>> RoleRightList()
        {
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityMatrix")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view role rights failed")
                {
                    MessageIsInternal = true
                };
            }

            return await db.GetRoleAccessRulesAsync();
        }

        /// <summary>
        /// One line of the per-user breakdown. specification is the readable scope built in
        /// UserRightDetails.
        /// </summary>
        public class UserRightDetail
        {
            public string specification { get; set; }
            public bool access { get; set; }
            public string source { get; set; }
            public string impliedBy { get; set; }
        }
        public class UserRightDetailsResult
        {
            public string userName { get; set; }
            public List<UserRightDetail> securityDetails { get; set; }
        }
        /// <summary>
        /// Shows how one user's access to one right is made up. It requires the caller to be able
        /// to manage that right, not sk.ViewSecurityMatrix.
        /// </summary>
        [Route("userRightDetails/{userId}/{rightName}")]
        [HttpGet]
        public async Task<UserRightDetailsResult> UserRightDetails(long userId, string rightName)
        {
            if (!(await db.CanManageRightAsync(GetUserId(), IsInternetRequest, rightName)).Any())
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to view user right details failed")
                {
                    MessageIsInternal = true
                };
            }

            // The user is looked up only for the name in the result. The rules themselves come
            // from GetDetailedUserAccessRulesAsync.
            var targetUser = await db.FindUserByIdAsync(userId);
            var userName = targetUser.UserName;
            var list = await db.GetDetailedUserAccessRulesAsync(userId, rightName);
            // specification reads All when KeyColumnName is empty. Otherwise it uses the display
            // pair, such as "Region : North", and falls back to the raw key pair, such as
            // "RegionId : 4", when DisplayColumnName is null or empty.
            var securityDetails = list.Select(info => new UserRightDetail
            {
                specification = info.KeyColumnName == "" ? "All" : String.IsNullOrEmpty(info.DisplayColumnName) ? info.KeyColumnName + " : " + info.KeyColumnValue : info.DisplayColumnName + " : " + info.DisplayColumnValue,
                access = info.Access,
                source = info.Source,
                impliedBy = info.ImpliedBy
            }).Distinct().ToList();

            return new UserRightDetailsResult
            {
                userName = userName,
                securityDetails = securityDetails
            };
        }

        /// <summary>
        /// Writes the rows the client posts, not a fresh database read, into an xlsx file under
        /// App_Data/temp. It returns the value GenerateAndStoreToken gives for that file name.
        /// </summary>
        [Route("userRightList/download")]
        [HttpPost]
        public async Task<string> DownloadSecurityMatrix(SecurityInfo[] userRightList)
        {
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityMatrix")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download user rights failed")
                {
                    MessageIsInternal = true
                };
            }
            // CreateDirectory returns without error when the folder already exists, so it can run
            // on every call.
            var tempFolder = Path.Combine(ContentRootPath, "App_Data", "temp");
            Directory.CreateDirectory(tempFolder);
            // Guid format N is 32 hex digits without hyphens, so each export gets its own file
            // name.
            var fileName = "SecurityMatrix." + Guid.NewGuid().ToString("N") + ".xlsx";
            using (var excel = new ExcelPackage(new FileInfo(Path.Combine(tempFolder, fileName)), tempFolder))
            {
                var worksheet = excel.Workbook.Worksheets.Add("Sheet1");
                // Row 1 holds the headers. Item i, counting from 1, lands on row 1 + i, so the
                // first item sits on row 2.
                var row = 1;
                worksheet.Cells[1, 1].Value = "User Name";
                worksheet.Cells[1, 2].Value = "Right Name";
                worksheet.Cells[1, 3].Value = "Scope";
                worksheet.Cells[1, 4].Value = "Access";
                var i = 0;
                foreach (var si in userRightList) {
                    i = i + 1;
                    worksheet.Cells[row + i, 1].Value = si.UserName;
                    worksheet.Cells[row + i, 2].Value = si.RightName;
                    worksheet.Cells[row + i, 3].Value = si.KeyColumnName;
                    worksheet.Cells[row + i, 4].Value = si.Access;
                }
                // Save writes the workbook to the FileInfo given to the constructor before the
                // token value is produced.
                excel.Save();
            }

            // GenerateAndStoreToken receives the file name, the caller's id, the session, the
            // remote address and ts.ValidateRequestIP.
            return await FilesController.GenerateAndStoreToken(db, fileName, GetUserId(), db.LoggedInSessionId, RemoteIpAddress, ts.ValidateRequestIP);
        }

        /// <summary>
        /// Same as DownloadSecurityMatrix, with three columns and no user name.
        /// </summary>
        [Route("internetRightList/download")]
        [HttpPost]
        public async Task<string> DownloadInternetSecurityMatrix(SecurityInfo[] internetRightList)
        {
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityMatrix")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download internet rights failed")
                {
                    MessageIsInternal = true
                };
            }
            var tempFolder = Path.Combine(ContentRootPath, "App_Data", "temp");
            Directory.CreateDirectory(tempFolder);
            var fileName = "InternetSecurityMatrix." + Guid.NewGuid().ToString("N") + ".xlsx";
            using (var excel = new ExcelPackage(new FileInfo(Path.Combine(tempFolder, fileName)), tempFolder))
            {
                var worksheet = excel.Workbook.Worksheets.Add("Sheet1");
                var row = 1;
                worksheet.Cells[1, 1].Value = "Right Name";
                worksheet.Cells[1, 2].Value = "Scope";
                worksheet.Cells[1, 3].Value = "Access";
                var i = 0;
                foreach (var si in internetRightList)
                {
                    i = i + 1;
                    worksheet.Cells[row + i, 1].Value = si.RightName;
                    worksheet.Cells[row + i, 2].Value = si.KeyColumnName;
                    worksheet.Cells[row + i, 3].Value = si.Access;
                }
                excel.Save();
            }

            // Issued with the same arguments as the user matrix export.
            return await FilesController.GenerateAndStoreToken(db, fileName, GetUserId(), db.LoggedInSessionId, RemoteIpAddress, ts.ValidateRequestIP);
        }

        /// <summary>
        /// Returns one page of raw audit rows read from maxId, or from long.MaxValue when maxId is
        /// absent, plus a flag for whether more remain.
        /// </summary>
        [Route("securityActionsList/{maxId?}")]
        [HttpGet]
        public async Task<ListItems<SecurityAction>> SecurityActionsList(long? maxId = null)
        {
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityActions")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for security actions page")
                {
                    MessageIsInternal = true
                };
            }
            // One extra row is requested to detect a further page. If 31 rows come back, more is
            // true and the 31st is dropped, leaving 30.
            int count = 30 + 1;
            var dataList = await db.GetSecurityActionsAsync(true, count, maxId ?? long.MaxValue);
            bool more;
            foreach (var action in dataList)
            {
                // KeyColumnValue is cleared for password-change actions before the rows are
                // returned.
                if (action.Action == SecurityActionType.ChangePassword)
                {
                    action.KeyColumnValue = null;
                }
            }
            more = dataList.Count == count;
            if (more)
            {
                dataList.RemoveAt(count - 1);
            }
            // WrapInList gets the trimmed list and the more flag.
            return WrapInList(dataList, more);            
        }

        /// <summary>
        /// Reads audit rows in pages of approxRows and converts each into an AccessControlAction.
        /// Only rows that pass the target type and product filters are kept, and reading stops when
        /// approxRows are kept or a read returns nothing. When desc is true, refId is passed as the
        /// third argument with 0 as the fourth. When desc is false, refId is the fourth argument
        /// and long.MaxValue the third. targetUserId goes straight to the query.
        /// </summary>
        async Task<List<AccessControlAction>> GetFilteredAccessControlActions(bool desc, long refId, string targetType, string queryProduct, long? targetUserId, int approxRows)
        {
            // targetType is compared case-insensitively, and All enables every kind of target. Any
            // other unlisted value enables none, so every action that one of the setters
            // recognises is skipped.
            bool targetTypeAllowsUser = targetType.EqualsI("User") || targetType.EqualsI("All");
            bool targetTypeAllowsRole = targetType.EqualsI("Role") || targetType.EqualsI("All");
            bool targetTypeAllowsRight = targetType.EqualsI("Right") || targetType.EqualsI("All");
            // Results accumulate across pages; skipped rows do not count toward approxRows.
            var actions = new List<AccessControlAction>();
            do
            {
                var dataList = await db.GetSecurityActionsAsync(desc, approxRows, desc ? refId : long.MaxValue, desc ? 0L : refId, targetUserId
                    );
                // An empty page ends the search even if fewer than approxRows rows were kept.
                if (dataList.Count == 0)
                {
                    break;
                }

                // The next read continues from the last id of this page.
                refId = dataList.Last().Id;
                foreach (var s in dataList)
                {
                    var acAction = new AccessControlAction();
                    // The setters run in turn. Each handles its own action types and returns at
                    // once on others. A setter that matches may set skip, and once skip is set the
                    // remaining setters are not called. An action type that no setter recognises
                    // is kept with only the common fields below.
                    bool skip = false;
                    SetTargetUser(s, acAction, ref skip);
                    if (!skip) SetTargetRole(s, acAction, ref skip);
                    if (!skip) SetRoleToUser(s, acAction, ref skip);
                    if (!skip) SetRight(s, acAction, ref skip);
                    if (!skip) SetInternetRight(s, acAction, ref skip);
                    if (!skip)
                    {
                        // These common fields are filled for every kept row, whichever setter
                        // matched.
                        acAction.Id = s.Id;
                        acAction.ActionByUserName = s.UserName;
                        acAction.ActionByUserFullName = s.UserFullName;
                        acAction.ActionTime = s.Time;
                        acAction.ActionIP = s.Address;
                        acAction.SessionUniqueId = s.SessionUniqueId;
                        acAction.ChangeRef = s.ChangeRef;
                        actions.Add(acAction);
                        // Stops partway through the page once enough rows are kept, and the
                        // do-while condition then ends the outer loop. With int.MaxValue, as the
                        // full export passes, only an empty page stops it.
                        if (actions.Count == approxRows) break;
                    }
                }
            } while (actions.Count != approxRows);
            
            return actions;

            // User lifecycle actions. Only ChangeLoginType fills the detail fields, from
            // KeyColumnName and KeyColumnValue.
            void SetTargetUser(SecurityAction s, AccessControlAction acAction, ref bool skip)
            {
                switch (s.Action)
                {
                    case SecurityActionType.CreateUser:
                        acAction.ActionType = "User Created";
                        break;
                    case SecurityActionType.EnableUser:
                        acAction.ActionType = "User Enabled";
                        break;
                    case SecurityActionType.DisableUser:
                        acAction.ActionType = "User Disabled";
                        break;
                    case SecurityActionType.ReactivateUser:
                        acAction.ActionType = "User Reactivated";
                        break;
                    case SecurityActionType.DeleteUser:
                        acAction.ActionType = "User Deleted";
                        break;
                    case SecurityActionType.ChangeLoginType:
                        acAction.ActionType = "Login Type Changed";
                        acAction.ActionDetail = s.KeyColumnName;
                        acAction.ActionSubDetail = s.KeyColumnValue;
                        break;
                    case SecurityActionType.ChangePassword:
                        acAction.ActionType = "Password Changed";
                        break;
                    default:
                        return;
                }
                // The target fields are still filled when skipping; a skipped acAction is never
                // added to the list.
                if (!targetTypeAllowsUser)
                {
                    skip = true;
                }
                acAction.Target = "User";
                acAction.TargetUserName = s.TargetUserName;
                acAction.TargetUserFullName = s.TargetUserFullName;
            }

            // Role lifecycle actions. Role.Split receives the ExtApps keys and the target role and
            // yields the product and the role name. A non-empty queryProduct must match that
            // product case-insensitively.
            void SetTargetRole(SecurityAction s, AccessControlAction acAction, ref bool skip)
            {
                switch (s.Action)
                {
                    case SecurityActionType.CreateRole:
                        acAction.ActionType = "Role Created";
                        break;
                    case SecurityActionType.DeleteRole:
                        acAction.ActionType = "Role Deleted";
                        break;
                    case SecurityActionType.EnableRole:
                        acAction.ActionType = "Role Enabled";
                        break;
                    case SecurityActionType.DisableRole:
                        acAction.ActionType = "Role Disabled";
                        break;
                    default:
                        return;
                }
                if (!targetTypeAllowsRole)
                {
                    skip = true;
                }
                acAction.Target = "Role";
                Role.Split(extAppsConfig.ExtApps.Keys, s.TargetRole, out string targetProduct, out string targetRoleName);
                acAction.TargetProduct = targetProduct;
                acAction.TargetRoleName = targetRoleName;
                if (!String.IsNullOrEmpty(queryProduct) && !queryProduct.EqualsI(targetProduct))
                {
                    skip = true;
                }
            }

            // Role membership changes target a user, but the product filter checks the role's
            // product. That product is stored as ActionProduct, with the role name as
            // ActionDetail.
            void SetRoleToUser(SecurityAction s, AccessControlAction acAction, ref bool skip)
            {
                switch (s.Action)
                {
                    case SecurityActionType.AddRoleToUser:
                        acAction.ActionType = "Role Added";
                        break;
                    case SecurityActionType.RemoveRoleFromUser:
                        acAction.ActionType = "Role Removed";
                        break;
                    default:
                        return;
                }
                if (!targetTypeAllowsUser)
                {
                    skip = true;
                }
                acAction.Target = "User";
                acAction.TargetUserName = s.TargetUserName;
                acAction.TargetUserFullName = s.TargetUserFullName;

                // Split the same way as in SetTargetRole, but the parts are stored as the action's
                // product and detail, not the target's.
                Role.Split(extAppsConfig.ExtApps.Keys, s.TargetRole, out string actionProduct, out string actionDetail);
                acAction.ActionProduct = actionProduct;
                acAction.ActionDetail = actionDetail;
                if (!String.IsNullOrEmpty(queryProduct) && !queryProduct.EqualsI(actionProduct))
                {
                    skip = true;
                }
            }

            // Right changes target a user when TargetUserId has a value and a role otherwise, and
            // the target type filter follows that choice.
            void SetRight(SecurityAction s, AccessControlAction acAction, ref bool skip)
            {
                switch (s.Action)
                {
                    case SecurityActionType.GrantRight:
                        acAction.ActionType = "Right Granted";
                        break;
                    case SecurityActionType.DenyRight:
                        acAction.ActionType = "Right Denied";
                        break;
                    case SecurityActionType.RevokeRight:
                        acAction.ActionType = "Right Revoked";
                        break;
                    default:
                        return;
                }
                if (s.TargetUserId.HasValue)
                {
                    if (!targetTypeAllowsUser)
                    {
                        skip = true;
                    }
                    acAction.Target = "User";
                    acAction.TargetUserName = s.TargetUserName;
                    acAction.TargetUserFullName = s.TargetUserFullName;
                }
                else
                {
                    if (!targetTypeAllowsRole)
                    {
                        skip = true;
                    }
                    acAction.Target = "Role";
                    Role.Split(extAppsConfig.ExtApps.Keys, s.TargetRole, out string targetProduct, out string targetRoleName);
                    acAction.TargetProduct = targetProduct;
                    acAction.TargetRoleName = targetRoleName;
                    if (!String.IsNullOrEmpty(queryProduct) && !queryProduct.EqualsI(targetProduct))
                    {
                        skip = true;
                    }
                }
                // Right changes always carry an empty product. A product filter therefore
                // excludes right changes targeted at a user; role-targeted ones were checked
                // against the role's product above.
                acAction.ActionProduct = "";
                acAction.ActionDetail = s.RightName;
                // The scope reads as "KeyColumnName = KeyColumnValue", for example "Region = 4".
                acAction.ActionSubDetail = s.KeyColumnName + " = " + s.KeyColumnValue;
                if (s.TargetUserId.HasValue && !String.IsNullOrEmpty(queryProduct) && !queryProduct.EqualsI(acAction.ActionProduct))
                {
                    skip = true;
                }
            }

            // Internet access changes target the right itself and carry no role, so no product is
            // split out.
            void SetInternetRight(SecurityAction s, AccessControlAction acAction, ref bool skip)
            {
                switch (s.Action)
                {
                    case SecurityActionType.GrantInternet:
                        acAction.ActionType = "Granted Internet Access";
                        break;
                    case SecurityActionType.DenyInternet:
                        acAction.ActionType = "Denied Internet Access";
                        break;
                    case SecurityActionType.RevokeInternet:
                        acAction.ActionType = "Revoked Internet Access";
                        break;
                    default:
                        return;
                }
                if (!targetTypeAllowsRight)
                {
                    skip = true;
                }
                // TargetProduct is always empty here, so a query with any product, for example
                // Product X, skips every internet action.
                acAction.Target = "Right";
                acAction.TargetProduct = "";
                acAction.TargetRightName = s.RightName;

                // ignore if the action's product does not equal the queried product
                if (!String.IsNullOrEmpty(queryProduct) && !queryProduct.EqualsI(acAction.TargetProduct))
                {
                    skip = true;
                }
            }
        }

        /// <summary>
        /// Paging request for AccessControlActions. NextId and PrevId choose the page mode and
        /// ApproxRows sets the page size. TargetType is one of User, Role, Right or All.
        /// TargetUserName names a user to filter by, Product is a product filter, and FetchUsers
        /// asks for the user list.
        /// </summary>
        public class AccessControlActionsQuery {
            public long? PrevId { get; set; }
            public long? NextId { get; set; }
            /// <summary>
            /// Consulted only when PrevId has a value and the first read comes back short.
            /// </summary>
            public bool? AllowFallback { get; set; }

            /// <summary>
            /// Passed on as approxRows, so a page can reach twice this size when opened around a
            /// given id.
            /// </summary>
            public int ApproxRows { get; set; }

            public string TargetType { get; set; }
            public string TargetUserName { get; set; }

            public string Product { get; set; }
            public bool? FetchUsers { get; set; }
        }

        /// <summary>
        /// One audit entry as shown to the client. Which Target fields are filled depends on
        /// Target: user name and full name for User, product and role name for Role, and right name
        /// for Right.
        /// </summary>
        public class AccessControlAction
        {
            public long Id { get; set; }
            
            public string Target { get; set; }
            public string TargetProduct { get; set; }
            public string TargetRoleName { get; set; }
            public string TargetUserName { get; set; }
            public string TargetUserFullName { get; set; }
            public string TargetRightName { get; set; }

            public string ActionType { get; set; }
            public string ActionProduct { get; set; }
            public string ActionDetail { get; set; }
            public string ActionSubDetail { get; set; }

            public string ActionByUserName { get; set; }
            public string ActionByUserFullName { get; set; }
            /// <summary>
            /// An OLE Automation date, as the CSV export converts it with DateTime.FromOADate.
            /// </summary>
            public double ActionTime { get; set; }
            public string ActionIP { get; set; }
            public Guid SessionUniqueId { get; set; }
            public string ChangeRef { get; set; }
        }

        public class UserListItem
        {
            public string UserName { get; set; }
            public string FullName { get; set; }
        }
        /// <summary>
        /// Users is set only when the query asks for it, and stays null otherwise.
        /// </summary>
        public class AccessControlActionsResult
        {
            public List<UserListItem> Users { get; set; }
            public List<AccessControlAction> Actions { get; set; }
        }

        /// <summary>
        /// Pages through audit actions and returns them newest first in each mode. Which reads run
        /// depends on NextId and PrevId.
        /// </summary>
        [Route("accessControlActions")]
        [HttpPost]
        public async Task<AccessControlActionsResult> AccessControlActions(AccessControlActionsQuery query)
        {
            List<AccessControlAction> actions;

            // Check access
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityActions")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for security actions page")
                {
                    MessageIsInternal = true
                };
            }

            // Find target user to query by
            long? targetUserId = null;
            // A user-name filter is turned into an id first. An unknown name gives 400 rather than
            // an empty page.
            if (!String.IsNullOrEmpty(query.TargetUserName))
            {
                var targetUser = await db.GetUserByUserNameAsync(query.TargetUserName);
                targetUserId = targetUser?.Id;
                if (targetUserId == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Specified user name does not exist");
                }
            }

            actions = new List<AccessControlAction>();

            // Equal ids mean an initial load: both null for the latest page, or the same id to
            // open a page around that action.
            if (query.NextId == query.PrevId)
            {
                // Initial actions page
                if (query.NextId != null)
                {
                    // Opening around an id, rows are read ascending from id - 1 and reversed, then
                    // read descending from id. The list runs newest to oldest through the chosen
                    // action and can hold up to twice ApproxRows entries.
                    var id = query.NextId.Value;
                    var actionsCurTimeBackward = await GetFilteredAccessControlActions(false, id - 1, query.TargetType, query.Product, targetUserId, query.ApproxRows
                        );
                    // The ascending half is reversed so it joins the descending half appended next
                    // in one newest-first order.
                    actionsCurTimeBackward.Reverse();
                    actions.AddRange(actionsCurTimeBackward);
                    var actionsCurTimeForward = await GetFilteredAccessControlActions(true, id, query.TargetType, query.Product, targetUserId, query.ApproxRows
                        );
                    actions.AddRange(actionsCurTimeForward);
                }
                else
                {
                    // Both ids are null here, so the read starts from long.MaxValue, the newest
                    // end of the id range.
                    var actionsInitial = await GetFilteredAccessControlActions(true, query.PrevId ?? long.MaxValue, query.TargetType, query.Product, targetUserId, query.ApproxRows
                        );
                    actions.AddRange(actionsInitial);
                    if (actions.Count < query.ApproxRows)
                    {
                        // Fallback last actions page
                        if (query.PrevId != null && query.AllowFallback == true)
                        {
                            var actionsFallback = await GetFilteredAccessControlActions(false, query.PrevId.Value - 1, query.TargetType, query.Product, targetUserId, query.ApproxRows - actions.Count
                                );
                            actionsFallback.Reverse();
                            actionsFallback.AddRange(actions);
                            actions = actionsFallback;
                        }
                    }
                }
            }
            else
            {
                // Forward pagination
                if (query.NextId != null)
                {
                    // Only NextId is set: rows are read upward from NextId and reversed so the
                    // page reads newest first.
                    var actionsEarlier = await GetFilteredAccessControlActions(false, query.NextId.Value, query.TargetType, query.Product, targetUserId, query.ApproxRows
                        );
                    actionsEarlier.Reverse();
                    actions.AddRange(actionsEarlier);
                }
                else
                {
                    // Backward pagination
                    var actionsLater = await GetFilteredAccessControlActions(true, query.PrevId ?? long.MaxValue, query.TargetType, query.Product, targetUserId, query.ApproxRows
                        );
                    // The ids differ and NextId is null, so PrevId has a value and the rows were
                    // read descending from it.
                    actions.AddRange(actionsLater);
                    if (actions.Count < query.ApproxRows)
                    {
                        // Fallback first actions page
                        if (query.PrevId != null && query.AllowFallback == true)
                        {
                            // If the page came back short and fallback is allowed, the shortfall
                            // is read upward from PrevId - 1, reversed and put in front. For
                            // example, ApproxRows 20 with 12 found asks for 8 more.
                            var actionsFallback = await GetFilteredAccessControlActions(false, query.PrevId.Value - 1, query.TargetType, query.Product, targetUserId, query.ApproxRows - actions.Count
                                );
                            actionsFallback.Reverse();
                            actionsFallback.AddRange(actions);
                            actions = actionsFallback;
                        }
                    }
                }
            }

            var result = new AccessControlActionsResult
            {
                Actions = actions
            };

            if (query.FetchUsers == true)
            {
                // FullName joins the first and last name with one space. The users come from
                // GetAllUsersAsync for ts.PrimarySsoSource.
                result.Users = (await db.GetAllUsersAsync(ts.PrimarySsoSource))
                    .Select(u => new UserListItem
                    {
                        UserName = u.UserName,
                        FullName = u.FirstName + " " + u.LastName
                    }).ToList();
            }

            return result;
        }

        /// <summary>
        /// First step of the CSV export. It checks sk.ViewSecurityActions and obtains a token value
        /// for the identifier AllSecurityActions, the same literal DownloadAllActionsWithToken
        /// requires.
        /// </summary>
        [Route("downloadAll")]
        [HttpPost]
        public async Task<string> DownloadAllActions()
        {
            long userId = GetUserId();
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.ViewSecurityActions")))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for security actions page")
                {
                    MessageIsInternal = true
                };
            }
            return await FilesController.GenerateAndStoreToken(db, "AllSecurityActions", userId, db.LoggedInSessionId, RemoteIpAddress, ts.ValidateRequestIP);
        }

        [Route("downloadAll/{token}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> DownloadAllActionsWithToken(string token)
        {
            // Second step, open to anonymous callers, so the token is the only gate. Item1 of the
            // ValidateToken result is the identifier stored with it.
            var identifierToken = await FilesController.ValidateToken(db, token, RemoteIpAddress, ts.ValidateRequestIP);
            string identifier = identifierToken.Item1;
            // An unknown or expired token, a token issued for another download, or an IP mismatch
            // when IP checking is enabled, gives a 404.
            if (identifier == null || identifier != "AllSecurityActions")
            {
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");
            }
            var actions = new List<AccessControlAction>();
            // Reads the whole audit trail newest first with no target, product or user filter.
            // With int.MaxValue the loop stops only on an empty page.
            actions.AddRange(await GetFilteredAccessControlActions(true, long.MaxValue, "All", "", null, int.MaxValue));

            // Each export gets its own uniquely named file, deleted when the response closes it;
            // it is sent under the date-based name.
            var csvFileName = Path.Combine(ContentRootPath, "App_Data", "temp", Guid.NewGuid().ToString("N") + ".csv");
            // Written under App_Data/temp, the folder the matrix exports create.
            using (var f = File.OpenWrite(csvFileName))
            {
                using (var sw = new StreamWriter(f))
                {
                    // Each value goes between the commas exactly as it is.
                    sw.WriteLine("Type,Name,Action,Details,By,On");
                    foreach (var action in actions)
                    {
                        string type = action.Target;
                        string name = "";
                        // The name follows Target: right name, role name or user full name. Any
                        // other Target, including an unrecognised action's null, leaves it empty.
                        switch (type)
                        {
                            case "Right": name = action.TargetRightName; break;
                            case "Role": name = action.TargetRoleName; break;
                            case "User": name = action.TargetUserFullName; break;
                        }
                        string act = action.ActionType;
                        string det = action.ActionSubDetail;
                        string by = action.ActionByUserFullName;
                        // ActionTime is converted from an OLE Automation date and written with
                        // DateTime's default formatting.
                        DateTime on = DateTime.FromOADate(action.ActionTime);
                        sw.WriteLine($"{type},{name},{act},{det},{by},{on}");
                    }
                }
            }
            // The file is reopened for reading once the writer has been disposed, so everything
            // written is on disk.
            var csvStream = new FileStream(csvFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            // Sent as Actions_ followed by today's date in yyyy-MM-dd form, together with the
            // stream's length and the text/csv content type.
            return FilesController.CreateFileResponse("Actions_" + DateTime.Today.ToString("yyyy-MM-dd") + ".csv", csvStream.Length, csvStream, "text/csv");
        }
    }
}
