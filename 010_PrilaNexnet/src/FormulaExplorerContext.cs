/*
 * Backs a formula explorer window for an Excel cell. It parses a formula into a native node tree
 * through the shared Handler, wraps the root in a FormulaNode held in Head, and exposes
 * DelegateCommands that act on the root or on the selected edit box. The private constructor takes
 * its formula from an already parsed pointer, from a fill source cell shifted to the active cell,
 * or from the active cell itself. CreateForStack, CreateForFilter and GetSelectContext find which
 * argument of a multi-cell stacking or filtering formula produced the active cell, then open the
 * explorer on that argument alone. Results are calculated on demand, cached until ClearResults,
 * and EnterFormula turns the edited formula into escaped text chunks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Text.RegularExpressions;
using System.Collections.ObjectModel;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using Application = Microsoft.Office.Interop.Excel.Application;
using CellValueFormatter = PrilaNex.AppModel.CellValueFormatter;
using StringUtils = PrilaNex.AppModel.StringUtils;

namespace PrilaNex.net
{
    class FormulaExplorerContext : WindowContext
    {

        private static readonly StringComparer StringComparer = StringComparer.CurrentCultureIgnoreCase;
        /// <summary>
        /// Excel instance taken from ExcelDnaUtil; FormulaCell and every factory read the active
        /// cell from it.
        /// </summary>
        public readonly Application App;
        private Range fillSourceCell;
        public bool ErrorState = false;
        private bool singleCell;
        public string RecentlyParsedFormula = null;

        public FormulaExplorerContext(IntPtr formulaNodePtr) : this(formulaNodePtr, null, false) { }

        /// <summary>
        /// The formula source is chosen in order: a non-null fillSource, then a non-zero
        /// formulaNodePtr, then the active cell's own content. Head, the commands and the flags are
        /// set only when a parse yields a non-zero pointer. A null active cell returns before any
        /// of them is set.
        /// </summary>
        private FormulaExplorerContext(IntPtr formulaNodePtr, Range fillSource, bool singleCell) {
            App = ExcelDnaUtil.Application as Application;
            FormulaCell = App.ActiveCell;
            // With no active cell the object stays unset: Head and the commands remain null.
            if(FormulaCell == null) { return; }
            if(fillSource != null) {
                fillSourceCell = fillSource;
                // CreateHandler must run before the first Handler call so that the parse below has
                // a handler to use.
                CreateHandler(false);
                // The source formula is parsed with the active cell's distance from the source as
                // row and column offsets. Example: source in row 2 and active cell in row 5 gives
                // a row offset of 3, and the same subtraction gives the column offset.
                formulaNodePtr = Handler._parseFormula(fillSource.Formula, 1, (FormulaCell.Row - fillSource.Row), (FormulaCell.Column - fillSource.Column), null, Area.Empty());
            }
            else if(formulaNodePtr == IntPtr.Zero) {
                string formula = "";
                // A cell without a formula contributes its value as text, so the explorer can
                // still open on a plain value.
                formula = CalculationHelper.Has_Formula(FormulaCell) ? (string)FormulaCell.Formula : CellValueFormatter.CellValueToStr(FormulaCell.Value2);
                // Empty content becomes a bare "=", and text without a leading "=" gets one, so
                // the parser always receives formula syntax. Example: value 42 becomes "=42".
                if (formula.Length == 0)
                    formula = "=";
                else if (formula[0] != '=') formula = "=" + formula;
                CreateHandler(false);
                formulaNodePtr = Handler._parseFormula(formula, 1, 0, 0, null, Area.Empty());
            }
            if(formulaNodePtr == IntPtr.Zero) {
                // A failed parse closes the window at once and leaves Head unset.
                OnClosed();
                return;
            }
            Head = new ObservableCollection<FormulaNode>();
            // The tree has a single root node; it is expanded so its first level is visible on
            // opening.
            Head.Add(new FormulaNode(this, null, formulaNodePtr, 0, 0) { IsExpanded = true });
            CalculateCommand = new DelegateCommand(OnCalculateCommandExecuted);
            ReferenceEditCommand = new DelegateCommand(OnReferenceEditCommandExecuted);
            GotoChildCommand = new DelegateCommand(OnGotoChildCommandExecuted);
            GotoParentCommand = new DelegateCommand(OnGotoParentCommandExecuted);
            HighlightCommand = new DelegateCommand(OnHighlightCommandExecuted);
            ToggleReferenceCommand = new DelegateCommand(OnToggleReferenceCommandExecuted);
            CommonInlinesCommand = new DelegateCommand(OnCommonInlinesCommandExecuted);
            AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
            ShowFormattedValueCommand = new DelegateCommand(OnShowFormattedValueCommandExecuted);
            NavigateToCommand = new DelegateCommand(OnNavigateToCommandExecuted);
            GoToHomeCommand = new DelegateCommand(OnGoToHomeCommandExecuted);
            _SelectedBox = null;
            // Setting F2Mode through its setter also pushes the value to the overlay layer when
            // one exists and raises a property change.
            F2Mode = false;
            IsCalculated = false;
            ShowFormattedValue = true;
            // When true, CalculateHelper evaluates only FormulaCell even if it belongs to an array
            // formula.
            this.singleCell = singleCell;
        }

        /// <summary>
        /// Opens the explorer on the fill source's formula as it would read at the active cell, and
        /// calculates that single cell only.
        /// </summary>
        public static FormulaExplorerContext CreateForFill(Range sourceCell) {
            return new FormulaExplorerContext(IntPtr.Zero, sourceCell, true);
        }

        /// <summary>
        /// Walks the top-level arguments of the formula in topFormulaCell, adding up each
        /// argument's row count until the total reaches the active cell's row. rowPos and colPos
        /// are 1-based positions of the active cell inside the block that begins at topFormulaCell.
        /// A SelectRows.SK argument is handed to GetSelectContext. A plain reference argument is
        /// mapped to the matching source cell, which is then explored on its own. If no argument
        /// covers rowPos, the explorer falls back to the active cell's own formula.
        /// </summary>
        public static FormulaExplorerContext CreateForStack(Range topFormulaCell) {
            string enteredFormula = (string)topFormulaCell.Formula;
            Range currentFormulaCell = ((Application)ExcelDnaUtil.Application).ActiveCell;
            int rowPos = currentFormulaCell.Row - topFormulaCell.Row + 1;
            int colPos = currentFormulaCell.Column - topFormulaCell.Column + 1;

            Range finalSelectCell = null;

            CreateHandler(false);
            IntPtr formulaNodePtr = Handler._parseFormula(enteredFormula, 1, 0, 0, null, Area.Empty());
            // The formula's sheet is selected before the cell is calculated below;
            // GetSelectContext and CalculateHelper do the same before calculating.
            topFormulaCell.Worksheet.Select(Type.Missing);
            string sheetName = topFormulaCell.Parent.Name;
            int childrenCount = Handler._formulaNodeChildrenCount(formulaNodePtr);
            int totalRowCount = 0;
            for(int i = 0; i < childrenCount; i++) {
                // The formula is parsed again on every pass and children are read from the new
                // tree, so children[i] always belongs to a freshly parsed tree.
                formulaNodePtr = Handler._parseFormula(enteredFormula, 1, 0, 0, null, Area.Empty());
                IntPtr[] children = new IntPtr[childrenCount];
                Handler._formulaNodeChildren(formulaNodePtr, children);
                string text = Handler._formulaNodeFormula(children[i]);
                if(  Handler._formulaNodeType(children[i]) == FormulaNodeType.FunctionCall && 
                     Handler._formulaNodeHeader(children[i]) == "SelectRows.SK"
                ) {
                    // The SelectRows.SK call is parsed as a formula of its own so that its value,
                    // and with it its row count, can be read after the calculation.
                    IntPtr rowNodePtr = Handler._parseFormula("=" + text, 1, 0, 0, null, Area.Empty());
                    // The whole array is calculated when topFormulaCell is part of one; otherwise
                    // only that cell. The Handler takes 0-based row and column numbers, hence the
                    // minus one.
                    CalculationHelper.RunCalculation(() => {
                        if(CalculationHelper.Has_Array(topFormulaCell)) {
                            Handler._calculateCellFormula(sheetName, topFormulaCell.CurrentArray.Row - 1, topFormulaCell.CurrentArray.Column - 1, topFormulaCell.CurrentArray.Rows.Count, topFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                        } else {
                            Handler._calculateCellFormula(sheetName, topFormulaCell.Row - 1, topFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
                        }
                    });
                    ExpressionValue rowExp = new ExpressionValue(Handler._formulaNodeValuePtr(rowNodePtr));
                    // rowsBefore holds the rows of all earlier parts. Example: parts of 4 and 6 rows
                    // with rowPos 7 select the second part, row 7 - 4 = 3 within it.
                    int rowsBefore = totalRowCount;
                    totalRowCount += rowExp.Rows;
                    if(totalRowCount >= rowPos) {
                        string overallFormula = "=" + text;
                        return GetSelectContext(rowNodePtr, topFormulaCell, overallFormula, (rowPos - rowsBefore), colPos);
                    }
                }  else {
                    CalculationHelper.RunCalculation(() => {
                        if(CalculationHelper.Has_Array(topFormulaCell)) {
                            Handler._calculateCellFormula(sheetName, topFormulaCell.CurrentArray.Row - 1, topFormulaCell.CurrentArray.Column - 1, topFormulaCell.CurrentArray.Rows.Count, topFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                        } else {
                            Handler._calculateCellFormula(sheetName, topFormulaCell.Row - 1, topFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
                        }
                    });
                    // A non-SelectRows.SK argument is read as a range reference, resolved against
                    // the active cell.
                    string reference = Handler._formulaNodeReference(children[i]);
                    RefBox refBox = new RefBox(currentFormulaCell, reference);
                    // Same running total as above. Example: a reference starting at row 10 with
                    // rowsBefore 4 and rowPos 7 picks row 10 + (7 - 4 - 1) = 12.
                    int rowsBefore = totalRowCount;
                    totalRowCount += (refBox.End.Row - refBox.Start.Row + 1);
                    if(totalRowCount >= rowPos) {
                        int row = refBox.Start.Row + (rowPos - rowsBefore - 1);
                        // The column is clamped to the reference's last column. Example: with a
                        // 3-column reference, colPos 2 picks the second column, while colPos 3 or
                        // 5 both pick the last column.
                        int col = ((refBox.End.Column - refBox.Start.Column + 1) > colPos) ? (refBox.Start.Column + colPos - 1) : refBox.End.Column;
                        Worksheet sheet = refBox.Sheet;
                        finalSelectCell = sheet.Cells[row, col];
                        break;
                    }
                }
            }
            if(finalSelectCell != null) {
                // The chosen cell is explored through a formula that only refers to it. The
                // address comes from FullAddress with all flags false.
                IntPtr newPtr = Handler._parseFormula("=" + CalculationHelper.FullAddress(finalSelectCell, false, false, false), 1, 0, 0, null, Area.Empty());
                return new FormulaExplorerContext(newPtr, null, true);
            }
            return new FormulaExplorerContext(IntPtr.Zero);
        }

        /// <summary>
        /// Treats the whole formula in topFormulaCell as one filtering call. It calculates that
        /// cell, then lets GetSelectContext find the source cell behind the active cell's row and
        /// column.
        /// </summary>
        public static FormulaExplorerContext CreateForFilter(Range topFormulaCell) {
            string enteredFormula = (string)topFormulaCell.Formula;
            Range currentFormulaCell = ((Application)ExcelDnaUtil.Application).ActiveCell;
            int rowPos = currentFormulaCell.Row - topFormulaCell.Row + 1;
            int colPos = currentFormulaCell.Column - topFormulaCell.Column + 1;

            CreateHandler(false);
            IntPtr selectFormula = Handler._parseFormula(enteredFormula, 1, 0, 0, null, Area.Empty());
            topFormulaCell.Worksheet.Select(Type.Missing);
            string sheetName = topFormulaCell.Parent.Name;
            CalculationHelper.RunCalculation(() => {
                if(CalculationHelper.Has_Array(topFormulaCell)) {
                    Handler._calculateCellFormula(sheetName, topFormulaCell.CurrentArray.Row - 1, topFormulaCell.CurrentArray.Column - 1, topFormulaCell.CurrentArray.Rows.Count, topFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                } else {
                    Handler._calculateCellFormula(sheetName, topFormulaCell.Row - 1, topFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
                }
            });
            return GetSelectContext(selectFormula, topFormulaCell, enteredFormula, rowPos, colPos);
        }

        /// <summary>
        /// Locates the source of one result cell of a filtering formula. The first argument must be
        /// a reference, the column range; any FilterBy.SK arguments only shift where text is
        /// inserted, and a Report.SK argument, if present, picks the output columns. The formula is
        /// rewritten so the calculation returns, for each output row, a row count taken from the
        /// column range. The value at rowPos then becomes the row offset for parsing the selected
        /// cell's text. A first argument that is not a reference falls back to the active cell's
        /// own formula.
        /// </summary>
        private static FormulaExplorerContext GetSelectContext(IntPtr selectFormulaPtr, Range topFormulaCell, string formula, int rowPos, int colPos) {
            var currentFormulaCell = ((Application)ExcelDnaUtil.Application).ActiveCell;
            topFormulaCell.Worksheet.Select(Type.Missing);

            string sheetName = topFormulaCell.Parent.Name;

            int childrenCount = Handler._formulaNodeChildrenCount(selectFormulaPtr);
            IntPtr[] children = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(selectFormulaPtr, children);
            string text = Handler._formulaNodeFormula(children[0]);
            string columnReference = Handler._formulaNodeReference(children[0]);
            if(string.IsNullOrEmpty(columnReference)) {
                return new FormulaExplorerContext(IntPtr.Zero);
            }
            RefBox columnRefBox = new RefBox(currentFormulaCell, columnReference);
            // Text of a Report.SK call that counts rows from a FixRef.SK of the column range's
            // first cell to that same cell; it replaces or is added to the report part of the
            // formula.
            string forRowPos = "Report.SK(" + "ROWS(" + "FixRef.SK(" + columnRefBox.Start.ToString() + ")" +
                                ":" + (columnRefBox.Start.ToString()) + "))";
            // Insertion index into the formula string: a fixed count plus the first argument's
            // length, moved further by each FilterBy.SK argument met before Report.SK.
            int rowPosOffset = 16 + text.Length;
            string reportFormula = null, modifiedFormulaText = null, finalSelectCellText = null;
            var found = false;
            // Scanning starts at the second argument; it stops at the first Report.SK call, so
            // FilterBy.SK arguments after it do not move the offset.
            for(int i = 1; i < childrenCount; i++) {
                if(Handler._formulaNodeType(children[i]) == FormulaNodeType.FunctionCall &&
                    Handler._formulaNodeHeader(children[i]) == "FilterBy.SK") {
                    string filterFormula = Handler._formulaNodeFormula(children[i]);
                    rowPosOffset += filterFormula.Length + 1;
                }
                if(Handler._formulaNodeType(children[i]) == FormulaNodeType.FunctionCall &&
                   Handler._formulaNodeHeader(children[i]) == "Report.SK") {
                    var child = children[i];
                    reportFormula = Handler._formulaNodeFormula(child);
                    var newChildren = new IntPtr[Handler._formulaNodeChildrenCount(child)];
                    Handler._formulaNodeChildren(child, newChildren);
                    var position = 0;
                    // position counts output columns across the Report.SK arguments: a reference
                    // adds its width, and any other argument adds one column.
                    foreach(IntPtr newChild in newChildren) {
                        var newText = Handler._formulaNodeFormula(newChild);
                        var newReference = Handler._formulaNodeReference(newChild);
                        if(!string.IsNullOrEmpty(newReference)) {
                            RefBox newrefBox = new RefBox(currentFormulaCell, newReference);
                            int startPosition = position;
                            position += newrefBox.Cols();
                            // A reference that ends before colPos is skipped whole; continue also
                            // skips the single-column increment below.
                            if(position < colPos)
                                continue;
                            var rangeCell = newrefBox.RangeInExcel();
                            // Moves to the reference's top-left cell, then across to the wanted
                            // column. Example: Report.SK(B1:C1, x) with colPos 2 gives position 2,
                            // so the offset is 2 - 0 - 1 = 1, which is C1.
                            rangeCell = rangeCell.Resize[1, 1].Offset[0, (colPos - startPosition - 1)];
                            if(StringUtils.EqualsI(columnRefBox.Sheet.Name, rangeCell.Parent.Name as string) && rangeCell.Row >= columnRefBox.Start.Row
                               && rangeCell.Row <= columnRefBox.End.Row && rangeCell.Column >= columnRefBox.Start.Column &&
                               rangeCell.Column <= columnRefBox.End.Column) {
                                // A column that lies inside the column range is moved up to the
                                // range's first row. The row offset parsed later then counts rows
                                // down from that first row.
                                rangeCell = rangeCell.Offset[columnRefBox.Start.Row - rangeCell.Row, 0];
                                finalSelectCellText = CalculationHelper.FullAddress(rangeCell, false, false, false);
                                break;
                            } else {
                                finalSelectCellText = CalculationHelper.FullAddress(rangeCell, true, true, false);
                                break;
                            }
                        }
                        position++;
                        // A non-reference argument is an expression column. Example:
                        // Report.SK(B1:C1, x*2) with colPos 3 reaches position 3 here, so found is
                        // set and its text is explored.
                        if(position == colPos) {
                            found = true;
                            finalSelectCellText = newText;
                            break;
                        }
                    }
                    break;
                }
            }
            if(string.IsNullOrEmpty(reportFormula)) {
                // With no Report.SK, the row-count call is inserted as a new argument at
                // rowPosOffset, and the selected cell is the column range's first cell shifted
                // colPos - 1 columns right.
                forRowPos += ",";
                modifiedFormulaText = formula.Insert(rowPosOffset, forRowPos);
                finalSelectCellText = CalculationHelper.FullAddress(columnRefBox.RangeInExcel().Resize[1, 1].
                    Offset[0, colPos - 1], false, false, false);
            } else {
                // With a Report.SK, string.Replace swaps its text for the row-count call, so the
                // result keeps one value per row.
                modifiedFormulaText = formula.Replace(reportFormula, forRowPos);
            }
            IntPtr rowNodePtr = Handler._parseFormula(modifiedFormulaText, 1, 0, 0, null, Area.Empty());
            CalculationHelper.RunCalculation(() => {
                if(CalculationHelper.Has_Array(topFormulaCell)) {
                    Handler._calculateCellFormula(sheetName, topFormulaCell.CurrentArray.Row - 1, topFormulaCell.CurrentArray.Column - 1, topFormulaCell.CurrentArray.Rows.Count, topFormulaCell.CurrentArray.Columns.Count, 0, IntPtr.Zero, 0);
                } else {
                    Handler._calculateCellFormula(sheetName, topFormulaCell.Row - 1, topFormulaCell.Column - 1, 0, 0, 0, IntPtr.Zero, 0);
                }
            });
            // Row rowPos - 1 of the first result column holds the row count for the active cell's
            // output row. Example: a value of 5 makes the explored formula parse with a row offset
            // of 4.
            int rows = Convert.ToInt32(new ExpressionValue(Handler._formulaNodeValuePtr(rowNodePtr)).GetArrayCellValue(rowPos - 1, 0));

            // The column range converted to the 0-based Area that the parser takes. It is passed
            // only for expression columns, together with the range's sheet name.
            Area area = new Area(columnRefBox.Start.Row - 1, columnRefBox.End.Row - 1, columnRefBox.Start.Column - 1, columnRefBox.End.Column - 1);
            IntPtr newPtr;
            if(found) {
                newPtr = Handler._parseFormula("=" + (finalSelectCellText), 1, rows - 1, 0, columnRefBox.Sheet.Name, area);
            } else {
                newPtr = Handler._parseFormula("=" + (finalSelectCellText), 1, rows - 1, 0, null, Area.Empty());
            }
            return new FormulaExplorerContext(newPtr, null, true);
        }

        /// <summary>
        /// Applies the current F2Mode to the overlay after load; at construction time
        /// OverlayLayer.Current may not be set yet.
        /// </summary>
        public override void OnLoaded(object sender, RoutedEventArgs e) {
            base.OnLoaded(sender, e);
            OverlayLayer.Current.IsEditingCustom = F2Mode;
        }

        public ObservableCollection<FormulaNode> Head { get; private set; }
        public Range FormulaCell { get; private set; }


        public DelegateCommand CalculateCommand { get; private set; }
        void OnCalculateCommandExecuted(DelegateCommand command) {
            CalculateHelper(false, IntPtr.Zero);
        }
        /// <summary>
        /// Calculates at most once until ClearResults resets IsCalculated. A repeat call returns
        /// IntPtr.Zero without calculating. The Handler receives getDefFuncCalInfo as 1 or 0 along
        /// with funcPtr, and its return pointer is passed on to the caller. Afterwards the root
        /// node refreshes the results shown for the whole tree.
        /// </summary>
        public IntPtr CalculateHelper(bool getDefFuncCalInfo, IntPtr funcPtr) {
            if(IsCalculated)
                return IntPtr.Zero;
            FormulaCell.Worksheet.Select(Type.Missing);
            string sheetName = FormulaCell.Parent.Name;
            IntPtr defFuncCalcInfoPtr = IntPtr.Zero;
            CalculationHelper.RunCalculation(() => {
                var cell = FormulaCell;
                // A cell inside an array formula is calculated over the whole array unless the
                // context was made for a single cell.
                if(CalculationHelper.Has_Array(cell) && !singleCell) {
                    defFuncCalcInfoPtr = Handler._calculateCellFormula(sheetName, cell.CurrentArray.Row - 1, cell.CurrentArray.Column - 1, cell.CurrentArray.Rows.Count, cell.CurrentArray.Columns.Count, getDefFuncCalInfo ? 1 : 0, funcPtr, 0);
                } else {
                    defFuncCalcInfoPtr = Handler._calculateCellFormula(sheetName, cell.Row - 1, cell.Column - 1, 0, 0, getDefFuncCalInfo ? 1 : 0, funcPtr, 0);
                }
            });
            IsCalculated = true;
            Head[0].UpdateResults();
            return defFuncCalcInfoPtr;
        }

        public DelegateCommand ReferenceEditCommand { get; private set; }
        void OnReferenceEditCommandExecuted(DelegateCommand command) {
            // Each command below forwards to the selected edit box and does nothing while no box
            // is selected.
            if(SelectedBox != null) SelectedBox.ReferenceEdit();
        }

        public DelegateCommand GotoChildCommand { get; private set; }
        void OnGotoChildCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.GotoChild();
        }

        public DelegateCommand GotoParentCommand { get; private set; }
        void OnGotoParentCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.GotoParent();
        }

        public DelegateCommand HighlightCommand { get; private set; }
        void OnHighlightCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.Highlight();
        }

        public DelegateCommand ToggleReferenceCommand { get; private set; }
        void OnToggleReferenceCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.ToggleRef();
        }

        public DelegateCommand CommonInlinesCommand { get; private set; }
        void OnCommonInlinesCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.CommonInlines();
        }

        public DelegateCommand NavigateToCommand { get; private set; }
        void OnNavigateToCommandExecuted(DelegateCommand command) {
            if(SelectedBox != null) SelectedBox.GoToCell();
        }

        public DelegateCommand GoToHomeCommand { get; private set; }
        void OnGoToHomeCommandExecuted(DelegateCommand command) {
            // The sheet is selected first, because Range.Select fails in Excel when the range's
            // sheet is not active.
            FormulaCell.Worksheet.Select(Type.Missing);
            FormulaCell.Select();

        }

        FormulaEditBox _SelectedBox = null;
        public FormulaEditBox SelectedBox { get { return _SelectedBox; } set { _SelectedBox = value; } }

        public const string F2ModeProperty = "F2Mode";
        bool _F2Mode = false;
        public bool F2Mode {
            get { return _F2Mode; }
            set {
                // OverlayLayer.Current can be null, as during construction; the value is still
                // stored and announced.
                if(OverlayLayer.Current != null) OverlayLayer.Current.IsEditingCustom = value;
                _F2Mode = value;
                RaisePropertyChanged(F2ModeProperty);
            }
        }

        /// <summary>
        /// Filled by EnterFormula for the caller to read after the window closes; null until then.
        /// </summary>
        public List<string> FinalFormula;

        public DelegateCommand AcceptCommand { get; private set; }
        void OnAcceptCommandExecuted(DelegateCommand command) {
            // No formula is entered while ErrorState is set.
            if(ErrorState) return;
            EnterFormula();
        }

        /// <summary>
        /// Yields consecutive pieces of at most maxChunkSize characters. Example: 250 characters
        /// with a size of 120 give 120, 120 and 10. An empty string yields nothing.
        /// </summary>
        private static IEnumerable<string> ChunksUpto(string str, int maxChunkSize) {
            for (int i = 0; i < str.Length; i += maxChunkSize)
                yield return str.Substring(i, Math.Min(maxChunkSize, str.Length - i));
        }

        public void EnterFormula() {
            FinalFormula = new List<string>();
            foreach(string formula in FormulaExplorerContext.ChunksUpto(Head[0].Formula, 120)) {
                // Wraps each of [ ] + ^ % ~ ( ) { } in braces, the escaping rule of the SendKeys
                // key syntax. Example: "=SUM(A1)" becomes "=SUM{(}A1{)}".
                FinalFormula.Add(Regex.Replace(formula, @"[][+^%~(){}]", "{$0}"));
            }
            // Closes the window through the cancel path; the caller reads the result from
            // FinalFormula.
            RaiseCanceled();
        }

        public const string ShowFormattedValueProperty = "ShowFormattedValue";
        bool _ShowFormattedValue = false;
        public bool ShowFormattedValue {
            get { return _ShowFormattedValue; }
            set {
                _ShowFormattedValue = value;
                RaisePropertyChanged(ShowFormattedValueProperty);
            }
        }

        public DelegateCommand ShowFormattedValueCommand { get; set; }
        void OnShowFormattedValueCommandExecuted(DelegateCommand command) {
            // Flips the flag without the property setter, then redraws values only if results
            // already exist.
            _ShowFormattedValue = !_ShowFormattedValue;
            if(IsCalculated) {
                Head[0].UpdateResults();
            }
        }

        public bool IsCalculated { get; private set; }

        /// <summary>
        /// Clears the shown results and allows the next CalculateHelper call to calculate again.
        /// </summary>
        public void ClearResults() {
            Head[0].ClearResults();
            IsCalculated = false;
        }

        /// <summary>
        /// In F2 editing mode, a range picked with the mouse is added to the selected edit box as a
        /// reference. The box then gets the focus back and its reference display is hidden.
        /// </summary>
        public override void OnMouseSelection(Area area) {
            if(F2Mode && SelectedBox != null) {
                SelectedBox.AddReference(area);
                SelectedBox.Focus();
                SelectedBox.ShowHideRef(false);
            }
        }
    }

}
