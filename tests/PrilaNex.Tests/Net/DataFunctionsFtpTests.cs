using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // FtpListDirectory.SK and FtpTransferFiles.SK against Debian's vsftpd (anonymous, on a local
    // port; run as the launching user it has no chroot, so paths are relative to its anon_root),
    // through the connection ftpConnections.config names.
    [Collection("NativeEngine")]
    public class DataFunctionsFtpTests
    {
        [Fact]
        public void ListUploadAndDownloadRunAgainstTheServer()
        {
            Load();
            Assert.True(File.Exists("/usr/sbin/vsftpd"), "the FTP test runs vsftpd: install vsftpd");
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            var pub = Directory.CreateDirectory(Path.Combine(folder, "root", "pub")).FullName;
            File.WriteAllText(Path.Combine(pub, "report.csv"), "a,b\n1,2\n");
            File.WriteAllText(Path.Combine(pub, "notes.txt"), "x");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            File.WriteAllText(Path.Combine(folder, "vsftpd.conf"),
                $"listen=YES\nlisten_address=127.0.0.1\nlisten_port={port}\nbackground=NO\nrun_as_launching_user=YES\nseccomp_sandbox=NO\n" +
                $"anonymous_enable=YES\nno_anon_password=YES\nanon_root={folder}/root\nlocal_enable=NO\nwrite_enable=YES\nanon_upload_enable=YES\n" +
                "anon_other_write_enable=YES\nanon_world_readable_only=NO\npasv_address=127.0.0.1\n");
            File.WriteAllText(Path.Combine(folder, "ftpConnections.config"),
                $"<ftpConnections><add key=\"local\" value=\"Protocol=ftp;Host=127.0.0.1;Port={port};Ssl=None\" /></ftpConnections>");
            var server = Process.Start(new ProcessStartInfo("/usr/sbin/vsftpd", Path.Combine(folder, "vsftpd.conf")) { UseShellExecute = false });
            try
            {
                for (int i = 0; i < 50 && !Accepts(port); i++)
                    System.Threading.Thread.Sleep(100);
                DataFunctions.ConnectionProvider = new ConnectionProvider(null, null, Path.Combine(folder, "ftpConnections.config"), null, null, null, null);

                using (var fields = Array(new object[,] { { "File name", "File size" } }))
                using (var result = new ExpressionValue())
                {
                    Assert.Equal(ErrorCode.Success, DataFunctions.FtpListDirectory(IntPtr.Zero, "local", "pub", "*.csv", 0, fields.Address, result.Address));
                    Assert.Equal(new object[,] { { "report.csv", 8.0 } }, Cells(result));
                }

                var local = Path.Combine(folder, "up.csv");
                File.WriteAllText(local, "uploaded");
                using (var sources = Array(new object[,] { { local } }))
                using (var destinations = Array(new object[,] { { "pub/up.csv" } }))
                using (var result = new ExpressionValue())
                {
                    DataFunctions.FtpTransferFiles(IntPtr.Zero, "local", 1, sources.Address, destinations.Address, null, null, 1, result.Address);
                    Assert.Equal("pub/up.csv", Cells(result)[0, 0]);
                    Assert.Equal("uploaded", File.ReadAllText(Path.Combine(pub, "up.csv")));
                }

                var downloaded = Path.Combine(folder, "down.csv");
                using (var sources = Array(new object[,] { { "pub/report.csv" } }))
                using (var destinations = Array(new object[,] { { downloaded } }))
                using (var result = new ExpressionValue())
                {
                    DataFunctions.FtpTransferFiles(IntPtr.Zero, "local", 0, sources.Address, destinations.Address, null, null, 1, result.Address);
                    Assert.Equal(downloaded, Cells(result)[0, 0]);
                    Assert.Equal("a,b\n1,2\n", File.ReadAllText(downloaded));
                }
            }
            finally
            {
                foreach (var client in DataFunctions.ConnectionProvider.ftpClients.Values)
                    client.Dispose();
                server.Kill();
                server.WaitForExit();
                Directory.Delete(folder, true);
            }
        }

        static bool Accepts(int port)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }
    }
}
