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
    // ExportSheets.SK as the engine calls it in Excel: a sheet goes to a new .xlsx under its new name,
    // its first row as footer (moved below the used rows).
    [Collection("NativeEngine")]
    public class ExportSheetsTests
    {
        [Fact]
        public void SheetExportedWithItsFirstRowAsFooter()
        {
            Load();
            Microsoft.Office.Interop.Excel.Workbook book = new Application().Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            sheet.Name = "Sales";
            sheet.Cells[1, 1].Value2 = "Region";
            sheet.Cells[1, 2].Value2 = "Ratio";
            sheet.Cells[2, 1].Value2 = "North";
            sheet.Cells[2, 2].Value2 = 0.5;
            sheet.Cells[3, 1].Value2 = "South";
            sheet.Cells[3, 2].Value2 = 2.0;
            IntPtr handle = EngineExport.Book(book);
            IntPtr package = EngineExport.Package(handle);
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            try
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
                using (var written = new ExcelPackage(new FileInfo(path)))
                {
                    var report = written.Workbook.Worksheets["Report"];
                    Assert.Equal(new object[] { "North", 0.5, "South", 2.0, "Region", "Ratio" }, new[] { report.Cells[1, 1].Value, report.Cells[1, 2].Value,
                        report.Cells[2, 1].Value, report.Cells[2, 2].Value, report.Cells[3, 1].Value, report.Cells[3, 2].Value });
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
