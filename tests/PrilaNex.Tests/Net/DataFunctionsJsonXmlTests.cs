using System;
using System.IO;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromJson.SK and DataFromXml.SK: a root path picks the rows, column paths pick the cells.
    [Collection("NativeEngine")]
    public class DataFunctionsJsonXmlTests
    {
        [Fact]
        public void JsonRowsUnderTheRootPathGiveOneRowEach()
        {
            Load();
            var json = "{\"orders\":[{\"id\":1,\"item\":\"pen\"},{\"id\":2,\"item\":\"ink\"}]}";
            using (var headers = Array(new object[,] { { "id", "item" } }))
            using (var result = new ExpressionValue())
            {
                var code = DataFunctions.QueryJsonFile(IntPtr.Zero, json, out int isFile, "$.orders", headers.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, status);
                Assert.Equal(0, isFile);
                var cells = Cells(result);
                Assert.Equal(2, cells.GetLength(0));
                Assert.Equal(1.0, cells[0, 0]);
                Assert.Equal("ink", cells[1, 1]);
            }
        }

        [Fact]
        public void XmlFileRowsAndAMissingFile()
        {
            Load();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            File.WriteAllText(path, "<books><book><title>Emma</title><year>1815</year></book><book><title>Ulysses</title><year>1922</year></book></books>");
            try
            {
                using (var headers = Array(new object[,] { { "title", "year" } }))
                using (var result = new ExpressionValue())
                {
                    var uri = path;
                    DataFunctions.QueryXmlFile(IntPtr.Zero, uri, out int isFile, "/books/book", headers.Address, 1, IntPtr.Zero, result.Address, out _, out _, out int status);
                    Assert.Equal(0, status);
                    Assert.Equal(1, isFile);
                    var cells = Cells(result);
                    Assert.Equal("Ulysses", cells[1, 0]);

                    DataFunctions.QueryXmlFile(IntPtr.Zero, uri + ".missing", out _, "/books/book", headers.Address, 1, IntPtr.Zero, result.Address, out _, out _, out status);
                    Assert.Equal(-24002, status);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
