/*
 * Extension methods on ScopedDbConnection read catalog metadata (schemas, tables, columns,
 * indexes, default constraints) and read or write custom table and column properties. Plain
 * metadata queries come from the connection's dialect and run through Dapper, with schema and
 * table names inlined as quoted literals. Custom properties use SQL Server extended properties, or
 * on PostgreSQL a JSON object stored as the table or column comment, which ParseComment turns back
 * into a JObject. Writers read the current state first and then emit add, update or COMMENT
 * statements, so a PostgreSQL write keeps the keys already stored. The property methods throw
 * NotSupportedException for any other dialect.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    public static class DbConnectionInfoExtensions
    {
        public static IEnumerable<string> GetSchemaNames(this ScopedDbConnection connection)
        {
            var dialect = connection.Dialect;
            // Runs the dialect's schema-name query; Dapper maps the first column of each row to a
            // string.
            return connection.Connection.Query<string>(dialect.SchemasNamesQuery());
        }

        public static IEnumerable<string> GetTableAndViewNames(this ScopedDbConnection connection, string schemaName, bool viewsAlso = true)
        {
            var dialect = connection.Dialect;
            // viewsAlso is passed through to the dialect's table query; the schema name is inlined
            // as a quoted literal rather than sent as a parameter.
            return connection.Connection.Query<string>(dialect.TableNamesQuery(dialect.QuoteValue(schemaName), viewsAlso));
        }

        /// <summary>
        /// Returns null when the table has no comment or extended property, or when the JSON
        /// comment lacks the key. On PostgreSQL the whole table comment holds the properties as a
        /// JSON object; any other comment text holds none.
        /// </summary>
        public static async Task<string> GetTableCustomPropertyAsync(
            this ScopedDbConnection connection, 
            string schemaName, 
            string tableName,
            string propertyName)
        {
            var dialect = connection.Dialect;

            switch (dialect)
            {
                case SqlServerDialect _:
                    // ep.minor_id = 0 selects properties on the table or view itself rather than
                    // on one of its columns, and obj.type U and V limits the match to user tables
                    // and views. QuerySingleOrDefaultAsync gives null when no row matches and
                    // throws if more than one does.
                    return await connection.Connection.QuerySingleOrDefaultAsync<string>($@"
SELECT ep.value
FROM sys.extended_properties ep
JOIN sys.objects obj ON ep.major_id = obj.object_id and ep.minor_id = 0
WHERE obj.type in ('U', 'V') and 
obj.schema_id = SCHEMA_ID({dialect.QuoteValue(schemaName)}) and obj.name = {dialect.QuoteValue(tableName)}
and ep.name = {dialect.QuoteValue(propertyName)}
");

                case PostgreSqlDialect _:

                    // format('%I.%I') builds a quoted qualified name so the ::regclass cast
                    // resolves mixed-case names; a table that does not exist makes the cast raise
                    // an error rather than return null.
                    var text = await connection.Connection.QuerySingleOrDefaultAsync<string>($@"
SELECT
    obj_description(format('%I.%I', {dialect.QuoteValue(schemaName)}, {dialect.QuoteValue(tableName)})::regclass::oid) AS table_comment;
");

                    var jobject = ParseComment(text);
                    // For example, a comment of {"a":"1"} with propertyName "a" returns "1".
                    return (string)jobject?.Property(propertyName)?.Value;

                default:
                    throw new NotSupportedException();
            }
        }

        public static async Task SetTableCustomPropertyAsync(
            this ScopedDbConnection connection, 
            string schema, 
            string tableName,
            string propertyName,
            string value)
        {
            var dialect = connection.Dialect;

            // Each argument is quoted once here and reused by both dialect branches.
            var s_schema = dialect.QuoteValue(schema);
            var s_tableName = dialect.QuoteValue(tableName);
            var s_propertyName = dialect.QuoteValue(propertyName);
            var s_value = dialect.QuoteValue(value);

            switch (dialect)
            {
                case SqlServerDialect _:

                    // sp_addextendedproperty fails when the property already exists and
                    // sp_updateextendedproperty fails when it does not, so the IF EXISTS picks the
                    // matching one. The existence check joins sys.tables and both calls name the
                    // object as a TABLE.
                    var upsertProperty = $@"
IF EXISTS (
    SELECT 1 FROM sys.extended_properties ep
    JOIN sys.tables t ON ep.major_id = t.object_id and ep.minor_id = 0
    JOIN sys.schemas s ON t.schema_id = s.schema_id
    WHERE ep.name = {s_propertyName}
      AND s.name = {s_schema}
      AND t.name = {s_tableName}
)
BEGIN
    EXEC sys.sp_updateextendedproperty  
        @name = {s_propertyName},  
        @value = {s_value},  
        @level0type = N'SCHEMA', @level0name = {s_schema},  
        @level1type = N'TABLE',  @level1name = {s_tableName};
END
ELSE
BEGIN
    EXEC sys.sp_addextendedproperty  
        @name = {s_propertyName},  
        @value = {s_value},  
        @level0type = N'SCHEMA', @level0name = {s_schema},  
        @level1type = N'TABLE',  @level1name = {s_tableName};
END
";
                    await connection.Connection.ExecuteAsync(upsertProperty);
                    break;

                case PostgreSqlDialect _:

                    var commentSql = $@"
SELECT
    obj_description(format('%I.%I', {s_schema}, {s_tableName})::regclass::oid) AS table_comment;
";
                    // The current comment is read first because COMMENT ON replaces the whole
                    // comment; writing only the new key would drop every other stored property.
                    var text = await connection.Connection.QuerySingleOrDefaultAsync<string>(commentSql);
                    // An empty or non-JSON comment starts from an empty object so the first
                    // property creates a valid JSON comment.
                    var jobject = ParseComment(text) ?? new JObject();
                    jobject[propertyName] = value;

                    // Names go through QuoteIdentifier and the JSON text through QuoteValue; the
                    // compact JSON form is what ParseComment reads back.
                    commentSql = $"COMMENT ON TABLE {dialect.QuoteIdentifier(schema)}.{dialect.QuoteIdentifier(tableName)} IS {dialect.QuoteValue(jobject.ToString(Formatting.None))};";

                    await connection.Connection.ExecuteAsync(commentSql);
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        public static IEnumerable<DbColumnInformation> GetColumnInformation(this ScopedDbConnection connection,
                string schemaName,
                string tableName)
        {
            var dialect = connection.Dialect;
            // Both names become quoted literals inside the dialect's column query, and Dapper maps
            // the result columns to DbColumnInformation by name.
            var query = dialect.ColumnInformationQuery(
                dialect.QuoteValue(schemaName),
                dialect.QuoteValue(tableName));
            return connection.Connection.Query<DbColumnInformation>(query);
        }

        /// <summary>
        /// Returns one row per (column, property). On PostgreSQL each column comment is a JSON
        /// object and is flattened into one row per key; a non-JSON column comment gives none.
        /// </summary>
        public static async Task<IEnumerable<DbColumnCustomMetadata>> GetColumnCustomMetadataAsync(this ScopedDbConnection connection,
            string schemaName,
            string tableName)
        {
            var dialect = connection.Dialect;

            switch (dialect)
            {
                case SqlServerDialect _:
                    // Joining on minor_id = column_id keeps only column-level properties; the
                    // aliases match DbColumnCustomMetadata members so Dapper maps them by name.
                    var cmd = $@"
SELECT 
    ep.name AS property_name,
    ep.value AS property_value,
    obj.name AS table_name,
    col.name AS column_name
FROM sys.extended_properties ep
JOIN sys.objects obj ON ep.major_id = obj.object_id
JOIN sys.columns col ON ep.major_id = col.object_id AND ep.minor_id = col.column_id
WHERE obj.type in ('U', 'V') and
obj.schema_id = SCHEMA_ID({dialect.QuoteValue(schemaName)}) and obj.name = {dialect.QuoteValue(tableName)}
";
                    return await connection.Connection.QueryAsync<DbColumnCustomMetadata>(cmd);

                case PostgreSqlDialect _:

                    // Each returned row carries one column's raw comment in property_value.
                    var rows = await connection.GetPostgresColumnCommentAsync(schemaName, tableName);

                    // For example, a comment {"a":"1","b":"2"} on column c yields two rows: (c, a,
                    // 1) and (c, b, 2).
                    return rows.SelectMany(c =>
                    {
                        // A column with an empty or non-JSON comment contributes no rows.
                        var comment = ParseComment(c.property_value);
                        return comment?.Properties().Select(jp =>
                           new DbColumnCustomMetadata
                           {
                               table_name = c.table_name,
                               column_name = c.column_name,
                               property_name = jp.Name,
                               property_value = (string)jp.Value
                           }) ?? Enumerable.Empty<DbColumnCustomMetadata>();
                    });

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Returns raw column comments with property_name left unset; both the PostgreSQL read path
        /// and the writer below build on it.
        /// </summary>
        private static async Task<IEnumerable<DbColumnCustomMetadata>> GetPostgresColumnCommentAsync(this ScopedDbConnection connection,
            string schemaName,
            string tableName)
        {
            var dialect = connection.Dialect;

            // The inner join with pg_description keeps only columns that have a comment; attnum >
            // 0 and attisdropped skip system and dropped columns, and rows come in column order.
            var cmd = $@"
SELECT 
    cls.relname AS table_name,
    att.attname AS column_name,
    pgd.description AS property_value
FROM 
    pg_catalog.pg_attribute att
JOIN 
    pg_catalog.pg_class cls ON att.attrelid = cls.oid
JOIN 
    pg_catalog.pg_namespace ns ON cls.relnamespace = ns.oid
JOIN 
    pg_catalog.pg_description pgd ON pgd.objoid = att.attrelid AND pgd.objsubid = att.attnum
WHERE 
    cls.relname = {dialect.QuoteValue(tableName)}
    AND ns.nspname = {dialect.QuoteValue(schemaName)}
    AND att.attnum > 0                  -- ignore system columns
    AND NOT att.attisdropped
ORDER BY 
    att.attnum;

";

            return await connection.Connection.QueryAsync<DbColumnCustomMetadata>(cmd);
        }

        public static async Task SetColumnCustomMetadataAsync(
            this ScopedDbConnection connection, 
            string schemaName, 
            string tableName,
            IEnumerable<DbColumnCustomMetadata> customProperties)
        {
            var dialect = connection.Dialect;

            switch (dialect)
            {
                case SqlServerDialect _:

                    var propertyStatements = new System.Text.StringBuilder();
                    // Keying existing values by (column, property) lets each incoming item be
                    // classed as new, changed or unchanged; ToDictionary throws if two rows share
                    // a key.
                    var existingProperties = (await connection.GetColumnCustomMetadataAsync(schemaName, tableName)).ToDictionary(
                        p => (p.column_name, p.property_name), p => p.property_value);

                    // Properties already on a column but absent from customProperties are left
                    // untouched; nothing is dropped.
                    foreach (var p in customProperties)
                    {
                        if (existingProperties.TryGetValue((p.column_name, p.property_name), out var curValue))
                        {
                            // An unchanged value emits no statement.
                            if (curValue != p.property_value)
                            {
                                propertyStatements.Append($@"
EXEC sp_updateextendedproperty  
    @name = {dialect.QuoteValue(p.property_name)}, 
    @value = {dialect.QuoteValue(p.property_value)}, 
    @level0type = N'SCHEMA', @level0name = {dialect.QuoteValue(schemaName)}, 
    @level1type = N'TABLE',  @level1name = {dialect.QuoteValue(tableName)}, 
    @level2type = N'COLUMN', @level2name = {dialect.QuoteValue(p.column_name)};
");
                            }
                        }
                        else
                        {
                            propertyStatements.Append($@"
EXEC sp_addextendedproperty 
    @name = {dialect.QuoteValue(p.property_name)}, 
    @value = {dialect.QuoteValue(p.property_value)}, 
    @level0type = N'SCHEMA', @level0name = {dialect.QuoteValue(schemaName)}, 
    @level1type = N'TABLE',  @level1name = {dialect.QuoteValue(tableName)}, 
    @level2type = N'COLUMN', @level2name = {dialect.QuoteValue(p.column_name)};
");
                        }
                    }

                    // All statements run as one batch, and an empty batch is skipped so nothing is
                    // sent when no value changed.
                    if (propertyStatements.Length > 0)
                    {
                        await connection.Connection.ExecuteAsync(propertyStatements.ToString());
                    }
                    break;

                case PostgreSqlDialect _:

                    var commentStatements = new System.Text.StringBuilder();
                    // Columns without a comment are absent from this dictionary, so TryGetValue
                    // below leaves cur null for them.
                    var existingComments = (await connection.GetPostgresColumnCommentAsync(schemaName, tableName)).ToDictionary(
                        p => p.column_name,
                        p => p.property_value);

                    // Grouping by column gives one COMMENT statement per column even when several
                    // properties for it arrive.
                    foreach (var g in customProperties.GroupBy(p => p.column_name))
                    {
                        existingComments.TryGetValue(g.Key, out var cur);

                        // Existing keys are kept and incoming ones overwrite them. For example,
                        // {"a":"1"} merged with b=2 becomes {"a":"1","b":"2"}. A non-JSON comment
                        // is replaced.
                        var jobject = ParseComment(cur) ?? new JObject();

                        foreach(var p in g)
                        {
                            // When the same property appears twice for a column, the later item
                            // wins.
                            jobject[p.property_name] = p.property_value;
                        }
                        var newValue = jobject.ToString(Formatting.None);

                        // The comparison is on text: existing {"a":"1"} with incoming a=1 produces
                        // the same compact string and is skipped, while the same object stored
                        // with spaces is rewritten.
                        if (cur != newValue)
                        {
                            commentStatements.Append($@"
COMMENT ON COLUMN {dialect.QuoteIdentifier(schemaName)}.{dialect.QuoteIdentifier(tableName)}.{dialect.QuoteIdentifier(g.Key)} IS {dialect.QuoteValue(newValue)};");
                        }
                    }

                    if (commentStatements.Length > 0)
                    {
                        await connection.Connection.ExecuteAsync(commentStatements.ToString());
                    }
                    break;

                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// A PostgreSQL comment as the JSON object of properties; null when it is empty or not a
        /// JSON object, such as an ordinary comment.
        /// </summary>
        static JObject ParseComment(string text)
        {
            try
            {
                // JObject.Parse also throws JsonReaderException for valid JSON that is not an
                // object, such as an array, so that case returns null too.
                return string.IsNullOrEmpty(text) ? null : JObject.Parse(text);
            }
            catch (JsonReaderException)
            {
                return null;
            }
        }

        public static IEnumerable<DbIndexInformation> GetIndexInformation(this ScopedDbConnection connection, string schemaName,
            string tableName,
            bool reportAll)
        {
            var dialect = connection.Dialect;

            // Same for both SQL Server and Postgres
            var query = dialect.IndexInformationQuery(
                dialect.QuoteValue(schemaName),
                dialect.QuoteValue(tableName), reportAll == true ? dialect.TRUE : dialect.FALSE);
            return connection.Connection.Query<DbIndexInformation>(query);
        }

        public static IEnumerable<DbDefaultConstraintInformation> GetDefaultConstraintInformation(
            this ScopedDbConnection connection, 
            string schema, 
            string table)
        {
            var dialect = connection.Dialect;

            // Schema and table become quoted literals inside the dialect's default-constraint
            // query; Dapper maps each row to DbDefaultConstraintInformation.
            var query = dialect.DefaultConstraintNamesQuery(
                dialect.QuoteValue(schema),
                dialect.QuoteValue(table));

            return connection.Connection.Query<DbDefaultConstraintInformation>(query);
        }

    }
}
