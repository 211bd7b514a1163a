/*
 * Lets a window edit one email connection setting, parsed from a config entry's string value into
 * an EmailConnectionInfo that every bound property reads and writes while raising change
 * notifications. The three type flags switch the record between EWS, OAuth EWS and IMAP, resetting
 * the fields that differ between them. The Test command runs the check for the selected type
 * behind a progress window and then shows success, a certificate warning, or the error with an
 * offer to save the EWS trace. Only Accept writes the record back into the entry, so Cancel leaves
 * the entry's value as it was.
 */
using MailKit;
using MailKit.Net.Imap;
using Microsoft.Exchange.WebServices.Data;
using Microsoft.Identity.Client;
using PrilaNex.AppModel;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Context that can be databound for EmailConnection window
    /// </summary>
    public class EmailConnectionContext : PropertyChangedNotifier
    {
        #region members

        /// <summary>
        /// Owner window: passed to the progress window during tests, and closed by both Accept and
        /// Cancel.
        /// </summary>
        private EmailConnection parent;
        /// <summary>
        /// Config entry whose Value is parsed in the constructor and overwritten only by OnAccept.
        /// </summary>
        private ConfigKeyValuePair entry;

        /// <summary>
        /// URL set by UseDefaultOfficeURL, and used by TestEWSOAuth when Url is left empty.
        /// </summary>
        private const string DefaultOfficeUrl = "https://outlook.office365.com/EWS/Exchange.asmx";

        /// <summary>
        /// Single mutable record behind all bound properties, serialized back into the entry by
        /// OnAccept.
        /// </summary>
        private EmailConnectionInfo info;

        /// <summary>
        /// needs to be retained where Interval is not an integer
        /// </summary>
        private string interval;

        /// <summary>
        /// Backing flag for UseDefaultOfficeURL; the Url setter recomputes it, so it stays true
        /// exactly when the URL equals the default.
        /// </summary>
        private bool _UseDefaultOfficeURL;

        /// <summary>
        /// Cleared at the start of each test and filled only by a successful IMAP test; when it is
        /// non-empty, success is reported as a warning.
        /// </summary>
        private string certificateError;

        /// <summary>
        /// TestEWS parses the selected entry with Enum.TryParse into ExchangeVersion, so each entry
        /// must match an enum member name exactly.
        /// </summary>
        private static List<string> _Versions = new List<string>
        {
            "Exchange2007_SP1",
            "Exchange2010",
            "Exchange2010_SP1",
            "Exchange2010_SP2",
            "Exchange2013",
            "Exchange2013_SP1"
        };

        #endregion members
        #region Constructors

        public EmailConnectionContext(ConfigKeyValuePair entry, EmailConnection parent)
        {
            this.entry = entry;
            this.parent = parent;

            info = EmailConnectionInfo.Parse(entry.Value);

            // The flag is set directly rather than through the setters, so no change notifications
            // are raised during construction.
            if (info.Url == DefaultOfficeUrl)
            {
                _UseDefaultOfficeURL = true;
            }

            // The interval is shown as seconds text, e.g. a 90-second TimeSpan becomes "90" and a
            // missing interval becomes empty text.
            interval = info.Interval.HasValue ? info.Interval.Value.TotalSeconds.ToString() : "";

            TestCommand = new DelegateCommand(OnTest);
            AcceptCommand = new DelegateCommand(OnAccept);
            CancelCommand = new DelegateCommand(OnCancel);
        }

        #endregion Constructors
        #region properties

        public bool IsEWSOauth
        {
            // The match is case-insensitive, so a stored type of "ewsoauth" also selects this
            // mode.
            get { return StringUtils.EqualsI(info.Type, "EWSOAuth"); }

            set
            {
                if (IsEWSOauth == value) return;

                // Setting a flag to false changes nothing in the record: the type only changes
                // when another flag is set true. All flags are re-raised so that every radio
                // button refreshes.
                if (value)
                {
                    info.Type = "EWSOAuth";
                    // Unlike the EWS setter, Interval and Version are kept here; an empty URL is
                    // later replaced by the default in TestEWSOAuth.
                    Url = UseDefaultOfficeURL ? DefaultOfficeUrl : "";
                }

                RaisePropertyChanged("IsEWSOauth");
                RaisePropertyChanged("IsEWS");
                RaisePropertyChanged("IsIMAP");
                RaisePropertyChanged("Versions");
            }
        }

        public bool IsEWS
        {
            get { return StringUtils.EqualsI(info.Type, "ews"); }

            set
            {
                if (IsEWS == value) return;

                if (value)
                {
                    info.Type = "EWS";
                    Url = UseDefaultOfficeURL ? DefaultOfficeUrl : "";
                    // Switching to EWS clears the interval and selects the last entry of the
                    // versions list, so TestEWS gets a version that parses.
                    Interval = "";
                    Version = "Exchange2013_SP1";
                }

                RaisePropertyChanged("IsEWS");
                RaisePropertyChanged("Versions");
                RaisePropertyChanged("IsIMAP");
                RaisePropertyChanged("IsEWSOauth");
            }
        }

        public bool IsIMAP
        {
            get { return StringUtils.EqualsI(info.Type, "imap"); }

            set
            {
                if (IsIMAP == value) return;

                if (value)
                {
                    info.Type = "IMAP";
                    // Clearing the URL through the setter also clears the default-URL flag.
                    Url = "";
                    Interval = "";
                    Version = "";
                }

                RaisePropertyChanged("IsEWS");
                RaisePropertyChanged("Versions");
                RaisePropertyChanged("IsIMAP");
                RaisePropertyChanged("IsEWSOauth");
            }
        }

        public string Url
        {
            get { return info.Url ?? ""; }
            set
            {
                info.Url = value;
                // Typing the default URL by hand ticks the default box as well, keeping the two in
                // step.
                _UseDefaultOfficeURL = info.Url == DefaultOfficeUrl;
                RaisePropertyChanged("Url");
                RaisePropertyChanged("UseDefaultOfficeURL");
            }
        }

        public string Email
        {
            get { return info.Email ?? ""; }
            set
            {
                info.Email = value;
                RaisePropertyChanged("Email");
            }
        }

        public string Password
        {
            get { return info.Password ?? ""; }
            set
            {
                info.Password = value;
                RaisePropertyChanged("Password");
            }
        }

        public string Domain
        {
            get { return info.Domain ?? ""; }
            set
            {
                info.Domain = value;
                RaisePropertyChanged("Domain");
            }
        }

        public string Interval
        {
            get
            {
                // The raw text is kept so that text that doesn't parse still shows as typed.
                return interval;
            }
            set
            {
                interval = value;
                // Any messages the parser writes into the new StringBuilder are discarded; only
                // the returned value reaches the record.
                info.Interval = ConfigParsingHelpers.ParseTimeSpan(value, "Interval", new StringBuilder());
                RaisePropertyChanged("Interval");
            }
        }

        public string Version
        {
            get { return info.Version ?? ""; }
            set
            {
                info.Version = value;
                RaisePropertyChanged("Version");
            }
        }

        public bool? EnableScpLookup
        {
            get { return info.EnableScpLookup; }
            set
            {
                info.EnableScpLookup = value;
                RaisePropertyChanged("EnableScpLookup");
            }
        }

        public bool UseDefaultOfficeURL
        {
            get { return _UseDefaultOfficeURL; }
            set
            {
                _UseDefaultOfficeURL = value;
                // Unticking clears the URL only if it was the default, so a custom URL such as a
                // company EWS address survives toggling the box off.
                Url = value ? DefaultOfficeUrl : (info.Url == DefaultOfficeUrl ? "" : info.Url);
                RaisePropertyChanged("UseDefaultOfficeURL");
                RaisePropertyChanged("Url");
            }
        }

        public string ClientId
        {
            get { return info.ClientId ?? ""; }
            set
            {
                info.ClientId = value;
                RaisePropertyChanged("ClientId");
            }
        }

        public string TenantId
        {
            get { return info.TenantId ?? ""; }
            set
            {
                info.TenantId = value;
                RaisePropertyChanged("TenantId");
            }
        }

        public string ClientSecret
        {
            get { return info.ClientSecret ?? ""; }
            set
            {
                info.ClientSecret = value;
                RaisePropertyChanged("ClientSecret");
            }
        }

        public string ProxyAddress
        {
            get { return info.WebProxyAddress ?? ""; }
            set
            {
                info.WebProxyAddress = value;
                RaisePropertyChanged("ProxyAddress");
            }
        }

        public string ProxyUserName
        {
            get { return info.WebProxyCredentialsUserName ?? ""; }
            set
            {
                info.WebProxyCredentialsUserName = value;
                RaisePropertyChanged("ProxyUserName");
            }
        }

        public string ProxyPassword
        {
            get { return info.WebProxyCredentialsPassword ?? ""; }
            set
            {
                info.WebProxyCredentialsPassword = value;
                RaisePropertyChanged("ProxyPassword");
            }
        }

        public string ProxyDomain
        {
            get { return info.WebProxyCredentialsDomain ?? ""; }
            set
            {
                info.WebProxyCredentialsDomain = value;
                RaisePropertyChanged("ProxyDomain");
            }
        }

        public List<string> Versions
        {
            get
            {
                // Null for every mode except EWS, so the version list only offers choices in EWS
                // mode.
                if (!IsEWS) return null;

                return _Versions;
            }
        }

        /// <summary>
        /// Server capabilities from the last successful IMAP test, raised separately because the
        /// setter is private.
        /// </summary>
        public string Capabilities { get; private set; }

        public DelegateCommand TestCommand { get; }

        public DelegateCommand AcceptCommand { get; }

        public DelegateCommand CancelCommand { get; }

        #endregion properties
        #region Test functions

        /// <summary>
        /// Runs the test that matches the current type and turns the returned error text into the
        /// result dialogs; null or empty text means success.
        /// </summary>
        private void OnTest(DelegateCommand command)
        {
            string error = null;
            certificateError = null;
            // Collects the EWS trace so that, on failure, the user can save it to a file.
            var listener = new EwsTraceListener();

            // The progress window is disposed before any message box is shown, so the dialogs are
            // not hidden behind it.
            using (LongOperationWindow.Show("Testing connectivity", false, parent))
            {
                if (IsEWS)
                {
                    error = TestEWS(listener);
                }
                else if (IsIMAP)
                {
                    error = TestIMAP();
                }
                else if (IsEWSOauth)
                {
                    error = TestEWSOAuth(listener);
                }
            }

            if (string.IsNullOrEmpty(error))
            {
                if (string.IsNullOrEmpty(certificateError))
                {
                    MessageBox.Show("Connection opened successfully", "Success...", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
                else
                {
                    MessageBox.Show("Connection opened successfully but there was a certificate validation error. " + certificateError, "Warning...", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                return;
            }

            ShowError(error);

            // The save offer is made only when a trace was recorded.
            string traceLog = listener.TraceLog;
            if (string.IsNullOrEmpty(traceLog)) return;

            if (MessageBox.Show("Do you want to save the detailed error log?", "Question...", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var dialog = new System.Windows.Forms.SaveFileDialog();
            dialog.Filter = "text files (.txt)|*.txt";
            dialog.FilterIndex = 1;
            dialog.DefaultExt = ".txt";

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    File.WriteAllText(dialog.FileName, traceLog);
                }
                catch (Exception ex)
                {
                    // A failed save is reported but does not affect the test result already shown.
                    ShowError("Error saving log. Additional details: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Connects, authenticates and opens the inbox read-only as proof that the settings work.
        /// Any exception becomes a prefixed message, and the client is disposed in every case.
        /// </summary>
        private string TestIMAP()
        {
            ImapClient client = null;
            try
            {
                client = new ImapClient();

                if (!string.IsNullOrEmpty(ProxyAddress))
                {
                    client.ProxyClient = ProxyBasedHttpClientFactory.CreateProxyClient(info);
                }

                // The domain overload is used only when a domain is given.
                NetworkCredential credentials = string.IsNullOrEmpty(Domain)
                    ? new NetworkCredential(Email, Password)
                    : new NetworkCredential(Email, Password, Domain);

                // Url must be an absolute URI including the scheme and host; an empty or relative
                // value throws here and is reported as an IMAP failure.
                var uri = new Uri(Url);
                var certificateLog = new StringBuilder();

                // The callback writes certificate problems into certificateLog, which is copied to
                // certificateError only after the whole sequence succeeds.
                client.ServerCertificateValidationCallback = SslUtil.MakeCertificateValidationCallback(uri.Host, null, PrilaNex.Utils.Utilities.StringLogger(certificateLog));
                client.Connect(uri);
                // Removing XOAUTH2 stops MailKit from choosing the OAuth mechanism, so the
                // password credentials are used.
                client.AuthenticationMechanisms.Remove("XOAUTH2");
                // Authentication runs after Connect because the server's mechanisms are only known
                // once connected.
                client.Authenticate(credentials);
                client.Inbox.Open(FolderAccess.ReadOnly);

                certificateError = certificateLog.ToString();
                Capabilities = client.Capabilities.ToString();
                RaisePropertyChanged("Capabilities");

                return null;
            }
            catch (Exception ex)
            {
                return ErrorMessage("IMAP connection failed", ex);
            }
            finally
            {
                client?.Dispose();
            }
        }

        private static bool IsHttpsRedirectionUrl(string redirectionUrl)
        {
            Uri redirectionUri;
            return Uri.TryCreate(redirectionUrl, UriKind.Absolute, out redirectionUri)
                && redirectionUri.Scheme == Uri.UriSchemeHttps;
        }

        private string ErrorMessage(string prefix, Exception ex)
        {
            // Produces text such as "IMAP connection failed. System.TimeoutException: message".
            return prefix + ". " + ex.GetType().ToString() + ": " + ex.Message;
        }

        private string TestEWS(EwsTraceListener listener)
        {
            ExchangeVersion version;
            // An unknown version name fails fast, before any service object or network call
            // exists.
            if (!Enum.TryParse(Version, out version))
            {
                return "Failed to parse version " + Version;
            }

            ExchangeService service;
            try
            {
                service = new ExchangeService(version);
                // Full tracing feeds the listener whose log OnTest offers to save.
                service.TraceEnabled = true;
                service.TraceFlags = TraceFlags.All;
                service.TraceListener = listener;

                if (string.IsNullOrEmpty(Domain))
                {
                    service.Credentials = new WebCredentials(Email, Password);
                }
                else
                {
                    service.Credentials = new WebCredentials(Email, Password, Domain);
                }

                // Set after Credentials so the explicit user credentials are used, not those of
                // the logged-on Windows account.
                service.UseDefaultCredentials = false;
            }
            catch (Exception ex)
            {
                return ErrorMessage("An ExchangeService object could not be created", ex);
            }

            // An empty url means autodiscovery from the email address. The SCP setting is applied
            // only on this path.
            if (string.IsNullOrEmpty(Url))
            {
                try
                {
                    if (!string.IsNullOrEmpty(ProxyAddress))
                    {
                        // The proxy must be set before AutodiscoverUrl, which makes the discovery
                        // requests.
                        service.WebProxy = ProxyBasedHttpClientFactory.CreateProxy(info);
                    }

                    if (EnableScpLookup.HasValue)
                    {
                        service.EnableScpLookup = EnableScpLookup.Value;
                    }

                    // Looks up the service URL from the email address and sets it on the service;
                    // redirections are allowed only through IsHttpsRedirectionUrl.
                    service.AutodiscoverUrl(Email, IsHttpsRedirectionUrl);
                }
                catch (Exception ex)
                {
                    return ErrorMessage("Auto-discovery of url failed", ex);
                }
            }
            else
            {
                try
                {
                    if (!string.IsNullOrEmpty(ProxyAddress))
                    {
                        // The proxy is applied on both branches, so a proxy is used whether the
                        // URL is discovered or given.
                        service.WebProxy = ProxyBasedHttpClientFactory.CreateProxy(info);
                    }

                    service.Url = new Uri(Url);
                }
                catch (Exception ex)
                {
                    return ErrorMessage("Provided Url could not be set. It may be invalid", ex);
                }
            }

            // Both branches reach here only with a URL set on the service.
            return TestStreamingConnection(service);
        }

        /// <summary>
        /// Checks that the four required fields are filled, then gets an app-only token with the
        /// client secret and accesses the mailbox by impersonating Email.
        /// </summary>
        private string TestEWSOAuth(EwsTraceListener listener)
        {
            if (string.IsNullOrWhiteSpace(info.Email)) return "Email should be specified";
            if (string.IsNullOrWhiteSpace(info.ClientId)) return "Client ID should be specified";
            if (string.IsNullOrWhiteSpace(info.ClientSecret)) return "Client Secret should be specified";
            if (string.IsNullOrWhiteSpace(info.TenantId)) return "Tenant ID should be specified";

            ExchangeService service;
            try
            {
                var builder = ConfidentialClientApplicationBuilder.Create(info.ClientId)
                    .WithClientSecret(info.ClientSecret)
                    .WithTenantId(info.TenantId);

                if (!string.IsNullOrEmpty(ProxyAddress))
                {
                    builder = builder.WithHttpClientFactory(new ProxyBasedHttpClientFactory(info));
                }

                IConfidentialClientApplication application = builder.Build();
                // The ".default" scope asks for the application permissions already granted for
                // that resource.
                var scopes = new[] { "https://outlook.office365.com/.default" };
                // Blocks the calling thread until the token arrives; a failure is caught below as
                // a creation error.
                AuthenticationResult token = application.AcquireTokenForClient(scopes).ExecuteAsync().GetAwaiter().GetResult();

                // No version is passed, so the Version property plays no part in the OAuth test.
                service = new ExchangeService();
                service.TraceEnabled = true;
                service.TraceFlags = TraceFlags.All;
                service.TraceListener = listener;
                service.Credentials = new OAuthCredentials(token.AccessToken);
                service.ImpersonatedUserId = new ImpersonatedUserId(ConnectingIdType.SmtpAddress, info.Email);
                // The anchor header names the impersonated mailbox, matching ImpersonatedUserId.
                service.HttpHeaders.Add("X-AnchorMailbox", info.Email);

                if (!string.IsNullOrEmpty(ProxyAddress))
                {
                    service.WebProxy = ProxyBasedHttpClientFactory.CreateProxy(info);
                }

                // An empty URL falls back to the default Office 365 endpoint.
                service.Url = new Uri(string.IsNullOrEmpty(Url) ? DefaultOfficeUrl : Url);
            }
            catch (Exception ex)
            {
                return ErrorMessage("An ExchangeService object could not be created.", ex);
            }

            return TestStreamingConnection(service);
        }

        /// <summary>
        /// Subscribes to new mail in the inbox and opens a streaming connection, cleaning up afterwards
        /// </summary>
        private string TestStreamingConnection(ExchangeService service)
        {
            StreamingSubscription subscription;
            try
            {
                // Subscribing to new mail in the inbox is the first call that reaches the server
                // with the credentials.
                subscription = service.SubscribeToStreamingNotifications(
                    new[] { new FolderId(WellKnownFolderName.Inbox) },
                    EventType.NewMail);
            }
            catch (Exception ex)
            {
                return ErrorMessage("A subscription to streaming notifications could not be created", ex);
            }

            StreamingSubscriptionConnection connection;
            try
            {
                // The 30 is the connection lifetime in minutes, as passed to the EWS managed API.
                connection = new StreamingSubscriptionConnection(service, 30);
            }
            catch (Exception ex)
            {
                // Each failure undoes only what was created before it: the subscription here, and
                // both objects further down.
                TryUnsubscribe(subscription);
                return ErrorMessage("A streaming subscription connection could not be created", ex);
            }

            try
            {
                connection.AddSubscription(subscription);
                connection.OnNotificationEvent += SubscriptionConnection_OnNotificationEvent;
                connection.OnDisconnect += SubscriptionConnection_OnDisconnect;
            }
            catch (Exception ex)
            {
                TryDispose(connection);
                TryUnsubscribe(subscription);
                return ErrorMessage("A subscription could not be added to the streaming subscription connection", ex);
            }

            try
            {
                // Success means the connection opened; the finally block then closes it and
                // unsubscribes, so the test leaves nothing running.
                if (!connection.IsOpen)
                {
                    connection.Open();
                }
                return null;
            }
            catch (Exception ex)
            {
                return ErrorMessage("A streaming subscription connection could not be opened", ex);
            }
            finally
            {
                TryDispose(connection);
                TryUnsubscribe(subscription);
            }
        }

        /// <summary>
        /// Errors are swallowed so that a cleanup failure can't replace the result or error text
        /// already chosen.
        /// </summary>
        private static void TryDispose(StreamingSubscriptionConnection connection)
        {
            try
            {
                connection.Dispose();
            }
            catch
            {
            }
        }

        private static void TryUnsubscribe(StreamingSubscription subscription)
        {
            try
            {
                subscription.Unsubscribe();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Attached in TestStreamingConnection; takes no action because the connection is disposed
        /// right after opening.
        /// </summary>
        private void SubscriptionConnection_OnDisconnect(object sender, SubscriptionErrorEventArgs args)
        {
        }

        private void SubscriptionConnection_OnNotificationEvent(object sender, NotificationEventArgs args)
        {
        }

        #endregion Test functions

        #region Command Implementations

        private void OnAccept(DelegateCommand command)
        {
            // Serializes the edited record over the entry's value; until this runs, edits exist
            // only in info.
            entry.Value = info.ToString();
            parent.Close();
        }

        /// <summary>
        /// Command to close the window without saving
        /// </summary>
        /// <param name="command"></param>
        private void OnCancel(DelegateCommand command)
        {
            // Closes without writing info back, so the entry keeps its parsed value.
            parent.Close();
        }

        #endregion Command Implementations

        private void ShowError(string message)
        {
            // The Hand icon is the message box's error icon.
            MessageBox.Show(message, "Error...", MessageBoxButton.OK, MessageBoxImage.Hand);
        }
    }
}
