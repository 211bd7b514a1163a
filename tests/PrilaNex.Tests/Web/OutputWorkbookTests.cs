using System;
using System.IO;
using OfficeOpenXml;
using PrilaNex.AppModel;
using PrilaNex.Web;
using PrilaNex.Web.Controllers;
using Xunit;

namespace PrilaNex.Tests.Web
{
    // The workbook api/activities/outputdata/download gives for a run's output (ProcessWorkbook):
    // the output's error texts land in the .xlsx as error cells.
    public class OutputWorkbookTests
    {
        [Fact]
        public void ErrorTextsOfTheOutputAreErrorCells()
        {
            ControllerBase.ContentRootPath = AppDomain.CurrentDomain.BaseDirectory;
            var controller = new ActivitiesController(null, null, null, null, null, null, null, null, null, null);
            var values = new ActivityOutputValue { Raw = new object[,] { { "Item", "Ratio" }, { "pen", "#DIV/0!" }, { "ink", 0.5 } } };
            var info = new ActivityOutputInfo { Name = "Ratios", HeaderRows = 1, RangeType = RangeType.RangeWithColumnHeaders, CellUsages = new[] { CellValueUsage.Text, CellValueUsage.Number } };
            var path = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", controller.ProcessWorkbook(values, info, new[] { 0, 1 }));
            try
            {
                using (var package = new ExcelPackage(new FileInfo(path)))
                {
                    var sheet = package.Workbook.Worksheets["Sheet1"];
                    Assert.Equal(eErrorType.Div0, Assert.IsType<ExcelErrorValue>(sheet.Cells[2, 2].Value).Type);
                    Assert.Equal(0.5, sheet.Cells[3, 2].Value);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void WithNoRowFilterEveryRowIsExported()
        {
            ControllerBase.ContentRootPath = AppDomain.CurrentDomain.BaseDirectory;
            var controller = new ActivitiesController(null, null, null, null, null, null, null, null, null, null);
            var values = new ActivityOutputValue { Raw = new object[,] { { "Item", "Count" }, { "pen", 3.0 }, { "ink", 5.0 } } };
            var info = new ActivityOutputInfo { Name = "Counts", HeaderRows = 1, RangeType = RangeType.RangeWithColumnHeaders, CellUsages = new[] { CellValueUsage.Text, CellValueUsage.Number } };
            var path = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", controller.ProcessWorkbook(values, info, null));
            try
            {
                using (var package = new ExcelPackage(new FileInfo(path)))
                {
                    var sheet = package.Workbook.Worksheets["Sheet1"];
                    Assert.Equal("Item", sheet.Cells[1, 1].Value);
                    Assert.Equal("ink", sheet.Cells[3, 1].Value);
                    Assert.Equal(5.0, sheet.Cells[3, 2].Value);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
