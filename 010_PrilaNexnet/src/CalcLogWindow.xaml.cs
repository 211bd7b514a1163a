/*
 * Shows a calculation log in a WPF grid, keeps the newest entry current, and mirrors the selected
 * entry back to its cell on the sheet. The constructor wraps the log in a CalcLogContext, which
 * becomes the DataContext. It subscribes to that context's entry changes and to the grid's
 * currency changes, then hands the context a reference to the window. Selection syncing only runs
 * once the context reports IsComplete, so entries that arrive earlier just scroll the grid.
 * Double-clicking an entry cancels the context, calls PrilaNexRibbon.ExploreFormula and opens a
 * new modal window on the same log.
 */
using Microsoft.Win32;
using Microsoft.Office.Interop.Excel;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ExcelDna.Integration;
using PrilaNex.AppModel;
using CsQuery;
using System.Xml.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for CalcLogWindow.xaml
    /// </summary>
    internal partial class CalcLogWindow : PrilaNexWindow
    {
        private Microsoft.Office.Interop.Excel.Workbook workbook;

        private bool hideWarnings;

        public CalcLogWindow(CalculationLog log) : base(new CalcLogContext(log))
        {
            InitializeComponent();
            var logContext = DataContext as CalcLogContext;
            logContext.LogEntriesChanged += logContext_LogEntriesChanged;

            logGrid.Items.CurrentChanged += GridItems_CurrentChanged;

            // ActiveWorkbook is read only on Excel's main thread; on any other thread workbook
            // stays null.
            if (ExcelDnaUtil.IsMainThread)
                workbook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            // A NaN Left means there is no stored position; otherwise the window opens at the
            // log's saved Left and Top instead of its default location.
            if (!double.IsNaN(log.Left))
            {
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Left = log.Left;
                this.Top = log.Top;
            }

            logContext.Window = this;
        }

        private void GridItems_CurrentChanged(object sender, EventArgs e)
        {
            // After logging completes, the current row becomes a single selected value cell, which
            // in turn raises SelectedCellsChanged and selects the sheet cell.
            if ((DataContext as CalcLogContext).IsComplete)
            {
                logGrid.SelectedCells.Clear();
                if (logGrid.Items.CurrentItem != null)
                {
                    logGrid.SelectedCells.Add(new DataGridCellInfo(
                        logGrid.Items.CurrentItem,
                        valueColumn));
                    logGrid.ScrollIntoView(logGrid.Items.CurrentItem);
                }
            }
        }

        private void logContext_LogEntriesChanged(object sender, EventArgs e)
        {
            // Each change makes the last entry current, so the grid follows new entries as they
            // are added.
            logGrid.Items.MoveCurrentToLast();
            if (logGrid.Items.CurrentItem != null)
                logGrid.ScrollIntoView(logGrid.Items.CurrentItem);
        }

        private void logGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var context = DataContext as CalcLogContext;

            FrameworkElement hit = e.OriginalSource as FrameworkElement;

            if (hit == null)
                return;

            // The original source may be an element nested inside the cell, so the code walks up
            // to the enclosing DataGridCell; clicks outside a log entry's cell return early.
            var clickedCell = hit.AncestorsAndSelf<DataGridCell>()
                        .FirstOrDefault();
            if (clickedCell == null)
                return;
            if (clickedCell.Column == null)
                return;
            if (!(clickedCell.DataContext is CalculationLogEntry))
                return;
            context.CancelCommand.Execute();
            PrilaNexRibbon.ExploreFormula(System.IntPtr.Zero, 1);
            var fwin = new CalcLogWindow(context.Log);
            fwin.ShowDialog();
        }

        private void logGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            var context = DataContext as CalcLogContext;
            if (!context.IsComplete)
                return;
            if (e.AddedCells != null && e.AddedCells.Count > 0)
            {
                // Only the first added cell decides which sheet cell gets selected.
                var entry = e.AddedCells[0].Item as CalculationLogEntry;

                if (entry != null)
                {
                    context.SelectCellOnSheet(entry.CellSheet, entry.CellAddress);
                }
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape and Return both close the window and mark the key as handled.
            if (e.Key == Key.Escape || e.Key == Key.Return)
            {
                this.Close();
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void OnHideWarningsToggled(object sender, RoutedEventArgs e)
        {
            hideWarnings = hideWarningsBox.IsChecked.GetValueOrDefault();
            // The filter only hides Warning entries from the grid's view; the log's entries
            // themselves are unchanged, and clearing the filter shows them again.
            if (hideWarnings)
                logGrid.Items.Filter = i => ((CalculationLogEntry)i).Category != StatusCategory.Warning;
            else
                logGrid.Items.Filter = null;
        }
    }
}
