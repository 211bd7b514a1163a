/*
 * Drives a dialog that builds or edits a two-way lookup formula of the form =VLookup2D.SK(keys,
 * table, MatchBy.SK(...), Headers.SK(...)). A new formula starts in LoadFromSelection, which asks
 * the user for the key range and the lookup table; an existing one starts in LoadExistingFormula,
 * which reads both ranges, the header codes and the comparisons back out of the formula. Both
 * paths rebuild RowHeaders, one label per key column, and choose which labels serve as row and
 * column keys. UpdateFormula then turns the ranges, the chosen labels and the header flags back
 * into formula text, with BuildMatchFormula writing the comparisons.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
    class VLookup2DContext: FunctionContextBase
    {
        /// <summary>
        /// Window title shown by both range pickers in LoadFromSelection.
        /// </summary>
        private string Title = "VLookup2D.SK";
        private bool _ShowCopyHeaders;
        private bool _CopyHeaders;
        /// <summary>
        /// Key range of a loaded formula; it stays null for a new formula, so IsInsideDataRange
        /// then returns false.
        /// </summary>
        private Range existingValueRange = null;

        public VLookup2DContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false) : base(selection, formulaNodePtr, minimalContext)
        {
        }
        /// <summary>
        /// Gives RowHeaders a fresh collection; it must run before GetRowColumnHeaders, which
        /// clears that collection.
        /// </summary>
        void Initialize()
        {
            RowHeaders = new ObservableCollection<string>();
        }
        protected override void LoadFromSelection(Range selection)
        {
            Initialize();
            // CountA counts the non-empty cells, which decides whether the selection is offered as
            // the starting key range.
            var count = ((Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection);

            // With an empty selection, its top-left cell becomes the reference cell and the key
            // picker opens empty.
            if (count == 0)
            {
                selection = selection.Resize[1, 1];
                this.ReferenceCell = selection;
                _ValueRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                    new RefEditWindow.Context(ValueRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange, out _HeadersAboveRight);
            }
            else
            {
                // A selection with data is offered as the key range with header detection on; the
                // picker reports through the out flag whether a header row sits above it.
                _ValueRange = RefEdit.SelectDataRange(
                    RefEditValue.FromRange(selection, this, checkRowHeader: true, checkColumnHeader: true),
                    new RefEditWindow.Context(ValueRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange, out _HeadersAboveRight);
            }
            // The table picker runs in Formula mode and reports its own header flag into
            // _HeadersAboveLeft.
            _TableRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                new RefEditWindow.Context(TableRangeTitle, Title, RefEditMode.Formula), RefEdit.RequiredRange, out _HeadersAboveLeft);

            GetRowColumnHeaders(false);
            GetDefaultHeaders();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();
            // The first two arguments must both be ranges; otherwise loading stops early, leaving
            // RowHeaders empty and the other state unset.
            if (!loader.GetRangeArgument(0, out _ValueRange))
                return;
            if (!loader.GetRangeArgument(1, out _TableRange))
                return;
            // Kept for IsInsideDataRange, which needs it while the comparisons below are sorted.
            this.existingValueRange = _ValueRange.EvaluatedValue as Range;
            var tableRange = _TableRange.EvaluatedValue as Range;

            // Headers.SK codes: 1 marks a header row above the key range and 2 a header row above
            // the table (UpdateFormula writes 0 for copied headers).
            var headers = loader.Headers;
            if (headers != null)
            {
                if (headers.Contains(1))
                {
                    _HeadersAboveRight = true;
                    _ShowHeadersAboveRight = true;
                }
                else
                {
                    _HeadersAboveRight = false;
                    _ShowHeadersAboveRight = false;
                }
                if (headers.Contains(2))
                {
                    _HeadersAboveLeft = true;
                    _ShowHeadersAboveLeft = true;
                }
                else
                {
                    _HeadersAboveLeft = false;
                    _ShowHeadersAboveLeft = false;
                }
            }

            // Passing true keeps the header flag read from the formula, so labels come from the
            // row above even when the key range starts on row 1.
            GetRowColumnHeaders(headers != null);
            // The first two key columns are the defaults; the comparisons read below replace
            // them, and a single comparison, which is not walked, keeps the first column.
            GetDefaultHeaders();
            string matchFunctionName;
            string defaultsheetName = ReferenceCell.Worksheet.Name;
            // Only a third argument that is a MatchBy.SK call is parsed; anything else keeps the
            // default labels.
            if (loader.GetFunctionArgument(2, out matchFunctionName) && matchFunctionName == "MatchBy.SK")
            {
                var matchByArgument = loader.GetArgumentLoader(2).Arguments.ElementAtOrDefault(0);

                if (matchByArgument != IntPtr.Zero)
                {
                    var xlApp = (Application)ExcelDnaUtil.Application;

                    if (WindowContext.Handler._formulaNodeType(matchByArgument) == FormulaNodeType.FunctionCall)
                    {

                        // The children of the call, such as the comparisons inside AND, are each
                        // read as text with the formula's own sheet left unqualified.
                        var children = new IntPtr[WindowContext.Handler._formulaNodeChildrenCount(matchByArgument)];
                        WindowContext.Handler._formulaNodeChildren(matchByArgument, children);
                        int index = 0;
                        foreach (var child in children)
                        {
                            try
                            {
                                var refrence = WindowContext.Handler._getUnqualifiedFormula(WindowContext.Handler._formulaNodeFormula(child), defaultsheetName);
                                // Each comparison is split at its first "=". Whichever side lies
                                // in the key range's row gives the key column, and its offset from
                                // the key range's first column indexes RowHeaders. The other
                                // side's row decides the role: below the table's top row means the
                                // row-key comparison, and the top row means the column-key one.
                                // Example: table B2:F10, keys A20:B20, AND($B$3=$A$20,$C$2=$B$20):
                                // A20 gives index 0 and row 3 > 2, so it becomes the row key; B20
                                // gives index 1 and row 2, so it becomes the column key.
                                if (refrence.Contains("="))
                                {
                                    var rowHeaderReference = refrence.Substring(0, refrence.IndexOf("="));
                                    var rowHeaderRange = xlApp.Range[rowHeaderReference];
                                    int rowGap = rowHeaderRange.Rows.Count;
                                    int colGap = rowHeaderRange.Columns.Count;
                                    var headerValueReference = refrence.Substring(refrence.IndexOf("=") + 1);
                                    var headerValueRange = xlApp.Range[headerValueReference];
                                    int rowGapHeaderVal = headerValueRange.Rows.Count;
                                    int colGapHeaderVal = headerValueRange.Columns.Count;

                                    if (IsInsideDataRange(rowHeaderRange.Parent.Name, rowHeaderRange.Row, rowHeaderRange.Row + rowGap - 1, rowHeaderRange.Column, rowHeaderRange.Column + colGap - 1))
                                    {
                                        if (headerValueRange.Row > tableRange.Row)
                                        {
                                            DefaultRowHeader = this.RowHeaders[rowHeaderRange.Column - existingValueRange.Column];
                                        }
                                        else
                                        {
                                            DefaultColHeader = this.RowHeaders[rowHeaderRange.Column - existingValueRange.Column];
                                        }
                                    }
                                    else if (IsInsideDataRange(headerValueRange.Parent.Name, headerValueRange.Row, headerValueRange.Row + rowGapHeaderVal - 1, headerValueRange.Column, headerValueRange.Column + colGapHeaderVal - 1))
                                    {
                                        if (rowHeaderRange.Row > tableRange.Row)
                                        {
                                            DefaultRowHeader = this.RowHeaders[headerValueRange.Column - existingValueRange.Column];
                                        }
                                        else
                                        {
                                            DefaultColHeader = this.RowHeaders[headerValueRange.Column - existingValueRange.Column];
                                        }
                                    }
                                }
                            }
                            catch
                            {
                            }
                            index++;
                        }
                    }
                }


            }


            // The backing field is set directly, so CopyHeaders is not reset through the setter
            // and no change is raised.
            _ShowCopyHeaders = false;
            PreviousColSize = 1;

        }
        /// <summary>
        /// Whether the copy-headers option is offered. Hiding it also clears CopyHeaders, so a
        /// hidden option cannot stay on.
        /// </summary>
        public bool ShowCopyHeaders
        {
            get
            {
                return _ShowCopyHeaders;
            }
            set
            {
                _ShowCopyHeaders = value;
                if (!value)
                {
                    CopyHeaders = false;
                }
                RaisePropertyChanged(nameof(ShowCopyHeaders));
            }
        }
        public bool CopyHeaders
        {
            get
            {
                return _CopyHeaders;
            }
            set
            {
                _CopyHeaders = value;
                RaisePropertyChanged(nameof(CopyHeaders));
            }
        }

        /// <summary>
        /// The lookup always yields a single cell.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = 1;
            width = 1;
        }

        /// <summary>
        /// Targets the cell just right of the key range's first row, so A20:B20 gives C20. With
        /// CopyHeaders it moves one row up to C19 for the header, but never above row 1.
        /// </summary>
        protected override Range GetPreferredTarget()
        {
            Range valueRange = ValueRange.EvaluatedValue as Range;
            if (valueRange == null)
                return base.GetPreferredTarget();

            valueRange = valueRange.Cells[1, valueRange.Columns.Count + 1];
            if (CopyHeaders && valueRange.Row > 1)
            {
                valueRange = valueRange.Offset[-1];
            }
            return valueRange;
        }
        /// <summary>
        /// Only acts when headers are copied. With PreviousColSize 0, the reference cell moves to
        /// the second row of its range, one row below where it started.
        /// </summary>
        protected override void OnAccept()
        {
            if (CopyHeaders)
            {
                if (PreviousColSize == 0)
                {
                    this.ReferenceCell = ReferenceCell.Cells[2, 1];
                }

                this.ReferenceCell.get_Resize(1, 1);

                // An existing array formula at the target is taken from its top-left cell, where
                // the formula is written back over the whole array; Excel allows no change to a
                // single cell of an array.
                if (CalculationHelper.Has_Array(ReferenceCell))
                {
                    this.ReferenceCell = this.ReferenceCell.CurrentArray.get_Resize(1, 1);
                }
            }
        }

        /// <summary>
        /// Example output: keys A20:B20, table B2:F10, both header flags and CopyHeaders set gives
        /// =VLookup2D.SK(A20:B20,B2:F10,MatchBy.SK(AND(...)), Headers.SK(0,1,2)). With no flags the
        /// call is Headers.SK().
        /// </summary>
        public override void UpdateFormula()
        {
            StringBuilder formulaBuilder = new StringBuilder();
            formulaBuilder.Append("=VLookup2D.SK(");
            formulaBuilder.Append(ValueRange.FormulaText).Append(",");
            formulaBuilder.Append(TableRange.FormulaText).Append(",");

            formulaBuilder.Append("MatchBy.SK(");
            formulaBuilder.Append(BuildMatchFormula());
            formulaBuilder.Append(")");

            formulaBuilder.Append(", Headers.SK(");
            // Codes are written in the order 0, 1, 2, with commas only between codes that are
            // present. CopyHeaders with only the table flag gives "0,2".
            if (HeadersAboveLeft || HeadersAboveRight || CopyHeaders)
            {
                if (CopyHeaders)
                {
                    formulaBuilder.Append("0");
                }
                if (CopyHeaders)
                {
                    if ((HeadersAboveRight || HeadersAboveLeft))
                    {
                        formulaBuilder.Append(",");
                    }
                }
                if (HeadersAboveRight)
                {
                    formulaBuilder.Append("1");
                }
                if (HeadersAboveRight && HeadersAboveLeft)
                {
                    formulaBuilder.Append(",");
                }
                if (HeadersAboveLeft)
                {
                    formulaBuilder.Append("2");
                }
            }
            formulaBuilder.Append(")");

            formulaBuilder.Append(")");

            FormulaText = formulaBuilder.ToString();
        }

        public string ValueRangeTitle
        {
            get { return "Select range containing key values to lookup"; }
        }

        private RefEditValue _ValueRange;

        /// <summary>
        /// Setting a new key range rebuilds the labels without keeping header info and resets both
        /// defaults to the first two columns, discarding earlier choices.
        /// </summary>
        public RefEditValue ValueRange
        {
            get { return _ValueRange; }
            set
            {
                _ValueRange = value;
                GetRowColumnHeaders(false);
                GetDefaultHeaders();
                RaisePropertyChanged(nameof(ValueRange));
            }
        }

        public string ValueRangeLabel
        {
            get { return "Key values - This range contains key columns for lookup"; }
        }

        private bool _HeadersAboveRight;

        /// <summary>
        /// Toggling the header row above the keys rebuilds the labels, either from header cells or
        /// as "Column X", and resets both defaults.
        /// </summary>
        public bool HeadersAboveRight
        {
            get { return _HeadersAboveRight; }
            set
            {
                _HeadersAboveRight = value;
                GetRowColumnHeaders(false);
                GetDefaultHeaders();
                RaisePropertyChanged(nameof(HeadersAboveRight));
            }
        }

        /// <summary>
        /// GetRowColumnHeaders writes the backing field directly, so it changes without a property
        /// notification.
        /// </summary>
        private bool _ShowHeadersAboveRight;

        public bool ShowHeadersAboveRight
        {
            get { return _ShowHeadersAboveRight; }
            set
            {
                _ShowHeadersAboveRight = value;
                RaisePropertyChanged(nameof(ShowHeadersAboveRight));
            }
        }


        public string TableRangeTitle
        {
            get { return "Select lookup table range containing mappings from key values"; }
        }

        RefEditValue _TableRange;

        /// <summary>
        /// One label per key column, in column order. Positions here match column offsets in the
        /// key range, which BuildMatchFormula and LoadExistingFormula rely on.
        /// </summary>
        public ObservableCollection<string> RowHeaders { get; private set; }

        public RefEditValue TableRange
        {
            get { return _TableRange; }
            set
            {
                _TableRange = value;
                RaisePropertyChanged(nameof(TableRange));
            }
        }
        private bool _HeadersAboveLeft;

        /// <summary>
        /// A header row above the table makes copy-headers available: always for a new formula, and
        /// for an existing one only when the reference cell is below row 1. Turning it off hides
        /// the option and clears CopyHeaders.
        /// </summary>
        public bool HeadersAboveLeft
        {
            get { return _HeadersAboveLeft; }
            set
            {
                _HeadersAboveLeft = value;
                if (!value)
                {
                    ShowCopyHeaders = false;
                }
                else
                {
                    if (IsNew)
                    {
                        ShowCopyHeaders = true;
                    }
                    else
                    {
                        if (ReferenceCell.Row != 1)
                        {
                            ShowCopyHeaders = true;
                        }
                    }
                }
                RaisePropertyChanged(nameof(HeadersAboveLeft));
            }
        }

        public string TableRangeLabel
        {
            get { return "Lookup Table - This range contains mappings for key values"; }
        }


        private bool _ShowHeadersAboveLeft;

        public bool ShowHeadersAboveLeft
        {
            get { return _ShowHeadersAboveLeft; }
            set
            {
                _ShowHeadersAboveLeft = value;
                RaisePropertyChanged(nameof(ShowHeadersAboveLeft));
            }
        }

        string _DefaultRowHeader;

        public string DefaultRowHeader
        {
            get { return _DefaultRowHeader; }
            set
            {
                _DefaultRowHeader = value;
                RaisePropertyChanged(nameof(DefaultRowHeader));
            }
        }

        string _DefaultColHeader;

        public string DefaultColHeader
        {
            get { return _DefaultColHeader; }
            set
            {
                _DefaultColHeader = value;
                RaisePropertyChanged(nameof(DefaultColHeader));
            }
        }
        /// <summary>
        /// Read by OnAccept, where 0 moves the reference cell down one row; loading an existing
        /// formula sets it to 1.
        /// </summary>
        public int PreviousColSize;

        /// <summary>
        /// The row key is compared against the table's second row, first column; the column key
        /// against its first row, second column. A one-row or one-column table falls back to its
        /// top-left cell. Addresses are plain A1 on the reference cell's sheet and use FullAddress
        /// otherwise. Example: table B2:F10, keys A20:B20, defaults on the first two labels:
        /// AND($B$3=$A$20,$C$2=$B$20).
        /// </summary>
        private string BuildMatchFormula()
        {
            StringBuilder formulaBuilder = new StringBuilder();

            var valueRange = ValueRange.EvaluatedValue as Range;
            var lookupValueReference = TableRange.EvaluatedValue as Range;

            var isValueSheetSame = valueRange.Worksheet.Name == ReferenceCell.Worksheet.Name;
            var isTableSheetSame = lookupValueReference.Worksheet.Name == ReferenceCell.Worksheet.Name;

            // Key cells come from the key range's first row, in the column of the chosen label.
            var rowHeaderReference = (Range)valueRange.Cells[1, RowHeaders.IndexOf(this.DefaultRowHeader) + 1];
            var colHeaderReference = (Range)valueRange.Cells[1, RowHeaders.IndexOf(this.DefaultColHeader) + 1];

            Range lookupRowHeaderReference;
            Range lookupColHeaderReference;

            if (lookupValueReference.Rows.Count == 1)
            {
                lookupRowHeaderReference = lookupValueReference.Resize[1, 1];
            }
            else
            {
                lookupRowHeaderReference = lookupValueReference.Cells[2, 1];
            }

            if (lookupValueReference.Columns.Count == 1)
            {
                lookupColHeaderReference = lookupValueReference.Resize[1, 1];
            }
            else
            {
                lookupColHeaderReference = lookupValueReference.Cells[1, 2];
            }

            // A single key column yields one bare comparison with no AND and no column-key part.
            if (valueRange.Columns.Count > 1)
            {
                formulaBuilder.Append("AND(");
            }
            formulaBuilder.Append((isTableSheetSame) ? lookupRowHeaderReference.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : lookupRowHeaderReference.FullAddress(true, true, false)).Append("=");
            formulaBuilder.Append((isValueSheetSame) ? rowHeaderReference.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : rowHeaderReference.FullAddress(true, true, false));
            if (valueRange.Columns.Count > 1)
            {
                formulaBuilder.Append(",");
                formulaBuilder.Append((isTableSheetSame) ? lookupColHeaderReference.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : lookupColHeaderReference.FullAddress(true, true, false)).Append("=");
                formulaBuilder.Append((isValueSheetSame) ? colHeaderReference.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1] : colHeaderReference.FullAddress(true, true, false)).Append(")");
            }

            return formulaBuilder.ToString();
        }

        /// <summary>
        /// Rebuilds RowHeaders from the key range. A null key range leaves it empty and leaves the
        /// header flags as they were.
        /// </summary>
        private void GetRowColumnHeaders(bool retainHeadersInfo)
        {
            var valueRange = ValueRange.EvaluatedValue as Range;
            RowHeaders.Clear();
            if (valueRange != null)
            {
                // Header cells can be read only when a row exists above the range, or when the
                // loaded formula asked for them. Otherwise the header flag is forced off.
                _ShowHeadersAboveRight = (retainHeadersInfo && HeadersAboveRight) || (valueRange.Row > 1);
                if (!_ShowHeadersAboveRight)
                {
                    _HeadersAboveRight = false;
                }
                var valueColumnCount = valueRange.Columns.Count;
                var tableRange = valueRange.Resize[1, 1];
                // A first pass counts each header text; a second pass appends the column letter to
                // any text seen more than once. Example: "Qty" in columns C and E gives "Qty (C)"
                // and "Qty (E)"; two empty headers give "(C)" and "(E)".
                Dictionary<string, int> duplicateFinder = _HeadersAboveRight ? new Dictionary<string, int>() : null;
                if (_HeadersAboveRight && _ShowHeadersAboveRight)
                {
                    for (int i = 0; i < valueColumnCount; i++)
                    {
                        string value = CellValueFormatter.CellValueToStr(tableRange.Offset[-1, i].Value2);
                        int defValue;
                        if (!duplicateFinder.TryGetValue(value, out defValue))
                        {
                            defValue = 0;
                        }
                        duplicateFinder[value] = defValue + 1;
                    }
                    for (int i = 0; i < valueColumnCount; i++)
                    {
                        string value = CellValueFormatter.CellValueToStr(tableRange.Offset[-1, i].Value2);
                        if (duplicateFinder[value] > 1)
                        {
                            if (value.Length > 0)
                            {
                                value = value + " ";
                            }
                            value = value + "(" + ReferenceHelpers.ColumnString(tableRange.Column + i) + ")";
                        }
                        this.RowHeaders.Add(value);
                    }
                }
                else
                {
                    // Without header cells, labels are "Column " plus the column letter, such as
                    // "Column A".
                    for (int i = 0; i < valueColumnCount; i++)
                    {
                        var value = "Column " + ReferenceHelpers.ColumnString(tableRange.Column + i);
                        this.RowHeaders.Add(value);
                    }
                }


            }

        }
        /// <summary>
        /// Defaults are the first label for rows and the second for columns. A single label leaves
        /// the column default as it was, and no labels leave both unchanged.
        /// </summary>
        private void GetDefaultHeaders()
        {
            if (RowHeaders.Count != 0)
            {
                DefaultRowHeader = this.RowHeaders[0];
            }
            if (RowHeaders.Count > 1)
            {
                DefaultColHeader = this.RowHeaders[1];
            }
        }

        /// <summary>
        /// True only when the given area is on the loaded key range's sheet (compared with
        /// StringUtils.EqualsI), lies entirely in that range's row, and stays within its columns.
        /// Example: keys A5:C5 accept B5 but reject B6 and B5:D5.
        /// </summary>
        private bool IsInsideDataRange(String sheetName, int startRow, int endRow, int startCol, int endCol)
        {
            if (existingValueRange != null)
            {
                return StringUtils.EqualsI(sheetName, existingValueRange.Parent.Name as string)
                && existingValueRange.Row == startRow && existingValueRange.Row == endRow
                && startCol >= existingValueRange.Column && endCol <= (existingValueRange.Column + existingValueRange.Columns.Count - 1);
            }
            return false;
        }

        /// <summary>
        /// Describes the formula by the labels chosen for the row and column keys.
        /// </summary>
        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            return new List<KeyValuePair<string, string>>() { new KeyValuePair<string, string>("RowHeaders", DefaultRowHeader), new KeyValuePair<string, string>("ColumnHeaders", DefaultColHeader) };
        }
        /// <summary>
        /// Lists the key range, then the table, leaving out either one when it does not evaluate to
        /// a range.
        /// </summary>
        protected override List<Range> GetInputDataRangeOverride()
        {
            List<Range> list = new List<Range>();
            Range rangeValue = (this._ValueRange.EvaluatedValue as Range);
            if (rangeValue != null)
            {
                list.Add(rangeValue);
            }
            if (this._TableRange != null)
            {
                rangeValue = (this._TableRange.EvaluatedValue as Range);
                if (rangeValue != null)
                {
                    list.Add(rangeValue);
                }
            }
            return list;
        }
    }

}
