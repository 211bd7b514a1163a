using System;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.Engine;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // CalculationHelper.PopulateNames / PopulateSheetNames / PopulateTables: when the engine loads a
    // workbook, the add-in hands it Excel's defined names, the workbook's to the workbook and each
    // sheet's, by its bare name, to that sheet, and the tables that have data rows.
    [Collection("NativeEngine")]
    public class PopulateNamesTests
    {
        [Fact]
        public void WorkbookNamesGoToTheWorkbookAndSheetNamesToTheirSheetByTheirBareName()
        {
            NativeEngine.Load();
            var app = new Application();
            ExcelApplication.Current = app;
            ExcelDnaUtil.Application = app;
            Microsoft.Office.Interop.Excel.Workbook book = app.Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            sheet.Name = "My Sheet";
            book.Names.Add("Rate", "='My Sheet'!$B$2");
            sheet.Names.Add("Local", "='My Sheet'!$C$3");
            var bookHandle = new IntPtr(0x1000);
            var sheetHandle = new IntPtr(0x2000);

            Assert.Equal(ErrorCode.Success, NativeEngine.Call("CalculationHelper_PopulateNames", bookHandle));
            Assert.Equal(ErrorCode.Success, NativeEngine.Call("CalculationHelper_PopulateSheetNames", "My Sheet", sheetHandle));

            var given = EngineState.NamedVariables.Where(v => v.Item1 == bookHandle || v.Item1 == sheetHandle).ToList();
            Assert.Equal(new[] { Tuple.Create(bookHandle, "Rate", "='My Sheet'!$B$2"), Tuple.Create(sheetHandle, "Local", "='My Sheet'!$C$3") }, given);
        }

        [Fact]
        public void ATableWithNoDataRowsIsPassedOver()
        {
            NativeEngine.Load();
            var app = new Application();
            ExcelApplication.Current = app;
            ExcelDnaUtil.Application = app;
            Microsoft.Office.Interop.Excel.Workbook book = app.Workbooks.Add();
            Worksheet sheet = book.ActiveSheet;
            // A table of a header row only has no DataBodyRange.
            sheet.ListObjects.Add(new ListObject { Name = "Orders" });

            Assert.Equal(ErrorCode.Success, NativeEngine.Call("CalculationHelper_PopulateTables", new IntPtr(0x3000)));
        }
    }
}
