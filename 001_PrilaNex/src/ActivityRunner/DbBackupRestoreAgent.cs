/*
 * Runs scheduled database maintenance on a one-shot timer, either taking backups into a primary
 * folder or, when only a restore folder is set, restoring the database from the newest chain of
 * backup files found there. The constructor and each tick call ScheduleNext, which trims old
 * backups, copies survivors to a secondary folder and works out how long to wait and which backup
 * type to take next. ChangeTimer stores that type and delay under lockObj, and OnTimerTick reads
 * them back under the same lock. Backup file names carry the backup type and the time taken, and
 * every date decision is made from those names rather than from file timestamps.
 */
using PrilaNex.net;
using System;
using System.Linq;
using System.IO;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Specialized;
using PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.ActivityRunner
{
    public class DbBackupRestoreAgent
    {
        /// <summary>
        /// Guards backupType, timer, remainingDueTime and stopped, which the constructor, timer
        /// callbacks and Stop share.
        /// </summary>
        private readonly object lockObj = new object();
        private ConfigSettings configSettings;
        private Settings settings;
        /// <summary>
        /// The type the last scheduling chose; null until one is chosen, and a null passed to
        /// ChangeTimer leaves it unchanged.
        /// </summary>
        private DbBackupType? backupType;
        /// <summary>
        /// One-shot timer: it has no period and is armed again only through ChangeTimer.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Milliseconds still to wait after the timer fires; zero or below means the wait is over.
        /// </summary>
        private double remainingDueTime;
        private bool stopped;

        public DbBackupRestoreAgent(ConfigSettings configSettings)
        {
            this.configSettings = configSettings;
            settings = configSettings.DatabaseMaintenance;
            // The timer starts disarmed and fires only after ChangeTimer gives it a due time.
            timer = new Timer(OnTimerTick);
            // OnTimerTick checks PrimaryBackupFolder first, so a restore folder is ignored
            // whenever both are set.
            if (!string.IsNullOrEmpty(settings.PrimaryBackupFolder) && !string.IsNullOrEmpty(settings.RestoreFolder))
                Logger.LogMessage(LogSeverity.Warning, "Automatic restore will be disabled because PrimaryBackupFolder is set.");
            // Passing succeeded as true makes the first schedule come from the existing files
            // instead of the retry delay.
            ScheduleNext(true, false);
        }

        public void Stop()
        {
            lock (lockObj)
            {
                // Once this is set, ChangeTimer and OnTimerTick return early, so neither touches
                // the null timer. A tick already past the lock can still finish its backup, but
                // its rescheduling is then dropped.
                stopped = true;
                timer.Change(Timeout.Infinite, Timeout.Infinite);
                timer.Dispose();
                timer = null;
            }
        }

        private void OnTimerTick(object state)
        {
            // Snapshots taken under the lock, so the slow backup or restore below runs without
            // holding it.
            DbBackupType? backupType;
            ConfigSettings configSettings;
            lock (lockObj)
            {
                if (stopped)
                    return;
                // A wait longer than the timer holds is armed again for the rest when it fires.
                if (remainingDueTime > 0)
                {
                    ChangeTimer(null, remainingDueTime);
                    return;
                }
                backupType = this.backupType;
                configSettings = this.configSettings;
            }
            bool logFailedBecauseSimpleMode = false;
            bool succeeded = true;
            // Backup mode takes precedence over restore mode, as CanRestore also states.
            if (!string.IsNullOrEmpty(settings.PrimaryBackupFolder))
            {
                // backupType stays null if scheduling has failed every time so far. The tick then
                // skips the backup and schedules again as if it had succeeded.
                if (backupType != null)
                    TakeBackup(backupType.Value, configSettings, out logFailedBecauseSimpleMode, out succeeded);
            }
            else if (!string.IsNullOrEmpty(settings.RestoreFolder))
            {
                succeeded = RestoreFromBackup(configSettings);
            }
            else
            {
                // With neither folder set, nothing runs and the agent keeps polling at
                // RetryDueTime.
                ChangeTimer(backupType, settings.RetryDueTime);
                return;
            }
            // A failed backup or restore, including a restore skipped because nothing newer
            // exists, leads to the retry delay instead of a computed slot.
            ScheduleNext(succeeded, logFailedBecauseSimpleMode);
        }

        /// <summary>
        /// Schedules the next check; when the folders or the database cannot be read for that, the
        /// failure is logged and the timer retries after RetryDueTime.
        /// </summary>
        private void ScheduleNext(bool succeeded, bool logFailedBecauseSimpleMode)
        {
            try
            {
                // Any exception here comes from listing the folders or querying the last restore,
                // which is why the catch below falls back to the retry delay.
                ScheduleNextCheckAndDeleteOldBackups(ChangeTimer, configSettings, succeeded, logFailedBecauseSimpleMode);
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Warning, ex, "Failed to schedule the next database maintenance");
                // The null type keeps the previously chosen backup type for the retry.
                ChangeTimer(null, settings.RetryDueTime);
            }
        }

        private static void TakeBackup(DbBackupType backupType, ConfigSettings configSettings, out bool logFailedBecauseSimpleMode, out bool succeeded)
        {
            var settings = configSettings.DatabaseMaintenance;
            // The name is prefix, type name, underscore and local time in DateFormat. That is the
            // form ParseFileName reads back, for example
            // "PrilaNexDb_Full_2020_01_02_03_04_05_006.bak".
            var filePathOnDbServer = Path.Combine(settings.PrimaryBackupFolderOnDbServer, settings.BackupPrefix + backupType + "_" + DateTime.Now.ToString(DateFormat, CultureInfo.InvariantCulture) + ".bak");
            logFailedBecauseSimpleMode = false;
            succeeded = false;
            try
            {
                using (var conn = configSettings.PrilaNexDbConnectionString.Create(connectToActualDatabase: false))
                {
                    var dbContext = new DbContext(conn, configSettings.BlobStorageProvidersConfig);
                    dbContext.OpenConnection();
                    // A false return is not a failure here. succeeded stays true, and the flag
                    // makes the scheduler count the next log backup from now instead of from the
                    // newest log file.
                    if (!dbContext.BackupDatabase(backupType, filePathOnDbServer))
                        logFailedBecauseSimpleMode = true;
                }
                succeeded = true;
            }
            catch (Exception ex)
            {
                // Only exceptions leave succeeded false.
                Logger.LogException(LogSeverity.Warning, ex, "Failed to take a " + backupType + " backup");
            }
        }

        private static bool RestoreFromBackup(ConfigSettings configSettings)
        {
            var settings = configSettings.DatabaseMaintenance;
            ILookup<DbBackupType, BackupInfo> backupsByType;
            try
            {
                // GetBackups sorts newest first, so FirstOrDefault on each group below gives the
                // newest file of that type.
                backupsByType = GetBackups(settings.RestoreFolder, settings.RestoreFolderOnDbServer, settings.RestorePrefix)
                    .ToLookup(backup => backup.BackupType);
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Warning, ex, "Failed to read the restore folder");
                return false;
            }
            var lastFullBackup = backupsByType[DbBackupType.Full].FirstOrDefault();
            // Without a full backup there is nothing to restore, and the false result schedules a
            // retry.
            if (lastFullBackup == null)
                return false;
            var lastDiffBackup = backupsByType[DbBackupType.Diff].FirstOrDefault();
            // A differential that is not newer than the newest full backup cannot extend it, so
            // only the full backup is used.
            if (lastDiffBackup != null && lastDiffBackup.Time <= lastFullBackup.Time)
                lastDiffBackup = null;
            // These are the log files at or after the base backup (the diff if there is one,
            // otherwise the full), still ordered newest first.
            var logBackups = backupsByType[DbBackupType.Log].Where(backup => backup.Time >= (lastDiffBackup ?? lastFullBackup).Time).ToList();
            bool restoreStarted = false;
            bool restoreCompletedNotAllLogsApplied = false;
            try
            {
                using (var conn = configSettings.MasterDbConnectionString.Create(connectToActualDatabase: false))
                {
                    var dbContext = new DbContext(conn, configSettings.BlobStorageProvidersConfig);
                    dbContext.OpenConnection();

                    // The newest file in the chain decides whether the chain is newer than what
                    // the database last restored.
                    var lastBackup = logBackups.FirstOrDefault() ?? lastDiffBackup ?? lastFullBackup;
                    var lastRestore = dbContext.LastRestoreDetails(configSettings.PrilaNexDbName);
                    if (lastRestore != null)
                    {
                        // Extract the backup time. This is more reliable than the restore time which is always server time.
                        DateTime backupTime;
                        // If the restored file's name does not parse with RestorePrefix, the
                        // server's restore time is compared instead.
                        if (!ParseFileName(lastRestore.From, settings.RestorePrefix, out _, out backupTime))
                            backupTime = lastRestore.Time;
                        // Returning false when nothing newer exists sends the caller to the retry
                        // delay, which is 15 minutes in restore mode.
                        if (lastBackup.Time <= backupTime)
                            return false;
                    }

                    // Set before RestoreDatabase, so the catch can tell a failure while reading
                    // the last restore from one during the restore itself.
                    restoreStarted = true;
                    // Logs are reversed to oldest first, the order they are applied after the full
                    // and the optional diff.
                    dbContext.RestoreDatabase(configSettings.PrilaNexDbName, lastFullBackup.FilePathOnDbServer, lastDiffBackup?.FilePathOnDbServer, logBackups.Select(backup => backup.FilePathOnDbServer).Reverse(),
                        out restoreCompletedNotAllLogsApplied);
                    Logger.LogMessage(LogSeverity.Info, "Database restored successfully from backup taken at " + lastBackup.Time.ToString("dd/MMM/yyyy HH:mm:ss", CultureInfo.InvariantCulture));
                    configSettings.PrilaNexDbFound = true;
                }
            }
            catch (Exception ex)
            {
                // restoreCompletedNotAllLogsApplied is set through RestoreDatabase's out parameter
                // and picks the message.
                Logger.LogException(LogSeverity.Error, ex, restoreCompletedNotAllLogsApplied ? "Database restore is in an incomplete state and manual intervention is necessary to restore it properly" : "Failed to restore database");
                // After the restore has started, a failure that did not leave logs unapplied still
                // returns true, so the normal schedule follows and no retry happens.
                if (!restoreStarted)
                    return false;
                // FailFast ends the process at once without running finally blocks or further
                // code.
                if (restoreCompletedNotAllLogsApplied)
                    Environment.FailFast("Cannot continue because database restore is in an incomplete state.");
            }
            return true;
        }

        private static IEnumerable<BackupInfo> GetBackups(string folder, string folderOnDbServer, string backupPrefix)
        {
            var backups = new List<BackupInfo>();
            // The search pattern only pre-filters by prefix. Files whose remaining name does not
            // parse are skipped below, so those files are never listed, restored or deleted.
            foreach (var filePath in Directory.EnumerateFiles(folder, backupPrefix + "*.bak"))
            {
                if (ParseFileName(filePath, backupPrefix, out var backupType, out var time))
                {
                    backups.Add(new BackupInfo
                    {
                        BackupType = backupType,
                        FilePath = filePath,
                        FilePathOnDbServer = Path.Combine(folderOnDbServer, Path.GetFileName(filePath)),
                        Time = time,
                    });
                }
            }
            // Descending by time from the file name: newest first, which every caller relies on.
            backups.Sort((a, b) => b.Time.CompareTo(a.Time));
            return backups;
        }

        private static bool ParseFileName(string fileName, string backupPrefix, out DbBackupType backupType, out DateTime time)
        {
            // These defaults are only placeholders and are meaningful only when true is returned.
            backupType = DbBackupType.Full;
            time = DateTime.MinValue;
            // Example: prefix "PrilaNexDb_" and "PrilaNexDb_Full_2020_01_02_03_04_05_006.bak" give
            // Full at 2020-01-02 03:04:05.006. The type prefix matches any case.
            var str = Path.GetFileName(fileName).RemovePrefix(backupPrefix).RemoveSuffix(".bak");
            if (str.StartsWith("full_", StringComparison.InvariantCultureIgnoreCase))
            {
                backupType = DbBackupType.Full;
                str = str.Substring(5);
            }
            else if (str.StartsWith("diff_", StringComparison.CurrentCultureIgnoreCase))
            {
                backupType = DbBackupType.Diff;
                str = str.Substring(5);
            }
            else if (str.StartsWith("log_", StringComparison.InvariantCultureIgnoreCase))
            {
                backupType = DbBackupType.Log;
                str = str.Substring(4);
            }
            else
                return false;
            // Parsing is exact, so a missing milliseconds part or extra text after the time makes
            // the file count as not a backup.
            if (!DateTime.TryParseExact(str, DateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return false;
            return true;
        }

        private static void ScheduleNextCheckAndDeleteOldBackups(Action<DbBackupType?, double> changeTimer, ConfigSettings configSettings, bool succeeded, bool logFailedBecauseSimpleMode)
        {
            var settings = configSettings.DatabaseMaintenance;
            // && binds tighter than ||: the retry delay is used after a failure, or when neither
            // folder is set.
            if (!succeeded || string.IsNullOrEmpty(settings.PrimaryBackupFolder) && string.IsNullOrEmpty(settings.RestoreFolder))
            {
                changeTimer(null, settings.RetryDueTime);
                return;
            }
            if (!string.IsNullOrEmpty(settings.PrimaryBackupFolder))
            {
                // Trimming runs before the times are computed, and the last-backup times it
                // returns are read from the listing taken before deleting.
                var remainingBackups = DeleteOldBackups(settings.PrimaryBackupFolder, settings.BackupPrefix, settings.FullBackupRetentionCountPrimary, out var lastFullBackup, out var lastDiffBackup, out var lastLogBackup);
                if (!string.IsNullOrEmpty(settings.SecondaryBackupFolder))
                {
                    // The secondary folder is trimmed with its own retention count, and what
                    // survives in the primary is then copied over by name. Files already there are
                    // not overwritten, and failed copies are retried on the next schedule.
                    DeleteOldBackups(settings.SecondaryBackupFolder, settings.BackupPrefix, settings.FullBackupRetentionCountSecondary, out var lastFullBackupSecondary, out _, out _);
                    foreach (var backup in remainingBackups)
                    {
                        var secondaryFilePath = Path.Combine(settings.SecondaryBackupFolder, Path.GetFileName(backup.FilePath));
                        if (!File.Exists(secondaryFilePath))
                        {
                            try
                            {
                                File.Copy(backup.FilePath, secondaryFilePath);
                            }
                            catch { }
                        }
                    }
                }

                // A diff older than the newest full counts from that full, so diffs follow each
                // new full by the diff interval.
                if (lastDiffBackup < lastFullBackup)
                    lastDiffBackup = lastFullBackup;
                var now = DateTime.Now;
                // Whole days are added, then the time of day is replaced. For example, a last full
                // at Jan 2 14:00 with 7 days and BackupTime 03:00 gives Jan 9 03:00. With no full
                // backup at all, the date is near DateTime.MinValue, so a full backup starts at
                // once.
                var nextFull = lastFullBackup.AddDays(settings.FullBackupFrequencyInDays).Date.Add(settings.BackupTime);
                var nextDiff = lastDiffBackup.AddDays(settings.DiffBackupFrequencyInDays).Date.Add(settings.BackupTime);
                // A log interval of zero, below zero or NaN disables log backups. The simple-mode
                // flag counts from now so a refused log backup is not retried immediately.
                var nextLog = !(settings.LogBackupFrequencyInMinutes > 0) ? DateTime.MaxValue : (logFailedBecauseSimpleMode ? now : lastLogBackup).AddMinutes(settings.LogBackupFrequencyInMinutes);
                DbBackupType backupType;
                DateTime nextBackupTime;
                // An overdue full backup is taken at once, ahead of anything else.
                if (nextFull < now)
                {
                    backupType = DbBackupType.Full;
                    nextBackupTime = now;
                }
                else if (nextFull <= nextDiff)
                {
                    if (nextFull < nextLog)
                    {
                        backupType = DbBackupType.Full;
                        nextBackupTime = nextFull;
                    }
                    else
                    {
                        backupType = DbBackupType.Log;
                        nextBackupTime = nextLog;
                    }
                }
                else if (nextDiff < nextLog)
                {
                    backupType = DbBackupType.Diff;
                    nextBackupTime = nextDiff;
                }
                else
                {
                    backupType = DbBackupType.Log;
                    nextBackupTime = nextLog;
                }
                // A slot in the past fires at once.
                changeTimer(backupType, nextBackupTime < now ? 0 : (nextBackupTime - now).TotalMilliseconds);
            }
            else if (!string.IsNullOrEmpty(settings.RestoreFolder))
            {
                // The last restore time is moved back to the latest RestoreTime slot at or before
                // it. For example, a restore at Jan 5 02:00 with RestoreTime 04:00 gives Jan 4
                // 04:00, and one at 05:00 gives Jan 5 04:00. The next run is that slot plus
                // RestoreFrequencyInDays.
                var lastRestore = DateTime.MinValue;
                using (var conn = configSettings.MasterDbConnectionString.Create(connectToActualDatabase: false))
                {
                    var dbContext = new DbContext(conn, configSettings.BlobStorageProvidersConfig);
                    dbContext.OpenConnection();
                    // With no recorded restore, lastRestore stays DateTime.MinValue and the next
                    // restore runs at once.
                    lastRestore = dbContext.LastRestoreDetails(configSettings.PrilaNexDbName)?.Time ?? DateTime.MinValue;
                    if (lastRestore != DateTime.MinValue)
                    {
                        var today = lastRestore.Date.Add(settings.RestoreTime);
                        if (today > lastRestore)
                            lastRestore = today.AddDays(-1);
                        else
                            lastRestore = today;
                    }
                }
                var now = DateTime.Now;
                var next = lastRestore.AddDays(settings.RestoreFrequencyInDays);
                changeTimer(null, next < now ? 0 : (next - now).TotalMilliseconds);
            }
        }

        private static List<BackupInfo> DeleteOldBackups(string folder, string backupPrefix, int fullRetentionCount,
            out DateTime lastFullBackup, out DateTime lastDiffBackup, out DateTime lastLogBackup)
        {
            // The same path is passed for both folders because FilePathOnDbServer is not used when
            // trimming.
            var backups = GetBackups(folder, folder, backupPrefix);
            var grouped = backups.ToLookup(backup => backup.BackupType);
            lastFullBackup = grouped[DbBackupType.Full].FirstOrDefault()?.Time ?? DateTime.MinValue;
            lastDiffBackup = grouped[DbBackupType.Diff].FirstOrDefault()?.Time ?? DateTime.MinValue;
            lastLogBackup = grouped[DbBackupType.Log].FirstOrDefault()?.Time ?? DateTime.MinValue;
            // This is the full backup at index fullRetentionCount, counted from zero with the
            // newest first. Only files strictly older than it are deleted, so that full survives.
            // For example, a count of 2 with fulls F0 to F3 keeps F0, F1 and F2 and deletes F3 and
            // all files older than F2. With too few fulls the time is MinValue and nothing is
            // deleted.
            var firstRetainedFullBackup = grouped[DbBackupType.Full].ElementAtOrDefault(fullRetentionCount)?.Time ?? DateTime.MinValue;
            foreach (var backup in backups)
            {
                if (backup.Time < firstRetainedFullBackup)
                {
                    try
                    {
                        File.Delete(backup.FilePath);
                    }
                    catch { }
                }
            }
            // When a log newer than that full exists, every diff except the newest is deleted too.
            if (grouped[DbBackupType.Log].Any(backup => backup.Time > firstRetainedFullBackup))
            {
                foreach (var backup in grouped[DbBackupType.Diff])
                {
                    if (backup.Time < lastDiffBackup)
                    {
                        try
                        {
                            File.Delete(backup.FilePath);
                        }
                        catch { }
                    }
                }
            }
            // Files whose deletion failed are still listed, so the secondary copy includes them.
            return backups.Where(backup => File.Exists(backup.FilePath)).ToList();
        }

        private void ChangeTimer(DbBackupType? backupType, double dueTime)
        {
            lock (lockObj)
            {
                if (stopped)
                    return;
                // Only the type is kept when there is no new one, so a retry reuses the pending
                // type.
                if (backupType != null)
                    this.backupType = backupType.Value;
                // The timer holds at most int.MaxValue milliseconds (about 24.8 days); OnTimerTick
                // arms it again for the rest.
                remainingDueTime = dueTime - int.MaxValue;
                timer.Change((int)Math.Min(dueTime, int.MaxValue), Timeout.Infinite);
            }
        }

        /// <summary>
        /// Shared by the code that names backup files and the code that parses them. Changing it
        /// makes existing files unparsable, so they would no longer be restored or deleted.
        /// </summary>
        private const string DateFormat = "yyyy_MM_dd_HH_mm_ss_fff";

        public class Settings
        {
            public static Settings ParseSettings(NameValueCollection section)
            {
                // Without a section, every property keeps its default and no warnings are logged.
                if (section == null)
                    return new Settings();
                var settings = new Settings();
                settings.PrimaryBackupFolder = section["dbPrimaryBackupFolder"] ?? "";
                settings.PrimaryBackupFolderOnDbServer = section["dbPrimaryBackupFolderOnDbServer"] ?? "";
                // An empty server path falls back to the local folder, meaning the server sees the
                // same path.
                if (settings.PrimaryBackupFolderOnDbServer == "")
                    settings.PrimaryBackupFolderOnDbServer = settings.PrimaryBackupFolder;
                settings.SecondaryBackupFolder = section["dbSecondaryBackupFolder"] ?? "";
                // A missing key reads as "", fails to parse and logs the warning with the default.
                // Numbers are parsed with the current culture.
                if (double.TryParse(section["dbFullBackupFrequencyInDays"] ?? "", out var frequency))
                    settings.FullBackupFrequencyInDays = frequency;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbFullBackupFrequencyInDays must be a valid number. Using default value of {settings.FullBackupFrequencyInDays}"));
                if (int.TryParse(section["dbFullBackupRetentionCountPrimary"] ?? "", out var primaryRetention))
                    settings.FullBackupRetentionCountPrimary = primaryRetention;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbFullBackupRetentionCountPrimary must be a valid number. Using default value of {settings.FullBackupRetentionCountPrimary}"));
                if (int.TryParse(section["dbFullBackupRetentionCountSecondary"] ?? "", out var secondaryRetention))
                    settings.FullBackupRetentionCountSecondary = secondaryRetention;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbFullBackupRetentionCountSecondary must be a valid number. Using default value of {settings.FullBackupRetentionCountSecondary}"));
                if (double.TryParse(section["dbDiffBackupFrequencyInDays"] ?? "", out frequency))
                    settings.DiffBackupFrequencyInDays = frequency;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbDiffBackupFrequencyInDays must be a valid number. Using default value of {settings.DiffBackupFrequencyInDays}"));
                if (double.TryParse(section["dbLogBackupFrequencyInMinutes"] ?? "", out frequency))
                    settings.LogBackupFrequencyInMinutes = frequency;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbLogBackupFrequencyInMinutes must be a valid number. Using default value of {settings.LogBackupFrequencyInMinutes}"));
                // Only the time of day is kept; any date in the value is dropped.
                if (DateTime.TryParse(section["dbBackupTime"] ?? "", out var parsedTime))
                    settings.BackupTime = parsedTime.TimeOfDay;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbBackupTime must be a valid time. Using default value of {settings.BackupTime}"));
                var backupPrefix = section["dbBackupPrefix"];
                // The prefix is replaced only when the key exists, so an empty value gives an
                // empty prefix.
                if (backupPrefix != null)
                    settings.BackupPrefix = backupPrefix;
                settings.RestoreFolder = section["dbRestoreFolder"] ?? "";
                settings.RestoreFolderOnDbServer = section["dbRestoreFolderOnDbServer"] ?? "";
                if (settings.RestoreFolderOnDbServer == "")
                    settings.RestoreFolderOnDbServer = settings.RestoreFolder;
                if (double.TryParse(section["dbRestoreFrequencyInDays"] ?? "", out frequency))
                    settings.RestoreFrequencyInDays = frequency;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbRestoreFrequencyInDays must be a valid number. Using default value of {settings.RestoreFrequencyInDays}"));
                if (DateTime.TryParse(section["dbRestoreTime"] ?? "", out parsedTime))
                    settings.RestoreTime = parsedTime.TimeOfDay;
                else
                    Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"dbRestoreTime must be a valid time. Using default value of {settings.RestoreTime}"));
                var restorePrefix = section["dbRestorePrefix"];
                if (restorePrefix != null)
                    settings.RestorePrefix = restorePrefix;
                return settings;
            }

            /// <summary>
            /// Matches the dispatch in OnTimerTick: a primary backup folder disables restore.
            /// </summary>
            public bool CanRestore => string.IsNullOrEmpty(PrimaryBackupFolder) && !string.IsNullOrEmpty(RestoreFolder);
            public string PrimaryBackupFolder { get; set; } = "";
            public string PrimaryBackupFolderOnDbServer { get; set; } = "";
            public string SecondaryBackupFolder { get; set; } = "";
            public double FullBackupFrequencyInDays { get; set; } = 7;
            public int FullBackupRetentionCountPrimary { get; set; } = 2;
            public int FullBackupRetentionCountSecondary { get; set; } = 2;
            public double DiffBackupFrequencyInDays { get; set; } = 1;
            public double LogBackupFrequencyInMinutes { get; set; } = 15;
            public TimeSpan BackupTime { get; set; } = TimeSpan.FromHours(3);
            public string BackupPrefix { get; set; } = "PrilaNexDb_";
            public string RestoreFolder { get; set; } = "";
            public string RestoreFolderOnDbServer { get; set; } = "";
            public double RestoreFrequencyInDays { get; set; } = 1;
            public TimeSpan RestoreTime { get; set; } = TimeSpan.FromHours(4);
            public string RestorePrefix { get; set; } = "PrilaNexDb_";
            /// <summary>
            /// The retry delay is in milliseconds. It uses 15 minutes in restore mode or when logs
            /// are off (an interval of zero or below, as the scheduler reads it), and otherwise the
            /// log interval.
            /// </summary>
            public double RetryDueTime => (!string.IsNullOrEmpty(RestoreFolder) || !(LogBackupFrequencyInMinutes > 0) ? 15 : LogBackupFrequencyInMinutes) * 60 * 1000;
        }

        private class BackupInfo
        {
            /// <summary>
            /// Local path, used for listing, copying and deleting.
            /// </summary>
            public string FilePath { get; set; }
            public string FilePathOnDbServer { get; set; }
            public DbBackupType BackupType { get; set; }
            /// <summary>
            /// Parsed from the file name in local time, not from the file's timestamps.
            /// </summary>
            public DateTime Time { get; set; }
        }
    }
}
