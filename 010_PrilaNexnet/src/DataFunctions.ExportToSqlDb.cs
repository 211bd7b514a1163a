/*
 * Exports rows read through a native row reader into a database table, with one path for
 * PostgreSQL and one for other providers. The PostgreSQL path bulk-copies the rows into a
 * temporary staging table that carries a row uid and an action column, then runs one
 * multi-statement script. That script marks duplicates, applies the insert, update or replace,
 * returns each row's action and output values, and drops the staging tables. The other path loads
 * the rows into a DataTable and writes them with a DbDataAdapter, marking each result row INSERT.
 * FillSchemaPostgre gives that path a schema when the connection is Npgsql.
 */
using Npgsql;
using NpgsqlTypes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Fills result as a rows × (outputCols.Count + 1) array, with the action in column 0 and
        /// output values after it. A DUP row makes the return ExportDatabaseRowDups, an ERROR row
        /// makes it ExportDatabaseRowErrors, and any other case returns Success. Each script blocks
        /// its writes while DUP or ERROR rows exist, except that InsertNew only stops for DUP.
        /// </summary>
        private static ErrorCode ExportToPostgreSQLDb(IntPtr argsPtr, string table, int rows, int cols, IntPtr rowReaderPtr,
            DbOperation operation, List<DbColumnInfo> inputCols, List<DbColumnInfo> outputCols, List<DbColumnInfo> keyCols,
            List<DbColumnInfo> batchCols, List<DbColumnInfo> allCols, int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr,
            ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
        {
            errorMsg = "";

            var uidColumn = "";
            var actionColumn = "";
            var actionColumnRef = "";

            // delTableName stays equal to tableName unless BatchReplace stages an explicit batch
            // range into Del__. The final cleanup uses this to decide whether a second drop is
            // needed.
            string tableName = "Temp__", delTableName = tableName;
            var sql1 = "";
            var sql2 = "";

            // The raw action column name is passed to CreateSimilarTempTablePostgreSql, and the
            // escaped form is used inside the generated SQL.
            uidColumn = EscapeIdentifier("sk..uid");
            actionColumn = "sk..action";
            actionColumnRef = EscapeIdentifier(actionColumn);
            var appendingInsert = operation == DbOperation.InsertAll || operation == DbOperation.InsertNew;
            var usingDelete = operation == DbOperation.BatchReplace || operation == DbOperation.TableReplace;

            var primaryKeys = allCols.Where(c => c.KeyType == DbKeyType.Primary).ToList();
            // These are the staging columns that receive values from matching table rows: the
            // outputs, plus the primary keys unless inserting, minus the input columns. For
            // example, with input (id, name), primary key id and output created, an update stages
            // only created.
            var existingCols = (appendingInsert ? Enumerable.Empty<DbColumnInfo>() : primaryKeys).Concat(outputCols).Except(inputCols).ToList();


            // This is the action each staged row starts with. Rows the scripts never match keep
            // it, so an UpdateAll row whose key is not in the table stays ERROR, and that blocks
            // the whole update.
            var defaultAction = operation == DbOperation.InsertAll || operation == DbOperation.InsertNew ? "INSERT" :
                operation == DbOperation.UpdateAll ? "ERROR" :
                operation == DbOperation.UpdateExisting ? "IGNORE" : "NONE";

            CreateSimilarTempTablePostgreSql(argsPtr, tableName, table, inputCols, existingCols, connection,
                uidColumn, actionColumn, actionColumnRef, defaultAction);

            // With zero rows the staging table stays empty, but the script below still runs.
            if (rows > 0)
            {
                try
                {
                    // Timed only for the log message.
                    var start = DateTime.Now;
                    BulkCopyPostgreSql(argsPtr, tableName, connection, inputCols, rows, cols, rowReaderPtr, uidColumn);
                    CreateIndicesOnTempTablePostgreSql(argsPtr, tableName, inputCols, existingCols, primaryKeys, batchCols, connection, actionColumnRef);

                    Logger.LogMessage(LogSeverity.Info, "Bulk copy to temporary table completed in " + (DateTime.Now - start).TotalSeconds + " seconds");
                } catch (Exception ex) when (!(ex is NativeException))
                {
                    // For a non-native failure, the input values are checked against the Npgsql
                    // types mapped from each column's base type. A failing check returns its code
                    // with errorMsg filled in; otherwise the original exception is rethrown
                    // unchanged.
                    var commandTypes = inputCols.Select(c => MapPostgreDbType(pgDbTypes[c.BaseType])).ToArray();
                    var errorCode = CheckTypesOfInputValues(argsPtr, ex, rows, cols, rowReaderPtr, inputCols, commandTypes, result, ref errorMsg);
                    if (errorCode != ErrorCode.Success)
                    {
                        return errorCode;
                    }
                    throw;
                }
            }

            // keyClause2Dup joins staged rows to rows on every key column. For keys a and b it
            // yields dst.a = src.a AND dst.b = src.b, with each name escaped.
            var keyClause1 = string.Join(", ", keyCols.Select(info => info.EscapedName));
            var keyClause2 = string.Join(", ", batchCols.Select(info => info.EscapedName));
            var keyClause2Dup = string.Join(" AND ", keyCols.Select(info => "dst." + info.EscapedName + " = src." + info.EscapedName));
            var batchKeyClauseSrc = string.Join(" AND ", batchCols.Select(info => "dst." + info.EscapedName + " = src." + info.EscapedName));
            // Each item starts with ", ", so these clauses append directly after the action
            // column, and an empty outputCols adds nothing.
            var valueClause = string.Join("", outputCols.Select(c => ", " + c.EscapedName));
            var valueClauseRet = string.Join("", outputCols.Select(c => ", dst." + c.EscapedName));
            var valueClause15 = string.Join("", outputCols.Select(c => ", " + c.EscapedName + " = src." + c.EscapedName));

            var insCols = inputCols.Where(info => info.CanInsertOrUpdate);
            var insClause = string.Join(", ", insCols.Select(info => info.EscapedName));
            var insClauseRef = string.Join(", ", insCols.Select(info => "src." + info.EscapedName));
            // Update columns are the writable input columns that are not keys. When there are
            // none, updates take the key-only script and replace uses do nothing on conflict.
            var updCols = inputCols.Where(info => info.CanInsertOrUpdate).Except(keyCols).ToList();
            var updClause = string.Join(", ", updCols.Select(info => "src." + info.EscapedName));
            var updClause2 = string.Join(", ", updCols.Select(info => "excluded." + info.EscapedName));
            var updClauseDst = string.Join(", ", updCols.Select(info => "dst." + info.EscapedName));

            // This marks every staged row whose key occurs more than once as DUP. For example, two
            // rows with key 7 both become DUP. Each script starts with this step.
            sql2 = $@"
update {tableName} as dst set {actionColumnRef} = 'DUP'
from (select {keyClause1} from {tableName} group by {keyClause1} having count(*) > 1) as src
where {keyClause2Dup};";

            if (operation == DbOperation.InsertAll || operation == DbOperation.InsertNew)
            {
                // Staged rows whose key already exists in the table become ERROR for InsertAll or
                // IGNORE for InsertNew, and they take the table's output values. InsertAll inserts
                // nothing unless every staged row is still INSERT. InsertNew inserts its INSERT
                // rows unless any DUP exists.
                var errOn = operation == DbOperation.InsertAll ? "'ERROR'" : "'IGNORE'";
                var includeWhere = operation == DbOperation.InsertAll ? $"where not exists (select 1 from {tableName} where {actionColumnRef} <> 'INSERT' limit 1)" : $"where src.{actionColumnRef} = 'INSERT' and not exists(select 1 from {tableName} where {actionColumnRef} = 'DUP' limit 1)";
                sql1 = $@"
{sql2}
update {tableName} as dst set {actionColumnRef} = {errOn}{valueClause15}
from {table} as src where {keyClause2Dup} and {actionColumnRef} <> 'DUP';

select {uidColumn}, {actionColumnRef}{valueClause} from {tableName} where {actionColumnRef} <> 'INSERT' order by {uidColumn};

insert into {table}
({insClause})
select {insClauseRef} from {tableName} as src
{includeWhere}
order by src.{uidColumn}
returning -1 as {uidColumn}, 'INSERT' as {actionColumnRef}{valueClause};
";
            }
            else if (operation == DbOperation.UpdateAll || operation == DbOperation.UpdateExisting)
            {
                // With nothing to update, matched rows become NONE and take the table's values.
                // Unmatched rows keep ERROR or IGNORE, and the table is not written.
                if (updCols.Count == 0)
                { // key only
                    sql1 = $@"
{sql2}
update {tableName} as dst set {actionColumnRef} = 'NONE'{valueClause15}
from {table} as src where {keyClause2Dup} and {actionColumnRef} <> 'DUP';

select {uidColumn}, {actionColumnRef}{valueClause} from {tableName}
order by {uidColumn};
";
                }
                else
                {
                    var insClauseSrc = string.Join(", ", updCols.Select(info => info.EscapedName + " = src." + info.EscapedName));
                    // IS DISTINCT FROM treats two NULLs as equal. A change from NULL to NULL gives
                    // NONE, and NULL to 5 gives UPDATE.
                    var newOrChanged = $"CASE WHEN ({updClauseDst}) is distinct from ({updClause}) THEN 'UPDATE' ELSE 'NONE' END";
                    // The CTE writes only the rows marked UPDATE, and only if no ERROR or DUP
                    // exists. The union adds every other row, or all staged rows when the write
                    // was blocked, in a single result set ordered by uid.
                    sql1 = $@"
{sql2}
update {tableName} as dst set {actionColumnRef} = {newOrChanged}{valueClause15}
from {table} as src where {keyClause2Dup} and {actionColumnRef} <> 'DUP';

with u as (
update {table} as dst
set {insClauseSrc}
from
{tableName} as src
where {keyClause2Dup} and src.{actionColumnRef} = 'UPDATE'
and not exists (select 1 from {tableName} where {actionColumnRef} = 'ERROR' OR {actionColumnRef} = 'DUP' limit 1)
returning src.{uidColumn}, 'UPDATE' as {actionColumnRef}{valueClauseRet}
)
select * from u
union all
select {uidColumn}, {actionColumnRef}{valueClause} from {tableName} where {actionColumnRef} <> 'UPDATE'
or exists (select 1 from {tableName} where {actionColumnRef} = 'ERROR' OR {actionColumnRef} = 'DUP' limit 1)
order by {uidColumn};
";
                }
            }
            else // (operation == DbOperation.BatchReplace || operation == DbOperation.TableReplace)
            {
                // An explicit batch range is staged into Del__ instead of deriving the batches
                // from the input rows.
                if (operation == DbOperation.BatchReplace && batchRangeRows > 0)
                { // based on number of actual rows and not on the size of the table as a whole
                    delTableName = "Del__";
                    var batchColumnsRef1 = string.Join(", ", batchCols.Select(c => c.EscapedName));
                    // Selecting with limit 0 creates Del__ with the table's own types for the
                    // batch columns and no rows.
                    ExecuteSqlCommand($"drop table if exists {delTableName}; create temporary table {delTableName} as SELECT {batchColumnsRef1} FROM {table} limit 0;", argsPtr, connection);
                    BulkCopyPostgreSql(argsPtr, delTableName, connection, batchCols, batchRangeRows, batchRangeCols, batchRowReaderPtr, null);
                }

                // This update uses excluded, which holds the values proposed by the conflicting
                // insert.
                var insClauseSrc = string.Join(", ", updCols.Select(info => info.EscapedName + " = excluded." + info.EscapedName));
                // Union drops columns that are both keys and outputs, so each column is returned
                // once.
                var insClause3 = string.Join(", ", keyCols.Union(outputCols).Select(info => info.EscapedName));

                // The delete removes table rows whose key is missing from the staged data, and
                // does nothing if any DUP or ERROR row exists. For BatchReplace, the and-exists clause added
                // below limits it to rows in the listed batches.
                var sql4 = usingDelete ? $@"
delete from {table} as dst where 
not exists (select 1 from {tableName} where {actionColumnRef} in ('DUP', 'ERROR') limit 1)
and not exists (select 1 from {tableName} as src where {keyClause2Dup})
" : "";

                // For BatchReplace, the delete only touches table rows whose batch values appear
                // in delTableName. Without a range that is the staging table itself, so an empty
                // input deletes nothing.
                if (operation == DbOperation.BatchReplace)
                {
                    sql4 = sql4 + $@"
and exists (select 1 from {delTableName} as src where {batchKeyClauseSrc})
";

                    // Staged rows whose batch values are not in the listed batches become ERROR,
                    // which blocks both the delete and the upsert.
                    if (batchRangeRows > 0)
                    {
                        sql2 = sql2 + $@"
update {tableName} set {actionColumnRef} = 'ERROR'
where ({keyClause2}) not in (select * from {delTableName});
";
                    }
                }

                // Conflicting rows are only rewritten when their values differ. Rows left
                // untouched are not returned, so they keep the default NONE.
                var where1Clause2 = updCols.Count == 0 ? "\r\ndo nothing" : $"\r\ndo update set {insClauseSrc}\r\nwhere ({updClauseDst}) is distinct from ({updClause2})\r\n";
                // This adds an UPDATE branch to the second CASE only when there are columns to
                // compare.
                var always1Clause2 = updCols.Count == 0 ? "" : $"when ({updClauseDst}) is distinct from ({updClause}) then 'UPDATE'";

                // The script marks duplicates, deletes, and then upserts. xmax = 0 on a returned
                // row means it was inserted rather than updated. If any DUP or ERROR blocked the
                // writes, the next step relabels the other rows with what would have happened
                // instead. This requires keyCols to be non-empty, since keyCols[0] is read.
                sql1 = $@"
{sql2}
{sql4};
with src as (
insert into {table} as dst
({insClause})
select {insClauseRef} from {tableName} as src
where not exists (select 1 from {tableName} where {actionColumnRef} in ('DUP', 'ERROR') limit 1)
order by src.{uidColumn}
on conflict ({keyClause1}){where1Clause2}
returning {insClause3}, case when xmax = 0 then 'INSERT' else 'UPDATE' end as {actionColumnRef}
)
update {tableName} as dst
set {actionColumnRef} = src.{actionColumnRef}{valueClause15}
from src
where {keyClause2Dup};

with src as (
select {uidColumn},
case when src.{keyCols[0].EscapedName} is null then 'INSERT'
{always1Clause2}
else 'NONE'
end as {actionColumnRef}
from {tableName} as dst
left join {table} as src on {keyClause2Dup}
where exists (select 1 from {tableName} where {actionColumnRef} in ('DUP', 'ERROR') limit 1)
and dst.{actionColumnRef} not in ('DUP', 'ERROR')
)
update {tableName} as dst
set {actionColumnRef} = src.{actionColumnRef}
from src where dst.{uidColumn} = src.{uidColumn};

select {uidColumn}, {actionColumnRef}{valueClause} from {tableName}
order by {uidColumn};
";
            }

            // The staging tables are dropped inside the same script, and Del__ is dropped only
            // when it was created.
            sql1 = sql1 + $@"
drop table if exists {tableName};
{(tableName == delTableName ? "" : $"drop table if exists {delTableName};")}
";

            var start2 = DateTime.Now;
            // By this point the script has run. With TableReplace and zero rows, every table row
            // matches the delete, because no staged key exists to keep it.
            using (var reader = ExecuteSqlQuery(sql1, argsPtr, connection.Connection, connection.Transaction))
            {
                var sqlReader = reader.Reader;

                if (rows == 0)
                { // besides returning the input rows, we should return the number of updated/inserted/deleted rows somehow
                    return ErrorCode.QueryDatabaseNoResults;
                }

                // read into array
                var retCode = ErrorCode.Success;
                // Column 0 holds the action and the later columns hold the output values.
                result.ConvertToArray(rows, outputCols.Count + 1, false, false);
                while (sqlReader.Read())
                {
                    // The first reader column is used directly as the row index in result.
                    var ii = (int)sqlReader.GetValue(0);
                    var value = CellValueFromDatabaseValue(sqlReader, 1);
                    result.SetArrayCellValue(ii, 0, value);
                    // DUP always wins over ERROR whatever the read order. For example, rows
                    // reading ERROR and then DUP return ExportDatabaseRowDups.
                    if (value as string == "DUP")
                        retCode = ErrorCode.ExportDatabaseRowDups;
                    else if (retCode == ErrorCode.Success && (value as string == "ERROR"))
                        retCode = ErrorCode.ExportDatabaseRowErrors;
                    // Reader columns from 2 onward map to result columns 1 onward, after the uid
                    // and action.
                    for (int col = 2; col < sqlReader.FieldCount; col++)
                    {
                        // convert to the right type
                        value = CellValueFromDatabaseValue(sqlReader, col);
                        result.SetArrayCellValue(ii, col - 1, value);
                    }
                }

                // A second result set only comes from the insert's RETURNING clause. Its rows
                // carry uid -1, so they fill the empty result rows in ascending order.
                if (sqlReader.NextResult())
                {
                    // check for missing rows and set NOT FOUND
                    var missingRowsIndex = 0;
                    while (sqlReader.Read())
                    {
                        // This skips rows that the first result set already filled.
                        while (result.GetArrayCellValue(missingRowsIndex, 0) != null)
                        {
                            missingRowsIndex++;
                        }

                        object value = CellValueFromDatabaseValue(sqlReader, 1);
                        result.SetArrayCellValue(missingRowsIndex, 0, value);
                        for (int col = 2; col < sqlReader.FieldCount; col++)
                        {
                            // convert to the right type
                            value = CellValueFromDatabaseValue(sqlReader, col);
                            result.SetArrayCellValue(missingRowsIndex, col - 1, value);
                        }
                        missingRowsIndex++;
                    }

                    // Rows still without an action are labelled INSERT, and each of their output
                    // cells is set to NotFound.
                    var rets = ErrorType.NotFound.ToErrorWrapper();
                    for (; missingRowsIndex < rows; missingRowsIndex++)
                    {
                        if (result.GetArrayCellValue(missingRowsIndex, 0) == null)
                        {
                            result.SetArrayCellValue(missingRowsIndex, 0, "INSERT");
                            for (int col = 0; col < outputCols.Count; col++)
                            {
                                result.SetArrayCellValue(missingRowsIndex, col + 1, rets);
                            }
                        }
                    }
                }
                else if (operation == DbOperation.InsertAll || operation == DbOperation.InsertNew)
                {
                    // Insert scripts always end with the insert's RETURNING clause, so a missing
                    // second result set is treated as a failure.
                    throw new InvalidOperationException("The SQL statement failed to report a status.");
                }

                Logger.LogMessage(LogSeverity.Info, "Merge from temporary table and fetching results completed in " + (DateTime.Now - start2).TotalSeconds + " seconds");

                return retCode;
            }
        }

        /// <summary>
        /// Reads the table's column types, nullability and primary-key membership from the
        /// PostgreSQL catalog. It then adds one DataColumn per input column in input order and sets
        /// the DataTable's primary key.
        /// </summary>
        private static void FillSchemaPostgre(ScopedDbConnection connection, DataTable dbTable, string table, List<DbColumnInfo> inputCols)
        {
            var schemaTable = new DataTable();

            // The table name becomes the last element produced by SplitCSV on '.', with the outer
            // quotes removed and doubled quotes unescaped.
            dbTable.TableName = table.SplitCSV('.').LastOrDefault().Trim('"').Replace("\"\"", "\"");
            using (var command = new NpgsqlCommand(@"
SELECT
    a.attname AS column_name,
    format_type(a.atttypid, a.atttypmod) AS data_type,
    NOT a.attnotnull AS is_nullable,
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
", connection.Connection as NpgsqlConnection))
            using (var adapter = new NpgsqlDataAdapter(command))
            {
                // The regclass cast resolves the possibly schema-qualified name, and attnum > 0
                // excludes system columns.
                command.Parameters.AddWithValue("table", table);
                adapter.Fill(schemaTable);
            }

            // Prepare to collect primary key columns
            var primaryKeyColumns = new List<DataColumn>();

            // Index the schema information by column name for quick access
            var schemaDetails = schemaTable.Rows.Cast<DataRow>().ToDictionary(r => r[0]);

            // Iterate through input columns to define them in the DataTable
            for (int c = 0; c < inputCols.Count; c++)
            {
                // An input column that is not in the table throws KeyNotFoundException.
                var row = schemaDetails[inputCols[c].Name];
                // Case-insensitive and case-sensitive string types are both stored as plain string
                // columns.
                var type1 = PostgreSqlDialect.Instance.DbType(new DbColumnInformation() { data_type = (string)row[1] });

                // Create a new DataColumn
                var dataColumn = dbTable.Columns.Add((string)row[0], type1 == typeof(AStringCI) || type1 == typeof(AStringCS) ? typeof(string) : type1);

                // Set whether the column allows null values based on the database schema
                dataColumn.AllowDBNull = (bool)row[2];

                // If this column is marked as a primary key, add it to the list
                if ((bool)row[3])
                {
                    primaryKeyColumns.Add(dataColumn);
                }
            }

            // Now set the DataTable's primary keys after defining all columns
            dbTable.PrimaryKey = primaryKeyColumns.ToArray();
        }

        /// <summary>
        /// Writes rows through a DbDataAdapter and DbCommandBuilder. The result is a single column
        /// that reads INSERT for every DataTable row, with no output values.
        /// </summary>
        private static ErrorCode ExportToOtherSQLDb(IntPtr argsPtr, string table, int rows, int cols, IntPtr rowReaderPtr,
            DbOperation operation, List<DbColumnInfo> inputCols, List<DbColumnInfo> outputCols, List<DbColumnInfo> keyCols,
            List<DbColumnInfo> batchCols, List<DbColumnInfo> allCols, int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr,
            ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
        {
            errorMsg = "";

            DbDataAdapter adapter = null;
            DataTable dataTable = null;
            DbProviderFactory f = connection.Factory;
            DbCommandBuilder commandBuilder;
            var isPostgre = connection.Connection is NpgsqlConnection;

            try
            {
                adapter = f.CreateDataAdapter();
                try
                {
                    // The base DbDataAdapter throws NotSupportedException for batch sizes other
                    // than 1, so the call is allowed to fail.
                    adapter.UpdateBatchSize = 250;
                }
                catch { }
                adapter.SelectCommand = connection.CreateCommand();
                // This query defines the columns the command builder uses to generate its insert.
                adapter.SelectCommand.CommandText = "select " + string.Join(", ", inputCols.Select(c => c.EscapedName)) + " from " + table;
                adapter.SelectCommand.CommandTimeout = 300;
                adapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
                adapter.SelectCommand.Transaction = connection.Transaction;
                dataTable = new DataTable();
                // Npgsql connections get their schema from FillSchemaPostgre, and other providers
                // use FillSchema.
                if (!isPostgre)
                    adapter.FillSchema(dataTable, SchemaType.Source);
                else
                    FillSchemaPostgre(connection, dataTable, table, inputCols);
            }
            catch (Exception e)
            {
                throw new Exception("Failed to obtain information about the table", e);
            }

            if (rows > 0)
            {
                // copy our info into the datatable
                CopyIntoDataTable(argsPtr, inputCols, rows, cols, rowReaderPtr, null, dataTable);
            }

            commandBuilder = f.CreateCommandBuilder();
            commandBuilder.DataAdapter = adapter;

            // TableReplace deletes every row before the insert, in the same connection and
            // transaction.
            if (operation == DbOperation.TableReplace)
            {
                var deleteSql = "delete from " + table;
                try
                {
                    ExecuteSqlCommand(deleteSql, argsPtr, connection);
                }
                catch (Exception e)
                {
                    throw new Exception("Could not delete rows from the table: " + table, e);
                }
            }
            else if (operation == DbOperation.BatchReplace)
            {
                List<DataRow> rowsToDelete;
                // The batches to delete come from the explicit range when one is given, and
                // otherwise from the input rows.
                if (batchRangeRows > 0)
                {
                    var delAdapter = f.CreateDataAdapter();
                    delAdapter.SelectCommand = connection.CreateCommand();
                    delAdapter.SelectCommand.CommandText = "select " + string.Join(", ", batchCols.Select(c => c.EscapedName)) + " from " + table;
                    delAdapter.SelectCommand.CommandTimeout = 300;
                    delAdapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
                    delAdapter.SelectCommand.Transaction = connection.Transaction;
                    var batchTable = new DataTable();
                    delAdapter.FillSchema(batchTable, SchemaType.Source);
                    // copy our info into the datatable so we can delete the rows
                    CopyIntoDataTable(argsPtr, batchCols, batchRangeRows, batchRangeCols, batchRowReaderPtr, null, batchTable);
                    rowsToDelete = batchTable.AsEnumerable().ToList();
                }
                else
                {
                    var dataView = new DataView(dataTable);
                    // Distinct with DataRowComparer reduces repeated batch values. For example, A,
                    // A, B gives two deletes.
                    rowsToDelete = dataView.ToTable(false, batchCols.Select(b => b.Name).ToArray()).AsEnumerable().Distinct(DataRowComparer.Default).ToList();
                }

                var deleter = CreateDeleteCommand(commandBuilder, connection, table, batchCols.Select(c => c.Name).ToList());
                try
                {
                    using (ConnectionProvider.UseCommand(deleter))
                    {
                        foreach (DataRow r in rowsToDelete)
                        {
                            var cc = 0;
                            // Parameters are filled by position, so their order must follow
                            // batchCols.
                            foreach (DbParameter p in deleter.Parameters)
                            {
                                p.Value = r[cc];
                                cc++;
                            }
                            deleter.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception e)
                {
                    throw new Exception("Could not delete batches from table: " + table, e);
                }
            }

            try
            {
                var sumRowsAffected = 0;
                var rowsLeft = dataTable.Rows.Count;
                // The buffer holds 10,000 rows, since UpdateBatchSize is at most 250 here. For
                // example, 25,000 rows are written as 10,000, 10,000 and then 5,000, and the last
                // chunk uses a trimmed copy.
                var updateBuffer = new DataRow[Math.Max(10000, adapter.UpdateBatchSize)];
                var startAt = 0;
                while (rowsLeft > 0)
                {
                    var count = Math.Min(rowsLeft, updateBuffer.Length);
                    for (int i = 0; i < count; i++)
                    {
                        updateBuffer[i] = dataTable.Rows[startAt + i];
                    }

                    sumRowsAffected += adapter.Update(count == updateBuffer.Length ? updateBuffer : updateBuffer.Take(count).ToArray());
                    rowsLeft -= count;
                    startAt += count;
                }

                // Every written row reports INSERT, whatever the operation.
                result.ConvertToArray(rows, 1, false, false);
                for (int i = 0; i < dataTable.Rows.Count; i++)
                {
                    result.SetArrayCellValue(i, 0, "INSERT"); // all rows are inserts
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to insert rows in the table: " + table, e);
            }

            // does not return the action; row numbers could be used to check that the number affected matches though
            return ErrorCode.Success;
        }
    }
}
