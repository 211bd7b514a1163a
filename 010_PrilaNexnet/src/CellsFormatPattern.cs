/*
 * Captures the borders of a source block of cells and replays them onto other ranges of a sheet,
 * and merges runs of cells whose lengths come from an expression array. BordersFormatPattern reads
 * every edge style and color of srcRange once, in its constructor, into per-edge arrays. SetStyle
 * then tiles those edges over a destination of any size by wrapping indices. SetEqualAreaStyle
 * copies cell by cell onto a same-sized area under an optional per-cell condition, and
 * SetOuterStyle lays down only the outer frame. Colors are always written through
 * CellsFormatPattern.SetExcelColor with the handler. MergeFormatPattern walks the RowsToMerge or
 * ColsToMerge array of its MergeFormat and merges consecutive blocks down one column or along one
 * row.
 */
using Markdig;
using Newtonsoft.Json.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table.PivotTable;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal class BordersFormatPattern : IFormatPattern
    {
        /// <summary>
        /// Passed to CellsFormatPattern.SetExcelColor and GetColor for every color that is read or
        /// written.
        /// </summary>
        private ExportSheetsImpl handler;

        /// <summary>
        /// The block whose borders are sampled. Its Rows and Columns size every array below and
        /// give the tile size used when indices are wrapped.
        /// </summary>
        private OfficeOpenXml.ExcelRange srcRange;
        /// <summary>
        /// Optional per-cell boolean grid over srcRange. Only SetOuterStyle reads this field;
        /// SetEqualAreaStyle takes its own condition parameter.
        /// </summary>
        private ExpressionValue condition;

        /// <summary>
        /// Outer edges: top and bottom hold one entry per source column, and left and right hold
        /// one entry per source row.
        /// </summary>
        private OfficeOpenXml.Style.ExcelBorderStyle[] topBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[] leftBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[] bottomBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[] rightBorderStyles;
        /// <summary>
        /// Inner boundaries. The horizontal ones are [Rows-1, Columns], and the boundary above
        /// source row r is stored at index r-1. The vertical ones are [Rows, Columns-1]. Both sides
        /// of each shared edge are kept. The horizontal arrays stay null for a one-row source, and
        /// the vertical arrays stay null for a one-column source.
        /// </summary>
        private OfficeOpenXml.Style.ExcelBorderStyle[,] innerBottomBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[,] innerTopBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[,] innerRightBorderStyles;
        private OfficeOpenXml.Style.ExcelBorderStyle[,] innerLeftBorderStyles;

        /// <summary>
        /// Same shape and indexing as the style arrays, entry for entry.
        /// </summary>
        private OfficeOpenXml.Style.ExcelColor[] topBorderColors;
        private OfficeOpenXml.Style.ExcelColor[] leftBorderColors;
        private OfficeOpenXml.Style.ExcelColor[] bottomBorderColors;
        private OfficeOpenXml.Style.ExcelColor[] rightBorderColors;
        private OfficeOpenXml.Style.ExcelColor[,] innerBottomBorderColors;
        private OfficeOpenXml.Style.ExcelColor[,] innerTopBorderColors;
        private OfficeOpenXml.Style.ExcelColor[,] innerRightBorderColors;
        private OfficeOpenXml.Style.ExcelColor[,] innerLeftBorderColors;
        /// <summary>
        /// Samples all borders up front, so later calls only index arrays and never read srcRange
        /// cell positions again except in SetEqualAreaStyle.
        /// </summary>
        public BordersFormatPattern(ExportSheetsImpl handler, OfficeOpenXml.ExcelRange srcRange, ExpressionValue condition = null)
        {
            this.handler = handler;
            this.srcRange = srcRange;
            this.condition = condition;
            topBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Columns];
            topBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Columns];

            bottomBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Columns];
            bottomBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Columns];

            leftBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows];
            leftBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows];

            rightBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows];
            rightBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows];

            // Single-cell anchor at the top-left, so start.Offset(row, col) addresses source cell
            // (row, col).
            var start = srcRange.Offset(0, 0, 1, 1);
            for (int col = 0; col < srcRange.Columns; col++)
            {
                var cell = start.Offset(0, col);
                topBorderStyles[col] = cell.Style.Border.Top.Style;
                topBorderColors[col] = cell.Style.Border.Top.Color;

                // Bottom edges come from the last source row; with one row this is the same cell
                // as the top sample.
                cell = start.Offset(srcRange.Rows - 1, col);
                bottomBorderStyles[col] = cell.Style.Border.Bottom.Style;
                bottomBorderColors[col] = cell.Style.Border.Bottom.Color;
            }

            for (int row = 0; row < srcRange.Rows; row++)
            {
                var cell = start.Offset(row, 0);
                leftBorderStyles[row] = cell.Style.Border.Left.Style;
                leftBorderColors[row] = cell.Style.Border.Left.Color;

                cell = start.Offset(row, srcRange.Columns - 1);
                rightBorderStyles[row] = cell.Style.Border.Right.Style;
                rightBorderColors[row] = cell.Style.Border.Right.Color;
            }

            // Example: for a 3-row source, boundary 0 stores the top of row 1 and the bottom of
            // row 0, and boundary 1 stores the top of row 2 and the bottom of row 1.
            if (srcRange.Rows > 1)
            {
                innerBottomBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows - 1, srcRange.Columns];
                innerBottomBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows - 1, srcRange.Columns];

                innerTopBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows - 1, srcRange.Columns];
                innerTopBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows - 1, srcRange.Columns];
                for (int row = 1; row < srcRange.Rows; row++)
                {
                    for (int col = 0; col < srcRange.Columns; col++)
                    {
                        var cell = start.Offset(row, col);
                        innerTopBorderStyles[row - 1, col] = cell.Style.Border.Top.Style;
                        innerTopBorderColors[row - 1, col] = cell.Style.Border.Top.Color;

                        cell = start.Offset(row - 1, col);
                        innerBottomBorderStyles[row - 1, col] = cell.Style.Border.Bottom.Style;
                        innerBottomBorderColors[row - 1, col] = cell.Style.Border.Bottom.Color;
                    }
                }
            }

            // Same scheme across columns: boundary c-1 holds the left of column c and the right of
            // column c-1.
            if (srcRange.Columns > 1)
            {
                innerRightBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows, srcRange.Columns - 1];
                innerRightBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows, srcRange.Columns - 1];

                innerLeftBorderStyles = new OfficeOpenXml.Style.ExcelBorderStyle[srcRange.Rows, srcRange.Columns - 1];
                innerLeftBorderColors = new OfficeOpenXml.Style.ExcelColor[srcRange.Rows, srcRange.Columns - 1];
                for (int row = 0; row < srcRange.Rows; row++)
                {
                    for (int col = 1; col < srcRange.Columns; col++)
                    {
                        var cell = start.Offset(row, col);
                        innerLeftBorderStyles[row, col - 1] = cell.Style.Border.Left.Style;
                        innerLeftBorderColors[row, col - 1] = cell.Style.Border.Left.Color;

                        cell = start.Offset(row, col - 1);
                        innerRightBorderStyles[row, col - 1] = cell.Style.Border.Right.Style;
                        innerRightBorderColors[row, col - 1] = cell.Style.Border.Right.Color;
                    }
                }
            }
        }

        /// <summary>
        /// Copies each source cell's four borders onto the matching cell of range. A lone
        /// destination cell with no condition is handed to SetStyle. Otherwise nothing is written
        /// unless range is exactly the source size, and a given condition must match that size too,
        /// or the call returns silently.
        /// </summary>
        public void SetEqualAreaStyle(OfficeOpenXml.ExcelRange range, ExpressionValue condition)
        {
            if (range.Rows == 1 && range.Columns == 1 && condition == null)
            {
                SetStyle(range);
                return;
            }

            if (range.Columns == srcRange.Columns && range.Rows == srcRange.Rows)
            {
                if (condition != null)
                {
                    if (range.Rows != condition.Rows || range.Columns != condition.Cols)
                    {
                        return;
                    }
                }

                // row and col follow the enumeration and assume it walks a full row of
                // srcRange.Columns cells before moving down; for a 2x3 source, the sixth cell maps
                // to (1, 2).
                int row = 0, col = 0;
                foreach (OfficeOpenXml.ExcelRangeBase a in srcRange)
                {
                    var dest = range.Offset(row, col, 1, 1);
                    // A cell is copied when there is no condition, when IsError(ErrorType.NONE) is
                    // true, or when the condition is true at that source position. Unlike
                    // SetStyle, None styles are copied too, which clears edges in the destination.
                    if (condition == null || condition.IsError(ErrorType.NONE) || condition.GetBool(row, col))
                    {
                        var border = a.Style.Border;
                        dest.Style.Border.Top.Style = border.Top.Style;
                        CellsFormatPattern.SetExcelColor(handler, border.Top.Color, dest.Style.Border.Top.Color);
                        dest.Style.Border.Bottom.Style = border.Bottom.Style;
                        CellsFormatPattern.SetExcelColor(handler, border.Bottom.Color, dest.Style.Border.Bottom.Color);
                        dest.Style.Border.Right.Style = border.Right.Style;
                        CellsFormatPattern.SetExcelColor(handler, border.Right.Color, dest.Style.Border.Right.Color);
                        dest.Style.Border.Left.Style = border.Left.Style;
                        CellsFormatPattern.SetExcelColor(handler, border.Left.Color, dest.Style.Border.Left.Color);
                    }

                    col++;
                    if (col == srcRange.Columns)
                    {
                        col = 0;
                        row++;
                    }
                }
            }
        }

        /// <summary>
        /// Tiles the sampled borders over range by wrapping each destination index by the source
        /// size, so a smaller source repeats. Only non-None styles are written, so any existing
        /// border stays in place wherever the source has none.
        /// </summary>
        public void SetStyle(OfficeOpenXml.ExcelRange range)
        {
            OfficeOpenXml.ExcelRangeBase dest = range.Offset(0, 0, 1, 1);
            for (int col = 0; col < range.Columns; col++)
            {
                // Example: a 2-column source over 5 destination columns uses source columns 0, 1,
                // 0, 1, 0 for the top and bottom edges.
                int col2 = col % srcRange.Columns;
                OfficeOpenXml.Style.ExcelBorderStyle style = topBorderStyles[col2];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(0, col);
                    cell.Style.Border.Top.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, topBorderColors[col2], cell.Style.Border.Top.Color);
                }
                style = bottomBorderStyles[col2];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(range.Rows - 1, col);
                    cell.Style.Border.Bottom.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, bottomBorderColors[col2], cell.Style.Border.Bottom.Color);
                }
            }

            // Shortcut for a one-column source that has either 1 row or 2 rows whose left and
            // right edges agree in style and resolved color. Side and inner borders are then set
            // on whole blocks instead of cell by cell. Colors are compared through GetColor, so
            // color objects that resolve to the same value count as equal.
            if (srcRange.Columns == 1 &&
                (srcRange.Rows == 1
                || srcRange.Rows == 2 &&
                leftBorderStyles[0] == leftBorderStyles[1] &&
                CellsFormatPattern.GetColor(handler, leftBorderColors[0]) == CellsFormatPattern.GetColor(handler, leftBorderColors[1]) &&
                rightBorderStyles[0] == rightBorderStyles[1] &&
                CellsFormatPattern.GetColor(handler, rightBorderColors[0]) == CellsFormatPattern.GetColor(handler, rightBorderColors[1])))
            {
                OfficeOpenXml.Style.ExcelBorderStyle style = leftBorderStyles[0];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    // The left border goes on the full first column of range and the right border
                    // on the full last column.
                    var cell = range.Offset(0, 0, range.Rows, 1);
                    cell.Style.Border.Left.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, leftBorderColors[0], cell.Style.Border.Left.Color);
                }
                style = rightBorderStyles[0];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = range.Offset(0, range.Columns - 1, range.Rows, 1);
                    cell.Style.Border.Right.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, rightBorderColors[0], cell.Style.Border.Right.Color);
                }

                // The inner arrays exist only for a multi-row source. Their single [0,0] boundary
                // is applied to every row boundary inside range: the top of rows 1 to the end, and
                // the bottom of rows 0 to the second-to-last.
                if (srcRange.Rows > 1 && range.Rows > 1)
                {
                    style = innerTopBorderStyles[0, 0];
                    if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                    {
                        var cell = range.Offset(1, 0, range.Rows - 1, range.Columns);
                        cell.Style.Border.Top.Style = style;
                        CellsFormatPattern.SetExcelColor(handler, innerTopBorderColors[0, 0], cell.Style.Border.Top.Color);
                    }
                    style = innerBottomBorderStyles[0, 0];
                    if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                    {
                        var cell = range.Offset(0, 0, range.Rows - 1, range.Columns);
                        cell.Style.Border.Bottom.Style = style;
                        CellsFormatPattern.SetExcelColor(handler, innerBottomBorderColors[0, 0], cell.Style.Border.Bottom.Color);
                    }
                }
                // Returning here skips the per-row loops below, which would otherwise write the
                // same edges again cell by cell.
                return;
            }

            // General path: the side edges of each destination row are wrapped by the source row
            // count.
            for (int row = 0; row < range.Rows; row++)
            {
                int row2 = row % srcRange.Rows;
                OfficeOpenXml.Style.ExcelBorderStyle style = leftBorderStyles[row2];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(row, 0);
                    cell.Style.Border.Left.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, leftBorderColors[row2], cell.Style.Border.Left.Color);
                }
                style = rightBorderStyles[row2];
                if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(row, range.Columns - 1);
                    cell.Style.Border.Right.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, rightBorderColors[row2], cell.Style.Border.Right.Color);
                }
            }

            if (srcRange.Rows > 1)
            {
                for (int row = 1; row < range.Rows; row++)
                {
                    // Boundaries are tiled, not rows. A 3-row source has 2 inner boundaries, so
                    // destination boundaries 1 to 5 use 0, 1, 0, 1, 0. The join between two
                    // repeats therefore takes an inner boundary, not the source's outer bottom or
                    // top.
                    int row2 = (row - 1) % (srcRange.Rows - 1);
                    for (int col = 0; col < range.Columns; col++)
                    {
                        int col2 = col % srcRange.Columns;

                        OfficeOpenXml.Style.ExcelBorderStyle style = innerTopBorderStyles[row2, col2];
                        if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            // Both sides of each boundary are written, matching how they were
                            // sampled in the constructor.
                            var cell = dest.Offset(row, col);
                            cell.Style.Border.Top.Style = style;
                            CellsFormatPattern.SetExcelColor(handler, innerTopBorderColors[row2, col2], cell.Style.Border.Top.Color);
                        }

                        style = innerBottomBorderStyles[row2, col2];
                        if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            var cell = dest.Offset(row - 1, col);
                            cell.Style.Border.Bottom.Style = style;
                            CellsFormatPattern.SetExcelColor(handler, innerBottomBorderColors[row2, col2], cell.Style.Border.Bottom.Color);
                        }
                    }
                }
            }

            if (srcRange.Columns > 1)
            {
                for (int row = 0; row < range.Rows; row++)
                {
                    int row2 = row % srcRange.Rows;
                    for (int col = 1; col < range.Columns; col++)
                    {
                        // Same boundary wrapping across columns: a 2-column source has one inner
                        // boundary, which is used for every column boundary of range.
                        int col2 = (col - 1) % (srcRange.Columns - 1);
                        OfficeOpenXml.Style.ExcelBorderStyle style = innerLeftBorderStyles[row2, col2];
                        if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            var cell = dest.Offset(row, col);
                            cell.Style.Border.Left.Style = style;
                            CellsFormatPattern.SetExcelColor(handler, innerLeftBorderColors[row2, col2], cell.Style.Border.Left.Color);
                        }

                        style = innerRightBorderStyles[row2, col2];
                        if (style != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            var cell = dest.Offset(row, col - 1);
                            cell.Style.Border.Right.Style = style;
                            CellsFormatPattern.SetExcelColor(handler, innerRightBorderColors[row2, col2], cell.Style.Border.Right.Color);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws the frame of range from the sampled outer edges and uses the condition field to
        /// decide which source positions count. The corner cells are set first. Then each remaining
        /// cell along the edge rows and columns is set, and a position whose condition is false
        /// inherits the edge already on its neighbor toward the start.
        /// </summary>
        public void SetOuterStyle(OfficeOpenXml.ExcelRange range)
        {
            OfficeOpenXml.ExcelRangeBase dest = range.Offset(0, 0, 1, 1);
            OfficeOpenXml.Style.ExcelBorderStyle style;

            // When a condition is set and IsError(ErrorType.NONE) is false, each corner takes the
            // style of the first source cell along that edge whose condition is true. If none is
            // true, that corner is left unchanged. Only styles are set here, not colors.
            if (condition != null && !condition.IsError(ErrorType.NONE))
            {
                for (int col = 0; col < srcRange.Columns; col++)
                {
                    if (condition.GetBool(0, col))
                    {
                        if ((style = topBorderStyles[col]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            dest.Style.Border.Top.Style = style;
                        }
                        break;
                    }
                }
                for (int col = 0; col < srcRange.Columns; col++)
                {
                    if (condition.GetBool(srcRange.Rows - 1, col))
                    {
                        if ((style = bottomBorderStyles[col]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            dest.Offset(range.Rows - 1, 0).Style.Border.Bottom.Style = style;
                        }
                        break;
                    }
                }

                for (int row = 0; row < srcRange.Rows; row++)
                {
                    if (condition.GetBool(row, 0))
                    {
                        if ((style = leftBorderStyles[row]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            dest.Style.Border.Left.Style = style;
                        }
                        break;
                    }
                }

                for (int row = 0; row < srcRange.Rows; row++)
                {
                    if (condition.GetBool(row, srcRange.Columns - 1))
                    {
                        if ((style = rightBorderStyles[row]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                        {
                            dest.Offset(0, range.Columns - 1).Style.Border.Right.Style = style;
                        }
                        break;
                    }
                }
            }
            else
            {
                // Without an active condition, the corners take the first array entries directly.
                // A None style is written too, which clears any existing edge.
                dest.Style.Border.Top.Style = topBorderStyles[0];
                dest.Style.Border.Left.Style = leftBorderStyles[0];
                dest.Offset(range.Rows - 1, 0).Style.Border.Bottom.Style = bottomBorderStyles[0];
                dest.Offset(0, range.Columns - 1).Style.Border.Right.Style = rightBorderStyles[0];
            }

            for (int col = 1; col < range.Columns; col++)
            {
                // c wraps by the source column count, and the condition is read at that source
                // column in the top or bottom source row.
                int c = col % srcRange.Columns;
                if (condition != null && !condition.IsError(ErrorType.NONE)
                    && !condition.GetBool(0, c))
                {
                    // When the condition is false, the top edge copies only the style of the cell
                    // to its left. Columns go left to right, so a run of false positions all end
                    // up with the edge of the last cell before the run.
                    var cell = dest.Offset(0, col);
                    var cell2 = dest.Offset(0, col - 1);
                    cell.Style.Border.Top.Style = cell2.Style.Border.Top.Style;
                }
                else if ((style = topBorderStyles[c]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(0, col);
                    cell.Style.Border.Top.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, topBorderColors[c], cell.Style.Border.Top.Color);
                }

                if (condition != null && !condition.IsError(ErrorType.NONE)
                    && !condition.GetBool(srcRange.Rows - 1, c))
                {
                    // When the condition is false, the bottom edge copies both style and color
                    // from its left neighbor.
                    var cell = dest.Offset(range.Rows - 1, col);
                    var cell2 = dest.Offset(range.Rows - 1, col - 1);
                    cell.Style.Border.Bottom.Style = cell2.Style.Border.Bottom.Style;
                    CellsFormatPattern.SetExcelColor(handler, cell2.Style.Border.Bottom.Color, cell.Style.Border.Bottom.Color);
                }
                else if ((style = bottomBorderStyles[c]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(range.Rows - 1, col);
                    cell.Style.Border.Bottom.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, bottomBorderColors[c], cell.Style.Border.Bottom.Color);
                }
            }

            for (int row = 1; row < range.Rows; row++)
            {
                // Rows use the same scheme: they wrap by the source row count, and left and right
                // edges are carried down from the cell above.
                int r = row % srcRange.Rows;
                if (condition != null && !condition.IsError(ErrorType.NONE)
                    && !condition.GetBool(r, 0))
                {
                    var cell = dest.Offset(row, 0);
                    var cell2 = dest.Offset(row - 1, 0);
                    cell.Style.Border.Left.Style = cell2.Style.Border.Left.Style;
                    CellsFormatPattern.SetExcelColor(handler, cell2.Style.Border.Left.Color, cell.Style.Border.Left.Color);

                }
                else if ((style = leftBorderStyles[r]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(row, 0);
                    cell.Style.Border.Left.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, leftBorderColors[r], cell.Style.Border.Left.Color);
                }

                if (condition != null && !condition.IsError(ErrorType.NONE)
                    && !condition.GetBool(r, srcRange.Columns - 1))
                {
                    var cell = dest.Offset(row, range.Columns - 1);
                    var cell2 = dest.Offset(row - 1, range.Columns - 1);
                    cell.Style.Border.Right.Style = cell2.Style.Border.Right.Style;
                    CellsFormatPattern.SetExcelColor(handler, cell2.Style.Border.Right.Color, cell.Style.Border.Right.Color);

                }
                else if ((style = rightBorderStyles[r]) != OfficeOpenXml.Style.ExcelBorderStyle.None)
                {
                    var cell = dest.Offset(row, range.Columns - 1);
                    cell.Style.Border.Right.Style = style;
                    CellsFormatPattern.SetExcelColor(handler, rightBorderColors[r], cell.Style.Border.Right.Color);
                }
            }
        }
    }

    /// <summary>
    /// Merges consecutive blocks of cells whose sizes are listed in a MergeFormat. Addresses come
    /// from TargetArea, and the range argument only supplies the indexer.
    /// </summary>
    internal class MergeFormatPattern : IFormatPattern
    {
        private readonly MergeFormat format;

        public MergeFormatPattern(MergeFormat format)
        {
            this.format = format;
        }

        public void SetStyle(OfficeOpenXml.ExcelRange range)
        {
            // An array in RowsToMerge selects vertical merging; otherwise ColsToMerge is read with
            // the same row-by-row loop.
            if (format.RowsToMerge.IsArray)
            {
                ExpressionValue rp = format.RowsToMerge;
                // Merges run down the column one to the right of StartCol, beginning one row below
                // StartRow.
                int col = format.TargetArea.StartCol + 1;
                int row = format.TargetArea.StartRow;
                for (int i = 0; i < rp.Rows; i++)
                {

                    // Each array row's first value is a block length, truncated by the int cast.
                    // Example: StartRow 4, StartCol 2 and lengths [2, 3] merge rows 5-6 and then
                    // rows 7-9 of column 3. row advances by each length, so the blocks abut.
                    int rowsToMerge = (int)((double)rp.GetArrayCellValue(i, 0));
                    range[row + 1, col, row + rowsToMerge, col].Merge = true;
                    row += rowsToMerge;
                }
            }
            else
            {
                ExpressionValue cp = format.ColsToMerge;
                // Horizontal mirror: blocks run along the row below StartRow, starting one column
                // right of StartCol. Lengths [2, 3] from StartCol 2 merge columns 3-4 and then
                // columns 5-7.
                int row = format.TargetArea.StartRow + 1;
                int col = format.TargetArea.StartCol;
                for (int i = 0; i < cp.Rows; i++)
                {

                    int colsToMerge = (int)((double)cp.GetArrayCellValue(i, 0));
                    range[row, col + 1, row, col + colsToMerge].Merge = true;
                    col += colsToMerge;
                }
            }
        }
    }
}
