/*
 * Builds and re-reads the ExportToExcel.SK worksheet formula that an export settings dialog edits.
 * A new formula starts in LoadFromSelection and an existing one is parsed by LoadExistingFormula;
 * both fill one shared state. That state is ColumnInfos, rebuilt by SetDataRange, plus the
 * ExportItems and TemplateCells lists whose items point into ColumnInfos. Related options behave
 * as radio groups: each setter clears its sibling backing fields directly and then raises every
 * affected property. UpdateFormula writes that state back out as a formula text.
 * OnTargetCellSelected and UpdateOptionsRange place the options range next to the formula, and
 * OnAccept writes headers, flags, formats and export formulas into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Globalization;
using ExcelDna.Integration;
using System.Text;
using PrilaNex.AppModel;
using System.Windows;
using System.Text.RegularExpressions;

namespace PrilaNex.net
{
    /// <summary>
    /// Holds every setting of ExportToExcel.SK. UpdateFormula and LoadExistingFormula share these
    /// argument positions: 0 path, 1 replace-existing flag, 2 append reference, 3 gap or
    /// Overwrite/Insert options, 4 data range, 5 PartitionBy.SK, 6 IntoFiles.SK, 7 destination
    /// sheet, 8 IntoTable.SK or UsingTemplate or ApplyOutlining.SK, 9 predecessor range, 10 empty,
    /// 11 password, 12 Headers.SK.
    /// </summary>
    class ExportToExcelContext : ReportFunctionContext
    {
        #region Public Staff

        /// <summary>
        /// Reference read from the file-headers argument of a loaded formula. When it is set,
        /// UpdateFormula writes its formula text instead of the literal FileHeadersValue. OnAccept
        /// then stores 0 or 1 into its first cell, so the referenced cell follows the
        /// FileHasHeaders option.
        /// </summary>
        private RefEditValue headersRange;
        /// <summary>
        /// Each entry pairs a formula template containing @ with a display name and a flag. The
        /// list is static and shared by every context and template cell. Its first entry, SUM, is
        /// the function a new template cell starts with, and "Last" is the one template that uses @
        /// twice.
        /// </summary>
        public static readonly List<ReportFunctionContext.ReportFunction> ReportFunctions = new List<ReportFunctionContext.ReportFunction>
        (
            new ReportFunctionContext.ReportFunction[]
            { 
                new ReportFunctionContext.ReportFunction("SUM(@)", "Sum", true),
                new ReportFunctionContext.ReportFunction("ROWS(@)", "Count", true),
                new ReportFunctionContext.ReportFunction("AVERAGE(@)", "Average", true),
                new ReportFunctionContext.ReportFunction("MAX(@)", "Max", true),
                new ReportFunctionContext.ReportFunction("MIN(@)", "Min", true),
                new ReportFunctionContext.ReportFunction("STDEV.P(@)", "Std Dev", true),
                new ReportFunctionContext.ReportFunction("COUNT(@)", "Count Numbers", true),
                new ReportFunctionContext.ReportFunction("ROWS(RemoveDuplicates.SK(@))", "Count Unique", true),
                new ReportFunctionContext.ReportFunction("JoinText.SK(@,\",\",\")", "All Items", true),
                new ReportFunctionContext.ReportFunction("JoinText.SK(RemoveDuplicates.SK(@),\",\",\")", "Unique Items", true),
                new ReportFunctionContext.ReportFunction("INDEX(@,1)", "First", false),
                new ReportFunctionContext.ReportFunction("INDEX(@,ROWS(@))", "Last", false)
            }
        );

        /// <summary>
        /// One choosable column. Value identifies it: a full address for data columns, a column
        /// number for the int constructor, or a sentinel word. Description is the text shown.
        /// SetColumnDisplayNames matches old and new instances by Value, so two infos with equal
        /// Value count as the same column.
        /// </summary>
        internal class ColumnInfo : DisplayString
        {
            /// <summary>
            /// Sentinel Values that IsCustom and IsRowIndex compare against.
            /// </summary>
            private static string CustomValue = "Custom";
            private static string RowIndexValue = "RowIndex";
            /// <summary>
            /// Shared sentinel instances. SetDataRange appends this same Custom object as the last
            /// entry of ColumnInfos, after the data columns.
            /// </summary>
            public static readonly ColumnInfo Custom = new ColumnInfo(CustomValue, "<Custom>");
            public static readonly ColumnInfo RowIndex = new ColumnInfo(RowIndexValue, "<Row Index>");
            /// <summary>
            /// Keys the info by the column number in invariant culture, so column 3 gives Value
            /// "3". The header text becomes both Description and HeaderCellValue.
            /// </summary>
            public ColumnInfo(int column, string value)
                : base(column.ToString(CultureInfo.InvariantCulture), value)
            {
                Column = column;
                HeaderCellValue = value;
            }
            /// <summary>
            /// Keys the info by the full address of a column's first data cell. With the default
            /// ColIndex and a cell below row 1, the description is the text of the cell above, i.e.
            /// the header. A positive ColIndex, which SetDataRange passes when headers are off, or
            /// a cell in row 1 gives "Column" plus the letter, e.g. "Column C".
            /// </summary>
            public ColumnInfo(Range reference, int ColIndex = 0)
                : base(CalculationHelper.FullAddress(reference), string.Empty)
            {
                this.Reference = reference;
                this.Column = reference.Column;
                if (reference.Row > 1 && ColIndex <= 0)
                    this.Description = CellValueFormatter.CellValueToStr(reference.Offset[-1].Value2);
                else
                    this.Description = "Column " + ReferenceHelpers.ColumnString(reference.Column);
            }

            /// <summary>
            /// Used only for the Custom and RowIndex sentinels, which carry no range.
            /// </summary>
            private ColumnInfo(string value, string description)
                : base(value, description)
            {
            }

            public int Column { get; internal set; }
            public Range Reference { get; private set; }

            public string HeaderCellValue { get; set; }
            /// <summary>
            /// Gives text for use in a formula at the context's reference cell. Sentinels, which
            /// have no range, return their bare Value. A column on the same sheet as the reference
            /// cell returns its A1 address without sheet name; any other column returns the
            /// sheet-qualified full address. Sheets are compared by name only.
            /// </summary>
            public string GetFormulaText(WindowContext context)
            {
                if (this.Reference == null)
                    return this.Value;
                else if (this.Reference.Worksheet.Name == context.ReferenceCell.Worksheet.Name)
                    return this.Reference.Address[Type.Missing, Type.Missing, XlReferenceStyle.xlA1];
                else
                    return CalculationHelper.FullAddress(this.Reference);
            }

            public bool IsCustom { get { return this.Value == CustomValue; } }
            public bool IsRowIndex { get { return this.Value == RowIndexValue; } }
        }
        /// <summary>
        /// One column of the exported table as edited by the user: its source (Info, or CustomValue
        /// for a custom formula), header text, #N/A-to-blank flag, number format and export-column
        /// formula. OnAccept writes these into successive rows of the options range, and
        /// LoadExistingFormula reads them back from there.
        /// </summary>
        internal class ExportColumnItem : PropertyChangedNotifier
        {
            private string _Format;
            public string Header { get; set; }

            /// <summary>
            /// A format not yet in FormatList is added on assignment, so a format read from the
            /// sheet or typed by the user appears among the choices. Both names are raised so the
            /// list and the selection refresh together.
            /// </summary>
            public string Format
            {
                get { return _Format; }
                set
                {
                    _Format = value;
                    if (value != null && !FormatList.Contains(value))
                        FormatList.Add(value);
                    RaisePropertyChanged("Format");
                    RaisePropertyChanged("FormatList");
                }
            }
            /// <summary>
            /// Write-only entry for typed text. Null or empty input is ignored, so clearing the
            /// text box keeps the current Format.
            /// </summary>
            public string NewFormat
            {
                set
                {
                    if (!string.IsNullOrEmpty(value))
                        Format = value;
                }
            }
            private ExportToExcelContext context;
            private RefEditValue _ExportCol;

            public RefEditValue ExportCol
            {
                get { return _ExportCol; }
                set
                {
                    _ExportCol = value;
                    RaisePropertyChanged("ExportCol");
                }
            }
            /// <summary>
            /// Kept as text because it round-trips through a cell of the options range; "TRUE" by
            /// default. HashNA2BlankAsBool interprets it.
            /// </summary>
            public string HashNA2Blank { get; set; } = "TRUE";
            /// <summary>
            /// Per-item choices. The list starts with an empty entry and two date formats and grows
            /// through the Format setter.
            /// </summary>
            public List<string> FormatList { get; set; } = new List<string>() { "", "m/d/yyyy", "d/m/yyyy" };

            /// <summary>
            /// Base constructor that every other overload chains to. It wires the delete command
            /// and gives ExportCol an empty value, so ExportCol starts non-null when OnAccept reads
            /// its FormulaText.
            /// </summary>
            public ExportColumnItem(ExportToExcelContext context)
            {
                this.DeleteItem = new DelegateCommand(this.OnDeleteItemCommandExecuted);
                this.context = context;
                this._ExportCol = RefEditValue.Empty(context);
            }

            /// <summary>
            /// Column-backed item; header and description both start as the column's description.
            /// </summary>
            public ExportColumnItem(ExportToExcelContext context, ColumnInfo info)
                : this(context)
            {
                Info = info;
                this.Description = info.Description;
                this.Header = info.Description;
            }

            /// <summary>
            /// The name goes straight into the backing field, so no change notification fires
            /// during construction. The header still comes from the column.
            /// </summary>
            public ExportColumnItem(ExportToExcelContext context, ColumnInfo info, string name)
                : this(context)
            {
                Info = info;
                this._Description = name;
                this.Header = info.Description;
            }

            /// <summary>
            /// Custom item: Info is the shared Custom sentinel, and customValue is parsed as
            /// formula text into CustomValue. LoadExistingFormula uses this overload for report
            /// arguments outside the data range and names them "Custom1", "Custom2" and so on.
            /// </summary>
            public ExportColumnItem(ExportToExcelContext context, string customValue, string name)
                : this(context)
            {
                this.Info = ColumnInfo.Custom;
                this.CustomValue = RefEditValue.FromFormulaText(customValue, context, true);
                this._Description = name;
                this.Header = name;
            }

            /// <summary>
            /// Writes only on a real change and normalises the text to "TRUE" or "FALSE". For
            /// example, the text "" already reads as true, so setting true leaves "" unchanged and
            /// raises nothing.
            /// </summary>
            public bool HashNA2BlankAsBool
            {
                get { return this.AsBool(HashNA2Blank); }
                set
                {
                    if (this.AsBool(this.HashNA2Blank) != value)
                    {
                        if (value)
                            this.HashNA2Blank = "TRUE";
                        else
                            this.HashNA2Blank = "FALSE";
                        this.RaisePropertyChanged("HashNA2BlankAsBool");
                    }
                }
            }
            /// <summary>
            /// Text that bool.TryParse accepts (case-insensitive "true" or "false") gives that
            /// value. Null or empty gives true, matching the default. Any other text, such as "1"
            /// or "yes", gives false.
            /// </summary>
            private bool AsBool(string val)
            {
                bool res;
                if (bool.TryParse(val, out res))
                    return res;
                else if (string.IsNullOrEmpty(val))
                    return true;
                else
                    return false;
            }
            public ColumnInfo Info { get; private set; }

            /// <summary>
            /// Same list object as the context's ColumnInfos, which SetDataRange clears and refills
            /// in place rather than replacing.
            /// </summary>
            public List<ColumnInfo> InfosList { get { return this.context.ColumnInfos; } }

            public bool IsCustom { get { return this.Info.IsCustom; } }

            private RefEditValue _CustomValue;
            public RefEditValue CustomValue
            {
                get { return _CustomValue; }
                set
                {
                    _CustomValue = value;
                    RaisePropertyChanged("CustomValue");
                }
            }
            private string _Description;
            /// <summary>
            /// Falls back to the column's description until a name is set. SetColumnDisplayNames
            /// overwrites it with the new description after the headers option changes.
            /// </summary>
            public string Description
            {
                get
                {
                    if (this._Description == null)
                        return Info.Description;
                    else
                        return this._Description;
                }
                set
                {
                    this._Description = value;
                    this.RaisePropertyChanged("Description");
                }
            }

            public DelegateCommand DeleteItem { get; private set; }
            /// <summary>
            /// Removes the item through the context so the options range is resized as well.
            /// </summary>
            private void OnDeleteItemCommandExecuted(DelegateCommand command)
            {
                context.RemoveSelectedColumn(this);
            }

            private bool _IsSelected;
            public bool IsSelected
            {
                get { return _IsSelected; }
                set
                {
                    _IsSelected = value;
                    this.RaisePropertyChanged("IsSelected");
                }
            }
        }
        public ObservableCollection<ExportColumnItem> ExportItems { get; private set; } = new ObservableCollection<ExportColumnItem>();

        /// <summary>
        /// A header or footer cell of the options range that receives a summary formula: either a
        /// ReportFunction applied to a data column, or a custom formula. UpdateFormula emits each
        /// cell into TemplateCells.SK and, at the same position, its formula into a Report.SK.
        /// ProcessTemplateCells rebuilds items from that pair.
        /// </summary>
        internal class TemplateCellItem : PropertyChangedNotifier
        {
            /// <summary>
            /// New cells start with the first entry of ReportFunctions.
            /// </summary>
            private ReportFunctionContext.ReportFunction _Function = ReportFunctions[0];
            private ExportToExcelContext context;

            /// <summary>
            /// Info is assigned through its setter here, so its notifications fire. The other
            /// constructors chain to this one and then overwrite the backing fields directly
            /// without notifying.
            /// </summary>
            public TemplateCellItem(ExportToExcelContext context)
            {
                this.DeleteItem = new DelegateCommand(this.OnDeleteItemCommandExecuted);
                this.context = context;
                this.Cell = RefEditValue.Empty(this.context);
                this.Info = InfosList[0];
            }
            public TemplateCellItem(ExportToExcelContext context, ColumnInfo info, ReportFunction function)
                : this(context)
            {
                this._Info = info;
                this._Function = function;
            }
            public TemplateCellItem(ExportToExcelContext context, RefEditValue cell, ColumnInfo info, ReportFunction function)
                : this(context)
            {
                this._Info = info;
                this._Function = function;
                this._Cell = cell;
            }
            /// <summary>
            /// Used for loaded cells whose formula is not a recognised function of a data column;
            /// the raw formula becomes CustomValue.
            /// </summary>
            public TemplateCellItem(ExportToExcelContext context, string customValue)
                : this(context)
            {
                this._Info = ColumnInfo.Custom;
                this.CustomValue = RefEditValue.FromFormulaText(customValue, context, true);
            }
            public TemplateCellItem(ExportToExcelContext context, RefEditValue cell, string customValue)
                : this(context)
            {
                this._Info = ColumnInfo.Custom;
                this.CustomValue = RefEditValue.FromFormulaText(customValue, context, true);
                this._Cell = cell;
            }

            private RefEditValue _Cell;
            public RefEditValue Cell
            {
                get { return _Cell; }
                set
                {
                    _Cell = value;
                    RaisePropertyChanged("Cell");
                }
            }
            public List<ReportFunctionContext.ReportFunction> FunctionsList { get { return ExportToExcelContext.ReportFunctions; } }

            private ColumnInfo _Info;
            /// <summary>
            /// Switching to Custom seeds CustomValue with the formula the current function and
            /// column produce. That text is computed before _Info changes, so the user starts
            /// editing the equivalent formula rather than an empty one.
            /// </summary>
            public ColumnInfo Info
            {
                get { return _Info; }
                set
                {
                    if (value.IsCustom)
                        CustomValue = RefEditValue.FromFormulaText(GetFormulaText(), context, true);
                    _Info = value;
                    RaisePropertyChanged("IsCustom");
                    RaisePropertyChanged("Info");
                }
            }
            public List<ColumnInfo> InfosList { get { return this.context.ColumnInfos; } }
            public ReportFunctionContext.ReportFunction Function
            {
                get { return _Function; }
                set
                {
                    _Function = value;
                    RaisePropertyChanged("Function");
                }
            }
            public bool IsCustom { get { return this.Info != null && this.Info.IsCustom; } }

            private RefEditValue _CustomValue;
            /// <summary>
            /// When the edited value carries a ColumnInfo as its selected item, that info replaces
            /// Info. This turns a pick from the column list back into a function-based cell.
            /// </summary>
            public RefEditValue CustomValue
            {
                get { return _CustomValue; }
                set
                {
                    _CustomValue = value;
                    if (_CustomValue != null && _CustomValue.SelectedItem as ExportToExcelContext.ColumnInfo != null)
                        this.Info = _CustomValue.SelectedItem as ExportToExcelContext.ColumnInfo;
                    RaisePropertyChanged("CustomValue");
                }
            }
            /// <summary>
            /// A function cell builds its formula from the chosen function and column. A custom
            /// cell returns the edited text as it is.
            /// </summary>
            internal string GetFormulaText()
            {
                if (!this.IsCustom)
                    return Function.ToFormula(Info, context);
                else
                    return CustomValue.FormulaText;
            }
            /// <summary>
            /// Only raises FunctionsList, so bound lists re-read the shared static function list.
            /// </summary>
            internal void Refresh()
            {
                this.RaisePropertyChanged("FunctionsList");
            }
            private bool _IsSelected;
            public bool IsSelected
            {
                get { return _IsSelected; }
                set
                {
                    _IsSelected = value;
                    this.RaisePropertyChanged("IsSelected");
                }
            }

            public DelegateCommand DeleteItem { get; private set; }
            private void OnDeleteItemCommandExecuted(DelegateCommand command)
            {
                context.RemoveSelectedCell(this);
            }
        }
        public ObservableCollection<TemplateCellItem> TemplateCells { get; private set; } = new ObservableCollection<TemplateCellItem>();
        public ExportToExcelContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false, object additionalParameter = null) : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }
        /// <summary>
        /// One entry per data-range column, left to right, then the Custom sentinel last.
        /// SetDataRange rebuilds it, and every item's InfosList shares it.
        /// </summary>
        public List<ColumnInfo> ColumnInfos { get; private set; }
        /// <summary>
        /// Filled while loading. For each non-zero report argument it holds that argument's column
        /// offset inside the data range, or -1 when the argument is not a range or lies outside the
        /// range. The options loop reads it by options-column index.
        /// </summary>
        public List<int> ExportedColumns { get; set; } = new List<int>();
        public bool IsDirectSelect = true;
        /// <summary>
        /// When true, OnAccept writes the label cells beside the options range and GetResultSize
        /// reserves room for them. Loading an existing formula clears it; UpdateOptionsRange sets
        /// it again when it creates a new options range.
        /// </summary>
        private bool writeColumnSpecLabel = true;
        /// <summary>
        /// When true, OnAccept also writes the Format and Export Column rows. It is set for a new
        /// formula, for a loaded options range taller than headerRows + 2 + footerRows, and when
        /// UpdateOptionsRange creates a range.
        /// </summary>
        private bool writeFormatsAndExportCols;
        private string optionsArrayStr = string.Empty;

        public FilePathsArgument FilePath { get; private set; }

        /// <summary>
        /// 0 when headers are on, 1 otherwise; the same encoding as FileHeadersValue.
        /// </summary>
        public int HeadersValue {  get { return this._IsHeadersChecked ? 0 : 1; } }

        public bool IsCustomPartition { get { return this.PartitionBy != null && this.PartitionBy.IsCustom; } }

        private ColumnInfo _PartitionBy;
        /// <summary>
        /// Choosing Custom seeds the custom text from the previous partition's formula text (its
        /// address), or an empty value when there was none. Null is accepted and means no
        /// partition.
        /// </summary>
        public ColumnInfo PartitionBy
        {
            get { return this._PartitionBy; }
            set
            {
                if (value != null && value.IsCustom)
                    this.CustomPartitionByValue = RefEditValue.FromFormulaText(_PartitionBy?.GetFormulaText(this), this, true) ?? RefEditValue.Empty(this);
                this._PartitionBy = value;
                RaisePropertyChanged("PartitionBy");
                RaisePropertyChanged("IsCustomPartition");
            }
        }

        private RefEditValue _CustomPartitionByValue;
        /// <summary>
        /// When the edited value carries a selected item, the matching ColumnInfo becomes
        /// PartitionBy. With no match the index is -1, ElementAtOrDefault returns null, and the
        /// partition is cleared.
        /// </summary>
        public RefEditValue CustomPartitionByValue
        {
            get { return _CustomPartitionByValue; }
            set
            {
                _CustomPartitionByValue = value;
                if (value.SelectedItem != null)
                {
                    var index = this.ColumnInfos.IndexOf(xcx => value.SelectedItem.Equals(xcx));
                    this.PartitionBy = this.ColumnInfos.ElementAtOrDefault(index);
                }
                RaisePropertyChanged("CustomPartitionByValue");
            }
        }
        private UsingTemplateData _UsingTemplateElement;
        public UsingTemplateData UsingTemplateElement
        {
            get { return _UsingTemplateElement; }
            set
            {
                _UsingTemplateElement = value;
                RaisePropertyChanged("UsingTemplateElement");
            }
        }
        private RepeatData _RepeatElement;
        public RepeatData RepeatElement
        {
            get { return _RepeatElement; }
            set
            {
                _RepeatElement = value;
                RaisePropertyChanged("RepeatElement");
            }
        }
        private bool _ShowTemplate;
        public bool ShowTemplate
        {
            get { return _ShowTemplate; }
            set
            {
                _ShowTemplate = value;
                RaisePropertyChanged("ShowTemplate");
            }
        }
        private UsingTemplateFormula _UsingTemplateFormulaElement;
        public UsingTemplateFormula UsingTemplateFormulaElement
        {
            get { return _UsingTemplateFormulaElement; }
            private set
            {
                _UsingTemplateFormulaElement = value;
                RaisePropertyChanged("UsingTemplateFormulaElement");
            }
        }

        /// <summary>
        /// Template cells are offered only in table mode once the options range evaluates to a
        /// range; template mode always hides them.
        /// </summary>
        public bool IsTemplateCellsVisible
        {
            get
            {
                if (this._IsUsingTemplate)
                    return false;
                else if (this.IsIntoTable && this._OptionsRange != null && this._OptionsRange.EvaluatedValue as Range != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Width of the options range: one column per export item.
        /// </summary>
        private int OptionsWidth { get { return this.ExportItems.Count(); } }
        public string DataRangeTitle { get { return "Select data to export"; } }

        public string PartitionByTitle { get { return "Select the PartitionBy info"; } }

        public string IntoFilesTitle { get { return "Enter the INTOFILES argument"; } }

        /// <summary>
        /// Resets commands and settings before a load, writing backing fields so no setter cascades
        /// run while the object is half built. With resetIntoFiles false, the default that both
        /// callers here use, the column and header lists are recreated. resetPartitionBy puts the
        /// partition back to Custom with an empty value.
        /// </summary>
        private void Initialize(bool resetIntoFiles = false, bool resetPartitionBy = true)
        {
            this.AddSelectedColumn = new DelegateCommand<ColumnInfo>(this.OnAddSelectedColumn);
            this.ExportAllColumnsCommand = new DelegateCommand(this.OnExportAllColumnsCommandExecuted);
            this.DeleteAllExportColumnsCommand = new DelegateCommand(this.OnDeleteAllExportColumnsCommand);
            this.DeleteSelExportColumnsCommand = new DelegateCommand(this.OnDeleteSelExportColumnsCommand);
            this.ModifySelectionCommand = new DelegateCommand<string>(this.OnModifySelectionCommandExecuted);
            this.MoveUpCommand = new DelegateCommand(this.OnMoveUpCommandExecuted);
            this.MoveDownCommand = new DelegateCommand(this.OnMoveDownCommandExecuted);
            this.AddTemplateCell = new DelegateCommand(this.OnAddTemplateCell);
            this.DeleteAllTemplateCellsCommand = new DelegateCommand(this.OnDeleteAllTemplateCellsCommand);
            this.DeleteSelTemplateCellsCommand = new DelegateCommand(this.OnDeleteSelTemplateCellsCommand);
            this.ModifyTemplateCellsSelectionCommand = new DelegateCommand<string>(this.OnModifyTemplateCellsSelectionCommand);
            this.ChangeFunctionCommand = new DelegateCommand<ReportFunction>(this.OnChangeFunctionCommandExecuted);
            if (resetIntoFiles == false)
            {
                ColumnInfos = new List<ColumnInfo>();
                selectedHeaders = new List<string>();
                InitialHeaders = new List<string>();
            }
            if (resetPartitionBy)
            {
                this._PartitionBy = ColumnInfo.Custom;
                this._CustomPartitionByValue = RefEditValue.Empty(this);
            }            
            this._IntoFiles = RefEditValue.Empty(this);
            this.PredecessorRange = RefEditValue.Empty(this);
            this._DestinationSheetName = RefEditValue.Empty(this);
            this._Password = RefEditValue.Empty(this);
            this._ShowTemplate = true;
            this._IsHeadersChecked = false;
            this._Insert = false;
            this._NewRows = true;
            this._NewColumns = false;
            // Gap fields start at "0", the same value their setters substitute for empty input.
            this._TopGap = this._LeftGap = this._CrossPostGap = "0";
        }

        /// <summary>
        /// Builds the path argument with filters for .xlsx, .xls and all files and passes the
        /// current MultipleFiles flag. Both load paths call it right after Initialize, before
        /// anything reads FilePath.
        /// </summary>
        private void InitializePath()
        {
            this.FilePath = new FilePathsArgument(this, () => { }, "Excel Files (.xlsx)|*.xlsx|Excel 97-2003 Files (.xls)|*.xls|All Files (*.*)|*.*", true, false, this.MultipleFiles);
        }
        /// <summary>
        /// Backing fields of the radio-group settings; each group's setters clear the sibling
        /// fields directly. The defaults are one sheet, replace sheet, replace existing and #N/A to
        /// blank.
        /// </summary>
        private bool _SingleSheet = true;
        private bool _MultipleSheets;
        private bool _MultipleFiles;
        private bool _ReplaceSheet = true;
        private bool _AppendRight;
        private bool _AppendBottom;
        private string _AppendReference;
        private string _Gap;
        private bool _Insert;
        private bool _NewRows;
        private bool _NewColumns;
        private string _TopGap;
        private string _LeftGap;
        private string _CrossPostGap;
        private bool _Overwrite;
        private bool _IsAsGroupingModify;
        private bool _OverwriteValues;
        private bool _OverwriteFormulas;
        private bool _SkipBlanks;
        private bool _SkipNAs;
        private bool _NAsToBlank = true;
        private bool _ContentFormats;
        private bool _Borders;
        private bool _NumberFormats;
        private RefEditValue _DestinationSheetName;
        private RefEditValue _Password;
        private bool _ReplaceExisting = true;        
        private bool _ModifyExisting;
        private RefEditValue _PredecessorRange;

        /// <summary>
        /// Sets up a new formula from the user's selection. The order matters: Initialize and
        /// InitializePath run first, then the data-range picker, then SetDataRange. SetDataRange
        /// fills ColumnInfos and exports every column, and only after that can PartitionBy take the
        /// first column from the list.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            this.initializing = true;
            this.Initialize();
            this.InitializePath();

            this._FileHasHeaders = true;
            Microsoft.Office.Interop.Excel.Application application = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            this._OptionsRange = RefEditValue.Empty(this);
            // An empty selection (CountA of 0) opens the range picker blank; otherwise the picker
            // starts on the selection. The picker also reports whether the range has headers.
            if (application.WorksheetFunction.CountA(selection) == 0)
                this._DataRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(this.DataRangeTitle, "Export To Excel", RefEditMode.AnyRange), RefEdit.RequiredRange, out this._IsHeadersChecked);
            else
                this._DataRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this), new RefEditWindow.Context(this.DataRangeTitle, "Export To Excel", RefEditMode.AnyRange), RefEdit.RequiredRange, out this._IsHeadersChecked);
            // The header choice picks the table mode: with headers the export is IntoTable,
            // without them no specification.
            this._IsIntoTable = this._IsHeadersChecked;
            this._IsNoSpecification = !this._IsIntoTable;
            this._IsUsingTemplate = false;
            this._UsingTemplateFormulaElement = new UsingTemplateFormula(this, this._DataRange, _IsHeadersChecked);
            this._UsingTemplateElement = this._UsingTemplateFormulaElement.UsingTemplateDataElement;

            var dataRange = this.DataRange.EvaluatedValue as Range;
            this.SetDataRange(dataRange, true);
            // First entry of ColumnInfos, which SetDataRange has just filled with the data columns
            // ahead of Custom.
            this.PartitionBy = this.ColumnInfos.FirstOrDefault() ?? ColumnInfo.Custom;


            // If the selection cannot be read as a file path, the browse button is shown instead.
            if (!this.FilePath.InterpretRangeAsPath(selection, WriteLabel: true))
            {
                this.FilePath.ShowBrowse = true;
            }

            this.GetHeaders(getInitial: true);
            this.UpdateColumnSpec();
            this.initializing = false;
            // Set after loading so that OnAccept writes all four option rows for a new formula.
            this.writeFormatsAndExportCols = true;
        }
        /// <summary>
        /// Rebuilds state from an existing formula. Argument positions default to the plain
        /// ExportToExcel.SK layout, and a Report.SK at argument 2 switches to an alternate layout.
        /// Argument 8 then decides the table mode. The code then reads, in order, options, columns,
        /// export items from the options range, partition, files, sheet, password and mode flags.
        /// The template element and headers come last.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            this.initializing = true;
            this.Initialize();
            this.InitializePath();

            this._OptionsRange = RefEditValue.Empty(this);

            // Positions in the default layout: headersIndex locates the data-range argument,
            // optionsIndex the predecessor range, and predecessorRangeIndex the append reference.
            int sourcePathIndex = 0;
            int headersIndex = 4;
            int replaceSheetIndex = 1;
            int optionsIndex = 9;
            int predecessorRangeIndex = 2;
            int gapIndex = 3;
            // True for the default layout, whose arguments 2, 3 and 7 hold the append reference,
            // the gap options and the sheet name. The Report.SK layout skips the append and gap
            // parsing.
            bool dropOptions = true;
            // Header and footer rows default to 1 and 0 when the formula has no IntoTable.SK or
            // leaves those arguments empty.
            double? headerRows = 1, footerRows = 0;
            double? fileHeadersValue = null;
            double? value;
            string functionName;
            LoadFormulaHelper tempCellsLoader = null, reportLoader = null, headerRangeLoader = null;
            this._IsUsingTemplate = false;
            bool applyOutlining = false;

            // Alternate layout with Report.SK at argument 2: path at 1, data range at 0,
            // file-headers value at 3, options range at 4. The replace flag is read from 8 only
            // when there are more than 8 arguments, and the predecessor range from 9 only when
            // there are more than 10.
            if (loader.GetFunctionArgument(2, out functionName) && functionName == "Report.SK")
            {
                sourcePathIndex = 1;
                replaceSheetIndex = loader.Arguments.Count() > 8 ? 8 : -1;
                optionsIndex = loader.Arguments.Count() > 10 ? 9 : -1;
                headersIndex = 0;
                dropOptions = false;
                fileHeadersValue = loader.GetScalarArgumentValue(3, out this.headersRange, typeof(double), false) as double?;
                reportLoader = loader.GetArgumentLoader(2);
                loader.GetRangeArgument(4, out this._OptionsRange);
                this._IsIntoTable = true;
            }
            else if (loader.GetFunctionArgument(8, out functionName))
            {
                // Table mode. Its own argument list is read through a nested loader for argument
                // 8.
                if ( functionName == "IntoTable.SK")
                {
                    this._IsIntoTable = true;

                    // IntoTable.SK argument layout: 0 report, 1 file-headers value, 2 options
                    // range, 3 header rows, 4 footer rows, 5 TemplateCells.SK, 6 Report.SK of the
                    // template cells' formulas.
                    var intoTableLoader = loader.GetArgumentLoader(8);
                    fileHeadersValue = intoTableLoader.GetScalarArgumentValue(1, out this.headersRange, typeof(double), false) as double?;
                    if (intoTableLoader.GetFunctionArgument(0, out functionName) && functionName == "Report.SK")
                    {
                        reportLoader = intoTableLoader.GetArgumentLoader(0);
                    }
                    intoTableLoader.GetRangeArgument(2, out this._OptionsRange);
                    // An empty or non-numeric header or footer argument falls back to 1 or 0.
                    value = intoTableLoader.GetScalarArgumentValue(3, out RefEditValue hrRange, typeof(double), false) as double?;
                    headerRows = value.HasValue ? value : 1;
                    value = intoTableLoader.GetScalarArgumentValue(4, out RefEditValue frRange, typeof(double), false) as double?;
                    footerRows = value.HasValue ? value : 0;

                    // Template cells are rebuilt only when both TemplateCells.SK and its matching
                    // Report.SK are present.
                    if (intoTableLoader.GetFunctionArgument(5, out functionName) && functionName == "TemplateCells.SK")
                    {
                        tempCellsLoader = intoTableLoader.GetArgumentLoader(5);
                    }
                    if (intoTableLoader.GetFunctionArgument(6, out functionName) && functionName == "Report.SK")
                    {
                        headerRangeLoader = intoTableLoader.GetArgumentLoader(6);
                    }
                }
                else if (functionName == "UsingTemplate.SK")
                {
                    // Only the flag is set here; the UsingTemplate argument itself is parsed near
                    // the end, once the data range is known.
                    this._IsUsingTemplate = true;
                    this.ShowTemplate = true;
                }
                else if (functionName == "ApplyOutlining.SK")
                {
                    // Applied later, once ReplaceExisting has been read from the formula.
                    applyOutlining = true;
                }
            }
            // A formula with neither IntoTable.SK nor UsingTemplate.SK is a plain export.
            if (!_IsIntoTable && !_IsUsingTemplate)
            {
                _IsNoSpecification = true;
            }
            // The counts as loaded are kept unclamped. UpdateOptionsRange measures later edits
            // against them, and their being non-null marks that a formula was loaded. Only the
            // editable text fields are clamped at 0.
            this.existingHeaderRows = headerRows.Value;
            this.existingFooterRows = footerRows.Value;
            this._HeaderRows = Math.Max(0, headerRows.Value).ToString(CultureInfo.InvariantCulture);
            this._FooterRows = Math.Max(0, footerRows.Value).ToString(CultureInfo.InvariantCulture);

            FilePath.Load(loader, sourcePathIndex);



            // Without a data-range argument, nothing further is loaded and the remaining fields
            // keep their Initialize values.
            if (!loader.GetRangeArgument(headersIndex, out this._DataRange)) return;
            var hadHeaders = loader.Headers;
            // Headers.SK(1) in the formula turns on the headers option.
            if (hadHeaders != null && hadHeaders.Contains(1))
                this._IsHeadersChecked = true;
            // Replace-sheet is the default; the gap and append-reference parsing below switches to
            // another mode when the formula holds one.
            this.ReplaceSheet = true;
            if (dropOptions)
            {
                // Argument 3 has three forms. A number is a plain gap. "Insert t l c" sets insert
                // mode and the top, left and cross gaps, e.g. "Insert 2 0 1". Any other text is an
                // Overwrite option list.
                var gap = loader.GetScalarArgumentValue(gapIndex, out RefEditValue g, typeof(string), false) as string;
                if (gap != null)
                {
                    if (double.TryParse(gap, out double val))
                    {
                        _Gap = gap;
                    }
                    else if (gap.StartsWith("Insert "))
                    {
                        this.Insert = true;
                        string[] gapValues = gap.Split(' ');
                        if (gapValues.Length > 1)
                        {
                            try
                            {
                                // Each gap token is parsed as a double and truncated, so "2.7"
                                // gives 2. A token that fails to parse leaves that gap at "0" from
                                // Initialize.
                                int v = (int)double.Parse(gapValues[1]);
                                _TopGap = v.ToString();
                            }
                            catch { }
                        }
                        if (gapValues.Length > 2)
                        {
                            try
                            {
                                int v = (int)double.Parse(gapValues[2]);
                                this._LeftGap = v.ToString();
                            }
                            catch { }
                        }
                        if (gapValues.Length > 3)
                        {
                            try
                            {
                                int v = (int)double.Parse(gapValues[3]);
                                this._CrossPostGap = v.ToString();
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Overwrite options are compared without case. A list of one token, such
                        // as the bare word "Overwrite", means values, all three format kinds and
                        // #N/A to blank. Otherwise each flag follows its own token, and "Formats"
                        // turns on all three format kinds.
                        this.Overwrite = true;
                        HashSet<string> overwriteOptions = new HashSet<string>(gap.Split(' '), StringComparer.InvariantCultureIgnoreCase);
                        if (overwriteOptions.Count <= 1)
                        {
                            this.OverwriteValues = true;
                            this.ContentFormats = this.Borders = this.NumberFormats = true;
                            this.NAsToBlank = true;
                        }
                        else
                        {
                            this.OverwriteValues = overwriteOptions.Contains("Values");
                            this.OverwriteFormulas = overwriteOptions.Contains("Formulas");

                            this.NumberFormats = overwriteOptions.Contains("NumberFormats");
                            this.ContentFormats = overwriteOptions.Contains("ContentFormats");
                            this.Borders = overwriteOptions.Contains("Borders");
                            if (overwriteOptions.Contains("Formats"))
                                this.ContentFormats = this.Borders = this.NumberFormats = true;

                            this.SkipBlanks = overwriteOptions.Contains("SkipBlanks");
                            this.SkipNAs = overwriteOptions.Contains("SkipNAs");
                            this.NAsToBlank = overwriteOptions.Contains("NAsToBlanks");
                        }
                    }
                }

                // The shape of argument 2 picks the mode. A column range like "A:C" gives new
                // columns when inserting, else append at bottom. A row range like "1:3" gives new
                // rows when inserting, else append right. A single cell like "$B$2" gives
                // overwrite, and anything else is dropped to empty. The patterns need upper-case
                // letters, so "a:c" is dropped.
                AppendReference = loader.GetScalarArgumentValue(predecessorRangeIndex, out _, typeof(string), false) as string;
                if (!string.IsNullOrEmpty(AppendReference))
                {
                    Regex rxCols = new Regex(@"^[A-Z]+:[A-Z]+$");
                    Regex rxRows = new Regex(@"^[0-9]+:[0-9]+$");
                    Regex rxRefs = new Regex(@"^\$?[A-Z]+\$?\d+$");
                    if (rxCols.IsMatch(AppendReference))
                        if (_Insert)
                            this.NewColumns = true;
                        else
                            this.AppendBottom = true;
                    else if (rxRows.IsMatch(AppendReference))
                        if (_Insert)
                            this.NewRows = true;
                        else
                            this.AppendRight = true;
                    else if (rxRefs.IsMatch(AppendReference))
                    {
                        this.Overwrite = true;
                    }
                    else
                        this.AppendReference = "";
                }
            }
            // A file-headers value of 0 means the file has headers; any other number, or no value,
            // means it has none.
            if (fileHeadersValue.HasValue)
            {
                if ((int)fileHeadersValue == 0)
                    this._FileHasHeaders = true;
                else
                    this._FileHasHeaders = false;
            }
            else this._FileHasHeaders = false;

            // The data range's columns become ColumnInfos without touching the export items, which
            // are rebuilt from the options range below.
            var wID = this.DataRange.EvaluatedValue as Range;
            var headInd = wID.Column;
            SetDataRange(wID, false);

            // Template cells need the options range and the header and footer counts, which are
            // read above.
            if (tempCellsLoader != null && headerRangeLoader != null)
            {
                this.ProcessTemplateCells(tempCellsLoader, headerRangeLoader);
            }
            if (reportLoader != null)
            {
                // Each report argument is one exported column. Zero pointers add no entry to
                // ExportedColumns or selectedHeaders.
                foreach (var item in reportLoader.Arguments)
                {
                    if (item != IntPtr.Zero)
                    {
                        var formula = WindowContext.Handler._formulaNodeFormula(item);
                        var r = RefEditValue.FromFormulaText(formula, this).EvaluatedValue as Range;
                        if (r != null)
                        {
                            // With headers on and the column below row 1, the header is the text
                            // above its first cell. Otherwise it is the column's 1-based position
                            // in the data range: data starting in column C and an argument in
                            // column E give 5 − 3 + 1 = "3".
                            if (this.IsHeadersChecked)
                            {
                                if (r.Row > 1)
                                {
                                    r = r.Resize[1, 1].Offset[-1, 0];
#pragma warning disable CS0618
                                    this.selectedHeaders.Add(CellValueFormatter.CellValueToStr(r.Value2));

                                }
                                else
                                {
#pragma warning disable CS0618
                                    this.selectedHeaders.Add(CellValueFormatter.CellValueToStr((double)r.Resize[1, 1].Column - headInd + 1));
                                }
                            }
                            else
                            {
#pragma warning disable CS0618
                                this.selectedHeaders.Add(CellValueFormatter.CellValueToStr((double)r.Resize[1, 1].Column - headInd + 1));

                            }
                            // Offsets from the data range's top-left corner; with headers on,
                            // rowInd is one higher. A range on another sheet, or one outside the
                            // data columns or rows, becomes -1, i.e. a custom column. Example:
                            // data C2:E10 and argument D2:D10 give colInd 1 and rowInd 0.
                            int colInd = r.Column - wID.Column;
                            int rowInd = r.Row - wID.Row + (this.IsHeadersChecked ? 1 : 0);
                            if (r.Worksheet.Name != wID.Worksheet.Name ||
                                colInd < 0 || rowInd < 0 ||
                                colInd >= wID.Columns.Count || rowInd > wID.Rows.Count)
                            {
                                this.ExportedColumns.Add(-1);
                            }
                            else
                                this.ExportedColumns.Add(colInd);
                        }
                        else this.ExportedColumns.Add(-1);
                    }
                }
            }

            // An options range that does not evaluate to a range leaves existingOptionsRange null,
            // and no export items are rebuilt.
            if (_OptionsRange != null)
                this.existingOptionsRange = _OptionsRange.EvaluatedValue as Range;
            if (this.existingOptionsRange != null)
            {
                // More rows than header + 2 + footer means the format and export-column rows
                // exist, so OnAccept writes them back. With 1 header and no footer rows, a 4-row
                // range passes because 4 > 3.
                var cols = this.existingOptionsRange.Columns.Count;
                var rows = this.existingOptionsRange.Rows.Count;
                if (rows > headerRows + 2 + footerRows)
                    this.writeFormatsAndExportCols = true;
                // Value2 of a single cell is a scalar rather than an array. It is wrapped in a
                // 1-based 2×1 array so the indexing below works the same way.
                object optionsValue = this.existingOptionsRange.Value2;
                var arr = optionsValue as object[,];
                if (arr == null)
                {
                    arr = (object[,])Array.CreateInstance(typeof(object), new[] { 2, 1 }, new[] { 1, 1 });
                    arr[1, 1] = optionsValue;
                }

                // Numbers custom columns "Custom1", "Custom2" and so on, in the order they appear.
                int ei = 1;
                for (int i = 0; i < cols; i++)
                {
                    ExportColumnItem eci;
                    // -1 marks a custom column whose formula comes from the report argument at the
                    // same position; a missing argument skips that column.
                    if (ExportedColumns[i] == -1)
                    {
                        IntPtr p = reportLoader.Arguments.ElementAtOrDefault(i);
                        if (p == IntPtr.Zero) continue;
                        var formula = WindowContext.Handler._formulaNodeFormula(p);
                        var name = "Custom" + ei.ToString(CultureInfo.InvariantCulture);
                        eci = new ExportColumnItem(this, formula, name);
                        ei++;
                    }
                    else
                    {
                        eci = new ExportColumnItem(this, this.ColumnInfos[ExportedColumns[i]]);
                    }
                    // Options row layout, 1-based: row headerRows holds the column header (with no
                    // header rows, the row above the range), headerRows+1 the #N/A-to-blank flag,
                    // headerRows+2 the format, and headerRows+3 the export-column formula. Example: with 1 header row these are
                    // rows 1 to 4.
                    var val = headerRows > 0 ? arr.GetValue((int)headerRows, i + 1) : ((Range)this.existingOptionsRange.Cells[(int)headerRows, i + 1]).Value2;
                    eci.Header = CellValueFormatter.CellValueToStr(val);
                    // Each further row is read only if the array is tall enough. With 1 header row
                    // and no footer, 2 rows give header and flag, 3 add the format, and 4 add the
                    // export-column formula. The formula row is read through the cell's Formula,
                    // so the formula text is kept rather than its value.
                    if (arr.GetLength(0) > headerRows + footerRows)
                        eci.HashNA2Blank = CellValueFormatter.CellValueToStr(arr.GetValue((int)headerRows + 1, i + 1));
                    if (arr.GetLength(0) > headerRows + footerRows + 1)
                        eci.Format = CellValueFormatter.CellValueToStr(arr.GetValue((int)headerRows + 2, i + 1));
                    if (arr.GetLength(0) > headerRows + footerRows + 2)
                    {
                        Range exportCol = this.existingOptionsRange.Cells[(int)headerRows + 3, i + 1];
                        string formulaRow = exportCol.Formula as string;
                        // The leading "=" is stripped because RefEditValue takes formula text
                        // without it.
                        eci.ExportCol = RefEditValue.FromFormulaText(formulaRow.RemovePrefix("="), this, true);
                    }
                    ExportItems.Add(eci);
                }
            }

            // PartitionBy.SK at argument 5 turns on one sheet per group. Its first argument is
            // matched against the data columns by full address. A match selects that column;
            // otherwise the formula becomes a custom partition.
            if (loader.GetFunctionArgument(5, out functionName) && functionName == "PartitionBy.SK")
            {
                this._MultipleSheets = true;
                var argLoader = loader.GetArgumentLoader(5);
                var pLoc = argLoader.Arguments.ElementAtOrDefault(0);
                if (pLoc != IntPtr.Zero)
                {
                    var formula = WindowContext.Handler._formulaNodeFormula(pLoc);
                    var partitionRange = RefEditValue.FromFormulaText(formula, this).EvaluatedValue as Range;
                    bool matched = false;
                    if (partitionRange != null)
                    {
                        foreach (var item in this.ColumnInfos)
                        {
                            if (item.Reference != null && CalculationHelper.FullAddress(item.Reference) == CalculationHelper.FullAddress(partitionRange))
                            {
                                this.PartitionBy = item;
                                matched = true;
                                break;
                            }
                        }
                    }
                    if (!matched)
                    {
                        this.PartitionBy = ColumnInfo.Custom;
                        this.CustomPartitionByValue = RefEditValue.FromFormulaText(formula ?? string.Empty, this);
                    }
                }
            }
            else this.PartitionBy = null;

            // IntoFiles.SK at argument 6 turns on one file per group. When its argument is a
            // literal rather than a reference, the value is quoted and kept as display text.
            if (loader.GetFunctionArgument(6, out functionName) && functionName == "IntoFiles.SK")
            {
                this._MultipleFiles = true;
                var argLoader = loader.GetArgumentLoader(6);
                if (argLoader != null)
                {
                    var val = argLoader.GetScalarArgumentValue(0, out _IntoFiles, typeof(string));
                    if (_IntoFiles == null)
#pragma warning disable CS0618
                        this._IntoFiles = RefEditValue.FromDisplayText(val == null ? string.Empty : PrilaNex.AppModel.StringUtils.AsQuoted(Convert.ToString(val, CultureInfo.InvariantCulture)), this);
                }
            }

            // The destination sheet is read from argument 7 in the default layout, and in the
            // Report.SK layout only with more than 8 arguments. A literal is quoted in the same
            // way as the IntoFiles value.
            if (dropOptions || loader.Arguments.Count() > 8)
            {
                var val = loader.GetScalarArgumentValue(7, out _DestinationSheetName, typeof(string));
                if (DestinationSheetName == null)
#pragma warning disable CS0618
                    this.DestinationSheetName = RefEditValue.FromDisplayText(val == null ? string.Empty : StringUtils.AsQuoted(Convert.ToString(val, CultureInfo.InvariantCulture)), this);
            }
            // The password sits at argument 11 and is read only when the formula has that many
            // arguments.
            if (loader.ArgumentCount > 11)
            {
                var val = loader.GetScalarArgumentValue(11, out _Password, typeof(string));
                if (Password == null)
#pragma warning disable CS0618
                    this.Password = RefEditValue.FromDisplayText(val == null ? string.Empty : StringUtils.AsQuoted(Convert.ToString(val, CultureInfo.InvariantCulture)), this);
            }


            // ModifyExisting is set first, then ReplaceExisting is taken from the flag, defaulting
            // to true. Setting ReplaceExisting to true clears ModifyExisting and sets
            // ReplaceSheet, which clears any append, insert or overwrite mode parsed above. Those
            // modes therefore survive only when the flag reads FALSE.
            this.ModifyExisting = true;
            if (replaceSheetIndex != -1)
            {
                var val = loader.GetScalarArgumentValue(replaceSheetIndex, out _, typeof(bool), false) as bool?;
                if (val.HasValue)
                    this.ReplaceExisting = val.Value;
                else
                    this.ReplaceExisting = true;
            }
            else this.ReplaceExisting = true;

            // ApplyOutlining.SK maps to grouping-replace when replacing, or to grouping-modify
            // when modifying. The grouping-modify setter also switches to no specification.
            if (applyOutlining)
            {
                if (this.ReplaceExisting)
                    this.IsAsGroupingReplace = true;
                else if (this.ModifyExisting)
                    this.IsAsGroupingModify = true;
            }
            // Read only where the layout has a predecessor-range position.
            if (optionsIndex != -1)
            {
                loader.GetRangeArgument(optionsIndex, out _PredecessorRange);
            }

            // Template mode parses the UsingTemplate argument at position 8. Every other mode gets
            // a default element built from the data range.
            if (this._IsUsingTemplate)
            {
                var usingTemplateLoader = loader.GetArgumentLoader(8);

                this.UsingTemplateFormulaElement = new UsingTemplateFormula(this, usingTemplateLoader, this._DataRange, this._IsHeadersChecked);
                this._UsingTemplateElement = this._UsingTemplateFormulaElement.UsingTemplateDataElement;

            }
            else
            {
                this._UsingTemplateFormulaElement = new UsingTemplateFormula(this, this._DataRange, this._IsHeadersChecked);
                this._UsingTemplateElement = this._UsingTemplateFormulaElement.UsingTemplateDataElement;
            }

            WindowContext.Handler._parseFormula(this.FormulaText, 1, 0, 0,string.Empty, Area.Empty());
            this.GetHeaders(true);
            this.UpdateColumnSpec(false);
            RaisePropertyChanged("UsingTemplateTreeView");
            // A loaded formula already has its labels on the sheet, so OnAccept does not rewrite
            // the file-name or column-spec labels unless a new options range is created later.
            this.FilePath.WriteFileNamesLabel = false;
            writeColumnSpecLabel = false;
            this.initializing = false;
        }

        /// <summary>
        /// Rebuilds ColumnInfos from the first row of range, one entry per column, with Custom
        /// last. The partition's address is captured before the list is cleared, because
        /// PartitionBy still points at an old ColumnInfo. setExportCols replaces the export items
        /// with one per data column.
        /// </summary>
        private void SetDataRange(Range range, bool setExportCols = false)
        {
            var isCustom = this.IsCustomPartition;
            var partitionReference = PartitionBy?.Reference;
            var refEdit = isCustom ? RefEditValue.FromFormulaText(this.CustomPartitionByValue.FormulaText, this) : RefEditValue.FromFormulaText(partitionReference != null ? CalculationHelper.FullAddress(partitionReference) : "", this);
            var count = range.Columns.Count;
            var r = range.Resize[1, 1];
            this.ColumnInfos.Clear();
            for (int i = 0; i < count; i++)
            {
                // With headers on, descriptions come from the row above the data; with headers
                // off, the positive index forces "Column X" descriptions.
                if (this._IsHeadersChecked)
                    this.ColumnInfos.Add(new ColumnInfo((Range)r.Cells[1, i + 1]));
                else
                    this.ColumnInfos.Add(new ColumnInfo((Range)r.Cells[1, i + 1], i + 1));
            }
            this.ColumnInfos.Add(ColumnInfo.Custom);

            if (setExportCols)
                this.ExportAllColumns();

            // A non-custom partition is re-pointed at the new info with the same full address, or
            // set to null when none matches.
            if (!isCustom)
            {
                var found = false;
                foreach (var item in ColumnInfos)
                {
                    // A partition that no longer matches any column becomes null. A custom
                    // partition is left as it is. The trailing Custom entry has no reference.
                    if (item.Reference != null && refEdit.EvaluatedValue is Range partition && CalculationHelper.FullAddress(item.Reference) == CalculationHelper.FullAddress(partition))
                    {
                        _PartitionBy = item;
                        found = true;
                        break;
                    }
                }
                if (!found)
                    this._PartitionBy = null;
            }
        }

        /// <summary>
        /// Pairs argument i of TemplateCells.SK, the target cell, with argument i of Report.SK, its
        /// formula. Only cells on the options range's sheet and inside its header or footer rows
        /// become items; the others are dropped.
        /// </summary>
        private void ProcessTemplateCells(LoadFormulaHelper templateCellsLoader, LoadFormulaHelper reportLoader)
        {
            // Mismatched counts cannot be paired, so nothing is loaded.
            if (templateCellsLoader.ArgumentCount != reportLoader.ArgumentCount)
                return;
            for (int i = 0; i < templateCellsLoader.ArgumentCount; i++)
            {
                templateCellsLoader.GetRangeArgument(i, out RefEditValue re);
                var formula = reportLoader.GetArgumentFormula(i);

                var cellToEquateToForExport = re?.EvaluatedValue as Range;
                var optionsRange = _OptionsRange.EvaluatedValue as Range;
                if (optionsRange != null && cellToEquateToForExport != null)
                {
                    // These areas use 1-based sheet rows and columns. With options range B4:D7, 1
                    // header and 0 footer rows, the header area is row 4, columns 2–4. The footer
                    // area is checked only when footer rows exist.
                    Area cellArea = new Area(cellToEquateToForExport.Row, cellToEquateToForExport.Column);
                    Area headerRangeArea = new Area(optionsRange.Row, optionsRange.Row + (int)this.existingHeaderRows.Value - 1,
                        optionsRange.Column, optionsRange.Column + optionsRange.Columns.Count - 1);
                    Area footerRangeArea = new Area(optionsRange.Row + optionsRange.Rows.Count - (int)existingFooterRows.Value, optionsRange.Row + optionsRange.Rows.Count - 1,
                        optionsRange.Column, optionsRange.Column + optionsRange.Columns.Count - 1);
                    // Sheets are compared by name.
                    if (cellToEquateToForExport.Worksheet.Name == optionsRange.Worksheet.Name)
                    {
                        if ((this.existingHeaderRows > 0 && headerRangeArea.Intersects(cellArea)) ||
                            (this.existingFooterRows > 0 && footerRangeArea.Intersects(cellArea)))
                        {
                            string fn;
                            // MatchFormula recognises a ReportFunction and its column reference. A
                            // recognised function whose reference starts inside the data range on
                            // the data sheet becomes a function cell on that column; anything else
                            // keeps the raw formula as a custom cell.
                            var fo = ReportFunction.MatchFormula(this, formula, null, out ReferenceHelpers.RangeReference reference,
                                out fn, out bool functionFirst);
                            if (fo != null)
                            {
                                var sheetRange = this.DataRange.EvaluatedValue as Range;
                                if (sheetRange != null && reference != null)
                                {
                                    // The same bounds test as for report arguments. The column
                                    // offset indexes ColumnInfos directly, whose data entries are
                                    // in sheet order.
                                    int colInd = reference.Start.Col - sheetRange.Column;
                                    int rowInd = reference.Start.Row - sheetRange.Row + (this.IsHeadersChecked ? 1 : 0);
                                    if (reference.SheetName != sheetRange.Worksheet.Name ||
                                        colInd < 0 || rowInd < 0 ||
                                        colInd >= sheetRange.Columns.Count || rowInd > sheetRange.Rows.Count)
                                    {
                                        this.TemplateCells.Add(new TemplateCellItem(this, re, formula));
                                    }
                                    else
                                        this.TemplateCells.Add(new TemplateCellItem(this, re,
                                        this.ColumnInfos[reference.Start.Col - sheetRange.Column], fo));
                                }
                                else
                                    this.TemplateCells.Add(new TemplateCellItem(this, re, formula));

                            }
                            else
                                this.TemplateCells.Add(new TemplateCellItem(this, re, formula));
                        }
                    }
                }
            }
        }
        private bool initializing;
        /// <summary>
        /// The options range as it stood when loaded, or as UpdateOptionsRange created it. It is
        /// used to resize the range and to clear leftover export-column cells on accept.
        /// </summary>
        private Range existingOptionsRange;
        /// <summary>
        /// The original formula cell, recorded when UpdateOptionsRange moves the formula below a
        /// new options range; OnAccept clears it.
        /// </summary>
        private Range existingReferenceCell;
        private RefEditValue _OptionsRange;
        /// <summary>
        /// Header and footer counts from a loaded formula. They are null for a new formula, which
        /// makes UpdateOptionsRange leave a table's options range alone.
        /// </summary>
        private double? existingHeaderRows;
        private double? existingFooterRows;
        /// <summary>
        /// Header texts of the report arguments, gathered while loading an existing formula.
        /// </summary>
        private List<string> selectedHeaders;
        /// <summary>
        /// Header texts of every data column: the row above the data when headers are on, else "1",
        /// "2" and so on. GetHeaders fills it.
        /// </summary>
        public List<string> InitialHeaders;
        /// <summary>
        /// Removing a column narrows the options range through OnColumnsChanged.
        /// </summary>
        internal void RemoveSelectedColumn(ExportColumnItem info)
        {
            this.ExportItems.Remove(info);
            this.OnColumnsChanged();
        }
        internal void RemoveSelectedCell(TemplateCellItem info)
        {
            this.TemplateCells.Remove(info);
            this.OnColumnsChanged();
        }
        public List<ReportFunctionContext.ReportFunction> Functions { get { return ExportToExcelContext.ReportFunctions; } }
        private RefEditValue _DataRange;
        /// <summary>
        /// A new data range rebuilds the columns, replaces every export item with one per column,
        /// and re-reads the headers.
        /// </summary>
        public RefEditValue DataRange
        {
            get { return this._DataRange; }
            set
            {
                this._DataRange = value;
                this.RaisePropertyChanged("DataRange");
                this.SetDataRange(_DataRange.EvaluatedValue as Range, true);
                this.GetHeaders(true);
                this.UpdateColumnSpec();
            }
        }

        private void UpdateColumnSpec(bool fromHeadersChecked = false)
        {
            if (this.DataRange != null)
            {
                var optionsRangeTop = this.DataRange.EvaluatedValue as Range;
                var optionsRange = this.DataRange.EvaluatedValue as Range;
                if (IsHeadersChecked)
                {
                    if (optionsRange.Row > 1)
                        optionsRange = optionsRange.Offset[-1, 0];
                   
                }
                optionsRange = optionsRange.Resize[1, optionsRangeTop.Columns.Count];

                if (optionsRangeTop.Rows.Count > 100)
                {
                    optionsRangeTop = optionsRangeTop.Resize[100, optionsRange.Columns.Count];

                }
                
            }
        }

        /// <summary>
        /// Writes the settings out as ExportToExcel.SK(...) at the argument positions
        /// LoadExistingFormula reads. Unused arguments stay as bare commas so later positions keep
        /// their index.
        /// </summary>
        public override void UpdateFormula()
        {
            var formulaComponents = new StringBuilder();
            formulaComponents.Append("=ExportToExcel.SK(");
            // A path held in a cell is referenced by formula; otherwise the file names go in as a
            // quoted literal.
            if (this.FilePath.PathRange.EvaluatedValue as Range != null)
                formulaComponents.Append(FilePath.PathRange.FormulaText);
            else
                formulaComponents.Append(FilePath.FileNames.AsQuoted());
            // The bool is appended through StringBuilder, which gives the text True or False.
            formulaComponents.Append(",").Append(this.ReplaceExisting).Append(",");
            // Append, insert and overwrite modes write the reference and an options string;
            // replace-sheet leaves arguments 2 and 3 empty.
            if (!this.ReplaceSheet)
            {
                formulaComponents.Append(AppendReference.AsQuoted()).Append(",");
                if (this.Overwrite)
                {
                    // Tokens follow a fixed order, each with a trailing space, and the last space
                    // is removed afterwards. Values, #N/A to blank and all three format kinds give
                    // "Overwrite Values NAsToBlanks Formats".
                    formulaComponents.Append("\"Overwrite ");
                    if (this.OverwriteValues)
                        formulaComponents.Append("Values ");
                    if (this.OverwriteFormulas)
                        formulaComponents.Append("Formulas ");
                    if (this.SkipNAs)
                        formulaComponents.Append("SkipNAs ");
                    if (this.NAsToBlank)
                        formulaComponents.Append("NAsToBlanks ");
                    if (this.SkipBlanks)
                        formulaComponents.Append("SkipBlanks ");
                    // All three format kinds collapse into "Formats", which LoadExistingFormula
                    // expands again.
                    if (this.NumberFormats && ContentFormats && Borders)
                        formulaComponents.Append("Formats ");
                    else
                    {
                        if (Borders)
                            formulaComponents.Append("Borders ");
                        if (this.ContentFormats)
                            formulaComponents.Append("ContentFormats ");
                        if (this.NumberFormats)
                            formulaComponents.Append("NumberFormats ");
                    }
                    formulaComponents.Remove(formulaComponents.Length - 1, 1);
                    formulaComponents.Append("\",");
                }
                else if (this.Insert)
                {
                    // Top 2, left 0 and cross 1 give "Insert 2 0 1".
                    formulaComponents.Append("\"Insert ").Append(string.Format("{0} {1} {2}", TopGap, LeftGap, CrossPostGap)).Append("\",");
                }
                else
                {
                    // A plain gap is written unquoted, matching the numeric test on load.
                    formulaComponents.Append(Gap).Append(",");
                }
            }
            else
                formulaComponents.Append(",,");
            // The data range is argument 4, the position LoadExistingFormula reads through
            // headersIndex.
            if (this.DataRange != null) formulaComponents.Append(this.DataRange.FormulaText).Append(",");
            else formulaComponents.Append(",");
            // A partition is written only when splitting and when the chosen column or custom
            // value has a description. A custom partition writes its display text; a column writes
            // its full address.
            if (!this.SingleSheet && this.PartitionBy != null && !string.IsNullOrEmpty(this.PartitionBy.Description))
            {
                formulaComponents.Append("PartitionBy.SK(").Append(this.IsCustomPartition ? this.CustomPartitionByValue.DisplayText : CalculationHelper.FullAddress(this.PartitionBy.Reference)).Append(")").Append(",");
            }
            else
                formulaComponents.Append(",");
            // An empty pattern falls back to "*.xlsx".
            if (this.MultipleFiles)
            {
                formulaComponents.Append("IntoFiles.SK(");
                if (string.IsNullOrEmpty(this.IntoFiles.FormulaText))
                {
                    formulaComponents.Append("*.xlsx".AsQuoted());
                }
                else
                    formulaComponents.Append(this.IntoFiles.FormulaTextOrQuotedString());
                formulaComponents.Append(")");
            }

            formulaComponents.Append(",");
            // The sheet name is written only when not splitting into sheets. An empty quoted
            // string is dropped so the argument stays blank.
            if (!this.MultipleSheets)
            {
                var sheetName = this.DestinationSheetName.FormulaTextOrQuotedString();
                if (sheetName == "".AsQuoted())
                    sheetName = "";
                formulaComponents.Append(sheetName);
            }
            formulaComponents.Append(",");

            // Layout: IntoTable.SK(Report.SK(columns), file headers, options range, header rows,
            // footer rows[, TemplateCells.SK(cells), Report.SK(formulas)]), the same order
            // LoadExistingFormula reads.
            if (this.IsIntoTable)
            {
                formulaComponents.Append("IntoTable.SK(");
                formulaComponents.Append("Report.SK(");
                foreach (var item in this.ExportItems)
                {
                    if (item.IsCustom)
                        formulaComponents.Append(item.CustomValue.FormulaText).Append(",");
                    else formulaComponents.Append(CalculationHelper.FullAddress(item.Info.Reference)).Append(",");
                }
                // With at least one export item, which Validate demands in this mode, this removes
                // the trailing comma.
                formulaComponents.Remove(formulaComponents.Length - 1, 1);
                formulaComponents.Append("),");
                // A linked headers cell is referenced; otherwise the literal 0 or 1 is written.
                if (this.headersRange != null)
                    formulaComponents.Append(this.headersRange.FormulaText).Append(",");
                else
                    formulaComponents.Append(this.FileHeadersValue).Append(",");
                // This is the options range that OnTargetCellSelected or UpdateOptionsRange
                // placed.
                formulaComponents.Append(_OptionsRange.FormulaText).Append(",");
                formulaComponents.Append(HeaderRows).Append(",").Append(FooterRows).Append(",");
                if (this.TemplateCells.Count > 0)
                {
                    // Cells and formulas are built in parallel with matching separators, so
                    // position i of each list refers to the same template cell.
                    // ProcessTemplateCells relies on that pairing and on equal counts.
                    var sbReportRanges = new StringBuilder();
                    formulaComponents.Append("TemplateCells.SK(");
                    sbReportRanges.Append(",Report.SK(");
                    bool anyWrites = false;
                    foreach (var item in this.TemplateCells)
                    {
                        if (anyWrites)
                        {
                            formulaComponents.Append(",");
                            sbReportRanges.Append(",");
                        }
                        else
                            anyWrites = true;
                        formulaComponents.Append(item.Cell.FormulaText);
                        sbReportRanges.Append(item.GetFormulaText());
                    }
                    formulaComponents.Append(")").Append(sbReportRanges.ToString()).Append(")");
                }
                formulaComponents.Append("),");
            }
            else if (this.IsUsingTemplate)
            {
                // Child formulas are refreshed before the template's formula text is read.
                this.UsingTemplateFormulaElement.UpdateChildFormulae();
                formulaComponents.Append(this.UsingTemplateFormulaElement.FormulaText).Append(",");
            }
            else if (this.IsAsGroupingModify || this.IsAsGroupingReplace)
                formulaComponents.Append("ApplyOutlining.SK(),");
            else
                formulaComponents.Append(",");

            // Predecessor range is argument 9.
            if (this.PredecessorRange != null && this.PredecessorRange.FormulaText != string.Empty)
                formulaComponents.Append(this.PredecessorRange.FormulaText);
            formulaComponents.Append(",");
            // Argument 10 is always written empty.
            formulaComponents.Append(",");
            // An empty quoted password is dropped so the argument stays blank.
            if (this.Password != null)
            {
                var pwdString = this.Password.FormulaTextOrQuotedString();
                if (pwdString == "".AsQuoted())
                    pwdString = "";
                formulaComponents.Append(pwdString);
            }
            formulaComponents.Append(",");
            // Headers.SK(1) records the headers option; Headers.SK() means none.
            formulaComponents.Append("Headers.SK(");
            if (this._IsHeadersChecked)
                formulaComponents.Append("1");
            formulaComponents.Append(")");
            formulaComponents.Append(")");
            this.FormulaText = formulaComponents.ToString();

        }
        /// <summary>
        /// Every change to the export columns goes through here, so the options range width follows
        /// OptionsWidth.
        /// </summary>
        internal void OnColumnsChanged()
        {
            this.UpdateOptionsRange();
        }
        private bool _IsHeadersChecked;
        /// <summary>
        /// Toggling headers rebuilds ColumnInfos, since descriptions depend on it. Existing items
        /// are then re-linked to the new infos instead of being re-exported.
        /// </summary>
        public bool IsHeadersChecked
        {
            get { return this._IsHeadersChecked; }
            set
            {
                this._IsHeadersChecked = value;
                this.RaisePropertyChanged("IsHeadersChecked");
                SetColumnDisplayNames();
                GetHeaders();
                UpdateColumnSpec(true);

            }
        }

        /// <summary>
        /// Items are re-linked by Value, the full address, so their choices survive; custom items
        /// match the Custom entry. Export items keep their Info and take the new description.
        /// Template cells take the new ColumnInfo object.
        /// </summary>
        private void SetColumnDisplayNames()
        {
            this.SetDataRange(this.DataRange.EvaluatedValue as Range);

            if (this.ExportItems != null)
            {
                foreach (var column in this.ExportItems)
                {
                    column.Description = this.ColumnInfos.Find(c => c.Value == column.Info.Value).Description;
                }
            }
            if (this.TemplateCells != null)
            {
                foreach (var cell in this.TemplateCells)
                {
                    cell.Info = this.ColumnInfos.Find(c => c.Value == cell.Info.Value);
                }
            }
        }
        /// <summary>
        /// 0 when the file has headers, 1 otherwise; LoadExistingFormula reads the same encoding
        /// back.
        /// </summary>
        public int FileHeadersValue { get { return this.FileHasHeaders ? 0 : 1; } }
        bool _FileHasHeaders;
        public bool FileHasHeaders
        {
            get { return _FileHasHeaders; }
            set
            {
                _FileHasHeaders = value;
                this.RaisePropertyChanged("FileHasHeaders");
                this.UpdateColumnSpec();
            }
        }

        private bool _IsIntoTable;
        /// <summary>
        /// The table modes form a radio group: IntoTable, no specification, using template and
        /// grouping-replace. Turning one on clears the others through their backing fields, so no
        /// other setter runs, and then every related property is raised. Changing IntoTable also
        /// resizes the options range and re-exports all columns.
        /// </summary>
        public bool IsIntoTable
        {
            get { return this._IsIntoTable; }
            set
            {
                if (this._IsIntoTable != value)
                {
                    this._IsIntoTable = value;
                    if (this._IsIntoTable)
                    {
                        this._IsNoSpecification = false;
                        this._IsUsingTemplate = false;
                        this._IsAsGroupingReplace = false;
                    }
                    this.UpdateOptionsRange();
                    this.GetHeaders(true);
                    this.ExportAllColumns();
                    this.UpdateColumnSpec();
                    this.RaisePropertyChanged("IsIntoTable");
                    this.RaisePropertyChanged("IsTemplateCellsVisible");
                    this.RaisePropertyChanged("IsUsingTemplate");
                    this.RaisePropertyChanged("IsNoSpecification");
                    this.RaisePropertyChanged("IsAsGroupingReplace");
                    this.RaisePropertyChanged("HasDataPartition");
                }
            }
        }

        private bool _IsNoSpecification;
        /// <summary>
        /// Turning this mode on drops all export items and template cells, forces a single sheet,
        /// and empties the options range.
        /// </summary>
        public bool IsNoSpecification
        {
            get { return this._IsNoSpecification; }
            set
            {
                if (this._IsNoSpecification != value)
                {
                    this._IsNoSpecification = value;
                    if (this._IsNoSpecification)
                    {
                        this._IsIntoTable = false;
                        this._IsUsingTemplate = false;
                        this._IsAsGroupingReplace = false;
                        this.ExportItems.Clear();
                        this.TemplateCells.Clear();
                        this.SingleSheet = true;
                    }
                    this.UpdateOptionsRange();
                    this.RaisePropertyChanged("IsTemplateCellsVisible");
                    this.RaisePropertyChanged("IsIntoTable");
                    this.RaisePropertyChanged("IsUsingTemplate");
                    this.RaisePropertyChanged("IsNoSpecification");
                    this.RaisePropertyChanged("HasDataPartition");
                    this.RaisePropertyChanged("IsAsGroupingReplace");
                }
            }
        }

        private bool _IsUsingTemplate;
        /// <summary>
        /// Unlike the other modes, template mode keeps the export items and only clears the mode
        /// flags, then shows the template.
        /// </summary>
        public bool IsUsingTemplate
        {
            get { return this._IsUsingTemplate; }
            set
            {
                if (this._IsUsingTemplate != value)
                {
                    this._IsUsingTemplate = value;
                    if (this._IsUsingTemplate)
                    {
                        this._IsIntoTable = false;
                        this._IsNoSpecification = false;
                        this._IsAsGroupingReplace = false;
                        this.ShowTemplate = true;
                    }
                    this.RaisePropertyChanged("IsIntoTable");
                    this.RaisePropertyChanged("IsNoSpecification");
                    this.RaisePropertyChanged("IsUsingTemplate");
                    this.RaisePropertyChanged("IsTemplateCellsVisible");
                    this.RaisePropertyChanged("IsAsGroupingReplace");
                    this.RaisePropertyChanged("HasDataPartition");
                    this.RaisePropertyChanged("UsingTemplateTreeView");
                }

            }
        }
        private bool _IsAsGroupingReplace;
        /// <summary>
        /// Turning this on, like no specification, drops export items and template cells and forces
        /// a single sheet.
        /// </summary>
        public bool IsAsGroupingReplace
        {
            get { return this._IsAsGroupingReplace; }
            set
            {
                if (this._IsAsGroupingReplace != value)
                {
                    this._IsAsGroupingReplace = value;
                    if (this._IsAsGroupingReplace)
                    {
                        this._IsIntoTable = false;
                        this._IsUsingTemplate = false;
                        this._IsNoSpecification = false;
                        this.ExportItems.Clear();
                        this.TemplateCells.Clear();
                        this.SingleSheet = true;
                    }
                    this.UpdateOptionsRange();
                    this.RaisePropertyChanged("IsTemplateCellsVisible");
                    this.RaisePropertyChanged("IsIntoTable");
                    this.RaisePropertyChanged("IsUsingTemplate");
                    this.RaisePropertyChanged("IsNoSpecification");
                    this.RaisePropertyChanged("IsAsGroupingReplace");
                    this.RaisePropertyChanged("HasDataPartition");
                    this.RaisePropertyChanged("IsExportTypeHidden");
                    this.RaisePropertyChanged("IsDataDetailHidden");
                }

            }
        }

        /// <summary>
        /// The sheet targets form a radio group: one sheet, one sheet per group, one file per
        /// group. Returning to one sheet resets the partition to an empty custom value and clears
        /// the IntoFiles and predecessor values.
        /// </summary>
        public bool SingleSheet
        {
            get { return this._SingleSheet; }
            set
            {
                if (this._SingleSheet != value)
                {
                    this._SingleSheet = value;
                    if (this._SingleSheet)
                    {
                        this._MultipleSheets = false;
                        this._MultipleFiles = false;
                        this.FilePath.IsFolder = false;
                        this._PartitionBy = ColumnInfo.Custom;
                        this._CustomPartitionByValue = RefEditValue.Empty(this);
                        this._IntoFiles = RefEditValue.Empty(this);
                        this.PredecessorRange = RefEditValue.Empty(this);
                    }
                    this.UpdateOptionsRange();
                    this.GetHeaders(true);
                    this.UpdateColumnSpec();
                    this.RaisePropertyChanged("SingleSheet");
                    this.RaisePropertyChanged("MultipleSheets");
                    this.RaisePropertyChanged("MultipleFiles");
                }
            }
        }

        /// <summary>
        /// Switching to sheets per group keeps the partition and switches the path picker back to
        /// files.
        /// </summary>
        public bool MultipleSheets
        {
            get { return this._MultipleSheets; }
            set
            {
                if (this._MultipleSheets != value)
                {
                    this._MultipleSheets = value;
                    if (this._MultipleSheets)
                    {
                        this._SingleSheet = false;
                        this._MultipleFiles = false;
                        this.FilePath.IsFolder = false;
                    }
                    this.RaisePropertyChanged("SingleSheet");
                    this.RaisePropertyChanged("MultipleSheets");
                    this.RaisePropertyChanged("MultipleFiles");
                }
            }
        }
        /// <summary>
        /// Every assignment, even of the current value, clears the file names and resets the
        /// IntoFiles pattern to a quoted "*.xlsx". A real change then switches the path picker
        /// between folder and file.
        /// </summary>
        public bool MultipleFiles
        {
            get { return this._MultipleFiles; }
            set
            {
                this.FilePath.FileNames = string.Empty;
                this.IntoFiles.DisplayText = "*.xlsx".AsQuoted();
                if (this._MultipleFiles != value)
                {
                    this._MultipleFiles = value;
                    if (this._MultipleFiles)
                    {
                        this._SingleSheet = false;
                        this._MultipleSheets = false;
                        this.FilePath.IsFolder = true;
                    }
                    else
                    {
                        this.FilePath.IsFolder = false;
                        // Leaving a file per group resets the file-related fields. The column
                        // lists and the partition are kept.
                        this._IntoFiles = RefEditValue.Empty(this);
                        this.PredecessorRange = RefEditValue.Empty(this);
                    }
                    this.UpdateColumnSpec();
                    this.RaisePropertyChanged("SingleSheet");
                    this.RaisePropertyChanged("MultipleSheets");
                    this.RaisePropertyChanged("MultipleFiles");
                }
            }
        }

        /// <summary>
        /// The placement modes form another radio group: replace sheet, append right, append
        /// bottom, insert, overwrite and grouping-modify. Each setter clears its siblings through
        /// backing fields and raises them all through rpcModifyOptionsRadioButton. Turning a mode
        /// off does not select another one.
        /// </summary>
        public bool ReplaceSheet
        {
            get { return this._ReplaceSheet; }
            set
            {
                if (this._ReplaceSheet != value)
                {
                    this._ReplaceSheet = value;
                    if (this._ReplaceSheet)
                    {
                        this._AppendBottom = false;
                        this._AppendRight = false;
                        this._Overwrite = false;
                        this._Insert = false;
                        this._IsAsGroupingModify = false;
                    }
                    this.rpcModifyOptionsRadioButton();
                }

            }
        }

        /// <summary>
        /// Appending to the right takes a row range. A reference that is not one, e.g. "A:C" left
        /// over from AppendBottom, is replaced by "1:1".
        /// </summary>
        public bool AppendRight
        {
            get { return this._AppendRight; }
            set
            {
                if (this._AppendRight != value)
                {
                    this._AppendRight = value;
                    if (this._AppendRight)
                    {
                        Regex rowRefRegex = new Regex(@"^[0-9]+:[0-9]+$");
                        if (this.AppendReference == null || !rowRefRegex.IsMatch(this.AppendReference))
                            this._AppendReference = "1:1";
                        this._AppendBottom = false;
                        this._ReplaceSheet = false;
                        this._Overwrite = false;
                        this._Insert = false;
                        this._IsAsGroupingModify = false;
                    }
                    this.rpcModifyOptionsRadioButton();
                }
            }
        }
        /// <summary>
        /// Appending at the bottom takes a column range. A reference that is not one, e.g. "1:3",
        /// is replaced by "A:A".
        /// </summary>
        public bool AppendBottom
        {
            get { return this._AppendBottom; }
            set
            {
                if (this._AppendBottom != value)
                {
                    this._AppendBottom = value;
                    if (this._AppendBottom)
                    {
                        Regex colRefRegex = new Regex(@"^[A-Z]+:[A-Z]+$");
                        if (this.AppendReference == null || !colRefRegex.IsMatch(this.AppendReference))
                            this._AppendReference = "A:A";
                        this._AppendRight = false;
                        this._ReplaceSheet = false;
                        this._Overwrite = false;
                        this._Insert = false;
                        this._IsAsGroupingModify = false;
                    }
                    this.rpcModifyOptionsRadioButton();
                }
            }
        }

        /// <summary>
        /// True for either append direction.
        /// </summary>
        public bool Append { get { return this._AppendRight || this._AppendBottom; } }
        /// <summary>
        /// Label for the reference box, following the placement mode: blank when replacing, then
        /// Cell, Column or Row, Columns or Rows.
        /// </summary>
        public string AppendReferenceText
        {
            get
            {
                if (this.ReplaceSheet)
                    return "";
                else if (this.Overwrite)
                    return "Cell";
                else if (this.Insert)
                    return this.NewColumns ? "Column" : "Row";
                else
                    return this.AppendBottom ? "Columns" : "Rows";
            }
        }
        public string AppendReference
        {
            get { return this._AppendReference; }
            set
            {
                if (this._AppendReference != value)
                {
                    this._AppendReference = value;
                    this.RaisePropertyChanged("AppendReference");
                }
            }
        }
        public string Gap
        {
            get { return this._Gap; }
            set
            {
                if (this._Gap != value)
                {
                    this._Gap = value;
                    this.RaisePropertyChanged("Gap");
                }
            }
        }
        /// <summary>
        /// Insert does not touch AppendReference; NewRows or NewColumns fit the reference to the
        /// insert direction.
        /// </summary>
        public bool Insert
        {
            get { return this._Insert; }
            set
            {
                if (this._Insert != value)
                {
                    this._Insert = value;
                    if (this._Insert)
                    {
                        this._AppendBottom = false;
                        this._ReplaceSheet = false;
                        this._AppendRight = false;
                        this._Overwrite = false;
                        this._IsAsGroupingModify = false;
                    }
                    this.rpcModifyOptionsRadioButton();
                }

            }
        }

        /// <summary>
        /// Inserting rows takes a row range, defaulting to "1:1", and excludes inserting columns.
        /// </summary>
        public bool NewRows
        {
            get { return this._NewRows; }
            set
            {
                if (this._NewRows != value)
                {
                    this._NewRows = value;
                    if (this._NewRows)
                    {
                        Regex rowRefRegex = new Regex(@"^[0-9]+:[0-9]+$");
                        if (this.AppendReference == null || !rowRefRegex.IsMatch(this.AppendReference))
                            this._AppendReference = "1:1";
                        this._NewColumns = false;
                    }
                    this.RaisePropertyChanged("NewRows");
                    this.RaisePropertyChanged("NewColumns");
                    this.RaisePropertyChanged("CrossGapLabel");

                }
            }
        }
        /// <summary>
        /// Inserting columns takes a column range, defaulting to "A:A", and excludes inserting
        /// rows.
        /// </summary>
        public bool NewColumns
        {
            get
            { return this._NewColumns; }
            set
            {
                if (this._NewColumns != value)
                {
                    this._NewColumns = value;
                    if (this._NewColumns)
                    {
                        Regex colRefRegex = new Regex(@"^[A-Z]+:[A-Z]+$");
                        if (this.AppendReference == null || !colRefRegex.IsMatch(this.AppendReference))
                            this._AppendReference = "A:A";
                        this._NewRows = false;
                    }
                    this.RaisePropertyChanged("NewRows");
                    this.RaisePropertyChanged("NewColumns");
                    this.RaisePropertyChanged("CrossGapLabel");

                }
            }
        }

        /// <summary>
        /// Empty input becomes "0", so UpdateFormula never writes a blank gap token.
        /// </summary>
        public string TopGap
        {
            get { return this._TopGap; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    this._TopGap = "0";
                else
                    this._TopGap = value;
                this.RaisePropertyChanged("TopGap");
            }
        }
        public string LeftGap
        {
            get { return this._LeftGap; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    this._LeftGap = "0";
                else
                    this._LeftGap = value;
                this.RaisePropertyChanged("LeftGap");
            }
        }
        /// <summary>
        /// Label for the third gap: "Bottom" when inserting rows, "Right" otherwise.
        /// </summary>
        public string CrossGapLabel { get { return this._NewRows ? "Bottom" : "Right"; } }
        public string CrossPostGap
        {
            get { return this._CrossPostGap; }
            set
            {
                if (string.IsNullOrEmpty(value))
                    this._CrossPostGap = "0";
                else
                    this._CrossPostGap = value;
                this.RaisePropertyChanged("CrossPostGap");
            }
        }

        /// <summary>
        /// Overwrite takes a single cell; a reference that does not match, e.g. "1:1", becomes
        /// "A1". Turning it on also turns on values and all three format kinds, which
        /// LoadExistingFormula then overrides from the token list.
        /// </summary>
        public bool Overwrite
        {
            get { return this._Overwrite; }
            set
            {
                if (this._Overwrite != value)
                {
                    this._Overwrite = value;
                    if (this._Overwrite)
                    {
                        Regex cellRefRegex = new Regex(@"^\$?[A-Z]+\$?\d+$");
                        if (this.AppendReference == null || !cellRefRegex.IsMatch(this.AppendReference))
                            this._AppendReference = "A1";

                        this._AppendBottom = false;
                        this._ReplaceSheet = false;
                        this._AppendRight = false;
                        this._IsAsGroupingModify = false;
                        this._Insert = false;

                        this.OverwriteValues = true;
                        this.Borders = this.ContentFormats = this.NumberFormats = true;
                    }
                    this.rpcModifyOptionsRadioButton();
                }
            }
        }
        /// <summary>
        /// Turning this on also switches the table mode to no specification through its setter,
        /// which clears the export items and template cells.
        /// </summary>
        public bool IsAsGroupingModify
        {
            get { return this._IsAsGroupingModify; }
            set
            {
                if (this._IsAsGroupingModify != value)
                {
                    this._IsAsGroupingModify = value;
                    if (this._IsAsGroupingModify)
                    {
                        this.IsNoSpecification = true;
                        this._ReplaceSheet = false;
                        this._AppendBottom = false;
                        this._AppendRight = false;
                        this._Overwrite = false;
                        this._Insert = false;
                    }
                    this.rpcModifyOptionsRadioButton();
                }
            }
        }
        /// <summary>
        /// Data-detail options are hidden when replacing the sheet or grouping in place.
        /// </summary>
        public bool IsDataDetailHidden { get { return this._ReplaceSheet || this._IsAsGroupingModify; } }
        /// <summary>
        /// Raises every property that depends on the placement mode, because the setters change
        /// sibling fields without notifications of their own.
        /// </summary>
        private void rpcModifyOptionsRadioButton()
        {
            this.RaisePropertyChanged("ReplaceSheet");
            this.RaisePropertyChanged("AppendBottom");
            this.RaisePropertyChanged("AppendRight");
            this.RaisePropertyChanged("Insert");
            this.RaisePropertyChanged("Overwrite");
            this.RaisePropertyChanged("IsAsGroupingModify");
            this.RaisePropertyChanged("AppendReferenceText");
            this.RaisePropertyChanged("AppendReference");
            this.RaisePropertyChanged("Append");
            this.RaisePropertyChanged("HasDataPartition");
            this.RaisePropertyChanged("IsExportTypeHidden");
            this.RaisePropertyChanged("IsDataDetailHidden");
        }
        public bool OverwriteValues
        {
            get { return this._OverwriteValues; }
            set
            {
                if (this._OverwriteValues != value)
                {
                    this._OverwriteValues = value;
                    this.RaisePropertyChanged("OverwriteValues");
                }
            }
        }
        public bool OverwriteFormulas
        {
            get { return this._OverwriteFormulas; }
            set
            {
                if (this._OverwriteFormulas != value)
                {
                    this._OverwriteFormulas = value;
                    this.RaisePropertyChanged("OverwriteFormulas");
                }
            }
        }
        /// <summary>
        /// Skipping blanks or skipping #N/A excludes turning #N/A into blanks: turning either skip
        /// on clears NAsToBlank.
        /// </summary>
        public bool SkipBlanks
        {
            get { return this._SkipBlanks; }
            set
            {
                if (this._SkipBlanks != value)
                {
                    this._SkipBlanks = value;
                    if (this._SkipBlanks)
                        this._NAsToBlank = false;
                    this.RaisePropertyChanged("SkipBlanks");
                    this.RaisePropertyChanged("NAsToBlank");
                }
            }
        }
        public bool SkipNAs
        {
            get { return this._SkipNAs; }
            set
            {
                if (this._SkipNAs != value)
                {
                    this._SkipNAs = value;
                    if (this._SkipNAs)
                        this._NAsToBlank = false;
                    this.RaisePropertyChanged("SkipNAs");
                    this.RaisePropertyChanged("NAsToBlank");
                }
            }
        }
        /// <summary>
        /// Turning NAsToBlank on clears both skips; all three are raised because any of them may
        /// have changed.
        /// </summary>
        public bool NAsToBlank
        {
            get { return this._NAsToBlank; }
            set
            {
                if (this._NAsToBlank != value)
                {
                    this._NAsToBlank = value;
                    if (this._NAsToBlank)
                    {
                        this._SkipBlanks = false;
                        this._SkipNAs = false;
                    }
                    this.RaisePropertyChanged("SkipNAs");
                    this.RaisePropertyChanged("SkipBlanks");
                    this.RaisePropertyChanged("NAsToBlank");
                }
            }
        }
        public bool ContentFormats
        {
            get { return this._ContentFormats; }
            set
            {
                if (this._ContentFormats != value)
                {
                    this._ContentFormats = value;
                    this.RaisePropertyChanged("ContentFormats");
                }
            }
        }
        public bool Borders
        {
            get { return this._Borders; }
            set
            {
                if (this._Borders != value)
                {
                    this._Borders = value;
                    this.RaisePropertyChanged("Borders");
                }
            }
        }
        public bool NumberFormats
        {
            get { return this._NumberFormats; }
            set
            {
                if (this._NumberFormats != value)
                {
                    this._NumberFormats = value;
                    this.RaisePropertyChanged("NumberFormats");
                }
            }
        }

        public RefEditValue DestinationSheetName
        {
            get { return this._DestinationSheetName; }
            set
            {
                this._DestinationSheetName = value;
                this.RaisePropertyChanged("DestinationSheetName");
            }
        }
        public RefEditValue Password
        {
            get { return this._Password; }
            set
            {
                this._Password = value;
                this.RaisePropertyChanged("Password");
            }
        }

        /// <summary>
        /// Replace-existing and modify-existing form a pair. Setting replace to true sets
        /// ReplaceSheet and clears modify. Setting modify to true clears replace and, under
        /// grouping-replace, falls back to no specification. Setting either to false changes
        /// nothing else.
        /// </summary>
        public bool ReplaceExisting
        {
            get { return this._ReplaceExisting; }
            set
            {
                this._ReplaceExisting = value;
                if (this.ReplaceExisting)
                {
                    this.ReplaceSheet = true;
                    this.ModifyExisting = false;
                }
                this.RaisePropertyChanged("ReplaceExisting");
            }
        }
        public bool ModifyExisting
        {
            get { return this._ModifyExisting; }
            set
            {
                this._ModifyExisting = value;
                if (_ModifyExisting)
                {
                    this.ReplaceExisting = false;
                    if (_IsAsGroupingReplace)
                    {
                        this.IsNoSpecification = true;
                    }
                }
                this.RaisePropertyChanged("ModifyExisting");
            }
        }

        public RefEditValue PredecessorRange
        {
            get { return this._PredecessorRange; }
            set
            {
                this._PredecessorRange = value;
                this.RaisePropertyChanged("PredecessorRange");
            }
        }

        /// <summary>
        /// True for the modes that carry no column specification: no specification and the two
        /// grouping modes.
        /// </summary>
        public bool HasDataPartition { get { return this._IsNoSpecification || this._IsAsGroupingReplace || this._IsAsGroupingModify; } }

        /// <summary>
        /// The export type is hidden only when modifying an existing file with grouping-modify.
        /// </summary>
        public bool IsExportTypeHidden { get { return  this._ModifyExisting && this._IsAsGroupingModify; } }
        /// <summary>
        /// True once the options range evaluates to a range.
        /// </summary>
        public bool IsOptionsValueSet { get { return this._OptionsRange.EvaluatedValue is Range; } }

        public DelegateCommand<ColumnInfo> AddSelectedColumn { get; private set; }

        /// <summary>
        /// Picking Custom adds an empty custom item with no name; any other info adds a column
        /// item. The options range is resized after each change.
        /// </summary>
        private void OnAddSelectedColumn(DelegateCommand<ColumnInfo> command, ColumnInfo info)
        {
            if (info.IsCustom)
                this.ExportItems.Add(new ExportColumnItem(this, string.Empty, string.Empty));
            else
                this.ExportItems.Add(new ExportColumnItem(this, info));
            this.OnColumnsChanged();
        }
        public DelegateCommand ExportAllColumnsCommand { get; private set; }
        private void OnExportAllColumnsCommandExecuted(DelegateCommand command)
        {
            this.ExportAllColumns();
        }

        /// <summary>
        /// Replaces the export items with one per data column, in order, skipping the trailing
        /// Custom entry.
        /// </summary>
        private void ExportAllColumns()
        {
            this.ExportItems.Clear();
            foreach (var item in ColumnInfos)
            {
                if (!item.IsCustom)
                    this.ExportItems.Add(new ExportColumnItem(this, item));
            }
            this.OnColumnsChanged();
        }
        public DelegateCommand DeleteAllExportColumnsCommand { get; private set; }
        private void OnDeleteAllExportColumnsCommand(DelegateCommand command)
        {
            this.ExportItems.Clear();
            this.OnColumnsChanged();
        }

        public DelegateCommand DeleteSelExportColumnsCommand { get; private set; }
        private void OnDeleteSelExportColumnsCommand(DelegateCommand command)
        {
            // Removes every selected item, then resizes the options range once.
            this.ExportItems.RemoveWhere(r => r.IsSelected);
            this.OnColumnsChanged();
        }

        public DelegateCommand<string> ModifySelectionCommand { get; private set; }

        /// <summary>
        /// "1" selects all, "0" clears all, any other integer inverts each item, and non-integer
        /// text does nothing.
        /// </summary>
        private void OnModifySelectionCommandExecuted(DelegateCommand<string> command, string parameter)
        {
            if (!int.TryParse(parameter, out int res)) return;
            foreach (var item in this.ExportItems)
            {
                item.IsSelected = res == 1 ? true : res == 0 ? false : !item.IsSelected;
            }
        }

        /// <summary>
        /// Selected items map to their index and the others to ~i, which is negative, so the filter
        /// keeps the selected indices in order. They are contiguous when last − first + 1 equals
        /// the count: 2,3,4 gives 3 and passes, while 1,3 gives 3 against a count of 2 and returns
        /// null. No selection gives an empty list.
        /// </summary>
        private List<int> GetContinuousExportSelection()
        {
            var indices = ExportItems.Select((r, i) => r.IsSelected ? i : ~i).Where(i => i >= 0).ToList();
            if (indices.Count == 0 || indices.Last() - indices.First() + 1 == indices.Count)
                return indices;
            else
                return null;
        }

        public DelegateCommand MoveUpCommand { get; private set; }
        /// <summary>
        /// A block moves up by taking the item just above it and placing it after the block.
        /// Selection 2–4 moves item 1 to index 4, which leaves the block at 1–3 with its selection
        /// intact.
        /// </summary>
        private void OnMoveUpCommandExecuted(DelegateCommand command)
        {
            var indices = this.GetContinuousExportSelection();
            if (indices == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous", 0);
                return;
            }
            // Nothing moves without a selection or when the block already starts at the top.
            if (indices.Count == 0 || indices[0] == 0) return;
            if (indices.Count == 1)
                ExportItems.Move(indices[0], indices[0] - 1);
            else
                ExportItems.Move(indices[0] - 1, indices.Last());
            this.OnColumnsChanged();
        }

        public DelegateCommand MoveDownCommand { get; private set; }
        /// <summary>
        /// The item just below the block moves to the block's start. Selection 2–4 moves item 5 to
        /// index 2, which leaves the block at 3–5; a block already at the bottom stays.
        /// </summary>
        private void OnMoveDownCommandExecuted(DelegateCommand command)
        {
            var indices = this.GetContinuousExportSelection();
            if (indices == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous", 0);
                return;
            }
            if (indices.Count == 0 || indices.Last() == ExportItems.Count - 1) return;
            if (indices.Count == 1)
                ExportItems.Move(indices[0], indices[0] + 1);
            else
                ExportItems.Move(indices.Last() + 1, indices[0]);
            this.OnColumnsChanged();
        }
        public DelegateCommand AddTemplateCell { get; private set; }
        /// <summary>
        /// A new cell starts with no target cell, the first entry of ColumnInfos and the first
        /// function.
        /// </summary>
        private void OnAddTemplateCell(DelegateCommand command)
        {
            this.TemplateCells.Add(new TemplateCellItem(this));
        }
        public DelegateCommand DeleteAllTemplateCellsCommand { get; private set; }
        private void OnDeleteAllTemplateCellsCommand(DelegateCommand command)
        {
            this.TemplateCells.Clear();
        }

        public DelegateCommand DeleteSelTemplateCellsCommand { get; private set; }
        private void OnDeleteSelTemplateCellsCommand(DelegateCommand command)
        {
            this.TemplateCells.RemoveWhere(r => r.IsSelected);
        }

        public DelegateCommand<string> ModifyTemplateCellsSelectionCommand { get; private set; }

        private void OnModifyTemplateCellsSelectionCommand(DelegateCommand<string> command, string parameter)
        {
            if (!int.TryParse(parameter, out int res)) return;
            foreach (var item in this.TemplateCells)
            {
                item.IsSelected = res == 1 ? true : res == 0 ? false : !item.IsSelected;
            }
        }
        public DelegateCommand<ReportFunction> ChangeFunctionCommand { get; private set; }
        /// <summary>
        /// Only selected function-based cells change; custom cells keep their formula.
        /// </summary>
        private void OnChangeFunctionCommandExecuted(DelegateCommand<ReportFunction> command, ReportFunction parameter)
        {
            foreach (var item in this.TemplateCells)
            {
                if (item.IsSelected && !item.IsCustom)
                    item.Function = parameter;
            }

        }

        /// <summary>
        /// Returns the first failed check as a message, or null when no check fails.
        /// </summary>
        protected override string Validate()
        {
            // Splitting into sheets or files needs a partition with a description or custom text.
            if (!this.SingleSheet)
            {
                if (string.IsNullOrEmpty(this.IsCustomPartition ? this.CustomPartitionByValue.DisplayText : this.PartitionBy?.Description))
                    return "Select the column based on which partition is to be done";
            }
            // Table mode needs at least one export column, which UpdateFormula also relies on when
            // it trims the column list.
            if (this.IsIntoTable && this.OptionsWidth == 0)
                return "At least one column must be selected";
            if (this.Insert)
            {
                if (this.NewRows)
                {
                    // Row references take two whole numbers up to 1048576, the row count of a
                    // worksheet; e.g. "5:1048577" fails.
                    Regex rowRefRegex = new Regex(@"^([0-9]+):([0-9]+)$");
                    if (!rowRefRegex.IsMatch(this.AppendReference ?? string.Empty)) return "Invalid Insert Rows reference";
                    int start = int.Parse(rowRefRegex.Match(this.AppendReference).Groups[1].Value);
                    int end = int.Parse(rowRefRegex.Match(this.AppendReference).Groups[2].Value);
                    if (start > 1048576 || end > 1048576)
                        return "Invalid Insert Rows reference";
                }
                else
                {
                    // Column references take letters up to three characters, and a three-letter
                    // one must not sort after "XFD", the last worksheet column. For example,
                    // "AAA:XFE" fails on its end.
                    Regex colRefRegex = new Regex(@"^([A-Z]+):([A-Z]+)$");
                    if (!colRefRegex.IsMatch(this.AppendReference)) return "Invalid Insert Columns reference";
                    string startCol = colRefRegex.Match(this.AppendReference).Groups[1].Value;
                    string endCol = colRefRegex.Match(this.AppendReference).Groups[2].Value;
                    if (startCol.Length > 3 || endCol.Length > 3 || (startCol.Length == 3 && String.Compare(startCol, "XFD") > 0) ||
                         (endCol.Length == 3 && String.Compare(endCol, "XFD") > 0))
                        return "Invalid InsertvColumns reference";
                }
            }
            else if (this.AppendBottom)
            {
                // Same column test as for inserted columns.
                Regex colRefRegex = new Regex(@"^([A-Z]+):([A-Z]+)$");
                if (!colRefRegex.IsMatch(this.AppendReference)) return "Invalid append reference";
                string startCol = colRefRegex.Match(this.AppendReference).Groups[1].Value;
                string endCol = colRefRegex.Match(this.AppendReference).Groups[2].Value;
                if (startCol.Length > 3 || endCol.Length > 3 || (startCol.Length == 3 && String.Compare(startCol, "XFD") > 0) ||
                     (endCol.Length == 3 && String.Compare(endCol, "XFD") > 0))
                    return "Invalid append reference";
            }
            else if (this.AppendRight)
            {
                // Same row test as for inserted rows.
                Regex rowRefRegex = new Regex(@"^([0-9]+):([0-9]+)$");
                if (!rowRefRegex.IsMatch(this.AppendReference)) return "Invalid append reference";
                int start = int.Parse(rowRefRegex.Match(this.AppendReference).Groups[1].Value);
                int end = int.Parse(rowRefRegex.Match(this.AppendReference).Groups[2].Value);
                if (start > 1048576 || end > 1048576)
                    return "Invalid append reference";
            }
            else if (this.Overwrite)
            {
                // Splits a cell reference into letters and row number, each allowing a leading $,
                // and applies the column and row limits to each.
                Regex cellRefRegex = new Regex(@"^(\$?[A-Z]+)(\$?\d+)$");
                if (!cellRefRegex.IsMatch(this.AppendReference)) return "Invalid overwrite cell reference";
                string col = cellRefRegex.Match(this.AppendReference).Groups[1].Value;
                int row = int.Parse(cellRefRegex.Match(this.AppendReference).Groups[2].Value);
                if (col.Length > 3 || (col.Length == 3 && String.Compare(col, "XFD") > 0) || row > 1048576)
                    return "Invalid overwrite cell reference";
            }
            // In table mode each template cell needs a target on the options range's sheet inside
            // its header or footer rows. These areas are 0-based: options range B4:D9 with 1
            // header and 1 footer row gives header row 3 and footer row 8 (sheet rows 4 and 9),
            // columns 1–3.
            if (this.IsIntoTable)
            {
                if (this._OptionsRange != null && this._OptionsRange.EvaluatedValue as Range != null)
                {
                    foreach (var item in this.TemplateCells)
                    {
                        if (item.Cell == null || !(item.Cell.EvaluatedValue is Range))
                            return "Template Cell is not selected";
                        var re = item.Cell.EvaluatedValue as Range;
                        var optionsRange = this._OptionsRange.EvaluatedValue as Range;
                        Area cellArea = new Area(re.Row - 1, re.Column - 1);
                        int headInt = 1;
                        int footInt = 0;
                        // Unparseable counts become 0, because int.TryParse sets its out value to
                        // 0 on failure; the initial 1 does not survive.
                        int.TryParse(this.HeaderRows, out headInt);
                        int.TryParse(this.FooterRows, out footInt);
                        Area headerRangeArea = new Area(optionsRange.Row - 1, optionsRange.Row + headInt - 2,
                            optionsRange.Column - 1, optionsRange.Column + optionsRange.Columns.Count - 2);
                        Area footerRangeArea = new Area(optionsRange.Row + optionsRange.Rows.Count - footInt - 1, optionsRange.Row + optionsRange.Rows.Count - 2,
                            optionsRange.Column - 1, optionsRange.Column + optionsRange.Columns.Count - 2);
                        if (re.Worksheet.Name != optionsRange.Worksheet.Name ||
                            (headInt > 0 && headerRangeArea.Intersects(cellArea)) == false &&
                            (footInt > 0 && footerRangeArea.Intersects(cellArea)) == false)
                            return "Template Cell " + item.Cell.DisplayText + " does not belong to Header Range or Footer Range";
                    }
                }
            }

            if (this.IsUsingTemplate && !this.UsingTemplateFormulaElement.Validate())
                return "Using Template Error";
            return null;
        }

        /// <summary>
        /// Places the parts around the chosen cell, with offsets relative to it. Without a path
        /// cell, the path goes one cell to the right. Without a table, the formula moves two rows
        /// down.
        /// </summary>
        protected override string OnTargetCellSelected(ref Range range)
        {
            // Only a path not already held in a cell is given one.
            if (this.FilePath.PathRange.EvaluatedValue as Range == null)
            {
                this.FilePath.SetPathRangeInternal(RefEditValue.FromRange((Range)range.Cells[1, 2], this));
            }
            // Table mode places the options range and moves the formula below it; other modes
            // place only the formula.
            if (!this.IsIntoTable)
                range = range.Cells[3, 1];
            else
            {
                var headRowCount = 1;
                var footRowCount = 0;
                int.TryParse(this.HeaderRows, out headRowCount);
                int.TryParse(this.FooterRows, out footRowCount);
               // Example with 1 header row, 0 footer rows and three export columns: the options
               // range starts at relative Cells[4,2], is 4 rows by 3 columns, and covers relative
               // rows 4–7. The formula moves to Cells[9,1].
               this._OptionsRange = RefEditValue.FromRange(((Range)range.Cells[4, 2]).Resize[3 + headRowCount + footRowCount, Math.Max(1, this.OptionsWidth)], this);
                range = range.Cells[8 + headRowCount + footRowCount, 1];
            }
            return null;
        }
        /// <summary>
        /// Returns true together with the browse dialog, the invalid-name warning, Cancel, or No to
        /// the unusual-extension question; otherwise it returns false.
        /// </summary>
        protected override bool OnAcceptCommandExecutedOverride()
        {
            // Without a file name, the browse dialog opens instead of accepting.
            if (string.IsNullOrEmpty(this.FilePath.FileNames))
            {
                this.FilePath.BrowseFileCommand.Execute();
                return true;
            }
            string chkExt = string.Empty;
            try
            {
                // Path.GetExtension can throw on characters a path cannot hold, which the catch
                // reports as an invalid name.
                chkExt = System.IO.Path.GetExtension(FilePath.FileNames).ToLower();
            }
            catch
            {
                MessageBox.Show(PrilaNexWindow.CurrentDialog, "The file Name is not valid", "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Warning);
                return true;
            }
            // With no extension, one file per group needs none. For a single file, Yes appends
            // ".xlsx", No keeps the name as a folder path, and Cancel returns true.
            if (string.IsNullOrEmpty(chkExt))
            {
                if (!this.MultipleFiles)
                {
                    var result = MessageBox.Show(PrilaNexWindow.CurrentDialog, "Extension Missing! Select yes to save a single file. Selelct No to use the folder path", "PrilaNex...", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning, MessageBoxResult.Yes);
                    if (result == MessageBoxResult.Yes)
                    {
                        if (!string.IsNullOrEmpty(FilePath.FileNames))
                        {
                            FilePath.FileNames += ".xlsx";
                        }
                        return false;
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                    else
                        return true;
                }
                else
                    return false;
            }
            else if (chkExt != ".xl" && chkExt != ".xls" && chkExt != ".xlsx" && chkExt != ".xlt" && chkExt != ".xlsm")
            {
                // Any other extension, compared in lower case so ".XLSX" passes, asks whether to
                // write anyway. ".csv" produces "The csv format is not supported..." and answering
                // No returns true.
                if (MessageBox.Show(PrilaNexWindow.CurrentDialog,
                "The " + chkExt.Substring(1) + " format is not supported. ExportToExcel generates excel files. Do you really want to generate a excel file with a " + chkExt + " extension?",
                "PrilaNex...", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.No)
                    return true;
                else
                    return false;
            }
            return false;
        }
        /// <summary>
        /// Keeps the options range in step with the settings for a loaded formula. Outside table
        /// mode it is emptied.
        /// </summary>
        private void UpdateOptionsRange()
        {
            var headerRows = 0;
            var footerRows = 0;
            int.TryParse(this.HeaderRows, out headerRows);
            int.TryParse(this.FooterRows, out footerRows);
            // Without a table there is no options range, so it is emptied.
            if (!this.IsIntoTable)
            {
                this._OptionsRange = RefEditValue.Empty(this);
            }
            else
            {
                if (this.existingHeaderRows != null || this.existingFooterRows != null)
                {
                    // With no options range at all, one is created one row down and one column
                    // right of the formula cell. It is 4 rows tall (existingOptionsRange is null
                    // in this branch) and as wide as the data.
                    if (this.existingOptionsRange == null && _OptionsRange.EvaluatedValue == null)
                    {
                        var dataRange = this.DataRange.EvaluatedValue as Range;
                        this.existingReferenceCell = this.ReferenceCell.Offset[0, 0].Resize[1, 1];
                        dataRange = ((Range)this.ReferenceCell.Cells[2, 2]).
                              Resize[this.existingOptionsRange?.Rows.Count ?? 4,
                              Math.Max(1, dataRange.Columns.Count)];
                        this._OptionsRange = RefEditValue.FromRange(dataRange, this);
                        // The formula moves six rows down, below the new range; the old cell is
                        // recorded so OnAccept can clear it.
                        ReferenceCell = this.ReferenceCell.Cells[7, 1];

                        this.writeColumnSpecLabel = true;
                        this.writeFormatsAndExportCols = true;
                        this.existingOptionsRange = dataRange;
                    }
                    else if (this.existingOptionsRange != null)
                    {
                        var optionsRange = this.existingOptionsRange;

                        // With no export items the current width is kept. Example: 4 rows by 3
                        // columns with 1 header and 0 footer rows, then 5 items and 2 headers,
                        // gives 4 + 2 − 1 = 5 rows and 5 columns.
                        var targetColumns = this.OptionsWidth <= 0 ? optionsRange.Columns.Count : this.OptionsWidth;
                        int targetRows = optionsRange.Rows.Count + headerRows - (int)this.existingHeaderRows + footerRows - (int)this.existingFooterRows;

                        // Extra header rows move the top up, e.g. by 1 − 2 = −1 row, so the flag,
                        // format and export-column rows stay where they are.
                        if (this.existingHeaderRows != headerRows)
                            optionsRange = optionsRange.Offset[this.existingHeaderRows - headerRows];
                        optionsRange = optionsRange.Resize[targetRows, targetColumns];
                        _OptionsRange = RefEditValue.FromRange(optionsRange, this);

                    }
                }
            }
        }

        /// <summary>
        /// Writes the options range, labels, path and headers cell to the sheet, after clearing a
        /// moved formula's old cell.
        /// </summary>
        protected override void OnAccept()
        {
            var headRowCount = 0;
            var footRowCount = 0;
            int.TryParse(this.HeaderRows, out headRowCount);
            int.TryParse(this.FooterRows, out footRowCount);
            // The old formula cell is cleared after UpdateOptionsRange has moved the formula.
            if (this.existingReferenceCell != null)
            {
                this.existingReferenceCell.Clear();
            }
            if (!this.IsUsingTemplate && _OptionsRange.EvaluatedValue != null)
            {
                var optionsRange = _OptionsRange.EvaluatedValue as Range;
                optionsRange = optionsRange.Resize[1, 1];
                // Labels go above and to the left of the options range, and only when there is a
                // row and a column for them.
                if (writeColumnSpecLabel && optionsRange.Row > 1)
                {                   
                    optionsRange.Offset[-1, -1].Value2 = "";
                    optionsRange.Offset[-1, 0].Value2 = "Column Specification";
                    this.SetCellStyle(optionsRange.Offset[-1, 0], LabelStyle);
                }
                if (writeColumnSpecLabel && optionsRange.Column > 1)
                {
                    // Row labels sit one column to the left, aligned with the last header row and
                    // the three rows under it. With 1 header row they label rows 1–4 of the
                    // options range.
                    optionsRange.Offset[headRowCount - 1, -1].Value2 = "Column";
                    optionsRange.Offset[headRowCount, -1].Value2 = "#N/A To Blank";
                    optionsRange.Offset[headRowCount + 1, -1].Value2 = "Format";
                    optionsRange.Offset[headRowCount + 2, -1].Value2 = "Export Column";
                    this.SetCellStyle(optionsRange.Resize[4].Offset[headRowCount - 1, -1], LabelStyle);
                }
                int existingCols = 0;
                Range exportColRange = null;
                // The offset is 0-based here, so existingHeaderRows + 2 rows down is the
                // export-column row, the fourth option row when there is one header.
                if (this.existingOptionsRange != null)
                {
                    existingCols = this.existingOptionsRange.Columns.Count;
                    if (this.existingOptionsRange.Rows.Count > this.existingHeaderRows + 2)
                    {
                        exportColRange = this.existingOptionsRange.Offset[this.existingHeaderRows + 2, 0].Resize[1, this.existingOptionsRange.Columns.Count];
                    }
                }
                int i = 0;

                // Row headRowCount holds the header and the next row the #N/A flag, written as a
                // bool.
                foreach (var item in this.ExportItems)
                {
                    CalculationHelper.SetCellValue((Range)optionsRange.Cells[headRowCount, i + 1], item.Header);
                    CalculationHelper.SetCellValue((Range)optionsRange.Cells[headRowCount + 1, i + 1], item.HashNA2BlankAsBool);
                    // The format and export-column formula are written only when those rows exist
                    // or are wanted. An empty formula clears the cell.
                    if (this.writeFormatsAndExportCols == true)
                    {
                        CalculationHelper.SetCellValue((Range)optionsRange.Cells[headRowCount + 2, i + 1], item.Format);
                        var formula = item.ExportCol.FormulaText;
                        ((Range)optionsRange.Cells[headRowCount + 3, i + 1]).Formula = string.IsNullOrEmpty(formula) ? "" : ("=" + formula);
                    }
                    i++;
                }
                // When the range lost columns, the now unused export-column cells are cleared;
                // e.g. 5 old columns and 3 items clear columns 4–5 of that row.
                if (i < existingCols && exportColRange != null)
                    exportColRange.Offset[0, i].Resize[1, existingCols - i].Clear();
                // Value styling covers the rows under the headers: the flag row only, or the flag,
                // format and export-column rows.
                this.SetCellStyle(optionsRange.Resize[this.writeFormatsAndExportCols ? 3 : 1, i].Offset[headRowCount, 0], ValueStyle);
            }
            // A path held in a cell gets its label and value here.
            var pathRange = this.FilePath.PathRange.EvaluatedValue as Range;
            if (pathRange != null)
            {
                if (this.FilePath.WriteFileNamesLabel)
                {
                    if (pathRange.Column > 1)
                    {
                        pathRange.Offset[0, -1].Value2 = "Filename";
                        this.SetCellStyle(pathRange.Offset[0, -1], LabelStyle);
                    }
                }
                if (this.FilePath.WriteFileName)
                {
                    // A relative path is written as a RelativePath.SK formula, relative to the
                    // active workbook's folder.
                    if (this.FilePath.UseRelativePath)
                    {
                        var wb = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.FullName;
                        wb = System.IO.Path.GetDirectoryName(wb);
                        pathRange.Formula = "=RelativePath.SK(\"" + this.FilePath.FileNames.RelativePath(wb) + "\")";
                    }
                    else
                        pathRange.Value = this.FilePath.FileNames;
                    this.SetCellStyle(pathRange, ValueStyle);
                }
            }
            // Keeps a linked headers cell in step with the FileHasHeaders option, writing 0 or 1.
            if (this.headersRange != null)
            {
                var headersCell = this.headersRange.EvaluatedValue as Range;
                if (headersCell != null)
                    headersCell.Resize[1, 1].Value2 = (double)FileHeadersValue;
            }
        }

        private string _HeaderRows = "1";
        /// <summary>
        /// Only integer text is stored; other input is ignored. The options range is still
        /// recalculated and the change raised, so the box shows the value that was kept.
        /// </summary>
        public string HeaderRows
        {
            get { return this._HeaderRows; }
            set
            {

                int res;
                if (int.TryParse(value, out res))
                {
                    this._HeaderRows = value;
                }
                this.UpdateOptionsRange();
                this.RaisePropertyChanged("HeaderRows");

            }
        }

        private string _FooterRows = "0";
        /// <summary>
        /// Same handling as HeaderRows.
        /// </summary>
        public string FooterRows
        {
            get { return this._FooterRows; }
            set
            {
                int res;
                if (int.TryParse(value, out res))
                {
                    this._FooterRows = value;
                }
                this.UpdateOptionsRange();
                this.RaisePropertyChanged("FooterRows");

            }
        }
        private RefEditValue _ExportColumns;
        public RefEditValue ExportColumns
        {
            get { return this._ExportColumns; }
            set
            {
                this._ExportColumns = value;
                this.RaisePropertyChanged("ExportColumns");
            }
        }
        private RefEditValue _IntoFiles;
        /// <summary>
        /// Holds the file-name pattern that UpdateFormula writes inside IntoFiles.SK.
        /// </summary>
        public RefEditValue IntoFiles
        {
            get { return this._IntoFiles; }
            set
            {
                this._IntoFiles = value;
                this.RaisePropertyChanged("IntoFiles");
                this.UpdateColumnSpec();
            }
        }
        /// <summary>
        /// Summary pairs: the file name, when there is one, and the exported data's formula text.
        /// </summary>
        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            List<KeyValuePair<string, string>> descList = new List<KeyValuePair<string, string>>();
            if (this.FilePath != null && this.FilePath.HasFile)
                descList.Add(new KeyValuePair<string, string>("File", System.IO.Path.GetFileName(this.FilePath.FileNames)));
            if (this.DataRange != null)
                descList.Add(new KeyValuePair<string, string>("Exported Data", this.DataRange.FormulaText));
            return descList;
        }
        /// <summary>
        /// Reports the data range as the only input table when it evaluates to a range.
        /// </summary>
        protected override List<Range> GetInputDataRangeOverride()
        {
            List<Range> inputTables = new List<Range>();
            var input = this.DataRange.EvaluatedValue as Range;
            if (input != null) inputTables.Add(input);
            return inputTables;
        }
        /// <summary>
        /// Area the result needs around the formula cell: 1×1 at base, 4×2 in template mode. With
        /// column-spec labels it needs 4 rows without a table or 9 with one, and 1 + OptionsWidth
        /// columns, so a table with 3 export columns gives 9×4.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = width = 1;
            if (this.IsUsingTemplate)
            {
                height += 3;
                width += 1;
            }
            else if (this.writeColumnSpecLabel)
            {
                height += !this.IsIntoTable ? 3 : 8;
                width += this.OptionsWidth;
            }
        }
        /// <summary>
        /// Clears and fills InitialHeaders only when getInitial is true.
        /// </summary>
        private void GetHeaders(bool getInitial = false)
        {
            if (getInitial)
                this.InitialHeaders.Clear();
            var range = this.DataRange.EvaluatedValue as Range;
            int columns = range.Columns.Count;
            // With headers on and data below row 1, the headers are the cells above the data;
            // otherwise they are the 1-based positions "1", "2" and so on.
            if (this._IsHeadersChecked && range.Row > 1)
            {
                range = range.Resize[1, 1].Offset[-1, 0];
                for (int j = 0; j < columns; j++)
                {
                    var col = range.Offset[0, j].Value2;
                    if (getInitial)
                        this.InitialHeaders.Add(CellValueFormatter.CellValueToStr(col));
                }
            }
            else
            {
                for (int j = 0; j < columns; j++)
                {
                    if (getInitial)
                        this.InitialHeaders.Add(CellValueFormatter.CellValueToStr(j + 1d));

                }
            }

        }

        /// <summary>
        /// Raises the template tree's change notifications, then notifies that the template element
        /// itself changed.
        /// </summary>
        public void RaiseTreePropertyChanges()
        {
            this._UsingTemplateFormulaElement.RaiseTreeChildrenPropertyChanges();
            this.RaisePropertyChanged("UsingTemplateFormulaElement");
        }
    }
    #endregion
}
