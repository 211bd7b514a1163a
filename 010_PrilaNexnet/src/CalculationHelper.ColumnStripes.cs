/*
 * Converts the vertical band formatting of a table style element into conditional formats on an
 * ordinary range. Formula strings are built from the range's top-left cell address and the two
 * stripe sizes. Each formula becomes a new condition through GetNewFormatCondition. Each condition
 * is then passed to CopyFontInteriorHelper or CopyBordersHelper. The band formula is reused inside
 * the row-edge formulas, so its text must be built first.
 */
using System;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// A start of 1 formats the leading band of each period; any other value formats the band
        /// that follows otherStripeSize columns.
        /// </summary>
        private static void CopyColumnStripes(Excel.TableStyleElement tse, Excel.Range targetRange, int start, int otherStripeSize)
        {
            int stripeSize = tse.StripeSize;
            // Copy first col stripe formatting
            dynamic firstCell = targetRange.Cells[1, 1];
            // The address has no dollar signs, so COLUMN() and ROW() shift for each cell the
            // condition is evaluated on.
            dynamic firstCellAddress = firstCell.Address[false, false];// We want the address minus dollar signs
            int firstRow = targetRange.Row;
            int firstColumn = targetRange.Column;
            int rowCount = targetRange.Rows.Count;
            int colCount = targetRange.Columns.Count;

            // Set up the formula for a stripe cond. on columns, i.e., for vertical stripes.
            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append("MOD(COLUMN(");
            sbuilder.Append(firstCellAddress);
            // Only the column is anchored with "$", so the difference is the cell's column offset
            // from the range's first column.
            sbuilder.Append(")-COLUMN($");
            sbuilder.Append(firstCellAddress);
            sbuilder.Append("),");
            sbuilder.Append(stripeSize + otherStripeSize);
            // Example: stripeSize 1, otherStripeSize 2, address B2. Start 1 yields
            // MOD(COLUMN(B2)-COLUMN($B2),3)<1, which holds at offsets 0, 3, 6. Any other start
            // yields >=2.
            sbuilder.Append(start == 1 ? ")<" : ")>=");
            sbuilder.Append(start == 1 ? stripeSize : otherStripeSize);
            String stripeCondition = sbuilder.ToString();

            Excel.FormatCondition stripeFormat = GetNewFormatCondition(targetRange, formulaCell, stripeCondition);
            CopyFontInteriorHelper(tse, stripeFormat);

            // Now set up formulas for borders
            sbuilder.Clear();
            sbuilder.Append("AND(");
            sbuilder.Append(stripeCondition);
            sbuilder.Append(",ROW(");
            sbuilder.Append(firstCellAddress);
            sbuilder.Append(")=");
            // The prefix is completed with a literal row number, so a cell matches only inside the
            // band and on that row.
            string stripeInRowPrefix = sbuilder.ToString();

            string firstRowCondition = stripeInRowPrefix + firstRow.ToString() + ")";
            // Example: a range starting at row 5 with 4 rows gives 8.
            string lastRowCondition = stripeInRowPrefix + (firstRow + rowCount - 1).ToString() + ")";

            Excel.FormatCondition firstRowFormat = GetNewFormatCondition(targetRange, formulaCell, firstRowCondition);
            CopyBordersHelper(tse, firstRowFormat, 1);

            Excel.FormatCondition lastRowFormat = GetNewFormatCondition(targetRange, formulaCell, lastRowCondition);
            CopyBordersHelper(tse, lastRowFormat, 3);

            // Now do it again for band col stripes

            sbuilder.Clear();
            sbuilder.Append("MOD(COLUMN(");
            sbuilder.Append(firstCellAddress);
            sbuilder.Append(")-COLUMN($");
            sbuilder.Append(firstCellAddress); sbuilder.Append(")");

            // The shift moves the second band's first column to remainder 0. With otherStripeSize
            // 2, offset 2 gives MOD(0,3)=0.
            String stripeShift = (start == 1) ? "" : ("-" + otherStripeSize);
            sbuilder.Append(stripeShift).Append(",");
            sbuilder.Append(stripeSize + otherStripeSize).Append(")");
            string stripeOffsetFormula = sbuilder.ToString();

            // Remainder 0 marks a band's first column; stripeSize-1 marks its last column; smaller
            // remainders mark every column but the last.
            string firstColumnCondition = stripeOffsetFormula + "=0";
            string lastColumnCondition = stripeOffsetFormula + "=" + (stripeSize - 1).ToString();
            string innerColumnsCondition = stripeOffsetFormula + "<" + (stripeSize - 1).ToString();

            Excel.FormatCondition firstColumnFormat = GetNewFormatCondition(targetRange, formulaCell, firstColumnCondition);
            CopyBordersHelper(tse, firstColumnFormat, 0);

            Excel.FormatCondition lastColumnFormat = GetNewFormatCondition(targetRange, formulaCell, lastColumnCondition);
            CopyBordersHelper(tse, lastColumnFormat, 2);

            Excel.FormatCondition innerColumnsFormat = GetNewFormatCondition(targetRange, formulaCell, innerColumnsCondition);
            CopyBordersHelper(tse, innerColumnsFormat, 4);

            sbuilder.Clear();
            // This condition excludes only the range's final row, so the first row also matches
            // it.
            sbuilder.Append("AND(");
            sbuilder.Append(stripeCondition).Append(",");
            sbuilder.Append("NOT(ROW(");
            sbuilder.Append(firstCellAddress).Append(")=");
            sbuilder.Append(firstRow + rowCount - 1).Append("))");
            string innerRowsCondition = sbuilder.ToString();
            Excel.FormatCondition innerRowsFormat = GetNewFormatCondition(targetRange, formulaCell, innerRowsCondition);

            CopyBordersHelper(tse, innerRowsFormat, 5);
        }


    }
}
