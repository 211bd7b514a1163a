using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the DataFromText.SK editor (a delimited text file into the sheet), the text
    /// counterpart of DataFromExcelContext's columnar import:
    /// =DataFromText.SK(paths, headers, columns, discardBlankRows, maxLines), where columns is the
    /// array of the chosen columns' match texts (header names, or 1-based numbers without
    /// headers) and is left out to import every column. Values is its preview grid.
    /// </summary>
    class DataFromTextContext : DataFromXFunctionContext
    {
        /// <summary>A column chosen for the import (ColumnSpecs in the window).</summary>
        internal class ImportColumnItem : PropertyChangedNotifier
        {
            readonly DataFromTextContext context;
            bool _IsSelected;

            public ImportColumnItem(DataFromTextContext context, ColumnInfo info)
            {
                this.context = context;
                Info = new ColumnInfo { Header = info.Header, MatchText = info.MatchText, DefaultValue = info.DefaultValue, MatchType = info.MatchType, MatchIndex = info.MatchIndex, IfErrorValue = info.IfErrorValue, Format = info.Format };
                DeleteItem = new DelegateCommand(c =>
                {
                    context.ImportColumns.Remove(this);
                    context.OnColumnsChanged();
                });
            }

            public ColumnInfo Info { get; private set; }
            public string Header { get { return Info.Header; } set { Info.Header = value; RaisePropertyChanged(nameof(Header)); context.UpdateFormula(); } }
            public string MatchText { get { return Info.MatchText; } set { Info.MatchText = value; RaisePropertyChanged(nameof(MatchText)); context.OnColumnsChanged(); } }
            public string MatchType { get { return Info.MatchType; } set { Info.MatchType = value; RaisePropertyChanged(nameof(MatchType)); context.OnColumnsChanged(); } }
            public bool IsSelected { get { return _IsSelected; } set { _IsSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
            public DelegateCommand DeleteItem { get; private set; }
        }

        bool initializing;

        public DataFromTextContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        public ObservableCollection<ImportColumnItem> ImportColumns { get; private set; } = new ObservableCollection<ImportColumnItem>();

        /// <summary>For each column of the file, the indexes of the import columns that take it.</summary>
        public List<List<int>> SourceColumnMapping = new List<List<int>>();
        public bool ColumnMappingChanged = true;

        public FilePathsArgument FilePaths { get; private set; }
        public DelegateCommand<ColumnInfo> AddSelectedColumn { get; private set; }
        public DelegateCommand ImportAllColumnsCommand { get; private set; }

        void Initialize()
        {
            ColumnInfos = new List<ColumnInfo>();
            FilePaths = new FilePathsArgument(this, UpdateCalcPreview, "Text Files (*.txt;*.csv)|*.txt;*.csv|All Files (*.*)|*.*");
            AddSelectedColumn = new DelegateCommand<ColumnInfo>(OnAddSelectedColumn);
            ImportAllColumnsCommand = new DelegateCommand(c => ImportAllColumns());
        }

        bool _IsHeadersChecked = true;
        public bool IsHeadersChecked
        {
            get { return _IsHeadersChecked; }
            set
            {
                _IsHeadersChecked = value;
                RaisePropertyChanged(nameof(IsHeadersChecked));
                ImportColumns.Clear();
                UpdateCalcPreview();
                ImportAllColumns();
            }
        }

        /// <summary>Each line is one value (no columns): blanks then default to empty, not #N/A.</summary>
        bool _IsLinewise;
        public bool IsLinewise
        {
            get { return _IsLinewise; }
            set { _IsLinewise = value; RaisePropertyChanged(nameof(IsLinewise)); UpdateFormula(); }
        }

        bool _DiscardBlankRows = true;
        public bool DiscardBlankRows
        {
            get { return _DiscardBlankRows; }
            set { _DiscardBlankRows = value; RaisePropertyChanged(nameof(DiscardBlankRows)); UpdateFormula(); }
        }

        string _MaxLines = "";
        public string MaxLines
        {
            get { return _MaxLines; }
            set { _MaxLines = value; RaisePropertyChanged(nameof(MaxLines)); UpdateFormula(); }
        }

        string _SearchColumn = "";
        public string SearchColumn
        {
            get { return _SearchColumn; }
            set { _SearchColumn = value ?? ""; RaisePropertyChanged(nameof(SearchColumn)); UpdateCalcPreview(); }
        }

        Values _CalcPreview;
        public Values CalcPreview
        {
            get { return _CalcPreview; }
            private set { _CalcPreview = value; RaisePropertyChanged(nameof(CalcPreview)); }
        }

        /// <summary>
        /// Reads the first lines of the file through the engine (the formula without a column
        /// list) into the preview grid, which fills ColumnInfos.
        /// </summary>
        public void UpdateCalcPreview()
        {
            if (initializing || FilePaths == null || !FilePaths.HasFile)
                return;
            object values = RunFormula("DataFromText.SK(" + FilePaths.FileNames.AsQuoted() + "," + (IsHeadersChecked ? "1" : "0") + ",,FALSE,100)");
            CalcPreview = new Values(values, this);
        }

        internal void OnColumnsChanged()
        {
            ColumnMappingChanged = true;
            UpdateFormula();
        }

        public void UpdateColumnMapping()
        {
            if (!ColumnMappingChanged)
                return;
            SourceColumnMapping.Clear();
            for (int i = 0; i < ImportColumns.Count; i++)
            {
                int source = ColumnInfos.FindIndex(c => c.MatchText == ImportColumns[i].MatchText);
                if (source < 0) continue;
                while (SourceColumnMapping.Count <= source)
                    SourceColumnMapping.Add(new List<int>());
                SourceColumnMapping[source].Add(i);
            }
            ColumnMappingChanged = false;
        }

        public void OnAddSelectedColumn(DelegateCommand<ColumnInfo> command, ColumnInfo info)
        {
            ImportColumns.Add(new ImportColumnItem(this, info));
            OnColumnsChanged();
        }

        void ImportAllColumns()
        {
            ImportColumns.Clear();
            foreach (var info in ColumnInfos.Where(c => c.MatchType != "filename" && c.MatchType != "filepath" && c.MatchType != "row"))
                ImportColumns.Add(new ImportColumnItem(this, info));
            OnColumnsChanged();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            initializing = true;
            Initialize();
            if (!FilePaths.InterpretRangeAsPath(selection))
                FilePaths.ShowBrowse = true;
            initializing = false;
            UpdateCalcPreview();
            ImportAllColumns();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();
            FilePaths.Load(loader, 0);
            var headers = loader.GetScalarArgumentValue(1, out RefEditValue headersValue, typeof(double), false) as double?;
            _IsHeadersChecked = !headers.HasValue || headers.Value != 0;
            var chosen = new List<string>();
            IntPtr columns = loader.Arguments.ElementAtOrDefault(2);
            if (columns != IntPtr.Zero)
            {
                using (var value = new ExpressionValue(Handler._formulaNodeValuePtr(columns)))
                {
                    if (value.IsArray)
                        for (int r = 0; r < value.Rows; r++)
                            for (int c = 0; c < value.Cols; c++)
                                chosen.Add(CellValueFormatter.CellValueToStr(value.GetArrayCellValue(r, c)));
                    else if (value.ScalarValue != null)
                        chosen.Add(CellValueFormatter.CellValueToStr(value.ScalarValue));
                }
            }
            var discard = loader.GetScalarArgumentValue(3, out RefEditValue discardValue, typeof(double), false) as double?;
            _DiscardBlankRows = !discard.HasValue || discard.Value != 0;
            var maxLines = loader.GetScalarArgumentValue(4, out RefEditValue maxLinesValue, typeof(double), false) as double?;
            _MaxLines = maxLines.HasValue ? ((int)maxLines.Value).ToString() : "";
            initializing = false;
            UpdateCalcPreview();
            if (chosen.Count == 0)
                ImportAllColumns();
            else
            {
                foreach (var text in chosen)
                {
                    var info = ColumnInfos.FirstOrDefault(c => c.MatchText == text);
                    if (info != null)
                        ImportColumns.Add(new ImportColumnItem(this, info));
                }
                OnColumnsChanged();
            }
        }

        public override void UpdateFormula()
        {
            if (initializing || FilePaths == null) return;
            var sb = new StringBuilder("=DataFromText.SK(");
            if (FilePaths.PathRange.EvaluatedValue is Excel.Range)
                sb.Append(FilePaths.PathRange.FormulaText);
            else
                sb.Append((FilePaths.FileNames ?? "").AsQuoted());
            sb.Append(",").Append(IsHeadersChecked ? "1" : "0").Append(",");
            // The column list is written only when it differs from "every column, in order".
            var all = ColumnInfos.Select(c => c.MatchText).ToList();
            var chosen = ImportColumns.Select(c => c.MatchText).ToList();
            if (!chosen.SequenceEqual(all))
                sb.Append("{").Append(string.Join(",", chosen.Select(t => IsHeadersChecked ? t.AsQuoted() : t))).Append("}");
            sb.Append(",").Append(DiscardBlankRows ? "TRUE" : "FALSE").Append(",").Append(MaxLines);
            TrimFormula(sb);
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        protected override void GetResultSize(out int height, out int width)
        {
            height = CalcPreview?.Rows ?? 1;
            width = Math.Max(1, ImportColumns.Count);
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("File", FilePaths?.FileNames ?? "") };
        }

        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            return new List<Excel.Range>();
        }
    }
}
