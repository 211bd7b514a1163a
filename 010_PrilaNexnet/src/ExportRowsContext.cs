using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ExcelDna.Integration;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the ExportRows.SK editor, which writes the rows of a range to a delimited
    /// text file (DataFlowContext: "Export Delimited Text File"):
    /// =ExportRows.SK(data, file, Report.SK(column, ...), delimiter, Headers.SK(1)).
    /// Report.SK lists the first data cell of each exported column, in display order, when only
    /// some columns are exported. ExportedValues is its column grid.
    /// </summary>
    class ExportRowsContext : FunctionContextBase
    {
        /// <summary>Where the header row is: none, the first row of the data, or above it.</summary>
        internal enum X
        {
            Unchecked,
            Checked,
            Selected
        }

        /// <summary>One column of the data, as the grid shows it.</summary>
        internal class ColumnInfo
        {
            public string Header { get; set; }
            public string Format { get; set; } = "";
            public bool Export { get; set; }
            public int OriginalIndex { get; set; } = -1;
            public int DisplayIndex { get; set; } = -1;
        }

        protected bool initializing;

        public ExportRowsContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false, object additionalParameter = null)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        protected virtual string FunctionName => "ExportRows.SK";
        protected virtual string Title => "Export Rows";

        public string DataRangeTitle => "Select data to export";

        public List<ColumnInfo> ColumnInfos { get; private set; }
        public FilePathsArgument FilePath { get; private set; }

        void Initialize()
        {
            ColumnInfos = new List<ColumnInfo>();
            FilePath = new FilePathsArgument(this, () => { }, "Text Files (*.txt;*.csv)|*.txt;*.csv|All Files (*.*)|*.*", true);
        }

        RefEditValue _DataRange;
        public RefEditValue DataRange
        {
            get { return _DataRange; }
            set
            {
                _DataRange = value;
                RaisePropertyChanged(nameof(DataRange));
                UpdateColumnSpec();
                UpdateCalcPreviewAndFormula();
            }
        }

        X _HeadersValue = X.Selected;
        public X HeadersValue
        {
            get { return _HeadersValue; }
            set
            {
                _HeadersValue = value;
                RaisePropertyChanged(nameof(HeadersValue));
                RaisePropertyChanged(nameof(IsHeadersChecked));
                UpdateColumnSpec();
                UpdateCalcPreviewAndFormula();
            }
        }

        public bool IsHeadersChecked => _HeadersValue != X.Unchecked;

        string _Delimiter = ",";
        public string Delimiter
        {
            get { return _Delimiter; }
            set { _Delimiter = value; RaisePropertyChanged(nameof(Delimiter)); UpdateFormula(); }
        }

        bool _ExportSpecificColumns;
        public bool ExportSpecificColumns
        {
            get { return _ExportSpecificColumns; }
            set { _ExportSpecificColumns = value; RaisePropertyChanged(nameof(ExportSpecificColumns)); UpdateColumnSpec(); UpdateCalcPreviewAndFormula(); }
        }

        bool _ExportByColumnName = true;
        public bool ExportByColumnName
        {
            get { return _ExportByColumnName; }
            set
            {
                _ExportByColumnName = value;
                RaisePropertyChanged(nameof(ExportByColumnName));
                RaisePropertyChanged(nameof(ExportByColumnNumber));
                UpdateColumnSpec();
                UpdateCalcPreviewAndFormula();
            }
        }

        public bool ExportByColumnNumber
        {
            get { return !_ExportByColumnName; }
            set { ExportByColumnName = !value; }
        }

        ExportedValues _CalcPreview;
        public ExportedValues CalcPreview
        {
            get { return _CalcPreview; }
            private set { _CalcPreview = value; RaisePropertyChanged(nameof(CalcPreview)); }
        }

        /// <summary>The data rows the file gets (without a header row that is part of the data).</summary>
        Excel.Range DataRows
        {
            get
            {
                var range = _DataRange?.EvaluatedValue as Excel.Range;
                if (range != null && _HeadersValue == X.Selected && range.Rows.Count > 1)
                    range = range.get_Offset(1, 0).get_Resize(range.Rows.Count - 1, range.Columns.Count);
                return range;
            }
        }

        void UpdateColumnSpec()
        {
            if (initializing) return;
            var range = _DataRange?.EvaluatedValue as Excel.Range;
            if (range == null) return;
            // The grid shows the header row (of the data, or the row above it) and the first rows.
            if (_HeadersValue == X.Checked && range.Row > 1)
                range = range.get_Offset(-1, 0).get_Resize(range.Rows.Count + 1, range.Columns.Count);
            if (range.Rows.Count > 100)
                range = range.get_Resize(100, range.Columns.Count);
            CalcPreview = new ExportedValues(range, this);
        }

        public void OnColumnsChanged()
        {
            RaisePropertyChanged(nameof(ColumnInfos));
            UpdateFormula();
        }

        public void UpdateCalcPreviewAndFormula()
        {
            if (initializing) return;
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            initializing = true;
            Initialize();
            bool headers;
            if (((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                _DataRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(DataRangeTitle, Title), RefEdit.RequiredRange, out headers);
            else
                _DataRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this), new RefEditWindow.Context(DataRangeTitle, Title), RefEdit.RequiredRange, out headers);
            if (_DataRange == null)
                throw new OperationCanceledException();
            _HeadersValue = headers ? X.Selected : X.Unchecked;
            FilePath.ShowBrowse = true;
            initializing = false;
            UpdateColumnSpec();
            UpdateCalcPreviewAndFormula();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();
            loader.GetRangeArgument(0, out _DataRange);
            FilePath.Load(loader, 1);
            _HeadersValue = loader.Headers != null && loader.Headers.Contains(1) ? X.Selected : X.Unchecked;
            var exported = new List<int>();
            if (loader.GetFunctionArgument(2, out string name) && name == "Report.SK")
            {
                var data = _DataRange.EvaluatedValue as Excel.Range;
                foreach (IntPtr column in loader.GetArgumentLoader(2).Arguments)
                {
                    var cell = RefEditValue.FromFormulaText(Handler._formulaNodeFormula(column), this).EvaluatedValue as Excel.Range;
                    if (cell != null && data != null)
                        exported.Add(cell.Column - data.Column);
                }
                _ExportSpecificColumns = exported.Count > 0;
            }
            string delimiter = loader.GetScalarArgumentValue(3, out RefEditValue delimiterValue, typeof(string), false) as string;
            if (delimiter != null)
                _Delimiter = delimiter;
            initializing = false;
            UpdateColumnSpec();
            if (_ExportSpecificColumns)
            {
                foreach (var info in ColumnInfos)
                    info.Export = exported.Contains(info.OriginalIndex);
                // Exported columns take the display order of the Report.SK list.
                int order = 0;
                foreach (int index in exported)
                {
                    var info = ColumnInfos.FirstOrDefault(c => c.OriginalIndex == index);
                    if (info != null) info.DisplayIndex = order++;
                }
                foreach (var info in ColumnInfos.Where(c => !c.Export))
                    info.DisplayIndex = order++;
            }
            FilePath.WriteFileNamesLabel = false;
            UpdateFormula();
        }

        /// <summary>Arguments after the delimiter (ExportToText.SK adds the newline type).</summary>
        protected virtual void AppendOptions(StringBuilder sb)
        {
        }

        public override void UpdateFormula()
        {
            if (initializing || _DataRange == null || FilePath == null) return;
            var sb = new StringBuilder("=" + FunctionName + "(");
            sb.Append(_DataRange.FormulaText).Append(",");
            if (FilePath.PathRange.EvaluatedValue is Excel.Range)
                sb.Append(FilePath.PathRange.FormulaText);
            else
                sb.Append((FilePath.FileNames ?? "").AsQuoted());
            sb.Append(",");
            var data = DataRows;
            if (ExportSpecificColumns && data != null)
            {
                var first = data.get_Resize(1, 1);
                sb.Append("Report.SK(")
                  .Append(string.Join(",", ColumnInfos.Where(c => c.Export).OrderBy(c => c.DisplayIndex)
                      .Select(c => CalculationHelper.FullAddress(first.get_Offset(0, c.OriginalIndex)))))
                  .Append(")");
            }
            sb.Append(",").Append(_Delimiter.AsQuoted());
            AppendOptions(sb);
            if (IsHeadersChecked)
                sb.Append(",Headers.SK(1)");
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        /// <summary>The formula writes a file; its cell shows the file's path.</summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = width = 1;
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("File", FilePath?.FileNames ?? "") };
        }

        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            var list = new List<Excel.Range>();
            if (_DataRange?.EvaluatedValue is Excel.Range range)
                list.Add(range);
            return list;
        }
    }

    /// <summary>
    /// View model of the ExportToText.SK editor: the same export as ExportRows.SK (its later
    /// name), with the newline type after the delimiter ("CRLF" or "LF").
    /// </summary>
    class ExportToTextContext : ExportRowsContext
    {
        public ExportToTextContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false, object additionalParameter = null)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        protected override string FunctionName => "ExportToText.SK";
        protected override string Title => "Export To Text";

        string _NewlineType = "CRLF";
        public string NewlineType
        {
            get { return _NewlineType; }
            set { _NewlineType = value; RaisePropertyChanged(nameof(NewlineType)); UpdateFormula(); }
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            base.LoadExistingFormula(loader);
            string newline = loader.GetScalarArgumentValue(4, out RefEditValue value, typeof(string), false) as string;
            if (newline != null)
            {
                _NewlineType = newline;
                UpdateFormula();
            }
        }

        protected override void AppendOptions(StringBuilder sb)
        {
            sb.Append(",").Append(_NewlineType.AsQuoted());
        }
    }
}
