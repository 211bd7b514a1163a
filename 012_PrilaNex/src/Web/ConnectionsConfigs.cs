using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Xml.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.Web
{
    /// <summary>
    /// The named database connections of the connectionStrings file, by name (any case). Given
    /// web.config itself, they are read from its connectionStrings section.
    /// </summary>
    public class DbConnectionsConfig
    {
        public DbConnectionsConfig(string connectionsFilePath)
        {
            DbConnections = new Dictionary<string, DbConnectionConfig>(StringComparer.InvariantCultureIgnoreCase);
            if (!File.Exists(connectionsFilePath))
                return;
            var root = XDocument.Load(connectionsFilePath).Root;
            foreach (var e in (root.Element("connectionStrings") ?? root).Elements("add"))
                if (!string.IsNullOrEmpty((string)e.Attribute("name")))
                    DbConnections[(string)e.Attribute("name")] = new DbConnectionConfig((string)e.Attribute("providerName"), (string)e.Attribute("connectionString"));
        }

        public Dictionary<string, DbConnectionConfig> DbConnections { get; }
    }

    public class ConnectedEnvironmentInfo
    {
        public string Url { get; set; }
    }

    /// <summary>
    /// Other environments a user may log in to from this one: environments.config, one entry a
    /// line, the key naming the environment and the value its base URL.
    /// </summary>
    public class ConnectedEnvironmentsConfig
    {
        public ConnectedEnvironmentsConfig(string path, Action<string> warn)
        {
            ConnectedEnvironments = new Dictionary<string, ConnectedEnvironmentInfo>(StringComparer.InvariantCultureIgnoreCase);
            if (!File.Exists(path))
                return;
            foreach (var kv in ConfigParsingHelpers.ReadConfigFile(path))
            {
                if (!Uri.TryCreate(kv.Value, UriKind.Absolute, out _))
                {
                    warn?.Invoke($"Connected environment '{kv.Key}' in {path} has no valid URL and is ignored.");
                    continue;
                }
                ConnectedEnvironments[kv.Key] = new ConnectedEnvironmentInfo { Url = kv.Value };
            }
        }

        public Dictionary<string, ConnectedEnvironmentInfo> ConnectedEnvironments { get; }
    }

    public class ExtAppInfo
    {
        public string Url { get; set; }
        /// <summary>Identifies the application's runs as a runner's machine id does.</summary>
        public Guid UniqueId { get; set; }
    }

    /// <summary>
    /// External applications (the extApps file): each key names an application, its value is
    /// "Url=...;UniqueId=..." (UniqueId a GUID). ApiPort is the port of their callback API.
    /// </summary>
    public class ExtAppsConfig
    {
        public ExtAppsConfig(string path, Action<string> warn)
        {
            ExtApps = new Dictionary<string, ExtAppInfo>(StringComparer.InvariantCultureIgnoreCase);
            if (!File.Exists(path))
                return;
            foreach (var kv in ConfigParsingHelpers.ReadConfigFile(path))
            {
                try
                {
                    var values = new DbConnectionStringBuilder { ConnectionString = kv.Value };
                    var info = new ExtAppInfo
                    {
                        Url = values.TryGetValue("Url", out var url) ? url as string : null,
                        UniqueId = values.TryGetValue("UniqueId", out var id) ? Guid.Parse((string)id) : Guid.Empty,
                    };
                    if (string.IsNullOrEmpty(info.Url))
                        throw new FormatException("Url is missing");
                    ExtApps[kv.Key] = info;
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException)
                {
                    warn?.Invoke($"External application '{kv.Key}' in {path} could not be read: {ex.Message}");
                }
            }
        }

        public Dictionary<string, ExtAppInfo> ExtApps { get; }
        public int ApiPort { get; set; }
    }

    /// <summary>The mailboxes of the emailConnections file, by name.</summary>
    public class EmailConnectionsConfig
    {
        public EmailConnectionsConfig(string path, Action<string> warn)
        {
            EmailConnections = new Dictionary<string, EmailConnectionInfo>(StringComparer.InvariantCultureIgnoreCase);
            foreach (var kv in ConfigParsingHelpers.ReadConfigFile(path))
            {
                try
                {
                    EmailConnections[kv.Key] = EmailConnectionInfo.Parse(kv.Value);
                }
                catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is NotSupportedException)
                {
                    warn?.Invoke($"Email connection '{kv.Key}' in {path} could not be read: {ex.Message}");
                }
            }
        }

        public Dictionary<string, EmailConnectionInfo> EmailConnections { get; }
    }
}
