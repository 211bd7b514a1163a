/*
 * Adapts an SSH.NET SftpClient to IFtpClient, mapping directory entries to FtpFileInfo and
 * transfers to blocking SSH.NET calls. The wrapped client is expected to be connected and is
 * disposed with this object.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace PrilaNex.AppModel
{
    public class RenciSftpClient : IFtpClient
    {
        private Renci.SshNet.SftpClient client;

        public RenciSftpClient(Renci.SshNet.SftpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// SSH.NET's listing call runs when this method is called; the mapping runs during
        /// enumeration.
        /// </summary>
        public IEnumerable<FtpFileInfo> ListDirectory(string path)
            => from f in this.client.ListDirectory(path) select new FtpFileInfo
            {
                IsDirectory = f.IsDirectory,
                IsRegularFile = f.IsRegularFile,
                FullName = f.FullName,
                Name = f.Name,
                Length = f.Length,
                LastWriteTime = f.LastWriteTime
            };
        /// <summary>As FluentFtpClient.TransferFile, over SFTP.</summary>
        public void TransferFile(string resolvedSource, string resolvedDestination, bool download, int overwrite, CancellationToken cancellationToken, out bool? sourceOpened, out bool? destOpened, out bool alreadyExists)
        {
            alreadyExists = false;
            // The token is checked only here; the SSH.NET calls below are not given it, so a
            // transfer that has started runs to its end.
            cancellationToken.ThrowIfCancellationRequested();
            if (download)
            {
                sourceOpened = null;
                destOpened = false;
                // With overwrite 0, CreateNew makes an existing local target throw before any
                // remote call.
                using (FileStream f = File.Open(resolvedDestination, overwrite == 0 ? FileMode.CreateNew : FileMode.Create, FileAccess.ReadWrite))
                {
                    destOpened = true;
                    // The remote check runs after the local file is opened, which is why
                    // destOpened is already true when it fails.
                    if (!client.Exists(resolvedSource))
                    {
                        sourceOpened = false;
                        throw new FileNotFoundException("File could not be downloaded", resolvedSource);
                    }
                    client.DownloadFile(resolvedSource, f);
                }
            }
            else
            {
                sourceOpened = false;
                destOpened = null;
                using (FileStream f = File.OpenRead(resolvedSource))
                {
                    sourceOpened = true;
                    // Without overwrite, an existing remote file is reported through alreadyExists
                    // before any bytes are sent; with overwrite, the last argument lets UploadFile
                    // replace it.
                    if (overwrite == 0 && client.Exists(resolvedDestination))
                    {
                        destOpened = false;
                        alreadyExists = true;
                        throw new IOException();
                    }
                    client.UploadFile(f, resolvedDestination, overwrite != 0);
                }
            }
        }

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            this.client?.Dispose();
            this.client = null;
        }
    }
}
