/*
 * Runs a stored procedure definition in memory. It builds a value holder for each cell and a row
 * store for each table, fills input cells from JSON strings, then runs each operation in
 * definition order. The Excel operation reads one sheet, maps columns by the header row and
 * appends rows to a table. The export operation checks those rows against a database table's
 * schema, optionally deletes existing rows, and inserts the rest in chunks. The two operations
 * share the calculator's cell and table dictionaries, so an import listed before an export feeds
 * it.
 */
using Npgsql;
using NpgsqlTypes;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Principal;

namespace PrilaNex.net
{
    public class ProcedureCalculator
    {
        /// <summary>
        /// The procedure being run; it is kept but not read again after setup.
        /// </summary>
        private ProcInfo procedure;
        /// <summary>
        /// Used by the export operation to open its database connection and to scope its delete
        /// command.
        /// </summary>
        private ConnectionProvider provider;

        /// <summary>
        /// Everything happens in one call: build state, apply inputs, then run operations, with no
        /// result returned apart from status reports.
        /// </summary>
        public static void Calculate(ProcInfo procedure, List<string> inputValues, ConnectionProvider provider, IProgressListener listener)
        {
            // Sets a static provider shared by every DataFunctions call, so concurrent
            // calculations with different providers would overwrite each other.
            DataFunctions.ConnectionProvider = provider;
            var pcalc = new ProcedureCalculator();
            pcalc.procedure = procedure;
            pcalc.provider = provider;
            // Objects of other types are skipped here; operations are picked up in the loop below.
            foreach (var o in procedure.Objects)
            {
                if (o.ObjectType == ProcObjectType.Cell)
                    pcalc.cells[o.Id] = new Cell((ProcCell)o);
                else if (o.ObjectType == ProcObjectType.Table)
                    pcalc.tables[o.Id] = new Table((ProcTable)o);
            }
            // Zip pairs inputs with values by position and stops at the shorter list, so extra
            // values or extra inputs are ignored.
            foreach (var it in procedure.Inputs.Zip(inputValues, (inp, value) => (inp, value)))
            {
                var inp = it.inp;
                var value = it.value;
                // Only inputs that refer to a cell receive a value; any other kind of reference is
                // skipped.
                if (inp.ObjectRef.ExprType == ProcExprType.CellRef)
                    pcalc.cells[((ProcCellRefExpr)inp.ObjectRef).ObjectId].SetJsonValue(value);
            }
            // A FunctionStatusException ends only the current operation and the loop goes on to
            // the next. Any other exception leaves Calculate. Operation types other than the two
            // below do nothing.
            foreach (var op in procedure.Objects.Where(o => o.ObjectType == ProcObjectType.Operation).Cast<ProcOperation>())
            {
                try
                {
                    switch (op.Info.OpType)
                    {
                        case ProcOperationType.DataTableFromExcel:
                            new DataFromExcelOperation(pcalc, (DataTableFromExcelInfo)op.Info).Run();
                            break;
                        case ProcOperationType.ExportToDatabaseTable:
                            new ExportToDatabaseOperation(pcalc, (ExportToDatabaseTableInfo)op.Info).Run();
                            break;
                    }
                }
                catch (FunctionStatusException ex)
                {
                    // The sign of the status code picks the category. For example, -21007 is
                    // reported as code 21007 with ERROR, and a positive code is reported as a
                    // WARNING.
                    listener.ReportStatus(op.Name, (int)op.Id, 0, Math.Abs(ex.StatusCode), ex.StatusCode < 0 ? AppModel.StatusCategory.ERROR : AppModel.StatusCategory.WARNING, ex.Message, 1);
                }
            }
        }

        /// <summary>
        /// Keyed by procedure object id; filled once and then shared by GetValue and both
        /// operations.
        /// </summary>
        private Dictionary<long, Cell> cells = new Dictionary<long, Cell>();
        private Dictionary<long, Table> tables = new Dictionary<long, Table>();

        /// <summary>
        /// Holds one cell's current value, typed according to its ProcCell definition.
        /// </summary>
        class Cell
        {
            private ProcCell info;

            public Cell(ProcCell info)
            {
                this.info = info;
            }

            public object Value { get; private set; }

            /// <summary>
            /// The JSON is parsed as the cell's declared type. For example, "3" gives int 3 for
            /// Int32, and "\"abc\"" gives "abc" for String or Unknown. Date_Time is held as a
            /// double. Any other type throws.
            /// </summary>
            internal void SetJsonValue(string json)
            {
                switch (info.ValueType)
                {
                    case ProcValueType.String:
                    case ProcValueType.Unknown:
                        Value = Newtonsoft.Json.JsonConvert.DeserializeObject<string>(json);
                        break;
                    case ProcValueType.Double:
                    case ProcValueType.Date_Time:
                        Value = Newtonsoft.Json.JsonConvert.DeserializeObject<double>(json);
                        break;
                    case ProcValueType.Int32:
                        Value = Newtonsoft.Json.JsonConvert.DeserializeObject<int>(json);
                        break;
                    case ProcValueType.Boolean:
                        Value = Newtonsoft.Json.JsonConvert.DeserializeObject<bool>(json);
                        break;
                    case ProcValueType.Int64:
                        Value = Newtonsoft.Json.JsonConvert.DeserializeObject<long>(json);
                        break;
                    default:
                        throw new NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Rows are plain object arrays whose positions follow the order of the definition's
        /// columns.
        /// </summary>
        class Table
        {
            private ProcTable info;
            /// <summary>
            /// Maps a column id to its position in a row. If two columns share an id, the later
            /// position wins.
            /// </summary>
            private Dictionary<int, int> colIdsToInds = new Dictionary<int, int>();
            private List<object[]> rows = new List<object[]>();

            public Table(ProcTable info)
            {
                this.info = info;
                int i = -1;
                foreach (var col in info.Columns)
                {
                    ++i;
                    colIdsToInds[col.ColumnId] = i;
                }
            }

            public object[] AddRow()
            {
                // New cells start as null, which the export treats as a missing value.
                var row = new object[info.Columns.Count];
                rows.Add(row);
                return row;
            }

            public object[] this[int i]
            {
                get { return rows[i]; }
            }

            public int Count { get { return rows.Count; } }

            /// <summary>
            /// Throws KeyNotFoundException if the id is not one of this table's columns.
            /// </summary>
            public int ColumnIndex(int dstTableColumnId)
            {
                return colIdsToInds[dstTableColumnId];
            }
        }

        private ProcedureCalculator()
        {
        }

        /// <summary>
        /// Only constants and cell references produce a value; references to a table or a column
        /// throw.
        /// </summary>
        private object GetValue(ProcExpr expr)
        {
            switch (expr.ExprType)
            {
                case ProcExprType.Constant:
                    return ((ProcConstantExpr)expr).Value;
                case ProcExprType.CellRef:
                    return cells[((ProcCellRefExpr)expr).ObjectId].Value;
                case ProcExprType.TableRef:
                    throw new ArgumentException("Can't get the value of a table");
                case ProcExprType.ColumnRef:
                    throw new ArgumentException("Can't get the value of a column");
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Imports one Excel sheet into a destination table. The first row is treated as headers
        /// and each later row becomes a table row.
        /// </summary>
        public class DataFromExcelOperation : IDataFromExcelImpl
        {
            private ProcedureCalculator calculator;
            private DataTableFromExcelInfo info;

            bool IDataFromExcelImpl.HiddenSheetCheck { get; set; }

            public DataFromExcelOperation(ProcedureCalculator calculator, DataTableFromExcelInfo info)
            {
                this.calculator = calculator;
                this.info = info;
            }

            private string fileName, sheetName;
            private Table table;
            /// <summary>
            /// Header text mapped to its sheet column, ignoring case. For a repeated header the
            /// first column is kept.
            /// </summary>
            private Dictionary<string, int> firstRow = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Null until the header row is complete. After that, it gives for each sheet column
            /// the destination row index, or -1 if the column is not imported.
            /// </summary>
            private int[] colInds;

            public void Run()
            {
                fileName = (string)calculator.GetValue(info.SingleFilePath);
                sheetName = (string)calculator.GetValue(info.SingleSheetName);
                table = calculator.tables[info.DstTable.ObjectId];
                // Fixes the source file, sheet and destination once per run from the operation's
                // expressions.
                var handler = IDataFromXMethods.CreateHandler(this, fileName, null, sheetName, DataFunctions.GetExcelFileType(fileName), true, CreateHandlerSource.DataFromExcel);
                // Data rows are expected to start at row 1, straight after header row 0. Header
                // cells do not change oldRow.
                int oldRow = 0;
                object[] row = null;
                foreach (var cell in handler.GetCells(true))
                {
                    if (colInds == null)
                    {
                        // The first cell below row 0 shows that the header is finished, so the
                        // mapping is built just before that cell is handled as data.
                        if (cell.Row > 0)
                            CompleteHeaderMapping();
                        else
                        {
                            //this should be the first row in the sheet
                            string v = cell.Value as string;
                            // Header cells that are not strings cannot be matched by name and are
                            // ignored.
                            if (v == null)
                                continue;
                            if (firstRow.ContainsKey(v))
                                continue;
                            firstRow[v] = cell.Col;
                            continue; //don't use the first row as a data row
                        }
                    }
                    // A gap of more than one row ends the import, as does a first data row below
                    // row 1.
                    if (cell.Row > oldRow + 1)
                        break; //we've reached an empty line at the end of the sheet
                    // Cells from the same sheet row fill the same array; a new array is added only
                    // when the row number goes up by one.
                    if (cell.Row == oldRow + 1)
                        row = table.AddRow();
                    if (cell.Col < colInds.Length)
                    {
                        int colInd = colInds[cell.Col];
                        if (colInd >= 0)
                            row[colInd] = cell.Value;
                        // This is the last mapped column, so SkipRow is set because no later cell
                        // in this row has a destination.
                        if (cell.Col == colInds.Length - 1)
                            cell.SkipRow = true;
                    }
                    else
                    {
                        // Columns past the mapped range are never stored.
                        cell.SkipRow = true;
                    }
                    oldRow = cell.Row;
                }
            }

            /// <summary>
            /// Matches each configured source header against the first row, then builds colInds
            /// indexed by sheet column.
            /// </summary>
            private void CompleteHeaderMapping()
            {
                var mapping = new Dictionary<int, int>();
                var missingCols = new List<string>();
                foreach (var col in info.Columns)
                {
                    string srcColName = (string)calculator.GetValue(col.ValueToFind);
                    if (!firstRow.TryGetValue(srcColName, out var srcColInd))
                    {
                        missingCols.Add("'" + srcColName + "'");
                        continue;
                    }
                    mapping[srcColInd] = table.ColumnIndex(col.DstTableColumnId);
                }
                // Every missing header is listed in one error instead of stopping at the first.
                if (missingCols.Count > 0)
                    throw new FunctionStatusException(-21007, "Column headers " + string.Join(", ", missingCols)
                        + " not found in the first row of sheet '" + sheetName + "' in the " + StructuredMessage.FilePath(fileName));
                // For example, headers at sheet columns 0 and 2 mapped to row indexes 1 and 0 give
                // colInds [1, -1, 0], so column 1 is skipped.
                colInds = new int[mapping.Keys.Max() + 1];
                for (int i = 0; i < colInds.Length; ++i)
                {
                    if (!mapping.TryGetValue(i, out int v))
                        v = -1;
                    colInds[i] = v;
                }
            }
        }

        /// <summary>
        /// Copies a calculator table into a database table, checking every value before anything is
        /// deleted or written.
        /// </summary>
        class ExportToDatabaseOperation
        {
            private ProcedureCalculator calculator;
            private ExportToDatabaseTableInfo info;

            public ExportToDatabaseOperation(ProcedureCalculator calculator, ExportToDatabaseTableInfo info)
            {
                this.calculator = calculator;
                this.info = info;
            }

            public void Run()
            {
                string dbSchema = (string)calculator.GetValue(info.DbSchema);
                string dbTable = (string)calculator.GetValue(info.DbTable);
                string mode = (string)calculator.GetValue(info.Mode);
                string escapedTable = DataFunctions.EscapeIdentifier(dbSchema) + "." + DataFunctions.EscapeIdentifier(dbTable);
                var srcTable = calculator.tables[info.SrcTable.ObjectId];
                // Columns with a source id of 0 are left out of both the query and the copy.
                var propCols = info.Columns.Where(c => c.SrcTableColumnId != 0).ToList();
                var srcColInds = propCols.Select(c => srcTable.ColumnIndex(c.SrcTableColumnId)).ToArray();

                ScopedDbConnection cmdMgr = calculator.provider.GetConnection( "Application", "", true);
                DbDataAdapter dataAdapter = cmdMgr.Factory.CreateDataAdapter();
                try
                {
                    // Some providers do not support batching and throw here. Such providers keep
                    // their default batch size.
                    dataAdapter.UpdateBatchSize = 250;
                }
                catch { }
                string dstColumns = string.Join(", ",
                    propCols.Select(c => DataFunctions.EscapeIdentifier(c.DbColumnName)));
                dataAdapter.SelectCommand = cmdMgr.CreateCommand();
                // The query lists the columns in propCols order. This lets newTable.Columns[j]
                // below match propCols[j], and it gives the command builder a base for the insert
                // command.
                dataAdapter.SelectCommand.CommandText = "select " + dstColumns + " from " + escapedTable;
                dataAdapter.SelectCommand.CommandTimeout = 300;
                dataAdapter.SelectCommand.UpdatedRowSource = UpdateRowSource.None;
                dataAdapter.SelectCommand.Transaction = cmdMgr.Transaction;
                var newTable = new DataTable();
                // Only the schema is loaded: column types, nullability and MaxLength, with no
                // existing rows.
                dataAdapter.FillSchema(newTable, SchemaType.Source);
                var invalidColumns = new HashSet<string>();
                // All rows are checked before any error is raised, so the message names every
                // failing column at once.
                for (int i = 0; i < srcTable.Count; i++)
                {
                    DataRow newRow = newTable.NewRow();
                    var row = srcTable[i];
                    bool included = true;
                    for (int j = 0; j < propCols.Count; j++)
                    {
                        var v = row[srcColInds[j]];
                        var dstCol = newTable.Columns[j];
                        if (v == null)
                        {
                            if (!dstCol.AllowDBNull)
                            {
                                invalidColumns.Add(dstCol.ColumnName);
                                included = false;
                            }
                        }
                        else if (dstCol.DataType != v.GetType())
                        {
                            try
                            {
                                v = Convert.ChangeType(v, dstCol.DataType);
                            }
                            catch
                            {
                                invalidColumns.Add(dstCol.ColumnName);
                                included = false;
                                continue;
                            }
                        }
                        // A string, given or converted, that is longer than the column's MaxLength
                        // is rejected here. A negative MaxLength means no limit is known, so no
                        // length check is made.
                        if (v is string text && dstCol.MaxLength >= 0 && text.Length > dstCol.MaxLength)
                        {
                            invalidColumns.Add(dstCol.ColumnName);
                            included = false;
                            continue;
                        }
                        // Values that fail conversion or length are not assigned. The row itself is
                        // simply never added to the table.
                        newRow[j] = v ?? DBNull.Value;
                    }
                    if (included)
                        newTable.Rows.Add(newRow);
                }
                // Throwing here, before the delete step, leaves the database table unchanged when
                // any value is invalid.
                if (invalidColumns.Count > 0)
                    throw new FunctionStatusException(-28019,
                        "Invalid value provided for column(s): " + string.Join(", ", invalidColumns.Select(c => "'" + c + "'")));
                // Tied to the adapter so the insert command can be generated from the select
                // query; the new rows are in the Added state.
                var cb = cmdMgr.Factory.CreateCommandBuilder();
                cb.DataAdapter = dataAdapter;
                // TableReplace empties the table and BatchReplace deletes only rows matching the
                // incoming keys. Any other mode just appends.
                if (mode == "TableReplace")
                    DataFunctions.ExecuteSqlCommand("delete from " + escapedTable, IntPtr.Zero, cmdMgr);
                else if (mode == "BatchReplace")
                {
                    // The batch key columns are projected and then made distinct. For example,
                    // Region values N, N, S give two delete calls.
                    var deleteKeysTable = new DataView(newTable).ToTable(false, info.BatchColumns);
                    List<DataRow> deleteKeys = deleteKeysTable.AsEnumerable().Distinct(DataRowComparer.Default).ToList();
                    var deleteCmd = DataFunctions.CreateDeleteCommand(cb, cmdMgr, escapedTable, info.BatchColumns);
                    using (calculator.provider.UseCommand(deleteCmd))
                    {
                        foreach (DataRow rowKeys in deleteKeys)
                        {
                            int j = 0;
                            foreach (DbParameter param in deleteCmd.Parameters)
                            {
                                // Parameters are filled by position from the key row, so their
                                // order must follow BatchColumns.
                                param.Value = rowKeys[j];
                                ++j;
                            }
                            deleteCmd.ExecuteNonQuery();
                        }
                    }
                }
                // No row was dropped by this point, since an invalid row causes the throw above,
                // so srcTable.Count equals the number of rows in newTable.
                int actualRowCount = 0, rowsToInsert = srcTable.Count;
                // The buffer holds at least 10000 rows. For example, 25000 rows go out as 10000,
                // 10000 and then 5000, with the last chunk trimmed by Take.
                var rows = new DataRow[Math.Max(10000, dataAdapter.UpdateBatchSize)];
                int start = 0;
                while (rowsToInsert > 0)
                {
                    int rowCount = Math.Min(rowsToInsert, rows.Length);
                    for (int i = 0; i < rowCount; ++i)
                        rows[i] = newTable.Rows[start + i];
                    // Update sends the insert for each row in the chunk, and the counts it returns
                    // are added up.
                    actualRowCount += dataAdapter.Update(rowCount == rows.Length ? rows : rows.Take(rowCount).ToArray());
                    rowsToInsert -= rowCount;
                    start += rowCount;
                }
            }
        }
    }
}
