/*
 * Acts as the host handed to plugin assemblies. Load uses MEF to scan the bin folder for
 * "*-plugin.dll" files, fills List and DotNetModules, and then gives each plugin a reference back
 * to this host. The host methods resolve their services from the SimpleInjector container on each
 * call. They pass the work on to the logger, DbContext and static helpers on the controllers.
 * Plugins only get a usable Host after Load has finished composing.
 */
using Microsoft.AspNet.Identity;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json;
using PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.Data;
using System.IO;
using System.Threading.Tasks;

namespace PrilaNex.Web
{
    /// <summary>
    /// This class allows plugin assemblies to return information about the 
    /// PrilaNex host that they might be running within.
    /// </summary>
    public class Plugins : IPluginHost2
    {
        public Plugins(SimpleInjector.Container container)
        {
            this.Container = container;
        }
        /// <summary>
        /// Filled by MEF composition in Load with every exported IPlugin found in the catalog.
        /// </summary>
        [ImportMany]
        public IEnumerable<IPlugin> List { get; set; }

        [ImportMany]
        public IEnumerable<IDotNetModule> DotNetModules { get; set; }

        public SimpleInjector.Container Container { get; private set; }

        public static Plugins Load(SimpleInjector.Container container)
        {
            var plugins = new Plugins(container);
            // Plugins are looked up in the application's bin subfolder, not in the base directory
            // itself.
            var binDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin");

            // The resolver scope covers both composition and the Host assignment, so plugin
            // dependencies load from the bin folder. It is disposed once this block ends.
            using (SimpleAssemblyResolver.UseBaseDirectory(binDir))
            {
                var catalog = new DirectoryCatalog(binDir, "*-plugin.dll");

                using (var compositionContainer = new CompositionContainer(catalog))
                    compositionContainer.ComposeParts(plugins);

                // List stays null if composition assigned nothing, so it is checked before the
                // loop.
                if (plugins.List != null)
                {
                    foreach (var plug in plugins.List)
                        plug.Host = plugins;
                }
            }

            return plugins;
        }
        /// <summary>
        /// The access check uses the container's DbContext with the controller's user id and
        /// whether the request came from the internet.
        /// </summary>
        public async Task<bool> HasAccessAsync(ControllerBase controller, IDbConnection connection, string rightName)
        {
            return await Container.GetInstance<DbContext>().HasAccessAsync(controller.GetUserId(), controller.IsInternetRequest, rightName);
        }

        public void LogMessage(LogSeverity severity, string message)
        {
            Logger.LogMessage(severity, message);
        }

        public void LogException(LogSeverity severity, Exception exception, string message = null)
        {
            Logger.LogException(severity, exception, message);
        }

        public async Task<string> GenerateAndStoreTokenAsync(string identifier, long userId, string address)
        {
            var db = Container.GetInstance<DbContext>();
            var config = Container.GetInstance<AuthProvidersConfig>();
            // The token generator receives the caller's identifier, user and address. It also
            // receives the DbContext's logged-in session id and the configured ValidateRequestIP
            // flag.
            return await Controllers.FilesController.GenerateAndStoreToken(db, identifier, userId, db.LoggedInSessionId, address, config.ValidateRequestIP);
        }

        /// <summary>
        /// All auth services are resolved from the container at call time and passed to the API key
        /// controller's loader. That loader returns the user id, or null.
        /// </summary>
        public async Task<long?> AuthorizeAsync(ControllerBase controller, bool allowBasicAuth)
        {
            return await Controllers.ApiKeyAuthController.LoadAuthAsync(controller,
                Container.GetInstance<DbContext>(),
                Container.GetInstance<Identity.UserManager>(),
                Container.GetInstance<OAuthAuthorizationServerOptions>(),
                Container.GetInstance<AuthProvidersConfig>(),
                Container.GetInstance<ClientFeaturesConfig>(),
                allowBasicAuth);
        }
    }
}
