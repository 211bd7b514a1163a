using System;
using System.IO;
using PrilaNex.AppModel;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // LocalActivityInfo: the add-in tells whether an activity folder's files still match the hashes
    // saved when it was published; a quick check compares timestamps, a forced one the content.
    public class LocalActivityTests
    {
        [Fact]
        public void AChangedFileIsFoundByItsHashAndItsTimestampIsBumpedForLaterQuickChecks()
        {
            string dir = Path.Combine(Path.GetTempPath(), "PrilaNexLocalActivity" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string book = Path.Combine(dir, "book.xlsx");
            File.WriteAllText(book, "first");
            var stamp = File.GetLastWriteTimeUtc(book);
            new LocalActivityInfo
            {
                DirectoryPath = dir,
                MainFileName = "book.xlsx",
                FileHashes = new[] { new FileHash { RelativeName = "book.xlsx", Hash = ActivityInfo.CalculateFileHash(book), LastModifiedUtc = stamp.ToOADate() } },
            }.WriteToFile();

            LocalActivityInfo info = LocalActivityInfo.FromWorkbookPath(book);
            Assert.NotNull(info);
            Assert.True(info.AreSavedHashesCurrent(forceHashCheck: true));

            // Same timestamp, other content: only the forced check sees it, and it moves the
            // timestamp so that the quick check sees it from then on.
            File.WriteAllText(book, "other");
            File.SetLastWriteTimeUtc(book, stamp);
            Assert.True(info.AreSavedHashesCurrent(forceHashCheck: false));
            Assert.False(info.AreSavedHashesCurrent(forceHashCheck: true));
            Assert.False(info.AreSavedHashesCurrent(forceHashCheck: false));

            File.Delete(book);
            Assert.False(info.AreSavedHashesCurrent(forceHashCheck: false));
            Assert.Null(LocalActivityInfo.FromWorkbookPath(book));
            Directory.Delete(dir, true);
        }
    }
}
