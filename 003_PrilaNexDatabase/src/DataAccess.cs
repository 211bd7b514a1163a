/*
 * Describes tables in schema "sk" as typed column sets for building SQL text. Each class derives
 * from TableBase of itself and passes five values to the base constructor: a fixed schema, a fixed
 * table name, an alias chosen by the caller, the SQL dialect, and TableType.Sql. Each class then
 * exposes one TableColumn property per column, each fetched by its literal name through _Column_.
 * Each _AllColumns string puts those columns into a comma-separated list whose text comes from
 * TableColumn's string form. Only LoginTokensTable reads the dialect back, and it returns a
 * different list under Oracle.
 */
namespace PrilaNex.Database {
    using System;
    using PrilaNex.AppModel.Sql;

/// <summary>
/// Status columns tied to a chat thread. It shares UserId and Notifications with the scope and user
/// status tables, and adds ThreadId, ReadId and DismissedId.
/// </summary>
internal class ChatThreadUserStatusTable : TableBase<ChatThreadUserStatusTable>
{
    /// <summary>
    /// Schema "sk", the table name and TableType.Sql are fixed here. Only the alias and dialect
    /// vary per instance, so the same table can be described more than once under different
    /// aliases.
    /// </summary>
    public ChatThreadUserStatusTable(string alias, ISqlDialect dialect)
        : base("sk", "ChatThreadUserStatus", alias, dialect, TableType.Sql) {}

    /// <summary>
    /// Each getter passes a literal column name to _Column_. That string, not the property name,
    /// must match the database column, so renaming the property alone leaves the generated SQL
    /// unchanged.
    /// </summary>
    public TableColumn ThreadId { get{ return _Column_("ThreadId"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn ReadId { get{ return _Column_("ReadId"); }}
    public TableColumn DismissedId { get{ return _Column_("DismissedId"); }}
    public TableColumn Notifications { get{ return _Column_("Notifications"); }}
    /// <summary>
    /// The list follows declaration order: ThreadId, UserId, ReadId, DismissedId, Notifications.
    /// Code that reads result columns by position has to follow this order.
    /// </summary>
    public string _AllColumns { get{ return $"{ThreadId}, {UserId}, {ReadId}, {DismissedId}, {Notifications}"; }}
}

/// <summary>
/// Same shape as the thread status table, with ScopeId in place of ThreadId and without the read
/// and dismissed id columns.
/// </summary>
internal class ChatScopeUserStatusTable : TableBase<ChatScopeUserStatusTable>
{
    public ChatScopeUserStatusTable(string alias, ISqlDialect dialect)
        : base("sk", "ChatScopeUserStatus", alias, dialect, TableType.Sql) {}

    public TableColumn ScopeId { get{ return _Column_("ScopeId"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn Notifications { get{ return _Column_("Notifications"); }}
    /// <summary>
    /// Three columns in declaration order, so position 0 is ScopeId and position 2 is
    /// Notifications.
    /// </summary>
    public string _AllColumns { get{ return $"{ScopeId}, {UserId}, {Notifications}"; }}
}

/// <summary>
/// The narrowest of the three status tables, holding only UserId and Notifications.
/// </summary>
internal class ChatUserStatusTable : TableBase<ChatUserStatusTable>
{
    public ChatUserStatusTable(string alias, ISqlDialect dialect)
        : base("sk", "ChatUserStatus", alias, dialect, TableType.Sql) {}

    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn Notifications { get{ return _Column_("Notifications"); }}
    public string _AllColumns { get{ return $"{UserId}, {Notifications}"; }}
}

/// <summary>
/// Three id columns referring to an activity run, a log entry and a user.
/// </summary>
internal class DismissedActivityLogEntriesTable : TableBase<DismissedActivityLogEntriesTable>
{
    public DismissedActivityLogEntriesTable(string alias, ISqlDialect dialect)
        : base("sk", "DismissedActivityLogEntries", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn LogEntryId { get{ return _Column_("LogEntryId"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    /// <summary>
    /// The list order matches the declarations: ActivityRunId, LogEntryId, UserId.
    /// </summary>
    public string _AllColumns { get{ return $"{ActivityRunId}, {LogEntryId}, {UserId}"; }}
}

/// <summary>
/// Seven columns per document link. The list order below differs from the property order.
/// </summary>
internal class DocumentLinksTable : TableBase<DocumentLinksTable>
{
    public DocumentLinksTable(string alias, ISqlDialect dialect)
        : base("sk", "DocumentLinks", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn CreationTime { get{ return _Column_("CreationTime"); }}
    public TableColumn Description { get{ return _Column_("Description"); }}
    public TableColumn RelativePath { get{ return _Column_("RelativePath"); }}
    public TableColumn SourceName { get{ return _Column_("SourceName"); }}
    public TableColumn Type { get{ return _Column_("Type"); }}
    public TableColumn UniqueId { get{ return _Column_("UniqueId"); }}
    /// <summary>
    /// UniqueId comes first and ActivityRunId last, although ActivityRunId is declared first.
    /// Column 0 of a result built from this list is therefore UniqueId, and column 6 is
    /// ActivityRunId.
    /// </summary>
    public string _AllColumns { get{ return $"{UniqueId}, {SourceName}, {RelativePath}, {Type}, {CreationTime}, {Description}, {ActivityRunId}"; }}
}

/// <summary>
/// Single-column table.
/// </summary>
internal class DocsReposTable : TableBase<DocsReposTable>
{
    public DocsReposTable(string alias, ISqlDialect dialect)
        : base("sk", "DocsRepos", alias, dialect, TableType.Sql) {}

    public TableColumn Name { get{ return _Column_("Name"); }}
    /// <summary>
    /// With one column the list has no separator and is just the Name column's text.
    /// </summary>
    public string _AllColumns { get{ return $"{Name}"; }}
}

/// <summary>
/// Three columns per downgrade script.
/// </summary>
internal class DowngradeScriptsTable : TableBase<DowngradeScriptsTable>
{
    public DowngradeScriptsTable(string alias, ISqlDialect dialect)
        : base("sk", "DowngradeScripts", alias, dialect, TableType.Sql) {}

    public TableColumn Revision { get{ return _Column_("Revision"); }}
    public TableColumn Script { get{ return _Column_("Script"); }}
    public TableColumn Version { get{ return _Column_("Version"); }}
    /// <summary>
    /// Version is listed before Revision even though Revision is declared first, so positional
    /// readers see Version at index 0 and Script at index 2.
    /// </summary>
    public string _AllColumns { get{ return $"{Version}, {Revision}, {Script}"; }}
}

/// <summary>
/// Nine columns per draft, ending with Value.
/// </summary>
internal class DraftsTable : TableBase<DraftsTable>
{
    public DraftsTable(string alias, ISqlDialect dialect)
        : base("sk", "Drafts", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    public TableColumn ActivityId { get{ return _Column_("ActivityId"); }}
    public TableColumn Type { get{ return _Column_("Type"); }}
    public TableColumn CreationTime { get{ return _Column_("CreationTime"); }}
    public TableColumn ModificationTime { get{ return _Column_("ModificationTime"); }}
    public TableColumn Value { get{ return _Column_("Value"); }}
    public TableColumn Status { get{ return _Column_("Status"); }}
    /// <summary>
    /// This order departs from the declarations. ActivityId moves ahead of Name, and Status moves
    /// ahead of the two time columns. Value stays last at index 8.
    /// </summary>
    public string _AllColumns { get{ return $"{Id}, {UserId}, {ActivityId}, {Name}, {Type}, {Status}, {CreationTime}, {ModificationTime}, {Value}"; }}
}

/// <summary>
/// Per-activity columns for email checking: a received time plus two Uid columns.
/// </summary>
internal class EmailCheckRecordsTable : TableBase<EmailCheckRecordsTable>
{
    public EmailCheckRecordsTable(string alias, ISqlDialect dialect)
        : base("sk", "EmailCheckRecords", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityId { get{ return _Column_("ActivityId"); }}
    public TableColumn LastReceivedTime { get{ return _Column_("LastReceivedTime"); }}
    public TableColumn LastUid { get{ return _Column_("LastUid"); }}
    public TableColumn LastUidValidity { get{ return _Column_("LastUidValidity"); }}
    /// <summary>
    /// LastUidValidity is placed before LastUid, the reverse of their declaration order.
    /// </summary>
    public string _AllColumns { get{ return $"{ActivityId}, {LastReceivedTime}, {LastUidValidity}, {LastUid}"; }}
}

/// <summary>
/// Four columns per activity run covering the next attempt time, the count of failed attempts and
/// the attempt interval.
/// </summary>
internal class EmailRetryRecordsTable : TableBase<EmailRetryRecordsTable>
{
    public EmailRetryRecordsTable(string alias, ISqlDialect dialect)
        : base("sk", "EmailRetryRecords", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn NextAttemptTime { get{ return _Column_("NextAttemptTime"); }}
    public TableColumn FailedAttempts { get{ return _Column_("FailedAttempts"); }}
    public TableColumn AttemptInterval { get{ return _Column_("AttemptInterval"); }}
    /// <summary>
    /// The list order matches the declarations.
    /// </summary>
    public string _AllColumns { get{ return $"{ActivityRunId}, {NextAttemptTime}, {FailedAttempts}, {AttemptInterval}"; }}
}

/// <summary>
/// Four columns describing a named connection and its module.
/// </summary>
internal class ExternalConnectionsTable : TableBase<ExternalConnectionsTable>
{
    public ExternalConnectionsTable(string alias, ISqlDialect dialect)
        : base("sk", "ExternalConnections", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn ConnectionName { get{ return _Column_("ConnectionName"); }}
    public TableColumn Type { get{ return _Column_("Type"); }}
    public TableColumn Module { get{ return _Column_("Module"); }}
    /// <summary>
    /// Entries are joined by bare commas without spaces, unlike the other lists here. SQL treats
    /// both forms the same, so only the text differs.
    /// </summary>
    public string _AllColumns { get{ return $"{Id},{ConnectionName},{Type},{Module}"; }}
}

/// <summary>
/// Three columns: Id, LatestId and Status.
/// </summary>
internal class RetriedActivityRunsTable : TableBase<RetriedActivityRunsTable>
{
    public RetriedActivityRunsTable(string alias, ISqlDialect dialect)
        : base("sk", "RetriedActivityRuns", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn LatestId { get{ return _Column_("LatestId"); }}
    public TableColumn Status { get{ return _Column_("Status"); }}
    /// <summary>
    /// Declaration order, so LatestId sits at index 1.
    /// </summary>
    public string _AllColumns { get{ return $"{Id}, {LatestId}, {Status}"; }}
}

/// <summary>
/// Thirteen columns per sent email, from its activity run and configuration through to its status,
/// sent time and error text.
/// </summary>
internal class SentEmailsTable : TableBase<SentEmailsTable>
{
    public SentEmailsTable(string alias, ISqlDialect dialect)
        : base("sk", "SentEmails", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn Config { get{ return _Column_("Config"); }}
    public TableColumn Subject { get{ return _Column_("Subject"); }}
    /// <summary>
    /// The database column is literally named To. Whether it is quoted in the output depends on
    /// TableColumn's string form, not on this class.
    /// </summary>
    public TableColumn To { get{ return _Column_("To"); }}
    public TableColumn ReplyTo { get{ return _Column_("ReplyTo"); }}
    public TableColumn Retain { get{ return _Column_("Retain"); }}
    public TableColumn MaxRetryTime { get{ return _Column_("MaxRetryTime"); }}
    public TableColumn MessageKey { get{ return _Column_("MessageKey"); }}
    public TableColumn FileId { get{ return _Column_("FileId"); }}
    public TableColumn Status { get{ return _Column_("Status"); }}
    public TableColumn SentTime { get{ return _Column_("SentTime"); }}
    public TableColumn ErrorMessage { get{ return _Column_("ErrorMessage"); }}
    /// <summary>
    /// All thirteen columns in declaration order, so ErrorMessage is at index 12 and SentTime at
    /// index 11.
    /// </summary>
    public string _AllColumns { get{ return $"{ActivityRunId}, {Id}, {Config}, {Subject}, {To}, {ReplyTo}, {Retain}, {MaxRetryTime}, {MessageKey}, {FileId}, {Status}, {SentTime}, {ErrorMessage}"; }}
}

/// <summary>
/// Five columns per email trigger record.
/// </summary>
internal class EmailTriggerRecordsTable : TableBase<EmailTriggerRecordsTable>
{
    public EmailTriggerRecordsTable(string alias, ISqlDialect dialect)
        : base("sk", "EmailTriggerRecords", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityId { get{ return _Column_("ActivityId"); }}
    public TableColumn FileId { get{ return _Column_("FileId"); }}
    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn Queued { get{ return _Column_("Queued"); }}
    public TableColumn ReceivedTime { get{ return _Column_("ReceivedTime"); }}
    /// <summary>
    /// Id is placed second and FileId third, and ReceivedTime comes before Queued. This order
    /// differs from the property order, where FileId is declared before Id.
    /// </summary>
    public string _AllColumns { get{ return $"{ActivityId}, {Id}, {FileId}, {ReceivedTime}, {Queued}"; }}
}

/// <summary>
/// Two columns: Time and UserId.
/// </summary>
internal class FailedLoginsTable : TableBase<FailedLoginsTable>
{
    public FailedLoginsTable(string alias, ISqlDialect dialect)
        : base("sk", "FailedLogins", alias, dialect, TableType.Sql) {}

    public TableColumn Time { get{ return _Column_("Time"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    /// <summary>
    /// UserId is listed first even though Time is declared first.
    /// </summary>
    public string _AllColumns { get{ return $"{UserId}, {Time}"; }}
}

/// <summary>
/// Five columns per file entry, including its content and compression.
/// </summary>
internal class FileEntriesTable : TableBase<FileEntriesTable>
{
    public FileEntriesTable(string alias, ISqlDialect dialect)
        : base("sk", "FileEntries", alias, dialect, TableType.Sql) {}

    public TableColumn Compression { get{ return _Column_("Compression"); }}
    public TableColumn Content { get{ return _Column_("Content"); }}
    public TableColumn Created { get{ return _Column_("Created"); }}
    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    /// <summary>
    /// Id and Name lead and Content comes last, at index 4, while the properties are declared
    /// alphabetically.
    /// </summary>
    public string _AllColumns { get{ return $"{Id}, {Name}, {Compression}, {Created}, {Content}"; }}
}

/// <summary>
/// Two right-name columns linking a right to another right.
/// </summary>
internal class ImpliedRightsTable : TableBase<ImpliedRightsTable>
{
    public ImpliedRightsTable(string alias, ISqlDialect dialect)
        : base("sk", "ImpliedRights", alias, dialect, TableType.Sql) {}

    public TableColumn ImpliedRightName { get{ return _Column_("ImpliedRightName"); }}
    public TableColumn RightName { get{ return _Column_("RightName"); }}
    /// <summary>
    /// RightName is at index 0 and ImpliedRightName at index 1, the reverse of their declarations.
    /// </summary>
    public string _AllColumns { get{ return $"{RightName}, {ImpliedRightName}"; }}
}

/// <summary>
/// Same columns as RoleRightsTable minus RoleName.
/// </summary>
internal class InternetRightsTable : TableBase<InternetRightsTable>
{
    public InternetRightsTable(string alias, ISqlDialect dialect)
        : base("sk", "InternetRights", alias, dialect, TableType.Sql) {}

    public TableColumn Access { get{ return _Column_("Access"); }}
    public TableColumn ImpliedBy { get{ return _Column_("ImpliedBy"); }}
    public TableColumn KeyColumnName { get{ return _Column_("KeyColumnName"); }}
    public TableColumn KeyColumnValue { get{ return _Column_("KeyColumnValue"); }}
    public TableColumn RightName { get{ return _Column_("RightName"); }}
    /// <summary>
    /// RightName leads, followed by the key column pair, Access and ImpliedBy.
    /// </summary>
    public string _AllColumns { get{ return $"{RightName}, {KeyColumnName}, {KeyColumnValue}, {Access}, {ImpliedBy}"; }}
}

/// <summary>
/// Nine columns per login token. This is the one class whose column list depends on the dialect.
/// </summary>
internal class LoginTokensTable : TableBase<LoginTokensTable>
{
    public LoginTokensTable(string alias, ISqlDialect dialect)
        : base("sk", "LoginTokens", alias, dialect, TableType.Sql) {}

    public TableColumn Address { get{ return _Column_("Address"); }}
    public TableColumn LoginTime { get{ return _Column_("LoginTime"); }}
    public TableColumn LogoutTime { get{ return _Column_("LogoutTime"); }}
    public TableColumn LogoutType { get{ return _Column_("LogoutType"); }}
    public TableColumn RenewTime { get{ return _Column_("RenewTime"); }}
    public TableColumn Token { get{ return _Column_("Token"); }}
    public TableColumn UniqueId { get{ return _Column_("UniqueId"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn Scope { get{ return _Column_("Scope"); }}
    /// <summary>
    /// Under OracleDialect, UniqueId is wrapped in rawtohex and aliased UniqueIdStr, so the result
    /// column has that name and holds a hex string. Under any other dialect, UniqueId is emitted as
    /// is under its own name. Both forms keep UniqueId at index 3, so positional reads line up
    /// across dialects.
    /// </summary>
    public string _AllColumns
    { get{ return _Dialect_ is OracleDialect ? $"{Token}, {UserId}, {LoginTime}, rawtohex({UniqueId}) as UniqueIdStr, {RenewTime}, {LogoutTime}, {LogoutType}, {Address}, {Scope}" : $"{Token}, {UserId}, {LoginTime},{UniqueId}, {RenewTime}, {LogoutTime}, {LogoutType}, {Address}, {Scope}" ; }}
}

/// <summary>
/// Four columns per picker definition, named within a module.
/// </summary>
internal class PickerDefinitionsTable : TableBase<PickerDefinitionsTable>
{
    public PickerDefinitionsTable(string alias, ISqlDialect dialect)
        : base("sk", "PickerDefinitions", alias, dialect, TableType.Sql) {}

    public TableColumn Definition { get{ return _Column_("Definition"); }}
    public TableColumn Module { get{ return _Column_("Module"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    public TableColumn Type { get{ return _Column_("Type"); }}
    /// <summary>
    /// Module and Name come first, then Type, then Definition.
    /// </summary>
    public string _AllColumns { get{ return $"{Module}, {Name}, {Type}, {Definition}"; }}
}

/// <summary>
/// Six columns describing a right and the schema, table and key column it refers to.
/// </summary>
internal class RightsTable : TableBase<RightsTable>
{
    public RightsTable(string alias, ISqlDialect dialect)
        : base("sk", "Rights", alias, dialect, TableType.Sql) {}

    public TableColumn Description { get{ return _Column_("Description"); }}
    public TableColumn DisplayInfo { get{ return _Column_("DisplayInfo"); }}
    public TableColumn KeyColumnName { get{ return _Column_("KeyColumnName"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    public TableColumn SchemaName { get{ return _Column_("SchemaName"); }}
    public TableColumn TableName { get{ return _Column_("TableName"); }}
    /// <summary>
    /// Name leads and DisplayInfo comes last. The properties themselves are declared
    /// alphabetically.
    /// </summary>
    public string _AllColumns { get{ return $"{Name}, {Description}, {SchemaName}, {TableName}, {KeyColumnName}, {DisplayInfo}"; }}
}

/// <summary>
/// Same columns as InternetRightsTable with a RoleName column added.
/// </summary>
internal class RoleRightsTable : TableBase<RoleRightsTable>
{
    public RoleRightsTable(string alias, ISqlDialect dialect)
        : base("sk", "RoleRights", alias, dialect, TableType.Sql) {}

    public TableColumn Access { get{ return _Column_("Access"); }}
    public TableColumn ImpliedBy { get{ return _Column_("ImpliedBy"); }}
    public TableColumn KeyColumnName { get{ return _Column_("KeyColumnName"); }}
    public TableColumn KeyColumnValue { get{ return _Column_("KeyColumnValue"); }}
    public TableColumn RightName { get{ return _Column_("RightName"); }}
    public TableColumn RoleName { get{ return _Column_("RoleName"); }}
    /// <summary>
    /// RoleName is at index 0, which shifts every InternetRights-style column one position to the
    /// right.
    /// </summary>
    public string _AllColumns { get{ return $"{RoleName}, {RightName}, {KeyColumnName}, {KeyColumnValue}, {Access}, {ImpliedBy}"; }}
}

/// <summary>
/// Two columns per role: Name and IsActive.
/// </summary>
internal class RolesTable : TableBase<RolesTable>
{
    public RolesTable(string alias, ISqlDialect dialect)
        : base("sk", "Roles", alias, dialect, TableType.Sql) {}

    public TableColumn IsActive { get{ return _Column_("IsActive"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    /// <summary>
    /// Name is at index 0 and IsActive at index 1.
    /// </summary>
    public string _AllColumns { get{ return $"{Name}, {IsActive}"; }}
}

/// <summary>
/// Two columns: Version and Upgraded.
/// </summary>
internal class SchemaVersionsTable : TableBase<SchemaVersionsTable>
{
    public SchemaVersionsTable(string alias, ISqlDialect dialect)
        : base("sk", "SchemaVersions", alias, dialect, TableType.Sql) {}

    public TableColumn Upgraded { get{ return _Column_("Upgraded"); }}
    public TableColumn Version { get{ return _Column_("Version"); }}
    /// <summary>
    /// Version is listed before Upgraded, the reverse of their declaration order.
    /// </summary>
    public string _AllColumns { get{ return $"{Version}, {Upgraded}"; }}
}

/// <summary>
/// Eleven columns per security action: who acted, when, the target user or role, and the right with
/// its key column pair.
/// </summary>
internal class SecurityActionsTable : TableBase<SecurityActionsTable>
{
    public SecurityActionsTable(string alias, ISqlDialect dialect)
        : base("sk", "SecurityActions", alias, dialect, TableType.Sql) {}

    public TableColumn Action { get{ return _Column_("Action"); }}
    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn KeyColumnName { get{ return _Column_("KeyColumnName"); }}
    public TableColumn KeyColumnValue { get{ return _Column_("KeyColumnValue"); }}
    public TableColumn RightName { get{ return _Column_("RightName"); }}
    public TableColumn SessionUniqueId { get{ return _Column_("SessionUniqueId"); }}
    public TableColumn ChangeRef { get{ return _Column_("ChangeRef"); }}
    public TableColumn TargetRole { get{ return _Column_("TargetRole"); }}
    public TableColumn TargetUserId { get{ return _Column_("TargetUserId"); }}
    public TableColumn Time { get{ return _Column_("Time"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    /// <summary>
    /// Id, UserId and Time lead the list, and KeyColumnValue comes last at index 10. This order
    /// departs from the alphabetical declarations.
    /// </summary>
    public string _AllColumns { get{ return $"{Id}, {UserId}, {Time}, {Action}, {SessionUniqueId}, {ChangeRef}, {TargetUserId}, {TargetRole}, {RightName}, {KeyColumnName}, {KeyColumnValue}"; }}
}

/// <summary>
/// Three columns tying a SPID to a user and an activity run.
/// </summary>
internal class SessionRecordsTable : TableBase<SessionRecordsTable>
{
    public SessionRecordsTable(string alias, ISqlDialect dialect)
        : base("sk", "SessionRecords", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn SPID { get{ return _Column_("SPID"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    /// <summary>
    /// SPID is at index 0, then UserId, then ActivityRunId.
    /// </summary>
    public string _AllColumns { get{ return $"{SPID}, {UserId}, {ActivityRunId}"; }}
}

/// <summary>
/// Six columns per table view, naming a connection, schema and table plus OwnsTable and Info.
/// </summary>
internal class TableViewsTable : TableBase<TableViewsTable>
{
    public TableViewsTable(string alias, ISqlDialect dialect)
        : base("sk", "TableViews", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn ConnectionName { get{ return _Column_("ConnectionName"); }}
    public TableColumn SchemaName { get{ return _Column_("SchemaName"); }}
    public TableColumn TableName { get{ return _Column_("TableName"); }}
    public TableColumn OwnsTable { get{ return _Column_("OwnsTable"); }}
    public TableColumn Info { get{ return _Column_("Info"); }}
    /// <summary>
    /// The list order matches the declarations, with Info last at index 5.
    /// </summary>
    public string _AllColumns { get{ return $"{Id}, {ConnectionName}, {SchemaName}, {TableName}, {OwnsTable}, {Info}"; }}
}
}
