/*
 * Copies a table style element onto a range as conditional formats. One condition carries the font
 * and interior. Further conditions carry borders for the first and last rows and columns and for
 * the cells inside them.
 */
using Microsoft.Office.Interop.Excel;
using System;


using System.Windows.Threading;


namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        private static void CopyStyleElement(TableStyleElement tse, Microsoft.Office.Interop.Excel.Range formatRange, string condition = null)
        {
            FormatCondition fc = GetNewFormatCondition(formatRange, formulaCell);
            CopyFontInteriorHelper(tse, fc);

            var firstRow = formatRange.Row;
            var firstColumn = formatRange.Column;
            var rowCount = formatRange.Rows.Count;
            var columnCount = formatRange.Columns.Count;
            // The address has no dollar signs, so formulas built from it shift to each cell that
            // the conditional format tests.
            dynamic firstCellAddress = formatRange.Cells[1, 1].Address[false, false];

            // formulas for first and last column/row based on the range
            if (rowCount == 1)
            {
                // With a single row, that row is both first and last, so both row-edge settings go
                // on the shared condition.
                CopyBordersHelper(tse, fc, 1);
                CopyBordersHelper(tse, fc, 3);
            }
            else
            {
               
                // With several rows, the first and last rows each get their own condition, limited
                // to that row.
                CopyBordersHelper(tse, GetNewFormatCondition(formatRange.Rows[1, Type.Missing], formulaCell), 1);
                CopyBordersHelper(tse, GetNewFormatCondition(formatRange.Rows[rowCount, Type.Missing], formulaCell), 3);

                // For B2:D5 this gives "NOT(ROW(B2)=5)", which is true for rows 2 to 4 and false
                // for the last row.
                string formula = "NOT(ROW(" + firstCellAddress + ")=" + (firstRow + rowCount - 1) + ")";
                FormatCondition fc1 = GetNewFormatCondition(formatRange, formulaCell, formula);
                CopyBordersHelper(tse, fc1, 5);
            }

            if (columnCount == 1)
            {
                // With a single column, both column-edge settings go on the shared condition.
                CopyBordersHelper(tse, fc, 0);
                CopyBordersHelper(tse, fc, 2);
            }
            else
            {
                CopyBordersHelper(tse, GetNewFormatCondition(formatRange.Columns[1, Type.Missing], formulaCell), 0);
                CopyBordersHelper(tse, GetNewFormatCondition(formatRange.Columns[columnCount, Type.Missing], formulaCell), 2);

                // For B2:D5 this gives "NOT(COLUMN(B2)=4)", which is true in columns B and C and
                // false in column D.
                string formula = "NOT(COLUMN(" + firstCellAddress + ")=" + (firstColumn + columnCount - 1) + ")";
                FormatCondition fc1 = GetNewFormatCondition(formatRange, formulaCell, formula);
                CopyBordersHelper(tse, fc1, 4);
            }
        }
    }

}
