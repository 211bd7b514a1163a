using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Contracts;

namespace PrilaNex.Database
{
    /// <summary>
    /// Activity runs: queueing, acquiring by a runner, statuses, log entries and outputs.
    /// Statuses and run types are stored by name.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>
        /// Queues a run of the activity (version 0: its current version) with its inputs and
        /// returns it. A run queued with a server is locked to that server at once.
        /// Throws QueueActivityException 1 when the activity is no longer at activityVersion and 2
        /// when it is single-run and one of its runs is still pending.
        /// </summary>
        public async Task<ActivityRun> QueueActivityRunAsync(long activityId, long activityVersion = 0, IEnumerable<ActivityRunInput> inputs = null,
            long executionUserId = 0, double requestedDate = 0, long? additionalRunId = null, ActivityRunType runType = ActivityRunType.Normal,
            long? linkId = null, ActivityRunStatus status = ActivityRunStatus.Queued, long? draftId = null, ActivityRunInfo info = null, Guid? server = null)
        {
            var current = await Connection.QuerySingleOrDefaultAsync<QueueCheck>(_QueryStore["QueueCheckQuery"], new { activityId, statuses = PendingStatuses }, Transaction).ConfigureAwait(false);
            if (current != null && activityVersion != 0 && activityVersion != current.Version)
                throw new QueueActivityException(1, FormattableString.Invariant($"Activity version was changed before it could be queued (version {activityVersion}, now {current.Version})"));
            if (current != null && current.SingleRun && current.Pending)
                throw new QueueActivityException(2, "Simultaneous runs are not allowed for activity");
            return await InsertQueuedRunAsync(activityId, activityVersion, inputs, executionUserId, requestedDate, additionalRunId, runType, linkId, status, draftId, info, server).ConfigureAwait(false);
        }

        /// <summary>Queues the run without QueueActivityRunAsync's checks (runs of received emails wait their turn in AcquireRuns).</summary>
        async Task<ActivityRun> InsertQueuedRunAsync(long activityId, long activityVersion, IEnumerable<ActivityRunInput> inputs, long executionUserId, double requestedDate,
            long? additionalRunId, ActivityRunType runType, long? linkId, ActivityRunStatus status, long? draftId, ActivityRunInfo info, Guid? server)
        {
            var run = await Connection.QuerySingleOrDefaultAsync<ActivityRun>(_QueryStore["QueueActivityRunQuery"], new
            {
                activityId,
                activityVersion,
                userId = executionUserId,
                status = status.ToString(),
                queueTime = requestedDate,
                parentRunId = additionalRunId == 0 ? null : additionalRunId,
                linkId,
                runType = runType.ToString(),
                info = info == null ? null : JsonConvert.SerializeObject(info),
                draftId,
                server
            }, Transaction).ConfigureAwait(false)
                ?? throw new DbContextException(DbErrorCode.EntityNotFound, FormattableString.Invariant($"No activity has the id {activityId}"));
            if (inputs != null)
            {
                foreach (var input in inputs)
                {
                    await Connection.ExecuteAsync(_QueryStore["InsertActivityRunInputQuery"], new
                    {
                        runId = run.Id,
                        input.ActivityParameterId,
                        input.ArrayIndex,
                        input.FileId,
                        input.Value
                    }, Transaction).ConfigureAwait(false);
                }
            }
            if (server != null)
                await Connection.ExecuteAsync(_QueryStore["LockActivityRunQuery"], new { runId = run.Id, server, time = requestedDate }, Transaction).ConfigureAwait(false);
            return run;
        }

        /// <summary>
        /// Takes up to maxUnits queued runs for this runner, oldest first, within maxMemoryCost
        /// (0: no limit): each is locked to the server and marked PickedUp. Runs of users in
        /// delayUserIds come after all others; allowedUserId, allowedSchemas and disallowedSchemas
        /// narrow what this runner takes. A single-run activity is not taken while one of its runs
        /// is locked. retryLater tells that queued runs were left behind.
        /// </summary>
        public List<ActivityRun> AcquireRuns(string serverId, int maxUnits, double time, double maxMemoryCost, long? allowedUserId,
            IEnumerable<long> delayUserIds, IEnumerable<string> allowedSchemas, IEnumerable<string> disallowedSchemas, long attemptCount, out bool retryLater)
        {
            var server = Guid.Parse(serverId);
            var acquired = new List<ActivityRun>();
            retryLater = false;
            if (maxUnits <= 0)
                return acquired;
            using (var own = Transaction == null ? BeginTransaction(false) : null)
            {
                var candidates = Connection.Query<ActivityRun>(_QueryStore["GetQueuedRunsQuery"], new
                {
                    allowedUserId,
                    delayUserIds = (delayUserIds ?? Enumerable.Empty<long>()).ToArray(),
                    // An empty list sets no limit, as the runner's EmailChecker reads AllowedSchemas.
                    allowedSchemas = allowedSchemas != null && allowedSchemas.Any() ? allowedSchemas.ToArray() : null,
                    disallowedSchemas = (disallowedSchemas ?? Enumerable.Empty<string>()).ToArray(),
                    limit = maxUnits + 1,
                    queued = ActivityRunStatus.Queued.ToString()
                }, Transaction).ToList();
                double memory = 0;
                var singleRunActivities = new HashSet<long>();
                foreach (var run in candidates)
                {
                    if (acquired.Count == maxUnits || (maxMemoryCost > 0 && acquired.Count > 0 && memory + run.MemoryCost > maxMemoryCost))
                    {
                        retryLater = true;
                        break;
                    }
                    if (run.SingleRun && !singleRunActivities.Add(run.ActivityId))
                        continue;
                    Connection.Execute(_QueryStore["AcquireRunQuery"], new { runId = run.Id, server, time, attempt = attemptCount, pickedUp = ActivityRunStatus.PickedUp.ToString() }, Transaction);
                    run.Status = ActivityRunStatus.PickedUp;
                    run.Server = server;
                    run.PickupTime = time;
                    memory += run.MemoryCost;
                    acquired.Add(run);
                }
                // The runner runs each acquired run with its inputs (and the input's preset where the
                // run gives no value) and one output row per output of the activity's version.
                var runIds = acquired.Select(r => r.Id).ToArray();
                var inputs = Connection.Query<ActivityRunInput>(_QueryStore["GetAcquiredRunInputsQuery"], new { runIds }, Transaction).ToLookup(i => i.ActivityRunId);
                var outputs = Connection.Query<ActivityRunOutput>(_QueryStore["GetAcquiredRunOutputsQuery"], new { runIds }, Transaction).ToLookup(o => o.ActivityRunId);
                foreach (var run in acquired)
                {
                    run.Inputs = inputs[run.Id].ToArray();
                    run.Outputs = outputs[run.Id].ToArray();
                }
                if (own != null) Transaction.Commit();
            }
            return acquired;
        }

        /// <summary>
        /// Runs still locked to this server from an earlier session: they are ended as
        /// InternalError, unlocked and returned.
        /// </summary>
        public List<ActivityRun> IdentifyAbandonedRuns(Guid server)
        {
            return Connection.Query<ActivityRun>(_QueryStore["IdentifyAbandonedRunsQuery"], new { server, status = ActivityRunStatus.InternalError.ToString(), time = DateTime.UtcNow.ToOADate() }, Transaction).ToList();
        }

        public async Task<List<ActivityRun>> IdentifyAbandonedRunsAsync(Guid server)
        {
            return (await Connection.QueryAsync<ActivityRun>(_QueryStore["IdentifyAbandonedRunsQuery"], new { server, status = ActivityRunStatus.InternalError.ToString(), time = DateTime.UtcNow.ToOADate() }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>Records that this runner is alive, where it listens and how busy it is.</summary>
        public void SetActivityRunner(Guid server, string url, bool servesUI, string status, int count)
        {
            Connection.Execute(_QueryStore["SetActivityRunnerQuery"], new { server, url, servesUI, status, count, time = DateTime.UtcNow.ToOADate() }, Transaction);
        }

        public async Task<List<string>> GetActivityRunnerUrlsAsync()
        {
            return (await Connection.QueryAsync<string>(_QueryStore["GetActivityRunnerUrlsQuery"], null, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<string> GetUIActivityRunnerUrlAsync()
        {
            return await Connection.QueryFirstOrDefaultAsync<string>(_QueryStore["GetUIActivityRunnerUrlQuery"], null, Transaction).ConfigureAwait(false);
        }

        public void SetActivityStartedStatus(long runId, double startTime)
        {
            Connection.Execute(_QueryStore["SetActivityStartedStatusQuery"], new { runId, startTime, status = ActivityRunStatus.Started.ToString() }, Transaction);
        }

        /// <summary>Ends a run that succeeded: queued emails are dropped when processSentEmails, the run unlocked.</summary>
        public void SetActivitySucceededStatus(long runId, double endTime, string status, bool processSentEmails)
        {
            Connection.Execute(_QueryStore["SetActivitySucceededStatusQuery"], new { runId, endTime, status = Norm<ActivityRunStatus>(status), processSentEmails, idle = SentEmailStatus.idle.ToString(), retry = ActivityRunType.Retry.ToString() }, Transaction);
        }

        /// <summary>Ends a run that failed; its failed emails get a retry record (SetActivityFailedStatusQuery).</summary>
        public void SetActivityFailedStatus(long runId, double endTime, string status, bool processSentEmails)
        {
            var sql = SetActivityFailedStatusQuery.Sql(Dialect, new Parameter<long>(nameof(runId), Dialect), new Parameter<double>(nameof(endTime), Dialect),
                new Parameter<string>(nameof(status), Dialect), new Parameter<bool>(nameof(processSentEmails), Dialect));
            if (Transaction != null)
                sql = sql.Replace("start transaction;", "").Replace("begin transaction;", "").Replace("commit;", "");
            Connection.Execute(sql, new { runId, endTime, status = Norm<ActivityRunStatus>(status), processSentEmails }, Transaction);
        }

        /// <summary>
        /// A status or type name as this process names its value, so stored names and the names
        /// the queries compare with agree whichever synonym a caller used.
        /// </summary>
        static string Norm<T>(string name) where T : struct => Enum.TryParse<T>(name, true, out var value) ? value.ToString() : name;

        public async Task<string> GetActivityRunStatusAsync(long runId)
        {
            return await Connection.QuerySingleOrDefaultAsync<string>(_QueryStore["GetActivityRunStatusQuery"], new { runId }, Transaction).ConfigureAwait(false);
        }

        public ActivityRun GetActivityRunOnly(long runId)
        {
            return Connection.QuerySingleOrDefault<ActivityRun>(_QueryStore["GetActivityRunOnlyQuery"], new { runId }, Transaction);
        }

        public async Task<ActivityRun> GetActivityRunOnlyAsync(long runId)
        {
            return await Connection.QuerySingleOrDefaultAsync<ActivityRun>(_QueryStore["GetActivityRunOnlyQuery"], new { runId }, Transaction).ConfigureAwait(false);
        }

        public async Task<List<ActivityRun>> GetPendingRunsAsync()
        {
            return (await Connection.QueryAsync<ActivityRun>(_QueryStore["GetPendingRunsQuery"], new { statuses = PendingStatuses }, Transaction).ConfigureAwait(false)).ToList();
        }

        static readonly string[] PendingStatuses = { ActivityRunStatus.Queued.ToString(), ActivityRunStatus.QueuedInSeq.ToString(), ActivityRunStatus.PickedUp.ToString(), ActivityRunStatus.Started.ToString(), ActivityRunStatus.Parsing.ToString(), ActivityRunStatus.Reading.ToString(), ActivityRunStatus.Writing.ToString() };

        public async Task InsertActivityRunLogEntryAsync(long runId, long id, string sheetName, int row, int col, int statusCode, byte category, string message, int occurrences)
        {
            await Connection.ExecuteAsync(_QueryStore["InsertActivityRunLogEntryQuery"], new { runId, id, sheetName, row, col, statusCode, category = (int)category, message, occurrences }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// Stores an output value of a run. With a file entry, the file is uploaded (the entry's
        /// content, else the file at the output's value, a path) under the entry's name and
        /// compression, and the output refers to it.
        /// </summary>
        public void InsertActivityRunOutput(ActivityRunOutput output, FileEntry entry)
        {
            long? fileId = output.FileId;
            if (entry != null)
            {
                var created = entry.Created == 0 ? DateTime.UtcNow.ToOADate() : entry.Created;
                using (var content = entry.Content as System.IO.Stream
                    ?? (entry.Content is byte[] bytes ? (System.IO.Stream)new System.IO.MemoryStream(bytes) : System.IO.File.OpenRead(output.Value)))
                    fileId = UploadFileEntry(entry.Name, content, created, entry.Compression).Id;
            }
            Connection.Execute(_QueryStore["InsertActivityRunOutputQuery"], new { runId = output.ActivityRunId, output.ActivityParameterId, output.ArrayIndex, fileId, output.Value }, Transaction);
        }

        public async Task<List<ActivityRunOutput>> GetSingleActivityRunOutputsAsync(long runId)
        {
            return (await Connection.QueryAsync<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"], new { runIds = new[] { runId } }, Transaction).ConfigureAwait(false)).ToList();
        }

        public List<ActivityRunInput> GetMultipleActivityRunInputs(IEnumerable<long> runIds)
        {
            return Connection.Query<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"], new { runIds = runIds.ToArray() }, Transaction).ToList();
        }

        public List<ActivityRunOutput> GetMultipleActivityRunOutputs(IEnumerable<long> runIds)
        {
            return Connection.Query<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"], new { runIds = runIds.ToArray() }, Transaction).ToList();
        }

        /// <summary>
        /// Cancels a run and the runs under it (through any depth) that have not ended, and adds
        /// them to cancelledRuns, with their activity's type and procedure, so the caller can stop
        /// those a runner or an external app is running.
        /// </summary>
        public async Task CancelActivityAsync(ActivityRun run, ActivityType type, List<ActivityRun> cancelledRuns)
        {
            var cancelled = await Connection.QueryAsync<ActivityRun>(_QueryStore["CancelActivityRunsQuery"], new { runId = run.Id, status = ActivityRunStatus.Cancelled.ToString(), time = DateTime.UtcNow.ToOADate(), statuses = PendingStatuses }, Transaction).ConfigureAwait(false);
            cancelledRuns?.AddRange(cancelled);
        }

        /// <summary>A session working for a run, so the run's database work can be traced to it.</summary>
        public void CreateSessionRecord(long userId, long runId)
        {
            Connection.Execute(_QueryStore["CreateSessionRecordQuery"], new { userId, runId }, Transaction);
        }

        public void DiscardSessionRecord()
        {
            Connection.Execute(_QueryStore["DiscardSessionRecordQuery"], null, Transaction);
        }

        /// <summary>The activity's current version, whether it is single-run and has a pending run.</summary>
        internal class QueueCheck
        {
            public long Version { get; set; }
            public bool SingleRun { get; set; }
            public bool Pending { get; set; }
        }
    }

    public partial class QueryStore
    {
        void InitRuns()
        {
            const string runCols = @"r.""Id"", r.""ActivityId"", r.""ActivityVersion"", r.""UserId"", r.""Status"", r.""Server"", r.""QueueTime"", r.""PickupTime"", r.""StartTime"", r.""EndTime"", r.""ParentRunId"", r.""ActivityLinkId"", r.""RunType"", r.""ChecklistRunId"", r.""Info"", r.""DraftId"", r.""MemoryCost""";
            const string activityCols = @"a.""Name"", a.""Type"", a.""ProcedureName"", a.""UniqueId"", a.""Description"", a.""SingleRun"", a.""IsActive"", a.""Schema""";
            Add("QueueCheckQuery", @"select a.""Version"", a.""SingleRun"", exists (select 1 from sk.""ActivityRuns"" r where r.""ActivityId"" = a.""Id"" and r.""Status"" = any(@statuses)) as ""Pending"" from sk.""Activities"" a where a.""Id"" = @activityId;");
            Add("QueueActivityRunQuery", $@"
insert into sk.""ActivityRuns"" (""ActivityId"", ""ActivityVersion"", ""UserId"", ""Status"", ""Server"", ""QueueTime"", ""ParentRunId"", ""ActivityLinkId"", ""RunType"", ""Info"", ""DraftId"", ""MemoryCost"")
select a.""Id"", case when @activityVersion = 0 then a.""Version"" else @activityVersion end, @userId, @status, @server, @queueTime, @parentRunId, @linkId, @runType, @info, @draftId, a.""MemoryCost""
from sk.""Activities"" a where a.""Id"" = @activityId
returning ""Id"", ""ActivityId"", ""ActivityVersion"", ""UserId"", ""Status"", ""Server"", ""QueueTime"", ""ParentRunId"", ""ActivityLinkId"", ""RunType"", ""Info"", ""DraftId"", ""MemoryCost"";");
            Add("InsertActivityRunInputQuery", @"insert into sk.""ActivityRunInputs"" (""ActivityRunId"", ""ActivityParameterId"", ""ArrayIndex"", ""FileId"", ""Value"") values (@runId, @ActivityParameterId, @ArrayIndex, @FileId, @Value);");
            Add("InsertActivityRunOutputQuery", @"insert into sk.""ActivityRunOutputs"" (""ActivityRunId"", ""ActivityParameterId"", ""ArrayIndex"", ""FileId"", ""Value"") values (@runId, @ActivityParameterId, @ArrayIndex, @fileId, @Value) on conflict (""ActivityRunId"", ""ActivityParameterId"", ""ArrayIndex"") do update set ""FileId"" = excluded.""FileId"", ""Value"" = excluded.""Value"";");
            Add("LockActivityRunQuery", @"insert into sk.""ActivityRunLocks"" (""ActivityRunId"", ""Server"", ""LockTime"") values (@runId, @server, @time) on conflict do nothing;");
            Add("GetQueuedRunsQuery", $@"
select {runCols}, {activityCols} from sk.""ActivityRuns"" r join sk.""Activities"" a on a.""Id"" = r.""ActivityId""
where r.""Status"" = @queued
and not exists (select 1 from sk.""ActivityRunLocks"" l where l.""ActivityRunId"" = r.""Id"")
and (@allowedUserId::bigint is null or r.""UserId"" = @allowedUserId)
and (@allowedSchemas::text[] is null or a.""Schema""::text = any(@allowedSchemas))
and not (coalesce(a.""Schema"", '')::text = any(@disallowedSchemas))
and not (a.""SingleRun"" and exists (select 1 from sk.""ActivityRunLocks"" l2 join sk.""ActivityRuns"" r2 on r2.""Id"" = l2.""ActivityRunId"" where r2.""ActivityId"" = r.""ActivityId""))
order by (r.""UserId"" = any(@delayUserIds)), r.""QueueTime"", r.""Id""
limit @limit
for update of r skip locked;");
            Add("AcquireRunQuery", @"
insert into sk.""ActivityRunLocks"" (""ActivityRunId"", ""Server"", ""LockTime"") values (@runId, @server, @time);
update sk.""ActivityRuns"" set ""Status"" = @pickedUp, ""Server"" = @server, ""PickupTime"" = @time, ""ServerAttempt"" = @attempt where ""Id"" = @runId;");
            Add("GetAcquiredRunInputsQuery", @"select p.""ActivityRunId"", p.""ActivityParameterId"", p.""ArrayIndex"", p.""FileId"", p.""Value"", i.""Info"" as ""ParameterInfo"",
case when p.""Value"" is null and p.""FileId"" is null then i.""PresetValue"" end as ""PresetValue"", (p.""Value"" is null and p.""FileId"" is null and i.""PresetValue"" is not null) as ""HasPresetValue""
from sk.""ActivityRunInputs"" p join sk.""ActivityInputs"" i on i.""Id"" = p.""ActivityParameterId"" where p.""ActivityRunId"" = any(@runIds) order by p.""ActivityRunId"", i.""Id"", p.""ArrayIndex"";");
            Add("GetAcquiredRunOutputsQuery", @"select r.""Id"" as ""ActivityRunId"", o.""Id"" as ""ActivityParameterId"", o.""Info"" as ""ParameterInfo"", r.""ActivityId""
from sk.""ActivityRuns"" r join sk.""ActivityOutputs"" o on o.""ActivityId"" = r.""ActivityId"" and o.""ActivityVersion"" = r.""ActivityVersion"" where r.""Id"" = any(@runIds) order by r.""Id"", o.""Id"";");
            Add("IdentifyAbandonedRunsQuery", $@"
with abandoned as (delete from sk.""ActivityRunLocks"" where ""Server"" = @server returning ""ActivityRunId"")
update sk.""ActivityRuns"" r set ""Status"" = @status, ""EndTime"" = @time, ""ServerAttempt"" = null
from abandoned where r.""Id"" = abandoned.""ActivityRunId"" and r.""EndTime"" is null
returning {runCols};");
            Add("SetActivityRunnerQuery", @"insert into sk.""ActivityRunners"" (""Server"", ""Url"", ""ServesUI"", ""Status"", ""Count"", ""LastSeen"") values (@server, @url, @servesUI, @status, @count, @time)
on conflict (""Server"") do update set ""Url"" = excluded.""Url"", ""ServesUI"" = excluded.""ServesUI"", ""Status"" = excluded.""Status"", ""Count"" = excluded.""Count"", ""LastSeen"" = excluded.""LastSeen"";");
            Add("GetActivityRunnerUrlsQuery", @"select ""Url"" from sk.""ActivityRunners"" where coalesce(""Url"", '') <> '' order by ""LastSeen"" desc;");
            Add("GetUIActivityRunnerUrlQuery", @"select ""Url"" from sk.""ActivityRunners"" where ""ServesUI"" and coalesce(""Url"", '') <> '' order by ""LastSeen"" desc;");
            Add("SetActivityStartedStatusQuery", @"update sk.""ActivityRuns"" set ""Status"" = @status, ""StartTime"" = @startTime where ""Id"" = @runId;");
            Add("SetActivitySucceededStatusQuery", @"
delete from sk.""SentEmails"" where @processSentEmails and ""ActivityRunId"" = @runId and ""Status"" = @idle;
update sk.""ActivityRuns"" set ""Status"" = @status, ""EndTime"" = @endTime, ""ServerAttempt"" = null where ""Id"" = @runId;
delete from sk.""RetriedActivityRuns"" where ""Id"" = (select ""ParentRunId"" from sk.""ActivityRuns"" where ""Id"" = @runId and ""RunType"" = @retry);
delete from sk.""ActivityRunLocks"" where ""ActivityRunId"" = @runId;");
            Add("GetActivityRunStatusQuery", @"select ""Status"" from sk.""ActivityRuns"" where ""Id"" = @runId;");
            Add("GetActivityRunOnlyQuery", $@"select {runCols}, {activityCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""Id"" = @runId;");
            Add("GetPendingRunsQuery", $@"select {runCols}, {activityCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""Status"" = any(@statuses) order by r.""Id"";");
            Add("InsertActivityRunLogEntryQuery", @"insert into sk.""ActivityRunLogEntries"" (""ActivityRunId"", ""Id"", ""SheetName"", ""Row"", ""Col"", ""Category"", ""StatusCode"", ""Message"", ""Occurrences"") values (@runId, @id, @sheetName, @row, @col, @category, @statusCode, @message, @occurrences)
on conflict (""ActivityRunId"", ""Id"") do update set ""Occurrences"" = excluded.""Occurrences"", ""Message"" = excluded.""Message"";");
            const string parCols = @"p.""ActivityRunId"", p.""ActivityParameterId"", p.""ArrayIndex"", p.""FileId"", p.""Value"", f.""Name"" as ""FileName"", f.""Compression"", r.""ActivityId"", a.""Name"" as ""ActivityName""";
            Add("GetActivityRunInputsQuery", $@"select {parCols}, i.""Info"" as ""ParameterInfo"" from sk.""ActivityRunInputs"" p join sk.""ActivityRuns"" r on r.""Id"" = p.""ActivityRunId"" left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" left join sk.""FileEntries"" f on f.""Id"" = p.""FileId"" left join sk.""ActivityInputs"" i on i.""Id"" = p.""ActivityParameterId"" where p.""ActivityRunId"" = any(@runIds) order by p.""ActivityRunId"", p.""ActivityParameterId"", p.""ArrayIndex"";");
            Add("GetActivityRunOutputsQuery", $@"select {parCols}, o.""Info"" as ""ParameterInfo"" from sk.""ActivityRunOutputs"" p join sk.""ActivityRuns"" r on r.""Id"" = p.""ActivityRunId"" left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" left join sk.""FileEntries"" f on f.""Id"" = p.""FileId"" left join sk.""ActivityOutputs"" o on o.""Id"" = p.""ActivityParameterId"" where p.""ActivityRunId"" = any(@runIds) order by p.""ActivityRunId"", p.""ActivityParameterId"", p.""ArrayIndex"";");
            Add("CancelActivityRunsQuery", $@"
with recursive tree as (select ""Id"" from sk.""ActivityRuns"" where ""Id"" = @runId
union all select c.""Id"" from sk.""ActivityRuns"" c join tree t on c.""ParentRunId"" = t.""Id""),
unlocked as (delete from sk.""ActivityRunLocks"" where ""ActivityRunId"" in (select ""Id"" from tree)),
cancelled as (update sk.""ActivityRuns"" r set ""Status"" = @status, ""EndTime"" = @time, ""ServerAttempt"" = null
where r.""Id"" in (select ""Id"" from tree) and r.""Status"" = any(@statuses) returning r.*)
select {runCols}, {activityCols} from cancelled r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" order by r.""Id"";");
            Add("CreateSessionRecordQuery", @"insert into sk.""SessionRecords"" (""SPID"", ""UserId"", ""ActivityRunId"") values (pg_backend_pid(), @userId, @runId) on conflict (""SPID"") do update set ""UserId"" = excluded.""UserId"", ""ActivityRunId"" = excluded.""ActivityRunId"";");
            Add("DiscardSessionRecordQuery", @"delete from sk.""SessionRecords"" where ""SPID"" = pg_backend_pid();");
        }
    }
}
