/*
 * Builds and connects an IFtpClient from a stored FtpConnectionInfo, using SSH.NET for SFTP and
 * FluentFTP for every other protocol value. Optional settings that fail to parse (ports, proxy
 * type, encryption mode) fall back to defaults instead of raising errors. Both branches check the
 * server's identity against info.Fingerprint. A client whose Connect throws is disposed before the
 * exception goes on. The returned wrapper owns the connected client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using FluentFTP;
using FluentFTP.Proxy.AsyncProxy;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace PrilaNex.AppModel
{
    public static class FtpExtensions
    {
        public static IFtpClient GetFtpClient(this FtpConnectionInfo info)
        {
            if (StringUtils.EqualsI(info.Protocol, "sftp"))
            {
                // Password and private-key authentication can both be offered; with neither set,
                // the array is empty.
                var authMethods = new List<AuthenticationMethod>();
                if (!string.IsNullOrEmpty(info.Password))
                    authMethods.Add(new PasswordAuthenticationMethod(info.Username, info.Password));
                if (!string.IsNullOrEmpty(info.PrivateKeyPath))
                {
                    PrivateKeyFile pk;
                    if (string.IsNullOrEmpty(info.PrivateKeyPassphrase))
                        pk = new PrivateKeyFile(info.PrivateKeyPath);
                    else
                        pk = new PrivateKeyFile(info.PrivateKeyPath, info.PrivateKeyPassphrase);
                    authMethods.Add(new PrivateKeyAuthenticationMethod(info.Username, pk));
                }
                // A missing or unparseable port falls back to 22.
                int port;
                if (!Int32.TryParse(info.Port, out port))
                    port = 22;
                ConnectionInfo connectionInfo;
                // The proxy is used only when UseProxy is true and both ProxyType and ProxyPort
                // parse; otherwise the client connects directly, without any error.
                if ((info.UseProxy ?? false)
                    && Enum.TryParse(info.ProxyType, true, out ProxyTypes proxyType)
                    && Int32.TryParse(info.ProxyPort, out int proxyPort))
                    connectionInfo = new ConnectionInfo(
                        info.Host, port, info.Username, proxyType, 
                        info.ProxyHost, proxyPort, 
                        info.ProxyUsername, info.ProxyPassword, authMethods.ToArray());
                else
                    connectionInfo = new ConnectionInfo(
                        info.Host, port, info.Username, authMethods.ToArray());
                var client = new SftpClient(connectionInfo);
                client.HostKeyReceived += (object s, HostKeyEventArgs e) =>
                {
                    // The host key is trusted only when a fingerprint is configured and its bytes
                    // equal the received one; otherwise Connect fails.
                    e.CanTrust = info.Fingerprint != null && e.FingerPrint.SequenceEqual(info.Fingerprint);
                };
                // threw stays true unless Connect returns, so the finally block disposes the
                // client only on failure and lets the exception continue.
                bool threw = true;
                try
                {
                    client.Connect();
                    threw = false;
                }
                finally
                {
                    if (threw)
                        client.Dispose();
                }
                return new RenciSftpClient(client);
            }
            else
            {
                AsyncFtpClient client;
                if ((info.UseProxy ?? false) && !string.IsNullOrEmpty(info.ProxyType))
                {
                    // enter the IP address of the FTP proxy along with it's port number
                    var proxy = new FtpProxyProfile { ProxyHost = info.ProxyHost };
                    if (Int32.TryParse(info.ProxyPort, out int proxyPort))
                        proxy.ProxyPort = proxyPort;
                    if (!string.IsNullOrEmpty(info.ProxyUsername))
                        proxy.ProxyCredentials = new NetworkCredential(info.ProxyUsername, info.ProxyPassword);
                    // Proxy type names are matched ignoring case; an unknown name builds a plain
                    // client and drops the proxy profile.
                    switch (info.ProxyType.ToLowerInvariant())
                    {
                        case "http":
                            client = new AsyncFtpClientHttp11Proxy(proxy);
                            break;
                        case "userathost":
                            client = new AsyncFtpClientUserAtHostProxy(proxy);
                            break;
                        case "bluecoat":
                            client = new AsyncFtpClientBlueCoatProxy(proxy);
                            break;
                        default:
                            client = new AsyncFtpClient();
                            break;
                    }
                }
                else
                {
                    client = new AsyncFtpClient();
                }
                client.Host = info.Host;
                // Without a parseable port, the client keeps FluentFTP's default.
                if (Int32.TryParse(info.Port, out int port))
                    client.Port = port;
                // Credentials are set only when a user name is given.
                if (!string.IsNullOrEmpty(info.Username))
                    client.Credentials = new NetworkCredential(info.Username, info.Password);
                // Ssl is parsed as an FtpEncryptionMode name, ignoring case; an invalid value
                // leaves the library default.
                if (Enum.TryParse(info.Ssl, true, out FtpEncryptionMode mode))
                    client.Config.EncryptionMode = mode;
                if (info.Fingerprint != null)
                {
                    // GetCertHash returns the certificate's SHA-1 hash, which must match the
                    // configured fingerprint bytes exactly.
                    client.ValidateCertificate += (FluentFTP.Client.BaseClient.BaseFtpClient control, FtpSslValidationEventArgs e) =>
                        e.Accept = e.Certificate.GetCertHash().SequenceEqual(info.Fingerprint);
                }
                var threw = true;
                try
                {
                    // Blocks on the asynchronous connect so this factory stays synchronous.
                    client.Connect(default(CancellationToken)).ConfigureAwait(false).GetAwaiter().GetResult();
                    threw = false;
                }
                finally
                {
                    if (threw)
                        client.Dispose();
                }
                return new FluentFtpClient(client);
            }
        }
    }
}
