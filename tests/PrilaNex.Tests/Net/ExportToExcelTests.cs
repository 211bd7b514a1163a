using System;
using System.IO;
using Microsoft.Office.Interop.Excel;
using OfficeOpenXml;
using PrilaNex.Engine;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExportToExcel.SK as the engine calls it in Excel: the range's values go to a sheet of an .xlsx,
    // formatted as the host's cells of the range are (from the package of the host's workbook the
    // engine gives the export).
    [Collection("NativeEngine")]
    public class ExportToExcelTests
    {
        [Fact]
        public void ARangeExportedToXlsxKeepsItsValuesAndTheFormatsOfItsCells()
        {
            Load();
            Microsoft.Office.Interop.Excel.Workbook book = new Application().Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            sheet.Name = "Sales";
            sheet.Cells[1, 1].Value2 = "Region";
            sheet.Cells[1, 2].Value2 = "Amount";
            sheet.Cells[2, 1].Value2 = "North";
            sheet.Cells[2, 2].Value2 = 1250.5;
            sheet.Cells[1, 2].Font.Bold = true;
            sheet.Cells[2, 1].Interior.Color = 0x00FFFF;
            sheet.Cells[2, 2].NumberFormat = "#,##0.00";
            IntPtr handle = EngineExport.Book(book);
            IntPtr package = EngineExport.Package(handle);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
            {
                using (var values = Array(new object[,] { { "Region", "Amount" }, { "North", 1300.25 } }))
                {
                    var code = DataFunctions.ExportRangeToExcel(IntPtr.Zero, package, "Sales", values.Address, new Area(0, 1, 0, 1), path, "Totals", null, (int)Sk2BoolValues.True, null, 0,
                        IntPtr.Zero, 0, IntPtr.Zero, 0, 0, null, new Area(), IntPtr.Zero, IntPtr.Zero, handle, IntPtr.Zero, IntPtr.Zero, (int)Sk2BoolValues.False, out _, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                }
                using (var written = new ExcelPackage(new FileInfo(path)))
                {
                    var totals = written.Workbook.Worksheets["Totals"];
                    Assert.Equal(new object[] { "Region", "Amount", "North", 1300.25 }, new[] { totals.Cells[1, 1].Value, totals.Cells[1, 2].Value, totals.Cells[2, 1].Value, totals.Cells[2, 2].Value });
                    Assert.True(totals.Cells[1, 2].Style.Font.Bold);
                    Assert.Equal("FFFFFF00", totals.Cells[2, 1].Style.Fill.BackgroundColor.Rgb);
                    Assert.Equal("#,##0.00", totals.Cells[2, 2].Style.Numberformat.Format);
                }
            }
            finally
            {
                NativeEngine.Call("DataFunctions_CloseExcelPackage", package);
                EngineExport.Free(handle);
                File.Delete(path);
            }
        }
    }
}
