using System;
using System.IO;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // PathHelper: the windows write =RelativePath.SK("...") for files beside the workbook and
    // report file read failures in their file boxes.
    public class WindowsPathHelperTests
    {
        static string LocalPath(params string[] parts) => string.Join(Path.DirectorySeparatorChar.ToString(), parts);

        [Fact]
        public void RelativePathClimbsOutOfTheFolderAndDownToTheFile()
        {
            // Segments are compared without case; the result always uses backslashes (a formula path).
            string rel = PathHelper.RelativePath(LocalPath("", "Data", "In", "Sales.csv"), LocalPath("", "data", "Books"));
            Assert.Equal("..\\In\\Sales.csv", rel);
            Assert.True(PathHelper.IsRelativePath("=RelativePath.SK(\"" + rel + "\")"));
            Assert.False(PathHelper.IsRelativePath("=RelativePath.SK(\"" + rel + "\")+1"));
        }

        [Fact]
        public void RelativePathFromAFolderWrittenWithATrailingSeparator()
        {
            Assert.Equal("..\\In\\Sales.csv", PathHelper.RelativePath(LocalPath("", "Data", "In", "Sales.csv"), LocalPath("", "Data", "Books", "")));
        }

        [Fact]
        public void FileReadMessageNamesTheMostSpecificCause()
        {
            // FileNotFoundException is an IOException: it must get its own message, not the "already open" one.
            Assert.Equal("Specified file does not exist", new FileNotFoundException("x").GetFileReadExceptionMessage());
            Assert.StartsWith("The specified file cannot be read because it is already open", new IOException("x").GetFileReadExceptionMessage());
            Assert.Equal("You do not have permissions to read the specified file", new UnauthorizedAccessException().GetFileReadExceptionMessage());
            Assert.Equal("other", new InvalidOperationException("other").GetFileReadExceptionMessage());
        }
    }
}
