using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.net;
using PrilaNex.Tests.Database;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // PivotCalculator on PostgreSQL: an analysis with aggregates but no row or column fields
    // gives one row holding the aggregates over the whole table.
    public class PivotCalculatorTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public PivotCalculatorTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public async Task AggregateWithoutCategoriesTotalsTheTable()
        {
            using (var conn = fresh.Open())
            {
                using (var cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "create table \"Sales\" (\"Amount\" integer); insert into \"Sales\" values (10), (20), (35)";
                    cmd.ExecuteNonQuery();
                }
                var source = new TableViewInfo
                {
                    Schema = "public",
                    Table = "Sales",
                    DatabaseType = "PostgreSQL",
                    BaseColumns = new[] { new TableColumnInfo { Name = "Amount", UniqueName = "Amount", DisplayName = "Amount", Usage = TableColumnType.Integer } },
                    ComputedColumns = new ComputedColumnInfo[0],
                    LinkedTables = new AnalysisLinkedDataSource[0]
                };
                var definition = JsonConvert.DeserializeObject<TableDefinition>(
                    "{\"Rows\":[],\"Columns\":[],\"Aggregates\":[{\"Function\":\"Sum\",\"Exp\":\"Amount\"}]}");

                var result = await PivotCalculator.CalculateAsync(source, definition, new Dictionary<string, string>(), conn);

                Assert.Equal(new[] { "Sum(Amount)" }, result.ColumnNames);
                Assert.Equal(65L, Assert.Single(result.Values)[0]);
            }
        }
    }
}
