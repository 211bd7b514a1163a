/*
 * Runs the login window: it keeps a recent-server list in Urls.txt under local application data,
 * points WebApiClient at the chosen server, and signs in by password or by a SAML2/OIDC single
 * sign-on handshake. Choosing a URL sets the client's base URL and pings the server to build one
 * command per SSO provider. Every login path ends in OnLoginActual. It records the error text and
 * resets the progress and SSO state. On success or an out-of-date add-in, it saves the list with
 * the chosen server first and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    class LoginWindowContext : WindowContext
    {
        public LoginWindowContext()
        {
            LoginCommand = new DelegateCommand(OnLoginCommandExecuted);
            ContinueSsoCommand = new DelegateCommand(OnContinueSsoCommandExecuted);
            CancelSsoCommand = new DelegateCommand(OnCancelSsoCommandExecuted);
            // Urls is read once here, and OnLoaded later picks its first entry, which
            // SaveUrlsAndRectifyBaseUrl writes as the last server logged into.
            Urls = LoadUrls();
        }

        public DelegateCommand LoginCommand { get; }

        public string Username
        {
            get { return _Username; }
            set
            {
                _Username = value;
                // Clearing LoginError on each edit hides a stale failure message as soon as the
                // user types.
                LoginError = string.Empty;
                RaisePropertyChanged("Username");
            }
        }
        string _Username;

        public string Password
        {
            get { return _Password; }
            set
            {
                _Password = value;
                LoginError = string.Empty;
                RaisePropertyChanged("Password");
            }
        }
        string _Password;

        public List<DisplayString> Urls { get; private set; }

        public string SelectedUrl
        {
            get => _SelectedUrl;
            set
            {
                // Skipping unchanged values avoids pinging the server again and rebuilding the SSO
                // buttons.
                if (_SelectedUrl == value)
                    return;
                _SelectedUrl = value;
                LoginError = string.Empty;
                // The base URL must be set before LoadSsoProviders, whose ping goes to the server
                // WebApiClient points at.
                SetWebApiClientUrl();
                LoadSsoProviders();
                RaisePropertyChanged("SelectedUrl");
            }
        }
        string _SelectedUrl;

        /// <summary>
        /// Group 1 is the lazily matched name with trailing spaces dropped, group 2 the
        /// parenthesised url, which may not contain parentheses itself.
        /// </summary>
        static Regex namedUrlPattern = new Regex(@"^(.+?)\s*\(([^()]+)\)$");

        /// <summary>
        /// Reverses DisplayNamedUrl: "Prod (srv01)" gives Url "srv01" and Name "Prod". Text without
        /// a trailing parenthesis becomes the Url with a null Name, and null or empty input gives
        /// an empty Url.
        /// </summary>
        public static (string Url, string Name) ParseNamedUrl(string namedUrl)
        {
            if (string.IsNullOrEmpty(namedUrl))
                return ("", null);
            var m = namedUrlPattern.Match(namedUrl);
            if (m != null && m.Success)
                return (m.Groups[2].Value, m.Groups[1].Value);
            else
                return (namedUrl, null);
        }

        public static string DisplayNamedUrl(string name, string url)
        {
            if (!string.IsNullOrEmpty(name))
                return $"{name} ({url})";
            else
                return url;
        }

        /// <summary>
        /// Builds one Urls.txt line, url first. A name containing a quote is wrapped in quotes with
        /// inner quotes doubled, so a"b becomes url,"a""b", which LoadUrls unwraps.
        /// </summary>
        static string WriteNamedUrl(string name, string url)
        {
            if (string.IsNullOrEmpty(name))
                return url;
            if (name.Contains("\""))
                name = "\"" + name.Replace("\"", "\"\"") + "\"";
            return $"{url},{name}";
        }

        /// <summary>
        /// The first CSV field is the URL and the optional second the name. Any failure, such as a
        /// missing file, is swallowed and returns the entries read so far.
        /// </summary>
        public static List<DisplayString> LoadUrls()
        {
            var urls = new List<DisplayString>();
            try
            {
                var lines = File.ReadAllLines(UrlsFile).ToList();
                foreach (var ln in lines)
                {
                    var parts = StringUtils.SplitCSV(ln, ',');
                    var name = parts.ElementAtOrDefault(1);
                    if (name?.StartsWith("\"") == true && name?.EndsWith("\"") == true)
                        name = name.Substring(1, name.Length - 2).Replace("\"\"", "\"");
                    urls.Add(new DisplayString(parts[0], DisplayNamedUrl(name, parts[0])));
                }
            }
            catch
            {
            }
            return urls;
        }

        public override void OnLoaded(object sender, RoutedEventArgs e)
        {
            base.OnLoaded(sender, e);
            // The description is selected rather than the raw URL so ParseNamedUrl can recover the
            // name. An empty list leaves SelectedUrl null.
            SelectedUrl = Urls.FirstOrDefault()?.Description;
        }

        async void OnLoginCommandExecuted(DelegateCommand command)
        {
            SetWebApiClientUrl();
            await OnLoginActual(() => WebApiClient.LoginAsync(Username, Password));
        }

        /// <summary>
        /// doLogin yields null or empty on success and error text otherwise.
        /// </summary>
        async System.Threading.Tasks.Task OnLoginActual(Func<System.Threading.Tasks.Task<string>> doLogin)
        {
            InProgress = true;
            LoginError = string.Empty;
            LoginError = await doLogin();

            bool isUpdateWindowOpen = false;
            // This reply opens the update window on its own thread. It is then handled like a
            // success below, so the URL is saved and the login window closes.
            if (LoginError?.StartsWith("Add-in out of date") ?? false)
            {
                isUpdateWindowOpen = true;
                PrilaNexWindow.ShowInOwnThread(()
                    =>
                {
                    return new UpdateWindow();
                },
                    UpdateWindow.Identifier);
            }
            RaisePropertyChanged("LoginError");

            // Clearing the SSO state after every attempt means a new handshake must start again
            // from SsoLogin.
            InProgress = false;
            SsoInProgress = false;
            ssoToken = null;

            if (string.IsNullOrEmpty(LoginError) | isUpdateWindowOpen)
            {
                SaveUrlsAndRectifyBaseUrl();
                GetWindow().Close();
            }
        }

        void SetWebApiClientUrl()
        {
            var parts = ParseNamedUrl(SelectedUrl);
            var url = parts.Url;
            WebApiClient.BaseUrlName = parts.Name;
            WebApiClient.BaseUrl = RectifyUrl(url);
        }

        static string UrlsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaNex", "Urls.txt");

        #region Sso
        /// <summary>
        /// An empty selection clears the SSO buttons. Otherwise each SAML2 and OIDC provider from
        /// the ping reply becomes a command labelled with its button text, which marks itself as
        /// SsoCommand and starts SsoLogin with its protocol and key. The first provider becomes the
        /// default, and a null reply clears the buttons.
        /// </summary>
        async void LoadSsoProviders()
        {
            if (string.IsNullOrEmpty(SelectedUrl))
            {
                SsoProviderCommands = null;
                SsoCommand = null;
            }
            else
            {
                InProgress = true;
                var sso = (await WebApiClient.PingAsync()).Result;
                if (sso != null)
                {
                    var list = new List<DelegateCommand>();
                    foreach (var saml in sso.Saml2)
                        list.Add(new DelegateCommand(cmd =>
                        {
                            SsoCommand = cmd;
                            SsoLogin("saml2", saml.Key);
                        })
                        {
                            Name = saml.LoginButtonLabel
                        });
                    foreach (var oidc in sso.Oidc)
                        list.Add(new DelegateCommand(cmd =>
                        {
                            SsoCommand = cmd;
                            SsoLogin("oidc", oidc.Key);
                        })
                        {
                            Name = oidc.LoginButtonLabel
                        });
                    SsoProviderCommands = list;
                    SsoCommand = SsoProviderCommands.FirstOrDefault();
                }
                else
                {
                    SsoProviderCommands = null;
                    SsoCommand = null;
                }
                InProgress = false;
            }
            RaisePropertyChanged("SsoProviderCommands");
            // IsSsoEnabled is computed, so bindings must be told to recheck it here.
            RaisePropertyChanged("IsSsoEnabled");
            RaisePropertyChanged("SsoCommand");
        }

        public bool IsSsoEnabled => SsoProviderCommands != null && SsoProviderCommands.Count > 0 && !SsoInProgress;

        public List<DelegateCommand> SsoProviderCommands { get; private set; }

        public DelegateCommand SsoCommand { get; private set; }

        /// <summary>
        /// An initiate reply of "Token:" plus a token starts a cancellable wait for approval, after
        /// which OnLoginActual completes the login with the token. "Error:" replies become
        /// LoginError, and cancellation from either SSO command only resets the SSO state.
        /// </summary>
        async void SsoLogin(string protocol, string key)
        {
            InProgress = true;
            LoginError = string.Empty;
            RaisePropertyChanged("LoginError");
            SetWebApiClientUrl();
            var token = await WebApiClient.InitiateSsoLoginAsync(protocol, key);
            InProgress = false;

            if (token.StartsWith("Token:"))
            {
                ssoToken = token.Substring("Token:".Length);
                ssoCancellation = new System.Threading.CancellationTokenSource();
                SsoInProgress = true;

                try
                {
                    var approval = await WebApiClient.ReceiveSsoConfirmationAsync(ssoCancellation.Token);
                    if (approval.StartsWith("Error:"))
                    {
                        SsoInProgress = false;
                        ssoToken = null;
                        LoginError = approval.Substring("Error:".Length);
                    }
                    else
                    {
                        GetWindow().Activate();
                        await OnLoginActual(() => WebApiClient.CompleteSsoLoginAsync(ssoToken));
                    }
                }
                catch (OperationCanceledException)
                {
                    SsoInProgress = false;
                    ssoToken = null;
                }
                finally
                {
                    // Clearing the field turns later Cancel calls from the commands into no-ops.
                    try
                    {
                        ssoCancellation?.Dispose();
                    }
                    catch { }
                    ssoCancellation = null;
                }
            }
            else
                LoginError = token.Substring("Error:".Length);
        }

        public DelegateCommand ContinueSsoCommand { get; private set; }

        async void OnContinueSsoCommandExecuted(DelegateCommand command)
        {
            // The token is copied first because the cancellation below can let SsoLogin's catch
            // block set ssoToken to null before the completion call reads it.
            var ssoToken = this.ssoToken;
            ssoCancellation?.Cancel();
            await OnLoginActual(() => WebApiClient.CompleteSsoLoginAsync(ssoToken));
        }

        public DelegateCommand CancelSsoCommand { get; private set; }

        void OnCancelSsoCommandExecuted(DelegateCommand command)
        {
            // With no handshake running, ssoCancellation is null and this does nothing.
            ssoCancellation?.Cancel();
        }

        System.Threading.CancellationTokenSource ssoCancellation;
        string ssoToken;
        #endregion

        public bool InProgress
        {
            get { return _InProgress; }
            set
            {
                _InProgress = value;
                RaisePropertyChanged("InProgress");
            }
        }
        bool _InProgress;

        public bool SsoInProgress
        {
            get { return _SsoInProgress; }
            set
            {
                _SsoInProgress = value;
                RaisePropertyChanged("SsoInProgress");
                RaisePropertyChanged("IsSsoEnabled");
            }
        }
        bool _SsoInProgress;

        public string LoginError
        {
            get { return _LoginError; }
            set
            {
                _LoginError = value;
                RaisePropertyChanged("LoginError");
            }
        }
        string _LoginError;

        string RectifyUrl(string url)
        {
            if (!url.Contains(Uri.SchemeDelimiter) && Uri.TryCreate("http://" + url, UriKind.Absolute, out Uri uri))
                url = uri.ToString();
            return url.RemoveSuffix("/");
        }

        /// <summary>
        /// Writes the logged-in server first, then every other saved entry whose rectified URL
        /// differs, keeping its name. The list thus stays most-recent-first, with no second copy of
        /// the current server.
        /// </summary>
        void SaveUrlsAndRectifyBaseUrl()
        {
            var parts = ParseNamedUrl(SelectedUrl);
            var url = parts.Url;
            var name = parts.Name;
            url = RectifyUrl(url);
            WebApiClient.BaseUrlName = name;
            WebApiClient.BaseUrl = url;
            var urls = new List<string> { WriteNamedUrl(name, url) };
            Urls.ForEach(u =>
            {
                var currentParts = ParseNamedUrl(u.Description);
                var currentUrl = currentParts.Url;
                var currentName = currentParts.Name;
                currentUrl = RectifyUrl(currentUrl);
                if (currentUrl != url)
                    urls.Add(WriteNamedUrl(currentName, currentUrl));
            });
            File.WriteAllLines(UrlsFile, urls.ToArray());
        }
    }
}
