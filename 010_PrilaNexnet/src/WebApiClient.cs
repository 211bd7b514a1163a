/*
 * Exposes a server's REST API to a spreadsheet add-in through static methods. Get and Post
 * requests go through GetApiResult, which prefixes the stored base URL, packs the body and headers
 * into ExpressionValue arrays, hands them to a native HTTP call, and then turns the status code
 * and JSON reply into an ApiResult. A login, by password or by single sign-on, stores a bearer
 * token in the Token property, whose setter redraws the ribbon and arms a one-shot timer that
 * renews the token a minute before it expires. Single sign-on takes three calls in order:
 * InitiateSsoLoginAsync opens the browser and returns a one-time token,
 * ReceiveSsoConfirmationAsync waits for a message on a local WebSocket listener, and
 * CompleteSsoLoginAsync trades the one-time token for a session. The Async methods wrap the
 * blocking calls in Task.Factory.StartNew.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PrilaNex.AppModel;
using Fleck;
using Activity = PrilaNex.AppModel.Activity;
using Newtonsoft.Json;
using ExcelDna.Integration;

namespace PrilaNex.net
{
    internal class WebApiClient
    {
        private static string _BaseUrl;
        public static string BaseUrlDisplay
        {
            // LoginWindowContext builds the user-facing label from the base URL's name and its
            // address.
            get { return LoginWindowContext.DisplayNamedUrl(BaseUrlName, BaseUrl); }
        }
        public static string BaseUrlName { get; set; }
        public static string BaseUrl
        {
            get { return _BaseUrl; }
            set { _BaseUrl = value.RemoveSuffix("/"); }
        }

        /// <summary>
        /// GET sends an empty postFormat and a null body, so PostValue returns null and the native
        /// call receives IntPtr.Zero for the body.
        /// </summary>
        public static ApiResult<T> Get<T>(string url, string accept = null)
        {
            return GetApiResult<T>(url, "GET", "", null, accept);
        }

        /// <summary>
        /// postFormat decides how PostValue packs input. "json" serialises it, and "form-data"
        /// expects a List of string pairs. Any other value, such as "form-urlencoded", sends the
        /// input's invariant string form unchanged.
        /// </summary>
        public static ApiResult<T> Post<T>(string url, object input, string postFormat = "json", string accept = null)
        {
            return GetApiResult<T>(url, "POST", postFormat, input, accept);
        }

        public static Task<ApiResult<SingleSignOnConfig>> PingAsync()
        {
            // The ping is sent whether or not a session exists; the Authorization header is added
            // only while a token is held.
            return Task.Factory.StartNew(() => Get<SingleSignOnConfig>("/ping"));
        }

        /// <summary>
        /// The version-check messages returned by LoginAsync and CompleteSsoLoginAsync begin with
        /// this same text.
        /// </summary>
        public const string AddinOutOfDate = "Add-in out of date";
        
        /// <summary>
        /// Returns true when a login dialog was shown or queued, and false when a session already
        /// exists (unless force asks for the dialog all the same). In the queued case the dialog runs later as an Excel macro, so the return comes
        /// before the user signs in. When onExcelThread is false, the callback is posted back to
        /// the caller's SynchronizationContext, and that context must be non-null for the Post to
        /// work.
        /// </summary>
        public static bool LoginPromptReqired(Action afterLoginAttempt = null, bool onExcelThread = true, bool force = false)
        {
            // With a session already open, the callback runs at once on the calling thread and no
            // dialog appears.
            if (IsLoggedIn && !force)
            {
                afterLoginAttempt?.Invoke();
                return false;
            }
            if (ExcelDnaUtil.IsMainThread)
            {
                // On the main thread the modal dialog blocks until it is closed, so the callback
                // sees the outcome of the login.
                new LoginWindow().ShowDialog();
                afterLoginAttempt?.Invoke();
            }
            else
            {
                // The context is captured only when the callback must return to the caller's
                // thread. Otherwise it stays null and is never used.
                var context = onExcelThread || afterLoginAttempt == null ? null : SynchronizationContext.Current;
                // Off the main thread the dialog cannot be shown directly, so it is queued to run
                // later as a macro on the main thread.
                ExcelAsyncUtil.QueueAsMacro(() => 
                {
                    new LoginWindow().ShowDialog();
                    if (onExcelThread)
                        afterLoginAttempt?.Invoke();
                    else if (afterLoginAttempt != null)
                        context.Post(_ => afterLoginAttempt(), null);
                });
            }
            return true;
        }

        /// <summary>
        /// Returns an empty string on success or a message to show. The first request fetches a key
        /// string, the password is encrypted with that key, and then a form-urlencoded token
        /// request sends the result.
        /// </summary>
        public static Task<string> LoginAsync(string username, string password)
        {
            return Task.Factory.StartNew(() =>
            {
                var keyResponse = Post<string> (
                    "/api/users/generatekey", new { username }, accept: "application/json");
                if (string.IsNullOrEmpty(keyResponse.Result))
                {
                    return keyResponse.Message ?? "Login failed";
                }
                var encPassword = Encrypt(password, keyResponse.Result);

                // Both values are escaped because the base64 ciphertext can contain '+', '/' and
                // '=', which would otherwise change the meaning of the form body.
                var content = string.Format(CultureInfo.InvariantCulture,
                    "grant_type=password&username={0}&password={1}", 
                    Uri.EscapeDataString(username), Uri.EscapeDataString(encPassword));
                var tokenResponse = Post<LoginToken>("/api/token", content, "form-urlencoded");
                if (tokenResponse.Result == null)
                {
                    return tokenResponse.Message ?? "Login failed";
                }
                if (new Version(tokenResponse.Result.version) > 
                    Assembly.GetExecutingAssembly().GetName().Version)
                {
                    return "Add-in out of date. Server version is " + tokenResponse.Result.version;
                }
                // Assigning Token refreshes the ribbon and schedules renewal, so it is done only
                // after every check has passed.
                Token = tokenResponse.Result;
                return string.Empty;
            });
        }

        /// <summary>
        /// Path is the address to open in the browser; OneTimeToken is later handed to
        /// CompleteSsoLoginAsync.
        /// </summary>
        private class SsoRedirectState
        {
            public string Path { get; set; }
            public string OneTimeToken { get; set; }
        }

        /// <summary>
        /// The result carries an "Error:" or "Token:" prefix so that the caller can tell a failure
        /// from the one-time token in a single string.
        /// </summary>
        public static Task<string> InitiateSsoLoginAsync(string protocol, string key)
        {
            return Task.Factory.StartNew(() =>
            {
                // Reading Listener.Instance starts the local WebSocket server on first use, and
                // its port is sent as "desktop:<port>" so the server knows where to send the
                // confirmation.
                var stateResponse = Post<SsoRedirectState>(
                    "/api/ssourl/" + protocol + "/" + key, 
                    new { client = string.Format("desktop:{0}", Listener.Instance.Port) });
                if (stateResponse.Result == null)
                {
                    return "Error:" + (stateResponse.Message ?? "Error attempting single sign on");
                }
                // Only absolute http or https addresses reach Process.Start, which would otherwise
                // launch whatever path or program the server returned.
                if (!Uri.TryCreate(stateResponse.Result.Path, UriKind.Absolute, out Uri ssoUri) ||
                    (ssoUri.Scheme != Uri.UriSchemeHttps && ssoUri.Scheme != Uri.UriSchemeHttp))
                {
                    return "Error:Error attempting single sign on";
                }
                Process.Start(stateResponse.Result.Path);
                return "Token:" + stateResponse.Result.OneTimeToken;
            });
        }

        private class Listener
        {
            /// <summary>
            /// Lazy builds the one instance on first access; its default mode lets only one thread
            /// run the constructor.
            /// </summary>
            private static readonly Lazy<Listener> instance = 
                new Lazy<Listener>(() => new Listener(FindAvailablePort()));
            public readonly int Port;

            private Listener(int port)
            {
                this.Port = port;

                var server = new WebSocketServer(string.Format("ws://127.0.0.1:{0}", port), true)
                {
                    RestartAfterListenError = true,
                };

                // The sockets themselves are not kept. Every message from any connected client is
                // raised through MessageReceived.
                server.Start(socket =>
                {
                    socket.OnMessage = message =>
                    {
                        MessageReceived?.Invoke(message);
                    };
                });
            }

            public event Action<string> MessageReceived;

            private static int FindAvailablePort()
            {
                // Collects the ports that currently have an active TCP listener on this machine.
                var portArray = new HashSet<int>(from p in IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                    select p.Port);

                // Returns the first port from 8001 upward that is not in that set. If every port
                // up to 39999 is listed, it returns -1.
                for(var port = 8001; port < 40000; port++) { 
                    if (!portArray.Contains(port))
                        return port; // Port appears to be available
                }

                return -1; // Ports appear to be all in use
            }


            public static Listener Instance
            {
                get { return instance.Value; }
            }
        }

        /// <summary>
        /// Completes with the first message any client sends after subscribing. TrySetResult
        /// ignores later messages, and cancellation surfaces as a TaskCanceledException at the
        /// await.
        /// </summary>
        public static async Task<string> ReceiveSsoConfirmationAsync(CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<string>();

            Action<string> handler = msg => tcs.TrySetResult(msg);

            Listener.Instance.MessageReceived += handler;
            cancellationToken.Register(() => tcs.TrySetCanceled());

            try
            {
                return await tcs.Task;
            }
            finally
            {
                // Unsubscribing in finally removes the handler whether a message arrived or the
                // wait was cancelled.
                Listener.Instance.MessageReceived -= handler;
            }
        }

        /// <summary>
        /// The one-time token from InitiateSsoLoginAsync goes into the path. The reply is checked
        /// for version exactly as in LoginAsync before it is stored.
        /// </summary>
        public static Task<string> CompleteSsoLoginAsync(string ott)
        {
            return Task.Factory.StartNew(() =>
            {
                var tokenResponse = Post<LoginToken>("/api/sso/login/" + ott, null);
                if (tokenResponse.Result == null)
                {
                    return tokenResponse.Message ?? "Login failed";
                }
                if (new Version(tokenResponse.Result.version) >
                    Assembly.GetExecutingAssembly().GetName().Version)
                {
                    return "Add-in out of date. Server version is " + tokenResponse.Result.version;
                }
                Token = tokenResponse.Result;
                return string.Empty;
            });
        }

        public static void Logout()
        {
            // Fire-and-forget. GetApiResult clears the token as soon as it sees the logout URL, so
            // the local session ends whatever the server replies.
            Task.Factory.StartNew(() =>
            {
                return WebApiClient.Post<object>("/api/logout", null);
            })
            .ContinueWith(t => { try { t.Wait(); } catch { } },
            TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);
        }

        public static Task<ApiResult<ActivitiesInfo>> GetActivitiesAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Asks the server to include versions but not runs in the activity list.
                return Get<ActivitiesInfo>("/api/activities?versions=true&runs=false");
            });
        }

		public static Task<ApiResult<ActivitySchema>> CreateSchemaAsync(string name, string displayName)
        {
            return Task.Factory.StartNew(() =>
            {
                return Post<ActivitySchema>(
                    "/api/activities/create/newSchema", 
                    new ActivitySchema 
                    { 
                        Name = name, 
                        DisplayName = displayName 
                    });
            });
        }

        public static Task<ApiResult<ListItems<ActivitySchema>>> GetActivitySchemasAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                // Returns the schemas the server allows for new activities.
                return Get<ListItems<ActivitySchema>>("/api/activities/create/allowedSchemas");
            });
        }

        public static Task<ApiResult<Activity>> CreateActivityAsync(long id, long version, string name,
                                                                    ActivityInfo info, string changeDescription,
                                                                    string filePath, bool useMetadata)
        {
            // Numbers use the "0" format with invariant culture, so a value such as 1234 is sent
            // as "1234" with no group separator. Boolean fields are sent as "True" or "False".
            // AllowDivergent is always "True".
            var pairs = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Id", id.ToString("0", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Version", version.ToString("0", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("Type", info.Type.ToString()),
                new KeyValuePair<string, string>("Description", info.Description ?? string.Empty),
                new KeyValuePair<string, string>("SingleRun", info.SingleRun.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("IsActive", info.IsActive.ToString(CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("ChangeDescription", changeDescription ?? string.Empty),
                new KeyValuePair<string, string>("Group", info.Group ?? string.Empty),
                new KeyValuePair<string, string>("Function", info.Function ?? string.Empty),
                new KeyValuePair<string, string>("Order", info.Order.ToString("0", CultureInfo.InvariantCulture)),
                new KeyValuePair<string, string>("UniqueId", info.UniqueId.ToString()),
                new KeyValuePair<string, string>("Schema", info.Schema ?? string.Empty),
                new KeyValuePair<string, string>("Name", name),
                new KeyValuePair<string, string>("UseMetadata", useMetadata.ToString()),
                new KeyValuePair<string, string>("AllowDivergent", true.ToString()),
                new KeyValuePair<string, string>("File", filePath)
            };
            // The form fields are built before the task starts, so info is read on the calling
            // thread.
            return Task.Factory.StartNew(() =>
            {                
                return Post<Activity>("/api/activities/create", pairs, "form-data");
            });
        }

        public static Task<string> DownloadActivityAsync(long id, long version, string downloadPath)
        {
            return Task.Factory.StartNew(() =>
            {
                // The first call returns a file identifier as a JSON string, and the second step
                // downloads that file through a native call to downloadPath.
                var response = Get<string>(
                    FormattableString.Invariant($"/api/activities/download/{id}/{version}"), "application/json");
                if (response.Result != null)
                {
                    string error;
                    PrilaNexNative._downloadUrlToFile(Url("/api/files/download/" + response.Result),
                                                        downloadPath, out error);
                    // Returns the error text produced by the native download, or the API message
                    // when no file identifier came back.
                    return error;
                }
                return response.Message;
            });
        }

        public static Task<ApiResult<Activity>> GetActivityDetailsAsync(long Id)
        {
            return Task.Factory.StartNew(() =>
            {
                return Get<Activity>(FormattableString.Invariant($"/api/activities/details/{Id}"));
            });
        }

        /// <summary>
        /// Builds a two-column name/value array with zero to two rows. With both a token and an
        /// accept value it holds "Authorization"/"Bearer …" and then "Accept"/value. With neither
        /// it returns null, which the caller passes as IntPtr.Zero.
        /// </summary>
        private static ExpressionValue ReqHeaders(string accept)
        {
            bool hasAccept = !string.IsNullOrEmpty(accept);
            if (Token == null && !hasAccept)
            {
                return null;
            }
            // The row count must match the number of headers written below, because the array is
            // sized before it is filled.
            int rowCount = (Token != null ? 1 : 0) + (hasAccept ? 1 : 0);
            const int columnCount = 2;
            var headers = new ExpressionValue(rowCount, columnCount);

            int row = 0; 
            if (Token != null)
            {
                headers.SetArrayCellValue(row, 0, HttpRequestHeader.Authorization.ToString());
                headers.SetArrayCellValue(row, 1, "Bearer " + Token.access_token);
                row++;
            }
            if (hasAccept)
            {
                headers.SetArrayCellValue(row, 0, HttpRequestHeader.Accept.ToString());
                headers.SetArrayCellValue(row, 1, accept);
                row++;
            }
            return headers;
        }

        /// <summary>
        /// A null input gives no body at all. Form data becomes an N×2 key/value array, and every
        /// other format becomes a single string value.
        /// </summary>
        private static ExpressionValue PostValue(string postType, object input)
        {
            if (input == null)
            {
                return null;
            }
            if (postType == "form-data")
            {
                // A form-data body must be a List of string pairs, as CreateActivityAsync builds.
                var formFields = input as List<KeyValuePair<string, string>>;
                ExpressionValue exp = new ExpressionValue();
                exp.ConvertToArray(formFields.Count, 2);
                for (int i = 0; i < formFields.Count; i++)
                {
                    exp.SetArrayCellValue(i, 0, formFields[i].Key);
                    exp.SetArrayCellValue(i, 1, formFields[i].Value);
                }
                return exp;
            }
           else
            {
                var exp = new ExpressionValue();
                string body;
                if (postType == "json")
                {
                    body = JsonConvert.SerializeObject(input);
                }
                else
                {
                    // For "form-urlencoded" the caller has already encoded the string, as
                    // LoginAsync does, so it is sent as is.
                    body = Convert.ToString(input ?? "", CultureInfo.InvariantCulture);
                }
                exp.SetScalarValue(body);
                return exp;
            }
        }

        /// <summary>
        /// Covers two reply shapes: Message with ModelState, and an OAuth-style error with
        /// error_description.
        /// </summary>
        class ApiError
        {
            public string Message { get; set; }
            public Dictionary<string, string> ModelState { get; set; }
            public string error { get; set; }
            public string error_description { get; set; }
        }

        private static ApiResult<T> GetApiResult<T>(string url, string method, string postFormat,
            object input, string accept)
        {
            // The URL is made absolute first so that it can be compared with the absolute logout
            // URL below.
            url = Url(url);
            using (ExpressionValue post = PostValue(postFormat, input))
            using (ExpressionValue reqheaders = ReqHeaders(accept))
            {
                // The headers were already built before this point, so the logout request still
                // carries the bearer token even though the session is cleared here.
                if (url == Url("/api/logout"))
                {
                    Token = null;
                }
                // The revocation check is on unless the setting is explicitly false, so an unset
                // value counts as on.
                var response = PrilaNexNative._getHttpResponse(
                    url, method, postFormat, post?.Address ?? IntPtr.Zero, reqheaders?.Address ?? IntPtr.Zero,
                    SKSettings.Instance.CheckForServerCertRev != false ? 1 : 0, 
                    out HttpStatusCode statusCode, out string message, out string error);

                // Without a native message, the status name stands in, for example "NotFound".
                if (string.IsNullOrEmpty(message))
                {
                    message = statusCode.ToString();
                }

                var output = new ApiResult<T>
                {
                    StatusCode = statusCode,
                };

                // On 200 an empty body leaves Result at its default. A body that does not parse
                // sets Message to "Bad response", and InternalMessage is not filled because this
                // path returns early.
                if (statusCode == HttpStatusCode.OK)
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(response))
                        {
                            output.Result = JsonConvert.DeserializeObject<T>(response);
                        }
                    }
                    catch (JsonException ex)
                    {
                        Logger.LogException(LogSeverity.Error, ex,
                            "Could not deserialize response received from request to " + url +
                            ". Response : " + response);
                        output.Message = "Bad response";
                    }
                    return output;
                }

                if (statusCode == HttpStatusCode.Unauthorized)
                {
                    // A 401 clears the token, which also redraws the ribbon and stops the renewal
                    // timer.
                    Token = null;
                    output.Message = "Session has expired. Please login again";
                }
                else if (statusCode == HttpStatusCode.Forbidden)
                {
                    output.Message = "You do not have permissions for this operation";
                }
                else
                {
                    //try to deserialize from response
                    try
                    {
                        if (!string.IsNullOrEmpty(response))
                        {
                            var apiError = JsonConvert.DeserializeObject<ApiError>(response);
                            // OAuth error fields are interpreted only for token requests. Every
                            // other reply uses the Message and ModelState fields.
                            if (!string.IsNullOrEmpty(apiError.error) &&
                                typeof(T) == typeof(LoginToken))
                            {
                                if (apiError.error == "invalid_grant")
                                {
                                    // A description such as "display:Account locked" is shown as
                                    // "Account locked". Any other invalid_grant reads as bad
                                    // credentials.
                                    if (apiError.error_description?.StartsWith("display:") ?? false)
                                    {
                                        output.Message = apiError.error_description.Substring("display:".Length);
                                    }
                                    else
                                    {
                                        output.Message = "Invalid username or password";
                                    }
                                }
                                else
                                {
                                    output.Message = "Unexpected error: " + apiError.error;
                                }
                                
                            }
                            else
                            {
                                output.Message = apiError.Message;
                                output.ModelState = apiError.ModelState;
                            }
                        }
                    }
                    catch (JsonException ex)
                    {
                        Logger.LogException(LogSeverity.Error, ex,
                            FormattableString.Invariant($"The request to url {url} failed with status code {(int)statusCode} and message {message}. Additionally, the response could not be deserialized. Response : {response}"));
                        output.Message = "Bad response";
                    }
                }
                // Trailing CRLF is stripped before logging. Native error 12057 gets a hint
                // pointing to the revocation setting.
                if (message != null)
                {
                    message = message.RemoveSuffix("\r\n");
                    if (error == "12057")
                    {
                        message += ". You may disable server certificate revocation check from the global settings";
                    }
                    Logger.LogMessage(LogSeverity.Error,
                        FormattableString.Invariant($"The request to url {url} failed with {(!string.IsNullOrEmpty(error) ? "error code " + error + " and " : "")}message {message}."));
                }
                // InternalMessage holds the raw transport or status text, while Message holds the
                // text meant for the user.
                output.InternalMessage = message;
                return output;
            }
        }

        /// <summary>
        /// The first 24 base64 characters of randomKey decode to the 16-byte key and the next 24
        /// decode to the 16-byte IV. The text is encrypted with CBC and PKCS7, and the ciphertext
        /// is returned in base64. An empty key or any exception gives an empty string.
        /// </summary>
        private static string Encrypt(string text, string randomKey)
        {
            if (string.IsNullOrEmpty(randomKey))
            {
                return string.Empty;
            }
            var key = Convert.FromBase64String(randomKey.Substring(0, 24));
            var iv = Convert.FromBase64String(randomKey.Substring(24, 24));
            using (var m = new RijndaelManaged())
            {
                m.Mode = CipherMode.CBC;
                m.Padding = PaddingMode.PKCS7;
                m.FeedbackSize = 128;
                m.Key = key;
                m.IV = iv;
                var enc = m.CreateEncryptor(m.Key, m.IV);

                try
                {
                    using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                    using (var cryptoStream = new CryptoStream(memoryStream, enc, CryptoStreamMode.Read))
                    using (var binaryReader = new BinaryReader(cryptoStream))
                    {
                        // The read length is only an upper bound, because ReadBytes stops at the
                        // end of the stream. For example, 10 characters allow 48 + 200 = 248
                        // bytes, while their UTF-8 form of at most 30 bytes pads to 32 bytes of
                        // ciphertext.
                        return Convert.ToBase64String(binaryReader.ReadBytes(
                            (int)Math.Ceiling((text.Length * 4) / 16d) * 16 + 200));
                    }
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        private static string Url(string url)
        {
            // Plain concatenation, which relies on BaseUrl having no trailing slash and on paths
            // beginning with "/".
            return _BaseUrl + url;
        }

        /// <summary>
        /// Property names match the JSON reply directly. expires_in is read as seconds by the timer
        /// arithmetic, and version is compared with the assembly version.
        /// </summary>
        private class LoginToken
        {
            public string access_token { get; set; }
            public string token_type { get; set; }
            public double expires_in { get; set; }
            public double expiry { get; set; }
            public string version { get; set; }
        }

        /// <summary>
        /// volatile because the token is read and replaced from request threads, the timer callback
        /// and the main thread.
        /// </summary>
        private static volatile LoginToken _Token;

        private static LoginToken Token
        {
            get
            {
                return _Token;
            }
            set
            {
                _Token = value;
                try
                {
                    // The ribbon is redrawn on every change so that the login state it shows
                    // follows the token.
                    PrilaNexRibbon.InvalidateLogin();
                }
                catch (TypeInitializationException e) when (e.InnerException is TypeLoadException)
                {
                    // A runtime without WPF (Mono) cannot load the ribbon, which holds the licence
                    // view model: there is no ribbon to redraw, and the token stands.
                }
                // Arms a one-shot timer to fire 60 seconds before expiry. For example, 3600
                // seconds gives 3 540 000 ms, and each renewed token re-arms the timer, so
                // renewals chain.
                if (Token != null &&
                    Token.expires_in > 60)
                {
                    if (timer == null)
                    {
                        timer = new Timer(RenewToken);
                    }
                    timer.Change((int)((Token.expires_in - 60) * 1000), -1);
                }
                else if (Token == null)
                {
                    // Logging out or a 401 stops the timer and drops it, so a later login creates
                    // a new one.
                    if (timer != null)
                    {
                        timer.Change(-1, -1);
                        timer = null;
                    }
                }
            }
        }

        static private Timer timer;
        
        static private volatile bool renewing = false;
        /// <summary>
        /// The renewing flag skips a callback that arrives while a renewal is still running.
        /// </summary>
        private static void RenewToken(object state)
        {
            if (renewing)
                return;
            renewing = true;
            var response = WebApiClient.Post<LoginToken>("/api/renewtoken", null);
            // The new token is stored only if a session still exists, so a renewal that returns
            // after a logout does not log the user back in.
            if (response.Result != null && Token != null)
            {
                Token = response.Result;
            }
            renewing = false;
        }

        public static bool IsLoggedIn
        {
            get
            {
                // Logged in means only that a token is held. The server may still reject it, in
                // which case a 401 clears it.
                return Token != null;
            }
        }

        public static string Version
        {
            get
            {
                // The server version reported at login, or null when no session exists.
                return Token?.version;
            }
        }
    }
}
