/*
 * Entry point of the runner. It checks file hashes, reads Environment from the parent Web.config,
 * then builds a Topshelf host for ActivityRunnerService. When an upgrade or downgrade switch is
 * given, it instead initializes the database and plugins once and exits without running the
 * service. The two address classes feed log4net properties from the OWIN request context that the
 * service's middleware stores.
 */
using System;
using System.Xml.Linq;
using System.IO;
using System.Reflection;
using System.Linq;
using System.Configuration;
using PrilaNex.Plugins;
using PrilaNex.Database;
using PrilaNex.net;
using Topshelf.HostConfigurators;
using Topshelf;
using Topshelf.Logging;
using Owin;
using PrilaNex.AppModel;
using log4net;
using Topshelf.Runtime;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.ActivityRunner
{
    /// <summary>
    /// Log property evaluated when an event is rendered or fixed. It returns the current request's
    /// remote IP, or null outside a request or if the lookup throws.
    /// </summary>
    internal class SourceAddress : log4net.Core.IFixingRequired
    {
        public override string ToString()
        {
            try
            {
                return ((Microsoft.Owin.IOwinContext)System.Runtime.Remoting.Messaging.CallContext.LogicalGetData("IOwinContext"))?.Request.RemoteIpAddress;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Fixing returns the string rather than this object, so an event logged during a request
        /// keeps that request's address after the call context changes.
        /// </summary>
        public object GetFixedObject()
        {
            return ToString();
        }
    }
    /// <summary>
    /// Same as SourceAddress, for the request's local IP.
    /// </summary>
    internal class LocalAddress : log4net.Core.IFixingRequired
    {
        public object GetFixedObject()
        {
            return ToString();
        }

        public override string ToString()
        {
            try
            {
                return ((Microsoft.Owin.IOwinContext)System.Runtime.Remoting.Messaging.CallContext.LogicalGetData("IOwinContext"))?.Request.LocalIpAddress;
            }
            catch
            {
                return null;
            }
        }
    }

    class Program
    {
        /// <summary>
        /// Filled by Topshelf's command-line switch callbacks during HostFactory.New.
        /// </summary>
        class CommandLineArgs
        {
            public bool allowUpgrade;
            public bool forceUpgrade;
            public bool allowDowngrade;
        }
        static void Main(string[] args)
        {
            var cmdLineArgs = new CommandLineArgs();

            GlobalContext.Properties["SourceAddress"] = new SourceAddress();
            GlobalContext.Properties["LocalAddress"] = new LocalAddress();

            DbContext.Log = Logger.LogException;
            string hashesFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RunnerFiles.hashes");
            try
            {
                // Any mismatch against the hash file ends the process at once via FailFast, before
                // any config or database work.
                PrilaNex.AppModel.FileHashChecker.Check(AppDomain.CurrentDomain.BaseDirectory, hashesFileName);
            }
            catch (Exception ex)
            {
                Logger.LogMessage(LogSeverity.Critical, "The files listed below are incompatible or corrupt. Re-apply patch to fix this problem.\r\n" + ex.Message);
                Environment.FailFast("The files listed below are incompatible or corrupt. Re-apply patch to fix this problem.\r\n" + ex.Message, ex);
            }
            SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());
            // Gives the database connector code a chance to supply provider assemblies the default
            // loader fails to resolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler((sender, e) => DatabaseConnectorInfo.ResolveProviderAssembly(e, Logger.LogException));
            var exitCode = TopshelfExitCode.Ok;
            try
            {
                var configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                var configSettings = new ConfigSettings(configFile);
                var webConfigFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Web.config");

                try
                {
                    var config = XElement.Load(webConfigFile);
                    // Takes the value of the add element whose key is Environment; a missing
                    // element gives null, which the check below treats like empty.
                    configSettings.Environment = (string)config.Element("appSettings")
                        .Elements("add")
                        .FirstOrDefault(e => (string)e.Attribute("key") == "Environment")
                        ?.Attribute("value");
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Critical, ex, $"Could not read Environment from '{webConfigFile}'");
                    Environment.FailFast($"Could not read Environment from '{webConfigFile}'", ex);
                }

                if (String.IsNullOrEmpty(configSettings.Environment))
                {
                    Logger.LogMessage(LogSeverity.Critical, $"Could not find key Environment in the appSettings section in '{webConfigFile}'");
                    Environment.FailFast($"Could not find key Environment in the appSettings section in '{webConfigFile}'");
                }

                // Topshelf applies the command line inside New, so cmdLineArgs is filled by the
                // time initMode is computed below.
                var host = HostFactory.New(configure =>
                {
                    configure.AddCommandLineSwitch("allowUpgrade", b => cmdLineArgs.allowUpgrade = b);
                    configure.AddCommandLineSwitch("forceUpgrade", b => cmdLineArgs.forceUpgrade = b);
                    configure.AddCommandLineSwitch("allowDowngrade", b => cmdLineArgs.allowDowngrade = b);

                    configure.UnhandledExceptionPolicy = UnhandledExceptionPolicyCode.LogErrorOnly;
                    configure.Service<ActivityRunnerService>(service =>
                    {
                        service.ConstructUsing(s => new ActivityRunnerService(configSettings));
                        service.WhenStarted((s, h) => s.Start(h));
                        // Stop and shutdown share one method; the flag tells the worker pool the
                        // machine is going down.
                        service.WhenStopped((s, h) => s.Stop(h, false));
                        service.WhenShutdown((s, h) => s.Stop(h, true));
                    });
                    configure.RunAsNetworkService();
                    // Needed for WhenShutdown to be called on system shutdown.
                    configure.EnableShutdown();
                    configure.SetServiceName(configSettings.ServiceName);
                    configure.SetDescription("Runs PrilaNex activities");
                    // Restarts immediately after each of the first three failures; the failure
                    // count resets after one day.
                    configure.EnableServiceRecovery(r =>
                    {
                        r.RestartService(0);
                        r.RestartService(0);
                        r.RestartService(0);
                        r.SetResetPeriod(1);
                    });
                });

                ModuleInitMode initMode = ModuleInitMode.None;
                // ForceUpgrade is assigned and the other switches are OR-ed in; for example,
                // -allowUpgrade -allowDowngrade gives AllowedUpgrade | AllowedDowngrade.
                if (cmdLineArgs.forceUpgrade)
                {
                    initMode = ModuleInitMode.ForceUpgrade;
                }
                if (cmdLineArgs.allowUpgrade)
                {
                    initMode |= ModuleInitMode.AllowedUpgrade;
                }
                if (cmdLineArgs.allowDowngrade)
                {
                    initMode |= ModuleInitMode.AllowedDowngrade;
                }

                // Any switch turns this run into a one-off database and plugin setup that exits
                // without starting the service.
                if (initMode != ModuleInitMode.None)
                {
                    PrilaNex.Database.DbContext.SetDefaults(0);
                    using (var conn = configSettings.PrilaNexDbConnectionString.Create(false))
                    {
                        bool connected = false;
                        try
                        {
                            conn.Open();
                            connected = true;
                        }
                        catch (Exception ex)
                        {
                            Console.Error.WriteLine("Failed to connect to the database");
                            Logger.LogException(LogSeverity.Critical, ex, "Failed to connect to the database");
                            exitCode = TopshelfExitCode.AbnormalExit;
                        }
                        if (connected)
                        {
                            var db = new DbContext(conn, configSettings.BlobStorageProvidersConfig);
                            Version version = Assembly.GetExecutingAssembly().GetName().Version;
                            // A failed Init sets the abnormal exit code, but plugin setup below
                            // still runs.
                            try
                            {
                                db.Init(version, initMode, configSettings.Environment);
                                Console.WriteLine("Database configuration succeeded");
                            }
                            catch (Exception ex)
                            {
                                Console.Error.WriteLine("Database configuration failed. " + ex.Message);
                                Logger.LogException(LogSeverity.Critical, ex, "Database configuration failed");
                                exitCode = TopshelfExitCode.AbnormalExit;
                            }

                            try
                            {
                                // Plugins are initialized with the chosen mode here; plugin
                                // failures are only logged and don't change the exit code.
                                var modules = Plugins.Load();
                                if (modules != null)
                                {
                                    foreach (var module in modules)
                                    {
                                        var info = new DotNetModuleInfo(module, configSettings.ConfigDirectoryPath, configSettings.ContentRootPath);
                                        if (!info.SetAllRequiredConfigs(module, configSettings))
                                        {
                                            Logger.LogMessage(LogSeverity.Warning, $"Some of the config settings required for the module containing procedure {info.Name} could not be found or parsed.");
                                        }
                                        module.Initialize(initMode);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(LogSeverity.Warning, ex, "Failed to load and initialize .NET plugins.");
                            }
                        }
                    }
                    Environment.ExitCode = (int)exitCode;
                    return;
                }

                Logger.LogMessage(LogSeverity.Info, "Starting service");
                // Attached only for service runs: an unhandled exception marks the exit as
                // abnormal and is logged.
                AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler((s, e) =>
                {
                    Environment.ExitCode = (int)TopshelfExitCode.AbnormalExit;
                    Logger.LogException(LogSeverity.Critical, e.ExceptionObject as Exception);
                });
                exitCode = host.Run();
            }
            catch (Exception ex)
            {
                // Errors while building or running the host are logged both to the app log and to
                // Topshelf's logger.
                Logger.LogException(LogSeverity.Critical, ex);
                HostLogger.Get<HostFactory>().Error("The service terminated abnormally", ex);
                exitCode = TopshelfExitCode.AbnormalExit;
            }

            Logger.LogMessage(LogSeverity.Info, "Service stopped with exit code " + exitCode);
            Environment.ExitCode = (int)exitCode;
        }
    }
}
