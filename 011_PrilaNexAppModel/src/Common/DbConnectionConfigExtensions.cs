using System;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.AppModel
{
    public static class DbConnectionConfigExtensions
    {
        /// <summary>
        /// A connection of the config, not opened. readOnly declares read-only intent (SQL Server's
        /// ApplicationIntent, which routes to a readable secondary where there is one); without
        /// connectToActualDatabase the connection goes to the server's own database (master,
        /// postgres), as backing up or restoring the configured database needs.
        /// </summary>
        public static ScopedDbConnection Create(this DbConnectionConfig config, bool readOnly = false, bool connectToActualDatabase = true)
        {
            var (factory, type) = DatabaseConnectorInfo.GetFactoryAndType(null, config.ProviderName, config.ConnectionString);
            var connectionString = config.ConnectionString;
            if (readOnly && type == DatabaseType.SqlServer || !connectToActualDatabase && (type == DatabaseType.SqlServer || type == DatabaseType.PostgreSQL))
            {
                var builder = factory.CreateConnectionStringBuilder();
                builder.ConnectionString = connectionString;
                if (readOnly && type == DatabaseType.SqlServer)
                    builder["ApplicationIntent"] = "ReadOnly";
                if (!connectToActualDatabase)
                    builder["Database"] = type == DatabaseType.SqlServer ? "master" : "postgres";
                connectionString = builder.ConnectionString;
            }
            return new ScopedDbConnection(factory, connectionString, type, false);
        }
    }
}
