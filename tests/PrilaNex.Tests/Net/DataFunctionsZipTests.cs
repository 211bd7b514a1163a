using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using PrilaNex.Engine;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExtractZip.SK: the archive format is read from the file's first bytes, not its name; zip and
    // gzip are extracted by 7-Zip.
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

        [Fact]
        public void ZipKeepsItsFoldersAndOverwritesOnlyWhenAsked()
        {
            Load();
            LinkSevenZip();
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var zip = dir + ".zip";
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("notes/readme.txt").Open()))
                writer.Write("from the zip");
            var extracted = Path.Combine(dir, "notes", "readme.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(extracted));
            File.WriteAllText(extracted, "already there");
            try
            {
                using (var result = new ExpressionValue())
                {
                    Assert.Equal(ErrorCode.Success, NativeEngine.Call("DataFunctions_ExtractZip", IntPtr.Zero, zip, null, dir, 0, result.Address));
                    Assert.Equal("already there", File.ReadAllText(extracted));
                    Assert.Equal("", Cells(result)[0, 0]);

                    NativeEngine.Call("DataFunctions_ExtractZip", IntPtr.Zero, zip, null, dir, 1, result.Address);
                    Assert.Equal("from the zip", File.ReadAllText(extracted));
                }
            }
            finally
            {
                File.Delete(zip);
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void GZipGivesThePathOfTheFileItsHeaderNames()
        {
            Load();
            LinkSevenZip();
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var gz = Path.Combine(dir, "upload.gz");
            try
            {
                using (var result = new ExpressionValue())
                {
                    File.WriteAllBytes(gz, GZip("a;b\n1;2\n", "data.csv"));
                    Assert.Equal(ErrorCode.Success, NativeEngine.Call("DataFunctions_ExtractZip", IntPtr.Zero, gz, null, dir, 1, result.Address));
                    var path = (string)Cells(result)[0, 0];
                    Assert.Equal(Path.Combine(dir, "data.csv"), path);
                    Assert.Equal("a;b\n1;2\n", File.ReadAllText(path));

                    // Without a name in its header the member is extracted under the archive's
                    // name less its extension, and the result gives that path.
                    File.WriteAllBytes(gz, GZip("x", null));
                    Assert.Equal(ErrorCode.Success, NativeEngine.Call("DataFunctions_ExtractZip", IntPtr.Zero, gz, null, dir, 1, result.Address));
                    path = (string)Cells(result)[0, 0];
                    Assert.Equal(Path.Combine(dir, "upload"), path);
                    Assert.Equal("x", File.ReadAllText(path));
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>A gzip file of the text; with a name, the header's FNAME field holds it (RFC 1952).</summary>
        static byte[] GZip(string text, string name)
        {
            var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress))
            using (var writer = new StreamWriter(gzip))
                writer.Write(text);
            var bytes = packed.ToArray().ToList();
            if (name != null)
            {
                bytes[3] = 0x08;
                bytes.InsertRange(10, System.Text.Encoding.ASCII.GetBytes(name + "\0"));
            }
            return bytes.ToArray();
        }
    }
}
