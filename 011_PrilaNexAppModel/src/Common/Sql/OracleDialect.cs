using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#nullable enable

namespace PrilaNex.AppModel.Sql
{
   /// <summary>
   /// What SqlServerDialect does for SQL Server, for Oracle: quoted upper-level names, :name
   /// placeholders, conditional statements in PL/SQL blocks, and DDL through execute immediate.
   /// Oracle has no "select *" output of an insert here, so Insert and Upsert with output are
   /// not supported.
   /// </summary>
   public class OracleDialect: ISqlDialect
   {
      public static readonly OracleDialect Instance = new OracleDialect();
      public const string DatabaseType = "Oracle";

      private OracleDialect()
      {
      }

      public string Name => DatabaseType;

      public string DatabaseNameKey => "Data Source";

      /// <summary>Oracle has no master database; the connection's own is used.</summary>
      public string MasterDatabaseName => "";

      public bool SupportsUtf8 => true;

      public string TableName(string schema, string tableName, TableType type)
      {
         switch(type)
         {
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
            case TypeCode.Boolean: return (((bool)value) ? "1" : "0");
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
                  return $"date '{dt.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}'";
               return $"timestamp '{dt.ToString("yyyy-MM-dd HH:mm:ss.ffffff", CultureInfo.InvariantCulture)}'";
            default:
               return this.QuoteValue(value.ToString());
         }
      }

      public string PlaceHolder(string name)
      {
         return $":{name}";
      }

      public string TableExists(ITable _table)
      {
         return $"exists (select 1 from all_tables where owner = {this.QuoteValue(_table._Schema_)} and table_name = {this.QuoteValue(_table._Name_)})";
      }

      public string TableDoesNotExist(ITable _table)
      {
         return "not " + TableExists(_table);
      }

      public string ColumnDoesNotExist(ITable _table, TableColumn column)
      {
         return "not " + ColumnExists(_table, column);
      }

      public string ColumnExists(ITable _table, TableColumn column)
      {
         return $"exists (select 1 from all_tab_columns where owner = {this.QuoteValue(_table._Schema_)} and table_name = {this.QuoteValue(_table._Name_)} and column_name = {this.QuoteValue(column.Name)})";
      }

      public string RowDoesNotExists(ITable _table, string condition)
      {
         return $"not exists (select 1 from {_table} where {condition})";
      }

      public string ColumnType<T>(int length = 0)
      {
         // Zero or int.MaxValue both mean unbounded: a character large object.
         bool unbounded = length == 0 || length == int.MaxValue;
         string len = Convert.ToString(length, CultureInfo.InvariantCulture);
         switch(Type.GetTypeCode(typeof(T)))
         {
            case TypeCode.Boolean: return "number(1)";
            case TypeCode.SByte:
            case TypeCode.Byte: return "number(3)";
            case TypeCode.Char: return "nchar(1)";
            case TypeCode.Decimal: return "number";
            case TypeCode.Double: return "binary_double";
            case TypeCode.Int16: return "number(5)";
            case TypeCode.Int32: return "number(10)";
            case TypeCode.Int64: return "number(19)";
            case TypeCode.String: return unbounded ? "nclob" : $"nvarchar2({len})";
            case TypeCode.Object:
               if(typeof(T) == typeof(Guid))
                  return "raw(16)";
               if(typeof(T) == typeof(byte[]) || typeof(T) == typeof(InlineByteA))
                  return "blob";
               if(typeof(T) == typeof(UStringCI) || typeof(T) == typeof(UStringCS))
                  return unbounded ? "nclob" : $"nvarchar2({len})";
               if(typeof(T) == typeof(AStringCI) || typeof(T) == typeof(AStringCS))
                  return unbounded ? "clob" : $"varchar2({len})";
               throw new NotSupportedException();
            case TypeCode.DateTime: return "timestamp";
            case TypeCode.Empty:
            default:
               throw new NotSupportedException();
         }
      }

      public Type DbType(DbColumnInformation info)
      {
         var type = info.data_type.ToLowerInvariant();
         if(type.StartsWith("timestamp") || type == "date")
            return typeof(DateTime);
         switch(type)
         {
            case "number":
               if(info.numeric_scale == 0 && info.numeric_precision == 1)
                  return typeof(Boolean);
               if(info.numeric_scale == 0 && info.numeric_precision <= 10)
                  return typeof(Int32);
               if(info.numeric_scale == 0 && info.numeric_precision <= 19)
                  return typeof(Int64);
               return typeof(Double);
            case "float":
            case "binary_float":
            case "binary_double": return typeof(Double);
            // Oracle compares text case-sensitively.
            case "nvarchar2":
            case "nchar":
            case "nclob": return typeof(UStringCS);
            case "varchar2":
            case "char":
            case "clob": return typeof(AStringCS);
            case "raw": return typeof(Guid);
            default: return typeof(string);
         }
      }

      public string ColumnTypeAutoIncrement()
      {
         return "number(19) generated by default as identity not null";
      }

      /// <summary>Oracle defaults have no name.</summary>
      public string DefaultConstraint(string constraintName, string expression)
      {
         return $"default {expression}";
      }

      public string DropDefaultConstraint(TableColumn column)
      {
         return $"alter table {TableName(column.Table._Schema_, column.Table._Name_, TableType.Normal)} modify ({QuoteIdentifier(column.Name)} default null)";
      }

      public string DropIndexIfExists(ITable _table, string indexName)
      {
         return If(
            $"exists (select 1 from all_indexes where owner = {this.QuoteValue(_table._Schema_)} and index_name = {this.QuoteValue(indexName)})",
            BatchExecuteImmediate(false, $"drop index {QuoteIdentifier(_table._Schema_)}.{QuoteIdentifier(indexName)}"));
      }

      public string CreateIndexIfNotExists(ITable _table,
                                           string? indexType,
                                           string indexName,
                                           string? condition,
                                           params object[] columns)
      {
         // Oracle has neither filtered nor clustered indexes: the condition and those words are
         // left out.
         var type = string.Join(" ", (indexType ?? "").Split(' ').Where(w => w.Length > 0 && !w.EqualsI("clustered") && !w.EqualsI("nonclustered")));
         if(type.Length > 0)
            type += " ";
         return If(
            $"not exists (select 1 from all_indexes where owner = {this.QuoteValue(_table._Schema_)} and index_name = {this.QuoteValue(indexName)})",
            BatchExecuteImmediate(false, $"create {type}index {QuoteIdentifier(_table._Schema_)}.{QuoteIdentifier(indexName)} on {_table} ({string.Join(", ", columns)})"));
      }

      /// <summary>
      /// PL/SQL takes no subquery in an if, so the condition is evaluated by a select first.
      /// </summary>
      public string If(string condition, string body, string? elseBody = null)
      {
         return $@"
declare
  cond_ number;
begin
select case when {condition} then 1 else 0 end into cond_ from dual;
if cond_ = 1 then
{body}
{(string.IsNullOrEmpty(elseBody) ? "" : $@"else
{elseBody}
")}end if;
end;
";
      }

      /// <summary>
      /// Each statement runs through execute immediate, so DDL can be part of one PL/SQL block;
      /// block wraps them in begin/end.
      /// </summary>
      public string BatchExecuteImmediate(bool block, params string[] queries)
      {
         var statements = string.Join("\r\n", queries.Where(q => !string.IsNullOrWhiteSpace(q))
            .Select(q => $"execute immediate {this.QuoteValue(q.Trim().TrimEnd(';'))};"));
         return block ? $"begin\r\n{statements}\r\nend;" : statements;
      }

      public string AddColumn()
      {
         return "add";
      }

      public string NewGuid()
      {
         return "sys_guid()";
      }

      public string UtcNow()
      {
         return "sys_extract_utc(systimestamp)";
      }

      /// <summary>Oracle does not take "as" before a table alias.</summary>
      public string AliasSyntax => " ";

      /// <summary>Oracle stores '' as null, so a single space stands in for an empty string.</summary>
      public string Empty => " ";

      public string TRUE => "1";

      public string FALSE => "0";

      public string Top(object o)
      {
         return "";
      }

      public string Limit(object o)
      {
         return FormattableString.Invariant($"fetch first {o} rows only");
      }

      public string Length(object o)
      {
         return FormattableString.Invariant($"length({o})");
      }

      public string Concat(params object[] values)
      {
         return string.Join(" || ", values);
      }

      /// <summary>The list parameter is a SYS.ODCI*LIST collection (see OdciNumberList).</summary>
      public string ArrayContainsValue<T>(Parameter<IList<T>> parameter, object value)
      {
         return FormattableString.Invariant($"{value} in (select column_value from table({parameter}))");
      }

      public string EscapeLikePatternValue(string value)
      {
         return value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
      }

      public string CaseSensitiveCollation => "BINARY";
      public string CaseInsensitiveCollation => "BINARY_CI";

      public string Insert(ITable? _table, bool output, (TableColumn Col, object value)[] pairs)
      {
         if(output)
            throw new NotSupportedException("Oracle has no output of the inserted row here.");
         var into = _table == null ? "" : $" into {_table}";
         return $@"
insert{into} ({string.Join(",", pairs.Select(p => QuoteIdentifier(p.Col.Name)))}) values ({string.Join(",", pairs.Select(p => Convert.ToString(p.value, CultureInfo.InvariantCulture)))})
";
      }

      public string Upsert(ITable _table, (TableColumn Col, object value)[] keys, (TableColumn Col, object value)[] insert, bool updateAll, (TableColumn Col, object value)[] update)
      {
         if(updateAll)
            update = insert;
         var values = keys.Concat(insert).ToArray();
         var alias = _table._Alias_ ?? "t_";
         var src = "_" + alias;
         string Col((TableColumn Col, object value) p) => QuoteIdentifier(p.Col.Name);
         var valuesString = string.Join(", ", values.Select(pair => FormattableString.Invariant($"{pair.value} as {Col(pair)}")));
         var onString = string.Join(" and ", keys.Select(pair => $"{alias}.{Col(pair)} = {src}.{Col(pair)}"));
         var updateString = update.Length == 0 ? "": $@"
when matched then
update set {string.Join(", ", update.Select(pair => FormattableString.Invariant($"{alias}.{Col(pair)} = {src}.{Col(pair)}")))}";
         return $@"
merge into {TableName(_table._Schema_, _table._Name_, TableType.Normal)} {alias}
using (select {valuesString} from dual) {src}
on ({onString}){updateString}
when not matched then
insert ({string.Join(",", values.Select(Col))}) values ({string.Join(",", values.Select(p => $"{src}.{Col(p)}"))})
";
      }

      public string DeleteWithJoin(ITable table, JoinDefn join, string? condition)
      {
         string JoinRecursive(JoinDefn j)
         {
            object prevTableName = j.Previous == null ? j.Conditions[0].Item1.Table : JoinRecursive(j.Previous);
            var onString = string.Join(" and ", j.Conditions.Select(c => $"{c.Item1} = {c.Item2}"));
            return string.Format("{0} {1} {2} on {3}", prevTableName, j.JoinType, j.Conditions[0].Item2.Table, onString);
         }

         var whereCondition = string.IsNullOrEmpty(condition) ? "": "where " + condition;
         return $@"
delete from {TableName(table._Schema_, table._Name_, TableType.Normal)}
where rowid in (select {table._Alias_}.rowid from {JoinRecursive(join)} {whereCondition})
";
      }

      public string UpdateWithJoin(ITable table, string setValues, string src, string condition)
      {
         throw new NotSupportedException("Oracle has no update with a join; use Upsert.");
      }

      public Q GetQueryStore<Q>() where Q: class, IQueryStore, new()
      {
         return QueryStoreBase<Q>.Get<OracleDialect>(this);
      }

      /// <summary>
      /// By the ORA- code of the message: 00054 resource busy, 00001 unique constraint violated,
      /// 08177 cannot serialize access, 00060 deadlock.
      /// </summary>
      public SqlErrorType ClassifyException(Exception ex)
      {
         if(ex.GetType().FullName == "Oracle.DataAccess.Client.OracleException")
         {
            var message = ex.Message ?? "";
            if(message.Contains("ORA-00054")) return SqlErrorType.LockNotAvailable;
            if(message.Contains("ORA-00001")) return SqlErrorType.Duplicate;
            if(message.Contains("ORA-08177")) return SqlErrorType.PriorStateChanged;
            if(message.Contains("ORA-00060")) return SqlErrorType.Transient;
         }
         return SqlErrorType.Unknown;
      }

      public TableColumnInfo GetTableColumnInfo(DbColumnInformation col)
      {
         var t = DbType(col);
         var len = col.character_maximum_length;
         var usage = col.is_auto_increment ? TableColumnType.AutoIncrement : t.ToColumnType();
         var type = col.data_type.ToLowerInvariant();
         return new TableColumnInfo
         {
            Name = col.column_name,
            DbType = col.data_type + (len == null ? "": $"({len.Value})"),
            IsAscii = usage == TableColumnType.String ? !type.StartsWith("n") : default(bool?),
            CaseSensitive = usage == TableColumnType.String ? true : default(bool?),
            Length = len,
            Nullable = col.is_nullable == "YES",
            DefaultValue = string.IsNullOrEmpty(col.column_default) ? null: col.column_default.Trim().Trim('\''),
            Usage = usage,
            DbGenerated = col.is_db_generated
         };
      }

      public string SchemasNamesQuery()
      {
         return "select username as schema_name from all_users where oracle_maintained = 'N' and username <> 'sk' order by username";
      }

      public string TableNamesQuery(string schemaName, bool viewsAlso)
      {
         var views = viewsAlso ? " union select view_name as name from all_views where owner = " + schemaName : "";
         return "select name from (select table_name as name from all_tables where owner = " + schemaName + views + ") order by name";
      }

      public string ColumnInformationQuery(string schemaName, string tableName)
      {
         return "select table_name, column_name, data_default as column_default, case when nullable = 'Y' then 'YES' else 'NO' end as is_nullable, data_type, case when data_type like '%CHAR%' then char_length end as character_maximum_length, data_precision as numeric_precision, data_scale as numeric_scale, collation as collation_name, case when identity_column = 'YES' then 1 else 0 end as is_auto_increment, case when virtual_column = 'YES' then 1 else 0 end as is_db_generated from all_tab_cols where hidden_column = 'NO' and owner = " + schemaName + " and (" + tableName + " is null or table_name = " + tableName + ") order by table_name, column_name";
      }

      public string IndexInformationQuery(string schemaName, string tableName, string reportAll)
      {
         return $@"
select i.table_name, i.index_name, c.column_name, c.descend as ""order"", 'KEY' as column_type,
       cast(null as varchar2(1)) as filter_definition,
       case when i.uniqueness = 'UNIQUE' then 1 else 0 end as is_unique,
       case when k.constraint_type = 'P' then 1 else 0 end as is_primary_key, 0 as is_clustered
from all_indexes i
join all_ind_columns c on c.index_owner = i.owner and c.index_name = i.index_name
left join all_constraints k on k.owner = i.owner and k.index_name = i.index_name and k.constraint_type in ('P', 'U')
where ({reportAll} = {TRUE} or k.constraint_type is null)
and i.owner = {schemaName} and (i.table_name = {tableName} or {tableName} is null)
order by i.table_name, i.index_name, c.column_position
";
      }

      public string TriggerInformationQuery(string schemaName)
      {
         return $@"
select owner as schema_name, table_name, trigger_name, trigger_body as trigger_definition, '' as function_name,
       case when trigger_type = 'INSTEAD OF' then 1 else 0 end as is_instead_of_trigger,
       case when status = 'DISABLED' then 1 else 0 end as is_disabled
from all_triggers
where owner = {schemaName}
order by owner, table_name, trigger_name
";
      }

      public string DefaultConstraintNamesQuery(string schemaName, string tableName)
      {
         return "select column_name, cast(null as varchar2(1)) as constraint_name from all_tab_columns where data_default is not null and owner = " + schemaName + " and table_name = " + tableName;
      }
   }
}
