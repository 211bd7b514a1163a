/*
 * Models a filter as an editable tree for a WPF editor over Excel ranges. Leaf conditions compare
 * a column, the row index, all columns, any column or a custom formula with an operand; AND/OR
 * groups hold child nodes separated by name items; NOT nodes wrap one child. The tree starts
 * either as one default condition or from a parsed formula walked through native handler pointers.
 * BuildFormula and BuildDescription turn it back into formula text and readable text.
 * TabularRangeInfo supplies the column entries behind the shared left and right operand lists, and
 * nodes call FilterTree.Update after each change to keep view state in step.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;

namespace PrilaNex.net
{
    /// <summary>
    /// Root of the editable filter. It owns the top node and the left and right operand lists
    /// shared by every condition, plus the simple/advanced view flags. It also acts as the parent
    /// of the root node, so Replace and Add at this level swap the root.
    /// </summary>
    class FilterTree : FilterNodeBase
    {
        /// <summary>
        /// One choice in an operand list. It is either a real column, whose Value is its address or
        /// number, or one of four sentinels whose Value is a fixed keyword that the Is* properties
        /// compare against.
        /// </summary>
        internal class ColumnInfo : DisplayString
        {
            /// <summary>
            /// Keyword held in Value by row-index entries; IsRowIndex compares against it, so the
            /// sentinel and entries built by the copy constructor both count as row index.
            /// </summary>
            private static string RowIndexValue = "RowIndex";
            public static readonly ColumnInfo RowIndex = new ColumnInfo(RowIndexValue, "<Row Index>");

            private static string AllColumnsValue = "All";
            public static readonly ColumnInfo All = new ColumnInfo(AllColumnsValue, "<All Columns>");

            private static string AnyColumnValue = "Any";
            public static readonly ColumnInfo Any = new ColumnInfo(AnyColumnValue, "<Any Column>");

            private static string CustomValue = "Custom";
            public static readonly ColumnInfo Custom = new ColumnInfo(CustomValue, "<Custom>");

            /// <summary>
            /// Value becomes the column number as invariant text (column 3 gives "3"), and the text
            /// becomes both the description and HeaderCellValue; no Reference is set.
            /// </summary>
            public ColumnInfo(int column, string value)
                : base(column.ToString(CultureInfo.InvariantCulture), value)
            {
                Column = column;
                HeaderCellValue = value;
            }

            /// <summary>
            /// Value is the absolute, workbook-qualified address of the cell. The description
            /// starts empty and is filled later by TabularRangeInfo.SetColumnDisplayNames.
            /// </summary>
            public ColumnInfo(Microsoft.Office.Interop.Excel.Range reference)
                : base(CalculationHelper.FullAddress(reference, rowAbs: true, colAbs: true, includeBookName: true), string.Empty)
            {
                Reference = reference;
                Column = reference.Column;
            }

            /// <summary>
            /// Used only for the four static sentinels, which carry neither a Reference nor a
            /// Column.
            /// </summary>
            private ColumnInfo(string value, string description)
                : base(value, description)
            {
            }

            /// <summary>
            /// Builds a row-index entry tied to a real column: Value and description match the
            /// RowIndex sentinel, so IsRowIndex is true, while Reference and Column come from the
            /// given entry.
            /// </summary>
            public ColumnInfo(ColumnInfo firstInfo)
                : base(RowIndexValue, RowIndex.Description)
            {
                Reference = firstInfo.Reference;
                Column = Reference.Column;
            }

            public bool IsRowIndex
            {
                get
                {
                    return Value == RowIndexValue;
                }
            }

            public bool IsAllColumns
            {
                get
                {
                    return Value == AllColumnsValue;
                }
            }

            public bool IsAnyColumn
            {
                get
                {
                    return Value == AnyColumnValue;
                }
            }

            public bool IsCustom
            {
                get
                {
                    return Value == CustomValue;
                }
            }

            /// <summary>
            /// Sheet column number, taken from the reference cell or from the number passed in;
            /// sentinels leave it at zero.
            /// </summary>
            public int Column { get; internal set; }

            public Microsoft.Office.Interop.Excel.Range Reference { get; private set; }

            /// <summary>
            /// Raw header text for the column, set by SetColumnDisplayNames when headers sit above
            /// the data; the description may add a column letter to it.
            /// </summary>
            public string HeaderCellValue { get; set; }

            /// <summary>
            /// Produces the text a formula uses for this column. If the column sits on the same
            /// sheet as the context's reference cell, this is a local absolute A1 address such as
            /// $C$5. Otherwise it is the workbook-qualified address, so the formula still resolves
            /// from another sheet. Sheets are matched by name only.
            /// </summary>
            public string GetFormulaText(WindowContext context)
            {
                if (Reference.Worksheet.Name == context.ReferenceCell.Worksheet.Name)
                {
                    return Reference.Address[
                        RowAbsolute: true,
                        ColumnAbsolute: true,
                        ReferenceStyle: XlReferenceStyle.xlA1,
                        External: System.Type.Missing,
                        RelativeTo: System.Type.Missing];
                }

                if (Reference != null)
                {
                    return CalculationHelper.FullAddress(Reference, rowAbs: true, colAbs: true, includeBookName: true);
                }

                return Value;
            }
        }

        /// <summary>
        /// Describes one data range: its head cell, its size and one ColumnInfo per column, in
        /// column order. SetDataRange must run before the other methods, because they read the head
        /// cell and column count it stores.
        /// </summary>
        internal class TabularRangeInfo
        {
            /// <summary>
            /// Index j holds the entry for the column j places right of the head cell. FilterTree
            /// copies these entries into its operand lists, and IsInsideDataRange returns indexes
            /// into this list.
            /// </summary>
            public readonly List<ColumnInfo> ColumnInfos = new List<ColumnInfo>();
            /// <summary>
            /// Non-null when the range comes from an external data source. SetColumnDisplayNames
            /// then names columns from the head row itself, and the row count is pinned to one.
            /// </summary>
            private FunctionContextBase.ExternalDataSource _ExtRange;
            /// <summary>
            /// Top-left cell of the data range. Every address, offset and containment test in this
            /// class is measured from it.
            /// </summary>
            private Microsoft.Office.Interop.Excel.Range _DataRangeHeadCell;
            private int _DataRows;
            private int _DataCols;

            /// <summary>
            /// The suffix is appended to every display name this range produces, so two ranges can
            /// yield distinct labels for the same header.
            /// </summary>
            public TabularRangeInfo(string descriptionSuffix = "")
            {
                DescriptionSuffix = descriptionSuffix;
            }

            public string DescriptionSuffix { get; private set; }

            /// <summary>
            /// Returns the head cell's address: Excel's default absolute A1 form when it is on the
            /// reference cell's sheet, otherwise the workbook-qualified absolute address.
            /// </summary>
            public string GetHeadCellRangeAddress(Microsoft.Office.Interop.Excel.Range refCell)
            {
                if (refCell.Worksheet.Name == _DataRangeHeadCell.Worksheet.Name)
                {
                    return _DataRangeHeadCell.Address[
                        RowAbsolute: System.Type.Missing,
                        ColumnAbsolute: System.Type.Missing,
                        ReferenceStyle: XlReferenceStyle.xlA1,
                        External: System.Type.Missing,
                        RelativeTo: System.Type.Missing];
                }

                return CalculationHelper.FullAddress(_DataRangeHeadCell, rowAbs: true, colAbs: true, includeBookName: true);
            }

            /// <summary>
            /// Points the range info at a new range. It records the head cell and size, decides for
            /// non-external data whether headers show above it, and rebuilds ColumnInfos. It reuses
            /// the old entries for columns that stay in place, so conditions that reference them
            /// keep working. Entries that are dropped are handed back through removedInfos, so
            /// callers such as FilterTree.RemoveColumn can clear conditions that used them.
            /// </summary>
            public void SetDataRange(Microsoft.Office.Interop.Excel.Range range, bool retainHeadersInfo, ref bool showHeadersAboveData,
                ref bool headersAboveData, out List<ColumnInfo> removedInfos, FunctionContextBase.ExternalDataSource extRange = null)
            {
                _ExtRange = extRange;

                // The previous head cell is kept so that column entries can be matched by position
                // after the move.
                Microsoft.Office.Interop.Excel.Range oldHeadCell = _DataRangeHeadCell;
                _DataRangeHeadCell = range.Resize[1, 1];

                // For local data, headers count as shown when the caller's earlier flag is kept,
                // or when CountA finds any non-blank cell in the row directly above the range's
                // first row. A range starting at row 1 has no such row. Example: for data at
                // B5:D20 with text in C4, the test is true.
                if (extRange == null)
                {
                    // Headers-above-data isn't carried for external data sources
                    showHeadersAboveData = (retainHeadersInfo && headersAboveData)
                                           || (_DataRangeHeadCell.Row > 1
                                               && _DataRangeHeadCell.Application.WorksheetFunction.CountA(
                                                   range.Resize[1].Offset[-1]) > 0);

                    // This keeps the two flags consistent: headersAboveData can only stay true
                    // while showHeadersAboveData is true.
                    if (!showHeadersAboveData)
                    {
                        headersAboveData = false;
                    }
                }

                // External sources are treated as a single row; local ranges keep their real row
                // count.
                _DataRows = extRange == null ? range.Rows.Count : 1;
                _DataCols = range.Columns.Count;

                // Entries can be reused only when the new head cell is on the same sheet and row
                // as before; the column may differ, and the loop below shifts by that difference.
                bool isSameHeadCell = oldHeadCell != null
                    && oldHeadCell.Worksheet.Name == _DataRangeHeadCell.Worksheet.Name
                    && oldHeadCell.Row == _DataRangeHeadCell.Row;

                // The old list is copied before clearing, because the loop reads old entries by
                // index while refilling ColumnInfos.
                var oldColumns = ColumnInfos.ToList();
                ColumnInfos.Clear();

                // Each new column looks up the old entry at the same sheet column. Example: with
                // the old head at column C (3) and the new head at B (2), j=0 gives oldIndex -1,
                // so a fresh entry is made for B; j=1 gives 0 and reuses C's old entry.
                for (int j = 0; j < _DataCols; j++)
                {
                    // Retain old headers where possible
                    int oldIndex = isSameHeadCell
                        ? (_DataRangeHeadCell.Column + j - oldHeadCell.Column)
                        : -1;

                    if ((oldIndex >= 0) && (oldIndex < oldColumns.Count))
                    {
                        ColumnInfos.Add(oldColumns[oldIndex]);
                    }
                    else
                    {
                        ColumnInfos.Add(new ColumnInfo(_DataRangeHeadCell.Cells[1, j + 1]));
                    }
                }

                // Old entries that are not part of the rebuilt list, such as columns that fell
                // outside the new range.
                removedInfos = oldColumns.Except(ColumnInfos).ToList();
            }

            /// <summary>
            /// Sets every column's display name and then appends DescriptionSuffix. External data
            /// uses the head row's own values. Headers above the data use the row above, with the
            /// column letter added wherever the same header text repeats. Otherwise the name is a
            /// plain "Column X" label.
            /// </summary>
            public void SetColumnDisplayNames(bool headersAboveData)
            {
                // The map counts how many columns share each header text; it exists only in header
                // mode, the one branch that reads it.
                var columnsPerHeadCell = headersAboveData ? new Dictionary<string, int>() : null;

                // For external data the head row holds the column names, so offset 0 reads the
                // names rather than data.
                if (_ExtRange != null)
                {
                    for (int j = 0; j < _DataCols; j++)
                    {
                        ColumnInfo ci = ColumnInfos[j];
                        ci.Description = CellValueFormatter.CellValueToStr(_DataRangeHeadCell.Offset[0, j].Value2) + DescriptionSuffix;
                    }
                }
                else if (headersAboveData)
                {
                    for (int j = 0; j < _DataCols; j++)
                    {
                        ColumnInfo ci = ColumnInfos[j];

                        // The header is read from one row above the head cell and stored on the
                        // entry, so the second pass can check it against the completed counts.
                        string v = ci.HeaderCellValue = CellValueFormatter.CellValueToStr(_DataRangeHeadCell.Offset[-1, j].Value2);

                        int cnt;
                        if (!columnsPerHeadCell.TryGetValue(v, out cnt)) cnt = 0;

                        columnsPerHeadCell[v] = cnt + 1;
                    }

                    // The second pass runs after every header has been counted. Example: headers
                    // "Price" at columns C and E both get counts of 2 and become "Price (C)" and
                    // "Price (E)"; repeated empty headers become "(C)" with no leading space.
                    for (int j = 0; j < _DataCols; j++)
                    {
                        string v = ColumnInfos[j].HeaderCellValue;
                        if (columnsPerHeadCell[v] > 1)
                        {
                            if (v.Length > 0) v += " ";
                            v += "(" + ReferenceHelpers.ColumnString(_DataRangeHeadCell.Column + j) + ")";
                        }
                        ColumnInfos[j].Description = v + DescriptionSuffix;
                    }
                }
                else
                {
                    // With no header row, the name comes from the sheet column letter, e.g. the
                    // third column of a range starting at B is "Column D".
                    for (int j = 0; j < _DataCols; j++)
                    {
                        ColumnInfos[j].Description = "Column " + ReferenceHelpers.ColumnString(_DataRangeHeadCell.Column + j) + DescriptionSuffix;
                    }
                }
            }

            /// <summary>
            /// Suggests whether the row just above the data holds headers. That row must contain at
            /// least one non-blank cell across the data's width, and it must be either row 1 or sit
            /// under a completely blank row. Example: data from row 5, labels in row 4 and an empty
            /// row 3 give true; data starting at row 1 gives false.
            /// </summary>
            public bool GuessHeadersAboveData()
            {
                if (_DataRangeHeadCell.Row == 1)
                {
                    return false;
                }

                // Spans the row above the head cell across all data columns, not only the first
                // one.
                Microsoft.Office.Interop.Excel.Range aboveHeadCell = _DataRangeHeadCell.Resize[1, _DataCols].Offset[-1];
                return (aboveHeadCell.Application.WorksheetFunction.CountA(aboveHeadCell) > 0
                        && (aboveHeadCell.Row == 1
                            || aboveHeadCell.Application.WorksheetFunction.CountA(
                                aboveHeadCell.Offset[-1]) == 0));
            }

            /// <summary>
            /// Tests whether a single cell is one of the head-row cells of this range; the sheet
            /// name comparison ignores case. On success, index is the column offset into
            /// ColumnInfos. Example: with the head at C5, cell E5 gives index 2, and E6 fails
            /// because its row differs.
            /// </summary>
            public bool IsInsideDataRange(string sheetName, int row, int col, out int index)
            {
                index = col - _DataRangeHeadCell.Column;
                return StringUtils.EqualsI(sheetName, _DataRangeHeadCell.Parent.Name)
                       && (_DataRangeHeadCell.Row == row)
                       && (index >= 0) && (index < _DataCols);
            }

            /// <summary>
            /// Range form of the test: the whole reference must lie in the head row and within the
            /// data's columns. Used to recognise all-columns and any-column formulas.
            /// </summary>
            public bool IsInsideDataRange(string sheetName, int startRow, int endRow, int startCol, int endCol)
            {
                return StringUtils.EqualsI(sheetName, _DataRangeHeadCell.Parent.Name)
                       && (_DataRangeHeadCell.Row == startRow)
                       && (_DataRangeHeadCell.Row == endRow)
                       && (startCol >= _DataRangeHeadCell.Column)
                       && (endCol <= (_DataRangeHeadCell.Column + _DataCols - 1));
            }
        }

        /// <summary>
        /// Compares pairs of strings ignoring case under the current culture. FilterCondition uses
        /// it to collapse column values that differ only in case into one list entry.
        /// </summary>
        internal class StringTuplesComparer : EqualityComparer<Tuple<string, string>>
        {
            public override bool Equals(Tuple<string, string> t1, Tuple<string, string> t2)
            {
                return t1.Item1.Equals(t2.Item1, StringComparison.CurrentCultureIgnoreCase)
                       && t1.Item2.Equals(t2.Item2, StringComparison.CurrentCultureIgnoreCase);
            }

            /// <summary>
            /// The hash uses the same case-insensitive comparer as Equals, so pairs that compare
            /// equal land in the same hash bucket; null items hash to zero.
            /// </summary>
            public override int GetHashCode(Tuple<string, string> t)
            {
                StringComparer comparer = StringComparer.CurrentCultureIgnoreCase;
                return (t.Item1 == null ? 0 : comparer.GetHashCode(t.Item1))
                       ^ (t.Item2 == null ? 0 : comparer.GetHashCode(t.Item2));
            }
        }

        /// <summary>
        /// A leaf condition: a left operand, an operator and a right operand, or a free custom
        /// formula when the left operand is the Custom sentinel. It also builds the dropdown
        /// content bound by the editor: the right column list plus the distinct values of the
        /// chosen column.
        /// </summary>
        internal class FilterCondition : FilterNodeBase
        {
            /// <summary>
            /// The chosen column or sentinel. Its kind decides which operators, operand lists and
            /// formula shapes apply.
            /// </summary>
            private ColumnInfo _LeftOperand;
            private RefEditValue _RightOperand;
            private FilterUIContext.OperatorFunction _Operator;
            private bool _IsBelongsOper;
            private RefEditValue _CustomCondition;
            private FilterTree _Tree;
            /// <summary>
            /// Dropdown source for the right operand. Item 0 is always the container of the tree's
            /// right columns, optionally followed by a separator and the value list.
            /// </summary>
            private CompositeCollection _RightOperandList = new CompositeCollection();

            /// <summary>
            /// Points at the tree's RightOperandList; Refresh re-points it when the tree swaps that
            /// collection.
            /// </summary>
            private CollectionContainer _RightColumnContainer = new CollectionContainer();
            /// <summary>
            /// Holds the distinct values of the left column, filled by the LeftOperand setter. It
            /// is null while the list is being rebuilt or in compare-rows mode.
            /// </summary>
            private CollectionContainer _ValueList = new CollectionContainer();

            /// <summary>
            /// The container is wired before any setter runs, because the setters raise
            /// notifications that bindings read. Operator is assigned before LeftOperand because
            /// the LeftOperand setter checks the current operator against the column's operator
            /// list and replaces it with the first entry if it does not fit.
            /// </summary>
            public FilterCondition(
                FilterNodeBase parent,
                ColumnInfo leftOperand,
                FilterUIContext.OperatorFunction oper,
                FilterTree tree)
                : base(parent)
            {
                _Tree = tree;
                _RightColumnContainer.Collection = _Tree.RightOperandList;
                _ValueList.Collection = new ObservableCollection<DisplayString>();
                Operator = oper;

                LeftOperand = leftOperand;
                _RightOperandList.Add(_RightColumnContainer);
                UpdateRightOperandList();
            }

            /// <summary>
            /// Resets the composite list to item 0 and then adds the separator and value list back
            /// in the advanced view when rows are not compared. The two guarded removals drop the
            /// separator and value list if present, whether the list has one item or three.
            /// </summary>
            public void UpdateRightOperandList()
            {
                if (_RightOperandList.Count > 1) _RightOperandList.RemoveAt(1);
                if (_RightOperandList.Count > 1) _RightOperandList.RemoveAt(1);
                if (!IsSimpleView && !_Tree.IsCompareRows)
                {
                    _RightOperandList.Add(new Separator());
                    _RightOperandList.Add(_ValueList);
                }
            }

            /// <summary>
            /// A custom-formula condition: the left operand is the Custom sentinel, and the text is
            /// parsed for the tree's window context. No operator or dropdown list is set up.
            /// </summary>
            public FilterCondition(FilterNodeBase parent, string customFormula, FilterTree tree)
                : base(parent)
            {
                _Tree = tree;
                _LeftOperand = ColumnInfo.Custom;
                _CustomCondition = RefEditValue.FromDisplayText(customFormula, _Tree.Context as WindowContext);
            }

            public ColumnInfo LeftOperand
            {
                get
                {
                    return _LeftOperand;
                }

                // Switching the left operand refreshes everything that depends on it. Custom
                // converts the current condition into formula text. Row index, all columns and any
                // column skip the value list. A real column re-reads its distinct values and picks
                // a right operand.
                set
                {
                    if (value == null)
                    {
                        _LeftOperand = null;
                        RaisePropertyChanged("LeftOperand");
                    }
                    else if (value.IsCustom)
                    {
                        // BuildFormula runs while _LeftOperand still holds the old column, so the
                        // custom text starts as the formula of the condition as it stood just
                        // before the switch.
                        CustomCondition = RefEditValue.FromFormulaText(_Tree.BuildFormula(this), _Tree.Context as WindowContext, true);
                        _LeftOperand = value;

                        RaisePropertyChanged("IsCustom");
                        RaisePropertyChanged("LeftOperand");
                    }
                    else
                    {
                        _LeftOperand = value;
                        RaisePropertyChanged("LeftOperand");

                        // The current right operand is saved so a non-blank choice survives the
                        // column change.
                        RefEditValue dummy = RightOperand;

                        // The existing value list is cleared in place when there is one, so
                        // bindings that hold it see it emptied; a fresh list is created when the
                        // container was left null.
                        var valueList = (ObservableCollection<DisplayString>)_ValueList.Collection ?? new ObservableCollection<DisplayString>();
                        valueList.Clear();

                        // The row index has no column values to list, and the operator is left as
                        // it is.
                        if (value.IsRowIndex)
                        {
                            return;
                        }

                        // Column kinds offer different operator sets, so an operator that no
                        // longer fits falls back to the first one offered.
                        if (_Operator == null || !OperatorList.Contains(_Operator))
                        {
                            _Operator = OperatorList[0];
                            RaisePropertyChanged("Operator");
                            RaisePropertyChanged("OperatorList");
                            RaisePropertyChanged("RequiresRightOperand");
                        }

                        // All-columns and any-column conditions compare against no single column,
                        // so no value list or right operand is prepared.
                        if (value.IsAllColumns || value.IsAnyColumn)
                        {
                            return;
                        }

                        // The value list is detached while it is refilled; it is re-attached at
                        // the end unless rows are compared.
                        _ValueList.Collection = null;
                        if (_Tree.Context.LeftRange != null && (_Tree.Context.LeftRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range))
                        {
                            Microsoft.Office.Interop.Excel.Range leftRange = _Tree.Context.LeftRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                            // Takes the column's head cell and extends it down by the left range's
                            // row count. Example: reference C5 with a 100-row left range gives
                            // C5:C104.
                            Microsoft.Office.Interop.Excel.Range dataRange = _LeftOperand.Reference.Resize[leftRange.Rows.Count];
                            List<Tuple<string, string>> sortedFirstNaText = new List<Tuple<string, string>>();
                            // Both sets use the case-insensitive comparer, so values such as "abc"
                            // and "ABC" appear once, keeping whichever came first.
                            HashSet<Tuple<string, string>> valueSet = new HashSet<Tuple<string, string>>(sortedFirstNaText, new StringTuplesComparer());
                            HashSet<Tuple<string, string>> errorSet = new HashSet<Tuple<string, string>>(sortedFirstNaText, new StringTuplesComparer());
                            Microsoft.Office.Interop.Excel.Range firstCell = dataRange.Cells[1, 1] as Microsoft.Office.Interop.Excel.Range;
                            // Whether the column holds dates is judged from its first cell only,
                            // and the number format also comes from that cell.
                            bool isDatesField = firstCell.Value is DateTime;
                            dynamic format = firstCell.NumberFormatLocal;
                            // General, text (@) and empty formats add nothing to the display, so
                            // numbers then fall back to their plain text.
                            if (format == "General" || format == "@" || format == string.Empty)
                            {
                                format = null;
                            }
                            WorksheetFunction function = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).WorksheetFunction;
                            // Values are copied from the sheet into the buffer in one call and
                            // then read row by row from memory. Empty cells come back null and are
                            // skipped.
                            using (ExpressionValue expr = new ExpressionValue(dataRange.Rows.Count, 1))
                            {
                                expr.CopyFromRange(dataRange);
                                for (int row = 0; row < expr.Rows; row++)
                                {
                                    object cellVal = expr.GetArrayCellValue(row, 0);
                                    if (cellVal != null)
                                    {
                                        ErrorWrapper errValue = cellVal as ErrorWrapper;
                                        // Error values go into their own set so they can be listed
                                        // after the sorted values. Wrappers whose ToErrorType is
                                        // None are dropped.
                                        if (errValue != null)
                                        {
                                            // Error value
                                            if (ErrorTypeMethods.ToErrorType(errValue) != ErrorType.None)
                                            {
                                                errorSet.Add(Tuple.Create(ConvertToString(cellVal), ConvertToDisplayString(cellVal, isDatesField, format: format, wsfn: function)));
                                            }
                                        }
                                        else
                                        {
                                            valueSet.Add(Tuple.Create(ConvertToString(cellVal), ConvertToDisplayString(cellVal, isDatesField, format: format, wsfn: function)));
                                        }
                                    }
                                }
                            }

                            if (valueSet != null)
                            {
                                // Tuples sort by their first item, the value text, and then by the
                                // second. Quoted strings therefore group apart from plain numbers,
                                // and numbers order as text (for example "10" before "9").
                                var sortedValues = valueSet.ToList();
                                sortedValues.Sort();

                                foreach (var tuple1 in sortedValues)
                                {
                                    valueList.Add(new DisplayString(tuple1.Item1, tuple1.Item2));
                                }
                            }

                            // Errors are appended after all plain values in set order, so index 0
                            // of the list is a plain value whenever one exists.
                            if (errorSet != null)
                            {
                                foreach (var tuple2 in errorSet)
                                {
                                    valueList.Add(new DisplayString(tuple2.Item1, tuple2.Item2));
                                }
                            }

                            // Default right operand, in priority order: the previous non-blank
                            // operand; when left and right ranges differ, the first right column;
                            // the first listed value; otherwise an empty operand.
                            if (RequiresRightOperand)
                            {
                                if (dummy != null && !dummy.IsBlank)
                                {
                                    RightOperand = dummy;
                                }
                                else if (_Tree.Context.LeftRangeInfo != _Tree.Context.RightRangeInfo)
                                {
                                    ColumnInfo firstInfo = _Tree.Context.RightRangeInfo.ColumnInfos.FirstOrDefault();
                                    if (firstInfo != null)
                                    {
                                        RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext).ChangeDisplayText(firstInfo.Description, firstInfo);
                                    }
                                    else
                                    {
                                        RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext);
                                    }
                                }
                                else if ((valueSet != null && valueSet.Count > 0))
                                {
                                    // valueSet is non-empty here, so entry 0 is the first sorted
                                    // plain value rather than an error.
                                    RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext).ChangeDisplayText(valueList[0].Description);
                                }
                                else
                                {
                                    RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext);
                                }
                            }
                        }

                        if (!IsCompareRows)
                        {
                            _ValueList.Collection = valueList;
                        }
                    }
                }
            }

            /// <summary>
            /// Text shown for a value in the dropdown. Numbers in a date column are shown as
            /// d/MMM/yyyy, and other numbers go through Excel's TEXT function with the cell's
            /// format when one applies. Strings are quoted, and everything else uses the shared
            /// cell formatter.
            /// </summary>
            private static string ConvertToDisplayString(object value,
                                                         bool isDate,
                                                         string format,
                                                         WorksheetFunction wsfn)
            {
                if (value is double)
                {
                    if (isDate)
                    {
                        return DateTime.FromOADate((double)value).ToString("d/MMM/yyyy", CultureInfo.InvariantCulture);
                    }

                    if (format != null)
                    {
                        return wsfn.Text(value, format);
                    }
                }
                else if (value is string)
                {
                    return StringUtils.AsQuoted(CellValueFormatter.CellValueToStr(value));
                }

                return CellValueFormatter.CellValueToStr(value);
            }

            /// <summary>
            /// Key text for a value in the value list. Decimals become doubles first. Dates without
            /// a time part use d/MMM/yyyy and other dates use the invariant full form. Strings are
            /// quoted so they read as text literals.
            /// </summary>
            private static string ConvertToString(object objValue)
            {
                if (objValue == null)
                    return string.Empty;

                if (objValue.GetType() == typeof(decimal))
                    objValue = (double)(decimal)objValue;
                else if (objValue.GetType() == typeof(DateTime))
                {
                    DateTime dt = (DateTime)objValue;
                    if (dt.Date == dt)
                        return dt.ToString("d/MMM/yyyy", CultureInfo.InvariantCulture);
                    else
                        return dt.ToString(CultureInfo.InvariantCulture);
                }
                else if (objValue is string)
                {
                    // Use excel rules for double quote marks:
                    return StringUtils.AsQuoted(CellValueFormatter.CellValueToStr(objValue));
                }

                return CellValueFormatter.CellValueToStr(objValue);
            }

            public string RightOperandTitle
            {
                get { return "Select condition operand"; }
            }

            /// <summary>
            /// Storing the operand may also change the operator. With "Equals to" or "Not equals
            /// to", an error literal as the operand switches to the matching "Is #N/A", "Is Error",
            /// "Not #N/A" or "Not Error" test, because those operators need no right operand.
            /// </summary>
            public RefEditValue RightOperand
            {
                get
                {
                    return _RightOperand;
                }

                set
                {
                    _RightOperand = value;
                    RaisePropertyChanged("RightOperand");
                    RaisePropertyChanged("RightOperandInfo");

                    // The flag ends up true only when the operator was switched above, and only
                    // then is the deferred refresh queued.
                    bool _isOperatorRequired = true;
                    if (Operator?.Description.ToString() == "Equals to")
                    {
                        if (_RightOperand.DisplayText == "#N/A")
                            Operator = FilterUIContext.OperatorFunction.Functions.First(v => v.Description == "Is #N/A");
                        else if (RightOperIsError(_RightOperand.DisplayText))
                            Operator = FilterUIContext.OperatorFunction.Functions.First(v => v.Description == "Is Error");
                        else
                            _isOperatorRequired = false;
                    }
                    else if (Operator?.Description.ToString() == "Not equals to")
                    {
                        if (_RightOperand.DisplayText == "#N/A")
                            Operator = FilterUIContext.OperatorFunction.Functions.First(v => v.Description == "Not #N/A");
                        else if (RightOperIsError(_RightOperand.DisplayText))
                            Operator = FilterUIContext.OperatorFunction.Functions.First(v => v.Description == "Not Error");
                        else
                            _isOperatorRequired = false;
                    }
                    else
                        _isOperatorRequired = false;
                    // The tree refresh runs after the operator switch, so view state reflects the
                    // final operator.
                    _Tree.Update();
                    // After the current input has been handled, the stored operand is briefly set
                    // to the assigned value again and then restored, each time raising
                    // notifications. Bound controls therefore re-read the operand after the
                    // operator change.
                    if (_isOperatorRequired)
                    {
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            var rValueTemp = _RightOperand;
                            _RightOperand = value;

                            RaisePropertyChanged("RightOperand");
                            RaisePropertyChanged("RightOperandInfo");

                            _RightOperand = rValueTemp;
                            RaisePropertyChanged("RightOperand");
                            RaisePropertyChanged("RightOperandInfo");
                        }), System.Windows.Threading.DispatcherPriority.Input);
                    }
                }
            }

            /// <summary>
            /// The right column whose description matches the operand's display text, or null when
            /// the operand is a value or formula rather than a listed column. Setting it builds an
            /// empty operand labelled with that column.
            /// </summary>
            public ColumnInfo RightOperandInfo
            {
                get
                {
                    var collection = _RightColumnContainer.Collection;
                    return (collection != null) ? collection.OfType<ColumnInfo>().FirstOrDefault(c => c.Description == _RightOperand.DisplayText) : null;
                }

                set
                {
                    if (value == null)
                    {
                        RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext);
                    }
                    else
                    {
                        RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext).ChangeDisplayText(value.Description, value);
                    }
                }
            }

            /// <summary>
            /// Recognises the six error literals listed by their exact text. #N/A is included, but
            /// both callers in RightOperand test for it first and give it its own operator.
            /// </summary>
            private bool RightOperIsError(string rightOperandTxt)
            {
                if (rightOperandTxt == "#N/A" || rightOperandTxt == "#NAME?" || rightOperandTxt == "#VALUE!"
                    || rightOperandTxt == "#DIV/0!" || rightOperandTxt == "#REF!" || rightOperandTxt == "#NULL!")
                    return true;

                return false;
            }

            /// <summary>
            /// False for custom, all-columns and any-column conditions and for the unary tests (Is
            /// #N/A, Is Error, Is Logical, Is Blank, Is Text, Is Number, Not Error, Not #N/A); true
            /// for every other operator.
            /// </summary>
            public bool RequiresRightOperand
            {
                get
                {
                    if (IsCustom || IsAllColumns || IsAnyColumn) return false;
                    if (_Operator.Description.ToString() == "Is #N/A"
                        || _Operator.Description.ToString() == "Is Error"
                        || _Operator.Description.ToString() == "Is Logical"
                        || _Operator.Description.ToString() == "Is Blank"
                        || _Operator.Description.ToString() == "Is Text"
                        || _Operator.Description.ToString() == "Is Number"
                        || _Operator.Description.ToString() == "Not Error"
                        || _Operator.Description.ToString() == "Not #N/A")
                        return false;
                    return true;
                }
            }

            /// <summary>
            /// The setter sets the belongs-to mode, which switches the operand editor to ranges.
            /// Switching to equals or not-equals while the operand is an error literal clears the
            /// operand, because the operator would otherwise be flipped back by the RightOperand
            /// setter.
            /// </summary>
            public FilterUIContext.OperatorFunction Operator
            {
                get
                {
                    return _Operator;
                }

                set
                {
                    _Operator = value;

                    if (_Operator?.Value.ToString() == "BelongsTo" || _Operator?.Value.ToString() == "DoesNotBelongTo")
                        IsBelongsOper = true;
                    else
                        IsBelongsOper = false;

                    // The field is written directly, so the RightOperand setter's operator switch
                    // and tree update are skipped; the notifications below still inform the
                    // bindings.
                    if ((_Operator?.Description.ToString() == "Equals to" || _Operator?.Description.ToString() == "Not equals to")
                        && RightOperIsError(_RightOperand?.DisplayText))
                    {
                        _RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext);
                    }
                    else if (RequiresRightOperand && _RightOperand == null)
                    {
                        RightOperand = RefEditValue.Empty(_Tree.Context as WindowContext);
                    }

                    RaisePropertyChanged("Operator");
                    RaisePropertyChanged("RightOperand");
                    RaisePropertyChanged("RequiresRightOperand");
                    _Tree.Update();
                }
            }

            /// <summary>
            /// Raises change notifications for the three properties derived from the belongs-to
            /// mode, so the editor switches its input style whenever the operator moves into or out
            /// of that mode.
            /// </summary>
            private bool IsBelongsOper
            {
                get
                {
                    return _IsBelongsOper;
                }

                set
                {
                    _IsBelongsOper = value;
                    RaisePropertyChanged("RightOperandEditMode");
                    RaisePropertyChanged("FixedWidth");
                    RaisePropertyChanged("RightOperandList");
                }
            }

            /// <summary>
            /// Belongs-to operators take any range as the operand; all others take a formula.
            /// </summary>
            public RefEditMode RightOperandEditMode
            {
                get
                {
                    if (!_IsBelongsOper)
                    {
                        return RefEditMode.Formula;
                    }
                    return RefEditMode.AnyRange;
                }
            }

            public int FixedWidth
            {
                get
                {
                    // 1 in belongs-to mode, 0 otherwise.
                    return _IsBelongsOper ? 1 : 0;
                }
            }

            /// <summary>
            /// AddNewColumns replaces the tree's operand collections, so each condition re-points
            /// its right container and announces the new left list.
            /// </summary>
            public void Refresh()
            {
                _RightColumnContainer.Collection = _Tree.RightOperandList;
                RaisePropertyChanged("LeftOperandList");
            }

            public ObservableCollection<ColumnInfo> LeftOperandList
            {
                get
                {
                    return _Tree.LeftOperandList;
                }
            }

            public bool IsCompareRows
            {
                get
                {
                    return _Tree.IsCompareRows;
                }
            }

            /// <summary>
            /// Null in belongs-to mode, so the dropdown offers no columns or values when a range is
            /// expected.
            /// </summary>
            public CompositeCollection RightOperandList
            {
                get
                {
                    if (!_IsBelongsOper)
                    {
                        return _RightOperandList;
                    }
                    return null;
                }
            }

            public Visibility FirstCondOptionsVisibility
            {
                get
                {
                    return _Tree.FirstCondOptionsVisibility;
                }
                set
                {
                    _Tree.FirstCondOptionsVisibility = value;
                    RaisePropertyChanged("FirstCondOptionsVisibility");
                }
            }

            /// <summary>
            /// The operator set follows the left operand: all-columns and any-column have their own
            /// sets, and every other case, including a null operand, gets the general UI set.
            /// </summary>
            public List<FilterUIContext.OperatorFunction> OperatorList
            {
                get
                {
                    if (LeftOperand != null)
                    {
                        if (LeftOperand.IsAllColumns)
                        {
                            return FilterUIContext.OperatorFunction.AllColumnFunctions;
                        }
                        if (LeftOperand.IsAnyColumn)
                        {
                            return FilterUIContext.OperatorFunction.AnyColumnFunctions;
                        }
                    }

                    return FilterUIContext.OperatorFunction.UIFunctions;
                }
            }

            /// <summary>
            /// A condition fits the simple view only when it compares a real column with a listed
            /// right column through a simple operation; custom, all-columns, any-column and
            /// row-index conditions never fit.
            /// </summary>
            public bool IsSimpleCondition
            {
                get
                {
                    return !IsCustom && !IsAllColumns && !IsAnyColumn && !IsRowIndex && RightOperandInfo != null && Operator.IsSimpleOperation;
                }
            }

            /// <summary>
            /// Re-evaluated when the tree switches views, because the value list is shown only in
            /// the advanced view.
            /// </summary>
            public void RefreshView()
            {
                UpdateRightOperandList();
                RaisePropertyChanged("IsSimpleView");
            }

            public bool IsCustom
            {
                get
                {
                    return LeftOperand?.IsCustom ?? false;
                }
            }

            public bool IsAllColumns
            {
                get
                {
                    return LeftOperand?.IsAllColumns ?? false;
                }
            }

            public bool IsAnyColumn
            {
                get
                {
                    return LeftOperand?.IsAnyColumn ?? false;
                }
            }

            public bool IsRowIndex
            {
                get
                {
                    return LeftOperand?.IsRowIndex ?? false;
                }
            }

            public bool IsSimpleView
            {
                get
                {
                    return _Tree.IsSimpleTreeView;
                }
            }

            public string CustomConditionTitle
            {
                get { return "Enter custom condition"; }
            }

            /// <summary>
            /// Every edit of the custom text triggers a tree update, like the other operand
            /// setters.
            /// </summary>
            public RefEditValue CustomCondition
            {
                get
                {
                    return _CustomCondition;
                }

                set
                {
                    _CustomCondition = value;
                    RaisePropertyChanged("CustomCondition");
                    _Tree.Update();
                }
            }

            /// <summary>
            /// A leaf visits only itself; groups and NOT nodes forward the visitor to their
            /// children.
            /// </summary>
            public override void VisitConditions(Action<FilterCondition> visitor)
            {
                visitor(this);
            }
        }

        /// <summary>
        /// An AND/OR group. Children alternate between nodes and FilterFunctionName separators,
        /// e.g. [A, name, B, name, C]. The group keeps at least two operands: deleting down to one
        /// replaces the group in its parent with the remaining node.
        /// </summary>
        internal class FilterFunction : FilterNodeBase
        {
            private string _Name;
            /// <summary>
            /// Public so the group's name separators can reach the tree and trigger its update.
            /// </summary>
            public FilterTree _Tree;

            public FilterFunction(string name, FilterNodeBase parent, FilterTree tree)
                : base(parent)
            {
                _Tree = tree;
                _Name = name;
                Children = new ObservableCollection<object>();
                AddCommand = new DelegateCommand(
                    x => OnAddCommandExecuted(x));
                NegateCommand = new DelegateCommand(
                    x => OnNegateCommandExecuted(x));
            }

            private void OnNegateCommandExecuted(DelegateCommand command)
            {
                ToggleNegate();
                _Tree.Update();
            }

            /// <summary>
            /// Toggles negation. If the group is already wrapped in a NOT, the NOT is replaced in
            /// its own parent by this group. Otherwise a new NOT takes this group's place and
            /// becomes its parent.
            /// </summary>
            public void ToggleNegate()
            {
                if (parent is NotFunction)
                {
                    parent.GetParent().Replace(parent, this);
                }
                else
                {
                    NotFunction not = new NotFunction(parent, _Tree);
                    not.Child = this;
                    parent.Replace(this, not);
                    parent = not;
                }
            }

            /// <summary>
            /// Appends a separator and a default condition: first left operand, first operator.
            /// </summary>
            private void OnAddCommandExecuted(DelegateCommand command)
            {
                Children.Add(new FilterFunctionName(this));
                Children.Add(new FilterCondition(this, _Tree.LeftOperandList[0], FilterUIContext.OperatorFunction.Functions[0], _Tree));
                _Tree.Update();
            }

            /// <summary>
            /// Removes a child along with one adjacent separator. Example: in [A, op, B, op, C],
            /// deleting B at index 2 removes index 1 (op) and then index 1 again (B, which has
            /// shifted), leaving [A, op, C]. Deleting the first child removes it and the separator
            /// after it. When a single node remains, the group is replaced by that node.
            /// </summary>
            public override void Delete(FilterNodeBase child)
            {
                int index = Children.IndexOf(child);

                if (index == 0)
                {
                    if (Children.Count > 1)
                    {
                        Children.RemoveAt(0); // Remove child condition.
                        Children.RemoveAt(0); // Remove operator text or 1st condition.

                        if (Children.Count == 1)
                        {
                            parent.Replace(this, Children[0] as FilterNodeBase);
                        }
                    }
                    else
                    {
                        // The child is the only entry, so the group itself is deleted through the
                        // base node's command.
                        DeleteCommand.Execute();
                    }
                }
                else
                {
                    Children.RemoveAt(index - 1); // Remove operator text.
                    Children.RemoveAt(index - 1); // Remove child condition.

                    if (Children.Count == 1)
                    {
                        parent.Replace(this, Children[0] as FilterNodeBase);
                    }
                }
                _Tree.Update();
            }

            /// <summary>
            /// The new node takes the old one's slot, so separators keep their positions, and it is
            /// re-parented to this group.
            /// </summary>
            public override void Replace(FilterNodeBase source, FilterNodeBase child)
            {
                Children[Children.IndexOf(source)] = child;
                child.SetParent(this);
            }

            /// <summary>
            /// Wraps a child in a new group of the opposite kind (AND becomes OR and vice versa).
            /// Because Add appends a default condition to a one-child group, nesting A yields a new
            /// group (A, separator, new condition) in A's old slot.
            /// </summary>
            public override void Nest(FilterNodeBase child)
            {
                int index = Children.IndexOf(child);

                FilterFunction directChildFunc = new FilterFunction((Name == "AND") ? "OR" : "AND", this, _Tree);
                directChildFunc.Add(child);
                Children[index] = directChildFunc;
                _Tree.Update();
            }

            /// <summary>
            /// Adds a separator before every child except the first. When the group has just
            /// received its first child, a separator and a default condition follow, so a new group
            /// never has fewer than two operands.
            /// </summary>
            public override void Add(FilterNodeBase child)
            {
                if (Children.Count > 0)
                {
                    Children.Add(new FilterFunctionName(this));
                }
                Children.Add(child);
                child.SetParent(this);

                if (Children.Count == 1)
                {
                    Children.Add(new FilterFunctionName(this));
                    Children.Add(new FilterCondition(this, _Tree.LeftOperandList[0], FilterUIContext.OperatorFunction.Functions[0], _Tree));
                }
                _Tree.Update();
            }

            public string Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                }
            }

            /// <summary>
            /// Mixed content: FilterNodeBase nodes and FilterFunctionName separators, which is why
            /// the type is object.
            /// </summary>
            public ObservableCollection<object> Children { get; private set; }

            public DelegateCommand AddCommand { get; private set; }

            public DelegateCommand NegateCommand { get; private set; }

            /// <summary>
            /// The negate button is hidden in the simple view and for a group that is already
            /// inside a NOT.
            /// </summary>
            public bool ShowNegate
            {
                get
                {
                    return !(parent is NotFunction) && !IsSimpleTree;
                }
            }

            public bool IsSimpleTree
            {
                get
                {
                    return _Tree.IsSimpleTreeView;
                }
            }

            /// <summary>
            /// True only when every child is a simple condition and the group is AND. The
            /// separators carry the group's name, so any "OR" fails. Nested groups and NOT nodes
            /// fail too, as does anything else.
            /// </summary>
            public bool IsSimpleCondition
            {
                get
                {
                    foreach (var item in Children)
                    {
                        Type itemType = item.GetType();
                        if (itemType == typeof(FilterCondition))
                        {
                            if (!((FilterCondition)item).IsSimpleCondition) return false;
                        }
                        else if (itemType == typeof(FilterFunctionName))
                        {
                            if (string.Equals("OR", ((FilterFunctionName)item).Name)) return false;
                        }
                        else
                            return false;
                    }
                    return true;
                }
            }

            public void RefreshView()
            {
                RaisePropertyChanged("ShowNegate");
                foreach (var item in Children)
                {
                    if (item is FilterCondition)
                    {
                        (item as FilterCondition).RefreshView();
                    }
                    else if (item is FilterFunction)
                    {
                        (item as FilterFunction).RefreshView();
                    }
                    else if (item is FilterFunctionName)
                    {
                        (item as FilterFunctionName).RefreshView();
                    }
                }
            }

            /// <summary>
            /// ShowNegate depends on the parent's type, so it is re-announced on every
            /// re-parenting.
            /// </summary>
            public override void SetParent(FilterNodeBase parent)
            {
                base.SetParent(parent);
                RaisePropertyChanged("ShowNegate");
            }

            /// <summary>
            /// Separators are skipped; only FilterNodeBase children receive the visitor,
            /// depth-first in order.
            /// </summary>
            public override void VisitConditions(Action<FilterCondition> visitor)
            {
                foreach (FilterNodeBase filterNode in Children.OfType<FilterNodeBase>())
                {
                    filterNode.VisitConditions(visitor);
                }
            }
        }

        /// <summary>
        /// The AND/OR label shown between a group's children. It has no name of its own: it reads
        /// and writes the owning group's Name, so every separator in a group shows the same word.
        /// </summary>
        internal class FilterFunctionName : PropertyChangedNotifier
        {
            private FilterTree.FilterFunction parent;
            private static List<string> allNames = new List<string>() { "AND", "OR" };

            public FilterFunctionName(FilterFunction parent)
            {
                this.parent = parent;
                RefreshView();
            }

            public string Name
            {
                get
                {
                    return parent.Name;
                }
                // Renaming one separator renames the group, so the other separators in it
                // re-announce their Name to refresh their display.
                set
                {
                    parent.Name = value;
                    RaisePropertyChanged("Name");

                    foreach (FilterFunctionName otherName in parent.Children.OfType<FilterFunctionName>())
                    {
                        if ((object)otherName != (object)this) otherName.RaisePropertyChanged("Name");
                    }

                    parent._Tree.Update();
                }
            }

            public bool IsSimpleView
            {
                get
                {
                    return parent.IsSimpleTree;
                }
            }

            public void RefreshView()
            {
                RaisePropertyChanged("IsSimpleView");
            }

            public List<string> AllNames
            {
                get { return allNames; }
            }
        }

        /// <summary>
        /// A negation wrapper holding exactly one child node. BuildFormula renders it as
        /// Not(child), and VisitConditions passes through it.
        /// </summary>
        internal class NotFunction : FilterNodeBase
        {
            private object _Child;
            public FilterTree tree;

            public NotFunction(FilterNodeBase parent, FilterTree tree)
                : base(parent)
            {
                this.tree = tree;
                RemoveNegateCommand = new DelegateCommand(
                    x => OnRemoveNegateCommandExecuted(x));
            }

            public DelegateCommand RemoveNegateCommand { get; private set; }

            private void OnRemoveNegateCommandExecuted(DelegateCommand command)
            {
                UndoNegate();
                tree.Update();
            }

            /// <summary>
            /// Whatever the child, deleting inside a NOT removes the NOT itself from its parent.
            /// </summary>
            public override void Delete(FilterNodeBase child)
            {
                if (parent != null)
                {
                    parent.Delete(this);
                }
                tree.Update();
            }

            /// <summary>
            /// Delegates to the child's ToggleNegate, which removes this NOT from the tree; this
            /// works only when the child is a group.
            /// </summary>
            public void UndoNegate()
            {
                (Child as FilterFunction).ToggleNegate();
                tree.Update();
            }

            public object Child
            {
                get
                {
                    return _Child;
                }
                set
                {
                    _Child = value;
                    RaisePropertyChanged("Child");
                }
            }

            /// <summary>
            /// Indented by 20 when nested inside a group, so the NOT lines up with sibling nodes.
            /// </summary>
            public Thickness Indentation
            {
                get
                {
                    if (parent is FilterFunction)
                    {
                        return new Thickness(20, 0, 0, 0);
                    }
                    else
                    {
                        return new Thickness(0);
                    }
                }
            }

            public string Name
            {
                get { return "NOT"; }
            }

            public override void VisitConditions(Action<FilterCondition> visitor)
            {
                var filterNode = Child as FilterNodeBase;
                if (filterNode != null)
                {
                    filterNode.VisitConditions(visitor);
                }
            }
        }

        /// <summary>
        /// Builds both operand lists from the context's range infos. The left list gets the four
        /// sentinels appended unless rows are compared. The root is either one default condition or
        /// the tree parsed from the formula pointer. The simple view is entered for a parsed tree
        /// only when the parsed filter qualifies.
        /// </summary>
        public FilterTree(IFilterTreeContext context, IntPtr filterArgPtr = default(IntPtr), bool showSimpleFilterIfPossible = false)
            : base(null)
        {
            Context = context;

            _OuterAddCommand = new DelegateCommand(
                x => OnAddCommandExecuted(x));

            SwitchTreeViewCommand = new DelegateCommand(
                x => OnSwitchTreeViewCommandExecuted(x));

            var allOperands = new ObservableCollection<ColumnInfo>();

            foreach (var info in context.LeftRangeInfo.ColumnInfos)
            {
                allOperands.Add(info);
            }

            // Row index, custom, all-columns and any-column choices make no sense when comparing
            // rows, so only real columns are offered then.
            if (!IsCompareRows)
            {
                allOperands.Add(ColumnInfo.RowIndex);
                allOperands.Add(ColumnInfo.Custom);
                allOperands.Add(ColumnInfo.All);
                allOperands.Add(ColumnInfo.Any);
            }

            LeftOperandList = allOperands;

            allOperands = new ObservableCollection<ColumnInfo>();

            foreach (var info in Context.RightRangeInfo.ColumnInfos)
            {
                allOperands.Add(info);
            }

            RightOperandList = allOperands;

            SimpleViewAvailable = showSimpleFilterIfPossible;
            // A zero pointer means there is no existing filter, so the root starts as the first
            // left column with the first operator.
            if (filterArgPtr == IntPtr.Zero)
            {
                IsSimpleTreeView = showSimpleFilterIfPossible;
                Root = new FilterCondition(this, LeftOperandList[0], FilterUIContext.OperatorFunction.Functions[0], this);
            }
            else
            {
                Root = CreateFilterNode(context, filterArgPtr, this, this);

                if (IsSimpleCondition() && showSimpleFilterIfPossible)
                {
                    IsSimpleTreeView = true;
                }
            }
            Update();
        }

        public bool SimpleViewAvailable { get; set; }

        /// <summary>
        /// Keeps the left list in line with the view. The simple view removes all four sentinels.
        /// The advanced view without row comparison appends any missing sentinel at the end, in the
        /// order row index, custom, all, any.
        /// </summary>
        public void UpdateOperandList()
        {
            if (IsSimpleTreeView)
            {
                LeftOperandList.RemoveWhere(a => a.IsRowIndex || a.IsCustom || a.IsAnyColumn || a.IsAllColumns);
            }
            else if (!IsCompareRows)
            {
                if (!LeftOperandList.Any(a => a.IsRowIndex)) LeftOperandList.Add(ColumnInfo.RowIndex);
                if (!LeftOperandList.Any(a => a.IsCustom)) LeftOperandList.Add(ColumnInfo.Custom);
                if (!LeftOperandList.Any(a => a.IsAllColumns)) LeftOperandList.Add(ColumnInfo.All);
                if (!LeftOperandList.Any(a => a.IsAnyColumn)) LeftOperandList.Add(ColumnInfo.Any);
            }
        }

        /// <summary>
        /// Backing field for IsSimpleTreeView; the view is switched through the property so change
        /// notification fires.
        /// </summary>
        private bool _IsSimpleTreeVew;
        public bool IsSimpleTreeView
        {
            get
            {
                return _IsSimpleTreeVew;
            }

            set
            {
                _IsSimpleTreeVew = value;
                RaisePropertyChanged("IsSimpleTreeView");
            }
        }

        public string SwitchViewContent
        {
            get
            {
                return IsSimpleTreeView ? "Advanced" : "Simple";
            }
        }

        public DelegateCommand SwitchTreeViewCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Toggles the view when allowed, then refreshes operand lists and node views and
        /// re-announces the button state. The refresh runs even when no toggle happened.
        /// </summary>
        private void OnSwitchTreeViewCommandExecuted(DelegateCommand command)
        {
            if (CanSwitchTreeView)
                IsSimpleTreeView = !IsSimpleTreeView;
            UpdateOperandList();
            RefreshView();
            RaisePropertyChanged("SwitchViewContent");
            RaisePropertyChanged("CanSwitchTreeView");
        }

        /// <summary>
        /// False unless the simple view was offered at construction. Leaving the simple view is
        /// always allowed; entering it requires the current tree to qualify as simple.
        /// </summary>
        private bool CanSwitchTreeView
        {
            get
            {
                if (SimpleViewAvailable)
                {
                    return IsSimpleTreeView ? true : IsSimpleCondition();
                }
                else return false;
            }
        }

        /// <summary>
        /// Only a condition or group root is refreshed; a NOT root is left as is.
        /// </summary>
        private void RefreshView()
        {
            Type rootType = Root.GetType();
            if (rootType == typeof(FilterCondition))
            {
                (Root as FilterCondition).RefreshView();
            }
            else if (rootType == typeof(FilterFunction))
            {
                (Root as FilterFunction).RefreshView();
            }
        }

        /// <summary>
        /// A NOT root, or any root other than a condition or group, never qualifies as simple.
        /// </summary>
        private bool IsSimpleCondition()
        {
            Type rootType = Root.GetType();
            if (rootType == typeof(FilterCondition))
            {
                return (Root as FilterCondition).IsSimpleCondition;
            }
            if (rootType == typeof(FilterFunction))
            {
                return (Root as FilterFunction).IsSimpleCondition;
            }
            return false;
        }

        /// <summary>
        /// Turns one parsed formula node into a tree node. Operations and the recognised test
        /// functions become conditions. Other function calls become groups built from their
        /// recursively converted children. Any other node type becomes a custom condition holding
        /// its formula text.
        /// </summary>
        private static FilterNodeBase CreateFilterNode(IFilterTreeContext context, IntPtr filterNodePtr, FilterNodeBase parent, FilterTree tree)
        {
            CalculationHandler handler = WindowContext.Handler;
            FormulaNodeType formulaType = handler._formulaNodeType(filterNodePtr);

            if (formulaType == FormulaNodeType.Operation)
            {
                return CreateFilterConditionNode(context, filterNodePtr, parent, tree);
            }
            else if (formulaType == FormulaNodeType.FunctionCall)
            {
                String functionName = handler._formulaNodeHeader(filterNodePtr);
                // These function names describe one comparison or test, including NOT, so they are
                // matched as conditions rather than groups.
                if (String.Equals(functionName, "NEQ.SK")
                    || String.Equals(functionName, "ISERROR")
                    || String.Equals(functionName, "ISNA")
                    || String.Equals(functionName, "ISLOGICAL")
                    || String.Equals(functionName, "ISBLANK")
                    || String.Equals(functionName, "ISTEXT")
                    || String.Equals(functionName, "ISNUMBER")
                    || String.Equals(functionName, "NOT")
                    || String.Equals(functionName, "RegexMatch.SK")
                    || String.Equals(functionName, "StartsWith.SK")
                    || String.Equals(functionName, "EndsWith.SK")
                    || String.Equals(functionName, "ContainsText.SK")
                    || String.Equals(functionName, "EQ.SK"))
                {
                    return CreateFilterConditionNode(context, filterNodePtr, parent, tree, functionName);
                }
                else
                {
                    // The handler fills a buffer sized from its own child count.
                    IntPtr[] childrenPtr = new IntPtr[handler._formulaNodeChildrenCount(filterNodePtr)];
                    handler._formulaNodeChildren(filterNodePtr, childrenPtr);
                    FilterFunction filterFunction = new FilterFunction(functionName, parent, tree);
                    foreach (IntPtr childPtr in childrenPtr)
                    {
                        FilterNodeBase filterChildNode = CreateFilterNode(context, childPtr, filterFunction, tree);

                        // The formula names Or.SK and And.SK map to the editor's OR and AND; the
                        // rename runs inside the loop, before the first child is placed.
                        if (filterFunction.Name == "Or.SK")
                        {
                            filterFunction.Name = "OR";
                        }
                        else if (filterFunction.Name == "And.SK")
                        {
                            filterFunction.Name = "AND";
                        }

                        // The first child of an AND/OR group is inserted directly, because Add
                        // would follow a lone first child with a default condition. Later children
                        // go through Add, which places a separator before each. Example: children
                        // A and B give [A, name, B].
                        if (filterFunction.Children.Count == 0 && (filterFunction.Name == "OR" || filterFunction.Name == "AND"))
                        {
                            filterChildNode.SetParent(filterFunction);
                            filterFunction.Children.Add(filterChildNode);
                            continue;
                        }
                        filterFunction.Add(filterChildNode);
                    }
                    return filterFunction;
                }
            }
            return new FilterCondition(parent, handler._formulaNodeFormula(filterNodePtr), tree);
        }

        /// <summary>
        /// Recognises a formula node as a typed condition. It tries, in order, an all-columns
        /// pattern, an any-column pattern, then a single comparison on a row index or on a head-row
        /// cell of the left range. Under NOT it builds a NotFunction; anything unmatched becomes a
        /// custom condition with the original formula.
        /// </summary>
        private static FilterNodeBase CreateFilterConditionNode(IFilterTreeContext context, IntPtr filterNodePtr, FilterNodeBase parent, FilterTree tree, string parentFunctionName = "")
        {
            CalculationHandler handler = WindowContext.Handler;
            Microsoft.Office.Interop.Excel.Application app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

            FunctionContextBase.LoadFormulaHelper operHelper = new FunctionContextBase.LoadFormulaHelper(context as WindowContext, filterNodePtr);

            ReferenceHelpers.RangeReference optionalRangeRef;
            string textValue = String.Empty;

            string baseSheetName = (context as WindowContext).ReferenceCell.Worksheet.Name;

            // The row-index expression is built from the first left column's formula text, the
            // same way BuildFormula builds it, so the two texts match exactly.
            string leftRangeRowsAddress = tree.LeftOperandList[0].GetFormulaText(context as WindowContext);

            // Sheet qualifiers for the reference cell's own sheet are removed, so the matchers see
            // local addresses.
            string formula = handler._getUnqualifiedFormula(handler._formulaNodeFormula(filterNodePtr), baseSheetName);
            bool isRowIndexLeft = false;

            // Replace ROWS(FixRef.SK(<filter-range>):<filter-range>) with $ABCD$1 so that
            // MatchFormula can recognise a RowIndex condition.
            string rowsOfRangePattern = "ROWS(FixRef.SK(" + leftRangeRowsAddress + "):" + leftRangeRowsAddress + ")";
            if (formula.Contains(rowsOfRangePattern))
            {
                formula = formula.Replace(rowsOfRangePattern, "$ABCD$1");
                isRowIndexLeft = true;
            }

            // The matched reference must lie in the left range's head row within its columns; a
            // pattern over any other range is not taken as all-columns or any-column.
            FilterUIContext.OperatorFunction uiFunction = FilterUIContext.OperatorFunction.MatchAllColumnFormula(context as WindowContext, formula, out optionalRangeRef);
            if (uiFunction != null && context.LeftRangeInfo.IsInsideDataRange(optionalRangeRef.SheetName, optionalRangeRef.Start.Row, optionalRangeRef.End.Row, optionalRangeRef.Start.Col, optionalRangeRef.End.Col))
            {
                return new FilterCondition(parent, ColumnInfo.All, uiFunction, tree);
            }
            uiFunction = FilterUIContext.OperatorFunction.MatchAnyColumnFormula(context as WindowContext, formula, out optionalRangeRef);
            if (uiFunction != null && context.LeftRangeInfo.IsInsideDataRange(optionalRangeRef.SheetName, optionalRangeRef.Start.Row, optionalRangeRef.End.Row, optionalRangeRef.Start.Col, optionalRangeRef.End.Col))
            {
                return new FilterCondition(parent, ColumnInfo.Any, uiFunction, tree);
            }

            uiFunction = FilterUIContext.OperatorFunction.MatchFormula(context as WindowContext, formula, out optionalRangeRef, out textValue);
            if (uiFunction != null)
            {
                // This operator is not offered in the editor, so the condition is kept as a custom
                // formula in its original form.
                if (uiFunction == FilterUIContext.OperatorFunction.ExcelNotEqualsTo)
                {
                    return new FilterCondition(parent, handler._formulaNodeFormula(filterNodePtr), tree);
                }

                // The condition is a row-index comparison only when the placeholder is exactly the
                // matched reference, with no range end.
                if (isRowIndexLeft)
                {
                    if (optionalRangeRef.Start.ToString() + (optionalRangeRef.End == null ? "" : (":" + optionalRangeRef.End.ToString())) == "$ABCD$1")
                    {
                        return new FilterCondition(parent, ColumnInfo.RowIndex, uiFunction, tree)
                        {
                            RightOperand = GetRightOperand(tree, textValue)
                        };
                    }
                }

                int index;
                // The reference must be a single cell in the left range's head row; its column
                // offset picks the matching ColumnInfo.
                if (context.LeftRangeInfo.IsInsideDataRange(optionalRangeRef.SheetName, optionalRangeRef.Start.Row, optionalRangeRef.Start.Col, out index))
                {
                    return new FilterCondition(parent, context.LeftRangeInfo.ColumnInfos[index], uiFunction, tree)
                    {
                        RightOperand = GetRightOperand(tree, textValue)
                    };
                }
            }

            // An unmatched NOT becomes a NotFunction over its first argument only; the loop stops
            // after one child.
            if (parentFunctionName == "NOT")
            {
                NotFunction notFunction = new NotFunction(parent, tree);
                IntPtr[] operArgsPtr = operHelper.Arguments;
                for (int i = 0; i < operArgsPtr.Length; i++)
                {
                    IntPtr operArgsPtrCh = operArgsPtr[i];
                    notFunction.Child = CreateFilterNode(context, operArgsPtrCh, notFunction, tree);
                    break;
                }
                return notFunction;
            }

            return new FilterCondition(parent, handler._formulaNodeFormula(filterNodePtr), tree);
        }

        /// <summary>
        /// True when the pattern matches its own unescaped text in full, so it can be read as
        /// literal text. Example: "a\.c" unescapes to "a.c" and matches, giving true; "a+" does not
        /// match the text "a+", giving false. Patterns that fail to parse or unescape give false.
        /// </summary>
        public static bool IsRegexLiteral(string pattern)
        {
            try
            {
                return System.Text.RegularExpressions.Regex.IsMatch(
                    System.Text.RegularExpressions.Regex.Unescape(pattern),
                "^" + pattern + "$");
            }
            catch
            {
                // Invalid pattern:
                return false;
            }
        }

        /// <summary>
        /// Wraps the text in double quotes and doubles any inner quote: ab"c becomes "ab""c". Null
        /// is treated as empty, giving "".
        /// </summary>
        public static string MakeStringQuoted(string s)
        {
            return '"' + (s ?? "").Replace("\"", "\"\"") + '"';
        }

        /// <summary>
        /// Inverse of MakeStringQuoted: it strips one pair of surrounding quotes and then collapses
        /// doubled quotes. Example: "ab""c" becomes ab"c. Results shorter than two characters are
        /// returned without collapsing.
        /// </summary>
        public static string MakeStringUnquoted(string s)
        {
            if (s.Length >= 2 && s[0] == '\"' && s[s.Length - 1] == '\"')
            {
                s = s.Substring(1, s.Length - 2);
            }

            return (s.Length < 2) ? s : s.Replace("\"\"", "\"");
        }

        /// <summary>
        /// A display text containing a DATE( call is replaced by the evaluated value formatted as
        /// d/mmm/yyyy. Display texts of string values are kept.
        /// </summary>
        private static string ChangeDateDisplayText(string display, object value)
        {
            return (!string.IsNullOrEmpty(display) && display.Contains("DATE(") && !(value is String)) ?
                ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.Text(value, "d/mmm/yyyy") : display;
        }

        /// <summary>
        /// Builds a right operand from parsed formula text. If the text equals a right column's
        /// formula text, the operand is labelled as that column so RightOperandInfo finds it. Date
        /// expressions are then shown as formatted dates.
        /// </summary>
        private static RefEditValue GetRightOperand(FilterTree tree, string expression)
        {
            WindowContext context = tree.Context as WindowContext;
            RefEditValue operand = RefEditValue.Empty(context).ChangeFormulaText(expression);

            ColumnInfo info = (from i in tree.RightOperandList
                               where operand.FormulaText == i.GetFormulaText(context)
                               select i).FirstOrDefault();

            if (info != null)
            {
                operand = operand.ChangeDisplayText(null, info);
            }

            operand.DisplayText = ChangeDateDisplayText(operand.DisplayText, operand.EvaluatedValue);
            return operand;
        }

        /// <summary>
        /// Called for columns dropped from a range. Conditions using the column on the left lose
        /// their left operand, and right operands showing its description are reset to empty.
        /// </summary>
        internal void RemoveColumn(ColumnInfo info)
        {
            VisitConditions((c) =>
            {
                if (c.LeftOperand == info)
                {
                    c.LeftOperand = null;
                }

                if (c.RightOperand != null && c.RightOperand.DisplayText == info.Description)
                {
                    c.RightOperand = RefEditValue.Empty(Context as WindowContext);
                }
            });
        }

        /// <summary>
        /// Rebuilds both operand lists from the current range infos and re-points every condition
        /// at them. Only row index and custom are appended here; UpdateOperandList adds the missing
        /// all and any entries on the next Update outside the simple view.
        /// </summary>
        internal void AddNewColumns()
        {
            var allOperands = new ObservableCollection<ColumnInfo>();

            foreach (var info in Context.LeftRangeInfo.ColumnInfos)
            {
                allOperands.Add(info);
            }

            if (!IsCompareRows && !IsSimpleTreeView)
            {
                allOperands.Add(ColumnInfo.RowIndex);
                allOperands.Add(ColumnInfo.Custom);
            }

            LeftOperandList = allOperands;

            allOperands = new ObservableCollection<ColumnInfo>();

            foreach (var info in Context.RightRangeInfo.ColumnInfos)
            {
                allOperands.Add(info);
            }

            RightOperandList = allOperands;

            VisitConditions((c) =>
            {
                c.Refresh();
            });
        }

        /// <summary>
        /// Wraps a single-condition root into a new AND group. Add then appends a separator and a
        /// default condition, giving two operands.
        /// </summary>
        private void OnAddCommandExecuted(DelegateCommand command)
        {
            FilterFunction andFunction = new FilterFunction("AND", this, this);
            andFunction.Add(Root);
            Root = andFunction;
            Update();
        }

        /// <summary>
        /// Offered only while the root is a single condition; once the root is a group, conditions
        /// are added through the group's own command.
        /// </summary>
        public DelegateCommand OuterAddCommand
        {
            get
            {
                return (Root.GetType() == typeof(FilterCondition)) ? _OuterAddCommand : null;
            }
        }

        public bool IsCompareRows
        {
            get
            {
                return Context != null ? Context.IsCompareRows : false;
            }
        }

        public ObservableCollection<ColumnInfo> LeftOperandList { get; private set; }

        public ObservableCollection<ColumnInfo> RightOperandList { get; private set; }

        /// <summary>
        /// Adding at tree level replaces the root rather than appending.
        /// </summary>
        public override void Add(FilterNodeBase child)
        {
            child.SetParent(this);
            Root = child;
            Update();
        }

        /// <summary>
        /// The root cannot be deleted at tree level.
        /// </summary>
        public override void Delete(FilterNodeBase child)
        {
        }

        /// <summary>
        /// Called when a root node is replaced, e.g. when a NOT is wrapped around or removed from
        /// the root group.
        /// </summary>
        public override void Replace(FilterNodeBase source, FilterNodeBase child)
        {
            Root = child;
            child.SetParent(this);
        }

        /// <summary>
        /// Nesting at tree level is not supported.
        /// </summary>
        public override void Nest(FilterNodeBase child)
        {
        }

        private DelegateCommand _OuterAddCommand;
        private FilterNodeBase _Root;
        private Visibility _FirstCondOptionsVisibility;

        public Visibility FirstCondOptionsVisibility
        {
            get
            {
                return _FirstCondOptionsVisibility;
            }
            set
            {
                _FirstCondOptionsVisibility = value;
                RaisePropertyChanged("FirstCondOptionsVisibility");
            }
        }

        internal IFilterTreeContext Context { get; private set; }

        /// <summary>
        /// A new non-null root re-announces OuterAddCommand, whose availability depends on the
        /// root's type.
        /// </summary>
        public FilterNodeBase Root
        {
            get
            {
                return _Root;
            }
            set
            {
                _Root = value;
                RaisePropertyChanged("Root");
                if (_Root != null)
                {
                    RaisePropertyChanged("OuterAddCommand");
                }
            }
        }

        /// <summary>
        /// Returns the column letter at the given offset from the range's first column.
        /// </summary>
        private string ColumnHeadingName(Microsoft.Office.Interop.Excel.Range range, int index)
        {
            return ReferenceHelpers.ColumnString(range.Column + index);
        }

        /// <summary>
        /// Renders a node as formula text. A custom condition returns its text. All/any conditions
        /// pass the first row of the left range to the operator. Other conditions pass the left and
        /// right operands. Groups become And.SK(...) or Or.SK(...), and NOT becomes Not(...).
        /// Separators and other objects yield an empty string.
        /// </summary>
        internal string BuildFormula(object node)
        {
            StringBuilder formulaBuilder = new StringBuilder();
            if (node is FilterCondition)
            {
                FilterCondition condition = node as FilterCondition;
                if (condition.IsCustom)
                {
                    return condition.CustomCondition.FormulaText;
                }

                // The left range's first row is passed to the operator, as a local absolute
                // address when it is on the reference cell's sheet and qualified otherwise.
                if (condition.IsAllColumns || condition.IsAnyColumn)
                {
                    Microsoft.Office.Interop.Excel.Range range = Context.LeftRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                    string sheetText = string.Empty;

                    if (range != null)
                    {
                        range = range.Resize[1];
                        sheetText = (range.Worksheet.Name == (Context as WindowContext).ReferenceCell.Worksheet.Name)
                            ? range.Address[
                                RowAbsolute: true,
                                ColumnAbsolute: true,
                                ReferenceStyle: XlReferenceStyle.xlA1,
                                External: System.Type.Missing,
                                RelativeTo: System.Type.Missing]
                            : CalculationHelper.FullAddress(range, rowAbs: true, colAbs: true, includeBookName: true);
                    }

                    return condition.Operator.ToFormula(sheetText);
                }

                // Comparing rows replaces a plain "Equals to" with the tool's own equality
                // operator. This goes through the Operator setter, so building the formula changes
                // the condition and updates the tree.
                if (IsCompareRows && condition.Operator.Description == "Equals to")
                {
                    condition.Operator = FilterUIContext.OperatorFunction.PrilaNexEqualsTo;
                }

                string leftOperand = string.Empty;

                // The row index is written as ROWS over the first left column's address, the exact
                // text CreateFilterConditionNode looks for when reading it back.
                if (condition.LeftOperand.IsRowIndex)
                {
                    string leftRangeRowsAddress = LeftOperandList[0].GetFormulaText(Context as WindowContext);
                    leftOperand = "ROWS(FixRef.SK(" + leftRangeRowsAddress + "):" + leftRangeRowsAddress + ")";
                }
                else
                {
                    leftOperand = condition.LeftOperand.GetFormulaText(Context as WindowContext);
                }

                formulaBuilder.Append(condition.Operator.ToFormula(leftOperand, condition.RightOperand.FormulaText));
            }
            else if (node is FilterFunction)
            {
                // The editor's AND/OR map back to the function names used in formulas, the reverse
                // of the rename in CreateFilterNode.
                FilterFunction function = node as FilterFunction;
                string name = function.Name;
                if (name == "OR")
                {
                    name = "Or.SK";
                }
                else if (name == "AND")
                {
                    name = "And.SK";
                }

                formulaBuilder.Append(name + "(");
                BuildChildFormula(formulaBuilder, function.Children);
            }
            else if (node is NotFunction)
            {
                formulaBuilder.Append("Not(");
                NotFunction notFunction = node as NotFunction;
                formulaBuilder.Append(BuildFormula(notFunction.Child));
                formulaBuilder.Append(")");
            }

            return formulaBuilder.ToString();
        }

        /// <summary>
        /// Appends each non-empty child formula followed by a comma, then turns the final comma
        /// into the closing parenthesis. Separators build to empty text and are skipped. Example: A
        /// and B give "And.SK(A,B)".
        /// </summary>
        private void BuildChildFormula(StringBuilder formulaBuilder, ObservableCollection<object> children)
        {
            foreach (var child in children)
            {
                string condition = BuildFormula(child);
                if (condition.Length != 0)
                {
                    formulaBuilder.Append(condition + ",");
                }
            }

            if (formulaBuilder.Length > 1)
            {
                formulaBuilder[formulaBuilder.Length - 1] = ')';
            }
        }

        /// <summary>
        /// Renders a node, by default the root, as readable text. Custom conditions show their
        /// formula in parentheses. All/any conditions read "All columns ..." or "Any column ...".
        /// Other conditions give the quoted left operand, the lowercased operator and the right
        /// operand. Groups join their children with the group name.
        /// </summary>
        public string BuildDescription(object node = null)
        {
            if (node == null)
            {
                node = _Root;
            }
            StringBuilder descriptionBuilder = new StringBuilder();
            if (node is FilterCondition)
            {
                FilterCondition condition = node as FilterCondition;

                if (condition.IsCustom)
                {
                    return "(" + condition.CustomCondition.FormulaText + ")";
                }

                if (condition.IsAllColumns || condition.IsAnyColumn)
                {
                    return (condition.IsAllColumns ? "All columns" : "Any column") + " " + condition.Operator.Description.ToLower();
                }

                // Compare-rows mode describes plain equality with the same operator BuildFormula
                // substitutes.
                int operIndex = FilterUIContext.OperatorFunction.Functions.IndexOf(condition.Operator);

                if (condition.IsCompareRows && condition.Operator.Description == "Equals to")
                {
                    operIndex = FilterUIContext.OperatorFunction.Functions.IndexOf(FilterUIContext.OperatorFunction.PrilaNexEqualsTo);
                }

                descriptionBuilder.Append("(");
                if ((node as FilterCondition).RequiresRightOperand)
                {
                    string rightOperandTxt = condition.RightOperand.FormulaText;

                    var rr = Context.LeftRange.ToBox();
                    var rwc = condition.RightOperand.ToBox();
                    // A one-cell right operand in the left range's first row, within its columns,
                    // is shown as the quoted left list entry at that column offset. Any other
                    // single cell is shown by its value. Larger ranges keep their formula text.
                    if (rwc.Rows() == 1 && rwc.Cols() == 1)
                    {
                        int colIndex = rwc.Start.Column - rr.Start.Column;
                        if (rwc.Start.Row == rr.Start.Row && rwc.Sheet.Name == rr.Sheet.Name && colIndex >= 0
                            && rwc.Start.Column <= rr.End.Column)
                        {
                            rightOperandTxt = StringUtils.AsQuoted(LeftOperandList[colIndex].ToString());
                        }
                        else
                            rightOperandTxt = CellValueFormatter.CellValueToStr((condition.RightOperand.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Value2);
                    }
                    descriptionBuilder.Append(StringUtils.AsQuoted(condition.LeftOperand.ToString()) + " " + FilterUIContext.OperatorFunction.Functions[operIndex].Description.ToLower() + " " + rightOperandTxt);
                }
                else
                {
                    string operFunc = FilterUIContext.OperatorFunction.Functions[operIndex].Description.ToLower();
                    descriptionBuilder.Append(condition.LeftOperand?.ToString() + " " + operFunc);
                }
                descriptionBuilder.Append(")");
            }
            else if (node is FilterFunction)
            {
                FilterFunction function = node as FilterFunction;
                descriptionBuilder.Append("(");
                BuildChildDescription(function.Name, descriptionBuilder, function.Children);
                descriptionBuilder.Append(")");
            }
            else if (node is NotFunction)
            {
                descriptionBuilder.Append("Not(");
                NotFunction notFunction = node as NotFunction;
                descriptionBuilder.Append(BuildDescription(notFunction.Child));
                descriptionBuilder.Append(")");
            }

            return descriptionBuilder.ToString();
        }

        /// <summary>
        /// Puts the function name before every non-empty child except the first. Example: [A, name,
        /// B] in an AND group gives "(A) AND (B) " before the closing parenthesis is added.
        /// </summary>
        private void BuildChildDescription(string functionName, StringBuilder formulaBuilder, ObservableCollection<object> children)
        {
            for (int i = 0; i < children.Count; i++)
            {
                string condition = BuildDescription(children[i]);
                if (condition.Length != 0)
                {
                    if (i > 0)
                    {
                        formulaBuilder.Append(functionName + " ");
                    }
                    formulaBuilder.Append(condition + " ");
                }
            }
        }

        /// <summary>
        /// The first-condition options are hidden while the root is a single condition and shown
        /// once it is a group or NOT.
        /// </summary>
        private void UpdateFirstCondOptionsVisibility()
        {
            if (this != null)
            {
                if (Root is FilterCondition)
                {
                    FirstCondOptionsVisibility = Visibility.Collapsed;
                }
                else
                {
                    FirstCondOptionsVisibility = Visibility.Visible;
                }
                RaisePropertyChanged("FirstCondOptionsVisibility");
            }
        }

        /// <summary>
        /// Called by nodes after every change: refreshes option visibility and the left operand
        /// list for the current view, then re-announces whether the view can switch.
        /// </summary>
        public void Update()
        {
            UpdateFirstCondOptionsVisibility();
            UpdateOperandList();
            RaisePropertyChanged("CanSwitchTreeView");
        }

        /// <summary>
        /// Walks every leaf condition from the root depth-first; an empty tree visits nothing.
        /// </summary>
        public override void VisitConditions(Action<FilterCondition> visitor)
        {
            if (Root != null)
            {
                Root.VisitConditions(visitor);
            }
        }
    }
}
