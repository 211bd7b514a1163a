/*
 * Copies font and fill settings from a table style element onto a conditional format, skipping
 * values that match a default so the target keeps its own. Each property is read and written in
 * its own try block, so a failure on one is swallowed and the rest are still copied.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {

        /// <summary>
        /// Changes targetFormat in place; colour indexes decide whether to copy, but the colour
        /// values are what get written.
        /// </summary>
        private static void CopyFontInteriorHelper(Excel.TableStyleElement tse, Excel.FormatCondition targetFormat)
        {
            Excel.Interior targetInterior = targetFormat.Interior;
            Excel.Font font = targetFormat.Font;
            Excel.Borders borders = targetFormat.Borders;

            try
            {
                // An automatic font colour is left as it is on the target format.
                if ((int)tse.Font.ColorIndex != (int)Excel.XlColorIndex.xlColorIndexAutomatic)
                {
                    font.Color = tse.Font.Color;
                }
            }
            catch { }

            try
            {
                if ((int)tse.Font.Underline != (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone)
                {
                    font.Underline = tse.Font.Underline;
                }
            }
            catch { }

            try
            {
                // Equals on a boxed value is true only for a boolean true, so a null or
                // non-boolean result leaves strikethrough unset.
                if (true.Equals(tse.Font.Strikethrough))
                {
                    font.Strikethrough = true;
                }
            }
            catch { }

            try
            {
                // A non-"Regular" style such as "Bold" is copied; a null style also differs from
                // "Regular" and is copied.
                if (!object.Equals(tse.Font.FontStyle, "Regular"))
                {
                    font.FontStyle = tse.Font.FontStyle;
                }
            }
            catch { }

            try
            {
                // An element with no fill leaves the target fill untouched.
                if ((int)tse.Interior.ColorIndex != (int)Excel.XlColorIndex.xlColorIndexNone)
                {
                    targetInterior.Color = tse.Interior.Color;
                }
            }
            catch { }

            try
            {
                // Pattern and pattern colour are copied together, gated only by the pattern colour
                // index.
                if ((int)tse.Interior.PatternColorIndex != (int)Excel.XlColorIndex.xlColorIndexNone)
                {
                    targetInterior.PatternColor = tse.Interior.PatternColor;
                    targetInterior.Pattern = tse.Interior.Pattern;
                }
            }
            catch { }
        }
    }
}
