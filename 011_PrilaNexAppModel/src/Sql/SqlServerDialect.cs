/*
 * Builds the T-SQL text a database layer needs for SQL Server: quoted names and literals, column
 * type names in both directions, guarded DDL for indexes and default constraints, insert, merge,
 * delete and update statements, and catalog queries that read back schemas, tables, columns,
 * indexes, triggers and default constraints. It is a stateless singleton reached through Instance,
 * and its methods only build strings without executing them. The larger builders reuse the smaller
 * ones: the index methods wrap their statements in If, Upsert reuses InsertActual for its
 * not-matched branch, and GetTableColumnInfo passes a row from ColumnInformationQuery through
 * DbType and ParseDefaultValue. The catalog queries splice schemaName and tableName in unquoted,
 * so callers pass SQL expressions such as a PlaceHolder name or a literal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

#nullable enable

namespace PrilaNex.AppModel.Sql
{
   public class SqlServerDialect: ISqlDialect
   {
      /// <summary>
      /// The constructor is private, so this is the only instance; GetQueryStore hands it on to the
      /// query store.
      /// </summary>
      public static readonly SqlServerDialect Instance = new SqlServerDialect();
      public const string DatabaseType = "SqlServer";

      private SqlServerDialect()
      {
      }

      public string Name => DatabaseType;

      public string DatabaseNameKey => "Initial Catalog";

      public string MasterDatabaseName => "master";

      public bool SupportsUtf8 => false;
      
      /// <summary>
      /// Variable and temporary tables ignore the schema and are not quoted: ("dbo", "Runs",
      /// Temporary) gives "#Runs", while Normal gives "[dbo].[Runs]". Any TableType value not
      /// listed falls through to the Normal form.
      /// </summary>
      public string TableName(string schema, string tableName, TableType type)
      {
         switch(type)
         {
            case TableType.Variable: return "@" + tableName;
            case TableType.Temporary: return "#" + tableName;
            case TableType.Normal: default: return $"{QuoteIdentifier(schema)}.{QuoteIdentifier(tableName)}";
         }
      }

      public string QuoteIdentifier(string identifier)
      {
         // Only the closing bracket needs escaping inside brackets, so "a]b" becomes "[a]]b]". A
         // null identifier throws when Replace is called.
         return $"[{identifier.Replace("]", "]]")}]";
      }

      public string LiteralValue(object? value)
      {
         // Null and DBNull both render as the SQL keyword null. Booleans render as 1 and 0,
         // matching TRUE and FALSE below.
         if(value == null || value == DBNull.Value)
            return "null";
         // An enum is written as its quoted name, the form statuses and run types are stored in.
         var code = value is Enum ? TypeCode.String : Type.GetTypeCode(value.GetType());
         switch(code)
         {
            case TypeCode.Boolean: return (((bool)value) ? "1" : "0");
            case TypeCode.SByte: 
            case TypeCode.Byte:
            case TypeCode.Int16: 
            case TypeCode.UInt16:
            case TypeCode.Int32: 
            case TypeCode.UInt32:
            case TypeCode.Int64: 
            case TypeCode.UInt64:
            // Integer and decimal values print in the invariant culture, so the decimal point
            // stays a dot.
            case TypeCode.Decimal: return Convert.ToString(value, CultureInfo.InvariantCulture);
            // G9 and G17 give enough digits for float and double to round-trip. For example, the
            // double 0.1 prints as 0.10000000000000001.
            case TypeCode.Single: return ((float)value).ToString("G9", CultureInfo.InvariantCulture);
            case TypeCode.Double: return ((double)value).ToString("G17", CultureInfo.InvariantCulture);
            case TypeCode.DateTime:
               var dto = (DateTime)value;
               // A value at exactly midnight is written as a quoted eight-digit year-month-day
               // string. Any other time uses the round-trip "O" format, with fractional seconds.
               if(dto.TimeOfDay == TimeSpan.Zero)
                  return $"'{value:yyyyMMdd}'";
               else
                  return $"'{((DateTime)value):O}'";
            default:
               // Everything not listed, such as enums, chars, Guids and strings, goes through
               // ToString and then QuoteValue.
               return this.QuoteValue(value.ToString());
         }
      }

      public string PlaceHolder(string name)
      {
         return $"@{name}";
      }

      public string TableExists(ITable _table)
      {
         // The table's string form is placed inside a string literal. Type 'U' limits the check to
         // user tables, so a view with the same name counts as absent.
         return $"object_id('{_table}', 'U') is not null";
      }

      public string TableDoesNotExist(ITable _table)
      {
         return $"object_id('{_table}', 'U') is null";
      }

      public string ColumnDoesNotExist(ITable _table, TableColumn column)
      {
         // col_length is null when either the column or the table is missing, so
         // ColumnDoesNotExist is also true for a missing table.
         return $"col_length('{_table}', '{column.Name}') is null";
      }

      public string ColumnExists(ITable _table, TableColumn column)
      {
         return $"col_length('{_table}', '{column.Name}') is not null";
      }

      public string RowDoesNotExists(ITable _table, string condition)
      {
         // condition is spliced in as raw SQL, and the table is written in its string form.
         return $"not exists (select 1 from {_table} where {condition})";
      }

      public string ColumnType<T>(int length = 0)
      {
         // A length of 0 or int.MaxValue means max. ColumnType<string>(50) gives nvarchar(50), and
         // ColumnType<string>() gives nvarchar(max). The length is used only by the string and
         // binary types.
         string lenStr = length == 0 || length == int.MaxValue? "max": Convert.ToString(length, CultureInfo.InvariantCulture);
         // Types without a case here throw NotSupportedException, including float (Single),
         // unsigned 16-, 32- and 64-bit integers, and Object types other than those checked below.
         switch(Type.GetTypeCode(typeof(T)))
         {
            case TypeCode.Boolean: return "bit";
            case TypeCode.SByte:
            case TypeCode.Byte: return "tinyint";
            case TypeCode.Char: return "nchar(1)";
            case TypeCode.Decimal: return "decimal";
            case TypeCode.Double: return "float";
            case TypeCode.Int16: return "smallint";
            case TypeCode.Int32: return "int";
            case TypeCode.Int64: return "bigint";
            case TypeCode.String: return $"nvarchar({lenStr})";
            // Object types are told apart by exact type. The case-insensitive Unicode type gets no
            // collate clause, so it takes the database default.
            case TypeCode.Object:
               if(typeof(T) == typeof(Guid))
                  return "uniqueidentifier";
               if(typeof(T) == typeof(byte[]) || typeof(T) == typeof(InlineByteA))
                  return $"varbinary({lenStr})";
               if(typeof(T) == typeof(UStringCI))
                  return $"nvarchar({lenStr})";
               if(typeof(T) == typeof(UStringCS))
                  return $"nvarchar({lenStr}) collate {CaseSensitiveCollation}";
               if(typeof(T) == typeof(AStringCI))
                  return $"varchar({lenStr}) collate {CaseInsensitiveCollation}";
               if(typeof(T) == typeof(AStringCS))
                  return $"varchar({lenStr}) collate {CaseSensitiveCollation}";
               throw new NotSupportedException();
            case TypeCode.DateTime: return "datetime2";
            case TypeCode.Empty:
            default:
               throw new NotSupportedException();
         }
      }

      public Type DbType(DbColumnInformation info)
      {
         // This is the reverse of ColumnType for an INFORMATION_SCHEMA data_type, compared in
         // lower case. The mapping is lossy: every numeric type listed here, along with money and
         // time, comes back as Double.
         switch(info.data_type.ToLowerInvariant())
         {
            case "bit": return typeof(Boolean);
            case "bigint": return typeof(Int64);
            case "int": return typeof(Int32);
            case "numeric": 
            case "decimal": 
            case "tinyint":
            case "smallint": 
            case "smallmoney": 
            case "money": 
            case "float": 
            case "real": 
            case "time": return typeof(Double);
            case "datetime":
            case "date":
            case "datetimeoffset":
            case "datetime2":
            case "smalldatetime":
               return typeof(DateTime);
            case "nvarchar":
               // Only a collation equal to CaseSensitiveCollation, compared with EqualsI, gives
               // the case-sensitive type. Every other collation gives the case-insensitive type.
               if(info.collation_name.EqualsI(CaseSensitiveCollation))
                  return typeof(UStringCS);
               else
                  return typeof(UStringCI);
            case "varchar":
               if(info.collation_name.EqualsI(CaseSensitiveCollation))
                  return typeof(AStringCS);
               else
                  return typeof(AStringCI);
            case "uniqueidentifier":
               return typeof(Guid);
            // Types not listed, such as char, nchar or varbinary, come back as string.
            default: return typeof(string);
         }
      }

      public string ColumnTypeAutoIncrement()
      {
         // The identity starts at 1 and steps by 1.
         return "bigint not null identity(1,1)";
      }

      public string DefaultConstraint(string constraintName, string expression)
      {
         return $"constraint {QuoteIdentifier(constraintName)} default {expression}";
      }

      public string DropDefaultConstraint(TableColumn column)
      {
         // The constraint's name is looked up at run time in sys.default_constraints by table and
         // column, then kept in a T-SQL variable named after DefaultConstraintName. alter table
         // cannot take a variable as the constraint name, so the drop is built as a string and run
         // with exec. It does nothing if the column has no default.
         var ccName = $"@{column.DefaultConstraintName}";
         return $@"
declare {ccName} nvarchar(128);
select {ccName} = d.name
from sys.default_constraints d join sys.columns c on d.parent_object_id = c.object_id and d.parent_column_id = c.column_id
where d.parent_object_id = object_id('{column.Table}') and c.name = '{column.Name}';
if ({ccName} is not null)
    exec('alter table {column.Table} drop constraint ' + {ccName} + ';');
";
      }

      public string DropIndexIfExists(ITable _table, string indexName)
      {
         // indexproperty returns a non-null IndexId only when an index of that name exists on this
         // table.
         return If(
            $"indexproperty(object_id('{_table}'), '{indexName}', 'IndexId') is not null",
            $"drop index {QuoteIdentifier(indexName)} on {_table}");
      }

      /// <summary>
      /// With indexType "unique", indexName "IX_A", columns "[a]" and "[b]", and condition "x is
      /// not null", this builds: create unique index [IX_A] on T ([a], [b]) where x is not null.
      /// Columns are joined by their string form and are not quoted here.
      /// </summary>
      public string CreateIndexIfNotExists(ITable _table, 
                                           string? indexType, 
                                           string indexName,
                                           string? condition, 
                                           params object[] columns)
      {
         var cond = string.IsNullOrEmpty(condition) ? "": $" where {condition}";
         if(!string.IsNullOrEmpty(indexType))
            indexType += " ";
         var createIndex = $"create {indexType}index {QuoteIdentifier(indexName)} on {_table} ({string.Join(", ", columns)}){cond}";
         // The create statement is passed to exec as a quoted string, so it runs as dynamic SQL
         // and is compiled only when the branch is taken.
         return If(
            $"indexproperty(object_id('{_table}'), '{indexName}', 'IndexId') is null",
            $"exec({this.QuoteValue(createIndex)})");
      }

      public string If(string condition, string body, string? elseBody = null)
      {
         // The body sits between begin and end, so it may hold several statements. The else block
         // is emitted only when elseBody is non-empty.
         return $@"
if {condition} begin
{body}
end
{(string.IsNullOrEmpty(elseBody) ? "" : $@"else
begin
{elseBody}
end")}
";
      }

      public string AddColumn()
      {
         return "add";
      }

      public string NewGuid()
      {
         return "newid()";
      }

      public string UtcNow()
      {
         return "sysutcdatetime()";
      }

      public string AliasSyntax => " as ";

      public string Empty => "";

      public string TRUE => "1";

      public string FALSE => "0";

      public string Top(object o)
      {
         // SQL Server limits rows with top, so Top carries the count and Limit contributes no
         // text.
         return FormattableString.Invariant($"top({o})");
      }

      public string Limit(object o)
      {
         return "";
      }

      public string Length(object o)
      {
         return FormattableString.Invariant($"len({o})");
      }

      public string Concat(params object[] values)
      {
         // Operands are joined with the + operator: ("a", "b") gives "a + b".
         return string.Join(" + ", values);
      }

      public string ArrayContainsValue<T>(Parameter<IList<T>> parameter, object value)
      {
         // The result is only "value in parameter", so it relies on the parameter's string form.
         return FormattableString.Invariant($"{value} in {parameter}");
      }

      public string EscapeLikePatternValue(string value)
      {
         // Backslash is escaped first so the backslashes added for the other characters are not
         // doubled. For example, 50%_a becomes 50\%\_a. These escapes take effect only when the
         // LIKE has an escape '\' clause.
         return value.Replace("\\", "\\\\").Replace("[", "\\[").Replace("]", "\\]").Replace("%", "\\%").Replace("_", "\\_");
      }

      /// <summary>
      /// ColumnType writes these collations, and DbType and GetTableColumnInfo compare against
      /// them.
      /// </summary>
      public string CaseSensitiveCollation => "SQL_Latin1_General_CP1_CS_AS";
      public string CaseInsensitiveCollation => "SQL_Latin1_General_CP1_CI_AS";

      public string Insert(ITable? _table, bool output, (TableColumn Col, object value)[] pairs)
      {
         return InsertActual(_table, output, pairs, false);
      }
      
      /// <summary>
      /// Values go through Convert.ToString without quoting, so callers pass ready SQL text such as
      /// literals or placeholders. A null table gives "insert (cols) values (...)", the form a
      /// merge's not-matched branch needs.
      /// </summary>
      private string InsertActual(ITable? _table, bool output, (TableColumn Col, object value)[] pairs, bool forUpsert)
      {
         var into = _table == null ? "" : $" into {_table}";
         // In a plain insert, the output clause sits between the column list and values. Inside a
         // merge, forUpsert moves it after the whole merge action.
         var outputBeforeValues = output && !forUpsert ? " output inserted.*" : "";
         var statementEnd = output && forUpsert ? "\r\noutput inserted.*;" : ";";
         return $@"
insert{into} ({string.Join(",", pairs.Select(p => p.Col.ToString()))}){outputBeforeValues} values ({string.Join(",", pairs.Select(p => Convert.ToString(p.value, CultureInfo.InvariantCulture)))}){statementEnd}
";
      }

      public string Upsert(ITable _table, (TableColumn Col, object value)[] keys, (TableColumn Col, object value)[] insert, bool updateAll, (TableColumn Col, object value)[] update)
      {
         // When updateAll is set, a match updates every inserted column, and the update argument
         // is ignored.
         if(updateAll)
            update = insert;
         // The source row holds the key pairs followed by the insert pairs. With keys (Id, @id),
         // insert (Name, @n) and alias t, this yields: merge into the table t using (select @id as
         // Id, @n as Name) as _t on t.Id = _t.Id when matched then update set Name = @n when not
         // matched then insert (Id,Name) values (@id,@n) output inserted.*.
         var values = keys.Concat(insert).ToArray();
         var _alias_ = _table._WithAlias_();
         var _src_ = "_" + _alias_._Alias_;

         var valuesString = string.Join(", ", values.Select(pair => FormattableString.Invariant($"{pair.value} as {pair.Col}")));
         var onString = string.Join(" and ", keys.Select(pair => $"{_alias_._Alias_}.{pair.Col} = {_src_}.{pair.Col}"));
         // If the update list is empty, there is no matched clause, so an existing row is left
         // unchanged.
         var updateString = update.Length == 0 ? "": $@"
when matched then
update set {string.Join(", ", update.Select(pair => FormattableString.Invariant($"{pair.Col} = {pair.value}")))}";

         return $@"
merge into {_alias_}
using (select {valuesString}) as {_src_}
on {onString}{updateString}
when not matched then
{InsertActual(null, true, values, true)};
";
      }

      public string DeleteWithJoin(ITable table, JoinDefn join, string? condition)
      {
         // The function walks the Previous chain down to the first join, whose left table comes
         // from the first condition's left column. Each level then appends its join type, the
         // right table from its first condition, and an on clause that joins every condition with
         // and. A chain A to B to C gives "A join B on ... join C on ...".
         string JoinRecursive(JoinDefn j)
         {
            object prevTableName;
            if(j.Previous == null)
            {
               prevTableName = j.Conditions[0].Item1.Table;
            }
            else
            {
               prevTableName = JoinRecursive(j.Previous);
            }

            var onString = string.Join(" and ", j.Conditions.Select(c => $"{c.Item1} = {c.Item2}"));
            return string.Format("{0} {1} {2} on {3}", prevTableName, j.JoinType, j.Conditions[0].Item2.Table, onString);
         }

         var whereCondition = string.IsNullOrEmpty(condition) ? "": "where " + condition;
         // This uses the T-SQL delete form with two from clauses: rows are removed from the
         // aliased target as matched through the joined source.
         return $@"
delete from {table._Alias_}
from {JoinRecursive(join)} {whereCondition};
";
      }

      public string UpdateWithJoin(ITable table, string setValues, string src, string condition)
      {
         // The template adds no set keyword, so setValues must begin with it.
         return $@"
update {table._Alias_} {setValues}
from {table} inner join {src} on {condition};
";
      }

      public Q GetQueryStore<Q>() where Q: class, IQueryStore, new()
      {
         // The store lookup is delegated to QueryStoreBase, with this dialect passed along.
         return QueryStoreBase<Q>.Get<SqlServerDialect>(this);
      }

      public SqlErrorType ClassifyException(Exception ex)
      {
         if(ex is System.Data.SqlClient.SqlException sqlException)
         {
            // 1222 is the lock request timeout. 2627 and 2601 are violations of a unique
            // constraint and of a unique index. Any other number, or any exception not of type
            // System.Data.SqlClient.SqlException, is Unknown.
            switch(sqlException.Number)
            {
               case 1222: return SqlErrorType.LockNotAvailable;
               case 2627: case 2601: return SqlErrorType.Duplicate;
            }
         }
         return SqlErrorType.Unknown;
      }

      public TableColumnInfo GetTableColumnInfo(DbColumnInformation col)
      {
         var t = DbType(col);
         // INFORMATION_SCHEMA reports max lengths as -1. Such a column gets "(MAX)" in DbType and
         // a null Length, while a type with no length, such as int, gets no suffix.
         var len = col.character_maximum_length;
         var usage = col.is_auto_increment ? TableColumnType.AutoIncrement : t.ToColumnType();
         return new TableColumnInfo
         {
            Name = col.column_name,
            DbType = col.data_type + (len == -1 ? "(MAX)": (len == null ? "": $"({len.Value})")),
            IsAscii = usage == TableColumnType.String ? (col.data_type.EqualsI("varchar")) : default(bool?),
            CaseSensitive = usage == TableColumnType.String ? (col.collation_name.EqualsI(CaseSensitiveCollation)): default(bool?),
            Length = len == -1? default(int?): len,
            Nullable = col.is_nullable == "YES",
            DefaultValue = string.IsNullOrEmpty(col.column_default) ? null: ParseDefaultValue(col.column_default),
            Usage = usage,
            DbGenerated = col.is_db_generated
         };
      }

      /// <summary>
      /// The catalog wraps defaults in one or two layers of parentheses. This strips up to two of
      /// them, then unquotes a plain or N string literal and undoubles its quotes. For example,
      /// "((0))" becomes "0", "(getdate())" becomes "getdate()", and "(N'it''s')" becomes "it's".
      /// </summary>
      private string ParseDefaultValue(string def)
      {
         if(def.StartsWith("(") && def.EndsWith(")"))
            def = def.Substring(1, def.Length - 2);
         if(def.StartsWith("(") && def.EndsWith(")"))
            def = def.Substring(1, def.Length - 2);
         if(def.StartsWith("'") && def.EndsWith("'"))
            def = def.Substring(1, def.Length - 2).Replace("''", "'");
         else if(def.StartsWith("N'") && def.EndsWith("'"))
            def = def.Substring(2, def.Length - 3).Replace("''", "'");
         return def;
      }

      public string SchemasNamesQuery()
      {
         // Returns schemas whose name differs from their owner, except 'sk', plus dbo.
         return "select SCHEMA_NAME from INFORMATION_SCHEMA.SCHEMATA where (SCHEMA_NAME <> SCHEMA_OWNER and SCHEMA_NAME<>'sk') or Schema_name = 'dbo'";
      }

      public string TableNamesQuery(string schemaName, bool viewsAlso)
      {
         // Views are included only when viewsAlso is set. Results are sorted by name.
         var types = viewsAlso ? "('U', 'V')" : "('U')";
         return "select name from sys.objects t where t.type in "+types+" and t.schema_id = schema_id(" + schemaName + ") order by name;";
      }

      public string ColumnInformationQuery(string schemaName, string tableName)
      {
         // Passing a null tableName expression lists every table in the schema. is_db_generated is
         // 1 for computed, rowversion and timestamp columns. The column aliases match the
         // DbColumnInformation members read by GetTableColumnInfo.
         return "select table_name, column_name, column_default, is_nullable, data_type, character_maximum_length, numeric_precision, numeric_scale, collation_name, columnproperty(object_id(quotename(" + schemaName + ") + '.' + quotename(table_name)),column_name,'IsIdentity') as is_auto_increment, case when columnproperty(object_id(quotename(" + schemaName + ") + '.' + quotename(table_name)),column_name,'IsComputed') = 1 or data_type = 'rowversion' or data_type = 'timestamp' then 1 else 0 end as is_db_generated from INFORMATION_SCHEMA.columns where TABLE_SCHEMA = " + schemaName + " and (" + tableName +  " is null or table_name = " + tableName + ") order by table_name, column_name;";
      }

      public string IndexInformationQuery(string schemaName, string tableName, string reportAll)
      {
         // When reportAll is not equal to TRUE, primary keys and unique constraints are left out.
         // index_id > 0 skips heaps, and is_ms_shipped excludes system objects. Rows are ordered
         // by key_ordinal so each index's columns come out in key order.
         return $@"
select t.name as table_name, i.name as index_name, col.name as column_name, 
	   (case when ic.is_descending_key = 0 then 'ASC' else 'DESC' end) as [order],
	   (case when ic.is_included_column = 0 then 'KEY' else 'INCLUDED' end) as column_type,
       i.filter_definition,
       i.is_unique, i.is_primary_key, case when i.type_desc = 'CLUSTERED' then 1 else 0 end as is_clustered
from sys.objects t
inner join sys.indexes i on t.object_id = i.object_id
inner join sys.index_columns ic on t.object_id = ic.object_id and i.index_id = ic.index_id
inner join sys.columns col on ic.object_id = col.object_id and ic.column_id = col.column_id

where t.is_ms_shipped <> 1
and i.index_id > 0
and ({reportAll} = {TRUE} or (i.is_primary_key = 0 and i.is_unique_constraint = 0))
and SCHEMA_NAME(schema_id) = {schemaName} and (t.name = {tableName} or {tableName} is null)

order by t.name, i.name, ic.key_ordinal;
";
      }

      public string TriggerInformationQuery(string schemaName)
      {
         // function_name is always empty in this dialect. The left join keeps triggers that have
         // no module row, which leaves their definition null.
         return $@"
SELECT 
    s.name AS schema_name,
    t.name AS table_name,
    tr.name AS trigger_name,
    m.definition AS trigger_definition,
    '' as function_name,
    tr.is_instead_of_trigger,
    tr.is_disabled
FROM sys.triggers tr
JOIN sys.tables t ON tr.parent_id = t.object_id
JOIN sys.schemas s ON t.schema_id = s.schema_id
LEFT JOIN sys.sql_modules m ON tr.object_id = m.object_id
WHERE s.name = {schemaName}
order by s.name, t.name, tr.name; 
";
      }

      public string DefaultConstraintNamesQuery(string schemaName, string tableName)
      {
         // quotename is applied to both expressions, so object_id resolves the name even when it
         // needs brackets.
         return @"select c.name as column_name, d.name as constraint_name
from sys.default_constraints d join sys.columns c on d.parent_object_id = c.object_id and d.parent_column_id = c.column_id
where d.parent_object_id = object_id(quotename(" + schemaName + ") + '.' + quotename(" + tableName + "));";
      }
   }
}
