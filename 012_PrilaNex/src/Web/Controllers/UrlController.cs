/*
 * Serves the browser client's files: static assets come straight from the application base
 * directory, while HTML entry pages (root, beta and apps/{name}) are rewritten before they are
 * returned. Rewriting turns "./" and "~/" references into absolute paths under the virtual path
 * root, drops plugin stylesheets and scripts not listed in index.json, and injects either client
 * settings or a login URL. It also fills the Content-Security-Policy with SHA-256 hashes of the
 * inline scripts and with SSO frame origins from the SAML2 configuration. Rewritten pages are kept
 * in a static dictionary for the life of the process. Ping reports which SAML2 and OIDC providers
 * have a login button label.
 */
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.OAuth;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Http;

namespace PrilaNex.Web.Controllers {

    public class UrlController : ApiController {
        /// <summary>
        /// Maps file extensions to content types for files served directly from disk.
        /// </summary>
        private IContentTypeProvider extensionMapper;
        private AuthProvidersConfig authProvidersConfig;
        /// <summary>
        /// Shared by all controller instances: rewritten HTML keyed by appFile, such as
        /// "index.html", "beta/index.html" or "apps/x/index.html". Nothing shown removes entries,
        /// so edits to these index files on disk are not picked up until the process restarts.
        /// </summary>
        private static ConcurrentDictionary<string, string> indexContents = new ConcurrentDictionary<string, string>();

        public UrlController(IContentTypeProvider extensionMapper, AuthProvidersConfig authProvidersConfig) {
            this.extensionMapper = extensionMapper;
            this.authProvidersConfig = authProvidersConfig;
        }

        /// <summary>
        /// One entry of the plugins map in index.json. Its key is the plugin name matched against
        /// plugin_ asset file names.
        /// </summary>
        public class ClientPluginInfo {
            public Guid uid { get; set; }   // internal GUID to uniquely identify this specific plugin

            // allow anything that Json.NET understands, and so even nested arrays and objects if necessary
            public object settings { get; set; }
        }

        /// <summary>
        /// Contents of index.json. For root and beta pages they are serialized back into the page
        /// as configurable_settings.
        /// </summary>
        public class ClientAppSettings {
            public string title { get; set; }
            public string logo1 { get; set; }
            public string logo2 { get; set; }
            public int versionOnLogo { get; set; }
            public Dictionary<string, ClientPluginInfo> plugins { get; set; }

            /// <summary>
            /// If index.json cannot be read, the literal "{}" is deserialized instead, giving an
            /// instance whose properties are all null or zero. Malformed JSON in a readable file
            /// still throws from DeserializeObject.
            /// </summary>
            public static ClientAppSettings Load() {
                string clientAppSettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.json");
                string json = "{}";
                try {
                    json = File.ReadAllText(clientAppSettingsPath);
                } catch {
                    // failing to open this file is ok
                }
                return JsonConvert.DeserializeObject<ClientAppSettings>(json);
            }

        }

        /// <summary>
        /// Decides between serving a file and serving a rewritten index page. A path under apps/
        /// with nothing after the app name gets that app's index page. Other app paths are served
        /// as files if they exist, and otherwise fall back to the app's index page.
        /// </summary>
        public HttpResponseMessage Get(string url) {
            Boolean dotnet = false;

            url = url ?? string.Empty;
            String originalUrl = url;

            // don't create a login session when these URLs are requested
            // mainly so that we don't logout the user when we download these URLs
            if (originalUrl.StartsWith(".well-known/")) {
                return new HttpResponseMessage() {
                    StatusCode = HttpStatusCode.NotFound
                };
            }

            if (url.StartsWith("/")) {
                url = url.Substring(1);
            }

            // Paths under api/ get 404 here rather than falling through to the root index page.
            if (url.StartsWith("api/")) {
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
            }

            string beta = "";
            String appFile = "";
            string appName = "";
            if (url.StartsWith("apps/")) {
                String rest = url.Substring("apps/".Length);
                String minus;
                if (!rest.SplitByFirst('/', out appName, out minus)) {
                    appName = rest;
                }
                if (appName.Length == 0) {
                    throw new ApiException(HttpStatusCode.NotFound, "Not found");
                }
                if ((minus ?? "").Length == 0) {
                    appFile = $"apps/{appName}/index.html";
                }
            } else if (url == "beta" || url.StartsWith("beta/")) {
                beta = "beta/";
                if (!url.StartsWith("beta/dist/")) {
                    appFile = beta + "index.html";
                }
            } else if (!url.StartsWith("dist/") && !url.StartsWith("dotnet/")) {
                appFile = "index.html";
            }
            String fileMappedFromUrl = null;
            try {
                string returnedContentType = null;
                HttpResponseMessage response = new HttpResponseMessage();

                if (appFile.Length == 0) {
                    fileMappedFromUrl = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, url);
                    if (File.Exists(fileMappedFromUrl)) {
                        // FileShare.Read allows concurrent requests for the same file. The stream
                        // belongs to the StreamContent and is disposed with the response.
                        response.Content = new StreamContent(File.Open(fileMappedFromUrl, FileMode.Open, FileAccess.Read, FileShare.Read));
                    } else if (appName.Length > 0) {
                        appFile = $"apps/{appName}/index.html";
                    } else {
                        response.StatusCode = HttpStatusCode.NotFound;
                        return response;
                    }
                }

                if (appFile.Length > 0) {
                    // Setting the type here skips the extension lookup below, which would
                    // otherwise run with a null fileMappedFromUrl.
                    returnedContentType = "text/html";

                    IEnumerable<string> vals;
                    if (Request.Headers.TryGetValues("X-Forwarded-For", out vals)) {
                        Logger.LogMessage(LogSeverity.Info, "X-Forwarded-For: " + String.Join(", ", vals));
                    }

                    string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    string pathBase = RequestContext.VirtualPathRoot;
                    // With the trailing slash removed, a root of "/" produces links such as
                    // "/dist/app.js" rather than "//dist/app.js".
                    pathBase = pathBase.RemoveSuffix("/");
                    Boolean betaExists = Directory.Exists(Path.Combine(baseDirectory, "beta"));

                    // A beta page requested when no beta directory exists is redirected with 302
                    // to the site root.
                    if (beta.Length > 0 && !betaExists) {
                        response.StatusCode = HttpStatusCode.Found;
                        response.Headers.Location = new Uri(pathBase + "/", UriKind.Relative);
                        return response;
                    }

                    // The factory runs only on a cache miss. The key is appFile alone, so
                    // pathBase, betaExists and the settings read by the first request that builds
                    // a page are reused for every later request for it.
                    string contentString = indexContents.GetOrAdd(appFile, _ => {
                        string rootDirectory = AppDomain.CurrentDomain.BaseDirectory;
                        // Settings are loaded only for root and beta pages. The null left for app
                        // pages is dereferenced only under appName.Length == 0.
                        ClientAppSettings settings = appName.Length==0 ? ClientAppSettings.Load() : null;
                        // For the root page beta is "", so Path.Combine(root, "", "index.html")
                        // resolves to root/index.html.
                        String contents = File.ReadAllText(appName.Length == 0 ? Path.Combine(rootDirectory, beta, "index.html") : Path.Combine(rootDirectory, "apps", appName, "index.html"));


                        if (appName.Length == 0) {
                            if (!dotnet) {
                                contents = Regex.Replace(contents, "\\<link[^>]+\"~/dotnet/[^\"]+\"[^>]*\\>", "");
                                contents = Regex.Replace(contents, "\\<script[^>]+\"~/dotnet/[^\"]+\"[^>]*\\>\\s*\\</script\\>", "");
                            }

                            // Conditionally disable the plugins that can be requested based on what we want
                            var allowedPlugins = settings.plugins ?? new Dictionary<String, ClientPluginInfo>();
                            // Example: "./dist/plugin_charts-1a2b3c.css" captures "charts",
                            // because the lazy group stops before the optional hash suffix, and
                            // the tag is kept only if "charts" is a key in plugins. These removals
                            // run before the "./" rewrite below, while links still have their
                            // "./dist/" form.
                            contents = Regex.Replace(contents, "\\<link[^>]+\"./dist/plugin_([^\"]+?)(?:-[a-zA-Z0-9]+)?\\.css\"[^>]*\\>", m => {
                                return allowedPlugins.ContainsKey(m.Groups[1].Value) ? m.Value : "";
                            });
                            contents = Regex.Replace(contents, "\\<script[^>]+\"./dist/plugin_([^\"]+?)(?:-[a-zA-Z0-9]+)?\\.js\"[^>]*\\>\\s*\\</script\\>", m => {
                                return allowedPlugins.ContainsKey(m.Groups[1].Value) ? m.Value : "";
                            });
                        }

                        String appSegs = appName.Length == 0 ? "" : $"apps/{appName}/";
                        // rewrite relative URLs to be properly based
                        contents = Regex.Replace(contents, "\"\\./([^\"]*)\"", m => {
                            return $"\"{pathBase}/{appSegs}{beta}{m.Groups[1]}\"";
                        });

                        // "~/" references ignore beta, so "~/dotnet/x.js" becomes
                        // "/app/dotnet/x.js" on both root and beta pages.
                        contents = Regex.Replace(contents, "\"~/([^\"]*)\"", m => {
                            return $"\"{pathBase}/{appSegs}{m.Groups[1]}\"";
                        });

                        string dotnetOption = "";

                        if (appName.Length == 0) {
                            if (!string.IsNullOrEmpty(settings.title)) {
                                contents = contents.Replace("<title>PrilaNex</title>", "<title>" + settings.title + "</title>");
                            }

                            // The whole settings object, including each plugin's settings, is
                            // injected before the hashes are computed, so this inline script is
                            // covered by the policy.
                            contents = contents.Replace("<!--injectSettings-->", "<script type=\"text/javascript\">var configurable_settings = " + JsonConvert.SerializeObject(settings) + ";</script>");

                            dotnetOption = dotnet ? " 'wasm-unsafe-eval'" : "";
                        } else {
                            // App pages receive the login page's base path, pointing at /beta
                            // whenever the beta directory exists.
                            string extraBase = pathBase + (betaExists ? "/beta" : "");
                            contents = contents.Replace("<!--inject-->", $"<script type=\"text/javascript\">var KRAFT_LOGIN_URL = \"{extraBase}\";</script>");
                        }

                        // This must come after every step that adds or changes inline scripts, or
                        // their hashes would not match. The replacement only happens if the page
                        // contains exactly this policy text.
                        string scriptHashes = CalculateScriptHashes(contents);
                        contents = contents.Replace("script-src 'self' 'unsafe-inline';", $"script-src 'self'{dotnetOption} {scriptHashes};");

                        if (Debugger.IsAttached) {
                            // When a debugger is attached, connections to any localhost port over
                            // http and ws are also allowed.
                            contents = contents.Replace("connect-src 'self';", $"connect-src 'self' http://localhost:*/ ws://localhost:*/;");
                        }

                        // Each configured SSO endpoint is reduced to its scheme, host and port
                        // with the path "/". An endpoint that is not an absolute URI throws
                        // UriFormatException here, which the catch below does not handle.
                        String endpoints = string.Join(" ", authProvidersConfig.Saml2.Values.Where(si => !string.IsNullOrEmpty(si.SsoEndpoint)).Select(si => new Uri(new Uri(si.SsoEndpoint, UriKind.Absolute), "/").ToString()));
                        contents = contents.Replace("frame-src 'self';", $"frame-src 'self' {endpoints};");
                        return contents;
                    });

                    response.Content = new StringContent(contentString);
                    // The page embeds settings and policy hashes, so it is marked uncacheable and
                    // the browser fetches it again each time.
                    response.Headers.CacheControl = new CacheControlHeaderValue() { NoCache = true, NoStore = true, MustRevalidate = true };
                    response.Headers.Pragma.Add(new NameValueHeaderValue("no-cache"));
                }

                if (returnedContentType == null) {
                    extensionMapper.TryGetContentType(fileMappedFromUrl, out returnedContentType);
                }

                // Fallback types for extensions the mapper does not know. Any other unknown
                // extension is sent without a Content-Type.
                if (returnedContentType == null) {
                    String extension = Path.GetExtension(fileMappedFromUrl);
                    if (extension.EqualsI(".tsx")) {
                        returnedContentType = "application/javascript";
                    } else if (extension.EqualsI(".webmanifest")) {
                        returnedContentType = "application/manifest+json";
                    } else if (extension.EqualsI(".wasm")) {
                        returnedContentType = "application/wasm";
                    } else if (extension.EqualsI(".dll")) {
                        returnedContentType = "application/octet-stream";
                    } else if (extension.EqualsI(".json")) {
                        returnedContentType = "application/json";
                    }
                }
                if (returnedContentType != null) {
                    response.Content.Headers.ContentType = new MediaTypeHeaderValue(returnedContentType);
                }
                return response;
            } catch (FileNotFoundException x) {
                Logger.LogException(LogSeverity.Error, x, "Request " + originalUrl + " was mapped to " + url + " at " + fileMappedFromUrl + " but this file could not be found");
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
            }
        }

        /// <summary>
        /// Returns one "'sha256-&lt;base64&gt;'" token per non-empty inline script body, joined by
        /// spaces; script tags with empty bodies are skipped. CRLF is turned into LF before hashing
        /// because HTML parsing normalizes line breaks and browsers hash the parsed text.
        /// String.Join enumerates the lazy Select inside the using block, so the hasher is still
        /// alive when it is used.
        /// </summary>
        private static string CalculateScriptHashes(String html) {
            using (var hasher = SHA256.Create()) {
                return String.Join(" ", Regex.Matches(html, "(?s)\\<script[^>]*\\>(.*?)\\</script\\>").Cast<Match>().Where(m => m.Groups[1].Value.Length > 0).Select(m => {
                    string textContent = m.Groups[1].Value;
                    byte[] data = Encoding.UTF8.GetBytes(textContent.Replace("\r\n", "\n"));
                    byte[] ha = hasher.ComputeHash(data);
                    return "'sha256-" + Convert.ToBase64String(ha) + "'";
                }));
            }
        }

        /// <summary>
        /// Lists only providers with a non-empty login button label, each identified by its config
        /// key, so providers without a label produce no button. X-Forwarded-For is logged as in
        /// Get.
        /// </summary>
        [Route("ping")]
        [HttpGet]
        public SingleSignOnConfig Ping() {
            IEnumerable<string> vals;
            if (Request.Headers.TryGetValues("X-Forwarded-For", out vals)) {
                Logger.LogMessage(LogSeverity.Info, "X-Forwarded-For: " + String.Join(", ", vals));
            }
            return new SingleSignOnConfig {
                Saml2 = authProvidersConfig.Saml2.Where(p => !string.IsNullOrEmpty(p.Value.LoginButtonLabel)).Select(p => new Saml2Config {
                    Key = p.Key,
                    LoginButtonLabel = p.Value.LoginButtonLabel
                }).ToArray(),
                Oidc = authProvidersConfig.OAuth2.Where(p => !string.IsNullOrEmpty(p.Value.LoginButtonLabel)).Select(p => new OidcConfig {
                    Key = p.Key,
                    LoginButtonLabel = p.Value.LoginButtonLabel
                }).ToArray(),
            };
        }
    }

}
