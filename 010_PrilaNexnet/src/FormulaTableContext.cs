/*
 * Builds the view model for a window that lists a workbook's formulas and constants and lets the
 * user filter and export them. The constructor asks CalculationHandler for all formulas while
 * ExcelEventHandlers.IsCalculating is raised, loads the returned pointer into FormulaRegions, and
 * turns each region into a FormulaContext or ConstantContext row held in the public lists. Those
 * lists are wrapped in collection views, and the formula view gets a filter that reads ShowImport,
 * ShowExport, ShowCalculate, HideFormulasWithoutRemarks and SearchFormula. The commands export
 * both full lists to a new workbook or set the filter states.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    class FormulaTableContext :WindowContext
    {
        private string _Message;
        private string _SearchFormula;
        private bool _HideFormulasWithoutRemarks;
        /// <summary>
        /// All three classification flags start true, so at first the filter passes every
        /// classification and ShowAllFormulaClassifications reads true.
        /// </summary>
        private bool _ShowImport = true;
        private bool _ShowExport = true;
        private bool _ShowCalculate = true;

        public FormulaTableContext()
        {
            _FormulaList = new List<FormulaContext>();
            _ConstantList = new List<ConstantContext>();

            DownloadCommand = new DelegateCommand(OnDownloadCommandExecuted);

            HideFormulasWithoutRemarksCommand = new DelegateCommand(OnHideFormulasWithoutRemarksCommandExecuted);
            ShowAllCommand = new DelegateCommand(OnShowAllCommandExecuted);

            // This is the Excel instance hosting the add-in, and it is used below only to reach
            // the active workbook for array formula ranges.
            Excel.Application xlApp = (Excel.Application)ExcelDnaUtil.Application;

            // IsCalculating is held true only around the native call that collects every formula.
            ExcelEventHandlers.IsCalculating = true;
            IntPtr result = CalculationHandler._getAllFormulas();
            ExcelEventHandlers.IsCalculating = false;
            // A zero pointer means there is nothing to list: both lists stay empty and both
            // collection views are created over them.
            if (result == IntPtr.Zero)
            {
                FormulaList = new System.Windows.Data.ListCollectionView(_FormulaList);
                ConstantList = new System.Windows.Data.ListCollectionView(_ConstantList);
                return;
            }

            // Load's three flags are passed as they stand. After loading, Formulas supplies the
            // rows for the formula list and Constants, which may be null, supplies the constant
            // rows.
            FormulaRegions formulaRegions = new FormulaRegions(result);
            formulaRegions.Load(true, false, true);

            foreach(CellRegion region in formulaRegions.Formulas)
            {
                // FormulaInfo must be assigned before any other property, because every
                // FormulaContext property reads or writes through it.
                FormulaContext c = new FormulaContext(this);
                c.FormulaInfo = new FormulaInfo();
                c.Range = region.Ranges;
                c.Region = region;
                c.SheetName = region.SheetName;
                c.IsArrayFormula = region.IsArrayFormula;

                // For an array formula the stored range is rebuilt, with the row count from
                // CalculationHelper and the column count from the looked-up range. For example, a
                // range starting at row 5, column 2 with 3 rows and 2 columns gives rows 5..7 and
                // columns 2..3. A row count of 0 or less collapses to the single starting row.
                if (c.IsArrayFormula)
                {
                    Excel.Range analysisRange;

                    CalculationHelper.GetRange(xlApp.ActiveWorkbook, c.SheetName, region.AreaRegion, out analysisRange);
                    int rowCount = CalculationHelper.GetRowsOfArrayFormula(c.SheetName, analysisRange.Row, analysisRange.Column);

                    int fromRow = analysisRange.Row;
                    int toRow = fromRow + (rowCount <= 0 ? 0 : rowCount - 1);

                    int fromCol = analysisRange.Column;
                    int toCol = fromCol + (analysisRange.Columns.Count - 1);

                    string rangeFrom = ReferenceHelpers.RowColToAddress(fromRow, fromCol, false, false);
                    string rangeTo= ReferenceHelpers.RowColToAddress(toRow, toCol, false, false);

                    // Excel's row and column numbers start at 1, so one is subtracted from each to
                    // build the Area. Range gets the one-based address texts joined with a colon.
                    c.Region.AreaRegion = new Area(fromRow-1, toRow-1, fromCol-1, toCol-1);
                    c.Range = rangeFrom + ":" + rangeTo;
                }

                // Only the top-left cell of the region is read. Regions whose formula comes back
                // null or empty are skipped and never appear in the list.
                string f = getFormula(region.GetRange(region.AreaRegion).Resize[1, 1]);

                if (f != null && f.Length > 0)
                {
                    // Drops the first character of the returned text before storing it. The search
                    // filter and the export both work on this shortened text.
                    c.Formula = f.Remove(0, 1);
                    c.Remarks = region.Remarks;
                    c.Classification = region.FormulaClassification;
                    _FormulaList.Add(c);
                }
            }

            FormulaList = new System.Windows.Data.ListCollectionView(_FormulaList);

            // Rows pass three checks in order: classification, remarks, then search text. The
            // classification check is skipped while all three Show flags are on, and rows with any
            // classification other than the three named ones always pass it.
            FormulaList.Filter = delegate(object f)
            {
                FormulaContext c = f as FormulaContext;
                if (!(ShowAllFormulaClassifications.HasValue && ShowAllFormulaClassifications.Value))
                {
                    switch (c.Classification)
                    {
                        case FormulaClassification.Import:
                            if (!ShowImport) return false;
                            break;
                        case FormulaClassification.Export:
                            if (!ShowExport) return false;
                            break;
                        case FormulaClassification.Calculate:
                            if (!ShowCalculate) return false;
                            break;
                        default:
                            break;
                    }
                }

                if (HideFormulasWithoutRemarks)
                {
                    if (String.IsNullOrEmpty(c.Remarks)) return false;
                }

                if (String.IsNullOrEmpty(SearchFormula))
                    return true;

                // This is a case-insensitive substring match, so searching sum matches SUM(A1:A3).
                return c.FormulaInfo.Formula.IndexOf(SearchFormula, StringComparison.OrdinalIgnoreCase) >= 0;
            };

            // Constants may be null, in which case the constant view is built over the empty list.
            if (formulaRegions.Constants != null)
            {
                foreach (CellRegion region in formulaRegions.Constants)
                {
                    ConstantContext c = new ConstantContext(this);
                    c.ConstantInfo = new ConstantInfo();
                    c.Region = region;
                    c.SheetName = region.SheetName;
                    c.Range = region.Ranges;
                    c.Value = region.Value;
                    _ConstantList.Add(c);
                }
            }

            ConstantList = new System.Windows.Data.ListCollectionView(_ConstantList);
        }

        public string Message
        {
            get { return _Message; }
            set
            {
                _Message = value;
                RaisePropertyChanged("Message");
            }
        }

        /// <summary>
        /// Setting the search text re-runs the filter at once and also notifies FilterApplied,
        /// which depends on it.
        /// </summary>
        public string SearchFormula
        {
            get { return _SearchFormula; }
            set
            {
                _SearchFormula = value;
                RaisePropertyChanged("SearchFormula");
                RaisePropertyChanged("FilterApplied");
                FormulaList.Refresh();
            }
        }

        /// <summary>
        /// Unlike the other filter setters this one does not refresh FormulaList. The command
        /// handlers call Refresh after setting it.
        /// </summary>
        public bool HideFormulasWithoutRemarks
        {
            get { return _HideFormulasWithoutRemarks; }
            set
            {
                _HideFormulasWithoutRemarks = value;
                RaisePropertyChanged("FilterApplied");
                RaisePropertyChanged("HideFormulasWithoutRemarks");
            }
        }

        /// <summary>
        /// True when a search text is set, rows without remarks are hidden, or all three
        /// classifications are off. Turning off only one or two classifications leaves it false.
        /// </summary>
        public bool FilterApplied
        {
            get
            {
                return !String.IsNullOrEmpty(SearchFormula)
                    || HideFormulasWithoutRemarks
                    || (!ShowImport && !ShowExport && !ShowCalculate);
            }
        }


        /// <summary>
        /// Gives a tri-state summary of the three Show flags: true when all are on, false when all
        /// are off, null when mixed. Setting true or false writes all three backing fields
        /// directly, so the view refreshes once instead of three times. Setting null changes no
        /// flag but still raises every notification and refreshes.
        /// </summary>
        public bool? ShowAllFormulaClassifications
        {
            get
            {
                if (ShowImport && ShowExport && ShowCalculate)
                    return true;

                if (!ShowImport && !ShowExport && !ShowCalculate)
                    return false;

                return null;
            }
            set
            {
                if (value != null)
                {
                    _ShowImport = _ShowExport = _ShowCalculate = (bool)value;
                }

                RaisePropertyChanged("ShowImport");
                RaisePropertyChanged("ShowExport");
                RaisePropertyChanged("ShowCalculate");

                RaisePropertyChanged("ShowAllFormulaClassifications");
                RaisePropertyChanged("FilterApplied");
                FormulaList.Refresh();
            }
        }

        /// <summary>
        /// Each Show setter also notifies FilterApplied and ShowAllFormulaClassifications, since
        /// both derive from the three flags.
        /// </summary>
        public bool ShowImport
        {
            get { return _ShowImport; }
            set
            {
                _ShowImport = value;
                RaisePropertyChanged("ShowImport");
                RaisePropertyChanged("FilterApplied");
                RaisePropertyChanged("ShowAllFormulaClassifications");
                FormulaList.Refresh();
            }
        }

        public bool ShowExport
        {
            get { return _ShowExport; }
            set
            {
                _ShowExport = value;
                RaisePropertyChanged("ShowExport");
                RaisePropertyChanged("FilterApplied");
                RaisePropertyChanged("ShowAllFormulaClassifications");
                FormulaList.Refresh();
            }
        }

        public bool ShowCalculate
        {
            get { return _ShowCalculate; }
            set
            {
                _ShowCalculate = value;
                RaisePropertyChanged("ShowCalculate");
                RaisePropertyChanged("FilterApplied");
                RaisePropertyChanged("ShowAllFormulaClassifications");
                FormulaList.Refresh();
            }
        }

        /// <summary>
        /// Plain data holder for one formula row, which FormulaContext exposes to the view with
        /// change notifications.
        /// </summary>
        public class FormulaInfo
        {
            public CellRegion Region { get; set; }
            public string SheetName { get; set; }
            public string Range { get; set; }
            public string Formula { get; set; }

            public string Remarks { get; set; }

            public FormulaClassification Classification { get; set; }
            public bool IsArrayFormula { get; set; }
        }

        public class FormulaContext : PropertyChangedNotifier
        {

            private FormulaTableContext ParentContext;

            public FormulaContext(FormulaTableContext context)
            {
                ParentContext = context;
            }

            public FormulaInfo FormulaInfo { get; set; }

            /// <summary>
            /// Region passes straight through to FormulaInfo and raises no change notification.
            /// </summary>
            public CellRegion Region { get { return FormulaInfo.Region; } set { FormulaInfo.Region = value; } }

            public string SheetName
            {
                get { return FormulaInfo.SheetName; }
                set {
                    FormulaInfo.SheetName = value;
                    RaisePropertyChanged("SheetName");
                }
            }

            public string Range {
                get { return FormulaInfo.Range; }
                set
                {
                    FormulaInfo.Range = value;
                    RaisePropertyChanged("Range");
                }
            }

            public string Formula
            {
                get { return FormulaInfo.Formula; }
                set
                {
                    FormulaInfo.Formula = value;
                    RaisePropertyChanged("Formula");
                }
            }

            public string Remarks
            {
                get { return FormulaInfo.Remarks; }
                set
                {
                    FormulaInfo.Remarks= value;
                    RaisePropertyChanged("Remarks");
                    // Background derives from Remarks, so it is announced as changed too.
                    RaisePropertyChanged("Background");
                }
            }

            /// <summary>
            /// One static brush is shared by every row. Rows without remarks return null, which
            /// leaves the background unset.
            /// </summary>
            static System.Windows.Media.SolidColorBrush remarksBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.BlanchedAlmond);

            public System.Windows.Media.SolidColorBrush Background
            {
                get
                {
                    if (!String.IsNullOrEmpty(FormulaInfo.Remarks))
                        return remarksBrush;

                    return null;
                }
            }

            public FormulaClassification Classification
            {
                get { return FormulaInfo.Classification; }
                set
                {
                    FormulaInfo.Classification = value;
                    RaisePropertyChanged("Classification");
                }
            }

            public bool IsArrayFormula
            {
                get { return FormulaInfo.IsArrayFormula; }
                set
                {
                    FormulaInfo.IsArrayFormula = value;
                    RaisePropertyChanged("IsArrayFormula");
                }
            }
        }


        /// <summary>
        /// Plain data holder for one constant row. ConstantContext wraps it the same way
        /// FormulaContext wraps FormulaInfo, so ConstantInfo must be set before the other
        /// properties are used.
        /// </summary>
        public class ConstantInfo
        {
            public CellRegion Region { get; set; }
            public string SheetName { get; set; }
            public string Range { get; set; }
            public string Value { get; set; }
        }

        public class ConstantContext : PropertyChangedNotifier
        {

            private FormulaTableContext ParentContext;

            public ConstantContext(FormulaTableContext context)
            {
                ParentContext = context;
            }

            public ConstantInfo ConstantInfo { get; set; }
            public CellRegion Region { get { return ConstantInfo.Region; } set { ConstantInfo.Region = value; } }

            public string SheetName
            {
                get { return ConstantInfo.SheetName; }
                set
                {
                    ConstantInfo.SheetName = value;
                    RaisePropertyChanged("SheetName");
                }
            }
            public string Range
            {
                get { return ConstantInfo.Range; }
                set
                {
                    ConstantInfo.Range= value;
                    RaisePropertyChanged("Range");
                }
            }

            public string Value
            {
                get { return ConstantInfo.Value; }
                set
                {
                    ConstantInfo.Value = value;
                    RaisePropertyChanged("Value");
                }
            }
        }

        /// <summary>
        /// The lists hold every row and FormulaList and ConstantList are views over them. The
        /// export reads the lists, so filtering never limits what is exported.
        /// </summary>
        public List<FormulaContext> _FormulaList;
        public System.ComponentModel.ICollectionView FormulaList { get; private set; }

        public List<ConstantContext> _ConstantList;
        public System.ComponentModel.ICollectionView ConstantList { get; private set; }

        public DelegateCommand DownloadCommand { get; }
        /// <summary>
        /// Starts a separate, visible Excel instance rather than using the hosting one, and fills a
        /// new workbook. Headers go in row 1, and row n of a list goes in row n+1.
        /// </summary>
        private void OnDownloadCommandExecuted(DelegateCommand command)
        {
            var excelApp = new Excel.Application();
            excelApp.Visible = true;

            Excel.Workbook wbk = excelApp.Workbooks.Add();

            Excel.Worksheet sheet = (Excel.Worksheet)wbk.Worksheets[1];
            sheet.Name = "Constants";

            int line = 0;
            sheet.Cells[1, 1].Value = "SheetName";
            sheet.Cells[1, 2].Value = "Range";
            sheet.Cells[1, 3].Value = "Value";
            sheet.Cells[1, 1].EntireRow.Font.Bold = true;

            foreach (FormulaTableContext.ConstantContext c in _ConstantList)
            {
                line++;

                // Add
                sheet.Cells[line + 1, 1].Value = c.SheetName;
                sheet.Cells[line + 1, 2].Value = c.Range;
                sheet.Cells[line + 1, 3].Value = c.Value;
            }

            // Worksheets.Add with no arguments inserts the new sheet before the active one, so
            // Formulas ends up in front of Constants.
            sheet = (Excel.Worksheet)wbk.Worksheets.Add();
            sheet.Name = "Formulas";

            line = 0;
            sheet.Cells[1, 1].Value = "SheetName";
            sheet.Cells[1, 2].Value = "Range";
            sheet.Cells[1, 3].Value = "Formula";
            sheet.Cells[1, 4].Value = "Classification";
            sheet.Cells[1, 5].Value = "Is Array Formula";
            sheet.Cells[1, 6].Value = "Remarks";
            sheet.Cells[1, 1].EntireRow.Font.Bold = true;

            foreach (FormulaTableContext.FormulaContext c in _FormulaList)
            {
                line++;

                // Add
                sheet.Cells[line + 1, 1].Value = c.SheetName;
                sheet.Cells[line + 1, 2].Value = c.Range;
                // Excel swallows a leading apostrophe as a text marker, so one more is added: 'abc
                // is written as ''abc and shows as 'abc. ElementAtOrDefault returns the null
                // character for an empty string instead of throwing.
                sheet.Cells[line + 1, 3].Value = (c.Formula.ElementAtOrDefault(0) == '\'' ? "'" + c.Formula : c.Formula);
                sheet.Cells[line + 1, 4].Value = c.Classification;
                sheet.Cells[line + 1, 5].Value = c.IsArrayFormula;
                sheet.Cells[line + 1, 6].Value = c.Remarks;
            }
        }

        public DelegateCommand HideFormulasWithoutRemarksCommand { get; }
        /// <summary>
        /// Sets the flag and then refreshes, since the flag's setter does not refresh on its own.
        /// </summary>
        private void OnHideFormulasWithoutRemarksCommandExecuted(DelegateCommand command)
        {
            HideFormulasWithoutRemarks = true;
            FormulaList.Refresh();
        }

        public DelegateCommand ShowAllCommand { get; }
        /// <summary>
        /// Resets every filter: all classifications on, the remarks filter off and the search text
        /// empty. The refresh that follows lets the cleared remarks flag take effect.
        /// </summary>
        private void OnShowAllCommandExecuted(DelegateCommand command)
        {
            ShowAllFormulaClassifications = true;
            HideFormulasWithoutRemarks = false;
            SearchFormula = string.Empty;
            FormulaList.Refresh();
        }
    }
}
