/*
 * Copies one table into a SQL Server target, or exports it to a directory, from either a live
 * source database or a zip archive holding a JSON definition and a CSV file. InitAndValidate reads
 * the source definition, fills the column, key and batch column lists, and compares them with the
 * target to report needed schema changes. Copy reads those lists, so InitAndValidate must succeed
 * first. With a target, Copy bulk-loads the source rows into a temp table, tags each row with an
 * action by merging against the real table, then applies deletes, updates and inserts and returns
 * the count for each action. Without a target, it writes the definition and a CSV file instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Dapper;
using Kraft.Data;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace MigrateData {
	public class CopyTable {
		MigrationInfo dbs;
		string schemaName;
		string tableName;
		string whereClause;
		/// <summary>
		/// Set from the configured name; None keeps target rows that the source lacks, and every
		/// other value removes them.
		/// </summary>
		DeleteCriteria deleteCriteria;
		string[] batchColumnNames;
		/// <summary>
		/// Filled by InitAndValidate and keyed case-insensitively, so configured batch names and
		/// index column names match regardless of case.
		/// </summary>
		Dictionary<string, TableColumnInfo> columnsDict;
		List<TableColumnInfo> columns;
		/// <summary>
		/// Primary key columns only, as the same instances held in columns, so Except against this
		/// list removes them by reference.
		/// </summary>
		List<TableColumnInfo> keyColumns;
		List<TableColumnInfo> batchColumns;

		public CopyTable(MigrationInfo dbs, CopyInfo copyInfo) {
			this.dbs = dbs;
			this.schemaName = copyInfo.SchemaName;
			this.tableName = copyInfo.TableName;
			this.whereClause = copyInfo.WhereClause;
			// Enum.Parse is case-sensitive here and throws when the text names no DeleteCriteria
			// member.
			this.deleteCriteria = (DeleteCriteria)Enum.Parse(typeof(DeleteCriteria), copyInfo.DeleteCriteria);
			// A null list becomes empty, so later Where and Select calls simply produce nothing.
			this.batchColumnNames = copyInfo.BatchColumns ?? new string[0];

		}

		/// <summary>
		/// Returns null when the archive has no Data/{schema}.{table}.def entry; otherwise
		/// deserializes the same TableDef JSON shape that Copy's export branch writes.
		/// </summary>
		static TableDef ReadDefinition(ZipArchive archive, string schema, string table) {
			var entry = archive.GetEntry($"Data/{schema}.{table}.def");

			if (entry == null)
				return null;

			using (var entryStream = entry.Open())
			using (var reader = new StreamReader(entryStream)) {
				return JsonConvert.DeserializeObject<TableDef>(reader.ReadToEnd());
			}
		}

		/// <summary>
		/// Callers treat an empty Columns list as a table that does not exist.
		/// </summary>
		static TableDef QueryDefinition(ScopedDbConnection db, string schema, string table) {
			var dialect = db.Dialect;

			var columns = db.Connection.Query<DbColumnInformation>(
				dialect.ColumnInformationQuery(dialect.QuoteValue(schema), dialect.QuoteValue(table))
			);

			var indexes = db.Connection.Query<DbIndexInformation>(
				dialect.IndexInformationQuery(dialect.QuoteValue(schema), dialect.QuoteValue(table), dialect.TRUE)
			);

			return new TableDef {
				Columns = columns.ToList(),
				Indexes = indexes.ToList(),
			};
		}

		/// <summary>
		/// needsChange is true only when the target table is missing or differs from the source;
		/// the text explains why, or why validation failed.
		/// </summary>
		public (bool needsChange, string changeDetail) InitAndValidate() {
			var dialect = dbs.Source?.Dialect ?? dbs.Target?.Dialect;

			TableDef tableDef;
			if (dbs.Source != null) {
				tableDef = QueryDefinition(dbs.Source, schemaName, tableName);

				if (tableDef.Columns.Count == 0)
					return (false, "The table does not exist in the source");
			} else {
				// Any exception while opening or parsing the archive entry becomes a failure
				// result instead of propagating.
				try {
					tableDef = ReadDefinition(dbs.SourceArchive, schemaName, tableName);
					if (tableDef == null)
						return (false, "The table definition does not exist in the source");
				} catch {
					return (false, "The table definition could not be read");
				}
			}

			columns = tableDef.Columns.Select(i => dialect.GetTableColumnInfo(i)).ToList();
			// Only rows from the primary key index become key columns, so a table without one ends
			// with an empty keyColumns list.
			var indexColumns = tableDef.Indexes.Where(i => i.is_primary_key).ToList();

			// ToDictionary throws if two columns differ only by case.
			columnsDict = columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
			var unknownBatchColumnNames = batchColumnNames.Where(c => !columnsDict.ContainsKey(c)).ToList();
			if (unknownBatchColumnNames.Count > 0) {
				return (false, "The columns $" + string.Join(", ", unknownBatchColumnNames) + " are specified as batch columns but are not in the table" );
			}
			// Keeps the configured order, mapped to the source column info.
			batchColumns = batchColumnNames.Select(c => columnsDict[c]).ToList();

			keyColumns = indexColumns.Select(c => columnsDict[c.column_name]).ToList();

			if (dbs.Target != null) {
				var targetDef = QueryDefinition(dbs.Target, schemaName, tableName);

				var targetColumns = targetDef.Columns.Select(i => dialect.GetTableColumnInfo(i)).ToList();
				if (targetColumns.Count == 0)
					return (true, $"The table needs to be created in the target");

				var targetColumnDict = targetColumns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);

				StringBuilder changeBuilder = new StringBuilder();

				// Target columns unknown to the source are reported for dropping.
				foreach (var tcName in targetColumnDict.Keys) {
					if (!columnsDict.ContainsKey(tcName))
						changeBuilder.AppendLine($"{targetColumnDict[tcName].Name} -> drop");
				}

				// Each source column is compared with its target counterpart, or reported for
				// adding when the target lacks it.
				foreach(var cName in columnsDict.Keys) {
					if (targetColumnDict.TryGetValue(cName, out TableColumnInfo c))
						c.CompareDbPropsWith(columnsDict[cName], changeBuilder);
					else
						changeBuilder.AppendLine($"{columnsDict[cName].Name} -> add");
				}

				// Indexes are grouped by name and keyed by what Essential returns for each group,
				// so source and target indexes match on that key rather than on their names.
				var indexes = tableDef.Indexes.GroupBy(ii => ii.index_name).Select(g => (DbIndexInformation.Essential(g), g.ToList())).ToLookup(ind => ind.Item1);
				var targetIndexes = targetDef.Indexes.GroupBy(ii => ii.index_name).Select(g => (DbIndexInformation.Essential(g), g.ToList())).ToLookup(ind => ind.Item1);

				foreach (var ind in targetIndexes)
					if (!indexes.Contains(ind.Key))
						changeBuilder.AppendLine($"{ind.Key} -> drop");
				foreach (var ind in indexes)
					if (!targetIndexes.Contains(ind.Key))
						changeBuilder.AppendLine($"{ind.Key} -> add");

				// Any line appended above means the target needs altering.
				if (changeBuilder.Length > 0)
					return (true, $"The following changes are needed to the table in the target\n{changeBuilder.ToString()}");

				return (false, "");
			} else {
				return (false, "");
			}

		}

		/// <summary>
		/// Re-reads both definitions instead of using InitAndValidate's fields; a target with no
		/// columns is passed as null, so CreateTableSql receives no existing table. The generated
		/// SQL runs and commits inside one ReadCommitted transaction.
		/// </summary>
		public void ChangeTable() {
			var dialect = dbs.Source?.Dialect ?? dbs.Target?.Dialect;

			TableDef sourceTable;
			if (dbs.Source != null) {
				sourceTable = QueryDefinition(dbs.Source, schemaName, tableName);
			} else {
				sourceTable = ReadDefinition(dbs.SourceArchive, schemaName, tableName);
			}

			var sourceDbTableInfo = new DbTableInfo {
				Schema = schemaName,
				Table = tableName,
				BaseColumns = sourceTable.Columns.Select(c => dialect.GetTableColumnInfo(c)).ToArray(),
				Indexes = TableIndexInfo.FromRawInfo(sourceTable.Indexes),
			};

			var targetTable = QueryDefinition(dbs.Target, schemaName, tableName);
			var targetDbTableInfo = targetTable.Columns.Count == 0 ? null : new DbTableInfo {
				Schema = schemaName,
				Table = tableName,
				BaseColumns = targetTable.Columns.Select((c) => dialect.GetTableColumnInfo(c)).ToArray(),
				Indexes = TableIndexInfo.FromRawInfo(targetTable.Indexes),
			};

			var sql = DataDefinitionQueries.CreateTableSql(dialect, sourceDbTableInfo, targetDbTableInfo);

			using (dbs.Target.BeginTransaction(IsolationLevel.ReadCommitted)) {
				ExecuteSqlCommand(sql, dbs.Target);
				dbs.Target.Transaction.Commit();
			}
		}

		public (int, List<CopyActionRow>) Copy() {
			int rowCount = 0;
			List<CopyActionRow> rowUpdateCounts = null;

			// Only archive sources and SQL Server sources are handled; any other source returns
			// (0, null) without copying.
			if(dbs.SourceArchive != null || dbs.Source?.Dialect is SqlServerDialect) {
				if (dbs.Target != null) {
					// The temp table, bulk load and merges share one transaction, so the whole
					// copy commits together.
					using (dbs.Target.BeginTransaction(IsolationLevel.ReadCommitted)) {
						(rowCount, rowUpdateCounts) = CopyToSQLServerDb();
						dbs.Target.Transaction.Commit();
					}
				} else {
					var def = QueryDefinition(dbs.Source, schemaName, tableName);
					File.WriteAllText(dbs.TargetDirectory.Filepath($"{schemaName}.{tableName}.def"), JsonConvert.SerializeObject(def));

					using (var data = GetSourceReader())
					using (var writer = new StreamWriter(dbs.TargetDirectory.Filepath($"{schemaName}.{tableName}.csv"))) {
						int fieldCount = data.FieldCount;

						for (int i = 0; i < fieldCount; i++) {
							if (i > 0)
								writer.Write(",");

							WriteValue(writer, data.GetName(i));
						}

						writer.WriteLine();

						while (data.Read()) {
							rowCount++;

							for (int i = 0; i < fieldCount; i++) {
								if (i > 0)
									writer.Write(",");

								WriteValue(writer, data.GetValue(i));
							}

							writer.WriteLine();
						}
					}
				}
			}

			return (rowCount, rowUpdateCounts);
		}

		/// <summary>
		/// Strings are quoted with inner quotes doubled, so a"b becomes "a""b". Byte arrays become
		/// unquoted Base64, and DBNull falls to the default branch and writes an empty field.
		/// </summary>
		static void WriteValue(StreamWriter writer, object value) {
			switch (value) {
				case string s:
					writer.Write('"');
					writer.Write(s.Replace("\"", "\"\""));
					writer.Write('"');

					break;
				// DateTime must come before IFormattable, since DateTime also implements it.
				case DateTime dt:
					// DateTimes are written as stored, with no time zone shift, as
					// yyyy-MM-ddTHH:mm:ss.fffffff so fractional seconds are kept.
					writer.Write(dt.ToString("yyyy-MM-ddTHH:mm:ss.fffffff", CultureInfo.InvariantCulture));
					break;
				case IFormattable fmt:
					// Invariant culture keeps numbers like 1.5 from being written as 1,5, which
					// would break the comma separation.
					writer.Write(fmt.ToString(null, CultureInfo.InvariantCulture));
					break;
				case byte[] b:
					writer.Write(Convert.ToBase64String(b));
					break;
				default:
					writer.Write(value);
					break;
			}
		}

		/// <summary>
		/// Double-quotes a name and doubles any inner quotes, so a"b becomes "a""b".
		/// </summary>
		static string EscapeIdentifier(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
		(int, List<CopyActionRow>) CopyToSQLServerDb() {
			// A local temp table is visible only to this connection's session.
			string tempData = "#Temp";

			string copyToTable = EscapeIdentifier(schemaName) + "." + EscapeIdentifier(tableName);
			string dataSource = copyToTable;
			// Two helper columns are added to the temp table: a row id, and the action tag each
			// row receives during the merge.
			string escapedUid = EscapeIdentifier("sk..uid");
			string escapedAction = EscapeIdentifier("sk..action");

			// Every criteria except None removes target rows that the source no longer has.
			bool deleteUnmatched = deleteCriteria != DeleteCriteria.None;

			// The temp table must exist before the bulk load, and both must finish before the
			// merge reads them.
			CreateSimilarTempTableSQLServer(tempData, copyToTable, escapedUid, escapedAction);
			int rowCount = BulkCopySQLServer(tempData, escapedUid);

			string deleteClause = string.Empty;
			// Rows match when every key column is equal, for example dst."Id" = src."Id" AND
			// dst."Code" = src."Code".
			string joinClause = string.Join(" AND ", keyColumns.Select(info => "dst." + EscapeIdentifier(info.Name) + " = src." + EscapeIdentifier(info.Name)));

			// Generated and key columns are never updated.
			var updatableColumns = columns.Where(info => !info.DbGenerated).Except(keyColumns).ToList();


			string updateNeeded = string.Join(", ", updatableColumns.Select(info => "src." + EscapeIdentifier(info.Name)));
			string existingUnchanged = string.Join(", ", updatableColumns.Select(info => "dst." + EscapeIdentifier(info.Name)));

			// EXISTS(SELECT a INTERSECT SELECT b) is true only when all values match, with NULL
			// counting as equal to NULL. A matched row is therefore tagged UPDATE only if some
			// value really differs. With no updatable columns, matched rows are always NONE.
			string updateCheck = updatableColumns.Count == 0 ? "'NONE'"
				: "CASE WHEN NOT EXISTS(SELECT " + existingUnchanged + " INTERSECT SELECT " + updateNeeded + ") THEN 'UPDATE' ELSE 'NONE' END";

			// In the merge the temp table is the target, so temp rows with no real-table match
			// fall under NOT MATCHED BY SOURCE and are tagged INSERT.
			string dstDefault = "'INSERT'";

			string deletePreDeleteCommands = string.Empty;

			if (deleteUnmatched) {
				var additionalDeleteClause = "";

				// Limits the real rows taking part to the where clause, so rows outside it are
				// never tagged for deletion.
				if (!string.IsNullOrEmpty(whereClause))
					dataSource = "(select * from " + copyToTable + " where " + whereClause + ")";

				// Deletes are limited to the batches present in the loaded data.
				if (deleteCriteria == DeleteCriteria.NotInSourceBatches) {
					var tempTableBatchColumns = string.Join(", ", batchColumns.Select(s => tempData + "." + EscapeIdentifier(s.Name)));
					var sourceBatchColumns = string.Join(", ", batchColumns.Select(s => "src." + EscapeIdentifier(s.Name)));


					// Here a real row is tagged DELETE only if some temp row has the same batch
					// values, with NULLs counting as equal.
					if (batchColumns.Except(keyColumns).Any()) { // batch columns that are not keys. Faster but more limiting
						additionalDeleteClause = "AND EXISTS(SELECT 1 FROM " + tempData + " WHERE EXISTS (SELECT " + tempTableBatchColumns + " INTERSECT SELECT " + sourceBatchColumns + "))";
					} else { // every batch column is also a key - best to copy source down. slower but less limiting
						var sourceTempTableBatchColumns = string.Join(", ", batchColumns.Select(s => "del." + EscapeIdentifier(s.Name)));

						// The real table is narrowed to rows whose batch values appear among the
						// distinct temp batch values, so other batches are left out of the merge.
						dataSource = "(select src.* from " + dataSource + " as src inner join (select distinct " + tempTableBatchColumns + " from " + tempData + ") as del on EXISTS (SELECT " + sourceTempTableBatchColumns + " INTERSECT SELECT " + sourceBatchColumns + "))";
					}
				}

				var keyColumnList = string.Join(", ", keyColumns.Select(c => EscapeIdentifier(c.Name) ?? ""));
				var keyColumnSrcList = string.Join(", ", keyColumns.Select(c => "src." + EscapeIdentifier(c.Name)));
				// Real rows absent from the temp data are added to it as DELETE rows carrying only
				// their key values.
				deleteClause = "WHEN NOT MATCHED BY TARGET " + additionalDeleteClause + " THEN INSERT (" + escapedAction + ", " + keyColumnList + ") VALUES ('DELETE', " + keyColumnSrcList + ")";

				// Removes target rows whose keys match temp rows tagged DELETE.
				deletePreDeleteCommands = @"DELETE dst FROM (SELECT " + keyColumnList + " FROM " + tempData + " WHERE " + escapedAction + " = 'DELETE') as src INNER JOIN " + copyToTable + " as dst ON " + joinClause;
			}

			string updateCommand = string.Empty;

			if (updatableColumns.Count > 0) {
				string updateChanges = string.Join(", ", updatableColumns.Select(info => EscapeIdentifier(info.Name) + " = src." + EscapeIdentifier(info.Name)));
				// Copies every updatable column from temp rows tagged UPDATE onto the matching
				// target rows.
				updateCommand = "UPDATE dst SET " + updateChanges + " FROM " + tempData + " as src INNER JOIN " + copyToTable + " as dst ON " + joinClause + " WHERE " + escapedAction + " = 'UPDATE';";
			}

			string insertNewCommand = string.Empty;
			var insertColumns = columns.Where(info => !info.DbGenerated);
			var insertColumnList = string.Join(", ", insertColumns.Select(info => EscapeIdentifier(info.Name) ?? ""));
			var insertSourceColumnList = string.Join(", ", insertColumns.Select(info => "src." + EscapeIdentifier(info.Name)));
			// ON 1 = 2 never matches, so every INSERT-tagged temp row is inserted; generated
			// columns are left out for the target to fill.
			insertNewCommand =
$@"
MERGE INTO {copyToTable} as dst USING (SELECT * FROM {tempData} WHERE {escapedAction} = 'INSERT') as src ON 1 = 2
WHEN NOT MATCHED BY TARGET THEN INSERT ({insertColumnList}) VALUES ({insertSourceColumnList});
";

			// One batch runs in order: tag actions, delete, update, insert, then count rows per
			// action. The counts include the DELETE rows added to the temp table. Dapper maps the
			// Action and Count columns onto CopyActionRow.
			var actionResult = GetSqlQueryResults<CopyActionRow>(
$@"
MERGE INTO {tempData} as dst USING {dataSource} as src ON {joinClause}
WHEN MATCHED THEN UPDATE SET
    {escapedAction} = {updateCheck}
{deleteClause}
WHEN NOT MATCHED BY SOURCE THEN UPDATE SET
   {escapedAction} = {dstDefault};

{deletePreDeleteCommands}
{updateCommand}
{insertNewCommand}

select {escapedAction} as [Action], count({escapedAction}) as [Count] from {tempData} group by {escapedAction};
",
				dbs.Target, dbs.Parameters);

			return (rowCount, actionResult);
		}

		/// <summary>
		/// Builds dynamic SQL that drops and recreates the temp table. It adds the listed columns
		/// that exist on basedOn, in list order, with the types from columns, the target's
		/// collations and all nullable. It then adds the action column, a clustered index on the
		/// keys, a nonclustered index on the batch columns, the target's default constraints, and
		/// an empty default for the action.
		/// </summary>
		void CreateSimilarTempTableSQLServer(string tempTableName, string basedOn, string escapedUid, string escapedAction) {
			// Each column becomes a ('name', 'type', position) row; single quotes are doubled
			// because these sit in SQL string literals.
			var columnInfos = string.Join(", ", columns.Select((c, i) => FormattableString.Invariant($"('{c.Name.Replace("'", "''")}', '{c.DbType}', {i})")));
			var quotedBasedOn = basedOn.Replace("'", "''");

			var keyColumnList = string.Join(", ", keyColumns.Select(c => EscapeIdentifier(c.Name))).Replace("'", "''");
			var batchColumnList = string.Join(", ", batchColumns.Select(c => EscapeIdentifier(c.Name))).Replace("'", "''");
			// The key list is inserted into a literal appended to @cmd, hence the doubled quotes.
			// A GUID suffix gives each index name a new value per call.
			var keyIndexCommand = keyColumns.Count == 0 ? "" : "select @cmd = @cmd + 'CREATE CLUSTERED INDEX IX_Temp_" + Guid.NewGuid().ToString("N") + " ON " + tempTableName + " (" + keyColumnList + ");'";
			var batchIndexCommand = batchColumns.Count == 0 ? "" : "select @cmd = @cmd + 'CREATE NONCLUSTERED INDEX IX_Temp_" + Guid.NewGuid().ToString("N") + " ON " + tempTableName + " (" + batchColumnList + ");'";
			var columnsCheck = string.Join(" OR ", columns.Select(c => "a.name = '" + c.Name.Replace("'", "''") + "'"));

			var sql = $@"
IF OBJECT_ID('tempdb..{tempTableName}', 'U') IS NOT NULL
DROP TABLE {tempTableName};
CREATE TABLE {tempTableName} ({escapedUid} int NULL);

DECLARE @cmd varchar(max);
SELECT @cmd = 'ALTER TABLE {tempTableName} ADD';

SELECT @cmd = @cmd + QUOTENAME(a.name) + ' ' + b.[type] + ISNULL(' COLLATE ' + a.collation_name + ' ', ' ') + 'NULL,'
FROM sys.columns a INNER JOIN (VALUES {columnInfos}) AS b([name],[type],[order])
ON a.name = b.name
WHERE a.object_id = object_id('{quotedBasedOn}') order by b.[order]
select @cmd = @cmd + '{escapedAction} nvarchar(10);'

{keyIndexCommand}
{batchIndexCommand}

SELECT @cmd = @cmd + 'ALTER TABLE {tempTableName} ADD DEFAULT '+b.definition+' FOR '+ QUOTENAME(a.name)+';'
    FROM sys.columns a 
    JOIN sys.default_constraints b
    ON a.object_id = b.parent_object_id AND a.column_id = b.parent_column_id
    WHERE a.object_id = object_id('{quotedBasedOn}') AND ({columnsCheck});
SELECT @cmd = @cmd + 'ALTER TABLE {tempTableName} ADD DEFAULT N'''' FOR {escapedAction};'
EXEC(@cmd);
";

			ExecuteSqlCommand(sql, dbs.Target);
		}

		/// <summary>
		/// A database source runs select * with the optional where clause and the shared
		/// parameters, with no timeout. An archive source reads the CSV entry, typed from the
		/// archived definition through the target dialect.
		/// </summary>
		IDataReader GetSourceReader() {
			if (dbs.Source != null) {
				var command = dbs.Source.CreateCommand();

				var where = string.IsNullOrEmpty(whereClause) ? "" : "where " + whereClause;
				command.CommandText = $"select * from {EscapeIdentifier(schemaName)}.{EscapeIdentifier(tableName)} {where}";
				command.CommandTimeout = 0;
				command.Parameters.AddRange(dbs.Parameters.ToArray());

				return command.ExecuteReader();
			} else {
				var sourceEntry = dbs.SourceArchive.GetEntry($"Data/{schemaName}.{tableName}.csv");
				var def = ReadDefinition(dbs.SourceArchive, schemaName, tableName);
				var dialect = dbs.Target.Dialect;

				return new CsvDataReader(new StreamReader(sourceEntry.Open()), def.Columns.Select(c => (c.column_name, DotNetType(dialect,c))).ToList());
			}
		}

		/// <summary>
		/// The source reader is wrapped with the column list and the row id column name, then
		/// bulk-copied into the temp table inside the target's current transaction. With no column
		/// mappings set, SqlBulkCopy matches columns by position.
		/// </summary>
		int BulkCopySQLServer(string tempTableName, string uid) {
			using (var dataSource = GetSourceReader()) {

				var reader = new TableDataReader(dataSource, columns, uid);

				new SqlBulkCopy(dbs.Target.Connection as SqlConnection, SqlBulkCopyOptions.Default, dbs.Target.Transaction as SqlTransaction) {
					BulkCopyTimeout = 0,
					DestinationTableName = tempTableName
				}.WriteToServer(reader);

				// The count comes from the wrapping reader, so it reflects the rows it passed
				// through.
				return reader.RowsRead;
			}
		}

		/// <summary>
		/// A CommandTimeout of 0 means no time limit, so long DDL or merges are not cut off.
		/// </summary>
		internal static void ExecuteSqlCommand(string sql, ScopedDbConnection connection, List<DbParameter> parameters = null) {
			using (var command = connection.CreateCommand()) {
				command.CommandText = sql;

				if (parameters != null)
					command.Parameters.AddRange(parameters.ToArray());

				command.CommandTimeout = 0;
				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// GetRowParser builds one mapper for the reader's columns, reused for each row.
		/// </summary>
		internal static List<T> GetSqlQueryResults<T>(string sql, ScopedDbConnection connection, List<DbParameter> parameters = null) {
			using (var command = connection.CreateCommand()) {
				command.CommandText = sql;

				if (parameters != null)
					command.Parameters.AddRange(parameters.ToArray());
				command.CommandTimeout = 0;
				using (var reader = command.ExecuteReader()) {
					var res = new List<T>();
					var parser = reader.GetRowParser<T>();

					while (reader.Read()) {
						res.Add(parser(reader));
					}

					return res;
				}
			}
		}

		/// <summary>
		/// The dialect's four custom string types collapse to plain string, so the CSV reader
		/// produces ordinary strings for those columns.
		/// </summary>
		static Type DotNetType(ISqlDialect dialect, DbColumnInformation c) {
			var type = dialect.DbType(c);

			if (type == typeof(UStringCI) || type == typeof(UStringCS) || type == typeof(AStringCI) || type == typeof(AStringCS))
				type = typeof(string);

			return type;
		}
	}
}
