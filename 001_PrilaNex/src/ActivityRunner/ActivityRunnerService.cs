/*
 * Hosts the activity runner as a Topshelf service. Start checks that the Temp folder is writable
 * and clears it, then connects to the database on a thread-pool thread so the host callback
 * returns at once. Once the database is reachable and matches the configured environment,
 * StartActual starts the OWIN web host. The host's startup callback, Configure, loads plugins and
 * builds the worker pool, email checker and file cleanup, which StartActual then starts. If the
 * database can't be reached but restore is allowed, startup waits for OnPrilaNexDbFound instead.
 * Stop tears the same parts down and waits for the worker pool to drain.
 */
using Microsoft.Owin.Hosting;
using Newtonsoft.Json.Linq;
using PrilaNex.ActivityRunner.Controllers;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Plugins;
using SimpleInjector;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Dispatcher;
using System.Web.Http.Routing;
using Topshelf;
using Owin;
using SimpleInjector.Lifestyles;
using SimpleInjector.Integration.WebApi;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.ActivityRunner
{
    public class ActivityRunnerService
    {
        private ConfigSettings configSettings;
        /// <summary>
        /// Handle of the running OWIN host; disposing it stops listening.
        /// </summary>
        private IDisposable webApp;
        /// <summary>
        /// Created in Configure, not in the constructor, so it is null until the web host has
        /// started.
        /// </summary>
        private WorkerPool<ActivityRun, long> workerPool;
        private EmailChecker emailChecker;
        private DbBackupRestoreAgent dbBackupRestoreAgent;
        /// <summary>
        /// Kept so the parameterless Stop can hand the same host to the worker pool's extra-time
        /// requests.
        /// </summary>
        private HostControl hc;
        private FileCleanup fileCleanup;

        /// <summary>
        /// Shared Simple Injector container: Configure registers the runtime instances into it, and
        /// Web API resolves controllers from it.
        /// </summary>
        private readonly Container container = new Container();

        public ActivityRunnerService(ConfigSettings configSettings)
        {
            // Lets controllers and other concrete types resolve without explicit registration;
            // only the runtime instances are registered, in Configure.
            container.Options.ResolveUnregisteredConcreteTypes = true;
            this.configSettings = configSettings;
        }

        /// <summary>
        /// Best-effort clean of a folder's contents. Each file and subfolder is deleted separately,
        /// and failures such as a file still in use are ignored, so one locked item doesn't stop
        /// the rest. The folder itself stays.
        /// </summary>
        void DeleteAllInDirectory(string path)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(path);
            foreach (var file in dirInfo.GetFiles())
            {
                try
                {
                    file.Delete();
                }
                catch
                {
                }
            }
            foreach (var dir in dirInfo.GetDirectories())
            {
                try
                {
                    dir.Delete(true);
                }
                catch
                {
                }
            }
        }

        public bool Start(HostControl hc)
        {
            // In debug mode running as a console app, set up the window title
            if (hc is Topshelf.Hosts.ConsoleRunHost)
            {
                Console.Title = "ActivityRunner: " + AppDomain.CurrentDomain.BaseDirectory;
            }
            this.hc = hc;
            // Applies the configured database timeout before any DbContext is created below.
            DbContext.SetDefaults(configSettings.DatabaseTimeout);

            // Verify that the Temp folder/directory can be used
            string tempDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
            if (!Directory.Exists(tempDir))
            {
                Directory.CreateDirectory(tempDir);
            }
            // A fresh GUID-named folder can't clash with leftovers. Create, write and delete are
            // each tried separately so the log names the missing permission, and any failure stops
            // the host and reports a failed start.
            string tmpPath = Path.Combine(tempDir, Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(tmpPath);
            }
            catch (Exception)
            {
                Logger.LogMessage(LogSeverity.Critical, $"Failed to create a folder in {tempDir}. Ensure that modify permissions on this folder are granted");
                hc.Stop();
                return false;
            }
            string tmpFile = Path.Combine(tmpPath, "test.txt");
            try
            {
                File.WriteAllText(tmpFile, "test");
            }
            catch (Exception)
            {
                Logger.LogMessage(LogSeverity.Critical, $"Failed to create a file at {tmpFile}. Ensure that modify permissions on the Temp folder are granted");
                hc.Stop();
                return false;
            }
            try
            {
                Directory.Delete(tmpPath, true);
            }
            catch (Exception)
            {
                Logger.LogMessage(LogSeverity.Critical, $"Failed to delete newly created folder {tmpPath}. Ensure that delete permissions on the Temp folder are granted");
                hc.Stop();
                return false;
            }

            // On service start, clear all files in Temp folder
            DeleteAllInDirectory(tempDir);

            // Database work runs on a pool thread so Start returns true at once; failures from
            // here on can't be returned, so they call hc.Stop instead.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Logger.LogMessage(LogSeverity.Info, "Attempting to connect to the database");
                using (var conn = configSettings.PrilaNexDbConnectionString.Create(false))
                {
                    bool connected = false;
                    try
                    {
                        conn.Open();
                        connected = true;
                    }
                    catch (Exception) when (configSettings.DatabaseMaintenance.CanRestore)
                    {
                        // Reached only when opening fails and restore is allowed; other failures
                        // fall to the next catch. Startup is deferred: when OnPrilaNexDbFound
                        // fires, the handler opens a new connection and runs StartActual, because
                        // conn is disposed when this using ends.
                        configSettings.OnPrilaNexDbFound += new Action(() =>
                        {
                            using (var restoredConn = configSettings.PrilaNexDbConnectionString.Create(false))
                            {
                                restoredConn.Open();
                                StartActual(new DbContext(restoredConn, configSettings.BlobStorageProvidersConfig));
                            }
                        });
                        // On this path the agent is the only part created; the web host and
                        // workers wait for the event.
                        dbBackupRestoreAgent = new DbBackupRestoreAgent(configSettings);
                        return;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Critical, ex, "Failed to connect to the database. Service will stop");
                        hc.Stop();
                        return;
                    }
                    if (connected)
                    {
                        DbContext db;
                        try
                        {
                            db = new DbContext(conn, configSettings.BlobStorageProvidersConfig);
                            Version version = Assembly.GetExecutingAssembly().GetName().Version;
                            // Init receives the running assembly version; an exception from it
                            // ends startup through the catch below.
                            db.Init(version);

                            // The Environment read from Web.config in Program.Main must match the
                            // value stored in the database; otherwise the service stops.
                            if (!db.Environment.EqualsI(configSettings.Environment))
                            {
                                Logger.LogMessage(LogSeverity.Critical, $"The Environment value '{configSettings.Environment}' in Web.config does not match the value '{db.Environment}' for key 'Environment' in sk.Configuration table.");
                                hc.Stop();
                                return;
                            }

                            if (!db.ValidateFileStorageConfig(out string message))
                            {
                                Logger.LogMessage(LogSeverity.Critical, message);
                                hc.Stop();
                                return;
                            }

                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Critical, ex, "Database version check failed. Service will stop and will not restart automatically");
                            hc.Stop();
                            return;
                        }

                        configSettings.PrilaNexDbFound = true;
                        StartActual(db);
                        dbBackupRestoreAgent = new DbBackupRestoreAgent(configSettings);

                        Logger.LogMessage(LogSeverity.Info, "Service is now ready");
                    }
                }
            });

            return true;
        }

        private void StartActual(DbContext db)
        {
            // WebApp.Start runs Configure during startup, which creates workerPool, emailChecker
            // and fileCleanup. The Start calls below depend on that order, since those fields are
            // null before it.
            webApp = WebApp.Start(configSettings.Url, new Action<IAppBuilder>(appBuilder =>
            {
                Configure(appBuilder, db);
            }));
            workerPool.Start();
            emailChecker?.Start();
            fileCleanup?.Start();
        }

        public void Stop()
        {
            // Uses the host stored by Start.
            Stop(hc, false);
        }

        /// <summary>
        /// Stops parts in order: the web host first so no new requests arrive, then email checking,
        /// cleanup and the backup agent, with the worker pool last. Each field is nulled, so a
        /// second call skips whatever is already stopped.
        /// </summary>
        public bool Stop(HostControl hc, bool isShuttingDown)
        {
            Logger.LogMessage(LogSeverity.Info, $"Received stop message.{(isShuttingDown ? " System is shutting down" : "")}");
            if (webApp != null)
            {
                webApp.Dispose();
                webApp = null;
            }
            if (emailChecker != null)
            {
                emailChecker.Stop();
                emailChecker = null;
            }
            if (fileCleanup != null)
            {
                fileCleanup.Stop();
                fileCleanup = null;
            }
            if (dbBackupRestoreAgent != null)
            {
                dbBackupRestoreAgent.Stop();
                dbBackupRestoreAgent = null;
            }
            if (workerPool != null)
            {
                // When system is shutting down, give it time to kill the
                // active jobs and wrap up before it kills us
                Task<bool> stoppingWorkerPool = workerPool.Stop(isShuttingDown);
                // Polls every 10 seconds and asks for 2 more minutes each time the pool is still
                // busy; for example, a 25-second drain makes two requests.
                while (!stoppingWorkerPool.Wait(10000))
                {
                    // Request 2 more minutes so we stay inside the 5 minutes allowed
                    hc.RequestAdditionalTime(TimeSpan.FromMinutes(2));
                }
                workerPool = null;
            }
            return true;
        }
               
        /// <summary>
        /// OWIN startup callback, called by WebApp.Start with the open DbContext.
        /// </summary>
        public void Configure(IAppBuilder appBuilder, DbContext db)
        {
            // Registered first so every later middleware, Web API included, runs inside one async
            // scope per request, which scoped registrations need.
            appBuilder.Use(async (context, next) =>
            {
                using (AsyncScopedLifestyle.BeginScope(container))
                {
                    await next();
                }
            });
            appBuilder.Use(async (context, next) =>
            {
                // Stores the request context in the logical call context, where the SourceAddress
                // and LocalAddress log properties in Program read it; it flows to awaited code
                // within the request.
                CallContext.LogicalSetData("IOwinContext", context);
                await next();
            });

            // Set before anything is registered or resolved, as the container requires.
            container.Options.DefaultScopedLifestyle = new AsyncScopedLifestyle();
            List<IDotNetModule> modules = null;
            List<DotNetModuleInfo> moduleInfo = null;

            try
            {
                // A load failure is only a warning: modules stays null, no metadata is saved, and
                // the runner receives a null module list.
                modules = Plugins.Load();
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Warning, ex, "Failed to load .NET plugins. Any activities contributed by these plugins will fail");
            }

            if (modules != null)
            {
                moduleInfo = new List<DotNetModuleInfo>();
                foreach (var mod in modules)
                {
                    var info = new DotNetModuleInfo(mod, configSettings.ConfigDirectoryPath, configSettings.ContentRootPath);
                    moduleInfo.Add(info);
                    if (!info.SetAllRequiredConfigs(mod, configSettings))
                        Logger.LogMessage(LogSeverity.Warning, $"Some of the config settings required for the module containing procedure {info.Name} could not be found or parsed.");
                    // Plugins are initialized with None here; the upgrade modes are applied only
                    // by the command-line path in Program.Main.
                    mod.Initialize(ModuleInitMode.None);
                }

                // Metadata for all loaded modules is written in one transaction.
                using (db.BeginTransaction(false))
                {
                    Integration.ModuleInfo.SaveMetadataInDatabase(db, moduleInfo.Select(m => m._info), ActivityType.DotNet, "");
                    db.Transaction.Commit();
                }

            }

            // The lambda reads the workerPool field when it runs, not now, so the runner can be
            // built before the pool that needs it.
            var runner = new ActivityRunner(() => { workerPool.Check(); }, configSettings, moduleInfo);
            this.workerPool = new WorkerPool<ActivityRun, long>(configSettings.Threads, runner);
            // Unlike the runner, this passes the pool's Check method directly, so the pool must
            // already exist.
            this.emailChecker = new EmailChecker(configSettings.PrilaNexDbConnectionString, configSettings.BlobStorageProvidersConfig, configSettings.EmailConnections,
                configSettings.AllowedSchemas, configSettings.DisallowedSchemas, configSettings.TrustedHosts, this.workerPool.Check);

            this.fileCleanup = new FileCleanup(configSettings.BlobStorageProvidersConfig);

            // Registered as single instances, so anything resolved through the container gets
            // these same objects.
            container.RegisterInstance(emailChecker);
            container.RegisterInstance(fileCleanup);
            container.RegisterInstance(workerPool);
            container.RegisterInstance(runner);

            appBuilder.UseWebApi(ConfigureWebApi(container));
        }

        private HttpConfiguration ConfigureWebApi(Container container)
        {
            var config = new HttpConfiguration
            {
                DependencyResolver = new SimpleInjectorWebApiDependencyResolver(container)
            };
            // Only the runner's own controllers: the default resolver loads every loaded type, some of which name types Mono lacks.
            config.Services.Replace(typeof(IHttpControllerTypeResolver),
                new DefaultHttpControllerTypeResolver(t => t.Namespace == typeof(RunnerController).Namespace && typeof(IHttpController).IsAssignableFrom(t)));
            // Routes come only from attributes on the filtered controllers; no convention routes
            // are mapped.
            config.MapHttpAttributeRoutes();
            return config;
        }
    }
}
