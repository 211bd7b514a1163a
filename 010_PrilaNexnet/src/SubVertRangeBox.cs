/*
 * Presents an Excel range as a ValuesGridSource and reads each cell on demand through the range's
 * top-left cell. The row and column counts are fixed at construction. Grid indices start at zero
 * and are shifted into Excel's one-based cell indexing.
 */
using PrilaNex.AppModel;
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net {
    internal class SubVertRangeBox : ValuesGridSource {
        Excel.Range headCell;
        int startRow;
        int startCol;
        int rows;
        int columns;
        private Excel.Application app;

        public SubVertRangeBox(Excel.Range range) : base() {
            headCell = range.Resize[1, 1];
            this.rows = range.Rows.Count;
            this.columns = range.Columns.Count;
            this.app = headCell.Application;
            // startRow and startCol hold the sheet position of the top-left cell counted from
            // zero; for a range starting at B3 they are 2 and 1.
            this.startRow = headCell.Row - 1;
            this.startCol = headCell.Column - 1;
        }

        public override int Rows => rows;

        public override int Columns => columns;

        public override string GetFormattedValue(int row, int col) {
            // Cells is indexed from 1 relative to headCell, so grid cell (0, 0) is the range's
            // top-left cell.
            Excel.Range range = (Excel.Range) headCell.Cells[row + 1, col + 1];
            return this.ApplyFormat(range);
        }

        private string ApplyFormat(Excel.Range range) {
            var value = range.Value2;
            if (value != null) {
                if (value is Double) {
                    dynamic numFormat = range.NumberFormatLocal;

                    // Numbers with a specific local number format are rendered through the TEXT
                    // worksheet function; the General and text ("@") formats fall back to
                    // CellValueToStr.
                    if (numFormat != "General" && numFormat != "@") {
                        return app.WorksheetFunction.Text(value, numFormat);
                    }
                }

                return CellValueFormatter.CellValueToStr(value);
            }

            return String.Empty;
        }

        public override string GetColumnName(int col) {
            return MiscHelper.ColumnNumberToString(startCol + col);
        }

        public override string GetRowName(int row) {
            // For a range starting at row 3, grid row 0 gives "3".
            return (startRow + row + 1).ToString();
        }

        public override bool IsReference {
            get { return true; }
        }

        public override string GetFormula(int row, int col) {
            Excel.Range range = (Excel.Range) headCell.Cells[row + 1, col + 1];
            return range.Formula;
        }
    }
}
