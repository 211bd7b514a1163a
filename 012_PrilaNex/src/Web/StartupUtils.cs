/*
 * Startup helpers that each open their own database connection and dispose it before returning.
 * The version check prepares the database for the running assembly version and rejects an
 * environment or file-storage mismatch. Only after that does it install the license and initialise
 * plugins and modules, and it ends the process on any error. Other helpers cancel abandoned runs,
 * register plugin dependencies, recover the client IP from forwarded headers behind known proxies,
 * and turn app settings plus optional files into an authentication config.
 */
using NetTools;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Reflection;

namespace PrilaNex.Web
{
    public static class StartupUtils
    {
        /// <summary>
        /// Initializes the app database for the current app version and validates the environment and
        /// file storage settings. On success, initializes the plugins and .NET modules and saves their
        /// metadata in the database; otherwise terminates the process.
        /// </summary>
        public static void CheckVersion(ModuleInitMode initMode, ProcConfigSettings procConfigSettings, Plugins plugins, string environment)
        {
            // errMsg acts as the failure flag: any non-null value after the try block ends the
            // process, and a later failure overwrites an earlier message although both are logged.
            string errMsg = null;
            Exception ex = null;
            ScopedDbConnection conn = null;

            try
            {
                conn = procConfigSettings.PrilaNexDbConnectionString.Create();
                BlobStorageProvidersConfig bConfig = procConfigSettings.BlobStorageProvidersConfig;
                DbContext checker = new DbContext(conn, bConfig);
                var appVer = Assembly.GetExecutingAssembly().GetName().Version;

                checker.Init(appVer, initMode, environment);
                // The stored environment is compared case-insensitively after Init; a mismatch is
                // recorded but checking continues, so a file-storage problem is logged as well.
                if (!StringUtils.EqualsI(checker.Environment, environment))
                {
                    errMsg = $"The Environment value '{environment}' in Web.config does not match the value '{checker.Environment}' for key 'Environment' in sk.Configuration table.";
                    Logger.LogMessage(LogSeverity.Error, errMsg);
                }
                string message;
                if (!checker.ValidateFileStorageConfig(out message))
                {
                    errMsg = message;
                    Logger.LogMessage(LogSeverity.Error, message);
                }

                if (string.IsNullOrEmpty(errMsg))
                {
                    // With no stored license, a default one expiring ten years from now, stored as
                    // an OLE Automation date, becomes the process-wide instance.
                    var license = checker.GetLicense() ?? new ServerLicense { Expiry = DateTime.UtcNow.AddYears(10).ToOADate() };
                    ServerLicense.Instance = license;

                    foreach (var plugin in plugins.List)
                        if (plugin is IPluginInitializer app)
                            app.Initialize(initMode, checker);

                    var dotNetModules = new List<DotNetModuleInfo>();
                    foreach (var module in plugins.DotNetModules)
                    {
                        // Incomplete module config only produces a warning: the module info is
                        // still kept and the module is still initialised.
                        var info = new DotNetModuleInfo(module, procConfigSettings.ConfigDirectoryPath, procConfigSettings.ContentRootPath);
                        dotNetModules.Add(info);
                        if (!info.SetAllRequiredConfigs(module, procConfigSettings))
                            Logger.LogMessage(LogSeverity.Warn, "Some of the config settings required for the module containing procedure " + info.Name + " could not be found or parsed.");
                        module.Initialize(initMode);
                    }

                    // All module metadata is saved in one transaction; an exception before Commit
                    // lands in the catch below and ends the process.
                    using (checker.BeginTransaction())
                    {
                        ModuleInfo.SaveMetadataInDatabase(checker, dotNetModules.Select(m => m._info), ActivityType.Initialize, "");
                        checker.Transaction.Commit();
                    }
                }
            }
            catch (Exception ex2)
            {
                // Any exception replaces earlier messages with this generic one, and its own
                // message is appended when the process stops.
                errMsg = "Database version check failed";
                ex = ex2;
                Logger.LogException(LogSeverity.Error, ex2, errMsg);
            }
            finally { conn?.Dispose(); }
            // FailFast runs after the connection is disposed, since it ends the process without
            // running pending finally blocks. Example: a thrown timeout gives "Database version
            // check failed. " followed by the exception message.
            if (errMsg != null)
                Environment.FailFast(errMsg + (ex == null ? "" : ". " + ex.Message), ex);
        }


        /// <summary>
        /// Asks the database for abandoned runs for serverId and cancels each run's workflows in
        /// turn. Any exception, including one from a cancellation, is logged as a warning with the
        /// connection message, skips the remaining runs and does not stop startup.
        /// </summary>
        public static void IdentifyAbandonedRuns(ProcConfigSettings procConfigSettings, Guid serverId)
        {
            using (var conn = procConfigSettings.PrilaNexDbConnectionString.Create())
            {
                DbContext db = new DbContext(conn, procConfigSettings.BlobStorageProvidersConfig);
                try
                {
                    db.OpenConnection();

                    var abandonedRuns = db.IdentifyAbandonedRuns(serverId);
                    foreach (var run in abandonedRuns)
                    {
                        // GetResult blocks until each cancellation finishes, and a failure
                        // surfaces as the original exception rather than an AggregateException.
                        ProcedureInfo.CancelWorkflowsOnFailureRecursiveAsync(db, run.Id, run.RunType, run.ParentRunId).GetAwaiter().GetResult();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warn, ex, "Failed to connect to the database");
                }
            }
        }

        public static void RegisterPluginDependencies(Plugins plugins)
        {
            foreach (var plugin in plugins.List)
                if (plugin is IPluginInitializer app)
                    app.Register();
        }

        static bool TryParseIP(string forwardedForHeader, out IPAddress ip, out string ipStr)
        {
            if (IPAddress.TryParse(forwardedForHeader, out ip))
            {
                ipStr = forwardedForHeader;
                return true;
            }

            // remove port number, which would otherwise make the IP address unparsable 
            var lastColonPos = forwardedForHeader.LastIndexOf(':');
            if (lastColonPos >= 0)
            {
                forwardedForHeader = forwardedForHeader.Substring(0, lastColonPos);
                if (IPAddress.TryParse(forwardedForHeader, out ip))
                {
                    ipStr = forwardedForHeader;
                    return true;
                }
            }

            ipStr = "";
            return false;
        }


        /// <summary>
        /// On success, remoteIP is overwritten with the client address taken from the
        /// X-Forwarded-For entries; otherwise it is left unchanged and false is returned. Entries
        /// are read from last to first, nearest proxy first. intermediaryAddresses must be
        /// non-null; a null header list, or an empty address list with a count of zero or less,
        /// gives false.
        /// </summary>
        public static bool TryGetRealRemoteIP(IList<string> forwardedForHeaders, List<IPAddressRange> intermediaryAddresses, int intermediaryCount, ref string remoteIP)
        {
            if (forwardedForHeaders != null)
            {
                if (intermediaryAddresses.Count > 0)
                {
                    // The headers count only if the direct peer is itself one of the listed
                    // proxies; otherwise they are ignored.
                    if (IPAddress.TryParse(remoteIP, out var peerAddress)
                        && intermediaryAddresses.Any(iar => iar.Contains(peerAddress)))
                    {
                        for (int i = 1; i <= forwardedForHeaders.Count; i++)
                        {
                            string forwardedForHeader = forwardedForHeaders[forwardedForHeaders.Count - i] ?? "";
                            if (!TryParseIP(forwardedForHeader, out var ip, out var ipStr))
                            {
                                Logger.LogMessage(LogSeverity.Info, $"Value {forwardedForHeader} in X-Forwarded-For could not be interpreted as an IP address. The entire header will be ignored.");
                                return false;
                            }

                            if (!intermediaryAddresses.Any(iar => iar.Contains(ip)))
                            {
                                remoteIP = ipStr;
                                return true;
                            }
                        }
                    }
                }
                else if (intermediaryCount > 0)
                {
                    for (int i = 1; i <= forwardedForHeaders.Count; i++)
                    {
                        string forwardedForHeader = forwardedForHeaders[forwardedForHeaders.Count - i] ?? "";
                        if (!TryParseIP(forwardedForHeader, out var ip, out var ipStr))
                        {
                            Logger.LogMessage(LogSeverity.Info, $"Value {forwardedForHeader} in X-Forwarded-For could not be interpreted as an IP address. The entire header will be ignored.");
                            return false;
                        }

                        // With only a count, the entry that many places from the end is taken
                        // without checking its address. Example: count 2 and entries [a, b, c]:
                        // i=1 parses c, i=2 returns b. Fewer entries than the count give false.
                        if (i >= intermediaryCount)
                        {
                            remoteIP = ipStr;
                            return true;
                        }
                    }
                }
            }
            return false;
        }


        /// <summary>
        /// Reads the authentication configuration file, if any, and
        /// creates an instance of AuthProvidersConfig.
        /// </summary>
        public static AuthProvidersConfig ParseAuthProvidersConfig(NameValueCollection appSettings, string activeDirectoriesPath, string saml2Path, string oauth2Path, string httpSessionsPath)
        {
            var authProvidersConfig = new AuthProvidersConfig();
            ActiveDirectoryInfo adInfo = null;
            // Only the Active Directory entry named "default" is used; with no path or no such
            // entry, ActiveDirectory is null.
            if (!string.IsNullOrEmpty(activeDirectoriesPath))
                ActiveDirectoryInfo.ParseSettings(activeDirectoriesPath, msg => Logger.LogMessage(LogSeverity.Warn, msg))
                    .TryGetValue("default", out adInfo);
            authProvidersConfig.ActiveDirectory = adInfo;
            // A missing setting falls back to the literal after ??, but a present value that is
            // not a valid bool or number throws out of this method. Some keys differ from the
            // property names; for example, an absent TokenTimeSpan gives 15 token-validity
            // minutes.
            authProvidersConfig.ProfileDataFromAD = bool.Parse(appSettings["ProfileDataFromAD"] ?? "true");
            authProvidersConfig.AllowLocalUsers = bool.Parse(appSettings["AllowLocalUsers"] ?? "true");
            authProvidersConfig.AllowADUsers = bool.Parse(appSettings["AllowADUsers"] ?? "true");
            authProvidersConfig.EnableOTP = bool.Parse(appSettings["EnableOTP"] ?? "false");
            authProvidersConfig.PrimarySsoSource = appSettings["PrimarySsoSource"] ?? "";
            authProvidersConfig.AllowUserCreationDuringSso = bool.Parse(appSettings["AllowUserCreationDuringSso"] ?? "true");
            authProvidersConfig.AllowAdminToSetPassword = bool.Parse(appSettings["AllowAdminToSetPassword"] ?? "true");
            authProvidersConfig.EnableUserApiKeys = bool.Parse(appSettings["EnableUserApiKeys"] ?? "true");
            authProvidersConfig.EnforceChangeRef = bool.Parse(appSettings["EnforceChangeRef"] ?? "false");
            authProvidersConfig.TokenValidityMins = double.Parse(appSettings["TokenTimeSpan"] ?? "15");
            authProvidersConfig.LockoutPeriodMins = double.Parse(appSettings["LockoutTimeSpan"] ?? "5");
            authProvidersConfig.InactivityPeriodDays = int.Parse(appSettings["InactivityPeriodDays"] ?? "0");
            authProvidersConfig.SendOnboardingEmail = bool.Parse(appSettings["SendOnboardingEmail"] ?? "true");
            authProvidersConfig.ValidateRequestIP = bool.Parse(appSettings["ValidateRequestIP"] ?? "true");
            authProvidersConfig.LoginRequestsPerMinByIP = int.Parse(appSettings["LoginRequestsPerMinByIP"] ?? "5");
            authProvidersConfig.PasswordResetRequestsPerDay = int.Parse(appSettings["PasswordResetRequestsPerDay"] ?? "3");
            if (!string.IsNullOrEmpty(saml2Path))
                authProvidersConfig.Saml2 = Saml2Info.ParseSettings(saml2Path, msg => Logger.LogMessage(LogSeverity.Warn, msg));
            else authProvidersConfig.Saml2 = new Dictionary<string, Saml2Info>();
            // The HTTP sessions file is read only when OAuth2 is configured, because the OAuth2
            // parser takes those sessions.
            if (!string.IsNullOrEmpty(oauth2Path))
            {
                var httpSessions = HttpSessionInfo.ParseSettings(httpSessionsPath, msg => Logger.LogMessage(LogSeverity.Warn, msg));
                authProvidersConfig.OAuth2 = OAuth2Info.ParseSettings(oauth2Path, httpSessions, msg => Logger.LogMessage(LogSeverity.Warn, msg));
            }
            else authProvidersConfig.OAuth2 = new Dictionary<string, OAuth2Info>();
            // With no primary SSO source set and exactly one SAML2 or OAuth2 provider, that
            // provider becomes primary. Example: no SAML2 and one OAuth2 entry keyed "corp" gives
            // "oidc:corp"; two providers leave the source empty.
            if (string.IsNullOrEmpty(authProvidersConfig.PrimarySsoSource) && authProvidersConfig.Saml2.Count + authProvidersConfig.OAuth2.Count == 1)
                if (authProvidersConfig.Saml2.Count == 1)
                    authProvidersConfig.PrimarySsoSource = "saml2:" + authProvidersConfig.Saml2.First().Key;
                else authProvidersConfig.PrimarySsoSource = "oidc:" + authProvidersConfig.OAuth2.First().Key;
            return authProvidersConfig;
        }
    }
}
