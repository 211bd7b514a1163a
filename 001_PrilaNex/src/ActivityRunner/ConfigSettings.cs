// The runner's settings, read from ActivityRunner.exe.config, for the runner (Program.cs,
// ActivityRunnerService.cs, ActivityRunner.cs, DbBackupRestoreAgent.cs) and 005 and 009 Program.cs;
// the shared part, ProcConfigSettings, is filled the way 012 src/Web/DevStartup.cs fills it for the
// web server.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.Common;
using System.IO;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;

namespace PrilaNex.ActivityRunner
{
    public class ConfigSettings : ProcConfigSettings
    {
        public ConfigSettings(Configuration configuration)
        {
            var appSettings = configuration.AppSettings.Settings;
            string setting(string key) => appSettings[key]?.Value;
            List<string> list(string key) => (setting(key) ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).Where(s => s != "").ToList();

            Id = setting("Id");
            Url = setting("Url");
            ServesUI = bool.Parse(setting("ServesUI") ?? "false");
            Threads = int.Parse(setting("Threads") ?? System.Environment.ProcessorCount.ToString());
            // The summed MemoryCost of the runs running at once stays within this; 0 sets no limit.
            MemoryCapacity = double.Parse(setting("MemoryCapacity") ?? "0", System.Globalization.CultureInfo.InvariantCulture);
            // Windows in which no run is picked up, written "22:00-06:00; 12:00-13:00".
            SleepTimes = list("SleepTimes").Select(w => w.Split('-')).Select(p => (TimeSpan.Parse(p[0].Trim()), TimeSpan.Parse(p[1].Trim()))).ToList();
            AllowedUserId = string.IsNullOrEmpty(setting("AllowedUserId")) ? (long?)null : long.Parse(setting("AllowedUserId"));
            DelayUserIds = list("DelayUserIds").Select(long.Parse).ToList();
            AllowedSchemas = list("AllowedSchemas");
            DisallowedSchemas = list("DisallowedSchemas");
            DatabaseTimeout = int.Parse(setting("defaultDatabaseTimeout") ?? "90");
            ServiceName = setting("ServiceName") ?? "PrilaNexActivityRunner";

            ConfigDirectoryPath = Path.GetDirectoryName(configuration.FilePath);
            ContentRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
            NamedDbConnectionsFilePath = configuration.ConnectionStrings.ElementInformation.Source ?? configuration.FilePath;
            var cs = configuration.ConnectionStrings.ConnectionStrings["PrilaNex"];
            PrilaNexDbConnectionString = new DbConnectionConfig(cs.ProviderName, cs.ConnectionString);
            // Restores go through the server's master database, on the same server and login.
            MasterDbConnectionString = PrilaNexDbConnectionString;
            var builder = new DbConnectionStringBuilder { ConnectionString = cs.ConnectionString };
            PrilaNexDbName = (builder.TryGetValue("Database", out var db) ? db : builder.TryGetValue("Initial Catalog", out db) ? db : null) as string;

            StaticFolder.LoadFoldersFromConfig(ConfigParsingHelpers.GetConfigPath(configuration, "staticFolders"));
            ActiveDirectoriesFilePath = ConfigParsingHelpers.GetConfigPath(configuration, "activeDirectories");
            HttpSessionsFilePath = ConfigParsingHelpers.GetConfigPath(configuration, "httpSessions");
            FtpConnectionsFilePath = ConfigParsingHelpers.GetConfigPath(configuration, "ftpConnections");
            AmazonS3BucketsFilePath = ConfigParsingHelpers.GetConfigPath(configuration, "amazonS3Buckets");
            AmazonS3BucketInfo.ParseSettings(AmazonS3BucketsFilePath, s => Logger.LogMessage(LogSeverity.Warning, s)).TryGetValue("PrilaNex", out var awsInfo);
            AzureBlobStorageFilePath = ConfigParsingHelpers.GetConfigPath(configuration, "azureBlobStorage");
            AzureBlobStorageInfo.ParseSettings(AzureBlobStorageFilePath, s => Logger.LogMessage(LogSeverity.Warning, s)).TryGetValue("PrilaNex", out var azureInfo);
            BlobStorageProvidersConfig.AmazonS3 = awsInfo;
            BlobStorageProvidersConfig.AzureBlob = azureInfo;
            if (StaticFolder.Folders.TryGetValue("PrilaNex.FileStorage", out var storageFolder))
                BlobStorageProvidersConfig.FileSystem = storageFolder;

            TrustedHosts = ConfigHelpers.ReadTrustedHosts(ConfigDirectoryPath) ?? new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
            SendEmailConfig = new SendEmailConfig(Path.Combine(ConfigDirectoryPath, "smtp.config"), TrustedHosts, configuration);
            // Each key of the emailConnections file names a mailbox; the value is its settings string.
            EmailConnections = EmailConnectionInfo.ParseSettings(ConfigParsingHelpers.GetConfigPath(configuration, "emailConnections"), s => Logger.LogMessage(LogSeverity.Warning, s));

            // The databaseMaintenance section (keys dbPrimaryBackupFolder, dbRestoreFolder, ...) is
            // for SQL Server backups and standby restores; without it nothing is backed up or restored.
            NameValueCollection maintenance = null;
            if (configuration.GetSection("databaseMaintenance") is AppSettingsSection maintenanceSection)
            {
                maintenance = new NameValueCollection();
                foreach (KeyValueConfigurationElement e in maintenanceSection.Settings)
                    maintenance[e.Key] = e.Value;
            }
            DatabaseMaintenance = DbBackupRestoreAgent.Settings.ParseSettings(maintenance);
        }

        /// <summary>This runner's id (a GUID) in the runner table.</summary>
        public string Id { get; }
        /// <summary>The address the runner's Web API listens on, and that the web server posts to.</summary>
        public string Url { get; }
        public bool ServesUI { get; }
        public int Threads { get; }
        public double MemoryCapacity { get; }
        public List<(TimeSpan start, TimeSpan end)> SleepTimes { get; }
        public long? AllowedUserId { get; }
        public List<long> DelayUserIds { get; }
        public List<string> AllowedSchemas { get; }
        public List<string> DisallowedSchemas { get; }
        public HashSet<string> TrustedHosts { get; }
        public Dictionary<string, EmailConnectionInfo> EmailConnections { get; }
        public SendEmailConfig SendEmailConfig { get; }
        public int DatabaseTimeout { get; }
        public DbBackupRestoreAgent.Settings DatabaseMaintenance { get; }
        public DbConnectionConfig MasterDbConnectionString { get; }
        public string PrilaNexDbName { get; }
        public string ServiceName { get; }
        /// <summary>Read from ../Web.config by Program.Main.</summary>
        public string Environment { get; set; }

        /// <summary>Raised once, when the database is first found (at start or after a restore).</summary>
        public event Action OnPrilaNexDbFound;

        private bool prilaNexDbFound;
        public bool PrilaNexDbFound
        {
            get => prilaNexDbFound;
            set
            {
                bool found = value && !prilaNexDbFound;
                prilaNexDbFound = value;
                if (found)
                    OnPrilaNexDbFound?.Invoke();
            }
        }
    }
}
