// Stand-in for members of the customised EPPlus build PrilaNex.net was written against (not
// served here): the ones ExportSheetsImpl calls, as extension methods over EPPlus 4.5.3.3.
using System.Drawing;
using System.Xml;

namespace OfficeOpenXml
{
    public static class ExcelForkExtensions
    {
        /// <summary>
        /// The workbook's theme colors. EPPlus 4.5 gives no public access to the theme part, so
        /// this gives null and the caller takes the colors the engine passes.
        /// </summary>
        public static Color[] GetThemeColors(this ExcelWorkbook workbook)
        {
            return null;
        }

        /// <summary>
        /// The block of the array formula that holds the cell (1-based), or null when the cell
        /// holds none: the cells right and below that are array cells with the same formula.
        /// </summary>
        public static ExcelRange GetArrayFormulaRange(this ExcelWorksheet sheet, int row, int col)
        {
            var cell = sheet.Cells[row, col];
            if (!cell.IsArrayFormula)
                return null;
            var formula = cell.Formula;
            bool Same(int r, int c) => sheet.Cells[r, c].IsArrayFormula && sheet.Cells[r, c].Formula == formula;
            int top = row, left = col, bottom = row, right = col;
            while (top > 1 && Same(top - 1, col)) top--;
            while (left > 1 && Same(row, left - 1)) left--;
            while (bottom < ExcelPackage.MaxRows && Same(bottom + 1, col)) bottom++;
            while (right < ExcelPackage.MaxColumns && Same(row, right + 1)) right++;
            return sheet.Cells[top, left, bottom, right];
        }

        /// <summary>
        /// Clears the cells: with keepFormats only their values and formulas, otherwise also their
        /// styles.
        /// </summary>
        public static void Clear(this ExcelRangeBase range, bool keepFormats)
        {
            if (!keepFormats)
            {
                range.Clear();
                return;
            }
            for (int r = range.Start.Row; r <= range.End.Row; r++)
                for (int c = range.Start.Column; c <= range.End.Column; c++)
                {
                    var cell = range.Worksheet.Cells[r, c];
                    cell.Formula = null;
                    cell.Value = null;
                }
        }

        /// <summary>A namespace manager of the package's main spreadsheet namespace ("d") and relationships ("r").</summary>
        public static XmlNamespaceManager CreateDefaultNSM(this ExcelPackage package)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("d", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            nsm.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            return nsm;
        }
    }
}
