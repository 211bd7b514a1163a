using System;
using System.IO;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExtractZip.SK: the archive format is read from the file's first bytes, not its name.
    [Collection("NativeEngine")]
    public class DataFunctionsZipTests
    {
        [Fact]
        public void FileWithoutArchiveHeaderIsRefusedWhateverItsName()
        {
            Load();
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
            File.WriteAllText(path, "plain text, no archive");
            try
            {
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.ExtractZip(IntPtr.Zero, path, null, Path.GetTempPath(), 1, result.Address);
                    Assert.Equal(ErrorCode.Success, code);
                    Assert.True(Reported(-103006));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
