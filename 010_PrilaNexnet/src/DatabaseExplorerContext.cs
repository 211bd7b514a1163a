/*
 * Drives a database tool window. It picks a named connection, lists its schemas, runs free SQL,
 * infers column definitions from an Excel range and writes CREATE TABLE scripts for SQL Server or
 * PostgreSQL. The constructor loads the connection names and schemas. Inferring columns refills
 * Columns with DbColumn rows, and the user edits those rows in the grid. The create commands
 * validate those rows, put the script into SQL and switch SelTabIndex to 1, where the execute
 * commands run SQL against the connection named by DbConfigName.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Windows;
using System.Text.RegularExpressions;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using System.Collections.ObjectModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.AppModel;
using System.Collections;

namespace PrilaNex.net
{
    class DatabaseExplorerContext : WindowContext
    {
        /// <summary>
        /// Backing fields for the three bulk toggles. Each holds the last bulk value set and does
        /// not follow later edits to single columns.
        /// </summary>
        private bool _CreateAll;
        private bool _NullableAll;
        private bool _DefaultAll;

        /// <summary>
        /// Set once in the constructor from the application database type. It picks the script
        /// dialect and the name cleaning rule, while LoadSchemas uses the type of the connection it
        /// opens.
        /// </summary>
        public readonly DatabaseType AppDbType;

        /// <summary>
        /// Order matters here. The provider must be initialized before any ConnectionProvider call.
        /// The "&lt;New&gt;" entry is appended after the real names. Assigning DbConfigName runs
        /// its setter, which resolves the connection type before the schemas are loaded.
        /// </summary>
        public DatabaseExplorerContext()
        {
            _TableRange = RefEditValue.Empty(this);
            ExecuteQueryCommand = new DelegateCommand(OnExecuteQueryCommand);
            ExecuteNonQueryCommand = new DelegateCommand(OnExecuteNonQueryCommand);
            InferColumnsCommand = new DelegateCommand(OnInferColumnsCommand);
            CreateTableCommand = new DelegateCommand(OnCreateTableCommand);
            CreateFileEntriesTableCommand = new DelegateCommand(OnCreateFileEntriesTableCommand);
            ConfigureConnectionCommand = new DelegateCommand(OnConfigureConnectionCommandExecuted);

            CalculationHelper.InitializeDbConnectionProvider();
            DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();
            DbConfigNames.Add(NewConnection);
            DbConfigName = "Application";
            AppDbType = DataFunctions.ConnectionProvider.ApplicationDbType;

            // The using block keeps the progress window open only while the schemas load.
            using (LongOperationWindow.Show("Opening default connection", false, GetWindow()))
            {
                LoadSchemas();
            }
        }

        public bool CreateAll
        {
            get { return _CreateAll; }
            // Pushes the value onto every column now in Columns. Columns added later keep their
            // own setting.
            set
            {
                _CreateAll = value;
                foreach (var c in Columns)
                {
                    c.Create = value;
                }
                RaisePropertyChanged("CreateAll");
            }
        }

        /// <summary>
        /// Works like CreateAll but sets Nullable on each column. This also changes each column's
        /// ShowDefault.
        /// </summary>
        public bool NullableAll
        {
            get { return _NullableAll; }
            set
            {
                _NullableAll = value;
                foreach (var c in Columns)
                {
                    c.Nullable = value;
                }
                RaisePropertyChanged("NullableAll");
            }
        }

        /// <summary>
        /// Works like CreateAll but sets HasDefault on each column. A default is only emitted for
        /// columns that are not nullable.
        /// </summary>
        public bool DefaultAll
        {
            get { return _DefaultAll; }
            set
            {
                _DefaultAll = value;
                foreach (var c in Columns)
                {
                    c.HasDefault = value;
                }
                RaisePropertyChanged("DefaultAll");
            }
        }

        /// <summary>
        /// The list bound to the connection selector. It always ends with the "&lt;New&gt;" entry,
        /// which is re-added whenever the list is rebuilt.
        /// </summary>
        public List<String> DbConfigNames { get; set; }

        /// <summary>
        /// Filled through ref by GetConnectionType, starting from the config name. OpenConfig
        /// passes these two as the provider name and connection string to edit.
        /// </summary>
        private string invariant;
        private string actualConnString;

        private const string NewConnection = "<New>";
        /// <summary>
        /// Holds the selection from before "&lt;New&gt;" was chosen, so that cancelling the
        /// new-connection dialog can restore it.
        /// </summary>
        private string oldDbConfigName;
        string _DbConfigName;
        public string DbConfigName
        {
            get { return _DbConfigName; }
            // Choosing "<New>" saves the previous name, opens the empty editor and returns before
            // any connection lookup. Any other name resolves its provider and connection string. A
            // name other than "Application" also switches to tab 1.
            set
            {
                if (value == NewConnection)
                {
                    oldDbConfigName = _DbConfigName;
                }
                _DbConfigName = value;
                RaisePropertyChanged("DbConfigName");
                if (value == NewConnection)
                {
                    OpenConfig(true);
                    return;
                }
                invariant = _DbConfigName;
                DataFunctions.ConnectionProvider.GetConnectionType(ref invariant, ref actualConnString, out var dbType);
                if (!IsAppDb) { SelTabIndex = 1; }
                RaisePropertyChanged("IsAppDb");
            }
        }

        public DelegateCommand ConfigureConnectionCommand { get; private set; }

        private void OnConfigureConnectionCommandExecuted(DelegateCommand command)
        {
            OpenConfig(false);
        }

        /// <summary>
        /// Edits a single DbConnectionConfig in place. For a new entry the name, provider and
        /// connection string start empty. On OK the edited values are saved under the name from the
        /// editor. On cancel only a pending "&lt;New&gt;" selection is undone.
        /// </summary>
        private void OpenConfig(bool forNew)
        {
            var entryName = forNew ? "" : DbConfigName;
            var configurations = new[] { new DbConnectionConfig(forNew? "" : invariant, forNew? "" :  actualConnString) };
            var editor = new DatabaseConnection(entryName,configurations);
            var win = new EditConfigEntryWindow(editor) { Title = (forNew ? "New Database Connection" : "Edit Database Connection: " + entryName) };
            var result = win.ShowDialog();
            if (result.GetValueOrDefault())
            {
                CalculationHelper.SaveDbConnection(editor.GetEntryName(), configurations[0].ProviderName, configurations[0].ConnectionString);
                // BeginInvoke queues the refresh to run after the current call returns. When the
                // dialog was reached through "<New>", that call includes the DbConfigName setter.
                System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() =>
                {
                    DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();
                    DbConfigNames.Add(NewConnection);
                    // Assigning through the property reruns the setter, so the saved connection is
                    // resolved and the tab rule is applied.
                    DbConfigName = editor.GetEntryName();
                    RaisePropertyChanged("DbConfigNames");
                }), System.Windows.Threading.DispatcherPriority.Input);

                return;
            }
            if (DbConfigName == NewConnection)
            {
                // Writes the field directly so the setter does not reopen the dialog. The change
                // notice then makes the selector show the earlier name again.
                _DbConfigName = oldDbConfigName;
                oldDbConfigName = null;
                RaisePropertyChanged("DbConfigName");
            }
        }

        /// <summary>
        /// True only for the config named exactly "Application". The tab switch in the DbConfigName
        /// setter depends on this check.
        /// </summary>
        public bool IsAppDb { get { return _DbConfigName == "Application"; } }

        int _SelTabIndex;
        public int SelTabIndex { get { return _SelTabIndex; } set { _SelTabIndex = value; RaisePropertyChanged("SelTabIndex"); } }

        /// <summary>
        /// Reads the schema list from INFORMATION_SCHEMA with a filter for each server type. Any
        /// failure, including an unsupported connection type, leaves an empty list. SchemaNames is
        /// therefore never null after this runs.
        /// </summary>
        void LoadSchemas()
        {
            try
            {
                using (var conn = DataFunctions.ConnectionProvider.GetConnection(DbConfigName, "", false))
                {
                    var cmd = conn.CreateCommand();
                    string cmdText;
                    if (conn.Type == DatabaseType.SqlServer)
                    {
                        // Keeps schemas whose name differs from their owner, except 'sk', and
                        // always keeps dbo.
                        cmdText = "select SCHEMA_NAME from INFORMATION_SCHEMA.SCHEMATA where (SCHEMA_NAME <> SCHEMA_OWNER and SCHEMA_NAME<>'sk') or Schema_name = 'dbo'";
                    }
                    else if (conn.Type == DatabaseType.Postgres)
                    {
                        // Drops schemas matching 'pg_%', plus 'sk' and information_schema.
                        cmdText = "select SCHEMA_NAME from INFORMATION_SCHEMA.SCHEMATA where SCHEMA_NAME not like 'pg_%' and SCHEMA_NAME not in ('sk', 'information_schema')";
                    }
                    else
                    {
                        throw new NotSupportedException();
                    }

                    cmd.CommandText = cmdText;
                    using (var reader = cmd.ExecuteReader())
                    {
                        var schemaNames = new List<string>();
                        while (reader.Read())
                        {
                            schemaNames.Add(reader.GetString(0));
                        }
                        SchemaNames = schemaNames;
                    }
                }
            }
            catch
            {
                SchemaNames = new List<string>();
            }
            RaisePropertyChanged("SchemaNames");
        }

        string _SQL;
        public string SQL { get { return _SQL; } set { _SQL = value; RaisePropertyChanged("SQL"); } }
        string _Message;
        public string Message { get { return _Message; } set { _Message = value; RaisePropertyChanged("Message"); } }
        string _SuccessMsg;
        public string SuccessMsg { get { return _SuccessMsg; } set { _SuccessMsg = value; RaisePropertyChanged("SuccessMsg"); } }
        string _ErrorMsg;
        public string ErrorMsg { get { return _ErrorMsg; } set { _ErrorMsg = value; RaisePropertyChanged("ErrorMsg"); } }

        public DelegateCommand ExecuteQueryCommand { get; private set; }

        /// <summary>
        /// Clears both messages and runs SQL as a reader. The whole result is loaded into a new
        /// DataTable for the grid. On any exception the message is shown and the grid is emptied.
        /// </summary>
        void OnExecuteQueryCommand(DelegateCommand command)
        {
            Message = string.Empty;
            SuccessMsg = string.Empty;
            try
            {
                using (var conn = DataFunctions.ConnectionProvider.GetConnection(DbConfigName, "", false))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = SQL;
                    var reader = cmd.ExecuteReader();
                    var table = new System.Data.DataTable();
                    table.Load(reader);
                    QueryResults = table;
                }
                SuccessMsg = "Query executed successfully";
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                QueryResults = null;
            }
        }

        public DelegateCommand ExecuteNonQueryCommand { get; private set; }

        /// <summary>
        /// Runs SQL for its side effects only. The results grid is cleared whether the statement
        /// succeeds or fails.
        /// </summary>
        void OnExecuteNonQueryCommand(DelegateCommand command)
        {
            Message = string.Empty;
            SuccessMsg = string.Empty;
            try
            {
                using (var conn = DataFunctions.ConnectionProvider.GetConnection(DbConfigName, "", false))
                {
                    var cmd = conn.CreateCommand();
                    cmd.CommandText = SQL;
                    cmd.ExecuteNonQuery();
                }
                SuccessMsg = "Query executed successfully";
            }
            catch (Exception ex)
            {
                Message = ex.Message;
            }
            QueryResults = null;
        }

        System.Data.DataTable _QueryResults;
        public System.Data.DataTable QueryResults { get { return _QueryResults; } private set { _QueryResults = value; RaisePropertyChanged("QueryResults"); } }

        /// <summary>
        /// One row of the column-definition grid, built by OnInferColumnsCommand and read by the
        /// two script builders. Setting Type also raises the change notices for ShowIdentity and
        /// ShowText, so the grid can show or hide those editors.
        /// </summary>
        public class DbColumn : PropertyChangedNotifier
        {
            bool _Create;
            public bool Create { get { return _Create; } set { _Create = value; RaisePropertyChanged("Create"); } }

            System.Windows.Media.Brush _BackgroundBrush;
            public System.Windows.Media.Brush BackgroundBrush { get { return _BackgroundBrush; } set { _BackgroundBrush = value; RaisePropertyChanged("BackgroundBrush"); } }

            public string _Name;
            public string Name
            {
                get { return _Name; }
                set
                {
                    _Name = value;
                    // EscapedName is recomputed on every Name assignment, with null treated as an
                    // empty name. The script builders use only EscapedName.
                    EscapedName = DataFunctions.EscapeIdentifier(_Name ?? string.Empty);
                    RaisePropertyChanged("Name");
                }
            }
            public string EscapedName { get; private set; }

            string _Type;
            public string Type
            {
                get { return _Type; }
                set
                {
                    _Type = value;
                    RaisePropertyChanged("Type");
                    RaisePropertyChanged("ShowIdentity");
                    RaisePropertyChanged("ShowText");
                }
            }

            /// <summary>
            /// Shared by all instances. These strings must match the case labels in both type
            /// builders, or the base type comes out empty.
            /// </summary>
            static List<string> _Types = new List<string> { "Text", "Number/Date", "Integer", "BigInteger", "Boolean" };
            public List<string> Types { get { return _Types; } }

            /// <summary>
            /// Maps Type to a SQL Server type, then adds IDENTITY, the nullability and an optional
            /// default, in that order. For example, Text with Ascii false, MaxLength "256", not
            /// nullable and Default "O'Brien" gives "nvarchar(256) NOT NULL DEFAULT('O''Brien')".
            /// </summary>
            public string GetSqlServerDbType()
            {
                var result = string.Empty;
                switch (Type)
                {
                    case "Text":
                        result = $"{(Ascii ? "" : "n")}varchar({MaxLength})";
                        break;
                    case "Number/Date":
                        result = "float";
                        break;
                    case "Integer":
                        result = "int";
                        break;
                    case "BigInteger":
                        result = "bigint";
                        break;
                    case "Boolean":
                        result = "bit";
                        break;
                }
                var defValue = "";
                // ShowDefault is !Nullable, so nullable columns never get a default. Only Text
                // defaults are quoted, with inner quotes doubled. A null Default adds nothing
                // between the parentheses, giving DEFAULT('') for Text.
                if (HasDefault && ShowDefault)
                {
                    var quote = Type == "Text" ? "'" : "";
                    defValue = $" DEFAULT({quote}" + (quote == "'" ? Default?.Replace("'", "''") : Default) + $"{quote})";
                }
                return result + (Identity ? " IDENTITY(1,1)" : "") + (Nullable ? " NULL" : " NOT NULL") + defValue;
            }

            /// <summary>
            /// Same shape as the SQL Server builder. Text always maps to citext, so MaxLength and
            /// Ascii are ignored here. For example, Integer with Identity and not nullable gives
            /// "SERIAL NOT NULL".
            /// </summary>
            public string GetPostgreSQLColumnType()
            {
                var result = string.Empty;
                switch (Type)
                {
                    case "Text":
                        result = $"citext";
                        break;
                    case "Number/Date":
                        result = "DOUBLE PRECISION";
                        break;
                    case "Integer":
                        result = "Integer";
                        break;
                    case "BigInteger":
                        result = "bigint";
                        break;
                    case "Boolean":
                        result = "Boolean";
                        break;
                }
                var defValue = "";
                if (HasDefault && ShowDefault)
                {
                    var quote = Type == "Text" ? "'" : "";
                    defValue = $" DEFAULT({quote}" + (quote == "'" ? Default?.Replace("'", "''") : Default) + $"{quote})";
                }
                // An identity column takes SERIAL or BIGSERIAL in place of the base type.
                return (Identity ? (Type == "BigInteger" ? "BIGSERIAL" : "SERIAL") : result) + (Nullable ? " NULL" : " NOT NULL") + defValue;
            }

            bool _Ascii;
            public bool Ascii { get { return _Ascii; } set { _Ascii = value; RaisePropertyChanged("Ascii"); } }

            /// <summary>
            /// Kept as a string so it can hold "MAX" as well as a number. It is placed into
            /// varchar(...) as is.
            /// </summary>
            string _MaxLength;
            public string MaxLength { get { return _MaxLength; } set { _MaxLength = value; RaisePropertyChanged("MaxLength"); } }
            public bool ShowText { get { return Type == "Text"; } }

            bool _Nullable;
            public bool Nullable { get { return _Nullable; } set { _Nullable = value; RaisePropertyChanged("Nullable"); RaisePropertyChanged("ShowDefault"); } }
            bool _HasDefault;
            public bool HasDefault { get { return _HasDefault; } set { _HasDefault = value; RaisePropertyChanged("HasDefault"); } }

            string _Default;
            public string Default { get { return _Default; } set { _Default = value; RaisePropertyChanged("Default"); } }

            public bool ShowDefault { get { return !Nullable; } }

            bool _Identity;
            public bool Identity { get { return _Identity; } set { _Identity = value; RaisePropertyChanged("Identity"); } }

            /// <summary>
            /// Only controls whether the identity editor is shown. The Identity flag is not cleared
            /// when Type changes, and both builders read Identity directly.
            /// </summary>
            public bool ShowIdentity { get { return Type == "Integer" || Type == "BigInteger"; } }

            /// <summary>
            /// New columns start as "Not a key". The three KeyTypes strings are compared literally
            /// in Validate and both builders.
            /// </summary>
            string _KeyType = "Not a key";
            public string KeyType { get { return _KeyType; } set { _KeyType = value; RaisePropertyChanged("KeyType"); } }

            List<string> _KeyTypes = new List<string> { "Primary", "Unique", "Not a key" };
            public List<string> KeyTypes { get { return _KeyTypes; } }
        }

        /// <summary>
        /// Matches any single character outside ASCII letters and digits. Spaces, punctuation and
        /// non-ASCII letters all become underscores.
        /// </summary>
        static Regex cleanNameRegex = new Regex(@"[^a-zA-Z0-9]");

        /// <summary>
        /// Turns a header into a column name. It lowercases for PostgreSQL, trims, turns each
        /// non-matching character into an underscore, drops empty pieces and rejoins them with
        /// single underscores. For example, " Unit Price (€) " becomes "Unit_Price", or
        /// "unit_price" for PostgreSQL. A header made only of symbols gives "". Name must not be
        /// null.
        /// </summary>
        public static string CleanColumnName(string name, DatabaseType dbType)
        {
            if(dbType==DatabaseType.Postgres)
            {
                name = name.ToLower();
            }
            var arr = cleanNameRegex.Replace(name.Trim(), "_").Split(new[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length == 0) { return ""; }
            if (arr.Length == 1) { return arr[0]; }
            else { return string.Join("_", arr); }
        }

        /// <summary>
        /// The grid rows. They are replaced by each inference and read by Validate and the
        /// builders.
        /// </summary>
        public ObservableCollection<DbColumn> Columns { get; } = new ObservableCollection<DbColumn>();

        public DelegateCommand InferColumnsCommand { get; private set; }

        RefEditValue _TableRange;
        public RefEditValue TableRange { get { return _TableRange; } set { _TableRange = value; RaisePropertyChanged("TableRange"); } }

        /// <summary>
        /// Uses the first row of TableRange as headers and the rows below as data. Each column is
        /// profiled with worksheet functions to pick a type, a nullability and a text length. A
        /// scratch workbook holds the array formula that measures text length. The source workbook
        /// is activated again after Workbooks.Add, and the scratch workbook is closed without
        /// saving at the end.
        /// </summary>
        void OnInferColumnsCommand(DelegateCommand command)
        {
            Range range = TableRange.EvaluatedValue as Range;
            // A reference that is not a range leaves the current columns unchanged.
            if (range == null) { return; }
            Columns.Clear();
            int colIndex = 0;
            var rowCount = range.Rows.Count;
            var f = range.Application.WorksheetFunction;
            var parent = (range.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook);
            var scratchBook = range.Application.Workbooks.Add();
            parent.Activate();
            var cell = (scratchBook.Worksheets[1] as Worksheet).Cells[1, 1] as Range;
            var errColumns = new List<string>();
            // Resize[1] limits the loop to the header row. colIndex tracks the current header's
            // offset from the first column.
            foreach (Range cel in range.Resize[1])
            {
                var col = new DbColumn { Name = CleanColumnName(CellValueFormatter.CellValueToStr(cel.Value2), AppDbType) };
                // Selects the data cells under the current header. For A1:C10 with colIndex 2,
                // Resize gives A1:A9 and Offset[1,2] gives C2:C10. A one-row range has no data, so
                // the column keeps its defaults: no type and not created.
                var columns = rowCount > 1 ? range.Resize[rowCount - 1, 1].Offset[1, colIndex] : null;
                if (columns != null)
                {
                    // nwords holds the numeric cells, nwordsBoolean the TRUE and FALSE cells,
                    // errorValues the #N/A cells, empty the cells CountA sees as empty, and blank
                    // the cells CountBlank counts beyond those. numeric is what remains. For 9
                    // cells with 5 numbers, 1 TRUE, 2 empty and 1 "abc": 5, 1, 0, 7 and 2 give
                    // blank 0 and numeric 1.
                    var nwords = (int)(double)f.Count(columns);
                    var nwordsBoolean = (int)(double)f.CountIf(columns, true) + (int)(double)f.CountIf(columns, false);
                    var errorValues = (int)(double)f.CountIf(columns, "#N/A");
                    var ntext = (int)(double)f.CountA(columns);
                    var empty = columns.Rows.Count - ntext;
                    var blank = (int)(double)f.CountBlank(columns) - empty;
                    var numeric = columns.Rows.Count - nwords - nwordsBoolean - errorValues - empty - blank;
                    
                    // A column with no usable values is left unchecked and tinted red at 30%
                    // opacity. Any other column is checked with a fully transparent brush.
                    if(empty + blank + errorValues == rowCount - 1)
                    {
                        col.Create = false;
                        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);
                        brush.Opacity = 0.3;                        
                        col.BackgroundBrush = brush;
                    }
                    else
                    {
                        col.Create = true;
                        var brush = new System.Windows.Media.SolidColorBrush();
                        brush.Opacity = 0;
                        col.BackgroundBrush = brush;
                    }                    
                    // Numbers only gives Number/Date, and booleans only gives Boolean. Everything
                    // else becomes Text. In the 9-cell example, numbers mixed with TRUE and "abc"
                    // fall through to Text.
                    if (nwords != 0 && nwordsBoolean == 0 && numeric == 0)
                    {
                        col.Type = "Number/Date";
                    }
                    else if (nwordsBoolean != 0 && nwords == 0 && numeric == 0)
                    {
                        col.Type = "Boolean";
                    }
                    else
                    {
                        // Plain text is not an error. Text mixed with numbers or booleans puts the
                        // column on the mixed-type error list.
                        if (nwordsBoolean > 0 || nwords > 0)
                        {
                            errColumns.Add(col.Name);
                        }
                        col.Type = "Text";
                        // Places an array formula in A1 of the scratch sheet. It takes the longest
                        // LEN in the column, and IFERROR turns error cells into "", which MAX
                        // ignores. The result is then bucketed by setFieldSize, and -1 is shown as
                        // "MAX".
                        cell.FormulaArray = "=MAX(IFERROR(LEN(" + CalculationHelper.FullAddress(columns, true, true, true) + "),\"\"))";
                        var maxLength = setFieldSize((int)(double)cell.Value2).ToString(System.Globalization.CultureInfo.InvariantCulture);
                        col.MaxLength = maxLength == "-1" ? "MAX" : maxLength;
                    }
                    // Missing values make a Text column keep NOT NULL and take a default. Other
                    // types become nullable instead. Since Default is not set here, the SQL Server
                    // script gets DEFAULT('') for such Text columns.
                    if(empty + blank + errorValues > 0)
                    {
                        if(col.Type == "Text")
                        {
                            col.HasDefault = true;
                        }
                        else
                        {
                            col.Nullable = true;
                        }
                    }
                }
                Columns.Add(col);
                colIndex++;
            }

            // ErrorMsg is only written when a column holds mixed data. Otherwise any earlier
            // message stays as it was.
            if (errColumns.Count() > 0)
            {
                ErrorMsg = "ERROR: Column(s) " + string.Join(", ", errColumns) + " contains data of multiple types.";
            }
            scratchBook.Close(false);
        }

        /// <summary>
        /// Rounds the longest text length up to a fixed size: 1 to 1, 2–3 to 3, 4–6 to 15, 7–15 to
        /// 50, 16–50 to 256 and 51–2000 to 4000. Any other value, such as 0, a negative number or
        /// more than 2000, gives -1. For example, 12 gives 50.
        /// </summary>
        int setFieldSize(int maxLength)
        {
            int newColumnLen = -1;
            if (maxLength == 1)
            {
                newColumnLen = 1;
            }
            else if (maxLength >= 2 && maxLength <= 3)
            {
                newColumnLen = 3;
            }
            else if (maxLength >= 4 && maxLength <= 6)
            {
                newColumnLen = 15;
            }
            else if (maxLength >= 7 && maxLength <= 15)
            {
                newColumnLen = 50;
            }
            else if (maxLength >= 16 && maxLength <= 50)
            {
                newColumnLen = 256;
            }
            else if (maxLength >= 51 && maxLength <= 2000)
            {
                newColumnLen = 4000;
            }
            return newColumnLen;
        }

        string _TableName = string.Empty;
        public string TableName { get { return _TableName; } set { _TableName = value; RaisePropertyChanged("TableName"); } }

        string _SchemaName = string.Empty;
        public string SchemaName { get { return _SchemaName; } set { _SchemaName = value; RaisePropertyChanged("SchemaName"); } }

        public List<string> SchemaNames { get; private set; }

        public DelegateCommand CreateTableCommand { get; private set; }

        /// <summary>
        /// Validates with the primary-key check and then writes the CREATE TABLE script for
        /// AppDbType into SQL. It does not run the script; tab 1 is selected so it can be run with
        /// ExecuteNonQuery. For any other AppDbType, SQL is left as it was but the tab still
        /// switches.
        /// </summary>
        void OnCreateTableCommand(DelegateCommand command)
        {
            Message = string.Empty;
            SuccessMsg = string.Empty;
            var message = Validate(true);
            if (message != "")
            {
                ErrorMsg = "ERROR: " + message;
                return;
            }
            else
            {
                ErrorMsg = string.Empty;
            }
            try
            {
                if (AppDbType == DatabaseType.SqlServer)
                {
                    SQL = CreateTableSQL();
                }
                else if (AppDbType == DatabaseType.Postgres)
                {
                    SQL = CreateTablePostgreSQL();
                }
                SelTabIndex = 1;
            }
            catch (Exception ex)
            {
                ErrorMsg = "SQL ERROR: " + ex.Message;
            }
        }

        public DelegateCommand CreateFileEntriesTableCommand { get; private set; }

        /// <summary>
        /// Writes a script for a table with a fixed layout: Id as the key, Name, Compression,
        /// Created and Content. Validation skips the key check because Id is always the primary
        /// key. Like OnCreateTableCommand, it only fills SQL and does not run it.
        /// </summary>
        void OnCreateFileEntriesTableCommand(DelegateCommand command)
        {
            Message = string.Empty;
            SuccessMsg = string.Empty;
            string message = string.Empty;
            message = Validate(false);
            if (message != "")
            {
                ErrorMsg = "ERROR: " + message;
                return;
            }
            else
            {
                ErrorMsg = string.Empty;
            }
            try
            {
                var schemaEsc = DataFunctions.EscapeIdentifier(SchemaName);
                var tableEsc = DataFunctions.EscapeIdentifier(TableName);
                var fullTableName = schemaEsc + "." + tableEsc;
                var pkName = DataFunctions.EscapeIdentifier("PK_" + SchemaName + "_" + TableName);

                var id = DataFunctions.EscapeIdentifier("Id");
                var name = DataFunctions.EscapeIdentifier("Name");
                var compression = DataFunctions.EscapeIdentifier("Compression");
                var created = DataFunctions.EscapeIdentifier("Created");
                var content = DataFunctions.EscapeIdentifier("Content");
                if (AppDbType == DatabaseType.SqlServer)
                {
                    // The column names are written in double quotes. The batch turns
                    // QUOTED_IDENTIFIER on, so these are read as identifiers.
                    var columns = $"\"Id\" nvarchar(256) NOT NULL, \"Compression\" nvarchar(15) NOT NULL, \"Name\" nvarchar(256) NOT NULL, \"Created\" float NOT NULL, \"Content\" varbinary(MAX) NULL";
                    var createTableSql =
    $@"CREATE TABLE {fullTableName}
(
    {columns},
    CONSTRAINT {pkName} PRIMARY KEY CLUSTERED ({id})
)";
                    // The CREATE TABLE runs through EXEC. Each single quote is doubled so the
                    // statement stays valid inside the string literal.
                    SQL = $@"
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON
BEGIN
EXEC('{createTableSql.Replace("'", "''")}')
END
";
                }
                else if (AppDbType == DatabaseType.Postgres)
                {
                    // The DO block only creates anything when to_regclass finds no such table, so
                    // running it again does nothing. Content holds a large-object oid. The two
                    // trigger functions call lo_unlink on the old oid after a row is deleted, or
                    // after an update that clears or changes it. An unlink failure during an
                    // update only raises a notice. The final COMMENT stores a JSON tag on the
                    // table; doubled braces and quotes in the C# string give single ones.
                    SQL = $@"

do $$
begin

if to_regclass('{fullTableName}') is null then

create table {fullTableName}
(
{id} citext not null,
{name} citext not null,
{compression} citext not null,
{created} double precision not null,
{content} oid null,
constraint {pkName} primary key ({id})
);

create or replace function {schemaEsc}.""DeleteBlobForContent_{TableName}""()
returns trigger
language plpgsql
security definer
as $body$
begin
    perform lo_unlink(old.{content});
    return null;
end
$body$;

create trigger TR_{SchemaName}_{TableName}_AfterDelete
after delete
on {fullTableName}
for each row
execute procedure {schemaEsc}.""DeleteBlobForContent_{TableName}""();

create or replace function {schemaEsc}.""DeleteBlobForContentAfterUpdate_{TableName}""()
returns trigger
language plpgsql
security definer
as $body$
begin
    if old.{content} is not null and (new.{content} is null or new.{content} <> old.{content}) and old.{content} <> 0 then
        begin
            perform lo_unlink(old.{content});
        exception
            when others then
                raise notice 'Failed to delete large object with OID %: %', old.{content}, SQLERRM;
        end;
    end if;
    return null;
end;
$body$;

create trigger TR_{SchemaName}_{TableName}_AfterUpdate
after update
on {fullTableName}
for each row
execute procedure {schemaEsc}.""DeleteBlobForContentAfterUpdate_{TableName}""();

COMMENT ON TABLE {fullTableName} IS '{{ ""PrilaNex"": {{ ""TableType"": ""FileTable"" }}}}';

end if;

end $$
";
                }
                SelTabIndex = 1;
            }
            catch (Exception ex)
            {
                ErrorMsg = "SQL ERROR: " + ex.Message;
            }
        }
        /// <summary>
        /// Returns the first failing rule as a message, or "" when all pass. The rules are checked
        /// in order: a created primary key column when asked for, a chosen schema, a non-empty
        /// table name, then letters, digits and underscores only. For example, "Sales-Q1" fails the
        /// last rule.
        /// </summary>
        protected string Validate(bool checkPrimaryKey = true)
        {
            if (checkPrimaryKey)
            {
                var hasKey = false;
                foreach (var prop in Columns)
                {
                    if (prop.Create && prop.KeyType == "Primary")
                    {
                        hasKey = true;
                        break;
                    }
                }
                if (!hasKey)
                {
                    return "No Key set";
                }
            }

            if (string.IsNullOrEmpty(SchemaName))
            {
                return "A schema must be chosen";
            }

            if (TableName == string.Empty)
            {
                return "Table Name is blank";
            }

            if (!Regex.IsMatch(TableName, "^[a-zA-Z0-9_]+$"))
            {
                return "Table Name must not contain any special characters";
            }

            return "";
        }

        /// <summary>
        /// Builds the SQL Server script from the created columns. Schema, table and constraint
        /// names are escaped. The statement is wrapped in EXEC with the same quote doubling used
        /// for the file-entries table.
        /// </summary>
        private string CreateTableSQL()
        {
            var fullTableName = DataFunctions.EscapeIdentifier(SchemaName) + "." + DataFunctions.EscapeIdentifier(TableName);
            var pkName = DataFunctions.EscapeIdentifier("PK_" + SchemaName + "_" + TableName);

            // Columns that are not created are left out of both keys. Validate requires at least
            // one created primary key column.
            var primaryKeyElements = string.Join(",", Columns.Where(c => c.Create && c.KeyType == "Primary").Select(c => c.EscapedName));
            var uniqueKeyElements = string.Join(",", Columns.Where(c => c.Create && c.KeyType == "Unique").Select(c => c.EscapedName));

            // Each created column becomes its escaped name and its type, one per line. Unchecked
            // columns are left out of the table.
            var columns = string.Join(",\r\n", Columns.Where(c => c.Create).Select(c => c.EscapedName + " " + c.GetSqlServerDbType()));
            var uniqueKeyName = DataFunctions.EscapeIdentifier("UK_" + SchemaName + "_" + TableName);
            // All Unique columns share one composite constraint. With none, the clause is empty
            // and the closing parenthesis follows the primary key.
            var uniqueConstraintClause = uniqueKeyElements.Length == 0 ? "" :
                ",\r\nCONSTRAINT " + uniqueKeyName + " UNIQUE NONCLUSTERED ( " + uniqueKeyElements + " )";
            var createTableSql =
$@"CREATE TABLE {fullTableName}
(
    {columns},
    CONSTRAINT {pkName} PRIMARY KEY CLUSTERED ({primaryKeyElements}){uniqueConstraintClause}
)";
            return $@"
SET ANSI_NULLS ON
SET QUOTED_IDENTIFIER ON

BEGIN
EXEC('{createTableSql.Replace("'", "''")}')
END
";
        }

        /// <summary>
        /// Same steps as the SQL Server builder, but with no EXEC wrapper and no CLUSTERED or
        /// NONCLUSTERED. The unique constraint is named with UQ_ here, where SQL Server uses UK_.
        /// </summary>
        private string CreateTablePostgreSQL()
        {
            var fullTableName = DataFunctions.EscapeIdentifier(SchemaName) + "." + DataFunctions.EscapeIdentifier(TableName);
            var pkName = DataFunctions.EscapeIdentifier("PK_" + SchemaName + "_" + TableName);

            var primaryKeyElements = string.Join(",", Columns.Where(c => c.Create && c.KeyType == "Primary").Select(c => c.EscapedName));
            var uniqueKeyElements = string.Join(",", Columns.Where(c => c.Create && c.KeyType == "Unique").Select(c => c.EscapedName));

            var columns = string.Join(",\r\n", Columns.Where(c => c.Create).Select(c => c.EscapedName + " " + c.GetPostgreSQLColumnType()));
            var uniqueKeyName = DataFunctions.EscapeIdentifier("UQ_" + SchemaName + "_" + TableName);
            var uniqueConstraintClause = uniqueKeyElements.Length == 0 ? "" :
               ",\r\nCONSTRAINT " + uniqueKeyName + " UNIQUE ( " + uniqueKeyElements + " )";

            return
$@"CREATE TABLE {fullTableName}
(
    {columns},
    CONSTRAINT {pkName} PRIMARY KEY ({primaryKeyElements}){uniqueConstraintClause}
)";

        }

        /// <summary>
        /// Flips Create on each selected row. The foreach casts every item to DbColumn, so any
        /// other item type throws InvalidCastException.
        /// </summary>
        internal void ToggleColumnCheck(IList selectedItems)
        {
            foreach (DbColumn col in selectedItems)
            {
                col.Create = !col.Create;
            }
        }

        public virtual void Temp() { }
    }
}
