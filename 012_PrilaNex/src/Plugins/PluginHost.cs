// The web server's plug-in contracts, used by 012 src/Web (Plugins.cs, StartupUtils.cs,
// DotNetPluginsInfo.cs): a plug-in exported through MEF (IPlugin), the host it is given
// (IPluginHost2, implemented by PrilaNex.Web.Plugins) and the optional start-up steps of a plug-in
// (IPluginInitializer). They name PrilaNex.Web.ControllerBase, so they build in PrilaNex.Web.
using System;
using System.Data;
using System.Threading.Tasks;
using PrilaNex.Database;
using PrilaNex.Web;

namespace PrilaNex.AppModel
{
    public interface IPlugin
    {
        /// <summary>Set by the host after composition.</summary>
        IPluginHost2 Host { get; set; }
    }

    public interface IPluginHost2
    {
        Task<bool> HasAccessAsync(ControllerBase controller, IDbConnection connection, string rightName);
        void LogMessage(LogSeverity severity, string message);
        void LogException(LogSeverity severity, Exception exception, string message = null);
        Task<string> GenerateAndStoreTokenAsync(string identifier, long userId, string address);
        Task<long?> AuthorizeAsync(ControllerBase controller, bool allowBasicAuth);
    }

    public interface IPluginInitializer
    {
        /// <summary>Creates or upgrades the plug-in's own data at start-up, as the mode allows.</summary>
        void Initialize(ModuleInitMode mode, DbContext db);

        /// <summary>Registers the plug-in's services in the web server's container.</summary>
        void Register();
    }
}
