using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaNex.AppModel
{
    /// <summary>Makes clients of one blob store (file system, Amazon S3, Azure).</summary>
    public interface IBlobStorageFactory
    {
        string ShortName { get; }
        IBlobStorageClient CreateClient(LogExceptionDelegate log, string key = "PrilaNex");
    }

    /// <summary>
    /// A client of one blob store. Keys are paths inside the store; client-side paths are
    /// scheme://configKey/path.
    /// </summary>
    public interface IBlobStorageClient : IDisposable
    {
        bool DisableCache { get; set; }
        int MaxReadRetries { get; set; }
        /// <summary>The blob's content, or null when there is none.</summary>
        Stream ReadBlob(string key);
        void WriteBlob(string key, Stream fileStream);
        bool Delete(string key);
        bool Exists(string key);
        List<FileDetails> GetAllFiles(string directoryPath, bool recursive);
        string GetServerSidePath(string path, out string errorMsg);
        string GetClientSidePath(string path);
        Task<(DocDetailsResponse, string)> GetDocList(string directoryPath, DocHelper helper, string marker, string searchText, int maxEntries = 0, int maxKeysPerReq = 100);
        bool CreateNewFolder(string path, out string errorMsg);
        Task<string> DeleteFiles(string folderPath, string[] fileNames, DocHelper helper);
        Task<string> RenameFiles(string folderPath, DocChangeNameInfo[] changeNameInfo, DocHelper helper);
        bool UploadFiles(string directoryPath, Stream[] fileStreams, out List<DocChangeNameInfo> duplicates, string[] fileNames, out string errorMsg);
    }

    /// <summary>A file of a blob store, as GetAllFiles lists it.</summary>
    public class FileDetails
    {
        public string FullPath { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime LastModified { get; set; }
    }

    /// <summary>A file or folder of a document list; dates are OLE automation dates.</summary>
    public class DocumentDetails
    {
        public string FullPath { get; set; }
        public string Name { get; set; }
        /// <summary>"file" or "folder".</summary>
        public string Type { get; set; }
        public long Size { get; set; }
        public double CreationDate { get; set; }
        public double LastModified { get; set; }
    }

    /// <summary>
    /// A read stream that also disposes what it came from (a response, a client), and reports the
    /// length the source gave when the stream itself cannot.
    /// </summary>
    public class StreamWrapper : Stream
    {
        readonly Stream inner;
        readonly IDisposable owner;
        readonly long? length;

        public StreamWrapper(Stream inner, IDisposable owner, long? length)
        {
            this.inner = inner;
            this.owner = owner;
            this.length = length;
        }

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => length ?? inner.Length;
        public override long Position { get => inner.Position; set => inner.Position = value; }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => inner.Seek(offset, origin);
        public override void SetLength(long value) => inner.SetLength(value);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                inner.Dispose();
                if (!ReferenceEquals(owner, inner))
                    owner?.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>An FTP or SFTP connection (FluentFtpClient, RenciSftpClient).</summary>
    public interface IFtpClient : IDisposable
    {
        /// <summary>
        /// Downloads (download true) or uploads one file; overwrite 0 keeps an existing
        /// destination. The out values tell which side was opened and whether the destination
        /// already existed.
        /// </summary>
        void TransferFile(string resolvedSource, string resolvedDestination, bool download, int overwrite, CancellationToken cancellationToken, out bool? sourceOpened, out bool? destOpened, out bool alreadyExists);
        IEnumerable<FtpFileInfo> ListDirectory(string path);
    }
}
