/*
 * Backs a window that explains one cell of a lookup or pivot formula: which key row it used, which
 * table rows matched, and which function and field feed its column. The constructor records the
 * active cell and its 1-based offset inside the top formula cell's output, then parses the top
 * cell's formula and recalculates it. It hands the parsed node to the lookup or the pivot path.
 * Each path replaces parts of the formula text with Report.SK expressions that yield row numbers,
 * parses and recalculates them again, and stores the values in KeyRow and MatchRows. The report
 * helpers fill Function and Field, and GoToCell and GoToHomeCommand select cells for the user.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Data;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;

namespace PrilaNex.net
{
    class VLookupCustomContext : WindowContext
    {
        public readonly Microsoft.Office.Interop.Excel.Application App;
        /// <summary>
        /// The cell whose formula is parsed and recalculated; when the formula spills as an array
        /// this can differ from FormulaCell, the active cell inside its output.
        /// </summary>
        private Range TopFormulaCell;
        private Range KeyRange;
        private Range TableRange;
        private string SheetName;
        private string Formula;
        /// <summary>
        /// RowPos and ColPos give the 1-based offset of the active cell from TopFormulaCell. For
        /// example, a top cell at C5 and an active cell at D7 give RowPos 3 and ColPos 2. The
        /// lookup path may replace RowPos with a row number computed from the report.
        /// </summary>
        public int RowPos, ColPos;

        /// <summary>
        /// Set from the numeric arguments of a Headers.SK call. In the lookup path 1 marks headers
        /// above the keys and 2 marks headers above the table. In the pivot path only 1 is read,
        /// and it marks the table.
        /// </summary>
        public bool HeadersAboveKeys, HeadersAboveTable;
        private RangeValues _KeyRow;
        /// <summary>
        /// Every settable view property here raises PropertyChanged with its own name, so bound
        /// controls refresh after a path assigns it.
        /// </summary>
        public RangeValues KeyRow
        {
            get
            {
                return _KeyRow;
            }
            set
            {
                _KeyRow = value;
                RaisePropertyChanged("KeyRow");
            }
        }

        private RangeValues _MatchRows;
        public RangeValues MatchRows
        {
            get
            {
                return _MatchRows;
            }
            set
            {
                _MatchRows = value;
                RaisePropertyChanged("MatchRows");
            }
        }
        private string _Function;
        public string Function
        {
            get
            {
                return _Function;
            }
            set
            {
                _Function = value;
                RaisePropertyChanged("Function");
            }
        }
        private string _Field;
        public string Field
        {
            get
            {
                return _Field;
            }
            set
            {
                _Field = value;
                RaisePropertyChanged("Field");
            }
        }
        private string _NoMatchValue;
        public string NoMatchValue
        {
            get
            {
                return _NoMatchValue;
            }
            set
            {
                _NoMatchValue = value;
                RaisePropertyChanged("NoMatchValue");
            }
        }
        public bool Pivot { get; set; }

        /// <summary>
        /// Title is read from Pivot on each get, so it changes with the mode given to the
        /// constructor.
        /// </summary>
        public string Title
        {
            get
            {
                if (Pivot)
                    return "Pivot..";
                else
                    return "Vlookup..";

            }
        }
        /// <summary>
        /// Work runs in a fixed order: read the active cell, compute the offsets, create the
        /// handler, parse, select the sheet, recalculate, then match. The matching methods depend
        /// on fields set earlier in this order.
        /// </summary>
        public VLookupCustomContext(Range topFormulaCell, bool pivot = false)
        {
            App = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // FormulaCell is the active cell, not topFormulaCell; every later RefBox is resolved
            // against it.
            FormulaCell = App.ActiveCell;

            // With no active cell the constructor stops early, so TopFormulaCell, GoToHomeCommand,
            // KeyRow and MatchRows all stay null.
            if (FormulaCell == null)
                return;

            TopFormulaCell = topFormulaCell;
            Pivot = pivot;
            GoToHomeCommand = new DelegateCommand(OnGoToHomeCommandExecuted);
            Formula = (string)topFormulaCell.Formula;
            RowPos = FormulaCell.Row - topFormulaCell.Row + 1;
            ColPos = FormulaCell.Column - topFormulaCell.Column + 1;

            // The handler must exist before _parseFormula is called. The parse is done in R1C1
            // mode with a 0,0 origin and an empty area, and the returned node pointer is passed on
            // to the matching method.
            WindowContext.CreateHandler();
            IntPtr ptrFormulaNode = Handler._parseFormula(Formula, (int)FormulaMode.R1C1, 0, 0, null, Area.Empty());

            ((_Worksheet)topFormulaCell.Worksheet).Select();
            SheetName = ((Worksheet)topFormulaCell.Parent).Name;

            // Excel's 1-based row and column are turned into 0-based values for the handler. An
            // array formula passes the origin and size of its whole array; a single cell passes a
            // size of 0,0.
            CalculationHelper.RunCalculation(() =>
            {
                if (CalculationHelper.Has_Array(topFormulaCell))
                    Handler._calculateCellFormula(SheetName, topFormulaCell.CurrentArray.Row - 1, topFormulaCell.CurrentArray.Column - 1, topFormulaCell.CurrentArray.Rows.Count, topFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                else
                    Handler._calculateCellFormula(SheetName, topFormulaCell.Row - 1, topFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
            });


            // Exactly one matching path runs, and it fills MatchRows; only the lookup path fills
            // KeyRow.
            if (!pivot)
                GetLookupKeyMatchRows(ptrFormulaNode);
            else
                GetPivotMatchRows(ptrFormulaNode);

        }

        #region Vlookup Matching
        /// <summary>
        /// Expects the formula's children in this order: key reference, table reference, report
        /// expression and result expression, with an optional Headers.SK fifth argument. Fewer than
        /// four children cause an index error.
        /// </summary>
        void GetLookupKeyMatchRows(IntPtr formulaNodePtr)
        {
            int childrenCount = Handler._formulaNodeChildrenCount(formulaNodePtr);
            IntPtr[] childrenNodePtrs = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(formulaNodePtr, childrenNodePtrs);
            string newReportFormula = null, newClonedFormula = null;

            string keyFormula = Handler._formulaNodeFormula(childrenNodePtrs[0]);
            string tableFormula = Handler._formulaNodeFormula(childrenNodePtrs[1]);
            string reportFormula = Handler._formulaNodeFormula(childrenNodePtrs[2]);
            string resultFormula = Handler._formulaNodeFormula(childrenNodePtrs[3]);

            // Only a function call whose header matches Headers.SK under EqualsI is read.
            // Arguments that are not integers, or are integers other than 1 or 2, are ignored.
            if (childrenCount > 4 && Handler._formulaNodeType(childrenNodePtrs[4]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(childrenNodePtrs[4]).EqualsI("Headers.SK"))
            {

                int headersArgCount = Handler._formulaNodeChildrenCount(childrenNodePtrs[4]);
                IntPtr[] headersArgPtrs = new IntPtr[headersArgCount];
                Handler._formulaNodeChildren(childrenNodePtrs[4], headersArgPtrs);
                for (int j = 0; j < headersArgCount; j++)
                {
                    int rowoffset;
                    string offsetText = Handler._formulaNodeFormula(headersArgPtrs[j]);
                    if (int.TryParse(offsetText, out rowoffset))
                    {

                        if (rowoffset == 1)
                            HeadersAboveKeys = true;
                        else if (rowoffset == 2)
                            HeadersAboveTable = true;
                    }
                }
            }

            string keyAddress = Handler._formulaNodeReference(childrenNodePtrs[0]);
            string tableAddress = Handler._formulaNodeReference(childrenNodePtrs[1]);
            // If either argument is not a reference, the method stops and leaves KeyRow, MatchRows
            // and the headers-free Function unset.
            if (string.IsNullOrEmpty(keyAddress) || string.IsNullOrEmpty(tableAddress))
                return;

            RefBox keysqueryRef = new RefBox(FormulaCell, keyAddress);
            KeyRange = keysqueryRef.RangeInExcel();

            RefBox matchRowsRef = new RefBox(FormulaCell, tableAddress);
            TableRange = matchRowsRef.RangeInExcel();

            // GetReportExpression reads TableRange and ColPos, so it must come after TableRange is
            // resolved.
            GetReportExpression(childrenNodePtrs[2]);


            // Area takes 0-based rows and columns in start-row, end-row, start-col, end-col order,
            // which is why 1 is subtracted from each RefBox bound.
            Area keyRefArea = new Area(keysqueryRef.Start.Row - 1, keysqueryRef.End.Row - 1, keysqueryRef.Start.Column - 1, keysqueryRef.End.Column - 1);
            Area tableRefArea = new Area(matchRowsRef.Start.Row - 1, matchRowsRef.End.Row - 1, matchRowsRef.Start.Column - 1, matchRowsRef.End.Column - 1);


            // When _isReportScalar returns 0, the report part is swapped for a Report.SK over the
            // table start and a ROWS count that runs from the key start. The calculated array's
            // second column, read at row RowPos-1, then gives the key row that RowPos is set to.
            int isScalarQuery = Handler._isReportScalar(keyRefArea, tableRefArea, "=" + reportFormula, SheetName);
            if (isScalarQuery == 0)
            {
                string query1expr = "Report.SK(" + matchRowsRef.Start.ToString() + ",ROWS(FixRef.SK(" + keysqueryRef.Start.ToString() + "):" + keysqueryRef.Start.ToString() + "))";
                // string.Replace swaps every occurrence of the report text in Formula, not only
                // the report argument.
                newReportFormula = Formula.Replace(reportFormula, query1expr);

                IntPtr clonedPtr = Handler._parseFormula(newReportFormula, (int)FormulaMode.R1C1, 0, 0, null, Area.Empty());


                // The cloned node's value is read only after this recalculation of the top cell.
                CalculationHelper.RunCalculation(() =>
                {
                    if (CalculationHelper.Has_Array(TopFormulaCell))
                        Handler._calculateCellFormula(SheetName, TopFormulaCell.CurrentArray.Row - 1, TopFormulaCell.CurrentArray.Column - 1, TopFormulaCell.CurrentArray.Rows.Count, TopFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                    else
                        Handler._calculateCellFormula(SheetName, TopFormulaCell.Row - 1, TopFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
                });


                ExpressionValue dynclonedExpr = new ExpressionValue(Handler._formulaNodeValuePtr(clonedPtr));
                // Convert.ToInt32 rounds a double cell value to the nearest integer, so a value of
                // 4.0 gives RowPos 4.
                RowPos = Convert.ToInt32(dynclonedExpr.GetArrayCellValue(RowPos - 1, 1));
            }

            // Cuts KeyRange down to its first row at full width, then shifts it down RowPos-1
            // rows. For example, B2:D10 with RowPos 4 becomes B5:D5.
            KeyRange = KeyRange.Resize[1, 1].Resize[1, KeyRange.Columns.Count].Offset[RowPos - 1, 0];
            KeyRow = new RangeValues(KeyRange, null, this);

            // Builds a comma-separated list of the full absolute addresses of each cell in the
            // table's first row. Dropping the final character removes the trailing comma; a Range
            // always has at least one column, so the list is never empty.
            StringBuilder sb = new StringBuilder();
            Range firstcell = TableRange.Resize[1, 1];
            for (int i = 0; i < TableRange.Columns.Count; i++)
            {
                sb.Append(CalculationHelper.FullAddress(firstcell.Offset[0, i], true, true));
                sb.Append(",");
            }
            sb.Length = sb.Length - 1;

            // A Report.SK with one argument per table column plus a running row count, so the
            // recalculated value holds the table's values for the matched rows.
            string query2expr = "Report.SK(" + sb.ToString() + ",ROWS(FixRef.SK(" + matchRowsRef.Start.ToString() + "):" + matchRowsRef.Start.ToString() + "))";
            // for resultcolumn
            IntPtr ptrFormulaNode = Handler._parseFormula("=" + resultFormula, (int)FormulaMode.R1C1, RowPos - 1, 0, keysqueryRef.Sheet.Name, keyRefArea);
            string evalFormula = Handler._formulaNodeFormula(ptrFormulaNode);

            // The three replacements run in sequence on the same text, and each one swaps all
            // occurrences. A later search can therefore match text that an earlier replacement
            // inserted.
            newClonedFormula = Formula.Replace(keyFormula, CalculationHelper.FullAddress(KeyRange, true, true));
            newClonedFormula = newClonedFormula.Replace(reportFormula, query2expr);
            newClonedFormula = newClonedFormula.Replace(resultFormula, evalFormula);

            IntPtr matchRowsFormulaPtr = Handler._parseFormula(newClonedFormula, (int)FormulaMode.R1C1, 0, 0, null, Area.Empty());
            CalculationHelper.RunCalculation(() =>
            {
                if (CalculationHelper.Has_Array(TopFormulaCell))
                    Handler._calculateCellFormula(SheetName, TopFormulaCell.CurrentArray.Row - 1, TopFormulaCell.CurrentArray.Column - 1, TopFormulaCell.CurrentArray.Rows.Count, TopFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                else
                    Handler._calculateCellFormula(SheetName, TopFormulaCell.Row - 1, TopFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
            });


            // MatchRows pairs the table range with the values the rewritten formula produced.
            ExpressionValue expr = new ExpressionValue(Handler._formulaNodeValuePtr(matchRowsFormulaPtr));
            MatchRows = new RangeValues(TableRange, expr, this);
        }
        #endregion

        #region Pivot Matching
        /// <summary>
        /// Only the first child has to be a reference, and it is treated as the table. The other
        /// children are scanned for pivot, report and header calls.
        /// </summary>
        void GetPivotMatchRows(IntPtr formulaNodePtr)
        {
            int childrenCount = Handler._formulaNodeChildrenCount(formulaNodePtr);
            IntPtr[] childrenNodePtrs = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(formulaNodePtr, childrenNodePtrs);
            string newClonedFormula = null;

            string keyAddress = Handler._formulaNodeReference(childrenNodePtrs[0]);
            if (string.IsNullOrEmpty(keyAddress))
                return;

            RefBox matchRowsRef = new RefBox(FormulaCell, keyAddress);
            TableRange = matchRowsRef.RangeInExcel();

            IntPtr RowPivotFuncNodePtr = IntPtr.Zero;
            int pivotRowCount = 0;
            int pivotColCount = 0;
            string overrideFormula = Handler._formulaNodeFormula(childrenNodePtrs[0]);
            string reportFormula = null;
            for (int i = 1; i < childrenCount; i++)
            {
                // PivotRowsBy.SK and PivotColumnsBy.SK are compared with ==, so case matters.
                // Report.SK and Headers.SK use EqualsI. If several Report.SK calls appear, the
                // last one wins.
                if (Handler._formulaNodeType(childrenNodePtrs[i]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(childrenNodePtrs[i]) == "PivotRowsBy.SK")
                {
                    pivotRowCount++;
                }

                if (Handler._formulaNodeType(childrenNodePtrs[i]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(childrenNodePtrs[i]) == "PivotColumnsBy.SK")
                {
                    pivotColCount++;
                }

                if (Handler._formulaNodeType(childrenNodePtrs[i]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(childrenNodePtrs[i]).EqualsI("Report.SK"))
                {
                    RowPivotFuncNodePtr = childrenNodePtrs[i];
                    reportFormula = Handler._formulaNodeFormula(childrenNodePtrs[i]);
                }

                if (Handler._formulaNodeType(childrenNodePtrs[i]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(childrenNodePtrs[i]).EqualsI("Headers.SK"))
                {

                    int headersArgCount = Handler._formulaNodeChildrenCount(childrenNodePtrs[i]);
                    IntPtr[] headersArgPtrs = new IntPtr[headersArgCount];
                    Handler._formulaNodeChildren(childrenNodePtrs[i], headersArgPtrs);
                    for (int j = 0; j < headersArgCount; j++)
                    {
                        string offsetText = Handler._formulaNodeFormula(headersArgPtrs[j]);
                        if (int.TryParse(offsetText, out int rowoffset) && rowoffset == 1)
                            HeadersAboveTable = true;
                    }
                }
            }

            // Positions in the first pivotRowCount columns or the first pivotColCount rows are
            // skipped. For example, with two row pivots, ColPos 2 returns and leaves MatchRows
            // unset.
            if (ColPos <= pivotRowCount || RowPos <= pivotColCount)
                return;

            bool twoDPivot = pivotRowCount > 0 && pivotColCount > 0;

            // Function and Field are filled before the rewrite. If no Report.SK was found, the
            // method returns next because reportFormula is still null.
            if (RowPivotFuncNodePtr != IntPtr.Zero)
                GetPivotReportExpression(RowPivotFuncNodePtr, twoDPivot, pivotRowCount, pivotColCount);

            if (reportFormula == null)
                return;


            // Replaces the report with a Report.SK of comma-joined row counts. Each output cell
            // then carries text such as "3,7,12" that lists its source rows.
            newClonedFormula = Formula.Replace(reportFormula, "Report.SK(JoinText.SK(ROWS(FixRef.SK(" + matchRowsRef.Start.ToString() + "):" + matchRowsRef.Start.ToString() + "),\",\"))");


            IntPtr clonedPtr = Handler._parseFormula(newClonedFormula, (int)FormulaMode.R1C1, 0, 0, null, Area.Empty());
            CalculationHelper.RunCalculation(() =>
            {
                if (CalculationHelper.Has_Array(TopFormulaCell))
                    Handler._calculateCellFormula(SheetName, TopFormulaCell.CurrentArray.Row - 1, TopFormulaCell.CurrentArray.Column - 1, TopFormulaCell.CurrentArray.Rows.Count, TopFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                else
                    Handler._calculateCellFormula(SheetName, TopFormulaCell.Row - 1, TopFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
            });

            ExpressionValue dynclonedExpr = new ExpressionValue(Handler._formulaNodeValuePtr(clonedPtr));

            string rows;
            // Clamps one dimension at a time. A RowPos beyond the computed rows reads the last row
            // at ColPos-1; otherwise a ColPos beyond the columns reads the last column.
            if (RowPos > dynclonedExpr.Rows)
                rows = dynclonedExpr.GetArrayCellValue(dynclonedExpr.Rows - 1, ColPos - 1) as string;
            else if (ColPos > dynclonedExpr.Cols)
                rows = dynclonedExpr.GetArrayCellValue(RowPos - 1, dynclonedExpr.Cols - 1) as string;
            else
                rows = dynclonedExpr.GetArrayCellValue(RowPos - 1, ColPos - 1) as string;

            // The "as string" cast turns any value that is not a string into null, so such cells
            // end the method with MatchRows unset.
            if (string.IsNullOrEmpty(rows))
                return;

            // Each entry is later passed to Convert.ToInt32, so a part that is not numeric throws
            // a FormatException.
            string[] rowNumbers = rows.Split(',');

            int rowCount = rowNumbers.Length;
            // One extra column beyond the table width holds the row-number text itself.
            int columnCount = TableRange.Columns.Count + 1;
            ExpressionValue arrayExprValue = new ExpressionValue(rowCount, columnCount);

            for (int i = 0; i < rowCount; i++)
            {
                int rowValue = Convert.ToInt32(rowNumbers[i]);

                for (int j = 0; j < columnCount; j++)
                {
                    if (j == columnCount - 1)
                        arrayExprValue.SetArrayCellValue(i, j, rowNumbers[i]);
                    else
                    {
                        // rowValue is 1-based relative to the top of TableRange. For example,
                        // rowValue 3 with j 0 reads the third row's first cell.
                        dynamic dynValue = TableRange.Resize[1, 1].Offset[rowValue - 1, j].Value2;
                        arrayExprValue.SetArrayCellValue(i, j, dynValue);
                    }
                }
            }

            MatchRows = new RangeValues(TableRange, arrayExprValue, this);
        }
        #endregion

        /// <summary>
        /// Picks the report argument at index ColPos-1, so each report argument feeds one output
        /// column. The chosen argument sets Function, and possibly Field and NoMatchValue.
        /// </summary>
        void GetReportExpression(IntPtr reportPtr)
        {
            IntPtr[] reportChildPtrs = new IntPtr[Handler._formulaNodeChildrenCount(reportPtr)];
            Handler._formulaNodeChildren(reportPtr, reportChildPtrs);

            string resultFormula;

            // An IfNoMatch.SK wrapper is split into its first argument, which is the result
            // expression, and its second, which is the fallback text shown as NoMatchValue.
            if (Handler._formulaNodeType(reportChildPtrs[ColPos - 1]) == FormulaNodeType.FunctionCall && Handler._formulaNodeHeader(reportChildPtrs[ColPos - 1]).EqualsI("IfNoMatch.SK"))
            {
                IntPtr[] ifNoMatchFuncPtrs = new IntPtr[2];
                Handler._formulaNodeChildren(reportChildPtrs[ColPos - 1], ifNoMatchFuncPtrs);
                resultFormula = Handler._formulaNodeFormula(ifNoMatchFuncPtrs[0]);
                NoMatchValue = Handler._formulaNodeFormula(ifNoMatchFuncPtrs[1]);
            }
            else
                resultFormula = Handler._formulaNodeFormula(reportChildPtrs[ColPos - 1]);

            Range firstcell = TableRange.Resize[1, 1];

            // A table on the formula cell's own sheet is addressed by its A1 address; a table on
            // another sheet gets a full absolute address. This lets MatchFormula recognise
            // references written either way.
            string firstCellAddress = ((Worksheet)FormulaCell.Parent).Name == ((Worksheet)TableRange.Parent).Name ? firstcell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : CalculationHelper.FullAddress(firstcell, true, true);
            ReferenceHelpers.RangeReference resultExprRef;
            string functext;
            bool isRowIndex;
            ReportFunctionContext.ReportFunction reportFunction = ReportFunctionContext.ReportFunction.MatchFormula(this, resultFormula, firstCellAddress, out resultExprRef, out functext, out isRowIndex);
            // When MatchFormula recognises no report function, the raw result text is shown as
            // Function and Field is left unchanged.
            if (reportFunction == null)
            {
                Function = resultFormula;
                return;
            }
            Function = reportFunction.Description;
            if (isRowIndex)
            {
                Field = "<Row Index>";
                return;
            }
            // Field is set only when the referenced cell is on the table's sheet, in the table's
            // first row and within its columns; otherwise Field keeps its previous value.
            if (resultExprRef.SheetName.EqualsI(TableRange.Parent.Name as string) && TableRange.Row == resultExprRef.Start.Row && resultExprRef.Start.Col >= TableRange.Column && resultExprRef.Start.Col < TableRange.Column + TableRange.Columns.Count)
            {
                if (HeadersAboveTable && TableRange.Row > 1)
                {
                    // Reads the header cell one row above the referenced column. For example, a
                    // table starting at B3 and a reference in column D read D2, and " (Lookup
                    // Table)" is appended.
                    Field = (firstcell.Offset[-1, resultExprRef.Start.Col - TableRange.Column].Value2 as string) + " (Lookup Table)";
                }
                else
                {
                    Field = "Column " + MiscHelper.ColumnNumberToString(resultExprRef.Start.Col);
                }

            }
        }

        /// <summary>
        /// A two-dimensional pivot with more than one report argument returns without setting
        /// Function or Field. A single argument always uses index 0.
        /// </summary>
        void GetPivotReportExpression(IntPtr reportPtr, bool twoDPivot, int pivotRows, int pivotCols)
        {
            int childrenCount = Handler._formulaNodeChildrenCount(reportPtr);
            if (twoDPivot && childrenCount > 1)
                return;

            IntPtr[] reportChildPtrs = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(reportPtr, reportChildPtrs);

            int colpos = 0;
            if (childrenCount > 1)
            {
                // With row pivots, the index counts columns past the label columns; with only
                // column pivots, it counts rows past the label rows. For example, pivotRows 2 and
                // ColPos 4 give index 1, the second argument.
                if (pivotRows > 0)
                    colpos = ColPos - pivotRows - 1;
                else if (pivotCols > 0)
                    colpos = RowPos - pivotCols - 1;
            }

            string resultFormula = Handler._formulaNodeFormula(reportChildPtrs[colpos]);

            Range firstcell = TableRange.Resize[1, 1];

            string firstCellAddress = ((Worksheet)FormulaCell.Parent).Name == ((Worksheet)firstcell.Parent).Name ? firstcell.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : CalculationHelper.FullAddress(firstcell, true, true);
            ReferenceHelpers.RangeReference resultExprRef;
            string functext;
            bool isRowIndex;
            ReportFunctionContext.ReportFunction reportFunction = ReportFunctionContext.ReportFunction.MatchFormula(this, resultFormula, firstCellAddress, out resultExprRef, out functext, out isRowIndex);

            if (reportFunction == null)
            {
                Function = resultFormula;
                return;
            }

            Function = reportFunction.Description;
            if (isRowIndex)
            {
                Field = "<Row Index>";
                return;
            }

            if (resultExprRef.SheetName.EqualsI(TableRange.Parent.Name as string) && TableRange.Row == resultExprRef.Start.Row && resultExprRef.Start.Col >= TableRange.Column && resultExprRef.Start.Col < TableRange.Column + TableRange.Columns.Count)
            {
                // The same header lookup as the lookup path, but the field name is used without
                // the " (Lookup Table)" suffix.
                if (HeadersAboveTable && TableRange.Row > 1)
                {
                    Field = firstcell.Offset[-1, resultExprRef.Start.Col - TableRange.Column].Value2 as string;
                }
                else
                {
                    Field = "Column " + MiscHelper.ColumnNumberToString(resultExprRef.Start.Col);
                }
            }
        }

        /// <summary>
        /// Offsets are 0-based from the range's top-left cell. For the key range the row argument
        /// is ignored, because KeyRange already points at the chosen key row.
        /// </summary>
        public void GoToCell(int row, int col, bool isKeyRange = true)
        {
            // The range's sheet is activated first because Excel's Range.Select fails unless the
            // range's sheet is active.
            if (isKeyRange)
            {
                ((_Worksheet)KeyRange.Worksheet).Select();
                KeyRange.Resize[1, 1].Offset[0, col].Select();
            }
            else
            {
                ((_Worksheet)TableRange.Worksheet).Select();
                TableRange.Resize[1, 1].Offset[row, col].Select();
            }

        }

        /// <summary>
        /// The active cell captured when the window context was built; GoToHomeCommand returns to
        /// it.
        /// </summary>
        public Range FormulaCell { get; private set; }

        public DelegateCommand GoToHomeCommand { get; private set; }
        /// <summary>
        /// Activates FormulaCell's worksheet before selecting the cell, for the same reason as in
        /// GoToCell.
        /// </summary>
        private void OnGoToHomeCommandExecuted(DelegateCommand command)
        {
            ((_Worksheet)FormulaCell.Worksheet).Select();
            FormulaCell.Select();          

        }
    }
}
