// The plug-in contracts of the product, used by 012 Plugins/DotNetModuleInfo.cs, 001 Plugins/* and
// 001 ProcRunner.cs: a .NET module (IDotNetModule, 2, 3), a config value it is given
// (IConfigSetting) and the context a plug-in procedure runs in (IProcContext).
using System.Threading;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.AppModel
{
    /// <summary>A .NET plug-in module, exported through MEF from a *-plugin.dll.</summary>
    public interface IDotNetModule
    {
        /// <summary>Set by the host before any other call; the module logs through it.</summary>
        LogExceptionDelegate Log { get; set; }

        /// <summary>Called once at start-up; a mode other than None allows the module to upgrade or downgrade its data.</summary>
        void Initialize(ModuleInitMode mode);
    }

    /// <summary>A module that reads files of its own from the config folder.</summary>
    public interface IDotNetModule2 : IDotNetModule
    {
        string ConfigDirectoryPath { get; set; }
    }

    /// <summary>A module that reads files under the web content root.</summary>
    public interface IDotNetModule3 : IDotNetModule2
    {
        string ContentRootPath { get; set; }
    }

    /// <summary>A named setting parsed from a config file (FTP, S3, Azure, Active Directory, HTTP).</summary>
    public interface IConfigSetting
    {
        /// <summary>Empty when the entry parsed cleanly; else what went wrong.</summary>
        string ErrorsEncounteredInParsing { get; }
    }

    /// <summary>What a running plug-in procedure can reach of its run.</summary>
    public interface IProcContext
    {
        long ProcId { get; }
        long UserId { get; }
        long? RunId { get; }
        ActionContextBase Action { get; }
        CancellationToken CancellationToken { get; }
        bool HasErrors { get; }
        string GetTempPath(string name);
        void ReportStatus(int statusCode, StatusCategory category, string msg);
        void ReportInputValidation(string inputName, StatusCategory category, string msg);
        /// <summary>One open connection (and transaction) per config for the whole run.</summary>
        ScopedDbConnection OpenManagedDbConnection(DbConnectionConfig config);
    }
}
