using System;
using System.IO;
using OfficeOpenXml;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromExcel.SK: a region of a named sheet read from an .xlsx (Open XML reader) and from an
    // .xls (the POI reader, on NPOI), the same cells either way.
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

        static object[,] Read(string path)
        {
            using (var sheetName = new ExpressionValue())
            using (var options = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                sheetName.SetScalarValue("Data");
                var code = DataFunctions.GetDataFromExcel(IntPtr.Zero, path, null, sheetName.Address, 1, 0, new Area(0, 2, 0, 1), result.Address, options.Address,
                    0, 0, 0, 1, 0, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, status);
                return Cells(result);
            }
        }
    }
}
