/*
 * Generates and opens the add-in's configuration. A fixed main PrilaNex.config is rewritten on
 * each load, and it links in one external section file per connection kind through configSource.
 * CreateAddinConfigFile first makes sure each section file exists, then declares and links the
 * ones it finds in the folder. Settings.xml can rename the connection strings file. The save and
 * delete helpers each start from LoadAddinConfiguration, so every edit runs against a freshly
 * rebuilt main file, and Configuration.Save writes the changed section back to its linked file.
 */
using PrilaNex.AppModel;
using System;
using System.Configuration;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// Builds and reads the add-in's configuration, which is split into one main PrilaNex.config plus
    /// one external file per connection kind, linked in through configSource.
    /// </summary>
    public static class ConfigHelper
    {
        /// <summary>
        /// Reads the ConnectionsFileName element of Settings.xml. A missing file, unreadable XML or
        /// a missing element all give "connections". An element that is present but empty gives an
        /// empty name, which CreateAddinConfigFile then never links in.
        /// </summary>
        private static string GetConnectionsFileName(string directory)
        {
            try
            {
                string settings = Path.Combine(directory, "Settings.xml");
                XElement e = XElement.Load(settings);
                return e.Element("ConnectionsFileName")?.Value ?? "connections";
            }
            catch
            {
                return "connections";
            }
        }

        /// <summary>
        /// Regenerates PrilaNex.config from scratch on every call, so hand edits to that file are
        /// lost. The external section files are created only when absent and are never overwritten,
        /// which keeps saved connections.
        /// </summary>
        private static string CreateAddinConfigFile(string directory)
        {
            ConfigXmlDocument cliConfig = new ConfigXmlDocument();
            cliConfig.AppendChild(cliConfig.CreateXmlDeclaration("1.0", "utf-8", null));
            XmlElement root = cliConfig.CreateElement("configuration");
            cliConfig.AppendChild(root);
            // configSections is appended first because .NET requires it to be the first child of
            // configuration when a file declares custom sections.
            XmlElement configSections = cliConfig.CreateElement("configSections");
            root.AppendChild(configSections);

            XmlElement configProtectedData = cliConfig.CreateElement("configProtectedData");
            root.AppendChild(configProtectedData);
            XmlElement providers = cliConfig.CreateElement("providers");
            configProtectedData.AppendChild(providers);
            // Declares an RSA protected-configuration provider under the name PrilaNexRsaProvider,
            // using a named key container at user level rather than machine level.
            XmlElement provider = cliConfig.CreateElement("add");
            provider.SetAttribute("keyContainerName", "NetFrameworkConfigurationKey");
            provider.SetAttribute("useMachineContainer", "false");
            provider.SetAttribute("description", "Uses RsaCryptoServiceProvider to encrypt and decrypt");
            provider.SetAttribute("name", "PrilaNexRsaProvider");
            provider.SetAttribute("type", "System.Configuration.RsaProtectedConfigurationProvider,System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
            providers.AppendChild(provider);

            // The same name is used twice: to create the connection strings file and to recognise
            // it in the directory scan below.
            string connectionFileName = GetConnectionsFileName(directory);

            string connectionAppSettings = Path.Combine(directory, connectionFileName + ".config");
            if (!File.Exists(connectionAppSettings))
            {
                // Each new section file gets only the bare root element, so it opens as an empty
                // section.
                new XElement("connectionStrings").Save(connectionAppSettings);
            }

            string httpSessionsAppSettings = Path.Combine(directory, "httpSessions.config");
            if (!File.Exists(httpSessionsAppSettings))
            {
                new XElement("httpSessions").Save(httpSessionsAppSettings);
            }

            string ftpConnectionsAppSettings = Path.Combine(directory, "ftpConnections.config");
            if (!File.Exists(ftpConnectionsAppSettings))
            {
                new XElement("ftpConnections").Save(ftpConnectionsAppSettings);
            }

            string amazonS3BucketsAppSettings = Path.Combine(directory, "amazonS3Buckets.config");
            if (!File.Exists(amazonS3BucketsAppSettings))
            {
                new XElement("amazonS3Buckets").Save(amazonS3BucketsAppSettings);
            }

            string azureBlobStorageAppSettings = Path.Combine(directory, "azureBlobStorage.config");
            if (!File.Exists(azureBlobStorageAppSettings))
            {
                new XElement("azureBlobStorage").Save(azureBlobStorageAppSettings);
            }

            string activeDirectoriesAppSettings = Path.Combine(directory, "activeDirectories.config");
            if (!File.Exists(activeDirectoriesAppSettings))
            {
                // A new activeDirectories file is seeded with a single entry keyed "default",
                // holding a semicolon-separated set of connection options.
                XElement activeDirectoriesRoot = new XElement("activeDirectories");
                XElement domain = new XElement("add");
                domain.SetAttributeValue("key", @"default");
                domain.SetAttributeValue("value", "ContextType=Domain;ContextOptions=Negotiate;ServerName=hostname.example.com;Container=DC=example,DC=com;Domain=example;UserName=user;Password=password");
                activeDirectoriesRoot.Add(domain);

                activeDirectoriesRoot.Save(activeDirectoriesAppSettings);
            }

            // Only files present in the directory are linked in. The files created above are
            // therefore always included, while other *.config files in the folder (PrilaNex.config
            // itself included) match no branch and are ignored.
            foreach (string settingsFile in Directory.GetFiles(directory, "*.config"))
            {
                string fileName = Path.GetFileName(settingsFile);
                // connectionStrings is a built-in .NET section, so it gets no section declaration,
                // only a configSource link. The empty-name check keeps a file literally named
                // ".config" from being linked.
                if (!string.IsNullOrEmpty(connectionFileName) && (fileName == connectionFileName + ".config"))
                {
                    XmlElement connectionAppSettings2 = cliConfig.CreateElement("connectionStrings");
                    connectionAppSettings2.SetAttribute("configSource", connectionFileName + ".config");
                    root.AppendChild(connectionAppSettings2);
                }
                else if (trySection("httpSessions", fileName)
                    || trySection("ftpConnections", fileName)
                    || trySection("amazonS3Buckets", fileName)
                    || trySection("azureBlobStorage", fileName))
                {
                    // ok
                }
                else if (trySection("activeDirectories", fileName))
                {
                    // ok
                }
            }
            string file= Path.Combine(directory, "PrilaNex.config");
            cliConfig.Save(file);
            return file;

            // Matches only the exact file name name + ".config". For example,
            // "ftpConnections.config" declares an AppSettingsSection named ftpConnections and adds
            // an <ftpConnections configSource="ftpConnections.config"/> element. It returns false
            // for any other file, so the caller can try the next name.
            bool trySection(string name, string fileName)
            {
                if (fileName != name + ".config")
                {
                    return false;
                }
                XmlElement section = cliConfig.CreateElement("section");
                section.SetAttribute("name", name);
                section.SetAttribute("type", "System.Configuration.AppSettingsSection, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");

                configSections.AppendChild(section);
                XmlElement httpSettings = cliConfig.CreateElement(name);
                httpSettings.SetAttribute("configSource", name + ".config");
                root.AppendChild(httpSettings);
                return true;
            }
        }

        /// <summary>
        /// Rewrites PrilaNex.config and then opens it, so each load and each save picks up section
        /// files added since the last call.
        /// </summary>
        public static System.Configuration.Configuration LoadAddinConfiguration(string directory)
        {
            string path = CreateAddinConfigFile(directory);
            // The path is mapped as an exe config file, so the sections linked through
            // configSource resolve relative to the directory of PrilaNex.config.
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = path }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Opens the given file as it is, without regenerating anything, unlike
        /// LoadAddinConfiguration.
        /// </summary>
        public static System.Configuration.Configuration LoadConfigurationFile(string file)
        {
            return ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = file }, ConfigurationUserLevel.None);
        }

        /// <summary>
        /// Resolves the connectionStrings configSource to a full path. A rooted source is returned
        /// unchanged. A relative one is combined with the main file's folder, so source
        /// "connections.config" next to dir\PrilaNex.config yields dir\connections.config. Any
        /// exception is logged, and the method returns null.
        /// </summary>
        public static string GetConnectionStringsPath(System.Configuration.Configuration configuration)
        {
            try
            {
                string source = configuration.ConnectionStrings.SectionInformation.ConfigSource;
                if (Path.IsPathRooted(source))
                {
                    return source;
                }
                else
                {
                    return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configuration.FilePath), source));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, "Failed to load connectionStrings section");
                return null;
            }
        }

        public static void SaveDbConnection(string directory, string name, string provider, string connection)
        {
            System.Configuration.Configuration configuration = ConfigHelper.LoadAddinConfiguration(directory);
            // The provider is stored as null when it is empty or matches the SQL Server invariant
            // name ignoring case, so SQL Server entries carry no providerName.
            ConnectionStringSettings settings = new ConnectionStringSettings(name, connection,
                string.IsNullOrEmpty(provider) || provider.EqualsI(DatabaseConnectorInfo.SqlServer.Invariant) ? null : provider);
            var connectionStrings = configuration.ConnectionStrings.ConnectionStrings;
            var current = connectionStrings[name];
            if (current == null)
            {
                connectionStrings.Add(settings);
            }
            else
            {
                // An existing entry with the same name is replaced at its own index, which keeps
                // its position in the file instead of moving it to the end.
                connectionStrings[connectionStrings.IndexOf(current)] = settings;
            }
            configuration.Save();
        }

        public static void DeleteDbConnection(string directory, string name)
        {
            System.Configuration.Configuration configuration = ConfigHelper.LoadAddinConfiguration(directory);
            configuration.ConnectionStrings.ConnectionStrings.Remove(name);
            configuration.Save();
        }

        /// <summary>
        /// Adds the name as a key with an empty value. If the httpSessions section cannot be read
        /// as an AppSettingsSection, nothing is added, but the configuration is still saved.
        /// </summary>
        public static void SaveHttpSession(string directory, string name)
        {
            System.Configuration.Configuration configuration = ConfigHelper.LoadAddinConfiguration(directory);
            AppSettingsSection section = configuration.GetSection("httpSessions") as AppSettingsSection;
            if (section != null)
            {
                section.Settings.Add(name, "");
            }
            configuration.Save();
        }
    }
}
