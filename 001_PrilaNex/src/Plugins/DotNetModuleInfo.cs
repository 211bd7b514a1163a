/*
 * Describes a loaded .NET module and injects configuration values into a module instance through
 * reflected properties grouped by configuration type. Name, DisplayName and Invalid read from the
 * wrapped metadata, and embedded resources come from the implementing type's assembly.
 * SetAllRequiredConfigs walks each type group from GetConfigNames and resolves values from the
 * matching source: an XML connection list, the shared folder map, or dictionaries from a parser.
 * It writes each value with SetConfig. Every missing or unparseable name is logged and makes the
 * result false, but processing continues so all problems are reported in one pass.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace PrilaNex.Plugins
{
    public class DotNetModuleInfo
    {
        /// <summary>
        /// Read by each procedure of this module through its logger property to report validation
        /// errors.
        /// </summary>
        internal ILogger logger;
        [JsonIgnore]
        internal ModuleInfo _info;
        /// <summary>
        /// The module's implementation type; its assembly is where embedded resources are looked
        /// up.
        /// </summary>
        Type implType;
        /// <summary>
        /// Outer key is the configuration type (such as Database or Ftp), inner key the setting
        /// name; each value is the module property that receives the resolved setting.
        /// </summary>
        Dictionary<string, Dictionary<string, PropertyInfo>> configProps;

        public string Name => _info.name;
        public string DisplayName => _info.display_name;
        public List<DotNetProcedureInfo> Procedures { get; }

        public Stream GetEmbeddedResource(string filePath)
        {
            // Manifest resource names use dots as separators, so a path like images/logo.png is
            // looked up as images.logo.png; GetManifestResourceStream returns null when no
            // resource has that name.
            return this.implType.Assembly.GetManifestResourceStream(filePath.Replace('/', '.'));
        }

        public Dictionary<string, HashSet<string>> GetConfigNames()
        {
            // Builds new case-insensitive sets rather than exposing configProps, so callers can
            // remove names from them without altering the stored property map.
            return configProps.ToDictionary(p => p.Key, p => new HashSet<string>(p.Value.Keys, StringComparer.InvariantCultureIgnoreCase), 
                StringComparer.InvariantCultureIgnoreCase);
        }

        public void SetConfig(object module, string type, string name, object value)
        {
            // Throws KeyNotFoundException for an unknown type or name, and SetValue throws if the
            // value is not assignable to the property's type.
            configProps[type][name].SetValue(module, value);
        }

        /// <summary>
        /// Parses the settings file once, then assigns each requested name's parsed setting object
        /// to the module; names missing from the file or carrying parse errors are logged and make
        /// the result false, while the loop still checks every remaining name.
        /// </summary>
        bool SetConfigSettings<T>(object module, Func<string, Dictionary<string, T>> parser, string configFilePath, string configType, HashSet<string> names)
            where T: IConfigSetting
        {
            var valid = true;
            var configSettings = parser(configFilePath);
            foreach (var n in names)
            {
                if (configSettings.TryGetValue(n, out var config))
                {
                    // A null or empty error text means the entry parsed cleanly and can be
                    // assigned.
                    if (string.IsNullOrEmpty(config.ErrorsEncounteredInParsing))
                        SetConfig(module, configType, n, config);
                    else
                    {
                        valid = false;
                        Logger.LogMessage(LogSeverity.Error, "Error encountered in parsing value for key " + n + " from " + configFilePath);
                    }
                }
                else
                {
                    valid = false;
                    Logger.LogMessage(LogSeverity.Error, "Key " + n + " was not found in " + configFilePath);
                }
            }
            return valid;
        }

        /// <summary>
        /// Types not matched by any case fall through the switch and are left unset without
        /// affecting the result.
        /// </summary>
        public bool SetAllRequiredConfigs(object module, ProcConfigSettings configSettings)
        {
            var valid = true;
            foreach (var type in GetConfigNames())
            {
                switch (type.Key)
                {
                    case "Database":
                        // A working copy from which names are crossed off as they are found in the
                        // file.
                        var requiredNames = new HashSet<string>(type.Value, StringComparer.InvariantCultureIgnoreCase);
                        // process app.config
                        var root = XElement.Load(configSettings.NamedDbConnectionsFilePath);
                        var configs = root.Elements("add");
                        foreach (var c in configs)
                        {
                            // An add element without a name attribute throws here. Because Remove
                            // crosses the name off, a second add with the same name is ignored, so
                            // the first matching entry wins.
                            var name = c.Attribute("name").Value;
                            // only consider those referenced in the module
                            if (requiredNames.Remove(name))
                            {
                                var connectionString = c.Attribute("connectionString").Value;
                                // we don't bother with providers that have an empty connection string, even for named db connections
                                // these will just throw an error unless the connection string is set manually in the config file
                                // by the user

                                // the provider name is optional because SqlConnection is the default provider
                                if (!string.IsNullOrEmpty(connectionString))
                                {
                                    // Null when the attribute is absent, and passed on as null.
                                    var providerName = c.Attribute("providerName")?.Value;
                                    // don't set the name of PrilaNex db so the user doesn't break their app
                                    if (StringUtils.EqualsI(name, "PrilaNex"))
                                        SetConfig(module, type.Key, name, configSettings.PrilaNexDbConnectionString);
                                    else
                                        SetConfig(module, type.Key, name, new DbConnectionConfig(providerName, connectionString));
                                }
                            }
                        }
                        // anything left then doesn't exist
                        if (requiredNames.Count > 0)
                        {
                            // For example, if the module needs Main and Reports and the file only
                            // defines Main, the message lists Reports.
                            valid = false;
                            Logger.LogMessage(LogSeverity.Error, "Keys " + string.Join(", ", requiredNames) + " were not found in " + configSettings.NamedDbConnectionsFilePath);
                        }
                        break;
                    case "SharedFolder":
                        foreach (var n in type.Value)
                        {
                            // The folder path string from the static folder map is assigned
                            // directly to the property.
                            if (StaticFolder.Folders.TryGetValue(n, out var path))
                                SetConfig(module, type.Key, n, path);
                            else
                            {
                                valid = false;
                                Logger.LogMessage(LogSeverity.Error, "Key " + n + " were not found in staticFolders.config");
                            }
                        }
                        break;
                    case "Ftp":
                        // The remaining types share SetConfigSettings and differ only in parser
                        // and file path; a false result marks the whole call invalid without
                        // stopping the other types.
                        if (!SetConfigSettings(module, path => FtpConnectionInfo.ParseSettings(path, null), configSettings.FtpConnectionsFilePath,
                            type.Key, type.Value)) valid = false;
                        break;
                    case "AmazonS3":
                        if (!SetConfigSettings(module, path => AmazonS3BucketInfo.ParseSettings(path, null), configSettings.AmazonS3BucketsFilePath,
                            type.Key, type.Value)) valid = false;
                        break;
                    case "AzureBlob":
                        if (!SetConfigSettings(module, path => AzureBlobStorageInfo.ParseSettings(path, null), configSettings.AzureBlobStorageFilePath,
                            type.Key, type.Value)) valid = false;
                        break;
                    case "ActiveDirectory":
                        if (!SetConfigSettings(module, path => ActiveDirectoryInfo.ParseSettings(path, null), configSettings.ActiveDirectoriesFilePath,
                            type.Key, type.Value)) valid = false;
                        break;
                    case "Http":
                        if (!SetConfigSettings(module, path => HttpSessionInfo.ParseSettings(path, null), configSettings.HttpSessionsFilePath,
                            type.Key, type.Value)) valid = false;
                        break;
                }
            }
            // True only if every required name of every handled type was found and, where parsed,
            // parsed cleanly.
            return valid;
        }

        public bool Invalid => _info.invalid;
    }
}
