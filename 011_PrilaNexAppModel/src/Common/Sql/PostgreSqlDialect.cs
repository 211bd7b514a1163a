using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#nullable enable

namespace PrilaNex.AppModel.Sql
{
   /// <summary>
   /// What SqlServerDialect does for SQL Server, for PostgreSQL: case-insensitive text is citext,
   /// blobs are large objects (oid), placeholders are @name (Npgsql), conditional statements run
   /// in a "do" block.
   /// </summary>
   public class PostgreSqlDialect: ISqlDialect
   {
      public static readonly PostgreSqlDialect Instance = new PostgreSqlDialect();
      public const string DatabaseType = "PostgreSql";

      private PostgreSqlDialect()
      {
      }

      public string Name => DatabaseType;

      public string DatabaseNameKey => "Database";

      public string MasterDatabaseName => "postgres";

      public bool SupportsUtf8 => true;

      public string TableName(string schema, string tableName, TableType type)
      {
         switch(type)
         {
            // Temporary tables live in the session's own schema and are named without one.
            case TableType.Variable:
            case TableType.Temporary: return QuoteIdentifier(tableName);
            case TableType.Normal: default: return $"{QuoteIdentifier(schema)}.{QuoteIdentifier(tableName)}";
         }
      }

      public string QuoteIdentifier(string identifier)
      {
         return $"\"{identifier.Replace("\"", "\"\"")}\"";
      }

      public string LiteralValue(object? value)
      {
         if(value == null || value == DBNull.Value)
            return "null";
         // An enum is written as its quoted name, the form statuses and run types are stored in.
         switch(value is Enum ? TypeCode.String : Type.GetTypeCode(value.GetType()))
         {
            case TypeCode.Boolean: return (((bool)value) ? "true" : "false");
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16:
            case TypeCode.UInt16:
            case TypeCode.Int32:
            case TypeCode.UInt32:
            case TypeCode.Int64:
            case TypeCode.UInt64:
            case TypeCode.Decimal: return Convert.ToString(value, CultureInfo.InvariantCulture);
            case TypeCode.Single: return ((float)value).ToString("G9", CultureInfo.InvariantCulture);
            case TypeCode.Double: return ((double)value).ToString("G17", CultureInfo.InvariantCulture);
            case TypeCode.DateTime:
               var dt = (DateTime)value;
               if(dt.TimeOfDay == TimeSpan.Zero)
                  return $"timestamp '{dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}'";
               return $"timestamp '{dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)}'";
            default:
               return this.QuoteValue(value.ToString());
         }
      }

      public string PlaceHolder(string name)
      {
         return $"@{name}";
      }

      public string TableExists(ITable _table)
      {
         return $"to_regclass({this.QuoteValue(TableName(_table._Schema_, _table._Name_, TableType.Normal))}) is not null";
      }

      public string TableDoesNotExist(ITable _table)
      {
         return $"to_regclass({this.QuoteValue(TableName(_table._Schema_, _table._Name_, TableType.Normal))}) is null";
      }

      string ColumnQuery(ITable _table, TableColumn column)
      {
         return $"select 1 from information_schema.columns where table_schema = {this.QuoteValue(_table._Schema_)} and table_name = {this.QuoteValue(_table._Name_)} and column_name = {this.QuoteValue(column.Name)}";
      }

      public string ColumnDoesNotExist(ITable _table, TableColumn column)
      {
         return $"not exists ({ColumnQuery(_table, column)})";
      }

      public string ColumnExists(ITable _table, TableColumn column)
      {
         return $"exists ({ColumnQuery(_table, column)})";
      }

      public string RowDoesNotExists(ITable _table, string condition)
      {
         return $"not exists (select 1 from {_table} where {condition})";
      }

      public string ColumnType<T>(int length = 0)
      {
         // Zero or int.MaxValue both mean unbounded; citext (case-insensitive text) takes no length.
         bool unbounded = length == 0 || length == int.MaxValue;
         string csText = unbounded ? "text" : $"varchar({Convert.ToString(length, CultureInfo.InvariantCulture)})";
         switch(Type.GetTypeCode(typeof(T)))
         {
            case TypeCode.Boolean: return "boolean";
            case TypeCode.SByte:
            case TypeCode.Byte:
            case TypeCode.Int16: return "smallint";
            case TypeCode.Char: return "char(1)";
            case TypeCode.Decimal: return "numeric";
            case TypeCode.Double: return "double precision";
            case TypeCode.Int32: return "integer";
            case TypeCode.Int64: return "bigint";
            case TypeCode.String: return "citext";
            case TypeCode.Object:
               if(typeof(T) == typeof(Guid))
                  return "uuid";
               if(typeof(T) == typeof(byte[]))
                  return "oid";
               if(typeof(T) == typeof(InlineByteA))
                  return "bytea";
               if(typeof(T) == typeof(UStringCI) || typeof(T) == typeof(AStringCI))
                  return "citext";
               if(typeof(T) == typeof(UStringCS) || typeof(T) == typeof(AStringCS))
                  return csText;
               throw new NotSupportedException();
            case TypeCode.DateTime: return "timestamp";
            case TypeCode.Empty:
            default:
               throw new NotSupportedException();
         }
      }

      public Type DbType(DbColumnInformation info)
      {
         switch(info.data_type.ToLowerInvariant())
         {
            case "boolean": return typeof(Boolean);
            case "bigint": return typeof(Int64);
            case "integer": return typeof(Int32);
            // As on SQL Server, the other numeric and time types read back as Double.
            case "numeric":
            case "smallint":
            case "real":
            case "double precision":
            case "money":
            case "time without time zone":
            case "time with time zone": return typeof(Double);
            case "date":
            case "timestamp without time zone":
            case "timestamp with time zone":
               return typeof(DateTime);
            case "citext": return typeof(UStringCI);
            case "text":
            case "character varying":
            case "character":
               return typeof(UStringCS);
            case "uuid":
               return typeof(Guid);
            default: return typeof(string);
         }
      }

      public string ColumnTypeAutoIncrement()
      {
         return "bigint not null generated by default as identity";
      }

      public string DefaultConstraint(string constraintName, string expression)
      {
         return $"constraint {QuoteIdentifier(constraintName)} default {expression}";
      }

      public string DropDefaultConstraint(TableColumn column)
      {
         // PostgreSQL keeps a column default without a name; dropping it needs only the column.
         return $"alter table {TableName(column.Table._Schema_, column.Table._Name_, TableType.Normal)} alter column {QuoteIdentifier(column.Name)} drop default;";
      }

      public string DropIndexIfExists(ITable _table, string indexName)
      {
         return $"drop index if exists {QuoteIdentifier(_table._Schema_)}.{QuoteIdentifier(indexName)};";
      }

      public string CreateIndexIfNotExists(ITable _table,
                                           string? indexType,
                                           string indexName,
                                           string? condition,
                                           params object[] columns)
      {
         var cond = string.IsNullOrEmpty(condition) ? "": $" where {condition}";
         // SQL Server's clustered/nonclustered have no counterpart here; unique stays.
         var type = string.Join(" ", (indexType ?? "").Split(' ').Where(w => w.Length > 0 && !w.EqualsI("clustered") && !w.EqualsI("nonclustered")));
         if(type.Length > 0)
            type += " ";
         return $"create {type}index if not exists {QuoteIdentifier(indexName)} on {_table} ({string.Join(", ", columns)}){cond};";
      }

      public string If(string condition, string body, string? elseBody = null)
      {
         return $@"
do $if$
begin
if {condition} then
{body}
{(string.IsNullOrEmpty(elseBody) ? "" : $@"else
{elseBody}
")}end if;
end
$if$;
";
      }

      public string AddColumn()
      {
         return "add column";
      }

      public string NewGuid()
      {
         return "gen_random_uuid()";
      }

      public string UtcNow()
      {
         return "(now() at time zone 'utc')";
      }

      public string AliasSyntax => " as ";

      public string Empty => "";

      public string TRUE => "true";

      public string FALSE => "false";

      /// <summary>
      /// PostgreSQL limits rows with a trailing LIMIT, so the leading TOP is empty here.
      /// </summary>
      public string Top(object o)
      {
         return "";
      }

      public string Limit(object o)
      {
         return FormattableString.Invariant($"limit {o}");
      }

      public string Length(object o)
      {
         return FormattableString.Invariant($"length({o})");
      }

      public string Concat(params object[] values)
      {
         return string.Join(" || ", values);
      }

      public string ArrayContainsValue<T>(Parameter<IList<T>> parameter, object value)
      {
         return FormattableString.Invariant($"{value} = any({parameter})");
      }

      public string EscapeLikePatternValue(string value)
      {
         // Backslash is LIKE's default escape character here; brackets are not special.
         return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
      }

      public string CaseSensitiveCollation => "\"C\"";
      public string CaseInsensitiveCollation => "\"und-x-icu\"";

      public string Insert(ITable? _table, bool output, (TableColumn Col, object value)[] pairs)
      {
         var into = _table == null ? "" : $" into {_table}";
         var outputString = output ? " returning *" : "";
         return $@"
insert{into} ({string.Join(",", pairs.Select(p => QuoteIdentifier(p.Col.Name)))}) values ({string.Join(",", pairs.Select(p => Convert.ToString(p.value, CultureInfo.InvariantCulture)))}){outputString};
";
      }

      public string Upsert(ITable _table, (TableColumn Col, object value)[] keys, (TableColumn Col, object value)[] insert, bool updateAll, (TableColumn Col, object value)[] update)
      {
         // As on SQL Server: updateAll updates every inserted column when the keys match, no
         // update columns leave an existing row untouched, and the values are SQL text. The keys
         // must be covered by a unique index or constraint.
         if(updateAll)
            update = insert;
         var values = keys.Concat(insert).ToArray();
         var onConflict = $"on conflict ({string.Join(", ", keys.Select(k => QuoteIdentifier(k.Col.Name)))})";
         var action = update.Length == 0 ? "do nothing" :
            "do update set " + string.Join(", ", update.Select(pair => FormattableString.Invariant($"{QuoteIdentifier(pair.Col.Name)} = {pair.value}")));
         return $@"
insert into {TableName(_table._Schema_, _table._Name_, TableType.Normal)} ({string.Join(",", values.Select(p => QuoteIdentifier(p.Col.Name)))})
values ({string.Join(",", values.Select(p => Convert.ToString(p.value, CultureInfo.InvariantCulture)))})
{onConflict} {action}
returning *;
";
      }

      public string DeleteWithJoin(ITable table, JoinDefn join, string? condition)
      {
         // The join chain is built as on SQL Server; the rows to delete are picked by ctid.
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
         return $@"
delete from {TableName(table._Schema_, table._Name_, TableType.Normal)}
where ctid in (select {table._Alias_}.ctid from {JoinRecursive(join)} {whereCondition});
";
      }

      public string UpdateWithJoin(ITable table, string setValues, string src, string condition)
      {
         return $@"
update {table} {setValues}
from {src} where {condition};
";
      }

      public Q GetQueryStore<Q>() where Q: class, IQueryStore, new()
      {
         return QueryStoreBase<Q>.Get<PostgreSqlDialect>(this);
      }

      /// <summary>
      /// By SQLSTATE: 55P03 lock not available, 23505 unique violation, 40001 serialization
      /// failure (another transaction changed the rows read), 40P01 deadlock; Npgsql also marks
      /// network and server-shutdown errors transient.
      /// </summary>
      public SqlErrorType ClassifyException(Exception ex)
      {
         if(ex is Npgsql.PostgresException pg)
         {
            switch(pg.SqlState)
            {
               case "55P03": return SqlErrorType.LockNotAvailable;
               case "23505": return SqlErrorType.Duplicate;
               case "40001": return SqlErrorType.PriorStateChanged;
               case "40P01": return SqlErrorType.Transient;
            }
         }
         if(ex is Npgsql.NpgsqlException npgsql && npgsql.IsTransient)
            return SqlErrorType.Transient;
         return SqlErrorType.Unknown;
      }

      public TableColumnInfo GetTableColumnInfo(DbColumnInformation col)
      {
         var t = DbType(col);
         var len = col.character_maximum_length;
         var usage = col.is_auto_increment ? TableColumnType.AutoIncrement : t.ToColumnType();
         return new TableColumnInfo
         {
            Name = col.column_name,
            DbType = col.data_type + (len == null ? "": $"({len.Value})"),
            IsAscii = usage == TableColumnType.String ? false : default(bool?),
            CaseSensitive = usage == TableColumnType.String ? !col.data_type.EqualsI("citext") : default(bool?),
            Length = len,
            Nullable = col.is_nullable == "YES",
            DefaultValue = string.IsNullOrEmpty(col.column_default) || col.is_auto_increment ? null: ParseDefaultValue(col.column_default),
            Usage = usage,
            DbGenerated = col.is_db_generated
         };
      }

      private string ParseDefaultValue(string def)
      {
         // PostgreSQL stores defaults with a cast, e.g. "'abc'::citext" or "(0)::double
         // precision"; the cast, brackets and quotes are dropped.
         var cast = def.LastIndexOf("::", StringComparison.Ordinal);
         if(cast > 0 && def.LastIndexOf('\'') < cast)
            def = def.Substring(0, cast);
         if(def.StartsWith("(") && def.EndsWith(")"))
            def = def.Substring(1, def.Length - 2);
         if(def.StartsWith("'") && def.EndsWith("'"))
            def = def.Substring(1, def.Length - 2).Replace("''", "'");
         return def;
      }

      public string SchemasNamesQuery()
      {
         return "select schema_name from information_schema.schemata where schema_name not in ('sk', 'information_schema') and schema_name not like 'pg\\_%' order by schema_name";
      }

      public string TableNamesQuery(string schemaName, bool viewsAlso)
      {
         var types = viewsAlso ? "('BASE TABLE', 'VIEW')" : "('BASE TABLE')";
         // schemaName is placed as written: a quoted literal or a placeholder.
         return "select table_name as name from information_schema.tables where table_type in " + types + " and table_schema = cast(" + schemaName + " as text) order by table_name;";
      }

      public string ColumnInformationQuery(string schemaName, string tableName)
      {
         // A null tableName returns the columns of all tables in the schema. citext and other
         // user-defined types are reported by their own name.
         return "select table_name, column_name, column_default, is_nullable, case when data_type = 'USER-DEFINED' then udt_name else data_type end as data_type, character_maximum_length, numeric_precision, numeric_scale, collation_name, (is_identity = 'YES' or coalesce(column_default, '') like 'nextval(%') as is_auto_increment, (is_generated = 'ALWAYS') as is_db_generated from information_schema.columns where table_schema = cast(" + schemaName + " as text) and (cast(" + tableName + " as text) is null or table_name = cast(" + tableName + " as text)) order by table_name, column_name;";
      }

      public string IndexInformationQuery(string schemaName, string tableName, string reportAll)
      {
         return $@"
select t.relname as table_name, ic.relname as index_name, a.attname as column_name,
       (case when (i.indoption[k.n - 1] & 1) = 0 then 'ASC' else 'DESC' end) as ""order"",
       (case when k.n <= i.indnkeyatts then 'KEY' else 'INCLUDED' end) as column_type,
       pg_get_expr(i.indpred, i.indrelid) as filter_definition,
       i.indisunique as is_unique, i.indisprimary as is_primary_key, i.indisclustered as is_clustered
from pg_index i
join pg_class t on t.oid = i.indrelid
join pg_class ic on ic.oid = i.indexrelid
join pg_namespace s on s.oid = t.relnamespace
cross join lateral unnest(i.indkey::int2[]) with ordinality as k(attnum, n)
join pg_attribute a on a.attrelid = t.oid and a.attnum = k.attnum
where ({reportAll} = {TRUE} or not exists (select 1 from pg_constraint c where c.conindid = i.indexrelid and c.contype in ('p', 'u')))
and s.nspname = cast({schemaName} as text) and (t.relname = cast({tableName} as text) or cast({tableName} as text) is null)
order by t.relname, ic.relname, k.n;
";
      }

      public string TriggerInformationQuery(string schemaName)
      {
         return $@"
select s.nspname as schema_name,
    t.relname as table_name,
    tr.tgname as trigger_name,
    pg_get_triggerdef(tr.oid) as trigger_definition,
    p.proname as function_name,
    (tr.tgtype & 64) <> 0 as is_instead_of_trigger,
    tr.tgenabled = 'D' as is_disabled
from pg_trigger tr
join pg_class t on tr.tgrelid = t.oid
join pg_namespace s on t.relnamespace = s.oid
join pg_proc p on tr.tgfoid = p.oid
where not tr.tgisinternal and s.nspname = cast({schemaName} as text)
order by s.nspname, t.relname, tr.tgname;
";
      }

      public string DefaultConstraintNamesQuery(string schemaName, string tableName)
      {
         // Defaults have no names in PostgreSQL: the columns that have one come with a null name.
         return "select column_name, cast(null as text) as constraint_name from information_schema.columns where column_default is not null and table_schema = cast(" + schemaName + " as text) and table_name = cast(" + tableName + " as text);";
      }
   }
}
