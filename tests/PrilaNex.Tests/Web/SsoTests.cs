using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Fleck;
using IdentityProvider;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.Web.Identity;
using Xunit;
using User = PrilaNex.Web.Identity.User;

namespace PrilaNex.Tests.Web
{
    /// <summary>
    /// The web server with the stand-in identity provider as its OpenID Connect and SAML2 provider
    /// "standin" (oauth2.config, saml2.config), and a user of each of the two sources whose name
    /// there is the provider's user alice.
    /// </summary>
    public sealed class SsoServerFixture : IDisposable
    {
        public SsoServerFixture()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            var url = $"http://localhost:{WebServerFixture.FreePort()}/";
            Provider = new IdentityProviderServer(url, "alice", Path.Combine(dir, "sso-provider.cer"));
            File.WriteAllText(Path.Combine(dir, "oauth2.config"), $@"<oauth2><add key=""standin"" value=""Authority={url};ClientId=prilanex;UserNameClaim=preferred_username"" /></oauth2>");
            File.WriteAllText(Path.Combine(dir, "saml2.config"), $@"<saml2><add key=""standin"" value=""SsoEndpoint={url}saml2/sso;EntityId=urn:prilanex:tests;Certificate=sso-provider.cer"" /></saml2>");
            Server = new WebServerFixture("oauth2", "saml2");
            CreateSourceUserAsync("alice-oidc", "oidc:standin").GetAwaiter().GetResult();
            CreateSourceUserAsync("alice-saml", "saml2:standin").GetAwaiter().GetResult();
        }

        public WebServerFixture Server { get; }
        public IdentityProviderServer Provider { get; }

        async Task CreateSourceUserAsync(string userName, string source)
        {
            var db = Server.OpenDb(out var conn);
            using (conn)
            {
                var result = await new UserManager(new UserStore(db, 5), new AuthProvidersConfig(), 0).CreateAsync(new User
                {
                    UserName = userName, Source = UserSource.AuthSource, SourceName = source, SourceUserName = "alice", FirstName = "Alice", LastName = "Sso", Email = userName + "@localhost",
                });
                if (!result.Succeeded)
                    throw new InvalidOperationException(string.Join(", ", result.Errors));
            }
        }

        public void Dispose()
        {
            Server.Dispose();
            Provider.Dispose();
        }
    }

    /// <summary>The add-in's single sign-on through each protocol, as LoginWindowContext.SsoLogin runs it.</summary>
    [Collection("WebServer")]
    public class SsoTests : IClassFixture<SsoServerFixture>
    {
        readonly SsoServerFixture sso;

        public SsoTests(SsoServerFixture sso)
        {
            this.sso = sso;
        }

        /// <summary>
        /// ssourl as InitiateSsoLoginAsync posts it; the browser's way through the provider back to
        /// the server; the page's script sending its message to the add-in's WebSocket listener (a
        /// Fleck server, as WebApiClient's Listener runs); api/sso/login with the one-time token.
        /// </summary>
        async Task<(string message, HttpResponseMessage login)> SignInAsync(string protocol, Func<string, string> alterSaml2Response = null)
        {
            var port = WebServerFixture.FreePort();
            var received = new TaskCompletionSource<string>();
            using (var listener = new WebSocketServer($"ws://127.0.0.1:{port}"))
            using (var browser = new HttpClient())
            {
                listener.Start(socket => socket.OnMessage = message => received.TrySetResult(message));
                var state = JObject.Parse(await (await sso.Server.Client.PostAsync($"api/ssourl/{protocol}/standin",
                    new StringContent(JsonConvert.SerializeObject(new { client = $"desktop:{port}" }), Encoding.UTF8, "application/json"))).Content.ReadAsStringAsync());
                var page = await browser.GetAsync((string)state["Path"]);
                if (protocol == "saml2")
                {
                    var form = await page.Content.ReadAsStringAsync();
                    var fields = Regex.Matches(form, "name=\"(\\w+)\" value=\"([^\"]*)\"").Cast<Match>().ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
                    if (alterSaml2Response != null)
                        fields["SAMLResponse"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(alterSaml2Response(Encoding.UTF8.GetString(Convert.FromBase64String(fields["SAMLResponse"])))));
                    page = await browser.PostAsync(WebUtility.HtmlDecode(Regex.Match(form, "action=\"([^\"]*)\"").Groups[1].Value), new FormUrlEncodedContent(fields));
                }
                var script = Regex.Match(await page.Content.ReadAsStringAsync(), @"new WebSocket\(""([^""]+)""\).*ws\.send\((""(?:[^""\\]|\\.)*"")\)");
                using (var socket = new ClientWebSocket())
                {
                    await socket.ConnectAsync(new Uri(script.Groups[1].Value), CancellationToken.None);
                    await socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(JsonConvert.DeserializeObject<string>(script.Groups[2].Value))), WebSocketMessageType.Text, true, CancellationToken.None);
                    Assert.Same(received.Task, await Task.WhenAny(received.Task, Task.Delay(10000)));
                }
                return (received.Task.Result, await sso.Server.Client.PostAsync("api/sso/login/" + (string)state["OneTimeToken"], null));
            }
        }

        async Task<JObject> LoginAsync(string protocol)
        {
            sso.Provider.UserName = "alice";
            var (message, login) = await SignInAsync(protocol);
            Assert.Equal("OK", message);
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            return JObject.Parse(await login.Content.ReadAsStringAsync());
        }

        async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, JObject login)
        {
            var request = new HttpRequestMessage(method, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", (string)login["access_token"]) } };
            return await sso.Server.Client.SendAsync(request);
        }

        [Theory]
        [InlineData("oidc", "alice-oidc")]
        [InlineData("saml2", "alice-saml")]
        public async Task SingleSignOnGivesATokenOfTheSourcesUser(string protocol, string userName)
        {
            var login = await LoginAsync(protocol);
            Assert.Equal(userName, (string)JObject.Parse((string)login["userInfo"])["UserName"]);
            Assert.Equal(protocol + ":standin", (string)login["ssoProvider"]);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "api/activities", login)).StatusCode);
        }

        [Fact]
        public async Task UserUnknownToTheSourceIsRefused()
        {
            sso.Provider.UserName = "mallory";
            var (message, login) = await SignInAsync("oidc");
            Assert.Equal("Error:Login failed.", message);
            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        }

        [Fact]
        public async Task AlteredSaml2AssertionIsRefused()
        {
            sso.Provider.UserName = "mallory";
            var (message, login) = await SignInAsync("saml2", response => response.Replace(">mallory<", ">alice<"));
            Assert.StartsWith("Error:", message);
            Assert.Equal(HttpStatusCode.Unauthorized, login.StatusCode);
        }

        [Fact]
        public async Task RefreshRenewsTheProvidersToken()
        {
            var login = await LoginAsync("oidc");
            var response = await SendAsync(HttpMethod.Post, "api/sso/refresh/oidc/standin", login);
            var expiry = JsonConvert.DeserializeObject<double>(await response.Content.ReadAsStringAsync());
            Assert.True(expiry >= (double)login["ssoExpiry"] && expiry > DateTime.UtcNow.ToOADate(), $"{expiry} after {login["ssoExpiry"]}");
        }
    }
}
