/*
 * Watches mailboxes for new mail and turns each matching message into a stored file, a
 * per-activity trigger record and queued activity runs. EmailChecker loads activities that carry
 * email trigger settings, groups them by connection name and starts one Exchange (EWS) or IMAP
 * connection per group; Stop cancels the shared token and tears every connection down. Each
 * connection alternates between opening its server session and a check pass. A pass reads each
 * trigger's saved position from the database, fetches newer messages in blocks of 200 and filters
 * them. It writes matches to temporary .eml files, then uploads them and writes trigger and check
 * records in one transaction. Flags under checkingLock keep an open and a check from overlapping
 * on one connection, a per-connection semaphore serialises use of the server objects and file
 * maps, and RetryHelper repeats steps that return null with growing delays.
 */
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using MimeKit;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Task = System.Threading.Tasks.Task;

namespace PrilaNex.ActivityRunner
{
    public partial class EmailChecker
    {
        /// <summary>
        /// The schema lists are copied into hash sets for the lookups in GetEmailTriggerActivities.
        /// The connection info map, trustedHosts and wakeup are kept as given and handed to the
        /// connections built in UpdateTriggers.
        /// </summary>
        public EmailChecker(
            DbConnectionConfig dbConnectionString, BlobStorageProvidersConfig blobStorageProvidersConfig, Dictionary<string, EmailConnectionInfo> connectionInfos, List<string> allowedSchemas, List<string> disallowedSchemas,
            HashSet<string> trustedHosts, Action wakeup)
        {
            this.dbConnectionString = dbConnectionString;
            this.blobStorageProvidersConfig = blobStorageProvidersConfig;
            this.connectionInfos = connectionInfos;
            this.allowedSchemas = new HashSet<string>(allowedSchemas);
            this.disallowedSchemas = new HashSet<string>(disallowedSchemas);
            this.trustedHosts = trustedHosts;
            this.wakeup = wakeup;
        }

        /// <summary>
        /// Creates the token source that every connection and retry loop observes, then loads
        /// triggers and opens connections. Being async void, it returns to its caller at the first
        /// await, so the caller does not wait for connections to open. Stop uses the token source
        /// made here, so Start must have run first.
        /// </summary>
        public async void Start()
        {
            this.stoppingTokenSource = new CancellationTokenSource();
            await this.UpdateTriggers();
        }

        /// <summary>
        /// Cancelling first lets retry delays, polling loops and pending opens see stopping before
        /// each connection's teardown runs under its own semaphore. RetryIndefinitely and the IMAP
        /// listen loop also treat ObjectDisposedException from the disposed source as a stop.
        /// </summary>
        public void Stop()
        {
            stoppingTokenSource.Cancel();
            foreach (EmailConnection connection in connections.Values)
            {
                connection.Stop();
            }

            connections.Clear();
            stoppingTokenSource.Dispose();
        }

        /// <summary>
        /// The database read is retried until it yields a list. The result is null only when the
        /// token is cancelled or disposed during a retry wait, and then nothing is started.
        /// Activities whose settings fail TriggerInfo.Create are dropped, and each remaining group
        /// of triggers sharing a connection name gets one connection.
        /// </summary>
        private async Task UpdateTriggers()
        {
            var activities = await retryHelper.RetryIndefinitely(GetEmailTriggerActivities, stoppingTokenSource.Token);

            if (activities == null)
            {
                return;
            }

            var connectionTasks = new List<Task>();

            var triggersByConnection = new List<TriggerInfo>();
            foreach (var activity in activities)
            {
                var trigger = TriggerInfo.Create(activity);
                if (trigger != null)
                {
                    triggersByConnection.Add(trigger);
                }
            }

            // Names are grouped ignoring case. Example: triggers naming Main and main form one
            // group keyed by whichever spelling came first, and that key is used for the lookup
            // below and as the key in connections.
            foreach (var grouping in triggersByConnection.GroupBy(t => t.EmailTriggerInfo.ConnectionName, StringComparer.InvariantCultureIgnoreCase))
            {
                var connectionName = grouping.Key;

                // An unknown name only logs a warning, and that group's activities get no
                // connection.
                if (!connectionInfos.TryGetValue(connectionName, out var connectionInfo))
                {
                    Logger.LogMessage(LogSeverity.Warn, $"Email triggers for activities {string.Join(", ", grouping.Select(t => t.Activity.Name))} will not work " +
                        $"because connection {connectionName} was not found in emailConnections.config.");
                    continue;
                }

                EmailConnection connection;
                // EWS and EWSOAuth share ExchangeConnection, which reads the type again to choose
                // basic credentials or an OAuth token. Type names are compared ignoring case.
                if (AppModel.StringUtils.EqualsI(connectionInfo.Type, "EWS") || AppModel.StringUtils.EqualsI(connectionInfo.Type, "EWSOAuth"))
                {
                    connection = new ExchangeConnection(connectionName, this.dbConnectionString, this.blobStorageProvidersConfig, connectionInfo,
                        this.wakeup, stoppingTokenSource.Token);
                }
                else if (AppModel.StringUtils.EqualsI(connectionInfo.Type, "IMAP"))
                {
                    connection = new IMAPConnection(connectionName, this.dbConnectionString, this.blobStorageProvidersConfig, trustedHosts, connectionInfo,
                        this.wakeup, stoppingTokenSource.Token);
                }
                else
                {
                    Logger.LogMessage(LogSeverity.Warn, $"Email triggers for activities {string.Join(", ", grouping.Select(t => t.Activity.Name))} will not work " +
                        $"because connection {connectionName} has an unsupported type of {connectionInfo.Type}.");
                    continue;
                }

                // The connection is registered before Start so Stop can reach it even while its
                // open is still retrying.
                connections[connectionName] = connection;
                // Triggers are set before Start because opening, its error messages and every
                // check pass read them.
                connection.SetTriggerInfos(grouping.ToList());
                connectionTasks.Add(connection.Start());
            }

            // Each Start task finishes once its connection's open attempt ends with success or
            // failure. Check passes started after a successful open keep running and are not
            // awaited here.
            await Task.WhenAll(connectionTasks);
        }

        /// <summary>
        /// Returns null on any connection or query error so RetryIndefinitely tries again. An empty
        /// list is a valid result that ends retrying. Inputs are loaded for each kept activity
        /// because TriggerInfo.Create looks up the email input by name.
        /// </summary>
        private async Task<List<Activity>> GetEmailTriggerActivities()
        {
            using (var dbc = this.dbConnectionString.Create(readOnly: false))
            {
                var db = new DbContext(dbc, this.blobStorageProvidersConfig);
                try
                {
                    db.OpenConnection();
                }

                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, "Failed to connect to the database");
                    return null;
                }

                try
                {
                    var activities = await db.GetActivitiesWithEmailTriggerAsync();

                    activities = activities.Where(a =>
                    {
                        // Schema rule: with an empty allowed set every schema passes, otherwise
                        // only listed ones. A schema in the disallowed set is excluded even when
                        // also allowed. Example: allowed {A}, disallowed {A} gives A false;
                        // allowed empty, disallowed {B} gives A true and B false.
                        bool result = allowedSchemas.Count == 0;
                        if (allowedSchemas.Contains(a.Schema))
                        {
                            result = true;
                        }

                        if (disallowedSchemas.Contains(a.Schema))
                        {
                            result = false;
                        }

                        return result;

                    }).ToList();

                    // Inputs are queried one activity at a time over the same open connection.
                    foreach (var activity in activities)
                    {
                        activity.Inputs = await db.GetActivityInputsAsync(activity.Id);
                    }

                    return activities;
                }

                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, "Failed to get activities with email triggers");
                    return null;
                }
            }
        }

        /// <summary>
        /// Completed tasks for the three outcomes let steps with synchronous bodies satisfy the
        /// Task&lt;string&gt; signature RetryIndefinitely expects without allocating.
        /// </summary>
        private static readonly Task<string> successTask = Task.FromResult(success);
        private static readonly Task<string> failureTask = Task.FromResult(failure);
        private static readonly Task<string> retryTask = Task.FromResult(retry);

        /// <summary>
        /// Each retried step ends in one of three outcomes: success ends retrying, failure ends
        /// retrying and makes the caller give up, and retry (null) makes RetryIndefinitely wait and
        /// call again. Callers test for != success, so a null returned after cancellation also
        /// counts as giving up.
        /// </summary>
        private const string success = "success";
        private const string failure = "failure";
        private const string retry = null;

        /// <summary>
        /// Common shape of both connection kinds: triggers are set first, Start opens the session
        /// and begins checking, and Stop releases the session.
        /// </summary>
        private abstract class EmailConnection
        {
            public abstract void SetTriggerInfos(List<TriggerInfo> triggers);

            public abstract Task Start();

            public abstract void Stop();
        }
        /// <summary>
        /// Watches one Exchange Inbox through an EWS streaming subscription. The service,
        /// subscription and connection objects, the trigger list and the two file maps are read and
        /// written while holding semaphore. The starting, checking and pending flags are read and
        /// written under checkingLock.
        /// </summary>
        private class ExchangeConnection : EmailConnection
        {
            public ExchangeConnection(string connectionName, DbConnectionConfig dbConnectionString, BlobStorageProvidersConfig blobStorageProvidersConfig,
                EmailConnectionInfo info, Action wakeup, CancellationToken cancellationToken)
            {
                this.stoppingToken = cancellationToken;
                this.semaphore.Wait();
                this.connectionName = connectionName;
                this.dbConnectionString = dbConnectionString;
                this.blobStorageProvidersConfig = blobStorageProvidersConfig;
                this.connectionInfo = info;
                this.wakeup = wakeup;
                this.semaphore.Release();
            }

            /// <summary>
            /// The list is swapped under the semaphore, so the swap cannot land in the middle of a
            /// locked step that iterates triggers.
            /// </summary>
            public override void SetTriggerInfos(List<TriggerInfo> triggers)
            {
                this.semaphore.Wait();
                try
                {
                    this.triggers = triggers;
                }
                finally
                {
                    this.semaphore.Release();
                }
            }

            /// <summary>
            /// Returns at once if an open is already under way. During a check pass it only sets
            /// startPending, and the pass's continuation calls Start again when the pass ends.
            /// Otherwise it marks starting and retries OpenSubscription until that reports success
            /// or failure. When opening ends in failure or cancellation, starting is left set, so
            /// later Start and Process calls return early.
            /// </summary>
            public override async Task Start()
            {
                lock (this.checkingLock)
                {
                    if (this.starting)
                    {
                        return;
                    }

                    if (this.checking)
                    {
                        this.startPending = true;
                        return;
                    }

                    this.starting = true;
                    this.startPending = false;
                }

                var helper = new RetryHelper();
                if (await helper.RetryIndefinitely(OpenSubscription, this.stoppingToken) != success)
                {
                    return;
                }

                lock (this.checkingLock)
                {
                    this.starting = false;
                }

                // A check pass follows every successful open, so mail that arrived while
                // disconnected is picked up. Process is not awaited.
                Process();
            }

            /// <summary>
            /// Opens the session in three stages, each under the semaphore. It builds an
            /// ExchangeService if none exists, sets the URL only when the service was just built,
            /// then creates, attaches and opens the streaming subscription. Stages whose objects
            /// already exist are skipped, so after a disconnect only Open runs. A null
            /// exchangeService, left by Cleanup or a failed subscribe, makes the next attempt
            /// rebuild everything.
            /// </summary>
            private async Task<string> OpenSubscription()
            {
                if (this.stopping)
                {
                    return failure;
                }

                // autoDiscover records that a new service was built here, so the URL stage runs
                // for it and not for a service that already had its URL.
                var autoDiscover = false;
                await this.semaphore.WaitAsync();
                try
                {
                    if (this.exchangeService == null)
                    {
                        autoDiscover = true;

                        if (!AppModel.StringUtils.EqualsI(connectionInfo.Type, "EWSOAuth"))
                        {
                            // A missing or unknown Version string falls back to Exchange2013_SP1
                            // instead of failing. Enum.TryParse is called without ignoreCase, so
                            // the name must match the enum's casing.
                            if (!Enum.TryParse(connectionInfo.Version, out ExchangeVersion version))
                            {
                                Logger.LogMessage(LogSeverity.Info, "Failed to parse version " + connectionInfo.Version + " from email connection string. Falling back to Exchange2013_SP1");
                                version = ExchangeVersion.Exchange2013_SP1;
                            }
                            try
                            {
                                this.exchangeService = new ExchangeService(version);

                                // An empty Domain uses the two-argument WebCredentials form;
                                // otherwise the domain is passed as well.
                                if (String.IsNullOrEmpty(connectionInfo.Domain))
                                {
                                    this.exchangeService.Credentials = new WebCredentials(connectionInfo.Email, connectionInfo.Password);
                                }
                                else
                                {
                                    this.exchangeService.Credentials = new WebCredentials(connectionInfo.Email, connectionInfo.Password, connectionInfo.Domain);
                                }
                                // The credentials set above are used instead of the process
                                // account.
                                this.exchangeService.UseDefaultCredentials = false;
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(
                                    LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                    $"because an ExchangeService object could not be created for {connectionName}. The operation will not be retried.");
                                // Construction errors are treated as configuration problems:
                                // failure stops the retry loop, and Start gives up on this
                                // connection.
                                return failure;
                            }
                        }
                        else
                        {
                            AuthenticationResult result;
                            try
                            {
                                // Client-credentials flow: the app's ClientId, ClientSecret and
                                // TenantId obtain a token for the Exchange Online resource. A
                                // proxy-aware HttpClient factory is used only when WebProxyAddress
                                // is set.
                                var builder = ConfidentialClientApplicationBuilder
                                    .Create(connectionInfo.ClientId)
                                    .WithClientSecret(connectionInfo.ClientSecret)
                                    .WithTenantId(connectionInfo.TenantId);

                                if (!string.IsNullOrEmpty(connectionInfo.WebProxyAddress))
                                {
                                    builder = builder.WithHttpClientFactory(new ProxyBasedHttpClientFactory(connectionInfo));
                                }
                                var daemonConfigApp = builder.Build();

                                // A .default scope requests the application permissions already
                                // granted to the app for that resource.
                                string[] scopes = { "https://outlook.office365.com/.default" };
                                result = await daemonConfigApp.AcquireTokenForClient(scopes).ExecuteAsync();
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(
                                    LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                    $"because OAuth for Exchange connection {connectionName} failed. Will retry with fresh service object.");
                                // Token errors are retried. exchangeService is still null, so the
                                // next attempt requests a fresh token.
                                return retry;
                            }

                            try
                            {
                                // An application token reaches a mailbox through impersonation, so
                                // the configured address is impersonated. It is also sent as the
                                // X-AnchorMailbox header to route requests to that mailbox.
                                this.exchangeService = new ExchangeService();
                                this.exchangeService.Credentials = new OAuthCredentials(result.AccessToken);
                                this.exchangeService.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, connectionInfo.Email);
                                this.exchangeService.HttpHeaders.Add("X-AnchorMailbox", connectionInfo.Email);

                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(
                                    LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                    $"because an ExchangeService object could not be created for {connectionName}. The operation will not be retried.");
                                return failure;
                            }
                        }
                    }
                }
                finally
                {
                    this.semaphore.Release();
                }

                // Only a newly built service needs its URL. This stage is retried on its own so a
                // failed auto-discovery does not rebuild credentials or fetch a new token.
                if (autoDiscover)
                {
                    var helper = new RetryHelper();
                    if (await helper.RetryIndefinitely(() =>
                    {
                        // Checked on every attempt so a retrying auto-discovery ends after Stop.
                        if (this.stopping)
                        {
                            return failureTask;
                        }

                        // A synchronous Wait is used because this lambda is not async; it hands
                        // back one of the cached completed tasks.
                        this.semaphore.Wait();
                        try
                        {
                            // The proxy is set before any URL work so auto-discovery requests also
                            // go through it.
                            if (!string.IsNullOrEmpty(connectionInfo.WebProxyAddress))
                            {
                                this.exchangeService.WebProxy = ProxyBasedHttpClientFactory.CreateProxy(connectionInfo);
                            }

                            // URL choice: a configured Url is used as is. Otherwise EWSOAuth uses
                            // the fixed Exchange Online endpoint, and the other types run
                            // auto-discovery on the mailbox address.
                            if (String.IsNullOrEmpty(connectionInfo.Url))
                            {
                                if (AppModel.StringUtils.EqualsI(connectionInfo.Type, "EWSOAuth"))
                                {
                                    this.exchangeService.Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx");
                                }
                                else
                                {
                                    // Only an explicit setting changes SCP lookup; a null setting
                                    // keeps the service default.
                                    if (connectionInfo.EnableScpLookup != null)
                                    {
                                        this.exchangeService.EnableScpLookup = connectionInfo.EnableScpLookup.Value;
                                    }

                                    string url = null;
                                    Logger.LogMessage(LogSeverity.Debug, "Attempting auto-discovery of Url for exchange connection " + connectionName);
                                    // The redirect callback accepts every https URL that
                                    // auto-discovery offers. The callback also captures the URL
                                    // for the log.
                                    this.exchangeService.AutodiscoverUrl(connectionInfo.Email, u =>
                                    {
                                        url = u;
                                        return new Uri(u).Scheme == Uri.UriSchemeHttps;
                                    });
                                    Logger.LogMessage(LogSeverity.Debug, "Exchange connection " + connectionName + " was configured with url " + url + " via auto-discovery");
                                }
                            }
                            else
                            {
                                this.exchangeService.Url = new Uri(connectionInfo.Url);
                            }

                            return successTask;
                        }
                        catch (Exception ex)
                        {
                            // Auto-discovery errors may be transient and are retried. A configured
                            // Url that fails will fail the same way each time, so that case
                            // returns failure and the connection gives up.
                            if (String.IsNullOrEmpty(connectionInfo.Url))
                            {
                                Logger.LogException(LogSeverity.Warn, ex,
                                    $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                    $"because auto-discovery of url failed for Exchange connection {connectionName}. Will continue retrying.");
                                return retryTask;
                            }
                            else
                            {
                                Logger.LogException(LogSeverity.Warn, ex,
                                    $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                    $"because setting configured url {connectionInfo.Url} failed for Exchange connection {connectionName}.");
                                return failureTask;
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }, this.stoppingToken) != success)
                    {
                        return failure;
                    }
                }

                // Checked again because the URL stage may have spent many retries.
                if (this.stopping)
                {
                    return failure;
                }

                await this.semaphore.WaitAsync();
                try
                {
                    // The subscription and its connection survive a disconnect, so this block and
                    // the next run only on the first open or after Cleanup.
                    if (this.subscription == null)
                    {
                        try
                        {
                            Logger.LogMessage(LogSeverity.Debug, "Attempting to subscribe to streaming notifications for Exchange connection " + connectionName + ".");
                            // Only NewMail events in the Inbox are delivered. They carry no
                            // message data that is used; each one just requests a check pass.
                            this.subscription = this.exchangeService.SubscribeToStreamingNotifications(
                                new FolderId[] { new FolderId(WellKnownFolderName.Inbox) }, EventType.NewMail);
                            Logger.LogMessage(LogSeverity.Debug, "Subscription to streaming notifications for Exchange connection " + connectionName + " succeeded.");
                        }

                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                $"because a subscription to streaming notifications for Exchange connection {connectionName} could not be created. Will retry with fresh service object.");
                            // Dropping the service makes the next attempt rebuild it and redo URL
                            // discovery.
                            this.exchangeService = null;
                            return retry;
                        }
                    }

                    if (this.subscriptionConnection == null)
                    {
                        try
                        {
                            Logger.LogMessage(LogSeverity.Debug, "Attempting to create streaming subscription connection for Exchange connection " + connectionName + ".");
                            // 30 is the connection lifetime in minutes. When it ends the
                            // connection raises OnDisconnect, whose handler calls Start, and the
                            // open stage below reopens the same object.
                            this.subscriptionConnection = new StreamingSubscriptionConnection(this.exchangeService, 30);
                            Logger.LogMessage(LogSeverity.Debug, "Streaming subscription connection for Exchange connection " + connectionName + " created successfully.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                $"because a streaming subscription connection for Exchange connection {connectionName} could not be created. Will retry with fresh service object.");
                            // Cleanup unsubscribes and nulls all three objects, so the retry
                            // starts from a fresh service.
                            this.Cleanup();
                            return retry;
                        }

                        try
                        {
                            Logger.LogMessage(LogSeverity.Debug, "Attempting to add notification subscription to subscription connection for Exchange connection " + connectionName + ".");
                            this.subscriptionConnection.AddSubscription(this.subscription);
                            // Handlers are attached only when the connection object is created, so
                            // reopening after a disconnect does not add them twice.
                            this.subscriptionConnection.OnNotificationEvent += Connection_OnNotificationEvent;
                            this.subscriptionConnection.OnDisconnect += Connection_OnDisconnect;
                            Logger.LogMessage(LogSeverity.Debug, "Adding notification subscription to subscription connection for Exchange connection " + connectionName + " succeeded.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                                $"because a subscription could not be added to the streaming subscription connection for Exchange connection {connectionName}. Will retry with fresh service object.");
                            this.Cleanup();
                            return retry;
                        }
                    }
                    try
                    {
                        // On a reopen after OnDisconnect this is the only stage that does work.
                        if (!this.subscriptionConnection.IsOpen)
                        {
                            Logger.LogMessage(LogSeverity.Debug, "Attempting to open subscription connection for Exchange connection " + connectionName);
                            this.subscriptionConnection.Open();
                            Logger.LogMessage(LogSeverity.Debug, "Email subscription for connection " + connectionName + " opened successfully");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Warn, ex, $"Email triggers for activities {string.Join(", ", triggers.Select(t => t.Activity.Name))} will not work " +
                            $"because the streaming subscription connection for Exchange connection {connectionName} could not be reopened. Will retry with fresh service object.");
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

            /// <summary>
            /// The pass searches by time, so the event data is not needed. Several notifications
            /// during one pass collapse into a single pending rerun.
            /// </summary>
            private void Connection_OnNotificationEvent(object sender, NotificationEventArgs args)
            {
                Process();
            }

            /// <summary>
            /// Runs one check pass at a time per connection. During an open it drops the request,
            /// since Start runs a pass after opening; during a pass it sets checkPending. The pass
            /// runs through RetryIndefinitely without being awaited. Its continuation clears
            /// checking, then runs a deferred Start if one was requested, else a deferred Process.
            /// Task.Run makes those calls take checkingLock after this block has released it.
            /// </summary>
            private void Process()
            {
                lock (this.checkingLock)
                {
                    if (this.starting)
                    {
                        return;
                    }

                    if (this.checking)
                    {
                        this.checkPending = true;
                        return;
                    }

                    this.checking = true;
                    this.checkPending = false;
                }

                var helper = new RetryHelper();
                helper.RetryIndefinitely(ProcessActual, this.stoppingToken)
                    .ContinueWith(t =>
                    {
                        lock (this.checkingLock)
                        {
                            this.checking = false;

                            // A faulted pass or a stop ends the cycle, and any pending request is
                            // not run.
                            if (t.IsFaulted || stopping)
                            {
                                return;
                            }

                            // startPending is served before checkPending because Start itself ends
                            // with a check pass.
                            if (this.startPending)
                            {
                                Task.Run(() => Start());
                                return;
                            }

                            if (this.checkPending)
                            {
                                Task.Run(() => Process());
                            }
                        }
                    });
            }

            /// <summary>
            /// Prepares a check pass and returns checkTime, the earliest point to search from, or
            /// false on a database error so the pass is retried. Each trigger first gets now as its
            /// previous position and an empty Items list, and its saved check record, if any,
            /// overrides that. checkTime is the oldest saved time, never later than now. Example:
            /// now 10:30, trigger A saved 10:00, trigger B never saved: A starts at 10:00, B at
            /// 10:30, checkTime is 10:00.
            /// </summary>
            private bool GetLastReceivedTimesAndExistingFileIds(out DateTime checkTime)
            {
                this.semaphore.Wait();
                try
                {
                    var now = DateTime.UtcNow;

                    checkTime = now;

                    using (var dbc = this.dbConnectionString.Create(readOnly: false))
                    {
                        var db = new DbContext(dbc, this.blobStorageProvidersConfig);
                        try
                        {
                            db.OpenConnection();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, "Failed to connect to the database. The operation will be retried");
                            return false;
                        }

                        var triggersByActivity = this.triggers.ToDictionary(t => t.Activity.Id, t => t);

                        foreach (var t in this.triggers)
                        {
                            // A trigger with no record starts at now, so mail already in the Inbox
                            // when the trigger is first seen is not processed for it.
                            t.PrevLastReceived = now;
                            t.PrevLastUidValidity = 0;
                            t.PrevLastUid = 0;
                            t.Items = new List<object>();
                        }

                        try
                        {
                            foreach (var r in db.GetEmailCheckRecords(this.triggers.Select(t => t.Activity.Id).ToList()))
                            {
                                // Stored times are OLE automation dates holding UTC. FromOADate
                                // yields an unspecified kind, so the ticks are rewrapped as UTC
                                // for the comparisons with EWS times.
                                var lastReceived = new DateTime(DateTime.FromOADate(r.LastReceivedTime).Ticks, DateTimeKind.Utc);

                                var trigger = triggersByActivity[r.ActivityId];
                                trigger.PrevLastReceived = lastReceived;
                                trigger.PrevLastUidValidity = r.LastUidValidity;
                                trigger.PrevLastUid = r.LastUid;

                                if (lastReceived < checkTime)
                                {
                                    checkTime = lastReceived;
                                }
                            }

                            // Last* is the position this pass advances. Prev* stays fixed as the
                            // lower bound used by the filter step.
                            foreach (var t in this.triggers)
                            {
                                t.LastReceived = t.PrevLastReceived;
                                t.LastUidValidity = t.PrevLastUidValidity;
                                t.LastUid = t.PrevLastUid;
                            }

                            // Trigger records since checkTime map message ids to stored file ids,
                            // so a message already uploaded for any trigger is not downloaded
                            // again.
                            this.emailFileIds.Clear();
                            foreach (var r in db.GetEmailTriggerRecords(checkTime.ToOADate(), this.triggers.Select(t => t.Activity.Id).ToList()))
                            {
                                this.emailFileIds[r.Id] = r.FileId;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"Failed to get email check records from database. The operation will be retried");
                            return false;
                        }
                    }
                }
                finally
                {
                    this.semaphore.Release();
                }

                return true;
            }

            /// <summary>
            /// One check pass. Positions are loaded, then Inbox mail received at or after checkTime
            /// is paged through, 200 per page, oldest first. Each page is filtered and saved to
            /// temp files under the semaphore, then recorded by its own retried database step with
            /// the semaphore released, so the saved position advances page by page. Server errors
            /// tear down the session, request a restart and end the pass.
            /// </summary>
            private async Task<string> ProcessActual()
            {
                if (this.stopping)
                {
                    return failure;
                }

                if (!GetLastReceivedTimesAndExistingFileIds(out DateTime checkTime))
                {
                    return retry;
                }

                SearchFilter receivedSinceFilter = null;
                Folder inbox = null;
                ItemView view = null;
                FindItemsResults<Item> results;

                while (true)
                {
                    if (this.stopping)
                    {
                        return failure;
                    }

                    await this.semaphore.WaitAsync();

                    try
                    {
                        Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Attempting to fetch upto 200 emails with offset {view?.Offset ?? 0} received after {checkTime.ToString("dd/MMM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)} for exchange connection {connectionName}"));

                        // The filter, folder and first view are created once per pass; later pages
                        // get a new ItemView at the next offset.
                        if (view == null)
                        {
                            receivedSinceFilter = new SearchFilter.IsGreaterThanOrEqualTo(EmailMessageSchema.DateTimeReceived, checkTime);
                            inbox = Folder.Bind(this.exchangeService, WellKnownFolderName.Inbox);
                            view = new ItemView(200);
                        }

                        // Ascending order makes each trigger's LastReceived end at the newest
                        // message of the page.
                        view.OrderBy.Add(EmailMessageSchema.DateTimeReceived, SortDirection.Ascending);
                        results = inbox.FindItems(receivedSinceFilter, view);
                        // FindItems returns only base properties, so the headers the filters read
                        // are loaded in one batch call; an empty page skips the call.
                        if (results.Items.Count > 0)
                        {
                            this.exchangeService.LoadPropertiesForItems(results.Items, HeadersPropertySet);
                        }

                        Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Found {results.Items.Count} emails with offset {view?.Offset ?? 0} received after {checkTime.ToString("dd/MMM/yyyy HH:mm:ss", CultureInfo.InvariantCulture)} for exchange connection {connectionName}. Attempting to check if these emails match filter conditions"));

                        ApplyFiltersAndSaveEmailsToFiles(results, out var newEmailCount);

                        Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Found {newEmailCount} new emails that match conditions for exchange connection {connectionName}."));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Warn, ex, $"Failed to get emails from exchange connection {connectionName}. The operation will be retried with a fresh service object");
                        // Cleanup drops the service so the restart rebuilds it. Start sees
                        // checking still set and only sets startPending, and Process's
                        // continuation runs Start once this pass returns failure.
                        this.Cleanup();
                        this.Start();
                        return failure;
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }

                    var helper = new RetryHelper();
                    // The page's matches are recorded before the next page is fetched. Any result
                    // other than success, including null after cancellation, ends the pass without
                    // reading more pages.
                    if (await helper.RetryIndefinitely(() => InsertEmailTriggersAndQueueRunsActual(checkTime), this.stoppingToken) != success)
                    {
                        return failure;
                    }

                    if (this.stopping)
                    {
                        return failure;
                    }

                    await this.semaphore.WaitAsync();

                    try
                    {
                        // MoreAvailable and NextPageOffset come from the last FindItems result.
                        // Example: a first page at offset 0 with more mail gives a next view at
                        // offset 200.
                        if (!results.MoreAvailable)
                        {
                            break;
                        }

                        view = new ItemView(200, results.NextPageOffset.Value);
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return success;
            }

            /// <summary>
            /// Every trigger is checked against each message. A message older than the trigger's
            /// previous position is skipped for it; otherwise it matches when the trigger has no
            /// condition or Filter returns true. A matching message neither stored nor saved in
            /// this pass is downloaded once as MIME into Temp under a random .eml name, keyed by
            /// its EWS id. It is added to the Items of every trigger it matches.
            /// </summary>
            private void ApplyFiltersAndSaveEmailsToFiles(FindItemsResults<Item> results, out int newEmailCount)
            {
                newEmailCount = 0;
                // Items that are not EmailMessage instances are skipped.
                foreach (var message in results.Items.OfType<EmailMessage>())
                {
                    foreach (var trigger in this.triggers)
                    {
                        // LastReceived advances even for messages that do not match, so the saved
                        // position moves past them.
                        var receivedTime = message.DateTimeReceived.ToUniversalTime();
                        trigger.LastReceived = receivedTime;

                        // A message exactly at PrevLastReceived still passes, because the search
                        // uses greater-or-equal. The insert step skips any pair already recorded
                        // for the activity.
                        if (receivedTime < trigger.PrevLastReceived)
                        {
                            continue;
                        }

                        if (trigger.EmailTriggerInfo.Condition == null
                            || this.Filter(message, trigger.EmailTriggerInfo.Condition))
                        {
                            if (!this.emailFileIds.ContainsKey(message.Id.UniqueId)
                                && !this.emailFilePaths.ContainsKey(message.Id.UniqueId))
                            {
                                newEmailCount++;
                                // A second bind per message fetches the MIME content, which the
                                // header property set does not include.
                                var content = EmailMessage.Bind(this.exchangeService, message.Id, MimeContentPropertySet).MimeContent;
                                var fileName = Guid.NewGuid().ToString("N") + ".eml";
                                // The Temp folder under the application base directory is expected
                                // to exist, since File.WriteAllBytes does not create folders.
                                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", fileName);
                                File.WriteAllBytes(filePath, content.Content);
                                this.emailFilePaths[message.Id.UniqueId] = filePath;
                            }

                            trigger.Items.Add(message);
                        }
                    }
                }
            }

            /// <summary>
            /// Records the current page in one transaction, then queues runs. The transaction
            /// reloads the (activity, message id) pairs recorded since checkTime and skips those.
            /// It uploads a temp file only for messages without a stored file id, writes a trigger
            /// record per new pair and writes each trigger's check record with its advanced
            /// position. After commit, Items and temp files are cleared before queuing, so a retry
            /// after a queuing error finds nothing left to insert and only rewrites check records
            /// and queues again.
            /// </summary>
            private Task<string> InsertEmailTriggersAndQueueRunsActual(DateTime checkTime)
            {
                if (this.stopping)
                {
                    return failureTask;
                }

                ScopedDbConnection dbc = null;
                int newEmailFileCount = 0;
                bool recordsCommitted = false;

                this.semaphore.Wait();
                try
                {
                    Logger.LogMessage(LogSeverity.Debug, $"Attempting to insert new email files and queue activity runs for these emails for Exchange connection {connectionName}");

                    dbc = this.dbConnectionString.Create(readOnly: false);
                    var db = new DbContext(dbc, this.blobStorageProvidersConfig);
                    db.OpenConnection();

                    using (db.BeginTransaction(readOnly: false))
                    {
                        // Rebuilt on every attempt from what the database holds, so a retry after
                        // a rolled-back attempt sees only committed pairs.
                        var ids = new HashSet<Tuple<long, string>>();
                        foreach (var r in db.GetEmailTriggerRecords(checkTime.ToOADate(), this.triggers.Select(t => t.Activity.Id).ToList()))
                        {
                            ids.Add(Tuple.Create(r.ActivityId, r.Id));
                            this.emailFileIds[r.Id] = r.FileId;
                        }

                        foreach (var trigger in this.triggers)
                        {
                            foreach (EmailMessage message in trigger.Items)
                            {
                                if (ids.Contains(Tuple.Create(trigger.Activity.Id, message.Id.UniqueId)))
                                {
                                    continue;
                                }

                                // Returning here leaves the using block without Commit, so this
                                // attempt's writes are not committed.
                                if (this.stopping)
                                {
                                    return failureTask;
                                }

                                string tempFilePath = null;
                                long fileId;
                                if (!this.emailFileIds.TryGetValue(message.Id.UniqueId, out fileId))
                                {
                                    // The temp file is looked up by message id and uploaded under
                                    // its file name; its new id is cached so another trigger
                                    // matching the same message reuses it.
                                    tempFilePath = emailFilePaths[message.Id.UniqueId];
                                    using (var content = File.OpenRead(tempFilePath))
                                    {
                                        fileId = db.UploadFileEntry(Path.GetFileName(tempFilePath), content, DateTime.UtcNow.ToOADate()).Id;
                                    }

                                    newEmailFileCount++;

                                    this.emailFileIds[message.Id.UniqueId] = fileId;
                                }

                                db.InsertOrUpdateEmailTriggerRecord(trigger.Activity.Id, message.Id.UniqueId, fileId, message.DateTimeReceived.ToUniversalTime().ToOADate(), false);
                            }

                            // A check record is written for every trigger, even one with no new
                            // items, so its LastReceived moves past mail it ignored.
                            db.InsertOrUpdateEmailCheckRecord(trigger.Activity.Id, trigger.LastReceived.ToOADate(), trigger.LastUidValidity, trigger.LastUid);
                        }

                        db.Transaction.Commit();
                    }

                    foreach (var trigger in this.triggers)
                    {
                        trigger.Items.Clear();
                    }

                    // Deletion errors are ignored; the map is cleared regardless.
                    foreach (var filePath in this.emailFilePaths.Values)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch { }
                    }

                    this.emailFilePaths.Clear();

                    // From here on a failure concerns only queuing, and the log message says so.
                    recordsCommitted = true;

                    Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Inserted {newEmailFileCount} new email files for Exchange connection {connectionName}"));

                    foreach (var trigger in this.triggers)
                    {
                        Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Attempting to queue activity runs for activity id {trigger.Activity.Id} for Exchange connection {connectionName}"));
                        // Queuing is requested for every trigger of the connection, whether or not
                        // this page added mail for it.
                        db.QueueActivityRunsForEmails(trigger.Activity.Id, trigger.Activity.Version, trigger.EmailInputId, DateTime.UtcNow.ToOADate());
                    }

                    Logger.LogMessage(LogSeverity.Debug, FormattableString.Invariant($"Queued activity runs for new emails for Exchange connection {connectionName}"));

                    // wakeup is invoked once per successfully recorded page, after queuing.
                    this.wakeup();

                    return successTask;
                }

                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, $"Failed to {(recordsCommitted ? "queue activity runs" : "write email records")} to the database. The operation will be retried");
                    // Clearing the file id map makes the next attempt rely on ids read back from
                    // the database, since ids cached from a rolled-back upload would not be valid.
                    // wakeup is still invoked.
                    this.emailFileIds.Clear();
                    this.wakeup();
                    return retryTask;
                }

                finally
                {
                    this.semaphore.Release();
                    dbc?.Dispose();
                }
            }

            private bool Filter(EmailMessage message, EmailFilterCondition condition)
            {
                if (condition.Operation == null)
                {
                    return Filter(message, condition.Criterion);
                }

                if (condition.Conditions != null && condition.Conditions.Length > 0)
                {
                    var results = condition.Conditions.Select(c => this.Filter(message, c));
                    switch (condition.Operation.Value)
                    {
                        case LogicalOperation.And:
                            return results.All(b => b);

                        case LogicalOperation.Or:
                            return results.Any(b => b);

                        case LogicalOperation.Not:
                            return !results.All(b => b);

                        case LogicalOperation.Nor:
                            return !results.Any(b => b);

                        default:
                            return false;

                    }
                }

                return true;
            }


            private bool Filter(EmailMessage message, EmailFilterCriterion criterion)
            {
                if (criterion == null)
                {
                    return true;
                }

                var valuesToCheck = new List<string>();

                switch (criterion.Field)
                {
                    case EmailFilterField.From:
                        if (message.From != null)
                        {
                            valuesToCheck.Add(message.From.Address);
                        }
                        break;

                    case EmailFilterField.To:
                      valuesToCheck.AddRange(message.ToRecipients.Select(a => a.Address));
                        break;

                    case EmailFilterField.Cc:
                        valuesToCheck.AddRange(message.CcRecipients.Select(a => a.Address));
                        break;

                    case EmailFilterField.Subject:
                        // A null subject becomes an empty string, and surrounding spaces are
                        // trimmed before comparing.
                        valuesToCheck.Add((message.Subject ?? string.Empty).Trim());
                        break;

                    case EmailFilterField.HasAttachments:
                        // A bool formats as True or False; Equals against true or false still
                        // matches because the comparison ignores case.
                        valuesToCheck.Add(message.HasAttachments.ToString(CultureInfo.InvariantCulture));
                        break;

                    default:
                        // Defined fields without a case here compare against an empty string.
                        valuesToCheck.Add("");
                        break;
                }

                foreach (var value in valuesToCheck)
                {
                    switch (criterion.Operation)
                    {
                        case EmailFilterOperation.Equals:
                            if (AppModel.StringUtils.EqualsI(value, criterion.Value))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.StartsWith:
                            if (value.StartsWith(criterion.Value, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.EndsWith:
                            if (value.EndsWith(criterion.Value, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.Contains:
                            if (value.IndexOf(criterion.Value, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.MatchesRegex:
                            // The compiled pattern comes from criterion.Regex, which
                            // ValidateFilterCondition already read once for MatchesRegex criteria.
                            if (criterion.Regex.IsMatch(value))
                            {
                                return true;
                            }

                            break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Start reopens the connection, reusing the existing subscription and connection
            /// objects when they are still set.
            /// </summary>
            private void Connection_OnDisconnect(object sender, SubscriptionErrorEventArgs args)
            {
                Logger.LogMessage(LogSeverity.Debug, "Streaming subscription for Exchange connection " + connectionName + " was disconnected.");
                this.Start();
            }

            /// <summary>
            /// True once EmailChecker.Stop has cancelled the shared token; loops check it between
            /// steps.
            /// </summary>
            private bool stopping
            {
                get
                {
                    return stoppingToken.IsCancellationRequested;
                }
            }

            /// <summary>
            /// Taking the semaphore keeps teardown from running while a locked step is using the
            /// service.
            /// </summary>
            public override void Stop()
            {
                Logger.LogMessage(LogSeverity.Debug, "Received stop request for Exchange connection " + connectionName);

                this.semaphore.Wait();
                try
                {
                    Cleanup();
                }
                finally
                {
                    this.semaphore.Release();
                }
            }

            /// <summary>
            /// Callers hold the semaphore. Each disposal step logs and swallows its own error, so
            /// one failure does not leave later references set. Afterwards all three references are
            /// null and the next OpenSubscription rebuilds from scratch.
            /// </summary>
            private void Cleanup()
            {
                Logger.LogMessage(LogSeverity.Debug, "Disposing Exchange connection " + connectionName);
                if (this.subscriptionConnection != null)
                {
                    try
                    {
                        this.subscriptionConnection.Dispose();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Info, ex, "Failed to dispose subscriptionConnection for connection " + connectionName);
                    }

                    this.subscriptionConnection = null;
                }

                if (this.subscription != null)
                {
                    try
                    {
                        this.subscription.Unsubscribe();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Info, ex, "Failed to unsubscribe for connection " + connectionName);
                    }

                    this.subscription = null;
                }

                this.exchangeService = null;

                Logger.LogMessage(LogSeverity.Debug, "Exchange connection " + connectionName + " disposed");
            }

            private static ILogger Logger = net.Logger.CreateLogger(typeof(ExchangeConnection));

            private string connectionName;
            private DbConnectionConfig dbConnectionString;
            private BlobStorageProvidersConfig blobStorageProvidersConfig;
            private EmailConnectionInfo connectionInfo;
            private Action wakeup;
            private ExchangeService exchangeService;
            private StreamingSubscription subscription;
            private StreamingSubscriptionConnection subscriptionConnection;
            /// <summary>
            /// Just the properties Filter reads plus the received time used for ordering and
            /// positions, loaded in one batch per page.
            /// </summary>
            private static readonly PropertySet HeadersPropertySet = new PropertySet(
                 BasePropertySet.IdOnly,
                 ItemSchema.DateTimeReceived,
                 ItemSchema.Subject,
                 EmailMessageSchema.ToRecipients,
                 EmailMessageSchema.CcRecipients,
                 EmailMessageSchema.From,
                 ItemSchema.HasAttachments);

            /// <summary>
            /// Used to bind a matching message a second time for its full MIME bytes.
            /// </summary>
            private static readonly PropertySet MimeContentPropertySet = new PropertySet(ItemSchema.MimeContent);

            private List<TriggerInfo> triggers;
            /// <summary>
            /// startPending and checkPending record a Start or Process request that arrived while a
            /// pass ran; starting and checking mark an open or a pass in progress. All four are
            /// guarded by checkingLock.
            /// </summary>
            private bool startPending;
            private bool starting;
            private bool checking;
            private bool checkPending;
            private CancellationToken stoppingToken;

            /// <summary>
            /// Single-entry semaphore guarding the service objects, triggers and file maps.
            /// SemaphoreSlim is not reentrant, so code holding it must not wait on it again.
            /// </summary>
            private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
            private object checkingLock = new object();
            /// <summary>
            /// emailFilePaths maps a message id to a temp file saved in this pass but not yet
            /// uploaded. emailFileIds maps message ids to stored file ids read from or written to
            /// the database.
            /// </summary>
            private Dictionary<string, string> emailFilePaths = new Dictionary<string, string>();
            private Dictionary<string, long> emailFileIds = new Dictionary<string, long>();
        }


        private partial class IMAPConnection : EmailConnection
        {
            /// <summary>
            /// IMAPConnection watches one IMAP Inbox. After opening, it alternates between check
            /// passes and a listen loop that uses IDLE when canIdle is set and NOOP polling
            /// otherwise. Positions are tracked by UidValidity and UID, so a pass fetches messages
            /// by UID range rather than by date.
            /// </summary>
            public IMAPConnection(string connectionName, DbConnectionConfig dbConnectionString, BlobStorageProvidersConfig blobStorageProvidersConfig,
                HashSet<string> trustedHosts, EmailConnectionInfo info, Action wakeup, CancellationToken cancellationToken)
            {
                this.stoppingToken = cancellationToken;
                this.semaphore.Wait();
                this.connectionName = connectionName;
                this.dbConnectionString = dbConnectionString;
                this.blobStorageProvidersConfig = blobStorageProvidersConfig;
                this.connectionInfo = info;
                this.trustedHosts = trustedHosts;
                this.wakeup = wakeup;
                this.semaphore.Release();
            }

            /// <summary>
            /// The thread id in each log line helps tell the listen loop, check passes and event
            /// handlers apart.
            /// </summary>
            private string LogPrefix
            {
                get
                {
                    return $"IMAP:{connectionName} [Thread: {Thread.CurrentThread.ManagedThreadId}];";
                }
            }

            /// <summary>
            /// The list is swapped under the semaphore, which every step that reads triggers holds.
            /// </summary>
            public override void SetTriggerInfos(List<TriggerInfo> triggers)
            {
                this.semaphore.Wait();
                try
                {
                    this.triggers = triggers;
                }
                finally
                {
                    this.semaphore.Release();
                }
            }

            /// <summary>
            /// Same gating as the Exchange Start: an open in progress ends the call, and a running
            /// pass defers it through startPending. A successful OpenConnection clears starting and
            /// runs a pass, whose continuation then starts the listen loop.
            /// </summary>
            public override async Task Start()
            {
                lock (this.checkingLock)
                {
                    if (this.starting)
                    {
                        return;
                    }

                    if (this.checking)
                    {
                        this.startPending = true;
                        return;
                    }

                    this.starting = true;
                    this.startPending = false;
                }

                var helper = new RetryHelper();
                if (await helper.RetryIndefinitely(OpenConnection, this.stoppingToken) != success)
                {
                    return;
                }

                lock (this.checkingLock)
                {
                    this.starting = false;
                }

                Process();
            }

            /// <summary>
            /// Listen loop, started only from Process's continuation. Each round, unless a pass is
            /// running, it takes the semaphore and waits on the server with IDLE for at most 9
            /// minutes, or with a single NOOP. It then leaves the loop to run Start when the client
            /// is gone, or Process when new mail was seen or the last pass began over 12 minutes
            /// ago. Otherwise it sleeps 1 second with IDLE or while a pass runs, else the
            /// configured interval, and repeats. Stopping ends the loop.
            /// </summary>
            private async void PollOrListenForChanges()
            {
                // Yielding first returns control to Process's continuation, which holds
                // checkingLock, so the loop body runs after that lock is released instead of
                // inside it.
                await Task.Yield();

                while (true)
                {
                    bool skip;

                    lock (checkingLock)
                    {
                        // While a pass runs the round makes no server call and only waits a
                        // second.
                        skip = this.checking;
                    }

                    if (!skip)
                    {
                        var exit = false;

                        await this.semaphore.WaitAsync();

                        // hasNew is cleared before waiting, so only an increase in count seen
                        // during this round triggers a pass.
                        this.hasNew = false;

                        try
                        {
                            if (this.client == null)
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Stopping polling / listening because client is null");
                                // The break still runs the finally block below, which calls Start
                                // because client is null.
                                break;
                            }

                            try
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Starting " + (this.canIdle ? "IDLE" : "noop"));

                                if (this.canIdle)
                                {
                                    // The 9-minute limit ends IDLE regularly so the round can
                                    // reach the 12-minute recheck. The source is also cancelled by
                                    // Client_OnCountChanged on new mail and, through the link, by
                                    // Stop.
                                    this.idleTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.stoppingToken);
                                    this.idleTokenSource.CancelAfter(TimeSpan.FromMinutes(9));
                                    await client.IdleAsync(this.idleTokenSource.Token);
                                }
                                else
                                {
                                    await this.client.NoOpAsync(this.stoppingToken);
                                }

                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} " + (this.canIdle ? "IDLE" : "noop") + " ended");

                            }
                            finally
                            {
                                // Cleared so Client_OnCountChanged does not cancel a source that
                                // no longer belongs to a running IDLE.
                                this.idleTokenSource?.Dispose();
                                this.idleTokenSource = null;
                            }

                            if (this.stopping)
                            {
                                break;
                            }
                        }

                        catch (ObjectDisposedException ex)
                        {
                            Logger.LogException(LogSeverity.Trace, ex, $"{LogPrefix} Stopped polling / listening");

                            // A disposed client means the session is gone. Cleanup nulls it, and
                            // the finally block then calls Start to reconnect.
                            this.Cleanup();

                            if (this.stopping)
                            {
                                break;
                            }
                        }

                        catch (OperationCanceledException)
                        {
                            // Cancellation without stopping is the normal end of IDLE, from the
                            // 9-minute limit or a new-mail cancel; the finally block decides what
                            // runs next.
                            if (this.stopping)
                            {
                                break;
                            }

                            Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} " + (this.canIdle ? "IDLE" : "noop") + " canceled");
                        }

                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"{LogPrefix} Failed to complete " + (this.canIdle ? "IDLE" : "NoOp") + ". The operation will be retried with a fresh object");
                            // Other server errors drop the client, so the finally block calls
                            // Start to reconnect.
                            this.Cleanup();
                        }
                        finally
                        {
                            // Start and Process are called while the semaphore is still held.
                            // Their retried work begins only after RetryIndefinitely yields, so
                            // the release below happens before it runs.
                            if (!stopping)
                            {
                                if (client == null)
                                {
                                    exit = true;
                                    Start();
                                }
                                else if (hasNew || lastProcessedTime.AddMinutes(12) < DateTime.UtcNow)
                                {
                                    // Example with IDLE: the last pass at 10:00 and no new mail.
                                    // The round ending near 10:09 continues, and the round ending
                                    // near 10:18 runs a pass.
                                    exit = true;
                                    Process();
                                }
                            }

                            this.semaphore.Release();
                        }

                        // After handing off to Start or Process the loop ends; Process's
                        // continuation starts a new one.
                        if (exit)
                        {
                            return;
                        }
                    }

                    try
                    {
                        // Interval applies only to NOOP polling; a missing or zero value means 20
                        // seconds.
                        var interval = connectionInfo.Interval;
                        if (interval == null || interval == TimeSpan.Zero)
                        {
                            interval = TimeSpan.FromSeconds(20);
                        }

                        // Example: NOOP with no Interval waits 20 seconds between polls; with IDLE
                        // the next IDLE starts after 1 second.
                        var waitTime = skip || canIdle ? TimeSpan.FromSeconds(1) : interval.Value;

                        Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Waiting for {waitTime}" + (skip ? ". checking flag is true!" : ""));
                        // Cancellation of this delay by Stop ends the loop through the handlers
                        // below.
                        await Task.Delay(waitTime, this.stoppingToken);
                    }

                    catch (ObjectDisposedException ex)
                    {
                        Logger.LogException(LogSeverity.Trace, ex, $"{LogPrefix} Stopped polling / listening");
                        break;
                    }

                    catch (OperationCanceledException)
                    {
                        Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Stopped polling / listening due to cancellation");
                        break;
                    }
                }
            }

            /// <summary>
            /// Changes reported during a pass are ignored, since the pass resets count from the
            /// folder after each block. Example: count 10 and the server reports 12: hasNew is set,
            /// count becomes 12 and IDLE is cancelled so the loop reacts; a report of 9 sets hasNew
            /// false.
            /// </summary>
            private void Client_OnCountChanged(object sender, EventArgs e)
            {
                lock (checkingLock)
                {
                    if (this.checking)
                    {
                        Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Count changed: skipping because checking flag is true");
                        return;
                    }
                }

                var inbox = (MailKit.Net.Imap.ImapFolder)sender;
                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Count changed, Previous: {count}, Now: {inbox.Count}");

                hasNew = inbox.Count > count;
                count = inbox.Count;

                // Cancelling IDLE wakes the listen loop, whose finally block runs Process because
                // hasNew is set. Errors from cancelling are ignored.
                if (hasNew && this.idleTokenSource != null)
                {
                    try
                    {
                        this.idleTokenSource.Cancel();
                    }
                    catch
                    {
                    }
                }
            }

            /// <summary>
            /// Expunges lower count by one so a later arrival that restores the old number still
            /// reads as an increase. Example: count 10, one expunge makes 9, then the server
            /// reports 10 and hasNew is set.
            /// </summary>
            private void Client_OnMessageExpunged(object sender, MailKit.MessageEventArgs e)
            {
                lock (checkingLock)
                {
                    if (this.checking)
                    {
                        Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Message Expunged: skipping because checking flag is true");
                        return;
                    }
                }

                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Message expunged, Reducing count to {count - 1}");
                count--;
            }

            /// <summary>
            /// Same gating as Start: an open in progress drops the request, and a running pass sets
            /// checkPending. When the retried pass ends, its continuation clears checking. Unless
            /// the pass faulted or stopping was set, it runs a pending Start, else a pending
            /// Process, else resumes the listen loop.
            /// </summary>
            private void Process()
            {
                lock (this.checkingLock)
                {
                    if (this.starting)
                    {
                        Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Returning from Process because starting flag is true");
                        return;
                    }

                    if (this.checking)
                    {
                        this.checkPending = true;
                        Logger.LogMessage(LogSeverity.Trace,
                            $"{LogPrefix} Setting checkPending to true and returning from Process");
                        return;
                    }

                    this.checking = true;
                    this.checkPending = false;
                }

                var helper = new RetryHelper();
                helper.RetryIndefinitely(ProcessActual, this.stoppingToken)
                    .ContinueWith(t =>
                    {
                        lock (this.checkingLock)
                        {
                            this.checking = false;

                            if (t.IsFaulted)
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} ProcessActual failed. Email triggers will no longer work");
                                return;
                            }

                            if (stopping)
                            {
                                return;
                            }

                            if (this.startPending)
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Starting again because startPending is true.");
                                Task.Run(() => Start());
                                return;
                            }

                            if (this.checkPending)
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Calling Process again because checkPending is true.");
                                Task.Run(() => Process());
                                return;
                            }

                            PollOrListenForChanges();
                        }
                    });
            }

            /// <summary>
            /// Like the Exchange version, but also picks the UID position to search from. Starting
            /// at long.MaxValue, a record replaces the current choice when its time is before
            /// checkTime and its (UidValidity, UID) pair is lower. Example: now 10:00 and one
            /// record at 9:00 with validity 5 and UID 100 gives checkTime 9:00, validity 5, UID
            /// 100. With no record the validity stays long.MaxValue, which never equals a 32-bit
            /// folder value, so ProcessActual starts from the newest message.
            /// </summary>
            private bool GetLastReceivedTimesAndExistingFileIds(out DateTime checkTime, out long checkUidValidity, out long checkUid)
            {
                this.semaphore.Wait();
                try
                {
                    var now = DateTime.UtcNow;

                    checkTime = now;
                    checkUidValidity = long.MaxValue;
                    checkUid = long.MaxValue;

                    using (var dbc = this.dbConnectionString.Create(readOnly: false))
                    {
                        var db = new DbContext(dbc, this.blobStorageProvidersConfig);
                        try
                        {
                            db.OpenConnection();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, "Failed to connect to the database. The operation will be retried");
                            return false;
                        }

                        var triggersByActivity = this.triggers.ToDictionary(t => t.Activity.Id, t => t);

                        foreach (var t in this.triggers)
                        {
                            t.PrevLastReceived = now;
                            t.PrevLastUidValidity = 0;
                            t.PrevLastUid = 0;
                            t.Items = new List<object>();
                        }

                        try
                        {
                            foreach (var r in db.GetEmailCheckRecords(this.triggers.Select(t => t.Activity.Id).ToList()))
                            {
                                var lastReceived = new DateTime(DateTime.FromOADate(r.LastReceivedTime).Ticks, DateTimeKind.Utc);

                                var trigger = triggersByActivity[r.ActivityId];
                                trigger.PrevLastReceived = lastReceived;
                                trigger.PrevLastUidValidity = r.LastUidValidity;
                                trigger.PrevLastUid = r.LastUid;

                                if (lastReceived < checkTime)
                                {
                                    if (r.LastUidValidity < checkUidValidity || (r.LastUidValidity == checkUidValidity && r.LastUid < checkUid))
                                    {
                                        checkTime = lastReceived;
                                        checkUidValidity = r.LastUidValidity;
                                        checkUid = r.LastUid;
                                    }
                                }
                            }

                            foreach (var t in this.triggers)
                            {
                                t.LastReceived = t.PrevLastReceived;
                                t.LastUidValidity = t.PrevLastUidValidity;
                                t.LastUid = t.PrevLastUid;
                            }

                            this.emailFileIds.Clear();
                            foreach (var r in db.GetEmailTriggerRecords(checkTime.ToOADate(), this.triggers.Select(t => t.Activity.Id).ToList()))
                            {
                                this.emailFileIds[r.Id] = r.FileId;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, $"Failed to get email check records from database. The operation will be retried");
                            return false;
                        }
                    }
                }
                finally
                {
                    this.semaphore.Release();
                }

                return true;
            }

            /// <summary>
            /// One pass. Positions are loaded and the newest message is fetched once for its UID
            /// and date. UIDs are then read in blocks of 200 above checkUid while the saved
            /// UidValidity matches the folder's. Each block is filtered and saved under the
            /// semaphore and recorded by a retried database step without it. If the validity
            /// differs, or no position was saved, no messages are read: every trigger's position
            /// jumps to the newest message and is saved, so only later mail is processed.
            /// </summary>
            private async Task<string> ProcessActual()
            {
                if (this.stopping)
                {
                    return failure;
                }

                if (!GetLastReceivedTimesAndExistingFileIds(out DateTime checkTime, out long checkUidValidity, out long checkUid))
                {
                    return retry;
                }

                bool moreAvailable = false;
                MailKit.IMessageSummary lastMessage = null;
                while (true)
                {
                    if (this.stopping)
                    {
                        return failure;
                    }

                    await this.semaphore.WaitAsync();

                    // Updated on every block, so the listen loop's 12-minute recheck counts from
                    // the latest pass activity.
                    this.lastProcessedTime = DateTime.UtcNow;

                    try
                    {
                        // An empty Inbox ends the pass with success and nothing saved; the break
                        // still runs the finally block, which releases the semaphore and resets
                        // count.
                        if (this.inbox.Count == 0)
                        {
                            Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Inbox.Count is zero");
                            break;
                        }

                        if (lastMessage == null)
                        {
                            // The range from index Count-1 to -1, the end of the folder, fetches
                            // just the newest message, whose UID bounds the block loop.
                            lastMessage = MailKit.IMailFolderExtensions.Fetch(this.inbox, this.inbox.Count - 1, -1, (MailKit.MessageSummaryItems)(
                                MailKit.MessageSummaryItems.UniqueId
                                | MailKit.MessageSummaryItems.InternalDate))
                                .LastOrDefault();

                            if (lastMessage == null)
                            {
                                Logger.LogMessage(LogSeverity.Trace, $"{LogPrefix} Could not get last message. Skipping processing.");
                                return success;
                            }
                        }

                        // UIDs are comparable only within one UidValidity, so a different value
                        // means the saved UID no longer identifies the same messages.
                        if (checkUidValidity == this.inbox.UidValidity)
                        {
                            Logger.LogMessage(LogSeverity.Debug,
                                FormattableString.Invariant($"{LogPrefix} Attempting to fetch upto 200 emails with unique id greater than {checkUid}"));

                            // Example: checkUid 1000 asks for UIDs 1001 to 1200 under the saved
                            // validity; UIDs with no message are simply absent from the result.
                            var results = MailKit.IMailFolderExtensions.Fetch(this.inbox, new MailKit.UniqueIdRange((uint)checkUidValidity, (uint)checkUid + 1, (uint)checkUid + 200), (MailKit.MessageSummaryItems)(
                                MailKit.MessageSummaryItems.UniqueId
                                | MailKit.MessageSummaryItems.InternalDate
                                | MailKit.MessageSummaryItems.Envelope
                                | MailKit.MessageSummaryItems.BodyStructure));

                            Logger.LogMessage(LogSeverity.Debug,
                                FormattableString.Invariant($"{LogPrefix} Found {results.Count} emails with unique id greater than {checkUid}. Attempting to check if these emails match filter conditions"));

                            this.ApplyFiltersAndSaveEmailsToFiles(results, out var newEmailCount);

                            Logger.LogMessage(LogSeverity.Debug,
                                FormattableString.Invariant($"{LogPrefix} Found {newEmailCount} new emails with unique id greater than {checkUid} that match conditions."));

                            // checkUid moves by a full block even when fewer messages came back.
                            // Blocks continue while it is below the newest UID; for example, a
                            // newest UID of 1350 after 1200 gives one more block, 1201 to 1400.
                            checkUid += 200;

                            moreAvailable = checkUid < lastMessage.UniqueId.Id;
                        }
                        else
                        {
                            // long.MaxValue means no saved position, so only a real change of
                            // validity is logged.
                            if (checkUidValidity != long.MaxValue)
                            {
                                Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} UidValidity changed. Ignoring older messages");
                            }

                            foreach (var t in this.triggers)
                            {
                                // Setting positions without adding Items makes the insert step
                                // only write check records at the newest message.
                                t.LastReceived = lastMessage.InternalDate.Value.UtcDateTime;
                                t.LastUidValidity = lastMessage.UniqueId.Validity;
                                t.LastUid = lastMessage.UniqueId.Id;
                            }

                            moreAvailable = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Warn, ex, $"{LogPrefix} Failed to get emails. The operation will be retried with a fresh object");
                        this.Cleanup();
                        this.Start();
                        return failure;
                    }
                    finally
                    {
                        // Resetting count from the folder after each block keeps the count handler
                        // from treating mail this pass already saw as new. The client check skips
                        // this when Cleanup has already dropped the session.
                        if (client != null)
                        {
                            count = this.inbox.Count;
                        }

                        this.semaphore.Release();
                    }

                    var helper = new RetryHelper();
                    // A block's matches are recorded before the next block is fetched, with the
                    // semaphore released. Any result other than success ends the pass.
                    if (await helper.RetryIndefinitely(() => InsertEmailTriggersAndQueueRunsActual(checkTime), this.stoppingToken) != success)
                    {
                        return failure;
                    }

                    if (this.stopping)
                    {
                        return failure;
                    }

                    await this.semaphore.WaitAsync();

                    try
                    {
                        if (!moreAvailable)
                        {
                            break;
                        }
                    }
                    finally
                    {
                        this.semaphore.Release();
                    }
                }

                return success;
            }

            /// <summary>
            /// Like the Exchange version, with UID positions. Each message moves every trigger's
            /// LastReceived, LastUidValidity and LastUid. A message is skipped for a trigger when
            /// it is older than PrevLastReceived or its (validity, UID) is at or below the saved
            /// pair. Files are keyed by validity and UID joined with a hyphen, for example 5-1001,
            /// and fetched once per message with GetMessage.
            /// </summary>
            private void ApplyFiltersAndSaveEmailsToFiles(IList<MailKit.IMessageSummary> results, out int newEmailCount)
            {
                newEmailCount = 0;
                foreach (var message in results)
                {
                    foreach (var trigger in this.triggers)
                    {
                        var receivedTime = message.InternalDate.Value.ToUniversalTime().DateTime;
                        // ToString with the 0 format writes plain digits, so keys are built the
                        // same way here and in the insert step.
                        var uniqueIdString = message.UniqueId.Validity.ToString("0") + "-" + message.UniqueId.Id.ToString("0");
                        trigger.LastReceived = receivedTime;
                        trigger.LastUidValidity = message.UniqueId.Validity;
                        trigger.LastUid = message.UniqueId.Id;
                        if (receivedTime < trigger.PrevLastReceived)
                        {
                            continue;
                        }

                        // Example: saved pair (5, 1000) skips UID 1000 and lower under validity 5
                        // and passes 1001; any message under a lower validity is skipped.
                        if (message.UniqueId.Validity < trigger.PrevLastUidValidity
                            || (message.UniqueId.Validity == trigger.PrevLastUidValidity && message.UniqueId.Id <= trigger.PrevLastUid))
                        {
                            continue;
                        }

                        if (trigger.EmailTriggerInfo.Condition == null
                            || this.Filter(message, trigger.EmailTriggerInfo.Condition))
                        {
                            if (!this.emailFileIds.ContainsKey(uniqueIdString)
                                && !this.emailFilePaths.ContainsKey(uniqueIdString))
                            {
                                newEmailCount++;
                                var content = this.inbox.GetMessage(message.UniqueId);
                                var fileName = Guid.NewGuid().ToString("N") + ".eml";
                                var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp", fileName);
                                // OpenWrite creates the file under its new random name; the Temp
                                // folder under the base directory must exist.
                                using (var fs = File.OpenWrite(filePath))
                                {
                                    content.WriteTo(fs);
                                    this.emailFilePaths[uniqueIdString] = filePath;
                                }
                            }

                            trigger.Items.Add(message);
                        }
                    }
                }
            }

            /// <summary>
            /// Same transaction as the Exchange version, keyed by validity-UID strings. After
            /// commit it queues runs and calls wakeup once per trigger. Any failure, before or
            /// after commit, is logged as a write failure and clears the file id map without
            /// calling wakeup.
            /// </summary>
            private Task<string> InsertEmailTriggersAndQueueRunsActual(DateTime checkTime)
            {
                if (this.stopping)
                {
                    return failureTask;
                }

                ScopedDbConnection dbc = null;
                int newEmailFileCount = 0;

                this.semaphore.Wait();
                try
                {
                    Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Attempting to insert new email files and queue activity runs for these emails");

                    dbc = this.dbConnectionString.Create(readOnly: false);
                    var db = new DbContext(dbc, this.blobStorageProvidersConfig);
                    db.OpenConnection();

                    using (db.BeginTransaction(readOnly: false))
                    {
                        var ids = new HashSet<Tuple<long, string>>();
                        foreach (var r in db.GetEmailTriggerRecords(checkTime.ToOADate(), this.triggers.Select(t => t.Activity.Id).ToList()))
                        {
                            ids.Add(Tuple.Create(r.ActivityId, r.Id));
                            this.emailFileIds[r.Id] = r.FileId;
                        }

                        foreach (var trigger in this.triggers)
                        {
                            foreach (MailKit.IMessageSummary message in trigger.Items)
                            {
                                string uniqueIdString = message.UniqueId.Validity.ToString("0") + "-" + message.UniqueId.Id.ToString("0");

                                // The typed Tuple.Create matches the (long, string) pairs built
                                // from the database records.
                                if (ids.Contains(Tuple.Create<long, string>(trigger.Activity.Id, uniqueIdString)))
                                {
                                    continue;
                                }

                                if (this.stopping)
                                {
                                    return failureTask;
                                }

                                if (!this.emailFileIds.TryGetValue(uniqueIdString, out var fileId))
                                {
                                    var tempFilePath = emailFilePaths[uniqueIdString];
                                    using (var content = File.OpenRead(tempFilePath))
                                    {
                                        fileId = db.UploadFileEntry(Path.GetFileName(tempFilePath), content, DateTime.UtcNow.ToOADate()).Id;
                                    }

                                    newEmailFileCount++;

                                    this.emailFileIds[uniqueIdString] = fileId;
                                }

                                db.InsertOrUpdateEmailTriggerRecord(
                                        trigger.Activity.Id, uniqueIdString, fileId,
                                        message.InternalDate.Value.UtcDateTime.ToOADate(), false);
                            }

                            db.InsertOrUpdateEmailCheckRecord(trigger.Activity.Id, trigger.LastReceived.ToOADate(), trigger.LastUidValidity, trigger.LastUid);
                        }

                        db.Transaction.Commit();
                    }

                    foreach (var trigger in this.triggers)
                    {
                        trigger.Items.Clear();
                    }

                    foreach (var filePath in this.emailFilePaths.Values)
                    {
                        try
                        {
                            File.Delete(filePath);
                        }
                        catch { }
                    }

                    this.emailFilePaths.Clear();

                    // Queuing and wakeup run for every trigger of the connection, whether or not
                    // this block added mail for it.
                    foreach (var trigger in this.triggers)
                    {
                        db.QueueActivityRunsForEmails(trigger.Activity.Id, trigger.Activity.Version, trigger.EmailInputId, DateTime.UtcNow.ToOADate());
                        this.wakeup();
                    }

                    Logger.LogMessage(LogSeverity.Debug,
                        FormattableString.Invariant($"{LogPrefix} Inserted {newEmailFileCount} new email files and queued activity runs for new emails"));
                    return successTask;
                }

                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, $"{LogPrefix} Failed to write email records to the database. The operation will be retried");
                    // Cleared so the retry relies on ids read back from the database instead of
                    // ids from a failed attempt.
                    this.emailFileIds.Clear();
                    return retryTask;
                }

                finally
                {
                    this.semaphore.Release();
                    dbc?.Dispose();
                }
            }

            /// <summary>
            /// Same condition tree rules as the Exchange Filter, applied to IMAP message summaries.
            /// </summary>
            private bool Filter(MailKit.IMessageSummary message, EmailFilterCondition condition)
            {
                if (condition.Operation == null)
                {
                    return Filter(message, condition.Criterion);
                }

                if (condition.Conditions != null && condition.Conditions.Length > 0)
                {
                    var results = condition.Conditions.Select(c => this.Filter(message, c));
                    switch (condition.Operation.Value)
                    {
                        case LogicalOperation.And:
                            return results.All(b => b);

                        case LogicalOperation.Or:
                            return results.Any(b => b);

                        case LogicalOperation.Not:
                            return !results.All(b => b);

                        case LogicalOperation.Nor:
                            return !results.Any(b => b);

                        default:
                            return false;

                    }
                }

                return true;
            }

            /// <summary>
            /// A criterion matches when any of the collected values matches, compared without
            /// regard to case. Addresses are the envelope's mailbox addresses, without display
            /// names. HasAttachments is read from the body structure fetched with the summary.
            /// </summary>
            private bool Filter(MailKit.IMessageSummary message, EmailFilterCriterion criterion)
            {
                if (criterion == null)
                {
                    return true;
                }

                var valuesToCheck = new List<string>();

                switch (criterion.Field)
                {
                    case EmailFilterField.From:
                        // Envelope holds the From, To, Cc and Subject fetched with the summary;
                        // Mailboxes yields individual addresses, including those inside address
                        // groups.
                        if (message != null)
                        {
                            valuesToCheck.AddRange(message.Envelope.From.Mailboxes.Select(a => a.Address));
                        }
                        break;

                    case EmailFilterField.To:
                        valuesToCheck.AddRange(message.Envelope.To.Mailboxes.Select(a => a.Address));
                        break;

                    case EmailFilterField.Cc:
                        valuesToCheck.AddRange(message.Envelope.Cc.Mailboxes.Select(a => a.Address));
                        break;

                    case EmailFilterField.Subject:
                        valuesToCheck.Add((message.Envelope.Subject ?? string.Empty).Trim());
                        break;

                    case EmailFilterField.HasAttachments:
                        // Writes lower-case true or false, while the Exchange version writes True
                        // or False; Equals ignores case, so both match the same Value.
                        valuesToCheck.Add(message.Attachments.Any() ? "true" : "false");
                        break;

                    default:
                        valuesToCheck.Add("");
                        break;
                }

                foreach (var value in valuesToCheck)
                {
                    switch (criterion.Operation)
                    {
                        case EmailFilterOperation.Equals:
                            if (AppModel.StringUtils.EqualsI(value, criterion.Value))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.StartsWith:
                            if (value.StartsWith(criterion.Value, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.EndsWith:
                            if (value.EndsWith(criterion.Value, StringComparison.InvariantCultureIgnoreCase))
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.Contains:
                            if (value.IndexOf(criterion.Value, StringComparison.InvariantCultureIgnoreCase) >= 0)
                            {
                                return true;
                            }

                            break;

                        case EmailFilterOperation.MatchesRegex:
                            if (criterion.Regex.IsMatch(value))
                            {
                                return true;
                            }

                            break;
                    }
                }

                return false;
            }

            private bool stopping
            {
                get
                {
                    return this.stoppingToken.IsCancellationRequested;
                }
            }

            /// <summary>
            /// Teardown runs under the semaphore. A listen loop blocked in IDLE is released
            /// earlier, when EmailChecker.Stop cancels the shared token.
            /// </summary>
            public override void Stop()
            {
                Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Received stop request");

                this.semaphore.Wait();
                try
                {
                    this.Cleanup();
                }
                finally
                {
                    this.semaphore.Release();
                }
            }

            /// <summary>
            /// Callers hold the semaphore. Folder handlers are removed only when clientOpened says
            /// they were attached. The client sends LOGOUT if authenticated and is disposed, and
            /// all errors are ignored. Afterwards inbox and client are null, which the listen loop
            /// reads as a reason to call Start.
            /// </summary>
            private void Cleanup()
            {
                if (client != null)
                {
                    Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Disposing connection");
                    if (this.clientOpened)
                    {
                        try
                        {
                            this.inbox.CountChanged -= Client_OnCountChanged;
                            this.inbox.MessageExpunged -= Client_OnMessageExpunged;
                        }
                        catch
                        {
                        }
                    }

                    try
                    {
                        if (this.client.IsConnected)
                        {
                            this.client.Disconnect(this.client.IsAuthenticated);
                        }

                        this.client.Dispose();
                    }
                    catch
                    {
                    }

                    Logger.LogMessage(LogSeverity.Debug, $"{LogPrefix} Connection disposed");
                }

                this.inbox = null;
                this.client = null;
                this.clientOpened = false;
            }

            private static ILogger Logger = net.Logger.CreateLogger(typeof(IMAPConnection));

            private string connectionName;
            private DbConnectionConfig dbConnectionString;
            private BlobStorageProvidersConfig blobStorageProvidersConfig;
            private EmailConnectionInfo connectionInfo;
            private HashSet<string> trustedHosts;
            private Action wakeup;
            private MailKit.Net.Imap.ImapClient client;
            private MailKit.IMailFolder inbox;
            /// <summary>
            /// canIdle picks IDLE over NOOP in the listen loop; clientOpened tells Cleanup the
            /// folder handlers were attached.
            /// </summary>
            private bool canIdle;
            private bool clientOpened;
            private CancellationTokenSource idleTokenSource;
            ICredentials credentials;
            Uri uri;
            /// <summary>
            /// count is the message count last seen and is compared by Client_OnCountChanged;
            /// lastProcessedTime drives the 12-minute forced recheck.
            /// </summary>
            int count;
            DateTime lastProcessedTime;

            private List<TriggerInfo> triggers;
            private bool startPending;
            private bool starting;
            /// <summary>
            /// volatile because the count handler writes it while the listen loop reads it,
            /// possibly from another thread.
            /// </summary>
            private volatile bool hasNew;
            private bool checking;
            private bool checkPending;
            private CancellationToken stoppingToken;

            private SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);
            private object checkingLock = new object();
            private Dictionary<string, string> emailFilePaths = new Dictionary<string, string>();
            private Dictionary<string, long> emailFileIds = new Dictionary<string, long>();
        }


        /// <summary>
        /// Per-activity trigger state. It holds the parsed settings and email input id, fixed at
        /// creation, plus the positions and matched items that each check pass rewrites.
        /// </summary>
        private class TriggerInfo
        {
            /// <summary>
            /// Returns null after logging when the settings JSON fails to parse, names no
            /// connection, refers to an input the activity lacks, or holds an invalid filter. JSON
            /// that deserializes to null gives null with no log. Activity.Inputs must already be
            /// loaded, as GetEmailTriggerActivities does.
            /// </summary>
            public static TriggerInfo Create(Activity activity)
            {
                var info = new TriggerInfo();

                info.Activity = activity;

                try
                {
                    info.EmailTriggerInfo = JsonConvert.DeserializeObject<ActivityEmailTriggerInfo>(activity.EmailTriggerInfo);

                    if (info.EmailTriggerInfo == null)
                    {
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the EmailTriggerInfo is invalid"));
                    return null;
                }


                // Blank or whitespace names are rejected, so grouping in UpdateTriggers never sees
                // an empty key.
                if (string.IsNullOrWhiteSpace(info.EmailTriggerInfo.ConnectionName))
                {
                    Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because its ConnectionName is not specified"));
                    return null;
                }

                // Input names are compared ignoring case, and the first match wins.
                var emailInput = activity.Inputs.FirstOrDefault(i => AppModel.StringUtils.EqualsI(i.Name, info.EmailTriggerInfo.EmailInputName));
                if (emailInput == null)
                {
                    Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because it does not have an input with name {info.EmailTriggerInfo.EmailInputName}"));
                    return null;
                }

                info.EmailInputId = emailInput.Id;

                if (info.EmailTriggerInfo.Condition != null)
                {
                    if (!ValidateFilterCondition(activity, info.EmailTriggerInfo.Condition))
                    {
                        return null;
                    }
                }

                return info;
            }

            /// <summary>
            /// A node with children needs an Operation and no Criterion, and every child must be
            /// valid too. A leaf Criterion needs a defined Field and Operation, a non-null Value
            /// and, for MatchesRegex, a pattern that loads. A node with neither children nor
            /// Criterion is valid and always matches in Filter.
            /// </summary>
            private static bool ValidateFilterCondition(Activity activity, EmailFilterCondition condition)
            {
                if (condition.Conditions != null && condition.Conditions.Length > 0)
                {
                    if (condition.Operation == null)
                    {
                        Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. When child conditions are specified, Operation must also be specified."));
                        return false;
                    }

                    if (condition.Criterion != null)
                    {
                        Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. When child conditions are specified, Criterion must not be specified."));
                        return false;
                    }

                    foreach (var c in condition.Conditions)
                    {
                        if (!ValidateFilterCondition(activity, c))
                        {
                            return false;
                        }
                    }
                }
                else if (condition.Criterion != null)
                {
                    if (!Enum.IsDefined(typeof(EmailFilterField), condition.Criterion.Field))
                    {
                        Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. The value provided for Criterion.Field is not recognized."));
                        return false;
                    }

                    if (!Enum.IsDefined(typeof(EmailFilterOperation), condition.Criterion.Operation))
                    {
                        Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. The value provided for Criterion.Operation is not recognized."));
                        return false;
                    }

                    if (condition.Criterion.Value == null)
                    {
                        Logger.LogMessage(LogSeverity.Warn, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. Criterion.Value must be specified."));
                        return false;
                    }

                    if (condition.Criterion.Operation == EmailFilterOperation.MatchesRegex)
                    {
                        try
                        {
                            // Only the read matters: an exception from Regex rejects the trigger.
                            var regex = condition.Criterion.Regex;
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Warn, ex, FormattableString.Invariant($"Email triggers for activity {activity.Name} with Id {activity.Id} will not work because the filter condition is invalid. Criterion.Value must be a valid regex pattern when Criterion.Operation is MatchesRegex."));
                            return false;
                        }
                    }
                }

                return true;
            }

            public Activity Activity { get; private set; }

            public long EmailInputId { get; private set; }

            /// <summary>
            /// Prev* fields hold the position saved before the current pass and act as the lower
            /// bound when filtering. Last* fields advance with each message seen and are written
            /// back to the check record.
            /// </summary>
            public DateTime PrevLastReceived { get; set; }

            public long PrevLastUidValidity { get; set; }

            public long PrevLastUid { get; set; }

            public DateTime LastReceived { get; set; }

            public long LastUidValidity { get; set; }

            public long LastUid { get; set; }

            /// <summary>
            /// Matched messages of the current page or block awaiting the insert step: EmailMessage
            /// for Exchange, IMessageSummary for IMAP. Cleared after each commit.
            /// </summary>
            public List<object> Items { get; set; }

            public ActivityEmailTriggerInfo EmailTriggerInfo { get; private set; }
        }

        /// <summary>
        /// Repeats an operation while it returns null, waiting between tries. Each instance keeps
        /// its own delay, so separate loops back off independently.
        /// </summary>
        private class RetryHelper
        {
            /// <summary>
            /// The delay in seconds doubles after each failure and returns to 1 after a success or
            /// once doubling passes 500: 1, 2, 4, ..., 256, then 512 exceeds 500 and becomes 1.
            /// </summary>
            private void UpdateRetryInterval(bool failed)
            {
                if (failed)
                {
                    this.retryInterval *= 2;
                    if (this.retryInterval > 500)
                    {
                        this.retryInterval = 1;
                    }
                }
                else
                {
                    this.retryInterval = 1;
                }
            }

            /// <summary>
            /// Returns the first non-null result, or null when the token is cancelled or its source
            /// disposed during a wait. Cancellation is noticed only during waits, so operations
            /// check stopping themselves. An exception from the operation ends the loop with a
            /// faulted task.
            /// </summary>
            public async Task<T> RetryIndefinitely<T>(Func<Task<T>> operation, CancellationToken cancellationToken)
                where T : class
            {
                while (true)
                {
                    // Yielding lets the caller regain control before the operation runs, so a
                    // caller holding a lock or the semaphore can release it first.
                    await Task.Yield();

                    var result = await operation();

                    // A null result counts as a failure for the backoff, and a non-null one resets
                    // it.
                    this.UpdateRetryInterval(result == null);

                    if (result != null)
                    {
                        return result;
                    }

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(this.retryInterval), cancellationToken);
                    }
                    catch (ObjectDisposedException)
                    {
                        return default(T);
                    }
                    catch (OperationCanceledException)
                    {
                        return default(T);
                    }
                }
            }

            private int retryInterval = 1;
        }

        private PrilaNex.AppModel.DbConnectionConfig dbConnectionString;
        private PrilaNex.AppModel.BlobStorageProvidersConfig blobStorageProvidersConfig;
        private HashSet<string> allowedSchemas;
        private HashSet<string> disallowedSchemas;
        private HashSet<string> trustedHosts;

        /// <summary>
        /// Dictionary of all configured email connections.
        /// Key: Connecton name from activity's email trigger info
        /// Value: Connection info
        /// </summary>
        private Dictionary<string, EmailConnectionInfo> connectionInfos;
        private Action wakeup;
        /// <summary>
        /// Shared by every UpdateTriggers call, so its backoff state carries over between calls.
        /// </summary>
        private RetryHelper retryHelper = new RetryHelper();

        /// <summary>
        /// Dictionary of email connections by name
        /// Key: Connecton name from the triggers
        /// Value: Connection object
        /// </summary>
        private Dictionary<string, EmailConnection> connections = new Dictionary<string, EmailConnection>(StringComparer.InvariantCultureIgnoreCase);
        private object lockObj = new object();
        /// <summary>
        /// Created by Start and disposed by Stop; its token is handed to every connection as the
        /// stop signal.
        /// </summary>
        private CancellationTokenSource stoppingTokenSource;
    }
}
