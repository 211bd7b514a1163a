using Dapper;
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

        // Ordinary PostgreSQL comments, not the JSON the metadata is kept in, hold no metadata; saving replaces them.
        [Fact]
        public void PlainTextCommentsReadAsNoMetadata()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                conn.Connection.Execute("create table public.customers (id int primary key, name text); comment on table public.customers is 'customer master'; comment on column public.customers.name is 'full name';");

                var info = db.GetTableViewInfo("public", "customers", null, null).Result;
                Assert.Null(info.Description);
                Assert.Null(System.Array.Find(info.BaseColumns, c => c.Name == "name").DisplayName);

                db.SaveTableMetadataAsync("public", "customers", "Customers", new[] { new TableColumnInfo { Name = "name", DisplayName = "Name" } }).Wait();
                info = db.GetTableViewInfo("public", "customers", null, null).Result;
                Assert.Equal("Customers", info.Description);
                Assert.Equal("Name", System.Array.Find(info.BaseColumns, c => c.Name == "name").DisplayName);
            }
        }
    }
}
