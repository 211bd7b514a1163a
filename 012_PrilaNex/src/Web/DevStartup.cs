/*
 * Startup for an OWIN-hosted Web API application. It sets process-wide runtime, JSON and TLS
 * options, checks deployed files against a hash list, empties the App_Data work folders, and reads
 * web.config and the files it points to into settings objects held in a Simple Injector container.
 * The pipeline runs in this order: a middleware that resolves the client IP, tags the request and
 * opens a DI scope; then OAuth token and bearer middleware; then static files; then a second scope
 * around Web API. The current OWIN context is passed through CallContext logical data, which lets
 * the scoped DbContext factory pick up the user that bearer authentication found. The email
 * service starts last and stops when the host disposes the app. Helpers can also start and stop a
 * uvicorn process through console Ctrl+C.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Net;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using Microsoft.Owin;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.OAuth;
using Owin;
using NetTools;
using SimpleInjector;
using SimpleInjector.Lifestyles;
using static SimpleInjector.Lifestyle;
using SimpleInjector.Integration.WebApi;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using Configuration = System.Configuration.Configuration;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using PrilaNex.net;
using PrilaNex.Web.Identity;
using User = PrilaNex.Web.Identity.User;

namespace PrilaNex.Web
{
    public class DevStartup
    {
        /// <summary>
        /// OWIN entry point. It attaches the assembly resolver for this assembly before any of the
        /// startup code below runs.
        /// </summary>
        public void Configuration(IAppBuilder appBuilder)
        {
            SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());
            ConfigurationActual(appBuilder);
        }

        void ConfigurationActual(IAppBuilder appBuilder)
        {
            // Npgsql reads this process-wide switch, so it has to be set before any Npgsql use.
            System.AppContext.SetSwitch("Npgsql.EnableLegacyTimestampBehavior", true);
            // Date-like strings stay strings instead of becoming DateTime. ConfigureWebApi sets
            // the same option on the Web API formatter, because that formatter has its own
            // settings object.
            Newtonsoft.Json.JsonConvert.DefaultSettings = () => new Newtonsoft.Json.JsonSerializerSettings
            {
                DateParseHandling = Newtonsoft.Json.DateParseHandling.None
            };

            // Every failed assembly load in this app domain reaches
            // DatabaseConnectorInfo.ResolveProviderAssembly. The third argument is a callback that
            // does nothing.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) => DatabaseConnectorInfo.ResolveProviderAssembly(e, (a, b, c) => { });
            // Zero is SecurityProtocolType.SystemDefault. A host left on the OS default keeps it,
            // and only an explicit protocol set is replaced.
            if (ServicePointManager.SecurityProtocol != 0)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                try
                {
                    // If the runtime rejects TLS 1.3, the empty catch keeps the earlier protocol set.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls13;
                }
                catch { }
            }

            // Static logging hooks are set here, before the hash check and the config parsing
            // below can log anything.
            DbContext.Log = Logger.LogException;
            ControllerBase.SetDefaultLogger(Logger.LogException);
            ControllerBase.ContentRootPath = AppDomain.CurrentDomain.BaseDirectory;

            string hashFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WebFiles.hashes");
            try
            {
                // Any exception from the check counts as a corrupt deployment and ends the
                // process.
                FileHashChecker.Check(AppDomain.CurrentDomain.BaseDirectory, hashFilePath);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LogSeverity.Critical, "The files listed below are incompatible or corrupt. Re-apply patch to fix this problem.\r\n" + ex.Message);
                // FailFast ends the process at once, without running finally blocks, so the
                // message is logged first.
                Environment.FailFast("The files listed below are incompatible or corrupt. Re-apply patch to fix this problem.\r\n" + ex.Message, ex);
            }

            // Each start deletes and recreates these four folders, so nothing left in them by an
            // earlier run survives.
            CleanupApp_Data("emails");
            CleanupApp_Data("temp");
            CleanupApp_Data("uploads");
            CleanupApp_Data("Activities");

            var configFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web.config");
            // web.config is opened as a mapped exe configuration, which reads that file directly.
            var webConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = configFileName }, ConfigurationUserLevel.None);
            var appSettings = webConfig.GetNameValues("appSettings");

            // By default the loopback, private IPv4, IPv6 loopback and IPv6 unique-local ranges
            // count as intranet.
            var intranetAddresses = (appSettings["IntranetAddresses"] ?? "127.0.0.0/8,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,::1,fc00::/7")
                                    .Split(',').Select(r => IPAddressRange.Parse(r)).ToList();

            // This list is empty by default. RemoveEmptyEntries turns an empty setting into an
            // empty list.
            var intermediaryAddresses = (appSettings["IntermediaryAddresses"] ?? "")
                                    .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(r => IPAddressRange.Parse(r)).ToList();
            // int.Parse throws on a value that is not an integer, which stops startup.
            var intermediaryCount = int.Parse(appSettings["IntermediaryCount"] ?? "0");

            var container = new Container();
            // Concrete classes that were never registered, such as controllers, are still built by
            // the container.
            container.Options.ResolveUnregisteredConcreteTypes = true;
            // Async scopes flow across awaits, so a scope opened in middleware covers the awaited
            // rest of the request.
            container.Options.DefaultScopedLifestyle = new AsyncScopedLifestyle();

            var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            var environment = appSettings["Environment"] ?? "";
            // A missing or empty Environment setting is fatal.
            if (string.IsNullOrEmpty(environment))
            {
                Logger.LogMessage(LogSeverity.Critical, "Could not find key Environment in the appSettings section in Web.config");
                Environment.FailFast("Could not find key Environment in the appSettings section in Web.config");
            }

            // Registered first, so this middleware wraps every later one, including authentication
            // and Web API.
            appBuilder.Use(async (context, next) =>
            {
                // Code with no access to the OWIN context, such as the DbContext factory, reads it
                // from here. Logical call data flows across awaits.
                CallContext.LogicalSetData("IOwinContext", context);
                Scope scope = null;
                try
                {
                    var values = context.Request.Headers.GetCommaSeparatedValues("X-Forwarded-For");
                    var remoteIP = context.Request.RemoteIpAddress;
                    // The remote address is replaced only when TryGetRealRemoteIP returns true.
                    // This must run before IsInternetRequest so that the forwarded address is the
                    // one classified.
                    if (StartupUtils.TryGetRealRemoteIP(values, intermediaryAddresses, intermediaryCount, ref remoteIP))
                        context.Request.RemoteIpAddress = remoteIP;
                    context.Set("PrilaNex.IsInternetRequest", IsInternetRequest(context, intranetAddresses));
                    // The "s" pattern has no offset, so "Z" is appended to mark the time as UTC.
                    context.Response.Headers.Append("x-ServerTime", DateTime.UtcNow.ToString("s") + "Z");
                    // The version header is left out only for paths under /api/run/. A request
                    // without a path still gets it.
                    if (!context.Request.Path.HasValue || !context.Request.Path.Value.StartsWith("/api/run/"))
                        context.Response.Headers.Append("x-ApplicationVersion", version);
                    context.Response.Headers.Append("x-Environment", environment);

                    // The scope opens before next() so that downstream code resolves scoped
                    // services, such as the bearer check's DbContext, from this request's scope.
                    scope = AsyncScopedLifestyle.BeginScope(container);
                    await next();
                }
                catch (Exception e) when (!(e is TaskCanceledException || e is OperationCanceledException || e is ObjectDisposedException))
                {
                    // Cancellation and disposal exceptions are not logged. Everything else is
                    // logged and rethrown with its stack intact.
                    Logger.LogException(LogSeverity.Warning, e, $"Error handling {context.Request.Method} request for {context.Request.Path}");
                    throw;
                }
                finally
                {
                    // scope is still null if an exception was thrown before BeginScope.
                    scope?.Dispose();
                }
            });

            // A fixed built-in value is used when machineGuid is absent. Guid.Parse throws on a
            // malformed value.
            var machineGuid = appSettings["machineGuid"];
            if (string.IsNullOrEmpty(machineGuid))
                machineGuid = "575E649E-D20E-4FF1-8B51-820DC0C2B178";
            var serverId = Guid.Parse(machineGuid);
            container.RegisterInstance(new RunnersCollection(serverId));

            var p = new ProcConfigSettings();
            // Mono leaves ElementInformation.Source empty; web.config itself is then the source.
            p.ConfigDirectoryPath = Path.GetDirectoryName(webConfig.ConnectionStrings.ElementInformation.Source ?? webConfig.FilePath);
            p.ContentRootPath = AppDomain.CurrentDomain.BaseDirectory;
            // This is the same source expression as ConfigDirectoryPath, so the connection strings
            // file and the config directory stay consistent.
            p.NamedDbConnectionsFilePath = webConfig.ConnectionStrings.ElementInformation.Source ?? webConfig.FilePath;
            // The "PrilaNex" entry is required, because the next line dereferences it.
            var connectionSettings = webConfig.ConnectionStrings.ConnectionStrings["PrilaNex"];
            p.PrilaNexDbConnectionString = new DbConnectionConfig(connectionSettings.ProviderName, connectionSettings.ConnectionString);

            DbContext.SetDefaults(int.Parse(appSettings["defaultDatabaseTimeout"] ?? "90"));
            // Scoped registration gives each scope its own connection, which the DbContext factory
            // below then uses.
            container.Register(() => connectionSettings.Create(true), Scoped);
            // The factory runs on the first DbContext request in a scope. It applies the logged-in
            // user only if bearer authentication has already stored one in the OWIN context.
            container.Register(() =>
            {
                var conn = container.GetInstance<ScopedDbConnection>();
                var blobConfig = container.GetInstance<BlobStorageProvidersConfig>();
                var dbContext = new DbContext(conn, blobConfig);
                var ctx = (IOwinContext)CallContext.LogicalGetData("IOwinContext");
                if (ctx != null)
                {
                    var userId = ctx.Get<long?>("PrilaNex.LoggedInUserId");
                    var sessionId = ctx.Get<Guid?>("PrilaNex.LoggedInSessionId");
                    if (userId.HasValue)
                        dbContext.SetLoggedInUserInfo(userId.Value, sessionId.Value);
                }
                return dbContext;
            }, Scoped);

            // bool.Parse accepts only "true" or "false", ignoring case. Any other value throws.
            var clientFeatures = new ClientFeaturesConfig
            {
                DisableInputDownload = bool.Parse(appSettings["DisableInputDownload"] ?? "false")
            };

            var gitHosting = new GitHostingConfig
            {
                GitHttpBackendPath = appSettings["GitHttpBackendPath"],
                GitReposDirectory = appSettings["GitReposDirectory"],
            };
            gitHosting.SetupDefaults(AppDomain.CurrentDomain.BaseDirectory);

            var activeDirectoriesPath = webConfig.GetConfigPath("activeDirectories");
            var saml2 = webConfig.GetConfigPath("saml2");
            var oauth2 = webConfig.GetConfigPath("oauth2");
            var httpSessionsPath = webConfig.GetConfigPath("httpSessions");
            // Each section's file is null when the section is not present in web.config.
            var authProviders = StartupUtils.ParseAuthProvidersConfig(appSettings, activeDirectoriesPath, saml2, oauth2, httpSessionsPath);

            // This uses the same connection strings source as NamedDbConnectionsFilePath.
            var dbConnections = new DbConnectionsConfig(webConfig.ConnectionStrings.ElementInformation.Source ?? webConfig.FilePath);
            // This value goes to the OAuth server options. The default of true lets the token
            // endpoint answer over plain HTTP.
            var allowInsecureHttp = bool.Parse(appSettings["AllowInsecureHttp"] ?? "true");
            // The value is parsed as a double and then truncated, so "30.9" gives 30. The default
            // is 0.
            var passwordExpiry = (int)double.Parse(appSettings["PasswordExpiry"] ?? "0");

            // This fills StaticFolder.Folders, which the storage folder lookup further down reads.
            StaticFolder.LoadFoldersFromConfig(webConfig.GetConfigPath("staticFolders"));

            var inputValidation = new InputValidationConfig();
            inputValidation.SetMaliciousInputRegex(appSettings["MaliciousInputRegex"]);

            var fileNameValidation = new FileNameValidationConfig();
            fileNameValidation.ValidateFileExtensions = bool.Parse(appSettings["ValidateFileExtensions"] ?? "true");
            fileNameValidation.SetAllowedFileNameRegex(appSettings["AllowedFileNameRegex"]);

            var userValidation = new UserValidationConfig();
            userValidation.SetAllowedLocalUserNameRegex(appSettings["AllowedLocalUserNameRegex"]);
            userValidation.SetAllowedADUserNameRegex(appSettings["AllowedADUserNameRegex"]);
            userValidation.SetAllowedNameRegex(appSettings["AllowedNameRegex"]);
            userValidation.SetAllowedEmailRegex(appSettings["AllowedEmailRegex"]);
            // The value is truncated the same way, so "4.5" gives 4. The default is 3.
            userValidation.PreviousPasswords = (int)double.Parse(appSettings["PreviousPasswords"] ?? "3");

            var fileDownloadValidation = new FileDownloadValidationConfig();
            fileDownloadValidation.SetDownloadTokenTimeout(double.Parse(appSettings["DownloadTokenTimeout"] ?? "5"));

            p.ActiveDirectoriesFilePath = webConfig.GetConfigPath("activeDirectories");
            p.HttpSessionsFilePath = webConfig.GetConfigPath("httpSessions");
            p.AmazonS3BucketsFilePath = webConfig.GetConfigPath("amazonS3Buckets");
            // The result is a dictionary of bucket settings keyed by name. Parse problems are
            // logged as warnings.
            var s3 = AmazonS3BucketInfo.ParseSettings(p.AmazonS3BucketsFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s));
            // TryGetValue leaves awsInfo null when no "PrilaNex" bucket is configured; the same
            // holds for Azure below.
            s3.TryGetValue("PrilaNex", out var awsInfo);

            p.AzureBlobStorageFilePath = webConfig.GetConfigPath("azureBlobStorage");
            var azure = AzureBlobStorageInfo.ParseSettings(p.AzureBlobStorageFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s));
            azure.TryGetValue("PrilaNex", out var azureInfo);

            p.FtpConnectionsFilePath = webConfig.GetConfigPath("ftpConnections");
            var ftpConns = FtpConnectionInfo.ParseSettings(p.FtpConnectionsFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s));

            p.BlobStorageProvidersConfig.AmazonS3 = awsInfo;
            p.BlobStorageProvidersConfig.AzureBlob = azureInfo;

            // The file system provider is only set when an "PrilaNex.FileStorage" static folder
            // exists, so LoadFoldersFromConfig must run before this.
            if (StaticFolder.Folders.TryGetValue("PrilaNex.FileStorage", out var storageFolder))
                p.BlobStorageProvidersConfig.FileSystem = storageFolder;

            // Every named FTP, S3 and Azure entry goes in here, not only the "PrilaNex" ones.
            var fileStorageConnections = new FileStorageConnections(ftpConns, s3, azure, Logger.LogException);

            var emailConnections = new EmailConnectionsConfig(webConfig.GetConfigPath("emailConnections"), (s) => Logger.LogMessage(LogSeverity.Warning, s));
            var smtpConfigPath = Path.Combine(p.ConfigDirectoryPath, "smtp.config");
            var trustedHosts = ConfigHelpers.ReadTrustedHosts(p.ConfigDirectoryPath);
            var smtp = new SendEmailConfig(smtpConfigPath, trustedHosts, webConfig);

            var extApps = new ExtAppsConfig(webConfig.GetConfigPath("extApps"), (s) => Logger.LogMessage(LogSeverity.Warning, s));
            // The default port is 57664.
            extApps.ApiPort = int.Parse(appSettings["ExtAppsApiPort"] ?? "57664");

            var connectedEnvironments = new ConnectedEnvironmentsConfig(Path.Combine(p.ConfigDirectoryPath, "environments.config"), (s) => Logger.LogMessage(LogSeverity.Warning, s));

            container.Register<IContentTypeProvider>(() => new FileExtensionContentTypeProvider(), Singleton);

            // Each RegisterInstance hands out this same object on every resolution.
            container.RegisterInstance(fileStorageConnections);
            container.RegisterInstance(p);
            container.RegisterInstance(p.BlobStorageProvidersConfig);
            container.RegisterInstance(authProviders);
            container.RegisterInstance(dbConnections);
            container.RegisterInstance(clientFeatures);
            container.RegisterInstance(gitHosting);
            container.RegisterInstance(inputValidation);
            container.RegisterInstance(fileNameValidation);
            container.RegisterInstance(userValidation);
            container.RegisterInstance(emailConnections);
            container.RegisterInstance(smtp);
            container.Register<EmailService>();
            container.RegisterInstance(extApps);
            container.RegisterInstance(connectedEnvironments);

            // Plugins are loaded only after all the core registrations above.
            var pl = Plugins.Load(container);
            var pluginInfo = new DotNetPluginsInfo
            {
                Plugins = pl.List.ToArray(),
                Procedures = pl.DotNetModules.SelectMany(module => new DotNetModuleInfo(module, p.ConfigDirectoryPath, p.ContentRootPath).Procedures).ToDictionary(proc => proc.UniqueId)
            };
            container.RegisterInstance(pluginInfo);
            container.RegisterInstance(pl);
            StartupUtils.RegisterPluginDependencies(pl);

            // Auth middleware is added here, before static files and Web API, so it sees their
            // requests first. ConfigureAuth also resolves from the container, and Simple Injector
            // then accepts no more registrations, so every registration must come before this
            // call.
            ConfigureAuth(appBuilder, container, authProviders.TokenValidityMins, authProviders.LockoutPeriodMins, allowInsecureHttp, passwordExpiry, userValidation, inputValidation);

            StartupUtils.CheckVersion(ModuleInitMode.ApplicationStartup, p, pl, environment);
            StartupUtils.IdentifyAbandonedRuns(p, serverId);

            // Static files are served inside the first scope but outside the second.
            appBuilder.UseStaticFiles();

            // This opens a scope nested inside the first one, around Web API only. Controllers
            // therefore get a fresh DbContext, built after bearer authentication stored the user
            // in the OWIN context, so the factory applies that user.
            appBuilder.Use(async (context, next) =>
            {
                CallContext.LogicalSetData("IOwinContext", context);
                using (AsyncScopedLifestyle.BeginScope(container))
                    await next();
            });

            appBuilder.UseWebApi(ConfigureWebApi(container));

            var emailService = container.GetInstance<EmailService>();
            emailService.Start();
            // The host's disposal token, if it provides one, stops the email service on shutdown.
            var cancellationToken = (CancellationToken?)appBuilder.Properties["host.OnAppDisposing"];
            cancellationToken?.Register(emailService.Stop);
            
        }

        /// <summary>
        /// Starts the sample FastAPI app under uvicorn and returns its process.
        /// </summary>

        private static System.Diagnostics.Process StartFastApiServer()
        {
            // Any failure is printed and turned into a null return.
            try
            {
                string activateBatPath = @"C:\DotNetWork\PrilaNex\SamplePyApp\.venv\Scripts\activate.bat";
                string uvicornCommand = "uvicorn sample_app.my_main:app --root-path /api/p/pyapp1";
                // cmd /C runs activate.bat and then uvicorn in one shell, so uvicorn runs inside
                // the activated virtual environment.
                string combinedCommand = "/C \"" + activateBatPath + " && " + uvicornCommand + "\"";

                // Redirecting output requires UseShellExecute to be false.
                System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = combinedCommand,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = false,
                    WorkingDirectory = @"C:\DotNetWork\PrilaNex\SamplePyApp"
                };

                System.Diagnostics.Process cmdProcess = new System.Diagnostics.Process
                {
                    StartInfo = startInfo
                };

                // Only non-empty lines are printed. A null Data marks the end of the stream.
                cmdProcess.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Console.WriteLine("Output: " + e.Data);
                };

                cmdProcess.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        Console.WriteLine("Error: " + e.Data);
                };

                // The Exited event is raised only when EnableRaisingEvents is true.
                cmdProcess.EnableRaisingEvents = true;
                cmdProcess.Exited += (sender, e) =>
                {
                    Console.WriteLine("FastAPI server process exited.");
                };

                Console.WriteLine("Starting the FastAPI server...");
                cmdProcess.Start();

                // The process waits three seconds before the asynchronous reads start.
                System.Threading.Thread.Sleep(3000);

                // These calls start the reads that raise OutputDataReceived and ErrorDataReceived.
                cmdProcess.BeginOutputReadLine();
                cmdProcess.BeginErrorReadLine();
                Console.WriteLine("FastAPI server started successfully.");

                return cmdProcess;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error: {ex}");
                return null;
            }
        }

        //stops fastApiServerInstance started in StartFastApiServer()
        private static void StopFastApiServer(System.Diagnostics.Process cmdProcess)
        {
            // With a null handler and true, this process ignores Ctrl+C, so the event sent next
            // does not end it as well.
            SetConsoleCtrlHandler(null, true);
            bool success = GenerateConsoleCtrlEvent(CTRL_C_EVENT, (uint)cmdProcess.Id);

            if (!success)
            {
                Console.WriteLine("Failed to send Ctrl+C to the process.");
            }

            // This waits with no timeout until the process exits.
            cmdProcess.WaitForExit();

            // Normal Ctrl+C handling is restored for this process.
            SetConsoleCtrlHandler(null, false);
            cmdProcess.Close();
        }

        #region Console control imports

        private delegate bool ConsoleCtrlDelegate(uint ctrlType);
        /// <summary>
        /// 0 is the Win32 code for a Ctrl+C event.
        /// </summary>
        private const uint CTRL_C_EVENT = 0;

        /// <summary>
        /// SetLastError lets Marshal.GetLastWin32Error report why a call failed.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetConsoleCtrlHandler(ConsoleCtrlDelegate handlerRoutine, bool add);

        #endregion
        private System.Diagnostics.Process cmdProcess;


        /// <summary>
        /// Returns an assembly only when a debugger is attached. It returns the assembly that
        /// contains ControllerBase when the request has the same name (compared by EqualsI) and a
        /// lower version. For example, a request for version 1.0 while 2.0 is loaded gets 2.0.
        /// Otherwise it returns null and the load is left to other resolvers.
        /// </summary>
        private static  Assembly ResolveOwnAssemblies(ResolveEventArgs args)
        {
            if (!System.Diagnostics.Debugger.IsAttached)
                return null;
            var ownAssembly = new AssemblyName(args.Name);
            var otherAssemblyName = typeof(ControllerBase).Assembly.GetName();
            if (ownAssembly.Name.EqualsI(otherAssemblyName.Name) && ownAssembly.Version < otherAssemblyName.Version)
                return typeof(ControllerBase).Assembly;
            return null;
        }

        /// <summary>
        /// Registers the JWT helper, the OAuth options and a scoped UserManager. It then adds the
        /// OAuth token server and bearer authentication to the pipeline, in that order.
        /// </summary>
        void ConfigureAuth(IAppBuilder appBuilder, Container container, double tokenSpan, double lockoutTime, bool allowInsecureHttp, int passwordExpiry, UserValidationConfig userValidation, InputValidationConfig inputValidation)
        {
            var jwtHelper = new JwtHelper("PrilaNex", "Web", "JWT_SIGNING_KEY_PLACEHOLDER");
            container.RegisterInstance(jwtHelper);

            // Tokens are issued at /api/Token. A tokenSpan of 60 means tokens expire after one
            // hour.
            var oauthOptions = new OAuthAuthorizationServerOptions
            {
                AuthenticationType = "skOAuth2",
                TokenEndpointPath = new PathString("/api/Token"),
                AccessTokenExpireTimeSpan = TimeSpan.FromMinutes(tokenSpan),
                AllowInsecureHttp = allowInsecureHttp
            };
            container.RegisterInstance(oauthOptions);
            // The host's data protection provider is used when there is one. Otherwise DPAPI
            // protects the reset tokens.
            var provider = appBuilder.GetDataProtectionProvider();
            if (provider == null)
                provider = new Microsoft.Owin.Security.DataProtection.DpapiDataProtectionProvider("TordeLia");
            // Each scope gets its own UserManager, built on that scope's DbContext. Its reset
            // tokens last one hour.
            container.Register(() =>
            {
                var userManager = new UserManager(new UserStore(container.GetInstance<DbContext>(), lockoutTime), container.GetInstance<AuthProvidersConfig>(), passwordExpiry);
                var tokenProvider = new DataProtectorTokenProvider<User, long>(provider.Create("TordeLia"));
                tokenProvider.TokenLifespan = TimeSpan.FromHours(1);
                userManager.UserTokenProvider = tokenProvider;
                userManager.EmailService = container.GetInstance<EmailService>();
                return userManager;
            }, Scoped);
            // DbContext and UserManager are passed as factories, so each call resolves them from
            // the scope active at that time. The two config objects are resolved once, here.
            var serverProvider = new AppOAuthAuthorizationServerProvider(() => container.GetInstance<DbContext>(), userValidation, container.GetInstance<AuthProvidersConfig>(), container.GetInstance<ClientFeaturesConfig>(), inputValidation, () => container.GetInstance<UserManager>(), lockoutTime);
            oauthOptions.Provider = serverProvider;
            appBuilder.SetDefaultSignInAsAuthenticationType("skOAuth2");
            appBuilder.UseOAuthAuthorizationServer(oauthOptions);

            var bearer = new OAuthBearerAuthenticationProvider
            {
                OnRequestToken = context =>
                {
                    // With no token, the task completes at once and no user is set.
                    if (!string.IsNullOrEmpty(context.Token))
                    {
                        var db = container.GetInstance<DbContext>();
                        // A faulted or null verification clears the token, so the bearer
                        // middleware has nothing to authenticate and the exception goes no
                        // further. On success the ids are stored for the DbContext factory. They
                        // are also set on this db directly, because it was built in the outer
                        // scope before they existed.
                        return db.VerifyLoginTokenAsync(context.Token)
                            .ContinueWith(t =>
                            {
                                if (t.IsFaulted || t.Result == null)
                                {
                                    context.Token = null;
                                    return;
                                }
                                var info = t.Result;
                                context.OwinContext.Set("PrilaNex.LoggedInUserId", info.UserId);
                                context.OwinContext.Set("PrilaNex.LoggedInSessionId", info.UniqueId);
                                db.SetLoggedInUserInfo(info.UserId, info.UniqueId);
                            });
                    }
                    return Task.CompletedTask;
                }
            };
            appBuilder.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions { Provider = bearer });
        }

        /// <summary>
        /// Attribute routes are mapped before the catch-all "Fallback" route. Any URL they do not
        /// match goes to the "url" controller's "get" action.
        /// </summary>
        HttpConfiguration ConfigureWebApi(Container container)
        {
            var config = new HttpConfiguration();
            config.Filters.Add(new LimitedAuthScopeFilter());
            config.MapHttpAttributeRoutes();
            config.Routes.MapHttpRoute(
                name: "Fallback",
                routeTemplate: "{*url}",
                defaults: new { controller = "url", url = "url", action = "get" });
            // Controllers and filters are resolved from the same container, inside the request's
            // scope.
            config.DependencyResolver = new SimpleInjectorWebApiDependencyResolver(container);

            // Add keeps any existing loggers, while Replace swaps out the single exception
            // handler.
            config.Services.Add(typeof(IExceptionLogger), new SKExceptionLogger());
            config.Services.Replace(typeof(IExceptionHandler), new SKExceptionHandler());

            // With the XML formatter gone, only JSON and the other remaining formatters can be
            // negotiated.
            config.Formatters.Remove(config.Formatters.XmlFormatter);
            config.Formatters.JsonFormatter.SerializerSettings.DateParseHandling = Newtonsoft.Json.DateParseHandling.None;

            return config;
        }

        /// <summary>
        /// Deletes the folder recursively and recreates it. Delete errors, such as a missing folder
        /// or a locked file, are ignored. The finally block still ensures the folder exists, and
        /// CreateDirectory does nothing if it is already there.
        /// </summary>
        static void CleanupApp_Data(string subfolder)
        {
            var dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", subfolder);
            try
            {
                Directory.Delete(dir, true);
            }
            catch { }
            finally
            {
                Directory.CreateDirectory(dir);
            }
        }

        static bool IsInternetRequest(IOwinContext context, List<IPAddressRange> intranetAddresses)
        {
            var ip = context.Request.RemoteIpAddress;
            return intranetAddresses.FirstOrDefault(r => r.Contains(IPAddress.Parse(ip))) == null;
        }
    }
}
