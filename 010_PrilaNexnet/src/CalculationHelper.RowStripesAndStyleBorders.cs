using System;
using System.Text;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        private static void CopyRowStripes(TableStyleElement tse, Microsoft.Office.Interop.Excel.Range targetRange, int start, int otherStripeSize) // Stripes, in Excel, are applied to multiple rows (e.g. - first 2 rows each, then next 3, then next 2, etc.)
        {
            int stripeSize = tse.StripeSize;  // start = 1 if banded rows applied to first row & 2 for second row  // stripesize refers to the number of consecutive rows (or columns) that will receive either the primary or alternative banding.

            StringBuilder sb = new StringBuilder();
            // Offset of each row from the range's first row, taken over one full cycle of both
            // bands. With stripeSize 2 and otherStripeSize 3 the cycle is 5: start 1 matches
            // offsets 0 and 1, and any other start matches offsets 3 and 4.
            sb.Append("MOD(ROW(").Append(targetRange.Cells[1, 1].Address[false, false]).Append(")-ROW(")
                .Append(targetRange.Cells[1, 1].Address[true, true]) // Address[true, true] gets the absolute address instead of the relative one
                .Append("),").Append(stripeSize + otherStripeSize).Append(")")
                .Append(start == 1 ? "<" : ">=").Append(start == 1 ? stripeSize : otherStripeSize);
            string conditionFormula = sb.ToString();
            // The first rule carries the band's fill and font. The rules below carry only borders.
            FormatCondition bandFormat = GetNewFormatCondition(targetRange, formulaCell, conditionFormula);
            CopyFontInteriorHelper(tse, bandFormat);
            sb.Clear();


            //Column banding
            int rows = targetRange.Row;
            int col = targetRange.Column;
            int rowCount = targetRange.Rows.Count;
            int colCount = targetRange.Columns.Count;

            sb.Append("AND(").Append(conditionFormula).Append(",")
                .Append("COLUMN(").Append(targetRange.Cells[1, 1].Address[false, false]).Append(")=");
            string bandInColumnPrefix = sb.ToString();
            // The left edge applies only to banded cells in the first column of the range.
            string firstColumnCondition = bandInColumnPrefix + $"{col})";
            // The right edge applies only to banded cells in the last column of the range.
            string lastColumnCondition = bandInColumnPrefix + $"{col + colCount - 1})";
            sb.Clear();
            FormatCondition firstColumnFormat = GetNewFormatCondition(targetRange, formulaCell, firstColumnCondition);
            CopyBordersHelper(tse, firstColumnFormat, 0);
            FormatCondition lastColumnFormat = GetNewFormatCondition(targetRange, formulaCell, lastColumnCondition);
            CopyBordersHelper(tse, lastColumnFormat, 2);


            // conditional setup for the inner sides of the columns
            sb.Append("AND(").Append(conditionFormula).Append(",")
                .Append("NOT(COLUMN(").Append(targetRange.Cells[1, 1].Address[false, false]).Append(")=").Append(col + colCount - 1).Append("))");
            string innerColumnsCondition = sb.ToString();
            FormatCondition innerColumnsFormat = GetNewFormatCondition(targetRange, formulaCell, innerColumnsCondition);
            CopyBordersHelper(tse, innerColumnsFormat, 4);

            sb.Clear();

            // row banding 
            sb.Append("MOD(ROW(").Append(targetRange.Cells[1, 1].Address[false, false]).Append(")-ROW(")
                .Append(targetRange.Cells[1, 1].Address[true, true]) // Address[true, true] gets the absolute address instead of the relative one
                .Append(")").Append(start == 1 ? "" : "-" + otherStripeSize).Append(",")
                .Append(stripeSize + otherStripeSize).Append(")");
            string subFormula = sb.ToString();

            // top and bottom formulas

            string topConditionFormula = subFormula + "=0";
            // With stripeSize 1, both the top and bottom tests match offset 0, so a single row
            // gets both edges.
            string bottomConditionFormula = subFormula + "=" + (stripeSize - 1);

            // Every row of the band except the last gets the inner horizontal border at its
            // bottom. With stripeSize 1, nothing matches.
            string innerRowsCondition = subFormula + "<" + (stripeSize - 1);
            FormatCondition firstRow = GetNewFormatCondition(targetRange, formulaCell, topConditionFormula);
            CopyBordersHelper(tse, firstRow, 1);
            FormatCondition lastRow = GetNewFormatCondition(targetRange, formulaCell, bottomConditionFormula);
            CopyBordersHelper(tse, lastRow, 3);
            FormatCondition middleRows = GetNewFormatCondition(targetRange, formulaCell, innerRowsCondition);
            CopyBordersHelper(tse, middleRows, 5);
        }

        private static void CopyBorderProperties(Border borderSource, Border borderTarget)
        {
            // A line style of none, or one that can't be read, copies nothing, so the target
            // border stays unset.
            try
            {
                if ((XlLineStyle)borderSource.LineStyle == XlLineStyle.xlLineStyleNone)
                    return;
            }
            catch
            {
                return;
            }
            // Each property has its own try, so one failed read or write does not stop the others.
            // An automatic color is not copied.
            try
            {
                if ((int)borderSource.ColorIndex != (int)XlColorIndex.xlColorIndexAutomatic)
                    borderTarget.Color = borderSource.Color;
            }
            catch
            {
            }
            try
            {
                borderTarget.LineStyle = borderSource.LineStyle;
            }
            catch
            {
            }
            try
            {
                borderTarget.Weight = borderSource.Weight;
            }
            catch
            {
            }
        }
        private static void CopyBordersHelper(TableStyleElement tse, FormatCondition targetFormat, int index)
        {
            Borders fcBorders = targetFormat.Borders;   // fcBorders, in this instance, refers to the new, format conditioning cell  
            XlBordersIndex borderInfoTblStyleSource;   // borderInfoTblStyleSource used to access borders from the table style, which are accessed using index (so we need integers!).  // This generates borders at the format conditioning cell so that after the CTP is closed, and the table style is reapplied, Excel will not perpetuate the standard excel border format.
            // Index codes: 0 is left, 1 is top, 2 is right, 3 is bottom, 4 is inner vertical, 5 is
            // inner horizontal.
            if (index == 0)    // 'fcBorders' is new conditional formatting cell
                borderInfoTblStyleSource = XlBordersIndex.xlEdgeLeft;
            else if (index == 1)
                borderInfoTblStyleSource = XlBordersIndex.xlEdgeTop;
            else if (index == 2 || index == 4)
                borderInfoTblStyleSource = XlBordersIndex.xlEdgeRight;
            else
                borderInfoTblStyleSource = XlBordersIndex.xlEdgeBottom;

            XlBordersIndex styleBorderIndex;
            // Inner borders are read from the style's inside border, but they are drawn on the
            // right or bottom edge of each cell.
            if (index == 4)
                styleBorderIndex = XlBordersIndex.xlInsideVertical;
            else if (index == 5)
                styleBorderIndex = XlBordersIndex.xlInsideHorizontal;
            else
                styleBorderIndex = borderInfoTblStyleSource;
            Border borderInfoTblStyle = tse.Borders[styleBorderIndex];      // This is the border information coming from the original table style (which has the border formatting we want to recreate)
            Border borderTarget = getBorderTarget(fcBorders, borderInfoTblStyleSource);
            CopyBorderProperties(borderInfoTblStyle, borderTarget);
        }

    }
}
