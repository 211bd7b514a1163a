/*
 * Keeps the list of report columns behind a report formula. When the user reorders or removes
 * columns, it works out where each old output column went so that formulas elsewhere that use the
 * old output can be rewritten. UpdateTargetRangeRef and UpdateOldReportColumns record the old
 * output range and column list. UpdateSwappedColsMapping then compares that snapshot with the
 * current ReportItems and fills SwappedColsMapping and SwappedCols. UpdateDependentFormulas reads
 * OldTargetRangeRef and SwappedCols from those steps and passes them to the handler for each
 * dependent range. ReportFunction matches and builds per-column formula patterns, and
 * ReportColumnItem is the bindable column row whose header follows its function and column until
 * the user edits it.
 */
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static PrilaNex.net.FilterTree;
using static PrilaNex.net.ReferenceHelpers;
using static PrilaNex.net.CalculationHelper;

namespace PrilaNex.net
{
   abstract class ReportFunctionContext : FunctionContextBase
    {
        public ReportFunctionContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext, object additionalParameter) : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        public ObservableCollection<ReportColumnItem> ReportItems { get; private set; } = new ObservableCollection<ReportColumnItem>();
        /// <summary>
        /// Snapshot of the column list, taken before an edit and compared with ReportItems
        /// afterwards.
        /// </summary>
        public ObservableCollection<ReportColumnItem> OldSelectedReportItems = new ObservableCollection<ReportColumnItem>();
        /// <summary>
        /// Row 0 describes the whole old output range. Each later row maps one old column cell to
        /// its new cell, or to -1/-1 if that column was removed. All coordinates are stored as
        /// zero-based doubles.
        /// </summary>
        public object[,] SwappedCols;
        public Excel.Range OldTargetRangeRef;
        /// <summary>
        /// Maps a single absolute cell in the reference row (one per old column) to its new cell,
        /// or to an empty RangeReference for a removed column. Columns that kept their position get
        /// no entry.
        /// </summary>
        public Dictionary<RangeReference, RangeReference> SwappedColsMapping = new Dictionary<RangeReference, RangeReference>();

        /// <summary>
        /// The bottom row is top plus the row count from GetRowsOfArrayFormula. The right column
        /// adds width only when the cell holds an array. Example: ReferenceCell B3 in a 4-column
        /// array, with a row count of 10, gives B3:E13. A lone cell with a row count of 0 gives
        /// B3:B3.
        /// </summary>
        public void UpdateTargetRangeRef(Excel.Application app)
        {
            int top = ReferenceCell.Row;
            int bottom = top + CalculationHelper.GetRowsOfArrayFormula(ReferenceCell.Worksheet.Name, ReferenceCell.Row, ReferenceCell.Column);
            int left = ReferenceCell.Column;
            int right = left + (CalculationHelper.Has_Array(ReferenceCell) ? ReferenceCell.CurrentArray.Columns.Count - 1 : 0);
            string sheetName = ReferenceCell.Worksheet.Name;
            string topLeft = ReferenceHelpers.RowColToAddress(top, left, rowAbsolute: false, colAbsolute: false);
            string bottomRight = ReferenceHelpers.RowColToAddress(bottom, right, rowAbsolute: false, colAbsolute: false);
            // Apostrophes in the sheet name are doubled inside the quotes, so a sheet named Q1's
            // becomes 'Q1''s'!.
            OldTargetRangeRef = app.Range["'" + sheetName.Replace("'", "''") + "'!" + topLeft + ":" + bottomRight];
        }

        /// <summary>
        /// Copies the item references, not the items. Only the membership and order of the list are
        /// frozen, and later edits to an item's properties also show in the snapshot.
        /// </summary>
        public void UpdateOldReportColumns()
        {
            OldSelectedReportItems.Clear();
            foreach (ReportColumnItem i in this.ReportItems)
                OldSelectedReportItems.Add(i);
        }

        /// <summary>
        /// Works by position: the old item at index n stood in column ReferenceCell.Column + n (+1
        /// for a pivot). The first current item with the same custom value, or the same Info, gives
        /// its new index. Example: reference column 2, old [A,B,C], new [C,A]. A maps column 2 to
        /// column 3, B (gone) maps to an empty reference, and C maps column 4 to column 2.
        /// </summary>
        public void UpdateSwappedColsMapping(bool isPivot = false)
        {
            SwappedColsMapping.Clear();
            int rowIndex = 0;
            foreach (ReportColumnItem oldItem in OldSelectedReportItems)
            {
                int newRowIndex = 0;
                bool found = false;
                // In a pivot layout the report columns start one column to the right of
                // ReferenceCell.
                int offset = isPivot ? 1 : 0;

                var oldRef = new CellReference() { Row = ReferenceCell.Row, Col = ReferenceCell.Column + rowIndex + offset, RowAbs = true, ColAbs = true };
                var oldRange = new RangeReference() { SheetName = ReferenceCell.Worksheet.Name, Start = oldRef, End = oldRef };

                foreach (ReportColumnItem newItem in this.ReportItems)
                {
                    // A custom item is only compared with custom items, and a column item only
                    // with column items. The first match ends the search.
                    if ((oldItem.IsCustom && newItem.IsCustom && oldItem.CustomValue == newItem.CustomValue)
                        || (!newItem.IsCustom && !oldItem.IsCustom && oldItem.Info == newItem.Info))
                    {
                        found = true;
                        // Same position means nothing moved, so no mapping entry is recorded for
                        // this column.
                        if (rowIndex == newRowIndex)
                            break;

                        var newRef = new CellReference() { Row = ReferenceCell.Row, Col = ReferenceCell.Column + newRowIndex + offset, RowAbs = true, ColAbs = true };
                        var newRange = new RangeReference() { SheetName = ReferenceCell.Worksheet.Name, Start = newRef, End = newRef };

                        SwappedColsMapping[oldRange] = newRange;
                        break;
                    }
                    newRowIndex++;
                }

                // property was removed
                if (!found)
                    SwappedColsMapping[oldRange] = new RangeReference();
                rowIndex++;
            }
            // The array is only rebuilt when something moved or was removed and the old range was
            // recorded. Otherwise SwappedCols keeps whatever it held before.
            if (SwappedColsMapping.Count > 0 && OldTargetRangeRef != null)
            {
                // One header row plus one row per mapping, with five fields: sheet, old row, old
                // column, new row, new column.
                SwappedCols = new object[SwappedColsMapping.Count + 1, 5];

                // add a mapping of the ReferenceCell itself:
                SwappedCols[0, 0] = OldTargetRangeRef.Worksheet.Name;
                SwappedCols[0, 1] = OldTargetRangeRef.Row - 1.0; //zero-based index for range
                SwappedCols[0, 2] = OldTargetRangeRef.Column - 1.0; //zero-based index for range
                // Unlike the later rows, fields 3 and 4 of row 0 hold the old range's bottom-right
                // corner. Example: old range B3:E13 gives row 0 = sheet, 2, 1, 12, 4.
                SwappedCols[0, 3] = (double)OldTargetRangeRef.Row + OldTargetRangeRef.Rows.Count - 2.0; // zero-based index
                SwappedCols[0, 4] = (double)OldTargetRangeRef.Column + OldTargetRangeRef.Columns.Count - 2.0; // zero-based index

                int index = 1;
                foreach (var map in SwappedColsMapping)
                {
                    SwappedCols[index, 0] = map.Key.SheetName;
                    SwappedCols[index, 1] = map.Key.Start.Row - 1.0; //zero-based index for range
                    SwappedCols[index, 2] = map.Key.Start.Col - 1.0; //zero-based index for range
                    // An empty RangeReference, as stored for a removed column, has null Start and
                    // End. It is written as -1/-1.
                    if (map.Value.Start == null && map.Value.End == null)
                    {
                        SwappedCols[index, 3] = -1.0;
                        SwappedCols[index, 4] = -1.0;
                    }
                    else
                    {
                        SwappedCols[index, 3] = map.Value.Start.Row - 1.0; //zero-based index for range
                        SwappedCols[index, 4] = map.Value.Start.Col - 1.0; //zero-based index for range
                    }
                    index++;
                }
            }
        }

        /// <summary>
        /// Only runs when a mapping exists and the UpdateDependentFormulas setting is on. Any
        /// exception ends the remaining rewrites, and nothing is reported to the caller.
        /// </summary>
        public void UpdateDependentFormulas()
        {
            try
            {
                if (SwappedColsMapping.Count > 0 && SKSettings.Instance.UpdateDependentFormulas)
                {
                    int rowIndex = OldTargetRangeRef.Row;
                    int rowCount = OldTargetRangeRef.Row + OldTargetRangeRef.Rows.Count;
                    int columnIndex = OldTargetRangeRef.Column;
                    int columnCount = OldTargetRangeRef.Column + OldTargetRangeRef.Columns.Count;
                    // The old range is passed as first row and column plus last row and column,
                    // both inclusive, hence the -1 on the counts. Each result row holds a sheet
                    // name followed by four corner coordinates.
                    var arr = new ExpressionValue(CalculationHandler._getDependentRanges(OldTargetRangeRef.Worksheet.Name, rowIndex, columnIndex, rowCount - 1, columnCount - 1));
                    for (int i = 0; i < arr.Rows; i++)
                    {
                        // Result cells come back as boxed doubles. They are unboxed to double and
                        // then truncated to int before being turned into an address.
                        string topLeftAddress = ReferenceHelpers.RowColToAddress((int)(double)arr.GetArrayCellValue(i, 1), (int)(double)arr.GetArrayCellValue(i, 2), false, false);
                        string bottomRightAddress = ReferenceHelpers.RowColToAddress((int)(double)arr.GetArrayCellValue(i, 3), (int)(double)arr.GetArrayCellValue(i, 4), false, false);
                        string sheetName = CellValueFormatter.CellValueToStr(arr.GetArrayCellValue(i, 0));
                        var range = ((Excel.Application)ExcelDnaUtil.Application).Range["'" + sheetName.Replace("'", "''") + "'!" + topLeftAddress + ":" + bottomRightAddress];

                        // A fresh ExpressionValue holding SwappedCols is built for each dependent
                        // range and disposed at the end of the block. The handler receives its
                        // Address, not the array itself.
                        using (var expVal = new ExpressionValue(SwappedCols.GetLength(0), SwappedCols.GetLength(1), false, false))
                        {
                            expVal.CopyFromArray(SwappedCols);
                            if (CalculationHelper.Has_Array(range))
                            {
                                // An array formula is read from its top-left cell and written back
                                // over the whole range through SetArrayFormula. A plain formula is
                                // rewritten in place.
                                dynamic formulaArray = (range[1, 1] as Excel.Range).FormulaArray;
                                // The handler's result has no leading equals sign, so "=" is added
                                // here and on the plain-formula path.
                                ArrayHelpers.SetArrayFormula(range, "=" + WindowContext.Handler._getColsSwappedFormulaString(formulaArray, OldTargetRangeRef.Worksheet.Name, expVal.Address), true);
                            }
                            else
                            {
                                range.Formula = "=" + WindowContext.Handler._getColsSwappedFormulaString(range.Formula, OldTargetRangeRef.Worksheet.Name, expVal.Address);
                            }
                        }

                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// A formula pattern whose "@" marks stand for a column reference. HasColName is stored as
        /// given.
        /// </summary>
        internal class ReportFunction : FormulaPattern
        {
            public ReportFunction(string value, string description, bool hasColName) : base(value, description)
            {
                this.HasColName = hasColName;
            }

            public bool HasColName { get; private set; }

            /// <summary>
            /// Picks the pattern list by context kind. Pivot contexts get the pivot list, an export
            /// context gets the export list, and any other context gets the VLookup list. Returns
            /// the first pattern that matches. If none match and headCellRange is given, the
            /// ROWS(FixRef.SK(head):head) form of the head reference in the formula is replaced by
            /// the plain head reference and the list is tried again. A match on that second pass
            /// sets isRowIndex.
            /// </summary>
            public static ReportFunction MatchFormula(WindowContext context, string formula, string headCellRange, out RangeReference range, out string expression, out bool isRowIndex)
            {
                range = null;
                expression = null;
                isRowIndex = false;
                string sheetName = context.ReferenceCell.Worksheet.Name;
                var functions = context is PivotTableContext || ((context as VLookupCustomContext)?.Pivot ?? false)
                    ? PivotTableContext.ReportFunctions : context is ExportToExcelContext
                        ? ExportToExcelContext.ReportFunctions : VLookupContext.ReportFunctions;
                foreach (var item in functions)
                {
                    if (item.MatchFormula(sheetName, formula, out range, out expression))
                        return item;
                }

                // maybe formula has $A$1 instead of ROWS($A$1:$A1)
                if (headCellRange == null)
                    return null;
                // Example: for head $A$1 the searched text is ROWS(FixRef.SK($A$1):$A$1).
                string rowIndexRef = GetRowIndexReference(headCellRange);
                if (formula.Contains(rowIndexRef))
                {
                    var newFormula = formula.Replace(rowIndexRef, headCellRange);
                    foreach (var item in functions)
                    {
                        if (item.MatchFormula(sheetName, newFormula, out range, out expression))
                        {
                            isRowIndex = true;
                            return item;
                        }
                    }
                }
                return null;
            }

            /// <summary>
            /// Every "@" in the pattern is replaced by the column reference. For row-index columns
            /// the reference is first wrapped in the ROWS form. Example: a pattern SUM(@) with
            /// reference $B$2 gives SUM($B$2).
            /// </summary>
            public string ToFormula(ColumnInfo info, WindowContext context)
            {
                string reference = info.GetFormulaText(context); 
                return this.Value.Replace("@", info.IsRowIndex ? GetRowIndexReference(reference) : reference);
            }

            /// <summary>
            /// The export variant substitutes the reference as it is, with no row-index wrapping.
            /// </summary>
            public string ToFormula(ExportToExcelContext.ColumnInfo info, WindowContext context)
            {
                string reference = info.GetFormulaText(context);
                return this.Value.Replace("@", reference);
            }

            public static string GetRowIndexReference(string head)
            {
                return "ROWS(FixRef.SK(" + head + "):" + head + ")";
            }
        }

        /// <summary>
        /// One bindable report column. It is either a source column with a ReportFunction or a
        /// custom expression, plus an optional no-match value. Its header tracks the default from
        /// the owning context until the user changes it.
        /// </summary>
        internal class ReportColumnItem : PropertyChangedNotifier, ISortCriterion
        {
            private FilterTree.ColumnInfo _Info;
            private ReportFunction _Function;
            private string _DisplayName;
            private RefEditValue _CustomValue;
            private RefEditValue _NoMatchValue;
            IReportColumnsContext context;

            public ReportColumnItem(IReportColumnsContext context, FilterTree.ColumnInfo info, ReportFunction function, string headerName = "", string noMatchValue = "")
            {
                this.context = context;
                _Info = info;
                _DisplayName = headerName;
                DeleteCommand = new DelegateCommand(OnDeleteCommandExcecuted);
                this._NoMatchValue = RefEditValue.FromFormulaText(noMatchValue, context as WindowContext, true);
                _Function = function;
            }

            /// <summary>
            /// Info starts as the Custom marker. Setting CustomValue through its property may then
            /// replace Info with the column the expression selects. The direct cast throws if the
            /// context is not a WindowContext.
            /// </summary>
            public ReportColumnItem(IReportColumnsContext context, string customExpression, string headerName = "", string noMatchValue = "")
            {
                this.context = context;
                _Info = FilterTree.ColumnInfo.Custom;
                _DisplayName = headerName;
                this.CustomValue = RefEditValue.FromFormulaText(customExpression, (WindowContext)context, true);
                this._NoMatchValue = RefEditValue.FromFormulaText(noMatchValue, context as WindowContext, true);
                DeleteCommand = new DelegateCommand(OnDeleteCommandExcecuted);
            }

            public FilterTree.ColumnInfo Info
            {
                get { return _Info; }
                set
                {
                    var oldInfo = _Info;
                    // GetFormulaText runs before _Info changes, so a switch to custom starts from
                    // the formula built from the previous column and function.
                    if (value.IsCustom)
                        CustomValue = RefEditValue.FromFormulaText(this.GetFormulaText(), (WindowContext)context, true);
                    _Info = value;
                    RaisePropertyChanged(nameof(IsCustom));
                    RaisePropertyChanged(nameof(IsRowIndex));
                    RaisePropertyChanged(nameof(Info));
                    // The header follows the new column only if it still equals the default for
                    // the old column. A header the user typed is kept.
                    if (context.GetDefaultHeader(Function, oldInfo?.Description) != _DisplayName)
                        return;
                    _DisplayName = context.GetDefaultHeader(Function, ColumnName);
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            public string ColumnName
            {
                get { return Info?.Description; }
            }

            public List<FilterTree.ColumnInfo> InfosList
            {
                get { return context.ReportInfos; }
            }

            public bool ShowFunctionList
            {
                get { return !IsCustom && !context.HasBoth; }
            }

            public ReportFunction Function
            {
                get { return _Function; }
                set
                {
                    var oldFunction = _Function;
                    _Function = value;
                    RaisePropertyChanged(nameof(Function));
                    // Same rule as in Info: the header is regenerated only if it still equals the
                    // default for the previous function.
                    if (context.GetDefaultHeader(oldFunction, ColumnName) != _DisplayName)
                        return;
                    _DisplayName = context.GetDefaultHeader(Function, ColumnName);
                    RaisePropertyChanged(nameof(DisplayName));
                }
            }

            /// <summary>
            /// True whenever the header differs from the default for the current function and
            /// column.
            /// </summary>
            public bool IsHeaderEdited
            {
                get
                {
                    var def = context.GetDefaultHeader(Function, ColumnName);
                    return _DisplayName != def;
                }
            }

            public List<ReportFunction> FunctionsList
            {
                // Unlike MatchFormula, only PivotTableContext is told apart here. Every other
                // context gets the VLookup list.
                get { return context is PivotTableContext ? PivotTableContext.ReportFunctions : VLookupContext.ReportFunctions; }
            }

            public bool IsCustom { get { return Info.IsCustom; } }

            public bool IsRowIndex { get { return Info.IsRowIndex; } }

            public string DisplayName
            {
                get { return _DisplayName; }
                // Every header change rebuilds the owning context's formula, which requires the
                // context to be a FunctionContextBase.
                set
                {
                    _DisplayName = value;
                    RaisePropertyChanged(nameof(DisplayName));
                    ((FunctionContextBase)context).UpdateFormula();
                }
            }

            public RefEditValue CustomValue
            {
                get { return _CustomValue; }
                set
                {
                    _CustomValue = value;
                    // When the parsed expression selects a column, that column is adopted as Info,
                    // and the Info setter then runs its header logic.
                    if (_CustomValue != null && (_CustomValue.SelectedItem as ColumnInfo) != null)
                        Info = _CustomValue.SelectedItem as ColumnInfo;
                    RaisePropertyChanged(nameof(CustomValue));
                }
            }

            public RefEditValue NoMatchValue
            {
                get { return _NoMatchValue; }
                set
                {
                    _NoMatchValue = value;
                    RaisePropertyChanged(nameof(NoMatchValue));
                }
            }

            internal string GetFormulaText()
            {
                // Example: with a non-blank no-match value of 0, the text becomes
                // IfNoMatch.SK(<formula>,0). A blank or null no-match value leaves the formula
                // unwrapped.
                string formula = this.IsCustom ? this.CustomValue.FormulaText : this.Function.ToFormula(this.Info, (WindowContext)context);
                if (NoMatchValue != null && !NoMatchValue.IsBlank)
                    return "IfNoMatch.SK(" + formula + "," + NoMatchValue.FormulaText + ")";
                return formula;
            }

            public DelegateCommand DeleteCommand { get; private set; }
            /// <summary>
            /// Removes the item from the owning context's list, which the context also exposes as
            /// ReportItems.
            /// </summary>
            private void OnDeleteCommandExcecuted(DelegateCommand cmd)
            {
                context.ReportItems.Remove(this);
            }

            /// <summary>
            /// Re-raises the list and column name for bindings. The header is reset to the default
            /// only when IsHeaderEdited is false.
            /// </summary>
            internal void Refresh()
            {
                RaisePropertyChanged(nameof(FunctionsList));
                RaisePropertyChanged(nameof(ColumnName));
                if (IsHeaderEdited)
                    return;
                _DisplayName = context.GetDefaultHeader(Function, ColumnName);
                RaisePropertyChanged(nameof(DisplayName));
            }

            bool _IsSelected;

            public bool IsSelected
            {
                get { return _IsSelected; }
                set
                {
                    _IsSelected = value;
                    RaisePropertyChanged(nameof(IsSelected));
                }
            }

            /// <summary>
            /// Shares its backing field with CustomValue, but this setter does not sync Info. It
            /// raises only CustomField and rebuilds the formula.
            /// </summary>
            public RefEditValue CustomField
            {
                get
                {
                    return _CustomValue;
                }
                set
                {
                    _CustomValue = value;
                    RaisePropertyChanged(nameof(CustomField));
                    ((FunctionContextBase)context).UpdateFormula();
                }
            }

            /// <summary>
            /// Formula text of the last custom expression that passed validation.
            /// </summary>
            private string _OldValidCustomField;
            public static bool AreStringsEqual(string left, string right)
            {
                return CalculationHelper.CaseInsensitiveComparer.Equals(left, right);
            }

            /// <summary>
            /// Non-custom items always pass. A custom expression whose text equals the last
            /// accepted text passes without its value being read. A new expression fails if it
            /// evaluates to DBNull, and in that case it is not remembered. Otherwise it is
            /// remembered and passes. Example: accepting A1+1 once means later checks of A1+1
            /// return true straight away.
            /// </summary>
            public bool ValidateCustomField()
            {
                if (!IsCustom)
                    return true;
                if (AreStringsEqual(_OldValidCustomField, _CustomValue?.FormulaText))
                    return true;
                if (_CustomValue?.EvaluatedValue == System.DBNull.Value)
                    return false;
                _OldValidCustomField = _CustomValue?.FormulaText;
                return true;
            }
        }

        /// <summary>
        /// What a column item needs from its owning context: the left and right range info, the
        /// column list, the items collection, HasBoth (which hides the function list) and the
        /// default header rule.
        /// </summary>
        internal interface IReportColumnsContext
        {
            FilterTree.TabularRangeInfo GetLeftRangeInfo();
            List<ColumnInfo> ReportInfos { get; }
            ObservableCollection<ReportColumnItem> ReportItems { get; }
            bool HasBoth { get; }
            FilterTree.TabularRangeInfo GetRightRangeInfo();
            string GetDefaultHeader(ReportFunction function, string columnName);
        }

        /// <summary>
        /// Header and column of an item, as exposed through ISortCriterion.
        /// </summary>
        internal interface ISortCriterion
        {
            string DisplayName { get; }
            FilterTree.ColumnInfo Info { get; }
        }
    }
}
