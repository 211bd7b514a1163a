using System.Linq;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // ReferenceHelpers: the formula editors find the cell references of a formula, with the sheet
    // each one names (a quoted name may hold quotes), and skip text inside string literals.
    public class EngineReferenceTests
    {
        [Fact]
        public void ReferencesOfAFormulaAreFoundWithTheirSheetOutsideStringLiterals()
        {
            string formula = "=SUM('My ''Sheet'!$A$1:B2,\"C3\",D4)";
            var refs = ReferenceHelpers.GetValidRefs(formula)
                .Select(m => new ReferenceHelpers.ReferenceMatch(formula, m, "Main")).ToList();

            Assert.Equal(2, refs.Count);
            Assert.Equal("My 'Sheet", refs[0].Range.SheetName);
            Assert.Equal(formula.IndexOf("'My"), refs[0].Index);
            Assert.Equal("'My ''Sheet'!$A$1:B2".Length, refs[0].Length);
            Assert.True(refs[0].Range.Start.RowAbs && refs[0].Range.Start.ColAbs);
            Assert.Equal(2, refs[0].Range.End.Row);
            Assert.Equal(2, refs[0].Range.End.Col);
            Assert.Equal("Main", refs[1].Range.SheetName);
            Assert.Equal(4, refs[1].Range.Start.Row);
            Assert.Equal(4, refs[1].Range.Start.Col);
        }
    }
}
