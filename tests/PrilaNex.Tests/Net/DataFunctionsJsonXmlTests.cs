using System;
using System.IO;
using System.Linq;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromJson.SK and DataFromXml.SK: a root path picks the rows, column paths pick the cells.
    // DataFromEmail.SK: a row for each mail file, with the details asked for.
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

        // A date string is text in inline JSON as it is in a file: left as written, whatever the culture.
        [Fact]
        public void InlineJsonKeepsADateStringAsWritten()
        {
            Load();
            using (var headers = Array(new object[,] { { "d" } }))
            using (var result = new ExpressionValue())
            {
                DataFunctions.QueryJsonFile(IntPtr.Zero, "[{\"d\":\"2020-01-02T00:00:00\"}]", out _, "$[*]", headers.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(0, status);
                Assert.Equal("2020-01-02T00:00:00", Cells(result)[0, 0]);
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

        // A root path ending in text() gives a row for each text node, its text the one cell.
        [Fact]
        public void XmlRootPathOfTextNodesGivesTheirTexts()
        {
            Load();
            using (var result = new ExpressionValue())
            {
                var code = DataFunctions.QueryXmlFile(IntPtr.Zero, "<rows><row>a &amp; b</row><row>c</row></rows>", out _, "/rows/row/text()", IntPtr.Zero, 0, IntPtr.Zero, result.Address, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, status);
                var cells = Cells(result);
                Assert.Equal(new object[] { "a & b", "c" }, new[] { cells[0, 0], cells[1, 0] });
                Assert.Equal(1, cells.GetLength(1));
            }
        }

        // Without column paths each child of a row is a column: two text nodes of the same value are two columns.
        [Fact]
        public void XmlRowWithEqualTextSiblingsGivesAColumnForEach()
        {
            Load();
            using (var result = new ExpressionValue())
            {
                var code = DataFunctions.QueryXmlFile(IntPtr.Zero, "<rows><row>x<b>y</b>x</row></rows>", out _, "/rows/row", IntPtr.Zero, 0, IntPtr.Zero, result.Address, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, status);
                var cells = Cells(result);
                Assert.Equal(new[] { "b=y", "text()[1]=x", "text()[2]=x" }, Enumerable.Range(0, cells.GetLength(1)).Select(c => cells[0, c] + "=" + cells[1, c]).OrderBy(c => c));
            }
        }

        // Each mail's text body goes to a file of its own.
        [Fact]
        public void EachMailGivesItsOwnTextBodyFile()
        {
            Load();
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                foreach (var name in new[] { "first", "second" })
                    File.WriteAllText(Path.Combine(folder, name + ".eml"), $"From: a@example.com\r\nTo: b@example.com\r\nSubject: {name}\r\nContent-Type: text/plain\r\n\r\nThe {name} body.\r\n");
                using (var files = Array(new object[,] { { Path.Combine(folder, "first.eml") }, { Path.Combine(folder, "second.eml") } }))
                using (var details = Array(new object[,] { { "TextBody" } }))
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.GetDataFromEmail(IntPtr.Zero, files.Address, details.Address, result.Address, out int status, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                    Assert.Equal(0, status);
                    var cells = Cells(result);
                    Assert.Equal(new[] { "The first body.", "The second body." }, new[] { cells[0, 0], cells[1, 0] }.Select(f => File.ReadAllText((string)f).TrimEnd()));
                    foreach (var body in cells)
                        Directory.Delete(Path.GetDirectoryName((string)body), true);
                }
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
