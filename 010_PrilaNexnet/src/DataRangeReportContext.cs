using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// What the SelectRows.SK and PivotTable.SK editors share: one data range, with or without
    /// headers above the data, whose columns the filter tree and the report columns read.
    /// </summary>
    internal abstract class DataRangeReportContext : ReportFunctionContext, IFilterTreeContext, ReportFunctionContext.IReportColumnsContext
    {
        protected DataRangeReportContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext, object additionalParameter)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        public abstract string Title { get; }
        public abstract string DataRangeTitle { get; }

        protected abstract void OnDataRangeChanged();

        protected RefEditValue _DataRange;
        public RefEditValue DataRange
        {
            get { return _DataRange; }
            set
            {
                _DataRange = value;
                RaisePropertyChanged(nameof(DataRange));
                OnDataRangeChanged();
            }
        }

        protected bool _HeadersAboveData;
        public bool HeadersAboveData
        {
            get { return _HeadersAboveData; }
            set
            {
                _HeadersAboveData = value;
                LeftRangeInfo.SetColumnDisplayNames(_HeadersAboveData);
                RaisePropertyChanged(nameof(HeadersAboveData));
                UpdateFormula();
            }
        }

        protected bool _ShowHeadersAboveData;
        public bool ShowHeadersAboveData => _ShowHeadersAboveData;

        #region IFilterTreeContext, IReportColumnsContext

        public RefEditValue LeftRange => _DataRange;
        public FilterTree.TabularRangeInfo LeftRangeInfo { get; protected set; }
        /// <summary>Conditions compare the table's columns with values and with its own columns.</summary>
        public FilterTree.TabularRangeInfo RightRangeInfo => LeftRangeInfo;
        public bool IsCompareRows => false;
        public bool HasBoth => false;
        public FilterTree.TabularRangeInfo GetLeftRangeInfo() { return LeftRangeInfo; }
        public FilterTree.TabularRangeInfo GetRightRangeInfo() { return LeftRangeInfo; }
        public List<FilterTree.ColumnInfo> ReportInfos { get; protected set; } = new List<FilterTree.ColumnInfo>();

        public string GetDefaultHeader(ReportFunction function, string columnName)
        {
            return function != null && function.HasColName ? function.Description + " of " + columnName : columnName;
        }

        #endregion

        /// <summary>Asks for the data range, starting from the selection unless it is empty.</summary>
        protected void SelectDataRange(Excel.Range selection)
        {
            bool headers;
            if (((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                _DataRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(DataRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange, out headers);
            else
                _DataRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this, hasHeaders: true, rangeIncludesHeaders: true),
                    new RefEditWindow.Context(DataRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange, out headers);
            _HeadersAboveData = headers;
        }

        /// <summary>
        /// Reads the columns of a Report.SK argument into the editor's report items: a report
        /// function over a column of one of the ranges (the first that holds it) gives that
        /// column's item, anything else a custom item.
        /// </summary>
        internal static void LoadReportItems(ReportFunctionContext context, LoadFormulaHelper reportLoader, string headCellRange,
            params FilterTree.TabularRangeInfo[] ranges)
        {
            var columns = (IReportColumnsContext)context;
            foreach (IntPtr item in reportLoader?.Arguments ?? new IntPtr[0])
            {
                string formula = Handler._formulaNodeFormula(item);
                var function = ReportFunction.MatchFormula(context, formula, headCellRange,
                    out ReferenceHelpers.RangeReference range, out string expression, out bool isRowIndex);
                FilterTree.ColumnInfo info = null;
                for (int i = 0; function != null && range != null && info == null && i < ranges.Length; i++)
                {
                    if (ranges[i].IsInsideDataRange(range.SheetName, range.Start.Row, range.Start.Col, out int index))
                        info = ranges[i].ColumnInfos[index];
                }
                if (info != null)
                    context.ReportItems.Add(new ReportColumnItem(columns, info, function, columns.GetDefaultHeader(function, info.Description)));
                else
                    context.ReportItems.Add(new ReportColumnItem(columns, formula, "Custom"));
            }
        }

        protected FilterTree.ColumnInfo ColumnOf(Excel.Range cell)
        {
            int index;
            if (cell != null && LeftRangeInfo.IsInsideDataRange(cell.Worksheet.Name, cell.Row, cell.Column, out index))
                return LeftRangeInfo.ColumnInfos[index];
            return null;
        }

        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            var list = new List<Excel.Range>();
            if (_DataRange?.EvaluatedValue is Excel.Range range)
                list.Add(range);
            return list;
        }
    }
}
