/*
 * Runs queued activity runs for one server. GetWork skips the database while the time of day falls
 * in a configured sleep window and sets a one-shot timer to call the check callback on waking;
 * otherwise it acquires runs and preloads activity packages for the types that need them. DoWork
 * then builds a Helper per run, downloads inputs, dispatches on activity type and writes the end
 * status, while the Helper serves as the running activity's IProgressListener for status rows,
 * emails, stored files, prompts and follow-on activities. Initialize should run first: it
 * registers the server, cancels abandoned runs and sets the checkForLicense flag that each Helper
 * reads. InternalRun takes the same path without a queued run record and returns outputs and input
 * suggestions directly.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Contracts;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.net;
using PrilaNex.Plugins;
using PrilaNex.Utils;

namespace PrilaNex.ActivityRunner
{
    /// <summary>
    /// One instance serves every run it acquires, so its fields (the runner record, the .NET
    /// procedure lookup, the sleep timer and the attempt counter) are shared by all runs it
    /// handles.
    /// </summary>
    public class ActivityRunner : IWorkHandler<ActivityRun, long>
    {
        /// <summary>
        /// The record written by SetActivityRunner in both Initialize and GetWork. Server, Url and
        /// ServesUI are filled in the constructor; the shown code never changes Status or Count
        /// from "Running" and 0.
        /// </summary>
        ActivityRunnerRecord activityRunner = new ActivityRunnerRecord { Status = "Running", Count = 0 };
        public readonly ConfigSettings configSettings;
        /// <summary>
        /// Every .NET procedure of every module, keyed by UniqueId and handed to each Helper's
        /// base. ToDictionary throws if two procedures share a UniqueId, so a duplicate id stops
        /// construction.
        /// </summary>
        Dictionary<Guid, DotNetProcedureInfo> dotNetProcedures;
        /// <summary>
        /// Caller-supplied callback. It is invoked when the sleep timer fires and after
        /// QueueSingleActivity queues a new run.
        /// </summary>
        Action check;
        /// <summary>
        /// Set only in Initialize: true when a license row existed at that moment. While it is
        /// false, IsLicenseExpired returns false without touching the database.
        /// </summary>
        bool checkForLicense;
        /// <summary>
        /// Non-null while a wake-up is pending. Repeated GetWork calls inside a sleep window
        /// therefore neither create a second timer nor log the sleep message again.
        /// </summary>
        Timer sleepingTimer;
        /// <summary>
        /// Passed to AcquireRuns on every call and incremented only after AcquireRuns returns
        /// without throwing.
        /// </summary>
        long attemptCount;

        public ActivityRunner(Action check, ConfigSettings configSettings, List<DotNetModuleInfo> dotNetModules)
        {
            this.configSettings = configSettings;
            // A null module list gives an empty lookup rather than a null one.
            dotNetProcedures = dotNetModules == null ? new Dictionary<Guid, DotNetProcedureInfo>() : dotNetModules.SelectMany(m => m.Procedures).ToDictionary(p => p.UniqueId);
            this.check = check;
            // The Guid(string) constructor throws when configSettings.Id is not GUID text, so a
            // bad Id fails construction.
            activityRunner.Server = new Guid(configSettings.Id);
            activityRunner.Url = configSettings.Url;
            activityRunner.ServesUI = configSettings.ServesUI;

            // Temp folder under the base directory, given to Workbook as its document root.
            // CreateDirectory does nothing if the folder already exists.
            var docDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
            Directory.CreateDirectory(docDir);
            //Tools folder is located under the parent directory of the folder with dlls
            var toolsDir = Path.GetDirectoryName(Comparisons.RemoveSuffix(AppDomain.CurrentDomain.BaseDirectory, @"\"));
            // The parent folder itself is what gets passed to Workbook, not its Tools subfolder.
            // An empty string is passed when no Tools subfolder exists.
            if (!Directory.Exists(Path.Combine(toolsDir, "Tools")))
                toolsDir = "";
            Workbook.Initialize(docDir, toolsDir);
        }

        public double MemoryCapacity => configSettings.MemoryCapacity;

        /// <summary>
        /// Reports failure with false instead of throwing, logging database connection errors and
        /// registration errors separately. Skipping this call leaves checkForLicense false, so runs
        /// never check the license.
        /// </summary>
        public bool Initialize()
        {
            using (var sdc = configSettings.PrilaNexDbConnectionString.Create())
            {
                var db = new DbContext(sdc, configSettings.BlobStorageProvidersConfig);
                try
                {
                    db.OpenConnection();
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to connect to the database");
                    return false;
                }
                try
                {
                    db.SetActivityRunner(activityRunner.Server, activityRunner.Url, activityRunner.ServesUI, activityRunner.Status, activityRunner.Count);
                    // Runs of this server left abandoned are cancelled one at a time, each
                    // recursively through its workflow. The code blocks on each task before the
                    // runner takes new work.
                    foreach (var r in db.IdentifyAbandonedRuns(Guid.Parse(configSettings.Id)))
                        ProcedureInfo.CancelWorkflowsOnFailureRecursiveAsync(db, r.Id, r.RunType, r.ParentRunId).GetAwaiter().GetResult();
                    // Only the presence of a license is recorded here. Whether it has expired is
                    // checked again per run in IsLicenseExpired.
                    checkForLicense = db.GetLicense() != null;
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to initialize ActivityRunner");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the enum member's own name for the seven final statuses. Any other value, such
        /// as a still-pending one, throws; GetActivityRunStatus turns that into a "Not Implemented"
        /// error.
        /// </summary>
        static string MapStatus(ActivityRunStatus status)
        {
            switch (status)
            {
                case ActivityRunStatus.Succeeded:
                    return "Succeeded";
                case ActivityRunStatus.SucceededWarn:
                    return "SucceededWarn";
                case ActivityRunStatus.Failed:
                    return "Failed";
                case ActivityRunStatus.Cancelled:
                    return "Cancelled";
                case ActivityRunStatus.NotLicensed:
                    return "NotLicensed";
                case ActivityRunStatus.LogicError:
                    return "LogicError";
                case ActivityRunStatus.InternalError:
                    return "InternalError";
                default:
                    throw new ArgumentOutOfRangeException(nameof(status));
            }
        }

        public void DoWork(ActivityRun run, CancellationToken token, Action<IReceiveMessage> registerReceiver)
        {
            // GetWork marks a run InternalError when its package cannot be loaded. Such a run is
            // neither logged nor executed, but it still passes through the finally block, which
            // records InternalError as its end status.
            var skipRun = run.Status == ActivityRunStatus.InternalError;
            if (!skipRun)
                Logger.LogMessage(LogSeverity.Info, FormattableString.Invariant($"Starting activity run {run.Id} for activity with name {run.Name}, id {run.ActivityId}"));
            // The temp directory is thread-local. It must be deleted on this same thread, which
            // the finally block does.
            var docPath = Workbook.SetThreadLocalTempDirectory();
            var helper = new Helper(run, this, token, docPath);
            // Lets prompt replies addressed to this run reach Helper.ReceiveMessage while
            // WaitForInput is waiting.
            registerReceiver(helper);
            // Starts as InternalError, so a skipped run or one whose Run throws ends with that
            // status.
            var runStatus = OverallRunStatus.InternalError;
            try
            {
                if (!skipRun)
                {
                    // The flag passed is false only for workflow runs.
                    helper.DownloadInputFiles(run.Type != ActivityType.Workflow);
                    runStatus = helper.Run();
                }
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e, FormattableString.Invariant($"Error in activity run {run.Id} for activity with name {run.Name}, id {run.ActivityId}"));
            }
            finally
            {
                // Cancellation is deregistered first, so a late cancel cannot reach a connection
                // provider whose run has already finished.
                helper.DeregisterCancellation();
                Workbook.DeleteThreadLocalTempDirectory();
                // RunWorkflow returns Running once it has queued the first steps. In that case no
                // end status is written here, which leaves the workflow run open.
                if (runStatus != OverallRunStatus.Running)
                {
                    if (!skipRun)
                        Logger.LogMessage(LogSeverity.Info, FormattableString.Invariant($"Ending activity run {run.Id} with status {runStatus} for activity with name {run.Name}, id {run.ActivityId}"));
                    helper.SetEndedStatus(runStatus);
                }
            }
        }

        /// <summary>
        /// Runs an activity without a queued run record: runId is null and the token source is
        /// never cancelled. Exceptions reach the caller, but the finally block still cleans up and
        /// records the end status.
        /// </summary>
        public InternalActivityRunResult InternalRun(InternalActivityRunInfo runInfo)
        {
            var cts = new CancellationTokenSource();
            Logger.LogMessage(LogSeverity.Info, FormattableString.Invariant($"Starting internal activity run for activity with id {runInfo.ActivityId}"));
            var docPath = Workbook.SetThreadLocalTempDirectory();
            var helper = new Helper(runInfo, this, cts.Token, docPath);
            var runStatus = OverallRunStatus.InternalError;
            try
            {
                // Queued runs get their package downloaded in GetWork, so an internal run has to
                // download it here before inputs.
                ProcRunner.DownloadActivityFile(configSettings, null, runInfo.ActivityId, runInfo.ActivityVersion);
                helper.DownloadInputFiles(false);
                runStatus = helper.Run();
                // Built inside the try so that any failure reading helper results also reaches the
                // caller as an exception.
                var result = new InternalActivityRunResult
                {
                    Status = runStatus,
                    Outputs = helper.RunOutputs.ToArray(),
                    Inputs = helper.Suggestions,
                    StoredFileNames = helper.StoredFileNames,
                    InputPickerValues = helper.InputPickerValues
                };
                Logger.LogMessage(LogSeverity.Info, FormattableString.Invariant($"Ending internal activity run with status {runStatus} for activity with id {runInfo.ActivityId}"));
                return result;
            }
            finally
            {
                helper.DeregisterCancellation();
                Workbook.DeleteThreadLocalTempDirectory();
                helper.SetEndedStatus(runStatus);
            }
        }

        /// <summary>
        /// Returns how long until the latest end of all windows that contain the current time of
        /// day, or zero if none does. For window (22:00, 06:00): at 23:00 start &gt; end and now
        /// &gt;= start, so the target is 06:00 + 1 day, giving 7h; at 05:00 now &lt; end, giving
        /// 1h. For window (12:00, 13:00) at 12:30 the result is 30min. When start equals end the
        /// else branch applies, so the window spans the whole day.
        /// </summary>
        TimeSpan SleepUntil()
        {
            var now = DateTime.Now.TimeOfDay;
            var sleepUntil = now;
            foreach (var (start, end) in configSettings.SleepTimes)
            {
                var newSleepUntil = now;
                if (start < end)
                {
                    if (now >= start && now < end)
                        newSleepUntil = end;
                }
                else
                {
                    if (now >= start)
                        newSleepUntil = end + TimeSpan.FromDays(1);
                    if (now < end)
                        newSleepUntil = end;
                }
                if (newSleepUntil > sleepUntil)
                    sleepUntil = newSleepUntil;
            }
            return sleepUntil - now;
        }

        /// <summary>
        /// Returns an empty list while sleeping and null when connecting, registering or acquiring
        /// fails. Otherwise it returns the acquired runs, with retryLater as set by AcquireRuns.
        /// </summary>
        public IEnumerable<ActivityRun> GetWork(int maxUnits, double maxMemoryCost, out bool retryLater)
        {
            retryLater = false;
            var sleepDuration = SleepUntil();
            if (sleepDuration > TimeSpan.Zero)
            {
                if (sleepingTimer == null)
                {
                    Logger.LogMessage(LogSeverity.Info, $"Sleeping until {DateTime.Now + sleepDuration}. No activities will be picked up until then.");
                    sleepingTimer = new Timer(_ =>
                    {
                        Logger.LogMessage(LogSeverity.Info, "Woke up from sleeping state.");
                        check();
                    }, null, sleepDuration, Timeout.InfiniteTimeSpan);
                }
                // A sleep window yields an empty list, not null, and retryLater stays false.
                return new List<ActivityRun>();
            }
            // Once outside every window, any pending timer is dropped, so the next window starts a
            // fresh one.
            sleepingTimer?.Dispose();
            sleepingTimer = null;
            IEnumerable<ActivityRun> runs;
            using (var sdc = configSettings.PrilaNexDbConnectionString.Create())
            {
                var db = new DbContext(sdc, configSettings.BlobStorageProvidersConfig);
                try
                {
                    db.OpenConnection();
                    // Registration is refreshed on every acquisition attempt, not only in
                    // Initialize.
                    db.SetActivityRunner(activityRunner.Server, activityRunner.Url, activityRunner.ServesUI, activityRunner.Status, activityRunner.Count);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to connect to the database to acquire queued runs");
                    return null;
                }
                try
                {
                    // Time is passed as an OLE Automation date, i.e. days as a double.
                    runs = db.AcquireRuns(configSettings.Id, maxUnits, DateTime.UtcNow.ToOADate(), maxMemoryCost,
                        configSettings.AllowedUserId, configSettings.DelayUserIds, configSettings.AllowedSchemas,
                        configSettings.DisallowedSchemas, attemptCount, out retryLater);
                    ++attemptCount;
                }
                catch (Exception e)
                {
                    // On failure the isolation level is restored before the context is disposed.
                    // The operation is logged as a warning and the call returns null.
                    db.RestoreTransactionIsolationLevel();
                    Logger.LogException(LogSeverity.Warning, e, "Failed to acquire runs. The operation will be retried");
                    return null;
                }
            }
            foreach (var run in runs)
            {
                Logger.LogMessage(LogSeverity.Info,
                    FormattableString.Invariant(
                        $"Acquired activity run {run.Id} for activity with name {run.Name}, id {run.ActivityId}"));
                // For these four types the package is downloaded now, and its procedure, table
                // view and table definition are stored on the run. The Helper constructor later
                // copies them from the run.
                if (run.Type == ActivityType.Workbook || run.Type == ActivityType.Procedure
                    || run.Type == ActivityType.Analysis || run.Type == ActivityType.SavedAnalysis)
                {
                    try
                    {
                        var tempActivityFilePath = ProcRunner.DownloadActivityFile(configSettings, null, run.ActivityId, run.ActivityVersion);
                        var (_, procInfo, tableViewInfo, tableDefinition) = ProcRunner.GetActivityDetails(configSettings, null, tempActivityFilePath, run.Type);
                        run.AnalysisDataSource = tableViewInfo;
                        run.AnalysisTableDefinition = tableDefinition;
                        run.ProcedureInfo = procInfo;
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(LogSeverity.Error, e, $"Activity package for activity id {run.ActivityId} could not be loaded. The activity run {run.Id} will be marked as InternalError.");
                        // DoWork sees this status and skips executing the run.
                        run.Status = ActivityRunStatus.InternalError;
                    }
                }
            }
            return runs;
        }

        public long GetId(ActivityRun work)
        {
            return work.Id;
        }

        public double GetMemoryCost(ActivityRun work)
        {
            return work.MemoryCost;
        }

        /// <summary>
        /// A follow-on activity held back until the workbook finishes. QueueActivityActual compares
        /// Condition case-insensitively with "always", "success" or "failure".
        /// </summary>
        class QueueActivityDetails
        {
            public Activity Activity { get; set; }
            public string Condition { get; set; }
            public string[] Inputs { get; set; }
        }

        /// <summary>
        /// Created once per run and used as the running activity's listener. runId, activityId,
        /// statusDb, _db, _connection, tempDir and related members belong to the ProcRunner base;
        /// runId is null for internal runs.
        /// </summary>
        class Helper : ProcRunner, IProgressListener, IReceiveMessage
        {
            public List<QueueActivityDetails> ActivityQueueList { get; private set; } = new List<QueueActivityDetails>();
            /// <summary>
            /// Holds config name, message, id, retain flag, retry period in hours and
            /// invalid-recipients text. The period is hours because SendEmails adds retryPeriod /
            /// 24.0 to an OLE date measured in days.
            /// </summary>
            List<(string, MimeMessage, long, bool, double, string)> emails = new List<(string, MimeMessage, long, bool, double, string)>();
            /// <summary>
            /// Maps each stored local path, compared case-insensitively, to its stored file id.
            /// </summary>
            Dictionary<string, string> files = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            /// <summary>
            /// Filled only when runId is null. It keeps the highest-category message per cell,
            /// which SetSuggestedInputs uses as validation text.
            /// </summary>
            Dictionary<(string sheetName, int row, int col), (StatusCategory category, string message)> StatusMessages = new Dictionary<(string, int, int), (StatusCategory, string)>();
            ActivityRunner runner;
            long? checklistRunId;
            ActivityType activityType;
            string activityProcName;
            ProcInfo procedureInfo;
            TableViewInfo analysisDataSource;
            TableDefinition analysisTableDefinition;
            /// <summary>
            /// Set only by the internal-run constructor. RunWorkbook passes them on only when runId
            /// is null, using -1 when they are absent.
            /// </summary>
            int? changedInputIndex;
            int? changedInputColumn;
            /// <summary>
            /// Null for DotNetProcedure runs, in which case EnsureConnectionAndTransaction and
            /// OnCancelled fall back to the base or do nothing.
            /// </summary>
            ConnectionProvider connectionProvider;
            string configPath;
            /// <summary>
            /// Set only for internal runs and passed to Workbook.Run as the child document name.
            /// </summary>
            string childName;
            CancellationTokenRegistration cancellationTokenRegistration;
            /// <summary>
            /// Prompt state set by WaitForInput and read by ReceiveMessage. A null source means no
            /// prompt is waiting.
            /// </summary>
            string promptKey;
            TaskCompletionSource<string> promptValueSource;

            public Helper(ActivityRun run, ActivityRunner runner, CancellationToken token, string tempDir) :
                base(runner.configSettings, runner.dotNetProcedures,
                    run.UniqueId, run.ActivityId, run.UserId, run.Id,
                    run.RunType, run.ParentRunId, string.IsNullOrEmpty(run.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info),
                    run.Inputs, run.Outputs, token,  tempDir)
            {
                this.runner = runner;
                checklistRunId = run.ChecklistRunId;
                activityType = run.Type;
                activityProcName = run.ProcedureName;
                analysisDataSource = run.AnalysisDataSource;
                analysisTableDefinition = run.AnalysisTableDefinition;
                procedureInfo = run.ProcedureInfo;
                if (activityType != ActivityType.DotNetProcedure)
                    connectionProvider = new ConnectionProvider(runner.configSettings.PrilaNexDbConnectionString, runner.configSettings.NamedDbConnectionsFilePath, runner.configSettings.FtpConnectionsFilePath, runner.configSettings.AmazonS3BucketsFilePath, runner.configSettings.AzureBlobStorageFilePath,
                        runner.configSettings.HttpSessionsFilePath, runner.configSettings.ActiveDirectoriesFilePath, CreateSessionRecord, DiscardSessionRecord);
                // The registration stays live until DeregisterCancellation is called in the
                // finally block of DoWork or InternalRun.
                cancellationTokenRegistration = token.Register(OnCancelled);
                // PrilaNexConfig.json inside the folder for this activity id and version, passed
                // to Workbook.Run.
                configPath = Path.Combine(GetActivityFolderPath(run.ActivityId, run.ActivityVersion), "PrilaNexConfig.json");
            }

            //for internal activity run
            public Helper(InternalActivityRunInfo runInfo, ActivityRunner runner, CancellationToken token, string tempDir) :
                base(runner.configSettings, runner.dotNetProcedures,
                    runInfo.ActivityUniqueId, runInfo.ActivityId, runInfo.UserId, null,
                    ActivityRunType.InternalRun, default(long?), new ActivityRunInfo(),
                    runInfo.Inputs, null, token, tempDir)
            {
                this.runner = runner;
                activityType = runInfo.Type;
                analysisDataSource = runInfo.AnalysisDataSource;
                analysisTableDefinition = runInfo.AnalysisTableDefinition;
                procedureInfo = runInfo.ProcedureInfo;
                changedInputIndex = runInfo.ChangedInputIndex;
                changedInputColumn = runInfo.ChangedInputColumn;
                // One picker slot per grouped run input. SetPickerValues fills the slots by input
                // index.
                InputPickerValues = new DbCellPickerValue[groupedRunInputs.Length][][];
                //Internal run does not have values for these following variables:
                checklistRunId = null;
                activityType = ActivityType.Workbook;
                activityProcName = null;
                if (activityType != ActivityType.DotNetProcedure)
                    connectionProvider = new ConnectionProvider(runner.configSettings.PrilaNexDbConnectionString, runner.configSettings.NamedDbConnectionsFilePath, runner.configSettings.FtpConnectionsFilePath, runner.configSettings.AmazonS3BucketsFilePath, runner.configSettings.AzureBlobStorageFilePath,
                        runner.configSettings.HttpSessionsFilePath, runner.configSettings.ActiveDirectoriesFilePath, CreateSessionRecord, DiscardSessionRecord);
                cancellationTokenRegistration = token.Register(OnCancelled);
                configPath = Path.Combine(GetActivityFolderPath(runInfo.ActivityId, runInfo.ActivityVersion), "PrilaNexConfig.json");
                //Child document:
                childName = runInfo.FileName;
            }

            public Dictionary<string, string> StoredFileNames { get; set; }

            /// <summary>
            /// Executes the activity's stored procedure by name, with no parameters, inside the
            /// provider's transaction. A commit failure and an execution failure are reported as
            /// separate errors, and both end as Failed.
            /// </summary>
            OverallRunStatus RunStoredProcedure()
            {
                EnsureConnectionAndTransaction();
                try
                {
                    var cmd = _connection.Connection.CreateCommand();
                    // Registers the command with the connection provider until the using scope
                    // ends. This links the command to the provider, which OnCancelled asks to
                    // cancel the current command.
                    using var registration = connectionProvider.UseCommand(cmd);
                    // Zero disables the ADO.NET command timeout, so only cancellation ends a
                    // long-running procedure.
                    cmd.CommandTimeout = 0;
                    cmd.Transaction = _connection.Transaction;
                    cmd.CommandText = activityProcName;
                    cmd.CommandType = CommandType.StoredProcedure;
                    cmd.ExecuteNonQuery();
                    try
                    {
                        // A commit failure is caught here, so the outer catch, which calls
                        // Complete(Failed), does not run a second time for it.
                        connectionProvider.Complete(OverallRunStatus.Succeeded);
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(LogSeverity.Error, e, "Failed to commit database transaction");
                        ((IProgressListener)this).ReportStatus("", 0, 0, 999999, StatusCategory.Error, "Failed to commit database transaction", 1);
                        return OverallRunStatus.Failed;
                    }
                    return OverallRunStatus.Succeeded;
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, $"Failed to run stored procedure {activityProcName}");
                    ((IProgressListener)this).ReportStatus("", 0, 0, 999999, StatusCategory.Error, $"Failed to run stored procedure {activityProcName}. {e.Message}", 1);
                    connectionProvider.Complete(OverallRunStatus.Failed);
                    return OverallRunStatus.Failed;
                }
            }

            OverallRunStatus RunWorkbook(List<string> inputValues)
            {
                // Diagnostics default to off when runInfo is null, and runId 0 stands for an
                // internal run. For a queued run, e.g. runId 42, both changed-input arguments are
                // null. For an internal run without them, they are -1.
                var status = Workbook.Run(runInfo?.GenerateDiagnostics ?? false, runId ?? 0, configPath, childName,
                    runId == null ? changedInputIndex ?? -1 : (int?)null, runId == null ? changedInputColumn ?? -1 : (int?)null,
                    connectionProvider, inputValues, StaticFolder.Folders.Select(f => f.Value).ToList(), this);
                // A user warning reported during the run, meaning a status code of at most 10000,
                // turns Succeeded into SucceededWarn.
                if (status == OverallRunStatus.Succeeded && hasUserWarnings)
                {
                    status = OverallRunStatus.SucceededWarn;
                }
                // Deferred follow-on activities are processed only for queued runs. Internal runs
                // never add any, because StartActivity returns early when runId is null.
                if (ActivityQueueList.Count > 0 && runId != null)
                {
                    status = QueueActivityActual(status);
                }
                return status;
            }

            /// <summary>
            /// Follows the same completion rule as stored procedures: a calculation error rolls
            /// back with Complete(Failed), and a failed commit is reported separately.
            /// </summary>
            OverallRunStatus RunProcedure(List<string> inputValues)
            {
                try
                {
                    ProcedureCalculator.Calculate(procedureInfo, inputValues, connectionProvider, this);
                }
                catch (Exception e)
                {
                    ((IProgressListener)this).ReportStatus("", 0, 0, -999999, StatusCategory.Error, e.Message, 1);
                    connectionProvider.Complete(OverallRunStatus.Failed);
                    return OverallRunStatus.Failed;
                }
                try
                {
                    connectionProvider.Complete(OverallRunStatus.Succeeded);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to commit database transaction");
                    ((IProgressListener)this).ReportStatus("", 0, 0, -999999, StatusCategory.Error, "Failed to commit database transaction", 1);
                    return OverallRunStatus.Failed;
                }
                return OverallRunStatus.Succeeded;
            }

            OverallRunStatus RunWorkflow()
            {
                // Queues the workflow's next activities from position 0 through statusDb, wrapped
                // in AttemptStatusDbOperation with a count of 5. Success returns Running so DoWork
                // leaves the run open.
                var msg = $"Failed to start workflow id {activityId} for run id {runId}";
                try
                {
                    AttemptStatusDbOperation(() =>
                        {
                            ProcedureInfo.QueueNextActivitiesInWorkflow(statusDb, runId.Value, activityId, 0, out _, Logger.LogException);
                        }, 5, msg);
                    return OverallRunStatus.Running;
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, msg);
                    return OverallRunStatus.Failed;
                }
            }

            /// <summary>
            /// The license is checked before inputs are gathered. Input gathering failing yields
            /// Failed before any activity-specific code runs.
            /// </summary>
            public OverallRunStatus Run()
            {
                if (IsLicenseExpired())
                    return OverallRunStatus.NotLicensed;
                var inputNames = new List<string>();
                var inputValues = new List<string>();
                if (!GetInputNamesAndValues(inputNames, inputValues))
                    return OverallRunStatus.Failed;
                switch (activityType)
                {
                    case ActivityType.StoredProcedure:
                        return RunStoredProcedure();
                    case ActivityType.Workbook:
                        return RunWorkbook(inputValues);
                    case ActivityType.DotNetProcedure:
                        // Blocks on the asynchronous .NET procedure so DoWork stays synchronous.
                        return RunDotNetProcedureAsync(inputValues, new RunActionContext()).GetAwaiter().GetResult();
                    case ActivityType.ExtAppProcedure:
                        throw new InvalidOperationException("ExtAppProcedure should not be picked up by ActivityRunner");
                    case ActivityType.Procedure:
                        return RunProcedure(inputValues);
                    case ActivityType.Analysis:
                    case ActivityType.SavedAnalysis:
                        throw new InvalidOperationException("Analysis or SavedAnalysis should not be picked up by ActivityRunner");
                    case ActivityType.Workflow:
                        return RunWorkflow();
                    default:
                        return OverallRunStatus.Failed;
                }
            }

            /// <summary>
            /// Does nothing unless emails were collected during a queued run. First it inserts one
            /// sent-email row per message and per invalid-recipient slot; then it sends per SMTP
            /// config. Any config that cannot be resolved fails the run before any email is sent.
            /// Any email that was not sent sets status to SucceededWarn, whatever it was before.
            /// </summary>
            void IProgressListener.SendEmails(ref OverallRunStatus status)
            {
                if (emails.Count == 0 || runId == null)
                    return;
                EnsureConnectionAndTransaction();
                //Insert sent records first
                var creationTime = DateTime.UtcNow.ToOADate();
                foreach (var (configName, message, id, retain, retryPeriod, invalid) in emails)
                {
                    // The invalid-recipient row uses the slot id - 1 that SendEmail reserved, and
                    // is stored as failed. For the first email with invalid addresses, the email
                    // gets id 1 and this row id 0.
                    if (!string.IsNullOrEmpty(invalid))
                        _db.InsertSentEmail(runId.Value, id - 1, configName, message.Subject ?? "", invalid, message.ReplyTo.ToString(), true, creationTime + retryPeriod / 24.0, message.MessageId, null, SentEmailStatus.Failed.ToString(), null, "");
                    // A message left with no recipient at all gets no row.
                    if (message.To.Count > 0 || message.Cc.Count > 0 || message.Bcc.Count > 0)
                        _db.InsertSentEmail(runId.Value, id, configName, message.Subject ?? "", EmailSender.FormatRecipients(message.To.ToString(), message.Cc.ToString(), message.Bcc.ToString()), message.ReplyTo.ToString(), retain, creationTime + retryPeriod / 24.0, message.MessageId, null, SentEmailStatus.Succeeded.ToString(), null, "");
                }
                //Send the emails, grouped by smtp config
                var emailsPerConfig = emails.ToLookup(t => t.Item1, t => (t.Item2, t.Item3, t.Item4, t.Item5, t.Item6));
                // The config name "" stands for the default SMTP configuration.
                var smtps = new Dictionary<string, SmtpConfig>();
                var failed = false;
                // Every config is resolved before sending, and each missing one is reported.
                // Resolution continues after a failure, so every bad config is listed.
                foreach (var config in emailsPerConfig.Select(g => g.Key))
                {
                    var smtpConfig = runner.configSettings.SendEmailConfig.GetSmtpConfig(config, Logger.LogException);
                    if (smtpConfig == null)
                    {
                        ((IProgressListener)this).ReportStatus("", 0, 0, 98017, StatusCategory.Error, $"Specified SMTP configuration '{(string.IsNullOrEmpty(config) ? "default" : config)}' is invalid or missing", 1);
                        failed = true;
                    }
                    smtps[config] = smtpConfig;

                }
                if (failed)
                {
                    status = OverallRunStatus.Failed;
                    return;
                }
                var succeeded = true;
                var succeededRetryCandidates = false;
                // One retry time, one minute from now, shared by every config and by the retry
                // record.
                var retryTime = DateTime.UtcNow.AddMinutes(1).ToOADate();
                foreach (var g in emailsPerConfig)
                {
                    // Configs are sent one after another, blocking for each.
                    var (allSent, hasRetryCandidates) = SendEmailsForConfigAsync(g.Key, smtps[g.Key], g.ToList(), retryTime).GetAwaiter().GetResult();
                    succeeded &= allSent;
                    succeededRetryCandidates |= hasRetryCandidates;
                }
                if (!succeeded)
                {
                    status = OverallRunStatus.SucceededWarn;
                    // A single retry record is written, and only when some email was left
                    // NotAttempted with a positive retry period.
                    if (succeededRetryCandidates)
                        _db.InsertEmailRetryRecord(runId.Value, 1, retryTime, 1);
                }
            }

            /// <summary>
            /// Sends one config's emails in order and returns two flags: first, whether every email
            /// was sent; second, whether any was left for retry. An email with no recipients is not
            /// sent. A result with null Status means not attempted: it is retried if its period is
            /// positive and failed otherwise. A false Status means failed. Every unsent or retained
            /// email is saved as an .eml file and uploaded with its status.
            /// </summary>
            async Task<(bool, bool)> SendEmailsForConfigAsync(string config, SmtpConfig smtpConfig, List<(MimeMessage, long, bool, double, string)> configEmails, double retryTime)
            {
                await TaskUtils.SwitchToThreadPool();   //emails may be slow to send. Let other tasks use the main thread;
                var emailSender = new EmailSender(config, runner.configSettings.SendEmailConfig, smtpConfig);
                try
                {
                    var failCount = 0;
                    var retryCount = 0;
                    var index = 0;
                    while (index < configEmails.Count)
                    {
                        var (message, id, retain, retryPeriod, invalid) = configEmails[index];
                        var hasRecipients = message.To.Count > 0 || message.Cc.Count > 0 || message.Bcc.Count > 0;
                        var result = SendEmailResult.Success;
                        if (hasRecipients)
                        {
                            result = await emailSender.TrySendEmailAsync(() => Task.FromResult(message));
                        }
                        if (result.Exception != null)
                            Logger.LogException(LogSeverity.Error, result.Exception, $"Failed to send email with Id {id}, subject '{message.Subject}' to '{message.To}' for ActivityRunId {runId.Value}");
                        if (result.Status != true || retain && hasRecipients)
                        {
                            // Saved as <id>.eml in the run's temp folder, then reopened for
                            // upload.
                            var emailFilePath = Path.Combine(tempDir, id + ".eml");
                            using (var s = File.Create(emailFilePath))
                                message.WriteTo(s);
                            var status = SentEmailStatus.Succeeded;
                            var errorMessage = "";
                            if (result.Status == null)
                            {
                                //Not attempted
                                if (retryPeriod > 0)
                                {
                                    ++retryCount;
                                    status = SentEmailStatus.NotAttempted;
                                }
                                else
                                {
                                    ++failCount;
                                    status = SentEmailStatus.Failed;
                                }
                                errorMessage = Utilities.FullMessage(result.Exception, result.Message);
                            }
                            else if (result.Status == false)
                            {
                                //Error
                                ++failCount;
                                status = SentEmailStatus.Failed;
                                errorMessage = Utilities.FullMessage(result.Exception, result.Message);
                            }
                            using (var s = File.OpenRead(emailFilePath))
                                _db.UploadSentEmailFile(runId.Value, id, DateTime.UtcNow.ToOADate(), s, status, retryTime, errorMessage);
                        }
                        if (!string.IsNullOrEmpty(invalid))
                        {
                            // The invalid-recipient copy is saved as <id - 1>.eml, matching the
                            // row SendEmails inserted. Its recipients are cleared only after the
                            // real send and upload, so the sent message is unaffected.
                            var invalidFilePath = Path.Combine(tempDir, (id - 1) + ".eml");
                            using (var s = File.Create(invalidFilePath))
                            {
                                //Reset message recipients
                                message.To.Clear();
                                message.Cc.Clear();
                                message.Bcc.Clear();
                                message.WriteTo(s);
                            }
                            ++failCount;
                            using (var s = File.OpenRead(invalidFilePath))
                                _db.UploadSentEmailFile(runId.Value, id - 1, DateTime.UtcNow.ToOADate(), s, SentEmailStatus.Failed, retryTime, "Some email addresses are invalid");

                        }
                        ++index;
                    }
                    var hadRetries = retryCount > 0;
                    var configName = string.IsNullOrEmpty(config) ? "<default>" : config;
                    // When a pickup directory is configured, failures are reported as write
                    // failures rather than send failures.
                    var msg = failCount > 0 ? (string.IsNullOrEmpty(emailSender.PickupDir) ? $"Failed to send {failCount} emails for config {configName}." : $"Emails could not be written to the pickup directory for config {configName}.") : "";
                    if (retryCount > 0)
                    {
                        if (msg.Length == 0)
                            msg += $"{retryCount} emails for config {configName} could not be sent but will be retried periodically.";
                        else
                            msg += $" {retryCount} emails could not be sent but will be retried periodically.";
                    }
                    if (!string.IsNullOrEmpty(msg))
                        ((IProgressListener)this).ReportStatus("", 0, 0, 98016, StatusCategory.Warning, msg, 1);
                    // The first flag is true only when nothing failed and nothing awaits retry.
                    return (retryCount == 0 && failCount == 0, hadRetries);
                }
                finally
                {
                    // Runs even when sending throws, so the sender is always closed.
                    await emailSender.CloseAsync();
                }
            }

            /// <summary>
            /// Opens a fresh connection on every run, but only when a license existed at
            /// Initialize. A license removed since then, or any status other than Expired, counts
            /// as not expired.
            /// </summary>
            bool IsLicenseExpired()
            {
                if (!runner.checkForLicense)
                {
                    return false;
                }
                using (var sdc = runner.configSettings.PrilaNexDbConnectionString.Create())
                {
                    var db = new DbContext(sdc, runner.configSettings.BlobStorageProvidersConfig);
                    db.OpenConnection();
                    var licenseToken = db.GetLicense();
                    if (licenseToken == null)
                    {
                        return false;
                    }

                    if (licenseToken.Status == ServerLicenseStatus.Expired)
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// Opens the "Application" connection from the provider on first use and reuses it for
            /// the rest of the run. Without a provider (DotNetProcedure), it defers to the base
            /// implementation.
            /// </summary>
            protected override void EnsureConnectionAndTransaction()
            {
                if (connectionProvider != null)
                {
                    if (_connection == null)
                    {
                        _connection = connectionProvider.GetConnection("Application", null, true);
                        _db = new DbContext(_connection, runner.configSettings.BlobStorageProvidersConfig);
                    }
                }
                else
                    base.EnsureConnectionAndTransaction();
            }

            void IProgressListener.ProcessOutput(int index, ActivityOutputValue value, string[] filePaths)
            {
                ProcessOutput(index, value, filePaths);
            }

            void IProgressListener.CreateDiagnosticsFileEntry(string filePath)
            {
                // Diagnostics are recorded only for queued runs, through the retried status
                // database.
                if (runId != null)
                    AttemptStatusDbOperation(() => statusDb.CreateDiagnosticsFileEntry(filePath, runId.Value), 5,
                                FormattableString.Invariant($"Failed to export diagnostics for activity run id {runId}"));
            }

            void IProgressListener.ReportProgress(string sheetName, int row, int col, int active, int complete)
            {
                if (runId == null)
                    return;
            }

            /// <summary>
            /// For a queued run, each status becomes an activity run log row with a rising id, and
            /// the message is cut to 4000 characters. For an internal run, the message is kept in
            /// memory per cell, replacing an existing one only when its category is higher by enum
            /// order.
            /// </summary>
            void IProgressListener.ReportStatus(string sheetName, int row, int col, int statusCode, StatusCategory category, string firstMsg, int numOccurrences)
            {
                // Only warnings with code at most 10000 count as user warnings. The email warning
                // code 98016, for example, does not.
                if (category == StatusCategory.Warning && statusCode <= 10000)
                    hasUserWarnings = true;
                if (runId != null)
                {
                    var id = ++statusId;
                    //Wait for the previous status to complete first, because of transaction conflicts.
                    WaitForPendingTask();
                    // The previous write has already been awaited, so at most one log insert is
                    // pending at a time.
                    statusTask = AttemptStatusDbOperationAsync(() => statusDb.InsertActivityRunLogEntryAsync(runId.Value, id, sheetName, row, col, statusCode, (byte)category, firstMsg.Substring(0, Math.Min(firstMsg.Length, 4000)), numOccurrences), 5,
                        "Failed to write ActivityRunLogEntry. Operation will be retried.");
                }
                else
                {
                    if (!StatusMessages.TryGetValue((sheetName, row, col), out var existing) || category > existing.category)
                        StatusMessages[(sheetName, row, col)] = (category, firstMsg);
                }
            }

            void IProgressListener.ClearPreviousStatus()
            {
                // Only the in-memory messages of internal runs are cleared. Log rows already
                // written are not affected.
                StatusMessages.Clear();
            }

            int IProgressListener.ShouldCancel()
            {
                // Returns 1 once cancellation is requested, 0 before.
                return cancellationToken.IsCancellationRequested ? 1 : 0;
            }

            public void DeregisterCancellation()
            {
                cancellationTokenRegistration.Dispose();
            }

            /// <summary>
            /// Invoked on the token's callback. For DotNetProcedure runs there is no provider, so
            /// nothing is cancelled.
            /// </summary>
            void OnCancelled()
            {
                connectionProvider?.CancelCurrentCommand();
            }

            ActivityInput[] IProgressListener.GetActivityInputInfos(Guid activityUniqueId, out object activityObj)
            {
                // Waits for the pending status write before reading the activity. The activity
                // object is handed back so StartActivity can queue it without reading it again.
                WaitForPendingTask();
                var activity = statusDb.GetActivityDetails(activityUniqueId);
                activityObj = activity;
                return activity.Inputs.ToArray();
            }

            /// <summary>
            /// Internal runs queue nothing and return 0. With no condition, the activity is queued
            /// now and the run id or a negative code is returned. With a condition, it is deferred
            /// until the workbook ends and 0 is returned.
            /// </summary>
            long IProgressListener.StartActivity(object activityObj, string[] inputs, string condition, out string errorMessage)
            {
                errorMessage = string.Empty;
                if (runId == null) return 0;
                if (string.IsNullOrEmpty(condition))
                {
                    return QueueSingleActivity((Activity)activityObj, inputs, out errorMessage);
                }
                ActivityQueueList.Add(new QueueActivityDetails() { Activity = (Activity)activityObj, Condition = condition, Inputs = inputs });
                return 0;
            }

            /// <summary>
            /// Turns each input string into one or more run inputs, pairing inputs[i] with
            /// activity.Inputs[i] by position. Files named by read-write inputs are uploaded once
            /// per run; inputFileIdsByPath reuses their ids across calls. The blocking .Result
            /// wraps errors in AggregateException, which the first catch unwraps.
            /// </summary>
            long QueueSingleActivity(Activity activity, string[] inputs, out string errorMessage)
            {
                errorMessage = string.Empty;
                WaitForPendingTask();
                try
                {
                    var queueActivityRuns = statusDb.QueueActivityRunAsync(activity.Id, activity.Version,
                        inputs.SelectMany((input, i) =>
                        {
                            var info = JsonConvert.DeserializeObject<ActivityInputInfo>(activity.Inputs[i].Info);
                            if (info.RangeType == RangeType.Cell && info.CellUsages[0] == CellValueUsage.ReadWrite)
                            {
                                string path = null;
                                try
                                {
                                    // Non-string JSON makes this throw. The input is then treated
                                    // as a plain value by the final return.
                                    path = JsonConvert.DeserializeObject<string>(input);
                                }
                                catch
                                {
                                    // Not a file path
                                }
                                if (!string.IsNullOrEmpty(path))
                                {
                                    if (inputFileIdsByPath.TryGetValue(path, out var id))
                                        return new[]
                                        {
                                            new ActivityRunInput
                                            {
                                                ActivityId = activity.Id,
                                                ActivityParameterId = activity.Inputs[i].Id,
                                                FileId = id
                                            }
                                        };
                                    // A path that is neither uploaded already nor an existing file
                                    // falls through and is queued as its plain value.
                                    if (File.Exists(path))
                                    {
                                        using (var s = File.OpenRead(path))
                                        {
                                            id = statusDb.UploadFileEntry(Path.GetFileName(path), s, DateTime.UtcNow.ToOADate()).Id;
                                            inputFileIdsByPath[path] = id;
                                            return new[]
                                            {
                                                new ActivityRunInput
                                                {
                                                    ActivityId = activity.Id,
                                                    ActivityParameterId = activity.Inputs[i].Id,
                                                    FileId = id
                                                }
                                            };
                                        }
                                    }
                                }
                            }
                            else if (info.RangeType == RangeType.Table && info.CellUsages[0] == CellValueUsage.ReadWrite)
                            {
                                //For 2D range, one parameter only has one cellusage
                                var valuesWithOutColName = JsonConvert.DeserializeObject<object[][]>(input);
                                // Only the first column of each row is read. Each row becomes one
                                // entry, and ArrayIndex equals the number added so far, so rows
                                // are numbered 0, 1, 2 in order.
                                var activityRunInputs = new List<ActivityRunInput>();
                                for (int j = 0; j < valuesWithOutColName.Length; ++j)
                                {
                                    // A non-string first cell gives a null path and is stored as
                                    // its JSON value.
                                    var path = valuesWithOutColName[j][0] as string;
                                    if (!string.IsNullOrEmpty(path))
                                    {
                                        if (inputFileIdsByPath.TryGetValue(path, out var id))
                                            activityRunInputs.Add(
                                                new ActivityRunInput
                                                {
                                                    ActivityId = activity.Id,
                                                    ActivityParameterId = activity.Inputs[i].Id,
                                                    FileId = id,
                                                    ArrayIndex = activityRunInputs.Count
                                                }
                                            );
                                        else if (File.Exists(path))
                                        {
                                            using (var s = File.OpenRead(path))
                                            {
                                                id = statusDb.UploadFileEntry(Path.GetFileName(path), s, DateTime.UtcNow.ToOADate()).Id;
                                                inputFileIdsByPath[path] = id;
                                                activityRunInputs.Add(
                                                    new ActivityRunInput
                                                    {
                                                        ActivityId = activity.Id,
                                                        ActivityParameterId = activity.Inputs[i].Id,
                                                        FileId = id,
                                                        ArrayIndex = activityRunInputs.Count
                                                    }
                                                );
                                            }
                                        }
                                        else
                                            activityRunInputs.Add(
                                                new ActivityRunInput
                                                {
                                                    ActivityId = activity.Id,
                                                    ActivityParameterId = activity.Inputs[i].Id,
                                                    Value = JsonConvert.SerializeObject(valuesWithOutColName[j][0]),
                                                    ArrayIndex = activityRunInputs.Count
                                                }
                                            );
                                    }
                                    else
                                        activityRunInputs.Add(
                                            new ActivityRunInput
                                            {
                                                ActivityId = activity.Id,
                                                ActivityParameterId = activity.Inputs[i].Id,
                                                Value = JsonConvert.SerializeObject(valuesWithOutColName[j][0]),
                                                ArrayIndex = activityRunInputs.Count
                                            }
                                        );
                                }
                                // An empty table still gets one entry with value "[]", so the
                                // parameter is never missing from the queued run.
                                if (activityRunInputs.Count == 0)
                                    activityRunInputs.Add(new ActivityRunInput
                                    {
                                        ActivityId = activity.Id,
                                        ActivityParameterId = activity.Inputs[i].Id,
                                        Value = "[]",
                                    });
                                return activityRunInputs.ToArray();
                            }
                            return new[]
                            {
                                new ActivityRunInput
                                {
                                    ActivityId = activity.Id,
                                    ActivityParameterId = activity.Inputs[i].Id,
                                    Value = input
                                }
                            };
                        }),
                    runUserId, DateTime.UtcNow.ToOADate(), runId.Value, ActivityRunType.Queue, null, ActivityRunStatus.Queued, null, null, null).Result;
                    // Calls the runner's callback right after queueing.
                    runner.check?.Invoke();
                    return queueActivityRuns.Id;
                }
                catch (AggregateException ag) when (ag.InnerException is QueueActivityException qae)
                {
                    errorMessage = qae.Message;
                    Logger.LogException(LogSeverity.Error, ag, "Failed to queue " + activity.Name);
                    // Code 1 gives -97012, code 2 gives -97011, and any other code gives -97013.
                    return qae.Code == 1 ? -97012 : (qae.Code == 2 ? -97011 : -97013);
                }
                catch (Exception e)
                {
                    // Collects the messages of the whole inner-exception chain, one per line, into
                    // the error text.
                    var errors = new List<string>();
                    var inner = e;
                    do
                    {
                        errors.Add(inner.Message);
                        inner = inner.InnerException;
                    } while (inner != null);
                    var error = string.Join("\n", errors);
                    errorMessage = "Failed to queue activity " + activity.Name + "\n" + error;
                    Logger.LogException(LogSeverity.Error, e, "Failed to queue activity " + activity.Name + ".");
                    return -97013;
                }
            }

            /// <summary>
            /// Queues each deferred activity whose condition is "always" or matches the outcome.
            /// Succeeded and SucceededWarn count as "success", and any other status as "failure".
            /// Conditions other than these three never queue. A queueing error is reported with its
            /// code mapped and made positive, and it lowers Succeeded to SucceededWarn; other
            /// statuses are returned unchanged.
            /// </summary>
            OverallRunStatus QueueActivityActual(OverallRunStatus runStatus)
            {
                var customStatus = false;
                foreach (var activity in ActivityQueueList)
                {
                    var condition = activity.Condition;
                    var conditionType = runStatus == OverallRunStatus.Succeeded || runStatus == OverallRunStatus.SucceededWarn ? "success" : "failure";

                    if ((StringUtils.EqualsI(condition, "always")) || (StringUtils.EqualsI(condition, conditionType)))
                    {
                        var status = QueueSingleActivity(activity.Activity, activity.Inputs, out var error);
                        if (status < 0)
                        {
                            status = StatusCodes.MapStartActivityCodeToQueueActivityCode((int)status);
                            customStatus = true;
                            ((IProgressListener)this).ReportStatus("", 0, 0, (int)Math.Abs(status), StatusCategory.Error, error, 1);
                        }
                    }
                }
                if (customStatus && runStatus == OverallRunStatus.Succeeded)
                    runStatus = OverallRunStatus.SucceededWarn;
                return runStatus;
            }

            /// <summary>
            /// Polls the run's status every 100 ms until it is no longer pending, checking
            /// cancellation after each sleep. Outputs are read only for Succeeded or SucceededWarn.
            /// Any exception, including a parse failure or a missing run, is reported as "does not
            /// exist".
            /// </summary>
            string IProgressListener.GetActivityRunStatus(long activityRunId, out ActivityRunOutput[] outputs, out string errorMessage)
            {
                errorMessage = string.Empty;
                WaitForPendingTask();
                outputs = new ActivityRunOutput[0];
                var activityRunStatusEnum = ActivityRunStatus.Queued;
                try
                {
                    var loop = true;
                    while (loop)
                    {
                        activityRunStatusEnum = (ActivityRunStatus)Enum.Parse(typeof(ActivityRunStatus), statusDb.GetActivityRunStatusAsync(activityRunId).Result);
                        loop = activityRunStatusEnum.IsPending();
                        if (!loop)
                            break;
                        Thread.Sleep(100);
                        if (cancellationToken.IsCancellationRequested)
                        {
                            errorMessage = "Run Cancelled";
                            return "";
                        }
                    }
                    if (activityRunStatusEnum == ActivityRunStatus.Succeeded || activityRunStatusEnum == ActivityRunStatus.SucceededWarn)
                    {
                        outputs = statusDb.GetSingleActivityRunOutputsAsync(activityRunId).Result.ToArray();
                    }
                    try
                    {
                        // MapStatus throws for statuses it does not map. This inner catch reports
                        // that as "Not Implemented" before the outer catch can treat it as a
                        // missing run.
                        return MapStatus(activityRunStatusEnum);
                    }
                    catch
                    {
                        errorMessage = "Not Implemented";
                        return "";
                    }
                }
                catch
                {
                    errorMessage = FormattableString.Invariant($"Activity Run Id: {activityRunId} does not exist");
                    return "";
                }
            }

            /// <summary>
            /// Only collects the email; sending happens in SendEmails. Ids continue from the last
            /// collected email, and an email with invalid recipients skips one id to reserve id - 1
            /// for its invalid-recipient record. Examples: 0 for a plain first email, 1 for a first
            /// email with invalid addresses. Always returns 0.
            /// </summary>
            int IProgressListener.SendEmail(MimeMessage email, string configName, bool retain, double retryPeriod, (List<string>, List<string>, List<string>) invalid)
            {
                if (configName == null)
                    configName = "";
                var id = emails.Count == 0 ? 0 : emails.LastOrDefault().Item3 + 1;
                string invalidMessage = null;
                if (invalid.Item1.Count > 0 || invalid.Item2.Count > 0 || invalid.Item3.Count > 0)
                {
                    ++id;
                    invalidMessage = EmailSender.FormatRecipients(string.Join(",", invalid.Item1), string.Join(",", invalid.Item2), string.Join(",", invalid.Item3));
                }
                emails.Add((configName, email, id, retain, retryPeriod, invalidMessage));
                return 0;
            }

            string IProgressListener.StoreFile(string filePath, string schemaName, string tableName, out string errorMessage)
            {
                errorMessage = string.Empty;
                // Storing the same path again returns the same id without uploading again; the id
                // is recorded only after the upload, so a failed upload is tried again next time.
                if (files.TryGetValue(filePath, out var fileId))
                    return fileId;
                // The id is schema.table.<32 hex digits>. On upload failure it is still returned,
                // with errorMessage set, so callers must check errorMessage.
                fileId = schemaName + "." + tableName + "." + Guid.NewGuid().ToString("N");
                EnsureConnectionAndTransaction();
                try
                {
                    using (var s = File.OpenRead(filePath))
                        _db.UploadStoredFile(schemaName, tableName, fileId, Path.GetFileName(filePath), s, DateTime.UtcNow.ToOADate());
                    files.Add(filePath, fileId);
                }
                catch (Exception e)
                {
                    errorMessage = e.Message;
                }
                return fileId;
            }

            /// <summary>
            /// Ids containing sk.FileEntries.&lt;digits&gt; are read as file entries by that
            /// number, e.g. sk.FileEntries.15 gives entry 15. The match is case-insensitive and not
            /// anchored, and any other id is looked up as a stored file. The file is copied into a
            /// new GUID-named folder under the temp directory so equal file names never collide,
            /// and the path is returned. On failure the result is empty and errorMessage is set.
            /// </summary>
            string IProgressListener.LoadFile(string fileId, out string errorMessage)
            {
                errorMessage = string.Empty;
                EnsureConnectionAndTransaction();
                var match = Regex.Match(fileId, @"sk\.FileEntries\.(\d+)", RegexOptions.IgnoreCase);
                long? id = match.Success ? (long?)long.Parse(match.Groups[1].Value) : null;
                Stream stream;
                string fileName;
                try
                {
                    if (id == null)
                    {
                        (stream, fileName, _, _) = _db.DownloadStoredFile(fileId);
                    }
                    else
                    {
                        (stream, fileName, _, _) = _db.DownloadFileEntry(id.Value);
                    }
                }
                catch (ArgumentException e)
                {
                    // An ArgumentException message is passed on unchanged. Other errors get a
                    // generic prefix.
                    errorMessage = e.Message;
                    return "";
                }
                catch (Exception e)
                {
                    errorMessage = "The file with the specified id could not be loaded\n" + e.Message;
                    return "";
                }
                using (stream)
                {
                    var fileFolder = Path.Combine(tempDir, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(fileFolder);
                    var path = Path.Combine(fileFolder, fileName);
                    using (var s = File.OpenWrite(path))
                        stream.CopyTo(s);
                    return path;
                }
            }

            List<StoredFile> IProgressListener.GetStoredFileDetails(List<string> fileIds)
            {
                EnsureConnectionAndTransaction();
                // Reads through the run's lazily opened connection.
                return _db.GetStoredFileDetails(fileIds);
            }

            User IProgressListener.GetCurrentUser()
            {
                EnsureConnectionAndTransaction();
                return _db.FindUserById(runUserId);
            }

            /// <summary>
            /// Only queued runs can prompt; internal runs get null. The prompt is posted as a
            /// Prompt status and waited on until it is written, so it is visible before waiting
            /// starts. The timeout in seconds counts from before posting, and a timeout or error
            /// gives null. The completion source is created before posting, so a reply that arrives
            /// early is still caught.
            /// </summary>
            string IProgressListener.WaitForInput(string message, string key, int timeout, string inputType)
            {
                if (runId != null)
                {
                    var expireTime = DateTime.UtcNow.AddSeconds(timeout);
                    promptKey = key;
                    promptValueSource = new TaskCompletionSource<string>();
                    ((IProgressListener)this).ReportStatus("", 0, 0, 0, StatusCategory.Prompt, message + " " + StructuredMessage.Prompt(key, inputType, expireTime), 1);
                    if (statusTask != null)
                    {
                        // Wait until the prompt message is posted;
                        try
                        {
                            statusTask.Wait();
                        }
                        finally
                        {
                            statusTask = null;
                        }
                    }
                    string value = null;
                    try
                    {
                        // If posting took longer than the timeout, the span is negative and Wait
                        // throws. The catch below then leaves the value null.
                        if (promptValueSource.Task.Wait(expireTime - DateTime.UtcNow))
                            value = promptValueSource.Task.Result;
                    }
                    catch
                    {
                        // Ignore
                    }
                    // Clearing the key makes ReceiveMessage refuse later replies to this prompt.
                    promptValueSource = null;
                    promptKey = null;
                    return value;
                }
                return null;
            }

            /// <summary>
            /// Stores the link against this run and builds a URL from the configured "Url". A slash
            /// is added only when the Url is empty or lacks a trailing one, so an empty Url gives
            /// /documents/&lt;id&gt;.
            /// </summary>
            string IProgressListener.CreateDocumentLink(string type, string sourceName, string relativePath, string description)
            {
                EnsureConnectionAndTransaction();
                var uniqueId = Guid.NewGuid();
                var createdTime = DateTime.UtcNow.ToOADate();
                var doc = _db.CreateDocumentLink(sourceName, uniqueId, relativePath, type, runId, createdTime, description);
                var url = _db.GetConfiguration("Url");
                var slash = string.IsNullOrEmpty(url) || url[url.Length - 1] != '/' ? "/" : "";
                return $"{url}{slash}documents/{doc.UniqueId}";
            }

            /// <summary>
            /// Grants the right to each listed user first, then to each role, with the same key
            /// column restriction.
            /// </summary>
            void IProgressListener.GrantRight(string rightName, List<long> userIds, List<string> roleNames, string keyColumnName, string keyColumnValue)
            {
                EnsureConnectionAndTransaction();
                foreach (var userId in userIds)
                    _db.GrantUserRights(userId, rightName, keyColumnName, keyColumnValue);
                foreach (var roleName in roleNames)
                    _db.GrantRoleRights(roleName, rightName, keyColumnName, keyColumnValue);
            }

            /// <summary>
            /// Collects stored-file ids from Cell and Array2D inputs that use StoredFile, ignoring
            /// any input whose value fails to parse. It then builds one suggestion per grouped run
            /// input with its validation message, and resolves the collected ids to file names.
            /// </summary>
            public void SetSuggestedInputs(ActivityInputInfo[] infos, string[] inputValues)
            {
                var fileNames = new List<string>();
                var index = -1;
                foreach (var info in infos)
                {
                    ++index;
                    if (info.CellUsages.Contains(CellValueUsage.StoredFile) &&
                        !string.IsNullOrEmpty(inputValues[index]))
                    {
                        try
                        {
                            if (info.RangeType == RangeType.Cell)
                            {
                                var val = JsonConvert.DeserializeObject<string>(inputValues[index]);
                                if (val != null && !string.IsNullOrEmpty(val))
                                {
                                    fileNames.Add(val);
                                }
                            }
                            else if (info.RangeType == RangeType.Array2D)
                            {
                                var vals = JsonConvert.DeserializeObject<object[,]>(inputValues[index]);
                                // For Array2D inputs, j walks the columns marked StoredFile and i
                                // walks every row of that column.
                                for (int j = 0; j < info.CellUsages.Length; j++)
                                {
                                    if (info.CellUsages[j] == CellValueUsage.StoredFile)
                                        for (int i = 0; i < vals.GetLength(0); i++)
                                        {
                                            var val = vals[i, j] as string;
                                            if (val != null && !string.IsNullOrEmpty(val))
                                            {
                                                fileNames.Add(val);
                                            }
                                        }
                                }
                            }
                        }
                        catch
                        {
                            //Just ignore whatever goes wrong
                        }
                    }
                }
                // Validation messages come from StatusMessages gathered during this run, matched
                // on the input's validation cell. Only the inputs the run was given get a
                // suggestion; a run may be given fewer than the workbook declares.
                Suggestions = infos.Take(groupedRunInputs.Length).Select((info, i) =>
                {
                    var validationCategory = StatusCategory.Information;
                    string validationMessage = null;
                    if (!string.IsNullOrEmpty(info.ValSheetName))
                    {
                        if (StatusMessages.TryGetValue((info.ValSheetName, info.ValRow, info.ValCol), out var val))
                        {
                            (validationCategory, validationMessage) = val;
                        }
                    }
                    return new ActivityRunInput
                    {
                        ActivityId = activityId,
                        ActivityParameterId = groupedRunInputs[i].Key,
                        ParameterInfo = JsonConvert.SerializeObject(info),
                        Value = inputValues[i],
                        ValidationCategory = validationCategory,
                        ValidationMessage = validationMessage
                    };

                }).ToArray();
                // Maps each stored file id to its file name, for the internal-run result.
                StoredFileNames = ((IProgressListener)this).GetStoredFileDetails(fileNames).ToDictionary(f => f.Id, f => f.Name);
            }

            public void SetPickerValues(int inputIndex, DbCellPickerValue[][] values)
            {
                // inputIndex must be below the count of grouped run inputs, which sets the array
                // size in the internal-run constructor.
                InputPickerValues[inputIndex] = values;
            }

            /// <summary>
            /// Accepts only a PromptInput whose key matches the prompt waiting now, completing that
            /// wait with its value. Anything else returns false.
            /// </summary>
            bool IReceiveMessage.ReceiveMessage(object message)
            {
                if (message is PromptInput input && input.Key == promptKey)
                {
                    promptValueSource.SetResult(input.Value);
                    return true;
                }
                return false;
            }
        }
    }
}
