using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using PrilaNex.ActivityRunner;
using PrilaNex.AppModel;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // One pass of the runner's hourly cache cleanup (FileCleanup.ProcessDirectory) on a cache folder; the database
    // backup agent the runner starts after it.
    public class CleanupTests
    {
        [Fact]
        public void OldCacheFilesAreDeletedNewOnesKept()
        {
            var cache = Path.Combine(Path.GetTempPath(), "S3Cache-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(cache, "sub"));
            try
            {
                string File_(string name, double ageHours)
                {
                    var path = Path.Combine(cache, name);
                    File.WriteAllText(path, name);
                    File.SetLastWriteTime(path, DateTime.Now.AddHours(-ageHours));
                    return path;
                }
                var old = File_("old.bin", 25);
                var oldInSub = File_(Path.Combine("sub", "old.bin"), 48);
                var recent = File_("recent.bin", 23);

                var cleanup = new FileCleanup(new BlobStorageProvidersConfig { AmazonS3 = new AmazonS3BucketInfo { CacheFolder = cache } });
                typeof(FileCleanup).GetMethod("ProcessDirectory", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(cleanup, new object[] { null, cache, CancellationToken.None });

                Assert.False(File.Exists(old));
                Assert.False(File.Exists(oldInSub));
                Assert.True(File.Exists(recent));
                Assert.True(Directory.Exists(Path.Combine(cache, "sub")));
            }
            finally
            {
                Directory.Delete(cache, true);
            }
        }

        // The agent arms its timer without throwing (which would end the runner) for a wait longer than a timer holds
        // (full and diff backups every 30 days, log backups off, a full backup just taken) and for the retry wait when
        // log backups are off through a negative interval and no folder is set.
        [Theory]
        [InlineData(true, 0)]
        [InlineData(false, -1)]
        public void BackupAgentArmsItsTimerForLongAndRetryWaits(bool monthlyBackups, double logMinutes)
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Backups-" + Path.GetRandomFileName())).FullName;
            try
            {
                var configuration = RunnerConfiguration();
                var settings = new ConfigSettings(configuration);
                settings.DatabaseMaintenance.LogBackupFrequencyInMinutes = logMinutes;
                if (monthlyBackups)
                {
                    File.WriteAllText(Path.Combine(folder, "PrilaNexDb_Full_" + DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss_fff", CultureInfo.InvariantCulture) + ".bak"), "");
                    settings.DatabaseMaintenance.PrimaryBackupFolder = folder;
                    settings.DatabaseMaintenance.FullBackupFrequencyInDays = settings.DatabaseMaintenance.DiffBackupFrequencyInDays = 30;
                }
                new DbBackupRestoreAgent(settings).Stop();
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        // A tick that finds the restore folder, or the backup folder it then lists, missing does not throw from the
        // timer callback (which would end the runner).
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void BackupAgentTickWithAMissingFolderDoesNotThrow(bool restore)
        {
            var configuration = RunnerConfiguration();
            var settings = new ConfigSettings(configuration);
            var agent = new DbBackupRestoreAgent(settings);
            try
            {
                var missing = Path.Combine(Path.GetTempPath(), "Backups-" + Path.GetRandomFileName());
                if (restore)
                    settings.DatabaseMaintenance.RestoreFolder = missing;
                else
                    settings.DatabaseMaintenance.PrimaryBackupFolder = missing;
                typeof(DbBackupRestoreAgent).GetMethod("OnTimerTick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(agent, new object[] { null });
            }
            finally
            {
                agent.Stop();
            }
        }

        // The agent the runner makes when restore is set and the database server cannot be reached arms its retry instead of
        // throwing from the start (which would end the runner).
        [Fact]
        public void RestoreAgentMadeWithTheServerUnreachableDoesNotThrow()
        {
            var configuration = RunnerConfiguration();
            configuration.ConnectionStrings.ConnectionStrings["PrilaNex"].ConnectionString = "Host=localhost;Port=1;Username=postgres;Password=postgres;Database=prilanex";
            var settings = new ConfigSettings(configuration);
            settings.DatabaseMaintenance.RestoreFolder = Path.GetTempPath();
            new DbBackupRestoreAgent(settings).Stop();
        }

        /// <summary>The shipped ActivityRunner.exe.config.</summary>
        static Configuration RunnerConfiguration() =>
            ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.exe.config") }, ConfigurationUserLevel.None);
    }
}
