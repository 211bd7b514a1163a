// Stand-in for java.io as IKVM gave it to .NET (not served here): the file streams PrilaNex.net
// hands to POI, over System.IO.
using System.IO;

namespace java.io
{
    public class File
    {
        public File(string path) { Path = path; }

        public string Path { get; }

        public bool exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);
    }

    public class InputStream
    {
        internal InputStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }

        public void close() => Stream.Dispose();
    }

    public class OutputStream
    {
        internal OutputStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }

        public void close() => Stream.Dispose();
    }

    public class FileInputStream : InputStream
    {
        public FileInputStream(string name) : base(new FileStream(name, FileMode.Open, FileAccess.Read)) { }

        public FileInputStream(File file) : this(file.Path) { }
    }

    public class FileOutputStream : OutputStream
    {
        public FileOutputStream(string name) : base(new FileStream(name, FileMode.Create, FileAccess.Write)) { }

        public FileOutputStream(File file) : this(file.Path) { }
    }
}
