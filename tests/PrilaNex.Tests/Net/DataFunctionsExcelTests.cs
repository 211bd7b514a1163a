using System;
using System.IO;
using OfficeOpenXml;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromExcel.SK: a region of a named sheet read from an .xlsx (Open XML reader), from an .xls
    // (the POI reader, on NPOI) and from a SpreadsheetML .xml, the same cells either way.
    [Collection("NativeEngine")]
    public class DataFunctionsExcelTests
    {
        static readonly object[,] Sheet = { { "name", "qty" }, { "pen", 2.0 }, { "ink", 3.5 } };

        [Fact]
        public void XlsxAndXlsGiveTheRegionsCells()
        {
            Load();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var xlsx = Path.Combine(folder, "book.xlsx");
                using (var package = new ExcelPackage(new FileInfo(xlsx)))
                {
                    var sheet = package.Workbook.Worksheets.Add("Data");
                    for (int r = 0; r < 3; r++)
                        for (int c = 0; c < 2; c++)
                            sheet.Cells[r + 1, c + 1].Value = Sheet[r, c];
                    package.Save();
                }
                var xls = Path.Combine(folder, "book.xls");
                var book = new NPOI.HSSF.UserModel.HSSFWorkbook();
                var xsheet = book.CreateSheet("Data");
                for (int r = 0; r < 3; r++)
                {
                    var row = xsheet.CreateRow(r);
                    for (int c = 0; c < 2; c++)
                    {
                        if (Sheet[r, c] is string s) row.CreateCell(c).SetCellValue(s);
                        else row.CreateCell(c).SetCellValue((double)Sheet[r, c]);
                    }
                }
                using (var file = File.Create(xls))
                    book.Write(file);

                Assert.Equal(Sheet, Read(xlsx));
                Assert.Equal(Sheet, Read(xls));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AnEmptyRowOfSpreadsheetMlStillCountsForTheRowsAfterIt()
        {
            Load();
            var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            // Excel writes an empty row of custom height as a Row with no cells.
            File.WriteAllText(xml, "<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">" +
                "<Worksheet ss:Name=\"Data\"><Table>" +
                "<Row><Cell><Data ss:Type=\"String\">name</Data></Cell><Cell><Data ss:Type=\"String\">qty</Data></Cell></Row>" +
                "<Row ss:Height=\"30\"/>" +
                "<Row><Cell><Data ss:Type=\"String\">pen</Data></Cell><Cell><Data ss:Type=\"Number\">2</Data></Cell></Row>" +
                "<Row><Cell><Data ss:Type=\"String\">ink</Data></Cell><Cell><Data ss:Type=\"Number\">3.5</Data></Cell></Row>" +
                "</Table></Worksheet></Workbook>");
            try
            {
                Assert.Equal(new object[,] { { "pen", 2.0 }, { "ink", 3.5 } }, Read(xml, new Area(2, 3, 0, 1)));
            }
            finally
            {
                File.Delete(xml);
            }
        }

        [Fact]
        public void ADateCellOfSpreadsheetMlGivesItsDate()
        {
            Load();
            var xml = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            File.WriteAllText(xml, "<?xml version=\"1.0\"?><Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">" +
                "<Worksheet ss:Name=\"Data\"><Table>" +
                "<Row><Cell><Data ss:Type=\"String\">name</Data></Cell><Cell><Data ss:Type=\"String\">due</Data></Cell></Row>" +
                "<Row><Cell><Data ss:Type=\"String\">pen</Data></Cell><Cell><Data ss:Type=\"DateTime\">2024-03-15T00:00:00.000</Data></Cell></Row>" +
                "</Table></Worksheet></Workbook>");
            try
            {
                Assert.Equal(new object[,] { { "pen", new DateTime(2024, 3, 15).ToOADate() } }, Read(xml, new Area(1, 1, 0, 1)));
            }
            finally
            {
                File.Delete(xml);
            }
        }

        static object[,] Read(string path) => Read(path, new Area(0, 2, 0, 1));

        static object[,] Read(string path, Area region)
        {
            using (var sheetName = new ExpressionValue())
            using (var options = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                sheetName.SetScalarValue("Data");
                var code = DataFunctions.GetDataFromExcel(IntPtr.Zero, path, null, sheetName.Address, 1, 0, region, result.Address, options.Address,
                    0, 0, 0, 1, 0, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, status);
                return Cells(result);
            }
        }
    }
}
