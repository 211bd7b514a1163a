using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.AppModel
{
    public class FileSystemBlobStorageTests
    {
        [Fact]
        public async Task WritesReadsListsAndDeletes()
        {
            var root = Path.Combine(Path.GetTempPath(), "fsblob-" + Path.GetRandomFileName());
            Directory.CreateDirectory(root);
            using (var client = new FileSystemBlobStorage(root).CreateClient(null, "docs"))
            {
                client.WriteBlob("sub/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
                Assert.True(client.Exists("sub/a.txt"));
                using (var s = client.ReadBlob("sub/a.txt"))
                    Assert.Equal("hello", new StreamReader(s).ReadToEnd());

                var helper = new DocHelper(1, "docs", false, (user, internet, right, source, path) => Task.FromResult<DocumentLink>(null));
                var (list, error) = await client.GetDocList("sub", helper, null, "");
                var doc = Assert.Single(list.Documents);
                Assert.Equal(("a.txt", "file", 5L), (doc.Name, doc.Type, doc.Size));
                Assert.StartsWith("file://docs/", doc.FullPath);

                Assert.True(client.Delete("sub/a.txt"));
                Assert.False(client.Exists("sub/a.txt"));
                Assert.Null(client.ReadBlob("sub/a.txt"));
                // A key that leads out of the storage folder is refused.
                Assert.Throws<UnauthorizedAccessException>(() => client.ReadBlob("../outside.txt"));
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task ListsEveryEntryPageByPageWithItsWriteTime()
        {
            var root = Path.Combine(Path.GetTempPath(), "fsblob-" + Path.GetRandomFileName());
            var names = new[] { "a.txt", "b.txt", "c.txt", "d.txt", "e.txt" };
            using (var client = new FileSystemBlobStorage(root).CreateClient(null, "docs"))
            {
                foreach (var name in names)
                    client.WriteBlob("sub/" + name, new MemoryStream(Encoding.UTF8.GetBytes(name)));
                var written = new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(Path.Combine(root, "sub", "a.txt"), written);
                File.SetLastAccessTimeUtc(Path.Combine(root, "sub", "a.txt"), written.AddDays(1));

                // Pages of two, each asked for with the NextMarker of the one before; no search text.
                var helper = new DocHelper(1, "docs", false, (user, internet, right, source, path) => Task.FromResult<DocumentLink>(null));
                var listed = new List<DocumentDetails>();
                string marker = null;
                do
                {
                    var (page, error) = await client.GetDocList("sub", helper, marker, null, 2);
                    listed.AddRange(page.Documents);
                    marker = page.NextMarker;
                } while (marker != "");
                Assert.Equal(names, listed.Select(d => d.Name).OrderBy(n => n));
                Assert.Equal(written.ToOADate(), listed.Single(d => d.Name == "a.txt").LastModified);
                // The search text is looked for in the entry's name, not in the folders above it.
                var (found, _) = await client.GetDocList("sub", helper, null, "fsblob");
                Assert.Empty(found.Documents);
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task DeletesTheEntryAClientPathNames()
        {
            var root = Path.Combine(Path.GetTempPath(), "fsblob-" + Path.GetRandomFileName());
            using (var client = new FileSystemBlobStorage(root).CreateClient(null, "docs"))
            {
                client.WriteBlob("sub/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
                var helper = new DocHelper(1, "docs", false, (user, internet, right, source, path) => Task.FromResult<DocumentLink>(null));
                // The full path the client lists and downloads the entry by.
                Assert.Equal("", await client.DeleteFiles("sub", new[] { "file://docs/sub/a.txt" }, helper));
                Assert.False(client.Exists("sub/a.txt"));
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public async Task DeletesFromAStorageWithARelativeRoot()
        {
            var root = "fsblob-" + Path.GetRandomFileName();
            using (var client = new FileSystemBlobStorage(root).CreateClient(null, "docs"))
            {
                client.WriteBlob("sub/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
                var helper = new DocHelper(1, "docs", false, (user, internet, right, source, path) => Task.FromResult<DocumentLink>(null));
                Assert.Equal("", await client.DeleteFiles("sub", new[] { "a.txt" }, helper));
                Assert.False(client.Exists("sub/a.txt"));
            }
            Directory.Delete(root, true);
        }

        [Fact]
        public void UploadKeepsTheReplacedFileAsABackupInAStorageWithARelativeRoot()
        {
            var root = "fsblob-" + Path.GetRandomFileName();
            using (var client = new FileSystemBlobStorage(root).CreateClient(null, "docs"))
            {
                client.WriteBlob("sub/a.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello world")));
                Assert.True(client.UploadFiles("sub", new Stream[] { new MemoryStream(Encoding.UTF8.GetBytes("bye")) }, out var duplicates, new[] { "a.txt" }, out _));
                Assert.Equal(("a-backup1.txt", "a.txt"), (duplicates.Single().OldName, duplicates.Single().NewName));
                using (var s = client.ReadBlob("sub/a.txt"))
                    Assert.Equal("bye", new StreamReader(s).ReadToEnd());
                using (var s = client.ReadBlob("sub/a-backup1.txt"))
                    Assert.Equal("hello world", new StreamReader(s).ReadToEnd());
            }
            Directory.Delete(root, true);
        }
    }
}
