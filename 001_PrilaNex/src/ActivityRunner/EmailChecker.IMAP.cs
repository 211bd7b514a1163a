// EmailChecker.IMAPConnection's OpenConnection, which Start retries until it succeeds. It fills
// client, inbox, canIdle, count, credentials, uri and clientOpened (Cleanup drops the client first)
// as it connects and signs in.
using System;
using System.Net;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Imap;
using PrilaNex.AppModel;

namespace PrilaNex.ActivityRunner
{
    public partial class EmailChecker
    {
        private partial class IMAPConnection
        {
            /// <summary>
            /// Connects, signs in and opens the inbox, and listens for its count to change. A bad
            /// url fails for good; a connection or sign-in error is retried with a fresh client.
            /// </summary>
            private async Task<string> OpenConnection()
            {
                if (this.stopping)
                {
                    return failure;
                }

                await this.semaphore.WaitAsync();
                try
                {
                    if (this.uri == null)
                    {
                        // The url must be an absolute imap or imaps URI; its host is also used to
                        // check the certificate.
                        if (!Uri.TryCreate(connectionInfo.Url, UriKind.Absolute, out this.uri))
                        {
                            Logger.LogMessage(LogSeverity.Warn, $"{LogPrefix} Email triggers will not work because the url '{connectionInfo.Url}' is not a valid imap or imaps URI. The operation will not be retried.");
                            return failure;
                        }

                        this.credentials = string.IsNullOrEmpty(connectionInfo.Domain)
                            ? new NetworkCredential(connectionInfo.Email, connectionInfo.Password)
                            : new NetworkCredential(connectionInfo.Email, connectionInfo.Password, connectionInfo.Domain);
                    }

                    this.Cleanup();
                    try
                    {
                        Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Connecting to {this.uri.Host}");
                        this.client = new ImapClient();
                        if (!string.IsNullOrEmpty(connectionInfo.WebProxyAddress))
                        {
                            this.client.ProxyClient = ProxyBasedHttpClientFactory.CreateProxyClient(connectionInfo);
                        }

                        this.client.ServerCertificateValidationCallback = SslUtil.MakeCertificateValidationCallback(this.uri.Host, this.trustedHosts, Logger.LogException);
                        await this.client.ConnectAsync(this.uri, this.stoppingToken);
                        // Password sign-in is used with these credentials, not XOAUTH2.
                        this.client.AuthenticationMechanisms.Remove("XOAUTH2");
                        await this.client.AuthenticateAsync(this.credentials, this.stoppingToken);

                        this.inbox = this.client.Inbox;
                        await this.inbox.OpenAsync(FolderAccess.ReadOnly, this.stoppingToken);
                        this.canIdle = this.client.Capabilities.HasFlag(ImapCapabilities.Idle);
                        this.count = this.inbox.Count;
                        this.inbox.CountChanged += Client_OnCountChanged;
                        this.inbox.MessageExpunged += Client_OnMessageExpunged;
                        this.clientOpened = true;
                        Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Connected; the inbox holds {this.count} messages; " + (this.canIdle ? "IDLE" : "NOOP polling") + " is used");
                    }
                    catch (OperationCanceledException) when (this.stopping)
                    {
                        this.Cleanup();
                        return failure;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Warn, ex, $"{LogPrefix} Failed to connect to the mailbox. The operation will be retried with a fresh object");
                        this.Cleanup();
                        return retry;
                    }
                }
                finally
                {
                    this.semaphore.Release();
                }

                return success;
            }
        }
    }
}
