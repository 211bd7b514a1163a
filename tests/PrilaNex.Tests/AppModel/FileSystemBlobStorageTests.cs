using System;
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
    }
}
