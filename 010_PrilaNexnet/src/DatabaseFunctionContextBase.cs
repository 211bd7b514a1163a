/*
 * Keeps track of which database connection a spreadsheet function uses, opens a dialog to edit or
 * create that connection, and reads column metadata for a table over it. A selection is either a
 * named config from DbConfigNames or a local connection string held in fields, and each change
 * runs UpdateDatabaseType so the provider, connection string and database type stay current.
 * GetColumnsInfo parses a quoted table name and asks CreateColumnsInfoQuery for a query written
 * for that database type. For database types with no such query, it falls back to reading only the
 * column names of an empty result set. DbConfigNames must be set before LoadConfigName or the
 * DbConfigName setter runs, because both add to it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using PrilaNex.AppModel;

using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// Base for function contexts that pick a database connection and inspect table columns;
    /// subclasses react to a changed connection by overriding AfterDbConfigNameChanged.
    /// </summary>
    abstract class DatabaseFunctionContextBase : FunctionContextBase
    {
        public DatabaseFunctionContextBase(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext, object additionalParameter = null)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
            // The command edits the current connection; creating a new one is started instead by
            // choosing the NewConnection entry through DbConfigName.
            ConfigureConnectionCommand = new DelegateCommand(OnConfigureConnectionCommandExecuted);
        }

        /// <summary>
        /// Provider name and connection string of a local connection; they are used only while
        /// _DbConfigName equals LocalConnection.
        /// </summary>
        protected string _LocalCodeName;
        protected string _LocalConnectionString;
        public List<string> DbConfigNames { get; set; }

        /// <summary>
        /// A named config is used until LoadConfigName or the setter replaces it.
        /// </summary>
        protected string _DbConfigName = "Application";
        /// <summary>
        /// The two sentinels are shown as entries in DbConfigNames, so they must not clash with
        /// real config names.
        /// </summary>
        protected const string LocalConnection = "<Local Connection>";
        protected const string NewConnection = "<New>";
        /// <summary>
        /// Selection in effect before NewConnection was chosen, so that cancelling the
        /// new-connection dialog can restore it.
        /// </summary>
        private string oldDbConfigName;
        /// <summary>
        /// These three are refreshed together by UpdateDatabaseType and read by OpenConfig and the
        /// column queries.
        /// </summary>
        protected DatabaseType databaseType;
        protected string invariant;
        protected string actualConnString;
        /// <summary>
        /// An empty connStr means connTypeValue names a config; otherwise the pair becomes the
        /// local connection and its sentinel is added to the list.
        /// </summary>
        protected void LoadConfigName(string connTypeValue, string connStr)
        {
            if (string.IsNullOrEmpty(connStr))
            {
                _DbConfigName = connTypeValue;
            }
            else
            {
                _LocalCodeName = connTypeValue;
                _LocalConnectionString = connStr;
                _DbConfigName = LocalConnection;
                DbConfigNames.Add(_DbConfigName);
            }

            UpdateDatabaseType();
        }

        /// <summary>
        /// Setting this to NewConnection opens the dialog for a new connection, and every other
        /// value refreshes the database type at once.
        /// </summary>
        public string DbConfigName
        {
            get { return _DbConfigName; }
            set
            {
                // The old name is saved before the field is overwritten, because the cancel path
                // in OpenConfig needs it.
                if(value == NewConnection)
                {
                    oldDbConfigName = _DbConfigName;
                }
                _DbConfigName = value;

                RaisePropertyChanged("DbConfigName");
                if (value == NewConnection)
                {
                    OpenConfig(true);
                }
                else
                {
                    UpdateDatabaseType();
                    // AfterDbConfigNameChanged is queued on the dispatcher at Input priority
                    // instead of being run inside the setter.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => AfterDbConfigNameChanged()), DispatcherPriority.Input);
                }
            }
        }

        protected virtual void AfterDbConfigNameChanged()
        {
        }

        protected void UpdateDatabaseType()
        {
            invariant = WritableName;
            actualConnString = WritableConnStr;
            // The provider and connection string go in by ref, so the provider may rewrite both;
            // the database type comes out from the same call.
            DataFunctions.ConnectionProvider.GetConnectionType(ref invariant, ref actualConnString, out databaseType);
            // Keeps NewConnection as the last entry, adding it only when it is not there already.
            if(DbConfigNames.LastOrDefault() != NewConnection)
            {
                DbConfigNames.Add(NewConnection);
            }
        }

        /// <summary>
        /// The name passed to the data layer: the stored local name for a local connection, or the
        /// config name otherwise.
        /// </summary>
        protected string WritableName
        {
            get
            {
                if (_DbConfigName == LocalConnection) return _LocalCodeName;
                return _DbConfigName;
            }
        }

        /// <summary>
        /// Never returns null; a named config yields "" so that the name alone picks the
        /// connection.
        /// </summary>
        protected string WritableConnStr
        {
            get
            {
                if (_DbConfigName == LocalConnection)
                {
                    return _LocalConnectionString ?? "";
                }
                return "";
            }
        }

        public DelegateCommand ConfigureConnectionCommand { get; }

        /// <summary>
        /// Edits the current selection; with forNew false, the dialog is filled with the current
        /// provider and connection string.
        /// </summary>
        void OnConfigureConnectionCommandExecuted(DelegateCommand command)
        {
            OpenConfig(false);
        }

        /// <summary>
        /// The window is built inside a factory passed to OpenFunctionWindow, and the Closed
        /// handler either saves the result or undoes a NewConnection selection.
        /// </summary>
        private void OpenConfig(bool forNew)
        {
            PrilaNexWindow.CurrentDialog.OpenFunctionWindow(() =>
            {
                // A local connection has no config name to show, so like a new connection it
                // starts with an empty name, yet it keeps its provider and string below.
                var dbConfigName = (DbConfigName == LocalConnection || forNew) ? "" : DbConfigName;
                // The saved provider and connection string are read back later from this same
                // single-element array that the editor receives.
                var config = new[] { new DbConnectionConfig(forNew ? "" : invariant, forNew ? "" : actualConnString) };
                DatabaseConnection editor = new DatabaseConnection(dbConfigName, config);
                EditConfigEntryWindow window = new EditConfigEntryWindow(editor) { Title = (forNew ? "New Database Connection" : "Edit Database Connection: " + dbConfigName) };
                window.Closed += (s, e) =>
                {
                    if (window.DialogResult == true)
                    {
                        // The connection is saved under the name typed in the editor, which may
                        // differ from the original one.
                        CalculationHelper.SaveDbConnection(editor.GetEntryName(), config[0].ProviderName, config[0].ConnectionString);

                        // The list is reloaded and the saved name chosen in a later Input-priority
                        // dispatcher step; setting DbConfigName runs the setter, so the database
                        // type is refreshed and NewConnection is added again.
                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                        {
                            DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();
                            DbConfigName = editor.GetEntryName();
                            RaisePropertyChanged("DbConfigNames");

                        }), DispatcherPriority.Input);
                    }
                    else    // undo...
                    {
                        // Only a cancelled NewConnection selection is undone; cancelling an edit
                        // leaves the selection unchanged.
                        if(DbConfigName == NewConnection)
                        {
                            // The field is written directly so that the setter does not open the
                            // dialog again.
                            _DbConfigName = oldDbConfigName;
                            oldDbConfigName = null;
                            RaisePropertyChanged("DbConfigName");
                        }
                    }
                };

                return window;
            });
        }

        /// <summary>
        /// Builds a query that returns one row per column for the current database type, or null
        /// for any type not handled below; every name is embedded as a string literal with its
        /// single quotes doubled.
        /// </summary>
        private string CreateColumnsInfoQuery(string schemaName, string tableName)
        {
            if (databaseType == DatabaseType.MySql)
            {
                if (!string.IsNullOrEmpty(schemaName))
                {
                    // MySQL compares plain names against information_schema, so each name becomes
                    // a single-quoted literal with inner quotes doubled. An empty schema name
                    // stands for the connection's current database.
                    schemaName = "'" + schemaName.Replace("'", "''") + "'";
                }
                else
                {
                    schemaName = "DATABASE()";
                }
                if (!string.IsNullOrEmpty(tableName))
                {
                    tableName = "'" + tableName.Replace("'", "''") + "'";
                }
                return @"SELECT column_name, column_type, case when is_nullable = 'NO' then 'false' else 'true' end as 'NULLABLE', column_default, case when column_key = 'PRI' then 'Primary' else column_key end as 'KEY'
  FROM information_schema.columns
  WHERE(table_schema = " + schemaName + @" and table_name = " + tableName + @"); ";
            }

            // The identifiers are quoted first and then have their single quotes doubled, so the
            // quoted form can sit inside an SQL string literal for SQL Server's object_id and
            // PostgreSQL's regclass.
            string escapedTableName = (string.IsNullOrEmpty(schemaName) ? StringUtils.AsQuoted(tableName) : (StringUtils.AsQuoted(schemaName) + "." + StringUtils.AsQuoted(tableName))).Replace("'", "''"); // escape quote
            
            if (databaseType == DatabaseType.MsSql)
            {
                // object_id resolves the escaped name to the real table, schema and id, so the
                // column and constraint lookups below match exact names. Types get their size, so
                // that nvarchar with length -1 shows as nvarchar(max) and decimal with precision
                // 10 and scale 2 shows as decimal(10,2). VALUE_SOURCE checks identity, computed,
                // rowversion and default in that order.
                return @"declare @escapedTableName nvarchar(max)
declare @tableName nvarchar(max)
declare @schemaName nvarchar(max)
declare @tableId int
select @escapedTableName = '" + escapedTableName + @"'
select @tableName = OBJECT_NAME(object_id(@escapedTableName))
select @schemaName = OBJECT_SCHEMA_NAME(object_id(@escapedTableName))
select @tableId = object_id(@escapedTableName)

SELECT col.COLUMN_NAME
, col.DATA_TYPE + CASE
        WHEN DATA_TYPE LIKE '%text' OR DATA_TYPE LIKE 'image' OR DATA_TYPE LIKE 'sql_variant' OR DATA_TYPE LIKE 'xml'
            THEN ''
        WHEN DATA_TYPE = 'float'
            THEN '(' + CONVERT(varchar(10), ISNULL(numeric_precision, 18)) + ')'
        WHEN DATA_TYPE = 'numeric' OR DATA_TYPE = 'decimal'
            THEN '(' + CONVERT(varchar(10), ISNULL(numeric_precision, 18)) + ',' + CONVERT(varchar(10), ISNULL(numeric_scale, 0)) + ')'
        WHEN(DATA_TYPE LIKE '%char' OR DATA_TYPE LIKE '%binary') and CHARACTER_MAXIMUM_LENGTH = -1
            THEN '(max)'
        WHEN character_maximum_length is not null
            THEN '(' + convert(varchar(10), character_maximum_length) + ')'
        ELSE '' 
	END as DATA_TYPE
, CASE WHEN col.IS_NULLABLE = 'YES' THEN 'TRUE' ELSE 'FALSE' END as IS_NULLABLE
, CASE WHEN columnproperty(@tableId, col.COLUMN_NAME,'IsIdentity') = 1 THEN 'IDENTITY'
		WHEN columnproperty(@tableId, col.COLUMN_NAME,'IsComputed') = 1 THEN 'COMPUTED'
		WHEN col.DATA_TYPE = 'rowversion' OR col.DATA_TYPE = 'timestamp' THEN 'ROWVERSION'

        WHEN col.COLUMN_DEFAULT<> 'NULL' THEN 'DEFAULT'

        ELSE ''
END AS VALUE_SOURCE
, CASE WHEN COLNAME = col.COLUMN_NAME

        THEN CASE WHEN CONTYPE = 'Primary Key' THEN 'PRIMARY' ELSE CONTYPE END
    ELSE '' END as CONSTRAINT_TYPE

FROM INFORMATION_SCHEMA.COLUMNS col LEFT OUTER JOIN (SELECT COLUMN_NAME AS COLNAME, CONSTRAINT_TYPE AS CONTYPE
                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc

                                        JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE ccu ON tc.CONSTRAINT_NAME = ccu.Constraint_name

                                        where (CONSTRAINT_TYPE = 'Primary Key' OR CONSTRAINT_TYPE = 'Unique') AND
                                        tc.[TABLE_NAME] = @tableName and tc.TABLE_SCHEMA = @schemaName
                                        ) CONSTRAINT_TBL
                                        ON col.COLUMN_NAME = CONSTRAINT_TBL.COLNAME
WHERE col.[TABLE_NAME] = @tableName and TABLE_SCHEMA = @schemaName";
            }
            else
            {
                // The remaining types compare names as plain literals in catalog tables, so both
                // names are quoted here.
                if (!string.IsNullOrEmpty(schemaName))
                {
                    schemaName = "'" + schemaName.Replace("'", "''") + "'";
                }
                if (!string.IsNullOrEmpty(tableName))
                {
                    tableName = "'" + tableName.Replace("'", "''") + "'";
                }
                if (databaseType == DatabaseType.Oracle)
                {
                    string qualifier = "";

                    // The owner filter applies only when both names are given; without it, tables
                    // of the same name in every schema visible to the connection match.
                    if (!string.IsNullOrEmpty(schemaName) && !string.IsNullOrEmpty(tableName))
                    {
                        qualifier = "t.owner = " + schemaName + " AND";
                    }

                    // Types that carry a size get it appended, so VARCHAR2 with data_length 20
                    // gives VARCHAR2(20); a column counts as PRIMARY when it belongs to a 'P'
                    // constraint.
                    return @"select t.column_name,
case when t.data_type='VARCHAR2' OR t.data_type='BLOB' OR t.data_type='CLOB' OR t.data_type='NCHAR' OR t.data_type='NCHAR2' then t.data_type||'('||t.data_length||')'
else t.data_type end as data_type,
case when t.nullable = 'Y' then 'true' else 'false' end as is_nullable,
case when t.data_default is null then null else 'DEFAULT' end as value_source,
case when n.constraint_name is null then null else 'PRIMARY' end as constraint_type
FROM all_tab_columns t 
left outer join all_cons_columns c on t.owner = c.owner and t.table_name = c.table_name and t.column_name = c.column_name
left outer join all_constraints n on c.owner = n.owner and c.constraint_name = n.constraint_name and n.constraint_type = 'P'
where " + qualifier + @" t.table_name = " + tableName;
                }
                else if (databaseType == DatabaseType.Postgre)
                {
                    // An empty schema name stands for the connection's current schema.
                    if (string.IsNullOrEmpty(schemaName))
                    {
                        schemaName = "current_schema()";
                    }
                    // Column facts come from information_schema, while type names come from
                    // pg_attribute through the regclass of the escaped name; a length is appended
                    // when one exists. Defaults that start with nextval( are sequence-fed columns
                    // and are not reported as DEFAULT.
                    return @"
with col as (SELECT COLUMN_NAME, character_maximum_length as len, is_nullable, is_identity, is_generated, COLUMN_DEFAULT
FROM information_schema.columns
WHERE table_schema = " + schemaName + @" AND table_name = " + tableName + @"),
CONSTRAINT_TBL as (SELECT ccu.COLUMN_NAME as colname, tc.constraint_type as coltype
                                        FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                                        JOIN INFORMATION_SCHEMA.CONSTRAINT_COLUMN_USAGE ccu ON tc.CONSTRAINT_NAME = ccu.Constraint_name

                                        where (CONSTRAINT_TYPE = 'PRIMARY KEY' OR CONSTRAINT_TYPE = 'UNIQUE') AND
                                        tc.TABLE_NAME = " + tableName + @" and tc.TABLE_SCHEMA = " + schemaName + @"
                                        ),
att as (SELECT attname AS COLUMN_NAME, atttypid::regtype  AS datatype
FROM   pg_attribute WHERE  attrelid = '" + escapedTableName + @"'::regclass 
AND    attnum > 0
AND    NOT attisdropped)
select col.COLUMN_NAME, case when col.len is null then att.datatype::text else concat(att.datatype, '(', col.len, ')') end as DATA_TYPE,
CASE WHEN col.is_nullable = 'YES' THEN 'TRUE' ELSE 'FALSE' END as IS_NULLABLE,
CASE WHEN col.is_identity = 'YES' THEN 'IDENTITY'
WHEN col.is_generated = 'YES' THEN 'COMPUTED'
--WHEN col.DATA_TYPE = 'rowversion' OR col.DATA_TYPE = 'timestamp' THEN 'ROWVERSION'

WHEN col.COLUMN_DEFAULT<> 'NULL' and col.COLUMN_DEFAULT not like 'nextval(%' THEN 'DEFAULT'
ELSE ''
END AS VALUE_SOURCE,
CASE WHEN CONSTRAINT_TBL.colname = col.COLUMN_NAME
THEN CASE WHEN CONSTRAINT_TBL.coltype = 'PRIMARY KEY' THEN 'PRIMARY' ELSE CONSTRAINT_TBL.coltype END
ELSE '' 
END as CONSTRAINT_TYPE
from col join att on col.COLUMN_NAME = att.COLUMN_NAME
left outer join CONSTRAINT_TBL on col.COLUMN_NAME = CONSTRAINT_TBL.colname;";
                }
                else if (databaseType == DatabaseType.Teradata)
                {
                    // Maps each type code in DBC.Columns to a type name with its length or
                    // precision; any code not listed gives an empty type, and only name and type
                    // columns are returned.
                    return @"
   select TRIM(ColumnName),
   CASE ColumnType
    WHEN 'BF' THEN 'BYTE('            || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    WHEN 'BV' THEN 'VARBYTE('         || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    WHEN 'CF' THEN 'CHAR('            || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    WHEN 'CV' THEN 'VARCHAR('         || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    WHEN 'D ' THEN 'DECIMAL('         || TRIM(DecimalTotalDigits) || ','
                                      || TRIM(DecimalFractionalDigits) || ')'
    WHEN 'DA' THEN 'DATE'
    WHEN 'F ' THEN 'FLOAT'
    WHEN 'I1' THEN 'BYTEINT'
    WHEN 'I2' THEN 'SMALLINT'
    WHEN 'I8' THEN 'BIGINT'
    WHEN 'I ' THEN 'INTEGER'
    WHEN 'BO' THEN 'BLOB('            || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    WHEN 'CO' THEN 'CLOB('            || TRIM(CAST(ColumnLength AS INTEGER)) || ')'
    ELSE ''
   END AS DATA_TYPE
    from DBC.Columns
    where DatabaseName = " + (string.IsNullOrEmpty(schemaName) ? "''" : schemaName) +" and TableName = " + tableName + @";";
                }
            }

            // A null result makes GetColumnsInfo fall back to reading the column names alone.
            return null;
        }

        /// <summary>
        /// Writes into values a table whose header row is followed by one row per column; it
        /// returns false on a malformed name, a failed query or no rows, with errorMsg holding any
        /// message from the query call.
        /// </summary>
        protected bool GetColumnsInfo(string qTableName, ExpressionValue parameterValues, ExpressionValue parameterNames, ExpressionValue values, out string errorMsg)
        {
            // The pattern becomes "schema"."table" with the schema part optional and a doubled
            // quote standing for a quote inside a name; for "dbo"."My""Tab", group 1 is dbo and
            // group 2 is My""Tab.
            var m = Regex.Match(qTableName, @"(?:'((?:[^']|'')+)'\.)?'((?:[^']|'')+)'".Replace('\'', '\"'));
            string schemaName;
            string tableName;

            if(!m.Success)
            {
                errorMsg = "Invalid table name";
                return false;
            }
            else
            {
                // An absent schema group yields an empty schema name, which the query builders
                // treat as the default or current schema.
                schemaName = m.Groups[1].Value.Replace("\"\"", "\"");
                tableName = m.Groups[2].Value.Replace("\"\"", "\"");
            }

            var query = CreateColumnsInfoQuery(schemaName, tableName);

            if (string.IsNullOrEmpty(query))
            {
                // Selecting with an always-false filter returns no data rows, yet it still reports
                // the column names; the table name is used as given, still quoted.
                query = @"select * from " + qTableName + @" where 1 = 0";

                using (var tmp = new ExpressionValue())
                {
                    var result = DataFunctions.QueryDatabaseActual(IntPtr.Zero, WritableName, WritableConnStr, "Query", query, parameterValues, parameterNames, IntPtr.Zero, IntPtr.Zero, true, tmp, out errorMsg, false, "");

                    // The first row of tmp is read as the column names, so an empty tmp counts as
                    // failure.
                    if (!result || tmp.Rows == 0)
                    {
                        return false;
                    }
                    else
                    {
                        // One header row plus one row per column, in two columns; a table with 3
                        // columns gives a 4 by 2 array whose DATA_TYPE cells are left empty.
                        values.ConvertToArray(tmp.Cols + 1, 2, false, false);
                        values.SetArrayCellValue(0, 0, "COLUMN_NAME");
                        values.SetArrayCellValue(0, 1, "DATA_TYPE");

                        for (int i = 0; i < tmp.Cols; i++)
                        {
                            values.SetArrayCellValue(i + 1, 0, tmp.GetArrayCellValue(0, i));
                            values.SetArrayCellValue(i + 1, 1, "");
                        }
                    }
                }

                return true;
            }
            else
            {
                // The catalog query writes straight into values, header row included.
                bool result = DataFunctions.QueryDatabaseActual(IntPtr.Zero, WritableName, WritableConnStr, "Query", query, parameterValues, parameterNames, IntPtr.Zero, IntPtr.Zero, true, values, out errorMsg, false, "");

                if (!result) return false;
                // A header-only result on Oracle may mean that the name is a synonym, so its
                // target is looked up and queried instead.
                if (values.Rows <= 1 && databaseType == DatabaseType.Oracle)
                {
                    query = "select TABLE_OWNER, TABLE_NAME from ALL_SYNONYMS where OWNER = '" + schemaName.Replace("'", "''") + "' and SYNONYM_NAME = '" + tableName.Replace("'", "''") + "'";
                    result = DataFunctions.QueryDatabaseActual(IntPtr.Zero, WritableName, WritableConnStr, "Query", query, parameterValues, parameterNames, IntPtr.Zero, IntPtr.Zero, true, values, out errorMsg, false, "");
                    if (!result) return false;
                    if (values.Rows <= 1 || values.Cols < 2 )
                    {
                        return false;
                    }

                    // Row 1 holds the first data row, giving the owner and name of the table that
                    // the synonym points to.
                    schemaName = values.GetArrayCellValue(1, 0) as string;
                    tableName = values.GetArrayCellValue(1, 1) as string;

                    // The query is rebuilt for the real owner and table and then overwrites values
                    // with the final column list.
                    query = CreateColumnsInfoQuery(schemaName, tableName);

                    return DataFunctions.QueryDatabaseActual(IntPtr.Zero, WritableName, WritableConnStr, "Query", query, parameterValues, parameterNames, IntPtr.Zero, IntPtr.Zero, true, values, out errorMsg, false, "");
                }

                return result;
            }
        }
    }

}
