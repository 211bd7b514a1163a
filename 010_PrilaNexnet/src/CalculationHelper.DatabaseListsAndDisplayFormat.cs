/*
 * Provides the Excel-side helpers the calculation engine calls. A native entry point reads a block
 * from a workbook file, first swapping an open workbook with unsaved changes for a temporary saved
 * copy that is cached in openBooksToTempFile. Other helpers trim worksheets, list logged file
 * inputs and outputs on a hidden sheet, and query database catalogs for quoted table, procedure
 * and database names. The formatting accessors try Range.DisplayFormat and, after its first
 * failure, use the plain Range properties; the shared hasDisplayFormat flag records that failure
 * for all of them. Database listings open a connection through DataFunctions.ConnectionProvider,
 * dispose it after the query, and mostly report failures through errorMsg.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Office = Microsoft.Office.Core;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        /// <summary>
        /// Wraps DataFunctions.GetDataFromExcelBlock for native callers and maps exceptions to
        /// ErrorCode values. A NativeException returns ErrorCode.NativeException without logging.
        /// Any other exception is logged and returns ErrorCode.UnknownException.
        /// </summary>
        public static ErrorCode GetDataFromExcelBlockAddin(IntPtr argsPtr, string filePath, IntPtr sheetIndexOrNamePtr, IntPtr blockValuePtr, IntPtr anchorValuePtr, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            // The out values are set before the try, so they are defined even when an exception
            // occurs before DataFunctions assigns them.
            statusCode = 0;
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                // If the path names an open workbook with unsaved changes, the read is redirected
                // to a saved copy, so it sees the workbook's current contents.
                filePath = FixupStaleWorkbook(filePath);
                return DataFunctions.GetDataFromExcelBlock(argsPtr, filePath, sheetIndexOrNamePtr, blockValuePtr, anchorValuePtr, valuePtr, optionsPtr, headerType, isFirstFile, guessFileType, out errorMsgPtr, out errorMsgLength, out statusCode);
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Compares the path with every workbook open in this Excel instance, ignoring case. A
        /// saved match, or no match at all, returns the path unchanged. An unsaved match is written
        /// once to a temp file, and later calls reuse that copy through openBooksToTempFile.
        /// Example: an unsaved "C:\x\Book.xlsm" becomes "DataFromExcel_&lt;guid&gt;.xlsm" in the
        /// temp data folder.
        /// </summary>
        private static string FixupStaleWorkbook(string filePath)
        {
            var app = (Application)(ExcelDnaUtil.Application);
            foreach (Microsoft.Office.Interop.Excel.Workbook workbook in app.Workbooks)
            {
                if (CaseInsensitiveComparer.Equals(workbook.FullName, filePath))
                {
                    // The file on disk already matches the workbook in memory, so it can be read
                    // directly.
                    if (workbook.Saved)
                        return filePath;

                    // A copy already made for this path is reused rather than saved again.
                    if (openBooksToTempFile.ContainsKey(filePath))
                        return openBooksToTempFile[filePath];

                    // OK, so we need to save a copy of the open file so we have access to it:
                    var extension = DataFunctions.GetFileExtension(filePath);
                    // Without a recognisable extension, the copy is saved as .xlsx.
                    if (string.IsNullOrEmpty(extension)) extension = ".xlsx";
                    // The GUID keeps the copies of different workbooks from overwriting each
                    // other.
                    var tempPath = Path.Combine(PrilaNexNative._getTempDataPath(), "DataFromExcel_" + Guid.NewGuid().ToString() + extension);
                    workbook.SaveCopyAs(tempPath);

                    // CompleteCalculation deletes the copy at the end of the calculation.
                    openBooksToTempFile.Add(filePath, tempPath);
                    return tempPath;
                }
            }
            return filePath;
        }

        /// <summary>
        /// Returns ten RGB values in a fixed order: Light1, Dark1, Light2, Dark2, then Accent1 to
        /// Accent6. Each colour is identified by its array position, not by the value of the scheme
        /// index enum.
        /// </summary>
        public static int[] GetThemeColors(Microsoft.Office.Interop.Excel.Workbook book)
        {
            Office.ThemeColorScheme themeColorScheme = book.Theme.ThemeColorScheme;
            return new int[]{
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeLight1).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeDark1).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeLight2).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeDark2).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent1).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent2).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent3).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent4).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent5).RGB,
                themeColorScheme.Colors(Office.MsoThemeColorSchemeIndex.msoThemeAccent6).RGB
            };
        }
        /// <summary>
        /// Shrinks each sheet of the active workbook by deleting every row below, and every column
        /// to the right of, the last cell holding a constant or a formula. maxRow and maxCol are
        /// declared before the loop, so a later sheet's cut-off is never lower than an earlier
        /// sheet's.
        /// </summary>
        internal static void ReduceFileSize()
        {
            var app = (Application)(ExcelDnaUtil.Application);
            var book = app.ActiveWorkbook;
            // With no active workbook, nothing is changed.
            if (book == null) return;
            // Both start at 1. If no constants or formulas have been seen yet, deletion starts at
            // row 1 and column 1.
            int maxRow = 1;
            int maxCol = 1;
            foreach (Worksheet worksheet in book.Worksheets)
            {
                // Constants and formulas are collected separately, and a null result means that
                // kind of cell is skipped.
                Range range = SpecialCells(worksheet.UsedRange, XlCellType.xlCellTypeConstants);
                if (range != null)
                {
                    foreach (Range area in range.Areas)
                    {
                        // The value is one past the area's last row: an area at row 5 with 3 rows
                        // gives 8, so rows 8 onward are deleted.
                        maxRow = Math.Max(maxRow, area.Row + area.Rows.Count);
                        maxCol = Math.Max(maxCol, area.Column + area.Columns.Count);
                    }
                }
                range = SpecialCells(worksheet.UsedRange, XlCellType.xlCellTypeFormulas);
                if (range != null)
                {
                    foreach (Range area in range.Areas)
                    {
                        maxRow = Math.Max(maxRow, area.Row + area.Rows.Count);
                        maxCol = Math.Max(maxCol, area.Column + area.Columns.Count);
                    }
                }
                ((Range)worksheet.Cells[maxRow, 1]).Resize[worksheet.Cells.Rows.Count - maxRow + 1].EntireRow.Delete();
                ((Range)worksheet.Cells[1, maxCol]).Resize[Type.Missing, worksheet.Cells.Columns.Count - maxCol + 1].EntireColumn.Delete();
                range = worksheet.UsedRange;
            }
        }

        /// <summary>
        /// Writes a listing of the file inputs and outputs logged for the active workbook to a
        /// hidden sheet at the end of the workbook, creating the sheet if needed. Inputs use
        /// columns A to E and outputs use columns H to L, each with a header row. Any exception is
        /// logged and not rethrown.
        /// </summary>
        public static void AddIOSheet()
        {
            try
            {
                Worksheet trackSheet = null;
                var app = (Application)(ExcelDnaUtil.Application);
                Sheets allSheets = app.ActiveWorkbook.Worksheets;
                // The sheet name is "SK", then the character with code 0xAF, then "IO". It must
                // match exactly for an existing sheet to be found and reused.
                char invalidChar = (char)0xAF;
                string invalidChar2 = invalidChar.ToString();
                string newSheetNameIO = "SK" + invalidChar2 + "IO";
                bool alreadyExistenceIO = false;
                foreach (Worksheet ws in allSheets)
                {
                    if (ws.Name == newSheetNameIO)
                    {
                        alreadyExistenceIO = true;
                        trackSheet = ws;
                        break;
                    }

                }
                if (!alreadyExistenceIO)
                {
                    // A new sheet is placed after the current last sheet and hidden at once.
                    trackSheet = allSheets.Add(After: allSheets[allSheets.Count]);
                    trackSheet.Name = newSheetNameIO;
                    trackSheet.Visible = XlSheetVisibility.xlSheetHidden;
                }
                else
                {
                    // Clearing A:N removes the previous listing, so rows from an earlier, longer
                    // run do not remain.
                    trackSheet.Range["A:N"].Clear();
                }
                Range inputsStart = trackSheet.Cells[1, 1];
                Range outputsStart = trackSheet.Cells[1, 8];
                inputsStart.Value2 = "Inputs";
                inputsStart.Offset[0, 1].Value2 = " Primary Formula";
                inputsStart.Offset[0, 2].Value2 = "CellSheet";
                inputsStart.Offset[0, 3].Value2 = "Address";
                inputsStart.Offset[0, 4].Value2 = "Secondary Formula";
                outputsStart.Value2 = "Outputs";
                outputsStart.Offset[0, 1].Value2 = " Primary Formula";
                outputsStart.Offset[0, 2].Value2 = "CellSheet";
                outputsStart.Offset[0, 3].Value2 = "CellAddress";
                outputsStart.Offset[0, 4].Value2 = "Secondary Formula";
                // Logs are matched by the workbook's full path. If there is no log, the sheet
                // keeps only its headers.
                var log = allLogs.FirstOrDefault(l => l.WorkbookName == app.ActiveWorkbook.FullName);
                if (log != null)
                {
                    // Counters start at 1, so the first entry lands in row 2, just below the
                    // headers.
                    int inputRow = 1;
                    int outputRow = 1;
                    // Splitting with count 2 stops at the first occurrence of either separator.
                    // Only the part before it is written.
                    string[] header = new string[] { ".SK(", "," };
                    foreach (string key in log.FileIOLog.Keys)
                    {
                        List<FileIOEntry> fileIOEntries;
                        if (log.FileIOLog.TryGetValue(key, out fileIOEntries))
                        {
                            foreach (FileIOEntry ioEntry in fileIOEntries)
                            {
                                if (ioEntry.IsInput)
                                {
                                    // A single-argument Offset moves down rows in the block's
                                    // first column, where the file path goes.
                                    SetCellValue(inputsStart.Offset[inputRow], ioEntry.Path);
                                    // Example: "=A.SK(x,y)" splits at ".SK(" and writes "=A". A
                                    // formula containing neither separator is written whole.
                                    string[] formula = ioEntry.Formula.Split(header, count: 2, options: StringSplitOptions.None);
                                    SetCellValue(inputsStart.Offset[inputRow, 1], formula[0]);
                                    SetCellValue(inputsStart.Offset[inputRow, 2], ioEntry.CellSheet);
                                    SetCellValue(inputsStart.Offset[inputRow, 3], ioEntry.CellAddress);
                                    inputRow += 1;
                                }
                                else
                                {
                                    SetCellValue(outputsStart.Offset[outputRow], ioEntry.Path);
                                    string[] formula = ioEntry.Formula.Split(header, count: 2, options: StringSplitOptions.None);
                                    SetCellValue(outputsStart.Offset[outputRow, 1], formula[0]);
                                    SetCellValue(outputsStart.Offset[outputRow, 2], ioEntry.CellSheet);
                                    SetCellValue(outputsStart.Offset[outputRow, 3], ioEntry.CellAddress);
                                    outputRow += 1;
                                }
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
            }
        }

        /// <summary>
        /// Lists tables using ADO.NET schema metadata, returning them as quoted names, with the
        /// schema when known. An exception before the final AddRange leaves the list empty, with
        /// errorMsg set to the message.
        /// </summary>
        static List<string> GetTablesFromConnection(ScopedDbConnection connection, out string errorMsg)
        {
            DbConnection internalConnection = connection.Connection;
            List<string> tables = new List<string>();
            errorMsg = string.Empty;
            try
            {
                var metaTables = internalConnection.GetSchema();
                // Reads NumberOfIdentifierParts for the Tables collection. If that row is missing,
                // Convert.ToInt32(null) yields 0, and an empty list is returned.
                int identifierParts = Convert.ToInt32(metaTables.Rows.OfType<DataRow>().FirstOrDefault(r => StringUtils.EqualsI(r["CollectionName"] as string, "Tables"))?["NumberOfIdentifierParts"]);
                if (identifierParts == 0) return tables;

                metaTables = connection.Connection.GetSchema("Restrictions");
                // Takes the last two restrictions as the schema and name columns. For example, 3
                // identifier parts selects restrictions 2 and 3. Each uses its RestrictionDefault
                // if that is non-empty, otherwise its RestrictionName.
                string[] columnNames = (
                    from r in metaTables.Rows.OfType<DataRow>()
                    where StringUtils.EqualsI(r["CollectionName"] as string, "Tables") && (Convert.ToInt32(r["RestrictionNumber"]) == identifierParts - 1 || Convert.ToInt32(r["RestrictionNumber"]) == identifierParts)
                    select r["RestrictionDefault"] as string is string temp && temp != "" ? temp : r["RestrictionName"] as string
                ).ToArray();

                metaTables = connection.Connection.GetSchema("Tables");
                // If a derived column is absent, the common TABLE_SCHEMA/TABLE_NAME pair is tried.
                // With a single identifier part, only TABLE_NAME is tried.
                if (columnNames.Any(n => !metaTables.Columns.Contains(n)))
                {
                    if (identifierParts > 1) columnNames = new string[] { "TABLE_SCHEMA", "TABLE_NAME" };
                    else columnNames = new string[] { "TABLE_NAME" };
                }
                // The ODBC-style TABLE_SCHEM spelling is the last fallback. If columns are still
                // missing, the result is empty.
                if (columnNames.Any(n => !metaTables.Columns.Contains(n)) && identifierParts > 1)
                {
                    columnNames = new string[] { "TABLE_SCHEM", "TABLE_NAME" };
                }
                if (columnNames.Any(n => !metaTables.Columns.Contains(n))) return tables;

                var results = new List<(string Schema, string Table)>();
                // With a single column, the value read as schema is actually the table name, and
                // the else-if stores it as the table. Rows where both values are empty are
                // dropped.
                foreach (DataRow r in metaTables.Rows)
                {
                    var schema = r[columnNames[0]] as string;
                    var table = columnNames.Length > 1 ? r[columnNames[1]] as string : null;
                    if (string.IsNullOrEmpty(schema))
                    {
                        if (!string.IsNullOrEmpty(table)) results.Add((Schema: null, Table: table));
                    }
                    else if (string.IsNullOrEmpty(table)) results.Add((Schema: null, Table: schema));
                    else results.Add((Schema: schema, Table: table));
                }
                var toAdd = results.AsEnumerable();
                if (connection.Type == DatabaseType.Oracle)
                {
                    // Synonyms are queried only when the provider factory is the expected Oracle
                    // client class.
                    if (StringUtils.EqualsI(connection.Factory.GetType().Name, DatabaseConnectorInfo.Oracle.FactoryClassName))
                    {
                        DbCommand synonymsCommand = internalConnection.CreateCommand();
                        // The owner filter is built from oracleSystemOwners. For example, if the
                        // list held A and B, the clause would read "not in ('A','B')".
                        synonymsCommand.CommandText = "select OWNER, SYNONYM_NAME from ALL_SYNONYMS where TABLE_OWNER not in (" + string.Join(",", oracleSystemOwners.Select(o => "'" + o + "'")) + ")";
                        using (DbDataReader r = synonymsCommand.ExecuteReader())
                        {
                            while (r.Read())
                                results.Add((r.GetString(0), r.GetString(1)));
                        }
                    }
                    // For Oracle, entries without a schema, and entries owned by a system owner,
                    // are dropped.
                    toAdd = results.Where(t => t.Schema != null && !oracleSystemOwners.Contains(t.Schema));
                }
                // Output has the form "schema"."table", or just "table" when the schema is null.
                tables.AddRange(toAdd.Select(t => t.Schema == null ? StringUtils.AsQuoted(t.Table) : (StringUtils.AsQuoted(t.Schema) + "." + StringUtils.AsQuoted(t.Table))));
            }
            catch (Exception ex)
            { errorMsg = ex.Message; }
            return tables;
        }

        /// <summary>
        /// Lists stored procedures from the Procedures schema collection, as quoted names with the
        /// schema prefixed when it is present. An exception partway keeps the names gathered so far
        /// and sets errorMsg.
        /// </summary>
        static List<string> GetProceduresFromConnection(ScopedDbConnection connection, out string errorMsg)
        {
            DbConnection internalConnection = connection.Connection;
            List<string> tables = new List<string>();
            errorMsg = string.Empty;
            // SqlClient, OleDb and Postgres have a PROCEDURE_SCHEMA column
            // OdbcConnection has a PROCEDURE_SCHEM rather than PROCEDURE_SCHEMA
            // ALL THE REST have a ROUTINE_SCHEMA. ALL THE REST are MySql, Oracle
            var schemaColumn = internalConnection is OdbcConnection ? "PROCEDURE_SCHEM" : (internalConnection is OleDbConnection || connection.Type == DatabaseType.Postgres ? "PROCEDURE_SCHEMA" : "ROUTINE_SCHEMA");
            // ODBC, OleDb and Postgres use PROCEDURE_NAME; the others use ROUTINE_NAME, matching
            // the schema column chosen above.
            var tableColumn = internalConnection is OdbcConnection ? "PROCEDURE_NAME" : (internalConnection is OleDbConnection || connection.Type == DatabaseType.Postgres ? "PROCEDURE_NAME" : "ROUTINE_NAME");
            try
            {
                System.Data.DataTable metaTable = internalConnection.GetSchema("Procedures");
                foreach (DataRow row in metaTable.Rows)
                {
                    var fullName = "";
                    // A null or empty schema yields just the quoted procedure name, with no
                    // leading dot.
                    if (!row.IsNull(schemaColumn) && (string)row[schemaColumn] != "")
                        fullName += StringUtils.AsQuoted((string)row[schemaColumn]) + ".";
                    fullName += StringUtils.AsQuoted((string)row[tableColumn]);
                    tables.Add(fullName);
                }
            }
            catch (Exception ex)
            { errorMsg = ex.Message; }
            return tables;
        }

        /// <summary>
        /// Returns null when the connection cannot be made. It returns a possibly empty list, with
        /// errorMsg set, when the connection works but the listing fails.
        /// </summary>
        public static List<string> GetTablesFromDatabase(string connectionType, string connectionStr, out string errorMsg, bool isProcedure = false)
        {
            errorMsg = String.Empty;
            try
            {
                using (var connection = DataFunctions.ConnectionProvider.GetConnection(connectionType, connectionStr, false))
                {
                    // The connection is disposed by the using block once the listing returns.
                    return isProcedure ? GetProceduresFromConnection(connection, out errorMsg) : GetTablesFromConnection(connection, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Lists SQL Server tables that contain every requested column. Each entry of Columns is a
        /// {name, data type} pair. Returns null if the connection fails, and the list gathered so
        /// far, with errorMsg set, if the query fails.
        /// </summary>
        public static List<string> GetTablesFromDatabase(string connectionType, string connectionStr, List<string[]> Columns, out string errorMsg)
        {
            errorMsg = String.Empty;
            try
            {
                using (var connection = DataFunctions.ConnectionProvider.GetConnection(connectionType, connectionStr, false))
                {
                    List<string> tables = new List<string>();
                    errorMsg = String.Empty;
                    try
                    {
                        var sql = "select s.name 'Schema', t.name 'Table' from sys.schemas s inner join sys.tables t on s.schema_id = t.schema_id ";
                        // Each required column adds another INFORMATION_SCHEMA.COLUMNS join,
                        // aliased a, b, c and so on, with the letter advanced per entry.
                        var table = 'a';
                        var parameters = new List<System.Data.SqlClient.SqlParameter>();
                        int index = 0;
                        foreach (string[] col in Columns)
                        {
                            // Example: two pairs produce joins aliased a and b, bound to
                            // @col0/@type0 and @col1/@type1. Because the joins are inner, a table
                            // must match every pair.
                            sql += string.Format(" inner join INFORMATION_SCHEMA.COLUMNS {0} on {1}.COLUMN_NAME = {2} and {3}.DATA_TYPE = {4} and {5}.TABLE_NAME = t.name and {6}.TABLE_SCHEMA = s.name",
                                table, table, "@col" + index, table, "@type" + index, table, table);
                            // Names and types are passed as parameters rather than placed in the
                            // SQL text. A null element becomes an empty string.
                            parameters.Add(new System.Data.SqlClient.SqlParameter("@col" + index, col[0] ?? ""));
                            parameters.Add(new System.Data.SqlClient.SqlParameter("@type" + index, col[1] ?? ""));
                            table++;
                            index++;
                        }
                        var command = connection.CreateCommand() as System.Data.SqlClient.SqlCommand;
                        command.CommandText = sql;
                        command.Parameters.AddRange(parameters.ToArray());
                        using (DataFunctions.ConnectionProvider.UseCommand(command))
                        {
                            // A timeout of 0 lets the query run without a time limit.
                            command.CommandTimeout = 0;
                            var da = new System.Data.SqlClient.SqlDataAdapter(command);
                            var results = new DataSet();
                            da.Fill(results);

                            // The first result table holds the Schema and Table columns named in
                            // the select.
                            foreach (DataRow row in results.Tables[0].Rows)
                            {
                                var fullName = "";
                                var schemaColumn = "Schema";
                                if (!row.IsNull(schemaColumn) && (string)row[schemaColumn] != "")
                                    fullName += StringUtils.AsQuoted((string)row[schemaColumn]) + ".";
                                fullName += StringUtils.AsQuoted((string)row["Table"]);
                                tables.Add(fullName);
                            }
                        }
                    }
                    catch (NativeException)
                    {
                        // A NativeException is passed to NativeException._handle. If that returns,
                        // the list gathered so far is returned.
                        NativeException._handle();
                    }
                    catch (Exception ex)
                    { errorMsg = ex.Message; }

                    return tables;
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        static List<string> GetDatabasesFromConnection(DbConnection connection, out string errorMsg)
        {
            List<string> databases = new List<string>();
            errorMsg = String.Empty;
            try
            {
                // Reads the provider's "Databases" schema collection. A provider without that
                // collection or the database_name column ends in errorMsg and an empty list.
                var tables = connection.GetSchema("Databases");
                foreach (DataRow row in tables.Rows)
                {
                    string value = (string)row["database_name"];
                    databases.Add(value);
                }
            }
            catch (Exception ex)
            { errorMsg = ex.Message; }
            return databases;
        }

        /// <summary>
        /// Returns null when the connection cannot be made. When the connection works, the list may
        /// be empty, with errorMsg carrying any error.
        /// </summary>
        public static List<string> GetDatabases(string connectionType, string connectionStr, out string errorMsg)
        {
            errorMsg = String.Empty;
            try
            {
                using (var connection = DataFunctions.ConnectionProvider.GetConnection(connectionType, connectionStr, false))
                {
                    return GetDatabasesFromConnection(connection.Connection, out errorMsg);
                }
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return null;
            }
        }

        #region Excel2007 Helpers

        /// <summary>
        /// The result is computed once and kept in _isExcel2007. The first call probes
        /// DisplayFormat on the range's top-left cell. If DisplayFormat is unavailable, Excel is
        /// treated as 2007.
        /// </summary>
        public static bool IsExcel2007(Range range)
        {
            if (_isExcel2007.HasValue) return _isExcel2007.Value;

            // Interior clears hasDisplayFormat when DisplayFormat throws, and the next line reads
            // that outcome.
            Interior(range[1, 1]);
            _isExcel2007 = !hasDisplayFormat;
            return _isExcel2007.Value;
        }

        public static string GetSimplifiedFormat(Range range)
        {
            try
            {
                // Uses the locale-specific format string. Any failure returns null instead of
                // throwing.
                return DataFunctions.SimplifyFormat(range.NumberFormatLocal);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the fill as displayed, including conditional formatting, while DisplayFormat
        /// works. After its first failure, the shared flag is cleared, so this accessor and the
        /// Font, Borders and NumberFormat accessors all use the plain range properties from then
        /// on.
        /// </summary>
        static Interior Interior(Range range)
        {
            if (hasDisplayFormat)
            {
                try
                { return range.DisplayFormat.Interior; }
                catch { hasDisplayFormat = false; }
            }
            return range.Interior;
        }

        static Font Font(Range range)
        {
            if (hasDisplayFormat)
            {
                try
                { return range.DisplayFormat.Font; }
                catch { hasDisplayFormat = false; }
            }
            return range.Font;
        }

        static Borders Borders(Range range)
        {
            if (hasDisplayFormat)
            {
                try
                { return range.DisplayFormat.Borders; }
                catch { hasDisplayFormat = false; }
            }
            return range.Borders;
        }

        static string NumberFormat(Range range)
        {
            if (hasDisplayFormat)
            {
                try
                { return range.DisplayFormat.NumberFormat; }
                catch { hasDisplayFormat = false; }
            }
            return range.NumberFormat;
        }

        /// <summary>
        /// Copies the source cell's displayed fill colour and pattern into a conditional format's
        /// interior. Failure to read either interior leaves the target unchanged.
        /// </summary>
        private static void ModifyFormatBackground(Range sourceCell, FormatCondition targetFormat)
        {
            try
            {
                Interior targetInterior = targetFormat.Interior;
                Interior sourceInterior = Interior(sourceCell);
                try
                {
                    // With no fill on the source, the target's colour is left unchanged. Each
                    // property is copied in its own try, so one failure does not skip the other.
                    if ((int)(sourceInterior.ColorIndex) != (int)XlColorIndex.xlColorIndexNone)
                        targetInterior.Color = sourceInterior.Color;
                }
                catch { }

                try
                {
                    // Pattern colour and pattern are copied together, and only when the source has
                    // a pattern colour set.
                    if ((int)(sourceInterior.PatternColorIndex) != (int)XlColorIndex.xlColorIndexNone)
                    {
                        targetInterior.PatternColor = sourceInterior.PatternColor;
                        targetInterior.Pattern = sourceInterior.Pattern;
                    }
                }
                catch { }
            }
            catch { }

        }

        /// <summary>
        /// Detects a number format that sets a text colour by one of eight bracketed colour names.
        /// Contains is case-sensitive, so "[red]" does not match.
        /// </summary>
        private static bool isColorNumberFormat(string numberFormat)
        {
            // A null format counts as having no colour.
            if (numberFormat == null) return false;
            return (new string[] { "[Red]", "[Black]", "[Green]", "[White]", "[Blue]", "[Magenta]", "[Yellow]", "[Cyan]" }.Any(s => numberFormat.Contains(s)));
        }
        #endregion
    }
}
