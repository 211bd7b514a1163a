// DataFunctions members and small types the other 006 files call: the status codes from
// StatusCodes.cs, the temp table steps of QueryDatabaseActual, ExportToPostgreSQLDb and DeleteRowsFromDBTable, the two
// ExportToDatabase/DeleteRowsFromTable entry points' actual parts, the DataFromDBF.SK callback
// (InteropHelper) and the Teradata temp table drop (ConnectionProvider.CloseTdTempConnections).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using OfficeOpenXml;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.net
{
    /// <summary>DataFromHtml.SK status codes (StatusCodes.cs); errors are negative.</summary>
    internal enum HtmlParsingErrors
    {
        RootSelecterIsInvalid = -112001,
        ColumnSelectorIsInvalid = -112002,
        DifferentTypeElementsError = -112003,
        FileDoesntExist = -112004,
        TablesNotFound = -112005,
        HtmlFileIsInvalid = -112007,
    }

    internal enum ExactErrorCode
    {
        Success = 0,
    }

    /// <summary>How the engine passes a boolean argument.</summary>
    internal enum Sk2BoolValues
    {
        False = 0,
        True = 1,
    }

    internal static partial class DataFunctions
    {
        /// <summary>
        /// One shared EPPlus error value per error, so a value can be compared with them by reference
        /// as the export code does. GettingData has no EPPlus error and is written as #N/A, as
        /// NpoiValue does, without counting as #N/A.
        /// </summary>
        internal static class ExcelErrorValue
        {
            public static readonly OfficeOpenXml.ExcelErrorValue NA = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.NA).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue Div0 = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.Div0).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue Value = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.Value).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue Ref = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.Ref).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue Name = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.Name).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue Num = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.Num).ErrorValue;
            public static readonly OfficeOpenXml.ExcelErrorValue GettingData = new OfficeOpenXml.FormulaParsing.Exceptions.ExcelErrorValueException(eErrorType.NA).ErrorValue;
        }

        private static void ModifyTemplate(IElement element, object value, ref IDocument template, ref HtmlParser parser)
        {
            IncludereplaceElementField(element, value, parser, template);
        }

        #region Temporary tables

        /// <summary>
        /// Columns of a temporary table for a range argument of a query: Column1, Column2 ... typed
        /// as a number when every filled cell of the column is a number, otherwise as text.
        /// </summary>
        private static List<DbColumnInfo> GetColumnInfosOfTable(ExpressionValue array, DatabaseType type)
        {
            var infos = new List<DbColumnInfo>();
            for (int c = 0; c < array.Cols; c++)
            {
                bool numeric = false, text = false;
                for (int r = 0; r < array.Rows; r++)
                {
                    var cell = array.GetArrayCellValue(r, c);
                    if (cell is double)
                        numeric = true;
                    else if (cell is string || cell is bool)
                        text = true;
                }
                var isNumber = numeric && !text;
                string sqlType;
                switch (type)
                {
                    case DatabaseType.Oracle:
                        sqlType = isNumber ? "number" : "varchar2(4000)";
                        break;
                    case DatabaseType.PostgreSql:
                        sqlType = isNumber ? "double precision" : "text";
                        break;
                    case DatabaseType.SqlServer:
                        sqlType = isNumber ? "float" : "nvarchar(max)";
                        break;
                    default:
                        sqlType = isNumber ? "float" : "varchar(4000)";
                        break;
                }
                infos.Add(new DbColumnInfo(FormattableString.Invariant($"Column{c + 1}"), sqlType)
                {
                    IsNullable = true,
                    IsString = !isNumber,
                });
            }
            return infos;
        }

        /// <summary>
        /// Collations of the columns of a table that have one other than the database default,
        /// by column name (SQL Server and PostgreSQL; other databases give none).
        /// </summary>
        private static Dictionary<string, string> GetCollations(IntPtr argsPtr, string table, DbConnection connection, DbTransaction transaction)
        {
            string sql;
            if (connection is System.Data.SqlClient.SqlConnection)
                sql = "select name, collation_name from sys.columns where object_id = object_id(@table) and collation_name is not null";
            else if (connection is Npgsql.NpgsqlConnection)
                sql = "select a.attname, c.collname from pg_attribute a join pg_collation c on c.oid = a.attcollation " +
                      "where a.attrelid = cast(@table as regclass) and a.attnum > 0 and c.collname <> 'default'";
            else
                return new Dictionary<string, string>();

            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
            return ReadPairs(sql, table, connection, transaction);
        }

        /// <summary>The two text columns of a query on a table (@table) as name and value, names in any case.</summary>
        private static Dictionary<string, string> ReadPairs(string sql, string table, DbConnection connection, DbTransaction transaction)
        {
            var pairs = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            using (var command = connection.CreateCommand())
            {
                command.Transaction = transaction;
                command.CommandText = sql;
                var p = command.CreateParameter();
                p.ParameterName = "table";
                p.Value = table;
                command.Parameters.Add(p);
                using (ConnectionProvider.UseCommand(command))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        pairs[reader.GetString(0)] = reader.GetString(1);
                }
            }
            return pairs;
        }

        /// <summary>The key columns take the collation their columns have in the table.</summary>
        private static void GetColumnCollation(IntPtr argsPtr, string table, List<DbColumnInfo> columns, DbConnection connection, DbTransaction transaction)
        {
            var collations = GetCollations(argsPtr, table, connection, transaction);
            foreach (var info in columns)
            {
                if (collations.TryGetValue(info.Name, out var collation))
                    info.Collation = collation;
            }
        }

        /// <summary>The column takes the collation of column sourceColumn of table fetchTable.</summary>
        private static void GetColumnCollation(IntPtr argsPtr, string sourceColumn, string fetchTable, DbColumnInfo column, DbConnection connection, DbTransaction transaction)
        {
            if (GetCollations(argsPtr, fetchTable, connection, transaction).TryGetValue(sourceColumn, out var collation))
                column.Collation = collation;
        }

        private static string ColumnDefinitions(IEnumerable<DbColumnInfo> columns, DatabaseType type)
        {
            return string.Join(", ", columns.Select(c => c.EscapedName + " " + c.Type +
                (string.IsNullOrEmpty(c.Collation) ? "" :
                    " collate " + (type == DatabaseType.PostgreSql ? EscapeIdentifier(c.Collation) : c.Collation))));
        }

        /// <summary>
        /// (Re)creates a temporary table of the given columns for this session: a "#" table on SQL
        /// Server, a global temporary table on Oracle, a temporary table elsewhere.
        /// </summary>
        private static void CreateTempTable(IntPtr argsPtr, string tableName, List<DbColumnInfo> columns, ScopedDbConnection connection)
        {
            var definitions = ColumnDefinitions(columns, connection.Type);
            string sql;
            switch (connection.Type)
            {
                case DatabaseType.SqlServer:
                    sql = "if object_id('tempdb.." + tableName.Replace("'", "''") + "') is not null drop table " + tableName + ";\r\n" +
                          "create table " + tableName + " (" + definitions + ");";
                    break;
                case DatabaseType.Oracle:
                    sql = "create global temporary table " + tableName + " (" + definitions + ") on commit preserve rows";
                    break;
                default:
                    sql = "drop table if exists " + tableName + "; create temporary table " + tableName + " (" + definitions + ");";
                    break;
            }
            ExecuteSqlCommand(sql, argsPtr, connection);
        }

        /// <summary>
        /// Creates a Teradata global temporary table on the temp connection; the caller records
        /// the name so CloseTdTempConnections drops it.
        /// </summary>
        private static void CreateTdTempTable(IntPtr argsPtr, ref string tableName, List<DbColumnInfo> columns, ScopedDbConnection connection)
        {
            ExecuteSqlCommand("CREATE GLOBAL TEMPORARY TABLE " + tableName + " (" + ColumnDefinitions(columns, DatabaseType.Teradata) +
                ") ON COMMIT PRESERVE ROWS;", argsPtr, connection);
        }

        internal static void DropTdTable(string tableName, ScopedDbConnection connection)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DROP TABLE " + tableName + ";";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The PostgreSQL temporary table of an export: the input and extra columns with the
        /// target table's types and defaults, the row id column and the action column, whose
        /// default is the action of a row that matches nothing.
        /// </summary>
        private static void CreateSimilarTempTablePostgreSql(IntPtr argsPtr, string tempTable, string table, List<DbColumnInfo> inputCols, List<DbColumnInfo> extraColumns,
            ScopedDbConnection connection, string uniqueIdColName, string actionName, string actionColName, string defaultScript)
        {
            var columns = inputCols.Concat(extraColumns).ToList();
            var sql = new StringBuilder();
            sql.Append("drop table if exists ").Append(tempTable).Append(";\r\n")
               .Append("create temporary table ").Append(tempTable).Append(" as select ")
               .Append(string.Join(", ", columns.Select(c => c.EscapedName))).Append(" from ").Append(table).Append(" limit 0;\r\n")
               .Append("alter table ").Append(tempTable).Append(" add column ").Append(uniqueIdColName).Append(" int, add column ")
               .Append(actionColName).Append(" text default '").Append(defaultScript).Append("';\r\n");

            // Binary COPY writes nulls, and BulkCopyActualPostgreSql resets them to the column
            // default afterwards: the temp columns need the table's defaults for that.
            var defaultColumns = columns.Where(c => c.ValueSource == DbValueSource.Default).ToList();
            if (defaultColumns.Count > 0)
            {
                var defaults = ReadPairs("select a.attname, pg_get_expr(d.adbin, d.adrelid) from pg_attrdef d " +
                    "join pg_attribute a on a.attrelid = d.adrelid and a.attnum = d.adnum where d.adrelid = cast(@table as regclass)",
                    table, connection.Connection, connection.Transaction);
                foreach (var c in defaultColumns)
                {
                    if (defaults.TryGetValue(c.Name, out var expression))
                        sql.Append("alter table ").Append(tempTable).Append(" alter column ").Append(c.EscapedName)
                           .Append(" set default ").Append(expression).Append(";\r\n");
                }
            }
            ExecuteSqlCommand(sql.ToString(), argsPtr, connection);
        }

        /// <summary>Indexes the columns the export joins and filters on, then analyzes the table.</summary>
        private static void CreateIndicesOnTempTablePostgreSql(IntPtr argsPtr, string tempTable, List<DbColumnInfo> inputCols, List<DbColumnInfo> extraColumns,
            List<DbColumnInfo> primaryKeyCols, List<DbColumnInfo> batchCols, ScopedDbConnection connection, string actionColName)
        {
            var present = inputCols.Concat(extraColumns).ToList();
            var sql = new StringBuilder();
            foreach (var key in new[] { primaryKeyCols, batchCols })
            {
                if (key.Count > 0 && key.All(present.Contains))
                    sql.Append("create index on ").Append(tempTable).Append(" (").Append(string.Join(", ", key.Select(c => c.EscapedName))).Append(");\r\n");
            }
            sql.Append("create index on ").Append(tempTable).Append(" (").Append(actionColName).Append(");\r\n")
               .Append("analyze ").Append(tempTable).Append(";");
            ExecuteSqlCommand(sql.ToString(), argsPtr, connection);
        }

        #endregion

        #region ExportToDatabase and DeleteRowsFromTable

        /// <summary>
        /// The column info argument: one column per table column, rows name, type, nullable,
        /// value source and key, as the export and delete dialogs write it.
        /// </summary>
        private static List<DbColumnInfo> ReadColumnInfos(ExpressionValue columnInfo, ScopedDbConnection connection)
        {
            var databaseType = connection.Dialect?.Name ?? connection.Type.ToString();
            var infos = new List<DbColumnInfo>();
            for (int c = 0; c < columnInfo.Cols; c++)
            {
                var name = CellValueFormatter.CellValueToStr(columnInfo.GetArrayCellValue(0, c));
                var type = columnInfo.Rows > 1 ? CellValueFormatter.CellValueToStr(columnInfo.GetArrayCellValue(1, c)) : "";
                var info = new DbColumnInfo(name, type ?? "");
                if (columnInfo.Rows > 2)
                {
                    var nullable = columnInfo.GetArrayCellValue(2, c);
                    info.IsNullable = nullable is bool b ? b : StringUtils.EqualsI(CellValueFormatter.CellValueToStr(nullable), "true");
                }
                if (columnInfo.Rows > 3 && Enum.TryParse(CellValueFormatter.CellValueToStr(columnInfo.GetArrayCellValue(3, c)), true, out DbValueSource source))
                    info.ValueSource = source;
                if (columnInfo.Rows > 4 && Enum.TryParse(CellValueFormatter.CellValueToStr(columnInfo.GetArrayCellValue(4, c)), true, out DbKeyType key))
                    info.KeyType = key;
                SetIsStringOrDate(info, databaseType);
                infos.Add(info);
            }
            return infos;
        }

        /// <summary>The columns at the 0-based positions an index argument lists.</summary>
        private static List<DbColumnInfo> PickColumns(List<DbColumnInfo> allCols, ExpressionValue indices)
        {
            var picked = new List<DbColumnInfo>();
            if (indices == null || indices.IsNull())
                return picked;
            var cells = new List<object>();
            if (indices.IsArray)
            {
                for (int r = 0; r < indices.Rows; r++)
                    for (int c = 0; c < indices.Cols; c++)
                        cells.Add(indices.GetArrayCellValue(r, c));
            }
            else
            {
                cells.Add(indices.ScalarValue);
            }
            foreach (var cell in cells.OfType<double>())
            {
                var i = (int)cell;
                if (i < 0 || i >= allCols.Count)
                    throw new FunctionStatusException((int)ErrorCode.ExportDatabaseInvalidData, "Column index " + i + " is outside the column info");
                picked.Add(allCols[i]);
            }
            return picked;
        }

        /// <summary>
        /// Runs an action in a transaction of its own unless the connection already has one, and
        /// commits it when the action returns.
        /// </summary>
        private static ErrorCode InTransaction(ScopedDbConnection connection, Func<ErrorCode> action)
        {
            if (connection.Transaction != null)
                return action();
            using (connection.BeginTransaction())
            {
                var code = action();
                connection.Transaction.Commit();
                return code;
            }
        }

        private static ErrorCode ExportToDatabaseActual(IntPtr argsPtr, string dbType, string connectionStr, string tableName, ExpressionValue columnInfo, string operation,
            int rows, int cols, IntPtr rowReaderPtr, ExpressionValue inputColInds, ExpressionValue outputColInds, ExpressionValue keyColInds, ExpressionValue batchColInds,
            int batchRangeRows, int batchRangeCols, IntPtr batchRowReaderPtr, ExpressionValue result, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                if (!Enum.TryParse(operation, true, out DbOperation dbOperation))
                {
                    errorMsg = "Unknown operation " + operation;
                    return ErrorCode.ExportDatabaseInvalidData;
                }
                var connection = ConnectionProvider.GetConnection(dbType, connectionStr);
                var allCols = ReadColumnInfos(columnInfo, connection);
                var inputCols = PickColumns(allCols, inputColInds);
                var outputCols = PickColumns(allCols, outputColInds);
                var keyCols = PickColumns(allCols, keyColInds);
                var batchCols = PickColumns(allCols, batchColInds);

                string message = "";
                var code = InTransaction(connection, () => connection.Type == DatabaseType.PostgreSql
                    ? ExportToPostgreSQLDb(argsPtr, tableName, rows, cols, rowReaderPtr, dbOperation, inputCols, outputCols, keyCols, batchCols, allCols,
                        batchRangeRows, batchRangeCols, batchRowReaderPtr, result, connection, out message)
                    : ExportToOtherSQLDb(argsPtr, tableName, rows, cols, rowReaderPtr, dbOperation, inputCols, outputCols, keyCols, batchCols, allCols,
                        batchRangeRows, batchRangeCols, batchRowReaderPtr, result, connection, out message));
                errorMsg = message;
                return code;
            }
            catch (FunctionStatusException ex)
            {
                errorMsg = ex.Message;
                return ErrorCode.ExportDatabaseInvalidData;
            }
            catch (Exception ex) when (!(ex is NativeException))
            {
                if (IsCanceled(ex))
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                errorMsg = ex.Message;
                Logger.LogException(LogSeverity.Info, ex, "Error exporting to database");
                return ErrorCode.ExportDatabaseException;
            }
        }

        /// <summary>
        /// Deletes the rows whose key columns match the rows of the range, or, given a query, runs
        /// that query with its parameters.
        /// </summary>
        private static ErrorCode DeleteRowsFromTableActual(IntPtr argsPtr, string dbType, string connectionStr, string tableName, ExpressionValue columnInfo,
            ExpressionValue keyColInds, ExpressionValue outputColInds, string query, ExpressionValue parameterValues, ExpressionValue parameterNames,
            ExpressionValue rangeValue, IntPtr rowReaderPtr, ExpressionValue result, out string errorMsg)
        {
            errorMsg = "";
            try
            {
                if (!string.IsNullOrEmpty(query))
                {
                    return QueryDatabaseActual(argsPtr, dbType, connectionStr, "Query", query, parameterValues, parameterNames, IntPtr.Zero, IntPtr.Zero, false, result, out errorMsg)
                        ? ErrorCode.Success : ErrorCode.DeleteRowsException;
                }
                var connection = ConnectionProvider.GetConnection(dbType, connectionStr);
                var allCols = ReadColumnInfos(columnInfo, connection);
                var keyCols = PickColumns(allCols, keyColInds);
                var outputCols = PickColumns(allCols, outputColInds);
                int rows = rangeValue.IsArray ? rangeValue.Rows : 1;
                int cols = rangeValue.IsArray ? rangeValue.Cols : 1;

                string message = "";
                var code = InTransaction(connection, () => DeleteRowsFromDBTable(argsPtr, tableName, keyCols, allCols, outputCols, rows, cols, rowReaderPtr, result, connection, out message));
                errorMsg = message;
                return code;
            }
            catch (Exception ex) when (!(ex is NativeException))
            {
                if (IsCanceled(ex))
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                errorMsg = ex.Message;
                Logger.LogException(LogSeverity.Info, ex, "Error deleting rows from table");
                return ErrorCode.DeleteRowsException;
            }
        }

        #endregion

        #region DataFromDBF

        /// <summary>
        /// Reads a dBASE file through the OLE DB provider ExportToDbf writes with: a header row of
        /// field names, then the records. The spec range, when given, names the fields to read.
        /// </summary>
        public static ErrorCode GetDataFromDbf(IntPtr argsPtr, string filePath, IntPtr specRange, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out errorCode, () =>
            {
                var result = new ExpressionValue(resultPtr);
                if (!File.Exists(filePath))
                {
                    result.SetScalarValue(ErrorType.NA.ToErrorWrapper());
                    throw new FunctionStatusException(-110001, "DBF file does not exist");
                }

                var fields = new List<string>();
                if (specRange != IntPtr.Zero)
                {
                    var spec = new ExpressionValue(specRange);
                    if (spec.IsArray)
                    {
                        for (int r = 0; r < spec.Rows; r++)
                            for (int c = 0; c < spec.Cols; c++)
                                fields.Add(CellValueFormatter.CellValueToStr(spec.GetArrayCellValue(r, c)));
                    }
                    else if (!spec.IsNull())
                    {
                        fields.Add(CellValueFormatter.CellValueToStr(spec.ScalarValue));
                    }
                    fields.RemoveAll(string.IsNullOrEmpty);
                    if (fields.Any(f => f.IndexOf('[') >= 0 || f.IndexOf(']') >= 0))
                        throw new FunctionStatusException(-110002, "Column name must not contain square bracket(s)");
                }

                string provider = GetProviderForDbf();
                if (provider == null)
                    throw new FunctionStatusException(-110003, "Either Microsoft.ACE.OLEDB or Microsoft.Jet.OLEDB provider must be installed.");

                string connectionString = "Provider=" + provider + ";" +
                               "Data Source=" + Path.GetDirectoryName(Path.GetFullPath(filePath)) + ";" +
                               "Extended Properties=dBASE IV";
                string select = "SELECT " + (fields.Count == 0 ? "*" : string.Join(", ", fields.Select(f => "[" + f + "]"))) +
                                " FROM [" + Path.GetFileNameWithoutExtension(filePath) + "]";
                using (var conn = new OleDbConnection(connectionString))
                using (var cmd = conn.CreateCommand())
                using (ConnectionProvider.UseCommand(cmd))
                {
                    try
                    {
                        PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                        conn.Open();
                    }
                    catch (OleDbException ex)
                    {
                        throw new FunctionStatusException(-110004, "File may not be a dbf file or may be corrupt: " + ex.Message);
                    }
                    cmd.CommandText = select;
                    try
                    {
                        using (var reader = cmd.ExecuteReader())
                        {
                            GetDataFromDataBase(reader, true, result, argsPtr);
                        }
                    }
                    catch (OleDbException ex) when (fields.Count > 0)
                    {
                        throw new FunctionStatusException(-110005, "Spec range contains invalid column name(s): " + ex.Message);
                    }
                    catch (OleDbException ex)
                    {
                        throw new FunctionStatusException(-110006, "Error reading DBF File: " + ex.Message);
                    }
                }
            });
        }

        #endregion
    }
}
