namespace PrilaNex.Database {
    using System;
    using PrilaNex.AppModel.Sql;

/// <summary>
/// The sk tables the query classes name that DataAccess.cs does not describe, in its form.
/// </summary>
internal class ActivitiesTable : TableBase<ActivitiesTable>
{
    public ActivitiesTable(string alias, ISqlDialect dialect)
        : base("sk", "Activities", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn Version { get{ return _Column_("Version"); }}
    public TableColumn Name { get{ return _Column_("Name"); }}
    public TableColumn Description { get{ return _Column_("Description"); }}
    public TableColumn SingleRun { get{ return _Column_("SingleRun"); }}
    public TableColumn IsActive { get{ return _Column_("IsActive"); }}
    public TableColumn Group { get{ return _Column_("Group"); }}
    public TableColumn Function { get{ return _Column_("Function"); }}
    public TableColumn Order { get{ return _Column_("Order"); }}
    public TableColumn Type { get{ return _Column_("Type"); }}
    public TableColumn ProcedureName { get{ return _Column_("ProcedureName"); }}
    public TableColumn UniqueId { get{ return _Column_("UniqueId"); }}
    public TableColumn Schema { get{ return _Column_("Schema"); }}
    public TableColumn DisplayInfo { get{ return _Column_("DisplayInfo"); }}
    public TableColumn EmailTriggerInfo { get{ return _Column_("EmailTriggerInfo"); }}
    public string _AllColumns { get{ return $"{Id}, {Version}, {Name}, {Description}, {SingleRun}, {IsActive}, {Group}, {Function}, {Order}, {Type}, {ProcedureName}, {UniqueId}, {Schema}, {DisplayInfo}, {EmailTriggerInfo}"; }}
}

internal class ActivityRunsTable : TableBase<ActivityRunsTable>
{
    public ActivityRunsTable(string alias, ISqlDialect dialect)
        : base("sk", "ActivityRuns", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn ActivityId { get{ return _Column_("ActivityId"); }}
    public TableColumn ActivityVersion { get{ return _Column_("ActivityVersion"); }}
    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn Status { get{ return _Column_("Status"); }}
    public TableColumn Server { get{ return _Column_("Server"); }}
    public TableColumn ServerAttempt { get{ return _Column_("ServerAttempt"); }}
    public TableColumn QueueTime { get{ return _Column_("QueueTime"); }}
    public TableColumn PickupTime { get{ return _Column_("PickupTime"); }}
    public TableColumn StartTime { get{ return _Column_("StartTime"); }}
    public TableColumn EndTime { get{ return _Column_("EndTime"); }}
    public TableColumn ParentRunId { get{ return _Column_("ParentRunId"); }}
    public TableColumn ActivityLinkId { get{ return _Column_("ActivityLinkId"); }}
    public TableColumn RunType { get{ return _Column_("RunType"); }}
    public TableColumn ChecklistRunId { get{ return _Column_("ChecklistRunId"); }}
    public TableColumn Info { get{ return _Column_("Info"); }}
    public TableColumn DraftId { get{ return _Column_("DraftId"); }}
    public string _AllColumns { get{ return $"{Id}, {ActivityId}, {ActivityVersion}, {UserId}, {Status}, {Server}, {QueueTime}, {PickupTime}, {StartTime}, {EndTime}, {ParentRunId}, {ActivityLinkId}, {RunType}, {ChecklistRunId}, {Info}, {DraftId}"; }}
}

internal class ActivityRunLocksTable : TableBase<ActivityRunLocksTable>
{
    public ActivityRunLocksTable(string alias, ISqlDialect dialect)
        : base("sk", "ActivityRunLocks", alias, dialect, TableType.Sql) {}

    public TableColumn ActivityRunId { get{ return _Column_("ActivityRunId"); }}
    public TableColumn Server { get{ return _Column_("Server"); }}
    public TableColumn LockTime { get{ return _Column_("LockTime"); }}
    public string _AllColumns { get{ return $"{ActivityRunId}, {Server}, {LockTime}"; }}
}

internal class UserRightsTable : TableBase<UserRightsTable>
{
    public UserRightsTable(string alias, ISqlDialect dialect)
        : base("sk", "UserRights", alias, dialect, TableType.Sql) {}

    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn RightName { get{ return _Column_("RightName"); }}
    public TableColumn KeyColumnName { get{ return _Column_("KeyColumnName"); }}
    public TableColumn KeyColumnValue { get{ return _Column_("KeyColumnValue"); }}
    public TableColumn Access { get{ return _Column_("Access"); }}
    public TableColumn ImpliedBy { get{ return _Column_("ImpliedBy"); }}
    public string _AllColumns { get{ return $"{UserId}, {RightName}, {KeyColumnName}, {KeyColumnValue}, {Access}, {ImpliedBy}"; }}
}

internal class UserRolesTable : TableBase<UserRolesTable>
{
    public UserRolesTable(string alias, ISqlDialect dialect)
        : base("sk", "UserRoles", alias, dialect, TableType.Sql) {}

    public TableColumn UserId { get{ return _Column_("UserId"); }}
    public TableColumn RoleName { get{ return _Column_("RoleName"); }}
    public string _AllColumns { get{ return $"{UserId}, {RoleName}"; }}
}

internal class UsersTable : TableBase<UsersTable>
{
    public UsersTable(string alias, ISqlDialect dialect)
        : base("sk", "Users", alias, dialect, TableType.Sql) {}

    public TableColumn Id { get{ return _Column_("Id"); }}
    public TableColumn UserName { get{ return _Column_("UserName"); }}
    public TableColumn FirstName { get{ return _Column_("FirstName"); }}
    public TableColumn LastName { get{ return _Column_("LastName"); }}
    public string _AllColumns { get{ return $"{Id}, {UserName}"; }}
}
}
