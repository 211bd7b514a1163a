/*
 * Shows constant-cell regions in a grid and keeps the selection in step with Excel: when the
 * grid's current item changes, only that row's formula cell is selected and scrolled into view,
 * and when a cell for a region without a named variable is selected, its parent worksheet is
 * activated and the region's range is selected.
 */
using Microsoft.Office.Interop.Excel;
using System;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace PrilaNex.net {
    /// <summary>
    /// Defines the <see cref="ConstantExplorerWindow" />
    /// </summary>
    internal partial class ConstantExplorerWindow : PrilaNexWindow {
        public ConstantExplorerWindow() : base(new ConstantExplorerContext()) {
            InitializeComponent();
            formulaGrid.Items.CurrentChanged += Items_CurrentChanged;
        }

        private void Items_CurrentChanged(object sender, EventArgs e) {
            var _ = Context;

            // Cleared first, so only the current row's cell stays selected.
            formulaGrid.SelectedCells.Clear();
            if (formulaGrid.Items.CurrentItem != null) {
                formulaGrid.SelectedCells.Add(
                    new System.Windows.Controls.DataGridCellInfo(formulaGrid.Items.CurrentItem, formulaColumn));
                formulaGrid.ScrollIntoView(formulaGrid.Items.CurrentItem);
            }
        }

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectedCellsChangedEventArgs e) {
            if (e.AddedCells.Count > 0) {
                // Only the first added cell is used.
                if (e.AddedCells[0].Item is CellRegion region && string.IsNullOrEmpty(region.NamedVar)) {
                    // The sheet is activated before selecting, because Excel can only select a
                    // range on the active sheet.
                    Range rangeToSelect = region.GetRange(region.AreaRegion);
                    ((_Worksheet)(rangeToSelect.Parent as Worksheet)).Select(System.Type.Missing);
                    rangeToSelect.Select();
                }
            }
        }
    }
}
