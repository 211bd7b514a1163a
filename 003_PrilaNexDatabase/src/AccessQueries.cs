using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using Oracle.DataAccess.Client;

namespace PrilaNex.Database
{
    /// <summary>
    /// The keys a user may reach under one right, through the user's own grants and those of
    /// the user's active roles, from the right itself or a right that implies it. A deny on a key
    /// outweighs any grant of it. The allowed keys are left in the temporary AccessRules table for
    /// RightsHelper.ApplyAccessRules; the first result is the key column names, the second a row
    /// (1) when access is unrestricted: an administrator, or the whole right ("" key) granted.
    /// </summary>
    internal class GetAccessRulesQuery : PrivateQuery<DBNull>
    {
        internal static string Granted(ISqlDialect dialect, string userId, string rightName)
        {
            string Q(string n) => dialect.QuoteIdentifier(n);
            var rights = $"(select {rightName} union select {Q("RightName")} from {Q("sk")}.{Q("ImpliedRights")} where {Q("ImpliedRightName")} = {rightName})";
            return $@"select g.{Q("KeyColumnName")}, g.{Q("KeyColumnValue")}, g.{Q("Access")} from (
select {Q("KeyColumnName")}, {Q("KeyColumnValue")}, {Q("Access")} from {Q("sk")}.{Q("UserRights")} where {Q("UserId")} = {userId} and {Q("RightName")} in {rights}
union all
select rr.{Q("KeyColumnName")}, rr.{Q("KeyColumnValue")}, rr.{Q("Access")} from {Q("sk")}.{Q("RoleRights")} rr
join {Q("sk")}.{Q("UserRoles")} ur on ur.{Q("RoleName")} = rr.{Q("RoleName")}
join {Q("sk")}.{Q("Roles")} ro on ro.{Q("Name")} = rr.{Q("RoleName")} and ro.{Q("IsActive")} = {dialect.TRUE}
where ur.{Q("UserId")} = {userId} and rr.{Q("RightName")} in {rights}) g";
        }

        internal static string IsAdmin(ISqlDialect dialect, string userId)
        {
            string Q(string n) => dialect.QuoteIdentifier(n);
            return $@"exists (select 1 from {Q("sk")}.{Q("UserRoles")} ur join {Q("sk")}.{Q("Roles")} ro on ro.{Q("Name")} = ur.{Q("RoleName")} and ro.{Q("IsActive")} = {dialect.TRUE}
where ur.{Q("UserId")} = {userId} and ur.{Q("RoleName")} = {dialect.QuoteValue(Role.Admin)})";
        }

        public static string Sql(ISqlDialect dialect, long userId, string rightName, Parameter<OracleRefCursor> r1, Parameter<OracleRefCursor> r2)
        {
            if (!(dialect is PostgreSqlDialect))
                throw new NotSupportedException($"Access rules are built for PostgreSQL; {dialect.Name} has none here.");
            string Q(string n) => dialect.QuoteIdentifier(n);
            var uid = userId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var right = dialect.QuoteValue(rightName);
            var rules = Q(SchemaHelpers.AccessRulesTable);
            return $@"
create temp table if not exists {rules} ({Q("KeyColumnName")} citext not null, {Q("KeyColumnValue")} citext not null);
delete from {rules};
insert into {rules} ({Q("KeyColumnName")}, {Q("KeyColumnValue")})
select distinct a.{Q("KeyColumnName")}, a.{Q("KeyColumnValue")} from ({Granted(dialect, uid, right)}) a
where a.{Q("Access")} = {dialect.TRUE} and not exists (select 1 from ({Granted(dialect, uid, right)}) d
where d.{Q("Access")} = {dialect.FALSE} and d.{Q("KeyColumnName")} = a.{Q("KeyColumnName")} and d.{Q("KeyColumnValue")} = a.{Q("KeyColumnValue")});
select distinct {Q("KeyColumnName")} from {rules};
select 1 where {IsAdmin(dialect, uid)} or exists (select 1 from {rules} where {Q("KeyColumnName")} = '');
";
        }
    }

    /// <summary>True when the user is an administrator or holds the whole right, not denied.</summary>
    internal class HasAccessQuery : PrivateQuery<bool>
    {
        public static string Sql(ISqlDialect dialect, long userId, string rightName, Parameter<OracleRefCursor> r1)
        {
            string Q(string n) => dialect.QuoteIdentifier(n);
            var uid = userId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var right = dialect.QuoteValue(rightName);
            var granted = GetAccessRulesQuery.Granted(dialect, uid, right);
            return $@"
select case when {GetAccessRulesQuery.IsAdmin(dialect, uid)}
or (exists (select 1 from ({granted}) a where a.{Q("KeyColumnName")} = '' and a.{Q("Access")} = {dialect.TRUE})
and not exists (select 1 from ({granted}) d where d.{Q("KeyColumnName")} = '' and d.{Q("Access")} = {dialect.FALSE}))
then {dialect.TRUE} else {dialect.FALSE} end;
";
        }
    }

    /// <summary>The rights named rightName, limited by the access rules of the right that governs right management.</summary>
    internal class CanManageRightQuery : PrivateQuery<Right>
    {
        public const string RightName = Right.ManageUserRights;

        public static (string wrapper, string sql) Sql(ISqlDialect dialect, Parameter<UStringCI> rightName)
        {
            var r = new RightsTable("r", dialect);
            r = r._NoAlias_();
            return ("w_.*", $"select {r._AllColumns} from {r} where {r.Name} = {rightName}");
        }
    }

    /// <summary>All rights, limited by the access rules of the right that governs defining rights.</summary>
    internal class GetRightsWithAccessCheckQuery : PrivateQuery<Right>
    {
        public const string RightName = Right.DefineRights;

        public static (string wrapper, string sql) Sql(ISqlDialect dialect, out string prefix)
        {
            prefix = "";
            var r = new RightsTable("r", dialect)._NoAlias_();
            return ("w_.*", $"select {r._AllColumns} from {r}");
        }
    }

    /// <summary>The names of the external connections, for the access rules of the caller's right.</summary>
    internal class GetDbConnectionsWithAccessCheckQuery : PrivateQuery<string>
    {
        public static (string wrapper, string sql) Sql(ISqlDialect dialect)
        {
            var c = new ExternalConnectionsTable("c", dialect)._NoAlias_();
            return ($"w_.{c.ConnectionName}", $"select distinct {c.ConnectionName} from {c}");
        }
    }

    /// <summary>One page of security actions, by id, optionally about one target user, with the names of the actor and the target user.</summary>
    internal class GetSecurityActionsQuery : PrivateQuery<List<SecurityAction>>
    {
        public static string Sql(ISqlDialect dialect, bool desc, Parameter<int> count, Parameter<long> prevId, Parameter<long> nextId, Parameter<long?> targetUserId)
        {
            var a = new SecurityActionsTable("a", dialect);
            var u = new UsersTable("u", dialect);
            var t = new UsersTable("t", dialect);
            string FullName(UsersTable x) => dialect.Concat($"coalesce({x.FirstName}, '')", "' '", $"coalesce({x.LastName}, '')");
            return $@"
select {dialect.Top(count)} {a._AllColumns}, {u.UserName} as {dialect.QuoteIdentifier("UserName")}, {FullName(u)} as {dialect.QuoteIdentifier("UserFullName")},
{t.UserName} as {dialect.QuoteIdentifier("TargetUserName")}, {FullName(t)} as {dialect.QuoteIdentifier("TargetUserFullName")}
from {a} left join {u} on {u.Id} = {a.UserId} left join {t} on {t.Id} = {a.TargetUserId}
where {a.Id} < {prevId} and {a.Id} > {nextId} and ({targetUserId} is null or {a.TargetUserId} = {targetUserId})
order by {a.Id} {(desc ? "desc" : "asc")} {dialect.Limit(count)};
";
        }
    }

    /// <summary>
    /// The display value of each keyed access rule, read from the table of its right through the
    /// first display column of the right's DisplayInfo.
    /// </summary>
    internal class GetDisplayValuesForAccessRulesQuery : PrivateQuery<List<SecurityInfo>>
    {
        public static string Sql(ISqlDialect dialect, List<SecurityInfo> infos, List<Right> rights)
        {
            string Q(string n) => dialect.QuoteIdentifier(n);
            string V(string v) => dialect.QuoteValue(v ?? "");
            var byName = rights.GroupBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var parts = new List<string>();
            foreach (var info in infos)
            {
                string displayColumn = null, source = "null";
                if (!string.IsNullOrEmpty(info.KeyColumnName) && byName.TryGetValue(info.RightName, out var right)
                    && !string.IsNullOrEmpty(right.DisplayInfo) && !string.IsNullOrEmpty(right.TableName))
                {
                    displayColumn = JsonConvert.DeserializeObject<RightDisplayInfo>(right.DisplayInfo)?.Columns?.FirstOrDefault();
                    if (displayColumn != null)
                        source = $"(select {RightsHelper.StringType(dialect, right.TableName, displayColumn, Q(displayColumn))} from {dialect.TableName(right.SchemaName, right.TableName, TableType.Normal)} where {RightsHelper.StringType(dialect, right.TableName, info.KeyColumnName, Q(info.KeyColumnName))} = {V(info.KeyColumnValue)} {dialect.Limit(1)})";
                }
                parts.Add($"select {V(info.Source)} as {Q("Source")}, {(info.UserId.HasValue ? info.UserId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "null")} as {Q("UserId")}, {V(info.UserName)} as {Q("UserName")}, {V(info.RoleName)} as {Q("RoleName")}, {V(info.RightName)} as {Q("RightName")}, {V(info.KeyColumnName)} as {Q("KeyColumnName")}, {V(info.KeyColumnValue)} as {Q("KeyColumnValue")}, {(info.Access ? dialect.TRUE : dialect.FALSE)} as {Q("Access")}, {V(info.ImpliedBy)} as {Q("ImpliedBy")}, {(displayColumn == null ? "null" : V(displayColumn))} as {Q("DisplayColumnName")}, {source} as {Q("DisplayColumnValue")}");
            }
            return parts.Count == 0 ? $"select null as {Q("Source")} where 1 = 0" : string.Join("\r\nunion all\r\n", parts);
        }
    }
}
