using Microsoft.AspNet.Identity;
using MimeKit;
using PrilaNex.AppModel.Sql;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Security;
using System.Security.Authentication;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Security;
using PrilaNex.Database;
using PrilaNex.net;
using System.Text.RegularExpressions;

namespace PrilaNex.Web
{
    /// <summary>
    /// A simple implementation of <see cref="IIdentityMessageService"/> using SMTP for sending emails.
    /// </summary>
    public class EmailService : IIdentityMessageService
    {
        private SmtpConfig config;
        private DbConnectionConfig dbConnectionString;
        private BlobStorageProvidersConfig blobStorageProvidersConfig;
        private SendEmailConfig sendEmailConfig;

        /// <summary>
        /// Dict store specific smtp config
        /// Key: specified SMTP host
        /// Value: the timestamp queue of email which has been sent within the past <@SmtpConfig.QuotaWindowInSeconds>
        /// </summary>
        private readonly Dictionary<string, Queue<double>> _sentTimeQueueDict = new Dictionary<string, Queue<double>>();

        /// <summary>
        /// Set once by Start, which refuses to run a second loop.
        /// </summary>
        private Task serviceTask;
        private CancellationTokenSource stopTokenSource = new();

        /// <summary>
        /// Initialized <see cref="EmailService"/>.
        /// </summary>
        /// <param name="configSettings"></param>
        /// <param name="sendEmailConfig"></param>
        public EmailService(ProcConfigSettings configSettings, SendEmailConfig sendEmailConfig)
        {
            this.sendEmailConfig = sendEmailConfig;
            config = sendEmailConfig.GetSmtpConfig("default", Logger.LogException);

            // The placeholder "{devDirectory}" becomes App_Data\emails under the application base
            // directory. The pattern also skips a null config.
            if (config is { PickupDirectory: "{devDirectory}" })
                config.PickupDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "emails");

            dbConnectionString = configSettings.PrilaNexDbConnectionString;
            blobStorageProvidersConfig = configSettings.BlobStorageProvidersConfig;
        }

        /// <summary>
        /// Accepts email to be sent with SMTP client <see cref="config"/>.
        /// <para> Email will be archived if <see cref="SmtpConfig.DeliveryMethod"/> is <see cref="SmtpDeliveryMethod.SpecifiedPickupDirectory"/>.</para>
        /// </summary>
        /// <param name="email">Email message to be sent.</param>
        /// <returns>Null if succeeded, a detailed error message if failed</returns>
        public async Task<string> SendAsync(MimeMessage email)
        {
            // With an empty pickup directory, the method falls through to sending by SMTP.
            if (config.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
            {
                var directory = config.PickupDirectory;

                if (!string.IsNullOrEmpty(directory))
                {
                    // A GUID file name with FileMode.CreateNew never overwrites an existing file.
                    // A clash throws and is reported like any write error.
                    var path = Path.Combine(directory, Guid.NewGuid() + ".eml");

                    // write the email directly out to a pickup directory
                    try
                    {
                        using (var stream = new FileStream(path, FileMode.CreateNew))
                        {
                            email.WriteTo(stream);
                        }

                        return null;
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(LogSeverity.Error, e, "Failed to write email to pickup directory: " + directory);
                        return e.ToDetailedString("Error sending email");
                    }
                }
            }

            using (var client = new MailKit.Net.Smtp.SmtpClient())
            {
                // 0 is SystemDefault. Any other value is copied across, relying on
                // SecurityProtocolType and SslProtocols sharing numeric values (Tls12 is 3072 in
                // both).
                if (ServicePointManager.SecurityProtocol != 0)
                {
                    client.SslProtocols = (SslProtocols)ServicePointManager.SecurityProtocol;
                }

                client.ServerCertificateValidationCallback =
                    SslUtil.MakeCertificateValidationCallback(config.Host,
                        sendEmailConfig.TrustedHosts,
                        Logger.LogException);

                try
                {
                    // SslOptions is mapped to SecureSocketOptions by name, so an unmatched name
                    // throws here and is reported as a connection error. A missing port becomes 0,
                    // which MailKit treats as the default port for the chosen option.
                    client.Connect(config.Host, config.Port.GetValueOrDefault(), (SecureSocketOptions)Enum.Parse(typeof(SecureSocketOptions), config.SslOptions.ToString()));
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex,
                        $"Failed to connect to the email server: {config.Host}:{config.Port}");

                    return ex.ToDetailedString("Error connecting to email server");
                }

                // Credentials are used only when a username is configured and the server
                // advertises AUTH. Otherwise the message is sent unauthenticated.
                if (!string.IsNullOrEmpty(config.Username))
                {

                    // Note: since we don't have an OAuth2 token, disable
                    // the XOAUTH2 authentication mechanism.
                    client.AuthenticationMechanisms.Remove("XOAUTH2");

                    try
                    {
                        if (client.Capabilities.HasFlag(SmtpCapabilities.Authentication))
                        {
                            client.Authenticate(new System.Net.NetworkCredential(config.Username, config.Password));
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.LogException(LogSeverity.Error, e,
                            $"Failed to authenticate to the email server: {config.Host}:{config.Port}");

                        return e.ToDetailedString("Error authenticating to email server");
                    }
                }

                try
                {
                    // From is added only on the SMTP path. Messages written to the pickup
                    // directory keep only what the caller set.
                    email.From.Add(MailboxAddress.Parse(config.From));
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Invalid from address: " + config.From);
                    return ex.ToDetailedString("Invalid from address");
                }

                try
                {
                    await client.SendAsync(email);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to send email");
                    return e.ToDetailedString("Failed to send email");
                }
            }

            return null;
        }



        /// <summary>
        /// Build and address errors are logged and swallowed, and the send itself is
        /// fire-and-forget. The returned task therefore completes at once and never reports a
        /// delivery failure.
        /// </summary>
        Task IIdentityMessageService.SendAsync(IdentityMessage message)
        {
            MimeMessage email;

            try
            {
                var builder = new BodyBuilder
                {
                    HtmlBody = message.Body
                };

                email = new MimeMessage
                {
                    Subject = message.Subject,
                    Body = builder.ToMessageBody()
                };
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, "Error constructing email body");
                return Task.CompletedTask;
            }

            try
            {
                email.To.Add(MailboxAddress.Parse(message.Destination));
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, "Error in 'to' address");
                return Task.CompletedTask;
            }

            FireAndForgetTaskHelpers.FireAndForget(SendAsync(email),
                ex => Logger.LogException(LogSeverity.Error, ex, "Failed to send email to " + message.Destination));

            return Task.CompletedTask;
        }

        private string Mask(string email)
        {
            return Regex.Replace(email, @"(?<=.)[^@](?=[^@]*?@)|(?:(?<=@.)|(?!^)\G(?=[^@]*$)).(?=.*\.)", "*");
        }

        /// <summary>
        /// Starts a asynchronous task to send email.
        /// Running this more than once is not allowed.
        /// </summary>
        public void Start()
        {
            if (serviceTask != null)
            {
                throw new InvalidOperationException("Cannot start the service multiple times.");
            }

            serviceTask = LoopAsync(stopTokenSource.Token);
        }

        /// <summary>
        /// Removes times from the queue that are older than the quota window start time.
        /// </summary>
        /// <param name="queue">A queue of sent times.</param>
        /// <param name="nowUtc">The current time in OLE automation format (UTC).</param>
        /// <param name="config">SMTP configuration settings.</param>
        private static void RemoveTimesBeforeQuotaWindowStart(Queue<double> queue, double nowUtc, SmtpConfig config)
        {
            // A null queue means the host has no quota. Returning here avoids reading
            // QuotaWindowInSeconds, which may then have no value.
            if (queue is null)
            {
                return;
            }
            
            // OLE automation dates count days, so seconds are divided by 86400; a 3600-second
            // window is 0.0416667 days. Entries exactly at the window start are dropped too.
            var windowStartTimeUtc = nowUtc - config.QuotaWindowInSeconds.Value / 86400d;

            while (queue.Count > 0 && queue.Peek() <= windowStartTimeUtc)
            {
                queue.Dequeue();
            }

            return;
        }

        /// <summary>
        /// Gets all available email to send, including newly-created and expired ones, from the database for each config (a group of email whose config = <@EmailSender.SmtpHost>).
        /// <para>Checks sending quota for each group of email by reading a global dict which stores the timestamp of recently sent email.</para>
        /// Inserts any skipped emails due to quota limit back into the database.
        /// Finally, sets the email status for all the emails in the current batch and commits to the database.
        /// </summary>
        /// <param name="token">The cancellation token.</param>
        private async Task LoopAsync(CancellationToken token)
        {
            Random random = new Random();

            await TaskUtils.SwitchToThreadPool();

            while (!token.IsCancellationRequested)
            {
                try
                {
                    // If this returns false, there is no guarantee that all emails have been sent,
                    // so retry again at a later time.
                    while (!await TrySendingEmailsAsync(token))
                    {
                        // Waits a random 500 to 2000 ms before trying again after a false result.
                        await Task.Delay(TimeSpan.FromMilliseconds(1500 * random.NextDouble() + 500), token);
                    }

                    await Task.Delay(TimeSpan.FromSeconds(60), token);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from Stop ends the loop, including during either delay. Any
                    // other exception is logged and the loop goes on.
                    break;
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Warning, e, "Encountered an exception when attempting to retry sending of emails. Will continue retrying.");
                }
            }
        }

        /// <summary>
        /// Sends a single email, reads data from <paramref name="item"/>.
        /// </summary>
        /// <param name="item"><see cref="SentEmail"/> read from the Prilanex database.</param>
        /// <param name="getEmailAsync">
        /// A function that gets the mail content from the database.
        /// It is a function so that it is only called if the email is not expired.
        /// </param>
        /// <param name="client"><see cref="EmailSender"/> used to read configuration and send the email.</param>
        private static async Task<SendEmailResult> TrySendingSingleEmailAsync(SentEmail item, Func<Task<MimeMessage>> getEmailAsync, EmailSender client)
        {
            if (!item.FileId.HasValue)
            {
                return SendEmailResult.Failure("The email file does not exist.", false);
            }

            // MaxRetryTime is an OLE automation date. Once it has passed, the email fails with its
            // last stored error, if any. These checks run before any content is loaded.
            if (DateTime.UtcNow.ToOADate() > item.MaxRetryTime)
            {
                return SendEmailResult.Failure(
                    string.IsNullOrEmpty(item.ErrorMessage)
                    ? "The email could not be sent within the time available for retries."
                    : item.ErrorMessage, false);
            }

            // A host with no usable configuration defers the email instead of failing it.
            if (client?.SmtpConfig is null)
            {
                return SendEmailResult.RetryLater(false, true);
            }

            return await client.TrySendEmailAsync(getEmailAsync);
        }

        private async Task<bool> TrySendingEmailsAsync(CancellationToken token)
        {
            // There are two connections. Only db begins a transaction below, and status and error
            // writes go through statusDb, outside it.
            using (var connection = dbConnectionString.Create(true))
            using (var statusConnection = dbConnectionString.Create(true))
            {
                var db = new DbContext(connection, blobStorageProvidersConfig);
                var statusDb = new DbContext(statusConnection, blobStorageProvidersConfig);

                using (db.BeginTransaction(false))
                {
                    // No due record means nothing to do. Returning true makes the loop wait its
                    // full 60 seconds.
                    var record = await db.AcquireEmailRetryRecordAsync(DateTime.UtcNow.ToOADate());
                    if (record == null)
                    {
                        // There are no records ready for a retry yet.
                        return true;
                    }

                    List<double> sentTimeFromDb;
                    var nextAttemptSet = new HashSet<double>();

                    // Acquire nextAttemptTime from database to solve the UNIQUE KEY conflict
                    try
                    {
                        // The run's existing next-attempt times are loaded so every time written
                        // below can be made unique. A transient database error returns false, and
                        // the loop retries after a short random delay without committing.
                        sentTimeFromDb = await db.AcquireEmailRetryRecordsNextAttempTimeAsync(record.ActivityRunId);
                        nextAttemptSet = sentTimeFromDb.ToHashSet();
                    }
                    catch (Exception ex) when (db.Dialect.ClassifyException(ex) == SqlErrorType.Transient)
                    {
                        return false;
                    }

                    // Read a batch of emails, that can be resent and aren't expired, from the database.
                    // Group results by SMTP client config.
                    var emails = await statusDb.GetQueuedEmailsAsync(record.ActivityRunId, record.NextAttemptTime);

                    var emailsToRetry = new List<SentEmail>();

                    foreach (var group in emails.GroupBy(e => e.Config))
                    {
                        var smtpHost = group.Key;
                        var emailsInGroup = group.ToList();
                        var client = new EmailSender(smtpHost, sendEmailConfig);
                        var config = client.SmtpConfig;
                        Queue<double> sentTimes = null;

                        // quota limit is on
                        if (config?.SendingQuota > 0 && config.QuotaWindowInSeconds > 0)
                        {
                            // Per-host queues live in the dictionary across loop iterations, so
                            // the quota window spans batches. Only the single loop started by
                            // Start touches the dictionary.
                            if (!_sentTimeQueueDict.TryGetValue(smtpHost, out sentTimes))
                            {
                                // config not in the dictionary 
                                sentTimes = new Queue<double>();
                                _sentTimeQueueDict[smtpHost] = sentTimes;
                            }
                        }
                                               
                        var windowStartTimeUtc = DateTime.UtcNow.ToOADate();
                        // The current time is passed and the window start is derived inside. A
                        // null queue, meaning no quota, is left untouched.
                        RemoveTimesBeforeQuotaWindowStart(sentTimes, windowStartTimeUtc, config);

                        // no quota limit when there is no queue of sent times
                        int allowed = sentTimes is not null
                            ? Math.Max(0, config.SendingQuota.Value - sentTimes.Count)
                            : int.MaxValue;
                        List<SentEmail> skippedEmails = new();

                        try
                        {
                            for (var i = 0; i < emailsInGroup.Count; i++)
                            {
                                // Once the current email has been attempted, skipStartIndex points
                                // past it, so an attempted email is never also put on the skipped
                                // list.
                                int skipStartIndex = i;

                                if (allowed > 0)
                                {
                                    skipStartIndex = i + 1;

                                    var item = emailsInGroup[i];

                                    // Content is passed as a loader so that expired or file-less
                                    // emails never load it.
                                    var sendResult = await TrySendingSingleEmailAsync(item, async () => await LoadEmailAsync(db, item.FileId.Value), client);

                                    // add current time to quota window
                                    if (sendResult.QuotaConsumed && sentTimes != null)
                                    {
                                        // Only sends that consumed quota are counted. Timestamps
                                        // are enqueued in ascending order, so Peek returns the
                                        // oldest.
                                        sentTimes.Enqueue(DateTime.UtcNow.ToOADate());
                                        allowed--;
                                    }

                                    if (sendResult.Exception != null)
                                    {
                                        Logger.LogException(LogSeverity.Error, sendResult.Exception, $"Failed to send email with Id {item.Id}, subject '{item.Subject}' to '{Mask(item.To)}' for ActivityRunId {item.ActivityRunId}");
                                    }

                                    var errorMessage = Utilities.FullMessage(sendResult.Exception, sendResult.Message);

                                    // A null status means the send should be retried. Only the
                                    // first error for an email is stored, so the original cause
                                    // survives later attempts.
                                    if (sendResult.Status == null)
                                    {
                                        // Some error occured. Add the email to the email-retry list.
                                        if (string.IsNullOrEmpty(item.ErrorMessage) && !string.IsNullOrEmpty(errorMessage))
                                        {
                                            await statusDb.UpdateSentEmailErrorMessageAsync(item.ActivityRunId, item.Id, errorMessage);
                                        }

                                        emailsToRetry.Add(item);

                                        if (!sendResult.SkipRemaining)
                                        {
                                            continue;
                                        }

                                        // When the result asks to skip the rest, the remaining
                                        // emails for this host go to the retry list untried,
                                        // without consuming quota.
                                        for (int j = i + 1; j < emailsInGroup.Count; j++)
                                        {
                                            var emailItem = emailsInGroup[j];

                                            // Only record the error if this is the first time sending this email.
                                            if (string.IsNullOrEmpty(emailItem.ErrorMessage) && !string.IsNullOrEmpty(errorMessage))
                                            {
                                                await statusDb.UpdateSentEmailErrorMessageAsync(item.ActivityRunId, emailItem.Id, errorMessage);
                                            }

                                            emailsToRetry.Add(emailItem);
                                        }

                                        // Won't retry any more of the emails for this SMTP host.
                                        break;
                                    }

                                    // Mark the email as sent or failed.
                                    await SetSentEmailStatusAsync(statusDb, item, errorMessage);
                                }
                                // Quota exhausted: skip the remaining emails.
                                if (allowed == 0)
                                {
                                    // With a quota of 3 and 2 sends already in the window, the
                                    // first email is sent. If that send consumes quota, allowed
                                    // drops to 0 and emails from index 1 onward are skipped. If
                                    // allowed was 0 from the start, skipping begins at index 0.
                                    for (int j = skipStartIndex; j < emailsInGroup.Count; j++)
                                    {
                                        skippedEmails.Add(emailsInGroup[j]);
                                    }

                                    break;
                                }
                            }
                        }
                        finally
                        {
                            // Make sure the client gets disconnected.
                            await client.CloseAsync();
                        }

                        if (skippedEmails.Any())
                        {
                            // Skipped emails are rescheduled for when the oldest recorded send
                            // leaves the quota window. For example, oldest 45000.5 plus 3600
                            // seconds gives 45000.5 + 3600/86400 = 45000.541667. The queue is
                            // never empty here, because allowed is 0 only when the queue holds at
                            // least SendingQuota entries.
                            var sentTime = sentTimes.Peek() + config.QuotaWindowInSeconds.Value / 86400d;

                            while (nextAttemptSet.Contains(sentTime))
                            {
                                // One step is 1/86400000 of a day, which is one millisecond. The
                                // time is nudged forward until it differs from every next-attempt
                                // time already used for this run.
                                sentTime += 1.0 / 86400000;
                            }

                            // Recording the time keeps later groups and the retry record below
                            // from picking the same value.
                            nextAttemptSet.Add(sentTime);

                            // insert new retry record with sent time
                            await db.InsertEmailRetryRecordAsync(record.ActivityRunId, record.FailedAttempts, sentTime, record.AttemptInterval);

                            // update retry time in sent_email table for this batch of email
                            foreach (var email in skippedEmails)
                            {
                                await db.UpdateSentEmailSentTimeAsync(email.ActivityRunId, email.Id, sentTime);
                            }
                        }

                        sentTimes = null;
                    }

                    // Setup the record for retrying sending some of the emails sooner.
                    if (emailsToRetry.Count > 0)
                    {
                        // Backoff doubles the interval in minutes: 1, 2, 4, 8, 16, 32. Then 64
                        // exceeds 32 and the interval restarts at 1.
                        var interval = record.AttemptInterval * 2;

                        if (interval > 32)
                        {
                            interval = 1;
                        }

                        var sentTime = DateTime.UtcNow;

                        sentTime = sentTime.AddMinutes(interval);

                        var roundedTime = sentTime.ToOADate();

                        while (nextAttemptSet.Contains(roundedTime))
                        {
                            roundedTime += 1.0 / 86400000;
                        }

                        // update retry time in email retry record 
                        await db.UpdateEmailRetryRecordAsync(record.ActivityRunId, record.FailedAttempts, record.FailedAttempts + 1,
                        record.NextAttemptTime, roundedTime, interval);

                        // update retry time in sent_email table for this batch of email
                        foreach (var email in emailsToRetry)
                        {
                            await db.UpdateSentEmailSentTimeAsync(email.ActivityRunId, email.Id, roundedTime);
                        }
                    }
                    else
                    {
                        // Done retrying
                        await db.DeleteEmailRetryRecordAsync(record.ActivityRunId, record.FailedAttempts, record.NextAttemptTime);
                    }

                    // Commit is reached only when the whole batch finishes. If anything throws,
                    // retry-record changes made through db are not committed. Emails already sent
                    // and writes made through statusDb remain.
                    db.Transaction.Commit();

                    return true;
                }
            }
        }

        /// <summary>
        /// Sets <paramref name="error"/> and sets SENT/FAILED status on the sent email item of <paramref name="statusDb"/>.
        /// </summary>
        /// <param name="statusDb"></param>
        /// <param name="item"></param>
        /// <param name="error"></param>
        private static async Task SetSentEmailStatusAsync(DbContext statusDb, SentEmail item, string error)
        {
            // If the email was sent successfully, clear the file entry.
            bool sent = string.IsNullOrEmpty(error);
            // A retained email keeps its stored file even after a successful send. A failed email
            // always keeps it.
            bool setNull = sent && !item.Retain;

            if (setNull && item.FileId.HasValue)
            {
                await statusDb.ClearFileEntryAsync(item.FileId.Value);
            }

            await statusDb.UpdateSentEmailStatusAsync(
                item.ActivityRunId,
                item.Id,
                setNull ? null : (long?)0,
                (sent ? SentEmailStatus.Sent : SentEmailStatus.Failed).ToString(),
                DateTime.UtcNow.ToOADate(),
                error);
        }

        private async Task<MimeMessage> LoadEmailAsync(DbContext db, long fileId)
        {
            // An empty entry yields a null message, and the stream is disposed either way.
            var (stream, _, _, length) = await db.DownloadFileEntryAsync(fileId);

            using (stream)
            {
                if (length == 0)
                {
                    return null;
                }

                return await MimeMessage.LoadAsync(stream);
            }
        }

        /// <summary>
        /// Waits for the asynchronous task started by <see cref="Start"/>
        /// to stop.
        /// </summary>
        public void Stop()
        {
            // The token source is never recreated, so no new loop can run after Stop. Wait blocks
            // until the loop has exited.
            stopTokenSource.Cancel();

            if (serviceTask != null)
            {
                serviceTask.Wait();
            }
        }
    }
}
