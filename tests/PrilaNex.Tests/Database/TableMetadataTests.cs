using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class TableMetadataTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public TableMetadataTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void MetadataOfMixedCaseTableReadsBack()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                db.SaveTableMetadataAsync("sk", "Drafts", "Saved runs", new[] { new TableColumnInfo { Name = "Name", DisplayName = "Draft name" } }).Wait();

                var info = db.GetTableViewInfo("sk", "Drafts", null, null).Result;
                Assert.Equal("Saved runs", info.Description);
                var id = System.Array.Find(info.BaseColumns, c => c.Name == "Id");
                Assert.True(id.IsKey);
                Assert.Equal("Draft name", System.Array.Find(info.BaseColumns, c => c.Name == "Name").DisplayName);
            }
        }
    }
}
