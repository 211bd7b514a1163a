using System;
using System.IO;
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
}
