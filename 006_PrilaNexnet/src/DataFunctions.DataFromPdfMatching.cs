/*
 * Finds repeated tables in rendered PDF pages and writes their text into an ExpressionValue array.
 * For each page it locates a start image template, decides where each table ends, and cuts the
 * text under it into rows and columns. GetMatchedTableData drives the work. It matches
 * Template1.png on each page image and checks each hit by comparing the words inside the template
 * box (from GetDataInTemplateArea) with sample words through ValidateImagePoint. It then looks for
 * the end as an end template, the next start template or the page footer. Rows are split where
 * blank gaps between text reach the separator size, and GetValueInMaskedArea collects each cell's
 * text, all in template pixel coordinates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        #region Match Template

        /// <summary>
        /// resultOrder maps each source value to a result column, or to -1 to drop it. The table
        /// columns come first, then the start-template and end-template variables, then the start
        /// page, the 1-based table number and the file name. Page images must already exist in
        /// tempFolder as Page{n}.png. data.Pages is indexed from 0 while page numbers run from 1.
        /// On return, row holds the next free result row.
        /// </summary>
        public static void GetMatchedTableData(
            string filename,
            Config template,
            string configFolder,
            PDFData data,
            PDFData lines,
            string tempFolder,
            int minPage,
            int maxPage,
            PDFData dataInSample,

            ExpressionValue result, int[] resultOrder, int columnCount, List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate, ref int row)
        {
            // The start template's variable areas are passed as masks to the matcher, and their
            // text is later read as per-table values.
            List<PdfImageRect> variableAreas = template.Template1.Variables.Select(v => v.Area).ToList();
            // Stays empty unless tables end on an end template, so staticValue then has only
            // start-template slots.
            List<PdfImageRect> variableAreasInEndMask = new List<PdfImageRect>();
            if (template.EndsOnEndTemplate.IsEnd)
            {
                variableAreasInEndMask = template.Template2.Variables.Select(v => v.Area).ToList();
            }
            // Working copy of the output row, written back to row only after all pages are done.
            int currentRow = row;
            int tableCount = 0;
            for (int i = minPage; i <= maxPage; i++)
            {
                string pageFile = Path.Combine(tempFolder, "Page" + i + ".png");
                // The start template image is Template1.png in configFolder, matched with its
                // variable areas masked.
                PdfImagePoint[] startMatches = PdfImageAnalyzer.MatchTemplate(pageFile, Path.Combine(configFolder, "Template1.png"), variableAreas.ToArray());
                // Keeps hits whose score reaches MatchAccuracy, or 1 when that is unset, sorted by
                // Points.
                List<PdfImagePoint> startCandidates = startMatches.Where(r => r.Max >= (template.MatchAccuracy ?? 1)).OrderBy(r => r.Points).ToList();
                List<PdfImagePoint> validStarts = new List<PdfImagePoint>();
                foreach (PdfImagePoint startPoint in startCandidates)
                {
                    // A visual hit counts only if the non-variable words in the template box at
                    // that point match, in text and position, the sample's start-template words.
                    if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[i - 1], template.Template1, template.Width, template.Height, startPoint), wordsInSampleStartTemplate))
                    {
                        validStarts.Add(startPoint);
                    }
                }

                double offset = 0;
                if (template.EndsOnEndTemplate.IsEnd)
                {
                    offset = template.Template2.Area.X - template.Template1.Area.X;
                }
                // Each validated start yields at most one table, and the end search below runs
                // anew for every start.
                for (int startIndex = 0; startIndex < validStarts.Count; startIndex++)
                {
                    PdfImagePoint startPoint = validStarts[startIndex];
                    {
                        // A point with X and Y both 0 means no end has been found yet; the test
                        // further down relies on this.
                        PdfImagePoint endPoint = new PdfImagePoint();

                        // pageNumber is the page on which the table ends; it stays i when the
                        // table ends on its start page.
                        int pageNumber = i;
                        // The table rectangle keeps the same offset from the matched start
                        // template that it has in the template. Example: a match at Y=400, a table
                        // at 250 and a template at 200 give tableTop=450.
                        int tableTop = startPoint.Y + template.Table.Area.Y - template.Template1.Area.Y;
                        // tableBottom is in template pixels on the end page and stays 0 until an
                        // end is chosen.
                        int tableBottom = 0;
                        // The left edge uses the same offset rule as tableTop; the width is the
                        // template table's width.
                        int tableLeft = startPoint.X + template.Table.Area.X - template.Template1.Area.X;
                        int tableRight = tableLeft + template.Table.Area.Width;
                        // foundEndTemplate1 ends up true when the table is dropped: either a
                        // following start was found while EndsOnNextStart is off, or no end was
                        // reached by maxPage. foundEndTemplate2 marks that the end template closed
                        // the table, so its variables are read.
                        bool foundEndTemplate1 = false;
                        bool foundEndTemplate2 = false;
                        // Scans forward from the start page for the first end. Every way out of
                        // this loop is a break, and running through to maxPage marks the table as
                        // dropped.
                        for (int j = i; j <= maxPage; j++)
                        {
                            pageFile = Path.Combine(tempFolder, "Page" + j + ".png");
                            if (template.EndsOnEndTemplate.IsEnd)
                            {
                                // Any exception while matching or validating the end template on
                                // this page is swallowed, and the next-start and page-end checks
                                // still run.
                                try
                                {
                                    PdfImagePoint[] resultEnd = PdfImageAnalyzer.MatchTemplate(pageFile, Path.Combine(configFolder, "Template2.png"), variableAreasInEndMask.ToArray());
                                    foreach (PdfImagePoint endPoint2 in resultEnd.Where(r => r.Max >= (template.MatchAccuracy ?? 1)).OrderBy(r => r.Points).ToArray())
                                    {
                                        // An end candidate must lie after the start: either on a
                                        // later page, or below the start point on the same page.
                                        if ((j > i || endPoint2.Y > startPoint.Y) && ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1], template.Template2, template.Width, template.Height, endPoint2), wordsInSampleEndTemplate))
                                        {
                                            endPoint = endPoint2;
                                            foundEndTemplate2 = true;
                                            if (j == i)
                                            {
                                                // An end template on the start page ends the table
                                                // at once; in this case no nearer start is looked
                                                // for.
                                                tableBottom = endPoint.Y - template.EndsOnEndTemplate.Offset;
                                                break;
                                            }
                                            else
                                            {
                                                // For an end on a later page, pages i through j are
                                                // searched in order for another valid start after
                                                // this one. The first one found either becomes the
                                                // end (EndsOnNextStart) or causes the table to be
                                                // dropped.
                                                pageNumber = j;
                                                tableBottom = endPoint.Y - template.EndsOnEndTemplate.Offset;
                                                for (int n = i; n <= j; n++)
                                                {
                                                    pageFile = Path.Combine(tempFolder, "Page" + n + ".png");
                                                    foreach (PdfImagePoint endPointStart in PdfImageAnalyzer.MatchTemplate(pageFile, Path.Combine(configFolder, "Template1.png"), variableAreas.ToArray()).Where(r => r.Max >= (template.MatchAccuracy ?? 1)).OrderBy(r => r.Points))
                                                    {
                                                        if ((n > i || endPointStart.Y > startPoint.Y) && ValidateImagePoint(GetDataInTemplateArea(data.Pages[n - 1], template.Template1, template.Width, template.Height, endPointStart), wordsInSampleStartTemplate))
                                                        {
                                                            if (template.EndsOnNextStart.IsEnd)
                                                            {
                                                                endPoint = endPointStart;
                                                                pageNumber = n;
                                                                tableBottom = endPoint.Y - template.EndsOnNextStart.Offset;
                                                            }
                                                            foundEndTemplate1 = true;
                                                            break;
                                                        }
                                                    }

                                                    if (foundEndTemplate1)
                                                    {
                                                        // A later start takes precedence over the end
                                                        // template, so the end template's variables are not
                                                        // read.
                                                        foundEndTemplate2 = false;
                                                        break;
                                                    }
                                                }
                                                // Once one end candidate has been accepted on page
                                                // j, no further candidates are tried.
                                                break;
                                            }
                                        }
                                    }
                                }
                                catch
                                {

                                }
                            }

                            // No end template has been accepted yet, so page j is searched for the
                            // next valid start after this one.
                            if (endPoint.X == 0 && endPoint.Y == 0)
                            {
                                foreach (PdfImagePoint endPointStart in PdfImageAnalyzer.MatchTemplate(pageFile, Path.Combine(configFolder, "Template1.png"), variableAreas.ToArray()).Where(r => r.Max >= (template.MatchAccuracy ?? 1)).OrderBy(r => r.Points).ToArray())
                                {
                                    if ((j > i || endPointStart.Y > startPoint.Y) && ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1], template.Template1, template.Width, template.Height, endPointStart), wordsInSampleStartTemplate))
                                    {

                                        // Only with EndsOnNextStart does the next start become the
                                        // end. Otherwise only foundEndTemplate1 is set, and the
                                        // table is dropped below.
                                        if (template.EndsOnNextStart.IsEnd)
                                        {
                                            endPoint = endPointStart;
                                            pageNumber = j;
                                            tableBottom = endPoint.Y - template.EndsOnNextStart.Offset;
                                        }
                                        foundEndTemplate1 = true;
                                        break;
                                    }
                                }

                                // When the start page holds no later start, EndsOnPage ends the
                                // table above the footer. Example: Height 1100, FooterSize 60 on
                                // page 2 and Offset 10 give a tableBottom of 1030.
                                if (!foundEndTemplate1 && j == i && template.EndsOnPage.IsEnd)
                                {
                                    tableBottom = template.Height - (i == 1 ? template.TitleFooterSize : template.FooterSize) - template.EndsOnPage.Offset;
                                    pageNumber = i;
                                    endPoint = new PdfImagePoint { X = startPoint.X, Y = tableBottom };
                                    break;
                                }
                            }
                            else if (!foundEndTemplate1)
                            {
                                // An end template was accepted on this page, so the scan stops.
                                break;
                            }

                            // Both branches stop the scan. They differ only in whether the table
                            // is kept: foundEndTemplate1 is cleared only when the next start is an
                            // allowed end.
                            if (foundEndTemplate1)
                            {
                                if (!template.EndsOnNextStart.IsEnd)
                                {
                                    break;
                                }
                                foundEndTemplate1 = false;
                                break;
                            }

                            // Reaching the last page without finding any end drops the table.
                            if (j == maxPage)
                            {
                                foundEndTemplate1 = true;
                            }
                        }

                        if (!foundEndTemplate1)
                        {
                            // Holds one slot per start-template variable followed by one per
                            // end-template variable. The end slots stay null unless the end
                            // template closed the table.
                            string[] staticValue = new string[variableAreas.Count + variableAreasInEndMask.Count];
                            for (int j = 0; j < variableAreas.Count; j++)
                            {
                                // Start-template variables are read on the start page, relative to
                                // the matched start point.
                                staticValue[j] = GetValueInMaskedArea(data.Pages[i - 1], template.Width, template.Height, startPoint, variableAreas[j]);
                            }

                            if (foundEndTemplate2)
                            {
                                for (int j = 0; j < variableAreasInEndMask.Count; j++)
                                {
                                    // End-template variables are read on the end page, relative to
                                    // the accepted end point.
                                    staticValue[variableAreas.Count + j] = GetValueInMaskedArea(data.Pages[pageNumber - 1], template.Width, template.Height, endPoint, variableAreasInEndMask[j]);
                                }
                            }

                            // Each spanned page is cut into rows on its own, so no row crosses a
                            // page break.
                            for (int j = i; j <= pageNumber; j++)
                            {
                                // column[y] becomes true for every template-pixel row y covered by
                                // a table word on this page.
                                bool[] column = new bool[template.Height];
                                Page mainPage = data.Pages[j - 1];
                                foreach (WordDetails mainWord in mainPage.Words)
                                {
                                    // Space entries are skipped here, as they are in the helper
                                    // methods below.
                                    if (mainWord.Word == " ")
                                    {
                                        continue;
                                    }
                                    int mainWidth = template.Width;
                                    int mainHeight = template.Height;
                                    // The tests below keep only words lying strictly between
                                    // tableLeft and tableRight.
                                    double left = mainWord.Left * mainWidth / mainPage.Width;
                                    double right = mainWord.Right * mainWidth / mainPage.Width;
                                    double top = mainWord.Top * mainHeight / mainPage.Height;
                                    double bottom = mainWord.Baseline * mainHeight / mainPage.Height;


                                    if (j == i)
                                    {
                                        if (left > tableLeft && right < tableRight && top > tableTop)
                                        {
                                            // On the start page, text must be below tableTop. It is
                                            // bounded by tableBottom when the table ends on this page,
                                            // otherwise by the footer.
                                            if ((i == pageNumber ? bottom < tableBottom : bottom < mainHeight - (i == 1 ? template.TitleFooterSize : template.FooterSize)))
                                            {
                                                // Marks every row from the rounded top to the
                                                // rounded baseline, inclusive.
                                                for (int k = (int)Math.Round(top); k <= Math.Round(bottom); k++)
                                                {
                                                    column[k] = true;
                                                }
                                            }

                                        }
                                    }
                                    else if (j == pageNumber)
                                    {
                                        // On the end page, text must be below the header and above
                                        // tableBottom.
                                        if (left > tableLeft && right < tableRight && bottom < tableBottom && top > template.HeaderSize)
                                        {
                                            for (int k = (int)Math.Round(top); k <= Math.Round(bottom); k++)
                                            {
                                                column[k] = true;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A middle page: words must lie strictly between the
                                        // header and the footer.
                                        if (left > tableLeft && right < tableRight && top > template.HeaderSize && bottom < mainHeight - template.FooterSize)
                                        {
                                            for (int k = (int)Math.Round(top); k <= Math.Round(bottom); k++)
                                            {
                                                column[k] = true;
                                            }
                                        }
                                    }
                                }

                                PdfImageRect cellArea = new PdfImageRect();
                                // Walks the pixel rows from top to bottom. A table row closes at a
                                // blank pixel row whose distance to the next text reaches the
                                // separator size, or when no text follows.
                                for (int k = 0; k < column.Count(); k++)
                                {
                                    // True when no text lies below k, meaning the current table
                                    // row is the last one on this page.
                                    bool foundTextStart = column.Where((d, n) => n > k).ToArray().IndexOf(b => b) == -1;

                                    if (!column[k] || foundTextStart)
                                    {
                                        // diff is the distance from k to the next text row, or 0
                                        // when there is none. Example: with k at 100 and the next
                                        // text at 120, the tail array's index is 19, so diff is
                                        // 20.
                                        int diff = column.Where((d, n) => n > k).ToArray().IndexOf(b => b) + 1;
                                        // diff is 0 exactly when no text lies below. If k is also
                                        // 0, the page has no table text and no row is written.
                                        if (diff == 0)
                                        {
                                            foundTextStart = true;
                                            if (k == 0)
                                            {
                                                break;
                                            }
                                        }
                                        else if (k == 0)
                                        {
                                            // For leading blank space, the first cell starts at
                                            // the first text row and k jumps there.
                                            cellArea.Y += diff;
                                            k = diff;
                                            continue;
                                        }
                                        // Smaller gaps count as spacing inside a cell, so the text
                                        // on both sides stays in one row.
                                        if (diff >= template.Table.RowSeparator.Size || foundTextStart)
                                        {
                                            // if we got to the end of the page, make sure that there is a separator subject to configuration
                                            if (foundTextStart || !template.UseHorizontalSeparatorLines || lines.Pages[j - 1].HorizontalLines.IndexOf(l => l.Y == k + diff) >= 0)
                                            {
                                                // The first row of the whole result turns it into a
                                                // one-row array of columnCount columns; every later
                                                // row is appended.
                                                if (currentRow == 0)
                                                {
                                                    result.ConvertToArray(1, columnCount, true, false);
                                                }
                                                else
                                                {
                                                    result.AppendRow();
                                                }
                                                for (int m = 0; m < staticValue.Count(); m++)
                                                {
                                                    // Static values sit in resultOrder right after the
                                                    // table columns.
                                                    if (resultOrder[m + template.Table.Columns.Count()] > -1)
                                                    {
                                                        result.SetArrayCellValue(currentRow, resultOrder[m + template.Table.Columns.Count()], staticValue[m]);
                                                    }
                                                }

                                                if (foundTextStart)
                                                {
                                                    // The last row on a page runs to tableBottom on the end
                                                    // page. Otherwise it runs to the page height less
                                                    // the footer, using the title footer on page 1.
                                                    cellArea.Height = j == pageNumber ? tableBottom - cellArea.Y : template.Height - (j == 1 ? template.TitleFooterSize : template.FooterSize) - cellArea.Y;
                                                }
                                                else
                                                {
                                                    // The boundary splits the blank gap around the
                                                    // separator. Example: k 100, diff 20, separator size
                                                    // 10 and Y 40 give a height of 65. The row then
                                                    // spans 40 to 105, and the next one starts at 115,
                                                    // five pixels above the text at 120.
                                                    cellArea.Height = k + (diff - template.Table.RowSeparator.Size) / 2 - cellArea.Y;
                                                }

                                                int col = 0;
                                                // Columns are cut from left to right at separator
                                                // offsets measured from tableLeft.
                                                cellArea.X = tableLeft;
                                                foreach (Column column1 in template.Table.Columns)
                                                {
                                                    int mainDiff = 0;

                                                    if (col == template.Table.Columns.Count() - 1)
                                                    {
                                                        // The last column runs all the way to tableRight.
                                                        cellArea.Width = tableRight - cellArea.X;
                                                    }
                                                    else
                                                    {
                                                        mainDiff = template.Table.ColumnSeparators[col].Size;
                                                        // A column ends half a separator before the
                                                        // separator offset, and the next one begins half a
                                                        // separator after it. Example: tableLeft 50, offset
                                                        // 200 and size 6 give 247 and 253.
                                                        cellArea.Width = tableLeft + template.Table.ColumnSeparators[col].Offset - cellArea.X - mainDiff / 2;
                                                    }

                                                    // cellArea already holds template coordinates for
                                                    // the page, so it is passed with a new, unset point.
                                                    string value = GetValueInMaskedArea(data.Pages[j - 1], template.Width, template.Height, new PdfImagePoint { }, cellArea);


                                                    if (resultOrder[col] > -1)
                                                    {
                                                        result.SetArrayCellValue(currentRow, resultOrder[col], value);
                                                    }

                                                    // Only a column that has a separator to its right
                                                    // moves X on.
                                                    if (col < template.Table.ColumnSeparators.Count())
                                                    {

                                                        cellArea.X = tableLeft + template.Table.ColumnSeparators[col].Offset + mainDiff / 2;
                                                    }

                                                    col++;
                                                }

                                                cellArea.Y += cellArea.Height + template.Table.RowSeparator.Size;
                                                // k jumps to the next text row, and the loop's
                                                // increment then moves one row past it.
                                                k += diff;

                                                // The page value written is i, the table's start
                                                // page, for every row of the table, including rows
                                                // taken from later pages.
                                                if (resultOrder[staticValue.Count() + template.Table.Columns.Count()] > -1)
                                                {
                                                    result.SetArrayCellValue(currentRow, resultOrder[staticValue.Count() + template.Table.Columns.Count()], (double)i);
                                                }
                                                if (resultOrder[staticValue.Count() + template.Table.Columns.Count() + 1] > -1)
                                                {
                                                    // tableCount counts emitted tables across all pages in
                                                    // this call, written 1-based.
                                                    result.SetArrayCellValue(currentRow, resultOrder[staticValue.Count() + template.Table.Columns.Count() + 1], tableCount + 1.0);
                                                }
                                                if (resultOrder[staticValue.Count() + template.Table.Columns.Count() + 2] > -1)
                                                {
                                                    // The source file name is written into every row.
                                                    result.SetArrayCellValue(currentRow, resultOrder[staticValue.Count() + template.Table.Columns.Count() + 2], filename);
                                                }
                                                currentRow++;


                                                if (foundTextStart)
                                                {
                                                    // No text lies below, so this page is finished.
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            // Counts each kept table, even one whose pages yielded no rows.
                            tableCount++;
                        }
                    }
                }
            }

            // Hands the next free row back to the caller.
            row = currentRow;
        }
        #endregion

        /// <summary>
        /// Joins, with single spaces and in page.Words order, every word whose box lies more than
        /// 90% inside maskedArea shifted by point. Each box is first scaled from page units to
        /// width by height. Returns an empty string when no word qualifies.
        /// </summary>
        public static string GetValueInMaskedArea(Page page, int width, int height, PdfImagePoint point, PdfImageRect maskedArea)
        {
            string value = "";
            foreach (WordDetails mainWord in page.Words)
            {
                if (mainWord.Word == " ")
                {
                    continue;
                }
                {
                    double mainLeft = mainWord.Left * width / page.Width;
                    double mainRight = mainWord.Right * width / page.Width;
                    double mainTop = mainWord.Top * height / page.Height;
                    double mainBottom = mainWord.Baseline * height / page.Height;
                    // Overlap along each axis, clamped at 0 for disjoint boxes; Baseline serves as
                    // the word's bottom edge.
                    double x_overlap = Math.Max(0, Math.Min(mainRight, point.X + maskedArea.X + maskedArea.Width) - Math.Max(mainLeft, point.X + maskedArea.X));
                    double y_overlap = Math.Max(0, Math.Min(mainBottom, point.Y + maskedArea.Y + maskedArea.Height) - Math.Max(mainTop, point.Y + maskedArea.Y));
                    double mainIntersectionArea = x_overlap * y_overlap;
                    double mainWordArea = (mainRight - mainLeft) * (mainBottom - mainTop);
                    // A word with zero width or height gives 0/0, which is NaN and fails the test
                    // below.
                    double r = mainIntersectionArea / mainWordArea;
                    if (r > 0.9)
                    {
                        if (!string.IsNullOrEmpty(value))
                        {
                            value += " ";
                        }
                        value += mainWord.Word;
                    }
                }

            }

            return value;
        }



        /// <summary>
        /// Returns the words lying more than 90% inside the template box placed at imagePoint,
        /// leaving out words more than 90% inside any variable area. Coordinates are made relative
        /// to imagePoint so the list can be compared with the sample words in ValidateImagePoint.
        /// </summary>
        public static List<WordDetails> GetDataInTemplateArea(Page page, Template template, int width, int height, PdfImagePoint imagePoint)
        {
            List<WordDetails> list = new List<WordDetails>();
            foreach (WordDetails word in page.Words)
            {
                if (word.Word != " ")
                {
                    double left = word.Left * width / page.Width;
                    double top = word.Top * height / page.Height;
                    double right = word.Right * width / page.Width;
                    double bottom = word.Baseline * height / page.Height;
                    // The box origin is imagePoint itself; template.Area supplies only the box's
                    // size.
                    double x_overlap = Math.Max(0, Math.Min(right, imagePoint.X + template.Area.Width) - Math.Max(left, imagePoint.X));
                    double y_overlap = Math.Max(0, Math.Min(bottom, imagePoint.Y + template.Area.Height) - Math.Max(top, imagePoint.Y));
                    double overlap = x_overlap * y_overlap;
                    double wordArea = (right - left) * (bottom - top);
                    double r = overlap / wordArea;
                    if (r > 0.9)
                    {
                        if (template.Variables == null || template.Variables.Count() == 0)
                        {
                            list.Add(new WordDetails { Word = word.Word, Top = top - imagePoint.Y, Left = left - imagePoint.X, Right = right - imagePoint.X, Baseline = bottom - imagePoint.Y });
                        }
                        else
                        {
                            // A word is added only after it fails the 90% test for every variable
                            // area; a hit on any area breaks out and drops the word.
                            for (int j = 0; j < template.Variables.Count(); j++)
                            {
                                PdfImageRect mainArea = template.Variables[j].Area;
                                x_overlap = Math.Max(0, Math.Min(right, imagePoint.X + mainArea.X + mainArea.Width) - Math.Max(left, imagePoint.X + mainArea.X));
                                y_overlap = Math.Max(0, Math.Min(bottom, imagePoint.Y + mainArea.Y + mainArea.Height) - Math.Max(top, imagePoint.Y + mainArea.Y));
                                overlap = x_overlap * y_overlap;
                                r = overlap / wordArea;
                                if (r > 0.9)
                                {
                                    break;
                                }
                                else
                                {
                                    if (j == template.Variables.Count() - 1)
                                    {
                                        list.Add(new WordDetails { Word = word.Word, Top = top - imagePoint.Y, Left = left - imagePoint.X, Right = right - imagePoint.X, Baseline = bottom - imagePoint.Y });
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Checks that two template-relative word lists carry the same text at the same places,
        /// with Top and Left within 2 pixels. When the lists split words differently, consecutive
        /// words on the shorter side are joined until the texts are equal or equally long. Both
        /// lists empty gives true; exactly one empty gives false.
        /// </summary>
        public static bool ValidateImagePoint(List<WordDetails> data1, List<WordDetails> data2)
        {
            // d1 and d2 accumulate partial words from data1 and data2 while a split is being
            // resolved; an empty WordDetails means nothing is pending.
            WordDetails d1 = new WordDetails();
            WordDetails d2 = new WordDetails();
            if (data1.Count() == 0 != (data2.Count() == 0))
            {
                return false;
            }
            // k is the first data2 index not yet matched. first tells whether the next data2 word
            // should be joined onto d2.
            int k = 0;
            bool first = true;
            for (int i = 0; i < data1.Count; i++)
            {
                if (data1[i].Word != " ")
                {
                    // Joins this word onto the pending d1 and widens its box. A Top or Left of 0
                    // counts as unset and takes the new word's value.
                    WordDetails word1 = new WordDetails { Word = d1.Word + data1[i].Word, Top = d1.Top == 0 ? data1[i].Top : Math.Min(d1.Top, data1[i].Top), Left = d1.Left == 0 ? data1[i].Left : Math.Min(d1.Left, data1[i].Left), Right = Math.Max(d1.Right, data1[i].Right), Baseline = Math.Max(d1.Baseline, data1[i].Baseline) };
                    for (int j = k; j < data2.Count; j++)
                    {
                        // When first is false, d2 is reused unchanged while d1 grows to catch up.
                        WordDetails word2 = d2;
                        if (first)
                        {
                            if (data2[j].Word != " ")
                            {
                                word2 = new WordDetails { Word = d2.Word + data2[j].Word, Top = d2.Top == 0 ? data2[j].Top : Math.Min(d2.Top, data2[j].Top), Left = d2.Left == 0 ? data2[j].Left : Math.Min(d2.Left, data2[j].Left), Right = Math.Max(d2.Right, data2[j].Right), Baseline = Math.Max(d2.Baseline, data2[j].Baseline) };

                            }
                            else
                            {
                                continue;
                            }
                        }
                        // Texts are compared only for words that start within 2 pixels of each
                        // other.
                        if (Math.Abs(word1.Top - word2.Top) < 2 && Math.Abs(word1.Left - word2.Left) < 2)
                        {
                            if (word1.Word == word2.Word)
                            { 
                                d1 = new WordDetails();
                                d2 = new WordDetails();
                                // On a match, both accumulators are cleared and the search in
                                // data2 resumes after j.
                                k = j + 1;
                                first = true;
                                break;
                            }
                            else
                            {
                                
                                // Example: data1 holding "Invoice" and "No." against data2 holding
                                // "InvoiceNo." at the same spot. "Invoice" is shorter, so d2 keeps
                                // "InvoiceNo.", the next data1 word makes d1 "InvoiceNo.", and the
                                // two match.
                                if (word1.Word.Count() == word2.Word.Count())
                                {
                                    // Different texts of equal length cannot be resolved by
                                    // joining, so the lists differ.
                                    return false;
                                }
                                // data1's text is longer, so it stays pending and the next data2
                                // word is joined onto d2.
                                if (word1.Word.Count() > word2.Word.Count())
                                {
                                    d1 = word1;
                                    d2 = word2;
                                    first = true;
                                }
                                else
                                {
                                    // data2's text is longer, so d2 is kept fixed and the next
                                    // data1 word is taken.
                                    d1 = word1;
                                    d2 = word2;
                                    first = false;
                                    break;
                                }
                            }
                        }
                        else if (j == data2.Count() - 1)
                        {
                            // No data2 word from k onward starts at word1's position.
                            return false;
                        }
                    }
                }
            }

            // A partial word still pending at the end means some text was left unmatched.
            if (!string.IsNullOrEmpty(d1.Word) || !string.IsNullOrEmpty(d2.Word))
            {
                return false;
            }

            return true;
        }
    }

}
