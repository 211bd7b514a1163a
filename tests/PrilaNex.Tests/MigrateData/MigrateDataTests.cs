using System;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Dapper;
using MigrateData;
using Newtonsoft.Json;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using Xunit;

namespace PrilaNex.Tests.MigrateData
{
    /// <summary>
    /// The copy code path of MigrateData's operations on PostgreSQL: export to archive and import
    /// from archive (validation and Change table). Moving rows is SQL Server only (SqlBulkCopy, MERGE).
    /// </summary>
    public class MigrateDataTests : IDisposable
    {
        readonly string source = "prilanex_mig_src_" + Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly string target = "prilanex_mig_dst_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public MigrateDataTests()
        {
            using (var admin = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                admin.Open();
                admin.Execute($"CREATE DATABASE {source}; ");
                admin.Execute($"CREATE DATABASE {target}; ");
            }
            using (var conn = new NpgsqlConnection(TestDb.ConnectionStringFor(source)))
                conn.Execute("CREATE SCHEMA app; CREATE TABLE app.items (id int primary key, name varchar(40) not null, amount numeric(10,2)); INSERT INTO app.items VALUES (1, 'a', 1.5), (2, 'b', null);");
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            using (var admin = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                admin.Open();
                admin.Execute($"DROP DATABASE IF EXISTS {source}; ");
                admin.Execute($"DROP DATABASE IF EXISTS {target}; ");
            }
        }

        // The provider factory directly: Mono's DbProviderFactories has no Npgsql registration.
        static ScopedDbConnection Open(string database) => new ScopedDbConnection(NpgsqlFactory.Instance, TestDb.ConnectionStringFor(database), DatabaseType.PostgreSQL);

        static CopyTable Table(MigrationInfo info, string table) =>
            new CopyTable(info, new CopyInfo { SchemaName = "app", TableName = table, WhereClause = "", DeleteCriteria = "None", BatchColumns = new string[0] });

        [Fact]
        public void ExportToArchiveValidatesSourceTablesAndWritesConfig()
        {
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var src = Open(source))
            using (var dir = new TempDir())
            {
                var info = new MigrationInfo { Source = src, TargetDirectory = dir };
                Assert.Equal((false, ""), Table(info, "items").InitAndValidate());
                Assert.Equal((false, "The table does not exist in the source"), Table(info, "missing").InitAndValidate());
                // Rows are exported from SQL Server sources only.
                Assert.Equal(0, Table(info, "items").Copy().Item1);
                dir.Archive(zip, new XElement("Config", new XElement("Parameters"), new XElement("Tables", new XElement("Table", new XAttribute("schema", "app"), new XAttribute("name", "items")))));
            }
            using (var archive = ZipFile.OpenRead(zip))
            {
                var config = XElement.Load(archive.GetEntry("Data/config.xml").Open());
                Assert.Equal("items", (string)config.Element("Tables").Element("Table").Attribute("name"));
            }
            File.Delete(zip);
        }

        [Fact]
        public void BatchColumnsAreMatchedInAnyCase()
        {
            using (var src = Open(source))
            using (var dir = new TempDir())
            {
                var info = new MigrationInfo { Source = src, TargetDirectory = dir };
                var copy = new CopyTable(info, new CopyInfo { SchemaName = "app", TableName = "items", WhereClause = "", DeleteCriteria = "NotInSourceBatches", BatchColumns = new[] { "ID" } });
                Assert.Equal((false, ""), copy.InitAndValidate());
            }
        }

        [Fact]
        public void ParametersReadNumbersAndDatesInvariantlyUnderAGermanCulture()
        {
            var held = CultureInfo.CurrentCulture;
            // German writes 1.5 as 1,5: "1.5" parses as 15 there.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (var dst = Open(target))
                {
                    var info = new MigrationInfo { Target = dst };
                    info.AddParameter("@n", "Number", "1.5");
                    info.AddParameter("@d", "Date", "2-Jan-2024");
                    var parameters = info.Parameters;
                    Assert.Equal(1.5, parameters[0].Value);
                    Assert.Equal(new DateTime(2024, 1, 2), parameters[1].Value);
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = held;
            }
        }

        // The archive as an export writes it: Data/<schema>.<table>.def holds the source's definition.
        string WriteArchive()
        {
            var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            using (var src = Open(source))
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                var dialect = src.Dialect;
                var def = new TableDef
                {
                    Columns = src.Connection.Query<DbColumnInformation>(dialect.ColumnInformationQuery("'app'", "'items'")).ToList(),
                    Indexes = src.Connection.Query<DbIndexInformation>(dialect.IndexInformationQuery("'app'", "'items'", dialect.TRUE)).ToList(),
                };
                using (var writer = new StreamWriter(archive.CreateEntry("Data/app.items.def").Open()))
                    writer.Write(JsonConvert.SerializeObject(def));
            }
            return zip;
        }

        [Fact]
        public void ImportFromArchiveCreatesMissingTargetTable()
        {
            var zip = WriteArchive();
            using (var dst = Open(target))
            using (var archive = ZipFile.OpenRead(zip))
            {
                dst.Connection.Execute("CREATE SCHEMA app");
                var info = new MigrationInfo { SourceArchive = archive, Target = dst };
                Assert.Equal((true, "The table needs to be created in the target"), Table(info, "items").InitAndValidate());
                Assert.Equal((false, "The table definition does not exist in the source"), Table(info, "other").InitAndValidate());

                Table(info, "items").ChangeTable();

                Assert.Equal((false, ""), Table(info, "items").InitAndValidate());
            }
            File.Delete(zip);
        }

        [Fact]
        public void ImportFromArchiveListsAndMakesTargetTableChanges()
        {
            var zip = WriteArchive();
            using (var dst = Open(target))
            using (var archive = ZipFile.OpenRead(zip))
            {
                dst.Connection.Execute("CREATE SCHEMA app; CREATE TABLE app.items (id int primary key, name varchar(20), old int)");
                var info = new MigrationInfo { SourceArchive = archive, Target = dst };
                var (needsChange, detail) = Table(info, "items").InitAndValidate();
                Assert.True(needsChange);
                Assert.Contains("old -> drop", detail);
                Assert.Contains("amount -> add", detail);
                Assert.Contains("name -> change", detail);

                Table(info, "items").ChangeTable();

                Assert.Equal((false, ""), Table(info, "items").InitAndValidate());
            }
            File.Delete(zip);
        }
    }
}
