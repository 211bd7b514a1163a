/*
 * Builds and opens a merged System.Configuration file for a directory of add-in settings.
 * CreateAddinConfigFile first makes sure each known section file exists. It then writes
 * PrilaNex.config, which declares a section for each matching .config file found and points it at
 * that file through configSource. LoadAddinConfiguration opens that generated file as a mapped exe
 * configuration. The save and delete methods regenerate and reopen the configuration before
 * editing one section and saving, so each edit lands in that section's own file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.IO;
using System.Windows;
using System.Xml;
using System.Xml.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
	/// <summary>
	/// Contains helper methods for working with configuration files.
	/// </summary>
	public static class ConfigHelper
	{
		/// <summary>
		/// Reads the base name of the connection strings file from the ConnectionsFileName element
		/// of Settings.xml in the directory. A missing element gives "connections", and a missing
		/// or unreadable Settings.xml also falls back to "connections" through the catch.
		/// </summary>
		private static string GetConnectionsFileName(string directory)
		{
			try
			{
				return XElement.Load(Path.Combine(directory, "Settings.xml")).Element("ConnectionsFileName")?.Value ?? "connections";
			}
			catch
			{
				return "connections";
			}
		}

		/// <summary>
		/// Writes PrilaNex.config in the directory, linking each known .config file through
		/// configSource so System.Configuration can load them as one configuration. Empty section
		/// files are created first so every section has a backing file.
		/// </summary>
		private static string CreateAddinConfigFile(string directory)
		{
			// configSections is appended as the first child of configuration, which
			// System.Configuration requires once declarations are present; AddAppSettings fills it
			// in later.
			XmlDocument doc = new ConfigXmlDocument();
			doc.AppendChild(doc.CreateXmlDeclaration("1.0", "utf-8", null));
			XmlElement root;
			doc.AppendChild(root = doc.CreateElement("configuration"));
			XmlElement configSections = doc.CreateElement("configSections");
			root.AppendChild(configSections);

			// Registers an RSA protected-configuration provider named PrilaNexRsaProvider that
			// uses the user-level key container, so sections can be encrypted under that provider
			// name.
			XmlElement protectedData = doc.CreateElement("configProtectedData");
			root.AppendChild(protectedData);

			XmlElement providers = doc.CreateElement("providers");
			protectedData.AppendChild(providers);

			XmlElement provider = doc.CreateElement("add");
			provider.SetAttribute("keyContainerName", "NetFrameworkConfigurationKey");
			provider.SetAttribute("useMachineContainer", "false");
			provider.SetAttribute("description", "Uses RsaCryptoServiceProvider to encrypt and decrypt");
			provider.SetAttribute("name", "PrilaNexRsaProvider");
			provider.SetAttribute("type", "System.Configuration.RsaProtectedConfigurationProvider,System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			providers.AppendChild(provider);

			// The name from Settings.xml is used for both the file and the configSource link, e.g.
			// a value of "db" gives db.config in both places.
			string connections = GetConnectionsFileName(directory);
			string connectionsPath = Path.Combine(directory, connections + ".config");
			// Each missing section file is created with just its empty root element, so every
			// configSource link points at an existing file; files that already exist are left
			// untouched.
			if (!File.Exists(connectionsPath))
				new XElement("connectionStrings").Save(connectionsPath);

			string sessionsPath = Path.Combine(directory, "httpSessions.config");
			if (!File.Exists(sessionsPath))
				new XElement("httpSessions").Save(sessionsPath);

			string ftpPath = Path.Combine(directory, "ftpConnections.config");
			if (!File.Exists(ftpPath))
				new XElement("ftpConnections").Save(ftpPath);

			string s3BucketsPath = Path.Combine(directory, "amazonS3Buckets.config");
			if (!File.Exists(s3BucketsPath))
				new XElement("amazonS3Buckets").Save(s3BucketsPath);

			string azureStoragePath = Path.Combine(directory, "azureBlobStorage.config");
			if (!File.Exists(azureStoragePath))
				new XElement("azureBlobStorage").Save(azureStoragePath);

			// Unlike the other section files, a new activeDirectories.config gets one add entry
			// keyed "default" with a sample connection value.
			string adPath = Path.Combine(directory, "activeDirectories.config");
			if (!File.Exists(adPath))
			{
				XElement activeDirs = new XElement("activeDirectories");
				XElement defaultAD = new XElement("add");
				defaultAD.SetAttributeValue("key", "default");
				defaultAD.SetAttributeValue("value", "ContextType=Domain;ContextOptions=Negotiate;ServerName=hostname.example.com;Container=DC=example,DC=com;Domain=example;UserName=user;Password=password");
				activeDirs.Add(defaultAD);
				activeDirs.Save(adPath);
			}

			// Each .config file in the directory is checked, so only section files that exist get
			// linked. A file matching none of the known names is skipped, including a
			// PrilaNex.config left by an earlier call.
			foreach (string file in Directory.GetFiles(directory, "*.config"))
			{
				string fileName = Path.GetFileName(file);
				// connectionStrings is a built-in section, so it needs only the configSource link
				// and no declaration. The other names go through AddAppSettings, and the chain
				// stops at the first name that matches.
				if (!string.IsNullOrEmpty(connections) && fileName == connections + ".config")
				{
					XmlElement connectionStrings = doc.CreateElement("connectionStrings");
					connectionStrings.SetAttribute("configSource", connections + ".config");
					root.AppendChild(connectionStrings);
				}
				else if (!AddAppSettings("httpSessions", ref doc, ref configSections, ref root, fileName))
					if (!AddAppSettings("ftpConnections", ref doc, ref configSections, ref root, fileName))
						if (!AddAppSettings("amazonS3Buckets", ref doc, ref configSections, ref root, fileName))
							if (!AddAppSettings("azureBlobStorage", ref doc, ref configSections, ref root, fileName))
								AddAppSettings("activeDirectories", ref doc, ref configSections, ref root, fileName);
			}

			// Overwrites any existing PrilaNex.config on each call and returns its full path for
			// the file map.
			string fullPath = Path.Combine(directory, "PrilaNex.config");
			doc.Save(fullPath);
			return fullPath;
		}

		/// <summary>
		/// Regenerates PrilaNex.config on every call, so section files added to the directory since
		/// the last call are picked up, then opens it with no per-user levels.
		/// </summary>
		public static Configuration LoadAddinConfiguration(string directory)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();
			map.ExeConfigFilename = CreateAddinConfigFile(directory);
			return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
		}

		/// <summary>
		/// Opens the given config file path directly, with no generation step.
		/// </summary>
		public static Configuration LoadConfigurationFile(string file)
		{
			ExeConfigurationFileMap map = new ExeConfigurationFileMap();
			map.ExeConfigFilename = file;
			return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
		}

		/// <summary>
		/// Returns the connectionStrings configSource as an absolute path. A rooted value is
		/// returned as is; a relative one is resolved against the config file's folder, e.g.
		/// connections.config beside C:\cfg\PrilaNex.config gives C:\cfg\connections.config. Any
		/// exception is logged and null is returned.
		/// </summary>
		public static string GetConnectionStringsPath(Configuration configuration)
		{
			try
			{
				string path = configuration.ConnectionStrings.SectionInformation.ConfigSource;
				if (Path.IsPathRooted(path))
					return path;
				return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(configuration.FilePath), path));
			}
			catch (Exception e)
			{
				Logger.LogException(LogSeverity.Error, e, "Failed to load connectionStrings section");
				return null;
			}
		}

		/// <summary>
		/// Adds or replaces the named connection string: an existing entry is overwritten at its
		/// own index, otherwise the new one is appended. The provider is stored as null when it is
		/// empty or equal, through EqualsI, to the SQL Server connector's invariant name.
		/// </summary>
		public static void SaveDbConnection(string directory, string name, string provider, string connection)
		{
			Configuration config = LoadAddinConfiguration(directory);
			ConnectionStringSettings setting = new ConnectionStringSettings(name, connection, string.IsNullOrEmpty(provider) || provider.EqualsI(DatabaseConnectorInfo.SqlServer.Invariant) ? null : provider);
			var allSettings = config.ConnectionStrings.ConnectionStrings;
			var currentSetting = allSettings[name];
			if (currentSetting == null)
				allSettings.Add(setting);
			else
				allSettings[allSettings.IndexOf(currentSetting)] = setting;
			config.Save();
		}

		public static void DeleteDbConnection(string directory, string name)
		{
			// Regenerates and opens the configuration, then removes the named connection string
			// and saves it back to the connections file.
			Configuration config = LoadAddinConfiguration(directory);
			config.ConnectionStrings.ConnectionStrings.Remove(name);
			config.Save();
		}

		public static void SaveHttpSession(string directory, string name)
		{
			// Adds the name with an empty value only when httpSessions resolves to an
			// AppSettingsSection; otherwise the save still runs with nothing changed.
			Configuration config = LoadAddinConfiguration(directory);
			if (config.GetSection("httpSessions") is AppSettingsSection appSettings)
				appSettings.Settings.Add(name, "");
			config.Save();
		}

		/// <summary>
		/// Declares and links one appSettings-style section when fileName is exactly name plus
		/// ".config", e.g. "ftpConnections" matches only ftpConnections.config. The comparison is
		/// case-sensitive. It returns false otherwise so the caller tries the next name.
		/// </summary>
		private static bool AddAppSettings(string name, ref XmlDocument doc, ref XmlElement configSections, ref XmlElement root, string fileName)
		{
			if (fileName != name + ".config")
				return false;

			XmlElement declaration = doc.CreateElement("section");
			declaration.SetAttribute("name", name);
			declaration.SetAttribute("type", "System.Configuration.AppSettingsSection, System.Configuration, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");
			configSections.AppendChild(declaration);

			XmlElement section = doc.CreateElement(name);
			section.SetAttribute("configSource", name + ".config");
			root.AppendChild(section);
			return true;
		}
	}
}
