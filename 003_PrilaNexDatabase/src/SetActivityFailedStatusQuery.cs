/*
 * Builds the text of one SQL transaction that closes an activity run as failed or otherwise ended.
 * The static Sql method is the only entry point: it builds an instance with the given parameters
 * and table objects, and CreateSync turns them into the script. The script does not run here. When
 * processSentEmails is true, the script first settles the run's sent emails and may queue an email
 * retry. It then sets the run's status and end time, removes the parent's retried-run row if this
 * run is a retry, and releases the run's locks.
 */
using Dapper;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System;
using System.Linq;

namespace PrilaNex.Database
{
    #region SetActivityFailedStatusQuery
    internal class SetActivityFailedStatusQuery : PublicQuery<DBNull>
    {
        private RetriedActivityRunsTable _rar;
        private ActivityRunsTable _ar;
        private ActivityRunLocksTable _l;
        private SentEmailsTable _e;
        private EmailRetryRecordsTable _er;
        private Parameter<long> runId;
        private Parameter<double> endTime;
        private Parameter<string> status;
        private Parameter<bool> processSentEmails;

        #region Overrides

        /// <summary>
        /// Each table argument left null is replaced by a new, unaliased table for the same
        /// dialect, so callers only pass tables they need to customise.
        /// </summary>
        private SetActivityFailedStatusQuery(ISqlDialect dialect, Parameter<long> runId, Parameter<double> endTime,
            Parameter<string> status, Parameter<bool> processSentEmails,
            RetriedActivityRunsTable _rar = null, ActivityRunsTable _ar = null,
            ActivityRunLocksTable _l = null, SentEmailsTable _e = null,
            EmailRetryRecordsTable _er = null)
        {
            Dialect = dialect;
            this._rar = _rar ?? new RetriedActivityRunsTable("rar", dialect)._NoAlias_();
            this._ar = _ar ?? new ActivityRunsTable("ar", dialect)._NoAlias_();
            this._l = _l ?? new ActivityRunLocksTable("l", dialect)._NoAlias_();
            this._e = _e ?? new SentEmailsTable("e", dialect)._NoAlias_();
            this._er = _er ?? new EmailRetryRecordsTable("er", dialect)._NoAlias_();
            this.runId = runId;
            this.endTime = endTime;
            this.status = status;
            this.processSentEmails = processSentEmails;
        }

        /// <summary>
        /// Returns SQL text only; the caller must execute it and bind the four parameters.
        /// </summary>
        public static string Sql(ISqlDialect dialect,
            Parameter<long> runId, Parameter<double> endTime, Parameter<string> status, Parameter<bool> processSentEmails,
            RetriedActivityRunsTable _rar = null, ActivityRunsTable _ar = null,
            ActivityRunLocksTable _l = null, SentEmailsTable _e = null, EmailRetryRecordsTable _er = null)
        {
            return
                new SetActivityFailedStatusQuery(dialect, runId, endTime, status, processSentEmails,
                    _rar, _ar, _l, _e, _er).CreateSync(dialect);
        }

        private string CreateSync(ISqlDialect dialect)
        {
            // The aliased copy is used only inside the subquery of the retried-run delete, which
            // reads the parent id from the run being closed.
            var ar = _ar._WithAlias_();

            // begin for sql server, start for posgresql
            var transactionStart = dialect is SqlServerDialect ? "begin" : "start";

            // Email steps are gated by the processSentEmails check inside each statement, not by
            // C# branching. The retry row starts at one failed attempt, due at endTime with
            // interval 1. It is inserted only if a failed email exists for the run.
            return $@"{transactionStart} transaction;
delete from {_e} where {processSentEmails} = {TRUE} and {_e.ActivityRunId} = {runId} and {_e.Status} = '{SentEmailStatus.idle}';
update {_e}
set {_e.SentTime} = {endTime} where {processSentEmails} = {TRUE} and {_e.ActivityRunId} = {runId} and {_e.Status} = '{SentEmailStatus.failed}';
insert into {_er} ({_er.ActivityRunId}, {_er.FailedAttempts}, {_er.NextAttemptTime}, {_er.AttemptInterval}) select {runId}, 1, {endTime}, 1 where {processSentEmails} = {TRUE} and exists (select 1 from {_e} where {_e.ActivityRunId} = {runId} and {_e.Status} = '{SentEmailStatus.failed}');
update {_ar}
set {_ar.Status} = {status}, {_ar.EndTime} = {endTime}, {_ar.ServerAttempt} = null
where {_ar.Id} = {runId};
delete from {_rar} where {_rar.Id} = (select {ar.ParentRunId} from {ar} where {ar.Id} = {runId} and {ar.RunType} = '{ActivityRunType.Retry}');
delete from {_l} where {_l.ActivityRunId} = {runId};
commit;
";
        }
        #endregion Overrides
    }
    #endregion
}
