/*
 * Copies a source cell's foreground formatting onto an Excel format condition, and tests whether
 * two ranges share the same interior fill. Every COM property read or write sits in its own
 * try/catch, so a failure skips only that one attribute or comparison and never escapes. The font
 * and interior objects come from the class's Font and Interior helpers.
 */
using Microsoft.Office.Interop.Excel;
using System.Windows;
using Font = Microsoft.Office.Interop.Excel.Font;
using Image = System.Drawing.Image;

namespace PrilaNex.net {
    static partial class CalculationHelper {
        static void ModifyFormatForeground(Range sourceCell, FormatCondition targetFormat)
        {
            try
            {
                // This is the fallback: if reading NumberFormat or converting it to string throws,
                // the variable keeps "General", and that is also the value isColorNumberFormat
                // sees later.
                string numberFormat = "General";

                try
                {
                    numberFormat = sourceCell.NumberFormat;
                    try
                    {
                        // Only explicit formats are written; a "General" format leaves the
                        // condition's number format untouched.
                        if (!Equals(numberFormat, "General")) {
                            targetFormat.NumberFormat = numberFormat;
                        }

                    }
                    catch { }
                }
                catch { }

                Font targetFont = targetFormat.Font;

                Font sourceFont = Font(sourceCell);

                // Automatic color is not copied. Color is also skipped when isColorNumberFormat
                // reports true for the number format read above.
                try {if ((int)sourceFont.ColorIndex != (int)XlColorIndex.xlColorIndexAutomatic && !isColorNumberFormat(numberFormat))
                    {
                        targetFont.Color = sourceFont.Color;
                    }
                } catch { }

                try {if ((int)sourceFont.Underline != (int)XlUnderlineStyle.xlUnderlineStyleNone)
                    {
                        targetFont.Underline = sourceFont.Underline;
                    }
                } catch { }

                // true.Equals matches only a boxed true, so false, null or any other value leaves
                // the condition's strikethrough as it was.
                try {if (true.Equals(sourceFont.Strikethrough))
                    {
                        targetFont.Strikethrough = true;
                    }
                } catch { }

                try {
                    // Only styles other than "Regular" are written to the condition.
                    if (!Equals(sourceFont.FontStyle, "Regular"))
                    {
                        targetFont.FontStyle = sourceFont.FontStyle;
                    }
                } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Compares Color, ColorIndex, Pattern, PatternColor and PatternColorIndex in that order
        /// and returns false at the first difference. It returns true otherwise, and also when an
        /// exception escapes every per-property block.
        /// </summary>
        static bool CheckFormatBackgroundCells(Range range1, Range range2)
        {
            try
            {
                Interior interior1 = Interior(range1);

                Interior interior2 = Interior(range2);

                try
                {
                    object color1 = interior1.Color;

                    try
                    {
                        object color2 = interior2.Color;

                        // Equals(object, object) compares the boxed values, so equal numbers boxed
                        // as different types count as different.
                        if (Equals(color1, color2) == false)
                        {
                            return false;
                        }
                    }
                    catch { return false; }
                }
                catch
                {
                    // Reached when range1's read threw. If range2's read succeeds, the pair is
                    // unequal. If both throw, this property counts as matching and the checks go
                    // on.
                    try { object color2 = interior2.Color; 
                        return false; 
                    } catch { }
                }

                try
                {
                    object colorIndex1 = interior1.ColorIndex;

                    try
                    {
                        object colorIndex2 = interior2.ColorIndex;

                        if (Equals(colorIndex1, colorIndex2) == false)
                        {
                            return false;
                        }
                    }
                    catch { return false; }
                }
                catch
                {
                    // Same one-sided failure rule as for Color: a failure on only one side means
                    // unequal.
                    try { object colorIndex2 = interior2.ColorIndex; 
                        return false;
                    } catch { }
                }

                try
                {
                    object pattern1 = interior1.Pattern;

                    try
                    {
                        object pattern2 = interior2.Pattern;

                        if (Equals(pattern1, pattern2) == false)
                            return false;
                    }
                    catch { return false; }
                }
                catch
                {
                    // A pattern that is unreadable on both ranges is treated as equal.
                    try { object pattern2 = interior2.Pattern; 
                        return false; 
                    } catch { }
                }

                try
                {
                    object patternColor1 = interior1.PatternColor;

                    try
                    {
                        object patternColor2 = interior2.PatternColor;

                        if (Equals(patternColor1, patternColor2) == false)
                        {
                            return false;
                        }
                    }
                    catch { return false; }
                }
                catch
                {
                    try { object patternColor2 = interior2.PatternColor; 
                        return false; 
                    } catch { }
                }

                try
                {
                    object patternColorIndex1 = interior1.PatternColorIndex;

                    try
                    {
                        object patternColorIndex2 = interior2.PatternColorIndex;

                        if (Equals(patternColorIndex1, patternColorIndex2) == false)
                        {
                            return false;
                        }
                    }
                    catch { return false; }
                }
                catch
                {
                    try { object patternColorIndex2 = interior2.PatternColorIndex; 
                        return false; 
                    } catch { }
                }
            }

            catch
            {
            }

            // Reached when all five properties match, when some fail on both sides, or when an
            // error outside the per-property blocks is swallowed.
            return true;
        }
    }
}
