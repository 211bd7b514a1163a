using Dapper;

namespace PrilaNex.AppModel.Sql
{
    /// <summary>Names and parameter forms shared by the app database's queries.</summary>
    public static class SchemaHelpers
    {
        public const string AppSchema = "sk";

        /// <summary>The temporary table GetAccessRulesQuery fills with the keys a user may reach.</summary>
        public const string AccessRulesTable = "AccessRules";

        /// <summary>
        /// A case-insensitive string parameter: citext on PostgreSQL, nvarchar elsewhere.
        /// </summary>
        public static SqlMapper.ICustomQueryParameter CIString(ISqlDialect dialect, string value)
        {
            return dialect is PostgreSqlDialect ? (SqlMapper.ICustomQueryParameter)new CitextParameter(value) : new DbString { Value = value };
        }
    }
}
