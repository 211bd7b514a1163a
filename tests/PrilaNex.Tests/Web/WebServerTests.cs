using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Linq;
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
using OwinMonoHost;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Web;
using PrilaNex.Web.Identity;
using Xunit;
using User = PrilaNex.Web.Identity.User;

namespace PrilaNex.Tests.Web
{
    /// <summary>
    /// The web server as examples/WebHost starts it (WebApp.Start of DevStartup, see StartServer) on a fresh
    /// database and a free loopback port, with one local user made through UserManager.
    /// </summary>
    public sealed class WebServerFixture : IDisposable
    {
        public const string UserName = "webtester";
        public const string Password = "Str0ng!Pass";
        readonly IDisposable app;
        readonly string database = "prilanex_web_" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public WebServerFixture() : this(new string[0])
        {
        }

        /// <param name="sections">further sections of web.config, each read from its file &lt;name&gt;.config</param>
        internal WebServerFixture(params string[] sections)
        {
            using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand($"create database {database}", conn))
                    cmd.ExecuteNonQuery();
            }
            ConnectionString = TestDb.ConnectionStringFor(database);
            RegisterNpgsql();
            var port = FreePort();
            // The site layout IIS gave: web.config and bin/ (where plug-ins are looked for) in the base folder;
            // a static folder Docs, an external connection Reports and an external application Books, whose API is on the server's port.
            var site = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            DocsFolder = Path.Combine(site, "docs_" + database);
            Directory.CreateDirectory(DocsFolder);
            ReposFolder = Path.Combine(site, "repos_" + database);
            Directory.CreateDirectory(ReposFolder);
            const string section = @"type=""System.Configuration.AppSettingsSection, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a""";
            File.WriteAllText(Path.Combine(site, "web.config"), $@"<?xml version=""1.0"" encoding=""utf-8""?>
<configuration>
  <configSections><section name=""staticFolders"" {section} /><section name=""extApps"" {section} />{string.Concat(sections.Select(n => $@"<section name=""{n}"" {section} />"))}</configSections>
  <connectionStrings>
    <add name=""PrilaNex"" providerName=""Npgsql"" connectionString=""{ConnectionString}"" />
    <add name=""Reports"" providerName=""Npgsql"" connectionString=""{ConnectionString}"" />
  </connectionStrings>
  <appSettings><add key=""Environment"" value=""Test"" /><add key=""ExtAppsApiPort"" value=""{port}"" /><add key=""GitReposDirectory"" value=""{ReposFolder}"" /><add key=""GitHttpBackendPath"" value=""/usr/lib/git-core/git-http-backend"" /></appSettings>
  <staticFolders configSource=""staticFolders.config"" />
  <extApps configSource=""extApps.config"" />{string.Concat(sections.Select(n => $@"<{n} configSource=""{n}.config"" />"))}
</configuration>");
            File.WriteAllText(Path.Combine(site, "staticFolders.config"), $@"<staticFolders><add key=""Docs"" value=""{DocsFolder}"" /></staticFolders>");
            File.WriteAllText(Path.Combine(site, "extApps.config"), $@"<extApps><add key=""Books"" value=""Url=http://localhost:{BooksPort}/;UniqueId={Guid.NewGuid()}"" /></extApps>");
            var url = $"http://localhost:{port}/";
            app = StartServer(url);
            Client = new HttpClient { BaseAddress = new Uri(url) };
            UserId = CreateUserAsync(UserName, Password).GetAwaiter().GetResult();
        }

        /// <summary>DevStartup started as examples/WebHost starts it.</summary>
        public static IDisposable StartServer(string url)
        {
            return WebApp.Start(url, builder => new DevStartup().Configuration(new MonoAppBuilder(builder, "PrilaNex.Web")));
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public string ConnectionString { get; }
        public string DocsFolder { get; }
        /// <summary>The Git hosting's repositories (GitReposDirectory): docs/&lt;repo&gt; and guides/&lt;repo&gt;.</summary>
        public string ReposFolder { get; }
        /// <summary>The port of the external application Books (its Url).</summary>
        public int BooksPort { get; } = FreePort();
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
        /// <param name="admin">whether the user gets the administrators' roles and rights</param>
        public async Task<long> CreateUserAsync(string userName, string password, bool admin = true)
        {
            var db = OpenDb(out var conn);
            using (conn)
            {
                var manager = new UserManager(new UserStore(db, 5), new AuthProvidersConfig { AllowLocalUsers = true }, 0);
                var result = await manager.CreateAsync(new User { UserName = userName, Source = UserSource.Local, FirstName = "Web", LastName = "Tester", Email = userName + "@localhost" }, password);
                if (!result.Succeeded)
                    throw new InvalidOperationException(string.Join(", ", result.Errors));
                var id = (await db.GetUserByUserNameAsync(userName)).Id;
                if (!admin)
                    return id;
                await db.IncludeRolesForUserAsync(id, new[] { "sk.Admin", "sk.SecurityAdmin" }, "");
                foreach (var right in new[] { "sk.Admin", "sk.CreateActivitySchema", "sk.CreateActivity", "sk.ViewActivity", "sk.ViewSecurityActions" })
                    db.GrantUserRights(id, right, "", "");
                return id;
            }
        }

        /// <summary>The client's login: a per-login key, the password encrypted under it, the token endpoint.</summary>
        public async Task<HttpResponseMessage> RequestTokenAsync(string userName, string password, string newPassword = null, string scope = null)
        {
            var keyResponse = await Client.PostAsync("api/users/generatekey", new StringContent(JsonConvert.SerializeObject(new { username = userName }), Encoding.UTF8, "application/json"));
            keyResponse.EnsureSuccessStatusCode();
            var key = JsonConvert.DeserializeObject<string>(await keyResponse.Content.ReadAsStringAsync());
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "password",
                ["username"] = userName,
                ["password"] = Encrypt(password, key) + (newPassword == null ? "" : "\n" + Encrypt(newPassword, key)),
            };
            if (scope != null)
                form["scope"] = scope;
            return await Client.PostAsync("api/Token", new FormUrlEncodedContent(form));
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
            Directory.Delete(DocsFolder, true);
            Directory.Delete(ReposFolder, true);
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

        /// <summary>A user whose password holds ':' calls the run API with Basic authentication.</summary>
        [Fact]
        public async Task BasicAuthTakesAPasswordWithAColon()
        {
            await server.CreateUserAsync("colon", "Co:lon!Pass1");
            var request = new HttpRequestMessage(HttpMethod.Post, "api/run/NoSuchApi") { Content = new StringContent("{}", Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("colon:Co:lon!Pass1")));
            // Signed in, the request finds no activity of that API name.
            Assert.Equal(HttpStatusCode.NotFound, (await server.Client.SendAsync(request)).StatusCode);
        }

        [Fact]
        public async Task RequestWithoutTokenIsUnauthorized()
        {
            var response = await server.Client.GetAsync("api/roles");
            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        /// <summary>
        /// Publishes a package as the add-in does: its config (one workbook whose file hash is
        /// given) and its publish history, the earlier published versions and an unpublished entry.
        /// </summary>
        Task<HttpResponseMessage> PublishAsync(string name, Guid uniqueId, string fileHash, params JToken[] published) =>
            PublishAsync(name, uniqueId, fileHash, null, published);

        /// <param name="setup">changes the package's config before it is written</param>
        /// <param name="entries">further files of the package</param>
        async Task<HttpResponseMessage> PublishAsync(string name, Guid uniqueId, string fileHash, Action<ActivityInfo> setup, JToken[] published, params (string Name, string Text)[] entries)
        {
            await server.SendAsync(HttpMethod.Post, "api/activities/create/newSchema", new StringContent(JsonConvert.SerializeObject(new { Name = "Sales", DisplayName = "Sales" }), Encoding.UTF8, "application/json"));
            var package = new MemoryStream();
            using (var zip = new ZipArchive(package, ZipArchiveMode.Create, true))
            {
                var info = new ActivityInfo
                {
                    MainFileName = name + ".xlsx", IsActive = true, Group = "Planning", Function = name, UniqueId = uniqueId, Schema = "Sales",
                    Type = ActivityType.Workbook, FileHashes = new[] { new FileHash { RelativeName = name + ".xlsx", Hash = fileHash } },
                };
                setup?.Invoke(info);
                Add(zip, "PrilaNexConfig.json", JsonConvert.SerializeObject(info));
                Add(zip, "PrilaNexPublishHistory.json", JsonConvert.SerializeObject(published.Append(JToken.FromObject(new ActivityFile { Version = 0 }))));
                foreach (var entry in entries)
                    Add(zip, entry.Name, entry.Text);
            }
            var form = new MultipartFormDataContent
            {
                { new StringContent(name), "Name" },
                { new StringContent("false"), "AllowDivergent" },
                { new ByteArrayContent(package.ToArray()), "file", name + ".zip" },
            };
            return await server.SendAsync(HttpMethod.Post, "api/activities/create", form);
        }

        static void Add(ZipArchive zip, string name, string text)
        {
            using (var w = new StreamWriter(zip.CreateEntry(name).Open()))
                w.Write(text);
        }

        async Task<JObject> PublishNewAsync(string name, Action<ActivityInfo> setup = null, params (string Name, string Text)[] entries)
        {
            var response = await PublishAsync(name, Guid.NewGuid(), "0a1b2c", setup, new JToken[0], entries);
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// The uploaded package and the copy publishing reads are gone once the request is answered,
        /// also when the request is refused (here for want of AllowDivergent).
        /// </summary>
        [Fact]
        public async Task PublishingLeavesNothingInUploads()
        {
            var before = Directory.GetFileSystemEntries(AppData("uploads"));
            await PublishNewAsync("Tidy");
            var refused = await server.SendAsync(HttpMethod.Post, "api/activities/create", new MultipartFormDataContent { { new StringContent("Tidy"), "Name" }, { new ByteArrayContent(new byte[10]), "file", "Tidy.zip" } });
            Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
            Assert.Empty(await LeftInAsync(AppData("uploads"), before));
        }

        /// <summary>
        /// A procedure made in the browser is packaged in App_Data/temp; neither the folder nor its
        /// zip is left there, also when the procedure is refused (an input naming no cell).
        /// </summary>
        [Fact]
        public async Task ProcedureCreationLeavesNothingInTemp()
        {
            await server.SendAsync(HttpMethod.Post, "api/activities/create/newSchema", new StringContent(JsonConvert.SerializeObject(new { Name = "Sales", DisplayName = "Sales" }), Encoding.UTF8, "application/json"));
            var before = Directory.GetFileSystemEntries(AppData("temp"));
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/procedure", new { Name = "Steps", Schema = "Sales", Group = "Planning", Function = "Steps", Type = ActivityType.Procedure, ProcedureInfo = new { } });
            var refused = new { Name = "Misstep", Schema = "Sales", Group = "Planning", Function = "Misstep", Type = ActivityType.Procedure, ProcedureInfo = new { Inputs = new[] { new { ObjectRef = new { ExprType = ProcExprType.CellRef, ObjectId = 9 } } } } };
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Post, "api/activities/create/procedure", new StringContent(JsonConvert.SerializeObject(refused), Encoding.UTF8, "application/json"))).StatusCode);
            Assert.Empty(await LeftInAsync(AppData("temp"), before));
        }

        /// <summary>
        /// The data source of an analysis: a table of the product database the analysis owns, keyed
        /// by Item, whose values are picked from a list.
        /// </summary>
        static TableViewInfo LedgerSource(string table) => new TableViewInfo
        {
            Schema = "public", Table = table, OwnsTable = true, ComputedColumns = new ComputedColumnInfo[0], LinkedTables = new AnalysisLinkedDataSource[0],
            BaseColumns = new[] { new TableColumnInfo { Name = "Item", UniqueName = "Item", DisplayName = "Item", Usage = TableColumnType.Integer, PickerType = PickerDefinitionType.List, Picker = "{\"List\":[{\"Value\":\"7\"}]}" } },
            Indexes = new[] { new TableIndexInfo { Name = "PK_" + table, Type = TableIndexType.PrimaryKey, Columns = new[] { new TableIndexColumnInfo { Name = "Item" } } } },
        };

        /// <summary>
        /// An analysis made in the browser (create/analysis) and a report saved from it
        /// (save/analysis) are packaged in App_Data/temp; nothing of the packaging is left there,
        /// and the report's stored package downloads with its config.
        /// </summary>
        [Fact]
        public async Task AnalysesAreSavedAndDownload()
        {
            await server.SendAsync(HttpMethod.Post, "api/activities/create/newSchema", new StringContent(JsonConvert.SerializeObject(new { Name = "Sales", DisplayName = "Sales" }), Encoding.UTF8, "application/json"));
            var before = Directory.GetFileSystemEntries(AppData("temp"));
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/analysis", new { Name = "Ledger", Schema = "Sales", Group = "Planning", Function = "Ledger", Type = ActivityType.Analysis, DataSource = LedgerSource("ledger_made") });
            var saved = await server.GetJsonAsync(HttpMethod.Post, "api/activities/save/analysis", new { Name = "Report", Schema = "Sales", Group = "Planning", Function = "Report", Type = ActivityType.SavedAnalysis, Table = new { ComputedColumns = new object[0] }, Inputs = new object[0] });
            Assert.Empty(await LeftInAsync(AppData("temp"), before));
            var token = await server.GetJsonAsync(HttpMethod.Get, $"api/activities/download/{saved["Id"]}/1");
            using (var zip = new ZipArchive(new MemoryStream(await server.Client.GetByteArrayAsync($"api/files/download/{token}"))))
            using (var config = new StreamReader(zip.GetEntry("PrilaNexConfig.json").Open()))
                Assert.Equal("Report", JsonConvert.DeserializeObject<ActivityInfo>(config.ReadToEnd()).Function);
        }

        /// <summary>
        /// An analysis published as a package (api/activities/create) keeps its picker definition
        /// where its input's picker reads it: the list of the Item column is offered.
        /// </summary>
        [Fact]
        public async Task PublishedAnalysisOffersItsPickerValues()
        {
            var activity = await PublishNewAsync("Stock", info =>
            {
                info.Type = ActivityType.Analysis;
                info.InputInfos = new[] { new ActivityInputInfo { Name = "Input", RangeType = RangeType.Fixed, CellUsages = new[] { CellValueUsage.ValueType }, Pickers = new object[] { new PickerDefinitionRef { DefinitionName = "Stock" } } } };
            }, ("AnalysisDataSource.json", JsonConvert.SerializeObject(LedgerSource("stock_published"))));
            var inputId = (await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}"))["Inputs"][0]["Id"];
            var values = await server.GetJsonAsync(HttpMethod.Post, $"api/activities/picker/{activity["Id"]}/{inputId}/0", new { ColumnName = "Item" });
            Assert.Equal("7", (string)values["Items"].Single()["Value"]);
        }

        [Fact]
        public async Task PublishedActivityIsListed()
        {
            await PublishNewAsync("Forecast");
            var list = await server.GetJsonAsync(HttpMethod.Get, "api/activities");
            Assert.Contains(list["Activities"], a => (string)a["Name"] == "Forecast");
        }

        [Fact]
        public async Task PublishingTheCurrentVersionAgainIsRefused()
        {
            var uniqueId = Guid.NewGuid();
            Assert.True((await PublishAsync("Budget", uniqueId, "01")).IsSuccessStatusCode);
            var id = (long)(await server.GetJsonAsync(HttpMethod.Get, "api/activities")).SelectToken("Activities").First(a => (string)a["Name"] == "Budget")["Id"];
            var first = (await server.GetJsonAsync(HttpMethod.Get, $"api/activities/versions/{id}"))["Versions"][0];
            Assert.True((await PublishAsync("Budget", uniqueId, "02", first)).IsSuccessStatusCode);

            var again = await PublishAsync("Budget", uniqueId, "02", first);
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Contains("already the current version", await again.Content.ReadAsStringAsync());
            Assert.Equal(new long[] { 1, 2 }, (await server.GetJsonAsync(HttpMethod.Get, $"api/activities/versions/{id}"))["Versions"].Select(v => (long)v["Version"]));
        }

        [Fact]
        public async Task CreatingAModuleThatExistsIsRefused()
        {
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/newSchema", new { Name = "Ledger", DisplayName = "Ledger" });
            var again = await server.SendAsync(HttpMethod.Post, "api/activities/create/newSchema", new StringContent(JsonConvert.SerializeObject(new { Name = "Ledger", DisplayName = "Ledger" }), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Contains("Schema already exists.", await again.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task SecondDraftOfTheSameNameIsRefused()
        {
            var activity = await PublishNewAsync("Drafted");
            var draft = new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = new object[0], DraftId = 0, NewDraftName = "Mine", SkipRun = true };
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/updateui", draft);
            var again = await server.SendAsync(HttpMethod.Post, "api/activities/updateui", new StringContent(JsonConvert.SerializeObject(draft), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, again.StatusCode);
            Assert.Contains("Draft Name already exists", await again.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task ApiRunIsPolledById()
        {
            await PublishNewAsync("Polled");
            var id = await server.GetJsonAsync(HttpMethod.Post, "api/run/Polled", new { async = true });
            var run = await server.GetJsonAsync(HttpMethod.Post, "api/run/Polled", new { id = (long)id });
            Assert.Equal((long)id, (long)run["id"]);
            Assert.Empty(run["errors"]);
        }

        [Fact]
        public async Task ApiRunTakesTheDatesOfATable()
        {
            var days = new ActivityInputInfo { Name = "Days", RangeType = RangeType.Table, HeaderRows = 1, ColumnHeaderValues = new object[,] { { "Day" } }, CellUsages = new[] { CellValueUsage.Date } };
            await PublishNewAsync("Dated", info => info.InputInfos = new[] { days });
            var id = await server.GetJsonAsync(HttpMethod.Post, "api/run/Dated", new { async = true, inputs = new { Days = new[] { new { Day = "2024-03-05" } } } });
            var db = server.OpenDb(out var conn);
            using (conn)
                Assert.Equal("[[45356.0]]", (await db.GetActivityRunAsync((long)id)).Inputs.Single().Value);
        }

        /// <summary>
        /// A server whose culture writes dates with '.' and reads '.' as a thousands separator: a day
        /// number given as text is read, and the run's date outputs are written, as the schema's
        /// %d/%m/%Y announces.
        /// </summary>
        [Fact]
        public async Task ApiRunDatesDoNotFollowTheServerCulture()
        {
            var activity = await PublishNewAsync("Due", info =>
            {
                info.InputInfos = new[] { new ActivityInputInfo { Name = "When", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.Date } } };
                info.OutputInfos = new[]
                {
                    new ActivityOutputInfo { Name = "On", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.Date } },
                    new ActivityOutputInfo { Name = "Plan", RangeType = RangeType.Table, HeaderRows = 1, CellUsages = new[] { CellValueUsage.Date } },
                };
            });
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                var id = (long)await server.GetJsonAsync(HttpMethod.Post, "api/run/Due", new { async = true, inputs = new { When = "45356.5" } });
                var db = server.OpenDb(out var conn);
                using (conn)
                {
                    Assert.Equal("45356.5", (await db.GetActivityRunAsync(id)).Inputs.Single().Value);
                    var outputs = await db.GetActivityOutputsAsync((long)activity["Id"]);
                    db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = id, ActivityParameterId = outputs.Single(o => o.Name == "On").Id, Value = "{\"Raw\":[[45000.0]]}" }, null);
                    db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = id, ActivityParameterId = outputs.Single(o => o.Name == "Plan").Id, Value = "{\"Raw\":[[\"Day\"],[45000.0]]}" }, null);
                }
                var run = await server.GetJsonAsync(HttpMethod.Post, "api/run/Due", new { id });
                Assert.Equal("15/3/2023", (string)run["outputs"]["On"]["value"]);
                Assert.Equal("15/3/2023", (string)run["outputs"]["Plan"]["data"][0][0]);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        /// <summary>A request of another user, signed in with a password.</summary>
        async Task<HttpResponseMessage> SendAsUserAsync(string userName, string password, HttpMethod method, string path, object body = null)
        {
            var token = (string)JObject.Parse(await (await server.RequestTokenAsync(userName, password)).Content.ReadAsStringAsync())["access_token"];
            var request = new HttpRequestMessage(method, path) { Content = body == null ? null : new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            return await server.Client.SendAsync(request);
        }

        /// <summary>The server's working folder App_Data/&lt;name&gt;.</summary>
        static string AppData(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", name);

        /// <summary>The names of the folder's entries that are not in before, once they have had up to five seconds to go.</summary>
        static async Task<string[]> LeftInAsync(string folder, string[] before)
        {
            string[] left;
            for (int i = 0; (left = Directory.GetFileSystemEntries(folder).Except(before).Select(Path.GetFileName).ToArray()).Length > 0 && i < 50; i++)
                await Task.Delay(100);
            return left;
        }

        /// <summary>
        /// An activity whose inputs Data and More have a sample file in the package; the input given
        /// is one whose id is not the activity's.
        /// </summary>
        async Task<(long ActivityId, long InputId)> PublishSampledAsync(string name)
        {
            var activity = await PublishNewAsync(name, info => info.InputInfos = new[] { "Data", "More" }.Select(n =>
                new ActivityInputInfo { Name = n, RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.String }, SampleFilePath = @"samples\data.csv" }).ToArray(),
                ("samples/data.csv", "a,b"));
            var details = await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}");
            return ((long)activity["Id"], details["Inputs"].Select(i => (long)i["Id"]).First(i => i != (long)activity["Id"]));
        }

        /// <summary>A user who may run the activity only through a link downloads its input's sample; no copy is left in temp.</summary>
        [Fact]
        public async Task SampleFileIsServedThroughALink()
        {
            var (activityId, inputId) = await PublishSampledAsync("Linked");
            var userId = await server.CreateUserAsync("linker", "Link!Pass1", false);
            ActivityLink link;
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                link = await db.CreateActivityLinkAsync(activityId, activityId, "{}", "Shared");
                db.GrantUserRights(userId, "sk.RunActivityLink", "", "");
            }
            var before = Directory.GetFileSystemEntries(AppData("temp"));
            var response = await SendAsUserAsync("linker", "Link!Pass1", HttpMethod.Get, $"api/activities/downloadsample/input/{inputId}/{link.Id}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var token = JsonConvert.DeserializeObject<string>(await response.Content.ReadAsStringAsync());
            Assert.Equal("a,b", await server.Client.GetStringAsync($"api/activities/downloadsample/token/{token}"));
            Assert.Empty(await LeftInAsync(AppData("temp"), before));
        }

        /// <summary>A user who may run a link, and nothing else of its activity, reads the link's details.</summary>
        [Fact]
        public async Task LinkDetailsAreReadThroughTheLink()
        {
            var activityId = (long)(await PublishNewAsync("LinkSource"))["Id"];
            var userId = await server.CreateUserAsync("linkreader", "Link!Pass2", false);
            ActivityLink link;
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                link = await db.CreateActivityLinkAsync(activityId, activityId, "{}", "Reader");
                db.GrantUserRights(userId, "sk.RunActivityLink", "", "");
            }
            var response = await SendAsUserAsync("linkreader", "Link!Pass2", HttpMethod.Get, $"api/activities/linkdetails/{link.Id}");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Reader", (string)JObject.Parse(await response.Content.ReadAsStringAsync())["Name"]);
        }

        /// <summary>A sample's download token names an input; the file download does not take it for the file entry of that number.</summary>
        [Fact]
        public async Task SampleTokenServesNoFileEntry()
        {
            var (_, inputId) = await PublishSampledAsync("Sampled");
            var token = await server.GetJsonAsync(HttpMethod.Get, $"api/activities/downloadsample/input/{inputId}");
            // Another user's file holds that number.
            using (var conn = new NpgsqlConnection(server.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(@"insert into sk.""FileEntries"" (""Id"", ""Name"", ""Compression"", ""Created"", ""Content"") values (@inputId, 'salaries.csv', '', 0, lo_from_bytea(0, 'secret')) on conflict do nothing", conn))
                {
                    cmd.Parameters.AddWithValue("inputId", inputId);
                    cmd.ExecuteNonQuery();
                }
            }
            Assert.Equal(HttpStatusCode.NotFound, (await server.Client.GetAsync($"api/files/download/{token}")).StatusCode);
        }

        /// <summary>
        /// An activity under a maker-checker flow, started by a maker (the first stage's role): the
        /// submission waits for the checker, and the maker may reject it but not approve it.
        /// </summary>
        [Fact]
        public async Task MakerMayRejectWhatTheySubmitted()
        {
            // Its own module, so that the submission stays out of the drafts of Sales.
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/newSchema", new { Name = "Approvals", DisplayName = "Approvals" });
            var activity = await PublishNewAsync("Checked", info => info.Schema = "Approvals");
            Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Post, "api/roles/create/Makers", new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
            var userId = await server.CreateUserAsync("maker", "Make!Pass1", false);
            var flow = new MakerCheckerInfo { Stages = new[] { new MakerCheckerStage { Name = "Make", Roles = new[] { "Makers" } }, new MakerCheckerStage { Name = "Check", Roles = new[] { "Checkers" } } } };
            using (var conn = new NpgsqlConnection(server.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(@"with f as (insert into sk.""ApprovalFlows"" (""Name"", ""Info"") values ('Check', @info) returning ""Id"") update sk.""Activities"" set ""ApprovalFlowId"" = (select ""Id"" from f) where ""Id"" = @id", conn))
                {
                    cmd.Parameters.AddWithValue("info", JsonConvert.SerializeObject(flow));
                    cmd.Parameters.AddWithValue("id", (long)activity["Id"]);
                    cmd.ExecuteNonQuery();
                }
            }
            var db = server.OpenDb(out var dbConn);
            using (dbConn)
            {
                await db.IncludeRolesForUserAsync(userId, new[] { "Makers" }, "");
                db.GrantUserRights(userId, "sk.RunActivity", "", "");
            }
            var response = await SendAsUserAsync("maker", "Make!Pass1", HttpMethod.Post, "api/activities/start", new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = new object[0] });
            var run = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.True(response.IsSuccessStatusCode, run.ToString());
            Assert.False((bool)run["Activity"]["HasAccessToRun"]);
            Assert.True((bool)run["Activity"]["HasAccessToReject"]);
        }

        /// <summary>
        /// Two users run a multi-run activity: the designer of the first shows the first user's
        /// own run, not the newer run of the other.
        /// </summary>
        [Fact]
        public async Task DesignerShowsTheUsersOwnRun()
        {
            var activity = await PublishNewAsync("Rerun");
            var start = new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = new object[0] };
            var mine = await server.GetJsonAsync(HttpMethod.Post, "api/activities/start", start);
            var userId = await server.CreateUserAsync("rerunner", "Rerun!Pass1", false);
            var db = server.OpenDb(out var conn);
            using (conn)
                db.GrantUserRights(userId, "sk.RunActivity", "", "");
            Assert.True((await SendAsUserAsync("rerunner", "Rerun!Pass1", HttpMethod.Post, "api/activities/start", start)).IsSuccessStatusCode);
            var lastRun = (await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}?design=true"))["LastRun"];
            Assert.Equal((long)mine["Id"], (long)lastRun["Id"]);
            Assert.Equal(server.UserId, (long)lastRun["UserId"]);
        }

        /// <summary>
        /// The run downloads copy files into a folder of App_Data/temp and zip it beside the folder:
        /// the folder goes once the zip is made (the zip is served by token), and also when there
        /// is nothing to zip.
        /// </summary>
        [Fact]
        public async Task RunDownloadsLeaveNoFolderInTemp()
        {
            var activity = await PublishNewAsync("Archived", info => info.InputInfos = new[] { new ActivityInputInfo { Name = "Note", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.String } } });
            var inputId = (long)(await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}"))["Inputs"][0]["Id"];
            var runId = (long)await server.GetJsonAsync(HttpMethod.Post, "api/run/Archived", new { async = true, inputs = new { Note = "kept" } });
            var before = Directory.GetDirectories(AppData("temp"));
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/downloadRunHistoryFiles", new { RunQuery = new { ActivityId = (long)activity["Id"] }, FolderStr = new string[0], AllInputs = false, AllOutputs = false, InputParameters = new long[0], OutputParameters = new long[0] });
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Get, $"api/activities/downloadFiles/{runId}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Get, $"api/activities/input/download/{runId}/{inputId}")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Get, $"api/checklists/downloadFiles/{runId}?type=outputs")).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await server.SendAsync(HttpMethod.Get, $"api/workflows/downloadFiles/{runId}")).StatusCode);
            Assert.Empty(Directory.GetDirectories(AppData("temp")).Except(before).Select(Path.GetFileName));
        }

        /// <summary>
        /// Two runs of an activity with a file input, started with uploaded files: the run history's
        /// download of all inputs holds each run's file under its run id, and none of another
        /// user's run of the (multi-run) activity, nor any when only another version is asked for.
        /// </summary>
        [Fact]
        public async Task RunHistoryDownloadHoldsTheRunsInputFiles()
        {
            var activity = await PublishNewAsync("Scanned", info => info.InputInfos = new[] { new ActivityInputInfo { Name = "Scan", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.FileId } } });
            var inputId = (long)(await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}"))["Inputs"][0]["Id"];
            async Task<object> RunWithFileAsync(string name)
            {
                var upload = await server.SendAsync(HttpMethod.Post, "api/files/upload", new MultipartFormDataContent { { new StringContent(inputId.ToString()), "ActivityInputId" }, { new StringContent(name), "file", name } });
                var fileId = (long)JObject.Parse(await upload.Content.ReadAsStringAsync())["Items"][0]["Id"];
                return new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = new[] { new { ActivityParameterId = inputId, FileId = fileId } } };
            }
            var runIds = new[] { (long)(await server.GetJsonAsync(HttpMethod.Post, "api/activities/start", await RunWithFileAsync("a.txt")))["Id"], (long)(await server.GetJsonAsync(HttpMethod.Post, "api/activities/start", await RunWithFileAsync("b.txt")))["Id"] };
            var db = server.OpenDb(out var conn);
            using (conn)
                db.GrantUserRights(await server.CreateUserAsync("scanner", "Scan!Pass1", false), "sk.RunActivity", "", "");
            Assert.True((await SendAsUserAsync("scanner", "Scan!Pass1", HttpMethod.Post, "api/activities/start", await RunWithFileAsync("c.txt"))).IsSuccessStatusCode);
            async Task<string[]> ZipAsync(params int[] versions)
            {
                var token = (string)await server.GetJsonAsync(HttpMethod.Post, "api/activities/downloadRunHistoryFiles", new { RunQuery = new { ActivityId = (long)activity["Id"], Versions = versions }, AllInputs = true, AllOutputs = false, InputParameters = new long[0], OutputParameters = new long[0], FolderStr = new[] { "RunIdFolders" } });
                using (var zip = new ZipArchive(new MemoryStream(await server.Client.GetByteArrayAsync($"api/files/download/{token}"))))
                    return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            }
            Assert.Equal(new[] { $"{runIds[0]}/Inputs_{inputId}_a.txt", $"{runIds[1]}/Inputs_{inputId}_b.txt" }, await ZipAsync());
            Assert.Empty(await ZipAsync((int)activity["Version"] + 1));
        }

        /// <summary>
        /// Three runs of an activity, the newest still queued without outputs: the run history's
        /// download filtered on a number output, on a number input and on a text input holds the
        /// files of the runs whose values match.
        /// </summary>
        [Fact]
        public async Task RunHistoryDownloadIsFilteredOnTheRunsValues()
        {
            var activity = await PublishNewAsync("Tallied", info =>
            {
                info.InputInfos = new[] { ("Data", CellValueUsage.FileId), ("Year", CellValueUsage.Number), ("Region", CellValueUsage.String) }.Select(p => new ActivityInputInfo { Name = p.Item1, RangeType = RangeType.Single, CellUsages = new[] { p.Item2 } }).ToArray();
                info.OutputInfos = new[] { ("Report", CellValueUsage.FileId), ("Count", CellValueUsage.Number) }.Select(p => new ActivityOutputInfo { Name = p.Item1, RangeType = RangeType.Single, CellUsages = new[] { p.Item2 } }).ToArray();
            });
            var details = await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}");
            var inputIds = details["Inputs"].Select(i => (long)i["Id"]).ToArray();
            var outputs = details["Outputs"].Select(o => (long)o["Id"]).ToArray();
            var runIds = new List<long>();
            foreach (var (year, region) in new[] { (2026, "EU"), (2025, "EU"), (2026, "US") })
            {
                var name = $"data{runIds.Count + 1}.txt";
                var upload = await server.SendAsync(HttpMethod.Post, "api/files/upload", new MultipartFormDataContent { { new StringContent(inputIds[0].ToString()), "ActivityInputId" }, { new StringContent(name), "file", name } });
                var fileId = (long)JObject.Parse(await upload.Content.ReadAsStringAsync())["Items"][0]["Id"];
                var inputs = new object[] { new { ActivityParameterId = inputIds[0], FileId = fileId }, new { ActivityParameterId = inputIds[1], Value = JsonConvert.SerializeObject(year) }, new { ActivityParameterId = inputIds[2], Value = JsonConvert.SerializeObject(region) } };
                runIds.Add((long)(await server.GetJsonAsync(HttpMethod.Post, "api/activities/start", new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = inputs }))["Id"]);
            }
            var db = server.OpenDb(out var conn);
            using (conn)
                foreach (var (runId, count) in new[] { (runIds[0], 15.0), (runIds[1], 4.0) })
                {
                    db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = runId, ActivityParameterId = outputs[0] }, new FileEntry { Name = "report.csv", Content = Encoding.UTF8.GetBytes("counted") });
                    db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = runId, ActivityParameterId = outputs[1], Value = JsonConvert.SerializeObject(new ActivityOutputValue { Raw = new object[,] { { count } }, Display = new[,] { { count.ToString() } } }) }, null);
                    db.SetActivitySucceededStatus(runId, DateTime.UtcNow.ToOADate(), ActivityRunStatus.Succeeded.ToString(), false);
                }
            async Task<string[]> ZipAsync(bool outputFilter, string name, string op, JObject value)
            {
                var condition = new JObject { ["T"] = "condition", ["Op"] = op, ["L"] = new JObject { ["T"] = "identifier", ["V"] = name }, ["R"] = value };
                var runQuery = new JObject { ["ActivityId"] = (long)activity["Id"], [outputFilter ? "OutputFilterConditions" : "InputFilterConditions"] = new JArray(condition) };
                var token = (string)await server.GetJsonAsync(HttpMethod.Post, "api/activities/downloadRunHistoryFiles", new { RunQuery = runQuery, AllInputs = !outputFilter, AllOutputs = outputFilter, InputParameters = new long[0], OutputParameters = new long[0], FolderStr = new[] { "RunIdFolders" } });
                using (var zip = new ZipArchive(new MemoryStream(await server.Client.GetByteArrayAsync($"api/files/download/{token}"))))
                    return zip.Entries.Select(e => e.FullName).OrderBy(n => n).ToArray();
            }
            Assert.Equal(new[] { $"{runIds[0]}/Outputs_{outputs[0]}_report.csv" }, await ZipAsync(true, "Output.Count", ">", new JObject { ["T"] = "number", ["V"] = 10 }));
            Assert.Equal(new[] { $"{runIds[0]}/Inputs_{inputIds[0]}_data1.txt", $"{runIds[2]}/Inputs_{inputIds[0]}_data3.txt" }, await ZipAsync(false, "Input.Year", "=", new JObject { ["T"] = "number", ["V"] = 2026 }));
            Assert.Equal(new[] { $"{runIds[0]}/Inputs_{inputIds[0]}_data1.txt", $"{runIds[1]}/Inputs_{inputIds[0]}_data2.txt" }, await ZipAsync(false, "Input.Region", "=", new JObject { ["T"] = "text", ["V"] = "EU" }));
        }

        /// <summary>
        /// A draft of an activity whose worksheet input has a text column and a file column: the
        /// draft holds the sheet, then the files of the file column, and the file of a cell of
        /// that column is found.
        /// </summary>
        [Fact]
        public async Task DraftFileOfAWorksheetCellIsFound()
        {
            var activity = await PublishNewAsync("Attached", info => info.InputInfos = new[] { new ActivityInputInfo { Name = "Sheet", RangeType = RangeType.WorkSheet, CellUsages = new[] { CellValueUsage.String, CellValueUsage.FileId } } });
            var inputId = (long)(await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{activity["Id"]}"))["Inputs"][0]["Id"];
            var draft = new { ActivityId = (long)activity["Id"], ActivityVersion = (long)activity["Version"], Inputs = new object[] { new { ActivityParameterId = inputId, Value = "[[\"Ann\",null]]" }, new { ActivityParameterId = inputId, ArrayIndex = 1, FileId = 7 } } };
            long draftId;
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                var now = DateTime.UtcNow.ToOADate();
                draftId = (await db.CreateNewDraftAsync(server.UserId, (long)activity["Id"], DraftType.User.ToString(), "With file", now, now, JsonConvert.SerializeObject(draft), "")).Id;
            }
            // The download token names the file entry: "<expiry>-7-<random>".
            Assert.Contains("-7-", (string)await server.GetJsonAsync(HttpMethod.Get, $"api/activities/input/download/draft_{draftId}/{inputId}/0/1"));
        }

        /// <summary>
        /// An external application's starter project, made from the C# template of the site's
        /// valrorix/templates folder, is built in App_Data/temp and zipped; nothing of it is left there.
        /// </summary>
        [Fact]
        public async Task StarterProjectLeavesNothingInTemp()
        {
            var templates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "valrorix");
            var project = Directory.CreateDirectory(Path.Combine(templates, "templates", "csharp", "$project_name")).FullName;
            File.WriteAllText(Path.Combine(project, "$module_name.cs"), "// $app_display_name");
            try
            {
                var token = await server.GetJsonAsync(HttpMethod.Post, "api/activities/downloadproject/info", new { Language = "C#", ProjectName = "Shelf", DisplayName = "Shelf", ModuleName = "Shelves", AppKey = "shelf" });
                var before = Directory.GetFileSystemEntries(AppData("temp"));
                using (var zip = new ZipArchive(new MemoryStream(await server.Client.GetByteArrayAsync($"api/activities/downloadproject/token/{token}"))))
                    Assert.Equal("Shelf/Shelves.cs", zip.Entries.Single().FullName);
                Assert.Empty(await LeftInAsync(AppData("temp"), before));
            }
            finally
            {
                Directory.Delete(templates, true);
            }
        }

        [Fact]
        public async Task RolesListTheBuiltInAdministrators()
        {
            var roles = await server.GetJsonAsync(HttpMethod.Get, "api/roles");
            Assert.Contains(roles["Items"], r => (string)r["Name"] == "sk.Admin");
        }

        [Fact]
        public async Task AuditCsvNamesTheActorAndTheTargetUser()
        {
            Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Post, "api/roles/create/Auditors", new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
            var token = await server.GetJsonAsync(HttpMethod.Post, "api/rights/downloadAll", new { });
            var before = Directory.GetFileSystemEntries(AppData("temp"));
            var csv = await server.Client.GetStringAsync($"api/rights/downloadAll/{token}");
            Assert.Contains("Role,Auditors,Role Created,,Web Tester,", csv);
            Assert.Contains("User,Web Tester,Role Added,", csv);
            // The CSV is written to App_Data/temp for the response and goes with it.
            Assert.Empty(await LeftInAsync(AppData("temp"), before));
        }

        /// <summary>A right granted to a role of the external application Books is listed under the product Books.</summary>
        [Fact]
        public async Task RoleRightChangesAreListedUnderTheRolesProduct()
        {
            Assert.Equal(HttpStatusCode.NoContent, (await server.SendAsync(HttpMethod.Post, "api/roles/create/Books.Lenders", new StringContent("{}", Encoding.UTF8, "application/json"))).StatusCode);
            await server.GetJsonAsync(HttpMethod.Post, "api/rights/sk.ViewActivity/roles/grant", new { RoleNames = new[] { "Books.Lenders" } });
            var result = await server.GetJsonAsync(HttpMethod.Post, "api/rights/accessControlActions", new { ApproxRows = 50, TargetType = "All", Product = "Books" });
            Assert.Contains(result["Actions"], a => (string)a["ActionType"] == "Right Granted" && (string)a["TargetRoleName"] == "Lenders");
        }

        [Fact]
        public async Task SecurityActionsShowTheRoleGrant()
        {
            var actions = await server.GetJsonAsync(HttpMethod.Get, "api/rights/securityActionsList");
            Assert.Contains(actions["Items"], a => (long?)a["TargetUserId"] == server.UserId && (string)a["TargetRole"] == "sk.SecurityAdmin");
        }

        [Fact]
        public async Task UnknownDownloadTokenIsNotFound()
        {
            var response = await server.SendAsync(HttpMethod.Get, "api/files/download/nosuchtoken");
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task DocumentsBelowTheRootAreServed()
        {
            Directory.CreateDirectory(Path.Combine(server.DocsFolder, "sub"));
            File.WriteAllText(Path.Combine(server.DocsFolder, "sub", "a.txt"), "hello");
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                var link = db.CreateDocumentLink("Docs", Guid.NewGuid(), "", null, null, 0, null);
                db.GrantUserRights(server.UserId, "sk.ViewDocument", "UniqueId", link.UniqueId.ToString());
                db.GrantUserRights(server.UserId, "sk.EditDocument", "UniqueId", link.UniqueId.ToString());
            }
            var configs = await server.GetJsonAsync(HttpMethod.Post, "api/documents/configs", new { });
            Assert.Contains(configs["Items"], c => (string)c["ConfigKey"] == "Docs");

            var sub = new { Scheme = "file://", ConfigKey = "Docs", Path = "file://Docs/sub" };
            var list = await server.GetJsonAsync(HttpMethod.Post, "api/documents/list", new { Config = sub, MaxEntries = 100, SearchText = "" });
            Assert.Contains(list["Documents"], d => (string)d["Name"] == "a.txt");
            await server.GetJsonAsync(HttpMethod.Post, "api/documents/createnewfolder", new { Scheme = "file://", ConfigKey = "Docs", Path = "file://Docs/sub/new" });
            Assert.True(Directory.Exists(Path.Combine(server.DocsFolder, "sub", "new")));
            var token = await server.GetJsonAsync(HttpMethod.Post, "api/documents/getdownloadtoken", new { Config = sub, Paths = new[] { "file://Docs/sub/a.txt" } });
            Assert.Equal("hello", await server.Client.GetStringAsync($"api/documents/download/{token}"));
        }

        /// <summary>A workflow made in the browser is packaged as a zip in App_Data/temp; the zip goes once it is stored.</summary>
        [Fact]
        public async Task WorkflowCreationLeavesNothingInTemp()
        {
            await server.SendAsync(HttpMethod.Post, "api/activities/create/newSchema", new StringContent(JsonConvert.SerializeObject(new { Name = "Sales", DisplayName = "Sales" }), Encoding.UTF8, "application/json"));
            var before = Directory.GetFileSystemEntries(AppData("temp"));
            var workflow = new { Name = "Chain", Schema = "Sales", Group = "Planning", Function = "Chain", Inputs = new object[0], Outputs = new object[0] };
            await server.GetJsonAsync(HttpMethod.Post, "api/workflows/create", new { Workflow = workflow, WorkflowDefinition = new { Activities = new object[0], Connections = new object[0], ParameterMappings = new object[0] } });
            Assert.Empty(await LeftInAsync(AppData("temp"), before));
        }

        /// <summary>
        /// A token issued for reading Git repositories only (scope git:read), given as Git clients
        /// give it (Basic, user OAUTH_USER): it is taken for reading, and a push asks for credentials.
        /// </summary>
        [Fact]
        public async Task GitReadTokenDoesNotPush()
        {
            var response = await server.RequestTokenAsync(WebServerFixture.UserName, WebServerFixture.Password, scope: "git:read");
            var token = (string)JObject.Parse(await response.Content.ReadAsStringAsync())["access_token"];
            Task<HttpResponseMessage> GitAsync(HttpMethod method, string path)
            {
                var request = new HttpRequestMessage(method, "git/docs/Manual/" + path) { Content = method == HttpMethod.Post ? new ByteArrayContent(new byte[0]) : null };
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("OAUTH_USER:" + token)));
                return server.Client.SendAsync(request);
            }
            Assert.NotEqual(HttpStatusCode.Unauthorized, (await GitAsync(HttpMethod.Get, "info/refs?service=git-upload-pack")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await GitAsync(HttpMethod.Post, "git-receive-pack")).StatusCode);
        }

        [Fact]
        public async Task UnknownWorkflowIsReported()
        {
            var response = await server.SendAsync(HttpMethod.Get, "api/workflows/details/424242");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("does not exist", await response.Content.ReadAsStringAsync());
        }

        /// <summary>A checklist is started as its own workflow, not as another activity the request names.</summary>
        [Fact]
        public async Task ChecklistStartsOnlyItsOwnWorkflow()
        {
            var step = await PublishNewAsync("Step");
            var other = await PublishNewAsync("Payroll");
            var checklist = await server.GetJsonAsync(HttpMethod.Post, "api/checklists/create", new { Name = "Close", Schema = "Sales", Group = "Planning", WorkflowId = 0, Activities = new[] { new { Id = (long)step["Id"] } }, Inputs = new object[0] });
            var start = new { ChecklistId = (long)checklist["Id"], WorkflowId = (long)other["Id"], WorkflowVersion = 1, Inputs = new object[0] };
            var response = await server.SendAsync(HttpMethod.Post, "api/checklists/start", new StringContent(JsonConvert.SerializeObject(start), Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Invalid workflow", await response.Content.ReadAsStringAsync());
        }

        /// <summary>A new checklist, which has no workflow yet, is created when the request names none.</summary>
        [Fact]
        public async Task NewChecklistWithoutAWorkflowIsCreated()
        {
            var step = await PublishNewAsync("Opening");
            var checklist = await server.GetJsonAsync(HttpMethod.Post, "api/checklists/create", new { Name = "Open", Schema = "Sales", Group = "Planning", Activities = new[] { new { Id = (long)step["Id"] } }, Inputs = new object[0] });
            Assert.Equal((long)step["Id"], (long)checklist["Activities"].Single()["Id"]);
        }

        /// <summary>
        /// A checklist run whose activity gave a file output and a number output: the download
        /// zips the file, and the run history with empty user and status filters lists the run.
        /// </summary>
        [Fact]
        public async Task ChecklistRunDownloadsItsFileOutputs()
        {
            var step = await PublishNewAsync("Filed", info => info.OutputInfos = new[]
            {
                new ActivityOutputInfo { Name = "Report", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.FileId } },
                new ActivityOutputInfo { Name = "Total", RangeType = RangeType.Single, CellUsages = new[] { CellValueUsage.Number } },
            });
            var checklist = await server.GetJsonAsync(HttpMethod.Post, "api/checklists/create", new { Name = "Filing", Schema = "Sales", Group = "Planning", WorkflowId = 0, Activities = new[] { new { Id = (long)step["Id"] } }, Inputs = new object[0] });
            long runId;
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                runId = (await db.QueueActivityRunAsync((long)checklist["WorkflowId"], executionUserId: server.UserId)).Id;
                var childId = (await db.QueueActivityRunAsync((long)step["Id"], executionUserId: server.UserId, additionalRunId: runId)).Id;
                var outputs = await db.GetActivityOutputsAsync((long)step["Id"]);
                db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = childId, ActivityParameterId = outputs.Single(o => o.Name == "Report").Id }, new FileEntry { Name = "report.txt", Content = Encoding.UTF8.GetBytes("filed") });
                db.InsertActivityRunOutput(new ActivityRunOutput { ActivityRunId = childId, ActivityParameterId = outputs.Single(o => o.Name == "Total").Id, Value = "{\"Raw\":[[7.0]]}" }, null);
            }
            var token = await server.GetJsonAsync(HttpMethod.Get, $"api/checklists/downloadFiles/{runId}?type=outputs");
            using (var zip = new ZipArchive(new MemoryStream(await server.Client.GetByteArrayAsync($"api/files/download/{token}"))))
                Assert.Equal("Filed/Report/report.txt", zip.Entries.Single().FullName);
            var history = await server.GetJsonAsync(HttpMethod.Post, "api/checklists/runhistory", new { ChecklistId = (long)checklist["Id"], UserIds = new long[0], Statuses = new string[0] });
            Assert.Equal(runId, (long)history["Runs"].Single()["Id"]);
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

        /// <summary>
        /// Two users' autosaved drafts of one activity: the activity list with userSpecific, of the
        /// module and of all modules, shows each user their own draft.
        /// </summary>
        [Fact]
        public async Task ActivityListShowsTheUsersOwnAutosavedDraft()
        {
            // Its own module, so that the drafts stay out of the drafts of Sales.
            await server.GetJsonAsync(HttpMethod.Post, "api/activities/create/newSchema", new { Name = "Autosaves", DisplayName = "Autosaves" });
            var activityId = (long)(await PublishNewAsync("Autosaving", info => info.Schema = "Autosaves"))["Id"];
            var users = new[] { "saver1", "saver2" };
            var db = server.OpenDb(out var conn);
            using (conn)
                for (int i = 0; i < users.Length; i++)
                    await db.CreateNewDraftAsync(await server.CreateUserAsync(users[i], "Save!Pass1"), activityId, DraftType.Autosaved.ToString(), "", i, i, users[i], "");
            foreach (var user in users)
                foreach (var path in new[] { "api/activities/Autosaves?userSpecific=true", "api/activities?userSpecific=true" })
                {
                    var response = await SendAsUserAsync(user, "Save!Pass1", HttpMethod.Get, path);
                    var text = await response.Content.ReadAsStringAsync();
                    Assert.True(response.IsSuccessStatusCode, text);
                    Assert.Equal(user, (string)JObject.Parse(text)["Activities"].Single(a => (long)a["Id"] == activityId)["Drafts"].Single()["Value"]);
                }
        }

        [Fact]
        public async Task ExternalConnectionTablesAreListed()
        {
            using (var conn = new NpgsqlConnection(server.ConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(@"insert into sk.""ExternalConnections"" (""ConnectionName"", ""Type"") values ('Reports', 'Database')", conn))
                    cmd.ExecuteNonQuery();
            }
            var connections = await server.GetJsonAsync(HttpMethod.Get, "api/tableviews/dbConnections");
            Assert.Contains(connections["Items"], c => (string)c == "Reports");
            var tables = await server.GetJsonAsync(HttpMethod.Get, "api/tableviews/tables/sk/Reports");
            Assert.Contains(tables["Items"], t => (string)t == "Activities");
        }

        [Fact]
        public async Task ExternalAppTokenServesMoreThanOneCall()
        {
            var db = server.OpenDb(out var conn);
            using (conn)
                await db.CreateTemporaryTokenAsync(0, "session.key", "Books", Guid.Empty, DateTime.UtcNow.ToOADate());
            for (int i = 0; i < 2; i++)
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "api/extapp/start") { Content = new StringContent("{\"modules\":[]}", Encoding.UTF8, "application/json") };
                request.Headers.Authorization = new AuthenticationHeaderValue("ValroRixKey", "session.key");
                var response = await server.Client.SendAsync(request);
                Assert.True(response.IsSuccessStatusCode, $"call {i + 1}: {(int)response.StatusCode} {await response.Content.ReadAsStringAsync()}");
            }
        }

        /// <summary>
        /// Books registers one procedure (an input Title of the type given, text by default; the outputs
        /// and page template given) through api/extapp/start under a temporary token of its own, as the
        /// app does when it starts.
        /// </summary>
        async Task<(long Id, Guid UniqueId, string Key)> RegisterBooksProcedureAsync(object pageTemplate = null, string inputType = "text", object[] outputs = null)
        {
            var key = "books." + Guid.NewGuid().ToString("N");
            var db = server.OpenDb(out var conn);
            using (conn)
                await db.CreateTemporaryTokenAsync(0, key, "Books", Guid.Empty, DateTime.UtcNow.ToOADate());
            var uniqueId = Guid.NewGuid();
            var procedure = new { name = "Lend" + uniqueId.ToString("N"), unique_id = uniqueId, inputs = new[] { new { type = inputType, name = "Title" } }, outputs = outputs ?? new object[0], page_template = pageTemplate };
            var start = await AppCallAsync(key, "api/extapp/start", new { modules = new[] { new { name = "Library", display_name = "Library", procedures = new[] { procedure } } } });
            Assert.Equal(HttpStatusCode.OK, start.StatusCode);
            return ((long)JObject.Parse(await start.Content.ReadAsStringAsync())[uniqueId.ToString()]["id"], uniqueId, key);
        }

        Task<HttpResponseMessage> AppCallAsync(string key, string path, object body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json") };
            request.Headers.Authorization = new AuthenticationHeaderValue("ValroRixKey", key);
            return server.Client.SendAsync(request);
        }

        /// <summary>The user runs the procedure with the Title "Moby Dick".</summary>
        async Task<JToken> StartBooksProcedureAsync(long id)
        {
            var inputId = (long)(await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{id}"))["Inputs"][0]["Id"];
            return await server.GetJsonAsync(HttpMethod.Post, "api/activities/start", new { ActivityId = id, Inputs = new[] { new { ActivityParameterId = inputId, Value = "\"Moby Dick\"" } } });
        }

        /// <summary>A page template whose outputs area shows the run's sent e-mails is stored with the procedure as Books sent it.</summary>
        [Fact]
        public async Task ExternalAppPageTemplateKeepsItsSentEmailsWidget()
        {
            var template = new { type = "RootWidget", main_area = new { type = "MainAreaWidget", outputs = new { type = "OutputsWidget", sent_emails = new { type = "SentEmailsWidget" } } } };
            var (id, _, _) = await RegisterBooksProcedureAsync(template);
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                var (stream, _, _, _) = await db.DownloadActivityFileAsync(id, 1);
                using (var reader = new StreamReader(stream))
                    Assert.Equal(JsonConvert.SerializeObject(template), JObject.Parse(reader.ReadToEnd())["page_template"].ToString(Formatting.None));
            }
        }

        /// <summary>An integer input and an integer output are registered as numbers.</summary>
        [Fact]
        public async Task ExternalAppProcedureWithAnIntegerInputIsRegistered()
        {
            var (id, _, _) = await RegisterBooksProcedureAsync(inputType: "integer", outputs: new[] { new { type = "integer", name = "Copies" } });
            var details = await server.GetJsonAsync(HttpMethod.Get, $"api/activities/details/{id}");
            Assert.Equal(new[] { CellValueUsage.Number }, details["Inputs"][0]["Info"]["CellUsages"].ToObject<CellValueUsage[]>());
            Assert.Equal(new[] { CellValueUsage.Number }, details["Outputs"][0]["Info"]["CellUsages"].ToObject<CellValueUsage[]>());
        }

        [Fact]
        public async Task ExternalAppProcedureRunsThroughItsApp()
        {
            var (id, uniqueId, key) = await RegisterBooksProcedureAsync();
            var listener = new HttpListener { Prefixes = { $"http://localhost:{server.BooksPort}/" } };
            listener.Start();
            // Books records the run it is asked for (api/extapp/procstarted) and answers with the run's id.
            var app = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var call = JObject.Parse(new StreamReader(context.Request.InputStream).ReadToEnd());
                var started = await AppCallAsync(key, "api/extapp/procstarted", new { id, version = 1, user_id = server.UserId, inputs = call["inputs"], run_context = call["context"] });
                var answer = Encoding.UTF8.GetBytes($"{{\"id\":{await started.Content.ReadAsStringAsync()}}}");
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
                return (context.Request.Url.AbsolutePath, call);
            });
            try
            {
                var run = await StartBooksProcedureAsync(id);
                Assert.Equal((int)ActivityRunStatus.Running, (int)run["Status"]);
                var (path, call) = await app;
                Assert.Equal($"/procedures/run/{uniqueId}", path);
                Assert.Equal("Moby Dick", (string)call["inputs"]["Title"]);
                Assert.Equal(id, (long)run["ActivityId"]);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public async Task SiteRootServesTheMainPageWithTheClientSettings()
        {
            var index = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "index.html");
            File.WriteAllText(index, "<html><head><title>PrilaNex</title><!--injectSettings--></head></html>");
            var response = await server.Client.GetAsync("");
            File.Delete(index);
            var page = await response.Content.ReadAsStringAsync();
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("<title>PrilaNex</title><script type=\"text/javascript\">var configurable_settings = {", page);
        }

        /// <summary>
        /// Books queues two e-mails of a run (api/extapp/sendemail, not immediate): the first under an
        /// SMTP config key that is not configured, the second under one writing to a pickup folder.
        /// The run's retry record is due, as the runner leaves it, and an e-mail service works the queue.
        /// </summary>
        [Fact]
        public async Task QueuedEmailIsSentPastOneWithAnUnknownConfig()
        {
            var dir = Path.Combine(Path.GetTempPath(), "mail_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "smtp.config"), $@"<smtp><add key=""pickup"" value=""DeliveryMethod=SpecifiedPickupDirectory;PickupDirectory={dir}"" /></smtp>");
            var key = "mail." + Guid.NewGuid().ToString("N");
            var db = server.OpenDb(out var conn);
            using (conn)
            {
                await db.CreateTemporaryTokenAsync(0, key, "Books", Guid.Empty, DateTime.UtcNow.ToOADate());
                foreach (var (id, config) in new[] { ("1", "nosuch"), ("2", "pickup") })
                {
                    var form = new MultipartFormDataContent();
                    foreach (var field in new Dictionary<string, string> { ["run_id"] = "4242", ["id"] = id, ["config_key"] = config, ["bcc"] = "", ["retain"] = "false", ["retry_hours"] = "1", ["immediate"] = "false", ["keep_alive"] = "false" })
                        form.Add(new StringContent(field.Value), field.Key);
                    form.Add(new StringContent("To: reader@localhost\r\nSubject: Due\r\n\r\nBack by Friday.\r\n"), "file", "due.eml");
                    var request = new HttpRequestMessage(HttpMethod.Post, "api/extapp/sendemail") { Content = form };
                    request.Headers.Authorization = new AuthenticationHeaderValue("ValroRixKey", key);
                    Assert.Equal(HttpStatusCode.OK, (await server.Client.SendAsync(request)).StatusCode);
                }
                await db.InsertEmailRetryRecordAsync(4242, 1, DateTime.UtcNow.ToOADate(), 1);
            }
            var service = new EmailService(new ProcConfigSettings { PrilaNexDbConnectionString = new DbConnectionConfig("Npgsql", server.ConnectionString) },
                new SendEmailConfig(Path.Combine(dir, "smtp.config"), new HashSet<string>(), null));
            service.Start();
            for (int i = 0; i < 50 && Directory.GetFiles(dir, "*.eml").Length == 0; i++)
                await Task.Delay(100);
            service.Stop();
            Assert.Single(Directory.GetFiles(dir, "*.eml"));
            Directory.Delete(dir, true);
        }

        /// <summary>Books queues an e-mail to be retried for half an hour, on a server whose culture reads '.' as a thousands separator.</summary>
        [Fact]
        public async Task EmailRetryHoursAreReadInvariantly()
        {
            var key = "mail." + Guid.NewGuid().ToString("N");
            var db = server.OpenDb(out var conn);
            using (conn)
                await db.CreateTemporaryTokenAsync(0, key, "Books", Guid.Empty, DateTime.UtcNow.ToOADate());
            var form = new MultipartFormDataContent();
            foreach (var field in new Dictionary<string, string> { ["run_id"] = "4343", ["id"] = "1", ["config_key"] = "pickup", ["bcc"] = "", ["retain"] = "false", ["retry_hours"] = "0.5", ["immediate"] = "false", ["keep_alive"] = "false" })
                form.Add(new StringContent(field.Value), field.Key);
            form.Add(new StringContent("To: reader@localhost\r\nSubject: Due\r\n\r\nBack by Friday.\r\n"), "file", "due.eml");
            var request = new HttpRequestMessage(HttpMethod.Post, "api/extapp/sendemail") { Content = form };
            request.Headers.Authorization = new AuthenticationHeaderValue("ValroRixKey", key);
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Equal(HttpStatusCode.OK, (await server.Client.SendAsync(request)).StatusCode);
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
            using (var pg = new NpgsqlConnection(server.ConnectionString))
            {
                pg.Open();
                using (var cmd = new NpgsqlCommand(@"select ""MaxRetryTime"" from sk.""SentEmails"" where ""ActivityRunId"" = 4343", pg))
                    // Half an hour after the e-mail was queued, in days.
                    Assert.InRange((double)cmd.ExecuteScalar() - DateTime.UtcNow.ToOADate(), 0.0205, 0.0209);
            }
        }

        [Fact]
        public async Task EnvironmentsAreListed()
        {
            var envs = await server.GetJsonAsync(HttpMethod.Get, "api/envs");
            Assert.Empty(envs);
        }

        [Fact]
        public async Task StoredKeyThatCannotBeVerifiedStopsWork()
        {
            void SetKey(string key)
            {
                using (var conn = new NpgsqlConnection(server.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand(@"update sk.""License"" set ""Key"" = @key where ""Id"" = 1", conn))
                    {
                        cmd.Parameters.AddWithValue("key", (object)key ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            var held = ServerLicense.Instance;
            var (id, _, _) = await RegisterBooksProcedureAsync();
            SetKey("AAAA-BBBB-CCCC-DDDD");
            try
            {
                // A server starting on the database reads its licence.
                WebServerFixture.StartServer($"http://localhost:{WebServerFixture.FreePort()}/").Dispose();
                Assert.Null(ServerLicense.Instance.Company);
                Assert.Equal(ServerLicenseStatus.Expired, ServerLicense.Instance.Status);
                // A user's run is refused: recorded as not licensed, the app not called.
                Assert.Equal((int)ActivityRunStatus.NotLicensed, (int)(await StartBooksProcedureAsync(id))["Status"]);
            }
            finally
            {
                SetKey(null);
                ServerLicense.Instance = held;
            }
        }

        [Fact]
        public async Task LicenceRenewalWithAnInvalidKeyIsRefused()
        {
            var response = await server.SendAsync(HttpMethod.Post, "api/admin/renewLicense", new StringContent("\"not a licence\"", Encoding.UTF8, "application/json"));
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }
    }
}
