/*
 * Serves Git's smart HTTP protocol for the docs and guides repositories by running the configured
 * git-http-backend as a CGI process for each request. HandleGitRequest picks a read or write scope
 * and authenticates through AuthorizeAsync, which accepts a user already identified by token or
 * Basic credentials carrying a login token. It then checks repository permissions in the database
 * and fills the CGI environment. The request body is piped to the process's stdin on a background
 * task while stderr is drained on another, and the CGI headers are parsed from stdout up to the
 * blank line. The rest of stdout is streamed to the client after the action returns, and from then
 * on the streaming callback, not the catch block, disposes of the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Security.Claims;
using System.Net;
using Microsoft.AspNet.Identity;
using System.Diagnostics;
using System.Net.Http.Formatting;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;

using PrilaNex.Database;

using PrilaNex.AppModel;
using User = PrilaNex.AppModel.User;
using PrilaNex.AppModel.Api;
using PrilaNex.net;

using UTF8Encoding = System.Text.UTF8Encoding;
using StringUtils = PrilaNex.AppModel.StringUtils;
using Microsoft.Owin.Security.OAuth;
using PrilaNex.Web.Identity;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("git")]
    [AllowAnonymous]
    public class GitRepoController : DbController
    {
        /// <summary>
        /// Supplies the git-http-backend executable path and the root directory holding the docs
        /// and guides repositories; both must be non-blank or every request fails with 500.
        /// </summary>
        GitHostingConfig hostingConfig;
        AuthProvidersConfig authConfig;
        /// <summary>
        /// Used to validate login tokens presented through Basic authentication.
        /// </summary>
        OAuthAuthorizationServerOptions authServerOptions;

        public GitRepoController(DbContext db, GitHostingConfig hostingConfig, AuthProvidersConfig authConfig, OAuthAuthorizationServerOptions authServerOptions) : base(db)
        {
            this.hostingConfig = hostingConfig;
            this.authConfig = authConfig;
            this.authServerOptions = authServerOptions;
        }

        /// <summary>
        /// Returns the user when the caller holds the full scope or the requested one, otherwise
        /// null, and the caller then answers 401. A user already identified by token is checked
        /// against that token's scopes. Otherwise Basic credentials whose user name is OAUTH_USER
        /// (any case) are read, and the password is treated as a login token.
        /// </summary>
        private async Task<User> AuthorizeAsync(string scope)
        {
            long userId = GetUserId();
            
            // Zero means no user came from the request's token, so Basic credentials are the only
            // remaining way in.
            if (userId == 0)
            {
                Request.Headers.TryGetValues("Authorization", out IEnumerable<string> values);
                string authorization = values?.FirstOrDefault() ?? string.Empty;

                if (!string.IsNullOrEmpty(authorization))
                {
                    var authHeader = AuthenticationHeaderValue.Parse(authorization);

                    if (authHeader != null && StringUtils.EqualsI(authHeader.Scheme, "Basic") && 
                        StringUtils.SplitByLast(
                                Encoding.UTF8.GetString(Convert.FromBase64String(authHeader.Parameter)), 
                                ':', 
                                out string basicUserName,
                                out string basicPassword) && 
                        StringUtils.EqualsI(basicUserName, "OAUTH_USER"))
                    {
                        // The Basic password is looked up as a stored login token, and it must
                        // also pass the OAuth server's validation before it is accepted.
                        var loginToken = await db.VerifyLoginTokenAsync(basicPassword);

                        if (loginToken != null && AppOAuthAuthorizationServerProvider.ExtractAndValidateToken(authServerOptions, loginToken.Token))
                        {
                            // The token's scope limits it here as on the bearer path below.
                            string tokenScope = string.IsNullOrEmpty(loginToken.Scope) ? "full" : loginToken.Scope;
                            // A token without a stored scope counts as full. Example: scope
                            // "git:read" passes a git:read request but yields null for git:write,
                            // while "full" passes both.
                            string[] tokenScopes = tokenScope.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            if (!tokenScopes.Contains("full") && !tokenScopes.Contains(scope))
                                return null;
                            userId = loginToken.UserId;
                            // The user record is loaded so its UserName can be recorded together
                            // with the token and scope for the rest of the request.
                            var user = await db.FindUserByIdAsync(userId);
                            SetNonTokenUser(this, new NonTokenUser(loginToken.UserId, user.UserName, loginToken.Token, tokenScope));
                            db.SetLoggedInUserInfo(userId, loginToken.UniqueId);
                            return user;
                        }
                    }
                }

                return null;
            }
            else
            {
                // Bearer scopes are space separated, e.g. "git:read profile" gives two entries. A
                // missing scope string gives no entries and therefore null.
                string[] scopes = (GetTokenScope() ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                if (!scopes.Contains("full") && !scopes.Contains(scope))
                    return null;

                return await db.FindUserByIdAsync(userId);
            }
        }

        /// <summary>
        /// Handles Git HTTP calls such as info/refs, git-upload-pack and git-receive-pack; the
        /// wildcard path is what git-http-backend sees after the repository's .git directory.
        /// </summary>
        [HttpGet, HttpPost]
        [Route("{repoType}/{repo}/{*path}")]
        [AllowLimitedAuthScope]
        public async Task<HttpResponseMessage> HandleGitRequest(string repoType, string repo, string path)
        {
            if (String.IsNullOrWhiteSpace(hostingConfig.GitHttpBackendPath) || String.IsNullOrWhiteSpace(hostingConfig.GitReposDirectory))
                throw new ApiException(HttpStatusCode.InternalServerError, "Git Hosting is not configured correctly");

            // Only the docs and guides collections are served, and anything else is refused before
            // any authentication work.
            if (!StringUtils.EqualsI(repoType, "docs") && !StringUtils.EqualsI(repoType, "guides"))
                throw new ApiException(HttpStatusCode.Forbidden, "Access denied");

            // Only a POST to git-receive-pack, which is a push, needs git:write. Ref discovery and
            // fetches need git:read, including the GET of info/refs?service=git-receive-pack that
            // starts a push.
            string reqdScope = (StringUtils.EqualsI((path ?? "").TrimStart('/'), "git-receive-pack") && StringUtils.EqualsI(Request.Method.ToString(), "POST"))
                ? "git:write" : "git:read";

            var user = await AuthorizeAsync(reqdScope);
            if (user == null)
            {
                // The configured Url becomes the Basic realm; a 401 with WWW-Authenticate makes
                // Git clients prompt for credentials and retry.
                string url = await db.GetConfigurationAsync("Url");

                //  Ask for credentials for Git over HTTP(S)
                var resp = new HttpResponseMessage(HttpStatusCode.Unauthorized);

                resp.Headers.TryAddWithoutValidation("WWW-Authenticate", "Basic realm=\"" + url + "\"");
                return resp;
            }

            // Permission names differ by collection and direction, and a null lookup result means
            // the user has no access to that repo.
            if (reqdScope == "git:write")
            {
                if (StringUtils.EqualsI(repoType, "guides"))
                {
                    if ((await db.GetActivitySchemaWithAccessCheckAsync(user.Id, IsInternetRequest, "sk.WriteGuideRepo", repo)) == null)
                        throw new ApiException(HttpStatusCode.Forbidden, "Access denied");
                }
                else if (StringUtils.EqualsI(repoType, "docs"))
                {
                    if ((await db.GetDocsRepoWithAccessCheckAsync(user.Id, IsInternetRequest, "sk.WriteDocsRepo", repo)) == null)
                        throw new ApiException(HttpStatusCode.Forbidden, "Access denied");
                }
            }
            else     //  reqdScope == "git:read"
            {
                if (StringUtils.EqualsI(repoType, "guides"))
                {
                    if ((await db.GetActivitySchemaWithAccessCheckAsync(user.Id, IsInternetRequest, "sk.ReadGuideRepo", repo)) == null)
                        throw new ApiException(HttpStatusCode.Forbidden, "Access denied");
                }
                else if (StringUtils.EqualsI(repoType, "docs"))
                {
                    if ((await db.GetDocsRepoWithAccessCheckAsync(user.Id, IsInternetRequest, "sk.ReadDocsRepo", repo)) == null)
                        throw new ApiException(HttpStatusCode.Forbidden, "Access denied");
                }
            }

            // Repositories sit at GitReposDirectory/<repoType in lower case>/<repo>, each a
            // working tree with a .git directory inside.
            string repoBase = Path.Combine(hostingConfig.GitReposDirectory, repoType.ToLowerInvariant());

            if (!Directory.Exists(Path.Combine(repoBase, repo)) || !Directory.Exists(Path.Combine(repoBase, repo, ".git")))
                throw new ApiException(HttpStatusCode.NotFound, "The repo " + repo + " does not exist");

            string pathToGitHttpBackend = hostingConfig.GitHttpBackendPath;

            // Output streams are redirected so headers and pack data can be read here;
            // UseShellExecute must be false both for redirection and for setting Environment.
            var psi = new ProcessStartInfo()
            {
                FileName = pathToGitHttpBackend,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = repoBase,
            };
            // GIT_PROJECT_ROOT plus PATH_INFO tell git-http-backend which repository to serve.
            // GIT_HTTP_EXPORT_ALL lets it serve repositories that have no git-daemon-export-ok
            // file.
            psi.Environment.Add("GIT_PROJECT_ROOT", repoBase);
            psi.Environment.Add("GIT_HTTP_EXPORT_ALL", "1");
            psi.Environment.Add("REQUEST_METHOD", Request.Method.ToString());

            // CGI expects the query without its leading '?', e.g. "service=git-upload-pack".
            string queryString = Request.RequestUri.Query;
            if (!String.IsNullOrEmpty(queryString))
            {
                queryString = queryString.TrimStart(new char[] { '?' });
            }
            psi.Environment.Add("QUERY_STRING", queryString ?? "");
            // Example: repo "manual" and path "info/refs" give PATH_INFO "/manual/.git/info/refs";
            // a path that already starts with '/' gets no second one.
            psi.Environment.Add("PATH_INFO", "/" + repo + "/.git" + (path.StartsWith("/")? path: "/" + path));

            // Body variables are set only when the content has a Content-Type; otherwise
            // CONTENT_LENGTH 0 tells the backend the body is empty.
            if (Request.Content != null)
            {
                var mediaType = Request.Content.Headers.ContentType;
                if (mediaType != null)
                {
                    psi.Environment.Add("CONTENT_TYPE", mediaType.ToString());

                    if (Request.Content.Headers.ContentLength != null)
                        psi.Environment["CONTENT_LENGTH"] = Request.Content.Headers.ContentLength.Value.ToString("0");

                    // Chunked and content-encoded bodies are passed on as HTTP_ variables, so the
                    // backend knows the body has no fixed length or is encoded.
                    if (Request.Headers.TransferEncodingChunked == true)
                        psi.Environment["HTTP_TRANSFER_ENCODING"] = "chunked";

                    if (Request.Content.Headers.ContentEncoding.Any())
                    {
                        psi.Environment["HTTP_CONTENT_ENCODING"] = String.Join(", ", Request.Content.Headers.ContentEncoding);
                    }
                }
                else
                {
                    psi.Environment.Add("CONTENT_LENGTH", "0");
                }
            }
            else
            {
                psi.Environment.Add("CONTENT_LENGTH", "0");
            }
            psi.Environment.Add("HTTP_ACCEPT", Request.Headers.Accept.ToString());

            // Git-Protocol carries the client's protocol version request, and only its first value
            // is forwarded.
            if (Request.Headers.TryGetValues("Git-Protocol", out IEnumerable<string> values))
            {
                string proto = values.FirstOrDefault();
                if (proto != null)
                {
                    psi.Environment.Add("HTTP_GIT_PROTOCOL", proto);
                }
            }
            psi.Environment.Add("SERVER_PROTOCOL", "HTTP/1.1");
            psi.Environment.Add("GATEWAY_INTERFACE", "CGI/1.1");
            // REMOTE_USER gives the backend the authenticated name; git-http-backend by default
            // enables receive-pack only when this is set.
            psi.Environment.Add("REMOTE_USER", user.UserName);

            var process = new Process
            {
                StartInfo = psi
            };

            // From Start until the response is returned, the catch block below owns the process;
            // after that, the push callback does.
            try
            {
                process.Start();

                // Stdin is fed on a background task so a large push body is written while stdout
                // is being read; doing both in sequence could stall once the pipes fill. Closing
                // stdin afterwards signals the end of the body.
                Task stdinCopyTask = Task.CompletedTask;
                if (Request.Content != null)
                {
                    var requestStream = await Request.Content.ReadAsStreamAsync();

                    stdinCopyTask = Task.Run(async () =>
                    {
                        try
                        {
                            await requestStream.CopyToAsync(process.StandardInput.BaseStream).ConfigureAwait(false);
                        }
                        finally
                        {
                            try { process.StandardInput.Close(); } catch { }
                        }
                    });
                }
                else
                {
                    // With no body, stdin is closed at once so the backend does not wait for
                    // input.
                    try { process.StandardInput.Close(); } catch { }
                }

                // Stderr is drained at the same time so the process cannot block on a full stderr
                // pipe. Its text goes into the error message or the log, and a read failure yields
                // an empty string.
                Task<string> stderrTask = Task.Run(async () =>
                {
                    try
                    {
                        return await process.StandardError.ReadToEndAsync().ConfigureAwait(false);
                    }
                    catch
                    {
                        return string.Empty;
                    }
                });

                var stdout = process.StandardOutput.BaseStream;

                //  Read headers from git-http-backend
                var headerBuffer = new MemoryStream();
                
                byte[] detect = { 13, 10, 13, 10 };// CRLFCRLF
                // matched counts how many bytes of the header terminator have been seen in a row.
                int matched = 0;

                // Reading one byte at a time stops exactly after the terminator, so the body stays
                // unread in stdout for the streaming callback.
                var single = new byte[1];
                while (true)
                {
                    var readCount = await stdout.ReadAsync(single, 0, 1).ConfigureAwait(false);
                    // End of stdout before the terminator means the backend produced no headers,
                    // and its stderr is added to the internal error message.
                    if(readCount <= 0) 
                    {
                        string stderr = await stderrTask.ConfigureAwait(false);
                        throw new ApiException(HttpStatusCode.InternalServerError, 
                            "git-http-backend terminated before sending headers. Stderr: " + stderr) { MessageIsInternal = true };
                    }

                    headerBuffer.WriteByte(single[0]);

                    if (single[0] == detect[matched])
                    {
                        matched++;
                        if (matched == 4) 
                            break;
                    }
                    else
                    {
                        // On a mismatch the count restarts, at 1 if this byte is itself CR.
                        // Example: CR LF CR CR LF CR LF reaches 3, drops to 1 on the second CR,
                        // then climbs to 4 and stops.
                        matched = (single[0] == detect[0]) ? 1 : 0;
                    }
                }

                // The trailing blank entries are skipped below, and a repeated header name
                // overwrites its earlier value.
                string[] hdrs = Encoding.ASCII.GetString(headerBuffer.ToArray()).Split(new string[] { "\r\n" }, StringSplitOptions.None);

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                
                foreach(var hdr in hdrs)
                {
                    if (string.IsNullOrWhiteSpace(hdr)) 
                        continue;
                    int ix = hdr.IndexOf(':');
                    // Lines without a colon, or beginning with one, are ignored.
                    if (ix > 0)
                    {
                        string key = hdr.Substring(0, ix).Trim();
                        string val = hdr.Substring(ix + 1).Trim();
                        headers[key] = val;
                    }
                }

                // The CGI Status header sets the HTTP status, e.g. "Status: 404 Not Found" gives
                // 404. When it is absent or unparsable the response is 200.
                int status = 200;
                if (headers.TryGetValue("Status", out var statusLine))
                {
                    string[] parts = statusLine.Split(' ');
                    if(parts.Length > 0 && int.TryParse(parts[0], out int parsedStatus))
                        status = parsedStatus;
                }

                var resp = new HttpResponseMessage((HttpStatusCode)status);

                // This callback runs after the action returns, when the host writes the body. It
                // copies the remaining stdout to the client, waits for the stdin task and then up
                // to 30 seconds for exit, and logs any stderr. Finally it closes the output and
                // the process.
                var pushStreamContent = new PushStreamContent(async (outputStream, httpContent, transportContext) => {
                    try
                    {
                        // Read stdout from git-http-backend and write to supplied output stream
                        await stdout.CopyToAsync(outputStream).ConfigureAwait(false);
                        await outputStream.FlushAsync().ConfigureAwait(false);

                        // Can only join asynchronous input stream after output stream has finished since
                        // git-http-backend exits once it finished writing to its stdout stream
                        await stdinCopyTask.ConfigureAwait(false);

                        // if not exited keep a low profile
                        process.WaitForExit(30000);

                        // Log the subprocess's stderr output
                        var stderr = await stderrTask.ConfigureAwait(false);

                        if (!string.IsNullOrEmpty(stderr))
                            Logger.LogMessage(LogSeverity.Information, stderr);
                    }
                    finally
                    {
                        // Dispose HTTP response stream
                        try { outputStream.Close(); } catch { }
                        try { process.Close(); } catch { }
                    }
                });

                
                // Content-Type and Content-Length belong on the content's headers, which
                // HttpResponseMessage.Headers does not accept. An unparsable Content-Type falls
                // back to application/octet-stream, and all other headers are copied without
                // validation.
                foreach (var kv in headers)
                {
                    if (kv.Key.Equals("Status", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (kv.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            pushStreamContent.Headers.ContentType = MediaTypeHeaderValue.Parse(kv.Value);
                        }
                        catch
                        {
                            pushStreamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        }
                    }
                    else if (kv.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        if (long.TryParse(kv.Value, out long len))
                        {
                            pushStreamContent.Headers.ContentLength = len;
                        }
                    }
                    else
                    {
                        resp.Headers.TryAddWithoutValidation(kv.Key, kv.Value);
                    }
                }

                resp.Content = pushStreamContent;
                return resp;
            }
            catch
            {
                // A failure before the response is returned kills and disposes the process,
                // ignoring errors from either step, and then rethrows the original exception.
                try 
                { 
                    process.Kill(); 
                } 
                catch 
                { 
                }

                try
                {
                    process.Dispose();
                }
                catch
                {
                }

                throw;
            }
        }
    }
}
