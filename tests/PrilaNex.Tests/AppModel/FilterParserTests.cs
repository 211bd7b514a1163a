using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.AppModel
{
    public class FilterParserTests
    {
        class Calc : ICalculator
        {
            public string AddParameter(string parameterName, string columnUniqueName) => "@" + parameterName + "_" + columnUniqueName;
        }

        static FilterExp Condition(string op, string right) => FilterExp.Deserialize(JObject.Parse(
            "{\"T\":\"condition\",\"Op\":\"" + op + "\",\"L\":{\"T\":\"identifier\",\"V\":\"Amount\"}" + (right == null ? "" : ",\"R\":" + right) + "}"));

        [Theory]
        [InlineData("<", "{\"T\":\"number\",\"V\":5}", "\"Amount\" < 5", 3.0, true)]
        [InlineData("<=", "{\"T\":\"number\",\"V\":3}", "\"Amount\" <= 3", 3.0, true)]
        [InlineData(">", "{\"T\":\"number\",\"V\":3}", "\"Amount\" > 3", 3.0, false)]
        [InlineData(">=", "{\"T\":\"number\",\"V\":3}", "\"Amount\" >= 3", 3.0, true)]
        [InlineData("=", "{\"T\":\"text\",\"V\":\"it's\"}", "\"Amount\" = 'it''s'", "it's", true)]
        [InlineData("<>", "{\"T\":\"number\",\"V\":3}", "\"Amount\" <> 3", 4.0, true)]
        [InlineData("IS NULL", null, "\"Amount\" is null", null, true)]
        [InlineData("IS NOT NULL", null, "\"Amount\" is not null", null, false)]
        public void ParsesEachOperator(string op, string right, string sql, object value, bool passes)
        {
            var filter = Condition(op, right);
            Assert.Equal(sql, filter.ToSql(new Calc()));
            var errors = new ErrorList();
            Assert.Equal(passes, filter.FilterRow(new Dictionary<string, int> { ["Amount"] = 0 }, new[] { value }, errors));
            Assert.Empty(errors);
        }

        [Fact]
        public void CombinesConditionsAndBindsParameters()
        {
            var filter = FilterExp.Deserialize(JObject.Parse(@"{""T"":""and"",""V"":[
                {""T"":""not"",""V"":{""T"":""condition"",""Op"":""="",""L"":{""T"":""identifier"",""V"":""Name""},""R"":{""T"":""text"",""V"":""x""}}},
                {""T"":""condition"",""Op"":"">"",""L"":{""T"":""identifier"",""V"":""Amount""},""P"":""min""}]}"));
            Assert.Equal("(not (\"Name\" = 'x') and \"Amount\" > @min_Amount)", filter.ToSql(new Calc()));
            var ids = new List<string>();
            filter.GetIdentifiers(ids);
            Assert.Equal(new[] { "Name", "Amount" }, ids);
            // A column the rows lack is reported, and an unknown operator is refused.
            var errors = new ErrorList();
            Assert.False(Condition("=", "{\"T\":\"number\",\"V\":1}").FilterRow(new Dictionary<string, int>(), new object[0], errors));
            Assert.Single(errors);
            Assert.Throws<ArgumentException>(() => Condition("LIKE", "{\"T\":\"text\",\"V\":\"x\"}"));
        }

        [Fact]
        public void NumbersAreWrittenWithAPointUnderAGermanCulture()
        {
            var held = CultureInfo.CurrentCulture;
            // German writes 1.5 as "1,5", which SQL reads as two values.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal("\"Amount\" < 1.5", Condition("<", "{\"T\":\"number\",\"V\":1.5}").ToSql(new Calc()));
            }
            finally
            {
                CultureInfo.CurrentCulture = held;
            }
        }
    }
}
