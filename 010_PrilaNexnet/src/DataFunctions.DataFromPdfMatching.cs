/*
 * Extracts repeated tables from rendered PDF pages by matching template images.
 * GetMatchedTableData finds start-template hits on each page image and confirms each one with
 * ValidateImagePoint, which compares the words GetDataInTemplateArea collects there against sample
 * words. It then looks ahead for where that table ends: an end template, the next start, or the
 * page footer. The table region is split into rows at vertical gaps between text lines and into
 * columns at the configured separator offsets, and GetValueInMaskedArea reads each cell as the
 * words lying mostly inside it. Word boxes come from the PDFData pages and are rescaled to the
 * template's pixel size before any comparison, and rows are written into the shared
 * ExpressionValue with the ref row counter carrying the next free row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Dynamic;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.net.PDF;
using System.Data;
using System.Drawing;
using System.DirectoryServices.AccountManagement;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Writes one output row per detected table row, starting at row and leaving row at the
        /// next free index. Page images must already exist in tempFolder as PageN.png, and
        /// minPage/maxPage are 1-based, since data.Pages is indexed with page minus one.
        /// </summary>
        public static void GetMatchedTableData(string filename, Config template, string configFolder, PDFData data, PDFData lines, string tempFolder, int minPage, int maxPage,
            PDFData dataInSample, ExpressionValue result, int[] resultOrder, int columnCount, List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate, ref int row) // Getting the table data
        {
            // The Template1 variable areas are passed to every Template1 match and also read as
            // per-table values into result1.
            var templateRects = template.Template1.Variables.Select(i => i.Area).ToList();
            List<PdfImageRect> templateRects2 = new List<PdfImageRect>();
            // Template2 areas are filled only when tables end on an end template; otherwise the
            // list stays empty and contributes no slots to result1.
            if (template.EndsOnEndTemplate.IsEnd)
            {
                templateRects2 = template.Template2.Variables.Select(i => i.Area).ToList();
            }

            int firstRow = row;
            // Counts extracted tables across all pages; it is only incremented for tables that are
            // actually extracted, and is written out one-based.
            int tableInex = 0;

            for (int i = minPage; i <= maxPage; i++)
            {
                string pagePath = Path.Combine(tempFolder, "Page" + i.ToString() + ".png");
                var matchedPlaces1 = PdfImageAnalyzer.MatchTemplate(pagePath, Path.Combine(configFolder, "Template1.png"), templateRects.ToArray());
                // Drops matches whose table would run past the template width, then sorts top to
                // bottom so tables on a page are handled in reading order.
                var matchedPlaces2Temp = matchedPlaces1.Where(a => a.Point.X + template.Table.Area.X + template.Table.Area.Width <= template.Width).OrderBy(a => a.Point.Y).ToArray();
                List<PdfImagePoint> matchedPlaces2 = new List<PdfImagePoint>();
                foreach (var point in matchedPlaces2Temp)
                {
                    // Accepts an image match only if the words under it line up with the sample
                    // start-template words.
                    if(ValidateImagePoint(GetDataInTemplateArea(data.Pages[i - 1], template.Template1, template.Width, template.Height, point), wordsInSampleStartTemplate))
                        matchedPlaces2.Add(point);
                }

                double gap = 0;
                if (template.EndsOnEndTemplate.IsEnd)
                {
                    // Horizontal distance between the end and start template areas, used so the
                    // end-template width filter tests the table as placed from the end match.
                    gap = template.Template2.Area.X - template.Template1.Area.X;
                }

                for (int j1 = 0; j1 < matchedPlaces2.Count; j1++)
                {
                    int pageToSearch = i;
                    var start = matchedPlaces2[j1];
                    var end = new PdfImagePoint();
                    // Table bounds are the configured table area shifted by the match offset.
                    // Example: match at (200,300), Template1.Area at (50,100), Table.Area at
                    // (40,150) with width 500 gives top 350, left 190 and right 690.
                    int tableTop = start.Y + template.Table.Area.Y - template.Template1.Area.Y;
                    int tableBottom = 0;
                    int tableLeft = start.X + template.Table.Area.X - template.Template1.Area.X;
                    int tableRight = tableLeft + template.Table.Area.Width;
                    // endTableFound1 marks a later valid start template and endTableFound2 an
                    // accepted end template; when the loop exits with endTableFound1 still true
                    // the table is skipped.
                    bool endTableFound1 = false;
                    bool endTableFound2 = false;
                    // Looks ahead from the start page, one page at a time, until an end for this
                    // table is settled.
                    for (int j = i; j <= maxPage; j++)
                    {
                        pagePath = Path.Combine(tempFolder, "Page" + j.ToString() + ".png");
                        if (template.EndsOnEndTemplate.IsEnd)
                        {
                            try
                            {
                                // On the start page only matches below the start count, so a table
                                // cannot end above where it begins.
                                foreach (var matchedPlace in PdfImageAnalyzer.MatchTemplate(pagePath, Path.Combine(configFolder, "Template2.png"), templateRects2.ToArray()).Where(a => a.Point.X + gap + template.Table.Area.X + template.Table.Area.Width <= template.Width && (j != i || a.Point.Y > start.Y)).OrderBy(a => a.Point.Y).ToArray())
                                {
                                    if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1], template.Template2, template.Width, template.Height, matchedPlace), wordsInSampleEndTemplate))
                                    {
                                        end = matchedPlace;
                                        endTableFound2 = true;
                                        if (j == i)
                                        {
                                            // Same-page end: the table bottom sits Offset pixels
                                            // above the end template.
                                            tableBottom = end.Y - template.EndsOnEndTemplate.Offset;
                                            break;
                                        }
                                        else
                                        {
                                            pageToSearch = j;
                                            tableBottom = end.Y - template.EndsOnEndTemplate.Offset;
                                            // The end is on a later page, so pages from the start
                                            // up to it are rescanned for a valid start template
                                            // that would cut the table short.
                                            for (int k = i; k <= j; k++)
                                            {
                                                pagePath = Path.Combine(tempFolder, "Page" + k.ToString() + ".png");
                                                foreach (var matchedPlaceK in PdfImageAnalyzer.MatchTemplate(pagePath, Path.Combine(configFolder, "Template1.png"), templateRects.ToArray()).Where(a => a.Point.X + template.Table.Area.X + template.Table.Area.Width <= template.Width && (k != i || a.Point.Y > start.Y)).OrderBy(a => a.Point.Y).ToArray())
                                                {
                                                    if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[k - 1], template.Template1, template.Width, template.Height, matchedPlaceK), wordsInSampleStartTemplate))
                                                    {
                                                        // With EndsOnNextStart the next start becomes the
                                                        // end; without it, endTableFound1 alone later causes
                                                        // the table to be skipped.
                                                        if (template.EndsOnNextStart.IsEnd)
                                                        {
                                                            end = matchedPlaceK;
                                                            pageToSearch = k;
                                                            tableBottom = end.Y - template.EndsOnNextStart.Offset;
                                                        }
                                                        endTableFound1 = true;
                                                        break;
                                                    }
                                                }
                                                if (endTableFound1)
                                                {
                                                    // A nearer start wins, so the end-template variables
                                                    // are not read for this table.
                                                    endTableFound2 = false;
                                                    break;
                                                }
                                            }
                                        }
                                        break;
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }

                        // An end point still at (0,0) is treated as no end found yet.
                        if (end.X == 0 && end.Y == 0)
                        {
                            // Check the matches with the next start template
                            foreach (var matchedPlace in PdfImageAnalyzer.MatchTemplate(pagePath, Path.Combine(configFolder, "Template1.png"), templateRects.ToArray()).Where(a => a.Point.X + template.Table.Area.X + template.Table.Area.Width <= template.Width && (j != i || a.Point.Y > start.Y)).OrderBy(a => a.Point.Y).ToArray())
                            {
                                if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1], template.Template1, template.Width, template.Height, matchedPlace), wordsInSampleStartTemplate))
                                {
                                    if (template.EndsOnNextStart.IsEnd)
                                    {
                                        end = matchedPlace;
                                        pageToSearch = j;
                                        tableBottom = end.Y - template.EndsOnNextStart.Offset;
                                    }
                                    endTableFound1 = true;
                                    break;
                                }
                            }
                            if (!endTableFound1)
                            {
                                // The page-footer fallback applies only on the start page.
                                // Example: Height 1100, TitleFooterSize 80 on page 1 and Offset 10
                                // give tableBottom 1010.
                                if (j == i && template.EndsOnPage.IsEnd)
                                {
                                    tableBottom = template.Height - (i == 1 ? template.TitleFooterSize : template.FooterSize) - template.EndsOnPage.Offset;
                                    pageToSearch = i;
                                    end = new PdfImagePoint() { X = start.X, Y = tableBottom };
                                    break;
                                }
                            }
                        }
                        else if (!endTableFound1)
                        {
                            break;
                        }
                        // A next start either becomes the end (flag reset, table extracted) or,
                        // without EndsOnNextStart, leaves the flag set so the table is skipped.
                        if (endTableFound1)
                        {
                            if (template.EndsOnNextStart.IsEnd)
                            {
                                endTableFound1 = false;
                            }
                            break;
                        }
                        // Reaching the last page with no end marks the table as skipped.
                        if (j == maxPage)
                        {
                            endTableFound1 = true;
                        }
                    }
                    if (!endTableFound1)
                    {
                        // Holds the Template1 variable values first, then the Template2 values,
                        // matching the order of the extra resultOrder slots after the table
                        // columns.
                        string[] result1 = new string[templateRects.Count + templateRects2.Count];
                        for (int l = 0; l < templateRects.Count; l++)
                        {
                            result1[l] = GetValueInMaskedArea(data.Pages[i - 1], template.Width, template.Height, start, templateRects[l]);
                        }
                        if (endTableFound2)
                        {
                            for (int l = 0; l < templateRects2.Count; l++)
                            {
                                result1[templateRects.Count + l] = GetValueInMaskedArea(data.Pages[pageToSearch - 1], template.Width, template.Height, end, templateRects2[l]);
                            }
                        }

                        // Each page the table spans is split into rows separately, with rect3
                        // starting again at the top of each page.
                        for (int j = i; j <= pageToSearch; j++)
                        {
                            // One flag per pixel row of the template-sized page, set for every row
                            // covered by a table word on this page.
                            bool[] textRows = new bool[template.Height];
                            var page = data.Pages[j - 1];
                            foreach (var word in page.Words)
                            {
                                if (word.Word == " ")
                                    continue;
                                var word1 = DataFunctions.CalcToPageSize(word, page.Width, page.Height, template.Width, template.Height);

                                if (j == i)
                                {
                                    // Start page: words must sit inside the table's left and right
                                    // edges and below its top. The baseline limit is tableBottom
                                    // when the table ends on this page, otherwise the footer.
                                    if (word1.Left > tableLeft && word1.Right < tableRight && word1.Top > tableTop)
                                    {
                                        if (i == pageToSearch ? word1.Baseline < tableBottom : word1.Baseline < template.Height - (i == 1 ? template.TitleFooterSize : template.FooterSize))
                                        {
                                            for (int k = (int)Math.Round(word1.Top); k <= Math.Round(word1.Baseline); k++)
                                                textRows[k] = true;
                                        }
                                    }
                                }
                                else
                                {
                                    if (j == pageToSearch)
                                    {
                                        // Last page of a multi-page table: words must lie below
                                        // the header and above tableBottom.
                                        if (word1.Left > tableLeft && word1.Right < tableRight && word1.Baseline < tableBottom && word1.Top > template.HeaderSize)
                                        {
                                            for (int k = (int)Math.Round(word1.Top); k <= Math.Round(word1.Baseline); k++)
                                                textRows[k] = true;
                                        }
                                    }
                                    else
                                    {
                                        // Middle pages use the header and the plain FooterSize as
                                        // limits.
                                        if (word1.Left > tableLeft && word1.Right < tableRight && word1.Top > template.HeaderSize && word1.Baseline < template.Height - template.FooterSize)
                                        {
                                            for (int k = (int)Math.Round(word1.Top); k <= Math.Round(word1.Baseline); k++)
                                                textRows[k] = true;
                                        }
                                    }
                                }
                            }

                            PdfImageRect rect3 = new PdfImageRect();
                            for (int r = 0; r < textRows.Count(); r++)
                            {
                                // any is true when no text rows remain from r on, which means the
                                // current row is the last on this page.
                                bool any = textRows.Where((a, b) => b >= r).ToArray().IndexOf(f => f == true) == -1;
                                // Text rows are skipped; rows are only closed while scanning blank
                                // rows.
                                if (textRows[r] && !any)
                                    continue;

                                // diff is one more than the distance from r to the next text row.
                                // It is 0 when none remains, so a blank r with text three rows
                                // down gives 4.
                                var diff = textRows.Where((a, b) => b >= r).ToArray().IndexOf(f => f == true) + 1;
                                if (diff == 0)
                                {
                                    any = true;
                                    // An empty textRows array yields no rows for this page.
                                    if (r == 0)
                                        break;
                                }
                                // A leading blank band is skipped by moving the row top down to
                                // just past it.
                                if (r == 0)
                                {
                                    rect3.Y += diff;
                                    r = diff;
                                    continue;
                                }
                                // A gap closes a row only if it is at least the row separator
                                // size, or if no text follows.
                                if (diff >= template.Table.RowSeparator.Size || any)
                                {
                                    // When separator lines are required, a gap closes a row only
                                    // if the lines page has a horizontal line reaching past both
                                    // table edges that crosses rect3.Y; otherwise scanning goes
                                    // on.
                                    if (!any && template.UseHorizontalSeparatorLines && lines.Pages[j - 1].HorizontalLines.IndexOf(f => f.Area.X < tableLeft && f.Area.Y < rect3.Y && f.Area.X + f.Area.Width > tableRight && f.Area.Y + f.Area.Height > rect3.Y) < 0)
                                        continue;
                                    
                                    // The very first output row (firstRow 0) goes through
                                    // ConvertToArray with one row and columnCount columns; later
                                    // ones go through AppendRow.
                                    if (firstRow == 0)
                                        result.ConvertToArray(1, columnCount, true, false);
                                    else
                                        result.AppendRow();
                                    for (int k = 0; k < result1.Count(); k++)
                                    {
                                        // resultOrder maps each source slot to an output column,
                                        // or to -1 to drop it. Its layout is the table columns,
                                        // then the result1 values, then page number, table index
                                        // and filename.
                                        if (resultOrder[k + template.Table.Columns.Count()] > -1)
                                        {
                                            result.SetArrayCellValue(firstRow, resultOrder[k + template.Table.Columns.Count()], result1[k]);
                                        }
                                    }

                                    // The last row runs to tableBottom or the footer. Otherwise
                                    // the row ends halfway into the gap. Example: rect3.Y 10, r
                                    // 30, diff 11 and separator 6 give height 30+2-10=22, so the
                                    // next row starts at 10+22+6=38.
                                    if (any)
                                        rect3.Height = j == pageToSearch ? tableBottom - rect3.Y :
                                            template.Height - (j == 1 ? template.TitleFooterSize : template.FooterSize) - rect3.Y;
                                    else
                                        rect3.Height = r + (diff - template.Table.RowSeparator.Size) / 2 - rect3.Y;

                                    int ii = 0;
                                    rect3.X = tableLeft;
                                    // Columns run left to right from tableLeft. Every column
                                    // except the last ends half a separator before its separator
                                    // offset, so ColumnSeparators needs at least one entry fewer
                                    // than Columns.
                                    foreach (var column in template.Table.Columns)
                                    {
                                        int separatorSize = 0;
                                        if (ii == template.Table.Columns.Count() - 1)
                                        {
                                            rect3.Width = tableRight - rect3.X;
                                        }
                                        else
                                        {
                                            separatorSize = template.Table.ColumnSeparators[ii].Size;
                                            rect3.Width = tableLeft + template.Table.ColumnSeparators[ii].Offset - rect3.X - separatorSize / 2;
                                        }
                                        // A zero point means rect3 is read as absolute
                                        // template-sized page coordinates.
                                        string result22 = GetValueInMaskedArea(data.Pages[j - 1], template.Width, template.Height, new PdfImagePoint(), rect3);
                                        if (resultOrder[ii] > -1)
                                        {
                                            result.SetArrayCellValue(firstRow, resultOrder[ii], result22);
                                        }

                                        if(ii < template.Table.ColumnSeparators.Count())
                                            rect3.X = tableLeft + template.Table.ColumnSeparators[ii].Offset + separatorSize / 2;
                                        ii++;
                                    }
                                    rect3.Y = rect3.Y + rect3.Height + template.Table.RowSeparator.Size;
                                    r += diff;

                                    if (resultOrder[result1.Count() + template.Table.Columns.Count()] > -1)
                                    {
                                        // The page number written is the start page i, even for
                                        // rows taken from later pages.
                                        result.SetArrayCellValue(firstRow, resultOrder[result1.Count() + template.Table.Columns.Count()], (double)i);
                                    }
                                    if (resultOrder[result1.Count() + template.Table.Columns.Count() + 1] > -1)
                                    {
                                        result.SetArrayCellValue(firstRow, resultOrder[result1.Count() + template.Table.Columns.Count() + 1], tableInex + 1d);
                                    }
                                    if (resultOrder[result1.Count() + template.Table.Columns.Count() + 2] > -1)
                                    {
                                        result.SetArrayCellValue(firstRow, resultOrder[result1.Count() + template.Table.Columns.Count() + 2], filename);
                                    }
                                    firstRow++;

                                    // The last row on the page has been written, so scanning moves
                                    // on to the next page.
                                    if (any)
                                        break;
                                }
                            }
                        }
                        tableInex++;
                    }
                }
            }
            // Hands the next free output row back through the ref parameter.
            row = firstRow;
        }
        /// <summary>
        /// Joins, in page order and separated by single spaces, the words whose rescaled box lies
        /// more than 90% inside maskedArea shifted by point. A zero-area word yields 0/0, which is
        /// NaN, fails the comparison and is left out.
        /// </summary>
        public static string GetValueInMaskedArea(Page page, int width, int height, PdfImagePoint point, PdfImageRect maskedArea)
        {
            string value1 = "";
            foreach (var word in page.Words)
            {
                if (word.Word == " ")
                    continue;
                var word1 = DataFunctions.CalcToPageSize(word, page.Width, page.Height, width, height);
                // Overlap width and height are clamped at zero. Example: a word spanning x 100–140
                // and y 20–30 against a mask spanning x 105–200 and y 0–50 overlaps 35×10=350 of
                // 400, which is 0.875, so it is excluded.
                double left = Math.Max(0, Math.Min(word1.Right, point.X + maskedArea.X + maskedArea.Width) - Math.Max(word1.Left, point.X + maskedArea.X));
                double height1 = Math.Max(0, Math.Min(word1.Baseline, point.Y + maskedArea.Y + maskedArea.Height) - Math.Max(word1.Top, point.Y + maskedArea.Y));
                double areaBetween = left * height1;
                double wordArea = (word1.Right - word1.Left) * (word1.Baseline - word1.Top);
                if (areaBetween / wordArea > 0.9)
                {
                    if (!string.IsNullOrEmpty(value1))
                        value1 += " ";
                    value1 += word.Word;
                }
            }
            return value1;
        }
        /// <summary>
        /// Collects the words lying more than 90% inside a template-sized box at imagePoint, with
        /// coordinates made relative to imagePoint. Words mostly inside any variable area are left
        /// out, so only the fixed text is returned.
        /// </summary>
        public static List<WordDetails> GetDataInTemplateArea(Page page, Template template, int width, int height, PdfImagePoint imagePoint)
        {
            List<WordDetails> value = new List<WordDetails>();
            foreach (var word in page.Words)
            {
                if (word.Word == " ")
                    continue;
                var word1 = DataFunctions.CalcToPageSize(word, page.Width, page.Height, width, height);
                double left = Math.Max(0, Math.Min(word1.Right, imagePoint.X + template.Area.Width) - Math.Max(word1.Left, imagePoint.X));
                double height1 = Math.Max(0, Math.Min(word1.Baseline, imagePoint.Y + template.Area.Height) - Math.Max(word1.Top, imagePoint.Y));
                double areaBetween = left * height1;
                double wordArea = (word1.Right - word1.Left) * (word1.Baseline - word1.Top);
                if (areaBetween / wordArea > 0.9)
                {
                    // Without variables, every word in the box is kept.
                    if(template.Variables == null || template.Variables.Count() == 0)
                        value.Add(new WordDetails() { Word = word.Word, Top = word1.Top - imagePoint.Y, Left = word1.Left - imagePoint.X, Right = word1.Right - imagePoint.X, Baseline = word1.Baseline - imagePoint.Y });
                    else
                    {
                        // A word is added only when the loop reaches the last variable without
                        // having broken out on a variable overlap.
                        for(int i = 0; i < template.Variables.Count(); i++)
                        {
                            // Checking if the word is in the mask
                            PdfImageRect rect2 = template.Variables[i].Area;
                            double left2 = Math.Max(0, Math.Min(word1.Right, imagePoint.X + rect2.X + rect2.Width) - Math.Max(word1.Left, imagePoint.X + rect2.X));
                            double height2 = Math.Max(0, Math.Min(word1.Baseline, imagePoint.Y + rect2.Y + rect2.Height) - Math.Max(word1.Top, imagePoint.Y + rect2.Y));
                            double areaBetween2 = left2 * height2;
                            if (areaBetween2 / wordArea > 0.9)
                                break;
                            if (i == template.Variables.Count() - 1)
                            {
                                value.Add(new WordDetails() { Word = word.Word, Top = word1.Top - imagePoint.Y, Left = word1.Left - imagePoint.X, Right = word1.Right - imagePoint.X, Baseline = word1.Baseline - imagePoint.Y });
                            }
                        }
                    }
                }
            }
            return value;
        }
        /// <summary>
        /// Checks that two word lists spell the same text at the same relative positions, where a
        /// word in one list may be split across several in the other. Unmatched pieces are carried
        /// in the differnceText pair, and any piece left at the end means failure.
        /// </summary>
        public static bool ValidateImagePoint(List<WordDetails> data1, List<WordDetails> data2)
        {
            WordDetails differnceText1 = new WordDetails();
            WordDetails differnceText2 = new WordDetails();
            // Fails when exactly one list is empty; two empty lists pass.
            if (data1.Count() == 0 != (data2.Count() == 0))
                return false;

            int j0 = 0;
            bool firstData = true;
            for (int i = 0; i < data1.Count; i++)
            {
                if (data1[i].Word == " ")
                    continue;
                // Appends the current word to any pending piece with no space and merges the
                // boxes. A zero Top or Left counts as unset.
                var text1 = new WordDetails() { Word = differnceText1.Word + data1[i].Word, Top = differnceText1.Top == 0 ? data1[i].Top : Math.Min(differnceText1.Top, data1[i].Top), Left = differnceText1.Left == 0 ? data1[i].Left : Math.Min(differnceText1.Left, data1[i].Left), Right = Math.Max(differnceText1.Right, data1[i].Right), Baseline = Math.Max(differnceText1.Baseline, data1[i].Baseline) };
                for (int j = j0; j < data2.Count; j++)
                {
                    // When firstData is false, the pending data2 piece is compared again
                    // unchanged, waiting for more data1 words.
                    WordDetails text2 = differnceText2;
                    if (firstData)
                    {
                        if (data2[j].Word == " ")
                            continue;
                        text2 = new WordDetails() { Word = differnceText2.Word + data2[j].Word, Top = differnceText2.Top == 0 ? data2[j].Top : Math.Min(differnceText2.Top, data2[j].Top), Left = differnceText2.Left == 0 ? data2[j].Left : Math.Min(differnceText2.Left, data2[j].Left), Right = Math.Max(differnceText2.Right, data2[j].Right), Baseline = Math.Max(differnceText2.Baseline, data2[j].Baseline) };
                    }
                    // Positions match within 2 pixels on both Top and Left.
                    if (Math.Abs(text1.Top - text2.Top) < 2 && Math.Abs(text1.Left - text2.Left) < 2)
                    {
                        // Example: data1 "12" at left 10 and "34" at left 30, data2 "1234" at left
                        // 10. "12" is shorter, so it is held; then "1234" built from data1 matches
                        // and both are cleared.
                        if (text1.Word == text2.Word)
                        {
                            differnceText1 = new WordDetails();
                            differnceText2 = new WordDetails();
                            j0 = j + 1;
                            firstData = true;
                            break;
                        }
                        else if (text1.Word.Count() == text2.Word.Count())
                        {
                            return false;   // Letters don't match
                        }
                        else if (text1.Word.Count() > text2.Word.Count())
                        {
                            differnceText1 = text1;
                            differnceText2 = text2;
                            firstData = true;
                        }
                        else
                        {
                            differnceText1 = text1;
                            differnceText2 = text2;
                            firstData = false;
                            break;
                        }
                    }
                    else
                    {
                        // A data1 piece that lines up with no data2 word up to the end of the list
                        // fails the check.
                        if (j == data2.Count - 1)
                            return false;
                    }
                }
            }
            // Text left over on either side means the lists did not end on a common word boundary.
            if (!string.IsNullOrEmpty(differnceText1.Word) || !string.IsNullOrEmpty(differnceText2.Word))
            {
                return false;
            }
            return true;
        }
    }
}
