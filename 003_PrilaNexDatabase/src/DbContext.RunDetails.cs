using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// What the web pages read of runs (a run with its parameters, log, emails and child runs;
    /// run history; notifications), run schedules and retention, and purging of run and version
    /// data. Purging a file empties its entry and keeps the entry.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>
        /// A run with its activity's details, its outputs and log entries; with details, also its
        /// inputs, emails, retry record, the counts of its child runs and its activity's links. childRunIds asks for the statuses
        /// of those runs.
        /// </summary>
        public async Task<ActivityRun> GetActivityRunAsync(long runId, long[] childRunIds = null, bool withDetails = true)
        {
            var run = await GetActivityRunOnlyAsync(runId).ConfigureAwait(false);
            if (run == null)
                return null;
            var ids = new[] { runId };
            run.Outputs = (await Connection.QueryAsync<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"], new { runIds = ids }, Transaction).ConfigureAwait(false)).ToArray();
            run.LogEntries = (await Connection.QueryAsync<ActivityRunLogEntry>(_QueryStore["GetActivityRunLogEntriesQuery"], new { runId }, Transaction).ConfigureAwait(false)).ToArray();
            if (withDetails)
            {
                run.Inputs = (await Connection.QueryAsync<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"], new { runIds = ids }, Transaction).ConfigureAwait(false)).ToArray();
                run.SentEmails = (await Connection.QueryAsync<SentEmail>(_QueryStore["GetRunSentEmailsQuery"], new { runId }, Transaction).ConfigureAwait(false)).ToArray();
                run.EmailRetryRecord = await Connection.QueryFirstOrDefaultAsync<EmailRetryRecord>(_QueryStore["GetRunEmailRetryRecordQuery"], new { runId }, Transaction).ConfigureAwait(false);
                var children = (await Connection.QueryAsync<ActivityRun>(_QueryStore["GetChildRunsQuery"], new { runId }, Transaction).ConfigureAwait(false)).ToList();
                var pending = new HashSet<ActivityRunStatus>(PendingStatuses.Select(s => (ActivityRunStatus)Enum.Parse(typeof(ActivityRunStatus), s)));
                run.SuccessfulChildRuns = children.Count(c => c.Status == ActivityRunStatus.Succeeded || c.Status == ActivityRunStatus.SucceededWarn);
                run.RunningChildRuns = children.Count(c => pending.Contains(c.Status));
                run.FailedChildRuns = children.Count - run.SuccessfulChildRuns - run.RunningChildRuns;
                run.MaxChildRunEndTime = children.Max(c => c.EndTime);
                run.ActivityLinks = await GetLinksOfActivityAsync(run.ActivityId).ConfigureAwait(false);
            }
            if (childRunIds != null)
                run.ChildStatuses = (await Connection.QueryAsync<ActivityRun>(_QueryStore["GetRunStatusesQuery"], new { runIds = childRunIds }, Transaction).ConfigureAwait(false)).ToDictionary(r => r.Id, r => r.Status);
            return run;
        }

        /// <summary>
        /// One page of an activity's runs, newest first, with their inputs and outputs: the newest
        /// before PrevRunId, or the oldest after NextRunId, of the query's versions when it names
        /// any. Without user ids in the query a multi-run activity shows only the user's own runs
        /// and a single-run activity everyone's; for a workflow only the workflow runs themselves
        /// are listed.
        /// </summary>
        public async Task<List<ActivityRun>> GetActivityRunHistoryAsync(ActivityRunHistoryQuery query, long userId, bool multiRun, bool isWorkflow)
        {
            var userIds = query.UserIds != null && query.UserIds.Length > 0 ? query.UserIds : multiRun ? new[] { userId } : null;
            var runs = (await Connection.QueryAsync<ActivityRun>(_QueryStore["GetActivityRunHistoryQuery"], new
            {
                activityId = query.ActivityId,
                userIds,
                queueTimeMin = query.QueueTimeMin,
                queueTimeMax = query.QueueTimeMax,
                statuses = query.Statuses == null || query.Statuses.Length == 0 ? null : query.Statuses.Select(s => s.ToString()).ToArray(),
                versions = query.Versions == null || query.Versions.Length == 0 ? null : query.Versions,
                draftTypes = query.DraftFilter == null || query.DraftFilter.Length == 0 ? null : query.DraftFilter.Select(d => d.ToString()).ToArray(),
                prevRunId = query.PrevRunId,
                nextRunId = query.NextRunId,
                linkId = query.LinkId,
                topOnly = isWorkflow,
                rows = query.ApproxRows <= 0 ? 50 : query.ApproxRows
            }, Transaction).ConfigureAwait(false)).OrderByDescending(r => r.Id).ToList();
            var runIds = runs.Select(r => r.Id).ToArray();
            var inputs = (await Connection.QueryAsync<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"], new { runIds }, Transaction).ConfigureAwait(false)).ToLookup(p => p.ActivityRunId);
            var outputs = (await Connection.QueryAsync<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"], new { runIds }, Transaction).ConfigureAwait(false)).ToLookup(p => p.ActivityRunId);
            foreach (var run in runs)
            {
                run.Inputs = inputs[run.Id].ToArray();
                run.Outputs = outputs[run.Id].ToArray();
            }
            return runs;
        }

        public async Task<List<ActivityRunInput>> GetActivityRunInputAsync(long runId, long parameterId)
            => (await Connection.QueryAsync<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"].Replace("order by", @"and p.""ActivityParameterId"" = @parameterId order by"), new { runIds = new[] { runId }, parameterId }, Transaction).ConfigureAwait(false)).ToList();

        public async Task<List<ActivityRunOutput>> GetActivityRunOutputAsync(long runId, long parameterId)
            => (await Connection.QueryAsync<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"].Replace("order by", @"and p.""ActivityParameterId"" = @parameterId order by"), new { runIds = new[] { runId }, parameterId }, Transaction).ConfigureAwait(false)).ToList();

        public async Task<ActivityRunInput> GetActivityRunInputAtIndexAsync(long runId, long parameterId, int index)
            => (await GetActivityRunInputAsync(runId, parameterId).ConfigureAwait(false)).FirstOrDefault(p => p.ArrayIndex == index);

        public async Task<ActivityRunOutput> GetActivityRunOutputAtIndexAsync(long runId, long parameterId, int index)
            => (await GetActivityRunOutputAsync(runId, parameterId).ConfigureAwait(false)).FirstOrDefault(p => p.ArrayIndex == index);

        /// <summary>The latest run of each activity (all users' or one user's).</summary>
        public async Task FillActivityLastRunsAsync(IEnumerable<Activity> activities, long? userId)
        {
            foreach (var activity in activities)
                activity.LastRun = await Connection.QueryFirstOrDefaultAsync<ActivityRun>(_QueryStore["GetActivityLastRunQuery"], new { id = activity.Id, userId }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The versions of each activity, oldest first.</summary>
        public async Task FillActivityVersionHistoryAsync(IEnumerable<Activity> activities)
        {
            foreach (var activity in activities)
                activity.Versions = (await GetVersionHistoryForActivityAsync(activity.Id, long.MaxValue).ConfigureAwait(false)).ToArray();
        }

        public Task RecordDismissedActivityLogEntryAsync(long runId, long logEntryId, long userId)
            => Connection.ExecuteAsync(_QueryStore["DismissLogEntryQuery"], new { runId, logEntryId, userId }, Transaction);

        /// <summary>Warnings and errors of the user's recent runs of the activities, newest first, marked when dismissed.</summary>
        public async Task<List<Notification>> GetNotificationsAsync(long userId, IEnumerable<long> activityIds, double queueTimeMin, bool internet)
        {
            return (await Connection.QueryAsync<Notification>(_QueryStore["GetNotificationsQuery"], new { userId, ids = activityIds.ToArray(), queueTimeMin }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>Stores the preset values of the inputs; returns the inputs as stored.</summary>
        public async Task<List<ActivityInput>> UpdateActivityInputPresetValsAsync(List<ActivityInput> inputs)
        {
            var updated = new List<ActivityInput>();
            foreach (var input in inputs)
            {
                var row = await Connection.QuerySingleOrDefaultAsync<ActivityInput>(_QueryStore["UpdateInputPresetValueQuery"], new { input.Id, input.PresetValue }, Transaction).ConfigureAwait(false);
                if (row != null)
                    updated.Add(row);
            }
            return updated;
        }

        #region schedules and retention

        public async Task<ActivitySchedule> GetActivityScheduleAsync(long activityId)
            => await Connection.QuerySingleOrDefaultAsync<ActivitySchedule>(_QueryStore["GetActivityScheduleQuery"], new { activityId }, Transaction).ConfigureAwait(false);

        public Task SetActivityScheduleAsync(long activityId, long userId, string schedule)
            => Connection.ExecuteAsync(_QueryStore["SetActivityScheduleQuery"], new { activityId, userId, schedule }, Transaction);

        public Task DeleteActivityScheduleAsync(long activityId)
            => Connection.ExecuteAsync(_QueryStore["DeleteActivityScheduleQuery"], new { activityId }, Transaction);

        public async Task<ActivityRunRetention> GetActivityRunRetentionAsync(long activityId)
            => await Connection.QuerySingleOrDefaultAsync<ActivityRunRetention>(_QueryStore["GetActivityRunRetentionQuery"], new { activityId }, Transaction).ConfigureAwait(false);

        public Task SetActivityRunRetentionAsync(long activityId, double? runRetention, double? runDataRetention, double? runInputsRetention)
            => Connection.ExecuteAsync(_QueryStore["SetActivityRunRetentionQuery"], new { activityId, runRetention, runDataRetention, runInputsRetention }, Transaction);

        public Task DeleteActivityRunRetentionAsync(long activityId)
            => Connection.ExecuteAsync(_QueryStore["DeleteActivityRunRetentionQuery"], new { activityId }, Transaction);

        #endregion

        #region purging

        /// <summary>Per activity, the bytes of input and output files of runs queued before the date.</summary>
        public async Task<List<ActivityRunDataSize>> GetActivityRunsDataSizeAsync(double date, IEnumerable<long> activityIds)
            => (await Connection.QueryAsync<ActivityRunDataSize>(_QueryStore["GetActivityRunsDataSizeQuery"], new { date, ids = activityIds.ToArray() }, Transaction).ConfigureAwait(false)).ToList();

        /// <summary>Empties the files of the activity's versions fromVersion to toVersion, never the current one; returns those versions.</summary>
        public async Task<List<ActivityFile>> PurgeActivityVersionFilesAsync(long activityId, long fromVersion, long toVersion)
            => (await Connection.QueryAsync<ActivityFile>(_QueryStore["PurgeActivityVersionFilesQuery"], new { activityId, fromVersion, toVersion }, Transaction).ConfigureAwait(false)).ToList();

        /// <summary>Empties the input and output files of one run; returns how many.</summary>
        public async Task<long> PurgeFilesForSingleActivityRunAsync(long runId)
            => await Connection.ExecuteScalarAsync<long>(_QueryStore["PurgeRunFilesQuery"], new { runIds = new[] { runId } }, Transaction).ConfigureAwait(false);

        /// <summary>
        /// Empties the files of the activities' runs queued before runDate, and of their draft runs
        /// queued before draftDate (a date of 0 leaves that kind alone); returns how many.
        /// </summary>
        public async Task<long> PurgeRunFilesForMultipleActivitiesAsync(IEnumerable<long> activityIds, double draftDate, double runDate)
        {
            var runIds = (await Connection.QueryAsync<long>(_QueryStore["GetRunsToPurgeQuery"], new { ids = activityIds.ToArray(), draftDate, runDate }, Transaction).ConfigureAwait(false)).ToArray();
            return runIds.Length == 0 ? 0 : await Connection.ExecuteScalarAsync<long>(_QueryStore["PurgeRunFilesQuery"], new { runIds }, Transaction).ConfigureAwait(false);
        }

        /// <summary>Deletes the activities' ended runs queued before the date, with their data; returns how many.</summary>
        public async Task<long> PurgeRunsForMultipleActivitiesAsync(IEnumerable<long> activityIds, double date)
        {
            var runIds = (await Connection.QueryAsync<long>(_QueryStore["GetEndedRunsBeforeQuery"], new { ids = activityIds.ToArray(), date }, Transaction).ConfigureAwait(false)).ToArray();
            return runIds.Length == 0 ? 0 : await Connection.ExecuteScalarAsync<long>(_QueryStore["DeleteRunsQuery"], new { runIds }, Transaction).ConfigureAwait(false);
        }

        /// <summary>Deletes one run with its data; returns 1, or 0 when it did not exist.</summary>
        public async Task<long> PurgeSingleActivityRunAsync(long runId)
            => await Connection.ExecuteScalarAsync<long>(_QueryStore["DeleteRunsQuery"], new { runIds = new[] { runId } }, Transaction).ConfigureAwait(false);

        #endregion
    }

    public partial class QueryStore
    {
        void InitRunDetails()
        {
            const string runCols = @"r.""Id"", r.""ActivityId"", r.""ActivityVersion"", r.""UserId"", r.""Status"", r.""Server"", r.""QueueTime"", r.""PickupTime"", r.""StartTime"", r.""EndTime"", r.""ParentRunId"", r.""ActivityLinkId"", r.""RunType"", r.""ChecklistRunId"", r.""Info"", r.""DraftId"", r.""MemoryCost"", a.""Name"", a.""Type"", a.""Schema"", trim(coalesce(u.""FirstName"", '') || ' ' || coalesce(u.""LastName"", '')) as ""UserFullName""";
            Add("GetActivityRunLogEntriesQuery", @"select ""ActivityRunId"", ""Id"", ""SheetName"", ""Row"", ""Col"", ""Category"", ""StatusCode"", ""Message"", ""Occurrences"" from sk.""ActivityRunLogEntries"" where ""ActivityRunId"" = @runId order by ""Id"";");
            Add("GetRunSentEmailsQuery", @"select ""ActivityRunId"", ""Id"", ""Config"", ""Subject"", ""To"", ""ReplyTo"", ""Retain"", ""MaxRetryTime"", ""MessageKey"", ""FileId"", ""Status"", ""SentTime"", ""ErrorMessage"" from sk.""SentEmails"" where ""ActivityRunId"" = @runId order by ""Id"";");
            Add("GetRunEmailRetryRecordQuery", @"select ""ActivityRunId"", ""FailedAttempts"", ""NextAttemptTime"", ""AttemptInterval"" from sk.""EmailRetryRecords"" where ""ActivityRunId"" = @runId order by ""NextAttemptTime"" desc limit 1;");
            Add("GetChildRunsQuery", @"select ""Id"", ""Status"", ""EndTime"" from sk.""ActivityRuns"" where ""ParentRunId"" = @runId;");
            Add("GetRunStatusesQuery", @"select ""Id"", ""Status"" from sk.""ActivityRuns"" where ""Id"" = any(@runIds);");
            Add("GetActivityRunHistoryQuery", $@"select {runCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" left join sk.""Users"" u on u.""Id"" = r.""UserId""
where (@activityId::bigint is null or r.""ActivityId"" = @activityId) and (@userIds::bigint[] is null or r.""UserId"" = any(@userIds))
and (@queueTimeMin::float8 is null or r.""QueueTime"" >= @queueTimeMin) and (@queueTimeMax::float8 is null or r.""QueueTime"" <= @queueTimeMax)
and (@statuses::text[] is null or r.""Status"" = any(@statuses)) and (@versions::int[] is null or r.""ActivityVersion"" = any(@versions)) and (@linkId::bigint is null or r.""ActivityLinkId"" = @linkId)
and (@draftTypes::text[] is null or exists (select 1 from sk.""Drafts"" d where d.""Id"" = r.""DraftId"" and d.""Type"" = any(@draftTypes)))
and (@prevRunId::bigint is null or r.""Id"" < @prevRunId) and (@nextRunId::bigint is null or r.""Id"" > @nextRunId) and (not @topOnly or r.""ParentRunId"" is null)
order by case when @nextRunId::bigint is null then -r.""Id"" else r.""Id"" end limit @rows;");
            Add("DismissLogEntryQuery", @"insert into sk.""DismissedActivityLogEntries"" (""ActivityRunId"", ""LogEntryId"", ""UserId"") values (@runId, @logEntryId, @userId) on conflict do nothing;");
            Add("GetNotificationsQuery", @"select e.""ActivityRunId"", e.""Id"" as ""LogEntryId"", e.""Category"", e.""StatusCode"", e.""Message"", coalesce(r.""EndTime"", r.""QueueTime"") as ""Time"", r.""ActivityId"", a.""Name"" as ""ActivityName"", r.""ActivityLinkId"",
exists (select 1 from sk.""DismissedActivityLogEntries"" d where d.""ActivityRunId"" = e.""ActivityRunId"" and d.""LogEntryId"" = e.""Id"" and d.""UserId"" = @userId) as ""Dismissed""
from sk.""ActivityRunLogEntries"" e join sk.""ActivityRuns"" r on r.""Id"" = e.""ActivityRunId"" join sk.""Activities"" a on a.""Id"" = r.""ActivityId""
where r.""UserId"" = @userId and r.""ActivityId"" = any(@ids) and r.""QueueTime"" >= @queueTimeMin order by r.""QueueTime"" desc, e.""Id"" desc;");
            Add("UpdateInputPresetValueQuery", @"update sk.""ActivityInputs"" set ""PresetValue"" = @PresetValue where ""Id"" = @Id returning ""Id"", ""ActivityId"", ""ActivityVersion"", ""Name"", ""Info"", ""PresetValue"";");
            Add("GetActivityScheduleQuery", @"select ""ActivityId"", ""UserId"", ""Schedule"" from sk.""ActivitySchedules"" where ""ActivityId"" = @activityId;");
            Add("SetActivityScheduleQuery", @"insert into sk.""ActivitySchedules"" (""ActivityId"", ""UserId"", ""Schedule"") values (@activityId, @userId, @schedule) on conflict (""ActivityId"") do update set ""UserId"" = excluded.""UserId"", ""Schedule"" = excluded.""Schedule"";");
            Add("DeleteActivityScheduleQuery", @"delete from sk.""ActivitySchedules"" where ""ActivityId"" = @activityId;");
            Add("GetActivityRunRetentionQuery", @"select ""ActivityId"", ""RunRetention"", ""RunDataRetention"", ""RunInputsRetention"" from sk.""ActivityRunRetentions"" where ""ActivityId"" = @activityId;");
            Add("SetActivityRunRetentionQuery", @"insert into sk.""ActivityRunRetentions"" (""ActivityId"", ""RunRetention"", ""RunDataRetention"", ""RunInputsRetention"") values (@activityId, @runRetention, @runDataRetention, @runInputsRetention)
on conflict (""ActivityId"") do update set ""RunRetention"" = excluded.""RunRetention"", ""RunDataRetention"" = excluded.""RunDataRetention"", ""RunInputsRetention"" = excluded.""RunInputsRetention"";");
            Add("DeleteActivityRunRetentionQuery", @"delete from sk.""ActivityRunRetentions"" where ""ActivityId"" = @activityId;");
            const string fileSize = @"case when f.""Content"" is null then 0 else sk.lo_size(f.""Content"") end";
            Add("GetActivityRunsDataSizeQuery", $@"select a.""Id"" as ""ActivityId"", a.""Name"" as ""ActivityName"", a.""Schema"" as ""SchemaName"",
(select sum({fileSize}) from sk.""ActivityRunInputs"" p join sk.""ActivityRuns"" r on r.""Id"" = p.""ActivityRunId"" join sk.""FileEntries"" f on f.""Id"" = p.""FileId"" where r.""ActivityId"" = a.""Id"" and r.""QueueTime"" < @date)::bigint as ""InputFile"",
(select sum({fileSize}) from sk.""ActivityRunOutputs"" p join sk.""ActivityRuns"" r on r.""Id"" = p.""ActivityRunId"" join sk.""FileEntries"" f on f.""Id"" = p.""FileId"" where r.""ActivityId"" = a.""Id"" and r.""QueueTime"" < @date)::bigint as ""OutputFile""
from sk.""Activities"" a where a.""Id"" = any(@ids) order by a.""Name"";");
            Add("PurgeActivityVersionFilesQuery", @"update sk.""ActivityFiles"" f set ""Content"" = null from sk.""Activities"" a
where a.""Id"" = f.""Id"" and f.""Id"" = @activityId and f.""Version"" between @fromVersion and @toVersion and f.""Version"" <> a.""Version"" and f.""Content"" is not null
returning f.""Id"", f.""Version"", f.""Modified"", f.""ModifiedBy"", f.""Hash"", f.""Name"";");
            Add("PurgeRunFilesQuery", @"with files as (select ""FileId"" from sk.""ActivityRunInputs"" where ""ActivityRunId"" = any(@runIds) and ""FileId"" is not null
union select ""FileId"" from sk.""ActivityRunOutputs"" where ""ActivityRunId"" = any(@runIds) and ""FileId"" is not null),
purged as (update sk.""FileEntries"" set ""Content"" = null where ""Id"" in (select ""FileId"" from files) and ""Content"" is not null returning 1)
select count(*) from purged;");
            Add("GetRunsToPurgeQuery", @"select ""Id"" from sk.""ActivityRuns"" where ""ActivityId"" = any(@ids) and ""EndTime"" is not null
and ((@runDate > 0 and ""DraftId"" is null and ""QueueTime"" < @runDate) or (@draftDate > 0 and ""DraftId"" is not null and ""QueueTime"" < @draftDate));");
            Add("GetEndedRunsBeforeQuery", @"select ""Id"" from sk.""ActivityRuns"" where ""ActivityId"" = any(@ids) and ""EndTime"" is not null and ""QueueTime"" < @date;");
            Add("DeleteRunsQuery", @"with files as (select ""FileId"" from sk.""ActivityRunInputs"" where ""ActivityRunId"" = any(@runIds) and ""FileId"" is not null
union select ""FileId"" from sk.""ActivityRunOutputs"" where ""ActivityRunId"" = any(@runIds) and ""FileId"" is not null),
i as (delete from sk.""ActivityRunInputs"" where ""ActivityRunId"" = any(@runIds)),
o as (delete from sk.""ActivityRunOutputs"" where ""ActivityRunId"" = any(@runIds)),
l as (delete from sk.""ActivityRunLogEntries"" where ""ActivityRunId"" = any(@runIds)),
e as (delete from sk.""SentEmails"" where ""ActivityRunId"" = any(@runIds)),
f as (delete from sk.""FileEntries"" where ""Id"" in (select ""FileId"" from files)),
r as (delete from sk.""ActivityRuns"" where ""Id"" = any(@runIds) returning 1)
select count(*) from r;");
        }
    }
}
