using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Microsoft.Office.Interop.Excel;
using OfficeOpenXml;
using PrilaNex.Engine;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExportToExcel.SK and ExportSheets.SK as the engine calls them in Excel, on a sheet Sales of the
    // host's workbook: the engine gives each export its model of the workbook and the package of it.
    [Collection("NativeEngine")]
    public class ExportToExcelTests
    {
        /// <summary>
        /// Sheet Sales holding the cells, formatted by format, is exported by export (the engine's
        /// model, the package, the file to write); check reads the .xlsx written (an .xls is read by export).
        /// </summary>
        static void Export(object[,] cells, Action<Worksheet> format, Action<IntPtr, IntPtr, string> export, Action<ExcelPackage> check, string extension = ".xlsx")
        {
            Load();
            Microsoft.Office.Interop.Excel.Workbook book = new Application().Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            sheet.Name = "Sales";
            for (int r = 0; r < cells.GetLength(0); r++)
                for (int c = 0; c < cells.GetLength(1); c++)
                    sheet.Cells[r + 1, c + 1].Value2 = cells[r, c];
            format(sheet);
            IntPtr handle = EngineExport.Book(book);
            IntPtr package = EngineExport.Package(handle);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            try
            {
                export(handle, package, path);
                if (check != null)
                    using (var written = new ExcelPackage(new FileInfo(path)))
                        check(written);
            }
            finally
            {
                NativeEngine.Call("DataFunctions_CloseExcelPackage", package);
                EngineExport.Free(handle);
                File.Delete(path);
            }
        }

        // The range's values go to a sheet of an .xlsx, formatted as the host's cells of the range are.
        [Fact]
        public void ARangeExportedToXlsxKeepsItsValuesAndTheFormatsOfItsCells()
        {
            Export(new object[,] { { "Region", "Amount" }, { "North", 1250.5 } }, sheet =>
            {
                sheet.Cells[1, 2].Font.Bold = true;
                sheet.Cells[2, 1].Interior.Color = 0x00FFFF;
                sheet.Cells[2, 2].NumberFormat = "#,##0.00";
            }, (handle, package, path) =>
            {
                using (var values = Array(new object[,] { { "Region", "Amount" }, { "North", 1300.25 } }))
                {
                    var code = DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", values.Address, new Area(0, 1, 0, 1), path, "Totals", null, (int)Sk2BoolValues.True, null, 0,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, 0, null, new Area(), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, (int)Sk2BoolValues.False, out _, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                }
            }, written =>
            {
                var totals = written.Workbook.Worksheets["Totals"];
                Assert.Equal(new object[] { "Region", "Amount", "North", 1300.25 }, new[] { totals.Cells[1, 1].Value, totals.Cells[1, 2].Value, totals.Cells[2, 1].Value, totals.Cells[2, 2].Value });
                Assert.True(totals.Cells[1, 2].Style.Font.Bold);
                Assert.Equal("FFFFFF00", totals.Cells[2, 1].Style.Fill.BackgroundColor.Rgb);
                Assert.Equal("#,##0.00", totals.Cells[2, 2].Style.Numberformat.Format);
            });
        }

        // The footer row of the options goes below the range's rows with the height of its own row.
        [Fact]
        public void ARangeExportedToXlsxTakesItsFooterRowHeight()
        {
            Export(new object[,] { { "North", 1250.5 }, { "South", 99.25 }, { null, null }, { true, true }, { "", "" }, { true, true }, { "Total", 1349.75 } }, sheet => { }, (handle, package, path) =>
            {
                // The host's height of the footer row, as the engine's package of the host's workbook has it.
                ((OfficeOpenXml.Fork.ExcelPackage)GCHandle.FromIntPtr(package).Target).Workbook.Worksheets["Sales"].Row(7).Height = 30;
                using (var values = Array(new object[,] { { "North", 1300.25 }, { "South", 99.5 } }))
                using (var options = Array(new object[,] { { true, true }, { "", "" }, { true, true }, { "Total", 1399.75 } }))
                {
                    var code = DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", values.Address, new Area(0, 1, 0, 1), path, "Totals", null, (int)Sk2BoolValues.True, null, 0,
                        IntPtr.Zero, 0, options.Address, 0, 1, "Sales", new Area(3, 6, 0, 1), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, (int)Sk2BoolValues.False, out _, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                }
            }, written =>
            {
                var totals = written.Workbook.Worksheets["Totals"];
                Assert.Equal(new object[] { "Total", 30.0 }, new object[] { totals.Cells[3, 1].Value, totals.Row(3).Height });
            });
        }

        // A range goes to an .xls below the two header rows of its options and above their footer row, each row with the
        // number format of its own row of the range or options; a single value goes to the first cell of another sheet.
        // An export that fails (a blank column flag) leaves the file as it was.
        [Fact]
        public void ARangeWithItsHeaderAndFooterAndASingleValueExportedToXls()
        {
            Export(new object[,] { { "North", 1250.5 }, { "South", 99.25 }, { null, null }, { "Region", "Amount" }, { "", "EUR" }, { true, true }, { "", "" }, { true, true }, { "Total", 1349.75 } }, sheet =>
            {
                sheet.Cells[1, 2].NumberFormat = "0.0";
                sheet.Cells[2, 2].NumberFormat = "0.000";
                sheet.Cells[4, 2].NumberFormat = "@";
                sheet.Cells[9, 2].NumberFormat = "#,##0.00";
            }, (handle, package, path) =>
            {
                ErrorCode ExportTo(string sheetName, ExpressionValue values, ExpressionValue options) => DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", values.Address, new Area(0, 1, 0, 1),
                    path, sheetName, null, 0, null, 0, IntPtr.Zero, 1, options.Address, 2, 1, "Sales", new Area(3, 8, 0, 1), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, 0, out _, out _, out _);
                using (var values = Array(new object[,] { { "North", 1300.25 }, { "South", 99.5 } }))
                using (var options = Array(new object[,] { { "Region", "Amount" }, { "", "EUR" }, { true, true }, { "", "" }, { true, true }, { "Total", 1399.75 } }))
                using (var blankColumnFlag = Array(new object[,] { { "Region", "Amount" }, { "", "EUR" }, { true, true }, { "", "" }, { true, null }, { "Total", 1399.75 } }))
                using (var single = new ExpressionValue())
                {
                    single.SetScalarValue(42.0);
                    Assert.Equal(ErrorCode.Success, ExportTo("Totals", values, options));
                    Assert.Equal(ErrorCode.Success, ExportTo("Answer", single, options));
                    Assert.NotEqual(ErrorCode.Success, ExportTo("Answer", values, blankColumnFlag));
                }
                using (var file = File.OpenRead(path))
                {
                    var book = new NPOI.HSSF.UserModel.HSSFWorkbook(file);
                    var amounts = Enumerable.Range(0, 5).Select(r => book.GetSheet("Totals").GetRow(r).GetCell(1)).ToList();
                    Assert.Equal(new object[] { "Amount", "EUR", 1300.25, 99.5, 1399.75 }, amounts.Select(c => c.CellType == NPOI.SS.UserModel.CellType.Numeric ? (object)c.NumericCellValue : c.StringCellValue));
                    Assert.Equal(new[] { "@", "General", "0.0", "0.000", "#,##0.00" }, amounts.Select(c => c.CellStyle.GetDataFormatString()));
                    Assert.Equal(42.0, book.GetSheet("Answer").GetRow(0).GetCell(0).NumericCellValue);
                }
            }, null, ".xls");
        }

        // A merged area of the range, and one of the header rows of the options, cover the same cells of an .xls
        // as their cells' values.
        [Fact]
        public void MergedCellsOfTheRangeAndOfItsHeaderKeepTheirCellsInXls()
        {
            Export(new object[,] { { "Sales", null }, { "North", 1250.5 }, { null, null }, { "Sales", null }, { true, true }, { "", "" }, { true, true } }, sheet =>
            {
                sheet.Range["A1:B1"].Merge();
                sheet.Range["A4:B4"].Merge();
            }, (handle, package, path) =>
            {
                using (var values = Array(new object[,] { { "Sales", null }, { "North", 1300.25 } }))
                using (var body = Array(new object[,] { { "North", 1300.25 } }))
                using (var options = Array(new object[,] { { "Sales", null }, { true, true }, { "", "" }, { true, true } }))
                {
                    Assert.Equal(ErrorCode.Success, DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", values.Address, new Area(0, 1, 0, 1), path, "Range", null, 0, null, 0,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, 0, null, new Area(), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, 0, out _, out _, out _));
                    Assert.Equal(ErrorCode.Success, DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", body.Address, new Area(1, 1, 0, 1), path, "Header", null, 0, null, 0,
                        IntPtr.Zero, 1, options.Address, 1, 0, "Sales", new Area(3, 6, 0, 1), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, 0, out _, out _, out _));
                }
                using (var file = File.OpenRead(path))
                {
                    var book = new NPOI.HSSF.UserModel.HSSFWorkbook(file);
                    foreach (var name in new[] { "Range", "Header" })
                    {
                        var sheet = book.GetSheet(name);
                        Assert.Equal("Sales", sheet.GetRow(0).GetCell(0).StringCellValue);
                        Assert.Equal(1, sheet.NumMergedRegions);
                        Assert.Equal("A1:B1", sheet.GetMergedRegion(0).FormatAsString());
                    }
                }
            }, null, ".xls");
        }

        // A sheet goes to a new .xlsx under its new name, its first row as footer (moved below the used rows).
        [Fact]
        public void SheetExportedWithItsFirstRowAsFooter()
        {
            Export(new object[,] { { "Region", "Ratio" }, { "North", 0.5 }, { "South", 2.0 } }, sheet => { }, (handle, package, path) =>
            {
                using (var names = Array(new object[,] { { "Sales", "Report", true, false, 1.0, 0.0 } }))
                using (var used = Array(new object[,] { { 3.0, 2.0 } }))
                using (var blanks = new ExpressionValue())
                {
                    var code = DataFunctions.ExportSheets(IntPtr.Zero, handle, names.Address, ExportWorkbookType.Values, package, path, handle, new int[10], 1, used.Address,
                        blanks.Address, "", "", "Report", out _, out _, out int status);
                    Assert.Equal(ErrorCode.Success, code);
                    Assert.Equal(0, status);
                }
            }, written =>
            {
                var report = written.Workbook.Worksheets["Report"];
                Assert.Equal(new object[] { "North", 0.5, "South", 2.0, "Region", "Ratio" }, new[] { report.Cells[1, 1].Value, report.Cells[1, 2].Value,
                    report.Cells[2, 1].Value, report.Cells[2, 2].Value, report.Cells[3, 1].Value, report.Cells[3, 2].Value });
            });
        }

        // A region of a sheet export whose number format is copied from its second row gives that format to
        // every row below its first.
        [Fact]
        public void SecondRowNumberFormatReachesEveryRowBelowTheFirst()
        {
            Load();
            using (var package = new ExcelPackage())
            using (var values = Array(new object[,] { { "Amount" }, { 1.5 }, { 2.5 }, { 3.5 } }))
            {
                var sheet = package.Workbook.Worksheets.Add("Report");
                sheet.Cells[2, 1].Style.Numberformat.Format = "0.00";
                var region = new ExportRegion("Report", "", "", new Area(0, 3, 0, 0), 0, 0, FormulaConversionType.Value, values.Address, 0, CopyFormatType.SecondRow);
                typeof(ExportSheetsImpl).GetMethod("ProcessRanges", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(FormatterServices.GetUninitializedObject(typeof(ExportSheetsImpl)), new object[] { sheet, new[] { region } });
                Assert.Equal(new[] { "General", "0.00", "0.00", "0.00" }, Enumerable.Range(1, 4).Select(r => sheet.Cells[r, 1].Style.Numberformat.Format));
            }
        }
    }
}
