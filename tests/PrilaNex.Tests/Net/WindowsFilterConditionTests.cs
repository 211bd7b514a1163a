using System.Linq;
using PrilaNex.net;
using Xunit;
using FormulaPattern = PrilaNex.net.FunctionContextBase.FormulaPattern;
using OperatorFunction = PrilaNex.net.FilterUIContext.OperatorFunction;

namespace PrilaNex.Tests.Net
{
    /// <summary>
    /// The filter window's conditions, run without a window: the condition formula its view model
    /// writes for a column and a value, and the pattern that reads such a formula back into the
    /// column's range and the value.
    /// </summary>
    public class WindowsFilterConditionTests
    {
        [Fact]
        public void ConditionFormulaIsWrittenAndReadBackIntoColumnAndValue()
        {
            OperatorFunction contains = OperatorFunction.Functions.Single(f => f.Value == "Contains");
            string formula = contains.ToFormula("$C$2", "\"abc\"");
            Assert.Equal("ISNUMBER(SEARCH(\"abc\",$C$2))", formula);

            var pattern = new FormulaPattern("ISNUMBER(SEARCH(#,@))", "Contains");
            Assert.True(pattern.MatchFormula("Data", formula, out ReferenceHelpers.RangeReference range, out string value));
            Assert.Equal("\"abc\"", value);
            Assert.Equal("Data", range.SheetName);
            Assert.Equal(2, range.Start.Row);
            Assert.Equal(3, range.Start.Col);
            Assert.True(range.Start.RowAbs && range.Start.ColAbs);

            // Another condition's pattern does not read it.
            Assert.False(new FormulaPattern("NOT(ISNUMBER(SEARCH(#,@)))", "Does not contain")
                .MatchFormula("Data", formula, out range, out value));
        }

        [Fact]
        public void AllColumnConditionNamesTheSameRangeInEverySlot()
        {
            var allBlank = new FormulaPattern("COUNTBLANK(@)=COLUMNS(@)", "Are blank");
            Assert.True(allBlank.MatchFormula("Data", "COUNTBLANK(Data!$A$2:$D$2)=COLUMNS($A$2:$D$2)", out var range, out string rest));
            Assert.Equal("", rest);
            Assert.Equal("Data", range.SheetName);
            Assert.False(allBlank.MatchFormula("Data", "COUNTBLANK($A$2:$D$2)=COLUMNS($A$3:$D$3)", out range, out rest));
        }
    }
}
