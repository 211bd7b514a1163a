using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel.Sql
{
    /// <summary>
    /// Access-rule plumbing for the queries that list things a user may reach. Rights limited to a
    /// key column (e.g. Schema, Id) keep only the rows whose key value the user was granted; the
    /// granted keys are in the temporary table GetAccessRulesQuery fills on the same connection.
    /// </summary>
    public static class RightsHelper
    {
        // Key columns of the app's own tables whose values are numbers.
        static readonly HashSet<string> NumericKeys = new HashSet<string>(new[] { "Id", "ActivityId", "UserId" }, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>The stored key value (text) converted to the type of the table's key column.</summary>
        public static string KeyType(ISqlDialect dialect, string tableName, string keyColumnName, string expression)
        {
            var numeric = NumericKeys.Contains(keyColumnName ?? "");
            if (dialect is SqlServerDialect)
                return numeric ? $"cast({expression} as bigint)" : $"cast({expression} as nvarchar(450))";
            if (dialect is PostgreSqlDialect)
                return numeric ? $"cast({expression} as bigint)" : $"cast({expression} as citext)";
            return numeric ? $"cast({expression} as number(19))" : $"cast({expression} as nvarchar2(450))";
        }

        /// <summary>
        /// A key column value converted to text as the rights tables store it (citext on
        /// PostgreSQL, so it compares with their values without regard to case).
        /// </summary>
        public static string StringType(ISqlDialect dialect, string tableName, string keyColumnName, string expression)
        {
            if (dialect is SqlServerDialect)
                return $"cast({expression} as nvarchar(450))";
            if (dialect is PostgreSqlDialect)
                return $"cast(cast({expression} as text) as citext)";
            return $"to_char({expression})";
        }

        /// <summary>
        /// Narrows a query's rows to those the user may reach. roleId is set when the user's access
        /// is unrestricted (an administrator or a grant of the whole right): the SQL is returned as
        /// it is. Otherwise a row is kept when one of its key columns holds a granted value; with no
        /// granted key columns no row is kept. keepNullKeys keeps rows whose key columns are null.
        /// wrapper is the outer select list and prefix the column prefix of the key columns.
        /// </summary>
        public static string ApplyAccessRules(ISqlDialect dialect, string sql, List<string> keyColumnNames, int? roleId, bool keepNullKeys, string wrapper, string prefix)
        {
            if (roleId != null)
                return sql;
            var rules = dialect.QuoteIdentifier(SchemaHelpers.AccessRulesTable);
            var conditions = keyColumnNames.Where(k => !string.IsNullOrEmpty(k)).Select(k =>
            {
                var col = $"w_.{dialect.QuoteIdentifier(prefix + k)}";
                var cond = $"exists (select 1 from {rules} r_ where r_.{dialect.QuoteIdentifier("KeyColumnName")} = {dialect.QuoteValue(k)} and r_.{dialect.QuoteIdentifier("KeyColumnValue")} = {StringType(dialect, null, k, col)})";
                return keepNullKeys ? $"({col} is null or {cond})" : cond;
            }).ToList();
            var where = conditions.Count == 0 ? "1 = 0" : string.Join(" or ", conditions);
            return $"select {(string.IsNullOrEmpty(wrapper) ? "w_.*" : wrapper)} from ({sql.Trim().TrimEnd(';')}){dialect.AliasSyntax}w_ where {where}";
        }
    }
}
