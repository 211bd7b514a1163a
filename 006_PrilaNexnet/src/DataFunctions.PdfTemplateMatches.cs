/*
 * Finds where a learned page layout recurs in a PDF and returns the matching positions page by
 * page. GetMatchedData loads the sample words and the configuration from a config folder. It then
 * has an external Java tool render the target PDF into page images plus word and line JSON in a
 * temporary folder, and dispatches by mode. Fixed mode records each validated Template1 hit. Table
 * mode also runs GetTable from each validated start to find where the table ends, possibly pages
 * later, and to cut it into per-page areas with row separators. Results go into a Matches whose
 * Pages array is indexed by page number minus one, with entries created only on pages that get
 * results.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Returns null in these cases: fileName is empty, the file is missing, the tool reports a
        /// rejected password, starting the tool throws, the mode is neither "Fixed" nor "Table", or
        /// any other exception is caught by the outer handler.
        /// </summary>
        public static Matches GetMatchedData(IntPtr argsPtr, string fileName, string password, string configFilePath, int minPage, int maxPage)
        {
            try
            {
                // Words.json in the config folder holds the sample document's words; they supply
                // the reference text that every candidate is compared against.
                PDFData pdfData = null;
                using (var reader = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                    pdfData = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());

                Config config = null;
                using (var reader = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                    config = JsonConvert.DeserializeObject<Config>(reader.ReadToEnd());

                // PageNumber is one-based, so the sample page is looked up at PageNumber - 1.
                var page1 = pdfData.Pages[config.Template1.PageNumber - 1];
                var template1 = config.Template1;
                var width1 = config.Width;
                var height1 = config.Height;
                // The words inside Template1's area at its own sample position become the
                // reference set that ValidateImagePoint checks each start candidate against.
                var wordsInSampleStartTemplate = GetDataInTemplateArea(page1, template1, width1, height1, new PdfImagePoint
                {
                    X = config.Template1.Area.X,
                    Y = config.Template1.Area.Y,
                });

                var wordsInSampleEndTemplate = new List<WordDetails>();
                // The end-template reference words are only gathered when a table ends on
                // Template2; otherwise the empty list is passed on.
                if (config.Mode == "Table" && config.EndsOnEndTemplate.IsEnd)
                {
                    var pageEnd = pdfData.Pages[config.Template2.PageNumber - 1];
                    var templateEnd = config.Template2;
                    var widthEnd = config.Width;
                    var heightEnd = config.Height;
                    wordsInSampleEndTemplate = GetDataInTemplateArea(pageEnd, templateEnd, widthEnd, heightEnd, new PdfImagePoint
                    {
                        X = config.Template2.Area.X,
                        Y = config.Template2.Area.Y,
                    });
                }

                string exportPdfContentJarPath = GetExportPdfContentJarPath();
                string namePrefix = "Words";
                string imagePrefix = "Page";
                var imageFormat = "png";

                // With no file name all work is skipped and the method falls through to return
                // null.
                if (!string.IsNullOrEmpty(fileName))
                {
                    var filePath = PrilaNexNative._resolveFilePath(argsPtr, fileName, FileAccessPurpose.Read, 0);
                    if (!File.Exists(filePath))
                        return null;

                    //create temp folder
                    var tempFolderPath = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));
                    // Each call gets its own uniquely named folder, so concurrent runs don't share
                    // images or JSON; the finally block below removes it.
                    Directory.CreateDirectory(tempFolderPath);
                    try
                    {
                        // A dpi of zero or less falls back to 96.
                        var dpi = config.dpi > 0 ? config.dpi : 96;
                        // The password argument is left out entirely when none is given; AsQuoted
                        // wraps each value so that paths with spaces stay one argument.
                        var passwordArg = string.IsNullOrEmpty(password) ? "" : " -password " + password.AsQuoted();
                        // The tool writes Page{n}.png images, Words.json for the text and, because
                        // of -lines, lines.json into the temp folder; later steps read these fixed
                        // names.
                        var arguments = "-jar " + exportPdfContentJarPath.AsQuoted() + passwordArg + " -format " + imageFormat.AsQuoted() + " -outputFolder " + tempFolderPath.AsQuoted()
                            + " -textFilename " + namePrefix.AsQuoted() + " -dpi " + dpi.ToString().AsQuoted() + " -imagePrefix " + imagePrefix.AsQuoted() + " -noAntiAlias " + filePath.AsQuoted() + " -lines";

                        try
                        {
                            using Process cmd = new Process();
                            // Only standard error is redirected. Reading it to the end blocks
                            // until the tool closes the stream, which normally happens when it
                            // exits, so the output files are read afterwards.
                            ProcessStartInfo startInfo = new ProcessStartInfo
                            {
                                WindowStyle = ProcessWindowStyle.Hidden,
                                FileName = "java",
                                Arguments = arguments,
                                RedirectStandardError = true,
                                UseShellExecute = false,
                                CreateNoWindow = true,
                            };
                            cmd.StartInfo = startInfo;
                            cmd.Start();
                            using StreamReader errorReader = cmd.StandardError;
                            string errors = errorReader.ReadToEnd();
                            // A wrong password is detected only by this exception name in the tool's
                            // error output.
                            if (!string.IsNullOrEmpty(errors) && errors.Contains("InvalidPasswordException"))
                            {
                                return null;
                            }
                        }
                        catch
                        {
                            // If the tool cannot be started, for example because java is not on
                            // the path, the method yields null rather than an exception.
                            return null;
                        }
                    
                        // These words come from the target PDF and are what candidates are checked
                        // on, in contrast to pdfData, which comes from the sample.
                        PDFData data = null;
                        using (var reader = new StreamReader(Path.Combine(tempFolderPath, "Words.json")))
                            data = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());

                        var pageCount = data.Pages.Count();
                        // Worked: minPage 0 and maxPage 0 on a 5-page file give pages 1..5;
                        // minPage 2 and maxPage 10 give 2..5. If minPage exceeds the page count,
                        // the loops below run zero times and an empty Matches is returned.
                        var rangeStart = Math.Max(minPage, 1);
                        var rangeEnd = Math.Min(pageCount, maxPage <= 0 ? pageCount : maxPage);

                        if (config.Mode == "Fixed")
                        {
                            return GetTemplateMatchedData(fileName, config, Path.Combine(configFilePath, "Template1.png"), data, tempFolderPath, rangeStart, rangeEnd, pdfData, wordsInSampleStartTemplate);
                        }
                        else if (config.Mode == "Table")
                        {
                            PDFData lines = null;
                            // lines stays null when separator lines are not used; GetTable reads
                            // it only under the same flag.
                            if (config.UseHorizontalSeparatorLines)
                            {
                                using (var reader = new StreamReader(Path.Combine(tempFolderPath, "lines.json")))
                                    lines = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                            }
                            return GetMatchedTableData(fileName, config, configFilePath, data, lines, tempFolderPath, rangeStart, rangeEnd, pdfData, wordsInSampleStartTemplate, wordsInSampleEndTemplate);
                        }
                    }
                    finally
                    {
                        // Cleanup errors are swallowed, so a locked file cannot turn an already
                        // computed result into the outer catch's null.
                        try { Directory.Delete(tempFolderPath, true); } catch { }
                    }
                }
            }
            catch(Exception ex)
            {
            }

            // Reached for an empty fileName, an unknown mode or a caught exception.
            return null;
        }

        /// <summary>
        /// Fixed mode: every validated Template1 hit between minPage and maxPage becomes a start
        /// point; no end points or tables are produced.
        /// </summary>
        public static Matches GetTemplateMatchedData(string filename, Config template, string templateFile, PDFData data, string tempFolder, int minPage, int maxPage, PDFData dataInSample, List<WordDetails> wordsInSampleTemplate)
        {
            // The array is sized to the full document so page numbers index it directly; pages
            // without hits stay null.
            Matches matches = new Matches
            {
                Pages = new MatchesInPage[data.Pages.Length],
            };


            // The template's variable regions are masked so that differing values inside them
            // don't spoil the image match.
            var maskedAreas1 = template.Template1.Variables.Select(a => a.Area).ToList();
            for (int pageNo = minPage; pageNo <= maxPage; pageNo++)
            {
                var page_image = Path.Combine(tempFolder, "Page" + pageNo.ToString() + ".png");
                // MatchTemplate may return several positions on one page; each one is checked on
                // its own.
                foreach (var startPoint in PdfImageAnalyzer.MatchTemplate(page_image, templateFile, maskedAreas1.ToArray()))
                {
                    var wordsInFile = GetDataInTemplateArea(data.Pages[pageNo - 1], template.Template1, template.Width, template.Height, startPoint);
                    // An image hit counts only if the text at that position agrees with the
                    // sample's template words.
                    if (ValidateImagePoint(wordsInFile, wordsInSampleTemplate))
                    {
                        if (matches.Pages[pageNo - 1] == null)
                            matches.Pages[pageNo - 1] = new MatchesInPage();
                        matches.Pages[pageNo - 1].StartPoints.Add(startPoint);
                    }
                }
            }

            return matches;
        }

        /// <summary>
        /// Table mode: gathers the validated Template1 starts on each page and hands each to
        /// GetTable, which records the start, the optional end and the table areas into the shared
        /// matches.
        /// </summary>
        public static Matches GetMatchedTableData(string filename, Config template, string configFolder, PDFData data, PDFData lines, string tempFolder, int minPage, int maxPage, PDFData dataInSample, List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate)
        {
            Matches matches = new Matches
            {
                Pages = new MatchesInPage[data.Pages.Length],
            };

            var maskedAreas1 = template.Template1.Variables.Select(a => a.Area).ToList();
            var maskedAreas2 = new List<PdfImageRect>();
            // maskedAreas2 stays empty when the table does not end on Template2.
            if (template.EndsOnEndTemplate.IsEnd)
            {
                maskedAreas2 = template.Template2.Variables.Select(a => a.Area).ToList();
            }


            for (int pageNo = minPage; pageNo <= maxPage; pageNo++)
            {
                // Starts must lie between the header and footer bands: page 1 of the document uses
                // TitleHeaderSize and TitleFooterSize, other pages HeaderSize and FooterSize.
                // Sorting by Y hands tables to GetTable top to bottom.
                var startPoints = PdfImageAnalyzer
                    .MatchTemplate(Path.Combine(tempFolder, "Page" + pageNo.ToString() + ".png"), Path.Combine(configFolder, "Template1.png"), maskedAreas1.ToArray())
                    .Where(point => pageNo == 1 ? point.Y >= template.TitleHeaderSize && point.Y <= template.Height - template.TitleFooterSize : point.Y >= template.HeaderSize && point.Y <= template.Height - template.FooterSize)
                    .OrderBy(point => point.Y);
                var points = new List<PdfImagePoint>();
                foreach (var point in startPoints)
                {
                    var wordsInFileForStartTemplate = GetDataInTemplateArea(data.Pages[pageNo - 1], template.Template1, template.Width, template.Height, point);
                    if (ValidateImagePoint(wordsInFileForStartTemplate, wordsInSampleStartTemplate))
                    {
                        points.Add(point);
                    }
                }

                // Each start is handled independently; a start whose table end is not resolved is
                // dropped inside GetTable.
                for (int i = 0; i < points.Count; i++)
                {
                    GetTable(points[i], configFolder, tempFolder, template, data, wordsInSampleStartTemplate, wordsInSampleEndTemplate, maskedAreas1, maskedAreas2, lines, pageNo, maxPage, ref matches);
                }
            }
            return matches;
        }

        /// <summary>
        /// Searches from pageNo up to maxPage for where the table beginning at start ends, then
        /// records it and cuts per-page table areas from word coverage. end_point_found marks an
        /// end that is stored as an EndPoint. If end_found is still true after the search, the
        /// table is discarded and nothing is recorded.
        /// </summary>
        public static void GetTable(PdfImagePoint start, string configFolder, string tempFolder, Config template, PDFData data, List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate, List<PdfImageRect> maskedAreas1, List<PdfImageRect> maskedAreas2, PDFData lines, int pageNo, int maxPage, ref Matches matches)
        {
            // An end at (0,0) stands for "no end found yet" in the check further down.
            PdfImagePoint end = new PdfImagePoint();
            var finalPageNo = pageNo;
            // The table keeps the same offset from the start as in the sample: with Template1 at Y
            // 100, the table at Y 130 and a start found at Y 400, tableTop is 430. tableLeft is
            // derived the same way.
            var tableTop = start.Y + template.Table.Area.Y - template.Template1.Area.Y;
            var tableBottom = 0;
            var tableLeft = start.X + template.Table.Area.X - template.Template1.Area.X;
            var tableRight = tableLeft + template.Table.Area.Width;
            var end_found = false;
            var end_point_found = false;
            var offset = 0.0d;
            if (template.EndsOnEndTemplate.IsEnd)
            {
                offset = template.Template2.Area.X - template.Template1.Area.X;
            }
            for (int pageNoToFind = pageNo; pageNoToFind <= maxPage; pageNoToFind++)
            {
                var nextPage_image = Path.Combine(tempFolder, "Page" + pageNoToFind.ToString() + ".png");
                // With end templates on, each page is first searched for Template2 candidates
                // within its margins and, on the start page, below the start. Candidates are
                // ordered by X, and the first one whose words validate is taken.
                if (template.EndsOnEndTemplate.IsEnd)
                {
                    // Template-2 match on this page — first geometric + text match wins.
                    try
                    {
                        var matchTemplate = PdfImageAnalyzer
                            .MatchTemplate(nextPage_image, Path.Combine(configFolder, "Template2.png"), maskedAreas2.ToArray())
                            .Where(point => point.X >= template.Template2.Area.X && point.X <= template.Width - template.Template2.Area.RightMargin && point.Y >= template.Template2.Area.Y && point.Y <= template.Height - template.Template2.Area.BottomMargin && (pageNoToFind != pageNo || point.Y > start.Y))
                            .OrderBy(point => point.X);
                        foreach (var point in matchTemplate.ToArray())
                        {

                            var wordsInFileForEndTemplate = GetDataInTemplateArea(data.Pages[pageNoToFind - 1], template.Template2, template.Width, template.Height, point);
                            if (ValidateImagePoint(wordsInFileForEndTemplate, wordsInSampleEndTemplate))
                            {
                                end = point;
                                end_point_found = true;
                                // An end on the start page fixes tableBottom at Offset above the
                                // end template and stops the search there.
                                if (pageNoToFind == pageNo)
                                {
                                    tableBottom = (end.Y - template.EndsOnEndTemplate.Offset);
                                    break;
                                }

                                finalPageNo = pageNoToFind;
                                tableBottom = (end.Y - template.EndsOnEndTemplate.Offset);

                                // When the end is on a later page, the pages from the start to the
                                // end page are rescanned for another valid Template1 start, below
                                // this start on its own page. With EndsOnNextStart that next start
                                // replaces the end; otherwise end_found stays set and the table is
                                // dropped.
                                for (int nextPageNoToFind = pageNo; nextPageNoToFind <= pageNoToFind; nextPageNoToFind++)
                                {
                                    var rescanPage_image = Path.Combine(tempFolder, "Page" + nextPageNoToFind.ToString() + ".png");
                                    var nextStartMatches = PdfImageAnalyzer.MatchTemplate(rescanPage_image, Path.Combine(configFolder, "Template1.png"), maskedAreas1.ToArray())
                                        .Where(candidate => candidate.X >= template.Template1.Area.X && candidate.X <= template.Width - template.Template1.Area.RightMargin && candidate.Y >= template.Template1.Area.Y && candidate.Y <= template.Height - template.Template1.Area.BottomMargin && (nextPageNoToFind != pageNo || candidate.Y > start.Y))
                                        .OrderBy(candidate => candidate.Y);
                                    foreach (var nextStart in nextStartMatches)
                                    {

                                        var wordsInFileForNextStart = GetDataInTemplateArea(data.Pages[nextPageNoToFind - 1], template.Template1, template.Width, template.Height, nextStart);
                                        if (ValidateImagePoint(wordsInFileForNextStart, wordsInSampleStartTemplate))
                                        {
                                            if (template.EndsOnNextStart.IsEnd)
                                            {
                                                end = nextStart;
                                                finalPageNo = nextPageNoToFind;
                                                tableBottom = (end.Y - template.EndsOnNextStart.Offset);
                                            }
                                            end_found = true;
                                            break;
                                        }
                                    }
                                    if (end_found)
                                    {
                                        // In that case the next start ends the table instead of
                                        // Template2, so no end point is recorded.
                                        end_point_found = false;
                                        break;
                                    }
                                }

                                break;
                            }
                        }

                    }
                    catch { }
                }
                // Reached when no end template is used or none was validated so far; the next
                // valid Template1 on this page, below the start on the start page, is looked for
                // instead.
                if (end.X == 0 && end.Y == 0)
                {
                    var matchTemplate = PdfImageAnalyzer
                        .MatchTemplate(nextPage_image, Path.Combine(configFolder, "Template1.png"), maskedAreas1.ToArray())
                        .Where(point => point.X >= template.Template1.Area.X && point.X <= template.Width - template.Template1.Area.RightMargin && point.Y >= template.Template1.Area.Y && point.Y <= template.Height - template.Template1.Area.BottomMargin && (pageNoToFind != pageNo || point.Y > start.Y))
                        .OrderBy(point => point.Y);
                    foreach (var point in matchTemplate.ToArray())
                    {

                        var wordsInFileForEndTemplate = GetDataInTemplateArea(data.Pages[pageNoToFind - 1], template.Template1, template.Width, template.Height, point);
                        if (ValidateImagePoint(wordsInFileForEndTemplate, wordsInSampleStartTemplate))
                        {
                            // Without EndsOnNextStart, a next start only sets end_found, which
                            // later discards this table.
                            if (template.EndsOnNextStart.IsEnd)
                            {
                                end = point;
                                finalPageNo = pageNoToFind;
                                tableBottom = (end.Y - template.EndsOnNextStart.Offset);
                            }
                            end_found = true;
                            break;
                        }
                    }
                    // EndsOnPage applies only on the start page. With no next start there, the
                    // table ends at the footer minus Offset; for example, on a page other than 1,
                    // height 1100, FooterSize 50 and Offset 10 give tableBottom 1040.
                    if (!end_found && pageNoToFind == pageNo && template.EndsOnPage.IsEnd)
                    {
                        tableBottom = template.Height - (pageNo == 1 ? template.TitleFooterSize : template.FooterSize) - template.EndsOnPage.Offset;
                        finalPageNo = pageNo;
                        end = new PdfImagePoint() { X = start.X, Y = tableBottom };
                        break;
                    }
                    // With EndsOnNextStart the flag is cleared so the table is kept; otherwise it
                    // stays set and the table is dropped.
                    if (end_found)
                    {
                        if (template.EndsOnNextStart.IsEnd)
                            end_found = false;
                        break;
                    }
                    else if (pageNoToFind == maxPage)
                    {
                        // No end was found by the last page of the range, so the flag set here
                        // drops the table.
                        end_found = true;
                        break;
                    }
                }
                else
                {
                    // Here end was set by Template2; a next start found by the rescan keeps the
                    // table only under EndsOnNextStart.
                    if (end_found && template.EndsOnNextStart.IsEnd)
                        end_found = false;
                    break;
                }

            }

            // If end_found is still true, the table is dropped: no start, end or areas are
            // recorded.
            if (end_found)
                return;
            if(matches.Pages[pageNo - 1] == null)
                matches.Pages[pageNo - 1] = new MatchesInPage();
            // The start goes on its own page and the end, if any, on finalPageNo, which may be a
            // later page.
            matches.Pages[pageNo - 1].StartPoints.Add(start);
            if(end_point_found)
            {
                if(matches.Pages[finalPageNo - 1] == null)
                    matches.Pages[finalPageNo - 1] = new MatchesInPage();
                matches.Pages[finalPageNo - 1].EndPoints.Add(end);
            }

            // Each page from the start page to the end page gets its own coverage map and its own
            // table area.
            for (int pageNoToFind = pageNo; pageNoToFind <= finalPageNo; pageNoToFind++)
            {
                // Holds one flag per pixel row of the template image; a row is true when some word
                // inside the table bounds spans it.
                bool[] coveredRows = new bool[template.Height];
                Page page = data.Pages[pageNoToFind - 1];
                foreach (var word in page.Words)
                {
                    // Words that are a single space are skipped so they cannot bridge the gap
                    // between two rows.
                    if (word.Word == " ")
                        continue;
                    var width = template.Width;
                    var height = template.Height;
                    // Word coordinates are scaled from PDF page units to template image pixels:
                    // page width 612, template width 1224 and Left 100 give 200.
                    var left = word.Left * width / page.Width;
                    var right = word.Right * width / page.Width;
                    var top = word.Top * height / page.Height;
                    var baseline = word.Baseline * height / page.Height;

                    if (pageNoToFind == pageNo)
                    {
                        // On the start page, words count only below the table top. The bottom
                        // limit is tableBottom if the table also ends on this page, and the footer
                        // otherwise. Page 1 uses the title footer size.
                        if (left > tableLeft && right < tableRight && top > tableTop && (pageNoToFind == finalPageNo ? baseline < tableBottom : baseline < (height - (pageNoToFind == 1 ? template.TitleFooterSize : template.FooterSize))))
                        {
                            // Rows from the word's top to its baseline, both rounded, are marked;
                            // top 430.4 and baseline 441.6 mark rows 430 to 442.
                            for (int y = (int)Math.Round(top); y <= Math.Round(baseline); y++)
                            {
                                coveredRows[y] = true;
                            }
                        }
                    }
                    else if (pageNoToFind == finalPageNo)
                    {
                        // On the end page, words count from the header down to tableBottom.
                        if (left > tableLeft && right < tableRight && (top > template.HeaderSize && baseline < tableBottom))
                        {
                            for (int y = (int)Math.Round(top); y <= Math.Round(baseline); y++)
                            {
                                coveredRows[y] = true;
                            }
                        }
                    }
                    else
                    {
                        // On middle pages, words count between the header and the footer bands.
                        if (left > tableLeft && right < tableRight && top > template.HeaderSize && baseline < (height - template.FooterSize))
                        {
                            for (int y = (int)Math.Round(top); y <= Math.Round(baseline); y++)
                            {
                                coveredRows[y] = true;
                            }
                        }
                    }
                }

                // Separators are collected for this page and cleared after each table area is
                // added.
                List<Separator> hSeparators = new List<Separator>();
                // The scan walks the gaps between covered rows: covered rows are skipped, and at
                // each uncovered row diff is the distance to the next covered row.
                for (int begin = 0; begin < coveredRows.Count(); begin++)
                {
                    // isLast is true when no covered row follows begin, that is, at the final gap
                    // or the final covered row.
                    var isLast = coveredRows.Where((t, i) => i > begin).ToArray().IndexOf(t => t) == -1;
                    if (coveredRows[begin] && !isLast)
                        continue;

                    // Worked: with begin 470 uncovered and the next covered row at 490, the
                    // filtered array starts at row 471, IndexOf gives 19 and diff is 20. diff is 0
                    // when nothing covered follows.
                    var diff = coveredRows.Where((t, i) => i > begin).ToArray().IndexOf(t => t) + 1;
                    if (diff == 0)
                    {
                        isLast = true;
                        // A page with no covered row after row 0 yields no table area.
                        if (begin == 0)
                            break;
                    }

                    // The leading gap above the first text is skipped: begin jumps to the first
                    // covered row and the scan continues after it.
                    if (begin == 0)
                    {
                        begin = diff;
                        continue;
                    }


                    // Gaps shorter than RowSeparator.Size don't split rows. Continuing steps one
                    // row down with diff one smaller, so a short gap is passed over.
                    if (diff < template.Table.RowSeparator.Size && !isLast)
                        continue;

                    // When separator lines are required, a gap counts only if lines.json has a
                    // horizontal line within 1 pixel of the table's left edge and of this row.
                    if (!isLast && template.UseHorizontalSeparatorLines &&
                        lines.Pages[pageNoToFind - 1].HorizontalLines.IndexOf(line =>
                            Math.Abs(line.X - tableLeft) <= 1 && Math.Abs(line.Y - begin) <= 1) < 0)
                        continue;

                    if (!isLast)
                    {
                        // The separator sits at the middle of the gap, relative to the top of this
                        // page's table area: begin 470, diff 20 and tableTop 430 give Offset 50.
                        // diff / 2 is integer division.
                        hSeparators.Add(new Separator
                        {
                            Offset = begin + diff / 2 - (pageNoToFind == pageNo ? tableTop : template.HeaderSize),
                            Size = template.Table.RowSeparator.Size,
                        });
                    }
                    else
                    {
                        // The last gap or row closes the page's table area. It runs from tableTop
                        // on the start page, or HeaderSize on other pages, down to tableBottom on
                        // the end page, or the footer line on other pages.
                        if (matches.Pages[pageNoToFind - 1] == null)
                            matches.Pages[pageNoToFind - 1] = new MatchesInPage();
                        matches.Pages[pageNoToFind - 1].Tables.Add(new TableMatch
                        {
                            Area = new PdfImageRect
                            {
                                X = tableLeft,
                                Y = pageNoToFind == pageNo ? tableTop : template.HeaderSize,
                                Width = tableRight - tableLeft,
                                Height = pageNoToFind == finalPageNo ? tableBottom - (pageNoToFind == pageNo ? tableTop : template.HeaderSize) : (template.Height - (pageNoToFind == 1 ? template.TitleFooterSize : template.FooterSize)) - (pageNoToFind == pageNo ? tableTop : template.HeaderSize),
                            },
                            RowSeparators = hSeparators,
                        });
                        hSeparators = new List<Separator>();
                    }

                    // Jumps to the next covered row, and the loop increment then moves past it.
                    begin = begin + diff;
                    if (isLast)
                        break;

                }
            }
        }
    }
}
