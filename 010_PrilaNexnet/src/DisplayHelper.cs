/*
 * Locates worksheet cells on screen and scrolls the active Excel window so that a range comes into
 * view. GetCellCoordinates reads packed zero-based row and column spans from unmanaged memory and
 * resolves each span on the active sheet. It then uses WriteRect to write screen-pixel rectangles
 * into a second buffer at the same index. ScrollIntoView selects the range's sheet, picks a pane
 * and hands it to SetScroll, which either centers the range or nudges ScrollRow/ScrollColumn one
 * step at a time. The class keeps no fields, and every scroll position is read back from Excel
 * itself.
 */
using System;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna;
using ExcelDna.Integration;
using System.Runtime.InteropServices;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace PrilaNex.net
{
    public static class DisplayHelper
    {
        /// <summary>
        /// Both buffers hold count records of four Int32 values, which is 16 bytes each. Input
        /// records are rowStart, rowEnd, colStart, colEnd and output records are left, top, right,
        /// bottom. If no pane shows a range, its output record is left untouched, so the caller
        /// must pre-fill it.
        /// </summary>
        public static void GetCellCoordinates(IntPtr cellRefsPtr, IntPtr rectsPtr, int count)
        {
            var app = (Application)ExcelDnaUtil.Application;
            var activeSheet = app.ActiveSheet as Excel.Worksheet;

            for (int i = 0; i < count; i++)
            {
                // Byte offset is 4 * (i * 4 + k), so record 2 field 1 (rowEnd) is read at byte 36.
                int rowStart = Marshal.ReadInt32(cellRefsPtr, (4 * (i * 4 + 0)));
                int rowEnd = Marshal.ReadInt32(cellRefsPtr, (4 * (i * 4 + 1)));
                int colStart = Marshal.ReadInt32(cellRefsPtr, (4 * (i * 4 + 2)));
                int colEnd = Marshal.ReadInt32(cellRefsPtr, (4 * (i * 4 + 3)));

                // Indices in the buffer are zero-based while Cells is one-based, so row 0 maps to
                // worksheet row 1.
                var item = activeSheet.Range[activeSheet.Cells[rowStart + 1, colStart + 1], activeSheet.Cells[rowEnd + 1, colEnd + 1]] as Excel.Range;
                // MergeCells is true only when the whole range is merged, and then the rectangle
                // is widened to the full merged block.
                if (item.MergeCells == true)
                {
                    item = item.MergeArea;
                }


                // Take the Visible Range an check if item is in it
                Excel.Pane activePane = app.ActiveWindow.ActivePane;
                var firstActivePane = activePane.Index;
                // Intersect yields null when the range is entirely outside the pane's visible
                // cells.
                if (app.Intersect(item, activePane.VisibleRange) != null)
                {
                    WriteRect(rectsPtr, i, item, activePane);
                }
                else
                {
                    // Now try all the other panes
                    var window = app.ActiveWindow;
                    // Pane indices start at 1, and the active pane was already tested above, so it
                    // is skipped.
                    for (int p = 1; p <= window.Panes.Count; p++)
                    {
                        if (p == firstActivePane) continue;
                        activePane = window.Panes[p];
                        // Every pane that shows the range writes the same record, so with split
                        // windows the highest-indexed matching pane wins.
                        if (app.Intersect(item, activePane.VisibleRange) != null)
                        {
                            WriteRect(rectsPtr, i, item, activePane);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the range's point-based position into screen pixels relative to the given pane.
        /// Right and bottom are the left and top plus the width and height.
        /// </summary>
        private static void WriteRect(IntPtr rectsPtr, int i, Excel.Range target, Excel.Pane activePane)
        {
            Marshal.WriteInt32(rectsPtr, (4 * ((i * 4 + 0))), activePane.PointsToScreenPixelsX((int)target.Left));
            Marshal.WriteInt32(rectsPtr, (4 * ((i * 4 + 1))), activePane.PointsToScreenPixelsY((int)target.Top));
            // Left and Width are truncated to int separately before adding, so the edge can be up
            // to one point short of the exact sum.
            Marshal.WriteInt32(rectsPtr, (4 * ((i * 4 + 2))), activePane.PointsToScreenPixelsX((int)target.Left + (int)target.Width));
            Marshal.WriteInt32(rectsPtr, (4 * ((i * 4 + 3))), activePane.PointsToScreenPixelsY((int)target.Top + (int)target.Height));
        }

        /// <summary>
        /// With tryCenter set, the range is centered and direction is ignored. Otherwise direction
        /// 1 scrolls only vertically, -1 only horizontally, 0 both, and any other value scrolls
        /// nothing.
        /// </summary>
        public static void ScrollIntoView(Excel.Range range, bool tryCenter, int direction)
        {
            var app = (Application)ExcelDnaUtil.Application;

            // Check for active sheet
            if ((app.ActiveSheet as Excel.Worksheet).Name != (range.Parent as Excel.Worksheet).Name)
            {
                (range.Parent as Excel.Worksheet).Select();
            }


            // Panes are read after the sheet switch so that they belong to the window now showing
            // the range.
            var window = app.ActiveWindow;
            var paneCount = window.Panes.Count;

            // First try to get Active Pane
            for (int p = 1; p <= paneCount; p++)
            {
                // With frozen panes, pane 1 is always skipped, and in a four-pane layout panes 1
                // to 3 are skipped too, so only the scrollable pane (2 of 2 or 4 of 4) is used.
                // Without freezing, every split pane is a candidate.
                if (window.FreezePanes == true && (p == 1 || (paneCount == 4 && p < 4))) continue;
                if (p == 1 && window.FreezePanes == true) continue;
                if (p == 3 && window.FreezePanes == true) continue;
                var pane = window.Panes[p];
                if (app.Intersect(range, pane.VisibleRange) != null)
                {
                    SetScroll(range, pane, tryCenter, direction);
                    return;
                }
            }
            // Fallback when no candidate pane shows the range: the first pane not skipped is
            // scrolled, so the loop body runs at most once.
            for (int p = 1; p <= window.Panes.Count; p++)
            {
                if (window.FreezePanes == true && (p == 1 || (paneCount == 4 && p < 4))) continue;
                if (p == 3 && window.FreezePanes == true) continue;
                var pane = window.Panes[p];
                SetScroll(range, pane, tryCenter, direction);
                return;
            }

        }

        private static void SetScroll(Excel.Range range, Excel.Pane pane, bool tryCenter, int direction)
        {
            Excel.Worksheet ws = range.Worksheet;
            var lastRow = ws.Rows.Count;
            var lastCol = ws.Columns.Count;

            if (tryCenter)
            {
                if (range.Rows.Count > pane.VisibleRange.Rows.Count)
                {
                    pane.ScrollRow = range.Row;
                }
                else
                {
                    // Centering example: with 30 visible rows and a one-row range at row 100, (30
                    // - 1) / 2 = 14, so ScrollRow becomes 86. Math.Max keeps it at row 1 or below.
                    pane.ScrollRow = Math.Max(1, range.Row - (pane.VisibleRange.Rows.Count - range.Rows.Count) / 2);
                }
                if (range.Columns.Count > pane.VisibleRange.Columns.Count)
                {
                    pane.ScrollColumn = range.Column;
                }
                else
                {
                    pane.ScrollColumn = Math.Max(1, range.Column - (pane.VisibleRange.Columns.Count - range.Columns.Count) / 2);

                }
            }
            else
            {
                // The window's last pane is remembered with its scroll row, so that it can be
                // restored and adjusted if the chosen pane cannot move.
                var app = (Application)ExcelDnaUtil.Application;
                var window = app.ActiveWindow;
                var paneCount = window.Panes.Count;
                var lastPane = window.Panes[paneCount];
                var lastScrollRow = lastPane.ScrollRow;

                // First do vertical scroll
                if (direction == 1 || direction == 0)
                {
                    // A target above the visible area is brought to the top row.
                    if (range.Row < pane.VisibleRange.Row)
                    {
                        pane.ScrollRow = range.Row;
                    }
                    else
                    {
                        // Check for Celldistance because Scrolling ahead to the end needs two scrolls
                        if (range.Row - (pane.VisibleRange.Row + pane.VisibleRange.Rows.Count - 1) >= 50)
                        {
                            // For the sheet's very last row, the target is aimed one row higher,
                            // and the extra step at 164 compensates for that.
                            int offset = (range.Row == lastRow) ? 1 : 0;
                            pane.ScrollRow = range.Row - offset;

                            // After jumping the target to the top, this steps back upward until
                            // the target reaches the bottom visible row.
                            while (range.Row - offset < pane.VisibleRange.Row + (pane.VisibleRange.Rows.Count - 1))
                            {
                                // The postfix stores the old ScrollRow and then writes old - 1.
                                // Reading it back equal to the old value means Excel refused the
                                // change.
                                var lastRowNotChanged = pane.ScrollRow--;
                                if (lastRowNotChanged == pane.ScrollRow)
                                {
                                    // Top Visible reached
                                    return;
                                }
                            }
                            // One step back down leaves the target just above the bottom row,
                            // matching the result of the short-distance loop.
                            var correctedScrollRow = pane.ScrollRow++;
                            if (offset == 1)
                            {
                                pane.ScrollRow++;
                            }
                            // Equal values mean the pane could not scroll further, so the last
                            // pane's saved scroll row is restored and moved by one row toward the
                            // target.
                            if (correctedScrollRow == pane.ScrollRow)
                            {
                                lastPane.ScrollRow = lastScrollRow;
                                if (lastPane.ScrollRow < lastRow && range.Row >= lastPane.VisibleRange.Row + lastPane.VisibleRange.Rows.Count - 1)
                                {
                                    // Bottom Frozen Pane must be considered for last scroll
                                    // If Down Move then the Bottom Frozen Pane needs an extra scroll down
                                    // as well. Theses both scrolls are relative to eatch other. (bug)
                                    lastPane.ScrollRow++;
                                    return;
                                }
                                else if (range.Row < lastPane.VisibleRange.Row)
                                {
                                    lastPane.ScrollRow--;
                                }

                                return;
                            }

                        }
                        else
                        {
                            // Scrolling stops once the target is above the bottom visible row,
                            // which may be only partly shown, or when the sheet end is reached.
                            while (pane.ScrollRow < lastRow && range.Row >= pane.VisibleRange.Row + pane.VisibleRange.Rows.Count - 1)
                            {
                                var lastRowNotChanged = pane.ScrollRow++;
                                // End of all possibilities reached
                                if (lastRowNotChanged == pane.ScrollRow)
                                {
                                    // Bottom Frozen Pane must be considered for last scroll
                                    // If Down Move then the Bottom Frozen Pane needs an extra scroll down
                                    // as well. Theses both scrolls are relative to eatch other. (bug)
                                    lastPane.ScrollRow = lastScrollRow;
                                    if (lastPane.ScrollRow < lastRow && range.Row >= lastPane.VisibleRange.Row + lastPane.VisibleRange.Rows.Count - 1)
                                    {
                                        lastPane.ScrollRow++;
                                        return;
                                    }
                                    else if (range.Row < lastPane.VisibleRange.Row)
                                    {
                                        lastPane.ScrollRow--;
                                    }
                                    return;
                                }
                            }
                        }
                    }
                }

                // Then do horizontal scroll
                if (direction == -1 || direction == 0)
                {
                    // Horizontal handling mirrors the vertical one on columns, but it never
                    // touches the last pane.
                    if (range.Column < pane.VisibleRange.Column)
                    {
                        pane.ScrollColumn = range.Column;
                    }
                    else
                    {
                        // Check for celldistance because Scrolling ahead to the end needs two scrolls
                        if (range.Column - (pane.VisibleRange.Column + pane.VisibleRange.Columns.Count - 1) >= 50)
                        {
                            // For distances of 50 or more columns, the code jumps and then steps
                            // back, and returns without running the one-column loop below.
                            int offset = (range.Column == lastCol) ? 1 : 0;
                            pane.ScrollColumn = range.Column - offset;

                            while (range.Column - offset < pane.VisibleRange.Column + (pane.VisibleRange.Columns.Count - 1))
                            {
                                var lastColNotChanges = pane.ScrollColumn--;
                                // Left Visible reached
                                if (lastColNotChanges == pane.ScrollColumn)
                                {
                                    return;
                                }
                            }
                            // This leaves the target column one step in from the right edge, with
                            // one more step when aiming at the sheet's last column.
                            pane.ScrollColumn++;
                            if (offset == 1)
                            {
                                pane.ScrollColumn++;
                            }
                            return;
                        }

                        // Short distances are covered one column at a time until the target is
                        // left of the rightmost visible column.
                        while (pane.ScrollColumn < lastCol && range.Column >= pane.VisibleRange.Column + pane.VisibleRange.Columns.Count - 1)
                        {
                            var LastColNotChanged = pane.ScrollColumn++;
                            // End of all possibilities reached
                            if (LastColNotChanged == pane.ScrollColumn)
                            {
                                // Excel did not accept the increment, so the right end of the
                                // sheet is reached.
                                return;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Positive lines scroll up and negative lines scroll down by the absolute value, so -3
        /// becomes SmallScroll(Down: 3). Zero takes the Down branch with 0.
        /// </summary>
        public static void ScrollByLines(int lines)
        {
            var app = (Application)ExcelDnaUtil.Application;
            if (lines > 0)
                app.ActiveWindow.SmallScroll(Up: lines);
            else
                app.ActiveWindow.SmallScroll(Down: -lines);
        }
    }
}
