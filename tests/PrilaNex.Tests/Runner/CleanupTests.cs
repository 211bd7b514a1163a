using System;
using System.IO;
using System.Reflection;
using System.Threading;
using PrilaNex.ActivityRunner;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // One pass of the runner's hourly cache cleanup (FileCleanup.ProcessDirectory) on a cache folder.
    public class CleanupTests
    {
        [Fact]
        public void OldCacheFilesAreDeletedNewOnesKept()
        {
            var cache = Path.Combine(Path.GetTempPath(), "S3Cache-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(cache, "sub"));
            try
            {
                string File_(string name, double ageHours)
                {
                    var path = Path.Combine(cache, name);
                    File.WriteAllText(path, name);
                    File.SetLastWriteTime(path, DateTime.Now.AddHours(-ageHours));
                    return path;
                }
                var old = File_("old.bin", 25);
                var oldInSub = File_(Path.Combine("sub", "old.bin"), 48);
                var recent = File_("recent.bin", 23);

                var cleanup = new FileCleanup(new BlobStorageProvidersConfig { AmazonS3 = new AmazonS3BucketInfo { CacheFolder = cache } });
                typeof(FileCleanup).GetMethod("ProcessDirectory", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(cleanup, new object[] { null, cache, CancellationToken.None });

                Assert.False(File.Exists(old));
                Assert.False(File.Exists(oldInSub));
                Assert.True(File.Exists(recent));
                Assert.True(Directory.Exists(Path.Combine(cache, "sub")));
            }
            finally
            {
                Directory.Delete(cache, true);
            }
        }
    }
}
