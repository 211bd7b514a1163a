using PrilaNex.AppModel.Writer;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.AppModel
{
    public class RenciSftpClient : IFtpClient
    {
        private Renci.SshNet.SftpClient client;

        public RenciSftpClient(Renci.SshNet.SftpClient client)
        {
            this.client = client;
        }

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
        public void Dispose()
        {
            this.client?.Dispose();
            this.client = null;
        }
    }
}
