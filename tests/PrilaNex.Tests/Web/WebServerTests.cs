using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Web;
using PrilaNex.Web.Identity;
using Xunit;
using User = PrilaNex.Web.Identity.User;

namespace PrilaNex.Tests.Web
{
    /// <summary>
    /// The web server as examples/WebHost starts it (WebApp.Start of DevStartup) on a fresh
    /// database and a free loopback port, with one local user made through UserManager.
    /// </summary>
    public sealed class WebServerFixture : IDisposable
    {
        public const string UserName = "webtester";
        public const string Password = "Str0ng!Pass";
        readonly IDisposable app;
        readonly string database = "prilanex_web_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public WebServerFixture() : this("")
        {
        }

        /// <param name="sections">further web.config sections, their configSections declaration first</param>
        internal WebServerFixture(string sections)
        {
            using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand($"create database {database}", conn))
                    cmd.ExecuteNonQuery();
            }
            ConnectionString = TestDb.ConnectionStringFor(database);
            RegisterNpgsql();
            // The site layout IIS gave: web.config and bin/ (where plug-ins are looked for) in the base folder.
            Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin"));
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>{sections}
  <connectionStrings><add name=""PrilaNex"" providerName=""Npgsql"" connectionString=""{ConnectionString}"" /></connectionStrings>
  <appSettings><add key=""Environment"" value=""Test"" /></appSettings>
</configuration>");
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            var url = $"http://localhost:{port}/";
            app = WebApp.Start<DevStartup>(url);
            Client = new HttpClient { BaseAddress = new Uri(url) };
            UserId = CreateUserAsync(UserName, Password).GetAwaiter().GetResult();
        }

        public string ConnectionString { get; }
        public HttpClient Client { get; }
        public long UserId { get; }

        /// <summary>
        /// The test process learns the Npgsql provider as the host's App.config registers it: a
        /// row of the provider table Mono's DbProviderFactories reads.
        /// </summary>
        static void RegisterNpgsql()
        {
            DbProviderFactories.GetFactoryClasses();
            var table = typeof(DbProviderFactories).GetField("_providerTable", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) as DataTable;
            if (table != null && table.Select("InvariantName = 'Npgsql'").Length == 0)
                table.Rows.Add("Npgsql Data Provider", ".NET Data Provider for PostgreSQL", "Npgsql", typeof(NpgsqlFactory).AssemblyQualifiedName);
        }

        public DbContext OpenDb(out IDisposable connection)
        {
            var conn = new DbConnectionConfig("Npgsql", ConnectionString).Create(true);
            connection = conn;
            return new DbContext(conn, new BlobStorageProvidersConfig());
        }

        /// <summary>A local user made as the product makes one: UserManager over the database's user store.</summary>
        public async Task<long> CreateUserAsync(string userName, string password)
        {
            var db = OpenDb(out var conn);
            using (conn)
            {
                var manager = new UserManager(new UserStore(db, 5), new AuthProvidersConfig { AllowLocalUsers = true }, 0);
                var result = await manager.CreateAsync(new User { UserName = userName, Source = UserSource.Local, FirstName = "Web", LastName = "Tester", Email = userName + "@localhost" }, password);
                if (!result.Succeeded)
                    throw new InvalidOperationException(string.Join(", ", result.Errors));
                var id = (await db.GetUserByUserNameAsync(userName)).Id;
                await db.IncludeRolesForUserAsync(id, new[] { "sk.Admin", "sk.SecurityAdmin" }, "");
                foreach (var right in new[] { "sk.Admin", "sk.CreateActivitySchema", "sk.CreateActivity", "sk.ViewActivity", "sk.ViewSecurityActions" })
                    db.GrantUserRights(id, right, "", "");
                return id;
            }
        }

        /// <summary>The client's login: a per-login key, the password encrypted under it, the token endpoint.</summary>
        public async Task<HttpResponseMessage> RequestTokenAsync(string userName, string password, string newPassword = null)
        {
            var keyResponse = await Client.PostAsync("api/users/generatekey", new StringContent(JsonConvert.SerializeObject(new { username = userName }), Encoding.UTF8, "application/json"));
            keyResponse.EnsureSuccessStatusCode();
            var key = JsonConvert.DeserializeObject<string>(await keyResponse.Content.ReadAsStringAsync());
            return await Client.PostAsync("api/Token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = userName,
                ["password"] = Encrypt(password, key) + (newPassword == null ? "" : "\n" + Encrypt(newPassword, key)),
            }));
        }

        static string Encrypt(string text, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key.Substring(0, 24));
                aes.IV = Convert.FromBase64String(key.Substring(24, 24));
                var plain = Encoding.UTF8.GetBytes(text);
                using (var enc = aes.CreateEncryptor())
                    return Convert.ToBase64String(enc.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        string token;

        public async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent content = null)
        {
            if (token == null)
            {
                var response = await RequestTokenAsync(UserName, Password);
                token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
            }
            var request = new HttpRequestMessage(method, path) { Content = content };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await Client.SendAsync(request);
        }

        public async Task<JToken> GetJsonAsync(HttpMethod method, string path, object body = null)
        {
            var response = await SendAsync(method, path, body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"));
            var text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
            return JToken.Parse(text);
        }

        public void Dispose()
        {
            app.Dispose();
            Client.Dispose();
            NpgsqlConnection.ClearAllPools();
            using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand($"drop database if exists {database} with (force)", conn))
                    cmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// DevStartup sets process-wide settings (JSON date handling, Npgsql's timestamp switch), so
    /// the server's tests run alone, after the others.
    /// </summary>
    [CollectionDefinition("WebServer", DisableParallelization = true)]
    public class WebServerCollection { }

    /// <summary>The server's jobs through HTTP on loopback, as the add-in and the browser call them.</summary>
    [Collection("WebServer")]
    public class WebServerTests : IClassFixture<WebServerFixture>
    {
        readonly WebServerFixture server;

        public WebServerTests(WebServerFixture server)
        {
            this.server = server;
        }

        [Fact]
        public async Task PasswordLoginGivesAToken()
        {
            var response = await server.RequestTokenAsync(WebServerFixture.UserName, WebServerFixture.Password);
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.False(string.IsNullOrEmpty((string)body["access_token"]));
            Assert.Equal(WebServerFixture.UserName, (string)JObject.Parse((string)body["userInfo"])["UserName"]);
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            var response = await server.RequestTokenAsync(WebServerFixture.UserName, "Wrong!Pass1");
            var body = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid_grant", (string)body["error"]);
            Assert.Equal("display:Login failed.", (string)body["error_description"]);
        }

        [Fact]
        public async Task PasswordChangedAtLoginReplacesTheOldOne()
        {
            await server.CreateUserAsync("changer", "Old!Pass1");
            Assert.Equal(HttpStatusCode.BadRequest, (await server.RequestTokenAsync("changer", "Old!Pass1", "weak")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("changer", "Old!Pass1", "New!Pass2")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await server.RequestTokenAsync("changer", "New!Pass2")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.RequestTokenAsync("changer", "Old!Pass1")).StatusCode);
        }

        [Fact]
        public async Task LoggedOutTokenIsRefused()
        {
            var token = (string)JObject.Parse(await (await server.RequestTokenAsync(WebServerFixture.UserName, WebServerFixture.Password)).Content.ReadAsStringAsync())["access_token"];
            HttpRequestMessage Request(string path) => new HttpRequestMessage(HttpMethod.Post, path) { Headers = { Authorization = new AuthenticationHeaderValue("Bearer", token) } };
            Assert.Equal(HttpStatusCode.NoContent, (await server.Client.SendAsync(Request("api/logout"))).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Client.SendAsync(Request("api/renewtoken"))).StatusCode);
        }

        [Fact]
        public async Task RequestWithoutTokenIsUnauthorized()
        {
            var response = await server.Client.GetAsync("api/roles");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task PublishedActivityIsListed()
        {
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/newSchema", new { Name = "Sales", DisplayName = "Sales" });
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                var info = new ActivityInfo
                {
                    MainFileName = "Forecast.xlsx", IsActive = true, Group = "Planning", Function = "Forecast", UniqueId = Guid.NewGuid(), Schema = "Sales",
                    Type = ActivityType.Workbook, FileHashes = new[] { new FileHash { RelativeName = "Forecast.xlsx", Hash = "0a1b2c" } },
                };
                Add(zip, "PrilaNexConfig.json", JsonConvert.SerializeObject(info));
                Add(zip, "PrilaNexPublishHistory.json", JsonConvert.SerializeObject(new[] { new ActivityFile { Version = 0 } }));
            }
            var form = new MultipartFormDataContent
            {
                { new StringContent("Forecast"), "Name" },
                { new StringContent("false"), "AllowDivergent" },
                { new ByteArrayContent(package.ToArray()), "file", "Forecast.zip" },
            };
            var response = await server.SendAsync(HttpMethod.Post, "api/activities/create", form);
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());

            var list = await server.GetJsonAsync(HttpMethod.Get, "api/activities");
            Assert.Contains(list["Activities"], a => (string)a["Name"] == "Forecast");
        }

        static void Add(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                w.Write(text);
        }

        [Fact]
        public async Task RolesListTheBuiltInAdministrators()
        {
            var roles = await server.GetJsonAsync(HttpMethod.Get, "api/roles");
            Assert.Contains(roles["Items"], r => (string)r["Name"] == "sk.Admin");
        }

        [Fact]
        public async Task SecurityActionsShowTheRoleGrant()
        {
            var actions = await server.GetJsonAsync(HttpMethod.Get, "api/rights/securityActionsList");
            Assert.Contains(actions["Items"], a => (long)a["TargetUserId"] == server.UserId && (string)a["TargetRole"] == "sk.SecurityAdmin");
        }

        [Fact]
        public async Task UnknownDownloadTokenIsNotFound()
        {
            var response = await server.SendAsync(HttpMethod.Get, "api/files/download/nosuchtoken");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task DocumentConfigsAreListed()
        {
            var configs = await server.GetJsonAsync(HttpMethod.Post, "api/documents/configs", new { });
            Assert.Empty(configs["Items"]);
        }

        [Fact]
        public async Task UnknownWorkflowIsReported()
        {
            var response = await server.SendAsync(HttpMethod.Get, "api/workflows/details/424242");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("does not exist", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task UnknownChecklistIsRefused()
        {
            var response = await server.SendAsync(HttpMethod.Get, "api/checklists/details/424242");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task DraftsAreListed()
        {
            var drafts = await server.GetJsonAsync(HttpMethod.Get, "api/drafts/Sales");
            Assert.Empty(drafts["Items"]);
        }

        [Fact]
        public async Task TableViewConnectionsAreListed()
        {
            var connections = await server.GetJsonAsync(HttpMethod.Get, "api/tableviews/dbConnections");
            Assert.Empty(connections["Items"]);
        }

        [Fact]
        public async Task EnvironmentsAreListed()
        {
            var envs = await server.GetJsonAsync(HttpMethod.Get, "api/envs");
            Assert.Empty(envs);
        }

        [Fact]
        public async Task LicenceRenewalWithAnInvalidKeyIsRefused()
        {
            var response = await server.SendAsync(HttpMethod.Post, "api/admin/renewLicense", new StringContent("\"not a licence\"", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
