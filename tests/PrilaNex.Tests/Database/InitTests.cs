using System;
using System.Linq;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class InitTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public InitTests(FreshDatabase fresh) { this.fresh = fresh; }

        const string Snapshot = @"select string_agg(table_name || '.' || column_name, ',' order by table_name, column_name) from information_schema.columns where table_schema = 'sk'";

        [Fact]
        public void InitCreatesSchemaThenLeavesItUnchanged()
        {
            using (var conn = fresh.Open())
            {
                var db = new DbContext(conn, new BlobStorageProvidersConfig());
                // An empty database is not set up without an upgrade mode.
                Assert.Throws<DbContextException>(() => db.Init(new Version(1, 0)));

                db.Init(new Version(1, 0), ModuleInitMode.AllowedUpgrade, "Test");
                var before = conn.Connection.QuerySingle<string>(Snapshot);
                var versions = conn.Connection.Query<int>(@"select ""Version"" from sk.""SchemaVersions""").ToList();
                Assert.Contains("Roles.IsActive", before);
                Assert.Contains("FileEntries.Content", before);
                Assert.Equal(new[] { "sk.Admin", "sk.SecurityAdmin" }, conn.Connection.Query<string>(@"select ""Name""::text from sk.""Roles"" order by 1"));
                Assert.Equal("Test", db.Environment);

                db.Init(new Version(1, 0), ModuleInitMode.None, "Other");
                Assert.Equal(before, conn.Connection.QuerySingle<string>(Snapshot));
                Assert.Equal(versions, conn.Connection.Query<int>(@"select ""Version"" from sk.""SchemaVersions""").ToList());
                Assert.Equal("Test", db.Environment);
            }
        }
    }
}
