using System;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        private static void CopyColumnStripes(Excel.TableStyleElement tse, Excel.Range targetRange, int start, int otherStripeSize)
        {
            // The period of one cycle is stripeSize + otherStripeSize columns.
            int stripeSize = tse.StripeSize;
            // Copy first col stripe formatting
            dynamic targetRangeCellMinMin = targetRange.Cells[1, 1];
            // The relative address (e.g. B3) lets each cell test its own column, while the "$"
            // prefix below pins COLUMN to the range's first column.
            dynamic targetColIndex = targetRangeCellMinMin.Address[false, false];// We want the address minus dollar signs
            int r1 = targetRange.Row;
            int c1 = targetRange.Column;
            int rwCount = targetRange.Rows.Count;
            int colCount = targetRange.Columns.Count;

            // Set up the formula for a stripe cond. on columns, i.e., for vertical stripes.
            StringBuilder sbuilder = new StringBuilder();
            sbuilder.Append("MOD(COLUMN(");
            sbuilder.Append(targetColIndex);
            sbuilder.Append(")-COLUMN($");
            sbuilder.Append(targetColIndex);
            sbuilder.Append("),");
            sbuilder.Append(stripeSize + otherStripeSize);
            // Worked example: stripeSize 2, otherStripeSize 1, start 1 gives
            // MOD(COLUMN(B3)-COLUMN($B3),3)<2, true at column offsets 0 and 1 and false at 2.
            sbuilder.Append(start == 1 ? ")<" : ")>=");
            sbuilder.Append(start == 1 ? stripeSize : otherStripeSize);
            String sCond1c = sbuilder.ToString();

            Excel.FormatCondition fc1c = GetNewFormatCondition(targetRange, formulaCell, sCond1c);
            CopyFontInteriorHelper(tse, fc1c);

            // Now set up formulas for borders
            sbuilder.Clear();
            sbuilder.Append("AND(");
            sbuilder.Append(sCond1c);
            sbuilder.Append(",ROW(");
            sbuilder.Append(targetColIndex);
            sbuilder.Append(")=");
            string sCondFmt1 = sbuilder.ToString();

            // These match only the first and last rows of the range, for the outer edge borders.
            string sCond6l = sCondFmt1 + r1.ToString() + ")";
            string sCond6r = sCondFmt1 + (r1 + rwCount - 1).ToString() + ")";

            Excel.FormatCondition fc6l = GetNewFormatCondition(targetRange, formulaCell, sCond6l);
            CopyBordersHelper(tse, fc6l, 1);

            Excel.FormatCondition fc6r = GetNewFormatCondition(targetRange, formulaCell, sCond6r);
            CopyBordersHelper(tse, fc6r, 3);

            // Now do it again for band col stripes

            sbuilder.Clear();
            sbuilder.Append("MOD(COLUMN(");
            sbuilder.Append(targetColIndex);
            sbuilder.Append(")-COLUMN($");
            sbuilder.Append(targetColIndex); sbuilder.Append(")");

            // When the other stripe comes first, shifting by otherStripeSize makes this stripe's
            // first column land on remainder 0, so the checks below work for both start values.
            String leftCol1 = (start == 1) ? "" : ("-" + otherStripeSize);
            sbuilder.Append(leftCol1).Append(",");
            sbuilder.Append(stripeSize + otherStripeSize).Append(")");
            string sCondFmt2 = sbuilder.ToString();

            string sCond4t = sCondFmt2 + "=0";
            // The last column of a stripe has remainder stripeSize-1. With stripeSize 1 this
            // equals the =0 check, and the "<0" condition below never matches.
            string sCond4b = sCondFmt2 + "=" + (stripeSize - 1).ToString();
            string sCond5 = sCondFmt2 + "<" + (stripeSize - 1).ToString();

            Excel.FormatCondition fc4t = GetNewFormatCondition(targetRange, formulaCell, sCond4t);
            CopyBordersHelper(tse, fc4t, 0);

            Excel.FormatCondition fc4b = GetNewFormatCondition(targetRange, formulaCell, sCond4b);
            CopyBordersHelper(tse, fc4b, 2);

            Excel.FormatCondition fc5 = GetNewFormatCondition(targetRange, formulaCell, sCond5);
            CopyBordersHelper(tse, fc5, 4);

            sbuilder.Clear();
            sbuilder.Append("AND(");
            // This covers every stripe row except the last one in the range.
            sbuilder.Append(sCond1c).Append(",");
            sbuilder.Append("NOT(ROW(");
            sbuilder.Append(targetColIndex).Append(")=");
            sbuilder.Append(r1 + rwCount - 1).Append("))");
            string sCond7 = sbuilder.ToString();
            Excel.FormatCondition fc7 = GetNewFormatCondition(targetRange, formulaCell, sCond7);

            CopyBordersHelper(tse, fc7, 5);
        }


    }
}
