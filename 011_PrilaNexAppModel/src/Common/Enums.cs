// The enums of PrilaNex.AppModel that the whole product uses. Synonyms share a value.
namespace PrilaNex.AppModel
{
    public enum LogSeverity
    {
        Trace,
        Debug,
        Info,
        Information = Info,
        Normal = Info,
        Warn,
        Warning = Warn,
        warning = Warn,
        Error,
        ERROR = Error,
        error = Error,
        Major = Error,
        Critical,
        Fatal = Critical,
        Crash = Critical
    }

    /// <summary>The shape of an activity input or output range.</summary>
    public enum RangeType
    {
        Cell,
        Single = Cell,
        SingleCell = Cell,
        Scalar = Cell,
        Variable = Cell,
        single = Cell,
        Fixed = Cell,
        SingleRange = Cell,
        Row,
        row = Row,
        RowList = Row,
        Vector = Row,
        Column,
        SingleColumn = Column,
        ColumnList = Column,
        SingleColumnOfSimilarValues = Column,
        Table,
        table = Table,
        Grid = Table,
        WorkSheet = Table,
        Array2D = Table,
        RangeWithColumnHeaders = Table,
        WholeRange = Table,
        SplitAlongColumns,
        SplitAlongRows,
        MultipleFiles,
        MultipleTables,
        Combination,
        Array,
        MultiRow = Array,
        Range,
        MultiColumn = Range,
        Record,
        RowCol,
        ColRow,
        RowColTable,
        File,
        TableColumns
    }

    /// <summary>How the value of a cell is used.</summary>
    public enum CellValueUsage
    {
        None,
        Text,
        String = Text,
        text = Text,
        StringCvu = Text,
        Number,
        number = Number,
        Date,
        date = Date,
        dateAtMidnight = Date,
        Time,
        hhmmss = Time,
        DateTime,
        Timestamp = DateTime,
        Boolean,
        Bool = Boolean,
        boolean = Boolean,
        File,
        FileId,
        VFileIdCvu = FileId,
        FilePath,
        filepath = FilePath,
        StoredFile,
        VFileBlobCvu = StoredFile,
        ExternalFile,
        DownloadableFile,
        Folder,
        OutputFolder,
        StaticFolder,
        LongString,
        RichText,
        RichString = RichText,
        Html,
        Hyperlink,
        Uri,
        EncryptedText,
        Password = EncryptedText,
        Condition,
        Picker,
        Range,
        Raw,
        ReadWrite,
        GridData,
        Id,
        Attributes,
        Sql,
        TableSheet,
        ValueType,
        customexpression
    }

    public enum DatabaseType
    {
        Unknown,
        SqlServer,
        MsSql = SqlServer,
        Microsoft = SqlServer,
        Sql = SqlServer,
        PostgreSql,
        PostgreSQL = PostgreSql,
        Postgres = PostgreSql,
        Postgre = PostgreSql,
        Oracle,
        MySql,
        MySQL = MySql,
        Teradata,
        Db2,
        MSAccess,
        Redshift,
        Snowflake
    }

    /// <summary>The kind of value a database connector property takes.</summary>
    public enum DatabaseConnectorPropertyType
    {
        Text,
        String = Text,
        Password,
        Number,
        Boolean,
        List,
        File
    }

    /// <summary>The outcome of a whole run.</summary>
    public enum OverallRunStatus
    {
        Success,
        Succeeded = Success,
        CompletedSave = Success,
        Warning,
        SucceededWarn = Warning,
        SuccessWithWarnings = Warning,
        Error,
        Failed = Error,
        Failure = Error,
        FailedError = Error,
        RuntimeError = Error,
        InternalError = Error,
        Info,
        Report = Info,
        Cancelled,
        CompletedCancel,
        FailedWarn,
        SuccessWithOutputErrors,
        ProcessingError,
        ValidationError,
        DeadlineExceeded,
        Restarted,
        Running,
        WaitingForChildren,
        AccountLimitExceeded,
        MissingConfiguration,
        NotLicensed,
        ServerLicenseExpired
    }

    public enum ActivityType
    {
        Activity,
        ExcelActivity = Activity,
        Workbook = Activity,
        ExcelWorkbook = Activity,
        LocalExcel = Activity,
        Procedure,
        StoredProcedure,
        DotNetProcedure,
        DotNet = DotNetProcedure,
        DotNetPlugin = DotNetProcedure,
        ExternalApp,
        ExtApp = ExternalApp,
        ExternalProgram = ExternalApp,
        ExtAppProcedure = ExternalApp,
        Analysis,
        SavedAnalysis,
        SavedAnalysisReport,
        AutomatedLook,
        FlowchartReport,
        PivotTableQuery,
        Query,
        Report,
        Dashboard,
        Workflow,
        WorkflowActivity,
        LinkActivity,
        APIIntegration,
        Antelope,
        Java,
        Table,
        TransformationView,
        Apply,
        SystemConfig,
        // 012 StartupUtils saves the web's .NET plugin procedures under this name; the runner saves the same ones as DotNet.
        Initialize = DotNetProcedure
    }

    /// <summary>What an activity input accepts.</summary>
    public enum ActivityInputSpecification
    {
        None,
        NoRestriction = None,
        Unspecified = None,
        Mandatory,
        Required = Mandatory,
        NotAllowedEmpty = Mandatory,
        OneValue = Mandatory,
        Optional,
        ZeroOrOneValue = Optional,
        ZeroOrManyValues,
        InitialOrMandatory,
        InitialOrOptional,
        ReadOnly,
        Readonly = ReadOnly,
        Calculated,
        Deprecated,
        OldStyle,
        Autocomplete,
        TriggersUpdate,
        ValueLarger,
        ValueWithContext,
        FileFolderSet,
        SingleFile
    }

    public enum ActivityRunStatus
    {
        Queued,
        Pending = Queued,
        QueuedInSeq,
        PickedUp,
        Started,
        Running = Started,
        InProgress = Started,
        Processing = Started,
        // 007's ScheduleRunner waits while a run is Parsing, Reading or Writing: its version's names of picked up and running.
        Parsing = PickedUp,
        Reading = Started,
        Writing = Started,
        Succeeded,
        Completed = Succeeded,
        Finished = Succeeded,
        Exited = Succeeded,
        SucceededWarn,
        ExitedWithWarning = SucceededWarn,
        Warning = SucceededWarn,
        CompletedWithErrors,
        Failed,
        LogicError,
        InternalError,
        LocalProgramFault,
        ProcessingError,
        ReportError,
        TimedOut,
        Cancelled,
        CancelledOnFailure,
        NotLicensed,
        AccountLimitExceeded,
        MissingConfiguration,
        ReadyToPurge
    }

    public enum StatusCategory
    {
        Unspecified,
        Info,
        INFO = Info,
        Information = Info,
        Warning,
        WARN = Warning,
        WARNING = Warning,
        Error,
        ERR = Error,
        ERROR = Error,
        UserWarning,
        Prompt
    }

    public enum ActivityRunType
    {
        Normal,
        Activity = Normal,
        Run = Normal,
        Scheduled,
        SyncRunScheduled,
        Queue,
        Retry,
        Api,
        InternalRun,
        Checklist,
        Workflow,
        WorkflowActivity,
        WorkflowConnectionTest,
        SuccessOrFailureEmails
    }

    public enum UserSource
    {
        Local,
        ActiveDirectory,
        AuthSource
    }

    public enum SecurityActionType
    {
        CreateUser,
        DeleteUser,
        EnableUser,
        DisableUser,
        ReactivateUser,
        ChangePassword,
        ChangeLoginType,
        CreateRole,
        DeleteRole,
        EnableRole,
        DisableRole,
        AddRoleToUser,
        RemoveRoleFromUser,
        GrantRight,
        DenyRight,
        RevokeRight,
        GrantInternet,
        DenyInternet,
        RevokeInternet
    }

    public enum SentEmailStatus
    {
        Queued,
        idle = Queued,
        NotAttempted,
        Sent,
        Succeeded = Sent,
        Failed,
        failed = Failed,
        Error = Failed,
        Retry
    }

    public enum BucketLimitType
    {
        None,
        LargestLessThan,
        LargestLessThanOrEqualTo,
        SmallestGreaterThan,
        SmallestGreaterThanOrEqualTo
    }

    public enum DraftType
    {
        User,
        Autosave,
        Autosaved = Autosave,
        Approval,
        ApprovalFlow = Approval
    }

    /// <summary>The value type of a procedure parameter.</summary>
    public enum ProcValueType
    {
        Unknown,
        Text,
        String = Text,
        Number,
        Double = Number,
        Integer,
        Int32 = Integer,
        BigInteger,
        Int64 = BigInteger,
        Boolean,
        ExcelDate,
        Date_Time = ExcelDate,
        ExcelTime,
        FilePath
    }

    public enum PickerDefinitionType
    {
        None,
        List,
        Database,
        DbCellPicker = Database,
        Condition,
        Analysis
    }

    public enum EmailFilterOperation
    {
        Equals,
        Contains,
        StartsWith,
        EndsWith,
        MatchesRegex
    }

    public enum EmailFilterField
    {
        From,
        To,
        Cc,
        Subject,
        HasAttachments
    }

    public enum ActivityPublishImpactType
    {
        NotAvailable,
        NewActivity,
        NewVersion,
        SameVersion,
        OldVersion,
        DivergentVersion,
        UnrelatedVersion
    }

    /// <summary>Expired, EssentialExpired and Invalid are one value: the licence checks stop work on an expired licence and on one that is not valid.</summary>
    public enum ServerLicenseStatus
    {
        Valid,
        NearExpiry,
        GracePeriod,
        Expired,
        EssentialExpired = Expired,
        Invalid = Expired
    }

    public enum DbCellPickerMatchType
    {
        Prefix,
        StartsWith = Prefix,
        WordPrefix,
        Contains
    }

    public enum ActivityInputDisplayMode
    {
        Default,
        TextBox,
        DropDown,
        List,
        CheckBoxList,
        Table
    }

    public enum LogicalOperation
    {
        And,
        Or,
        Not,
        Nor
    }

    public enum FileStorageLocation
    {
        Database,
        FileSystem,
        AmazonS3,
        AzureBlob
    }

    public enum TableIndexType
    {
        Regular,
        Unique,
        PrimaryKey
    }

    public enum TableIndexColumnOrder
    {
        Asc,
        Desc
    }

    public enum SqlErrorType
    {
        Unknown,
        Duplicate,
        LockNotAvailable,
        PriorStateChanged,
        Transient
    }

    public enum ApprovalFlowType
    {
        MakerChecker
    }

    public enum StructuredMessageFormat
    {
        TEXT,
        Server,
        Desktop
    }

    public enum MailSecureSocketOptions
    {
        None,
        SslOnConnect,
        StartTls
    }

    public enum ExternalConnectionType
    {
        StaticFolder,
        AmazonS3StorageClient,
        AzureBlobStorageClient,
        Database
    }

    /// <summary>What a purge of activity runs removes: the run records, or the files of runs or of drafts.</summary>
    public enum ActivityRunPurgeType
    {
        Run,
        Record,
        Draft
    }

    /// <summary>Bits: the runner combines its switches with |= (ForceUpgrade, then AllowedUpgrade, AllowedDowngrade).</summary>
    [System.Flags]
    public enum ModuleInitMode
    {
        None = 0,
        AllowedUpgrade = 1,
        AllowedDowngrade = 2,
        ForceUpgrade = 4,
        ApplicationStartup = 8
    }

    // Only stored and passed on (as numbers from the database and JSON): no caller names a member.
    public enum ChatNotificationLevel
    {
    }

    public enum ChatScopeType
    {
    }

    public enum TableCategoryFilterLocation
    {
    }
}

namespace PrilaNex.AppModel.Sql
{
    public enum TableType
    {
        Normal,
        Sql = Normal,
        Alias,
        Variable,
        Temporary
    }
}
