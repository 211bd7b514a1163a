/*
 * Exports rows from a native row reader into a SQL table and writes one status row per input row
 * into `result`. On the PostgreSQL path, rows are bulk-copied into a temporary table that carries
 * a unique id column and an action column. A single generated script then marks duplicates and
 * errors, performs the insert, update or upsert (deleting rows for the replace operations), and
 * returns status rows that are mapped back into `result` by id. On the other path, a DataAdapter
 * with a command builder loads the table schema (from the catalog via `FillSchemaPostgre` when the
 * connection is Npgsql), deletes rows as the operation needs, and pushes the rows in chunks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Newtonsoft.Json;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Creates and fills the temporary table, builds one script for the operation, runs it, and
        /// fills `result` as a rows × (outputCols.Count + 1) array: column 0 holds the action text
        /// and the rest hold output column values. A failed bulk copy can return an error code with
        /// `errorMsg`; DUP and ERROR rows are reported through the return code.
        /// </summary>
        private static ErrorCode ExportToPostgreSQLDb(IntPtr argsPtr, string table, int rows, int cols, IntPtr rowReaderPtr, DbOperation operation,
            List<DbColumnInfo> inputCols, List<DbColumnInfo> outputCols, List<DbColumnInfo> keyCols, List<DbColumnInfo> batchCols, List<DbColumnInfo> allCols,
            int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr, ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
        {
            // See PostgreSQL's documentation on UPSERT for details: https://www.postgresql.org/docs/current/sql-insert.html#SQL-ON-CONFLICT

            errorMsg = "";
            // Each operation branch assigns the script, and the drop statements are appended to it
            // at the end.
            var query = string.Empty;

            // `deleteTablePrefix` stays equal to the temp table name unless BatchReplace gets
            // separate batch rows, so the final cleanup can tell whether a second table must be
            // dropped.
            var tempTablePrefix = "Temp__";
            var deleteTablePrefix = tempTablePrefix;
            var uniqueIdColName = EscapeIdentifier("sk..uid");
            // The action column is passed both unescaped and escaped to the table creation helper.
            var actionName = "sk..action";
            var actionColName = EscapeIdentifier(actionName);

            // For InsertAll and UpdateAll, rows that cannot be applied as asked are marked ERROR
            // rather than IGNORE.
            var confictInsertUpdateAll = operation == DbOperation.InsertAll || operation == DbOperation.UpdateAll;
            var insert = operation == DbOperation.InsertAll || operation == DbOperation.InsertNew;
            var update = operation == DbOperation.UpdateAll || operation == DbOperation.UpdateExisting;

            // Primary key columns are added to the temporary table for every operation that does not only insert rows.
            var addActionColumn = !insert;

            // Primary keys come from every table column, not just the input columns.
            var primaryKeyCols = allCols.Where(c => c.KeyType == DbKeyType.Primary).ToList();
            var nonInputPrimaryKeyCols = addActionColumn ? primaryKeyCols : Enumerable.Empty<DbColumnInfo>();
            // Extra temp table columns are the primary keys (only for operations that are not pure
            // inserts) plus the output columns, minus any already in the input, so each appears
            // once.
            var extraColumns = nonInputPrimaryKeyCols.Concat(outputCols).Except(inputCols).ToList();
            // Sets the starting action of every temp row. Insert operations get INSERT, UpdateAll
            // gets ERROR, UpdateExisting gets IGNORE, and other operations get NONE. Later UPDATE
            // statements overwrite this only for rows whose key matches the table, so for
            // UpdateAll an unmatched key stays ERROR.
            var defaultScript = insert ? "INSERT" : (confictInsertUpdateAll ? "ERROR" : (update ? "IGNORE" : "NONE"));

            // Note that we create the temporary table also when '(outputCols.Count == 0 && inputCols.Count == 0)'.
            CreateSimilarTempTablePostgreSql(argsPtr, tempTablePrefix, table, inputCols, extraColumns, connection,
                uniqueIdColName, actionName, actionColName, defaultScript);

            // With no rows, the copy is skipped, but the empty temp table still exists for the
            // script.
            if (rows > 0)
            {
                try
                {
                    var copyStart = DateTime.Now;
                    // The bulk copy tags each row with its uid, and the indices are built only
                    // after the data is loaded.
                    BulkCopyPostgreSql(argsPtr, tempTablePrefix, connection, inputCols, rows, cols, rowReaderPtr, uniqueIdColName);
                    CreateIndicesOnTempTablePostgreSql(argsPtr, tempTablePrefix, inputCols, extraColumns, primaryKeyCols, batchCols, connection, actionColName);

                    Logger.LogMessage(LogSeverity.Information, "Bulk copy to temporary table completed in " + (DateTime.Now - copyStart).TotalSeconds + " seconds");
                }
                catch (Exception ex) when (!(ex is NativeException))
                {
                    // The error may be caused by a mismatch between type of the column we are trying to populate in the temporary table, and the type of the supplied data.
                    // Postgre throws an error like 'input is not valid for bigint' - but not saying which column or value that caused the error. By using the power of LINQ
                    // we can check for inconsistencies and reward the user with a slightly more detailed error message before throwing the original exception.
                    var types = inputCols.Select(c => MapPostgreDbType(pgDbTypes[c.BaseType])).ToArray();
                    // A non-Success code from the type check is returned with its message.
                    // Otherwise the original exception is rethrown.
                    var errorCode = CheckTypesOfInputValues(argsPtr, ex, rows, cols, rowReaderPtr, inputCols, types, result, ref errorMsg);
                    if (errorCode != ErrorCode.Success)
                    {
                        return errorCode;
                    }

                    // `throw;` keeps the original stack trace.
                    throw;
                }
            }

            // Example: with key columns a and b, `keyCsv` is "a, b" and the join is "dst.a = src.a
            // AND dst.b = src.b".
            var keyCsv = string.Join(", ", keyCols.Select(info => info.EscapedName));
            var batchCsv = string.Join(", ", batchCols.Select(info => info.EscapedName));
            var keyColsJoinCsv = string.Join(" AND ", keyCols.Select(info => "dst." + info.EscapedName + " = src." + info.EscapedName));
            var batchJoinCsv = string.Join(" AND ", batchCols.Select(info => "dst." + info.EscapedName + " = src." + info.EscapedName));
            // Each entry carries its own leading comma, so the list can follow the action column
            // directly and is empty when there are no output columns.
            var resultColsCsv = string.Join("", outputCols.Select(c => ", " + c.EscapedName));
            var dstResultColsCsv = string.Join("", outputCols.Select(c => ", dst." + c.EscapedName));
            var updateSetColList = string.Join("", outputCols.Select(c => ", " + c.EscapedName + " = src." + c.EscapedName));
            var insertColsCsv = string.Join(", ", inputCols.Where(info => info.CanInsertOrUpdate).Select(info => info.EscapedName ?? ""));
            var insertColsSrcCsv = string.Join(", ", inputCols.Where(info => info.CanInsertOrUpdate).Select(info => "src." + info.EscapedName));
            // Only insertable, non-key input columns can change on update. An empty list switches
            // the update and upsert branches to their no-update forms.
            var updateCols = inputCols.Where(info => info.CanInsertOrUpdate).Except(keyCols).ToList();
            var updateSrc = string.Join(", ", updateCols.Select(info => "src." + info.EscapedName));
            // `excluded.` names the incoming row inside PostgreSQL's ON CONFLICT clause.
            var updateSrcExcluded = string.Join(", ", updateCols.Select(info => "excluded." + info.EscapedName));
            // Row-value comparison: with IS DISTINCT FROM, two NULLs count as equal, so (1, NULL)
            // against (1, NULL) is not a change.
            var updateSrcDst = string.Join(", ", updateCols.Select(info => "dst." + info.EscapedName));

            // Check for duplicates in the temporary table on the key columns
            var checkForDups = $@"
update {tempTablePrefix} as dst set {actionColName} = 'DUP'
from (select {keyCsv} from {tempTablePrefix} group by {keyCsv} having count(*) > 1) as src
where {keyColsJoinCsv};";

            // Insert branch: the script returns two result sets, which are read below in that
            // order.
            if (insert)
            {
                // Rows whose key already exists in the table become ERROR for InsertAll or IGNORE
                // for InsertNew. Their output columns are copied from the existing table row.
                var updateValue = confictInsertUpdateAll ? "'ERROR'" : "'IGNORE'";
                // InsertAll inserts nothing if any row is not INSERT. InsertNew inserts only
                // INSERT rows, and nothing at all if a DUP exists.
                var checkForErrors = confictInsertUpdateAll ? $"where not exists (select 1 from {tempTablePrefix} where {actionColName} <> 'INSERT' limit 1)" : $"where src.{actionColName} = 'INSERT' and not exists(select 1 from {tempTablePrefix} where {actionColName} = 'DUP' limit 1)";
                // The first select lists the non-INSERT rows with their uids before anything is
                // inserted. The insert returns uid -1 in uid order, so its rows are later placed
                // into the still-empty slots in sequence.
                query = $@"
{checkForDups}
update {tempTablePrefix} as dst set {actionColName} = {updateValue}{updateSetColList}
from {table} as src where {keyColsJoinCsv} and {actionColName} <> 'DUP';

select {uniqueIdColName}, {actionColName}{resultColsCsv} from {tempTablePrefix} where {actionColName} <> 'INSERT' order by {uniqueIdColName};

insert into {table}
({insertColsCsv})
select {insertColsSrcCsv} from {tempTablePrefix} as src
{checkForErrors}
order by src.{uniqueIdColName}
returning -1 as {uniqueIdColName}, 'INSERT' as {actionColName}{resultColsCsv};
";
            }
            else if (update)
            {
                // With no updatable columns, matched rows are only marked NONE. Unmatched rows
                // keep their default of ERROR or IGNORE.
                if (updateCols.Count == 0)
                {
                    query = $@"
{checkForDups}
update {tempTablePrefix} as dst set {actionColName} = 'NONE'{updateSetColList}
from {table} as src where {keyColsJoinCsv} and {actionColName} <> 'DUP';

select {uniqueIdColName}, {actionColName}{resultColsCsv} from {tempTablePrefix}
order by {uniqueIdColName};
";
                }
                else
                {
                    var updateSetCsv = string.Join(", ", updateCols.Select(info => info.EscapedName + " = src." + info.EscapedName));
                    // A matched row becomes UPDATE only when its current values differ from the
                    // incoming ones; otherwise it becomes NONE.
                    var whenCondition = "CASE WHEN (" + updateSrcDst + ") is distinct from (" + updateSrc + ") THEN 'UPDATE' ELSE 'NONE' END";
                    // The CTE writes only rows marked UPDATE, and only when no ERROR or DUP row
                    // exists. In that case the union returns every temp row with its marked
                    // action, even though nothing was written. The script yields a single result
                    // set.
                    query = $@"
{checkForDups}
update {tempTablePrefix} as dst set {actionColName} = {whenCondition}{updateSetColList}
from {table} as src where {keyColsJoinCsv} and {actionColName} <> 'DUP';

with u as (
update {table} as dst
set {updateSetCsv}
from
{tempTablePrefix} as src
where {keyColsJoinCsv} and src.{actionColName} = 'UPDATE'
and not exists (select 1 from {tempTablePrefix} where {actionColName} = 'ERROR' OR {actionColName} = 'DUP' limit 1)
returning src.{uniqueIdColName}, 'UPDATE' as {actionColName}{dstResultColsCsv}
)
select * from u
union all
select {uniqueIdColName}, {actionColName}{resultColsCsv} from {tempTablePrefix} where {actionColName} <> 'UPDATE'
or exists (select 1 from {tempTablePrefix} where {actionColName} = 'ERROR' OR {actionColName} = 'DUP' limit 1)
order by {uniqueIdColName};
";
                }
            }
            else
            {
                // Ant other operation can be supported by the 'upsert' query.
                if (operation == DbOperation.BatchReplace && batchRangeRows > 0)
                {
                    // BatchReplace, but batchRange has extra rows, so we must bulk that to a separate table to find extraneous rows
                    deleteTablePrefix = "Del__";

                    // The Del__ table copies the structure of the batch columns from the target
                    // table; `limit 0` copies no rows.
                    var batchColsCsv = string.Join(", ", batchCols.Select(c => c.EscapedName));
                    ExecuteSqlCommand("drop table if exists " + deleteTablePrefix + "; create temporary table " + deleteTablePrefix + " as SELECT " + batchColsCsv +
                        " FROM " + table + " limit 0;", argsPtr, connection);
                    // Batch rows are copied without a uid column.
                    BulkCopyPostgreSql(argsPtr, deleteTablePrefix, connection, batchCols, batchRangeRows, batchRangeCols, batchRowReaderPtr, null);
                }

                // The ON CONFLICT update takes each updatable column from the incoming row.
                var updateSetColCsv = string.Join(", ", updateCols.Select(info => info.EscapedName + " = excluded." + info.EscapedName));
                // Key and output columns are returned from the upsert so the results can be joined
                // back to temp rows by key. Union removes a key that is also an output.
                var allOutputCols = keyCols.Union(outputCols);
                var updateSetOutputColList = string.Join(", ", allOutputCols.Select(info => info.EscapedName));
                // Upsert never deletes. Other operations delete table rows whose key is not among
                // the input, unless a duplicate or error exists.
                var existenceDeleteCheck = (operation == DbOperation.UpdateOrInsert) ? "" :
                    $@"
delete from {table} as dst where 
not exists (select 1 from {tempTablePrefix} where {actionColName} in ('DUP', 'ERROR') limit 1)
and not exists (select 1 from {tempTablePrefix} as src where {keyColsJoinCsv})
";
                // Deletes are limited to table rows whose batch columns match a row of the batch
                // table.
                if (operation == DbOperation.BatchReplace)
                {
                    existenceDeleteCheck += $@"
and exists (select 1 from {deleteTablePrefix} as src where {batchJoinCsv})
";
                    if (batchRangeRows > 0)
                    {
                        // Incoming rows whose batch values are not among the supplied batch rows
                        // are marked ERROR. That ERROR then blocks every delete and insert in the
                        // script.
                        checkForDups += $@"
update {tempTablePrefix} set {actionColName} = 'ERROR'
where ({batchCsv}) not in (select * from {deleteTablePrefix});
";
                    }
                }
                // With update columns, the conflict update fires only when the values differ.
                // Unchanged rows are not rewritten or returned, so they keep their default NONE.
                var doUpdate = updateCols.Count == 0 ?
                    $@"
do nothing" :
                    $@"
do update set {updateSetColCsv}
where ({updateSrcDst}) is distinct from ({updateSrcExcluded})
";

                // Left empty when there are no update columns, so the CASE goes straight from
                // INSERT to NONE.
                var whenConditionA = updateCols.Count == 0 ? "" : "when (" + updateSrcDst + ") is distinct from (" + updateSrc + ") then 'UPDATE'";
                // The script marks DUP and ERROR rows, deletes, then upserts; a returned row whose
                // xmax is 0 was inserted, otherwise it was updated. The action is copied back to
                // the temp rows by key. When a DUP or ERROR exists, nothing is written, and the
                // second CTE instead computes what each clean row would have become (a NULL first
                // key column in the left join means INSERT). It reads `keyCols[0]`, so at least
                // one key column is required.
                query = $@"
{checkForDups}
{existenceDeleteCheck};
with src as (
insert into {table} as dst
({insertColsCsv})
select {insertColsSrcCsv} from {tempTablePrefix} as src
where not exists (select 1 from {tempTablePrefix} where {actionColName} in ('DUP', 'ERROR') limit 1)
order by src.{uniqueIdColName}
on conflict ({keyCsv}){doUpdate}
returning {updateSetOutputColList}, case when xmax = 0 then 'INSERT' else 'UPDATE' end as {actionColName}
)
update {tempTablePrefix} as dst
set {actionColName} = src.{actionColName}{updateSetColList}
from src
where {keyColsJoinCsv};

with src as (
select {uniqueIdColName},
case when src.{keyCols[0].EscapedName} is null then 'INSERT'
{whenConditionA}
else 'NONE'
end as {actionColName}
from {tempTablePrefix} as dst
left join {table} as src on {keyColsJoinCsv}
where exists (select 1 from {tempTablePrefix} where {actionColName} in ('DUP', 'ERROR') limit 1)
and dst.{actionColName} not in ('DUP', 'ERROR')
)
update {tempTablePrefix} as dst
set {actionColName} = src.{actionColName}
from src where dst.{uniqueIdColName} = src.{uniqueIdColName};

select {uniqueIdColName}, {actionColName}{resultColsCsv} from {tempTablePrefix}
order by {uniqueIdColName};
";
            }

            // Temp tables are dropped at the end of the same script. The delete table is dropped
            // separately only when it differs from the temp table.
            query += $@"
drop table if exists {tempTablePrefix};
{(tempTablePrefix == deleteTablePrefix ? "" : "drop table if exists " + deleteTablePrefix + ";")}
";

            DateTime mergeStart = DateTime.Now;
            // The script runs on the scoped connection's transaction.
            using (var reader = ExecuteSqlQuery(query, argsPtr, connection.Connection, connection.Transaction))
            {
                var dataReader = reader.Reader;
                // With no input rows, the script, including any deletes, has already run before
                // this code is returned.
                if (rows == 0)
                {
                    return ErrorCode.QueryDatabaseNoResults;
                }

                ErrorCode errorCode = ErrorCode.Success;

                // Sizes the result array as one status column plus one column per output column.
                result.ConvertToArray(rows, outputCols.Count + 1, false, false);

                while (dataReader.Read())
                {
                    // The uid doubles as the row index into `result`.
                    var uid = (int)dataReader.GetValue(0);
                    object value = CellValueFromDatabaseValue(dataReader, 1);
                    result.SetArrayCellValue(uid, 0, value);
                    // DUP outranks ERROR: once DUP is seen the code stays DUP. Example: statuses
                    // ERROR then DUP give ExportDatabaseRowDups, and so do DUP then ERROR.
                    if (value as string == "DUP")
                    {
                        errorCode = ErrorCode.ExportDatabaseRowDups;
                    }
                    else if (errorCode == ErrorCode.Success && value as string == "ERROR")
                    {
                        errorCode = ErrorCode.ExportDatabaseRowErrors;
                    }

                    // Reader fields from index 2 onward map to result columns 1 onward, skipping
                    // the uid.
                    for (int j = 2; j < dataReader.FieldCount; j++)
                    {
                        value = CellValueFromDatabaseValue(dataReader, j);
                        result.SetArrayCellValue(uid, j - 1, value);
                    }
                }

                // Only the insert script produces a second result set, holding the inserted rows
                // in uid order.
                if (dataReader.NextResult())
                {
                    // Each inserted row takes the next slot that the first result set left empty.
                    var nextUid = 0;
                    while (dataReader.Read())
                    {
                        // Rows reported by the insert fill the empty slots in order; any slots left after that are marked as inserted.
                        while (result.GetArrayCellValue(nextUid, 0) != null)
                        {
                            nextUid += 1;
                        }

                        object value = CellValueFromDatabaseValue(dataReader, 1);
                        result.SetArrayCellValue(nextUid, 0, value);
                        for (var j = 2; j < dataReader.FieldCount; j += 1)
                        {
                            value = CellValueFromDatabaseValue(dataReader, j);
                            result.SetArrayCellValue(nextUid, j - 1, value);
                        }

                        nextUid += 1;
                    }

                    // Any slot still empty after the insert results is marked INSERT, with NA
                    // error values for its output columns.
                    var errorTypeNumber = ErrorTypeMethods.ToErrorWrapper(ErrorType.NA);
                    for (; nextUid < rows; ++nextUid)
                    {
                        if (result.GetArrayCellValue(nextUid, 0) == null)
                        {
                            result.SetArrayCellValue(nextUid, 0, "INSERT");
                            for (var j = 0; j < outputCols.Count; j += 1)
                            {
                                result.SetArrayCellValue(nextUid, j + 1, errorTypeNumber);
                            }
                        }
                    }
                }
                else if (operation == DbOperation.InsertAll || operation == DbOperation.InsertNew)
                {
                    // The insert operations must produce the second result set; the other scripts
                    // return only one.
                    throw new InvalidOperationException("The SQL statement failed to report a status.");
                }

                Logger.LogMessage(LogSeverity.Information, "Merge from temporary table and fetching results completed in " + (DateTime.Now - mergeStart).TotalSeconds + " seconds");
                return errorCode;
            }
        }

        /// <summary>
        /// Reads the column schema of a PostgreSQL table from the system catalog.
        /// </summary>
        private static void FillSchemaPostgre(ScopedDbConnection connection, DataTable dbTable, string table, List<DbColumnInfo> inputCols)
        {
            var schemaTable = new DataTable();
            // The DataTable is named after the last dotted part of the table name, with its quotes
            // removed and doubled quotes unescaped; for example, public."Orders" gives Orders.
            dbTable.TableName = StringUtils.SplitCSV(table, '.').LastOrDefault().Trim('"').Replace("\"\"", "\"");
            // Lists user columns only (attnum > 0) with their formatted type. The third field
            // carries attnotnull, so true means NOT NULL. The fourth field is whether the column
            // belongs to the primary key constraint.
            using (var dataAdapter = new NpgsqlCommand(@"
SELECT
    a.attname AS column_name,
    format_type(a.atttypid, a.atttypmod) AS data_type,
    a.attnotnull AS is_nullable,
    CASE
        WHEN pkc.column_name IS NOT NULL THEN true
        ELSE false
    END AS is_primary_key
FROM pg_attribute a
LEFT JOIN (
    SELECT 
        c.conrelid::regclass AS table_name,
        a.attname AS column_name
    FROM pg_constraint c
    JOIN pg_attribute a ON a.attnum = ANY(c.conkey) AND a.attrelid = c.conrelid
    WHERE c.contype = 'p'
) pkc ON pkc.table_name = @table::regclass AND pkc.column_name = a.attname
WHERE a.attrelid = @table::regclass
    AND a.attnum > 0;
",
                connection.Connection as NpgsqlConnection))
            {
                // The name is bound as a parameter and cast to regclass, so PostgreSQL resolves
                // it.
                dataAdapter.Parameters.AddWithValue("table", table);
                using (var npgsqlDataAdapter = new NpgsqlDataAdapter(dataAdapter))
                {
                    npgsqlDataAdapter.Fill(schemaTable);
                }
            }

            var pkColumns = new List<DataColumn>();
            // The rows are keyed by column name. An input column missing from the table throws
            // KeyNotFoundException in the loop.
            var schemaDict = schemaTable.Rows.Cast<DataRow>().ToDictionary(r => r[0]);
            for (var j = 0; j < inputCols.Count; ++j)
            {
                var sr = schemaDict[inputCols[j].Name];
                var type = PostgreSqlDialect.Instance.DbType(new DbColumnInformation { data_type = (string)sr[1] });
                // Both case-insensitive and case-sensitive string types are stored as plain string
                // columns.
                var newColumn = dbTable.Columns.Add((string)sr[0], type == typeof(AStringCI) || type == typeof(AStringCS) ? typeof(string) : type);
                // Negates the not-null flag read from the catalog.
                newColumn.AllowDBNull = !(bool)sr[2];
                if ((bool)sr[3])
                {
                    pkColumns.Add(newColumn);
                }
            }

            dbTable.PrimaryKey = pkColumns.ToArray();
        }

        /// <summary>
        /// Generic path: schema load, optional deletes, then chunked DataAdapter inserts; every row
        /// is reported as INSERT. Failures are thrown as wrapped exceptions rather than returned as
        /// codes.
        /// </summary>
        private static ErrorCode ExportToOtherSQLDb(IntPtr argsPtr, string table, int rows, int cols, IntPtr rowReaderPtr, DbOperation operation,
            List<DbColumnInfo> inputCols, List<DbColumnInfo> outputCols, List<DbColumnInfo> keyCols, List<DbColumnInfo> batchCols, List<DbColumnInfo> allCols,
            int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr, ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
        {
            errorMsg = "";

            DbDataAdapter dataAdapter = null;
            DataTable dbTable = null;
            var factory = connection.Factory;

            try
            {
                dataAdapter = factory.CreateDataAdapter();
                try
                {
                    // Some .NET DataAdapter don't support this setting even if they may implement it.
                    dataAdapter.UpdateBatchSize = 250;
                }
                catch { }
                dataAdapter.SelectCommand = connection.CreateCommand();
                // This select defines which columns the command builder uses for the generated
                // insert.
                dataAdapter.SelectCommand.CommandText = "select " + string.Join(", ", inputCols.Select(c => c.EscapedName)) + " from " + table;
                dataAdapter.SelectCommand.CommandTimeout = 300;
                dataAdapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
                dataAdapter.SelectCommand.Transaction = connection.Transaction;
                dbTable = new DataTable();
                if (connection.Connection is NpgsqlConnection)
                {
                    FillSchemaPostgre(connection, dbTable, table, inputCols);
                }
                else
                {
                    // Other providers take their schema from the adapter's select.
                    dataAdapter.FillSchema(dbTable, SchemaType.Source);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to obtain information about the table", ex);
            }

            if (rows > 0)
            {
                // Rows are copied without a uid column.
                CopyIntoDataTable(argsPtr, inputCols, rows, cols, rowReaderPtr, null, dbTable);
            }

            var builder = factory.CreateCommandBuilder();
            // Binding the builder lets `dataAdapter.Update` generate insert commands from the
            // select.
            builder.DataAdapter = dataAdapter;

            if (operation == DbOperation.TableReplace)
            {
                try
                {
                    // TableReplace clears the whole table before the rows are inserted.
                    ExecuteSqlCommand("delete from " + table, argsPtr, connection);
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not delete rows from the table: " + table, ex);
                }
            }
            else if (operation == DbOperation.BatchReplace)
            {
                List<DataRow> deleteBatches;
                // When batch rows are supplied, their values decide which batches are deleted.
                if (batchRangeRows > 0)
                {
                    // were we supplied with additional rows in the batches, that do not actually exist in the main table
                    var batchAdapter = factory.CreateDataAdapter();
                    batchAdapter.SelectCommand = connection.CreateCommand();
                    batchAdapter.SelectCommand.CommandText = "select " + string.Join(", ", batchCols.Select(c => c.EscapedName)) + " from " + table;
                    batchAdapter.SelectCommand.CommandTimeout = 300;
                    batchAdapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
                    batchAdapter.SelectCommand.Transaction = connection.Transaction;
                    var tempBatchTable = new DataTable();
                    batchAdapter.FillSchema(tempBatchTable, SchemaType.Source);
                    CopyIntoDataTable(argsPtr, batchCols, batchRangeRows, batchRangeCols, batchRowReaderPtr, null, tempBatchTable);
                    deleteBatches = tempBatchTable.AsEnumerable().ToList();
                }
                else
                {
                    var view = new DataView(dbTable);
                    // Otherwise the distinct batch-key tuples of the input rows are used; for
                    // example, input batch values A, A, B delete batches A and B.
                    deleteBatches = view.ToTable(false, batchCols.Select(b => b.Name).ToArray()).AsEnumerable().Distinct(DataRowComparer.Default).ToList();
                }

                // Parameters are filled by position below, so they must follow the order of
                // `batchCols`.
                var deleteCommand = CreateDeleteCommand(builder, connection, table, batchCols.Select(c => c.Name).ToList());
                try
                {
                    using (ConnectionProvider.UseCommand(deleteCommand))
                    {
                        foreach (var batchRow in deleteBatches)
                        {
                            int c = 0;
                            foreach (IDataParameter p in deleteCommand.Parameters)
                            {
                                p.Value = batchRow[c];
                                c++;
                            }

                            // Runs one delete per batch-key tuple.
                            deleteCommand.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    throw new Exception("Could not delete batches from table: " + table, ex);
                }
            }

            try
            {
                int recordsAffected = 0;
                int remainingRows = dbTable.Rows.Count;
                // Insert using batched rows
                DataRow[] batchArray = new DataRow[Math.Max(10000, dataAdapter.UpdateBatchSize)];
                int uidStart = 0;
                while (remainingRows > 0)
                {
                    var batchSize = Math.Min(remainingRows, batchArray.Length);
                    for (int i = 0; i < batchSize; ++i)
                    {
                        batchArray[i] = dbTable.Rows[uidStart + i];
                    }

                    // Example: 25000 rows go out as chunks of 10000, 10000 and 5000; only the last
                    // chunk is trimmed with Take.
                    recordsAffected += dataAdapter.Update(batchSize == batchArray.Length ? batchArray : batchArray.Take(batchSize).ToArray());
                    remainingRows -= batchSize;
                    uidStart += batchSize;
                }

                // Every row is reported as INSERT; there are no output columns on this path.
                result.ConvertToArray(rows, 1, false, false);
                for (var i = 0; i < dbTable.Rows.Count; ++i)
                {
                    result.SetArrayCellValue(i, 0, "INSERT");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to insert rows in the table: " + table, ex);
            }

            // Reached only when every step has succeeded.
            return ErrorCode.Success;
        }
    }
}
