/*
 * Command-line tool that writes a CSV listing the database objects used by workbook activities. It
 * reads connection and blob storage settings from ActivityRunner.exe.config, opens the database
 * and checks its version, then initializes Workbook with a temp folder and an optional tools
 * folder. For each activity it downloads and unzips a workbook's folder only when it is not
 * already present, then appends that activity's rows to Activities.csv.
 */
using PrilaNex;
using PrilaNex.ActivityRunner;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.net;
using System;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
namespace ExportActivityInfo
{
    class Program
    {
        static int Main(string[] args)
        {
            SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());

            DbContext.SetDefaults();
            DbContext.Log = Logger.LogException;

            Logger.LogMessage(LogSeverity.Info, "Starting MigrateFileStorage");

            // Settings come from ActivityRunner.exe.config beside this executable, not from this
            // program's own config file.
            var exeMap = new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.exe.config") };
            var config = new ConfigSettings(ConfigurationManager.OpenMappedExeConfiguration(exeMap, ConfigurationUserLevel.None));

            using (var sqlConn = config.PrilaNexDbConnectionString.Create(false))
            {
                try
                {
                    sqlConn.Open();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Failed to connect to the database");
                    Logger.LogException(LogSeverity.Error, ex, "Failed to connect to the database");
                    // Exit code -1 marks a failed connection; a completed run returns 0.
                    return -1;
                }

                var dbContext = new DbContext(sqlConn, config.BlobStorageProvidersConfig);

                // The version of the assembly defining ConfigSettings is passed to Init; if Init
                // throws, the run ends with -1.
                var version = typeof(ConfigSettings).Assembly.GetName().Version;
                try
                {
                    dbContext.Init(version);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Database version check failed. " + ex.Message);
                    Logger.LogException(LogSeverity.Error, ex, "Database configuration failed");
                    return -1;
                }

                var tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
                Directory.CreateDirectory(tempPath);

                // The tools folder is the parent of the base directory, e.g. C:\App\Bin\ becomes
                // C:\App\Bin and then C:\App; if that has no Tools subfolder, an empty path is
                // passed instead.
                var toolsPath = Path.GetDirectoryName(Comparisons.RemoveSuffix(AppDomain.CurrentDomain.BaseDirectory, "\\"));
                if (!Directory.Exists(Path.Combine(toolsPath, "Tools")))
                {
                    toolsPath = "";
                }
                Workbook.Initialize(tempPath, toolsPath);

                var resultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Activities.csv");
                // Overwrites any earlier result file; the eight column names follow the field
                // order written in ProcessActivity.
                File.WriteAllText(resultPath, "Activity Schema,Activity Name,Function,Db Connection Name,Db Connection String,Db Object Type,Db Object Schema,Db Object Name\r\n");

                var activities = dbContext.GetAllActivities();
                foreach (var activity in activities)
                {
                    var actPath = ProcRunner.GetActivityFolderPath(activity.Id, activity.Version, null);
                    // Only workbook activities with no local folder are downloaded; Item1 is the
                    // archive stream, disposed after extraction.
                    if (!Directory.Exists(actPath) && activity.Type == ActivityType.Workbook)
                    {
                        var download = dbContext.DownloadActivityFile(activity.Id, activity.Version, null);
                        using (download.Item1)
                        using (var archive = new ZipArchive(download.Item1, ZipArchiveMode.Read))
                        {
                            archive.ExtractToDirectory(actPath);
                        }
                    }
                    if (!ProcessActivity(activity, actPath, resultPath))
                    {
                        // A failed activity is only reported, so the loop continues and the exit
                        // code stays 0.
                        Console.Error.WriteLine("Failed to process activity " + activity.Name + " in schema " + activity.Schema);
                    }
                }
            }
            return 0;
        }

        private static string CsvField(string value)
        {
            // Null or empty values become an empty unquoted field; anything else is quoted with
            // inner quotes doubled, so a"b becomes "a""b".
            if (string.IsNullOrEmpty(value))
            {
                return "";
            }
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        private static bool ProcessActivity(Activity activity, string path, string resultPath)
        {
            if (activity.Type == ActivityType.Workbook)
            {
                // A null result from Analyze counts as a failure and writes no rows; activities of
                // other types write nothing but still return true.
                var infos = Workbook.Analyze(Path.Combine(path, "PrilaNexConfig.json"));

                if (infos == null)
                {
                    return false;
                }

                // Each info becomes one appended line, so an activity may add several rows or
                // none.
                File.AppendAllLines(resultPath, infos.Select(info =>
                {
                    return CsvField(activity.Schema) + "," +
                                CsvField(activity.Name) + "," +
                              CsvField(info.Function) + "," +
                              CsvField(info.DbConnectionName) + "," +
                              CsvField(info.DbConnectionValue) + "," +
                              CsvField(info.DbObjType) + "," +
                              CsvField(info.DbObjSchema) + "," +
                              CsvField(info.DbObjName);
                }));
            }
            return true;
        }
    }
}
