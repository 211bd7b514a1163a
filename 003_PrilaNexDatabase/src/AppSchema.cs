namespace PrilaNex.Database
{
    /// <summary>
    /// The sk schema on PostgreSQL, as revisions: Init runs each revision above the database's
    /// recorded one, in order, and records it in sk.SchemaVersions. Every statement can run again
    /// without harm. Times are OLE Automation dates (double precision), names citext, ids bigint.
    /// </summary>
    internal static class AppSchema
    {
        /// <summary>Revision 1: the tables. The roles table comes from InitRolesTableQuery.</summary>
        /// <summary>Run before the revisions, outside their transaction, so the connection can learn the citext type.</summary>
        internal const string Prerequisites = @"
create extension if not exists citext;
create schema if not exists sk;
";

        const string Revision1 = @"

create table if not exists sk.""Configuration"" (""Key"" citext not null primary key, ""Value"" text null);
create table if not exists sk.""SchemaVersions"" (""Version"" int not null primary key, ""Upgraded"" double precision not null);
create table if not exists sk.""DowngradeScripts"" (""Version"" bigint not null, ""Revision"" int not null, ""Script"" text not null, primary key (""Version"", ""Revision""));

create or replace function sk.lo_size(oid) returns bigint language plpgsql as $f$
declare fd int; sz bigint;
begin
  fd := lo_open($1, 262144);
  sz := lo_lseek64(fd, 0, 2);
  perform lo_close(fd);
  return sz;
end $f$;

create table if not exists sk.""Users"" (
  ""Id"" bigserial primary key, ""UserName"" citext not null unique, ""Source"" text not null default 'Local',
  ""FirstName"" text null, ""MiddleName"" text null, ""LastName"" text null, ""Email"" citext null,
  ""HashedPassword"" text null, ""SecurityStamp"" text null, ""Profile"" text null, ""PrimaryUserId"" bigint null,
  ""Enabled"" boolean not null default true, ""ForcePasswordChange"" boolean null,
  ""LastSuccessfulLoginTime"" double precision not null default 0);
create table if not exists sk.""UserAuthSources"" (""SourceName"" citext not null, ""UserName"" citext not null, ""UserId"" bigint not null references sk.""Users"" (""Id"") on delete cascade, ""Info"" text null, primary key (""SourceName"", ""UserName""));
create table if not exists sk.""FailedLogins"" (""UserId"" bigint not null references sk.""Users"" (""Id"") on delete cascade, ""Time"" double precision not null);
create table if not exists sk.""UserSettings"" (""UserId"" bigint not null, ""Key"" citext not null, ""SubKey"" citext not null, ""Value"" text null, ""Time"" double precision not null, primary key (""UserId"", ""Key"", ""SubKey""));

create table if not exists sk.""Rights"" (""Name"" citext not null primary key, ""Description"" text null, ""SchemaName"" citext null, ""TableName"" citext null, ""KeyColumnName"" citext not null default '', ""DisplayInfo"" text null);
create table if not exists sk.""ImpliedRights"" (""RightName"" citext not null, ""ImpliedRightName"" citext not null, primary key (""RightName"", ""ImpliedRightName""));
create table if not exists sk.""UserRights"" (""UserId"" bigint not null references sk.""Users"" (""Id"") on delete cascade, ""RightName"" citext not null, ""KeyColumnName"" citext not null default '', ""KeyColumnValue"" citext not null default '', ""Access"" boolean not null, ""ImpliedBy"" citext not null default '', primary key (""UserId"", ""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""ImpliedBy""));
create table if not exists sk.""UserRoles"" (""UserId"" bigint not null references sk.""Users"" (""Id"") on delete cascade, ""RoleName"" citext not null, primary key (""UserId"", ""RoleName""));
create table if not exists sk.""RoleRights"" (""RoleName"" citext not null, ""RightName"" citext not null, ""KeyColumnName"" citext not null default '', ""KeyColumnValue"" citext not null default '', ""Access"" boolean not null, ""ImpliedBy"" citext not null default '', primary key (""RoleName"", ""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""ImpliedBy""));
create table if not exists sk.""InternetRights"" (""RightName"" citext not null, ""KeyColumnName"" citext not null default '', ""KeyColumnValue"" citext not null default '', ""Access"" boolean not null, ""ImpliedBy"" citext not null default '', primary key (""RightName"", ""KeyColumnName"", ""KeyColumnValue"", ""ImpliedBy""));
create table if not exists sk.""SecurityActions"" (""Id"" bigserial primary key, ""UserId"" bigint not null, ""Time"" double precision not null, ""Action"" text not null, ""SessionUniqueId"" uuid not null, ""ChangeRef"" text null, ""TargetUserId"" bigint null, ""TargetRole"" citext null, ""RightName"" citext null, ""KeyColumnName"" citext null, ""KeyColumnValue"" citext null);

create table if not exists sk.""LoginTokens"" (""Token"" text not null primary key, ""UserId"" bigint not null, ""LoginTime"" double precision not null, ""UniqueId"" uuid not null, ""RenewTime"" double precision not null, ""LogoutTime"" double precision not null default 0, ""LogoutType"" text null, ""Address"" text null, ""Scope"" text null);
create index if not exists ""IX_sk_LoginTokens_UniqueId"" on sk.""LoginTokens"" (""UniqueId"");
create table if not exists sk.""TemporaryTokens"" (""Token"" text not null primary key, ""Created"" double precision not null, ""UserId"" bigint not null, ""SessionUniqueId"" uuid not null, ""Type"" text null);
create table if not exists sk.""TemporaryKeys"" (""Id"" citext not null primary key, ""Created"" double precision not null, ""Key"" text not null, ""Address"" text null);

create table if not exists sk.""ActivitySchemas"" (""Name"" citext not null primary key, ""DisplayName"" text null, ""Order"" int not null default 0, ""GuideTitle"" text null);
create table if not exists sk.""Activities"" (
  ""Id"" bigserial primary key, ""Version"" bigint not null default 1, ""Name"" citext not null, ""Type"" text not null,
  ""ProcedureName"" text null, ""Description"" text null, ""SingleRun"" boolean not null default false, ""IsActive"" boolean not null default true,
  ""Group"" text null, ""Function"" text null, ""Order"" int not null default 0, ""UniqueId"" uuid not null unique, ""Schema"" citext null,
  ""DisplayInfo"" text null, ""EmailTriggerInfo"" text null, ""EnableDrafts"" boolean not null default false, ""ApprovalFlowId"" bigint null,
  ""MemoryCost"" double precision not null default 0, ""AppName"" text null, ""ApiName"" citext null);
create unique index if not exists ""UX_sk_Activities_Schema_Name"" on sk.""Activities"" (coalesce(""Schema"", ''), ""Name"");
create table if not exists sk.""ActivityFiles"" (""Id"" bigint not null references sk.""Activities"" (""Id"") on delete cascade, ""Version"" bigint not null, ""Modified"" double precision not null, ""ModifiedBy"" bigint not null default 0, ""Hash"" text null, ""ChangeDescription"" text null, ""Name"" text null, ""Compression"" citext not null default '', ""Location"" citext not null default '', ""Content"" bytea null, primary key (""Id"", ""Version""));
create table if not exists sk.""ActivityInputs"" (""Id"" bigserial primary key, ""ActivityId"" bigint not null references sk.""Activities"" (""Id"") on delete cascade, ""ActivityVersion"" bigint not null, ""Name"" citext not null, ""Info"" text null, ""PresetValue"" text null);
create table if not exists sk.""ActivityOutputs"" (""Id"" bigserial primary key, ""ActivityId"" bigint not null references sk.""Activities"" (""Id"") on delete cascade, ""ActivityVersion"" bigint not null, ""Name"" citext not null, ""Info"" text null);
create table if not exists sk.""ActivityLinks"" (""Id"" bigserial primary key, ""ActivityId"" bigint not null, ""LinkedActivityId"" bigint not null, ""Name"" text null, ""LinkInfo"" text null);
create table if not exists sk.""ActivitySchedules"" (""ActivityId"" bigint not null primary key, ""UserId"" bigint not null, ""Schedule"" text null);
create table if not exists sk.""ActivityRunRetentions"" (""ActivityId"" bigint not null primary key, ""RunRetention"" double precision null, ""RunDataRetention"" double precision null, ""RunInputsRetention"" double precision null);
create table if not exists sk.""PickerDefinitions"" (""Module"" citext not null, ""Name"" citext not null, ""Type"" text not null, ""Definition"" text null, primary key (""Module"", ""Name""));
create table if not exists sk.""TableViews"" (""Id"" bigint not null primary key, ""ConnectionName"" citext not null default '', ""SchemaName"" citext not null, ""TableName"" citext not null, ""OwnsTable"" boolean not null default false, ""Info"" text null);
create table if not exists sk.""ExternalConnections"" (""Id"" bigserial primary key, ""ConnectionName"" citext not null, ""Type"" text not null, ""Module"" citext null);
create table if not exists sk.""DocsRepos"" (""Name"" citext not null primary key);
create table if not exists sk.""ApprovalFlows"" (""Id"" bigserial primary key, ""UniqueId"" uuid not null default gen_random_uuid(), ""Name"" text null, ""Info"" text null);
create table if not exists sk.""Drafts"" (""Id"" bigserial primary key, ""UserId"" bigint not null, ""ActivityId"" bigint not null, ""Name"" text not null default '', ""Type"" text not null, ""Status"" text null, ""CreationTime"" double precision not null, ""ModificationTime"" double precision not null, ""Value"" text null);

create table if not exists sk.""ActivityRuns"" (
  ""Id"" bigserial primary key, ""ActivityId"" bigint not null, ""ActivityVersion"" bigint not null, ""UserId"" bigint not null,
  ""Status"" text not null, ""Server"" uuid null, ""ServerAttempt"" int null, ""QueueTime"" double precision not null,
  ""PickupTime"" double precision null, ""StartTime"" double precision null, ""EndTime"" double precision null,
  ""ParentRunId"" bigint null, ""ActivityLinkId"" bigint null, ""RunType"" text not null, ""ChecklistRunId"" bigint null,
  ""Info"" text null, ""DraftId"" bigint null, ""MemoryCost"" double precision not null default 0);
create index if not exists ""IX_sk_ActivityRuns_Status"" on sk.""ActivityRuns"" (""Status"");
create index if not exists ""IX_sk_ActivityRuns_ParentRunId"" on sk.""ActivityRuns"" (""ParentRunId"");
create table if not exists sk.""ActivityRunLocks"" (""ActivityRunId"" bigint not null primary key, ""Server"" uuid not null, ""LockTime"" double precision not null);
create table if not exists sk.""RetriedActivityRuns"" (""Id"" bigint not null primary key, ""LatestId"" bigint not null, ""Status"" text null);
create table if not exists sk.""ActivityRunInputs"" (""ActivityRunId"" bigint not null, ""ActivityParameterId"" bigint not null, ""ArrayIndex"" int not null default 0, ""FileId"" bigint null, ""Value"" text null, primary key (""ActivityRunId"", ""ActivityParameterId"", ""ArrayIndex""));
create table if not exists sk.""ActivityRunOutputs"" (""ActivityRunId"" bigint not null, ""ActivityParameterId"" bigint not null, ""ArrayIndex"" int not null default 0, ""FileId"" bigint null, ""Value"" text null, primary key (""ActivityRunId"", ""ActivityParameterId"", ""ArrayIndex""));
create table if not exists sk.""ActivityRunLogEntries"" (""ActivityRunId"" bigint not null, ""Id"" bigint not null, ""SheetName"" text null, ""Row"" int not null, ""Col"" int not null, ""Category"" int not null, ""StatusCode"" int not null, ""Message"" text null, ""Occurrences"" int not null default 1, primary key (""ActivityRunId"", ""Id""));
create table if not exists sk.""DismissedActivityLogEntries"" (""ActivityRunId"" bigint not null, ""LogEntryId"" bigint not null, ""UserId"" bigint not null, primary key (""ActivityRunId"", ""LogEntryId"", ""UserId""));
create table if not exists sk.""ActivityRunners"" (""Server"" uuid not null primary key, ""Url"" text null, ""ServesUI"" boolean not null default false, ""Status"" text null, ""Count"" int not null default 0, ""LastSeen"" double precision not null default 0);
create table if not exists sk.""SessionRecords"" (""SPID"" int not null primary key, ""UserId"" bigint not null, ""ActivityRunId"" bigint not null);

create table if not exists sk.""FileEntries""
(
""Id"" bigserial not null,
""Name"" citext not null,
""Compression"" citext not null,
""Created"" double precision not null,
""Content"" oid null,
""Location"" citext not null default '',
constraint ""PK_sk_FileEntries"" primary key (""Id"")
);
create or replace function sk.""DeleteBlobForContent_FileEntries""() returns trigger language plpgsql security definer as $body$
begin
    if old.""Content"" is not null then perform lo_unlink(old.""Content""); end if;
    return null;
end
$body$;
drop trigger if exists ""TR_sk_FileEntries_AfterDelete"" on sk.""FileEntries"";
create trigger ""TR_sk_FileEntries_AfterDelete"" after delete on sk.""FileEntries"" for each row execute procedure sk.""DeleteBlobForContent_FileEntries""();
create or replace function sk.""DeleteBlobForContentAfterUpdate_FileEntries""() returns trigger language plpgsql security definer as $body$
begin
    if old.""Content"" is not null and old.""Content"" is distinct from new.""Content"" then perform lo_unlink(old.""Content""); end if;
    return null;
end
$body$;
drop trigger if exists ""TR_sk_FileEntries_AfterUpdate"" on sk.""FileEntries"";
create trigger ""TR_sk_FileEntries_AfterUpdate"" after update on sk.""FileEntries"" for each row execute procedure sk.""DeleteBlobForContentAfterUpdate_FileEntries""();

create table if not exists sk.""DocumentLinks"" (""UniqueId"" uuid not null primary key, ""SourceName"" citext not null, ""RelativePath"" citext not null, ""Type"" text null, ""CreationTime"" double precision not null, ""Description"" text null, ""ActivityRunId"" bigint null);

create table if not exists sk.""SentEmails"" (""ActivityRunId"" bigint not null, ""Id"" bigint not null, ""Config"" text null, ""Subject"" text null, ""To"" text null, ""ReplyTo"" text null, ""Retain"" boolean not null default false, ""MaxRetryTime"" double precision not null default 0, ""MessageKey"" text null, ""FileId"" bigint null, ""Status"" text not null, ""SentTime"" double precision null, ""ErrorMessage"" text null, primary key (""ActivityRunId"", ""Id""));
create table if not exists sk.""EmailRetryRecords"" (""ActivityRunId"" bigint not null, ""NextAttemptTime"" double precision not null, ""FailedAttempts"" int not null, ""AttemptInterval"" double precision not null, primary key (""ActivityRunId"", ""NextAttemptTime""));
create table if not exists sk.""EmailCheckRecords"" (""ActivityId"" bigint not null primary key, ""LastReceivedTime"" double precision not null, ""LastUidValidity"" bigint not null default 0, ""LastUid"" bigint not null default 0);
create table if not exists sk.""EmailTriggerRecords"" (""ActivityId"" bigint not null, ""Id"" text not null, ""FileId"" bigint null, ""ReceivedTime"" double precision not null, ""Queued"" boolean not null default false, primary key (""ActivityId"", ""Id""));

create table if not exists sk.""License"" (""Id"" int not null primary key, ""Key"" text null);
insert into sk.""License"" (""Id"", ""Key"") values (1, null) on conflict do nothing;
create table if not exists sk.""ChatThreadUserStatus"" (""ThreadId"" bigint not null, ""UserId"" bigint not null, ""ReadId"" bigint not null default 0, ""DismissedId"" bigint not null default 0, ""Notifications"" int not null default 0, primary key (""ThreadId"", ""UserId""));
create table if not exists sk.""ChatScopeUserStatus"" (""ScopeId"" bigint not null, ""UserId"" bigint not null, ""Notifications"" int not null default 0, primary key (""ScopeId"", ""UserId""));
create table if not exists sk.""ChatUserStatus"" (""UserId"" bigint not null primary key, ""Notifications"" int not null default 0);
";

        /// <summary>
        /// Revision 2: workflows, checklists and single sign-on provider tokens, the columns
        /// retention, links and approval flows gained, and the internet (anonymous) user the public
        /// pages act as (no password: it cannot sign in).
        /// </summary>
        const string Revision2 = @"
create table if not exists sk.""AuthProviderTokens"" (""UniqueId"" uuid not null, ""Key"" text not null, ""CreationTime"" double precision not null, ""ProviderName"" text null, ""Expiry"" double precision not null default 0, ""AccessToken"" text null, ""RefreshToken"" text null, ""Address"" text null, primary key (""UniqueId"", ""Key""));
create table if not exists sk.""Workflows"" (""Id"" bigint not null, ""Version"" bigint not null, ""Info"" text null, primary key (""Id"", ""Version""));
create table if not exists sk.""WorkflowActivities"" (""WorkflowId"" bigint not null, ""WorkflowVersion"" bigint not null, ""ActivityId"" bigint not null, ""Index"" int not null, ""Info"" text null, primary key (""WorkflowId"", ""WorkflowVersion"", ""ActivityId"", ""Index""));
create table if not exists sk.""WorkflowConnections"" (""WorkflowId"" bigint not null, ""WorkflowVersion"" bigint not null, ""Index"" int not null, ""FromActivityId"" bigint not null, ""FromActivityIndex"" int not null, ""ToActivityId"" bigint not null, ""ToActivityIndex"" int not null, ""Info"" text null, primary key (""WorkflowId"", ""WorkflowVersion"", ""Index""));
create table if not exists sk.""WorkflowParameterMappings"" (""WorkflowId"" bigint not null, ""WorkflowVersion"" bigint not null, ""Index"" int not null, ""FromActivityId"" bigint not null, ""FromActivityIndex"" int not null, ""ToActivityId"" bigint not null, ""ToActivityIndex"" int not null, ""FromParameterType"" text null, ""FromParameterName"" text null, ""ToParameterType"" text null, ""ToParameterName"" text null, ""Info"" text null, primary key (""WorkflowId"", ""WorkflowVersion"", ""Index""));
create table if not exists sk.""Checklists"" (""Id"" bigserial primary key, ""Name"" citext not null, ""Schema"" citext null, ""Group"" text null, ""Order"" int not null default 0, ""Description"" text null, ""WorkflowId"" bigint null, ""UniqueId"" uuid not null unique);
create table if not exists sk.""ChecklistInputs"" (""ChecklistId"" bigint not null, ""InputId"" bigint not null, ""InputName"" text not null, ""Order"" bigint not null default 0, primary key (""ChecklistId"", ""InputId""));
create table if not exists sk.""ChecklistInputMappings"" (""ChecklistId"" bigint not null, ""InputId"" bigint not null, ""ActivityId"" bigint not null, ""ActivityInputName"" citext not null, primary key (""ChecklistId"", ""InputId"", ""ActivityId"", ""ActivityInputName""));
alter table sk.""ActivityRunRetentions"" drop column if exists ""Info"";
alter table sk.""ActivityRunRetentions"" add column if not exists ""RunRetention"" double precision null;
alter table sk.""ActivityRunRetentions"" add column if not exists ""RunDataRetention"" double precision null;
alter table sk.""ActivityRunRetentions"" add column if not exists ""RunInputsRetention"" double precision null;
alter table sk.""ActivityLinks"" add column if not exists ""LinkedActivityId"" bigint not null default 0;
alter table sk.""ApprovalFlows"" add column if not exists ""UniqueId"" uuid not null default gen_random_uuid();
alter table sk.""EmailRetryRecords"" drop constraint if exists ""EmailRetryRecords_pkey"";
alter table sk.""EmailRetryRecords"" add primary key (""ActivityRunId"", ""NextAttemptTime"");
insert into sk.""Users"" (""UserName"", ""Source"", ""Enabled"") values ('sk.Anonymous', 'Local', true) on conflict do nothing;
";

        /// <summary>
        /// Revision 3: the catalogue of the product's own rights (011 Schema.cs Right), without keys,
        /// so they can be listed, granted and managed on a new database.
        /// </summary>
        const string Revision3 = @"
insert into sk.""Rights"" (""Name"", ""Description"") values
('sk.Admin', 'Administer everything'),
('sk.ManageUsers', 'Manage users'),
('sk.CreateRoles', 'Create roles'),
('sk.ManageUserRoles', 'Manage the roles of users'),
('sk.DefineRights', 'Define rights'),
('sk.ManageUserRights', 'Grant and deny rights'),
('sk.ManageUserPasswords', 'Manage the passwords of users'),
('sk.CreateActivity', 'Create activities'),
('sk.EditActivity', 'Edit activities'),
('sk.ViewActivity', 'View activities'),
('sk.ViewActivityFile', 'View the files of activities'),
('sk.RunActivity', 'Run activities'),
('sk.RunActivityLink', 'Run activity links'),
('sk.PurgeActivityRuns', 'Purge activity runs'),
('sk.CreateActivitySchema', 'Create modules'),
('sk.CreateViews', 'Create table views'),
('sk.EditViews', 'Edit table views'),
('sk.RunViews', 'Use table views'),
('sk.ViewSecurityMatrix', 'View the security matrix'),
('sk.ViewSecurityActions', 'View security actions'),
('sk.InternetAccess', 'Sign in from the internet'),
('sk.ViewDocument', 'View documents'),
('sk.EditDocument', 'Edit documents'),
('sk.ViewExternalConnections', 'View external connections'),
('sk.ReadGuideRepo', 'Read the guide repository'),
('sk.WriteGuideRepo', 'Write the guide repository'),
('sk.ReadDocsRepo', 'Read documentation repositories'),
('sk.WriteDocsRepo', 'Write documentation repositories')
on conflict do nothing;
";

        /// <summary>What takes revision 3 back: the catalogue entries it added.</summary>
        const string Downgrade3 = @"
delete from sk.""Rights"" where ""Name"" in ('sk.Admin', 'sk.ManageUsers', 'sk.CreateRoles', 'sk.ManageUserRoles', 'sk.DefineRights', 'sk.ManageUserRights', 'sk.ManageUserPasswords', 'sk.CreateActivity', 'sk.EditActivity', 'sk.ViewActivity', 'sk.ViewActivityFile', 'sk.RunActivity', 'sk.RunActivityLink', 'sk.PurgeActivityRuns', 'sk.CreateActivitySchema', 'sk.CreateViews', 'sk.EditViews', 'sk.RunViews', 'sk.ViewSecurityMatrix', 'sk.ViewSecurityActions', 'sk.InternetAccess', 'sk.ViewDocument', 'sk.EditDocument', 'sk.ViewExternalConnections', 'sk.ReadGuideRepo', 'sk.WriteGuideRepo', 'sk.ReadDocsRepo', 'sk.WriteDocsRepo');
";

        /// <summary>What takes revision 2 back, for an older version that finds it.</summary>
        const string Downgrade2 = @"
drop table if exists sk.""ChecklistInputMappings"";
drop table if exists sk.""ChecklistInputs"";
drop table if exists sk.""Checklists"";
drop table if exists sk.""WorkflowParameterMappings"";
drop table if exists sk.""WorkflowConnections"";
drop table if exists sk.""WorkflowActivities"";
drop table if exists sk.""Workflows"";
drop table if exists sk.""AuthProviderTokens"";
";

        /// <summary>The SQL of each revision, index 0 holding revision 1.</summary>
        internal static readonly string[] Revisions = { Revision1, Revision2, Revision3 };

        /// <summary>
        /// What takes each revision back (null: nothing to undo), kept in sk.DowngradeScripts when
        /// the revision is applied, so an older version can run it.
        /// </summary>
        internal static readonly string[] Downgrades = { null, Downgrade2, Downgrade3 };

        internal static int Latest => Revisions.Length;
    }
}
