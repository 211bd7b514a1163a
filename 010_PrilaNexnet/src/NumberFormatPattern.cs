/*
 * Holds the IFormatPattern implementations, which apply a stored format to a target EPPlus
 * ExcelRange through SetStyle. Each pattern reads what it needs in its constructor, either
 * number-format strings or a grid of ExcelStyle objects from a source range, and SetStyle later
 * writes that onto any target range. The number-format patterns copy one format per row or column,
 * or a single format for the whole target. The table pattern adds a worksheet table with a unique
 * name and sets its options. The cell pattern tiles a source block's styles over the target,
 * optionally only where a boolean condition holds.
 */
using OfficeOpenXml;
using OfficeOpenXml.Table;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = OfficeOpenXml.Style;

namespace PrilaNex.net
{
    /// <summary>
    /// Copies per-line number formats from a source row or column. With down true, the formats of
    /// the source's first row are read column by column, and format i is applied to the whole
    /// height of target column i. With down false the axes swap and formats go across target rows.
    /// </summary>
    class NumberFormatCopyPattern : IFormatPattern
    {
        /// <summary>
        /// After construction only its Worksheet and Start are used, by GetCell.
        /// </summary>
        private readonly ExcelRange srcRowOrCol;
        private readonly bool down;
        private readonly string[] formats;

        /// <summary>
        /// x is the row when down is true and the column otherwise, so one loop serves both
        /// orientations.
        /// </summary>
        private ExcelRange GetCell(int x, int y)
        {
            return down ? srcRowOrCol.Worksheet.Cells[x, y] : srcRowOrCol.Worksheet.Cells[y, x];
        }

        private int GetX(ExcelCellAddress cell)
        {
            return down ? cell.Row : cell.Column;
        }

        private int GetY(ExcelCellAddress cell)
        {
            return down ? cell.Column : cell.Row;
        }

        private int GetXCount(ExcelRange range)
        {
            return down ? range.Rows : range.Columns;
        }

        private int GetYCount(ExcelRange range)
        {
            return down ? range.Columns : range.Rows;
        }

        public NumberFormatCopyPattern(ExcelRange srcRowOrCol, bool down)
        {
            this.down = down;
            this.srcRowOrCol = srcRowOrCol;
            // One slot per cell across the y axis. For example, a down source B2:D2 gives three
            // formats, read from B2, C2 and D2.
            formats = new string[GetYCount(srcRowOrCol)];

            for (int i = 0; i < formats.Length; i++)
            {
                formats[i] = GetCell(GetX(srcRowOrCol.Start), GetY(srcRowOrCol.Start) + i).Style.Numberformat.Format;
            }
        }

        public void SetStyle(ExcelRange range)
        {
            for (int i = 0; i < formats.Length; i++)
            {
                // Target lines are matched by index from the target's start. formats.Length bounds
                // the loop, not the target's width or height.
                range.Offset(down ? 0 : i, down ? i : 0, down ? range.Rows : 1, down ? 1 : range.Columns).Style.Numberformat.Format = formats[i];
            }
        }
    }

    /// <summary>
    /// Reads head's number format once and writes that single format over the entire target range.
    /// </summary>
    class NumberFormatRowColCopyPattern : IFormatPattern
    {
        private readonly ExcelRange head;
        private readonly string format;

        public NumberFormatRowColCopyPattern(ExcelRange head)
        {
            this.head = head;
            format = head.Style.Numberformat.Format;
        }
        public void SetStyle(ExcelRange range)
        {
            range.Style.Numberformat.Format = format;
        }
    }

    class EmptyPattern : IFormatPattern
    {
        /// <summary>
        /// Does nothing, for callers that need a pattern which leaves the range unchanged.
        /// </summary>
        public void SetStyle(ExcelRange range) { }
    }

    class TableFormatPattern : IFormatPattern
    {
        readonly TableFormat format;

        public TableFormatPattern(TableFormat format)
        {
            this.format = format;
        }

        /// <summary>
        /// Builds the table style, an underscore and the address with colons replaced. For example,
        /// style TableStyleMedium2 and A1:C5 give TableStyleMedium2_A1_C5. While that name is
        /// taken, counters 1, 2, ... are appended to the base, giving TableStyleMedium2_A1_C51 and
        /// so on.
        /// </summary>
        private string GetTableName(HashSet<string> tableNames, string address)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(format.TableStyle);
            sb.Append("_");
            sb.Append(address.Replace(":", "_"));
            String baseName = sb.ToString();

            String tn = baseName;
            int counter = 1;
            while (tableNames.Contains(tn))
            {
                // use invariant culture here, because the table name contains alphanumeric characters only
                tn = baseName + counter.ToString(System.Globalization.CultureInfo.InvariantCulture);
                counter++;
            }

            return tn;
        }

        public void SetStyle(ExcelRange range)
        {
            ExcelTable t = null;
            try
            {
                // Existing table names are compared with the same ExportSheetsImpl.COMP comparer
                // used elsewhere, so the uniqueness check follows that comparer's rules.
                HashSet<string> tableNames = new HashSet<string>(range.Worksheet.Tables.Select(x => x.Name), ExportSheetsImpl.COMP);
                String tableName = GetTableName(tableNames, range.Address);
                t = range.Worksheet.Tables.Add(range, tableName);
            }
            catch (ArgumentException)
            {
                // Any ArgumentException from building the name or adding the table becomes status
                // -32002. Because of this rethrow, t is never null below.
                throw new FunctionStatusException(-32002, "More than one FormatAsTable functions applied to the same range");
            }

            // Options are set only after the table exists. Banded rows and banded columns map onto
            // EPPlus row and column stripes.
            t.ShowHeader = format.ShowHeader;
            t.ShowFilter = format.ShowFilter;
            t.ShowFirstColumn = format.ShowFirstColumn;
            t.ShowLastColumn = format.ShowLastColumn;
            t.ShowRowStripes = format.ShowBandedRows;
            t.ShowColumnStripes = format.ShowBandedColumns;
            t.ShowTotal = format.ShowTotal;
            t.StyleName = format.TableStyle;
        }
    }

    /// <summary>
    /// Stores the source block's ExcelStyle for each cell in styleMap[row, col]. SetStyle repeats
    /// the block over the target using row and column indexes modulo the block size.
    /// </summary>
    class CellsFormatPattern : IFormatPattern
    {
        private ExportSheetsImpl handler;
        private ExcelRange src;
        private Excel.ExcelStyle[,] styleMap;
        private readonly ExpressionValue condition;
        private int Rows { get { return src.Rows; } }
        private int Cols { get { return src.Columns; } }

        public CellsFormatPattern(ExportSheetsImpl handler, ExcelRange src, ExpressionValue condition)
        {
            this.condition = condition;
            this.handler = handler;
            this.src = src;

            styleMap = new Excel.ExcelStyle[Rows, Cols];
            

            for (int r = 0; r < src.Rows; r++)
            {
                for (int c = 0; c < src.Columns; c++)
                {
                    ExcelRangeBase cell = src.Offset(r, c, 1, 1);
                    // These are the cell's offsets from the source start, so they equal r and c
                    // here.
                    int rr = cell.Start.Row - src.Start.Row;
                    int cc = cell.Start.Column - src.Start.Column;

                    styleMap[rr, cc] = cell.Style;
                }
            }
        }

        /// <summary>
        /// A non-empty Rgb string is parsed as an HTML hex color. Otherwise a theme index plus tint
        /// is resolved through the handler's color scheme, or through a fixed built-in theme table
        /// when handler is null. The result is null when neither Rgb nor Theme is set.
        /// </summary>
        public static System.Drawing.Color? GetColor(ExportSheetsImpl handler, Excel.ExcelColor color)
        {
            var rgb = color.Rgb;
            if (!String.IsNullOrEmpty(rgb))
            {
                return System.Drawing.ColorTranslator.FromHtml("#" + rgb);
            }
            else if (!String.IsNullOrEmpty(color.Theme))
            {
                var theme = int.Parse(color.Theme);
                var tint = (double)color.Tint;

                if (handler != null)
                {
                    return handler.colorScheme.GetRgb(theme, tint);
                }
                else
                {
                    return ExportSheetsImpl.GetThemeColors(new int[]{ 0xffffff, 0x0, 0xe1ecee, 0x7d491f, 0xbd814f, 0x4d50c0, 0x59bb9b, 0xa26480, 0xc6ac4b, 0x4696f7 }).GetRgb(theme, tint);
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// dest is left untouched when the source color cannot be resolved.
        /// </summary>
        public static void SetExcelColor(ExportSheetsImpl handler, Excel.ExcelColor src, Excel.ExcelColor dest)
        {
            var color = GetColor(handler, src);
            if (color != null)
            {
                dest.SetColor((System.Drawing.Color)color);
            }
        }

        /// <summary>
        /// A source with gradient type None copies nothing, so the destination's existing gradient
        /// stays.
        /// </summary>
        private static void SetGradient(ExportSheetsImpl handler, Excel.ExcelGradientFill src, Excel.ExcelGradientFill dest)
        {
            if (src.Type != Excel.ExcelFillGradientType.None)
            {
                dest.Type = src.Type;
                SetExcelColor(handler, src.Color1, dest.Color1);
                SetExcelColor(handler, src.Color2, dest.Color2);
                dest.Degree = src.Degree;
                dest.Left = src.Left;
                dest.Right = src.Right;
                dest.Top = src.Top;
                dest.Bottom = src.Bottom;
            }
        }

        /// <summary>
        /// A source fill pattern of None copies nothing, leaving the destination's fill as it was.
        /// </summary>
        private static void SetFill(ExportSheetsImpl handler, Excel.ExcelFill src, Excel.ExcelFill dest)
        {
            if (src.PatternType != Excel.ExcelFillStyle.None)
            {
                dest.PatternType = src.PatternType;
                SetExcelColor(handler, src.BackgroundColor, dest.BackgroundColor);
                SetExcelColor(handler, src.PatternColor, dest.PatternColor);
            }
        }

        /// <summary>
        /// Color (when resolvable), family, name and size are always overwritten. Bold, italic,
        /// strike and underline are only turned on, never cleared, so they add to the destination's
        /// existing flags.
        /// </summary>
        private static void SetFont(ExportSheetsImpl handler, Excel.ExcelFont src, Excel.ExcelFont dest)
        {
            SetExcelColor(handler, src.Color, dest.Color);
            
            dest.Family = src.Family;
            dest.Name = src.Name;
            dest.Size = src.Size;

            if (src.Bold) dest.Bold = src.Bold;
            if (src.Italic) dest.Italic = src.Italic;
            if (src.Strike) dest.Strike = src.Strike;
            if (src.UnderLine)
            {
                dest.UnderLine = src.UnderLine;
                if (src.UnderLineType != Excel.ExcelUnderLineType.None) dest.UnderLineType = src.UnderLineType;
            }
        }

        /// <summary>
        /// A source format of "General" is skipped, so the default format does not replace a more
        /// specific one already on the destination.
        /// </summary>
        private static void SetNumberFormat(Excel.ExcelNumberFormat src, Excel.ExcelNumberFormat dest)
        {
            if (!ExportSheetsImpl.COMP.Equals("General", src.Format))
            {
                dest.Format = src.Format;
            }
        }

        private static void SetOtherStyleParams(Excel.ExcelStyle src, Excel.ExcelStyle dest)
        {
            // General horizontal alignment is not copied. Indent, rotation, vertical alignment and
            // wrapping always are.
            if (src.HorizontalAlignment != Excel.ExcelHorizontalAlignment.General) dest.HorizontalAlignment = src.HorizontalAlignment;
            dest.Indent = src.Indent;
            dest.TextRotation = src.TextRotation;
            dest.VerticalAlignment = src.VerticalAlignment;
            dest.WrapText = src.WrapText;
        }

        /// <summary>
        /// Returns without change if either style is null. skipContentFormats suppresses fill, font
        /// and alignment, and skipNumberFormats suppresses the number format.
        /// </summary>
        public static void SetStyle(ExportSheetsImpl handler, Excel.ExcelStyle src, Excel.ExcelStyle dest, bool skipNumberFormats, bool skipContentFormats)
        {
            if (src == null || dest == null) return;
            if (!skipContentFormats)
            {
                SetFill(handler, src.Fill, dest.Fill);
                SetFont(handler, src.Font, dest.Font);
                SetOtherStyleParams(src, dest);
            }
            
            if (!skipNumberFormats)
            {
                SetNumberFormat(src.Numberformat, dest.Numberformat);
            }
        }

        public void SetStyle(ExcelRange range, bool skipNumberFormats = false, bool skipContentFormats = false)
        {
            // A single-cell source without a condition is applied to the whole target style in one
            // call instead of cell by cell.
            if (Rows == 1 && Cols == 1 && condition == null)
            {
                SetStyle(handler, styleMap[0, 0], range.Style, skipNumberFormats, skipContentFormats);
            } else
            {
                for (int r = 0; r < range.Rows; r++)
                {
                    for (int c = 0; c < range.Columns; c++)
                    {
                        ExcelRangeBase cell = range.Offset(r, c, 1, 1);

                        // When condition.IsError(ErrorType.None) is true, the condition is not
                        // consulted and every cell is styled.
                        if (condition != null && !condition.IsError(ErrorType.None))
                        {
                            // A condition with one row or one column is reused along that axis.
                            // For example, a 1×3 condition tests column c on every row r.
                            if (!condition.GetBool(condition.Rows==1 ? 0 : r, condition.Cols==1 ? 0 : c))
                            {
                                continue;
                            }
                        }

                        // Tiling example: with a 2×2 source, target cell (4, 2) takes styleMap[0,
                        // 0].
                        int rr = (r % Rows);
                        int cc = (c % Cols);

                        SetStyle(handler, styleMap[rr, cc], cell.Style, skipNumberFormats, skipContentFormats);
                    }
                }
            }
        }

        /// <summary>
        /// The interface call copies both content and number formats, using the default flags.
        /// </summary>
        void IFormatPattern.SetStyle(ExcelRange range)
        {
            this.SetStyle(range);
        }
    }
}
