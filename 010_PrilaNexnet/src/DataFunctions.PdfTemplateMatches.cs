/*
 * Finds where a configured page template appears in a PDF and, in table mode, works out the table
 * areas and row separators that follow each match. GetMatchedData loads a sample's word data and
 * the template config from a config folder. It then runs an external Java exporter that renders
 * each page of the target PDF to PNG and writes its words, and optionally its horizontal lines, to
 * JSON in a new temp folder. The parsed data goes to GetTemplateMatchedData in "Fixed" mode or to
 * GetMatchedTableData in "Table" mode. Both image-match the template on each page and keep only
 * candidates whose text agrees with the sample's text in the same area, storing results in a
 * Matches object that has one lazily created entry per page. GetMatchedTableData calls GetTable
 * for each accepted start point, and GetTable searches forward for where that table ends and adds
 * points and per-page table rectangles to the shared Matches.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Returns null when fileName is empty, the resolved file does not exist, the password is
        /// rejected, the process cannot be started, Mode is neither "Fixed" nor "Table", or
        /// anything throws, because the outer catch swallows every exception.
        /// </summary>
        public static Matches GetMatchedData(IntPtr argsPtr, string fileName, string password, string configFilePath, int minPage, int maxPage)
        {
            try
            {
                PDFData dataInSample;
                Config template;
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                {
                    dataInSample = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                }
                using (StreamReader reader = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                {
                    template = JsonConvert.DeserializeObject<Config>(reader.ReadToEnd());
                }
                // Template PageNumber is 1-based, so it is shifted to index the sample's Pages
                // array.
                Page pageInSample = dataInSample.Pages[template.Template1.PageNumber - 1];
                Template areaInSample = template.Template1;
                int w = template.Width;
                int h = template.Height;
                // The words inside Template1's area at its configured position on the sample page
                // are the reference text that every image-match candidate is later checked
                // against.
                List<WordDetails> wordsInSampleStartTemplate = GetDataInTemplateArea(pageInSample, areaInSample, w, h, new PdfImagePoint { X = template.Template1.Area.X, Y = template.Template1.Area.Y });
                List<WordDetails> wordsInSampleEndTemplate = new List<WordDetails>();
                // End-template reference words are needed only when a table ends on Template2;
                // otherwise the list stays empty.
                if (template.Mode == "Table" && template.EndsOnEndTemplate.IsEnd)
                {
                    Page pageInSampleEnd = dataInSample.Pages[template.Template2.PageNumber - 1];
                    Template areaInSampleEnd = template.Template2;
                    int w2 = template.Width;
                    int h2 = template.Height;
                    wordsInSampleEndTemplate = GetDataInTemplateArea(pageInSampleEnd, areaInSampleEnd, w2, h2, new PdfImagePoint { X = template.Template2.Area.X, Y = template.Template2.Area.Y });
                }

                string javaExePath = GetExportPdfContentJarPath();
                // These names must agree with the later reads of "Words.json", "Page{n}.png" and
                // "lines.json" in the temp folder.
                string outputFileNameWords = "Words";
                string outputFileNameLines = "Page";
                string outputFileNameImage = "png";

                if (!string.IsNullOrEmpty(fileName))
                {
                    string outdir = PrilaNexNative._getTempDataPath();

                    // A GUID-named subfolder keeps each call's exporter output apart from other
                    // calls.
                    string tempRootPath = Path.Combine(outdir, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempRootPath);
                    string filePath = PrilaNexNative._resolveFilePath(argsPtr, fileName, FileAccessPurpose.Read);
                    if (!File.Exists(filePath)) return null;
                    var dpi = template.dpi;
                    // A missing or non-positive dpi in the config falls back to 96.
                    if (dpi <= 0) dpi = 96;
                    // The password argument is only added when one is given, and it is quoted like
                    // every other value.
                    string pswd_param = string.IsNullOrEmpty(password) ? "" : " -password " + StringUtils.AsQuoted(password);
                    string javaExeCmd = "-jar " + StringUtils.AsQuoted(javaExePath) + pswd_param + " -format " + StringUtils.AsQuoted(outputFileNameImage) + " -outputFolder " + StringUtils.AsQuoted(tempRootPath) + " -textFilename " + StringUtils.AsQuoted(outputFileNameWords) +
                        " -dpi " + StringUtils.AsQuoted(dpi.ToString()) +
                        " -imagePrefix " + StringUtils.AsQuoted(outputFileNameLines) + " -noAntiAlias " + StringUtils.AsQuoted(filePath) + " -lines";
                    try
                    {
                        Process p = new Process();
                        ProcessStartInfo info = new ProcessStartInfo
                        {
                            WindowStyle = ProcessWindowStyle.Hidden,
                            FileName = "java",
                            Arguments = javaExeCmd,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        p.StartInfo = info;
                        p.Start();
                        // ReadToEnd blocks until the exporter closes its error stream, normally
                        // when it exits, so the JSON and PNG files are read only after export.
                        string errorString = p.StandardError.ReadToEnd();
                        // A wrong password is recognised only by the exception name in stderr.
                        // Other stderr output is ignored, and a failed export then surfaces as a
                        // missing Words.json, which the outer catch turns into null.
                        if (!string.IsNullOrEmpty(errorString) && errorString.Contains("InvalidPasswordException"))
                        {
                            Directory.Delete(tempRootPath, true);
                            return null;
                        }
                    }
                    catch
                    {
                        return null;
                    }

                    PDFData data;
                    using (StreamReader reader = new StreamReader(Path.Combine(tempRootPath, "Words.json")))
                    {
                        data = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                    }
                    // Clamps the requested range to the document, for example minPage 0 and
                    // maxPage 0 on a 5-page PDF give 1..5, and maxPage 10 gives 1..5.
                    int min = Math.Max(minPage, 1);
                    int max = Math.Min(data.Pages.Count(), maxPage <= 0 ? data.Pages.Count() : maxPage);

                    if (template.Mode == "Fixed")
                    {
                        return GetTemplateMatchedData(fileName, template, Path.Combine(configFilePath, "Template1.png"), data, tempRootPath, min, max,
                            dataInSample, wordsInSampleStartTemplate);
                    }
                    else if (template.Mode == "Table")
                    {
                        PDFData lines = null;
                        // lines stays null unless separator lines are used; GetTable only
                        // dereferences it behind the same flag.
                        if (template.UseHorizontalSeparatorLines)
                        {
                            using (StreamReader reader = new StreamReader(Path.Combine(tempRootPath, "lines.json")))
                            {
                                lines = JsonConvert.DeserializeObject<PDFData>(reader.ReadToEnd());
                            }
                        }
                        return GetMatchedTableData(fileName, template, configFilePath, data, lines, tempRootPath, min, max,
                            dataInSample, wordsInSampleStartTemplate, wordsInSampleEndTemplate);
                    }
                }
            }
            catch { }
            return null;
        }

        public static Matches GetTemplateMatchedData(string filename, Config template, string templateFile, PDFData data,
            string tempFolder, int minPage, int maxPage, PDFData dataInSample, List<WordDetails> wordsInSampleTemplate)
        {
            Matches matches = new Matches();
            // One slot per page, indexed by page number minus one; pages with no accepted match
            // stay null.
            matches.Pages = new MatchesInPage[data.Pages.Length];
            // The areas of the template's variables are passed to the image matcher as masked
            // areas.
            List<PdfImageRect> maskedAreas = template.Template1.Variables.Select(a => a.Area).ToList();

            for (int p_no = minPage; p_no <= maxPage; p_no++)
            {
                string testImage = Path.Combine(tempFolder, "Page" + p_no + ".png");
                foreach (PdfImagePoint startPoint in PdfImageAnalyzer.MatchTemplate(testImage, templateFile, maskedAreas.ToArray()))
                {
                    // An image match counts only if the words found at that position agree with
                    // the sample's template words according to ValidateImagePoint.
                    if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[p_no - 1],
                            template.Template1, template.Width, template.Height, startPoint), wordsInSampleTemplate))
                    {

                        if (matches.Pages[p_no - 1] == null) matches.Pages[p_no - 1] = new MatchesInPage();
                        matches.Pages[p_no - 1].StartPoints.Add(startPoint);
                    }
                }

            }


            return matches;
        }


        /// <summary>
        /// Unlike fixed mode, start candidates must lie inside the page's header/footer band, and
        /// each accepted start becomes a separate GetTable search that writes into the same
        /// Matches.
        /// </summary>
        public static Matches GetMatchedTableData(string filename, Config template, string configFolder, PDFData data, PDFData lines,
            string tempFolder, int minPage, int maxPage, PDFData dataInSample, List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate)
        {
            Matches matches = new Matches();
            matches.Pages = new MatchesInPage[data.Pages.Length];

            List<PdfImageRect> maskedAreas1 = template.Template1.Variables.Select(a => a.Area).ToList();
            List<PdfImageRect> maskedAreas2 = new List<PdfImageRect>();

            if (template.EndsOnEndTemplate.IsEnd)
            {
                maskedAreas2 = template.Template2.Variables.Select(a => a.Area).ToList();
            }

            for (int p_no = minPage; p_no <= maxPage; p_no++)
            {

                string testImage = Path.Combine(tempFolder, "Page" + p_no + ".png");
                // Page 1 uses the title header and footer sizes, other pages the regular ones.
                // Candidates are sorted by Y so tables are handled top to bottom.
                var allStart1MatchedP = PdfImageAnalyzer.MatchTemplate(testImage, Path.Combine(configFolder, "Template1.png"),
                    maskedAreas1.ToArray())
                    .Where(point => p_no == 1 ? point.Y >= template.TitleHeaderSize && point.Y <= (template.Height - template.TitleFooterSize) :
                        point.Y >= template.HeaderSize && point.Y <= (template.Height - template.FooterSize)).OrderBy(point => point.Y);

                List<PdfImagePoint> start1Points = new List<PdfImagePoint>();
                foreach (PdfImagePoint point1 in allStart1MatchedP)
                {
                    if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[p_no - 1],
                            template.Template1, template.Width, template.Height, point1), wordsInSampleStartTemplate))
                    {
                        start1Points.Add(point1);
                    }
                }

                for (int i = 0; i < start1Points.Count; i++)
                {
                    GetTable(start1Points[i], configFolder, tempFolder, template, data, wordsInSampleStartTemplate,
                        wordsInSampleEndTemplate, maskedAreas1, maskedAreas2, lines, p_no, maxPage, ref matches);
                }
            }


            return matches;
        }

        /// <summary>
        /// Determines where the table following start ends and records it. The end is either a
        /// validated Template2 match, the next validated Template1 start (when EndsOnNextStart is
        /// set), or the page footer on the start page (when EndsOnPage is set). If no usable end is
        /// found by maxPage, nothing is recorded.
        /// </summary>
        public static void GetTable(PdfImagePoint start, string configFolder, string tempFolder, Config template, PDFData data,
            List<WordDetails> wordsInSampleStartTemplate, List<WordDetails> wordsInSampleEndTemplate, List<PdfImageRect> maskedAreas1, List<PdfImageRect> maskedAreas2,
            PDFData lines, int pageNo, int maxPage, ref Matches matches)
        {

            PdfImagePoint end = new PdfImagePoint();
            int pageIndex = pageNo;
            // The table rectangle keeps the same offset from the match as in the config, for
            // example start.Y 300, Table.Area.Y 150 and Template1.Area.Y 100 give tableTop 350.
            int tableTop = start.Y + template.Table.Area.Y - template.Template1.Area.Y;
            int tableBottom = 0;
            int tableLeft = start.X + template.Table.Area.X - template.Template1.Area.X;
            int tableRight = tableLeft + template.Table.Area.Width;

            bool endOfTable = false;
            bool hasEndTemplate = false;
            double offset = 0;
            if (template.EndsOnEndTemplate.IsEnd)
            {
                // Horizontal distance between the two templates in the config, used so an end
                // match must lie at least that far right of the start match.
                offset = template.Template2.Area.X - template.Template1.Area.X;
            }

            // pageIndex tracks the page the table ends on; end stays at (0,0) until an end point
            // is chosen.
            for (int j = pageNo; j <= maxPage; j++)
            {
                string testImage = Path.Combine(tempFolder, "Page" + j + ".png");
                if (template.EndsOnEndTemplate.IsEnd)
                {
                    try
                    {
                        // End candidates must lie right of start plus offset, inside the page
                        // width and above the footer, within a 0.50 tolerance. On the start page
                        // they must also be lower than start.Y plus the table height. Sorting by X
                        // makes the leftmost valid candidate win.
                        var allEnd2MatchedP = PdfImageAnalyzer.MatchTemplate(testImage, Path.Combine(configFolder, "Template2.png"),
                         maskedAreas2.ToArray()).Where(point => point.X > start.X + offset - 0.50 && point.X < template.Width + 0.50 &&
                              (j != pageNo || point.Y > start.Y + template.Table.Area.Height) && point.Y < (template.Height + 0.50 - template.FooterSize)).OrderBy(point => point.X);

                        foreach (PdfImagePoint endPoint2 in allEnd2MatchedP.ToArray())
                        {
                            if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1], template.Template2, template.Width, template.Height, endPoint2), wordsInSampleEndTemplate))
                            {
                                end = endPoint2;
                                hasEndTemplate = true;
                                // An end on the start page is accepted directly without looking
                                // for an intervening start.
                                if (j == pageNo)
                                {
                                    tableBottom = end.Y - template.EndsOnEndTemplate.Offset;
                                    break;
                                }
                                pageIndex = j;
                                tableBottom = end.Y - template.EndsOnEndTemplate.Offset;
                                // For an end on a later page, pages pageNo..j are scanned for
                                // another valid start below this one. If one exists, it ends the
                                // table when EndsOnNextStart is set; otherwise endOfTable stays
                                // true and the table is discarded.
                                for (int k = pageNo; k <= j; k++)
                                {
                                    testImage = Path.Combine(tempFolder, "Page" + k + ".png");
                                    var allStart1MatchedP = PdfImageAnalyzer.MatchTemplate(testImage,
                                       Path.Combine(configFolder, "Template1.png"), maskedAreas1.ToArray()).Where(point => (k != pageNo || point.Y > start.Y) &&
                                           (k == 1 ? point.Y >= template.TitleHeaderSize && point.Y <= (template.Height - template.TitleFooterSize) :
                                           point.Y >= template.HeaderSize && point.Y <= (template.Height - template.FooterSize))).OrderBy(point => point.Y);

                                    foreach (PdfImagePoint startPoint1 in allStart1MatchedP)
                                    {
                                        if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[k - 1],
                                                template.Template1, template.Width, template.Height, startPoint1), wordsInSampleStartTemplate))
                                        {
                                            if (template.EndsOnNextStart.IsEnd)
                                            {
                                                end = startPoint1;
                                                pageIndex = k;
                                                tableBottom = end.Y - template.EndsOnNextStart.Offset;
                                            }
                                            endOfTable = true;
                                            break;
                                        }
                                    }
                                    if (endOfTable)
                                    {
                                        // The table no longer ends on Template2, so no EndPoint is
                                        // recorded for it.
                                        hasEndTemplate = false;
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                    catch { }
                }
                //end of end template
                if (end.X == 0 && end.Y == 0)
                {
                    // end still at (0,0) means no end template was accepted on this page. The next
                    // valid Template1 below start then ends the table, and unlike the start search
                    // here no header/footer band filter is applied.
                    var allStart1MatchedP = PdfImageAnalyzer.MatchTemplate(testImage, Path.Combine(configFolder, "Template1.png"),
                       maskedAreas1.ToArray()).Where(point => j != pageNo || point.Y > start.Y).OrderBy(point => point.Y);

                    foreach (PdfImagePoint startPoint1 in allStart1MatchedP.ToArray())
                    {
                        if (ValidateImagePoint(GetDataInTemplateArea(data.Pages[j - 1],
                                template.Template1, template.Width, template.Height, startPoint1), wordsInSampleStartTemplate))
                        {
                            if (template.EndsOnNextStart.IsEnd)
                            {
                                end = startPoint1;
                                pageIndex = j;
                                tableBottom = end.Y - template.EndsOnNextStart.Offset;
                            }
                            endOfTable = true;
                            break;
                        }
                    }
                    // EndsOnPage applies only on the start page: for example Height 1100,
                    // FooterSize 50 and offset 10 give tableBottom 1040, and the loop stops.
                    if (!endOfTable && j == pageNo && template.EndsOnPage.IsEnd)
                    {
                        tableBottom = template.Height - (pageNo == 1 ? template.TitleFooterSize : template.FooterSize) - template.EndsOnPage.Offset;
                        pageIndex = pageNo;
                        end = new PdfImagePoint { X = start.X, Y = tableBottom };
                        break;
                    }
                }
                else if (!endOfTable) break;
                // A next-start end is recorded only in EndsOnNextStart mode, where endOfTable is
                // cleared; otherwise it stays true and the table is dropped.
                if (endOfTable)
                {
                    if (!template.EndsOnNextStart.IsEnd) break;
                    endOfTable = false;
                    break;
                }
                // Running off the last page without an end marks the table as discarded.
                if (j == maxPage) endOfTable = true;
            }

            // Discarded tables leave Matches unchanged, including their start point.
            if (endOfTable) return;
            if (matches.Pages[pageNo - 1] == null) matches.Pages[pageNo - 1] = new MatchesInPage();
            matches.Pages[pageNo - 1].StartPoints.Add(start);
            // Only an accepted Template2 match is stored as an EndPoint, on the page where the
            // table ends.
            if (hasEndTemplate)
            {
                if (matches.Pages[pageIndex - 1] == null) matches.Pages[pageIndex - 1] = new MatchesInPage();
                matches.Pages[pageIndex - 1].EndPoints.Add(end);
            }

            // Each page the table spans is split into rows by marking the pixel rows covered by
            // words inside the table area.
            for (int k = pageNo; k <= pageIndex; k++)
            {
                // One flag per image pixel row, sized to the template's image height.
                bool[] lines_index = new bool[template.Height];
                var words = data.Pages[k - 1].Words;
                foreach (WordDetails wd in words)
                {
                    // Words that are a single space do not mark rows.
                    if (wd.Word != " ")
                    {
                        int w = template.Width;
                        int h = template.Height;

                        // Word coordinates are scaled from PDF page units to image pixels, for
                        // example Left 100 on a 612-wide page with Width 1224 gives 200.
                        double left = wd.Left * w / data.Pages[k - 1].Width;
                        double right = wd.Right * w / data.Pages[k - 1].Width;
                        double top = wd.Top * h / data.Pages[k - 1].Height;
                        double baseline = wd.Baseline * h / data.Pages[k - 1].Height;

                        if (k == pageNo)
                        {
                            // On the start page, words must be below tableTop and above
                            // tableBottom if the table ends here, otherwise above the footer.
                            if (left > tableLeft && right < tableRight && top > tableTop &&
                                (pageNo == pageIndex ? baseline < tableBottom : baseline <
                                (h - (pageNo == 1 ? template.TitleFooterSize : template.FooterSize))))
                            {

                                for (int r = (int)Math.Round(top); r <= Math.Round(baseline); r++)
                                {

                                    lines_index[r] = true;
                                }
                            }
                        }
                        else if (k == pageIndex)
                        {
                            // On the end page, words must be below the header and above
                            // tableBottom.
                            if (left > tableLeft && right < tableRight &&
                                baseline < tableBottom &&
                                top > template.HeaderSize)
                            {
                                for (int r = (int)Math.Round(top); r <= Math.Round(baseline); r++)
                                {
                                    lines_index[r] = true;
                                }
                            }
                        }
                        else
                        {
                            // On pages between start and end, words must lie between the header
                            // and the footer.
                            if (left > tableLeft && right < tableRight && top > template.HeaderSize && baseline < h - template.FooterSize)
                            {
                                for (int r = (int)Math.Round(top); r <= Math.Round(baseline); r++)
                                {
                                    lines_index[r] = true;
                                }
                            }
                        }


                    }
                }



                List<Separator> rowSeparators = new List<Separator>();
                // Scans for gaps of unmarked rows; a gap at least RowSeparator.Size tall becomes a
                // row separator, and the last marked row closes the page's table.
                for (int r = 0; r < lines_index.Count(); r++)
                {
                    // isLastPoint is true when no row after r is marked.
                    bool isLastPoint = lines_index.Where((l, index) => index > r).ToArray().IndexOf(bools => bools == true) == -1;
                    if (!lines_index[r] | isLastPoint)
                    {
                        // diff is the distance from r to the next marked row, for example r 10 and
                        // next marked row 14 give 3 + 1 = 4, and 0 when none follows.
                        int diff = lines_index.Where((l, index) => index > r).ToArray().IndexOf(bools => bools == true) + 1; // contains distance till true (that is we are ignoring before check for it
                        if (diff == 0) // it means no more entries were present (last iteration)
                        {
                            isLastPoint = true;
                            // A page with no marked row past row 0 gets no table.
                            if (r == 0) break;// it means no more entries were present and it is the first iteration (ignore start of the table) 
                        }

                        if (r == 0)
                        {
                            // Leading blank rows are skipped by jumping to the first marked row;
                            // the loop increment then moves one row past it.
                            r = diff;
                        }
                        else if (diff >= template.Table.RowSeparator.Size | isLastPoint)
                        {

                            // When separator lines are used, a gap counts only if the exported
                            // lines contain a horizontal line within one pixel of the gap's
                            // midpoint, measured from the table top on the start page and from the
                            // header on later pages.
                            if (isLastPoint || !template.UseHorizontalSeparatorLines || lines.Pages[k - 1].HorizontalLines.IndexOf(
                                line => line.Y >= (r + diff / 2) - (k == pageNo ? tableTop : template.HeaderSize) - 1 &&
                                line.Y <= (r + diff / 2) - (k == pageNo ? tableTop : template.HeaderSize) + 1) >= 0)
                            {
                                if (!isLastPoint)
                                {

                                    // The offset is the gap midpoint relative to the table top,
                                    // using integer division, for example r 120, diff 10 and
                                    // tableTop 100 give 25.
                                    rowSeparators.Add(new Separator
                                    {
                                        Offset = r + (diff / 2) - (k == pageNo ? tableTop : template.HeaderSize),
                                        Size = template.Table.RowSeparator.Size
                                    });
                                }
                                else// detect when table ends.
                                {
                                    if (matches.Pages[k - 1] == null) matches.Pages[k - 1] = new MatchesInPage();

                                    // The table spans the full configured area, ending at
                                    // tableBottom on the end page and at the footer on other
                                    // pages; the rows only decide the separators and when to close
                                    // it.
                                    matches.Pages[k - 1].Tables.Add(new TableMatch
                                    {
                                        Area = new PdfImageRect
                                        {
                                            X = tableLeft,
                                            Y = k == pageNo ? tableTop : template.HeaderSize,
                                            Width = tableRight - tableLeft,
                                            Height = k == pageIndex ? tableBottom - (k == pageNo ? tableTop : template.HeaderSize) :
                                            template.Height - (k == 1 ? template.TitleFooterSize : template.FooterSize) - (k == pageNo ? tableTop : template.HeaderSize)
                                        },
                                        RowSeparators = rowSeparators
                                    });
                                    // A new list is started after closing the table so separators
                                    // from the next table do not share this one's list.
                                    rowSeparators = new List<Separator>();
                                }
                                // Jumps to the next marked row so the rest of this gap cannot add
                                // a second separator.
                                r += diff;
                                if (isLastPoint) break;
                            }
                        }

                    }
                }
            }
        }
    }
}
