using System;
using System.Collections.Generic;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// The DDL that makes a table match its definition: the whole table when there is no old
    /// definition, otherwise the columns the old one lacks. Empty when nothing changes.
    /// </summary>
    internal class CreateTableQuery : PrivateQuery<DBNull>
    {
        public static string Sql(ISqlDialect dialect, TableViewInfo info, TableViewInfo oldInfo)
        {
            string Q(string n) => dialect.QuoteIdentifier(n);
            var table = dialect.TableName(info.Schema, info.Table, TableType.Normal);
            var columns = info.BaseColumns ?? new TableColumnInfo[0];
            string Definition(TableColumnInfo c)
            {
                var type = c.Usage == TableColumnType.AutoIncrement ? dialect.ColumnTypeAutoIncrement() : (string.IsNullOrEmpty(c.DbType) ? ColumnType(dialect, c) : c.DbType);
                var def = $"{Q(c.Name)} {type}";
                if (c.Usage != TableColumnType.AutoIncrement)
                    def += c.Nullable && !c.IsKey ? " null" : " not null";
                if (!string.IsNullOrEmpty(c.DefaultValue))
                    def += " default " + (c.Usage == TableColumnType.Text ? dialect.QuoteValue(c.DefaultValue) : c.DefaultValue);
                return def;
            }
            if (oldInfo == null)
            {
                var keys = columns.Where(c => c.IsKey).Select(c => Q(c.Name)).ToList();
                var key = keys.Count == 0 ? "" : $",\r\nconstraint {Q($"PK_{info.Schema}_{info.Table}")} primary key ({string.Join(", ", keys)})";
                return $"create table {table}\r\n(\r\n{string.Join(",\r\n", columns.Select(Definition))}{key}\r\n);";
            }
            var existing = new HashSet<string>((oldInfo.BaseColumns ?? new TableColumnInfo[0]).Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            var added = columns.Where(c => !existing.Contains(c.Name)).ToList();
            return string.Join("\r\n", added.Select(c => $"alter table {table} {dialect.AddColumn()} {Definition(c)};"));
        }

        static string ColumnType(ISqlDialect dialect, TableColumnInfo c)
        {
            switch (c.Usage)
            {
                case TableColumnType.Boolean: return dialect.ColumnType<bool>();
                case TableColumnType.Integer: return dialect.ColumnType<int>();
                case TableColumnType.BigInteger: return dialect.ColumnType<long>();
                case TableColumnType.DateTime:
                case TableColumnType.DateOnly: return dialect.ColumnType<DateTime>();
                case TableColumnType.Text:
                case TableColumnType.HighCard:
                case TableColumnType.LowCard:
                    var len = c.Length ?? 0;
                    if (c.IsAscii == true)
                        return c.CaseSensitive == true ? dialect.ColumnType<AStringCS>(len) : dialect.ColumnType<AStringCI>(len);
                    return c.CaseSensitive == true ? dialect.ColumnType<UStringCS>(len) : dialect.ColumnType<UStringCI>(len);
                default: return dialect.ColumnType<double>();
            }
        }
    }
}
