/*
 * Deletes rows from a database table by key, turns HTML into a two-dimensional result, and reads
 * Excel number formats for native callers. DeleteRowsFromDBTable loads the caller's key rows into
 * a temp table that has an extra row-index column. It then runs one joined DELETE and uses the row
 * indexes it returns to mark each input row DELETE or NONE. QueryHtmlFile builds a CsQuery
 * document from a path or from raw markup, hands it to WebParser and copies one table into the
 * result. OpenExcelPackage keeps an ExcelPackage alive behind a GCHandle pointer that
 * GetFormatToApply reads and CloseExcelPackage frees, so calls must come in that order.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
using System.Data.Common;
using System.Reflection;
using System.Data;
using System.Runtime.InteropServices;
using OfficeOpenXml;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Builds a DELETE whose WHERE clause ANDs one null-tolerant equality test per batch
        /// column. It adds one empty parameter per column, in column order, and the caller fills
        /// their values before executing. The builder's numbered parameter helpers are protected
        /// members of DbCommandBuilder, so they are reached by reflection with non-public binding
        /// flags.
        /// </summary>
        internal static DbCommand CreateDeleteCommand(DbCommandBuilder builder, ScopedDbConnection connection, string tableName, IList<string> batchColumns)
        {

            // The int parameter type is given because DbCommandBuilder also has a public
            // GetParameterName(string) overload, and a lookup by name alone would be ambiguous.
            var getParameterNameMethod = builder.GetType().GetMethod("GetParameterName",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(int) }, null);

            var getParameterPlaceholderMethod = builder.GetType().GetMethod("GetParameterPlaceholder",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            var command = connection.CreateCommand();
            // A timeout of 0 lets the command run without a time limit.
            command.CommandTimeout = 0;
            // The command must join the connection's open transaction, or providers such as
            // SqlClient reject it.
            command.Transaction = connection.Transaction;
            command.CommandText = "delete from " + tableName + ' '
                + "where " + string.Join(" AND ",
                batchColumns.Select((colName, i) =>
                {
                    // Parameters are numbered from 1, so columns [A, B] get the names and
                    // placeholders for 1 and 2.
                    var pName = getParameterNameMethod.Invoke(builder, new object[] { i + 1 });
                    var pHolder = getParameterPlaceholderMethod.Invoke(builder, new object[] { i + 1 });

                    // The parameter is added with no value; its position in Parameters matches the
                    // column's position in batchColumns.
                    var pVal = command.CreateParameter();
                    pVal.ParameterName = (string)pName;

                    command.Parameters.Add(pVal);

                    var escapedName = builder.QuoteIdentifier(colName);
                    // With a SQL Server builder, column Id at index 0 gives ([Id] = @p1 or (@p1 is
                    // null and [Id] is null)). The null branch lets a null key value match a null
                    // column, which plain = never does.
                    return string.Format("({0} = {1} or ({2} is null and {3} is null))", escapedName, pHolder, pHolder, escapedName);
                }));

            return command;
        }

        /// <summary>
        /// Returns a rows × (1 + outputCols.Count) array in result. Column 0 holds DELETE or NONE
        /// for each input row, and the other columns hold the deleted row's outputCols values or
        /// CellNotFound. A bulk-copy failure that CheckTypesOfInputValues traces to a bad input
        /// value is returned as its error code.
        /// </summary>
        private static ErrorCode DeleteRowsFromDBTable(IntPtr argsPtr, string table, List<DbColumnInfo> keyCols, List<DbColumnInfo> allCols, List<DbColumnInfo> outputCols, int rows, int cols, IntPtr rowReaderPtr, ExpressionValue result, ScopedDbConnection connection, out string errorMsg)
        {
            errorMsg = "";
            var transaction = connection.Transaction;

            // SQL Server needs the # prefix to make the table session-local; on other databases
            // the plain name is used.
            var tempTableName = transaction is System.Data.SqlClient.SqlTransaction ?
                "#Temp" :
                "Temp__";

            // This column carries each input row's index, so the rows the DELETE returns can be
            // mapped back to result rows. The name contains dots and must be escaped wherever it
            // appears in SQL.
            var uidColName = "sk..uid";
            var escapedUidColName = EscapeIdentifier(uidColName);

            GetColumnCollation(argsPtr, table, keyCols, connection.Connection, transaction);

            // create a temp table with columns from keys
            var tempKeysCols = new List<DbColumnInfo>() { new DbColumnInfo(uidColName, "int") };
            // The temp table columns are the uid column first, then the key columns in keyCols
            // order; the bulk copies receive escapedUidColName alongside this list.
            tempKeysCols.AddRange(keyCols);
            CreateTempTable(argsPtr, tempTableName, tempKeysCols, connection);

            // With zero rows nothing is copied, the DELETE joins an empty temp table, and result
            // becomes an empty array.
            if (rows > 0)
            {
                try
                {
                    // The bulk-copy path is chosen by connection.Type, while the temp table name
                    // and the SQL dialect are chosen by the transaction's type.
                    if (connection.Type == DatabaseType.Microsoft)
                    {
                        BulkCopySQLServer(argsPtr, tempTableName, connection, keyCols, rows, cols, rowReaderPtr, escapedUidColName);
                    }
                    else
                    {
                        BulkCopyPostgreSql(argsPtr, tempTableName, connection, keyCols, rows, cols, rowReaderPtr, escapedUidColName);
                    }
                }
                catch (Exception bulkCopyException) when (!(bulkCopyException is NativeException))
                {
                    // Maps each key column's base type to the provider's type, so
                    // CheckTypesOfInputValues can find which input value failed the bulk copy.
                    var keyColsBaseTypes = transaction is System.Data.SqlClient.SqlTransaction ?
                        keyCols.Select(info => MapSQLServerDbType(info.BaseType)).ToArray() :
                        keyCols.Select(info => MapPostgreDbType(pgDbTypes[info.BaseType])).ToArray();

                    // Bulk copy failed, wrong types were provided in the input
                    ErrorCode errCode = CheckTypesOfInputValues(argsPtr, bulkCopyException, rows, cols, rowReaderPtr, keyCols, keyColsBaseTypes, result, ref errorMsg);
                    if (errCode != ErrorCode.Success)
                    {
                        // A non-success code means an offending input value was found and
                        // reported, so the method returns without deleting anything.
                        return errCode;
                    }

                    // When no bad input value explains the failure, the original exception is
                    // rethrown. A NativeException is not caught at all.
                    throw;
                }
            }

            // create the delete command
            var joinCondition = string.Join(" AND ", keyCols.Select(info => "dst." + info.EscapedName + " = src." + info.EscapedName));

            string deleteQuery;
            // Both dialects return the uid column first and then the outputCols values, so field 0
            // is always the input row index.
            if (transaction is System.Data.SqlClient.SqlTransaction)
            {
                deleteQuery =
                    "\r\nDELETE dst\r\n" +
                    "OUTPUT src." + escapedUidColName + string.Join("", outputCols.Select(c => ", deleted." + c.EscapedName)) + "\r\n" +
                    "FROM " + tempTableName + " as src INNER JOIN " + table + " as dst ON " + joinCondition + ";";
            }
            else
            {
                // PostgreSQL has no OUTPUT clause, so it uses DELETE ... USING ... RETURNING and
                // reads the deleted values through the dst alias.
                deleteQuery =
                    "\r\ndelete from " + table + " as dst\r\n" +
                    "using " + tempTableName + " as src\r\n" +
                    "where " + joinCondition + "\r\n" +
                    "returning src." + escapedUidColName + string.Join("", outputCols.Select(c => ", dst." + c.EscapedName)) + ";\r\n";
            }

            using (var deleteResult = ExecuteSqlQuery(deleteQuery, argsPtr, transaction.Connection, transaction))
            {
                // Cancellation and progress are checked after the DELETE has run and before its
                // rows are read.
                PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                IDataReader reader = deleteResult.Reader;

                var fieldsToReturn = reader.FieldCount;
                // FieldCount is 1 + outputCols.Count, which matches the columns the NONE loop
                // below fills.
                result.ConvertToArray(rows, fieldsToReturn, false, false);

                while (reader.Read())
                {
                    // Get uid col
                    object val = CellValueFromDatabaseValue(reader, 0);
                    // The uid comes back boxed as a double, so it is unboxed to double before
                    // narrowing; 3.0 addresses result row 3. If one key matches several table
                    // rows, each one writes the same result row and the last row read stays.
                    int rowIndex = (int)(double)val;
                    result.SetArrayCellValue(rowIndex, 0, "DELETE");
                    // get the rest of the return cols
                    for (int k = 1; k < fieldsToReturn; k++)
                    {
                        val = CellValueFromDatabaseValue(reader, k);
                        result.SetArrayCellValue(rowIndex, k, val);
                    }
                }
            }

            for (int rowIdx = 0; rowIdx < rows; rowIdx++)
            {
                // A null status cell means no table row matched this input row's key.
                if(result.GetArrayCellValue(rowIdx, 0) == null)
                {
                    result.SetArrayCellValue(rowIdx, 0, "NONE");
                    // Columns 1 to outputCols.Count are the positions the deleted values would
                    // have filled.
                    for(int currentColumnNumber = 1; currentColumnNumber <= outputCols.Count; currentColumnNumber++)
                    {
                        result.SetArrayCellValue(rowIdx, currentColumnNumber, ErrorTypeMethods.ToErrorWrapper(ErrorType.CellNotFound));
                    }
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// A single pattern argument becomes a one-element list; a sequence yields one string array
        /// per item.
        /// </summary>
        private static IEnumerable<string[,]> GetPatterns(IntPtr patternPtr)
        {
            ExpressionValue arg = new ExpressionValue(patternPtr);
            if (arg.Sequence == null)
            {
                return new[] { arg.GetStringArray() };
            }
            else
            {
                return arg.Sequence.Select(v => v.GetStringArray()).ToArray();
            }
        }

        /// <summary>
        /// An absolute URI, which includes a plain Windows path such as c:\test.html, is read as a
        /// file through the native path resolver. Any other text is parsed as HTML markup. isFile
        /// reports which branch was taken.
        /// </summary>
        private static CsQuery.CQ CreateCsQueryObject(IntPtr argsPtr, string fileLocation, out bool isFile)
        {
            Uri fileUri;
            if (Uri.TryCreate(fileLocation, UriKind.Absolute, out fileUri))
            {
                isFile = true;
                //CsQuery won't read the file if the location is absolute file path using a slash,rather than backslash, between drive and directory
                //e.x: file:///c:/test.html -> this wouldn't read the file
                //   : file:///c:\test.html -> while this would
                string fileName = PrilaNexNative._resolveFilePath(argsPtr, fileLocation, FileAccessPurpose.Read);

                FileStream fs = null;
                try
                {
                    // FileShare.ReadWrite allows the file to be read while another process still
                    // has it open for writing.
                    fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    // The document is built from the stream before the finally block disposes it.
                    return CsQuery.CQ.Create(fs);
                }
                catch (FileNotFoundException)
                {
                    // Only a missing file is mapped to a status code; other I/O errors propagate
                    // to the caller's Execute.
                    throw new FunctionStatusException((int)HtmlParsingErrors.FileDoesntExist, "The " + StructuredMessage.FilePath(fileLocation) + " does not exist");
                }
                finally
                {
                    if (fs != null)
                    {
                        fs.Dispose();
                    }
                }
            }
            else
            {
                isFile = false;
                try
                {
                    return CsQuery.CQ.Create(fileLocation);
                }
                catch
                {
                    // Any failure to parse the markup becomes the HtmlFileIsInvalid status.
                    throw new FunctionStatusException((int)HtmlParsingErrors.HtmlFileIsInvalid, "The input to DataFromHtml is not valid html");
                }
            }
        }

        /// <summary>
        /// Execute turns exceptions from the lambda into the returned code, error message and
        /// status. isFile is taken from the local flag after Execute, so it shows which branch was
        /// chosen even if parsing failed later.
        /// </summary>
        public static ErrorCode QueryHtmlFile(IntPtr argsPtr, string fileLocation, out int isFile, int width, string selector, IntPtr patternPtr, int tableNumber, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            int localErrorCode = (int) ExactErrorCode.Success;
            string error = null;
            ExpressionValue result = new ExpressionValue(resultPtr);
            statusCode = 0;
            bool file = false;

            ErrorCode retValue = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                CsQuery.CQ cq = CreateCsQueryObject(argsPtr, fileLocation, out file);
                var patterns = GetPatterns(patternPtr);
                ParseHtml(resultPtr, width, selector, tableNumber, patterns, cq, out localErrorCode, out error);
            });
            isFile = file ? 1 : 0;

            // ParseHtml reports soft failures through error rather than by throwing, so their
            // message is marshaled here only when Execute itself succeeded.
            if (retValue == ErrorCode.Success && error != null)
            {
                StringMarshaler.SendToNative(error, out errorMsgPtr, out errorMsgLength);
            }

            // A failure Execute caught keeps the status it set; otherwise the parse status is given.
            if (statusCode == 0)
                statusCode = localErrorCode;

            return retValue;
        }

        /// <summary>
        /// On an invalid selector or mixed element types, or when no table is found, it writes one
        /// scalar error value and sets errorCode and error. Otherwise it fills a rows × cols string
        /// array and leaves errorCode as Success.
        /// </summary>
        private static void ParseHtml(IntPtr resultPtr, int width, string selector, int tableNumber, IEnumerable<string[,]> patterns, CsQuery.CQ cq, out int errorCode, out string error)
        {
            error = null;
            errorCode = (int) ExactErrorCode.Success;
            ExpressionValue result = new ExpressionValue(resultPtr);
            var parser = new WebParser(cq, selector, patterns);

            switch (parser.parserResult())
            {
                case (WebParser.WebParserResult.RootIsInvalid):
                    errorCode = (int)HtmlParsingErrors.RootSelecterIsInvalid;
                    error = "Root selector is invalid";
                    result.SetScalarValue(ErrorType.InvalidDataRef.ToErrorWrapper());
                    return;
                case (WebParser.WebParserResult.SelectorIsInvalid):
                    errorCode = (int)HtmlParsingErrors.ColumnSelectorIsInvalid;
                    error = "Column selectors are invalid";
                    result.SetScalarValue(ErrorType.InvalidDataRef.ToErrorWrapper());
                    return;
                case (WebParser.WebParserResult.DifferentTypeElementsError):
                    errorCode = (int)HtmlParsingErrors.DifferentTypeElementsError;
                    error = "Queried elements are not of same type";
                    result.SetScalarValue(ErrorType.InvalidDataRef.ToErrorWrapper());
                    return;
            }

            // tableNumber is 1-based from the caller; GetTable takes a 0-based index. The list
            // holds the table's rows.
            List<List<WebParser.TableCell>> tables = parser.GetTable(tableNumber - 1);
            if (tables.Count == 0)
            {
                errorCode = (int)HtmlParsingErrors.TablesNotFound;
                error = "File doesn't contain tables satisfying the given constraints";
                result.SetScalarValue(ErrorType.NA.ToErrorWrapper());
                return;
            }

            var rows = tables.Count;
            // A positive width fixes the column count and cuts longer rows. Otherwise the widest
            // row decides: rows of 2 and 3 cells with width 0 give 3 columns.
            var cols = (width > 0) ? width : tables.Max(r => r.Count);

            result.ConvertToArray(rows, cols, false, false);

            for (int row = 0; row < rows; row++)
            {
                var thisRow = tables[row];
                for (int col = 0; col < cols; col++)
                {
                    // Cells past the end of a short row, and cells whose Value is null, are
                    // written as empty strings.
                    result.SetArrayCellValue(row, col, thisRow.ElementAtOrDefault(col)?.Value ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns null for "General". Otherwise it drops bracketed parts, removes _ ( ) * " ? and
        /// whitespace, and keeps the text before the first ';'. For example
        /// "[Red]#,##0.00_);(#,##0.00)" becomes "#,##0.00;#,##0.00" and then "#,##0.00".
        /// </summary>
        public static string SimplifyFormat(string localFormat)
        {
            string occFormat = null;

            if (localFormat != "General") // check is done to handle Unknown format
            {
                // remove [] characters
                occFormat = Regex.Replace(localFormat, @"\[.*?\]", "");
                // ignore characters: _ ( ) * " ?
                occFormat = Regex.Replace(occFormat, @"_|\(|\)|\*|\""|\s|\?", "");
                // take only the first part, ignore conditional part after ;
                occFormat = Regex.Match(occFormat, @"^([^;]*)").Groups[0].Value;
            }

            return occFormat;
        }

        /// <summary>
        /// Fills result with the simplified number format of each cell in area. An area with zero
        /// rows or columns returns before result is touched.
        /// </summary>
        public static ErrorCode GetFormatToApply(IntPtr argsPtr, Area area, string sheetName, IntPtr packagePtr, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                if (area.Rows == 0 || area.Cols == 0)
                {
                    return;
                }

                // packagePtr must come from OpenExcelPackage and must not yet have been passed to
                // CloseExcelPackage.
                var excelPackage = (ExcelPackage)GCHandle.FromIntPtr(packagePtr).Target;
                ExcelWorksheet ws = excelPackage.Workbook.Worksheets[sheetName];

                var result = new ExpressionValue(resultPtr);
                result.ConvertToArray(area.Rows, area.Cols, false, false);

                ExcelRange curCell;
                // Area is 0-based and EPPlus cells are 1-based, so StartRow 0 and StartCol 2
                // address row 1, column 3 (C1).
                int excelStartRow = area.StartRow + 1;
                int excelStartCol = area.StartCol + 1;

                for (int row = 0; row < area.Rows; row++)
                {
                    for (int col = 0; col < area.Cols; col++)
                    {
                        curCell = ws.Cells[excelStartRow + row, excelStartCol + col];
                        result.SetArrayCellValue(row, col, SimplifyFormat(curCell.Style.Numberformat.Format));
                    }
                }
            }, argsPtr);
        }

        public static ErrorCode OpenExcelPackage(string workbookPath, out IntPtr packagePtr)
        {
            IntPtr resPtr = default(IntPtr);
            ErrorCode err = Execute(() =>
            {
                // The GCHandle keeps the package reachable while only its pointer is held on the
                // native side. It is built from the workbook file and the value of
                // _getTempDataPath.
                GCHandle handle = GCHandle.Alloc(new ExcelPackage(new FileInfo(workbookPath), PrilaNexNative._getTempDataPath()));
                resPtr = GCHandle.ToIntPtr(handle);
            }, IntPtr.Zero);

            // If Execute caught a failure, resPtr was never assigned and the caller gets
            // IntPtr.Zero.
            packagePtr = resPtr;
            return err;
        }

        public static ErrorCode CloseExcelPackage(IntPtr packagePtr)
        {
            Execute(() =>
            {
                // Target is read before Free, because the handle is invalid once freed; the
                // package is disposed after that.
                GCHandle packageHandle = GCHandle.FromIntPtr(packagePtr);
                ExcelPackage package = (ExcelPackage)packageHandle.Target;
                packageHandle.Free();
                if (package != null)
                {
                    package.Dispose();
                }
            }, IntPtr.Zero);

            return ErrorCode.Success;
        }
    }
}
