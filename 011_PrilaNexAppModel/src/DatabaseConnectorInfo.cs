/*
 * Describes the ways the program can reach a database and turns a saved connector choice back into
 * a working ADO.NET factory. Connectors come from seven static descriptors and from discovery: the
 * DbProviderFactories table, the OLE DB root enumerator and the ODBC driver list in the registry.
 * GetInstalledConnectors merges these into one ordered list, and Match later picks an entry from
 * that list for a saved invariant and connection string. CreateConnection goes through
 * GetFactoryAndType and GetFactory, which caches factories by invariant. Registry probes locate
 * the Oracle ODP.NET and IBM DB2 assemblies, both for discovery and for ResolveProviderAssembly.
 */
using Microsoft.Win32;
using PrilaNex;
using PrilaNex.AppModel.Sql;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Holds immutable data about one connector: all fields are readonly and set once in the
    /// constructor. The class defines no Equals override, so sets, lookups and == compare instances
    /// by reference, and a copy with equal fields counts as a different connector.
    /// </summary>
    public class DatabaseConnectorInfo
    {
        /// <summary>
        /// The SQL family of the target database. OLE DB and ODBC connectors carry the family of
        /// the database behind the bridge, not the bridge itself.
        /// </summary>
        public readonly DatabaseType DatabaseType;
        /// <summary>
        /// ADO.NET provider invariant name. Every OLE DB connector shares OleDbInvariant and every
        /// ODBC connector shares OdbcInvariant, so within those groups OleDbProvider or OdbcDriver
        /// tells them apart.
        /// </summary>
        public readonly string Invariant;
        /// <summary>
        /// Simple type name of the DbProviderFactory, without namespace. It is matched against
        /// factory.GetType().Name, so it must not include a namespace.
        /// </summary>
        public readonly string FactoryClassName;
        public readonly string DisplayName;
        /// <summary>
        /// Routing key read by GetFactoryAndType when the invariant alone does not decide the
        /// provider. Many discovered connectors leave it empty.
        /// </summary>
        public readonly string CodeName;
        /// <summary>
        /// Empty unless MakeOleDbConnector built this connector. Match compares it with the
        /// Provider keyword, and CreateConnectionStringBuilder writes it back into that keyword.
        /// </summary>
        public readonly string OleDbProvider;
        /// <summary>
        /// Empty unless MakeOdbcConnector built this connector. It holds the raw registry driver
        /// name, which Match compares with the unescaped Driver keyword.
        /// </summary>
        public readonly string OdbcDriver;
        /// <summary>
        /// Connection string keywords offered for editing. The names are literal keywords of the
        /// provider concerned, which is why the same idea appears as "User ID", "UID", "Uid" or
        /// "User".
        /// </summary>
        public readonly ReadOnlyCollection<DatabaseConnectorProperty> Props;

        /// <summary>
        /// Stores the arguments as given, with no validation. The two trailing defaults are empty
        /// strings, and CreateConnectionStringBuilder reads empty values as "not a bridge
        /// connector".
        /// </summary>
        public DatabaseConnectorInfo(DatabaseType type, string invariant, string className, string displayName, string codeName, ReadOnlyCollection<DatabaseConnectorProperty> props, string oleDbProvider = "", string odbcDriver = "")
        {
            DatabaseType = type;
            Invariant = invariant;
            FactoryClassName = className;
            DisplayName = displayName;
            CodeName = codeName;
            Props = props;
            OleDbProvider = oleDbProvider;
            OdbcDriver = odbcDriver;
        }

        /// <summary>
        /// Default connector. Match returns it when the saved invariant is empty, and
        /// GetInstalledConnectors adds it whether or not it was discovered.
        /// </summary>
        public static readonly DatabaseConnectorInfo SqlServer = new DatabaseConnectorInfo(
            DatabaseType.SqlServer,
            "System.Data.SqlClient",
            "SqlClientFactory",
            "SQL Server",
            "SqlServer",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
                new DatabaseConnectorProperty("Data Source", "The name or network address of the instance of SQL Server to connect to", DatabaseConnectorPropertyType.List),
                new DatabaseConnectorProperty("Integrated Security", "Indicates whether User ID and Password are specified in the connection (when false) or whether the current Windows account credentials are used for authentication (when true)", DatabaseConnectorPropertyType.Boolean),
                new DatabaseConnectorProperty("User ID", "User ID", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Password", "Password", DatabaseConnectorPropertyType.Password),
                new DatabaseConnectorProperty("Initial Catalog", "The name of the database associated with the connection", DatabaseConnectorPropertyType.List)
            ]));
        /// <summary>
        /// GetInstalledConnectors adds this connector unconditionally, just as it adds SqlServer.
        /// </summary>
        public static readonly DatabaseConnectorInfo PostgreSql = new DatabaseConnectorInfo(
            DatabaseType.PostgreSQL,
            "Npgsql",
            "NpgsqlFactory",
            "PostgreSQL",
            "PostgreSQL",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
                new DatabaseConnectorProperty("Host", "The name or network address of the instance of PostGreSQL Server to connect to", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Port", "Port", DatabaseConnectorPropertyType.Number),
                new DatabaseConnectorProperty("Username", "User ID", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Password", "Password", DatabaseConnectorPropertyType.Password),
                new DatabaseConnectorProperty("Integrated Security", "Indicates whether User ID and Password are specified in the connection (when false) or whether the current Windows account credentials are used for authentication (when true)", DatabaseConnectorPropertyType.Boolean),
                new DatabaseConnectorProperty("Database", "The name of the database associated with the connection", DatabaseConnectorPropertyType.Text)
            ]));
        /// <summary>
        /// ODP.NET connector. Its code name equals its invariant. GetInstalledConnectors adds it
        /// only when the registry yields a DLL path, and GetFactory falls back to GetOracleFactory
        /// for its invariant.
        /// </summary>
        public static readonly DatabaseConnectorInfo Oracle = new DatabaseConnectorInfo(
            DatabaseType.Oracle,
            "Oracle.DataAccess.Client",
            "OracleClientFactory",
            "Oracle",
            "Oracle.DataAccess.Client",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
            new DatabaseConnectorProperty("Data Source", "The name of the data source to connect to", DatabaseConnectorPropertyType.List),
            new DatabaseConnectorProperty("User ID", "user Id", DatabaseConnectorPropertyType.Text),
            new DatabaseConnectorProperty("Password", "password", DatabaseConnectorPropertyType.Password),
            ]));

        /// <summary>
        /// Shares DatabaseType.Oracle and the factory class name "OracleClientFactory" with Oracle.
        /// For that reason it appears only in byStandardInvariant, so a registered factory row with
        /// this invariant maps to this instance, while type, class and code-name lookups resolve to
        /// Oracle.
        /// </summary>
        public static readonly DatabaseConnectorInfo OracleSystemData = new DatabaseConnectorInfo(
            DatabaseType.Oracle,
            "System.Data.OracleClient",
            "OracleClientFactory",
            "Oracle (System.Data.OracleClient)",
            "System.Data.OracleClient",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
            new DatabaseConnectorProperty("Data Source", "The name of the data source to connect to", DatabaseConnectorPropertyType.List),
            new DatabaseConnectorProperty("User ID", "user Id", DatabaseConnectorPropertyType.Text),
            new DatabaseConnectorProperty("Password", "password", DatabaseConnectorPropertyType.Password),
            ]));
        public static readonly DatabaseConnectorInfo MySql = new DatabaseConnectorInfo(
            DatabaseType.MySql,
            "MySql.Data.MySqlClient",
            "MySqlClientFactory",
            "MySQL",
            "MySql.Data.MySqlClient",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
                new DatabaseConnectorProperty("Server", "Server to connect to", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Port", "Port for connection", DatabaseConnectorPropertyType.Number),
                new DatabaseConnectorProperty("User ID", "User ID", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Password", "Password", DatabaseConnectorPropertyType.Password),
                new DatabaseConnectorProperty("Database", "Name of the database to connect", DatabaseConnectorPropertyType.List),
            ]));
        /// <summary>
        /// Appears in all four lookup maps. Unlike Oracle and Db2, GetInstalledConnectors only
        /// lists it when it is found among the registered factories.
        /// </summary>
        public static readonly DatabaseConnectorInfo Teradata = new DatabaseConnectorInfo(
            DatabaseType.Teradata,
            "Teradata.Client.Provider",
            "TdFactory",
            "Teradata",
            "Teradata",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
                new DatabaseConnectorProperty("Data Source", "The name or network address of the instance of PostGreSQL Server to connect to", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("User id", "User ID", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Password", "Password", DatabaseConnectorPropertyType.Password),
                new DatabaseConnectorProperty("Database", "The name of the database associated with the connection", DatabaseConnectorPropertyType.Text)
            ]));
        /// <summary>
        /// Added by GetInstalledConnectors when it is not already present but GetIbmDataDb2Path
        /// finds an installed DB2 copy. GetFactory falls back to GetDb2Factory for its invariant.
        /// </summary>
        public static readonly DatabaseConnectorInfo Db2 = new DatabaseConnectorInfo(
            DatabaseType.Db2,
            "IBM.Data.DB2",
            "DB2Factory",
            "Db2",
            "Db2",
            new ReadOnlyCollection<DatabaseConnectorProperty>(
            [
                new DatabaseConnectorProperty("Server", "The server and optional port to connect to in the format ServerAddress:port", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("Database", "Database", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("UID", "User Id", DatabaseConnectorPropertyType.Text),
                new DatabaseConnectorProperty("PWD", "Password", DatabaseConnectorPropertyType.Password)
            ]));

        /// <summary>
        /// Case-insensitive map from invariant name to a static connector, used by FromFactoryRow.
        /// ToDictionary throws on a duplicate key, so a new connector with an existing invariant
        /// would make the static initializer fail.
        /// </summary>
        static readonly Dictionary<string, DatabaseConnectorInfo> byStandardInvariant = new[] { SqlServer, PostgreSql, Oracle, OracleSystemData, MySql, Teradata, Db2 }.ToDictionary(i => i.Invariant, StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Uses the default case-sensitive comparer. OracleSystemData is left out because its
        /// "OracleClientFactory" key would collide with Oracle's and make ToDictionary throw.
        /// </summary>
        static readonly Dictionary<string, DatabaseConnectorInfo> byFactoryClassName = new[] { SqlServer, PostgreSql, Oracle, MySql, Teradata, Db2 }.ToDictionary(i => i.FactoryClassName);
        /// <summary>
        /// Code names are compared ignoring case, as above. Code names not listed here, such as
        /// the OLE DB and ODBC ones, are handled before this map is used.
        /// </summary>
        static readonly Dictionary<string, DatabaseConnectorInfo> byCodeName = new[] { SqlServer, PostgreSql, Oracle, MySql, Teradata, Db2 }.ToDictionary(i => i.CodeName, StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// One canonical connector per DatabaseType. GetInstalledConnectors uses it to decide which
        /// connector of a type goes first, and the Make methods use it for display names. Types
        /// with no entry here, such as MSAccess and Unknown, have no canonical connector.
        /// </summary>
        static readonly Dictionary<DatabaseType, DatabaseConnectorInfo> byDatabaseType = new[] { SqlServer, PostgreSql, Oracle, MySql, Teradata, Db2 }.ToDictionary(i => i.DatabaseType);

        public const string OleDbInvariant = "System.Data.OleDb";

        private const string OleDbFactoryName = "OleDbFactory";

        public const string OdbcInvariant = "System.Data.Odbc";

        private const string OdbcFactoryName = "OdbcFactory";

        /// <summary>
        /// Serves both as the code name of OLE DB Oracle connectors and as the substring that
        /// RecognizeOleDbProvider and RecognizeOdbcDriver search for. It cannot collide with the
        /// static Oracle code name, which is the full invariant.
        /// </summary>
        public const string OracleOleDbCodeName = "Oracle";
        /// <summary>
        /// GetFactoryAndType routes this code name to ODBC. The static MySql connector uses
        /// "MySql.Data.MySqlClient" as its code name, so the two stay distinct.
        /// </summary>
        public const string MySqlOdbcCodeName = "MySql";
        public const string MsAccessCodeName = "MSAccess";
        public const string OleDbCodeName = "OtherOleDB";
        public const string OdbcCodeName = "OtherOdbc";

        /// <summary>
        /// Property set for OLE DB providers that no recognizer matches; only Data Source is
        /// offered.
        /// </summary>
        private static readonly ReadOnlyCollection<DatabaseConnectorProperty> OleDbProps = new ReadOnlyCollection<DatabaseConnectorProperty>(
        [
            new DatabaseConnectorProperty("Data Source", "The name of the data source to connect to", DatabaseConnectorPropertyType.Text),
        ]);

        /// <summary>
        /// ODBC drivers that no recognizer matches get no editable keywords.
        /// </summary>
        private static readonly ReadOnlyCollection<DatabaseConnectorProperty> OdbcProps = new ReadOnlyCollection<DatabaseConnectorProperty>(
        [
        ]);

        /// <summary>
        /// Builds one connector for an enumerated OLE DB provider. RecognizeOleDbProvider picks the
        /// property set and code name, and the provider name is stored as OleDbProvider so Match
        /// and CreateConnectionStringBuilder can find it again. For example, provider "SQLOLEDB"
        /// with description "d" produces the display name "SQL SERVER (OLE DB) - SQLOLEDB (d)".
        /// </summary>
        static DatabaseConnectorInfo MakeOleDbConnector(string provider, string description)
        {
            var databaseType = RecognizeOleDbProvider(provider);
            switch (databaseType)
            {
                // The code name is empty, so GetFactoryAndType sends this connector to OLE DB only
                // through its invariant.
                case DatabaseType.SqlServer:
                    return new DatabaseConnectorInfo(
                        DatabaseType.SqlServer,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"SQL SERVER (OLE DB) - {provider} ({description})",
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Server", "The name or network address of the instance of SQL Server to connect to", DatabaseConnectorPropertyType.List),
                            new DatabaseConnectorProperty("Trusted_Connection", "Indicates whether User ID and Password are specified in the connection (when false) or whether the current Windows account credentials are used for authentication (when true)", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("UID", "User ID", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("PWD", "Password", DatabaseConnectorPropertyType.Password),
                            new DatabaseConnectorProperty("Database", "The name of the database associated with the connection", DatabaseConnectorPropertyType.List),
                        ]),
                        provider
                    );
                // Uses OracleOleDbCodeName so GetFactoryAndType routes it to OLE DB even when the
                // saved invariant is missing.
                case DatabaseType.Oracle:
                    return new DatabaseConnectorInfo(
                        DatabaseType.Oracle,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"Oracle (OLE DB) - {provider} ({description})",
                        OracleOleDbCodeName,
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Data Source", "The name of the data source to connect to", DatabaseConnectorPropertyType.List),
                            new DatabaseConnectorProperty("User ID", "user Id", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Password", "password", DatabaseConnectorPropertyType.Password),
                        ]),
                        provider
                    );
                // Data Source is a file path here. The Jet keyword carries the database password,
                // not a user password.
                case DatabaseType.MSAccess:
                    return new DatabaseConnectorInfo(
                        DatabaseType.MSAccess,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"Microsoft Access (OLE DB) - {provider} ({description})",
                        MsAccessCodeName,
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Data Source", "The name of the data source to connect to", DatabaseConnectorPropertyType.File),
                            new DatabaseConnectorProperty("Jet OLEDB:Database Password", "Password", DatabaseConnectorPropertyType.Password)
                        ]),
                        provider
                    );
                case DatabaseType.Db2:
                    return new DatabaseConnectorInfo(
                        DatabaseType.Db2,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"Db2 (OLE DB) - {provider} ({description})",
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Hostname", "Hostname of the server", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Port", "Port", DatabaseConnectorPropertyType.Number),
                            new DatabaseConnectorProperty("Protocol", "Protocol (ex: TCPIP)", DatabaseConnectorPropertyType.Number),
                            new DatabaseConnectorProperty("Database", "Database", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("UID", "User Id", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("PWD", "Password", DatabaseConnectorPropertyType.Password)
                        ]),
                        provider
                    );
                // The display name is only the provider and its description, and the connector
                // uses the generic OLE DB code name and props.
                case DatabaseType.Unknown:
                    return new DatabaseConnectorInfo(
                        databaseType,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"{provider} ({description})",
                        OleDbCodeName,
                        OleDbProps,
                        provider
                    );
                // Takes the display name from the canonical connector of the type, or falls back
                // to the enum name.
                default:
                    string displayName;
                    if (!byDatabaseType.TryGetValue(databaseType, out var knownConnector))
                        displayName = databaseType.ToString();
                    else
                        displayName = knownConnector.DisplayName;
                    return new DatabaseConnectorInfo(
                        databaseType,
                        OleDbInvariant,
                        OleDbFactoryName,
                        $"{displayName} (OLE DB) - {provider} ({description})",
                        OleDbCodeName,
                        OleDbProps,
                        provider
                    );
            }
        }

        /// <summary>
        /// Builds one connector for an ODBC driver name read from the registry. The name is kept as
        /// OdbcDriver, and OleDbProvider is passed as an empty string so
        /// CreateConnectionStringBuilder sets Driver rather than Provider.
        /// </summary>
        static DatabaseConnectorInfo MakeOdbcConnector(string driver)
        {
            var databaseType = RecognizeOdbcDriver(driver);
            switch (databaseType)
            {
                case DatabaseType.SqlServer:
                    return new DatabaseConnectorInfo(
                        DatabaseType.SqlServer,
                        OdbcInvariant,
                        OdbcFactoryName,
                        "SQL Server (ODBC) - " + driver,
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Server", "The name or network address of the instance of SQL Server to connect to", DatabaseConnectorPropertyType.List),
                            new DatabaseConnectorProperty("Trusted_Connection", "Indicates whether User ID and Password are specified in the connection (when false) or whether the current Windows account credentials are used for authentication (when true)", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("UID", "User ID", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("PWD", "Password", DatabaseConnectorPropertyType.Password),
                            new DatabaseConnectorProperty("Database", "The name of the database associated with the connection", DatabaseConnectorPropertyType.List),
                        ]),
                        "",
                        driver
                    );
                case DatabaseType.Oracle:
                    return new DatabaseConnectorInfo(
                        DatabaseType.Oracle,
                        OdbcInvariant,
                        OdbcFactoryName,
                        "Oracle (ODBC) - " + driver,
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Server", "The name of the data source to connect to", DatabaseConnectorPropertyType.List),
                            new DatabaseConnectorProperty("UID", "user Id", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("PWD", "password", DatabaseConnectorPropertyType.Password),
                        ]),
                        "",
                        driver
                    );
                case DatabaseType.Db2:
                    return new DatabaseConnectorInfo(
                        DatabaseType.Db2,
                        OdbcInvariant,
                        OdbcFactoryName,
                        $"Db2 (ODBC) - {driver}",
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Hostname", "Hostname of the server", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Port", "Port", DatabaseConnectorPropertyType.Number),
                            new DatabaseConnectorProperty("Protocol", "Protocol (ex: TCPIP)", DatabaseConnectorPropertyType.Number),
                            new DatabaseConnectorProperty("Database", "Database", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("UID", "User Id", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("PWD", "Password", DatabaseConnectorPropertyType.Password)
                        ]),
                        "",
                        driver
                    );
                // The only ODBC connector given a code name; GetFactoryAndType routes
                // MySqlOdbcCodeName to ODBC.
                case DatabaseType.MySql:
                    return new DatabaseConnectorInfo(
                        DatabaseType.MySql,
                        OdbcInvariant,
                        OdbcFactoryName,
                        $"MySQL (ODBC) - {driver}",
                        MySqlOdbcCodeName,
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Server", "Server to connect to", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Port", "Port for connection", DatabaseConnectorPropertyType.Number),
                            new DatabaseConnectorProperty("User", "User ID", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Password", "Password", DatabaseConnectorPropertyType.Password),
                            new DatabaseConnectorProperty("Database", "Name of the database to connect", DatabaseConnectorPropertyType.List),
                        ]),
                        "",
                        driver
                    );
                // Dbq holds the database file path, which is the Access ODBC keyword for it.
                case DatabaseType.MSAccess:
                    return new DatabaseConnectorInfo(
                        DatabaseType.MSAccess,
                        OdbcInvariant,
                        OdbcFactoryName,
                        $"Microsoft Access (ODBC) - {driver}",
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>(
                        [
                            new DatabaseConnectorProperty("Dbq", "Path of the database to connect", DatabaseConnectorPropertyType.List),
                            new DatabaseConnectorProperty("Uid", "User ID", DatabaseConnectorPropertyType.Text),
                            new DatabaseConnectorProperty("Pwd", "Password", DatabaseConnectorPropertyType.Password),
                        ]),
                        "",
                        driver
                    );
                // The display name is the raw driver name as it appears in the registry.
                case DatabaseType.Unknown:
                    return new DatabaseConnectorInfo(
                        databaseType,
                        OdbcInvariant,
                        OdbcFactoryName,
                        driver,
                        OdbcCodeName,
                        OdbcProps,
                        "",
                        driver
                    );
                // Builds the display name the same way as the OLE DB default case, with "(ODBC)"
                // and the driver name.
                default:
                    string displayName;
                    if (!byDatabaseType.TryGetValue(databaseType, out var knownConnector))
                        displayName = databaseType.ToString();
                    else
                        displayName = knownConnector.DisplayName;
                    return new DatabaseConnectorInfo(
                        databaseType,
                        OdbcInvariant,
                        OdbcFactoryName,
                        $"{displayName} (ODBC) - {driver}",
                        OdbcCodeName,
                        OdbcProps,
                        "",
                        driver
                    );
            }
        }

        /// <summary>
        /// Maps one row of the DbProviderFactories table to a connector, or returns null to skip
        /// the row. The OLE DB and ODBC bridge rows are skipped because AddOleDbConnectors and
        /// AddOdbcConnectors list their providers and drivers one by one. A known invariant returns
        /// the shared static instance, so the later set.Add calls in GetInstalledConnectors do not
        /// duplicate it.
        /// </summary>
        static DatabaseConnectorInfo FromFactoryRow(DataRow row)
        {
            var invariant = (string)row["InvariantName"];
            if (StringUtils.EqualsI(invariant, OdbcInvariant) || StringUtils.EqualsI(invariant, OleDbInvariant))
                return null;
            else if (byStandardInvariant.TryGetValue(invariant, out var knownConnector))
                return knownConnector;
            else
            {
                // Instantiating the factory can throw, for example when its assembly cannot load.
                // SafeCall turns that into null, and the row is skipped.
                var factory = SafeCall(() => DbProviderFactories.GetFactory(row));
                if (factory == null)
                    return null;
                var className = factory.GetType().Name;
                // A registered invariant that is not in byStandardInvariant can still use a known
                // factory class. For example, an invariant "X" whose factory class is
                // NpgsqlFactory gets PostgreSQL's type and props and the display name "PostgreSQL
                // (X)".
                if (byFactoryClassName.TryGetValue(className, out knownConnector))
                {
                    // The six connectors in byFactoryClassName each have a distinct type in
                    // byDatabaseType, so this finds the canonical connector for that type.
                    var displayName = byDatabaseType.TryGetValue(knownConnector.DatabaseType, out var knownType) ? knownType.DisplayName : "";
                    return new DatabaseConnectorInfo(
                        knownConnector.DatabaseType,
                        invariant,
                        className,
                        displayName.Length > 0 ? $"{displayName} ({invariant})" : $"{invariant} ({row["Description"]})",
                        "",
                        knownConnector.Props
                    );
                }
                else
                    return new DatabaseConnectorInfo(
                        DatabaseType.Unknown,
                        invariant,
                        className,
                        $"{invariant} ({row["Description"]})",
                        "",
                        new ReadOnlyCollection<DatabaseConnectorProperty>([])
                    );
            }
        }

        /// <summary>
        /// Adds a connector for each provider row registered with DbProviderFactories, except the
        /// rows that FromFactoryRow rejects.
        /// </summary>
        static void AddRegisteredConnectors(ICollection<DatabaseConnectorInfo> list)
        {
            var factoryTable = DbProviderFactories.GetFactoryClasses();
            foreach (DataRow row in factoryTable.Rows)
                if (FromFactoryRow(row) is DatabaseConnectorInfo connector)
                    list.Add(connector);
        }

        /// <summary>
        /// Walks the OLE DB root enumerator, which returns one record per OLE DB source on the
        /// machine.
        /// </summary>
        static void AddOleDbConnectors(ICollection<DatabaseConnectorInfo> list)
        {
            foreach (DbDataRecord source in OleDbEnumerator.GetRootEnumerator())
            {
                var type = Convert.ToInt32(source["SOURCES_TYPE"]);
                // SOURCES_TYPE 1 is the OLE DB tabular data provider source type; enumerators and
                // the other source types are ignored.
                if (type == 1)
                {
                    var name = (string)source["SOURCES_NAME"];
                    var description = (string)source["SOURCES_DESCRIPTION"];
                    // MSDASQL is the OLE DB provider that wraps ODBC. It is left out because
                    // AddOdbcConnectors already lists each ODBC driver directly.
                    if (!StringUtils.EqualsI(name, "MSDASQL"))
                       list.Add(MakeOleDbConnector(name, description));
                }
            }
        }

        /// <summary>
        /// Each value name under this key is an installed driver name. When the key is missing,
        /// nothing is added. Registry.LocalMachine follows the process bitness, so a 32-bit process
        /// sees the 32-bit driver list.
        /// </summary>
        static void AddOdbcConnectors(ICollection<DatabaseConnectorInfo> list)
        {
            using (var drivers = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ODBC\ODBCINST.INI\ODBC Drivers"))
                if (drivers != null)
                    foreach (var driver in drivers.GetValueNames())
                        list.Add(MakeOdbcConnector(driver));
        }

        /// <summary>
        /// Collects all discovered connectors, adds the built-in ones and returns them ordered for
        /// display. The HashSet removes duplicates by reference only, so the static instances that
        /// FromFactoryRow returns are not added twice, but two OLE DB connectors built for the same
        /// provider would both remain.
        /// </summary>
        public static List<DatabaseConnectorInfo> GetInstalledConnectors()
        {
            var set = new HashSet<DatabaseConnectorInfo>();
            AddRegisteredConnectors(set);
            AddOleDbConnectors(set);
            AddOdbcConnectors(set);
            set.Add(SqlServer);
            set.Add(PostgreSql);
            // Adds ODP.NET only when it is not already registered and the registry shows a client
            // install. The path probe itself runs only when the connector is missing, because &&
            // short-circuits.
            if (!set.Contains(Oracle) && !string.IsNullOrEmpty(GetOracleDataAccessPath()))
                set.Add(Oracle);

            if (!set.Contains(Db2) && !string.IsNullOrEmpty(GetIbmDataDb2Path()))
                set.Add(Db2);

            var lookup = set.ToLookup(c => c.DatabaseType);
            var prioritizedSet = new List<DatabaseConnectorInfo>();
            var deprioritizedSet = new List<DatabaseConnectorInfo>();

            // Enum.GetValues returns members in ascending numeric order. The first member is
            // skipped and Unknown is appended, so connectors of type Unknown are visited last.
            var othersBack = Enum.GetValues(typeof(DatabaseType)).Cast<DatabaseType>().Skip(1).ToList();
            othersBack.Add(DatabaseType.Unknown);
            foreach (var type in othersBack)
            {
                // For a type with no canonical connector, known stays null, so every connector of
                // that type goes to the deprioritized list.
                byDatabaseType.TryGetValue(type, out var known);
                foreach (var connector in lookup[type])
                    if (connector == known)
                        prioritizedSet.Add(connector);
                    else
                        deprioritizedSet.Add(connector);
            }
            // All canonical connectors come first in type order, followed by every other connector
            // in type order. For example, {SqlServer, SQL Server ODBC, Oracle, OracleSystemData}
            // becomes [SqlServer, Oracle, SQL Server ODBC, OracleSystemData]. Within one type,
            // HashSet enumeration order decides.
            prioritizedSet.AddRange(deprioritizedSet);
            return prioritizedSet;
        }

        /// <summary>
        /// Maps an OLE DB provider name to a database family by fixed name tests, applied in order
        /// with the first match winning. The provider must not be null.
        /// </summary>
        public static DatabaseType RecognizeOleDbProvider(string provider)
        {
            // Oracle is tested first, and "Oracle" may appear anywhere in the name. So
            // "OraOLEDB.Oracle" matches, and so would any provider name containing that word,
            // before the other tests run.
            var isOracle = provider.IndexOf(OracleOleDbCodeName, StringComparison.InvariantCultureIgnoreCase) >= 0 || provider.StartsWith("MSDAORA", StringComparison.InvariantCultureIgnoreCase);
            if (isOracle)
                return DatabaseType.Oracle;
            var isMsAccess = provider.StartsWith("Microsoft.ACE.OLEDB.", StringComparison.InvariantCultureIgnoreCase) || provider.StartsWith("Microsoft.JET.OLEDB.", StringComparison.InvariantCultureIgnoreCase);
            if (isMsAccess)
                return DatabaseType.MSAccess;
            // Every SQL Server test is a case-insensitive prefix test, so "SQLNCLI11" matches and
            // "MSOLEDBSQL19" matches.
            var isSqlServer = provider.StartsWith("MSOLEDBSQL", StringComparison.InvariantCultureIgnoreCase) || provider.StartsWith("SQLOLEDB", StringComparison.InvariantCultureIgnoreCase) || provider.StartsWith("SQLNCLI", StringComparison.InvariantCultureIgnoreCase) || provider.StartsWith("SQLXMLOLEDB", StringComparison.InvariantCultureIgnoreCase);
            if (isSqlServer)
                return DatabaseType.SqlServer;
            var isDb2 = provider.StartsWith("IBMDADB2", StringComparison.InvariantCultureIgnoreCase) || provider.StartsWith("DB2OLEDB", StringComparison.InvariantCultureIgnoreCase);
            if (isDb2)
                return DatabaseType.Db2;
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Removes ODBC brace quoting. A value wrapped in { } loses the braces, and each doubled
        /// "}}" inside becomes one "}". For example, "{A}}B}" becomes "A}B" and "{}" becomes the
        /// empty string. Values without both braces are returned unchanged. The value must not be
        /// null.
        /// </summary>
        public static string UnescapeOdbcValue(string value)
        {
            if (value.StartsWith(@"{") && value.EndsWith(@"}"))
                value = value
                    .Substring(1, value.Length - 2)
                    .Replace(@"}}", @"}");
            return value;
        }

        /// <summary>
        /// Maps an ODBC driver name to a database family, with the first matching test winning. The
        /// name is unescaped first so braced names from connection strings match the bare registry
        /// names.
        /// </summary>
        public static DatabaseType RecognizeOdbcDriver(string driver)
        {
            driver = UnescapeOdbcValue(driver);
            var isOracle = driver.IndexOf(OracleOleDbCodeName, StringComparison.InvariantCultureIgnoreCase) >= 0;
            if (isOracle)
                return DatabaseType.Oracle;
            // StartsWith without a comparison argument is culture-sensitive and case-sensitive, so
            // only this exact casing of "MySQL ODBC" matches. The Db2 test below works the same
            // way.
            var isMySql = driver.StartsWith("MySQL ODBC");
            if (isMySql)
                return DatabaseType.MySql;
            var isDb2 = driver.StartsWith("IBM DB2 ODBC");
            if (isDb2)
                return DatabaseType.Db2;
            // Either end of the name can match. "SQL Server Native Client 11.0" matches the prefix
            // test, and "ODBC Driver 17 for SQL Server" matches the suffix test.
            var isSqlServer = driver.StartsWith("SQL SERVER", StringComparison.InvariantCultureIgnoreCase) || driver.EndsWith("SQL SERVER", StringComparison.InvariantCultureIgnoreCase);
            if (isSqlServer)
                return DatabaseType.SqlServer;
            var msAccessIndex = driver.IndexOf("Microsoft Access", StringComparison.InvariantCultureIgnoreCase);
            if (msAccessIndex >= 0)
                return DatabaseType.MSAccess;
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Finds Oracle.DataAccess.dll from the ODP.NET registry key, or returns the empty string.
        /// The highest version subkey is chosen, its DllPath value is read, and the fixed relative
        /// path is joined to that file's directory. For example, DllPath "C:\x\bin\a.dll" yields
        /// "C:\x\bin\ODP.NET\bin\4\Oracle.DataAccess.dll". The log callback is optional.
        /// </summary>
        public static string GetOracleDataAccessPath(Action<LogSeverity, Exception, string> log = null)
        {
            var reg = "HKEY_LOCAL_MACHINE";
            var subKey = @"SOFTWARE\Oracle\ODP.NET";
            Version maxVersion = null;
            Exception caught = null;
            var foundSubKey = false;
            var foundPath = false;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    foundSubKey = key != null;
                    if (foundSubKey)
                    {
                        // Subkey names that Version.TryParse rejects are ignored. That includes a
                        // single number such as "4", because at least two components are needed.
                        var versions = key!.GetSubKeyNames()
                        .Select(n => Version.TryParse(n, out var version) ? version : null)
                        .Where(v => v != null)
                        .ToList();
                        if (versions.Count == 0)
                        {
                            log?.Invoke(LogSeverity.Error, null, $"Failed to locate version subkey in the registry under {key.Name} when trying to find an installation of the Oracle client libraries");
                            return "";
                        }

                        // Versions compare numerically, so "4.10" beats "4.9" even though it sorts
                        // lower as a string.
                        maxVersion = versions!.Max()!;
                        using (var versionKey = key.OpenSubKey(maxVersion.ToString()!))
                        {
                            var path = versionKey?.GetValue("DllPath") as string;
                            foundPath = !string.IsNullOrEmpty(path);
                            if (foundPath)
                            {
                                // Path.GetDirectoryName drops the last path segment. If DllPath
                                // holds a folder without a trailing backslash, that folder itself
                                // is dropped.
                                return Path.Combine(Path.GetDirectoryName(path!) ?? "", @"ODP.NET\bin\4\Oracle.DataAccess.dll");
                            }
                            else
                            {
                                log?.Invoke(LogSeverity.Error, null, $"Failed to find a value for DllPath in the registry under {key.Name}\\{maxVersion} when trying to find an installation of the Oracle client libraries");
                                return "";
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { caught = ex; }
    
            // Reached only when the key is missing or an exception was thrown, because every other
            // path has already returned. The flags record the last step that succeeded, so the
            // message points at the step that failed.
            if (!foundSubKey)
                log?.Invoke(LogSeverity.Error, caught, @"Oracle client libraries may not be installed. Failed to open registry key " + reg + @"\" + subKey);
            else if (!foundPath)
                log?.Invoke(LogSeverity.Error, caught, $"Failed to open registry key {reg}\\{subKey}\\{maxVersion} when trying to find an installation of the Oracle client libraries");
            else
                log?.Invoke(LogSeverity.Error, caught, $"Error encountered when trying to find an installation of the Oracle client libraries from the registry");
            return "";
        }

        /// <summary>
        /// Finds IBM.Data.DB2.dll from the DB2 installed-copies registry key, or returns the empty
        /// string. Each subkey is one installed copy, whose CurrentVersion subkey holds the version
        /// parts as strings. The copy with the highest version is chosen, and
        /// bin\netf40\IBM.Data.DB2.dll is joined to the directory of its "DB2 Path Name" value.
        /// </summary>
        public static string GetIbmDataDb2Path(Action<LogSeverity, Exception, string> log = null)
        {
            var reg = "HKEY_LOCAL_MACHINE";
            var subKey = @"SOFTWARE\IBM\DB2\InstalledCopies";
            var instanceName = "";
            var foundSubKey = false;
            var foundPath = false;
            Exception caught = null;
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    foundSubKey = key != null;
                    if (foundSubKey)
                    {
                        var versions = key!.GetSubKeyNames()
                        .Select(name =>
                        {
                            // Any failure for a copy is caught here and drops only that copy: a
                            // missing CurrentVersion key, a missing value or a non-numeric string.
                            try
                            {
                                var curVersionKey = key.OpenSubKey(name + @"\CurrentVersion");
                                var major = int.Parse((string)curVersionKey.GetValue("Version"));
                                var minor = int.Parse((string)curVersionKey.GetValue("Release"));
                                var buildMajor = int.Parse((string)curVersionKey.GetValue("Modification"));
                                var buildMinor = int.Parse((string)curVersionKey.GetValue("Fix Level"));
                                var ver = new Version(major, minor, buildMajor, buildMinor);
                                return (ver, name);
                            }
                            catch
                            {
                                return ((Version)null, "");
                            }
                        })
                        .Where(v => v.Item1 != null)
                        .OrderByDescending(p => p.Item1)
                        .ToList();
                        if (versions.Count == 0)
                        {
                            log?.Invoke(LogSeverity.Error, null, $"Failed to subkeys in the registry under {key.Name} when trying to find an installation of the IBM DB2 drivers");
                            return "";
                        }

                        // The copy name is kept outside the try so the failure messages below can
                        // name it.
                        instanceName = versions[0].Item2;
                        using (var versionKey = key.OpenSubKey(instanceName))
                        {
                            var path = versionKey?.GetValue("DB2 Path Name") as string;
                            foundPath = !string.IsNullOrEmpty(path);
                            if (foundPath)
                            {
                                // GetDirectoryName keeps "C:\IBM\SQLLIB" from "C:\IBM\SQLLIB\",
                                // giving C:\IBM\SQLLIB\bin\netf40\IBM.Data.DB2.dll. Without the
                                // trailing backslash the result would start at C:\IBM.
                                return Path.Combine(Path.GetDirectoryName(path!) ?? "", @"bin\netf40\IBM.Data.DB2.dll");
                            }
                            else
                            {
                                log?.Invoke(LogSeverity.Error, null, $"Failed to find a value for DllPath in the registry under {key.Name}\\{instanceName} when trying to find an installation of the IBM DB2 drivers");
                                return "";
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { caught = ex; }
            // Reached only when the key is missing or an exception was thrown. The flags record
            // the last step that succeeded, so the message names the step that failed.
            if (!foundSubKey)
                log?.Invoke(LogSeverity.Error, caught, $"Failed to open registry key {reg}\\{subKey} when trying to find an installation of the IBM DB2 drivers");
            else if (!foundPath)
                log?.Invoke(LogSeverity.Error, caught, $"Failed to open registry key {reg}\\{subKey}\\{instanceName} when trying to find an installation of the IBM DB2 drivers");
            else
                log?.Invoke(LogSeverity.Error, caught, $"Error encountered when trying to find an installation of the IBM DB2 drivers from the registry");
            return "";
        }
      
        /// <summary>
        /// Finds the entry in a connector list, such as one from GetInstalledConnectors, that
        /// corresponds to a saved invariant and connection string. It returns null when none fits.
        /// An empty invariant always yields the static SqlServer connector, even if the list lacks
        /// it.
        /// </summary>
        public static DatabaseConnectorInfo Match(List<DatabaseConnectorInfo> list, string invariant, string connectionString)
        {
            if (string.IsNullOrEmpty(invariant))
                return SqlServer;
            else if (StringUtils.EqualsI(invariant, OleDbInvariant))
            {
                try { 
                    // A malformed connection string makes the builder throw; that is caught, and
                    // null is returned. A missing Provider keyword yields an empty string, which
                    // matches only a connector whose OleDbProvider is also empty.
                    var provider = new OleDbConnectionStringBuilder(connectionString).Provider;
                    return list.FirstOrDefault(c => c.Invariant == OleDbInvariant && StringUtils.EqualsI(c.OleDbProvider, provider));
                }
                catch { return null; }
            }
            else if (StringUtils.EqualsI(invariant, OdbcInvariant))
            {
                try { 
                    // The Driver keyword is unescaped so that a braced value compares equal to the
                    // bare name from the registry.
                    var driver = UnescapeOdbcValue(new OdbcConnectionStringBuilder(connectionString).Driver);
                    return list.FirstOrDefault(c => c.Invariant == OdbcInvariant && StringUtils.EqualsI(c.OdbcDriver, driver));
                }
                catch { return null; }
            }
            else
                return list.FirstOrDefault(c => StringUtils.EqualsI(c.Invariant, invariant));
        }

        /// <summary>
        /// Fits the AppDomain.AssemblyResolve signature. It handles only requests whose simple name
        /// is Oracle.DataAccess or IBM.Data.DB2, ignoring case and version, and loads the DLL that
        /// the registry probes locate. Null means this handler could not supply the assembly,
        /// including when LoadFrom fails, which is logged.
        /// </summary>
        public static Assembly? ResolveProviderAssembly(ResolveEventArgs args, Action<LogSeverity, Exception, string> log)
        {
            var unpackedName = new AssemblyName(args.Name);
            string? path = null;
            var oracleName = "Oracle.DataAccess";
            if (StringUtils.EqualsI(unpackedName.Name, oracleName))
                path = GetOracleDataAccessPath(log);
            else if (StringUtils.EqualsI(unpackedName.Name, "IBM.Data.DB2"))
                path = GetIbmDataDb2Path(log);
            if (!string.IsNullOrEmpty(path))
            {
                try
                {
                    return Assembly.LoadFrom(path);
                }
                catch (Exception ex)
                {
                    log?.Invoke(LogSeverity.Error, ex, $"Failed to load assembly from {path}");
                }
            }
            return null;
        }

        /// <summary>
        /// Resolves the factory and database family for a saved connection. The OLE DB test comes
        /// first, then ODBC, each triggered by either the invariant or a code name. The family
        /// comes from the Provider or Driver keyword, so a malformed connection string makes the
        /// builders throw to the caller. Otherwise the family comes from the factory's class name.
        /// </summary>
        public static (DbProviderFactory Factory, DatabaseType Type) GetFactoryAndType(string codeName, string invariant, string connectionString)
        {
            if (StringUtils.EqualsI(invariant, OleDbInvariant) ||
                StringUtils.EqualsI(codeName, OleDbCodeName) ||
                StringUtils.EqualsI(codeName, OracleOleDbCodeName) ||
                StringUtils.EqualsI(codeName, MsAccessCodeName))
            {
                var provider = new OleDbConnectionStringBuilder(connectionString).Provider;
                // If Provider is missing, the builder returns an empty string, which
                // RecognizeOleDbProvider classifies as Unknown.
                return (OleDbFactory.Instance, DatabaseConnectorInfo.RecognizeOleDbProvider(provider));
            }
            else if (StringUtils.EqualsI(invariant, OdbcInvariant) ||
                     StringUtils.EqualsI(codeName, OdbcCodeName) ||
                     StringUtils.EqualsI(codeName, MySqlOdbcCodeName))
            {
                var driver = new OdbcConnectionStringBuilder(connectionString).Driver;
                return (OdbcFactory.Instance, RecognizeOdbcDriver(driver));
            }
            else
            {
                // A code name fills in the invariant only when the invariant is empty. For
                // example, codeName "SqlServer" with an empty invariant becomes
                // "System.Data.SqlClient".
                if (string.IsNullOrEmpty(invariant) && !string.IsNullOrEmpty(codeName) && byCodeName.TryGetValue(codeName, out var descriptor) && descriptor != null)
                    invariant = descriptor.Invariant;
                if (!string.IsNullOrEmpty(invariant))
                {
                    var factory = GetFactory(invariant);
                    if (factory != null)
                    {
                        byFactoryClassName.TryGetValue(factory.GetType().Name, out var val);
                        // A factory whose class is not in byFactoryClassName still works but is
                        // reported as Unknown.
                        return (factory, val != null ? val.DatabaseType : DatabaseType.Unknown);
                    }
                }
            }
            // Reached when there is neither a usable invariant nor a factory; callers receive a
            // null factory.
            return (null, DatabaseType.Unknown);
        }

        /// <summary>
        /// Resolves the factory and database family, then hands both to ScopedDbConnection along
        /// with the open flag. Exceptions from parsing the connection string in GetFactoryAndType
        /// propagate out of this method.
        /// </summary>
        public static ScopedDbConnection CreateConnection(string codeName, string invariant, string connectionString, bool open)
        {
            var (factory, type) = GetFactoryAndType(codeName, invariant, connectionString);
            return new ScopedDbConnection(factory, connectionString, type, open);
        }

        /// <summary>
        /// Keyed case-insensitively. A failed lookup is stored as null, so DbProviderFactories is
        /// not asked again for that invariant, while the Oracle and Db2 fallbacks below run on
        /// every call. Under concurrency, GetOrAdd may run the value factory more than once for a
        /// key.
        /// </summary>
        static ConcurrentDictionary<string, DbProviderFactory?> pfs = new ConcurrentDictionary<string, DbProviderFactory?>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Retrieves a DbProviderFactory by its invariant name, caching the result.
        /// </summary>
        public static DbProviderFactory GetFactory(string invariant)
        {
            DbProviderFactory? fact = null;
            fact = pfs.GetOrAdd(invariant, (inv) =>
            {
                try { return DbProviderFactories.GetFactory(invariant); } catch { return null; }
            });
            if (fact != null)
                return fact;
            // The fallbacks reference the provider types directly, inside separate methods. If a
            // provider assembly cannot load, the failure surfaces when that method is compiled and
            // called inside the SafeCall lambda, where it is caught and returned as null.
            if (invariant == Oracle.Invariant)
                return SafeCall(() => GetOracleFactory())!;
            else if (invariant == Db2.Invariant)
                return SafeCall(() => GetDb2Factory())!;
            else
                return null!;
        }

        /// <summary>
        /// Parses a connection string with this connector's own provider and returns null when
        /// there is no factory, the factory offers no builder, or parsing fails. It then overwrites
        /// Provider or Driver with this connector's value. For example, "Provider=X;Data Source=a"
        /// on an ACE connector comes back with ACE as its Provider. Every connector built in this
        /// class sets at most one of those two fields.
        /// </summary>
        public DbConnectionStringBuilder? CreateConnectionStringBuilder(string connectionString)
        {
            var factory = GetFactory(Invariant);
            DbConnectionStringBuilder builder = null;
            if (factory != null)
                builder = factory.CreateConnectionStringBuilder();
            if (builder == null)
                return null;
            try
            {
                builder.ConnectionString = connectionString;
            }
            catch
            {
                return null;
            }
            if (!string.IsNullOrEmpty(OleDbProvider))
                builder["Provider"] = OleDbProvider;
            else if (!string.IsNullOrEmpty(OdbcDriver))
                builder["Driver"] = OdbcDriver;
            return builder;
        }

        /// <summary>
        /// Runs the delegate and turns any exception into null. It is used where building a
        /// provider factory may fail because an assembly is missing.
        /// </summary>
        public static T? SafeCall<T>(Func<T?> create) where T: class
        {
            try
            {
                return create();
            }
            catch 
            { 
                return null; 
            }
        }

        /// <summary>
        /// Kept as its own method so that the ODP.NET assembly is needed only when this method
        /// actually runs.
        /// </summary>
        static DbProviderFactory GetOracleFactory()
        {
            return global::Oracle.DataAccess.Client.OracleClientFactory.Instance;
        }

        /// <summary>
        /// Kept as its own method so that the IBM DB2 assembly is needed only when this method
        /// actually runs.
        /// </summary>
        static DbProviderFactory GetDb2Factory()
        {
            return IBM.Data.DB2.DB2Factory.Instance;
        }

        /// <summary>
        /// Adds a single array-valued parameter for a list of values, but only for an ODP.NET
        /// factory and only for the item types "number" and "varchar2(4000)", both matched exactly.
        /// The factory is recognized by its type name string, so no Oracle types load for other
        /// providers. Any exception while adding is swallowed; false means no parameter was added.
        /// </summary>
        public static bool AddListParameter(DbCommand command, DbProviderFactory factory, string name, string itemType, Func<Array> getValues)
        {
            if (factory.GetType().FullName == "Oracle.DataAccess.Client.OracleClientFactory")
            {
                if (itemType == "number" || itemType == "varchar2(4000)")
                {
                    try {
                        AddOracleListParameter(command, name, itemType, getValues);
                        return true;
                    }
                    catch {}
                }
            }
            return false;
        }

        /// <summary>
        /// Binds the values as an Oracle collection of the built-in SYS.ODCINUMBERLIST or
        /// SYS.ODCIVARCHAR2LIST type. The command must be an OracleCommand, or the cast throws and
        /// AddListParameter returns false. getValues runs only here, after the provider checks have
        /// passed.
        /// </summary>
        static void AddOracleListParameter(DbCommand command, string name, string itemType, Func<Array> getValues)
        {
            var parameter = ((global::Oracle.DataAccess.Client.OracleCommand)command).CreateParameter();
            parameter.OracleDbType = global::Oracle.DataAccess.Client.OracleDbType.Array;
            parameter.UdtTypeName = StringUtils.EqualsI(itemType, "number") ? "SYS.ODCINUMBERLIST" : "SYS.ODCIVARCHAR2LIST";
            parameter.ParameterName = name;
            Array declaredValue = getValues();
            // The wrapper is chosen by the runtime array type, not by itemType. A double[] becomes
            // an OdciNumberList, and anything else must cast to string[]; any other array type
            // throws, which AddListParameter catches, returning false.
            if (declaredValue is double[] values)
                parameter.Value = new OdciNumberList() { Array = values };
            else
                parameter.Value = new OdciVarchar2List() { Array = (string[])declaredValue };
            command.Parameters.Add(parameter);
        }
    }
}
