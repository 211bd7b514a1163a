using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>The kinds of backup the maintenance agent takes.</summary>
    public enum DbBackupType
    {
        Full,
        Diff,
        Log
    }

    /// <summary>
    /// Backup and restore of the app database. SQL Server only: the files are written and read by
    /// the database server, at paths the server sees.
    /// </summary>
    public partial class DbContext
    {
        void RequireSqlServer(string operation)
        {
            if (!(Dialect is SqlServerDialect))
                throw new DbContextException(DbErrorCode.NotSupported, $"{operation} is done on SQL Server only; this connection is {Dialect?.Name}.");
        }

        /// <summary>
        /// Backs up the connection's database to the file. A log backup of a database in the
        /// simple recovery model is not possible: false is returned and nothing is written.
        /// </summary>
        public bool BackupDatabase(DbBackupType type, string filePathOnDbServer)
        {
            RequireSqlServer("Backup");
            var database = Dialect.QuoteIdentifier(Connection.Database);
            if (type == DbBackupType.Log)
            {
                var recoveryModel = Connection.QuerySingle<string>("select recovery_model_desc from sys.databases where name = db_name();", null, Transaction);
                if (string.Equals(recoveryModel, "SIMPLE", StringComparison.OrdinalIgnoreCase))
                    return false;
                Connection.Execute($"backup log {database} to disk = @path with init;", new { path = filePathOnDbServer }, Transaction, commandTimeout: 0);
                return true;
            }
            var differential = type == DbBackupType.Diff ? ", differential" : "";
            Connection.Execute($"backup database {database} to disk = @path with init{differential};", new { path = filePathOnDbServer }, Transaction, commandTimeout: 0);
            return true;
        }

        /// <summary>
        /// Restores a database from a full backup, then the differential one if given, then the
        /// log backups in order, and recovers it. While the backups are being applied the database
        /// cannot be used: restoreCompletedNotAllLogsApplied is true from the first restore until
        /// the database is recovered, so a failure in between is known to leave it unusable.
        /// </summary>
        public void RestoreDatabase(string databaseName, string fullBackupPath, string diffBackupPath, IEnumerable<string> logBackupPaths, out bool restoreCompletedNotAllLogsApplied)
        {
            RequireSqlServer("Restore");
            restoreCompletedNotAllLogsApplied = false;
            var database = Dialect.QuoteIdentifier(databaseName);
            if (Connection.QuerySingle<int>("select count(*) from sys.databases where name = @databaseName;", new { databaseName }, Transaction) > 0)
                Connection.Execute($"alter database {database} set single_user with rollback immediate;", null, Transaction, commandTimeout: 0);
            Connection.Execute($"restore database {database} from disk = @path with replace, norecovery;", new { path = fullBackupPath }, Transaction, commandTimeout: 0);
            restoreCompletedNotAllLogsApplied = true;
            if (!string.IsNullOrEmpty(diffBackupPath))
                Connection.Execute($"restore database {database} from disk = @path with norecovery;", new { path = diffBackupPath }, Transaction, commandTimeout: 0);
            foreach (var logPath in logBackupPaths ?? Enumerable.Empty<string>())
                Connection.Execute($"restore log {database} from disk = @path with norecovery;", new { path = logPath }, Transaction, commandTimeout: 0);
            Connection.Execute($"restore database {database} with recovery;", null, Transaction, commandTimeout: 0);
            Connection.Execute($"alter database {database} set multi_user;", null, Transaction, commandTimeout: 0);
            restoreCompletedNotAllLogsApplied = false;
        }

        /// <summary>When the database was last restored, and from which file; null when never.</summary>
        public DbRestoreDetails LastRestoreDetails(string databaseName)
        {
            RequireSqlServer("Restore history");
            return Connection.QueryFirstOrDefault<DbRestoreDetails>(@"
select top(1) rh.restore_date as [Time], bmf.physical_device_name as [From]
from msdb.dbo.restorehistory rh
join msdb.dbo.backupset bs on bs.backup_set_id = rh.backup_set_id
join msdb.dbo.backupmediafamily bmf on bmf.media_set_id = bs.media_set_id
where rh.destination_database_name = @databaseName
order by rh.restore_date desc;", new { databaseName }, Transaction);
        }
    }
}
