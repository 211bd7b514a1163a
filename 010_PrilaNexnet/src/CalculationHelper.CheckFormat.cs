/*
 * Checks whether a run of Excel worksheet cells share one format. CheckFormat takes zero-based row
 * and column indices and compares the cell at (row1, col1) with each cell along row row1 from col1
 * to col2, or down column col1 from row1 to row2. It uses the background or foreground comparison
 * for each pair and stops at the first mismatch. The foreground comparison checks font properties
 * first and then the local number format.
 */
using System;
using Microsoft.Office.Interop.Excel;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrilaNex.net {
    internal static partial class CalculationHelper {
        private static bool CheckFormatForegroundCells(Range range1, Range range2) {
            try {
                Font font1 = Font(range1);
                Font font2 = Font(range2);
                // Each property check follows one pattern. A value that can be read on only one
                // side counts as a mismatch, and a value that throws on both sides counts as
                // equal.
                try { var value1 = font1.Underline; try { var value2 = font2.Underline; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = font2.Underline; return false; } catch { } }
                try { var value1 = font1.Strikethrough; try { var value2 = font2.Strikethrough; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = font2.Strikethrough; return false; } catch { } }
                try { var value1 = font1.FontStyle; try { var value2 = font2.FontStyle; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = font2.FontStyle; return false; } catch { } }
                try { var value1 = font1.ColorIndex; try { var value2 = font2.ColorIndex; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = font2.ColorIndex; return false; } catch { } }
                // If obtaining either font throws, the outer catch skips the remaining font
                // checks, and the number format still gets compared.
                try { var value1 = font1.Color; try { var value2 = font2.Color; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = font2.Color; return false; } catch { } }
            } catch { }

            try { var value1 = range1.NumberFormatLocal; try { var value2 = range2.NumberFormatLocal; if (!Equals(value1, value2)) { return false; } } catch { return false; } } catch { try { var val = range2.NumberFormatLocal; return false; } catch { } }
            return true;
        }
        private static bool CheckFormat(Worksheet worksheetSource, int row1, int row2, int col1, int col2, bool rowWise, bool isbackground) {
            // Cells is one-based, so each zero-based index gets 1 added. For example, row1 = 0 and
            // col1 = 2 select cell C1.
            Range cell1 = worksheetSource.Cells[row1 + 1, col1 + 1];
            if (rowWise) {
                for (int j = col1; j <= col2; j++) {
                    Range cell2 = worksheetSource.Cells[row1 + 1, j + 1];
                    if (isbackground ? !CheckFormatBackgroundCells(cell1, cell2) : !CheckFormatForegroundCells(cell1, cell2)) { return false; }
                }
            } else {
                for (int i = row1; i <= row2; i++) {
                    Range cell2 = worksheetSource.Cells[i + 1, col1 + 1];
                    if (isbackground ? !CheckFormatBackgroundCells(cell1, cell2) : !CheckFormatForegroundCells(cell1, cell2)) { return false; }
                }
            }
            return true;
        }
    }
}
