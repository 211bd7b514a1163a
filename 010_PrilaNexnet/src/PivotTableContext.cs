using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using ExcelDna.Integration;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the PivotTable.SK editor:
    /// =PivotTable.SK(data, PivotRowsBy.SK(cell, "name")..., PivotColumnsBy.SK(cell, "name")..., Report.SK(SUM(cell), ...)),
    /// where each cell is the first data cell of a column (as CalculationHelper writes an Excel
    /// pivot table out). The window drags columns (ColumnItem) into rows, columns and values.
    /// </summary>
    internal class PivotTableContext : DataRangeReportContext
    {
        /// <summary>A column of the data, as dragged in the window.</summary>
        internal class ColumnItem : PropertyChangedNotifier
        {
            public ColumnItem(PivotTableContext context, FilterTree.ColumnInfo info)
            {
                Info = info;
                DeleteCommand = new DelegateCommand(c =>
                {
                    context.PivotRows.Remove(this);
                    context.PivotColumns.Remove(this);
                });
            }

            public FilterTree.ColumnInfo Info { get; private set; }
            public string Name => Info.Description;
            public DelegateCommand DeleteCommand { get; private set; }
        }

        /// <summary>The aggregates of the values area (those an Excel pivot table offers).</summary>
        public static readonly List<ReportFunction> ReportFunctions = new List<ReportFunction>()
        {
            new ReportFunction("SUM(@)", "Sum", true),
            new ReportFunction("COUNTA(@)", "Count", true),
            new ReportFunction("COUNT(@)", "Count Numbers", true),
            new ReportFunction("AVERAGE(@)", "Average", true),
            new ReportFunction("MAX(@)", "Max", true),
            new ReportFunction("MIN(@)", "Min", true),
            new ReportFunction("PRODUCT(@)", "Product", true),
            new ReportFunction("STDEV.S(@)", "StdDev", true),
            new ReportFunction("STDEV.P(@)", "StdDevp", true),
            new ReportFunction("VAR.S(@)", "Var", true),
            new ReportFunction("VAR.P(@)", "Varp", true),
            new ReportFunction("COUNTA(RemoveDuplicates.SK(@))", "Distinct Count", true),
        };

        bool initializing;

        public PivotTableContext(Excel.Range selection, IntPtr formulaNodePtr, object additionalParameter, bool minimalContext)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        void Initialize()
        {
            LeftRangeInfo = new FilterTree.TabularRangeInfo();
            PivotRows.CollectionChanged += (s, e) => UpdateFormula();
            PivotColumns.CollectionChanged += (s, e) => UpdateFormula();
            ReportItems.CollectionChanged += (s, e) => UpdateFormula();
        }

        public override string Title => "Pivot Table";
        public override string DataRangeTitle => "Select the data to pivot";

        /// <summary>The data's columns, to drag from.</summary>
        public ObservableCollection<ColumnItem> Columns { get; } = new ObservableCollection<ColumnItem>();
        public ObservableCollection<ColumnItem> PivotRows { get; } = new ObservableCollection<ColumnItem>();
        public ObservableCollection<ColumnItem> PivotColumns { get; } = new ObservableCollection<ColumnItem>();

        public void AddPivotRow(FilterTree.ColumnInfo info)
        {
            if (info != null && !PivotRows.Any(r => r.Info == info))
                PivotRows.Add(new ColumnItem(this, info));
        }

        public void AddPivotColumn(FilterTree.ColumnInfo info)
        {
            if (info != null && !PivotColumns.Any(c => c.Info == info))
                PivotColumns.Add(new ColumnItem(this, info));
        }

        public void AddReportColumn(FilterTree.ColumnInfo info)
        {
            if (info != null)
                ReportItems.Add(new ReportColumnItem(this, info, ReportFunctions[0], GetDefaultHeader(ReportFunctions[0], info.Description)));
        }

        protected override void OnDataRangeChanged()
        {
            var range = _DataRange?.EvaluatedValue as Excel.Range;
            if (range == null)
            {
                if (LeftRangeInfo.ColumnInfos.Count == 0)
                    throw new OperationCanceledException();
                return;
            }
            LeftRangeInfo.SetDataRange(range, Columns.Count > 0, ref _ShowHeadersAboveData, ref _HeadersAboveData, out List<FilterTree.ColumnInfo> removedInfos);
            LeftRangeInfo.SetColumnDisplayNames(_HeadersAboveData);
            ReportInfos = LeftRangeInfo.ColumnInfos.ToList();
            Columns.Clear();
            foreach (var info in LeftRangeInfo.ColumnInfos)
                Columns.Add(new ColumnItem(this, info));
            PivotRows.RemoveWhere(r => removedInfos.Contains(r.Info));
            PivotColumns.RemoveWhere(c => removedInfos.Contains(c.Info));
            ReportItems.RemoveWhere(r => !r.IsCustom && removedInfos.Contains(r.Info));
            RaisePropertyChanged(nameof(ReportInfos));
            RaisePropertyChanged(nameof(ShowHeadersAboveData));
            RaisePropertyChanged(nameof(HeadersAboveData));
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            initializing = true;
            Initialize();
            SelectDataRange(selection);
            OnDataRangeChanged();
            initializing = false;
            UpdateFormula();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();
            loader.GetRangeArgument(0, out _DataRange);
            // A pivot written from an Excel pivot table has its headers above the data.
            _HeadersAboveData = true;
            OnDataRangeChanged();
            for (int i = 1; i < loader.ArgumentCount; i++)
            {
                if (!loader.GetFunctionArgument(i, out string name)) continue;
                var argLoader = loader.GetArgumentLoader(i);
                if (name == "PivotRowsBy.SK" || name == "PivotColumnsBy.SK")
                {
                    argLoader.GetRangeArgument(0, out RefEditValue cell);
                    var info = ColumnOf(cell.EvaluatedValue as Excel.Range);
                    if (info == null) continue;
                    if (name == "PivotRowsBy.SK") AddPivotRow(info); else AddPivotColumn(info);
                }
                else if (name == "Report.SK")
                    LoadReportItems(this, argLoader, null, LeftRangeInfo);
            }
            UpdateOldReportColumns();
            initializing = false;
            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            if (initializing || _DataRange == null) return;
            var sb = new StringBuilder("=PivotTable.SK(");
            sb.Append(_DataRange.FormulaText);
            foreach (var row in PivotRows)
                sb.Append(",PivotRowsBy.SK(").Append(row.Info.GetFormulaText(this)).Append(",").Append(StringUtils.AsQuoted(row.Name)).Append(")");
            foreach (var column in PivotColumns)
                sb.Append(",PivotColumnsBy.SK(").Append(column.Info.GetFormulaText(this)).Append(",").Append(StringUtils.AsQuoted(column.Name)).Append(")");
            sb.Append(",Report.SK(").Append(string.Join(",", ReportItems.Select(r => r.GetFormulaText()))).Append(")");
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        protected override void GetResultSize(out int height, out int width)
        {
            var range = _DataRange?.EvaluatedValue as Excel.Range;
            height = range?.Rows.Count ?? 1;
            width = Math.Max(1, PivotRows.Count + ReportItems.Count);
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var list = new List<KeyValuePair<string, string>>();
            if (PivotRows.Count > 0)
                list.Add(new KeyValuePair<string, string>("Rows", string.Join(", ", PivotRows.Select(r => r.Name))));
            if (PivotColumns.Count > 0)
                list.Add(new KeyValuePair<string, string>("Columns", string.Join(", ", PivotColumns.Select(c => c.Name))));
            return list;
        }
    }
}
