using System;
using System.IO;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExportToHtml.SK: sk:Replace tags of an HTML template take the static values named by their
    // tag, and the page is written to the file.
    [Collection("NativeEngine")]
    public class DataFunctionsExportTests
    {
        [Fact]
        public void StaticValuesReplaceTheirTagsInTheFileWritten()
        {
            Load();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".html");
            const string template = "<html><body><h1><sk:Replace tag=\"title\"></sk:Replace></h1>" +
                                    "<p class=\"x\"><sk:Replace tag=\"total\" format=\"{0:N2}\"></sk:Replace></p></body></html>";
            try
            {
                using (var repeatTags = new ExpressionValue())
                using (var values = new ExpressionValue())
                using (var statics = Array(new object[,] { { "title", "total" }, { "Q1 <sales>", 1234.5 } }))
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.ExportToHtml(IntPtr.Zero, template, 1, path, repeatTags.Address, values.Address, statics.Address, result.Address);
                    Assert.Equal(ErrorCode.Success, code);
                    var html = File.ReadAllText(path);
                    Assert.Contains("<h1>Q1 &lt;sales&gt;</h1>", html);
                    Assert.Contains("<p class=\"x\">1,234.50</p>", html);
                    Assert.DoesNotContain("sk:replace", html, StringComparison.OrdinalIgnoreCase);
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
