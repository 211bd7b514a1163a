/*
 * Builds an import formula that reads data from a second workbook and writes the helper cells it
 * needs around the target cell. OpenFirstFile opens the source workbook read-only, or reuses one
 * that is already open, and fills the sheet list. OnSelectRangeCommandExecuted then takes the
 * source region and the sheet. In columnar mode the user edits ImportColumns, and
 * UpdateColumnMapping links them to source columns; in block mode a tree of Block and Anchor items
 * describes repeating regions. LoadExistingFormula parses a formula's arguments back into this
 * state, UpdateFormula serialises the state in the same argument order, and OnAccept writes
 * labels, file names, the column specification table or the block and anchor tables. The
 * initializing flag stops formula rebuilds and previews while loading, and OnClosed closes the
 * workbook only if this context opened it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Windows;
using Excel = Microsoft.Office.Interop.Excel;
using System.Text;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;

namespace PrilaNex.net {
    /// <summary>
    /// Keeps two layouts side by side. Columnar mode uses ImportColumns and the options range;
    /// block mode uses ParentBlock and the two output tables. IsDataColumnar and IsDataInBlocks
    /// decide which parts UpdateFormula, GetResultSize and OnAccept use.
    /// </summary>
    class DataFromExcelContext : DataFromXFunctionContext {

        /// <summary>
        /// Its order is the output column order and also the column order of the options table;
        /// OptionsWidth is its count.
        /// </summary>
        public ObservableCollection<ImportColumnItem> ImportColumns { get; private set; } = new ObservableCollection<ImportColumnItem>();
        /// <summary>
        /// The index is a zero-based source column and each entry lists the ImportColumns positions
        /// fed by it. UpdateColumnMapping grows the list on demand, so unmatched columns in between
        /// get empty lists and the list ends at the last mapped column.
        /// </summary>
        public List<List<int>> SourceColumnMapping = new List<List<int>>() ;
        /// <summary>
        /// Reverse of SourceColumnMapping: the index is an ImportColumns position and each entry
        /// lists the zero-based source columns it reads. Columns of the four special types get no
        /// entry, and trailing unmatched columns may be past the end.
        /// </summary>
        public List<List<int>> OptionsMapping = new List<List<int>>();
        /// <summary>
        /// Starts true so the first UpdateColumnMapping call builds the lists. Only
        /// OnColumnsChanged sets it again, so editing an item's match text or index alone leaves
        /// the cached mapping in place.
        /// </summary>
        public bool ColumnMappingChanged = true;

        /// <summary>
        /// True while LoadFromSelection or LoadExistingFormula run. UpdateFormula and
        /// UpdateCalcPreview then return at once, OpenFirstFile runs whatever Reset is, and
        /// OpenFirstFile does not start a region selection.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// Set when the source workbook was found among the open workbooks; OpenFirstFile and
        /// OnClosed then leave it open instead of closing it.
        /// </summary>
        private bool wasAlreadyOpen;
        public Excel.Workbook workbook;
        /// <summary>
        /// Block mode only: GetResultSize stores the number of blocks in the tree and the total
        /// number of anchors here. OnTargetCellSelected sizes the output tables from them and
        /// places no table when a count is zero.
        /// </summary>
        private int blockHeight, anchorHeight;
        private Excel.Range formatRow;

        /// <summary>
        /// These four are set only by LoadExistingFormula, and only when that argument was a cell
        /// reference. When one is null, UpdateFormula writes the literal value and OnAccept writes
        /// nothing back for it.
        /// </summary>
        private RefEditValue headersRange;
        private RefEditValue maxLinesRange;
        private RefEditValue discardRange;
        /// <summary>
        /// Two-row column specification table: row 1 holds one match spec per import column and row
        /// 2 the value used when blank.
        /// </summary>
        private RefEditValue _OptionsRange;
        private RefEditValue OutRange;
        /// <summary>
        /// Targets for the block table (12 columns wide) and the anchor table (8 columns wide)
        /// written by OnAccept in block mode.
        /// </summary>
        private RefEditValue OutBlockRange;
        private RefEditValue OutAnchorRange;

        /// <summary>
        /// One editable row of the column list. It wraps a ColumnInfo of its own and removes itself
        /// from the context through DeleteItem.
        /// </summary>
        internal class ImportColumnItem : PropertyChangedNotifier {
            private DataFromExcelContext context;

            public bool IsSKField { get; private set; }

            private void UpdateIsSKField() {
                IsSKField = MatchesSKField(Info.MatchType);
                RaisePropertyChanged("IsSKField");
            }

            /// <summary>
            /// Case-insensitive check for the four types that are not matched against source
            /// columns. UpdateColumnMapping skips them, Validate does not check their index, and
            /// ImportAllColumns does not add them.
            /// </summary>
            public static bool MatchesSKField(string type)
            {
                return StringUtils.EqualsI(type, "filename") || StringUtils.EqualsI(type, "filepath") || StringUtils.EqualsI(type, "sheetname") || StringUtils.EqualsI(type, "row");
            }

            /// <summary>
            /// The first five choices match source columns by header text or by number; the last
            /// four are the special types checked by MatchesSKField.
            /// </summary>
            public List<string> MatchTypeList { get; } = new List<string>() { "Full", "Number", "Prefix", "Contains", "Regex", "filename", "filepath", "sheetname", "row" };

            public ImportColumnItem(DataFromExcelContext context) {
                DeleteItem = new DelegateCommand(OnDeleteItemCommandExecuted);
                this.context = context;
            }

            /// <summary>
            /// Copies the listed fields into a new ColumnInfo, so edits made through this item do
            /// not change the ColumnInfo passed in, such as an entry of ColumnInfos. The Import
            /// flag is not copied.
            /// </summary>
            public ImportColumnItem(DataFromExcelContext context, ColumnInfo info)
                :this(context)
            {
                Info = new ColumnInfo { Header = info.Header, MatchText = info.MatchText, DefaultValue = info.DefaultValue, MatchType = info.MatchType, MatchIndex = info.MatchIndex, IfErrorValue = info.IfErrorValue};
                UpdateIsSKField();
            }

            public string MatchType
            {
                get
                {
                    return Info.MatchType;
                }
                // Switching to a special type clears the match text and forces the Required index.
                // OnAccept then encodes such a column as "~" followed by the type name.
                set
                {
                    if (Info.MatchType == value)
                        return;
                    Info.MatchType = value;
                    UpdateIsSKField();
                    if (IsSKField)
                    {
                        MatchText = "";
                        Info.MatchIndex = "Required";
                    }
                }
            }

            public string MatchText {
                get {
                    return Info.MatchText;
                }
                set {
                    if (Info.MatchText == value)
                        return;
                    Info.MatchText = value;
                    RaisePropertyChanged("MatchText");
                }
            }

            /// <summary>
            /// Holds "Required", "Optional", "All Headers", "All Values", or a "start/colNo" or
            /// "start/end-colNo" form; Validate checks the numeric forms.
            /// </summary>
            public string MatchIndex {
                get {
                    return Info.MatchIndex;
                }
                set {
                    Info.MatchIndex = value;
                    RaisePropertyChanged("MatchIndex");
                }
            }

            public string DefaultValue {
                get {
                    return Info.DefaultValue;
                }
                set {
                    Info.DefaultValue = value;
                    RaisePropertyChanged("DefaultValue");
                }
            }

            public string Header
            {
                get
                {
                    return Info.Header;
                }
                set
                {
                    Info.Header = value;
                    RaisePropertyChanged("Header");
                }
            }

            public ColumnInfo Info { get;  }
            /// <summary>
            /// Shares the context's ColumnInfos list rather than a copy.
            /// </summary>
            public List<ColumnInfo> InfosList {
                get {
                    return context.ColumnInfos;
                }
            }

            public DelegateCommand DeleteItem { get; private set; }

            void OnDeleteItemCommandExecuted(DelegateCommand command) {
                context.RemoveSelectedColumn(this);
            }

            private bool _IsSelected;
            public bool IsSelected {
                get {
                    return _IsSelected;
                }
                // Raises ImportColumns as well so that bindings on the whole list refresh when
                // selection changes.
                set {
                    _IsSelected = value;
                    RaisePropertyChanged("IsSelected");
                    RaisePropertyChanged("ImportColumns");
                }
            }
        }

        /// <summary>
        /// Sets up nothing itself. State is built by LoadFromSelection for a new formula or
        /// LoadExistingFormula for an existing one, and both call Initialize first.
        /// </summary>
        public DataFromExcelContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext) {
        }

        /// <summary>
        /// Replaces every command, reference and list with a fresh empty one. FilePaths receives
        /// OpenFirstFile, and both load paths call this before touching any other state.
        /// </summary>
        void Initialize() {
            FilePaths = new FilePathsArgument(this, OpenFirstFile, "Excel Files (.xls)|*.xls;*.xlsx|All Files (*.*)|*.*");
            _PasswordRange = RefEditValue.Empty(this);
            SheetNames = new List<string> { };
            SelectRangeCommand = new DelegateCommand(OnSelectRangeCommandExecuted);
            ResetFileCommand = new DelegateCommand(OnResetFileCommandExecuted);

            ColumnInfos = new List<ColumnInfo>();
            _OptionsRange = RefEditValue.Empty(this);

            OutRange = RefEditValue.Empty(this);
            OutBlockRange = RefEditValue.Empty(this);
            OutAnchorRange = RefEditValue.Empty(this);
            ParentBlock = new ObservableCollection<Block>();
            AddBlockCommand = new DelegateCommand(OnAddBlockCommandExecuted);
            AddAnchorCommand = new DelegateCommand(OnAddAnchorCommandExecuted);

            SearchColumn = "";
            AddSelectedColumn = new DelegateCommand<ColumnInfo>(OnAddSelectedColumn);
            ImportAllColumnsCommand = new DelegateCommand(OnImportAllColumnsCommandExecuted);
            DeleteAllImportColumnsCommand = new DelegateCommand(OnDeleteAllImportColumnsCommand);
            DeleteSelImportColumnsCommand = new DelegateCommand(OnDeleteSelImportColumnsCommand);
            ModifySelectionCommand = new DelegateCommand<string>(OnModifySelectionCommandExecuted);
            MoveUpCommand = new DelegateCommand(OnMoveUpCommandExecuted);
            MoveDownCommand = new DelegateCommand(OnMoveDownCommandExecuted);
        }

        /// <summary>
        /// Reset is set so that OpenFirstFile will run and the first columnar region pick clears
        /// ColumnInfos.
        /// </summary>
        protected override void LoadFromSelection(Excel.Range selection) {
            initializing = true;
            Reset = true;
            Initialize();
            var excelApp = (Excel.Application)ExcelDnaUtil.Application;
            // When the selected cells cannot be read as a path, the browse button is shown
            // instead.
            if (!FilePaths.InterpretRangeAsPath(selection))
                FilePaths.ShowBrowse = true;

            _SheetNameRange = RefEditValue.Empty(this);
            _RegionRange = RefEditValue.Empty(this);
            _PasswordRange = RefEditValue.Empty(this);

            initializing = false;
        }

        private Microsoft.Office.Interop.Excel.Range existingOptionsRange;
        private bool initiallyInclude, initiallyExclude, initiallyNotChecked, initiallyUnOrganized;
        private bool isExistingFomulaAndHasOptions;

        /// <summary>
        /// Argument positions are 0 paths, 1 sheet, 2 region, 3 header mode, 4 options range, 5
        /// discard blank rows, 6 max lines and 7 password, matching UpdateFormula. The backing
        /// fields are written directly while initializing is true so that no setter rebuilds the
        /// formula halfway through.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader) {
            initializing = true;
            Initialize();

            FilePaths.Load(loader, 0);

            object sheetArgument = loader.GetScalarArgumentValue(1, out this._SheetNameRange, typeof(object));
            // A null reference means the sheet argument was a literal rather than a cell
            // reference.
            if (this._SheetNameRange == null)
            {
                // A numeric literal is taken as a sheet index and kept as formula text in
                // multiple-sheet mode; any other literal becomes the single sheet name.
                double? sheetIndex = sheetArgument as double?;
                if (sheetIndex != null)
                {
                    _SheetNameRange = RefEditValue.FromFormulaText(CellValueFormatter.CellValueToStr(sheetArgument), this, true);
                    SheetNameRangeSelection = MultipleSheets;
                }
                else
                {
                    this._SheetNameRange = RefEditValue.Empty(this);
                    _SheetName = CellValueFormatter.CellValueToStr(sheetArgument);
                    SheetNameRangeSelection = SingleSheet;
                }
            }
            else
            {
                // A referenced sheet argument keeps its cell value as the name only when it is a
                // string; otherwise _SheetName stays null and GetSheetIndexObj reads the range.
                this._SheetName = sheetArgument as string;
                SheetNameRangeSelection = MultipleSheets;
            }

            _Region = (string)loader.GetScalarArgumentValue(2, out _RegionRange, typeof(string));
            if (_RegionRange == null) _RegionRange = RefEditValue.Empty(this);

            FilePaths.WriteFileNamesLabel = false;

            loader.GetRangeArgument(7, out _PasswordRange);
            if (_PasswordRange == null) _PasswordRange = RefEditValue.Empty(this);

            // Runs after path, region and password are loaded because opening needs the password;
            // it proceeds because initializing is true.
            OpenFirstFile();
            // Read header spec
            object headersSpec = loader.GetScalarArgumentValue(3, out headersRange, typeof(double));
            // Codes are 0 include headers, 1 headers excluded from output, and any other number no
            // headers, the same codes HeadersValue produces. When no number comes back, the
            // defaults stay.
            double? hsd = headersSpec as double?;
            if(hsd != null)
            {
                int headerMode = (int)hsd;
                if (headerMode == 0)
                {
                    _IsHeadersChecked = true;
                    _IncludeHeaders = true;
                    initiallyInclude = true;
                }
                else if (headerMode == 1)
                {
                    _IsHeadersChecked = true;
                    _IncludeHeaders = false;
                    initiallyExclude = true;
                }
                else
                {
                    _IsHeadersChecked = false;
                    initiallyNotChecked = true;
                }
            }
            
            // Read options
            loader.GetRangeArgument(4, out _OptionsRange);

            // Only a range yields column definitions; its flag later stops OnAccept from rewriting
            // the labels.
            if ((existingOptionsRange = this._OptionsRange.EvaluatedValue as Excel.Range) != null) {
                isExistingFomulaAndHasOptions = true;
                int width = existingOptionsRange.Columns.Count;
                var subTableOb = existingOptionsRange.Value2;
                object[,] subTable = subTableOb as object[,];
                // A single-cell range gives a scalar instead of an array, so it is wrapped in a
                // 1-based array where [1, 1] holds the value and row 2 stays null.
                if (subTable == null)
                {
                    subTable = (object[,])Array.CreateInstance(typeof(object), new[] { 3, 1 }, new[] { 1, 1 });
                    subTable[1, 1] = subTableOb;
                }
                for (int j = 1; j <= width; j++)
                {
                    ColumnInfo cd = new ColumnInfo { Import = true };
                    object cellValue = subTable[1, j];
                    cd.MatchText = CellValueFormatter.CellValueToStr(cellValue);
                    int col = j;
                    // With headers included the header is the match text itself; otherwise it is
                    // the cell above the formula in the same column, which is empty on row 1.
                    cd.Header = IncludeHeaders
                        ? CellValueFormatter.CellValueToStr(cellValue)
                        : (ReferenceCell.Row <= 1 ? "" : CellValueFormatter.CellValueToStr(ReferenceCell.Offset[-1, col - 1].Value));
                    if (!string.IsNullOrEmpty(cd.MatchText))
                    {
                        // A numeric cell means match by column number; for example, 3 becomes
                        // MatchText "3" with type Number. The guard above keeps cellValue non-null
                        // here.
                        if (cellValue.GetType() == typeof(double))
                        {
                            cd.MatchText = cellValue.ToString();
                            cd.MatchType = "Number";
                        }
                        else
                        {
                            string matchSpec = cd.MatchText;
                            // The last '~' splits the match text from the spec, so "a~b~" gives
                            // text "a~b" and an empty spec. An empty spec counts as Full with
                            // index 1/1, which maps to Required. Text with no '~' leaves the spec
                            // invalid, and the whole cell stays as match text.
                            int pos = matchSpec.LastIndexOf('~');
                            string matchText = "", matchTypeS;
                            int start = 1;
                            int end = 1;
                            int colNo = 1;
                            string matchType = "Full";
                            bool matchSpecValid = false;
                            char special = '\0';
                            if (pos >= 0)
                            {
                                matchSpecValid = true;
                                matchText = matchSpec.Substring(0, pos);
                                matchTypeS = matchSpec.Substring(pos + 1);
                                // Groups 1, 2 and 3 are start, the optional end and the column
                                // count; group 4 is allheaders or allvalues; group 5 is the rest.
                                // The rest must be empty or a comma followed by a type name.
                                Match m = Regex.Match(matchTypeS, @"^(?:(\d+)/(?:(\d+)-)?(\d+)|(allheaders|allvalues))(.*)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                                string suffix = "";
                                if (m.Success)
                                {
                                    string colType = m.Groups[5].Value;
                                    if (colType.Length > 0)
                                    {
                                        if (colType.StartsWith(","))
                                        {
                                            suffix = colType.Substring(1);
                                            if (suffix.Length == 0)
                                                matchSpecValid = false;
                                        }
                                        else
                                            matchSpecValid = false;
                                    }
                                    if (matchSpecValid)
                                    {
                                        if (m.Groups[1].Length == 0)
                                            special = StringUtils.EqualsI(m.Groups[4].Value, "allheaders")
                                                ? 'h'
                                                : 'v';
                                        else
                                        {
                                            matchSpecValid &= int.TryParse(m.Groups[1].Value, out start);
                                            matchSpecValid &= m.Groups[2].Length > 0 ? int.TryParse(m.Groups[2].Value, out end) : true;
                                            matchSpecValid &= int.TryParse(m.Groups[3].Value, out colNo);
                                        }
                                    }
                                }
                                else suffix = matchTypeS;

                                // Type names are matched case-insensitively, and any unknown name
                                // makes the whole spec invalid.
                                if (suffix.Length == 0 || StringUtils.EqualsI(suffix, "full"))
                                    matchType = "Full";
                                else if (StringUtils.EqualsI(suffix, "prefix"))
                                    matchType = "Prefix";
                                else if (StringUtils.EqualsI(suffix, "contains"))
                                    matchType = "Contains";
                                else if (StringUtils.EqualsI(suffix, "regex"))
                                    matchType = "Regex";
                                else if (StringUtils.EqualsI(suffix, "row"))
                                    matchType = "row";
                                else if (StringUtils.EqualsI(suffix, "filename"))
                                    matchType = "filename";
                                else if (StringUtils.EqualsI(suffix, "filepath"))
                                    matchType = "filepath";
                                else if (StringUtils.EqualsI(suffix, "sheetname"))
                                    matchType = "sheetname";
                                else
                                    matchSpecValid = false;
                            }
                            if (matchSpecValid)
                            {
                                // Worked example: "Total~1/0-1,contains" gives start 1, end 0 and
                                // colNo 1. sv is "0-", so MatchIndex is "1/0-1", which becomes
                                // Optional, with type Contains and text "Total".
                                string sv = end != colNo ? $"{end}-" : "";
                                cd.MatchIndex = special == 'v'
                                    ? "All Values"
                                    : (special == 'h' ? "All Headers" : FormattableString.Invariant($"{start}/{sv}{colNo}"));
                                if (cd.MatchIndex == "1/1")
                                    cd.MatchIndex = "Required";
                                else if (cd.MatchIndex == "1/0-1")
                                    cd.MatchIndex = "Optional";
                                cd.MatchType = matchType;
                                // Like the header read above, this read is empty in row 1 and
                                // converts the cell value to a string.
                                cd.Header = IncludeHeaders
                                    ? matchText
                                    : (ReferenceCell.Row <= 1 ? "" : CellValueFormatter.CellValueToStr(ReferenceCell.Offset[-1, col - 1].Value));
                                cd.MatchText = matchText;
                            }
                        }
                    }
                    // The second row of the options table holds the value used when the cell is
                    // blank.
                    if (subTable.GetLength(0) > 1)
                    {
                        cd.DefaultValue = CellValueFormatter.CellValueToStr(subTable[2, j]);
                    }
                    ImportColumns.Add(new ImportColumnItem(this, cd));
                }
            }

            var discardStatus = loader.GetScalarArgumentValue(5, out discardRange, typeof(bool)) as bool?;
            if (discardStatus != null)
                _DiscardBlankRows = discardStatus.Value;

            // The count is truncated to an integer and stored as invariant text, and having it at
            // all ticks the max lines option.
            var maxLineCount = loader.GetScalarArgumentValue(6, out maxLinesRange, typeof(double)) as double?;
            if (maxLineCount != null)
            {
                this._IsMaxLinesChecked = true;
                this._MaxLines = ((int)maxLineCount.Value).ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            // Columnar mode is chosen only when the options range produced at least one column;
            // otherwise the formula is treated as unorganized.
            if (ImportColumns.Any())
                _IsDataColumnar = true;
            else
                initiallyUnOrganized = true;


            initializing = false;
            // Failures are ignored here, for example when the workbook did not open or the region
            // does not name a range on that sheet.
            try
            {
                if (this.workbook != null)
                    this._SelectWorkbookRegion = RefEditValue.FromRange(this.workbook.Sheets[this.GetSheetIndexObj()].Range[this._Region], this);
            }
            catch
            {
            }
            // Runs after initializing is cleared so that the preview and mapping actually build.
            // Columns mapped to exactly one source column then take that column's header from
            // ColumnInfos when headers are included.
            if (_IsDataColumnar)
            {
                UpdateCalcPreview();
                UpdateColumnMapping();
                for (int j = 0; j < OptionsMapping.Count; j++)
                {
                    var colMap = OptionsMapping[j];
                    if (colMap != null && colMap.Count() == 1 && IsHeadersChecked && IncludeHeaders)
                    {
                        ImportColumns[j].Info.Header = ColumnInfos[colMap[0]].Header;
                    }
                }
            }

            UpdateFormula();
        }

        /// <summary>
        /// Gives the value used to index Sheets or Worksheets: the sheet name, or the value of the
        /// sheet argument, which may be a number. For a range it takes the top-left cell's value.
        /// </summary>
        object GetSheetIndexObj()
        {
            var selValue = _SheetName == null ? SheetNameRange.EvaluatedValue : _SheetName;
            if (selValue is Excel.Range rng)
                selValue = rng.Resize[1, 1].Value2;
            return selValue;
        }

        public FilePathsArgument FilePaths { get; private set; }

        /// <summary>
        /// Runs only while initializing or after Reset, and never in a minimal context. Each
        /// failure writes FilePaths.FileError and returns with workbook left null.
        /// </summary>
        private void OpenFirstFile() {
            if (!initializing && !Reset)
                return;

            if (minimalContext)
                return;
            // Only a workbook this context opened itself is closed, without saving.
            if (this.workbook != null && !this.wasAlreadyOpen)
            {
                this.workbook.Close(false, Type.Missing, Type.Missing);
            }
            this.workbook = null;

            this.wasAlreadyOpen = false;
            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
            excelApp.ActiveWorkbook.Saved = false;
            // Reuses a workbook that is already open under the preview path, compared
            // case-insensitively. The active workbook is excluded.
            foreach (Excel.Workbook wb in excelApp.Workbooks)
            {
                if (wb != excelApp.ActiveWorkbook && StringUtils.EqualsI(wb.FullName, FilePaths.PreviewFilePath))
                {
                    this.workbook = wb;
                    this.wasAlreadyOpen = true;
                    break;
                }
            }
            
            if (this.workbook == null)
            {
                Excel.Workbook cw = excelApp.ActiveWorkbook;
                try {
                    // The exception is caught just below and turned into FileError text, like any
                    // read failure.
                    if (FilePaths.PreviewFilePath == cw.FullName)
                        throw new NotSupportedException("The file chosen must be different from the current file. Importing from the same workbook is not supported.");

                    // Reading a single byte surfaces a missing file or an access error as
                    // FileError before Excel is asked to open the file.
                    using (FileStream s = File.OpenRead(FilePaths.PreviewFilePath)) {
                        Byte[] data = new byte[1];
                        s.Read(data, 0, 1);
                    }
                    FilePaths.FileError = null;
                } catch (Exception ex) {
                    FilePaths.FileError = PathHelper.GetFileReadExceptionMessage(ex);
                    return;
                }

                try {
                    // Opened read-only and kept out of the recent file list. The password is the
                    // referenced cell's text or a literal string.
                    this.workbook =
                        ((Excel.Application)ExcelDnaUtil.Application).Workbooks.Open(
                            FilePaths.PreviewFilePath,
                            UpdateLinks: true, //this flag is setting the Update Links dialogs to automatically update links
                            Password: (PasswordRange.EvaluatedValue as Excel.Range)?.Text ?? PasswordRange.EvaluatedValue as string,
                            AddToMru: false,
                            ReadOnly: true);
                } catch (Exception ex) {
                    FilePaths.FileError = PathHelper.GetFileReadExceptionMessage(ex);
                    return;
                }

                // Workbooks.Open makes the opened workbook active, so the caller's workbook is
                // activated again, and the dialog too when the user triggered this.
                cw.Activate();
                if (!initializing)
                    PrilaNexWindow.CurrentDialog.Activate();
            }
            // Sheet names are refreshed even for a reused workbook; the region picker opens only
            // when the user triggered this.
            PopulateSheetNames();
            if (!initializing)
                SelectRangeCommand.Execute();
        }

        public string PathTitle {
            get {
                return "Select cell(s) containing path(s)";
            }
        }

        /// <summary>
        /// Keeps the current sheet name when the file has it, compared case-insensitively;
        /// otherwise it takes the first sheet. While loading, the stored name is kept even if the
        /// file lacks it.
        /// </summary>
        private void PopulateSheetNames() {
            if (this.workbook == null) return;
            var newSheetNames = workbook.Worksheets.Cast<Excel.Worksheet>().Select(ws => ws.Name).ToList();
            if (!initializing && !newSheetNames.Contains(SheetName, StringComparer.InvariantCultureIgnoreCase))
                _SheetName = newSheetNames.FirstOrDefault();
            SheetNames = newSheetNames;
            RaisePropertyChanged("SheetName");
        }

        /// <summary>
        /// Does nothing unless ColumnMappingChanged is set. Worked example: an item at position 0
        /// with type Number and text "3" makes SourceColumnMapping three entries long with entry 2
        /// = {0}, and OptionsMapping[0] = {2}.
        /// </summary>
        public void UpdateColumnMapping()
        {
            if(!ColumnMappingChanged)
                return;

            SourceColumnMapping.Clear();
            OptionsMapping.Clear();
            for(int i = 0; i < ImportColumns.Count; i++)
            {
                var ic = ImportColumns[i];
                if(ic.IsSKField)
                    continue;

                    if(ic.MatchType == "Number")
                    {
                        int xlIdx;
                        // A non-numeric or non-positive column number maps nothing.
                        if(int.TryParse(ic.MatchText, out xlIdx) && xlIdx > 0)
                        {
                            for(int j = SourceColumnMapping.Count(); j < xlIdx; j++)
                                SourceColumnMapping.Add(new List<int>());
                            SourceColumnMapping[xlIdx-1].Add(i);
                            for(int j = OptionsMapping.Count(); j <= i; j++)
                                OptionsMapping.Add(new List<int>());
                            OptionsMapping[i].Add(xlIdx-1);
                        }
                    }
                    else if(IsHeadersChecked)
                    {
                        List<int> matched = new List<int>();
                        // The last four entries of ColumnInfos are never compared.
                        for(int c = 0; c < ColumnInfos.Count() - 4; c++)
                        {
                            bool selected = false;
                            // Full, Prefix and Contains compare trimmed text case-insensitively
                            // with the invariant culture.
                            string left = ic.MatchText.Trim();
                            string right = ColumnInfos[c].Header.Trim();
                            switch(ic.MatchType)
                            {
                                case "Full":
                                    selected = string.Equals(left, right, StringComparison.InvariantCultureIgnoreCase);
                                    break;
                                case "Prefix":
                                    selected = right.StartsWith(left, StringComparison.InvariantCultureIgnoreCase);
                                    break;
                                case "Contains":
                                    selected = right.IndexOf(left, StringComparison.InvariantCultureIgnoreCase) != -1;
                                    break;
                                case "Regex":
                                    // Here the match text is a regular expression tested
                                    // case-sensitively against the header. An invalid pattern
                                    // throws ArgumentException.
                                    selected = Regex.IsMatch(right, left);
                                    break;
                            }
                            if(selected)
                                matched.Add(c);
                        }
                        // All Headers and All Values map every matching source column. When
                        // nothing matches, the index code below maps nothing either.
                        if (StringUtils.EqualsI(ic.Info.MatchIndex, "All Headers") || StringUtils.EqualsI(ic.Info.MatchIndex, "All Values"))
                        {
                            if (matched.Count() > 0)
                            {
                                for (int j = 0; j < matched.Count(); j++)
                                {
                                    int xlIdx = matched[j];
                                    for (int k = SourceColumnMapping.Count(); k <= xlIdx; k++)
                                        SourceColumnMapping.Add(new List<int>());
                                    SourceColumnMapping[xlIdx].Add(i);
                                }
                                for (int k = OptionsMapping.Count(); k <= i; k++)
                                    OptionsMapping.Add(new List<int>());
                                OptionsMapping[i].AddRange(matched);
                                continue;
                            }
                        }
                        // The first number of the index picks which match to use, counting from 1.
                        // For example, "2/3" with headers matching source columns 4, 7 and 9 picks
                        // 7; with fewer matches than that number, nothing is mapped.
                        if (matched.Count() > 0)
                        {
                            string col = ic.Info.MatchIndex;
                            if (StringUtils.EqualsI(col, "Required"))
                                col = "1/1";
                            else if (StringUtils.EqualsI(col, "Optional"))
                                col = "1/0-1";
                            Match m = Regex.Match(col, @"(\d+)/(\d+-)?(\d+)");
                            int xlIdx;
                            // Regex.Match never returns null. A failed match leaves group 1 empty,
                            // so TryParse fails and nothing is mapped.
                            if (m != null && int.TryParse(m.Groups[1].Value, out xlIdx))
                            {
                                if (xlIdx <= matched.Count())
                                {
                                    int xi = matched[xlIdx-1];
                                    for (int k = SourceColumnMapping.Count(); k <= xi; k++)
                                        SourceColumnMapping.Add(new List<int>());
                                    SourceColumnMapping[xi].Add(i);
                                    for (int k = OptionsMapping.Count(); k <= i; k++)
                                        OptionsMapping.Add(new List<int>());
                                    OptionsMapping[i].Add(xi);
                                }
                            }
                        }
                    }
            }

            ColumnMappingChanged = false;
        }

        /// <summary>
        /// The argument order matches what LoadExistingFormula reads. Columnar example: path,
        /// quoted sheet, quoted region, then header code, options range, discard flag as True or
        /// False, and max lines (blank when unchecked).
        /// </summary>
        public override void UpdateFormula() {
            if (initializing) return;
            StringBuilder sb = new StringBuilder();
            sb.Append("=DataFromExcel.SK(");
            // In block mode the path goes into a nested call with the address of the first path
            // cell; the sheet also goes into that call, and the region is left out.
            if (IsDataInBlocks)
            {
                sb.Append("ExcelBlock.SK(");
                sb.Append(this.FilePaths.PathRange.FormulaText).Append(",");
                Excel.Range r = this.FilePaths.PathRange.EvaluatedValue as Excel.Range;
                if (r != null)
                    sb.Append(r.Resize[1, 1].Address[Type.Missing, Type.Missing, Excel.XlReferenceStyle.xlA1]);
                sb.Append(",");
            }
            if (!IsDataInBlocks) sb.Append(FilePaths.PathRange.FormulaText).Append(",");
            sb.Append(ShowSheetNameRange ? SheetNameRange.FormulaText : StringUtils.AsQuoted(SheetName)).Append(",");
            // A region that came from a cell reference stays a reference; otherwise it is written
            // as a quoted literal.
            if (!IsDataInBlocks) sb.Append(string.IsNullOrEmpty(_RegionRange.FormulaText) ? StringUtils.AsQuoted(Region) : _RegionRange.FormulaText);

            if (IsDataColumnar) {
                if (headersRange != null)
                    sb.Append(",").Append(headersRange.FormulaText).Append(",");
                else
                    sb.Append(",").Append(this.HeadersValue).Append(",");
                sb.Append(_OptionsRange.FormulaText).Append(",");
                if (this.discardRange != null)
                    sb.Append(this.discardRange.FormulaText).Append(",");
                else
                    sb.Append(this.DiscardBlankRows).Append(",");
                if (this.maxLinesRange != null)
                    sb.Append(this.maxLinesRange.FormulaText);
                else
                    sb.Append(this.IsMaxLinesChecked ? this.MaxLines : string.Empty);
            }

            if (IsDataInBlocks)
            {
                sb.Append(OutBlockRange.FormulaText).Append(",");
                sb.Append(OutAnchorRange.FormulaText).Append("),,");
            }
            
            // Without the four columnar arguments, four empty ones are added so that the password
            // still lands at position 7.
            if (_PasswordRange != null) {
                if (!IsDataColumnar) sb.Append(",,,,");
                sb.Append(",").Append(_PasswordRange.FormulaText);
            }
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        /// <summary>
        /// Places missing helper cells relative to the chosen cell and moves the output to the cell
        /// after them. Example with target A1, no path or options and headers excluded: the path
        /// goes to A2, options to C2, rowOffset reaches 5 and colOffset 2, so the output starts at
        /// C6 with its header row at C5.
        /// </summary>
        protected override string OnTargetCellSelected(ref Excel.Range range) {
            int rowOffset = 0;
            int colOffset = 0;

            if (FilePaths.PathRange.EvaluatedValue == null) {
                ++colOffset;
                FilePaths.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[2, 1], this, true, true));
            }

            if (IsDataColumnar)
            {
                if (_OptionsRange.EvaluatedValue == null) {
                    _OptionsRange = RefEditValue.FromRange(range.Cells[2, colOffset + 2].Resize[2, Math.Max(1, OptionsWidth)], this, true, true);
                    // Four rows leave room for the label row, the two option rows and a gap.
                    rowOffset += 4;
                    ++colOffset;
                }
                if (IsHeadersChecked && ExcludeHeaders)
                    ++rowOffset;
            }

            if (IsDataInBlocks)
            {
                // blockHeight and anchorHeight come from GetResultSize, so that call must come
                // first for these tables to be placed.
                if(OutBlockRange.EvaluatedValue == null && blockHeight != 0)
                    OutBlockRange = RefEditValue.FromRange(range.Cells[3, colOffset + 1].Resize[blockHeight, 12], this, true, true);
                if(OutAnchorRange.EvaluatedValue == null && anchorHeight != 0)
                    OutAnchorRange = RefEditValue.FromRange(range.Cells[3, colOffset + 14].Resize[anchorHeight, 8], this, true, true);

                // 22 columns cover the 12-column block table, a gap and the 8-column anchor table
                // placed 13 columns to its right.
                colOffset += 22;
            }

            range = range.Cells[rowOffset + 1, colOffset + 1];
            return null;
        }

        /// <summary>
        /// Block height is the larger of the block count and the anchor count plus the two label
        /// rows; GetCount also numbers the blocks here. Labels add one column, and file name labels
        /// one more column and four rows.
        /// </summary>
        protected override void GetResultSize(out int height, out int width) {
            if (IsDataColumnar) {
                height = minHeight = 1;
                width = minWidth = OptionsWidth;
            }
            else if(IsDataInBlocks)
            {
                blockHeight = 0; anchorHeight = 0;
                GetCount(ParentBlock[0], ref blockHeight, ref anchorHeight);
                height = Math.Max(blockHeight, anchorHeight) + 2;
                width = 22;
            }
            else
            {
                height = minHeight;
                width = minWidth;
            }
            if (FilePaths.WriteFileNamesLabel)
                ++width;

            if (FilePaths.WriteFileNamesLabel || writeColumnSpecLabel) {
                ++width;
                height += 4;
            }
        }

        /// <summary>
        /// Returns the first problem as a message, or null when the dialog state can be accepted.
        /// </summary>
        protected override string Validate() {
            if (!FilePaths.HasFile)
                return "Please select a file";
            if (!string.IsNullOrEmpty(FilePaths.FileError))
                return FilePaths.FileError;
            if (ShowSheetNameRange ? SheetNameRange.IsBlank : string.IsNullOrEmpty(SheetName))
                return "Please specify the sheet and range to be imported";
            if (string.IsNullOrEmpty(Region))
                return "Please specify valid range to be imported";

            if (IsDataColumnar && OptionsWidth == 0)
                return "At least one column must be selected";

            foreach(var colItem in ImportColumns)
            {
                ColumnInfo info = colItem.Info;
                if (StringUtils.EqualsI(info.MatchType, "Number"))
                {
                    try
                    {
                        int i = int.Parse(info.MatchText);
                        // Without a preview the column limit is 0, so every column number is
                        // rejected.
                        if (i <= 0 || i > (CalcPreview?.Columns ?? 0))
                            return "Match text: " + info.MatchText + " is not a valid column number";
                    }
                    catch
                    {
                        return "Match text: " + info.MatchText + " must be a number";
                    }
                }
                else if (!colItem.IsSKField)
                {
                    if (!StringUtils.EqualsI(info.MatchIndex, "Required")
                    && !StringUtils.EqualsI(info.MatchIndex, "Optional")
                    && !StringUtils.EqualsI(info.MatchIndex, "All Headers")
                    && !StringUtils.EqualsI(info.MatchIndex, "All Values")
                    )
                    {
                        // Example: "2/1-3" passes because start 2, end 1 and colNo 3 satisfy the
                        // checks; "4/3" fails because start is greater than colNo, and "0/1" fails
                        // because start is 0.
                        Match m = Regex.Match(info.MatchIndex, @"^(\d+)/(?:(\d+)-)?(\d+)$");
                        if (!m.Success)
                            return "Match Index: " + info.MatchIndex + " is in an incorrect format";
                        int start = int.Parse(m.Groups[1].Value);
                        int colNo = int.Parse(m.Groups[3].Value);
                        int end = m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value) : colNo;
                        if (start == 0 || colNo == 0 || end > colNo || start > colNo)
                            return "Match Index: " + info.MatchIndex + " is invalid";
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Only for a new formula: when no file is chosen it opens a browser, and when no region is
        /// chosen it opens the range picker, returning true in those cases and false otherwise.
        /// </summary>
        protected override bool OnAcceptCommandExecutedOverride() {
            if (IsNew) {
                if (!FilePaths.HasFile) {
                    if (FilePaths.ShowBrowse)
                        FilePaths.BrowseFileCommand.Execute();
                    else {
                        ((DataFromExcelWindow)PrilaNexWindow.CurrentDialog).pathRangeBox.Browse();
                    }
                    return true;
                }
                if (string.IsNullOrEmpty(Region)) {
                    SelectRangeCommand.Execute();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Numbers the blocks in pre-order from 1 and counts anchors. For example, a root with
        /// children A (which has child A1) and B gives root 1, A 2, A1 3, B 4.
        /// </summary>
        void GetCount(Block block, ref int count, ref int anchorsCount)
        {
            ++count;
            anchorsCount += block.Anchors.Count;
            block.Serial = count;
            foreach (Block child in block.Children)
            {
                GetCount(child, ref count, ref anchorsCount);
            }
        }

        /// <summary>
        /// Writes one row per anchor in the same pre-order, with serial shared across the
        /// recursion. Each row holds the owning block's Serial, so GetCount must have numbered the
        /// blocks.
        /// </summary>
        void PopulateAnchorValues(Excel.Range range, Block block, ref int serial)
        {
            foreach (Anchor anchor in block.Anchors)
            {
                Excel.Range r = range.Offset[serial - 1, Type.Missing];
                CalculationHelper.SetCellValue(r, block.Serial);
                CalculationHelper.SetCellValue(r.Offset[0,1], anchor.Name);
                CalculationHelper.SetCellValue(r.Offset[0,2], anchor.RowPos);
                CalculationHelper.SetCellValue(r.Offset[0,3], anchor.rowPositionType.ToString());
                CalculationHelper.SetCellValue(r.Offset[0,4], anchor.ColPos);
                CalculationHelper.SetCellValue(r.Offset[0,5], anchor.colPositionType.ToString());
                CalculationHelper.SetCellValue(r.Offset[0,6], anchor.ConditionType.ToString());
                CalculationHelper.SetCellValue(r.Offset[0,7], anchor.ConditionValue);
                ++serial;
            }
            foreach (Block child in block.Children)
            {
                PopulateAnchorValues(range, child, ref serial);
            }
        }

        /// <summary>
        /// Each block is written at row Serial - 1 of the table, with parent number 0 for the root,
        /// so it relies on the numbering from GetCount.
        /// </summary>
        void PopulateBlockValues(Excel.Range range, Block block)
        {
            int parentSerial = 0;
            int serial = block.Serial;
            if (block.Parent != null)
            {
                parentSerial = block.Parent.Serial;
            }
            Excel.Range r = range.Offset[serial - 1, Type.Missing];
            CalculationHelper.SetCellValue(r, serial);
            CalculationHelper.SetCellValue(r.Offset[0, 1], parentSerial);
            CalculationHelper.SetCellValue(r.Offset[0,2], block.StartRow.Min);
            CalculationHelper.SetCellValue(r.Offset[0,3], block.StartRow.Max);
            CalculationHelper.SetCellValue(r.Offset[0,4], block.StartCol.Min);
            CalculationHelper.SetCellValue(r.Offset[0,5], block.StartCol.Max);
            CalculationHelper.SetCellValue(r.Offset[0,6], block.Gap.Min);
            CalculationHelper.SetCellValue(r.Offset[0,7], block.Gap.Max);
            CalculationHelper.SetCellValue(r.Offset[0,8], block.RepeatDir.ToString());
            CalculationHelper.SetCellValue(r.Offset[0,9], block.AllowedRepetitions.Min);
            CalculationHelper.SetCellValue(r.Offset[0,10], block.AllowedRepetitions.Max);
            CalculationHelper.SetCellValue(r.Offset[0,11], block.ChildStacking.ToString());

            foreach (Block child in block.Children)
            {
                PopulateBlockValues(range, child);
            }
        }

        /// <summary>
        /// First moves the formula when the header layout changed, then writes file names, the
        /// region, the options table and header row, or the block and anchor tables.
        /// </summary>
        protected override void OnAccept() {
            if (initiallyExclude && ReferenceCell.Row > 1)
            {
                // The loaded formula had a separate header row above it and no longer needs one.
                // After confirmation the formula moves up one row; answering No stops the whole
                // accept.
                if (!IsHeadersChecked || IncludeHeaders || IsUnorganized)
                {
                    if (MessageBox.Show(PrilaNexWindow.CurrentDialog, "The headers above the formula will be cleared and will be replaced with values from the file.\nAre you sure you want to continue?", "PrilaNex...", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    {
                        CalculationHelper.ClearRange(ReferenceCell);
                        ReferenceCell = ReferenceCell.Offset[-1,Type.Missing];
                    }
                    else return;
                }
                if (existingOptionsRange != null)
                {
                    int width = existingOptionsRange.Columns.Count;
                    // After moving up, the old header row is at the formula's own row; otherwise
                    // it is still the row above.
                    int offset = !IsHeadersChecked || IncludeHeaders || IsUnorganized ? 0 : -1;
                    ReferenceCell.Offset[offset, Type.Missing].Resize[1, width].Clear();
                }
            }
            if (initiallyInclude || initiallyNotChecked || initiallyUnOrganized)
            {
                // Headers now go in their own row above the data, so the formula moves down one
                // row to make room.
                if (IsHeadersChecked && ExcludeHeaders)
                {
                    CalculationHelper.ClearRange(ReferenceCell);
                    ReferenceCell = ReferenceCell.Offset[1, Type.Missing];
                }
            }

            Excel.Range range;
            range = FilePaths.PathRange.EvaluatedValue as Excel.Range;
            if (range != null) {
                range = range.Resize[1, 1];
                // The label is written only into an empty cell above the path cell.
                if (FilePaths.WriteFileNamesLabel && range.Row > 1 && range.Offset[-1, Type.Missing].Value2 == null) {
                    range.Offset[-1, Type.Missing].Value2 = FilePaths.HasMultipleFiles ? "Filenames" : "Filename";
                    SetCellStyle(range.Offset[-1, Type.Missing], LabelStyle);
                }
                if (FilePaths.WriteFileName) {
                    string activeWBPath = (ExcelDnaUtil.Application as Excel.Application).ActiveWorkbook.FullName;
                    activeWBPath = Path.GetDirectoryName(activeWBPath);

                    // File names are separated by new lines. Each is written one row lower, either
                    // as a path relative to the active workbook's folder or as plain text.
                    var fileNames = FilePaths.FileNames.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                    foreach (var fileName in fileNames) {
                        if (FilePaths.UseRelativePath) {
                            range.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(fileName, activeWBPath) + "\")";
                        } else {
                            range.Value = fileName;
                        }
                        SetCellStyle(range, ValueStyle);
                        range = range.Cells[2, 1];
                    }
                }
            }

            // A region given by reference gets the chosen region text written into its top-left
            // cell.
            Excel.Range selWbRangeFormula = _RegionRange.EvaluatedValue as Excel.Range;
            if (selWbRangeFormula != null) {
                selWbRangeFormula.Resize[1, 1].Value2 = Region;
            }

            if (IsDataColumnar) {
                PasteFirstRowFormats();
                if (_OptionsRange.EvaluatedValue != null) {
                    Excel.Range options = _OptionsRange.EvaluatedValue as Excel.Range;
                    options = options.Resize[1, 1];
                    // Labels are written only for a new options table, never when the loaded
                    // formula already had one.
                    if (writeColumnSpecLabel && options.Row > 1) {
                        options.Offset[-1, Type.Missing].Value2 = "Column Specification";
                        SetCellStyle(options.Offset[-1, Type.Missing], LabelStyle);
                    }
                    if (writeColumnSpecLabel && options.Column > 1) {
                        options.Offset[0, -1].Value2 = "Column";
                        options.Offset[1, -1].Value2 = "If Blank";
                        SetCellStyle(options.Resize[2, Type.Missing].Offset[0, -1], LabelStyle);
                    }
                    if (existingOptionsRange != null)
                        existingOptionsRange.Clear();
                    int c = 0;
                    foreach(var colItem in ImportColumns)
                    {
                        ColumnInfo info = colItem.Info;
                        object ms;
                        // Index words are shortened to the forms the parser in LoadExistingFormula
                        // reads back.
                        string mi = info.MatchIndex;
                        if (StringUtils.EqualsI(mi, "Required")) mi = "1/1";
                        else if (StringUtils.EqualsI(mi, "Optional")) mi = "1/0-1";
                        else if (StringUtils.EqualsI(mi, "All Headers")) mi = "allheaders";
                        else if (StringUtils.EqualsI(mi, "All Values")) mi = "allvalues";
                        if (info.MatchType == "Number")
                            ms = int.Parse(info.MatchText);
                        else if (info.MatchType == "Full")
                        {
                            // A plain Full, Required match is written as bare text. Text that
                            // holds '~' gets a trailing '~' so that the last-'~' split keeps it
                            // whole, for example "a~b" is written as "a~b~".
                            if (mi == "1/1")
                            {
                                ms = info.MatchText;
                                if (info.MatchText.Contains('~'))
                                    ms = info.MatchText + "~";
                            }
                            else
                            {
                                ms = info.MatchText + "~" + mi;
                            }
                        }
                        else
                        {
                            // Example: ("Amount", Prefix, Optional) is written as
                            // "Amount~1/0-1,Prefix", and the parser maps it back to the same three
                            // values.
                            if (mi == "1/1")
                                ms = info.MatchText + "~" + info.MatchType;
                            else
                                ms = info.MatchText + "~" + mi + "," + info.MatchType;
                        }
                        CalculationHelper.SetCellValue(options.Cells[1, c + 1], ms);
                        CalculationHelper.SetCellValue(options.Cells[2, c + 1], info.DefaultAsObject);
                        if (IsHeadersChecked && ExcludeHeaders && ReferenceCell.Row > 1)
                        {
                            // Each earlier column with index "*" takes two header cells. Example:
                            // for columns A, B(*) and C, A goes at offset 0, B and B_value at 1
                            // and 2, and C at 3.
                            int offset = c + ImportColumns.Take(c).Count(x => x.Info.MatchIndex == "*");
                            if(ImportColumns[c].Info.MatchIndex == "*")
                            {
                                CalculationHelper.SetCellValue(ReferenceCell.Offset[-1, offset], info.Header);
                                CalculationHelper.SetCellValue(ReferenceCell.Offset[-1, offset + 1], info.Header + "_value");
                            }
                            else
                                CalculationHelper.SetCellValue(ReferenceCell.Offset[-1, offset], info.Header);
                        }
                        ++c;
                    }
                    SetCellStyle(options.Resize[2, c], ValueStyle);
                    // Values that came from cell references are written back into those cells.
                    if (headersRange != null)
                        (headersRange.EvaluatedValue as Excel.Range).Resize[1, 1].Value2 = (double)this.HeadersValue;
                    if (discardRange != null)
                        (discardRange.EvaluatedValue as Excel.Range).Resize[1, 1].Value2 = this.DiscardBlankRows;
                    if (maxLinesRange != null)
                        (maxLinesRange.EvaluatedValue as Excel.Range).Resize[1, 1].Value2 = this.MaxLines;
                }
            }
            if (IsDataInBlocks)
            {
                Excel.Range outBlockRange = OutBlockRange.EvaluatedValue as Excel.Range;
                Excel.Range outAnchorRange = OutAnchorRange.EvaluatedValue as Excel.Range;
                if (outBlockRange != null)
                {
                    outBlockRange = outBlockRange.Resize[1, 1];
                    // Labels sit two rows above the block table, and captions one row above.
                    // Anchor captions start 13 columns right, where OnTargetCellSelected placed
                    // the anchor table.
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-2, 0], "Blocks");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-2, 13], "Anchors");
                    SetCellStyle(outBlockRange.Offset[-2, 0], LabelStyle);
                    SetCellStyle(outBlockRange.Offset[-2, 13], LabelStyle);
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 0], "Sl.No.");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 1], "Parent No.");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 2], "Start Row Min");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 3], "Start Row Max");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 4], "Start Col Min");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 5], "Start Col Max");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 6], "Gap Min");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 7], "Gap Max");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 8], "Repeat Direction");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 9], "Allowed Repetitions Min");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 10], "Allowed Repetitions Max");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 11], "ChildStacking");
                    SetCellStyle(outBlockRange.Offset[-1, 0].Resize[1, 12], ValueStyle);
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 13], "Block No.");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 14], "Name");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 15], "Row");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 16], "Row Reference Type");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 17], "Column");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 18], "Column Reference Type");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 19], "ConditionType");
                    CalculationHelper.SetCellValue(outBlockRange.Offset[-1, 20], "ConditionValue");
                    SetCellStyle(outBlockRange.Offset[-1, 13].Resize[1, 8], ValueStyle);

                    PopulateBlockValues(outBlockRange, ParentBlock[0]);
                }
                if (outAnchorRange != null)
                {
                    int serial = 1;
                    outAnchorRange = outAnchorRange.Resize[1, 1];
                    PopulateAnchorValues(outAnchorRange, ParentBlock[0], ref serial);
                }
            }
        }

        /// <summary>
        /// A columnar formula without an options table first asks for a blank range with one extra
        /// row and column for labels. The table then starts at the second cell of that range, and
        /// cancelling skips the accept.
        /// </summary>
        protected override void AcceptActual() {
            if(IsDataColumnar && _OptionsRange.EvaluatedValue == null)
            {
                int height = 2, width = OptionsWidth;
                RefEdit.SelectDataRange(() => _OptionsRange, new RefEditWindow.Context("Select a blank range where Column Specifications will be written", null, RefEditMode.AnyRange, height + 1, width + 1), RefEdit.RequiredRange, (selection, hasHeaders) => {
                    if (selection == null)
                        return;
                    _OptionsRange = RefEditValue.FromRange((selection.EvaluatedValue as Excel.Range).Cells[2, 2].Resize[height, width], this, true, true);
                    base.AcceptActual();
                });
            }
            else base.AcceptActual();
        }

        /// <summary>
        /// Copies number formats from the source's first data row, which is row 1 without headers
        /// and row 2 otherwise. A format is copied only onto output cells still in General and only
        /// when the source has a specific format; each import column takes the format of its first
        /// mapped source column, and errors are ignored.
        /// </summary>
        void PasteFirstRowFormats() {
            formatRow = null;
            if (_SelectWorkbookRegion == null) return;
            if (_SelectWorkbookRegion.EvaluatedValue != null) {
                try {
                    Excel.Range eSheetWbRange = _SelectWorkbookRegion.EvaluatedValue as Excel.Range;
                    var width = eSheetWbRange.Columns.Count;
                    var offset = HeadersValue == 2 ? 0 : 1;
                    formatRow = eSheetWbRange.Cells[offset + 1, 1].Resize[1, width];
                } catch {
                }
            }
            int hOffset = IncludeHeaders ? 1 : 0;
            if (formatRow != null) {
                try {
                    UpdateColumnMapping();
                    for (int c = 0; c < OptionsMapping.Count; c++)
                    {
                        var colMap = OptionsMapping[c];
                        if (colMap == null || colMap.Count() < 1)
                            continue;
                        int first = colMap[0];
                        // With headers included, the output's first row holds them, so formats go
                        // to the row below.
                        Excel.Range outCell = ReferenceCell.Cells[hOffset + 1, c + 1];
                        Excel.Range colFormat = formatRow.Cells[1, first + 1];
                        // paste formats only if the destination has the default format and the source has a specific one
                        if (outCell.NumberFormat == "General")
                        {
                            if (!(colFormat.NumberFormatLocal == "Text" || colFormat.NumberFormatLocal == "General" || colFormat.NumberFormatLocal == "Number"))
                            {
                                outCell.NumberFormatLocal = colFormat.NumberFormatLocal;
                            }
                        }
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// Single-sheet mode hides the sheet range, and any other value shows it.
        /// </summary>
        public string SheetNameRangeSelection
        {
            get {
                return _SheetNameRangeSelection;
            }
            set {
                _SheetNameRangeSelection = value;
                if (_SheetNameRangeSelection == SingleSheet)
                    ShowSheetNameRange = false;
                else
                    ShowSheetNameRange = true;
                RaisePropertyChanged("ShowSheetNameRange");
                RaisePropertyChanged("SheetNameRangeSelection");
            }
        }

        private string _SheetNameRangeSelection = SingleSheet;

        public bool ShowSheetNameRange { get; private set; }

        private RefEditValue _SheetNameRange;
        public RefEditValue SheetNameRange {
            get {
                return _SheetNameRange;
            }
            set {
                _SheetNameRange = value;
                RaisePropertyChanged("SheetNameRange");
            }
        }

        /// <summary>
        /// These texts are both shown to the user and compared as the mode values.
        /// </summary>
        public const string SingleSheet = "Specify a single sheet by name";
        public const string MultipleSheets = "Specify sheet(s) by formula or range";

        private string _SheetName;
        public string SheetName {
            get {
                return _SheetName;
            }
            set {
                _SheetName = value;
                RaisePropertyChanged("SheetName");
                UpdateFormula();
            }
        }

        private List<string> _SheetNames;
        public List<string> SheetNames {
            get {
                return _SheetNames;
            }
            set {
                _SheetNames = value;
                RaisePropertyChanged("SheetNames");
            }
        }

        private RefEditValue _PasswordRange;
        public RefEditValue PasswordRange {
            get {
                return _PasswordRange;
            }
            set {
                _PasswordRange = value;
                RaisePropertyChanged("PasswordRange");
            }
        }

        private RefEditValue _SelectWorkbookRegion;
        private RefEditValue _RegionRange;
        int minHeight;
        int minWidth;

        private string _Region;
        /// <summary>
        /// A region starting with "RegionAcross" turns on unorganized mode and makes IsOrganizable
        /// false.
        /// </summary>
        public string Region {
            get {
                return _Region;
            }
            set {
                _Region = value;
                RaisePropertyChanged("Region");
                RaisePropertyChanged("IsOrganizable");
                if (_Region.StartsWith("RegionAcross"))
                    IsUnorganized = true;
            }
        }

        public bool IsOrganizable
        {
            get
            {
                return !(Region ?? "").StartsWith("RegionAcross");
            }
        }

        public DelegateCommand SelectRangeCommand { get; private set; }
        /// <summary>
        /// Opens the range picker on the source workbook at the current sheet, or at its first
        /// worksheet when the sheet cannot be resolved. The callback stores the region, its size in
        /// minHeight and minWidth, and the sheet.
        /// </summary>
        void OnSelectRangeCommandExecuted(DelegateCommand command) {
            if (this.workbook == null)
            {
                PrilaNexRibbon.ShowErrorMessage("There is no open workbook");
                return;
            }
            string oldSheetName = null;
            try
            {
                oldSheetName = this.workbook.Worksheets[GetSheetIndexObj()].Name;
            }
            catch { }
            RefEdit.SelectDataRange(() => RefEditValue.FromFormulaText(Region, this, true),
                new RefEditWindow.Context("Select range to import", null, RefEditMode.RangeRegionFormula, 0, 0, !string.IsNullOrEmpty(Region)),
                RefEdit.RequiredRange,
                (selection, hasHeaders) => {
                    if (selection == null)
                        return;
                    string currSheetName;
                    string currRegion;
                    RefEditValue.SheetAndRegion(selection.DisplayText, out currSheetName, out currRegion, out minHeight, out minWidth);
                    // Picking a range on another sheet switches to single-sheet mode with that
                    // sheet's name.
                    if (oldSheetName != currSheetName)
                    {
                        SheetName = currSheetName;
                        SheetNameRangeSelection = DataFromExcelContext.SingleSheet;
                    }
                    _SelectWorkbookRegion = selection;
                    this.Region = currRegion;
                    // In block mode a new region replaces the whole block tree with one root
                    // block.
                    if (_IsDataInBlocks)
                    {
                        ParentBlock.Clear();
                        ParentBlock.Add(new Block(this, _SelectWorkbookRegion));
                    }
                    if (IsDataColumnar)
                    {
                        // Only the first pick after a reset clears ColumnInfos. Clearing Reset
                        // also makes OpenFirstFile do nothing until ResetFileCommand runs.
                        if (Reset)
                        {
                            ColumnInfos.Clear();
                            Reset = false;
                        }
                        UpdateCalcPreview();
                        ImportAllColumns();
                        UpdateFormula();
                    }
                }, this.workbook, oldSheetName ?? ((Excel.Worksheet)this.workbook.Worksheets[1]).Name);
        }

        /// <summary>
        /// Closes the source workbook without saving unless it was already open before this context
        /// found it.
        /// </summary>
        public override void OnClosed() {
            base.OnClosed();
            if (this.workbook != null && !this.wasAlreadyOpen) {
                this.workbook.Close(false, Type.Missing, Type.Missing);
                this.workbook = null;
                this.wasAlreadyOpen = false;
            }
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride() {
            var lines = new List<KeyValuePair<string, string>>();
            if (FilePaths != null && FilePaths.HasFile) {
                StringBuilder sb = new StringBuilder();
                // Only the file names are shown, without their folders.
                var fileNames = FilePaths.FileNames.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                foreach (var fileName in fileNames)
                    sb.AppendAfterLine(Path.GetFileName(fileName));
                lines.Add(new KeyValuePair<string, string>("File(s)", sb.ToString()));
            }
            if (!string.IsNullOrEmpty(Region)) {
                lines.Add(new KeyValuePair<string, string>("Sheet", SheetName));
                lines.Add(new KeyValuePair<string, string>("Import Range", Region));
            }
            return lines;
        }

        protected override List<Excel.Range> GetInputDataRangeOverride() {
            return new List<Excel.Range>();
        }

        public bool IsUnorganized
        {
            get
            {
                return _IsUnorganized;
            }
            set
            {
                _IsUnorganized = value;
                RaisePropertyChanged("IsUnorganized");
            }
        }

        /// <summary>
        /// Starts true, and LoadExistingFormula sets it again only through initiallyUnOrganized.
        /// </summary>
        private bool _IsUnorganized = true;

        /// <summary>
        /// Only a columnar formula without a loaded options table gets the options labels and the
        /// extra size in GetResultSize.
        /// </summary>
        bool writeColumnSpecLabel {
            get {
                if (!IsDataColumnar) return false;
                return !isExistingFomulaAndHasOptions;
            }
        }
        private bool _IsDataColumnar = false;

        /// <summary>
        /// Switching rebuilds the preview and replaces the column list with all non-special
        /// columns, so manual column edits are lost.
        /// </summary>
        public bool IsDataColumnar {
            get {
                return _IsDataColumnar;
            }
            set {
                _IsDataColumnar = value;
                RaisePropertyChanged("IsDataColumnar");
                UpdateCalcPreview();
                ImportAllColumns();
                UpdateFormula();
            }
        }

        private bool _IsHeadersChecked = true;
        public bool IsHeadersChecked {
            get {
                return _IsHeadersChecked;
            }
            set {
                // Changes only when the value differs and the user confirms. Cancelling leaves the
                // old value and the column list as they were.
                if (_IsHeadersChecked != value && MessageBox.Show(PrilaNexWindow.CurrentDialog, "The column specifications will reset if the header specification is changed.\nPress OK to continue.", "PrilaNex...", MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK) {
                    _IsHeadersChecked = value;
                    RaisePropertyChanged("IsHeadersChecked");
                    SearchColumn = "";
                    UpdateCalcPreview();
                    ImportAllColumns();
                    UpdateFormula();
                }
            }
        }

        bool Reset { get; set; }

        public DelegateCommand ResetFileCommand { get; private set; }
        void OnResetFileCommandExecuted(DelegateCommand command) {
            Reset = true;
            OpenFirstFile();
        }

        /// <summary>
        /// 0 means headers included, 1 headers in a separate row above the output, 2 no headers;
        /// LoadExistingFormula reads the same codes.
        /// </summary>
        public int HeadersValue
        {
            get
            {
                if (!IsHeadersChecked)
                    return 2;
                return IncludeHeaders ? 0 : 1;
            }
        }
        public bool IncludeHeaders {
            get {
                return _IncludeHeaders;
            }
            set {
                _IncludeHeaders = value;
                RaisePropertyChanged("IncludeHeaders");
                UpdateCalcPreview();
                UpdateFormula();
            }
        }
        public bool ExcludeHeaders {
            get {
                return !IncludeHeaders;
            }
            set {
                IncludeHeaders = !value;
            }
        }

        bool _ImportByColumnName = true;
        public bool ImportByColumnName {
            get {
                return _ImportByColumnName;
            }
            set {
                _ImportByColumnName = value;
                RaisePropertyChanged("ImportByColumnName");
                RaisePropertyChanged("ImportByColumnNumber");
                UpdateCalcPreview();
            }
        }

        public bool ImportByColumnNumber {
            get {
                return !ImportByColumnName;
            }
            set {
                ImportByColumnName = !value;
            }
        }
        /// <summary>
        /// Used only while IsMaxLinesChecked is true, as text written straight into the formula.
        /// </summary>
        string _MaxLines = "100";
        public string MaxLines {
            get {
                return _MaxLines;
            }
            set {
                _MaxLines = value;
                RaisePropertyChanged("MaxLines");
                UpdateFormula();
            }
        }

        private bool _IsMaxLinesChecked;
        public bool IsMaxLinesChecked {
            get {
                return _IsMaxLinesChecked;
            }
            set {
                _IsMaxLinesChecked = value;
                RaisePropertyChanged("IsMaxLinesChecked");
                UpdateFormula();
            }
        }

        int OptionsWidth {
            get {
                return ImportColumns.Count();
            }
        }

        private bool _DiscardBlankRows;
        public bool DiscardBlankRows {
            get {
                return _DiscardBlankRows;
            }
            set {
                _DiscardBlankRows = value;
                RaisePropertyChanged("DiscardBlankRows");
                UpdateFormula();
            }
        }

        internal void RemoveSelectedColumn(ImportColumnItem info)
        {
            ImportColumns.Remove(info);
            OnColumnsChanged();
        }

        ExcelValues _CalcPreview;
        public ExcelValues CalcPreview {
            get {
                return _CalcPreview;
            }
            set {
                _CalcPreview = value;
                RaisePropertyChanged("CalcPreview");
                RaisePropertyChanged("HasPreview");
            }
        }

        string _SearchColumn;
        public string SearchColumn {
            get {
                return _SearchColumn;
            }
            set {
                _SearchColumn = value;
                RaisePropertyChanged("SearchColumn");
                UpdateCalcPreview();
            }
        }

        public bool HasPreview {
            get {
                return CalcPreview != null;
            }
        }

        /// <summary>
        /// Resizes an existing options range to two rows by the column count (at least 1), keeping
        /// its top-left cell. It then rebuilds the formula and marks the column mapping stale.
        /// </summary>
        internal void OnColumnsChanged() {
            Excel.Range r = this._OptionsRange.EvaluatedValue as Excel.Range;
            if (r != null) {
                r = r.Resize[2, Math.Max(1, OptionsWidth)];
                this._OptionsRange = RefEditValue.FromRange(r, this, true, true);
            }

            UpdateFormula();
            ColumnMappingChanged = true;
        }

        /// <summary>
        /// Builds a preview only in columnar mode with a file and a chosen region, never while
        /// loading.
        /// </summary>
        public void UpdateCalcPreview() {
            if (initializing)
                return;
            if (!IsDataColumnar)
                return;
            if (FilePaths.HasFile && !string.IsNullOrEmpty(FilePaths.PreviewFilePath) && _SelectWorkbookRegion != null)
                CalcPreview = new ExcelValues(_SelectWorkbookRegion.EvaluatedValue, this);
        }

        public DelegateCommand<ColumnInfo> AddSelectedColumn { get; private set; }
        public void OnAddSelectedColumn(DelegateCommand<ColumnInfo> command, ColumnInfo info) {
            ImportColumns.Add(new ImportColumnItem(this, info));
            OnColumnsChanged();
        }

        public DelegateCommand ImportAllColumnsCommand { get; private set; }

        void OnImportAllColumnsCommandExecuted(DelegateCommand command) {
            ImportAllColumns();
        }

        /// <summary>
        /// Replaces the column list with a copy of every ColumnInfo that is not of a special type.
        /// </summary>
        void ImportAllColumns() {
            if (!IsDataColumnar)
                return;

            ImportColumns.Clear();
            foreach (ColumnInfo col in ColumnInfos) {
                if (!ImportColumnItem.MatchesSKField(col.MatchType))
                    ImportColumns.Add(new ImportColumnItem(this, col));
            }

            OnColumnsChanged();
        }

        public DelegateCommand DeleteAllImportColumnsCommand { get; private set; }
        void OnDeleteAllImportColumnsCommand(DelegateCommand command) {
            ImportColumns.Clear();

            OnColumnsChanged();
        }

        public DelegateCommand DeleteSelImportColumnsCommand { get; private set; }
        void OnDeleteSelImportColumnsCommand(DelegateCommand command) {
            ImportColumns.RemoveWhere(r => r.IsSelected);
            OnColumnsChanged();
        }

        public DelegateCommand<string> ModifySelectionCommand { get; private set; }
        /// <summary>
        /// Parameter "1" selects all, "0" clears all, and any other integer inverts each item;
        /// non-integer text does nothing.
        /// </summary>
        void OnModifySelectionCommandExecuted(DelegateCommand<string> command, string parameter) {
            int selection;
            if (!int.TryParse(parameter, out selection))
                return;
            foreach (ImportColumnItem item in ImportColumns)
                item.IsSelected = selection == 1 ? true : selection == 0 ? false : !item.IsSelected;
        }

        List<int> GetContinuousImportSelection()
        {
            // ~i is negative for every i from 0 up, so unselected positions drop out. Example:
            // selected {2, 3, 4} gives 4 - 2 + 1 = 3, which is contiguous; {1, 3} gives 3 against
            // a count of 2, so the result is null.
            List<int> continuousSelection = ImportColumns.Select((r, i) => r.IsSelected ? i : ~i).Where(i => i >= 0).ToList();
            if (continuousSelection.Count == 0 || continuousSelection.Last() - continuousSelection.First() + 1 == continuousSelection.Count)
                return continuousSelection;
            return null;
        }

        public DelegateCommand MoveUpCommand { get; private set; }
        void OnMoveUpCommandExecuted(DelegateCommand command) {
            var continuous = GetContinuousImportSelection();
            if (continuous == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
                return;
            }
            if (continuous.Count == 0 || continuous[0] == 0)
                return;
            if (continuous.Count == 1)
                ImportColumns.Move(continuous[0], continuous[0] - 1);
            else
                ImportColumns.Move(continuous[0] - 1, continuous.Last());
            OnColumnsChanged();
        }

        public DelegateCommand MoveDownCommand { get; private set; }
        void OnMoveDownCommandExecuted(DelegateCommand command) {
            var continuous = GetContinuousImportSelection();
            if (continuous == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
                return;
            }
            if (continuous.Count == 0
                || continuous.Last() == ImportColumns.Count - 1)
                return;
            if (continuous.Count == 1)
                ImportColumns.Move(continuous[0], continuous[0] + 1);
            else
                ImportColumns.Move(continuous.Last() + 1, continuous[0]);
            OnColumnsChanged();
        }

        #region Data In Blocks

        private bool _IsDataInBlocks = false;
        /// <summary>
        /// Turning it on replaces the tree with one root block on the current region, or on an
        /// empty reference. Turning it off leaves the tree as it is.
        /// </summary>
        public bool IsDataInBlocks {
            get {
                return _IsDataInBlocks;
            }
            set {
                _IsDataInBlocks = value;
                RaisePropertyChanged("IsDataInBlocks");
                if (_IsDataInBlocks)
                {
                    ParentBlock.Clear();
                    ParentBlock.Add(new Block(this, _SelectWorkbookRegion ?? RefEditValue.Empty(this)));
                }
            }
        }

        public DelegateCommand AddBlockCommand { get; private set; }
        /// <summary>
        /// New children get Index equal to their position, which NextSibling relies on.
        /// </summary>
        void OnAddBlockCommandExecuted(DelegateCommand command) {
            int index = ParentBlock[0].Children.Count;
            ParentBlock[0].Children.Add(new Block(this, RefEditValue.Empty(this)) {
               Parent = ParentBlock[0], Index = index
            });
        }
        public DelegateCommand AddAnchorCommand { get; private set; }
        void OnAddAnchorCommandExecuted(DelegateCommand command) {
            ParentBlock[0].Anchors.Add(new Anchor(this, ParentBlock[0]));
        }

        public ObservableCollection<Block> ParentBlock { get; private set; }

        public bool blockVisible
        {
            get
            {
                return _SelectWorkbookRegion.EvaluatedValue is Excel.Range;
            }
        }

        /// <summary>
        /// Max defaults to Int32.MaxValue, but Block sets its own limits: 0 for the starts and the
        /// gap, and 100 for repetitions.
        /// </summary>
        internal class Interval
        {
            public int Min { get; set; }
            public int Max { get; set; } = Int32.MaxValue;
        }

        public enum Direction
        {
            None,
            Horizontal,
            Vertical
        }

        internal class Block : PropertyChangedNotifier
        {
            public ObservableCollection<Block> Children { get; set; } = new ObservableCollection<Block>();
            private Interval _StartRow = new Interval { Max = 0 };
            private Interval _StartCol = new Interval { Max = 0 };
            public Interval StartRow {
                get
                {
                    return _StartRow;
                }
                set
                {
                    _StartRow = value;
                    RaisePropertyChanged("StartRow");
                }
            }
            public Interval StartCol {
                get { return _StartCol; }
                set {
                    _StartCol = value;
                    RaisePropertyChanged("StartCol");
                }
            }
            public Interval Gap { get; set; } = new Interval { Max = 0 };
            public Interval AllowedRepetitions { get; set; } = new Interval { Max = 100 };
            private string _BlockRegion;
            /// <summary>
            /// Recomputes the start row and column from BlockRange, so BlockRange must be set
            /// before this.
            /// </summary>
            public string BlockRegion
            {
                get
                {
                    return _BlockRegion;
                }
                set
                {
                    _BlockRegion = value;
                    SetStartRowCol();
                    RaisePropertyChanged("StartRow");
                    RaisePropertyChanged("StartCol");
                    RaisePropertyChanged("BlockRegion");
                }
            }

            public RefEditValue BlockRange { get; set; }

            int minHt;
            int minWdth;
            DataFromExcelContext context;

            /// <summary>
            /// Positions are 1-based inside the parent when the parent's start is non-zero; the
            /// root uses sheet positions. Example: a parent starting at row 5 and a child range at
            /// row 7 give StartRow 3. An unresolved range leaves both intervals unchanged.
            /// </summary>
            private void SetStartRowCol()
            {
                Excel.Range r = BlockRange.EvaluatedValue as Excel.Range;
                int startRowReOrg = 0; int startColReOrg = 0;
                if (Parent != null)
                {
                    startRowReOrg = Parent.StartRow.Min;
                    startColReOrg = Parent.StartCol.Min;
                }
                if (r != null)
                {
                    if (startRowReOrg != 0)
                    {
                        StartRow.Min = r.Row - startRowReOrg + 1;
                        StartRow.Max = r.Row - startRowReOrg + 1;
                    }
                    else
                    {
                        StartRow.Min = r.Row;
                        StartRow.Max = r.Row;
                    }
                    if (startColReOrg != 0)
                    {
                        StartCol.Min = r.Column - startColReOrg + 1;
                        StartCol.Max = r.Column - startColReOrg + 1;
                    }
                    else
                    {
                        StartCol.Min = r.Column;
                        StartCol.Max = r.Column;
                    }
                }
            }

            public Block Parent { get; set; }
            /// <summary>
            /// Depends on Index matching the block's position in Parent.Children.
            /// </summary>
            public Block NextSibling
            {
                get
                {
                    if (Parent == null)
                        return null;
                    if (Index + 1 < Parent.Children.Count)
                        return Parent.Children[Index + 1];
                    return null;
                }
            }
            public int Index { get; set; }
            public int Serial { get; set; }

            public DelegateCommand SelectBlockRangeCommand { get; private set; }
            void OnSelectBlockRangeCommandExecuted(DelegateCommand command)
            {
                RefEdit.SelectDataRange(() => RefEditValue.FromFormulaText(BlockRegion, context, true),
                new RefEditWindow.Context("Select range to import", null, RefEditMode.RangeRegionFormula, 0, 0, !string.IsNullOrEmpty(BlockRegion)),
                RefEdit.RequiredRange,
                (selection, hasHeaders) => {
                    if (selection == null)
                        return;
                    string currSheetName;
                    string currRegion;

                    RefEditValue.SheetAndRegion(selection.DisplayText, out currSheetName, out currRegion, out minHt, out minWdth);
                    // BlockRange is set first because the BlockRegion setter reads it.
                    BlockRange = selection;
                    BlockRegion = currRegion;
                }, context.workbook, context.SheetName);
            }

            private Direction _RepeatDir;
            public Direction RepeatDir
            {
                get
                {
                    return _RepeatDir;
                }
                set
                {
                    _RepeatDir = value;
                }
            }

            public IEnumerable<Direction> RepeatDirValues
            {
                get
                {
                    return Enum.GetValues(typeof(Direction)).Cast<Direction>();
                }
            }

            private Direction _ChildStacking = Direction.None;
            public Direction ChildStacking
            {
                get
                {
                    return _ChildStacking;
                }
                set
                {
                    _ChildStacking = value;
                }
            }

            /// <summary>
            /// Clears the state stored in Visited, Repetitions, TotalHeight and TotalWidth.
            /// ResetChildren does this for direct children only, not deeper levels.
            /// </summary>
            public void Reset()
            {
                Visited = false;
                Repetitions = 0;
                TotalHeight = 0;
                TotalWidth = 0;
            }

            public void ResetChildren()
            {
                foreach (Block child in Children)
                {
                    child.Reset();
                }
            }

            public bool Visited { get; set; }
            public int Repetitions { get; set; }
            public int TotalHeight { get; set; }
            public int TotalWidth { get; set; }

            public DelegateCommand AddBlockCommand { get; private set; }
            void OnAddBlockCommandExecuted(DelegateCommand command)
            {
                int index = Children.Count;
                Children.Add(new Block(context, RefEditValue.Empty(context)) { Parent = this, Index = index});
            }
            public DelegateCommand DeleteBlockCommand { get; private set; }
            void OnDeleteBlockCommandExecuted(DelegateCommand command)
            {
                Parent.Children.Remove(this);
            }


            public DelegateCommand AddAnchorCommand { get; private set; }
            void OnAddAnchorCommandExecuted(DelegateCommand command)
            {
                Anchors.Add(new Anchor(context, this));
            }

            public ObservableCollection<Anchor> Anchors { get; set; } = new ObservableCollection<Anchor>();

            /// <summary>
            /// context and BlockRange are assigned before SetStartRowCol, which reads BlockRange
            /// and Parent; Parent is still null here, so the first start values are sheet
            /// positions.
            /// </summary>
            public Block(DataFromExcelContext context, RefEditValue SelectionRange)
            {
                this.context = context;
                BlockRange = SelectionRange;
                SetStartRowCol();
                SelectBlockRangeCommand = new DelegateCommand(OnSelectBlockRangeCommandExecuted);
                AddBlockCommand = new DelegateCommand(OnAddBlockCommandExecuted);
                DeleteBlockCommand = new DelegateCommand(OnDeleteBlockCommandExecuted);
                AddAnchorCommand = new DelegateCommand(OnAddAnchorCommandExecuted);
            }
        }

        public enum AnchorConditionType
        {
            Text,
            Regex,
            Number,
            Blank
        }

        public enum AnchorPos
        {
            Absolute,
            Relative
        }

        /// <summary>
        /// A named condition inside a block. Its position is stored relative to the block, and its
        /// condition type and value are written as one row of the anchor table.
        /// </summary>
        internal class Anchor : PropertyChangedNotifier
        {
            int _RowPos = 0;
            public int RowPos {
                get
                {
                    return _RowPos;
                }
                set
                {
                    _RowPos = value;
                    RaisePropertyChanged("RowPos");
                }
            }
            int _ColPos = 0;
            public int ColPos {
                get
                {
                    return _ColPos;
                }
                set
                {
                    _ColPos = value;
                    RaisePropertyChanged("ColPos");
                }
            }

            RefEditValue _AnchorRange;
            public RefEditValue AnchorRange { get { return _AnchorRange; } set { _AnchorRange = value; RaisePropertyChanged("AnchorRange"); } }
            string _AnchorRegion;

            int minHt;
            int minWdth;

            /// <summary>
            /// Recomputes RowPos and ColPos from AnchorRange, so AnchorRange must be set before
            /// this.
            /// </summary>
            public string AnchorRegion
            {
                get
                {
                    return _AnchorRegion;
                }
                set
                {
                    _AnchorRegion = value;
                    SetRowColPos();
                    RaisePropertyChanged("AnchorRegion");
                }
            }

            public DelegateCommand SelectAnchorRangeCommand { get; private set; }
            void OnSelectAnchorRangeCommandExecuted(DelegateCommand command)
            {
                RefEdit.SelectDataRange(() => RefEditValue.FromFormulaText(AnchorRegion, context, true),
                new RefEditWindow.Context("Select range to import", null, RefEditMode.RangeRegionFormula, 0, 0, !string.IsNullOrEmpty(AnchorRegion)),
                RefEdit.RequiredRange,
                (selection, hasHeaders) => {
                    if (selection == null)
                        return;
                    string currSheetName;
                    string currRegion;

                    RefEditValue.SheetAndRegion(selection.DisplayText, out currSheetName, out currRegion, out minHt, out minWdth);
                    // AnchorRange is set first because the AnchorRegion setter reads it.
                    AnchorRange = selection;
                    AnchorRegion = currRegion;
                }, context.workbook, context.SheetName);
            }

            /// <summary>
            /// The anchor position is relative to the top-left cell of its block's range (the block's
            /// start when it has no range), 1-based. Example: block range at row 3 and anchor row 4
            /// give RowPos 2.
            /// </summary>
            void SetRowColPos()
            {
                Excel.Range r = AnchorRange.EvaluatedValue as Excel.Range;
                if (r != null)
                {
                    Excel.Range br = block.BlockRange?.EvaluatedValue as Excel.Range;
                    RowPos = r.Row - (br != null ? br.Row : block.StartRow.Min) + 1;
                    ColPos = r.Column - (br != null ? br.Column : block.StartCol.Min) + 1 ;
                }
            }

            public bool AnchorVisible
            {
                get
                {
                    return AnchorRange.EvaluatedValue is Excel.Range;
                }
            }

            public AnchorConditionType ConditionType { get; set; }
            public IEnumerable<AnchorConditionType> ConditionTypeValues
            {
                get
                {
                    return Enum.GetValues(typeof(AnchorConditionType)).Cast<AnchorConditionType>();
                }
            }

            /// <summary>
            /// Written as text into the anchor table next to RowPos and ColPos.
            /// </summary>
            public AnchorPos rowPositionType { get; set; }
            public AnchorPos colPositionType { get; set; }

            public IEnumerable<AnchorPos> AnchorPosValues
            {
                get
                {
                    return Enum.GetValues(typeof(AnchorPos)).Cast<AnchorPos>();
                }
            }
            public string ConditionValue { get; set; }
            public string Name { get; set; }
            DataFromExcelContext context;
            Block block;

            /// <summary>
            /// Starts with an empty range, so the positions stay 0 until a range is picked.
            /// </summary>
            public Anchor(DataFromExcelContext context, Block block)
            {
                this.context = context;
                this.block = block;
                AnchorRange = RefEditValue.Empty(context);
                SelectAnchorRangeCommand = new DelegateCommand(OnSelectAnchorRangeCommandExecuted);
                DeleteAnchorCommand = new DelegateCommand(OnDeleteAnchorCommandExecuted);

            }

            public DelegateCommand DeleteAnchorCommand { get; private set; }
            /// <summary>
            /// Removes the anchor from the block it was created for.
            /// </summary>
            void OnDeleteAnchorCommandExecuted(DelegateCommand command)
            {
                block.Anchors.Remove(this);
            }
        }
        #endregion
    }
}
