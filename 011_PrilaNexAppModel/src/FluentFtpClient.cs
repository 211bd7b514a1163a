/*
 * Adapts a FluentFTP AsyncFtpClient to the synchronous IFtpClient interface by blocking on each
 * asynchronous call. The wrapped client is expected to be connected already; this object owns it
 * and disposes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FluentFTP;

namespace PrilaNex.AppModel
{
    public class FluentFtpClient : IFtpClient
    {
        private AsyncFtpClient client;

        public FluentFtpClient(AsyncFtpClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The out flags tell the caller how far a failed transfer got: the remote side starts as
        /// null, false marks a side not opened, true one that was opened. With overwrite 0, an
        /// existing local target makes File.Open throw before anything is downloaded.
        /// </summary>
        public void TransferFile(string resolvedSource, string resolvedDestination, bool download, int overwrite, CancellationToken cancellationToken, out bool? sourceOpened, out bool? destOpened, out bool alreadyExists)
        {
            alreadyExists = false;
            if (download)
            {
                sourceOpened = null;
                destOpened = false;
                using (FileStream f = File.Open(resolvedDestination, overwrite == 0 ? FileMode.CreateNew : FileMode.Create, FileAccess.ReadWrite))
                {
                    destOpened = true;
                    if (!client.DownloadStream(f, resolvedSource, 0, null, cancellationToken, 0).ConfigureAwait(false).GetAwaiter().GetResult())
                    {
                        // A false result from DownloadStream is reported as a missing source.
                        sourceOpened = false;
                        throw new FileNotFoundException("File could not be downloaded", resolvedSource);
                    }
                }
            }
            else
            {
                sourceOpened = false;
                destOpened = null;
                using (FileStream f = File.OpenRead(resolvedSource))
                {
                    sourceOpened = true;
                    // With overwrite 0, a remote file that already exists is skipped, so any
                    // non-success status in that mode is reported through alreadyExists.
                    var status = client.UploadStream(f, resolvedDestination, overwrite == 0 ? FtpRemoteExists.Skip : FtpRemoteExists.Overwrite, false, null, cancellationToken).ConfigureAwait(false).GetAwaiter().GetResult();
                    if (status != FtpStatus.Success)
                    {
                        destOpened = false;
                        if (overwrite == 0)
                            alreadyExists = true;
                        throw new IOException();
                    }
                }
            }
        }
        /// <summary>
        /// The listing is fetched when this method is called and mapped during enumeration; object
        /// types other than file and directory get both flags false.
        /// </summary>
        public IEnumerable<FtpFileInfo> ListDirectory(string path)
            => from f in client.GetListing(path).ConfigureAwait(false).GetAwaiter().GetResult()
               select new FtpFileInfo
               {
                   IsDirectory = f.Type == FtpObjectType.Directory,
                   IsRegularFile = f.Type == FtpObjectType.File,
                   FullName = f.FullName,
                   Name = f.Name,
                   Length = f.Size,
                   LastWriteTime = f.Modified
               };

        public void Dispose()
        {
            // Clearing the field makes a second Dispose do nothing.
            this.client?.Dispose();
            this.client = null;
        }
    }
}
