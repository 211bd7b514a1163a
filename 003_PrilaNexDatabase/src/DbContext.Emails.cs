using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Emails a run sends (sk.SentEmails, their files and retry records) and the mailbox
    /// checks that trigger runs (sk.EmailCheckRecords, sk.EmailTriggerRecords). A retry record
    /// is keyed by its run and next attempt time.
    /// </summary>
    public partial class DbContext
    {
        public void InsertSentEmail(long runId, long id, string config, string subject, string to, string replyTo, bool retain, double maxRetryTime,
            string messageKey, long? fileId, string status, double? sentTime, string errorMessage)
        {
            Connection.Execute(_QueryStore["InsertSentEmailQuery"], new { runId, id, config, subject, to, replyTo, retain, maxRetryTime, messageKey, fileId, status = Norm<SentEmailStatus>(status), sentTime, errorMessage }, Transaction);
        }

        public Task InsertSentEmailAsync(long runId, long id, string config, string subject, string to, string replyTo, bool retain, double maxRetryTime,
            string messageKey, long? fileId, string status, double? sentTime, string errorMessage)
        {
            return Connection.ExecuteAsync(_QueryStore["InsertSentEmailQuery"], new { runId, id, config, subject, to, replyTo, retain, maxRetryTime, messageKey, fileId, status = Norm<SentEmailStatus>(status), sentTime, errorMessage }, Transaction);
        }

        /// <summary>Stores an email's message file and links it to the sent email, with its status.</summary>
        public void UploadSentEmailFile(long runId, long id, double created, Stream content, SentEmailStatus status, double? retryTime, string errorMessage)
        {
            var entry = UploadFileEntry(FormattableString.Invariant($"email_{runId}_{id}.eml"), content, created);
            Connection.Execute(_QueryStore["SetSentEmailFileQuery"], new { runId, id, fileId = entry.Id, status = status.ToString(), retryTime, errorMessage }, Transaction);
        }

        public Task UpdateSentEmailErrorMessageAsync(long runId, long id, string errorMessage)
            => Connection.ExecuteAsync(_QueryStore["UpdateSentEmailErrorMessageQuery"], new { runId, id, errorMessage }, Transaction);

        public Task UpdateSentEmailSentTimeAsync(long runId, long id, double sentTime)
            => Connection.ExecuteAsync(_QueryStore["UpdateSentEmailSentTimeQuery"], new { runId, id, sentTime }, Transaction);

        /// <summary>Sets an email's status, time and error; fileId 0 keeps its file, null drops the reference.</summary>
        public Task UpdateSentEmailStatusAsync(long runId, long id, long? fileId, string status, double sentTime, string errorMessage)
            => Connection.ExecuteAsync(_QueryStore["UpdateSentEmailStatusQuery"], new { runId, id, fileId, status = Norm<SentEmailStatus>(status), sentTime, errorMessage }, Transaction);

        /// <summary>Marks the run's emails still waiting with the status and error.</summary>
        public Task UpdateSentEmailsStatusAndErrorMessageAsync(long runId, string status, string errorMessage)
            => Connection.ExecuteAsync(_QueryStore["UpdateSentEmailsStatusQuery"], new { runId, status = Norm<SentEmailStatus>(status), errorMessage, failed = SentEmailStatus.Failed.ToString(), queued = SentEmailStatus.Queued.ToString() }, Transaction);

        /// <summary>The run's emails that still wait to be sent (queued, or failed before the attempt time).</summary>
        public async Task<List<SentEmail>> GetQueuedEmailsAsync(long runId, double nextAttemptTime)
        {
            return (await Connection.QueryAsync<SentEmail>(_QueryStore["GetQueuedEmailsQuery"], new { runId, nextAttemptTime, failed = SentEmailStatus.Failed.ToString(), queued = SentEmailStatus.Queued.ToString() }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>Puts the run's failed emails back in the queue; returns how many.</summary>
        public Task<int> QueueFailedEmailsAsync(long runId, double time)
            => Connection.ExecuteAsync(_QueryStore["QueueFailedEmailsQuery"], new { runId, time, failed = SentEmailStatus.Failed.ToString(), queued = SentEmailStatus.Queued.ToString() }, Transaction);

        public void InsertEmailRetryRecord(long runId, int failedAttempts, double nextAttemptTime, double attemptInterval)
            => Connection.Execute(_QueryStore["InsertEmailRetryRecordQuery"], new { runId, failedAttempts, nextAttemptTime, attemptInterval }, Transaction);

        public Task InsertEmailRetryRecordAsync(long runId, int failedAttempts, double nextAttemptTime, double attemptInterval)
            => Connection.ExecuteAsync(_QueryStore["InsertEmailRetryRecordQuery"], new { runId, failedAttempts, nextAttemptTime, attemptInterval }, Transaction);

        /// <summary>The earliest retry record due at the time, locked for this transaction; null when none is due.</summary>
        public async Task<EmailRetryRecord> AcquireEmailRetryRecordAsync(double time)
        {
            return await Connection.QueryFirstOrDefaultAsync<EmailRetryRecord>(_QueryStore["AcquireEmailRetryRecordQuery"], new { time }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The run's latest retry record, locked for this transaction.</summary>
        public async Task<EmailRetryRecord> AcquireEmailRetryRecordByActivityRunIdAsync(long runId)
        {
            return await Connection.QueryFirstOrDefaultAsync<EmailRetryRecord>(_QueryStore["AcquireEmailRetryRecordByRunQuery"], new { runId }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The attempt times the run's retry records hold.</summary>
        public async Task<List<double>> AcquireEmailRetryRecordsNextAttempTimeAsync(long runId)
        {
            return (await Connection.QueryAsync<double>(_QueryStore["GetEmailRetryTimesQuery"], new { runId }, Transaction).ConfigureAwait(false)).ToList();
        }

        public Task UpdateEmailRetryRecordAsync(long runId, int failedAttempts, int newFailedAttempts, double nextAttemptTime, double newNextAttemptTime, double attemptInterval)
            => Connection.ExecuteAsync(_QueryStore["UpdateEmailRetryRecordQuery"], new { runId, failedAttempts, newFailedAttempts, nextAttemptTime, newNextAttemptTime, attemptInterval }, Transaction);

        public Task DeleteEmailRetryRecordAsync(long runId, int failedAttempts, double nextAttemptTime)
            => Connection.ExecuteAsync(_QueryStore["DeleteEmailRetryRecordQuery"], new { runId, failedAttempts, nextAttemptTime }, Transaction);

        /// <summary>Deletes the run's retry records but the one given.</summary>
        public Task DeleteAllOtherEmailRetryRecordsAsync(long runId, int failedAttempts, double nextAttemptTime)
            => Connection.ExecuteAsync(_QueryStore["DeleteOtherEmailRetryRecordsQuery"], new { runId, failedAttempts, nextAttemptTime }, Transaction);

        public List<EmailCheckRecord> GetEmailCheckRecords(IEnumerable<long> activityIds)
            => Connection.Query<EmailCheckRecord>(_QueryStore["GetEmailCheckRecordsQuery"], new { ids = activityIds.ToArray() }, Transaction).ToList();

        public void InsertOrUpdateEmailCheckRecord(long activityId, double lastReceivedTime, long lastUidValidity, long lastUid)
            => Connection.Execute(_QueryStore["UpsertEmailCheckRecordQuery"], new { activityId, lastReceivedTime, lastUidValidity, lastUid }, Transaction);

        /// <summary>The emails of the activities received from the time on.</summary>
        public List<EmailTriggerRecord> GetEmailTriggerRecords(double fromTime, IEnumerable<long> activityIds)
            => Connection.Query<EmailTriggerRecord>(_QueryStore["GetEmailTriggerRecordsQuery"], new { fromTime, ids = activityIds.ToArray() }, Transaction).ToList();

        public void InsertOrUpdateEmailTriggerRecord(long activityId, string id, long fileId, double receivedTime, bool queued)
            => Connection.Execute(_QueryStore["UpsertEmailTriggerRecordQuery"], new { activityId, id, fileId, receivedTime, queued }, Transaction);

        /// <summary>
        /// Queues a run of the activity version for each received email not yet queued, with a row
        /// for each input of that version in order: the email's file on the email input, no value
        /// on the others (AcquireRuns gives them their presets). The runs are for the user of the
        /// activity's schedule (0 without one); a single-run activity gets them all, AcquireRuns
        /// takes them one at a time.
        /// </summary>
        public void QueueActivityRunsForEmails(long activityId, long activityVersion, long emailInputId, double time)
        {
            var records = Connection.Query<EmailTriggerRecord>(_QueryStore["GetUnqueuedEmailTriggerRecordsQuery"], new { activityId }, Transaction).ToList();
            var userId = Connection.QuerySingleOrDefault<long?>(_QueryStore["GetActivityScheduleUserQuery"], new { activityId }, Transaction) ?? 0;
            var inputIds = Connection.Query<long>(_QueryStore["GetActivityVersionInputIdsQuery"], new { activityId, activityVersion }, Transaction).ToList();
            foreach (var record in records)
            {
                InsertQueuedRunAsync(activityId, activityVersion, inputIds.Select(inputId => new ActivityRunInput { ActivityId = activityId, ActivityParameterId = inputId, FileId = inputId == emailInputId ? record.FileId : null }),
                    userId, time, null, ActivityRunType.Normal, null, ActivityRunStatus.Queued, null, null, null).GetAwaiter().GetResult();
                Connection.Execute(_QueryStore["UpsertEmailTriggerRecordQuery"], new { activityId, id = record.Id, fileId = record.FileId, receivedTime = record.ReceivedTime, queued = true }, Transaction);
            }
        }
    }

    public partial class QueryStore
    {
        void InitEmails()
        {
            const string emailCols = @"""ActivityRunId"", ""Id"", ""Config"", ""Subject"", ""To"", ""ReplyTo"", ""Retain"", ""MaxRetryTime"", ""MessageKey"", ""FileId"", ""Status"", ""SentTime"", ""ErrorMessage""";
            Add("InsertSentEmailQuery", $@"insert into sk.""SentEmails"" ({emailCols}) values (@runId, @id, @config, @subject, @to, @replyTo, @retain, @maxRetryTime, @messageKey, @fileId, @status, @sentTime, @errorMessage);");
            Add("SetSentEmailFileQuery", @"update sk.""SentEmails"" set ""FileId"" = @fileId, ""Status"" = @status, ""MaxRetryTime"" = coalesce(@retryTime, ""MaxRetryTime""), ""ErrorMessage"" = @errorMessage where ""ActivityRunId"" = @runId and ""Id"" = @id;");
            Add("UpdateSentEmailErrorMessageQuery", @"update sk.""SentEmails"" set ""ErrorMessage"" = @errorMessage where ""ActivityRunId"" = @runId and ""Id"" = @id;");
            Add("UpdateSentEmailSentTimeQuery", @"update sk.""SentEmails"" set ""SentTime"" = @sentTime where ""ActivityRunId"" = @runId and ""Id"" = @id;");
            Add("UpdateSentEmailStatusQuery", @"update sk.""SentEmails"" set ""FileId"" = case when @fileId::bigint = 0 then ""FileId"" else @fileId end, ""Status"" = @status, ""SentTime"" = @sentTime, ""ErrorMessage"" = @errorMessage where ""ActivityRunId"" = @runId and ""Id"" = @id;");
            Add("UpdateSentEmailsStatusQuery", @"update sk.""SentEmails"" set ""Status"" = @status, ""ErrorMessage"" = @errorMessage where ""ActivityRunId"" = @runId and ""Status"" in (@failed, @queued);");
            Add("GetQueuedEmailsQuery", $@"select {emailCols} from sk.""SentEmails"" where ""ActivityRunId"" = @runId and (""Status"" = @queued or (""Status"" = @failed and ""MaxRetryTime"" >= @nextAttemptTime)) order by ""Id"";");
            Add("QueueFailedEmailsQuery", @"update sk.""SentEmails"" set ""Status"" = @queued, ""MaxRetryTime"" = greatest(""MaxRetryTime"", @time) where ""ActivityRunId"" = @runId and ""Status"" = @failed;");
            Add("InsertEmailRetryRecordQuery", @"insert into sk.""EmailRetryRecords"" (""ActivityRunId"", ""FailedAttempts"", ""NextAttemptTime"", ""AttemptInterval"") values (@runId, @failedAttempts, @nextAttemptTime, @attemptInterval);");
            Add("AcquireEmailRetryRecordQuery", @"select ""ActivityRunId"", ""FailedAttempts"", ""NextAttemptTime"", ""AttemptInterval"" from sk.""EmailRetryRecords"" where ""NextAttemptTime"" <= @time order by ""NextAttemptTime"" limit 1 for update skip locked;");
            Add("AcquireEmailRetryRecordByRunQuery", @"select ""ActivityRunId"", ""FailedAttempts"", ""NextAttemptTime"", ""AttemptInterval"" from sk.""EmailRetryRecords"" where ""ActivityRunId"" = @runId order by ""NextAttemptTime"" desc limit 1 for update;");
            Add("GetEmailRetryTimesQuery", @"select ""NextAttemptTime"" from sk.""EmailRetryRecords"" where ""ActivityRunId"" = @runId;");
            Add("UpdateEmailRetryRecordQuery", @"update sk.""EmailRetryRecords"" set ""FailedAttempts"" = @newFailedAttempts, ""NextAttemptTime"" = @newNextAttemptTime, ""AttemptInterval"" = @attemptInterval where ""ActivityRunId"" = @runId and ""FailedAttempts"" = @failedAttempts and ""NextAttemptTime"" = @nextAttemptTime;");
            Add("DeleteEmailRetryRecordQuery", @"delete from sk.""EmailRetryRecords"" where ""ActivityRunId"" = @runId and ""FailedAttempts"" = @failedAttempts and ""NextAttemptTime"" = @nextAttemptTime;");
            Add("DeleteOtherEmailRetryRecordsQuery", @"delete from sk.""EmailRetryRecords"" where ""ActivityRunId"" = @runId and not (""FailedAttempts"" = @failedAttempts and ""NextAttemptTime"" = @nextAttemptTime);");
            Add("GetEmailCheckRecordsQuery", @"select ""ActivityId"", ""LastReceivedTime"", ""LastUidValidity"", ""LastUid"" from sk.""EmailCheckRecords"" where ""ActivityId"" = any(@ids);");
            Add("UpsertEmailCheckRecordQuery", @"insert into sk.""EmailCheckRecords"" (""ActivityId"", ""LastReceivedTime"", ""LastUidValidity"", ""LastUid"") values (@activityId, @lastReceivedTime, @lastUidValidity, @lastUid)
on conflict (""ActivityId"") do update set ""LastReceivedTime"" = excluded.""LastReceivedTime"", ""LastUidValidity"" = excluded.""LastUidValidity"", ""LastUid"" = excluded.""LastUid"";");
            Add("GetEmailTriggerRecordsQuery", @"select ""ActivityId"", ""Id"", ""FileId"", ""ReceivedTime"", ""Queued"" from sk.""EmailTriggerRecords"" where ""ActivityId"" = any(@ids) and ""ReceivedTime"" >= @fromTime;");
            Add("GetUnqueuedEmailTriggerRecordsQuery", @"select ""ActivityId"", ""Id"", ""FileId"", ""ReceivedTime"", ""Queued"" from sk.""EmailTriggerRecords"" where ""ActivityId"" = @activityId and not ""Queued"" and ""FileId"" is not null order by ""ReceivedTime"";");
            Add("UpsertEmailTriggerRecordQuery", @"insert into sk.""EmailTriggerRecords"" (""ActivityId"", ""Id"", ""FileId"", ""ReceivedTime"", ""Queued"") values (@activityId, @id, @fileId, @receivedTime, @queued)
on conflict (""ActivityId"", ""Id"") do update set ""FileId"" = excluded.""FileId"", ""ReceivedTime"" = excluded.""ReceivedTime"", ""Queued"" = excluded.""Queued"";");
            Add("GetActivityScheduleUserQuery", @"select ""UserId"" from sk.""ActivitySchedules"" where ""ActivityId"" = @activityId;");
            Add("GetActivityVersionInputIdsQuery", @"select ""Id"" from sk.""ActivityInputs"" where ""ActivityId"" = @activityId and ""ActivityVersion"" = @activityVersion order by ""Id"";");
        }
    }
}
