using System;
using System.IO;
using PrilaNex.AppModel;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.Database
{
    public class FileEntryTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public FileEntryTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void StoredEntryReadsBack()
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var bytes = new byte[70000];
                new Random(1).NextBytes(bytes);
                var entry = db.UploadFileEntry("data.bin", new MemoryStream(bytes), 45000.5);

                var (stream, name, _, length) = db.DownloadFileEntry(entry.Id);
                Assert.Equal("data.bin", name);
                Assert.Equal(bytes.Length, length);
                Assert.Equal(bytes, ((MemoryStream)stream).ToArray());

                db.ClearFileEntryAsync(entry.Id).Wait();
                Assert.Null(db.DownloadFileEntry(entry.Id).Stream);
            }
        }
    }

    public class FileMigrationTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public FileMigrationTests(FreshDatabase fresh) { this.fresh = fresh; }

        [Fact]
        public void MigrationMovesEntriesKeptElsewhereToTheCurrentLocation()
        {
            var dir = Path.Combine(Path.GetTempPath(), "prilanex_fs_" + Guid.NewGuid().ToString("N"));
            using (var conn = fresh.Open())
            {
                var inDb = fresh.Context(conn).UploadFileEntry("a.txt", new MemoryStream(new byte[] { 1, 2, 3 }), 45000);
                Dapper.SqlMapper.Execute(conn.Connection, @"insert into sk.""Configuration"" (""Key"", ""Value"") values ('FileStorageLocation', @value)", new { value = "FileSystem" });
                var db = new DbContext(conn, new BlobStorageProvidersConfig { FileSystem = dir });

                // As PrilaNexFileStorage pages them: the current location's short name.
                var toMove = db.GetFileEntriesToMigrate(db.FileStorageLocation.ToShortName(), 0);
                Assert.Contains(toMove, e => e.Id == inDb.Id);
                db.MigrateFileEntry(inDb.Id, "", db.DownloadFileEntry(inDb.Id).Stream, null);

                Assert.DoesNotContain(db.GetFileEntriesToMigrate("fs", 0), e => e.Id == inDb.Id);
                var (stream, _, _, length) = db.DownloadFileEntry(inDb.Id);
                using (stream)
                    Assert.Equal(3, length);
            }
            Directory.Delete(dir, true);
        }
    }
}
