/*
 * Inspects a .NET module type by reflection and records what the host needs to use it: its names
 * from ModuleNameAttribute, its configurable properties grouped by config type, and its methods
 * that carry ProcedureAttribute. The constructor fills an Integration.ModuleInfo (_info) and marks
 * it invalid instead of throwing when attributes are missing or malformed, so callers must check
 * Invalid. CreateInstance later builds new objects of the same type, and SetAllRequiredConfigs
 * fills their config properties from the settings sources. It finds those properties through the
 * configProps map the constructor built. Each DotNetProcedureInfo receives this object, and the
 * procedures' _info values are copied into _info.procedures.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using AppModel = PrilaNex.AppModel;
using Integration = PrilaNex.Integration;
using Newtonsoft.Json;
using PrilaNex.net;

namespace PrilaNex.Plugins
{
    public class DotNetModuleInfo
    {
        /// <summary>
        /// Takes an existing instance so it can read its type and hand it the logger and paths. All
        /// metadata comes from the type, not from the instance's state.
        /// </summary>
        public DotNetModuleInfo(AppModel.IDotNetModule impl, string configDirectoryPath, string contentRootPath)
        {
            _info = new Integration.ModuleInfo();
            // implType is set first because the logger is created per type and every later
            // reflection lookup goes through it.
            this.implType = impl.GetType();
            logger = Logger.CreateLogger(implType);
            // Sends the module's exception reports to this type's logger; CreateInstance repeats
            // the same wiring for each new object.
            impl.Log = logger.LogException;
            // The paths reach only modules that implement the extended interfaces; a plain
            // IDotNetModule gets neither path.
            AppModel.IDotNetModule2 impl2 = impl as AppModel.IDotNetModule2;
            if (impl2 != null)
                impl2.ConfigDirectoryPath = configDirectoryPath;
            AppModel.IDotNetModule3 impl3 = impl as AppModel.IDotNetModule3;
            if (impl3 != null)
                impl3.ContentRootPath = contentRootPath;

            var module = ReflectionUtils.Attribute<AppModel.ModuleNameAttribute>(implType, true);
            if (module != null)
            {
                this._info.name = module.ShortName;
                this._info.display_name = module.DisplayName;
                // Name and DisplayName read back from _info, so these checks see the values just
                // copied from the attribute. Both checks run, so two empty values produce two log
                // lines.
                if (string.IsNullOrEmpty(this.Name))
                {
                    logger.LogMessage(AppModel.LogSeverity.error, $"The ModuleName attribute on {this.implType} must have a non-empty Name");
                    this._info.invalid = true;
                }
                if (string.IsNullOrEmpty(this.DisplayName))
                {
                    logger.LogMessage(AppModel.LogSeverity.error, $"The ModuleName attribute on {this.implType} must have a non-empty DisplayName");
                    this._info.invalid = true;
                }
            }
            else
            {
                // Without the attribute the names stay unset and the module is marked invalid, but
                // the property and method scans below still run.
                logger.LogMessage(AppModel.LogSeverity.error, $"Type {this.implType} must have a ModuleName attribute");
                this._info.invalid = true;
            }

            // Both the outer map, keyed by config type, and the inner maps, keyed by config name,
            // ignore case, so "database" and "Database" land in the same group.
            this.configProps = new Dictionary<string, Dictionary<string, PropertyInfo>>(StringComparer.InvariantCultureIgnoreCase);
            // Files one property under its config type and name, or logs the problem and marks the
            // module invalid; properties without ConfigNameAttribute are ignored.
            void processProperty(PropertyInfo prop)
            {
                AppModel.ConfigNameAttribute configName = ReflectionUtils.Attribute<AppModel.ConfigNameAttribute>(prop, true);
                if (configName != null)
                {
                    string name = configName.ConfigName;
                    // A property is accepted only if it has both a getter and a setter and a
                    // non-empty config name.
                    if (prop.CanRead && prop.CanWrite && !string.IsNullOrEmpty(name))
                    {
                        // The config type follows from the property's declared type, and only a
                        // string property takes it from the attribute's ConfigType. For example, a
                        // DbConnectionConfig property becomes "Database" whatever the attribute
                        // says, while a string property with ConfigType "SharedFolder" is filed
                        // under "SharedFolder".
                        string configType = "";
                        if (prop.PropertyType == typeof(AppModel.DbConnectionConfig)) configType = "Database";
                        else if (prop.PropertyType == typeof(AppModel.FtpConnectionInfo)) configType = "Ftp";
                        else if (prop.PropertyType == typeof(AppModel.AmazonS3BucketInfo)) configType = "AmazonS3";
                        else if (prop.PropertyType == typeof(AppModel.AzureBlobStorageInfo)) configType = "AzureBlob";
                        else if (prop.PropertyType == typeof(AppModel.ActiveDirectoryInfo)) configType = "ActiveDirectory";
                        else if (prop.PropertyType == typeof(AppModel.HttpSessionInfo)) configType = "Http";
                        else if (prop.PropertyType == typeof(string)) configType = configName.ConfigType;
                        // An empty type here means either a property type that is not recognized
                        // or a string property with no ConfigType, and both get the same message.
                        if (!string.IsNullOrEmpty(configType))
                        {
                            if (!this.configProps.TryGetValue(configType, out var props))
                                this.configProps[configType] = props = new Dictionary<string, PropertyInfo>(StringComparer.InvariantCultureIgnoreCase);
                            // A second property with the same name, ignoring case, under the same
                            // type replaces the first without any message.
                            props[name] = prop;
                        }
                        else
                        {
                            logger.LogMessage(AppModel.LogSeverity.error, $"The ConfigName attribute on {prop.DeclaringType.Name}.{prop.Name} must set ConfigType");
                            this._info.invalid = true;
                        }
                    }
                    else
                    {
                        // Only one problem is reported: when the name is empty, a missing getter
                        // or setter on the same property is not mentioned.
                        if (string.IsNullOrEmpty(name))
                            logger.LogMessage(AppModel.LogSeverity.error, $"The ConfigName attribute on {prop.DeclaringType}.{prop.Name} must have a non-empty ConfigName");
                        else
                            logger.LogMessage(AppModel.LogSeverity.error, $"Property {prop.DeclaringType}.{prop.Name} must have a public getter and setter");
                        this._info.invalid = true;
                    }
                }
            }
            // GetProperties with no arguments returns the public properties, both instance and
            // static, including inherited ones.
            foreach (PropertyInfo prop in this.implType.GetProperties())
                processProperty(prop);

            // Procedures come from public methods, including inherited ones, that carry
            // ProcedureAttribute, and each DotNetProcedureInfo gets this object as its owner.
            this.Procedures = new List<DotNetProcedureInfo>();
            foreach (MethodInfo method in this.implType.GetMethods())
            {
                AppModel.ProcedureAttribute procedure = ReflectionUtils.Attribute<AppModel.ProcedureAttribute>(method, true);
                if (procedure != null)
                    this.Procedures.Add(new DotNetProcedureInfo(this, method, procedure));
            }
            // This runs after the method scan because the array is a snapshot, so procedures added
            // to the list later do not appear in _info.procedures.
            _info.procedures = this.Procedures.Select(p => p._info).ToArray();
        }

        /// <summary>
        /// The module's concrete type; reflection, CreateInstance and GetEmbeddedResource all
        /// resolve through it.
        /// </summary>
        private Type implType;

        /// <summary>
        /// _info is left out of JSON serialization, and the public Name, DisplayName and Invalid
        /// properties expose its parts instead.
        /// </summary>
        [JsonIgnore]
        internal Integration.ModuleInfo _info;
        /// <summary>
        /// Created once per module type and shared by every object from CreateInstance. The
        /// config-loading methods log through the static Logger.LogMessage instead.
        /// </summary>
        internal PrilaNex.net.ILogger logger;

        /// <summary>
        /// Creates a new object of the module type through its public parameterless constructor and
        /// wires the logger and paths just as the constructor did. Activator.CreateInstance throws
        /// if the type has no such constructor.
        /// </summary>
        public AppModel.IDotNetModule CreateInstance(string configDirectoryPath, string contentRootPath)
        {
            var impl = (AppModel.IDotNetModule)Activator.CreateInstance(this.implType);
            impl.Log = logger.LogException;
            var impl2 = impl as AppModel.IDotNetModule2;
            if (impl2 != null)
                impl2.ConfigDirectoryPath = configDirectoryPath;
            var impl3 = impl as AppModel.IDotNetModule3;
            if (impl3 != null)
                impl3.ContentRootPath = contentRootPath;
            return impl;
        }

        public string Name => this._info.name;
        public string DisplayName => this._info.display_name;
        /// <summary>
        /// Manifest resource names use dots, so a path such as "scripts/app.js" is looked up as
        /// "scripts.app.js". The result must match a full resource name, and null is returned when
        /// none does.
        /// </summary>
        public Stream GetEmbeddedResource(string filePath) => this.implType.Assembly.GetManifestResourceStream(filePath.Replace('/', '.'));

        //each key is a config type like "Database", "Ftp", etc. mapped to a hash of config names for that type (ignoring case)
        private Dictionary<string, Dictionary<string, PropertyInfo>> configProps;

        /// <summary>
        /// Returns copies of the registered names for each config type, using new case-insensitive
        /// sets, so callers can change the result without touching configProps.
        /// </summary>
        public Dictionary<string, HashSet<string>> GetConfigNames()
        {
            return configProps.ToDictionary(p => p.Key, p => new HashSet<string>(p.Value.Keys, StringComparer.InvariantCultureIgnoreCase), StringComparer.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Finds the property by type and then by name, both ignoring case, and sets it on the
        /// given module. An unknown type or name throws KeyNotFoundException, and a value the
        /// property type cannot accept makes SetValue throw.
        /// </summary>
        public void SetConfig(object module, string type, string name, object value)
        {
            configProps[type][name].SetValue(module, value);
        }

        /// <summary>
        /// Parses one settings file into a map from name to setting and assigns each requested name
        /// that parsed without errors. Each missing or failed name is logged and makes the result
        /// false, but the remaining names are still assigned, so a partial configuration can be
        /// applied.
        /// </summary>
        bool SetConfigSettings<T>(object module, Func<string, Dictionary<string, T>> parser, string configFilePath, string configType, HashSet<string> names) where T : AppModel.IConfigSetting
        {
            bool ok = true;
            var values = parser(configFilePath);
            foreach (string name in names)
            {
                // Whether this lookup ignores case depends on the dictionary the parser returns.
                if (values.TryGetValue(name, out var value))
                {
                    // A setting whose ErrorsEncounteredInParsing text is non-empty is not
                    // assigned, so the property keeps its current value.
                    if (string.IsNullOrEmpty(value.ErrorsEncounteredInParsing))
                        SetConfig(module, configType, name, value);
                    else
                    {
                        ok = false;
                        Logger.LogMessage(AppModel.LogSeverity.error, $"Error encountered in parsing value for key {name} from {configFilePath}");
                    }
                }
                else
                {
                    ok = false;
                    Logger.LogMessage(AppModel.LogSeverity.error, $"Key {name} was not found in {configFilePath}");
                }
            }
            return ok;
        }

        /// <summary>
        /// Fills every registered config property of the module from the source for its config
        /// type, one type at a time. It returns false if any name could not be resolved, but only
        /// after trying them all. Config types that no case below handles are skipped without a
        /// message.
        /// </summary>
        public bool SetAllRequiredConfigs(object module, PrilaNex.Integration.ProcConfigSettings configSettings)
        {
            bool ok = true;
            foreach (var kv in GetConfigNames())
            {
                switch (kv.Key)
                {
                    case "Database":
                        {
                            // A working copy of the requested names: each name found in the file
                            // is removed, so whatever remains at the end is reported as missing.
                            var names = new HashSet<string>(kv.Value, StringComparer.InvariantCultureIgnoreCase);
                            // Only the direct "add" children of the file's root element are read,
                            // so entries nested deeper are not seen.
                            var doc = XElement.Load(configSettings.NamedDbConnectionsFilePath);
                            foreach (XElement item in doc.Elements("add"))
                            {
                                string name = item.Attribute("name").Value;
                                // Remove returns true only for a requested name not yet seen, so
                                // if a name appears twice in the file, the first entry wins and
                                // the later one is ignored.
                                if (names.Remove(name))
                                {
                                    string connectionString = item.Attribute("connectionString").Value;
                                    if (!string.IsNullOrEmpty(connectionString))
                                    {
                                        // providerName is optional and becomes null when the
                                        // attribute is absent.
                                        var providerName = item.Attribute("providerName")?.Value;
                                        // The name "PrilaNex" (any case) receives the application's
                                        // own connection string, not the one in the file. It is
                                        // passed as a string rather than a DbConnectionConfig.
                                        if (AppModel.StringUtils.EqualsI(name, "PrilaNex"))
                                            SetConfig(module, kv.Key, name, configSettings.PrilaNexDbConnectionString);
                                        else
                                            SetConfig(module, kv.Key, name, new AppModel.DbConnectionConfig(providerName, connectionString));
                                    }
                                }
                            }
                            // For example, requesting Main and Reports when the file lists only
                            // Main leaves Reports in the set, so ok becomes false and "Keys
                            // Reports were not found in" plus the file path is logged.
                            if (names.Count > 0)
                            {
                                ok = false;
                                Logger.LogMessage(AppModel.LogSeverity.error, "Keys " + string.Join(", ", names) + " were not found in " + configSettings.NamedDbConnectionsFilePath);
                            }
                        }
                        break;
                    // Shared folder names are resolved from AppModel.StaticFolder.Folders rather
                    // than from a path in configSettings, and the property receives the folder
                    // string.
                    case "SharedFolder":
                        foreach (string name in kv.Value)
                        {
                            if (AppModel.StaticFolder.Folders.TryGetValue(name, out string value))
                                SetConfig(module, kv.Key, name, value);
                            else
                            {
                                ok = false;
                                Logger.LogMessage(AppModel.LogSeverity.error, $"Key {name} were not found in staticFolders.config");
                            }
                        }
                        break;
                    // The remaining types share one path: SetConfigSettings parses the file named
                    // for that type and assigns each requested setting, and ok stays false once
                    // any type fails.
                    case "Ftp":
                        if (!SetConfigSettings(module, path => AppModel.FtpConnectionInfo.ParseSettings(path), configSettings.FtpConnectionsFilePath, kv.Key, kv.Value))
                            ok = false;
                        break;
                    case "AmazonS3":
                        if (!SetConfigSettings(module, path => AppModel.AmazonS3BucketInfo.ParseSettings(path), configSettings.AmazonS3BucketsFilePath, kv.Key, kv.Value))
                            ok = false;
                        break;
                    case "AzureBlob":
                        if (!SetConfigSettings(module, path => AppModel.AzureBlobStorageInfo.ParseSettings(path), configSettings.AzureBlobStorageFilePath, kv.Key, kv.Value))
                            ok = false;
                        break;
                    case "ActiveDirectory":
                        if (!SetConfigSettings(module, path => AppModel.ActiveDirectoryInfo.ParseSettings(path), configSettings.ActiveDirectoriesFilePath, kv.Key, kv.Value))
                            ok = false;
                        break;
                    case "Http":
                        if (!SetConfigSettings(module, path => AppModel.HttpSessionInfo.ParseSettings(path), configSettings.HttpSessionsFilePath, kv.Key, kv.Value))
                            ok = false;
                        break;
                }
            }
            return ok;
        }

        /// <summary>
        /// Filled only in the constructor. The list itself can still be changed, but
        /// _info.procedures is a separate array and does not follow such changes.
        /// </summary>
        public List<DotNetProcedureInfo> Procedures { get; }

        /// <summary>
        /// True when the constructor found a missing or malformed attribute or config property. The
        /// object is still fully built in that case, so callers must check this flag before using
        /// it.
        /// </summary>
        public bool Invalid => _info.invalid;
    }
}
