/*
 * Gives files short paths, formats DBF export errors, expands Markdown placeholders and defines
 * data shapes for PDF table extraction. For short paths it tries the Windows 8.3 short name, a
 * hard or symbolic link with a numeric ".dbf" name, or a copy in the temp data folder.
 * ExportToDbfHelper builds error messages that point back to the spreadsheet cell behind a data
 * value. The Markdig extension registers a block parser for a line holding only {{{name}}} and an
 * inline parser for {{name}} and {{{name}}}, both resolved through the pipeline context's
 * Properties. The remaining classes only carry fields: page words and ruling lines, extraction
 * settings, and the matches found per page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Globalization;
using AngleSharp;
using AngleSharp.Dom;
using System.Net.Http;
using System.Web;
using AngleSharp.Html.Parser;
using OfficeOpenXml;
using ArrayList = System.Collections.ArrayList;
using MsgReader.Mime.Header;
using Markdig;
using Markdig.Helpers;
using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;
using Markdig.Renderers;
using Markdig.Renderers.Html;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using IOPath = System.IO.Path;
using System.Xml.Linq;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
          private partial class LinkHelper
        {
            /// <summary>
            /// Values are passed to CreateSymbolicLink as its flags; File (0) marks a file target,
            /// and AllowUnprivilegedCreate lets Windows create the link without elevation when
            /// developer mode is on.
            /// </summary>
            enum SYMBOLIC_LINK_FLAG
            {
                File = 0,
                Directory = 1,
                AllowUnprivilegedCreate = 2
            }

            /// <summary>
            /// Returns the Windows 8.3 short form of an existing path, or the path unchanged when
            /// either API call reports failure by returning 0.
            /// </summary>
            public static string GetShortName(string path)
            {
                // A null buffer with size 0 makes GetShortPathName return the buffer size it needs
                // instead of writing anything.
                uint length = GetShortPathName(path, null, 0);
                if (length == 0) return path;

                // One extra character of capacity leaves room for the terminating null.
                StringBuilder builder = new StringBuilder((int)(length + 1));

                length = GetShortPathName(path, builder, (uint)builder.Capacity);
                if (length == 0) return path;

                return builder.ToString();
            }
            /// <summary>
            /// Returns a new numerically named path that reaches the same file, or null when both
            /// the hard link and the symbolic link fail.
            /// </summary>
            public static string CreateShortLink(string path)
            {
                var r = new Random();
                string targetFolder = IOPath.GetDirectoryName(path);
                string newPath;
                int index;
                do
                {
                    // Next(10000000) yields 0 to 9999999, so a name has at most seven digits and
                    // no leading zeros, e.g. 4821 gives "4821.dbf"; the loop draws again while
                    // that name exists.
                    index = r.Next(10000000);
                    newPath = IOPath.Combine(targetFolder, index.ToString("0", CultureInfo.InvariantCulture) + ".dbf");
                } while (File.Exists(newPath));
                // The hard link is tried first next to the original, so both names are on the same
                // volume, which hard links require.
                if (CreateHardLink(newPath, path, IntPtr.Zero))
                    return newPath;
                else
                {
                    // The symbolic link goes in the temp data folder instead, so the original's
                    // folder gets no extra entry.
                    string tempFolder = PrilaNexNative._getTempDataPath();
                    do
                    {
                        index = r.Next(10000000);
                        newPath = IOPath.Combine(tempFolder, index.ToString("0", CultureInfo.InvariantCulture) + ".dbf");
                    } while (File.Exists(newPath));
                    if (CreateSymbolicLink(newPath, path, SYMBOLIC_LINK_FLAG.AllowUnprivilegedCreate))
                        return newPath;
                }
                return null;
            }


            /// <summary>
            /// Copies the file to a random numeric ".dbf" name in the temp data folder; unlike
            /// CreateShortLink it never returns null, because File.Copy errors propagate as
            /// exceptions.
            /// </summary>
            public static string CopyFile(string path)
            {
                var targetFolder = PrilaNexNative._getTempDataPath();
                var r = new Random();
                string newPath;
                do
                {
                    int index = r.Next(10000000);
                    newPath = IOPath.Combine(targetFolder, index.ToString("0", CultureInfo.InvariantCulture) + ".dbf");
                } while (File.Exists(newPath));
                File.Copy(path, newPath);
                return newPath;
            }
        }

        private class ExportToDbfHelper
        {
            /// <summary>
            /// Column 0 of row colIdx holds the zero-based worksheet column for data column colIdx,
            /// or -1 when that column has no place on the sheet.
            /// </summary>
            private readonly ExpressionValue ColIndices;
            /// <summary>
            /// Added to the zero-based data row index to find the worksheet row.
            /// </summary>
            private readonly int OffsetRowIdx;

            public ExportToDbfHelper(ExpressionValue colIndices, int offsetRowIdx)
            {
                ColIndices = colIndices;
                OffsetRowIdx = offsetRowIdx;
            }

            /// <summary>
            /// Example: value 12.5, header "Amount", rowIdx 2, type "Number" and sheet column 3
            /// with offset 4 give "The value 12.5 in column 'Amount' and data row 3 at cell X
            /// should be of type Number.", where X is RowColToAddress(7, 4).
            /// </summary>
            public string ErrorMessage(object value, string header, int rowIdx, int colIdx, string type=null, string message=null)
            {
                // A type wins over a custom message, and with neither the text ends in "is
                // invalid".
                string fallback = "is invalid";
                if (type != null)
                    fallback = "should be of type " + type;
                else if(message != null)
                    fallback = message;
                int sheetCol = Convert.ToInt32(ColIndices.GetArrayCellValue(colIdx, 0));
                string cell;
                string atCell = string.Empty;
                if(sheetCol != -1)
                {
                    // Both indices are zero-based here, so each gets +1 for the address; the row
                    // also adds the offset.
                    cell = ReferenceHelpers.RowColToAddress(OffsetRowIdx + rowIdx + 1, sheetCol + 1);
                    atCell = " at cell " + cell;
                }
                // A null value leaves the value out of the sentence, and row numbers shown to the
                // user are one-based.
                return "The value" + (value != null ? " " + System.Convert.ToString(value, CultureInfo.InvariantCulture) : "") + FormattableString.Invariant($" in column '{header}' and data row {rowIdx + 1}") + atCell + " " + fallback + ".";
            }
        }

        /// <summary>
        /// Wraps the inlines produced for one placeholder, so the whole placeholder keeps its
        /// variable name and a span covering the braces.
        /// </summary>
        public class SubstitutedInline : ContainerInline
        {
            public SubstitutedInline()
            {
            }

            /// <summary>
            /// Name of the variable.
            /// </summary>
            public string Name { get; set; }

        }

        /// <summary>
        /// Holds a block placeholder already resolved; Html is written out raw by
        /// SubstitutedBlockRenderer.
        /// </summary>
        public class SubstitutedBlock : LeafBlock
        {
            public SubstitutedBlock(BlockParser parser)
                : base(parser)
            {
            }

            public string Name { get; set; }
            public string Html { get; set; }
        }

        /// <summary>
        /// Inline parser for {{name}} and {{{name}}}; Markdig only calls it at a '{' character.
        /// </summary>
        public class SubstitutionParser : InlineParser
        {
            static readonly char[] opening = { '{' };

            static bool IsStartOfName(char c) => c.IsAlpha() || c == '_';
            static bool IsNameChar(char c) => c.IsAlphaNumeric() || c == '_';

            /// <summary>
            /// Advances i over whitespace up to slice.End inclusive; if all remaining characters
            /// are whitespace, i ends at End + 1.
            /// </summary>
            static void SkipSpaces(ref StringSlice slice, ref int i)
            {
                while (i <= slice.End)
                {
                    if (!slice.Text[i].IsWhitespace())
                        break;
                    i++;
                }
            }

            /// <summary>
            /// Example: for "{{ price }} x", html is false, nameStart is 3, suffixStart is 8,
            /// nextStart is 11 and name is "price"; inner whitespace is allowed but no characters
            /// other than name characters.
            /// </summary>
            internal static bool Match(ref StringSlice slice, bool htmlOnly, out string name, out bool html, out int nameStart, out int suffixStart, out int nextStart)
            {
                name = null;
                html = false;
                nameStart = 0;
                suffixStart = 0;
                nextStart = 0;
                // Five characters also guarantee that the third character, read below to detect a
                // triple brace, exists.
                if (slice.Length < 5)    // minimum is {{a}}
                    return false;
                if (slice.Text[slice.Start] != '{' || slice.Text[slice.Start + 1] != '{')
                    return false;
                int i = slice.Start + 2;
                html = (slice.Text[i] == '{');
                if (htmlOnly && !html)
                    return false;
                if (html)
                    i++;
                SkipSpaces(ref slice, ref i);
                nameStart = i;

                // A name must start with a letter or underscore, so "{{1a}}" or "{{}}" is not a
                // placeholder.
                if (i >= slice.End || !IsStartOfName(slice.Text[i]))
                    return false;
                i++;
                for (; i < slice.End; i++)
                {
                    if (!IsNameChar(slice.Text[i]))
                    {
                        suffixStart = i;
                        var nameLength = i - nameStart;
                        SkipSpaces(ref slice, ref i);

                        // Fewer than two characters left cannot hold "}}".
                        if (i >= slice.End)
                            return false;

                        // Any other character after the name, such as the dot in "{{a.b}}", ends
                        // the loop and the match fails.
                        if (slice.Text[i] != '}' || slice.Text[i + 1] != '}')
                            break;

                        if (html)
                        {
                            // An opening "{{{" must close with "}}}"; "{{{a}}" is rejected rather
                            // than read as a plain placeholder.
                            if (i + 2 > slice.End || slice.Text[i + 2] != '}')
                            {
                                html = false;
                                return false;
                            }
                        }

                        // nextStart points just past the last closing brace, where parsing
                        // resumes.
                        nextStart = i + 2 + (html ? 1 : 0);
                        name = slice.Text.Substring(nameStart, nameLength);
                        return true;
                    }
                }
                return false;
            }

            public override void Initialize()
            {
                OpeningCharacters = opening;
            }



            /// <summary>
            /// Without a context every name is accepted and replaced by itself; with one, an
            /// unknown name is not matched, so its braces stay literal text.
            /// </summary>
            public override bool Match(InlineProcessor processor, ref StringSlice slice)
            {

                if (!Match(ref slice, false, out string name, out bool html, out int nameStart, out int suffixStart, out int nextStart))
                    return false;

                object value = name;

                if (processor.Context != null && !processor.Context.Properties.TryGetValue(name, out value))
                    return false;

                // Non-string values, such as numbers, expand to nothing.
                string str = (value as string) ?? "";

                SubstitutedInline inline = new SubstitutedInline
                {
                    Span = {
                        Start = processor.GetSourcePosition(slice.Start, out var line, out var column),
                        End = processor.GetSourcePosition(nextStart - 1)
                    },
                    Line = line,
                    Column = column,
                    Name = name
                };
                processor.Inline = inline;
                // For an empty value the container gets no children at all; otherwise whitespace
                // inside the braces is kept around the value, with the closing braces excluded
                // from each slice.
                if (str.Length > 0)
                {
                    AppendInlinesForWhitespace(new StringSlice(slice.Text, slice.Start + 2 + (html ? 1 : 0), nameStart), inline, processor);
                    AppendValue(str, inline, processor.GetSourcePosition(nameStart, out line, out column), processor.GetSourcePosition(suffixStart - 1), line, column, html);
                    AppendInlinesForWhitespace(new StringSlice(slice.Text, suffixStart, nextStart - 2 - (html ? 1 : 0)), inline, processor);
                }

                // Moving the slice past the closing braces stops Markdig from reading them again
                // as text.
                slice.Start = nextStart;

                return true;
            }

            /// <summary>
            /// Triple-brace values become one raw HtmlInline; other values are split at '\n', e.g.
            /// "a\n\nb" gives literal a, two hard breaks and literal b, all with the name's span.
            /// </summary>
            private static void AppendValue(string value, SubstitutedInline inline, int start, int end, int line, int column, bool html)
            {
                if (html)
                {
                    inline.AppendChild(new HtmlInline(value) { Span = { Start = start, End = end }, Line = line, Column = column });
                    return;
                }
                var segmentStart = 0;
                // Running i up to value.Length lets the final segment, which has no newline after
                // it, be appended too.
                for (int i = 0; i <= value.Length; i++)
                {
                    var atNewline = false;
                    if (i != value.Length)
                    {
                        atNewline = value[i] == '\n';
                        if (!atNewline)
                            continue;
                    }
                    if (i > segmentStart)
                        inline.AppendChild(new LiteralInline(new StringSlice(value, segmentStart, i - 1)) { Span = { Start = start, End = end }, Line = line, Column = column });
                    if (atNewline)
                        inline.AppendChild(new LineBreakInline { Span = { Start = start, End = end }, Line = line, Column = column, IsHard = true });
                    segmentStart = i + 1;
                }
            }

            /// <summary>
            /// Converts whitespace between braces and name into literal inlines, with hard breaks
            /// at newlines, each with its own source position; the character at slice.End is never
            /// included in a literal.
            /// </summary>
            private static void AppendInlinesForWhitespace(StringSlice slice, SubstitutedInline inline, InlineProcessor processor)
            {
                var segmentStart = slice.Start;
                for (var i = segmentStart; i <= slice.End; i++)
                {
                    var c = slice.Text[i];
                    if (i == slice.End || c == '\n')
                    {
                        if (i > segmentStart)
                            inline.AppendChild(new LiteralInline(new StringSlice(slice.Text, segmentStart, (i - 1)))
                            {
                                Span =
                                {
                                    Start = processor.GetSourcePosition(segmentStart, out int line, out int column),
                                    End = processor.GetSourcePosition(i - 1)
                                },
                                Line = line,
                                Column = column
                            });
                        if (c == '\n')
                        {
                            var lineBreakInline = new LineBreakInline
                            {
                                Span = { Start = processor.GetSourcePosition(i, out int line, out int column) },
                                Line = line,
                                Column = column,
                                IsHard = true
                            };
                            lineBreakInline.Span.End = lineBreakInline.Span.Start;
                            inline.AppendChild(lineBreakInline);
                        }
                        segmentStart = i + 1;
                    }
                }
            }
        }

        /// <summary>
        /// Turns a line that holds only a {{{name}}} placeholder, apart from trailing whitespace,
        /// into a SubstitutedBlock instead of a paragraph.
        /// </summary>
        public class SubstititutionBlockParser : BlockParser
        {
            public SubstititutionBlockParser()
            {
                OpeningCharacters = new[] { '{' };
            }

            public override BlockState TryOpen(BlockProcessor processor)
            {
                // Lines indented as code are left to the code block parser.
                if (processor.IsCodeIndent)
                {
                    return BlockState.None;
                }

                var line = processor.Line;
                if (!SubstitutionParser.Match(ref line, true, out string name, out bool html, out int nameStart, out int suffixStart, out int nextStart))
                    return BlockState.None;

                // Any non-whitespace text after the placeholder makes the line ordinary Markdown,
                // where the inline parser may still expand it.
                for (int i = nextStart; i <= line.End; i++)
                {
                    if (!line.Text[i].IsWhitespace())
                        return BlockState.None;
                }

                object value = name;

                if (processor.Context != null && !processor.Context.Properties.TryGetValue(name, out value))
                    return BlockState.None;

                var start = line.Start;

                // The block closes at once, so it covers only this line; a non-string value leaves
                // Html null.
                SubstitutedBlock block = new SubstitutedBlock(this) {
                    Span = new SourceSpan(start, line.End),
                    Line = processor.LineIndex,
                    Column = processor.Column,
                    IsOpen = false,
                    Name = name,
                    Html = value as string
                };

                processor.NewBlocks.Push(block);
                // ContinueDiscard consumes the line, so no other parser sees it.
                return BlockState.ContinueDiscard;
            }
        }

        /// <summary>
        /// Writes the stored HTML without escaping.
        /// </summary>
        public class SubstitutedBlockRenderer : HtmlObjectRenderer<SubstitutedBlock>
        {
           

            protected override void Write(HtmlRenderer renderer, SubstitutedBlock obj)
            {
                renderer.Write(obj.Html);
            }
        }

        public class SubstitutionExtension : IMarkdownExtension
        {

            public void Setup(MarkdownPipelineBuilder pipeline)
            {
                // Inserting at index 0 lets these parsers run before the built-in ones; the
                // Contains checks keep repeated setup from adding duplicates.
                if (!pipeline.BlockParsers.Contains<SubstititutionBlockParser>())
                {
                    // Must be inserted before paragraph parser
                    pipeline.BlockParsers.Insert(0, new SubstititutionBlockParser());
                }

                if (!pipeline.InlineParsers.Contains<SubstitutionParser>())
                {
                    pipeline.InlineParsers.Insert(0, new SubstitutionParser());
                }
            }

            public void Setup(MarkdownPipeline pipeline, IMarkdownRenderer renderer)
            {
                // Only HTML rendering gets a SubstitutedBlock renderer; other renderers are left
                // unchanged.
                if (renderer is HtmlRenderer htmlRenderer)
                {
                    if (!htmlRenderer.ObjectRenderers.Contains<SubstitutedBlockRenderer>())
                    {
                        htmlRenderer.ObjectRenderers.Add(new SubstitutedBlockRenderer());
                    }

                 
                }
            }

     

        }


        /// <summary>
        /// Position of one word on a page: its left, top, right and bottom edges and its baseline.
        /// </summary>
        public class WordDetails
        {
            public string Word;
            public double Left;
            public double Top;
            public double Right;
            public double Bottom;
            public double Baseline;

        }
        /// <summary>
        /// A ruling line, given by its start point and length.
        /// </summary>
        public class LineDetails
        {
            public double X;
            public double Y;
            public double Length;
        }
        /// <summary>
        /// One page's words, size and ruling lines; the separate horizontal and vertical arrays
        /// match Config's two separator-line switches.
        /// </summary>
        public class Page
        {
            public WordDetails[] Words;
            public double PageNumber;
            public double Width;
            public double Height;
            public LineDetails[] HorizontalLines;
            public LineDetails[] VerticalLines;
        }
        public class PDFData
        {
            public Page[] Pages;
        }

        public class MaskedArea
        {
            public string Name;
            public PdfImageRect Area;
        }

        /// <summary>
        /// A page region to match; Variables name the masked parts inside it.
        /// </summary>
        public class Template
        {
            public int PageNumber;
            public PdfImageRect Area;
            public MaskedArea[] Variables;
        }
        /// <summary>
        /// A gap between columns or rows at Offset with width Size; Inferred distinguishes a
        /// derived separator from one that was given.
        /// </summary>
        public class Separator
        {
            public int Offset;
            public int Size;
            public bool Inferred;
        }
        public class Column
        {
            public string Name;
            public bool FixedWidth;
        }
        public class Table
        {
            public PdfImageRect Area;
            public Separator[] ColumnSeparators;
            public Separator RowSeparator;
            public Column[] Columns;
        }
        public class TableEnd
        {
            public bool IsEnd;
            public int Offset;
        }
        /// <summary>
        /// Settings for matching templates and splitting a table into rows and columns, including
        /// three separate conditions for where a table ends.
        /// </summary>
        public class Config
        {
            public double dpi;

            public string Mode;
            public Template Template1;
            public Template Template2;

            public TableEnd EndsOnPage;
            public TableEnd EndsOnNextStart;
            public TableEnd EndsOnEndTemplate;

            public Table Table;

            public int Width;
            public int Height;
            public int TitleHeaderSize;
            public int TitleFooterSize;
            public int HeaderSize;
            public int FooterSize;

            public bool UseHorizontalSeparatorLines;
            public bool UseVerticalSeparatorLines;
            /// <summary>
            /// Nullable, so an unset accuracy can be told apart from 0.
            /// </summary>
            public double? MatchAccuracy;

        }

        /// <summary>
        /// One table found on a page, with its area and the row separators found in it.
        /// </summary>
        public class TableMatch
        {
            public PdfImageRect Area;

            public List<Separator> RowSeparators;
        }
        /// <summary>
        /// Lists start empty rather than null, so results can be appended to a new instance at
        /// once.
        /// </summary>
        public class MatchesInPage
        {
            public List<PdfImagePoint> StartPoints = new List<PdfImagePoint>();
            public List<PdfImagePoint> EndPoints = new List<PdfImagePoint>();
            public List<TableMatch> Tables = new List<TableMatch>();
        }
        public class Matches
        {
            public MatchesInPage[] Pages;
        }
    }
}
