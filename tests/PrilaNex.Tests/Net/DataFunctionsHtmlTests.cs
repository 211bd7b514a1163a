using System;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // DataFromHtml.SK: a jQuery-style selector picks tables of the page (CsQuery's calls).
    [Collection("NativeEngine")]
    public class DataFunctionsHtmlTests
    {
        const string Page = "<html><body><table id='a'><tr><th>k</th><th>v</th></tr><tr><td>x</td><td>1</td></tr></table>" +
                            "<div><table><tr><td>other</td></tr></table></div></body></html>";

        [Fact]
        public void SelectorPicksTheTableAndItsCells()
        {
            Load();
            using (var patterns = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                var code = DataFunctions.QueryHtmlFile(IntPtr.Zero, Page, out int isFile, 0, "$('#a')", patterns.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(ErrorCode.Success, code);
                Assert.Equal(0, isFile);
                Assert.Equal(0, status);
                var cells = Cells(result);
                Assert.Equal("k", cells[0, 0]);
                Assert.Equal("1", cells[1, 1]);
            }
        }

        [Fact]
        public void JQueryRootPicksTheTableAsDollarDoes()
        {
            Load();
            using (var patterns = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                DataFunctions.QueryHtmlFile(IntPtr.Zero, Page, out _, 0, "jQuery('#a')", patterns.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(0, status);
                Assert.Equal("1", Cells(result)[1, 1]);
            }
        }

        [Fact]
        public void SelectorWithoutTablesGivesNaAndItsStatus()
        {
            Load();
            using (var patterns = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                DataFunctions.QueryHtmlFile(IntPtr.Zero, Page, out _, 0, "$('div').find('span')", patterns.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(-112005, status);
                Assert.Equal(ErrorType.NA, ErrorTypeMethods.ToErrorType(Cells(result)[0, 0]));
            }
        }

        [Fact]
        public void MissingFileGivesItsStatus()
        {
            Load();
            using (var patterns = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                var missing = System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid() + ".html");
                DataFunctions.QueryHtmlFile(IntPtr.Zero, missing, out int isFile, 0, "$('table')", patterns.Address, 1, result.Address, out _, out _, out int status);
                Assert.Equal(1, isFile);
                Assert.Equal(-112004, status);
            }
        }
    }
}
