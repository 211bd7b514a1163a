/*
 * Applies a workbook table style's formatting to a plain worksheet range, and removes conditional
 * formats from every sheet of the active workbook. RegionTables looks up the named style and hands
 * each of its formatted elements to copy helpers: whole table, column and row stripes, first and
 * last column, header and total row. Each element is applied only when its 0/1 flag is on.
 * ClearRegionFormat walks the worksheets and deletes conditions whose formula starts with
 * formatFormula. It falls back to a repeated per-cell sweep when a condition's formula cannot be
 * read. CopyFormatToTarget moves fill, number format, font and edge borders from a source's parts
 * onto a target range.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Each int flag counts as on only when it equals 1, so any other value, such as 2 or -1,
        /// turns that part off. Returns Success after formatting. Returns UnknownException after
        /// logging when the style cannot be found or any interop call throws. An error from
        /// GetWorksheet is passed back unchanged.
        /// </summary>
        public static ErrorCode RegionTables(string tableStyle, string sheetNameTarget, Area targetArea, int header,
            int totalRow, int lastCol, int firstCol, int bandedRow, int bandedCol, string formulaAddress)
        {
            try
            {
                Microsoft.Office.Interop.Excel.Workbook wb = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                // The workbook name formatName is made to exist before any formatting is done; see
                // CreateFormatName.
                CreateFormatName(wb);
                GetFormulaCell(formulaAddress, sheetNameTarget);
                var workSheet = default(Microsoft.Office.Interop.Excel.Worksheet);
                var errCode = GetWorksheet(wb, sheetNameTarget, out workSheet);
                if (errCode != ErrorCode.Success)
                {
                    return errCode;
                }
                var tableRange = default(Microsoft.Office.Interop.Excel.Range);
                // The target cells come from targetArea on the sheet just found, and every later
                // step formats parts of this range.
                GetRange(workSheet, targetArea, out tableRange);
                Microsoft.Office.Interop.Excel.TableStyle tablStyl;
                bool blnBandedColumns;
                bool blnBandedRows;
                bool blnLastColumn;
                bool blnFirstColumn;
                bool blnHeader;
                bool blnTotal;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntWholeTable;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntFirstColumnStripe;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntSecondColumnStripe;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntFirstRowStripe;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntSecondRowStripe;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntLastColumn;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntFirstColumn;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntHeaderRow;
                Microsoft.Office.Interop.Excel.TableStyleElement tablElemntTotalRow;

                // The TableStyles indexer throws for an unknown name, so the lookup is retried
                // once with all spaces removed, e.g. "My Style" becomes "MyStyle". A second
                // failure is logged and returns UnknownException.
                try
                {
                    tablStyl = wb.TableStyles[tableStyle];
                }
                catch
                {
                    try
                    {
                        tableStyle = tableStyle.Replace(" ", string.Empty);
                        tablStyl = wb.TableStyles[tableStyle];
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Error, ex);
                        return ErrorCode.UnknownException;
                    }
                }

                blnBandedColumns = (bandedCol == 1);
                blnBandedRows = (bandedRow == 1);
                blnLastColumn = (lastCol == 1);
                blnFirstColumn = (firstCol == 1);
                blnHeader = (header == 1);
                blnTotal = (totalRow == 1);

                // All nine elements are fetched up front. Each is applied below only if its
                // HasFormat is set, so elements the style leaves unformatted do not overwrite the
                // range.
                tablElemntWholeTable = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlWholeTable];
                tablElemntFirstColumnStripe = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlColumnStripe1];
                tablElemntSecondColumnStripe = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlColumnStripe2];
                tablElemntFirstRowStripe = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlRowStripe1];
                tablElemntSecondRowStripe = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlRowStripe2];
                tablElemntLastColumn = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlLastColumn];
                tablElemntFirstColumn = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlFirstColumn];
                tablElemntHeaderRow = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlHeaderRow];
                tablElemntTotalRow = tablStyl.TableStyleElements[Microsoft.Office.Interop.Excel.XlTableStyleElementType.xlTotalRow];

                // The whole-table element goes first, so any later element written to the same
                // cells is applied after it.
                if (tablElemntWholeTable.HasFormat) CopyStyleElement(tablElemntWholeTable, tableRange);

                if (blnBandedColumns)
                {
                    // A stripe without its own format counts as 1 column wide. The first stripe
                    // starts at column 1 and is passed the second stripe's width. The second
                    // starts right after the first and is passed the first's width. E.g. sizes 2
                    // and 1 give calls (1, 1) and (3, 2).
                    int firstCS = tablElemntFirstColumnStripe.HasFormat ? tablElemntFirstColumnStripe.StripeSize : 1;
                    int secondCS = tablElemntSecondColumnStripe.HasFormat ? tablElemntSecondColumnStripe.StripeSize : 1;

                    if (tablElemntFirstColumnStripe.HasFormat) CopyColumnStripes(tablElemntFirstColumnStripe, tableRange, 1, secondCS);
                    if (tablElemntSecondColumnStripe.HasFormat) CopyColumnStripes(tablElemntSecondColumnStripe, tableRange, firstCS + 1, firstCS);
                }

                if (blnBandedRows)
                {
                    // Row stripes cover the body only. With a header and more than one row, the
                    // range starts at its second row and is one row shorter, so a 10-row range
                    // gives a 9-row band area starting at row 2. A one-row range keeps its only
                    // row.
                    var rows = tableRange;
                    if (blnHeader && tableRange.Rows.Count > 1)
                    {
                        rows = tableRange.Cells[2, 1].Resize(tableRange.Rows.Count - 1, tableRange.Columns.Count);
                    }

                    // Same width rule as the column stripes, counted in rows within the band area.
                    int firstRS = tablElemntFirstRowStripe.HasFormat ? tablElemntFirstRowStripe.StripeSize : 1;
                    int secondRS = tablElemntSecondRowStripe.HasFormat ? tablElemntSecondRowStripe.StripeSize : 1;

                    if (tablElemntFirstRowStripe.HasFormat) CopyRowStripes(tablElemntFirstRowStripe, rows, 1, secondRS);
                    if (tablElemntSecondRowStripe.HasFormat) CopyRowStripes(tablElemntSecondRowStripe, rows, firstRS + 1, firstRS);
                }

                // Edges, header and total row are applied after the stripes, so where they overlap
                // these are written last.
                if (blnLastColumn && tablElemntLastColumn.HasFormat) CopyStyleElement(tablElemntLastColumn, tableRange.Columns[tableRange.Columns.Count]);
                if (blnFirstColumn && tablElemntFirstColumn.HasFormat) CopyStyleElement(tablElemntFirstColumn, tableRange.Columns[1]);
                // A one-row range gets no header formatting, so its single row is never styled as
                // a header alone.
                if (blnHeader && tableRange.Rows.Count > 1 && tablElemntHeaderRow.HasFormat) CopyStyleElement(tablElemntHeaderRow, tableRange.Rows[1]);
                if (blnTotal)
                {
                    // The total row is the range's last row and must not be the header or the only
                    // row. With a header it needs at least 3 rows, without one at least 2.
                    if ((blnHeader && tableRange.Rows.Count > 2) || (!blnHeader && tableRange.Rows.Count > 1))
                    {
                        if (tablElemntTotalRow.HasFormat) CopyStyleElement(tablElemntTotalRow, tableRange.Rows[tableRange.Rows.Count]);
                    }
                }
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// For each sheet, first tries a single pass over the conditions of all its cells. If that
        /// pass stops because a condition's formula could not be read, the sheet is swept with
        /// ClearFormats2007 instead. Any exception is logged and returns UnknownException, and
        /// sheets handled before it stay cleared.
        /// </summary>
        public static ErrorCode ClearRegionFormat()
        {
            try
            {
                Microsoft.Office.Interop.Excel.Workbook workbook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                foreach (var worksheet in workbook.Worksheets)
                {
                    FormatConditions conditions = (worksheet as Microsoft.Office.Interop.Excel.Worksheet).Cells.FormatConditions;
                    if (conditions != null)
                    {
                        bool deleted;
                        // With forceDelete false, an unreadable condition aborts the pass and
                        // returns false before anything on this sheet is deleted.
                        if (!ClearFormats(conditions, false, out deleted))
                        {
                            ClearFormats2007(worksheet as Microsoft.Office.Interop.Excel.Worksheet);
                        }
                    }
                }
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Clear the formats on sheet with FormatCondition
        /// formatFormula always appear on the start of the formula
        /// </summary>
        private static bool ClearFormats(FormatConditions conditions, bool forceDelete, out bool deleted)
        {
            // Returns false only when forceDelete is off and some condition's Formula1 throws, and
            // nothing has been deleted at that point. Otherwise returns true, with deleted set
            // when at least one condition matched.
            deleted = false;
            var count = conditions.Count;
            var indexes = new List<int>();
            for (int i = 1; i <= count; i++)
            {
                // Items that are not FormatCondition objects are skipped and never deleted. They
                // also keep indexes.Count below count, which forces the one-by-one deletion below.
                FormatCondition element = conditions[i] as FormatCondition;
                if (element != null)
                {
                    try
                    {
                        string src = element.Formula1;
                        // Only the prefix matters to StartsWith, so a long formula is cut to its
                        // first 21 characters. A null Formula1 throws here on Length and is
                        // handled by the catch like an unreadable formula.
                        if (src.Length > 20)
                        {
                            src = src.Substring(0, 21);
                        }
                        if (!string.IsNullOrEmpty(src) && src.StartsWith(formatFormula, StringComparison.CurrentCultureIgnoreCase))
                        {
                            indexes.Add(i);
                        }
                    }
                    catch
                    {
                        // When forced, a condition whose formula cannot be read is deleted along
                        // with the matches.
                        if (forceDelete)
                        {
                            indexes.Add(i);
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
            }
            if (indexes.Count > 0) deleted = true;
            // When every item matched, the collection is deleted in one call. With no conditions
            // at all, count and matches are both 0, so this branch also runs.
            if (indexes.Count == count)
            {
                conditions.Delete();
            }
            else
            {
                // Indexes are ascending and 1-based, and each Delete shifts later items down by
                // one, so the i-th deletion subtracts i. Matches at 2 and 5 delete item 2, then
                // item 4, which was item 5.
                for (int i = 0; i < indexes.Count; i++)
                {
                    (conditions[indexes[i] - i] as FormatCondition).Delete();
                }
            }
            return true;
        }

        /// <summary>
        /// Repeats whole passes until one deletes nothing. Each pass gathers the distinct
        /// first-cell addresses of every condition's AppliesTo range. It then runs a forced
        /// ClearFormats on the conditions of each such cell, so unreadable conditions there are
        /// deleted too. The address set is rebuilt each pass because deletions change the
        /// collection.
        /// </summary>
        private static void ClearFormats2007(Microsoft.Office.Interop.Excel.Worksheet sheet)
        {
            bool deleted = true;
            while (deleted)
            {
                var ranges = new HashSet<string>();

                // Conditions are read from the used range widened to entire rows and then to
                // entire columns.
                var formatConditions = sheet.UsedRange.EntireRow.EntireColumn.FormatConditions;
                var count = formatConditions.Count;
                for (int i = 1; i <= count; i++)
                {
                    var item = formatConditions[i] as FormatCondition;
                    if (item != null)
                    {
                        // The HashSet keeps one address per start cell, so several conditions
                        // sharing it are cleared through one call.
                        ranges.Add(item.AppliesTo.Cells[1].Address);
                    }
                }

                deleted = false;
                foreach (var range in ranges)
                {
                    bool del;
                    ClearFormats(sheet.Range[range].FormatConditions, true, out del);
                    if (del)
                    {
                        deleted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Leaves an existing formatName definition untouched, otherwise adds it as the formula
        /// =TRUE. A failed Add is ignored, so the method does not throw.
        /// </summary>
        private static void CreateFormatName(Microsoft.Office.Interop.Excel.Workbook workbook)
        {
            try // if name not defined it may error; so need to check if error and define is so
            {
                workbook.Names.Item(formatName);
            }
            catch
            {
                try
                {
                    workbook.Names.Add(formatName, "=TRUE");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Each attribute is copied in its own try, so one interop failure skips only that
        /// attribute. Values that mean a default on the source are not written, so the target keeps
        /// what it had for them: no fill, General format, automatic color, no underline, Regular
        /// style, no strikethrough or no border line.
        /// </summary>
        private static void CopyFormatToTarget(Interior srcInterior, string srcNumFormat, Microsoft.Office.Interop.Excel.Font srcFont,
        Microsoft.Office.Interop.Excel.Borders srcBorders, Range targetRng)
        {
            // copy the interior attribs
            try
            {
                Interior interior = targetRng.Interior;
                object interiorColorIndex = srcInterior.ColorIndex;
                try
                {
                    // ColorIndex is DBNull when the source has mixed values. With mixed values or
                    // no fill, the target fill is left as it is.
                    if (interiorColorIndex != (object)System.DBNull.Value && (int)interiorColorIndex != (int)XlColorIndex.xlColorIndexNone)
                    {
                        interior.Color = srcInterior.Color;
                    }
                }
                catch { }
                try
                {
                    // Pattern and pattern color are copied only together, and only when the source
                    // pattern color is a single set index.
                    object colorIndex = srcInterior.PatternColorIndex;
                    if (colorIndex != (object)System.DBNull.Value && (int)colorIndex != (int)XlColorIndex.xlColorIndexNone)
                    {
                        interior.PatternColor = srcInterior.PatternColor;
                        interior.Pattern = srcInterior.Pattern;
                    }
                }
                catch { }
            }
            catch { }

            //copy the NumberFormat prop of the range
            try
            {
                try
                {
                    try
                    {
                        // A General source format leaves the target's number format as it is.
                        if (!Equals(srcNumFormat, "General")) targetRng.NumberFormat = srcNumFormat;
                    }
                    catch { }
                }
                catch { }

                //copy the font attribs
                Microsoft.Office.Interop.Excel.Font font = targetRng.Font;
                object fontColorIndex = srcFont.ColorIndex;
                try
                {
                    // An automatic or mixed font color is not copied. Nor is the color
                    // copied when isColorNumberFormat reports that the number format sets its own
                    // color, since that format would override the font.
                    if (fontColorIndex != (object)System.DBNull.Value && (int)fontColorIndex != (int)XlColorIndex.xlColorIndexAutomatic && !isColorNumberFormat(srcNumFormat))
                    {
                        font.Color = srcFont.Color;
                    }
                }
                catch { }

                // With no underline on the source, the target's underline is kept.
                object fontUnderline = srcFont.Underline;
                try
                {
                    if (fontUnderline != (object)System.DBNull.Value && (int)fontUnderline != (int)XlUnderlineStyle.xlUnderlineStyleNone)
                    {
                        font.Underline = fontUnderline;
                    }
                }
                catch { }

                try
                {
                    // Strikethrough is only ever switched on, never cleared on the target.
                    if (srcFont.Strikethrough == true)
                    {
                        font.Strikethrough = true;
                    }
                }
                catch { }

                try
                {
                    // A style other than Regular, such as Bold Italic, replaces the target's whole
                    // font style string.
                    if (srcFont.FontStyle != "Regular")
                    {
                        font.FontStyle = srcFont.FontStyle;
                    }
                }
                catch { }
            }
            catch { }

            //copy the border styles that came with original range
            for (int i = 0; i <= 3; i++)
            {
                // The loop runs i = 0..3, which maps to the left, top, right and bottom edges in
                // that order.
                XlBordersIndex brdrIndex;
                if (i == 0)
                {
                    brdrIndex = XlBordersIndex.xlEdgeLeft;
                }
                else if (i == 1)
                {
                    brdrIndex = XlBordersIndex.xlEdgeTop;
                }
                else if (i == 2 || i == 4)
                {
                    brdrIndex = XlBordersIndex.xlEdgeRight;
                }
                else
                {
                    brdrIndex = XlBordersIndex.xlEdgeBottom;
                }

                Microsoft.Office.Interop.Excel.Border srcBorder = getBorderTarget(srcBorders, brdrIndex);
                Microsoft.Office.Interop.Excel.Border targetBorder = targetRng.Borders[brdrIndex];
                try
                {
                    // A source edge with no line, or whose line style cannot be read, is skipped,
                    // and the target's edge stays as it is.
                    if ((XlLineStyle)srcBorder.LineStyle == XlLineStyle.xlLineStyleNone)
                          continue;
                }
                catch
                {
                    continue;
                }

                if (brdrIndex == XlBordersIndex.xlEdgeRight)
                {
                    // The right edge is set on every column of the target, not just the outer one.
                    // A 3-column range therefore gets three vertical lines, two inside and one on
                    // its right edge.
                    foreach (Range rng in targetRng.Columns)
                    {
                        Microsoft.Office.Interop.Excel.Border target = rng.Borders[brdrIndex];
                        try
                        {
                            // An automatic border color is not copied, so only the line
                            // style and weight are applied.
                            if ((int)srcBorder.ColorIndex != (int)XlColorIndex.xlColorIndexAutomatic)
                            {
                                target.Color = srcBorder.Color;
                            }
                        }
                        catch { }
                        try
                        {
                            target.LineStyle = srcBorder.LineStyle;
                        }
                        catch { }
                        try
                        {
                            target.Weight = srcBorder.Weight;
                        }
                        catch { }
                    }
                }
                else if (brdrIndex == XlBordersIndex.xlEdgeBottom)
                {
                    // Likewise the bottom edge goes on every row, drawing a line under each row of
                    // the range.
                    foreach (Range rng in targetRng.Rows)
                    {
                        Microsoft.Office.Interop.Excel.Border target = rng.Borders[brdrIndex];
                        try
                        {
                            if ((int)srcBorder.ColorIndex != (int)XlColorIndex.xlColorIndexAutomatic)
                            {
                                target.Color = srcBorder.Color;
                            }
                        }
                        catch { }
                        try
                        {
                            target.LineStyle = srcBorder.LineStyle;
                        }
                        catch { }
                        try
                        {
                            target.Weight = srcBorder.Weight;
                        }
                        catch { }
                    }
                }
                else
                {
                    // Left and top are set once, on the whole range's outer edge.
                    try
                    {
                        if ((int)srcBorder.ColorIndex != (int)XlColorIndex.xlColorIndexAutomatic)
                        {
                            targetBorder.Color = srcBorder.Color;
                        }
                    }
                    catch { }
                    try
                    {
                        targetBorder.LineStyle = srcBorder.LineStyle;
                    }
                    catch { }
                    try
                    {
                        targetBorder.Weight = srcBorder.Weight;
                    }
                    catch { }
                }
            }
        }
    }
}
