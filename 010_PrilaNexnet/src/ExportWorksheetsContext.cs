/*
 * Builds, reloads and writes back an `=ExportSheets.SK(...)` worksheet formula that exports chosen
 * visible sheets of the active workbook to a file. Initialize lists the visible sheets in
 * SelectedSheets as unchecked rows with default condition, protect and footer values. After that,
 * either LoadExistingFormula parses an existing formula's positional arguments back into those
 * rows and option fields, or LoadFromSelection starts fresh. UpdateFormula rebuilds the formula
 * text from that state, resizing the sheet table through UpdateSheetsRange first. OnAccept writes
 * the table, headers, path cell and linked option cells into the workbook. The table's width of
 * one to six columns is chosen by the same cascade in several places: footer columns, footer rows,
 * protect, condition, renaming, or the width the loaded table already had.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.IO;

namespace PrilaNex.net
{
    internal class ExportWorksheetsContext : FunctionContextBase
    {
        /// <summary>
        /// Number of checked sheets right after an existing formula was loaded; OnAccept clears the
        /// table rows past the current count when fewer sheets are checked now.
        /// </summary>
        int initialRows;
        /// <summary>
        /// Column count of the sheet table found when loading, or 3 once OnTargetCellSelected
        /// places a new table; it keeps the table at least this wide so columns already in the
        /// sheet are not dropped.
        /// </summary>
        int initialCols;
        /// <summary>
        /// Reference used as the formula's first argument, the sheet table; it stays Empty until a
        /// table is loaded, placed or sized, and UpdateFormula then writes a quoted sheet name
        /// instead.
        /// </summary>
        RefEditValue SheetsRange;

        bool _SelectAll;
        bool _EditSheetName;
        bool _ShowPreview;
        bool _IsExcel;
        string _Extension;
        /// <summary>
        /// Non-null only when the export type argument came from a cell; UpdateFormula then writes
        /// this reference and OnAccept writes the chosen value into that cell.
        /// </summary>
        RefEditValue ExportTypeRange;
        ExportWorkbookType _ExportType;
        /// <summary>
        /// Same pattern as ExportTypeRange, for the fourth argument.
        /// </summary>
        RefEditValue ReplaceIfExistsRange;
        bool _ReplaceIfExists;

        /// <summary>
        /// Both flags map to the fifth argument: #N/A, "" or the array constant holding both.
        /// </summary>
        bool _NAToBlank;
        bool _EmptyToBlank;

        /// <summary>
        /// Seventh argument of the formula.
        /// </summary>
        RefEditValue _ReadPasswordRange;
        bool _HasWritePassword;
        /// <summary>
        /// Sixth argument of the formula; HasWritePassword is derived from whether it is blank when
        /// loading.
        /// </summary>
        RefEditValue _WritePasswordRange;
        /// <summary>
        /// Eighth argument of the formula.
        /// </summary>
        RefEditValue _InitialSelectRange;

        public ExportWorksheetsContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false) : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// Reused by every UpdateFormula call, which clears it first.
        /// </summary>
        StringBuilder sb;
        List<int> indices = new List<int>();

        /// <summary>
        /// Must run before either load path, because both depend on SelectedSheets and FilePath
        /// existing. Only sheets whose Visible is xlSheetVisible are listed, so hidden sheets can
        /// never be checked and GetSheetItem returns null for their names.
        /// </summary>
        private void Initialize()
        {
            this.SelectedSheets = new List<WorksheetInfo>();
            // Starts with the Excel filter; GetFileFilter later swaps it to match Extension.
            this.FilePath = new FilePathsArgument(this, () =>
            {
            }, "Excel Workbook (.xlsx)|*.xlsx;*.xls;*.xlsb;*.xlsm| All Files (*.*)|*.*", true, false);
            this.SheetsRange = RefEditValue.Empty(this);
            this._ReadPasswordRange = RefEditValue.Empty(this);
            this._WritePasswordRange = RefEditValue.Empty(this);
            this._InitialSelectRange = RefEditValue.Empty(this);

            sb = new StringBuilder();
            var wbook = ((Application)ExcelDnaUtil.Application).ActiveWorkbook;
            // The Sheets collection is iterated as dynamic, so Visible and Name are read
            // late-bound for any kind of sheet.
            foreach (dynamic sheet in wbook.Sheets)
            {
                if ((XlSheetVisibility)sheet.Visible == XlSheetVisibility.xlSheetVisible)
                {
                    var worksheetInfo = new WorksheetInfo();
                    worksheetInfo.OldSheet = sheet.Name;
                    worksheetInfo.NewSheet = sheet.Name;
                    worksheetInfo.PropertyChanged += item_PropertyChanged;
                    worksheetInfo.IsChecked = false;

                    // These default texts are exactly what HasCondition, HasProtect, HasFooterRows
                    // and HasFooterCols compare against, so untouched rows never widen the sheet
                    // table.
                    worksheetInfo.Condition = RefEditValue.FromFormulaText("TRUE", this, true);
                    worksheetInfo.Protect = RefEditValue.FromFormulaText("FALSE", this, true);
                    worksheetInfo.FooterRows = RefEditValue.FromFormulaText("0", this, true);
                    worksheetInfo.FooterCols = RefEditValue.FromFormulaText("0", this, true);

                    this.SelectedSheets.Add(worksheetInfo);
                }
            }
            this.ReplaceIfExists = true;
        }

        /// <summary>
        /// Reads the formula's positional arguments in this order: 0 sheets, 1 file path, 2 export
        /// type, 3 replace-if-exists, 4 values to blank, 5 write password, 6 read password, 7
        /// initial selection. The first argument may be a single string constant, an array
        /// constant, or any other expression, which is treated as a range reference.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();
            var oldSheet = string.Empty;
            var newSheet = string.Empty;
            var editSheetName = false;

            // ElementAtOrDefault yields IntPtr.Zero when the formula has no arguments, which skips
            // all sheet loading.
            var targetNodePtr = loader.Arguments.ElementAtOrDefault(0);
            if (targetNodePtr != IntPtr.Zero)
            {
                var nodeType = WindowContext.Handler._formulaNodeType(targetNodePtr);
                // A single constant names one sheet to check; newSheet is still empty here, so no
                // rename is recorded.
                if (nodeType == FormulaNodeType.Primitive)
                {
                    var ev = new ExpressionValue(WindowContext.Handler._formulaNodeValuePtr(targetNodePtr));
                    if (!ev.IsArray)
                    {
                        var val = ev.ScalarValue as string;
                        oldSheet = val;
                        GetSheetItem(oldSheet, newSheet, out editSheetName);
                    }
                }
                else if (nodeType == FormulaNodeType.ArrayString)
                {
                    // In an array constant, column 0 holds the old name, 1 the new name, 2 the
                    // condition and 3 the protect flag; footer columns are not read from this
                    // form. For example, the row `{"Sales","Q1",TRUE}` checks Sales, sets it to be
                    // renamed Q1 and stores TRUE as its condition.
                    var ev = new ExpressionValue(WindowContext.Handler._formulaNodeValuePtr(targetNodePtr));
                    for (int j = 0; j < ev.Rows; j++)
                    {
                        oldSheet = CellValueFormatter.CellValueToStr(ev.GetArrayCellValue(j, 0));
                        if (ev.Cols > 1)
                        {
                            newSheet = CellValueFormatter.CellValueToStr(ev.GetArrayCellValue(j, 1));
                        }

                        bool _editSheetName = false;
                        var info = GetSheetItem(oldSheet, newSheet, out _editSheetName);
                        // OR-ing means that one renamed row is enough to turn on the rename column
                        // for the whole dialog.
                        editSheetName |= _editSheetName;

                        if (ev.Cols > 2)
                        {
                            var condition = CellValueFormatter.CellValueToStr(ev.GetArrayCellValue(j, 2));
                            if (info != null)
                            {
                                info.Condition = info.Condition.ChangeFormulaText(condition);
                            }
                        }
                        if (ev.Cols > 3)
                        {
                            var protect = CellValueFormatter.CellValueToStr(ev.GetArrayCellValue(j, 3));
                            if (info != null)
                            {
                                info.Protect = info.Protect.ChangeFormulaText(protect);
                            }
                        }
                    }
                }
                else
                {
                    // Any other node is kept as formula text and evaluated; only a result that is
                    // a Range is read back.
                    var sheetsFormulaText = WindowContext.Handler._formulaNodeFormula(targetNodePtr);
                    this.SheetsRange = RefEditValue.FromFormulaText(sheetsFormulaText, this, true);

                    var targetRange = SheetsRange.EvaluatedValue as Range;
                    if (targetRange != null)
                    {
                        var valueArray = targetRange.Value2;
                        // Value2 of a multi-cell range is a 1-based object[,], which is why j
                        // starts at 1; a single cell returns a scalar, which the else branch
                        // handles.
                        if (valueArray is object[,])
                        {
                            var arr = valueArray as object[,];
                            for (int j = 1; j <= arr.GetLength(0); j++)
                            {
                                oldSheet = CellValueFormatter.CellValueToStr(arr[j, 1]);
                                if (arr.GetLength(1) > 1)
                                {
                                    newSheet = CellValueFormatter.CellValueToStr(arr[j, 2]);
                                }

                                bool _editSheetName = false;
                                var info = GetSheetItem(oldSheet, newSheet, out _editSheetName);
                                editSheetName |= _editSheetName;

                                if (info != null && arr.GetLength(1) > 2)
                                {
                                    Range c3 = targetRange.Cells[j, 3] as Range;
                                    string condition;
                                    // When the cell holds a formula, its text without the leading
                                    // '=' is kept so the condition stays live. For example,
                                    // `=A5>0` is stored as `A5>0` rather than as its current TRUE
                                    // or FALSE value. The protect and footer blocks below use the
                                    // same rule.
                                    if (CalculationHelper.Has_Formula(c3))
                                    {
                                        condition = (c3.Formula as string).Substring(1);
                                    }
                                    else
                                    {
                                        condition = CellValueFormatter.CellValueToStr(arr[j, 3]);
                                    }
                                    info.Condition = info.Condition.ChangeFormulaText(condition);
                                }
                                if (info != null && arr.GetLength(1) > 3)
                                {
                                    Range c4 = targetRange.Cells[j, 4] as Range;
                                    string protect;
                                    if (CalculationHelper.Has_Formula(c4))
                                    {
                                        protect = (c4.Formula as string).Substring(1);
                                    }
                                    else
                                    {
                                        protect = CellValueFormatter.CellValueToStr(arr[j, 4]);
                                    }
                                    info.Protect = info.Protect.ChangeFormulaText(protect);
                                }
                                if (info != null && arr.GetLength(1) > 4)
                                {
                                    Range c4 = targetRange.Cells[j, 5] as Range;
                                    string footerRows;
                                    if (CalculationHelper.Has_Formula(c4))
                                    {
                                        footerRows = (c4.Formula as string).Substring(1);
                                    }
                                    else
                                    {
                                        footerRows = CellValueFormatter.CellValueToStr(arr[j, 5]);
                                    }
                                    info.FooterRows = info.FooterRows.ChangeFormulaText(footerRows);
                                }
                                if (info != null && arr.GetLength(1) > 5)
                                {
                                    Range c4 = targetRange.Cells[j, 6] as Range;
                                    string footerCols;
                                    if (CalculationHelper.Has_Formula(c4))
                                    {
                                        footerCols = (c4.Formula as string).Substring(1);
                                    }
                                    else
                                    {
                                        footerCols = CellValueFormatter.CellValueToStr(arr[j, 6]);
                                    }
                                    info.FooterCols = info.FooterCols.ChangeFormulaText(footerCols);
                                }
                            }
                        }
                        else
                        {
                            oldSheet = CellValueFormatter.CellValueToStr(valueArray as object);
                            bool _editSheetName = false;
                            var info = GetSheetItem(oldSheet, newSheet, out _editSheetName);
                            editSheetName |= _editSheetName;
                        }
                        // Recorded so UpdateSheetsRange and OnAccept never shrink the table below
                        // the width it had in the sheet.
                        this.initialCols = targetRange.Columns.Count;
                    }
                }
                // This only ever turns renaming on; it is never cleared here.
                if (editSheetName)
                {
                    this.EditSheetName = true;
                }
                // Counts only names that matched a listed visible sheet, so unmatched rows in the
                // table are not included.
                this.initialRows = SheetsCount;
            }

            FilePath.Load(loader, 1);
            // Must follow FilePath.Load, because the extension is derived from the loaded file
            // name.
            GetFileType();

            // The number is truncated before matching, so 1.7 becomes 1. Values other than 0 and 1
            // leave _ExportType at its current value.
            var exportType = (double?)loader.GetScalarArgumentValue(2, out this.ExportTypeRange, typeof(double));
            if (exportType != null)
            {
                var type = (int)exportType.Value;
                switch (type)
                {
                    case 0:
                        this._ExportType = ExportWorkbookType.Values;
                        break;
                    case 1:
                        this._ExportType = ExportWorkbookType.BuiltinFormulas;
                        break;
                }
            }
            // Defaults to true when the argument is absent or does not yield a bool.
            if (loader.ArgumentCount > 3)
            {
                this.ReplaceIfExists = (bool?)loader.GetScalarArgumentValue(3, out this.ReplaceIfExistsRange, typeof(bool)) ?? true;
            }
            else
            {
                this.ReplaceIfExists = true;
            }

            // Read as raw formula text and compared exactly. For example, `{#N/A,""}` is stripped
            // of its braces, split on commas, and sets both flags.
            var valueToBlank = loader.GetArgumentFormula(4);
            if (valueToBlank.StartsWith("{") && valueToBlank.EndsWith("}"))
            {
                var items = StringUtils.SplitCSV(valueToBlank.RemovePrefix("{").RemoveSuffix("}"), ',');
                foreach (string item in items)
                {
                    if (item == "#N/A")
                    {
                        this._NAToBlank = true;
                    }
                    if (item == "\"\"")
                    {
                        this._EmptyToBlank = true;
                    }
                }
            }
            else if (valueToBlank == "#N/A")
            {
                this._NAToBlank = true;
            }
            else if (valueToBlank == "\"\"")
            {
                this._EmptyToBlank = true;
            }

            // Missing ranges are replaced by Empty so later IsBlank checks need no null tests.
            loader.GetRangeArgument(6, out this._ReadPasswordRange);
            if (this._ReadPasswordRange == null)
            {
                this._ReadPasswordRange = RefEditValue.Empty(this);
            }

            loader.GetRangeArgument(5, out this._WritePasswordRange);
            if (this._WritePasswordRange == null)
            {
                this._WritePasswordRange = RefEditValue.Empty(this);
            }
            this.HasWritePassword = !this._WritePasswordRange.IsBlank;

            loader.GetRangeArgument(7, out this._InitialSelectRange);
            if (this._InitialSelectRange == null)
            {
                this._InitialSelectRange = RefEditValue.Empty(this);
            }

            // This stops OnAccept from writing a "Filename" label beside a path cell that was
            // loaded from an existing formula.
            FilePath.WriteFileNamesLabel = false;
        }

        /// <summary>
        /// Starts a new formula from the user's selection. Setting Extension to ".xlsx" also sets
        /// IsExcel and the Excel file filter.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            Initialize();
            this.Extension = ".xlsx";

            var app = (Application)ExcelDnaUtil.Application;
            // If the selected cell cannot be read as a path, the file browser is flagged to be
            // shown.
            if (!FilePath.InterpretRangeAsPath(selection))
            {
                FilePath.ShowBrowse = true;
            }

            // The selection's sheet is activated before the range is selected, since Range.Select
            // needs its sheet to be active.
            selection.Worksheet.Select(Type.Missing);
            selection.Select();
        }

        /// <summary>
        /// Emits the arguments in the same positions that LoadExistingFormula reads, so a saved
        /// formula can be reloaded. The fifth slot is always present even when empty, and the three
        /// trailing arguments are added only as far as the last non-blank one.
        /// </summary>
        public override void UpdateFormula()
        {
            sb.Clear();
            sb.Append("=ExportSheets.SK(");
            // Runs first so SheetsRange matches the current checked count and width. If it still
            // has no evaluated value, the first checked sheet's name is written as a quoted
            // literal instead.
            this.UpdateSheetsRange();
            if (this.SheetsRange.EvaluatedValue != null)
            {
                sb.Append(this.SheetsRange.FormulaText).Append(",");
            }
            else
            {
                var first = SelectedSheets.FirstOrDefault(i => i.IsChecked);
                sb.Append((first?.OldSheet).AsQuoted());
                sb.Append(",");
            }

            var fileName = FilePath.PathRange.EvaluatedValue as Range;
            if (fileName != null)
            {
                sb.Append(FilePath.PathRange.FormulaText).Append(",");
            }
            else
            {
                sb.Append(this.FilePath.FileNames.AsQuoted()).Append(",");
            }
            // A cell reference, when one was loaded, is written in place of the literal value so
            // the formula stays linked to that cell.
            if (this.ExportTypeRange != null)
            {
                sb.Append(ExportTypeRange.FormulaText).Append(",");
            }
            else
            {
                sb.Append(ExportTypeValue.ToString()).Append(",");
            }
            if (this.ReplaceIfExistsRange != null)
            {
                sb.Append(ReplaceIfExistsRange.FormulaText);
            }
            else
            {
                // StringBuilder writes a bool as True or False, which Excel reads as a boolean.
                sb.Append(ReplaceIfExists);
            }

            sb.Append(",");
            if (_NAToBlank && _EmptyToBlank)
            {
                sb.Append("{#N/A,\"\"}");
            }
            else if (_NAToBlank)
            {
                sb.Append("#N/A");
            }
            else if (_EmptyToBlank)
            {
                sb.Append("\"\"");
            }

            // Commas keep later arguments in their positions. For example, with only a read
            // password set, the tail is `…,<blank>,,<read>`: the first comma opens the empty
            // write-password slot and the second separates it from the read password.
            if (HasWritePassword || !ReadPasswordRange.IsBlank || !InitialSelectRange.IsBlank)
            {
                sb.Append(",");
            }
            if (HasWritePassword)
            {
                sb.Append(WritePasswordRange.FormulaText);
            }

            if (!ReadPasswordRange.IsBlank || !InitialSelectRange.IsBlank)
            {
                sb.Append(",");
            }
            if (!ReadPasswordRange.IsBlank)
            {
                sb.Append(ReadPasswordRange.FormulaText);
            }

            if (!InitialSelectRange.IsBlank)
            {
                sb.Append(",").Append(InitialSelectRange.FormulaTextOrQuotedString());
            }
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        /// <summary>
        /// Maps Extension to the save dialog filter; any unrecognised extension falls back to the
        /// Excel filter.
        /// </summary>
        private void GetFileFilter()
        {
            string fileFilter = null;
            switch (Extension)
            {
                case ".xlsx":
                    fileFilter = "Excel Workbook (.xlsx)|*.xlsx;*.xls;*.xlsb;*.xlsm";
                    break;
                case ".pdf":
                    fileFilter = "PDF(.pdf)|*.pdf";
                    break;
                case ".xps":
                    fileFilter = "XPS Document(.xps)|*.xps";
                    break;
                case ".htm":
                    fileFilter = "Web Page (.htm;.html)|*.htm;*.html";
                    break;
                case ".mht":
                    fileFilter = "Single File Web Page (.mht;.mhtml)|*.mht;*.mhtml";
                    break;
                default:
                    fileFilter = "Excel Workbook (.xlsx)|*.xlsx;*.xls;*.xlsb;*.xlsm";
                    break;
            }
            FilePath.fileFilter = fileFilter;
        }

        public FilePathsArgument FilePath { get; private set; }

        private void item_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Resizes from the current table's top-left cell to SheetsCount rows and the widest column
        /// count required. For example, 3 checked sheets with one protected give 3×4. With no table
        /// yet, it anchors at row 2, column 3 of ReferenceCell, but a table needing only one column
        /// is then left unset.
        /// </summary>
        private void UpdateSheetsRange()
        {
            bool select = true;
            var targetRange = SheetsRange.EvaluatedValue as Range;
            if (targetRange == null)
            {
                targetRange = (Range)ReferenceCell.Cells[2, 3];
                select = false;
            }
            if (HasFooterCols || this.initialCols == 6)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 6], this, true, true);
            }
            else if (HasFooterRows || this.initialCols == 5)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 5], this, true, true);
            }
            else if (HasProtect || this.initialCols == 4)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 4], this, true, true);
            }
            else if (HasCondition || this.initialCols == 3)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 3], this, true, true);
            }
            else if (EditSheetName || this.initialCols == 2)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 2], this, true, true);
            }
            else if (select)
            {
                this.SheetsRange = RefEditValue.FromRange(targetRange.Resize[SheetsCount, 1], this, true, true);
            }
        }

        /// <summary>
        /// Path.GetExtension can throw on malformed paths, so errors leave fileType empty. An empty
        /// result or any Excel extension normalises to ".xlsx", while "report.PDF" gives ".pdf".
        /// </summary>
        private void GetFileType()
        {
            var fileType = string.Empty;
            try
            {
                fileType = Path.GetExtension(FilePath.FileNames).ToLower();
            }
            catch
            {

            }
            if (string.IsNullOrEmpty(fileType) || fileType == ".xlsx" || fileType == ".xlsm" || fileType == ".xls" || fileType == ".xlsb")
            {
                this.Extension = ".xlsx";
            }
            else
            {
                this.Extension = fileType;
            }
            this.RaisePropertyChanged(nameof(Extension));
        }

        /// <summary>
        /// Checks only checked sheets, comparing case-insensitively with the default from
        /// Initialize, so a condition of "true" still counts as the default.
        /// </summary>
        bool HasCondition
        {
            get
            {
                return SelectedSheets.Where(s => s.IsChecked).Any(s => !StringUtils.EqualsI(s.Condition.FormulaText, "TRUE"));
            }
        }

        bool HasProtect
        {
            get
            {
                return SelectedSheets.Where(s => s.IsChecked).Any(s => !StringUtils.EqualsI(s.Protect.FormulaText, "FALSE"));
            }
        }

        bool HasFooterRows
        {
            get
            {
                return SelectedSheets.Where(s => s.IsChecked).Any(s => !StringUtils.EqualsI(s.FooterRows.FormulaText, "0"));
            }
        }

        bool HasFooterCols
        {
            get
            {
                return SelectedSheets.Where(s => s.IsChecked).Any(s => !StringUtils.EqualsI(s.FooterCols.FormulaText, "0"));
            }
        }

        /// <summary>
        /// Lays out a fresh result block relative to the chosen cell: the path goes at row 1,
        /// column 2, and a three-column sheet table starts at row 4, column 3. Existing path or
        /// table references are kept. The ref range is moved to row 3, column 1 of the selection
        /// for the caller.
        /// </summary>
        protected override string OnTargetCellSelected(ref Range range)
        {
            if (FilePath.PathRange.EvaluatedValue as Range == null)
            {
                FilePath.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[1, 2] as Range, this, true, true));
            }
            if (this.SheetsRange.EvaluatedValue == null)
            {
                this.SheetsRange = RefEditValue.FromRange((range.Cells[4, 3] as Range).Resize[SheetsCount, 3], this, true, true);
                this.initialCols = 3;
            }
            range = range.Cells[3, 1] as Range;

            return null;
        }

        /// <summary>
        /// Checks run in order, so a missing file is reported before an empty sheet selection.
        /// </summary>
        protected override string Validate()
        {
            if (string.IsNullOrEmpty(FilePath.FileNames))
            {
                return "Please select a file";
            }
            if (!IsButtonEnabled)
            {
                return "Select atleast one sheet to export";
            }
            if (HasWritePassword && this.WritePasswordRange.IsBlank)
            {
                return "Password must be specified";
            }

            return null;
        }

        /// <summary>
        /// Three rows above the table hold the path, a spare row and the header, plus one row per
        /// checked sheet. This matches the layout set in OnTargetCellSelected.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = 3 + SheetsCount;
            width = 5;
        }

        protected override string ResultLocationPrompt
        {
            get
            {
                return "The sheet names to be exported and ExportSheets formula needs to be written into the workbook. Please select the location where this information will be written. Note that the location must be on a sheet that is not exported.";
            }
        }

        /// <summary>
        /// Rejects a location on any sheet that is checked for export; sheets that are unchecked or
        /// not listed are allowed.
        /// </summary>
        protected override string CustomValidateResultRangeSelection(RefEditValue selection)
        {
            var editSheetRange = selection.EvaluatedValue as Range;
            var sheetName = editSheetRange.Worksheet.Name;
            var item = SelectedSheets.FirstOrDefault(i => i.OldSheet == sheetName);
            if (item != null && item.IsChecked)
            {
                return "Please select a blank range in a sheet that is not exported.";
            }

            return null;
        }

        /// <summary>
        /// With no file chosen yet, it opens the file browser and returns true in place of
        /// accepting.
        /// </summary>
        protected override bool OnAcceptCommandExecutedOverride()
        {
            if (string.IsNullOrEmpty(FilePath.FileNames))
            {
                FilePath.BrowseFileCommand.Execute();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the sheet table, file path and linked option cells. The sheet table is written
        /// only when SheetsRange evaluates to a range.
        /// </summary>
        protected override void OnAccept()
        {
            var target = (this.SheetsRange.EvaluatedValue as Range);
            if (target != null)
            {
                var hasCondition = HasCondition;
                var hasProtect = HasProtect;
                var hasFooterRows = HasFooterRows;
                var hasFooterCols = HasFooterCols;
                // The column count of the written table, never less than the loaded width. For
                // example, initialCols 3 with one protected sheet gives Max(3, 4) = 4.
                int startCol = Math.Max(this.initialCols, hasFooterCols ? 6 : hasFooterRows ? 5 : hasProtect ? 4 : hasCondition ? 3 : this.EditSheetName ? 2 : 1);
                // The reference is reduced to the top-left cell so the Offset and Cells indexes
                // below count from the table corner.
                target = target.Resize[1, 1];
                // The header row goes above the table, so it is skipped when the table starts on
                // row 1.
                if (target.Row > 1)
                {
                    target.Offset[-1, Type.Missing].Value2 = "Sheet Name";
                    if (this.EditSheetName || this.initialCols >= 2)
                    {
                        target.Offset[-1, 1].Value2 = "Renamed to";
                    }
                    if (hasCondition || this.initialCols >= 3)
                    {
                        target.Offset[-1, 2].Value2 = "Condition";
                    }
                    if (hasProtect || this.initialCols >= 4)
                    {
                        target.Offset[-1, 3].Value2 = "Protect";
                    }
                    if (hasFooterRows || this.initialCols >= 5)
                    {
                        target.Offset[-1, 4].Value2 = "Footer Rows";
                    }
                    if (hasFooterCols || this.initialCols >= 6)
                    {
                        target.Offset[-1, 5].Value2 = "Footer Cols";
                    }
                    SetCellStyle(target.Resize[1, startCol].Offset[-1, Type.Missing], LabelStyle);
                }
                // j counts written rows, which are the checked sheets in list order, so rows stay
                // contiguous when sheets in between are unchecked.
                int j = 0;
                foreach (var item in SelectedSheets)
                {
                    if (item.IsChecked)
                    {
                        CalculationHelper.SetCellValue(target.Cells[j + 1, 1] as Range, item.OldSheet);
                        if (this.EditSheetName || startCol >= 2)
                        {
                            // A blank cell means the sheet is not renamed; this is written when
                            // renaming is off or the name is unchanged.
                            CalculationHelper.SetCellValue(target.Cells[j + 1, 2] as Range, !this.EditSheetName || (item.NewSheet == item.OldSheet) ? "" : item.NewSheet);
                        }
                        if (hasCondition || this.initialCols >= 3)
                        {
                            var condition = item.Condition.FormulaText;
                            // TRUE, FALSE and empty stay constants, and anything else becomes a
                            // formula. For example, `A5>0` is written as `=A5>0`. This reverses
                            // the '=' stripping done in LoadExistingFormula.
                            if (!condition.EqualsI("true") && !condition.EqualsI("false") && !string.IsNullOrEmpty(condition))
                            {
                                condition = "=" + condition;
                            }
                            (target.Cells[j + 1, 3] as Range).Formula = condition ?? "";
                        }
                        if (hasProtect || this.initialCols >= 4)
                        {
                            var protect = item.Protect.FormulaText;
                            if (!protect.EqualsI("true") && !protect.EqualsI("false") && !string.IsNullOrEmpty(protect))
                            {
                                protect = "=" + protect;
                            }
                            (target.Cells[j + 1, 4] as Range).Formula = protect ?? "";
                        }
                        if (hasFooterRows || this.initialCols >= 5)
                        {
                            var footerRows = item.FooterRows.FormulaText;
                            // A blank footer becomes 0, integer text such as "2" stays a constant,
                            // and any other text becomes a formula.
                            if (string.IsNullOrWhiteSpace(footerRows))
                            {
                                footerRows = "0";
                            }
                            else
                            {
                                if (!int.TryParse(footerRows, out _))
                                {
                                    footerRows = "=" + footerRows;
                                }
                            }
                            (target.Cells[j + 1, 5] as Range).Formula = footerRows ?? "";
                        }
                        if (hasFooterCols || this.initialCols >= 6)
                        {
                            var footerCols = item.FooterCols.FormulaText;
                            if (string.IsNullOrWhiteSpace(footerCols))
                            {
                                footerCols = "0";
                            }
                            else
                            {
                                if (!int.TryParse(footerCols, out _))
                                {
                                    footerCols = "=" + footerCols;
                                }
                            }
                            (target.Cells[j + 1, 6] as Range).Formula = footerCols ?? "";
                        }

                        j += 1;
                    }
                }
                // When the table has narrowed to one column but was loaded wider, the leftover
                // rename cells of the current rows are cleared.
                if (startCol == 1 && this.initialCols > 1)
                {
                    for (int k = 0; k < this.SheetsCount; k += 1)
                    {
                        (target.Cells[k + 1, 2] as Range).Clear();
                    }
                }
                // Rows past the new sheet count, up to the loaded count, are cleared. For example,
                // loading 5 sheets and keeping 3 clears rows 4 and 5 in column 1, and in column 2
                // when renaming is on.
                if (this.initialRows > this.SheetsCount)
                {
                    for (int k = this.SheetsCount; k < this.initialRows; k += 1)
                    {
                        (target.Cells[k + 1, 1] as Range).Clear();
                        if (this.EditSheetName)
                        {
                            (target.Cells[k + 1, 2] as Range).Clear();
                        }
                    }
                }
                SetCellStyle(target.Resize[j, startCol], ValueStyle);
            }

            var sheetNamesContainer = FilePath.PathRange.EvaluatedValue as Range;
            if (sheetNamesContainer != null)
            {
                // The label goes one cell to the left, so it is skipped when the path cell is in
                // column A.
                if (FilePath.WriteFileNamesLabel && sheetNamesContainer.Column > 1)
                {
                    sheetNamesContainer.Offset[0, -1].Value2 = "Filename";
                    SetCellStyle(sheetNamesContainer.Offset[0, -1], LabelStyle);
                }
                if (FilePath.WriteFileName)
                {
                    if (FilePath.UseRelativePath)
                    {
                        // A relative path is stored as a RelativePath.SK formula measured from the
                        // active workbook's folder.
                        var wbookName = ((Application)ExcelDnaUtil.Application).ActiveWorkbook.FullName;
                        wbookName = System.IO.Path.GetDirectoryName(wbookName);
                        sheetNamesContainer.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(FilePath.FileNames, wbookName) + "\")";
                    }
                    else
                    {
                        sheetNamesContainer.set_Value(Type.Missing, FilePath.FileNames);
                    }
                    SetCellStyle(sheetNamesContainer, ValueStyle);
                }
            }

            // Writes the current choices back into the linked cells so they agree with the
            // references placed in the formula.
            if (this.ExportTypeRange != null)
            {
                var range = this.ExportTypeRange.EvaluatedValue as Range;
                range.Resize[1, 1].Value2 = this.ExportTypeValue;
            }

            if (this.ReplaceIfExistsRange != null)
            {
                var range = this.ReplaceIfExistsRange.EvaluatedValue as Range;
                range.Resize[1, 1].Value2 = this.ReplaceIfExists;
            }
        }

        public bool IsButtonEnabled
        {
            get
            {
                // True when at least one listed sheet is checked.
                return SelectedSheets.FirstOrDefault(i => i.IsChecked) != null;
            }
        }

        int SheetsCount
        {
            get { return SelectedSheets.Count(i => i.IsChecked); }
        }

        /// <summary>
        /// Looks up a listed sheet by exact name, checks it, and returns it, or returns null for
        /// unknown or hidden names. Any newSheet other than the empty string sets the new name and
        /// reports editName as true.
        /// </summary>
        WorksheetInfo GetSheetItem(string oldSheet, string newSheet, out bool editName)
        {
            editName = false;
            var item = SelectedSheets.FirstOrDefault(i => i.OldSheet == oldSheet);
            if (item != null)
            {
                item.IsChecked = true;
                if (newSheet != string.Empty)
                {
                    editName = true;
                    item.NewSheet = newSheet;
                }
                return item;
            }
            return null;
        }

        public override void OnClosed()
        {
            base.OnClosed();
            // Drops the sheet rows, and with them the handlers attached in Initialize.
            this.SelectedSheets.Clear();
        }

        /// <summary>
        /// Builds the summary pairs: the file name, its lower-cased extension, the sheet name when
        /// the sheets range is a single cell, and the export mode.
        /// </summary>
        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var list = new List<KeyValuePair<string, string>>();
            if (FilePath != null && FilePath.HasFile)
            {
                list.Add(new KeyValuePair<string, string>("File", Path.GetFileName(FilePath.FileNames)));
            }
            var fileType = Path.GetExtension(FilePath.FileNames).ToLower();
            if (!string.IsNullOrEmpty(fileType))
            {
                list.Add(new KeyValuePair<string, string>("File Type", fileType));
            }

            foreach (var item in SelectedSheets.Select(i => i))
            {
                var rng = this.SheetsRange.EvaluatedValue as Range;
                if (rng != null)
                {
                    var val = rng.Value2;
                    if (!(val is object[,]))
                    {
                        var sheet = CellValueFormatter.CellValueToStr(val as object);
                        list.Add(new KeyValuePair<string, string>("Sheet", sheet));
                    }
                }
            }
            switch (this.ExportType)
            {
                case ExportWorkbookType.Values:
                    list.Add(new KeyValuePair<string, string>("Export As", "Values"));
                    break;
                case ExportWorkbookType.BuiltinFormulas:
                    list.Add(new KeyValuePair<string, string>("Export As", "Built-In Formulas"));
                    break;
            }

            return list;
        }

        protected override List<Range> GetInputDataRangeOverride()
        {
            // No cells are reported as input data for this formula.
            return new List<Range>();
        }

        /// <summary>
        /// Checks or unchecks every listed sheet at once.
        /// </summary>
        public bool SelectAll
        {
            get { return _SelectAll; }
            set
            {
                _SelectAll = value;
                foreach (var item in SelectedSheets)
                {
                    item.IsChecked = _SelectAll;
                }
                RaisePropertyChanged(nameof(SelectAll));
            }
        }

        /// <summary>
        /// Also sets each row's IsVisible to match, so the per-sheet fields follow this switch.
        /// </summary>
        public bool EditSheetName
        {
            get { return _EditSheetName; }
            set
            {
                _EditSheetName = value;
                foreach (var item in SelectedSheets)
                {
                    item.IsVisible = _EditSheetName;
                }
                RaisePropertyChanged(nameof(EditSheetName));
            }
        }

        public bool ShowPreview
        {
            get
            {
                return _ShowPreview;
            }
            set
            {
                _ShowPreview = value;
                RaisePropertyChanged(nameof(ShowPreview));
            }
        }

        public bool IsExcel
        {
            get
            {
                return _IsExcel;
            }
            set
            {
                _IsExcel = value;
                RaisePropertyChanged(nameof(IsExcel));
            }
        }

        public string Extension
        {
            get
            {
                return _Extension;
            }
            // Setting the same value returns early without raising events. Any extension other
            // than ".xlsx", such as ".pdf", turns off IsExcel and renaming. Every change refreshes
            // the dialog filter through GetFileFilter.
            set
            {
                if (_Extension == value)
                {
                    return;
                }
                _Extension = value;
                if (_Extension == ".xlsx")
                {
                    this.IsExcel = true;
                }
                else
                {
                    this.IsExcel = false;
                    this.EditSheetName = false;
                }
                GetFileFilter();
                RaisePropertyChanged(nameof(IsExcel));
                RaisePropertyChanged(nameof(Extension));
                RaisePropertyChanged(nameof(EditSheetName));
            }
        }

        public ExportWorkbookType ExportType
        {
            get { return _ExportType; }
            set
            {
                _ExportType = value;
                RaisePropertyChanged(nameof(ExportType));
            }
        }

        /// <summary>
        /// The numeric code written to the formula: 1 for BuiltinFormulas and 0 otherwise, the same
        /// codes that LoadExistingFormula parses.
        /// </summary>
        public int ExportTypeValue
        {
            get
            {
                return this.ExportType == ExportWorkbookType.BuiltinFormulas ? 1 : 0;
            }
        }

        public bool ReplaceIfExists
        {
            get
            {
                return _ReplaceIfExists;
            }
            set
            {
                _ReplaceIfExists = value;
                RaisePropertyChanged(nameof(ReplaceIfExists));
            }
        }

        public bool NAToBlank
        {
            get
            {
                return _NAToBlank;
            }
            set
            {
                _NAToBlank = value;
                RaisePropertyChanged(nameof(NAToBlank));
            }
        }

        public bool EmptyToBlank
        {
            get
            {
                return _EmptyToBlank;
            }
            set
            {
                _EmptyToBlank = value;
                RaisePropertyChanged(nameof(EmptyToBlank));
            }
        }

        public RefEditValue ReadPasswordRange
        {
            get
            {
                return _ReadPasswordRange;
            }
            set
            {
                _ReadPasswordRange = value;
                RaisePropertyChanged(nameof(ReadPasswordRange));
            }
        }

        public bool HasWritePassword
        {
            get
            {
                return _HasWritePassword;
            }
            set
            {
                _HasWritePassword = value;
                RaisePropertyChanged(nameof(HasWritePassword));
            }
        }

        public RefEditValue WritePasswordRange
        {
            get
            {
                return _WritePasswordRange;
            }
            set
            {
                _WritePasswordRange = value;
                RaisePropertyChanged(nameof(WritePasswordRange));
            }
        }

        public RefEditValue InitialSelectRange
        {
            get
            {
                return _InitialSelectRange;
            }
            set
            {
                _InitialSelectRange = value;
                RaisePropertyChanged(nameof(InitialSelectRange));
            }
        }

        /// <summary>
        /// One row per sheet that was visible when Initialize ran; IsChecked marks the rows that
        /// are exported.
        /// </summary>
        public List<WorksheetInfo> SelectedSheets { get; private set; }
    }
}
