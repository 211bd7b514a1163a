using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// The context's connection, its settings, the schema (Init) and the licence.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>Where failures inside the context are logged; set once by each program.</summary>
        public static LogExceptionDelegate Log;

        readonly BlobStorageProvidersConfig blobStorageProvidersConfig;

        public DbContext(ScopedDbConnection dbConnection, BlobStorageProvidersConfig blobStorageProvidersConfig)
            : base(dbConnection)
        {
            this.blobStorageProvidersConfig = blobStorageProvidersConfig ?? new BlobStorageProvidersConfig();
        }

        /// <summary>
        /// The command timeout (seconds) of every query; 0 waits without limit, as long setup
        /// runs need.
        /// </summary>
        public static void SetDefaults(int databaseTimeout = 90)
        {
            SqlMapper.Settings.CommandTimeout = databaseTimeout;
        }

        public DbConnection Connection => DbConnection.Connection;

        public DbTransaction Transaction => DbConnection.Transaction;

        public void OpenConnection() => DbConnection.Open();

        /// <summary>Starts a transaction; disposing the handle ends it (uncommitted work is rolled back).</summary>
        public IDisposable BeginTransaction(bool readOnly = false)
        {
            var handle = DbConnection.BeginTransaction(IsolationLevel.ReadCommitted);
            if (readOnly && Dialect is PostgreSqlDialect)
                Connection.Execute("set transaction read only;", transaction: Transaction);
            return handle;
        }

        /// <summary>
        /// Pooled connections keep the isolation level a previous user set; this puts the session
        /// back to read committed.
        /// </summary>
        public void RestoreTransactionIsolationLevel()
        {
            var sql = Dialect is SqlServerDialect
                ? "set transaction isolation level read committed;"
                : "set session characteristics as transaction isolation level read committed;";
            Connection.Execute(sql, transaction: Transaction);
        }

        /// <summary>The user the context acts for (0: none), and that user's session.</summary>
        public long LoggedInUserId { get; private set; }
        public Guid LoggedInSessionId { get; private set; }

        public void SetLoggedInUserInfo(long userId, Guid sessionId)
        {
            LoggedInUserId = userId;
            LoggedInSessionId = sessionId;
        }

        #region configuration

        public string GetConfiguration(string key)
        {
            return Connection.QuerySingleOrDefault<string>(_QueryStore["GetConfigurationQuery"], new { key }, Transaction);
        }

        public async Task<string> GetConfigurationAsync(string key)
        {
            return await Connection.QuerySingleOrDefaultAsync<string>(_QueryStore["GetConfigurationQuery"], new { key }, Transaction).ConfigureAwait(false);
        }

        void SetConfiguration(string key, string value)
        {
            Connection.Execute(_QueryStore["SetConfigurationQuery"], new { key, value }, Transaction);
        }

        /// <summary>The environment the database belongs to (sk.Configuration key Environment).</summary>
        public string Environment => GetConfiguration("Environment");

        /// <summary>Where file contents are kept (sk.Configuration key FileStorageLocation; the database when unset).</summary>
        public FileStorageLocation FileStorageLocation
        {
            get
            {
                var value = GetConfiguration("FileStorageLocation");
                return string.IsNullOrEmpty(value) ? FileStorageLocation.Database : (FileStorageLocation)Enum.Parse(typeof(FileStorageLocation), value, true);
            }
        }

        /// <summary>The factory of the blob storage with this short name, or null when it is not configured.</summary>
        public IBlobStorageFactory GetBlobStorageFactory(string name)
        {
            switch (name)
            {
                case "s3":
                    return blobStorageProvidersConfig.AmazonS3 == null ? null : new AmazonS3BlobStorage(blobStorageProvidersConfig.AmazonS3);
                case "azureblob":
                    return blobStorageProvidersConfig.AzureBlob == null ? null : new AzureBlobStorage(blobStorageProvidersConfig.AzureBlob);
                case "fs":
                    return string.IsNullOrEmpty(blobStorageProvidersConfig.FileSystem) ? null : new FileSystemBlobStorage(blobStorageProvidersConfig.FileSystem);
                default:
                    return null;
            }
        }

        /// <summary>False, with the reason, when the storage the database names is not configured here.</summary>
        public bool ValidateFileStorageConfig(out string message)
        {
            FileStorageLocation location;
            try
            {
                location = FileStorageLocation;
            }
            catch (ArgumentException)
            {
                message = $"The value '{GetConfiguration("FileStorageLocation")}' for key 'FileStorageLocation' in sk.Configuration is not a known file storage location.";
                return false;
            }
            if (location != FileStorageLocation.Database && GetBlobStorageFactory(location.ToShortName()) == null)
            {
                message = $"The file storage location in the database is {location}, but no {location} storage is configured.";
                return false;
            }
            message = null;
            return true;
        }

        #endregion

        #region schema

        /// <summary>
        /// Brings the sk schema to this build's revision. An empty database is set up with any mode
        /// but None; a database at an older revision is upgraded when the mode allows upgrades
        /// (AllowedUpgrade, ForceUpgrade, ApplicationStartup); a newer one is taken back through its
        /// downgrade scripts only with AllowedDowngrade. ForceUpgrade runs the revisions again even
        /// when the database is current. With None the revisions must already match.
        /// The environment is recorded on first setup; after that it is only read.
        /// </summary>
        public void Init(Version version, ModuleInitMode mode = ModuleInitMode.None, string environment = null)
        {
            if (!(Dialect is PostgreSqlDialect))
                throw new DbContextException(DbErrorCode.NotSupported, $"The app database is set up on PostgreSQL only; this connection is {Dialect?.Name}.");
            DbConnection.Open();

            // The modes are switches the callers combine with |.
            bool force = (mode & ModuleInitMode.ForceUpgrade) == ModuleInitMode.ForceUpgrade;
            bool allowUpgrade = force || (mode & ModuleInitMode.AllowedUpgrade) != 0 || (mode & ModuleInitMode.ApplicationStartup) != 0;
            bool allowDowngrade = (mode & ModuleInitMode.AllowedDowngrade) != 0;

            int current = Connection.QuerySingle<bool>(_QueryStore["SchemaVersionsExistQuery"], null, Transaction)
                ? Connection.QuerySingle<int>(_QueryStore["GetSchemaRevisionQuery"], null, Transaction) : 0;
            int latest = AppSchema.Latest;

            if (current > latest)
            {
                if (!allowDowngrade)
                    throw new DbContextException(DbErrorCode.VersionMismatch, $"The database is at revision {current}, newer than revision {latest} of version {version}. Run with the downgrade switch to go back.");
                using (var own = Transaction == null ? BeginTransaction(false) : null)
                {
                    var scripts = Connection.Query<DowngradeScript>(_QueryStore["GetDowngradeScriptsQuery"], new { version = latest }, Transaction).ToList();
                    foreach (var script in scripts)
                        Connection.Execute(script.Script, null, Transaction);
                    Connection.Execute(DeleteDownloadScriptsQuery.Sql(Dialect, new Parameter<int>("version", Dialect)), new { version = latest }, Transaction);
                    Connection.Execute(_QueryStore["DeleteSchemaVersionsAboveQuery"], new { version = latest }, Transaction);
                    if (own != null) Transaction.Commit();
                }
                Log?.Invoke(LogSeverity.Information, null, $"Database taken back from revision {current} to {latest}");
                return;
            }

            if (current == latest && !force)
            {
                if (current > 0 && string.IsNullOrEmpty(Environment) && !string.IsNullOrEmpty(environment))
                    SetConfiguration("Environment", environment);
                return;
            }

            if (current > 0 && !allowUpgrade)
                throw new DbContextException(DbErrorCode.VersionMismatch, $"The database is at revision {current}; version {version} needs revision {latest}. Run with the upgrade switch.");
            if (current == 0 && mode == ModuleInitMode.None)
                throw new DbContextException(DbErrorCode.VersionMismatch, $"The database has no PrilaNex schema; version {version} needs revision {latest}. Run with the upgrade switch to create it.");

            Connection.Execute(AppSchema.Prerequisites, null, Transaction);
            (Connection as Npgsql.NpgsqlConnection)?.ReloadTypes();
            using (var own = Transaction == null ? BeginTransaction(false) : null)
            {
                for (int revision = force ? 1 : current + 1; revision <= latest; ++revision)
                {
                    Connection.Execute(AppSchema.Revisions[revision - 1], null, Transaction);
                    if (revision == 1)
                        Connection.Execute(InitRolesTableQuery.Sql(Dialect), null, Transaction);
                    if (AppSchema.Downgrades[revision - 1] != null)
                        Connection.Execute(_QueryStore["SetDowngradeScriptQuery"], new { version = revision, revision = 1, script = AppSchema.Downgrades[revision - 1] }, Transaction);
                    Connection.Execute(_QueryStore["SetSchemaVersionQuery"], new { version = revision, upgraded = DateTime.UtcNow.ToOADate() }, Transaction);
                }
                SetConfiguration("AppVersion", version?.ToString());
                // The id of this database's Task Scheduler folder (PrilaNex-<id>, made by DatabaseSetup): set once.
                if (string.IsNullOrEmpty(GetConfiguration("SchedulerID")))
                    SetConfiguration("SchedulerID", Guid.NewGuid().ToString());
                if (!string.IsNullOrEmpty(environment) && string.IsNullOrEmpty(GetConfiguration("Environment")))
                    SetConfiguration("Environment", environment);
                if (own != null) Transaction.Commit();
            }
            Log?.Invoke(LogSeverity.Information, null, $"Database set up from revision {current} to {latest}");
        }

        #endregion

        #region licence

        /// <summary>The stored licence (see FromLicenseString), or null when none is stored.</summary>
        public ServerLicense GetLicense()
        {
            return FromLicenseString(Connection.QuerySingleOrDefault<string>(_QueryStore["GetLicenseQuery"], null, Transaction));
        }

        public async Task<ServerLicense> GetLicenseAsync()
        {
            return FromLicenseString(await Connection.QuerySingleOrDefaultAsync<string>(_QueryStore["GetLicenseQuery"], null, Transaction).ConfigureAwait(false));
        }

        /// <summary>
        /// The licence a key holds: null for no key. The product's keys are issued and signed by its
        /// maker and nothing here can verify one, so any key reads as an invalid licence (no company,
        /// expiry 0): the licence checks stop on it and the web's renewal refuses it.
        /// </summary>
        public ServerLicense FromLicenseString(string license)
        {
            return string.IsNullOrEmpty(license) ? null : new ServerLicense();
        }

        #endregion
    }

    public partial class QueryStore
    {
        void InitCore()
        {
            Add("GetConfigurationQuery", @"select ""Value"" from sk.""Configuration"" where ""Key"" = @key::citext;");
            Add("SetConfigurationQuery", @"insert into sk.""Configuration"" (""Key"", ""Value"") values (@key, @value) on conflict (""Key"") do update set ""Value"" = excluded.""Value"";");
            Add("SchemaVersionsExistQuery", @"select to_regclass('sk.""SchemaVersions""') is not null;");
            Add("GetSchemaRevisionQuery", @"select coalesce(max(""Version""), 0) from sk.""SchemaVersions"";");
            Add("SetSchemaVersionQuery", @"insert into sk.""SchemaVersions"" (""Version"", ""Upgraded"") values (@version, @upgraded) on conflict (""Version"") do update set ""Upgraded"" = excluded.""Upgraded"";");
            Add("GetDowngradeScriptsQuery", @"select ""Version"", ""Revision"", ""Script"" from sk.""DowngradeScripts"" where ""Version"" > @version order by ""Version"" desc, ""Revision"" desc;");
            Add("SetDowngradeScriptQuery", @"insert into sk.""DowngradeScripts"" (""Version"", ""Revision"", ""Script"") values (@version, @revision, @script) on conflict (""Version"", ""Revision"") do update set ""Script"" = excluded.""Script"";");
            Add("DeleteSchemaVersionsAboveQuery", @"delete from sk.""SchemaVersions"" where ""Version"" > @version;");
            Add("GetLicenseQuery", @"select ""Key"" from sk.""License"" where ""Id"" = 1;");
            Add("RenewLicenseQuery", @"update sk.""License"" set ""Key"" = @newKey where ""Id"" = 1;");
        }
    }
}
