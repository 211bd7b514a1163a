/*
 * Supplies a values grid for a formula node. Values come from a computed ExpressionValue, either
 * an array or a scalar, or, when that is null, straight from the Excel cells of the given range.
 * Grid positions are zero-based offsets from the range's top-left cell. Doubles can be shown with
 * Excel's local number format through WorksheetFunction.Text when the node's context asks for
 * formatted values.
 */
using System;
using System.Linq;

using PrilaNex.AppModel;

using Microsoft.Office.Interop.Excel;
using System.Globalization;

namespace PrilaNex.net
{
    class NodeResultValues : ValuesGridSource
    {
        private ExpressionValue values;
        private bool _isReference;
        private FormulaNode node;
        private Range headCell;

        private int startRow;
        private int startCol;
        private int rows;
        private int cols;

        private string format;

        public NodeResultValues(FormulaNode node, ExpressionValue values, Range range, bool isReference)
        {
            this.node = node;
            this.values = values;

            // Without computed values the grid takes its size from the range. Otherwise it takes
            // the size of the result, which can differ from the range.
            if (values == null)
            {
                rows = range.Rows.Count;
                cols = range.Columns.Count;
            }
            else
            {
                rows = values.Rows;
                cols = values.Cols;
            }

            headCell = range.Resize[1, 1];
            // Excel rows and columns are 1-based, so a range starting at C5 gives startRow 4 and
            // startCol 2.
            startRow = headCell.Row - 1;
            startCol = headCell.Column - 1;

            // Only the head cell's format is captured here, and it is used for every cell unless a
            // reference re-reads it per cell.
            format = headCell.NumberFormatLocal;
            _isReference = isReference;
        }

        public int StartRow()
        {
            return startRow;
        }

        public override int Rows
        {
            get { return rows; }
        }

        public override int Columns
        {
            get { return cols; }
        }

        public override string GetFormattedValue(int row, int col)
        {
            if (values != null)
            {
                if (values.IsArray)
                    return ApplyFormat(values.GetArrayCellValue(row, col), row, col);
                else
                    return ApplyFormat(values.ScalarValue);
            }
            // Cells is indexed relative to the head cell and is 1-based, so grid cell (0,0) is the
            // head cell itself.
            return ApplyFormat(((Range)headCell.Cells[row + 1, col + 1]).Value2, row, col);
        }

        private string ApplyFormat(object value, int row, int col)
        {
            if (value == null)
                return String.Empty;

            if (value is double && node.Context.ShowFormattedValue)
            {
                // For references the per-cell format overwrites the shared format field before
                // formatting. A non-reference child node skips number formatting entirely.
                if (IsReference)
                    // to correct the number format from reference
                    this.format = ((Range)headCell.Cells[row + 1, col + 1]).NumberFormatLocal;
                else if(node.Parent != null)
                    return CellValueFormatter.CellValueToStr(value);

                return ApplyFormat(value);
            }
            return CellValueFormatter.CellValueToStr(value);
        }

        private string ApplyFormat(object value)
        {
            if (value == null)
                return String.Empty;
            if (value is double && node.Context.ShowFormattedValue)
            {
                // "General" and "@" (text) are left unformatted. If Text throws, the empty catch
                // falls through to the plain conversion.
                if (format != "General" && format != "@")
                {
                    try
                    {
                        return node.Context.App.WorksheetFunction.Text(value, format);
                    }
                    catch
                    {
                        ;
                    }
                }
            }
            return CellValueFormatter.CellValueToStr(value);
        }

        public bool IsGridVisible()
        {
            // The grid is worth showing for references and for array results, but not for a scalar
            // result.
            return IsReference || (values != null && values.IsArray);
        }

        public override string GetColumnName(int col)
        {
            // References and root nodes show the sheet's own column, based on startCol + col (for
            // example 2 + 0 for a range at C5). Child results are numbered from 1.
            if (IsReference || node.Parent == null)
                return MiscHelper.ColumnNumberToString(startCol + col);
            else
                return (col + 1).ToString(CultureInfo.InvariantCulture);
        }

        public override string GetRowName(int row)
        {
            // With startRow 4 and row 0 this gives "5", the real sheet row. Child results are
            // numbered from 1.
            if (IsReference || node.Parent == null)
                return (startRow + row + 1).ToString(CultureInfo.InvariantCulture);
            else
                return (row + 1).ToString(CultureInfo.InvariantCulture);
        }

        public override bool IsReference
        {
            get { return _isReference; }
        }

        public override string GetFormula(int row, int col)
        {
            // The formula is always read from the sheet cell at that offset, even when the values
            // came from an ExpressionValue.
            return ((Range)headCell.Cells[row + 1, col + 1]).Formula;
        }
    }
}
