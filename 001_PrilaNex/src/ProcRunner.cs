/*
 * Runs one activity procedure from a loaded .NET plugin and serves as the procedure's context
 * while it runs. The caller first uses DownloadInputFiles to fetch input files into temp folders,
 * then GetInputNamesAndValues to turn run inputs into positional JSON values, then
 * RunDotNetProcedureAsync to convert those values, run the procedure, store its outputs and commit
 * or roll back every database connection the procedure opened. SetEndedStatus ends the sequence by
 * writing the final run status. Log entries, outputs and status go through a separate writable
 * status connection, with writes made one at a time and retried, while the procedure's own work
 * uses read-only transactional connections that are cached by configuration.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using PrilaNex.net;
using PrilaNex.Utils;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaNex
{
    /// <summary>
    /// Keeps the run's identity, inputs, collected outputs, error and warning flags, and two kinds
    /// of connections: the managed transactional ones handed to the procedure, and one status
    /// connection for run bookkeeping. Without a run id the run is treated as a preview: nothing is
    /// written to the status database, and results stay in RunOutputs and Suggestions.
    /// </summary>
    public class ProcRunner : IProcContext
    {
        /// <summary>
        /// Loaded plugin procedures keyed by activity unique id; RunDotNetProcedureAsync looks up
        /// activityUniqueId here.
        /// </summary>
        private readonly Dictionary<Guid, DotNetProcedureInfo> dotNetProcedures;

        protected readonly ProcConfigSettings configSettings;
        protected readonly Guid activityUniqueId;
        protected readonly long activityId;
        protected readonly ActivityRunType activityRunType;
        protected readonly long? parentRunId;
        protected readonly ActivityRunInfo runInfo;
        protected readonly long runUserId;
        protected readonly long? runId;
        protected readonly ActivityRunInput[] runInputs;
        /// <summary>
        /// Run inputs grouped by parameter id, with groups in order of first appearance;
        /// Suggestions are matched to procedure inputs by position in this array.
        /// </summary>
        protected readonly IGrouping<long, ActivityRunInput>[] groupedRunInputs;
        protected readonly string tempDir;
        /// <summary>
        /// Maps each downloaded temp file path back to the file id it came from.
        /// </summary>
        protected readonly Dictionary<string, long?> inputFileIdsByPath = new Dictionary<string, long?>();
        /// <summary>
        /// Cache of open managed connections, one per connection config; Complete empties it by
        /// committing or rolling back each entry.
        /// </summary>
        private readonly Dictionary<DbConnectionConfig, ScopedDbConnection> managedDbConnections = new Dictionary<DbConnectionConfig, ScopedDbConnection>();
        /// <summary>
        /// Highest-ranked validation result reported so far for each input name, read back when
        /// building Suggestions.
        /// </summary>
        private readonly Dictionary<string, (StatusCategory, string)> inputValidations = new Dictionary<string, (StatusCategory, string)>();


        /// <summary>
        /// Last log entry id used; ReportStatus increments it, so entries for a run are numbered
        /// from 1.
        /// </summary>
        protected long statusId = 0;
        /// <summary>
        /// The single in-flight log write; it is awaited before the status connection is used
        /// again, so status writes never overlap.
        /// </summary>
        protected Task statusTask;
        /// <summary>
        /// Writable connection used only for run status, log entries and outputs; it is never in
        /// managedDbConnections, so Complete's commit or rollback does not cover it.
        /// </summary>
        protected DbContext statusDb;
        protected bool hasUserWarnings = false;
        private bool hasErrors = false;
        protected readonly CancellationToken cancellationToken;

        public ProcRunner(ProcConfigSettings configSettings, Dictionary<Guid, DotNetProcedureInfo> dotNetProcedures, Guid activityUniqueId, long activityId, long runUserId, long? runId, ActivityRunType activityRunType,
            long? parentRunId, ActivityRunInfo runInfo,
            ActivityRunInput[] runInputs, ActivityRunOutput[] runOutputs, CancellationToken token, string tempDir)
        {
            this.configSettings = configSettings;
            this.dotNetProcedures = dotNetProcedures;
            this.activityUniqueId = activityUniqueId;
            this.activityId = activityId;
            this.runUserId = runUserId;
            this.runId = runId;
            this.activityRunType = activityRunType;
            this.parentRunId = parentRunId;
            this.runInfo = runInfo;
            this.runInputs = runInputs;
            this.groupedRunInputs = runInputs.GroupBy(ri => ri.ActivityParameterId).ToArray();

            // A null output list becomes empty; when there is no run id, DownloadInputFiles
            // replaces it with the activity's declared outputs.
            RunOutputs = runOutputs == null ? new List<ActivityRunOutput>() : runOutputs.ToList();
            cancellationToken = token;
            this.tempDir = tempDir;
        }

        public List<ActivityRunOutput> RunOutputs { get; private set; }

        public ActivityRunInput[] Suggestions { get; protected set; }

        bool IProcContext.HasErrors => hasErrors;

        protected DbContext _db;
        protected ScopedDbConnection _connection;
        /// <summary>
        /// Lazily opens the application database through the managed path, so the connection joins
        /// the transaction handling in Complete and gets its session record when it is opened.
        /// </summary>
        protected virtual void EnsureConnectionAndTransaction()
        {
            if (_connection == null)
            {
                _connection = ((IProcContext)this).OpenManagedDbConnection(configSettings.PrilaNexDbConnectionString);
                _db = new DbContext(_connection, configSettings.BlobStorageProvidersConfig);
            }
        }

        /// <summary>
        /// Returns the cached connection for an equal config, so every call for the same database
        /// within a run shares one connection and one transaction.
        /// </summary>
        ScopedDbConnection IProcContext.OpenManagedDbConnection(DbConnectionConfig config)
        {
            if (managedDbConnections.TryGetValue(config, out var connection))
            {
                return connection;
            }

            // Managed connections are opened read-only.
            connection = config.Create(readOnly: true);
            if (connection.Type == DatabaseType.MySQL)
            {
                // On MySQL the session is switched to ANSI-style behavior (for example, double
                // quotes delimit identifiers and || concatenates), so SQL written in standard form
                // runs unchanged.
                var cmd = connection.CreateCommand();
                cmd.CommandTimeout = 0;
                cmd.CommandText = "SET SESSION sql_mode = 'REAL_AS_FLOAT,PIPES_AS_CONCAT,ANSI_QUOTES,IGNORE_SPACE,TRADITIONAL';";
                cmd.ExecuteNonQuery();
            }

            // Snowflake connections get no transaction, so their Transaction stays null and
            // Complete skips commit and rollback for them.
            if (connection.Type != DatabaseType.Snowflake)
            {
                connection.BeginTransaction(IsolationLevel.ReadCommitted);
            }

            // The connection is cached before the session record is written.
            managedDbConnections[config] = connection;

            // Only the application database connection gets a session record tied to the run user
            // and run.
            if (config == configSettings.PrilaNexDbConnectionString)
            {
                CreateSessionRecord(connection);
            }

            return connection;
        }

        /// <summary>
        /// Binds this connection as _connection and _db if none is bound yet, then records the
        /// session; a preview run with no run id passes 0.
        /// </summary>
        protected void CreateSessionRecord(ScopedDbConnection connection)
        {
            if (_connection == null)
            {
                _connection = connection;
                _db = new DbContext(_connection, configSettings.BlobStorageProvidersConfig);
            }
            
            _db.CreateSessionRecord(runUserId, runId.GetValueOrDefault());
        }

        /// <summary>
        /// Binds the connection like CreateSessionRecord, then removes the session record; any
        /// failure here is swallowed so commit or rollback in Complete still goes ahead.
        /// </summary>
        protected void DiscardSessionRecord(ScopedDbConnection connection)
        {
            if (_connection == null)
            {
                _connection = connection;
                _db = new DbContext(_connection, configSettings.BlobStorageProvidersConfig);
            }

            try
            {
                _db.DiscardSessionRecord();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Runs operation up to attempts times in total. With 5, the first four failures are logged
        /// as warnings with a 100 ms delay between tries, and the fifth failure propagates because
        /// the exception filter no longer matches.
        /// </summary>
        protected async Task AttemptStatusDbOperationAsync(Func<Task> operation, int attempts, string warningMessage)
        {
            var succeeded = false;
            while (true)
            {
                try
                {
                    attempts--;
                    EnsureStatusDbConnection();
                    await operation().ConfigureAwait(false);
                    succeeded = true;
                    break;
                }
                catch (Exception ex) when (attempts > 0)
                {
                    Logger.LogException(LogSeverity.Warning, ex, warningMessage);
                    await Task.Delay(100);
                }
                finally
                {
                    // After any failed try the status connection is disposed and cleared, so the
                    // next try opens a fresh connection through EnsureStatusDbConnection.
                    if (!succeeded)
                    {
                        statusDb.Connection.Dispose();
                        statusDb = null;
                    }
                }
            }
        }
        /// <summary>
        /// Blocking twin of AttemptStatusDbOperationAsync with the same attempt counting and
        /// connection reset; it sleeps the thread between tries.
        /// </summary>
        protected void AttemptStatusDbOperation(Action operation, int attempts, string warningMessage)
        {
            var succeeded = false;
            while (true)
            {
                try
                {
                    attempts--;
                    EnsureStatusDbConnection();
                    operation();
                    succeeded = true;
                    break;
                }
                catch (Exception ex) when (attempts > 0)
                {
                    Logger.LogException(LogSeverity.Warning, ex, warningMessage);
                    System.Threading.Thread.Sleep(100);
                }
                finally
                {
                    if (!succeeded)
                    {
                        statusDb.Connection.Dispose();
                        statusDb = null;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the writable status connection on first use, or again after a failed operation has
        /// cleared it.
        /// </summary>
        protected void EnsureStatusDbConnection()
        {
            if (statusDb != null)
            {
                return;
            }

            var connection = configSettings.PrilaNexDbConnectionString.Create(readOnly: false);
            statusDb = new DbContext(connection, configSettings.BlobStorageProvidersConfig);
            statusDb.OpenConnection();
        }

        /// <summary>
        /// Blocks until the previous log write finishes. Wait rethrows that write's failure, but
        /// statusTask is cleared first in the finally, so a failed write is not awaited a second
        /// time.
        /// </summary>
        protected void WaitForPendingTask()
        {
            if (statusTask != null)
            {
                try
                {
                    statusTask.Wait();
                }
                finally
                {
                    statusTask = null;
                }
            }

            EnsureStatusDbConnection();
        }

        /// <summary>
        /// Uses its own short-lived writable connection, disposed in the finally whether the
        /// download succeeds or fails.
        /// </summary>
        public void DownloadInputFiles(bool setStarted)
        {
            ScopedDbConnection connection = null;
            try
            {
                connection = configSettings.PrilaNexDbConnectionString.Create(readOnly: false);
                var db = new DbContext(connection, configSettings.BlobStorageProvidersConfig);
                db.OpenConnection();

                foreach (var input in runInputs)
                {
                    // Only inputs that carry a file id are downloaded; other inputs keep the value
                    // they came with.
                    if (input.FileId != null)
                    {
                        string filePath;

                        var (fileStream, fileName, _, _) = db.DownloadFileEntry(input.FileId.Value, null);
                        using (var stream = fileStream)
                        {
                            // Each file gets its own new GUID folder, so two inputs whose files
                            // share a name cannot overwrite each other.
                            var dataDir = Path.Combine(tempDir, Guid.NewGuid().ToString());
                            Directory.CreateDirectory(dataDir);
                            filePath = Path.Combine(dataDir, Path.GetFileName(fileName));
                            using (var fs = System.IO.File.OpenWrite(filePath))
                            {
                                stream.CopyTo(fs);
                            }
                        }

                        // The input value becomes the local path as a JSON string, which is the
                        // form GetInputNamesAndValues passes on.
                        input.Value = JsonConvert.SerializeObject(filePath);
                        inputFileIdsByPath[filePath] = input.FileId;
                    }
                }

                // With a run id, the run may be marked as started with the current UTC time as an
                // OLE Automation date. Without one, RunOutputs is rebuilt from the activity's
                // declared outputs with ActivityRunId 0, so SetOutputs has a slot for each output.
                if (runId.HasValue)
                {
                    if (setStarted)
                    {
                        db.SetActivityStartedStatus(runId.Value, DateTime.UtcNow.ToOADate());
                    }
                }
                else
                {
                    RunOutputs = db.GetActivityOutputs(activityId)
                        .Select(ao => new ActivityRunOutput
                        {
                            ActivityRunId = 0,
                            ActivityParameterId = ao.Id,
                            ParameterInfo = ao.Info
                        }).ToList();
                }
            }
            catch
            {
                ((IProcContext)this).ReportStatus(999999, StatusCategory.Error,
                    "Failed to download input files from the database. This is probably an issue with the database or network connectivity.");
                // Reports a generic error status first, then rethrows the original exception to
                // the caller.
                throw;
            }
            finally
            {
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Appends one name and one JSON value per input parameter to the two lists at matching
        /// positions. It returns false after reporting an error status when a static folder is
        /// unknown or a required input has no value.
        /// </summary>
        public bool GetInputNamesAndValues(List<string> inputNames, List<string> inputValues)
        {
            foreach (var g in runInputs.GroupBy(i => i.ActivityParameterId))
            {
                var input = g.First();
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.ParameterInfo);
                inputNames.Add(info.Name);
                // When a parameter has several rows, their values, which are already JSON, are
                // joined into a JSON array; values 1 and "a" become [1,"a"].
                if (g.Count() > 1)
                {
                    inputValues.Add("[" + string.Join(",", g.Select(r => r.Value)) + "]");
                }
                else
                {
                    string staticFolderPath = null;
                    bool isStaticFolder = false;
                    // A preset value that does not deserialize as a StaticFolder is ignored by the
                    // empty catch, so the input falls through to the ordinary preset, value or
                    // blank checks.
                    if (info.CellUsages[0] == CellValueUsage.StaticFolder)
                    {
                        StaticFolder folder;
                        try
                        {
                            folder = JsonConvert.DeserializeObject<StaticFolder>(input.PresetValue);
                            isStaticFolder = true;
                            // The configured folder path is JSON-encoded so it takes the same form
                            // as the other input values.
                            if (StaticFolder.Folders.TryGetValue(folder.FolderKey, out staticFolderPath))
                            {
                                staticFolderPath = JsonConvert.SerializeObject(staticFolderPath);
                            }
                            else
                            {
                                ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, $"Static folder {folder.FolderKey} for input {info.Name} was not found in the staticFolders.config file. If it has been configured, ActivityRunner needs to be restarted.");
                                // This return is inside the try, so it leaves the method; the
                                // empty catch does not cover it.
                                return false;
                            }
                        }
                        catch { }
                    }

                    if (isStaticFolder)
                    {
                        inputValues.Add(staticFolderPath);
                    }
                    else if (input.PresetValue != null)
                    {
                        inputValues.Add(input.PresetValue);
                    }
                    else if (input.Value != null)
                    {
                        inputValues.Add(input.Value);
                    }
                    else if ((info.RangeType == RangeType.Cell && (info.Specifications[0] != ActivityInputSpecification.None || info.Blanks[0]) && info.Specifications[0] != ActivityInputSpecification.Autocomplete)
                        || runId == null)
                    {
                        inputValues.Add(null);
                    }
                    else
                    {
                        ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, $"No value was specified for required input {info.Name}.");
                        return false;
                    }
                }
            }

            return true;
        }

        public DbCellPickerValue[][][] InputPickerValues { get; protected set; }
        public Dictionary<string, List<string>> InputOptions { get; protected set; }

        /// <summary>
        /// Lookup or metadata failures return Failure before any module instance is created.
        /// </summary>
        public async Task<OverallRunStatus> RunDotNetProcedureAsync(List<string> inputValues, ActionContextBase actionContext)
        {
            if (!dotNetProcedures.TryGetValue(activityUniqueId, out var proc))
            {
                Logger.LogMessage(LogSeverity.Error, string.Format("The procedure with Id {0} and UniqueId {1} does not exist in any loaded plugin.", activityId, activityUniqueId));
                ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, "The procedure does not exist.");
                return OverallRunStatus.Failure;
            }

            if (proc.Invalid)
            {
                Logger.LogMessage(LogSeverity.Error, string.Format("The procedure with Id {0} and UniqueId {1} cannot be run because its metadata is invalid.", activityId, activityUniqueId));
                ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, "The procedure metadata is invalid.");
                return OverallRunStatus.Failure;
            }

            // A fresh module instance is created for each run and given every config value it
            // requires.
            var moduleInstance = proc.Module.CreateInstance(configSettings.ConfigDirectoryPath, configSettings.ContentRootPath);
            proc.Module.SetAllRequiredConfigs(moduleInstance, configSettings);

            object inputs = proc.CreateInputs();
            // Values are matched to the procedure's inputs by position. A list shorter than the
            // input count leaves the remaining inputs at null, and the first value that fails
            // conversion stops the run with an error status.
            for (int i = 0; i < proc.Inputs.Count; i++)
            {
                string inputValue = i < inputValues.Count ? inputValues[i] : null;
                try
                {
                    proc.Inputs[i].SetInputValue(inputs, inputValue);
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, $"Error converting value for input '{proc.Inputs[i].Name}' in procedure '{proc.Name}' with Id {activityId} and UniqueId {activityUniqueId}");
                    ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, $"Error in input '{proc.Inputs[i].Name}'\n{ex.FullMessage()}");
                    return OverallRunStatus.Failure;
                }
            }

            object outputs = proc.CreateOutputs();
            var status = OverallRunStatus.Success;
            try
            {
                // The action context is set before the procedure runs so the procedure can read it
                // through IProcContext.Action.
                _Action = actionContext;
                await proc.RunAsync(moduleInstance, inputs, this, outputs);
                // Errors reported through ReportStatus outrank warnings; a run with neither stays
                // Success.
                if (hasErrors)
                {
                    status = OverallRunStatus.Failure;
                }
                else if (hasUserWarnings)
                {
                    status = OverallRunStatus.SuccessWithWarnings;
                }

                // Dynamic picker options are only collected for actions that are not a
                // RunActionContext.
                if (!(_Action is RunActionContext))
                {
                    SetDynamicPickers(proc, inputs);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, $"Error in procedure {proc.Name} with Id {activityId} and UniqueId {activityUniqueId}");
                ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, "Unexpected error\n" + ex.FullMessage());
                status = OverallRunStatus.Failure;
            }

            // Without a run id, the input values as they stand after the run are sent back as
            // suggestions, paired by position with the grouped inputs. An input with no recorded
            // validation gets the default category and a null message, and array slots beyond the
            // procedure's input count stay null.
            if (!runId.HasValue)
            {
                Suggestions = new ActivityRunInput[groupedRunInputs.Length];
                for (int i = 0; i < Math.Min(proc.Inputs.Count, groupedRunInputs.Length); i++)
                {
                    inputValidations.TryGetValue(proc.Inputs[i].Name, out var validation);
                    Suggestions[i] = new ActivityRunInput()
                    {
                        ActivityId = activityId,
                        ActivityParameterId = groupedRunInputs[i].Key,
                        Value = proc.Inputs[i].GetInputValue(inputs),
                        ValidationCategory = validation.Item1,
                        ValidationMessage = validation.Item2,
                    };
                }
            }
            // SetOutputs runs even after a failure and can lower the status to
            // SuccessWithOutputErrors.
            SetOutputs(proc, outputs, ref status);
            try
            {
                // Only a RunActionContext can commit; any other action is passed to Complete as
                // Failure, so everything it did in the managed connections is rolled back.
                Complete(actionContext is RunActionContext ? status : OverallRunStatus.Failure);
            }
            catch (Exception ex)
            {
                // A commit failure turns a successful status into Failure. If the status is
                // already a failure, the exception is dropped because the rollback path has
                // already run.
                if (status == OverallRunStatus.Success || status == OverallRunStatus.SuccessWithWarnings)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Failed to commit database transaction");
                    status = OverallRunStatus.Failure;
                    ((IProcContext)this).ReportStatus(999999, StatusCategory.Error, "Failed to commit database transaction");
                }
            }

            return status;
        }

        /// <summary>
        /// For example, activity 12 at version 3 gives &lt;base&gt;/Activities/12.3, where the base
        /// is the app base directory when baseDir is null or empty. Invariant formatting keeps the
        /// folder name free of culture-specific digits.
        /// </summary>
        public static string GetActivityFolderPath(long activityId, long activityVersion, string baseDir = null)
        {

            return Path.Combine(string.IsNullOrEmpty(baseDir) ? AppDomain.CurrentDomain.BaseDirectory : baseDir, "Activities", FormattableString.Invariant($"{activityId}.{activityVersion}"));
        }

        /// <summary>
        /// Returns the local folder holding an activity's extracted package, downloading and
        /// unzipping it when the folder is missing. uniqueId, when given, is either a GUID or a
        /// numeric activity id as text, and it overrides activityId and activityVersion.
        /// </summary>
        public static string DownloadActivityFile(ProcConfigSettings configSettings, string baseDir, long activityId, long activityVersion,
            string uniqueId = null)
        {
            string path = null;
            // With a known version and no unique id, an existing folder is reused without opening
            // a database connection.
            if (activityVersion > 0 && uniqueId == null)
            {
                path = GetActivityFolderPath(activityId, activityVersion, baseDir);
                if (Directory.Exists(path))
                {
                    return path;
                }
            }

            // Five attempts in total: failures inside the try are logged and retried after 100 ms,
            // and the fifth propagates. Extraction happens outside the try, so it is not retried.
            var attempts = 5;
            while (true)
            {
                attempts--;
                using (var configDb = configSettings.PrilaNexDbConnectionString.Create(readOnly: false))
                {
                    Stream stream;
                    string fileName;
                    try
                    {
                        var db = new DbContext(configDb, configSettings.BlobStorageProvidersConfig);
                        db.OpenConnection();

                        if (uniqueId != null)
                        {
                            if (Guid.TryParse(uniqueId, out var guid))
                            {
                                // A GUID is resolved to an id and version; otherwise the text is
                                // parsed as an id and its current version is looked up.
                                var activityIdVersion = db.GetActivityIdByUniqueId(guid);
                                activityId = activityIdVersion.Id;
                                activityVersion = activityIdVersion.Version;
                            }
                            else
                            {
                                activityId = long.Parse(uniqueId);
                                activityVersion = db.GetActivityVersionById(activityId);
                            }
                            path = GetActivityFolderPath(activityId, activityVersion, baseDir);
                            if (Directory.Exists(path))
                            {
                                return path;
                            }
                        }
                        
                        var download = db.DownloadActivityFile(activityId, activityVersion, null);
                        stream = download.Stream;
                        fileName = download.FileName;
                    }
                    catch (Exception ex) when (attempts > 0)
                    {
                        Logger.LogException(LogSeverity.Warning, ex, $"Failed to download activity file for ActivityId {activityId}, version {activityVersion}. Will retry");
                        System.Threading.Thread.Sleep(100);
                        continue;
                    }

                    using (stream)
                    {
                        // With version 0 the version is read from the downloaded file name: the
                        // text after the last dot, minus its first character, so a name ending in
                        // .v7 gives version 7. A folder already extracted for that version is then
                        // reused.
                        if (activityVersion == 0)
                        {
                            activityVersion = long.Parse(fileName.Split('.').Last().Substring(1));
                            path = GetActivityFolderPath(activityId, activityVersion, baseDir);
                            if (Directory.Exists(path))
                            {
                                return path;
                            }
                        }

                        using (var archive = new System.IO.Compression.ZipArchive(stream, System.IO.Compression.ZipArchiveMode.Read))
                        {
                            // The archive is extracted straight into the versioned folder, and the
                            // loop ends after the first successful extraction.
                            System.IO.Compression.ZipFileExtensions.ExtractToDirectory(archive, path);
                            break;
                        }
                    }
                }
            }
            return path;
        }

        /// <summary>
        /// If no type is given, it is read from PrilaNexConfig.json in the activity folder.
        /// </summary>
        public static (ActivityType, ProcInfo, TableViewInfo, TableDefinition) GetActivityDetails(ProcConfigSettings configSettings, string baseDir, string dir, ActivityType? type)
        {
            if (!type.HasValue)
            {
                var actInfo = JsonConvert.DeserializeObject<ActivityInfo>(File.ReadAllText(Path.Combine(dir, "PrilaNexConfig.json")));
                type = actInfo.Type;
            }

            ProcInfo procInfo = null;
            TableViewInfo tableViewInfo = null;
            TableDefinition tableDefinition = null;

            // Each type fills only its own members of the returned tuple and leaves the others
            // null; a type not listed here returns all three as null.
            switch (type.Value)
            {
                case ActivityType.Procedure:
                    procInfo = JsonConvert.DeserializeObject<ProcInfo>(File.ReadAllText(Path.Combine(dir, "ProcedureInfo.json")));
                    break;
                case ActivityType.TransformationView:
                    tableViewInfo = JsonConvert.DeserializeObject<TableViewInfo>(File.ReadAllText(Path.Combine(dir, "AnalysisDataSource.json")));
                    break;
                case ActivityType.Table:
                    tableDefinition = JsonConvert.DeserializeObject<TableDefinition>(File.ReadAllText(Path.Combine(dir, "TableDefinition.json")));
                    // A table also loads the data source of the activity named by its
                    // SourceActivityId, downloaded with version 0 so the latest package is used.
                    tableViewInfo = JsonConvert.DeserializeObject<TableViewInfo>(File.ReadAllText(Path.Combine(DownloadActivityFile(configSettings, baseDir, 0, 0, tableDefinition.SourceActivityId), "AnalysisDataSource.json")));
                    break;
            }

            return (type.Value, procInfo, tableViewInfo, tableDefinition);
        }

        /// <summary>
        /// Collects dynamic options from each procedure input into InputOptions, creating the
        /// dictionary only when some input has options. When several inputs share a
        /// DynamicOptionsProperty, the first input's list is kept.
        /// </summary>
        public void SetDynamicPickers(DotNetProcedureInfo proc, object inputs)
        {
            foreach (var inputInfo in proc.Inputs)
            {
                var dynamicOptions = inputInfo.GetDynamicOptions(inputs);
                if (dynamicOptions != null)
                {
                    if (InputOptions == null)
                    {
                        InputOptions = new Dictionary<string, List<string>>();
                    }
                    if (!InputOptions.ContainsKey(inputInfo.DynamicOptionsProperty))
                    {
                        InputOptions[inputInfo.DynamicOptionsProperty] = dynamicOptions;
                    }
                }
            }
        }

        /// <summary>
        /// Turns each procedure output into raw and display matrices plus any local file paths, and
        /// passes them to ProcessOutput by the same index as proc.Outputs, so RunOutputs must
        /// follow that order. A failure on one output is logged and sets SuccessWithOutputErrors
        /// while the remaining outputs are still processed.
        /// </summary>
        private void SetOutputs(DotNetProcedureInfo proc, object outputs, ref OverallRunStatus status)
        {
            for (int i = 0; i < proc.Outputs.Count; i++)
            {
                var outInfo = proc.Outputs[i];
                try
                {
                    var value = outInfo.GetValue(outputs);
                    string[] filePaths = null;
                    var outputValue = new ActivityOutputValue();
                    // A null output value is skipped, so that output gets no stored value.
                    if (value != null)
                    {
                        var type = outInfo.OutputType;
                        if (type == DotNetProcOutputType.Date)
                        {
                            // Dates are stored as OLE Automation doubles.
                            value = ((DateTime)value).ToOADate();
                        }
                        if (type == DotNetProcOutputType.FilePath)
                        {
                            var filePath = (string)value;
                            // A rooted path is kept for upload only if the file exists, and only
                            // its file name appears in the value; a relative path is kept as given
                            // with no upload.
                            if (Path.IsPathRooted(filePath))
                            {
                                if (File.Exists(filePath))
                                {
                                    filePaths = new string[] { filePath };
                                }
                                value = Path.GetFileName(filePath);
                            }
                        }

                        if (type == DotNetProcOutputType.FilePathList)
                        {
                            // A file list becomes an n-by-1 matrix, with element j's path in
                            // filePaths[j] or null when it is missing or relative; an empty list
                            // becomes a 0-by-0 matrix.
                            var fileNames = (List<string>)value;
                            if (fileNames.Count > 0)
                            {
                                filePaths = new string[fileNames.Count];
                                outputValue.Raw = new object[fileNames.Count,1];
                                outputValue.Display = new string[fileNames.Count,1];
                                for (int j = 0; j< fileNames.Count; j++)
                                {
                                    var fileName = fileNames[j];
                                    if (Path.IsPathRooted(fileName))
                                    {
                                        if (File.Exists(fileName))
                                        {
                                            filePaths[j] = fileName;
                                        }
                                        outputValue.Raw[j, 0] = Path.GetFileName(fileName);
                                    }
                                    else
                                    {
                                        outputValue.Raw[j, 0] = fileName;
                                    }
                                    outputValue.Display[j, 0] = outInfo.FormatValue(outputValue.Raw[j, 0]);
                                }
                            }
                            else
                            {
                                outputValue.Raw = new object[0, 0];
                                outputValue.Display = new string[0, 0];
                            }
                        }
                        else if (type == DotNetProcOutputType.Table)
                        {
                            // A table becomes a matrix whose first row holds the column names,
                            // followed by one row per item.
                            var list = (System.Collections.IList)value;
                            if (list.Count > 0)
                            {
                                var cols = outInfo.TableColumns;
                                var fileCols = cols.Count(c => c.ColumnType == DotNetProcOutputType.FilePath);
                                if (fileCols > 0)
                                {
                                    // File paths are laid out column by column, fileIndex *
                                    // rowCount + row. With 3 rows, the second file column at row 1
                                    // lands at 1*3+1 = 4, the layout ProcessOutput reads back.
                                    filePaths = new string[fileCols * list.Count];
                                }
                                outputValue.Raw = new object[list.Count + 1, cols.Count];
                                outputValue.Display = new string[list.Count + 1, cols.Count];
                                for (int j = 0; j < cols.Count; j++)
                                {
                                    var col = cols[j];
                                    outputValue.Raw[0, j] = col.Name;
                                    outputValue.Display[0, j] = col.Name;
                                }
                                for (int n = 0; n < list.Count; n++)
                                {
                                    var item = list[n];
                                    var fileIndex = 0;
                                    for (int c = 0; c < cols.Count; c++)
                                    {
                                        var col = cols[c];
                                        var colType = col.ColumnType;
                                        var colValue = col.GetValue(item);
                                        if (colType == DotNetProcOutputType.Date)
                                        {
                                            colValue = colValue != null ? ((DateTime)colValue).ToOADate() : colValue;
                                        }
                                        else if (colType == DotNetProcOutputType.FilePath)
                                        {
                                            var filePath = (string)colValue;
                                            if (Path.IsPathRooted(filePath))
                                            {
                                                if (File.Exists(filePath))
                                                {
                                                    filePaths[fileIndex * list.Count + n] = filePath;
                                                }
                                                colValue = Path.GetFileName(filePath);
                                            }
                                            // fileIndex counts only file-path columns, so it
                                            // advances once per file column whether or not a path
                                            // was found.
                                            fileIndex++;
                                        }
                                        outputValue.Raw[n + 1, c] = colValue;
                                        outputValue.Display[n + 1, c] = col.FormatValue(colValue);
                                    }
                                }
                            }
                            else
                            {
                                outputValue.Raw = new object[0, 0];
                                outputValue.Display = new string[0, 0];
                            }
                        }
                        else
                        {
                            // Every other type, a single file path included, becomes a 1-by-1
                            // matrix.
                            outputValue.Raw = new object[,] { { value } };
                            outputValue.Display = new string[,] { { outInfo.FormatValue(value) } };
                        }

                        if (outputValue.Raw != null)
                        {
                            ProcessOutput(i, outputValue, filePaths);
                        }
                    }
                }
                catch (Exception ex)
                {
                    status = OverallRunStatus.SuccessWithOutputErrors;
                    Logger.LogException(LogSeverity.Error, ex, $"The output {outInfo.Name} could not be saved");
                }
            }
        }

        /// <summary>
        /// Without a run id, the serialized value is only kept in RunOutputs. With one, every write
        /// goes through the status connection after the pending log write has finished.
        /// </summary>
        protected void ProcessOutput(int index, ActivityOutputValue value, string[] filePaths)
        {
            if (runId.HasValue)
            {
                WaitForPendingTask();

                var runOutput = RunOutputs[index];
                runOutput.Value = JsonConvert.SerializeObject(value);

                // With no file paths, the whole value is stored as one output row.
                if (filePaths == null || filePaths.Length == 0)
                {
                    AttemptStatusDbOperation(() => statusDb.InsertActivityRunOutput(runOutput, null),
                        5,
                        FormattableString.Invariant($"Failed to insert activity run output {runOutput.ActivityParameterId} for activity run id {this.runId}"));
                    return;
                }

                var outInfo = JsonConvert.DeserializeObject<ActivityOutputInfo>(runOutput.ParameterInfo);
                // For table outputs the whole table is stored first, then one row for each file
                // cell. The j-th File column's paths start at j * rows in filePaths, matching the
                // layout in SetOutputs, and their ArrayIndex values count from 1.
                if (outInfo.RangeType == RangeType.TableColumns)
                {
                    AttemptStatusDbOperation(() => statusDb.InsertActivityRunOutput(runOutput, null),
                        5,
                        FormattableString.Invariant($"Failed to insert activity run output {runOutput.ActivityParameterId} for activity run id {this.runId}"));
                    var headerRows = outInfo.HeaderRows;
                    var headerCols = outInfo.HeaderCols;
                    var rows = value.Raw.GetLength(0) - headerRows;
                    for (int i = 0, j = 0; i < outInfo.CellUsages.Length; i++)
                    {
                        if (outInfo.CellUsages[i] == CellValueUsage.File)
                        {
                            var start = j * rows;
                            for (int row = 0; row < rows; row++)
                            {
                                var iRunOutput = new ActivityRunOutput
                                {
                                    ActivityRunId = runOutput.ActivityRunId,
                                    ActivityParameterId = runOutput.ActivityParameterId,
                                    ArrayIndex = start + row + 1,
                                    Value = filePaths[start + row],
                                };
                                // The file entry is named from the display cell, offset by the
                                // header rows and columns.
                                var r = headerRows + row;
                                var c = headerCols + i;
                                FileEntry entry;
                                // Cells without a local file get no row of their own.
                                if (iRunOutput.Value != null)
                                {
                                    entry = new FileEntry
                                    {
                                        Name = value.Display[r, c],
                                        Compression = string.Empty,
                                    };

                                    AttemptStatusDbOperation(() => statusDb.InsertActivityRunOutput(iRunOutput, entry),
                                        5,
                                        FormattableString.Invariant($"Failed to insert activity run output {iRunOutput.ActivityParameterId} for activity run id {this.runId}"));
                                }
                            }
                            j++;
                        }
                    }
                    return;
                }

                // For other outputs with files, no whole-value row is written here. Each element
                // gets its own row at a 0-based ArrayIndex, and the indexes are clamped to the
                // matrix: a 1-by-1 value always uses cell [0,0], and an n-by-1 list uses row i,
                // column 0.
                for (int i = 0; i < filePaths.Length; i++)
                {
                    var iRunOutput = new ActivityRunOutput
                    {
                        ActivityRunId = runOutput.ActivityRunId,
                        ActivityParameterId = runOutput.ActivityParameterId,
                        ArrayIndex = i,
                        Value = filePaths[i],
                    };
                    var r = Math.Min(i, value.Raw.GetLength(0) - 1);
                    var c = Math.Min(i, value.Raw.GetLength(1) - 1);
                    if (iRunOutput.Value != null) // if file path was returned, so do not replace with slice singleton
                    {
                        var entry = new FileEntry
                        {
                            Name = value.Display[r, c],
                            Compression = string.Empty,
                        };
                        AttemptStatusDbOperation(() => statusDb.InsertActivityRunOutput(iRunOutput, entry),
                            5,
                            FormattableString.Invariant($"Failed to insert activity run output {iRunOutput.ActivityParameterId} for activity run id {this.runId}"));
                    }
                    else
                    {
                        // An element with no local file is stored as its own 1-by-1 slice of the
                        // value.
                        iRunOutput.Value = JsonConvert.SerializeObject(new ActivityOutputValue() { Raw = new object[,] { { value.Raw[r, c] } }, Display = new string[,] { { value.Display[r, c] } } });
                        AttemptStatusDbOperation(() => statusDb.InsertActivityRunOutput(iRunOutput, null),
                            5,
                            FormattableString.Invariant($"Failed to insert activity run output {iRunOutput.ActivityParameterId} for activity run id {this.runId}"));
                    }
                }
            }
            else
            {
                RunOutputs[index].Value = JsonConvert.SerializeObject(value);
            }
        }

        /// <summary>
        /// On Success or SuccessWithWarnings, commits and closes every managed connection and
        /// returns. Any other status, or an exception thrown mid-commit, leaves connections in the
        /// cache, and the finally block rolls those back.
        /// </summary>
        private void Complete(OverallRunStatus status)
        {
            try
            {
                if (status == OverallRunStatus.Success || status == OverallRunStatus.SuccessWithWarnings)
                {
                    // External databases are committed first, and the application database is left
                    // in the cache for the second loop.
                    foreach (var kvp in managedDbConnections.ToList())
                    {
                        if (kvp.Key == configSettings.PrilaNexDbConnectionString)
                        {
                            continue;
                        }

                        var conn = kvp.Value;
                        // Each entry is removed before its commit, so if the commit throws, the
                        // finally block does not roll that connection back; it is still closed.
                        managedDbConnections.Remove(kvp.Key);
                        try
                        {
                            if (conn.Transaction != null)
                            {
                                Logger.LogMessage(LogSeverity.Debug, "Attempting to commit transaction on " + conn.Connection.Database);
                                conn.Transaction.Commit();
                                Logger.LogMessage(LogSeverity.Debug, "Committed transaction on " + conn.Connection.Database);
                            }
                        }
                        finally
                        {
                            try
                            {
                                conn.Connection.Close();
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }

                    // Only the application database remains here; its session record is removed
                    // before the commit so that removal is committed with the rest of its work.
                    foreach (var kvp in managedDbConnections.ToList())
                    {
                        var conn = kvp.Value;
                        managedDbConnections.Remove(kvp.Key);
                        DiscardSessionRecord(conn);
                        try
                        {
                            if (conn.Transaction != null)
                            {
                                Logger.LogMessage(LogSeverity.Debug, "Attempting to commit transaction on " + conn.Connection.Database);
                                conn.Transaction.Commit();
                                Logger.LogMessage(LogSeverity.Debug, "Committed transaction on " + conn.Connection.Database);
                            }
                        }
                        finally
                        {
                            try
                            {
                                conn.Connection.Close();
                            }
                            catch
                            {
                                // ignored
                            }
                        }
                    }
                    // After a full commit the cache is empty, so the finally loop does nothing.
                    return;
                }
            }
            finally
            {
                // roll back on any error
                foreach (var kvp in managedDbConnections)
                {
                    var conn = kvp.Value;
                    if (kvp.Key == configSettings.PrilaNexDbConnectionString)
                    {
                        DiscardSessionRecord(conn);
                    }
                    try
                    {
                        if (conn.Transaction != null)
                        {
                            Logger.LogMessage(LogSeverity.Debug, "Rolling back transaction on " + conn.Connection.Database);
                            conn.Transaction.Rollback();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(LogSeverity.Error, ex, "Roll back of transaction on " + conn.Connection.Database + " threw an exception");
                    }
                    finally
                    {
                        conn.Connection.Close();
                    }
                }
            }
        }

        /// <summary>
        /// Waits for the last log write, logging a failure as a warning, then records the end
        /// status with up to 10 attempts. The status connection is always disposed afterwards, so
        /// this call closes the run's bookkeeping; without a run id it only disposes the
        /// connection.
        /// </summary>
        public void SetEndedStatus(OverallRunStatus status)
        {
            if (runId.HasValue)
            {
                try
                {
                    WaitForPendingTask();
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warning, ex, "Failed to write ActivityRunLogEntry.");
                }
            }

            try
            {
                if (runId.HasValue)
                {
                    AttemptStatusDbOperation(() => ProcedureInfo.SetActivityEndStatusRecursive(statusDb, runId.Value, activityId, activityRunType, runInfo, parentRunId, status, Logger.LogException, false),
                        10,
                        FormattableString.Invariant($"Could not set status for activity run id: {runId}"));
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Critical, ex, FormattableString.Invariant($"Could not set status for activity run id: {runId}"));
            }
            finally
            {
                statusDb?.Connection.Dispose();
                statusDb = null;
            }
        }

        long IProcContext.ProcId => activityId;

        long IProcContext.UserId => runUserId;

        long? IProcContext.RunId => runId;

        ActionContextBase _Action;
        ActionContextBase IProcContext.Action => _Action;

        CancellationToken IProcContext.CancellationToken => cancellationToken;

        /// <summary>
        /// Each call creates a new folder named by a GUID with no hyphens, so the same name can be
        /// requested repeatedly without collisions.
        /// </summary>
        string IProcContext.GetTempPath(string name)
        {
            var dir = Path.Combine(tempDir, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }

        /// <summary>
        /// Sets the error flag for errors, and the warning flag only for user warnings with codes
        /// up to 10000. With a run id, each entry gets the next id and is written in the background
        /// after any earlier write finishes, with the message cut to 4000 characters.
        /// </summary>
        void IProcContext.ReportStatus(int statusCode, StatusCategory category, string msg)
        {
            if (category == StatusCategory.Error)
            {
                hasErrors = true;
            }
            if (category == StatusCategory.UserWarning && statusCode <= 10000)
            {
                hasUserWarnings = true;
            }

            if (runId.HasValue)
            {
                var id = ++statusId;
                WaitForPendingTask();
                statusTask = AttemptStatusDbOperationAsync(() =>
                    statusDb.InsertActivityRunLogEntryAsync(runId.Value, id, "", 0, 0, statusCode, (byte)category, msg.Substring(0, Math.Min(msg.Length, 4000)), 1), 5, "Failed to write ActivityRunLogEntry. Operation will be retried.");
            }
        }

        /// <summary>
        /// Keeps one result per input name: a new report whose category is not numerically above
        /// the stored one is dropped. A kept report is also logged as a status entry with code 0.
        /// </summary>
        void IProcContext.ReportInputValidation(string inputName, StatusCategory category, string msg)
        {
            if (inputValidations.TryGetValue(inputName, out var validation))
            {
                if (category <= validation.Item1)
                {
                    return;
                }
            }
            inputValidations[inputName] = (category, msg);
            ((IProcContext)this).ReportStatus(0, category, msg);
            if (category == StatusCategory.Error)
            {
                hasErrors = true;
            }
        }
    }
}
