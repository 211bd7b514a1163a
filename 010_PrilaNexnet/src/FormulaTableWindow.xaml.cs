/*
 * Shows a WPF window over a FormulaTableContext that lists formula and constant rows. When
 * navigation is triggered from its DataGrid, the current row's sheet name and area are resolved
 * into a range of the active Excel workbook, and that range is selected. After loading, the window
 * grows by one unit in height on the dispatcher. Any exception during navigation is caught and
 * ignored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ExcelApplication = Microsoft.Office.Interop.Excel.Application;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for FormulaTableWindow.xaml
    /// </summary>
    internal partial class FormulaTableWindow : PrilaNexWindow
    {
        public FormulaTableWindow() : base(new FormulaTableContext())
        {
            InitializeComponent();
            Loaded += FormulaTableWindow_Loaded;
        }

        private void FormulaTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues the change to run after the Loaded handling finishes, and raising
            // Height by one unit makes WPF lay out the window again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                this.Height++;
            }));
        }

        private void NavigateToCommand(object sender, EventArgs e)
        {
            try
            {
                // Event handler to navigate to the formula or constant cell from the worksheet
                var excelApp = (ExcelApplication) ExcelDnaUtil.Application;
                Microsoft.Office.Interop.Excel.Range range = null;
                var datagrid = sender as DataGrid;
                // The cast gives null for a constant row, so the constant branch is tried next.
                var formulaContext = datagrid.CurrentItem as FormulaTableContext.FormulaContext;
                if (formulaContext != null)
                {
                    CalculationHelper.GetRange(excelApp.ActiveWorkbook, formulaContext.SheetName,
                        formulaContext.Region.AreaRegion,
                        out range);
                }
                else
                {
                    var constantContext = datagrid.CurrentItem as FormulaTableContext.ConstantContext;
                    if (constantContext != null)
                    {
                        CalculationHelper.GetRange(excelApp.ActiveWorkbook, constantContext.SheetName,
                            constantContext.Region.AreaRegion,
                            out range);
                    }
                }

                // The range is still null when the current row is neither kind, so nothing is
                // selected.
                if (range != null)
                {
                    // The sheet is selected first because Excel's Range.Select fails on a
                    // worksheet that is not active.
                    range.Worksheet.Select(Type.Missing);
                    range.Select();
                }
            }
            catch
            {
            }
        }
    }
}
