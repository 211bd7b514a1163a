/*
 * Tracks every external resource a run uses: database connections keyed by configured name or raw
 * connection string, plus FTP, Amazon S3, Azure Blob, HTTP session and directory settings, each
 * loaded lazily from a file path given to the constructor. GetConnection opens a database
 * connection and, for cached ones, starts a transaction that stays open until Complete. Complete
 * commits on success, with the application connection last, or rolls back otherwise, and then
 * closes temp-table connections and FTP clients. UseCommand registers running commands so that
 * CancelCurrentCommand can cancel them together with the token and pending HTTP requests.
 * CopyFromOldProvider hands the HTTP clients on to the next instance.
 */
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace PrilaNex.net
{
    public class ConnectionProvider
    {

        public const string ApplicationDbConnName = "Application";
        /// <summary>
        /// Set only when an application connection exists, from its dialect. Otherwise it keeps the
        /// enum's default value.
        /// </summary>
        public readonly DatabaseType ApplicationDbType;
        /// <summary>
        /// Marked volatile because CancelCurrentCommand reads it from a thread other than the one
        /// that assigns it. CopyOldHttpClients replaces it with the old provider's client.
        /// </summary>
        public volatile HttpClient DefaultHttpClient = null;

        #region Construction

        /// <summary>
        /// The connection file is read in full here. The other file paths are only stored and
        /// parsed the first time their lazy property is read.
        /// </summary>
        public ConnectionProvider(DbConnectionConfig applicationDbConnection, string connectionsFilePath, string ftpConnectionsFilePath, string amazonS3BucketsFilePath, string azureBlobStorageFilePath, string httpSessionsFilePath, string activeDirectoriesFilePath,
            Action<ScopedDbConnection> onOpenApplicationConnection = null, Action<ScopedDbConnection> beforeCloseApplicationConnection = null)
        {
            foreach(var kv in ConfigParsingHelpers.ReadDbConfigFile(connectionsFilePath))
            {
                // An `PrilaNex` entry from the file is used as the application connection only when
                // none was passed in, so the constructor argument wins. Other entries are stored
                // by name, and a repeated name keeps the last value read.
                if(kv.Key.EqualsI("PrilaNex"))
                {
                    if(applicationDbConnection == null)
                        applicationDbConnection = kv.Value;
                }
                else
                    _namedDbConfigs[kv.Key] = kv.Value;
            }

            // Registering the application config under the fixed name after the loop overwrites
            // any file entry that already uses that name.
            if (applicationDbConnection != null)
            {
                //Even if we already appended a `PrilaNex` config from, for example, a default connections file from the application config folder,
                //Use the most priority one to set the application db connection for scripts
                _namedDbConfigs[ApplicationDbConnName] = applicationDbConnection;

                // The dialect type alone decides the database type. Any dialect other than SQL
                // Server or PostgreSQL maps to Unknown.
                var ApplicationDbDialect = applicationDbConnection.Dialect;
                ApplicationDbType =
                    ApplicationDbDialect is SqlServerDialect ? DatabaseType.SqlServer :
                    ApplicationDbDialect is PostgreSqlDialect ? DatabaseType.PostgreSql :
                    DatabaseType.Unknown;

            }
            this.ftpConnectionsFilePath = ftpConnectionsFilePath;
            this.amazonS3BucketsFilePath = amazonS3BucketsFilePath;
            this.azureBlobContainersFilePath = azureBlobStorageFilePath;
            this.httpSessionsFilePath = httpSessionsFilePath;
            this.activeDirectoriesFilePath = activeDirectoriesFilePath;
            this.onOpenApplicationConnection = onOpenApplicationConnection;
            this.beforeCloseApplicationConnection = beforeCloseApplicationConnection;
        }
        #endregion

        #region Connections

        Action<ScopedDbConnection> onOpenApplicationConnection;
        Action<ScopedDbConnection> beforeCloseApplicationConnection;

        /// <summary>
        /// Keys compare case-insensitively with the invariant culture, so "application" and
        /// "Application" find the same config.
        /// </summary>
        Dictionary<string /* Connection string name */, DbConnectionConfig> _namedDbConfigs = new Dictionary<string, DbConnectionConfig>(StringComparer.InvariantCultureIgnoreCase);

        public List<string> GetDbConfigNames()
        {
            return _namedDbConfigs.Keys.ToList();
        }

        /// <summary>
        /// Uses the default case-sensitive comparer, unlike _namedDbConfigs. For that reason
        /// GetConnection rewrites the application name to its exact spelling before the lookup.
        /// </summary>
        Dictionary<string /* connection string or named config */, ScopedDbConnection> connections = new Dictionary<string, ScopedDbConnection>();
        /// <summary>
        /// <para>If the given `name` matches a defined configuration name, the connection is fetched from the configuration and `connString` is set to the corresponding connection string</para>
        /// <para>Otherwise, the connection and connection string are parsed directly from `name`.</para>
        /// </summary>
        private (string corresponding_connection_name, string providerName) MapDbConnectionConfig(ref string name, ref string connString)
        {
            string corresponding_connection_name = null;
            string providerName = null;

            if (_namedDbConfigs.TryGetValue(name, out var n))
            {
                connString = n.ConnectionString;
                providerName = n.ProviderName;
            }
            else
            {
                corresponding_connection_name = name;
                name = connString;
            }

            return (corresponding_connection_name, providerName);
        }

        public bool GetConnectionType(ref string name, ref string connString, out DatabaseType type)
        {
            var mappedName = name;
            var (corresponding_connection_name, providerName) = MapDbConnectionConfig(ref mappedName, ref connString);
            // The caller's name is overwritten with the provider name, which is null when name was
            // not a configured entry.
            name = providerName;

            (var factory, type) = DatabaseConnectorInfo.GetFactoryAndType(corresponding_connection_name, providerName, connString);

            // A null factory means no connector matched the provider and connection string, and
            // type is whatever GetFactoryAndType returned alongside it.
            return factory != null;
        }

        public ScopedDbConnection GetConnection(string name, string connString, bool cache = true)
        {
            var (corresponding_connection_name, providerName) = MapDbConnectionConfig(ref name, ref connString);

            // A configured lookup leaves name as the caller typed it, for example "application".
            // Normalising it to the exact constant lets the case-sensitive cache and the later
            // equality checks match.
            if (corresponding_connection_name == null && name.EqualsI(ApplicationDbConnName))
                name = ApplicationDbConnName;

            // A cache hit returns the existing connection and its open transaction. The cache flag
            // is not consulted on a hit.
            if (connections.TryGetValue(name, out var cached))
                return cached;

            if (name == ApplicationDbConnName)
            {
                // Ensure the application database connection string isn't equal to an Input or Staging connection string,
                // used to make it easier to differentiate the two when there a multiple connections open
                // (e.g. to check which database is selected when executing in interactive mode)

                connString += " ";
            }

            var connection = DatabaseConnectorInfo.CreateConnection(corresponding_connection_name, providerName, connString, true);

            // The mode is set right after creation, before any transaction and before the cache
            // check, so uncached connections also get it.
            if (connection.Type == DatabaseType.MySql)
            {
                // Ensure `sql_mode` is set correctly to allow compatibility with semantics from other DB providers (e.g. double quoted identifiers)
                var cmd = connection.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandText = "SET SESSION sql_mode = 'REAL_AS_FLOAT,PIPES_AS_CONCAT,ANSI_QUOTES,IGNORE_SPACE,TRADITIONAL';";
                cmd.ExecuteNonQuery();
            }

            // An uncached connection gets no transaction and is not tracked. Complete will neither
            // commit nor close it, so the caller owns it.
            if (!cache)
                return connection;

            // The application connection runs at RepeatableRead and other connections at
            // ReadCommitted. For Redshift connections no transaction is begun here.
            if (name == ConnectionProvider.ApplicationDbConnName)
            {
                // Make all board table change atomic with `Rollback()`
                connection.BeginTransaction(IsolationLevel.RepeatableRead);
            }
            else if (connection.Type != DatabaseType.Redshift)
            {
                // Redshift only supports `Serializable` or `ReadCommited` isolation levels,
                // However, attempting to assign `ReadCommited` doesn't work as expected (probably the rdshift library checks for a compile-time constant value).
                // Thus, to prevent errors, default to `Serializable`, which is the default level anyways.
                connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }

            // The connection is cached only after its transaction has begun. Complete later
            // commits or rolls back whatever sits in this dictionary.
            connections[name] = connection;

            // The open hook runs once per cached application connection, because later calls
            // return from the cache before reaching this point.
            if (name == ApplicationDbConnName)
                onOpenApplicationConnection?.Invoke(connection);

            return connection;
        }

        /// <summary>
        /// Kept separate from connections. These entries get no transaction and are skipped by
        /// Complete's commit and rollback loops, and only CloseTdTempConnections closes them.
        /// </summary>
        Dictionary<string /* connection string or named config */, ScopedDbConnection> teradataTempConnections = new Dictionary<string, ScopedDbConnection>();
        /// <summary>
        /// The name is mapped the same way as in GetConnection, but there is no application-name
        /// normalisation, MySQL mode setup or caching flag. Every new key is cached.
        /// </summary>
        public ScopedDbConnection GetTeradataTempConnection(string name, string connString)
        {
            var (corresponding_connection_name, providerName) = MapDbConnectionConfig(ref name, ref connString);

            if (teradataTempConnections.TryGetValue(name, out var cached))
                return cached;

            var connection = DatabaseConnectorInfo.CreateConnection(corresponding_connection_name, providerName, connString, true);

            teradataTempConnections[name] = connection;
            return connection;
        }

        /// <summary>
        /// For each connection, each recorded temp table is dropped before the connection closes. A
        /// failed drop logs a warning and moves on to the next table, and a close failure is
        /// ignored. The dictionary itself is not cleared.
        /// </summary>
        public void CloseTdTempConnections()
        {
            foreach (var kv in teradataTempConnections)
            {
                var con = kv.Value;
                foreach (var table in con.teradataTemptablesList)
                {
                    try
                    {
                        DataFunctions.DropTdTable(table, con);
                    }
                    catch (Exception)
                    {
                        Logger.LogMessage(LogSeverity.Warning, "Global Temporary Table " + table + " could not be dropped");
                    }
                }
                try
                {
                    con.Connection.Close();
                }
                catch { }
            }
        }

        /// <summary>
        /// Counts only connections cached by GetConnection, not temp-table connections or uncached
        /// ones.
        /// </summary>
        public bool HasConnections {
            get
            {
                return connections.Count > 0;
            }
        }
        #endregion

        #region IO Connections

        public CancellationToken CancellationToken { get { return cancellationTokenSource.Token; } }
        /// <summary>
        /// Complete disposes this source and sets it to null, which is why CancelCurrentCommand
        /// uses a null-conditional call.
        /// </summary>
        CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Used as a concurrent set, with a value that has no meaning, so that commands can be
        /// added and removed while CancelCurrentCommand enumerates the keys from another thread.
        /// </summary>
        ConcurrentDictionary<IDbCommand, bool> currentCommands = new ConcurrentDictionary<IDbCommand, bool>();

        /// <summary>
        /// Disposing the helper both unregisters and disposes the command. Wrapping the command in
        /// a using block keeps the set limited to commands still running.
        /// </summary>
        class CommandHelper : IDisposable
        {
            ConnectionProvider provider;
            IDbCommand command;

            public CommandHelper(ConnectionProvider provider, IDbCommand command)
            {
                this.provider = provider;
                this.command = command;
                provider.currentCommands.TryAdd(command, true);
            }
            public void Dispose()
            {
                provider.currentCommands.TryRemove(command, out _);
                command.Dispose();
            }
        }
        /// <summary>
        /// Callers must dispose the returned object. Otherwise the command stays registered and
        /// remains a target for later cancellation.
        /// </summary>
        public IDisposable UseCommand(IDbCommand command)
        {
            return new CommandHelper(this, command);
        }

        public void CancelCurrentCommand()
        {
            // The token is signalled first so that cooperative work stops. Then each registered
            // command and each HTTP client is cancelled, and one failing cancel does not stop the
            // rest.
            cancellationTokenSource?.Cancel();
            foreach (var cmd in currentCommands.Keys)
            {
                try
                {
                    cmd.Cancel();
                }
                catch { }
            }

            DefaultHttpClient?.CancelPendingRequests();
            foreach (var client in httpClients.Values)
            {
                try
                {
                    client.CancelPendingRequests();
                }
                catch { }
            }
        }

        /// <summary>
        /// On Success, every non-application connection is committed first and the
        /// application connection last. Each entry is removed from `connections` before its commit.
        /// If a commit throws, that connection is closed and the exception propagates. The finally
        /// block then rolls back whatever is still cached, including the application connection.
        /// For any other status nothing is committed and everything cached is rolled back.
        /// </summary>
        public void Complete(OverallRunStatus status)
        {
            try
            {
                if (status == OverallRunStatus.Success)
                {
                    // The loop iterates over a snapshot, because entries are removed from the live
                    // dictionary inside it.
                    foreach (var con in connections.ToList())
                    {
                        if (con.Key == ApplicationDbConnName)
                            continue;
                        var corresponding_connection = con.Value;
                        connections.Remove(con.Key);

                        try
                        {
                            if (corresponding_connection.Transaction != null)
                            {
                                Logger.LogMessage(LogSeverity.Info, "Attempting to commit transaction on " + corresponding_connection.Connection.ConnectionString);
                                corresponding_connection.Transaction.Commit();
                                Logger.LogMessage(LogSeverity.Info, "Committed transaction on " + corresponding_connection.Connection.ConnectionString);
                            }
                        }
                        finally
                        {
                            try
                            {
                                corresponding_connection.Connection.Close();
                            }
                            catch { }
                        }
                    }

                    // This loop is reached only after every non-application entry was removed, so
                    // at most the application connection remains. Its pre-close hook runs before
                    // the commit.
                    foreach (var con in connections.ToList())
                    {
                        var corresponding_connection = con.Value;
                        connections.Remove(con.Key);

                        beforeCloseApplicationConnection?.Invoke(corresponding_connection);

                        try
                        {
                            if (corresponding_connection.Transaction != null)
                            {
                                Logger.LogMessage(LogSeverity.Info, "Attempting to commit transaction on " + corresponding_connection.Connection.ConnectionString);
                                corresponding_connection.Transaction.Commit();
                                Logger.LogMessage(LogSeverity.Info, "Committed transaction on " + corresponding_connection.Connection.ConnectionString);
                            }
                        }
                        finally
                        {
                            try
                            {
                                corresponding_connection.Connection.Close();
                            }
                            catch { }
                        }
                    }
                }
            }
            finally
            {
                // Rollback if needed
                foreach (var con in connections)
                {
                    var corresponding_connection = con.Value;
                    if (con.Key == ApplicationDbConnName)
                        beforeCloseApplicationConnection?.Invoke(corresponding_connection);
                    try
                    {
                        if (corresponding_connection.Transaction != null)
                        {
                            Logger.LogMessage(LogSeverity.Info, "Rolling back transaction on " + corresponding_connection.Connection.ConnectionString);
                            corresponding_connection.Transaction.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Error, ex, "Roll back of transaction on " + corresponding_connection.Connection.ConnectionString + " threw an exception");
                    }
                    finally { corresponding_connection.Connection.Close(); }
                }
                // Temp-table connections are cleaned up on every status, after the main
                // connections have closed.
                CloseTdTempConnections();
                try
                {
                    cancellationTokenSource.Dispose();
                }
                catch { }
                cancellationTokenSource = null;

                // ConfirmDisposeHttpClients always sets this to false. As a result the HTTP
                // clients stay undisposed here and a later provider can take them over through
                // CopyFromOldProvider.
                bool dispose_clients = true;
                foreach (var client in ftpClients.Values)
                {
                    try
                    {
                        client.Dispose();
                    }
                    catch { }
                }

                ConfirmDisposeHttpClients(ref dispose_clients);
                if(dispose_clients)
                {
                    try
                    {
                        DefaultHttpClient?.Dispose();
                    }
                    catch { }
                    foreach (var kv in httpClients)
                    {
                        try
                        {
                            kv.Value.Dispose();
                        }
                        catch { }
                    }
                }
            }
        }
        #endregion

        #region Iteration Handling


        /// <summary>
        /// Sets the IO connections for this provider instance to the same as those of the provided provider instance, invalidating the given provider instance for further usage.
        /// </summary>
        /// <param name="oldProvider"></param>
        public void CopyFromOldProvider(ConnectionProvider oldProvider)
        {
            // Disposing and nulling the old source makes any later CancelCurrentCommand on the old
            // provider skip token cancellation. The new provider keeps its own token.
            if (oldProvider != null)
            {

                oldProvider.cancellationTokenSource?.Dispose();
                oldProvider.cancellationTokenSource = null;
            }

            CopyOldHttpClients(oldProvider);
        }

        #endregion

        #region Http

        ConcurrentDictionary<int, HttpClient> httpClients = new ConcurrentDictionary<int, HttpClient>();

        /// <summary>
        /// The old provider's dictionary object itself is taken over, not copied, so both instances
        /// share the same session clients and session ids continue from their count. FTP and blob
        /// clients are not transferred.
        /// </summary>
        void CopyOldHttpClients(ConnectionProvider oldProvider)
        {
            if (oldProvider == null)
                return;
            DefaultHttpClient = oldProvider.DefaultHttpClient;
            httpClients = oldProvider.httpClients;
        }

        static void ConfirmDisposeHttpClients(ref bool dispose)
        {
            dispose = false;
        }

        public HttpClient GetHttpClient(int sessionId)
        {
            httpClients.TryGetValue(sessionId, out var c);
            return c;
        }
        /// <returns>SessionId for this given session</returns>
        public int CreateHttpSession(string name)
        {
            // A name missing from the settings passes a null sessionInfo to CreateClient.
            httpSessions.TryGetValue(name, out var sessionInfo);

            try
            {
                var newCache = HttpSessionInfo.CreateClient(sessionInfo, Logger.LogException);
                // Ids start at 1 and follow the current count. With two clients stored, the next
                // session gets id 3.
                int sessionId = httpClients.Count + 1;
                httpClients[sessionId] = newCache;
                return sessionId;
            }
            catch (CustomException<HttpSessionInfo.CertificateError> ex)
            {
                // Certificate error kinds are converted to fixed HTTP function status codes. Any
                // other kind keeps the fallback value.
                int errId = -999999;
                switch (ex.Kind)
                {
                    case HttpSessionInfo.CertificateError.CertificateNotFound:
                        errId = -114002;
                        break;
                    case HttpSessionInfo.CertificateError.CantLoadCertificate:
                        errId = -114001;
                        break;
                }
                throw new FunctionStatusException(errId, ex.Message, ErrorType.Http);
            }
        }
        #endregion

        #region AD Auth

        public ActiveDirectoryInfo GetActiveDirectoryConfig(string name)
        {
            // A null or empty name falls back to the entry called "default".
            if (string.IsNullOrEmpty(name))
                name = "default";

            if (activeDirectories.TryGetValue(name, out var adConfig))
                return adConfig;

            return null;
        }
        #endregion

        #region FTP

        string ftpConnectionsFilePath;

        Dictionary<string, FtpConnectionInfo> _ftpConnections = null;
        /// <summary>
        /// The FTP settings file is parsed on first access and the result is cached. Parser
        /// warnings are logged instead of thrown.
        /// </summary>
        Dictionary<string, FtpConnectionInfo> ftpConnections
        {
            get
            {
                return _ftpConnections ??
                    (_ftpConnections = FtpConnectionInfo.ParseSettings(ftpConnectionsFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s)));
            }
        }

        #endregion

        #region IO streaming

        string amazonS3BucketsFilePath;
        string azureBlobContainersFilePath;
        string httpSessionsFilePath;
        string activeDirectoriesFilePath;

        Dictionary<string, AmazonS3BucketInfo> _amazonS3Buckets = null;
        /// <summary>
        /// The same lazy parse-once pattern is used for the S3, Azure, HTTP session and directory
        /// settings below, each with warnings logged.
        /// </summary>
        Dictionary<string, AmazonS3BucketInfo> amazonS3Buckets
        {
            get
            {
                return _amazonS3Buckets ?? (_amazonS3Buckets = AmazonS3BucketInfo.ParseSettings(amazonS3BucketsFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s)));
            }
        }

        Dictionary<string, AzureBlobStorageInfo> _azureBlobContainers = null;
        Dictionary<string, AzureBlobStorageInfo> azureBlobContainers
        {
            get
            {
                return _azureBlobContainers ?? (_azureBlobContainers = AzureBlobStorageInfo.ParseSettings(azureBlobContainersFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s)));
            }
        }

        Dictionary<string, HttpSessionInfo> _httpSessions = null;
        Dictionary<string, HttpSessionInfo> httpSessions
        {
            get
            {
                return _httpSessions ?? (_httpSessions = HttpSessionInfo.ParseSettings(httpSessionsFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s)));
            }
        }

        /// <summary>
        /// Reading the keys triggers the lazy parse of the HTTP sessions file if it has not
        /// happened yet.
        /// </summary>
        public List<string> GetHttpSessionKeys()
        {
            return httpSessions.Keys.ToList();
        }

        Dictionary<string, ActiveDirectoryInfo> _activeDirectories = null;
        Dictionary<string, ActiveDirectoryInfo> activeDirectories
        {
            get
            {
                return _activeDirectories ?? (_activeDirectories = ActiveDirectoryInfo.ParseSettings(activeDirectoriesFilePath, (s) => Logger.LogMessage(LogSeverity.Warning, s)));
            }
        }

        /// <summary>
        /// These key checks also force the lazy parse of their settings file. They only test
        /// whether an entry is configured and create no client.
        /// </summary>
        public bool CheckAmazonS3BucketKey(string key)
        {
            return amazonS3Buckets.ContainsKey(key);
        }

        public bool CheckAzureBlobStorageKey(string key)
        {
            return azureBlobContainers.ContainsKey(key);
        }

        public bool CheckFtpConnectionKey(string key)
        {
            return ftpConnections.ContainsKey(key);
        }

        ConcurrentDictionary<IAsyncResult, bool> currentFtpTransfers = new ConcurrentDictionary<IAsyncResult, bool>();
        internal ConcurrentDictionary<string, IFtpClient> ftpClients = new ConcurrentDictionary<string, IFtpClient>();
        /// <summary>
        /// A client is built from its settings the first time a name is requested and then reused.
        /// An unknown name returns null and nothing is cached. Complete disposes these clients, but
        /// the dictionary keeps them.
        /// </summary>
        internal IFtpClient GetFtpClient(string name)
        {
            if (!ftpClients.TryGetValue(name, out var client))
            {
                if (!ftpConnections.TryGetValue(name, out var con))
                    return null;
                ftpClients[name] = client = con.GetFtpClient();
            }

            return client;
        }

        ConcurrentDictionary<string, IBlobStorageClient> amazonS3BucketClients = new ConcurrentDictionary<string, IBlobStorageClient>();
        /// <summary>
        /// Clients are created per bucket key on first use, with their cache disabled, and reused
        /// afterwards. A key with no settings returns null without caching.
        /// </summary>
        internal IBlobStorageClient GetAmazonS3Client(string key)
        {
            if (!amazonS3BucketClients.TryGetValue(key, out var client))
            {
                if (!amazonS3Buckets.TryGetValue(key, out var info))
                    return null;
                amazonS3BucketClients[key] = client = new AmazonS3BlobStorage(info)
                    .CreateClient(Logger.LogException, "PrilaNex");
                client.DisableCache = true;
            }

            return client;
        }

        ConcurrentDictionary<string, IBlobStorageClient> azureBlobStorageClients = new ConcurrentDictionary<string, IBlobStorageClient>();
        /// <summary>
        /// This follows the same create-on-first-use and reuse rules as the S3 clients, keyed by
        /// container settings name.
        /// </summary>
        internal IBlobStorageClient GetAzureBlobStorageClient(string key)
        {
            if (!azureBlobStorageClients.TryGetValue(key, out var client))
            {
                if (!azureBlobContainers.TryGetValue(key, out var info))
                    return null;
                azureBlobStorageClients[key] = client = new AzureBlobStorage(info)
                    .CreateClient(Logger.LogException, "PrilaNex");
                client.DisableCache = true;
            }

            return client;
        }

        #endregion

    }
}
