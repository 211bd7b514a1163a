using System;
using System.Linq;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class SchemaRevisionTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public SchemaRevisionTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void OlderIsUpgradedAndNewerTakenBackOnlyWhenAllowed()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var c = conn.Connection;
                int latest = c.QuerySingle<int>(@"select max(""Version"") from sk.""SchemaVersions""");

                // An older database: the latest revision taken back by its own stored script.
                c.Execute(c.QuerySingle<string>(@"select ""Script"" from sk.""DowngradeScripts"" where ""Version"" = @latest", new { latest }));
                c.Execute(@"delete from sk.""SchemaVersions"" where ""Version"" = @latest", new { latest });
                Assert.Throws<DbContextException>(() => db.Init(new Version(1, 0)));
                db.Init(new Version(1, 0), ModuleInitMode.AllowedUpgrade);
                Assert.Equal(latest, c.QuerySingle<int>(@"select max(""Version"") from sk.""SchemaVersions"""));
                Assert.Equal(0, c.QuerySingle<int>(@"select count(*) from sk.""Workflows"""));

                // A newer database: its downgrade script runs only when downgrades are allowed.
                c.Execute(@"insert into sk.""SchemaVersions"" values (@v, 0); insert into sk.""DowngradeScripts"" values (@v, 1, 'create table sk.""Marker"" (x int)')", new { v = latest + 1 });
                Assert.Throws<DbContextException>(() => db.Init(new Version(1, 0), ModuleInitMode.AllowedUpgrade));
                db.Init(new Version(1, 0), ModuleInitMode.AllowedDowngrade);
                Assert.Equal(latest, c.QuerySingle<int>(@"select max(""Version"") from sk.""SchemaVersions"""));
                Assert.Equal(0, c.QuerySingle<int>(@"select count(*) from sk.""Marker"""));
                Assert.Equal(0, c.QuerySingle<int>(@"select count(*) from sk.""DowngradeScripts"" where ""Version"" > @latest", new { latest }));
            }
        }
    }
}
