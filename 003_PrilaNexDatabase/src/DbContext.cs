/*
 * Reads and writes security rights, grants, access rules, audit actions and schema metadata
 * through Dapper on the inherited Connection, and passes the current Transaction to every call.
 * Each method gets its SQL in one of two ways: by key from _QueryStore, or from a static query
 * builder that takes the active Dialect. It then binds parameters and maps the rows to model
 * types. String keys are wrapped by dialect: a CitextParameter under PostgreSQL and a DbString
 * elsewhere. Under Oracle, result sets come back through ref cursors, so an OracleParameters
 * object names one cursor per result set read. Access-checked listings follow a fixed order: fetch
 * the user's secured key columns and role id, let RightsHelper.ApplyAccessRules rewrite the
 * builder's SQL with them, run it, and optionally pass the rows through
 * FilterByInternetAccessAsync.
 */
#pragma warning disable 1573      // disable omitting xml comment warnings
#pragma warning disable 1591
#pragma warning disable 1587
#pragma warning disable 1572

using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Npgsql;
using Oracle.DataAccess.Client;
using static PrilaNex.AppModel.Sql.DialectHelper;
using static PrilaNex.AppModel.Sql.SchemaHelpers;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// database context
    /// </summary>
    public partial class DbContext : DbContextBase<QueryStore>
    {

        #region _methods_

        /// <summary>
        /// Create a new <see cref="Right"/>.
        /// </summary>
        /// <param name="name">The right name.</param>
        /// <param name="description">The right description.</param>
        /// <param name="schemaName"></param>
        /// <param name="tableName"></param>
        /// <param name="keyColumnName"></param>
        /// <param name="displayInfo"></param>
        /// <returns></returns>
        public async Task<Right> CreateRightAsync(
            string name,
            string description,
            string schemaName,
            string tableName,
            string keyColumnName,
            string displayInfo)
        {
            // Dapper binds the anonymous object by property name, so these six names must match
            // the placeholders in the stored text; renaming an argument breaks binding.
            // QuerySingleOrDefault yields null when the statement returns no row and throws when
            // it returns more than one.
            string sql = _QueryStore["CreateRightQuery"];
            return await Connection.QuerySingleOrDefaultAsync<Right>(sql, new
            {
                name,
                description,
                schemaName,
                tableName,
                keyColumnName,
                displayInfo
            }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Update a <see cref="Right"/>.
        /// </summary>
        public async Task<Right> UpdateRightAsync(
            string name,
            string description,
            string schemaName,
            string tableName,
            string keyColumnName,
            string displayInfo)
        {
            string sql = _QueryStore["UpdateRightQuery"];
            // Only name is wrapped here, and the other five values are bound as plain strings. The
            // ternary casts the CitextParameter to ICustomQueryParameter so both branches share
            // one type, which Dapper's DbString also implements.
            return await Connection.QuerySingleOrDefaultAsync<Right>(sql, new
            {
                name = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(name) : new DbString { Value = name },
                description,
                schemaName,
                tableName,
                keyColumnName,
                displayInfo
            }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Get the rights that the user can manage.
        /// </summary>
        public async Task<IEnumerable<Right>> CanManageRightAsync(long userId, bool internet, string rightName)
        {
            // Access rules are looked up for the right named by CanManageRightQuery.RightName, not
            // for the caller's rightName. The caller's value only filters the query's rows through
            // the bound parameter below.
            var accessRolesInfo = await _GetAccessRulesAsync(userId, CanManageRightQuery.RightName);

            // The builder receives a Parameter named with nameof(rightName), so the placeholder it
            // emits matches the rightName property bound below. The builder also returns a wrapper
            // that is handed on to ApplyAccessRules together with the SQL.
            var (wrapper, sql) = CanManageRightQuery.Sql(Dialect, new Parameter<UStringCI>(nameof(rightName), Dialect));
            // The user's secured key column names and role id from the lookup above are spliced
            // into the SQL. The last argument is the prefix, which this query leaves empty;
            // _GetRightsWithAccessCheckAsync passes one obtained from its builder.
            sql = RightsHelper.ApplyAccessRules(Dialect, sql, accessRolesInfo.keyColumnNames, accessRolesInfo.roleId, false, wrapper, "");

            var results = await Connection.QueryAsync<Right>(sql, new { rightName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(rightName) : new DbString { Value = rightName }}, Transaction).ConfigureAwait(false);
            // When internet is true, the rows go through FilterByInternetAccessAsync under the
            // same right name used for the access rules. Otherwise they are returned exactly as
            // queried.
            if (internet)
            {
                results = await FilterByInternetAccessAsync(CanManageRightQuery.RightName, results);
            }
            return results;
        }

        /// <summary>
        /// _GetRightAsync
        /// </summary>
        private async Task<Right> _GetRightAsync(string name, string keyColumnName)
        {
            // Both lookup values are wrapped by dialect in the same way as in the other right
            // lookups. The result is null when no right matches the pair.
            string sql = _QueryStore["GetRightQuery"];
            return await Connection.QuerySingleOrDefaultAsync<Right>(sql,
                new
                {
                    name = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(name) : new DbString { Value = name },
                    keyColumnName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(keyColumnName) : new DbString { Value = keyColumnName }
                }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// _GetSpecificRightInfosAsync
        /// </summary>
        /// <param name="right"></param>
        /// <returns></returns>
        private async Task<List<SpecificRightInfo>> _GetSpecificRightInfosAsync(Right right)
        {
            // The builder writes everything it needs from the Right into the SQL text itself, so
            // null is passed for parameters and nothing is bound.
            string sql = GetSpecificRightInfosQuery.Sql(Dialect, right);
            return (await Connection.QueryAsync<SpecificRightInfo>(sql, null, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// _GetRightGrantsAsync
        /// </summary>
        /// <param name="rightName"></param>
        /// <param name="keyColumnName"></param>
        /// <param name="keyColumnValue"></param>
        /// <returns></returns>
        private async Task<(Right right, List<UserGrant> userGrants, List<RoleGrant> roleGrants)> _GetRightGrantsAsync(string rightName, string keyColumnName, string keyColumnValue)
        {
            // The stored statement returns three result sets, and they are read in this order: the
            // right, its user grants, then its role grants.
            string sql = _QueryStore["GetRightGrantsQuery"];
            object parameters = new
            {
                rightName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(rightName) : new DbString { Value = rightName },
                keyColumnName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(keyColumnName) : new DbString { Value = keyColumnName },
                keyColumnValue = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(keyColumnValue) : new DbString { Value = keyColumnValue },
            };
            // Under Oracle the three result sets come back through ref cursors. OracleParameters
            // adds the cursors r1 to r3, one per read below, so the names here must change if the
            // SQL gains or loses a result set.
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new [] { "r1", "r2", "r3" });
            }
            using (var multi = await Connection.QueryMultipleAsync(sql, parameters, Transaction).ConfigureAwait(false))
            {
                // The reads must follow the SQL's result order. A missing right yields null, while
                // empty grant sets yield empty lists, not null.
                Right right = await multi.ReadSingleOrDefaultAsync<Right>().ConfigureAwait(false);
                var userGrants = (await multi.ReadAsync<UserGrant>(true).ConfigureAwait(false)).ToList();
                var roleGrants = (await multi.ReadAsync<RoleGrant>(true).ConfigureAwait(false)).ToList();
                // The grid reader is disposed when the using block ends, which is why both grant
                // sets are materialised with ToList before the tuple is returned.
                return (right, userGrants, roleGrants);
            }
        }

        /// <summary>
        /// Gets the specific grants for the internet(anonymous) user if available, results include right, aggregate InternetAccess, and direct InternetAccess if exists.
        /// </summary>
        /// <param name="rightName"></param>
        /// <param name="keyColumnName"></param>
        /// <param name="keyColumnValue"></param>
        /// <returns></returns>
        private async Task<(Right right, int overallInternetAccess, int directInternetAccess)> _GetInternetRightGrantsAsync(string rightName, string keyColumnName, string keyColumnValue)
        {
            // This uses the same three wrapped parameters and three Oracle cursors as
            // _GetRightGrantsAsync, but the second and third result sets each hold a single
            // integer.
            string sql = _QueryStore["GetInternetRightGrantsQuery"];
            object parameters = new
            {
                rightName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(rightName) : new DbString { Value = rightName },
                keyColumnName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(keyColumnName) : new DbString { Value = keyColumnName },
                keyColumnValue = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(keyColumnValue) : new DbString { Value = keyColumnValue },
            };
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new[] { "r1", "r2", "r3" });
            }
            using (var multi = await Connection.QueryMultipleAsync(sql, parameters, Transaction).ConfigureAwait(false))
            {
                Right right = await multi.ReadSingleOrDefaultAsync<Right>().ConfigureAwait(false);
                // ReadSingleOrDefaultAsync<int> gives 0 when a set has no row, so a 0 here covers
                // both an empty result and a stored 0.
                int overallInternetAccess = await multi.ReadSingleOrDefaultAsync<int>().ConfigureAwait(false);
                int directInternetAccess = await multi.ReadSingleOrDefaultAsync<int>().ConfigureAwait(false);

                return (right, overallInternetAccess, directInternetAccess);
            }
        }

        /// <summary>
        /// Gets all the rights as well as security info for the current user.
        /// </summary>
        /// <returns></returns>
        private async Task<(List<Right> rights, List<SecurityInfo> infos)> _GetUserAccessRulesAsync()
        {
            // No parameters are passed, including under Oracle. The two result sets are read in
            // order: rights, then security infos.
            string sql = _QueryStore["GetUserAccessRulesQuery"];
            using (var multi = await Connection.QueryMultipleAsync(sql, null, Transaction).ConfigureAwait(false))
            {
                var rights = (await multi.ReadAsync<Right>(true).ConfigureAwait(false)).ToList();
                var infos = (await multi.ReadAsync<SecurityInfo>(true).ConfigureAwait(false)).ToList();
                return (rights, infos);
            }
        }

        /// <summary>
        /// Gets all the rights as well as the role security info.
        /// </summary>
        /// <returns></returns>
        private async Task<(List<Right> rights, List<SecurityInfo> infos)> _GetRoleAccessRulesAsync()
        {
            string sql = _QueryStore["GetRoleAccessRulesQuery"];
            object parameters = null;
            // Because parameters starts as null, OracleParameters receives no user values and only
            // adds the cursors r1 and r2, matching the two reads below.
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new[] { "r1", "r2" });
            }
            using (var multi = await Connection.QueryMultipleAsync(sql, parameters, Transaction).ConfigureAwait(false))
            {
                var rights = (await multi.ReadAsync<Right>(true).ConfigureAwait(false)).ToList();
                var infos = (await multi.ReadAsync<SecurityInfo>(true).ConfigureAwait(false)).ToList();
                return (rights, infos);
            }
        }

        /// <summary>
        /// Gets the rights for the supplied rights names as well as security info for the specified user.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="rightName"></param>
        /// <returns></returns>
        private async Task<(List<Right> rights, List<SecurityInfo> infos)> _GetDetailedUserAccessRulesAsync(long userId, string rightName)
        {
            // userId is bound as a plain long and rightName is wrapped by dialect. The two result
            // sets are read in order: rights, then security infos.
            string sql = _QueryStore["GetDetailedUserAccessRulesQuery"];
            using (var multi = await Connection.QueryMultipleAsync(sql, new
            {
                userId,
                rightName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(rightName) : new DbString { Value = rightName }
            }, Transaction).ConfigureAwait(false))
            {
                var rights = (await multi.ReadAsync<Right>(true).ConfigureAwait(false)).ToList();
                var infos = (await multi.ReadAsync<SecurityInfo>(true).ConfigureAwait(false)).ToList();
                return (rights, infos);
            }
        }

        /// <summary>
        /// Gets all of the rights as well as security info for the anonymous/internet user.
        /// </summary>
        /// <returns></returns>
        private async Task<(List<Right> rights, List<SecurityInfo> infos)> _GetInternetAccessRulesAsync()
        {
            string sql = _QueryStore["GetInternetAccessRulesQuery"];
            object parameters = null;
            // As in _GetRoleAccessRulesAsync, only the two cursors are added under Oracle, one per
            // result set read below.
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new[] { "r1", "r2" });
            }
            using (var multi = await Connection.QueryMultipleAsync(sql, parameters, Transaction).ConfigureAwait(false))
            {
                var rights = (await multi.ReadAsync<Right>(true).ConfigureAwait(false)).ToList();
                var infos = (await multi.ReadAsync<SecurityInfo>(true).ConfigureAwait(false)).ToList();
                return (rights, infos);
            }
        }

        /// <summary>
        /// Gets the checker users.
        /// </summary>
        /// <returns></returns>
        public async Task<List<User>> GetCheckerUsersAsync()
        {
            // The stored query takes no parameters, and its rows are mapped to User and
            // materialised.
            string sql = _QueryStore["GetCheckerUsersQuery"];
            return (await Connection.QueryAsync<User>(sql, null, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// _GetDisplayValuesForAccessRulesAsync
        /// </summary>
        /// <param name="infos"></param>
        /// <param name="rights"></param>
        /// <returns></returns>
        private async Task<List<SecurityInfo>> _GetDisplayValuesForAccessRulesAsync(List<SecurityInfo> infos, List<Right> rights)
        {
            // Like _GetSpecificRightInfosAsync, the builder embeds infos and rights directly in
            // the SQL text, so nothing is bound.
            string sql = GetDisplayValuesForAccessRulesQuery.Sql(Dialect, infos, rights);
            return (await Connection.QueryAsync<SecurityInfo>(sql, null, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// GetSecurityActionsAsync
        /// </summary>
        /// <param name="desc"></param>
        /// <param name="count"></param>
        /// <param name="prevId"></param>
        /// <param name="nextId"></param>
        /// <param name="targetUserId"></param>
        /// <returns></returns>
        public async Task<List<SecurityAction>> GetSecurityActionsAsync(bool desc, int count, long prevId, long nextId = 0, long? targetUserId = null)
        {
            // Each Parameter is named with nameof of its argument so the builder's placeholders
            // line up with the anonymous object below. desc goes to the builder as a plain bool
            // and is not bound. When omitted, nextId is 0 and targetUserId is null.
            string sql = GetSecurityActionsQuery.Sql(Dialect, desc, new Parameter<int>(nameof(count), Dialect), new Parameter<long>(nameof(prevId), Dialect), new Parameter<long>(nameof(nextId), Dialect), new Parameter<long?>(nameof(targetUserId), Dialect));
            return (await Connection.QueryAsync<SecurityAction>(sql, new { count, prevId, nextId, targetUserId }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Gets the rights for the specified user.
        /// </summary>
        /// <param name="userId"></param>
        /// <param name="internet"></param>
        /// <returns></returns>
        private async Task<IEnumerable<Right>> _GetRightsWithAccessCheckAsync(long userId, bool internet)
        {
            // This follows the same flow as CanManageRightAsync, except that the builder also
            // supplies a prefix through an out parameter. ApplyAccessRules receives that prefix
            // instead of an empty string.
            var accessRolesInfo = await _GetAccessRulesAsync(userId, GetRightsWithAccessCheckQuery.RightName);

            var (wrapper, sql) = GetRightsWithAccessCheckQuery.Sql(Dialect, out string prefix);
            sql = RightsHelper.ApplyAccessRules(Dialect, sql, accessRolesInfo.keyColumnNames, accessRolesInfo.roleId, false, wrapper, prefix);

            // No parameters are bound, because all filtering lives in the rewritten SQL.
            var results = await Connection.QueryAsync<Right>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
            {
                results = await FilterByInternetAccessAsync(GetRightsWithAccessCheckQuery.RightName, results);
            }
            return results;
        }

        /// <summary>
        /// Get all the rights that the internet user(global) has access to.
        /// </summary>
        private async Task<IEnumerable<InternetRight>> _GetInternetRightsAsync(string rightName)
        {
            string sql = _QueryStore["GetInternetRightsQuery"];
            // Only rightName is bound, and it is wrapped by dialect. Dapper's sequence is returned
            // directly, without ToList.
            return await Connection.QueryAsync<InternetRight>(sql, new { rightName = Dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(rightName) : new DbString { Value = rightName } }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// _HasAccessAsync
        /// </summary>
        private async Task<bool> _HasAccessAsync(long userId, string rightName)
        {
            // userId and rightName go to the builder rather than to Dapper. The
            // Parameter<OracleRefCursor> named r1 must match the cursor name that OracleParameters
            // adds below.
            string sql = HasAccessQuery.Sql(Dialect, userId, rightName, new Parameter<OracleRefCursor>("r1", Dialect));
            object parameters = null;
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new[] { "r1" });
            }
            // QuerySingleOrDefault<bool> yields false when the query returns no row, so an empty
            // result reads as no access.
            return await Connection.QuerySingleOrDefaultAsync<bool>(sql, parameters, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Get the list of secured key column names and the role id for a user.
        /// </summary>
        private async Task<(List<string> keyColumnNames, int? roleId)> _GetAccessRulesAsync(long userId, string rightName)
        {
            // The two cursor parameters r1 and r2 match the two result sets: the key column names,
            // then the role id.
            string sql = GetAccessRulesQuery.Sql(Dialect, userId, rightName, new Parameter<OracleRefCursor>("r1", Dialect), new Parameter<OracleRefCursor>("r2", Dialect));
            object parameters = null;
            if (Dialect is OracleDialect)
            {
                parameters = new OracleParameters(parameters, new[] { "r1", "r2" });
            }
            using (var multi = await Connection.QueryMultipleAsync(sql, parameters, Transaction).ConfigureAwait(false))
            {
                var keyColumnNames = (await multi.ReadAsync<string>(true).ConfigureAwait(false)).ToList();
                // int? is used so that an empty second result set gives null rather than 0,
                // keeping "no role" apart from a role id of zero.
                var roleId = await multi.ReadSingleOrDefaultAsync<int?>().ConfigureAwait(false);
                return (keyColumnNames, roleId);
            }
        }

        /// <summary>
        /// A null or empty stored query turns this into a no-op that returns 0 without touching the
        /// database. Otherwise the return value is the affected-row count reported by ExecuteAsync.
        /// </summary>
        internal async Task<int> ClearUsersRolesAndRightsForTestingAsync()
        {
            string sql = _QueryStore["ClearUsersRolesAndRightsForTestingQuery"];
            if (string.IsNullOrEmpty(sql)) return 0;
            return await Connection.ExecuteAsync(sql, transaction: Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Uses the same guard as above, so a dialect with no stored RenewLicenseQuery returns 0.
        /// newKey is bound by its property name.
        /// </summary>
        public async Task<int> RenewLicenseAsync(string newKey)
        {
            string sql = _QueryStore["RenewLicenseQuery"];
            if (string.IsNullOrEmpty(sql)) return 0;
            return await Connection.ExecuteAsync(sql, new { newKey }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the other access-checked lists, the caller's rightName drives both the access
        /// rule lookup and the internet filter. The rows are mapped to plain strings.
        /// </summary>
        public async Task<IEnumerable<string>> GetDbConnectionsWithAccessCheckAsync(long userId, bool internet, string rightName)
        {
            var accessRolesInfo = await _GetAccessRulesAsync(userId, rightName);

            var (wrapper, sql) = GetDbConnectionsWithAccessCheckQuery.Sql(Dialect);
            sql = RightsHelper.ApplyAccessRules(Dialect, sql, accessRolesInfo.keyColumnNames, accessRolesInfo.roleId, false, wrapper, "");

            var results = await Connection.QueryAsync<string>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
            {
                results = await FilterByInternetAccessAsync(rightName, results);
            }
            return results;
        }

        #endregion


        #region _infrastructure_
        
        /// <summary>
        /// _GetTables
        /// </summary>
        public IEnumerable<string> GetTables(string schemaName)
        {
            // This method is synchronous. Dapper's Query buffers by default, so the returned
            // sequence has already been read when the method returns.
            string sql = _QueryStore["GetTablesQuery"];
            return Connection.Query<string>(sql, new { schemaName }, Transaction);
        }

        /// <summary>
        /// _GetStoredProcedures
        /// </summary>
        public IEnumerable<dynamic> GetStoredProcedures()
        {
            string sql = _QueryStore["GetStoredProceduresQuery"];
            // Rows are mapped to dynamic, so their members are whatever columns the stored query
            // selects for the current dialect.
            return Connection.Query<dynamic>(sql, null, Transaction);
        }

        /// <summary>
        /// _GetFunctions
        /// </summary>
        public IEnumerable<dynamic> GetFunctions()
        {
            string sql = _QueryStore["GetFunctionsQuery"];
            return Connection.Query<dynamic>(sql, null, Transaction);
        }

        /// <summary>
        /// _GetColumns
        /// </summary>
        public IEnumerable<DbColumnInformation> GetColumns(string schemaName, string tableName)
        {
            string sql = _QueryStore["GetColumnsQuery"];
            // The stored SQL must use the placeholder names schemaName and tableName.
            return Connection.Query<DbColumnInformation>(sql, new { schemaName, tableName }, Transaction);
        }

        /// <summary>
        /// _GetConstraints
        /// </summary>
        public List<DbConstraintInformation> GetConstraints(string schema, string table)
        {
            string sql = _QueryStore["GetConstraintsQuery"];
            // This query binds schema and table, not the schemaName and tableName that GetColumns
            // uses, so each stored query must match its own names.
            return Connection.Query<DbConstraintInformation>(sql, new { schema, table }, Transaction).ToList();
        }

        /// <summary>
        /// _GetDefaultConstraintNames
        /// </summary>
        public async Task<List<DbDefaultConstraintInformation>> GetDefaultConstraintNamesAsync(string schema, string table)
        {
            string sql = _QueryStore["GetDefaultConstraintNamesQuery"];
            return (await Connection.QueryAsync<DbDefaultConstraintInformation>(sql, new { schema, table }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// _GetIndexes
        /// </summary>
        public IEnumerable<DbIndexInformation> GetIndexes(string schema, string table, bool reportAll)
        {
            string sql = _QueryStore["GetIndexesQuery"];
            // Oracle receives reportAll as 1 or 0 instead of a bool. The cast to object lets the
            // two anonymous types share one variable.
            var parameters = Dialect is OracleDialect ? (object)new { schema, table, reportAll = reportAll ? 1 : 0 } : new { schema, table, reportAll };
            return Connection.Query<DbIndexInformation>(sql, parameters, Transaction);
        }

        /// <summary>
        /// _GetTriggers
        /// </summary>
        public IEnumerable<DbTriggerInformation> GetTriggers(string schema)
        {
            string sql = _QueryStore["GetTriggersQuery"];
            // Only schema is bound, so the stored query covers every table in that schema.
            return Connection.Query<DbTriggerInformation>(sql, new { schema }, Transaction);
        }

        /// <summary>
        /// _CreateTable
        /// </summary>
        public async Task<int> CreateTableAsync(TableViewInfo info, TableViewInfo oldInfo)
        {
            // The builder works from both the new and the old table info. An empty result means
            // there is nothing to execute, so the method returns 0 without a database call.
            string sql = CreateTableQuery.Sql(Dialect, info, oldInfo);
            if (string.IsNullOrEmpty(sql)) return 0;
            return await Connection.ExecuteAsync(sql, null, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// _GetAllUsers
        /// </summary>
        private IEnumerable<User> _GetAllUsers()
        {
            // This shares GetAllUsersQuery with _GetAllUsersAsync, which differs only in running
            // asynchronously.
            string sql = _QueryStore["GetAllUsersQuery"];
            return Connection.Query<User>(sql, null, Transaction);
        }
        
        /// <summary>
        /// _GetAllUsers
        /// </summary>
        private async Task<IEnumerable<User>> _GetAllUsersAsync()
        {
            // ConfigureAwait(false) is used here as everywhere in this class, so the continuation
            // does not need to resume on the caller's context.
            string sql = _QueryStore["GetAllUsersQuery"];
            return await Connection.QueryAsync<User>(sql, null, Transaction).ConfigureAwait(false);
        }

        #endregion
    }
}
