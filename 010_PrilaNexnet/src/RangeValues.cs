/*
 * Presents a worksheet range, or an evaluated result derived from it, as a grid of formatted
 * strings with row and column captions, and moves the sheet selection when a grid cell is picked.
 * With no result, cells, sizes and captions come straight from the range. With a result, its last
 * column holds a 1-based row offset from the range's first cell and the other columns hold data.
 * Numbers go through Excel's TEXT function with the matching sheet cell's number format, and the
 * context supplies header placement and navigation.
 */
using PrilaNex.AppModel;
using System;
using System.Globalization;

using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace PrilaNex.net
{
    class RangeValues : ValuesGridSource
    {
        VLookupCustomContext context;
        ExpressionValue values;
        Range headCell;
        /// <summary>
        /// Zero-based sheet row and column of the range's top-left cell.
        /// </summary>
        int startRow, startCol;
        int rows, cols;
        string format;

        public RangeValues(Range range, ExpressionValue values, VLookupCustomContext context)
        {

            if (values == null)
            {
                rows = range.Rows.Count;
                cols = range.Columns.Count;
            }
            else
            {
                // A single-column result holds only row numbers and no data, so the grid is empty.
                // Otherwise the last column is hidden from the grid: a 3x4 result gives 3 rows and
                // 3 columns.
                rows = (values.Cols == 1) ? 0 : values.Rows;
                cols = values.Cols - 1;
            }
            this.values = values;
            // headers cell will be the intersection of groups/columns and first value line/row
            headCell = range.Resize[1, 1];
            // the second "header" cell will be the first one - this cell is part of range (unless it's blank)
            startRow = headCell.Row - 1;
            startCol = headCell.Column - 1;
            // cast to string to satisfy type constraint
            format = headCell.NumberFormatLocal;
            this.context = context;
        }

        public int StartRow()
        {
            return startRow;
        }

        public override int Rows { get { return rows; } }

        public override int Columns { get { return cols; } }

        public override string GetFormattedValue(int row, int col)
        {
            if (values != null)
            {
                if (values.IsArray)
                    return ApplyFormat(values.GetArrayCellValue(row, col), row, col);
                else
                    return ApplyFormat(values.ScalarValue);
            }
            else
            {
                // Cells is 1-based and relative to headCell, so grid cell (0,0) is headCell
                // itself. Value2 gives the raw value without display formatting.
                return ApplyFormat(headCell.Cells[row + 1, col + 1].Value2, row, col);
            }
        }

        private string ApplyFormat(object value, int row, int col)
        {
            if (value == null)
                return string.Empty;
            if (value is double)
            {
                // update number format every time, because datasheet can have different number formats
                format = headCell.Cells[row + 1, col + 1].NumberFormatLocal;
                return ApplyFormat(value);
            }
            return CellValueFormatter.CellValueToStr(value);
        }

        private string ApplyFormat(object value)
        {
            if (value == null)
                return string.Empty;

            // Values formatted "General" or "@" get plain conversion. If TEXT throws for a format,
            // the exception is swallowed and plain conversion is used instead.
            if ((value is double) && (format != "General") && (format != "@"))
            {
                try
                {
                    return context.App.WorksheetFunction.Text(value, format);
                }
                catch
                { }
            }
            return CellValueFormatter.CellValueToStr(value);
        }

        public override string GetColumnName(int col)
        {
            if (values == null)
            {
                // for VLOOKUP: headers can be 1) above key column and 2) above table columns
                if (((startRow - context.RowPos) >= 0) && context.HeadersAboveKeys)
                    return CellValueFormatter.CellValueToStr(headCell.Offset[-context.RowPos, col].Value2);
                else
                    return "Column " + MiscHelper.ColumnNumberToString(startCol + col); // no headers in range
            }
            else if ((startRow >= 1) && context.HeadersAboveTable)
                return CellValueFormatter.CellValueToStr(headCell.Offset[-1, col].Value2);
            else
                return "Column " + MiscHelper.ColumnNumberToString(startCol + col); // no headers in range
        }

        public override string GetRowName(int row)
        {
            if (values == null)
                return (startRow + row + 1).ToString(CultureInfo.InvariantCulture);
            else if (cols == 0)
                return string.Empty;
            else
            {
                // The stored row number is 1-based relative to the range: startRow 4 with rn 1
                // shows "5".
                int rn = Convert.ToInt32(values.IsArray ? values.GetArrayCellValue(row, cols) : values.ScalarValue, CultureInfo.InvariantCulture);
                return (startRow + rn).ToString(CultureInfo.InvariantCulture);
            }
        }

        public override bool IsReference { get { return false; } }

        public override void SetSelectedCell(int row, int col)
        {
            if ((row < 0) || (col < 0))
                return;
            if (values == null)
                context.GoToCell(row, col, true);
            else if (cols == 0)
                return;
            else
            {
                int rn = Convert.ToInt32(values.IsArray ? values.GetArrayCellValue(row, cols) : values.ScalarValue, CultureInfo.InvariantCulture);
                // rn - 1 turns the stored 1-based offset into a zero-based row, the same base the
                // direct-range branch passes to GoToCell.
                context.GoToCell(rn - 1, col, false);
            }
        }
    }
}
