/*
 * Sends a MimeMessage either over a lazily created SMTP client or, when the configuration gives a
 * pickup directory, by writing it there as an .eml file. The outcome is a SendEmailResult whose
 * Status and flags tell the caller whether the send succeeded, failed for good or should be
 * retried. The first TrySendEmailAsync call creates the client through
 * ConfigHelpers.CreateSmtpClientAsync, and later calls reuse it. CloseAsync drops the client so
 * the next call reconnects. A connection-level send error closes the client and retries once on a
 * new client.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using PrilaNex.net;

namespace PrilaNex.AppModel
{
    class EmailSender
    {
        private SendEmailConfig sendEmailConfig;

        public readonly string Key;
        public readonly SmtpConfig SmtpConfig;
        private MailboxAddress from;
        private DSNSmtpClient client;
        /// <summary>
        /// Set when a creation attempt yields neither a client nor a pickup directory. While it is
        /// set, GetClientAsync returns null without trying again, until CloseAsync clears it.
        /// </summary>
        private bool FailedToCreateClient;
        //string pickupDir should never be changed after set.
        private string pickupDir;

        public EmailSender(string key, SendEmailConfig sendEmailConfig, SmtpConfig smtpConfig = null)
        {
            this.sendEmailConfig = sendEmailConfig;
            Key = key;
            // An explicit smtpConfig wins; otherwise the key is looked up in sendEmailConfig, and
            // a null result there makes client creation fail later.
            this.SmtpConfig = smtpConfig ?? sendEmailConfig.GetSmtpConfig(key, Logger.LogException);
        }

        private async Task<DSNSmtpClient> GetClientAsync()
        {
            if (FailedToCreateClient)
            {
                return client;
            }
            // A non-empty pickupDir means pickup delivery was chosen, so no client is ever created
            // for this instance; CloseAsync leaves pickupDir untouched.
            if (client == null && string.IsNullOrEmpty(pickupDir))
            {
                (client, from, pickupDir) = await ConfigHelpers.CreateSmtpClientAsync(Key, sendEmailConfig.TrustedHosts, SmtpConfig);
            }
            if (client == null && string.IsNullOrEmpty(pickupDir))
            {
                FailedToCreateClient = true;
            }
            return client;
        }

        public string PickupDir => pickupDir;

        public async Task CloseAsync()
        {
            // reset so that we can reopen the client
            FailedToCreateClient = false;
            if (client != null)
            {
                try
                {
                    // Errors from the QUIT exchange are ignored so that the client is still
                    // disposed and nulled, which lets the next call reconnect.
                    await client.DisconnectAsync(true);
                } catch { }
                client.Dispose();
                client = null;
            }
        }

        public async Task<SendEmailResult> TrySendEmailAsync(Func<Task<MimeMessage>> getEmailAsync)
        {
            var client = await GetClientAsync();
            // This tests the flag rather than client == null, because a null client is also the
            // normal result of pickup-directory delivery.
            if (FailedToCreateClient)
            {
                return SendEmailResult.RetryLater(false, true, "Error initializing email client");
            }

            var email = await getEmailAsync.Invoke();
            if (email == null)
            {
                return SendEmailResult.Failure("The email file is empty.", false);
            }

            if (client == null)
            {
                try
                {
                    // A write failure, including CreateNew finding an existing file, becomes
                    // RetryLater with skipRemaining set rather than a Failure.
                    WriteEmailToPickupDirectory(PickupDir, email);
                    return SendEmailResult.Success;
                }
                catch (Exception ex)
                {
                    return SendEmailResult.RetryLater(false, true, "Email could not be written to the pickup directory.", ex);
                }
            }

            var firstAttempt = true;
            // track exception outside of loop
            Exception exception = null;
            do
            {
                exception = null;
                var closeClient = true;
                // since we can't await in a catch block
                var errorCode = 0;
                Exception unexpectedException = null;
                try
                {
                    if (from != null && email.From.Count == 0)
                    {
                        email.From.Add(from);
                    }
                    await client.SendAsync(email);
                    return SendEmailResult.Success;
                }
                catch (ServiceNotConnectedException ex)
                {
                    exception = ex;
                }
                catch (SmtpCommandException ex)
                {
                    // ServiceNotAvailable and ErrorInProcessing return RetryLater(true, true).
                    // InsufficientStorage returns RetryLater(false, false). MailboxBusy and
                    // TemporaryAuthenticationFailure keep the client and go to the single in-loop
                    // retry. Any other status is a Failure with quota counted.
                    switch (ex.StatusCode)
                    {
                        case SmtpStatusCode.ServiceNotAvailable:
                        case SmtpStatusCode.ErrorInProcessing:
                            return SendEmailResult.RetryLater(true, true, exception: ex);
                        case SmtpStatusCode.InsufficientStorage:
                            return SendEmailResult.RetryLater(false, false, exception: ex);
                        case SmtpStatusCode.MailboxBusy:
                        case SmtpStatusCode.TemporaryAuthenticationFailure:
                            //start over
                            closeClient = false;
                            exception = ex;
                            break;
                        default:
                            return SendEmailResult.Failure(
                                $"Error: {ex.ErrorCode}\r\nStatus Code: {ex.StatusCode}",
                                true, ex);
                    }
                }
                catch (SmtpProtocolException ex)
                {
                    exception = ex;
                }
                catch (IOException ex)
                {
                    exception = ex;
                }
                catch (Exception ex)
                {
                    unexpectedException = ex;
                    errorCode = 1;
                }

                if (errorCode == 1)
                {
                    await CloseAsync();
                    return SendEmailResult.Failure("Unexpected error.", true, unexpectedException);
                }

                // Connection-level errors drop the client so that GetClientAsync below opens a new
                // one; busy or temporary-auth errors reuse the same client.
                if (closeClient)
                {
                    await CloseAsync();
                }

                // Example: the first SendAsync throws IOException, so the client is closed and
                // recreated. The second throws again and arrives here with firstAttempt false,
                // returning RetryLater(true, false) with that second exception.
                if (!firstAttempt)
                {
                    return SendEmailResult.RetryLater(true, false, exception: exception);
                }

                firstAttempt = false;
                // CloseAsync cleared FailedToCreateClient, so creation is attempted again. If it
                // fails, the flag ends the loop and RetryLater(false, true) below is returned.
                client = await GetClientAsync();
            } while (!FailedToCreateClient);

            return SendEmailResult.RetryLater(false, true);
        }

        private static void WriteEmailToPickupDirectory(string pickupDirectory, MimeMessage email)
        {
            var path = Path.Combine(pickupDirectory, $"{Guid.NewGuid()}.eml");
            using (var stream = new FileStream(path, FileMode.CreateNew))
            {
                email.WriteTo(stream);
            }
        }

        /// <summary>
        /// Joins the non-empty parts; for example, to "a@x", cc "" and bcc "c@y" give "To: a@x;
        /// BCC: c@y". Every argument must be non-null because Length is read directly.
        /// </summary>
        public static string FormatRecipients(string to, string cc, string bcc)
        {
            var recipients = new System.Text.StringBuilder();
            if (to.Length > 0)
            {
                recipients.Append("To: ").Append(to);
            }
            if (cc.Length > 0)
            {
                if (recipients.Length > 0)
                {
                    recipients.Append("; ");
                }
                recipients.Append("CC: ").Append(cc);
            }
            if (bcc.Length > 0)
            {
                if (recipients.Length > 0)
                {
                    recipients.Append("; ");
                }
                recipients.Append("BCC: ").Append(bcc);
            }
            return recipients.ToString();
        }
    }

    /// <summary>
    /// Status is true for success, false for a permanent failure and null for a retry later.
    /// Success is one shared instance, so setting its flags changes every later Success result.
    /// </summary>
    public class SendEmailResult
    {
        public static readonly SendEmailResult Success = new SendEmailResult(true, null, true, false, null);

        public static SendEmailResult Failure(string message, bool quotaConsumed, Exception exception = null)
            => new SendEmailResult(false, message, quotaConsumed, false, exception);

        public static SendEmailResult RetryLater(bool quotaConsumed, bool skipRemaining, string message = null, Exception exception = null)
            => new SendEmailResult(null, message, quotaConsumed, skipRemaining, exception);

        private SendEmailResult(bool? status, string message, bool quotaConsumed, bool skipRemaining, Exception exception)
        {
            Status = status;
            Message = message;
            Exception = exception;
            QuotaConsumed = quotaConsumed;
            SkipRemaining = skipRemaining;
        }

        //null = retryLater
        public bool? Status { get; }
        public string Message { get; }
        public Exception Exception { get; }
        public bool QuotaConsumed { get; set; }
        public bool SkipRemaining { get; set; }
    }
}
