using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Table views and table metadata, cell pickers, external connections, document links,
    /// documentation repositories and the schema, group and function lists.
    /// </summary>
    public partial class DbContext
    {
        static readonly string[] ColumnProperties = { "DisplayName", "UniqueName", "Description", "DisplayFormat", "Picker", "DisplayUsing" };

        public async Task<List<string>> GetDatabaseSchemasAsync()
            => (await Connection.QueryAsync<string>(Dialect.SchemasNamesQuery(), null, Transaction).ConfigureAwait(false)).ToList();

        /// <summary>
        /// A table as a data source: its columns (keys from its primary key), its description and
        /// the display properties kept with its columns. connectionName null reads the app
        /// database, otherwise that configured connection.
        /// </summary>
        public async Task<TableViewInfo> GetTableViewInfo(string schema, string tableName, string connectionName, Dictionary<string, DbConnectionConfig> dbConnections)
        {
            ScopedDbConnection other = null;
            if (connectionName != null)
            {
                if (dbConnections == null || !dbConnections.TryGetValue(connectionName, out var config))
                    throw new DbContextException(DbErrorCode.EntityNotFound, $"The connection {connectionName} is not configured");
                other = config.Create(true);
            }
            try
            {
                var conn = other ?? DbConnection;
                var dialect = conn.Dialect;
                var columns = conn.GetColumnInformation(schema, tableName).Select(dialect.GetTableColumnInfo).ToArray();
                if (columns.Length == 0)
                    return null;
                var keys = new HashSet<string>(conn.GetIndexInformation(schema, tableName, true).Where(i => i.is_primary_key).Select(i => i.column_name), StringComparer.OrdinalIgnoreCase);
                var custom = (await conn.GetColumnCustomMetadataAsync(schema, tableName).ConfigureAwait(false)).ToLookup(m => m.column_name, StringComparer.OrdinalIgnoreCase);
                foreach (var column in columns)
                {
                    column.IsKey = keys.Contains(column.Name);
                    foreach (var property in custom[column.Name])
                        typeof(TableColumnInfo).GetProperty(property.property_name)?.SetValue(column, property.property_value);
                }
                return new TableViewInfo
                {
                    Schema = schema,
                    Table = tableName,
                    DbConnectionName = connectionName,
                    DatabaseType = dialect.Name,
                    Description = await conn.GetTableCustomPropertyAsync(schema, tableName, "Description").ConfigureAwait(false),
                    BaseColumns = columns
                };
            }
            finally
            {
                other?.Dispose();
            }
        }

        /// <summary>Keeps a table's description and its columns' display properties with the table.</summary>
        public async Task SaveTableMetadataAsync(string schema, string tableName, string description, TableColumnInfo[] columns)
        {
            await DbConnection.SetTableCustomPropertyAsync(schema, tableName, "Description", description).ConfigureAwait(false);
            var properties = (columns ?? new TableColumnInfo[0]).SelectMany(c => ColumnProperties.Select(p => new DbColumnCustomMetadata
            {
                table_name = tableName,
                column_name = c.Name,
                property_name = p,
                property_value = typeof(TableColumnInfo).GetProperty(p).GetValue(c) as string
            })).Where(m => m.property_value != null).ToList();
            await DbConnection.SetColumnCustomMetadataAsync(schema, tableName, properties).ConfigureAwait(false);
        }

        /// <summary>The table view of an activity, or null.</summary>
        public async Task<TableView> GetTableViewByIdAsync(long id)
            => await Connection.QuerySingleOrDefaultAsync<TableView>(_QueryStore["GetTableViewQuery"], new { id }, Transaction).ConfigureAwait(false);

        public Task UpsertTableViewAsync(long id, string connectionName, string schemaName, string tableName, bool ownsTable, string info)
            => Connection.ExecuteAsync(_QueryStore["UpsertTableViewQuery"], new { id, connectionName = connectionName ?? "", schemaName, tableName, ownsTable, info }, Transaction);

        public async Task<PickerDefinition> GetPickerDefinitionAsync(string module, string name)
            => await Connection.QuerySingleOrDefaultAsync<PickerDefinition>(_QueryStore["GetPickerDefinitionQuery"], new { module = module ?? "", name }, Transaction).ConfigureAwait(false);

        public Task UpdatePickerDefinitionAsync(string module, string name, string type, string definition)
            => Connection.ExecuteAsync(_QueryStore["UpsertPickerDefinitionQuery"], new { module = module ?? "", name, type = Norm<PickerDefinitionType>(type), definition }, Transaction);

        /// <summary>
        /// A page of a database cell picker's values around a value (DbCellPickerInfo.ConstructQuery);
        /// none while an input the picker's query names has no value yet.
        /// </summary>
        public static async Task<List<DbCellPickerValue>> GetPickerValuesAsync(ISqlDialect dialect, System.Data.Common.DbConnection connection, DbCellPickerInfo picker, int count,
            string value, string filter, string mode, long userId, Dictionary<string, string> otherInputValues)
        {
            var (query, parameters) = DbCellPickerInfo.ConstructQuery(picker, dialect, count, value, filter, mode, userId, otherInputValues);
            if (query == null)
                return new List<DbCellPickerValue>();
            return (await connection.QueryAsync<DbCellPickerValue>(query, new DynamicParameters(parameters.Pairs)).ConfigureAwait(false)).ToList();
        }

        public async Task<List<ExternalConnection>> GetAllExternalConnectionAsync()
            => (await Connection.QueryAsync<ExternalConnection>(_QueryStore["GetExternalConnectionsQuery"], null, Transaction).ConfigureAwait(false)).ToList();

        /// <summary>The repository, when the user's rules of the right reach it (by Name); null otherwise.</summary>
        public async Task<DocsRepo> GetDocsRepoWithAccessCheckAsync(long userId, bool internet, string rightName, string name)
        {
            var rules = await _GetAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetDocsRepoQuery"], rules.keyColumnNames, rules.roleId, false, "", "");
            IEnumerable<DocsRepo> repos = await Connection.QueryAsync<DocsRepo>(sql, new { name }, Transaction).ConfigureAwait(false);
            if (internet)
                repos = await FilterByInternetAccessAsync(rightName, repos).ConfigureAwait(false);
            return repos.FirstOrDefault();
        }

        /// <summary>The schemas named, and the groups and functions of their activities, in order.</summary>
        public async Task<(List<ActivitySchema>, List<ActivityGroup>, List<ActivityFunction>)> GetActivitySchemasGroupsFunctionsAsync(List<string> schemaNames)
        {
            var names = schemaNames.Where(n => n != null).ToArray();
            using (var multi = await Connection.QueryMultipleAsync(_QueryStore["GetSchemasGroupsFunctionsQuery"], new { names }, Transaction).ConfigureAwait(false))
                return ((await multi.ReadAsync<ActivitySchema>().ConfigureAwait(false)).ToList(), (await multi.ReadAsync<ActivityGroup>().ConfigureAwait(false)).ToList(), (await multi.ReadAsync<ActivityFunction>().ConfigureAwait(false)).ToList());
        }

        #region document links

        /// <summary>Records a document a run produced, under its source and path.</summary>
        public DocumentLink CreateDocumentLink(string sourceName, Guid uniqueId, string relativePath, string type, long? runId, double creationTime, string description)
            => Connection.QuerySingle<DocumentLink>(_QueryStore["CreateDocumentLinkQuery"], new { sourceName, uniqueId, relativePath, type, runId, creationTime, description }, Transaction);

        public async Task<DocumentLink> GetDocumentLinkAsync(Guid uniqueId)
            => await Connection.QuerySingleOrDefaultAsync<DocumentLink>(_QueryStore["GetDocumentLinksQuery"] + @" where ""UniqueId"" = @uniqueId", new { uniqueId }, Transaction).ConfigureAwait(false);

        /// <summary>The links the user's rules of the right reach (by UniqueId or SourceName).</summary>
        public async Task<List<DocumentLink>> GetAllDocumentLinksWithAccessCheckAsync(long userId, bool internet, string rightName)
        {
            var rules = await _GetAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetDocumentLinksQuery"], rules.keyColumnNames, rules.roleId, false, "", "");
            IEnumerable<DocumentLink> links = await Connection.QueryAsync<DocumentLink>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
                links = await FilterByInternetAccessAsync(rightName, links).ConfigureAwait(false);
            return links.ToList();
        }

        /// <summary>
        /// The link at a path of a source, with DefinedAccess_ telling what the user's rules of the
        /// right say of it: true when granted, false when denied, null when they name it not.
        /// Null when no link is at the path.
        /// </summary>
        public async Task<DocumentLink> GetDocumentLinkByPathWithAccessCheckAsync(long userId, bool internet, string rightName, string sourceName, string path)
        {
            var link = await Connection.QueryFirstOrDefaultAsync<DocumentLink>(_QueryStore["GetDocumentLinksQuery"] + @" where ""SourceName"" = @sourceName::citext and ""RelativePath"" = coalesce(@path, '')::citext", new { sourceName, path }, Transaction).ConfigureAwait(false);
            if (link == null)
                return null;
            var granted = GetAccessRulesQuery.Granted(Dialect, "@userId", "@rightName::citext");
            var access = await Connection.QueryAsync<bool>($@"select g.""Access"" from ({granted}) g where g.""KeyColumnName"" = 'UniqueId' and g.""KeyColumnValue"" = @key
union all select i.""Access"" from sk.""InternetRights"" i where @internet and i.""RightName"" = @rightName::citext and i.""KeyColumnName"" = 'UniqueId' and i.""KeyColumnValue"" = @key;",
                new { key = link.UniqueId.ToString(), internet, rightName, userId }, Transaction).ConfigureAwait(false);
            var list = access.ToList();
            link.DefinedAccess_ = list.Count == 0 ? (bool?)null : list.All(a => a);
            return link;
        }

        #endregion
    }

    public partial class QueryStore
    {
        void InitMetadata()
        {
            Add("GetIndexesQuery", Dialect.IndexInformationQuery("@schema", "@table", "@reportAll"));
            Add("GetTriggersQuery", Dialect.TriggerInformationQuery("@schema"));
            Add("GetDefaultConstraintNamesQuery", Dialect.DefaultConstraintNamesQuery("@schema", "@table"));
            Add("GetConstraintsQuery", @"select tc.constraint_name, tc.table_name, kcu.column_name, kcu.ordinal_position, rc.unique_constraint_name, rc.match_option, rc.update_rule, rc.delete_rule, tc.constraint_type
from information_schema.table_constraints tc
join information_schema.key_column_usage kcu on kcu.constraint_schema = tc.constraint_schema and kcu.constraint_name = tc.constraint_name and kcu.table_name = tc.table_name
left join information_schema.referential_constraints rc on rc.constraint_schema = tc.constraint_schema and rc.constraint_name = tc.constraint_name
where tc.table_schema = @schema and tc.table_name = @table order by tc.constraint_name, kcu.ordinal_position;");
            Add("GetStoredProceduresQuery", @"select routine_schema, routine_name from information_schema.routines where routine_type = 'PROCEDURE' and routine_schema not in ('pg_catalog', 'information_schema') order by routine_schema, routine_name;");
            Add("GetFunctionsQuery", @"select routine_schema, routine_name from information_schema.routines where routine_type = 'FUNCTION' and routine_schema not in ('pg_catalog', 'information_schema') order by routine_schema, routine_name;");
            Add("GetTableViewQuery", @"select ""Id"", ""ConnectionName"", ""SchemaName"", ""TableName"", ""OwnsTable"", ""Info"" from sk.""TableViews"" where ""Id"" = @id;");
            Add("UpsertTableViewQuery", @"insert into sk.""TableViews"" (""Id"", ""ConnectionName"", ""SchemaName"", ""TableName"", ""OwnsTable"", ""Info"") values (@id, @connectionName, @schemaName, @tableName, @ownsTable, @info)
on conflict (""Id"") do update set ""ConnectionName"" = excluded.""ConnectionName"", ""SchemaName"" = excluded.""SchemaName"", ""TableName"" = excluded.""TableName"", ""OwnsTable"" = excluded.""OwnsTable"", ""Info"" = excluded.""Info"";");
            Add("GetPickerDefinitionQuery", @"select ""Module"", ""Name"", ""Type"", ""Definition"" from sk.""PickerDefinitions"" where ""Module"" = @module::citext and ""Name"" = @name::citext;");
            Add("UpsertPickerDefinitionQuery", @"insert into sk.""PickerDefinitions"" (""Module"", ""Name"", ""Type"", ""Definition"") values (@module, @name, @type, @definition)
on conflict (""Module"", ""Name"") do update set ""Type"" = excluded.""Type"", ""Definition"" = excluded.""Definition"";");
            Add("GetExternalConnectionsQuery", @"select ""Id"", ""ConnectionName"", ""Type"", ""Module"" from sk.""ExternalConnections"" order by ""ConnectionName"";");
            Add("GetDocsRepoQuery", @"select ""Name"" from sk.""DocsRepos"" where ""Name"" = @name::citext");
            Add("GetSchemasGroupsFunctionsQuery", @"
select ""Name"", ""DisplayName"", ""Order"", ""GuideTitle"" from sk.""ActivitySchemas"" where ""Name"" = any(@names::citext[]) order by ""Order"", ""Name"";
select ""Group"" as ""Name"", min(""Order"") as ""Order"", ""Schema"" from sk.""Activities"" where ""Schema"" = any(@names::citext[]) and coalesce(""Group"", '') <> '' group by ""Schema"", ""Group"" order by ""Schema"", 2, 1;
select ""Function"" as ""Name"", min(""Order"") as ""Order"" from sk.""Activities"" where ""Schema"" = any(@names::citext[]) and coalesce(""Function"", '') <> '' group by ""Function"" order by 2, 1;");
            const string linkCols = @"""SourceName"", ""UniqueId"", ""RelativePath"", ""Type"", ""ActivityRunId"", ""CreationTime"", ""Description""";
            Add("CreateDocumentLinkQuery", $@"insert into sk.""DocumentLinks"" ({linkCols}) values (@sourceName, @uniqueId, coalesce(@relativePath, ''), @type, @runId, @creationTime, @description) returning {linkCols};");
            Add("GetDocumentLinksQuery", $@"select {linkCols} from sk.""DocumentLinks""");
        }
    }
}
