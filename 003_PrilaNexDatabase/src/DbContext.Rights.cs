using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Rights, roles and their grants. An access value in a grant list is 1 for a grant, -1 for a
    /// deny and 0 for none.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>
        /// True when the user may use the right; for an internet request the internet user must
        /// hold the whole right as well.
        /// </summary>
        public async Task<bool> HasAccessAsync(long userId, bool internet, string rightName)
        {
            if (!await _HasAccessAsync(userId, rightName).ConfigureAwait(false))
                return false;
            if (!internet)
                return true;
            var rules = await _GetInternetRightsAsync(rightName).ConfigureAwait(false);
            return rules.Any(r => r.KeyColumnName == "" && r.Access) && !rules.Any(r => r.KeyColumnName == "" && !r.Access);
        }

        /// <summary>
        /// Keeps the items the internet user may reach under the right: all of them when it holds
        /// the whole right, otherwise those whose key (the item itself for strings, else the
        /// property named by the rule's key column) it was granted.
        /// </summary>
        private async Task<IEnumerable<T>> FilterByInternetAccessAsync<T>(string rightName, IEnumerable<T> results)
        {
            var rules = (await _GetInternetRightsAsync(rightName).ConfigureAwait(false)).ToList();
            bool Denied(string k, string v) => rules.Any(r => !r.Access && r.KeyColumnName.Equals(k, StringComparison.OrdinalIgnoreCase) && r.KeyColumnValue.Equals(v, StringComparison.OrdinalIgnoreCase));
            if (rules.Any(r => r.KeyColumnName == "" && r.Access) && !Denied("", ""))
                return results;
            var granted = rules.Where(r => r.Access && r.KeyColumnName != "").ToList();
            return results.Where(item => granted.Any(r =>
            {
                string value;
                if (item is string s)
                    value = s;
                else
                    value = Convert.ToString(typeof(T).GetProperty(r.KeyColumnName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.GetValue(item), System.Globalization.CultureInfo.InvariantCulture);
                return value != null && value.Equals(r.KeyColumnValue, StringComparison.OrdinalIgnoreCase) && !Denied(r.KeyColumnName, value);
            })).ToList();
        }

        public Task<IEnumerable<Right>> GetRightsWithAccessCheckAsync(long userId, bool internet) => _GetRightsWithAccessCheckAsync(userId, internet);

        public async Task<List<SecurityInfo>> GetUserAccessRulesAsync()
        {
            var (rights, infos) = await _GetUserAccessRulesAsync().ConfigureAwait(false);
            return await _GetDisplayValuesForAccessRulesAsync(infos, rights).ConfigureAwait(false);
        }

        public async Task<List<SecurityInfo>> GetRoleAccessRulesAsync()
        {
            var (rights, infos) = await _GetRoleAccessRulesAsync().ConfigureAwait(false);
            return await _GetDisplayValuesForAccessRulesAsync(infos, rights).ConfigureAwait(false);
        }

        public async Task<List<SecurityInfo>> GetInternetAccessRulesAsync()
        {
            var (rights, infos) = await _GetInternetAccessRulesAsync().ConfigureAwait(false);
            return await _GetDisplayValuesForAccessRulesAsync(infos, rights).ConfigureAwait(false);
        }

        public async Task<List<SecurityInfo>> GetDetailedUserAccessRulesAsync(long userId, string rightName)
        {
            var (rights, infos) = await _GetDetailedUserAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            return await _GetDisplayValuesForAccessRulesAsync(infos, rights).ConfigureAwait(false);
        }

        public async Task<RightGrantInfo> GetRightGrantsAsync(string rightName, string keyColumnName, string keyColumnValue)
        {
            var (right, userGrants, roleGrants) = await _GetRightGrantsAsync(rightName, keyColumnName, keyColumnValue).ConfigureAwait(false);
            return new RightGrantInfo { Right = right, UserGrants = userGrants, RoleGrants = roleGrants };
        }

        public async Task<RightGrantInfo> GetInternetRightGrantsAsync(string rightName, string keyColumnName, string keyColumnValue)
        {
            var (right, overall, direct) = await _GetInternetRightGrantsAsync(rightName, keyColumnName, keyColumnValue).ConfigureAwait(false);
            return new RightGrantInfo { Right = right, OverallInternetAccess = overall, ExplicitInternetAccess = direct };
        }

        /// <summary>The right with, per key value of its table, the counts of users and roles holding it.</summary>
        public async Task<Right> GetSpecificRightsAsync(string rightName, string keyColumnName)
        {
            var right = await _GetRightAsync(rightName, keyColumnName).ConfigureAwait(false);
            if (right == null || string.IsNullOrEmpty(right.TableName))
                return right;
            right.SpecificInfos = await _GetSpecificRightInfosAsync(right).ConfigureAwait(false);
            return right;
        }

        public async Task UpdateUserRightsAsync(IEnumerable<long> userIds, string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, string changeRef)
        {
            foreach (var userId in userIds)
            {
                await Connection.ExecuteAsync(_QueryStore[updateType == RightUpdateType.Delete ? "DeleteUserRightQuery" : "UpsertUserRightQuery"],
                    new { userId, rightName, keyColumnName = keyColumnName ?? "", keyColumnValue = keyColumnValue ?? "", access = updateType == RightUpdateType.Grant }, Transaction).ConfigureAwait(false);
                await RecordSecurityActionAsync(RightAction(updateType, SecurityActionType.GrantRight, SecurityActionType.DenyRight, SecurityActionType.RevokeRight), changeRef, userId, null, rightName, keyColumnName, keyColumnValue).ConfigureAwait(false);
            }
        }

        public async Task UpdateRoleRightsAsync(IEnumerable<string> roleNames, string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, string changeRef)
        {
            foreach (var roleName in roleNames)
            {
                await Connection.ExecuteAsync(_QueryStore[updateType == RightUpdateType.Delete ? "DeleteRoleRightQuery" : "UpsertRoleRightQuery"],
                    new { roleName, rightName, keyColumnName = keyColumnName ?? "", keyColumnValue = keyColumnValue ?? "", access = updateType == RightUpdateType.Grant }, Transaction).ConfigureAwait(false);
                await RecordSecurityActionAsync(RightAction(updateType, SecurityActionType.GrantRight, SecurityActionType.DenyRight, SecurityActionType.RevokeRight), changeRef, null, roleName, rightName, keyColumnName, keyColumnValue).ConfigureAwait(false);
            }
        }

        public async Task UpdateInternetRightsAsync(string rightName, string keyColumnName, string keyColumnValue, RightUpdateType updateType, string changeRef)
        {
            await Connection.ExecuteAsync(_QueryStore[updateType == RightUpdateType.Delete ? "DeleteInternetRightQuery" : "UpsertInternetRightQuery"],
                new { rightName, keyColumnName = keyColumnName ?? "", keyColumnValue = keyColumnValue ?? "", access = updateType == RightUpdateType.Grant }, Transaction).ConfigureAwait(false);
            await RecordSecurityActionAsync(RightAction(updateType, SecurityActionType.GrantInternet, SecurityActionType.DenyInternet, SecurityActionType.RevokeInternet), changeRef, null, null, rightName, keyColumnName, keyColumnValue).ConfigureAwait(false);
        }

        static SecurityActionType RightAction(RightUpdateType type, SecurityActionType grant, SecurityActionType deny, SecurityActionType delete)
            => type == RightUpdateType.Grant ? grant : type == RightUpdateType.Deny ? deny : delete;

        /// <summary>Grants a user a right (the whole right when keyColumnName is empty).</summary>
        public void GrantUserRights(long userId, string rightName, string keyColumnName, string keyColumnValue)
        {
            Connection.Execute(_QueryStore["UpsertUserRightQuery"], new { userId, rightName, keyColumnName = keyColumnName ?? "", keyColumnValue = keyColumnValue ?? "", access = true }, Transaction);
        }

        /// <summary>Grants a role a right (the whole right when keyColumnName is empty).</summary>
        public void GrantRoleRights(string roleName, string rightName, string keyColumnName, string keyColumnValue)
        {
            Connection.Execute(_QueryStore["UpsertRoleRightQuery"], new { roleName, rightName, keyColumnName = keyColumnName ?? "", keyColumnValue = keyColumnValue ?? "", access = true }, Transaction);
        }

        async Task RecordSecurityActionAsync(SecurityActionType action, string changeRef, long? targetUserId, string targetRole, string rightName, string keyColumnName, string keyColumnValue)
        {
            await Connection.ExecuteAsync(_QueryStore["InsertSecurityActionQuery"], new
            {
                userId = LoggedInUserId,
                time = DateTime.UtcNow.ToOADate(),
                action = action.ToString(),
                sessionUniqueId = LoggedInSessionId,
                changeRef,
                targetUserId,
                targetRole,
                rightName,
                keyColumnName,
                keyColumnValue
            }, Transaction).ConfigureAwait(false);
        }

        #region roles

        /// <summary>The roles the user may manage (those whose name the user's sk.CreateRoles rules reach).</summary>
        public async Task<IEnumerable<Role>> GetRolesAsync(long userId, bool internet)
        {
            var accessRolesInfo = await _GetAccessRulesAsync(userId, Right.CreateRoles).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetRolesQuery"], accessRolesInfo.keyColumnNames, accessRolesInfo.roleId, false, "", "");
            var results = await Connection.QueryAsync<Role>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
                results = await FilterByInternetAccessAsync(Right.CreateRoles, results).ConfigureAwait(false);
            return results;
        }

        /// <summary>The role, when the user may manage it; null otherwise.</summary>
        public async Task<Role> CanManageRoleAsync(long userId, bool internet, string name)
        {
            return (await GetRolesAsync(userId, internet).ConfigureAwait(false)).FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public async Task CreateRoleAsync(string name, string changeRef)
        {
            try
            {
                await Connection.ExecuteAsync(_QueryStore["CreateRoleQuery"], new { name }, Transaction).ConfigureAwait(false);
            }
            catch (Exception ex) when (Dialect.ClassifyException(ex) == SqlErrorType.Duplicate)
            {
                throw new DbContextException(DbErrorCode.EntityExists, $"The role {name} exists already", ex);
            }
            await RecordSecurityActionAsync(SecurityActionType.CreateRole, changeRef, null, name, null, null, null).ConfigureAwait(false);
        }

        public async Task SetRoleActiveAsync(string name, bool active, string changeRef)
        {
            await Connection.ExecuteAsync(_QueryStore["SetRoleActiveQuery"], new { name, active }, Transaction).ConfigureAwait(false);
            await RecordSecurityActionAsync(active ? SecurityActionType.EnableRole : SecurityActionType.DisableRole, changeRef, null, name, null, null, null).ConfigureAwait(false);
        }

        public async Task IncludeUsersInRoleAsync(string name, IEnumerable<long> userIds, string changeRef)
        {
            foreach (var userId in userIds)
                await IncludeUserInRoleAsync(userId, name, changeRef).ConfigureAwait(false);
        }

        public async Task ExcludeUsersFromRoleAsync(string name, IEnumerable<long> userIds, string changeRef)
        {
            foreach (var userId in userIds)
                await ExcludeUserFromRoleAsync(userId, name, changeRef).ConfigureAwait(false);
        }

        public async Task IncludeRolesForUserAsync(long userId, IEnumerable<string> roles, string changeRef)
        {
            foreach (var role in roles)
                await IncludeUserInRoleAsync(userId, role, changeRef).ConfigureAwait(false);
        }

        public async Task ExcludeRolesForUserAsync(long userId, IEnumerable<string> roles, string changeRef)
        {
            foreach (var role in roles)
                await ExcludeUserFromRoleAsync(userId, role, changeRef).ConfigureAwait(false);
        }

        async Task IncludeUserInRoleAsync(long userId, string roleName, string changeRef)
        {
            if (await Connection.ExecuteAsync(_QueryStore["AddUserRoleQuery"], new { userId, roleName }, Transaction).ConfigureAwait(false) > 0)
                await RecordSecurityActionAsync(SecurityActionType.AddRoleToUser, changeRef, userId, roleName, null, null, null).ConfigureAwait(false);
        }

        async Task ExcludeUserFromRoleAsync(long userId, string roleName, string changeRef)
        {
            if (await Connection.ExecuteAsync(_QueryStore["RemoveUserRoleQuery"], new { userId, roleName }, Transaction).ConfigureAwait(false) > 0)
                await RecordSecurityActionAsync(SecurityActionType.RemoveRoleFromUser, changeRef, userId, roleName, null, null, null).ConfigureAwait(false);
        }

        public async Task<List<UserRole>> GetUsersInRoleAsync(string name, bool nonActiveToo)
        {
            return (await Connection.QueryAsync<UserRole>(_QueryStore["GetUsersInRoleQuery"], new { name, nonActiveToo }, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<List<Role>> GetRolesOfUserByIdAsync(long userId)
        {
            return (await Connection.QueryAsync<Role>(_QueryStore["GetRolesOfUserByIdQuery"], new { userId }, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<List<string>> GetRolesOfUserByNameAsync(string userName)
        {
            return (await Connection.QueryAsync<string>(_QueryStore["GetRolesOfUserByNameQuery"], new { userName }, Transaction).ConfigureAwait(false)).ToList();
        }

        #endregion
    }

    public partial class QueryStore
    {
        void InitRights()
        {
            const string rightCols = @"""Name"", ""Description"", ""SchemaName"", ""TableName"", ""KeyColumnName"", ""DisplayInfo""";
            Add("CreateRightQuery", $@"insert into sk.""Rights"" ({rightCols}) values (@name, @description, @schemaName, @tableName, coalesce(@keyColumnName, ''), @displayInfo) returning {rightCols};");
            Add("UpdateRightQuery", $@"update sk.""Rights"" set ""Description"" = @description, ""SchemaName"" = @schemaName, ""TableName"" = @tableName, ""KeyColumnName"" = coalesce(@keyColumnName, ''), ""DisplayInfo"" = @displayInfo where ""Name"" = @name returning {rightCols};");
            Add("GetRightQuery", $@"select {rightCols} from sk.""Rights"" where ""Name"" = @name and (""KeyColumnName"" = coalesce(@keyColumnName, '') or coalesce(@keyColumnName, '') = '');");
            // Grants of one right at one key: the right, user grants, role grants.
            Add("GetRightGrantsQuery", $@"
select {rightCols} from sk.""Rights"" where ""Name"" = @rightName;
select u.""Id"" as ""UserId"", u.""UserName"", u.""FirstName"", u.""LastName"",
  max(case when g.""ImpliedBy"" = '' then case when g.""Access"" then 1 else -1 end else 0 end) as ""ExplicitAccess"",
  case when bool_and(g.""Access"") then 1 else -1 end as ""OverallAccess""
from sk.""UserRights"" g join sk.""Users"" u on u.""Id"" = g.""UserId""
where g.""RightName"" = @rightName and g.""KeyColumnName"" = @keyColumnName and g.""KeyColumnValue"" = @keyColumnValue
group by u.""Id"", u.""UserName"", u.""FirstName"", u.""LastName"" order by u.""UserName"";
select r.""Name"" as ""RoleName"", r.""IsActive"",
  coalesce(max(case when g.""ImpliedBy"" = '' then case when g.""Access"" then 1 else -1 end end), 0) as ""ExplicitAccess"",
  coalesce(case when bool_and(g.""Access"") then 1 when bool_and(g.""Access"") = false then -1 end, 0) as ""OverallAccess""
from sk.""Roles"" r left join sk.""RoleRights"" g on g.""RoleName"" = r.""Name"" and g.""RightName"" = @rightName and g.""KeyColumnName"" = @keyColumnName and g.""KeyColumnValue"" = @keyColumnValue
group by r.""Name"", r.""IsActive"" order by r.""Name"";");
            Add("GetInternetRightGrantsQuery", $@"
select {rightCols} from sk.""Rights"" where ""Name"" = @rightName;
select case when bool_and(""Access"") then 1 when bool_and(""Access"") = false then -1 else 0 end from sk.""InternetRights"" where ""RightName"" = @rightName and ""KeyColumnName"" = @keyColumnName and ""KeyColumnValue"" = @keyColumnValue;
select case when ""Access"" then 1 else -1 end from sk.""InternetRights"" where ""RightName"" = @rightName and ""KeyColumnName"" = @keyColumnName and ""KeyColumnValue"" = @keyColumnValue and ""ImpliedBy"" = '';");
            Add("GetInternetRightsQuery", @"select ""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""Access"", ""ImpliedBy"" from sk.""InternetRights"" where ""RightName"" = @rightName or ""RightName"" in (select ""RightName"" from sk.""ImpliedRights"" where ""ImpliedRightName"" = @rightName);");
            Add("GetUserAccessRulesQuery", $@"
select {rightCols} from sk.""Rights"";
select 'User' as ""Source"", g.""UserId"", u.""UserName"", g.""RightName"", g.""KeyColumnName"", g.""KeyColumnValue"", g.""Access"", g.""ImpliedBy"" from sk.""UserRights"" g join sk.""Users"" u on u.""Id"" = g.""UserId"" order by u.""UserName"", g.""RightName"";");
            Add("GetRoleAccessRulesQuery", $@"
select {rightCols} from sk.""Rights"";
select g.""RoleName"" as ""Source"", g.""RoleName"", g.""RightName"", g.""KeyColumnName"", g.""KeyColumnValue"", g.""Access"", g.""ImpliedBy"" from sk.""RoleRights"" g order by g.""RoleName"", g.""RightName"";");
            Add("GetInternetAccessRulesQuery", $@"
select {rightCols} from sk.""Rights"";
select 'Internet' as ""Source"", g.""RightName"", g.""KeyColumnName"", g.""KeyColumnValue"", g.""Access"", g.""ImpliedBy"" from sk.""InternetRights"" g order by g.""RightName"";");
            Add("GetDetailedUserAccessRulesQuery", $@"
select {rightCols} from sk.""Rights"" where ""Name"" = @rightName;
select 'User' as ""Source"", g.""UserId"", g.""RightName"", g.""KeyColumnName"", g.""KeyColumnValue"", g.""Access"", g.""ImpliedBy"" from sk.""UserRights"" g where g.""UserId"" = @userId and g.""RightName"" = @rightName
union all
select g.""RoleName"", ur.""UserId"", g.""RightName"", g.""KeyColumnName"", g.""KeyColumnValue"", g.""Access"", g.""ImpliedBy"" from sk.""RoleRights"" g join sk.""UserRoles"" ur on ur.""RoleName"" = g.""RoleName"" join sk.""Roles"" r on r.""Name"" = g.""RoleName"" and r.""IsActive""
where ur.""UserId"" = @userId and g.""RightName"" = @rightName;");
            Add("GetCheckerUsersQuery", @"select distinct u.* from sk.""Users"" u join sk.""UserRights"" g on g.""UserId"" = u.""Id"" where g.""RightName"" = 'sk.Checker' and g.""Access"" and u.""Enabled"";");
            Add("ClearUsersRolesAndRightsForTestingQuery", @"delete from sk.""UserRights""; delete from sk.""RoleRights""; delete from sk.""InternetRights""; delete from sk.""UserRoles""; delete from sk.""Roles"" where ""Name"" not in ('sk.Admin', 'sk.SecurityAdmin');");
            const string upsert = @"on conflict do nothing; update {0} set ""Access"" = @access where {1} ""RightName"" = @rightName::citext and ""KeyColumnName"" = @keyColumnName::citext and ""KeyColumnValue"" = @keyColumnValue::citext and ""ImpliedBy"" = '';";
            Add("UpsertUserRightQuery", @"insert into sk.""UserRights"" (""UserId"", ""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""Access"", ""ImpliedBy"") values (@userId, @rightName, @keyColumnName, @keyColumnValue, @access, '') " + string.Format(upsert, @"sk.""UserRights""", @"""UserId"" = @userId and"));
            Add("UpsertRoleRightQuery", @"insert into sk.""RoleRights"" (""RoleName"", ""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""Access"", ""ImpliedBy"") values (@roleName, @rightName, @keyColumnName, @keyColumnValue, @access, '') " + string.Format(upsert, @"sk.""RoleRights""", @"""RoleName"" = @roleName::citext and"));
            Add("UpsertInternetRightQuery", @"insert into sk.""InternetRights"" (""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""Access"", ""ImpliedBy"") values (@rightName, @keyColumnName, @keyColumnValue, @access, '') " + string.Format(upsert, @"sk.""InternetRights""", ""));
            Add("DeleteUserRightQuery", @"delete from sk.""UserRights"" where ""UserId"" = @userId and ""RightName"" = @rightName::citext and ""KeyColumnName"" = @keyColumnName::citext and ""KeyColumnValue"" = @keyColumnValue::citext and ""ImpliedBy"" = '';");
            Add("DeleteRoleRightQuery", @"delete from sk.""RoleRights"" where ""RoleName"" = @roleName::citext and ""RightName"" = @rightName::citext and ""KeyColumnName"" = @keyColumnName::citext and ""KeyColumnValue"" = @keyColumnValue::citext and ""ImpliedBy"" = '';");
            Add("DeleteInternetRightQuery", @"delete from sk.""InternetRights"" where ""RightName"" = @rightName::citext and ""KeyColumnName"" = @keyColumnName::citext and ""KeyColumnValue"" = @keyColumnValue::citext and ""ImpliedBy"" = '';");
            Add("InsertSecurityActionQuery", @"insert into sk.""SecurityActions"" (""UserId"", ""Time"", ""Action"", ""SessionUniqueId"", ""ChangeRef"", ""TargetUserId"", ""TargetRole"", ""RightName"", ""KeyColumnName"", ""KeyColumnValue"") values (@userId, @time, @action, @sessionUniqueId, @changeRef, @targetUserId, @targetRole, @rightName, @keyColumnName, @keyColumnValue);");
            Add("GetRolesQuery", @"select r.""Name"", r.""IsActive"", (select count(*) from sk.""UserRoles"" ur where ur.""RoleName"" = r.""Name"")::int as ""UserCount"" from sk.""Roles"" r order by r.""Name""");
            Add("CreateRoleQuery", @"insert into sk.""Roles"" (""Name"", ""IsActive"") values (@name, true);");
            Add("SetRoleActiveQuery", @"update sk.""Roles"" set ""IsActive"" = @active where ""Name"" = @name::citext;");
            Add("AddUserRoleQuery", @"insert into sk.""UserRoles"" (""UserId"", ""RoleName"") values (@userId, @roleName) on conflict do nothing;");
            Add("RemoveUserRoleQuery", @"delete from sk.""UserRoles"" where ""UserId"" = @userId and ""RoleName"" = @roleName::citext;");
            Add("GetUsersInRoleQuery", @"select ur.""UserId"", ur.""RoleName"", u.""UserName"", u.""FirstName"", u.""MiddleName"", u.""LastName"", u.""Email"", u.""Enabled"" from sk.""UserRoles"" ur join sk.""Users"" u on u.""Id"" = ur.""UserId"" join sk.""Roles"" r on r.""Name"" = ur.""RoleName"" where ur.""RoleName"" = @name::citext and (@nonActiveToo or r.""IsActive"") order by u.""UserName"";");
            Add("GetRolesOfUserByIdQuery", @"select r.""Name"", r.""IsActive"" from sk.""UserRoles"" ur join sk.""Roles"" r on r.""Name"" = ur.""RoleName"" where ur.""UserId"" = @userId order by r.""Name"";");
            Add("GetRolesOfUserByNameQuery", @"select ur.""RoleName"" from sk.""UserRoles"" ur join sk.""Users"" u on u.""Id"" = ur.""UserId"" where u.""UserName"" = @userName::citext order by ur.""RoleName"";");
            Add("GetTablesQuery", @"select table_name from information_schema.tables where table_schema = @schemaName order by table_name;");
            Add("GetColumnsQuery", @"select table_name, column_name, column_default, is_nullable, data_type, character_maximum_length, numeric_precision, numeric_scale, collation_name, (column_default like 'nextval%' or is_identity = 'YES') as is_auto_increment, (is_generated = 'ALWAYS') as is_db_generated from information_schema.columns where table_schema = @schemaName and table_name = @tableName order by ordinal_position;");
            Add("GetAllUsersQuery", @"select * from sk.""Users"" order by ""UserName"";");
        }
    }
}
