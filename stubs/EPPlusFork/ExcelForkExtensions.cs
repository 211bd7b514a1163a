// Stand-in for members of the customised EPPlus build PrilaNex.net was written against (not
// served here): the ones ExportSheetsImpl and the web's exports call, as extension members over
// EPPlus 4.5.3.3.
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
        public static XmlNamespaceManager CreateDefaultNSM(this Fork.ExcelPackage package)
        {
            var nsm = new XmlNamespaceManager(new NameTable());
            nsm.AddNamespace("d", "http://schemas.openxmlformats.org/spreadsheetml/2006/main");
            nsm.AddNamespace("r", "http://schemas.openxmlformats.org/officeDocument/2006/relationships");
            return nsm;
        }

        /// <summary>
        /// Copies the cells as EPPlus's Copy does (values, formulas, styles, merged cells), and with
        /// copyRowHeights the destination rows also take the source rows' heights.
        /// </summary>
        public static void Copy(this ExcelRangeBase range, ExcelRangeBase destination, ExcelRangeCopyOptionFlags? flags, bool copyRowHeights)
        {
            range.Copy(destination, flags);
            if (!copyRowHeights)
                return;
            for (int r = 0; r <= range.End.Row - range.Start.Row; r++)
            {
                var source = range.Worksheet.Row(range.Start.Row + r);
                if (source.CustomHeight)
                    destination.Worksheet.Row(destination.Start.Row + r).Height = source.Height;
            }
        }

        private static ExcelErrorValue Error(eErrorType type) => new FormulaParsing.Exceptions.ExcelErrorValueException(type).ErrorValue;

        /// <summary>One shared value per Excel error; GettingData has no EPPlus error and is #N/A.</summary>
        extension(ExcelErrorValue)
        {
            public static ExcelErrorValue Null => NullError;
            public static ExcelErrorValue Div0 => Div0Error;
            public static ExcelErrorValue Value => ValueError;
            public static ExcelErrorValue Ref => RefError;
            public static ExcelErrorValue Name => NameError;
            public static ExcelErrorValue Num => NumError;
            public static ExcelErrorValue NA => NAError;
            public static ExcelErrorValue GettingData => NAError;
        }

        private static readonly ExcelErrorValue NullError = Error(eErrorType.Null);
        private static readonly ExcelErrorValue Div0Error = Error(eErrorType.Div0);
        private static readonly ExcelErrorValue ValueError = Error(eErrorType.Value);
        private static readonly ExcelErrorValue RefError = Error(eErrorType.Ref);
        private static readonly ExcelErrorValue NameError = Error(eErrorType.Name);
        private static readonly ExcelErrorValue NumError = Error(eErrorType.Num);
        private static readonly ExcelErrorValue NAError = Error(eErrorType.NA);
    }
}
