using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Sql;

namespace MigrateData
{
	/// <summary>
	/// The DDL that makes a target table match the source's definition (Change table): a CREATE
	/// TABLE when the target does not exist, else the column and index changes that
	/// CopyTable.InitAndValidate reports (drop, add, change).
	/// </summary>
	public static class DataDefinitionQueries
	{
		public static string CreateTableSql(ISqlDialect dialect, DbTableInfo source, DbTableInfo target)
		{
			var table = $"{dialect.QuoteIdentifier(source.Schema)}.{dialect.QuoteIdentifier(source.Table)}";
			var sb = new StringBuilder();
			if (target == null)
			{
				sb.AppendLine($"CREATE TABLE {table} (");
				sb.AppendLine(string.Join(",\r\n", source.BaseColumns.Select(c => "    " + ColumnSql(dialect, c))));
				sb.AppendLine(");");
				foreach (var index in source.Indexes ?? new TableIndexInfo[0])
					sb.AppendLine(IndexSql(dialect, table, source.Table, index));
				return sb.ToString();
			}

			var sourceColumns = source.BaseColumns.ToDictionary(c => c.Name, System.StringComparer.OrdinalIgnoreCase);
			var targetColumns = target.BaseColumns.ToDictionary(c => c.Name, System.StringComparer.OrdinalIgnoreCase);
			var sourceIndexes = (source.Indexes ?? new TableIndexInfo[0]).ToLookup(i => i.InfoWithoutName());
			var targetIndexes = (target.Indexes ?? new TableIndexInfo[0]).ToLookup(i => i.InfoWithoutName());

			// Indexes whose shape changed go first, since they may hold columns about to change.
			foreach (var index in target.Indexes ?? new TableIndexInfo[0])
				if (!sourceIndexes.Contains(index.InfoWithoutName()))
					sb.AppendLine(index.Type == TableIndexType.PrimaryKey
						? $"ALTER TABLE {table} DROP CONSTRAINT {dialect.QuoteIdentifier(index.Name)};"
						: DropIndexSql(dialect, table, source.Schema, index.Name));
			foreach (var column in target.BaseColumns)
				if (!sourceColumns.ContainsKey(column.Name))
					sb.AppendLine($"ALTER TABLE {table} DROP COLUMN {dialect.QuoteIdentifier(column.Name)};");
			foreach (var column in source.BaseColumns)
			{
				if (!targetColumns.TryGetValue(column.Name, out var existing))
					sb.AppendLine($"ALTER TABLE {table} ADD {ColumnSql(dialect, column)};");
				else if (!existing.CompareDbPropsWith(column, new StringBuilder()))
					sb.AppendLine(AlterColumnSql(dialect, table, column));
			}
			foreach (var index in source.Indexes ?? new TableIndexInfo[0])
				if (!targetIndexes.Contains(index.InfoWithoutName()))
					sb.AppendLine(IndexSql(dialect, table, source.Table, index));
			return sb.ToString();
		}

		static string TypeSql(ISqlDialect dialect, TableColumnInfo column) =>
			column.DbType + (column.CaseSensitive == true && dialect is SqlServerDialect ? " COLLATE " + dialect.CaseSensitiveCollation : "");

		static string DefaultSql(TableColumnInfo column)
		{
			if (column.DefaultValue == null)
				return "";
			// Defaults come back unquoted for strings; numbers and function calls stay as they are.
			var numeric = double.TryParse(column.DefaultValue, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _);
			var isCall = column.DefaultValue.EndsWith(")");
			return " DEFAULT " + (numeric || isCall ? column.DefaultValue : column.DefaultValue.Value());
		}

		static string ColumnSql(ISqlDialect dialect, TableColumnInfo column) =>
			$"{dialect.QuoteIdentifier(column.Name)} {TypeSql(dialect, column)}{(column.Nullable ? " NULL" : " NOT NULL")}{DefaultSql(column)}";

		static string AlterColumnSql(ISqlDialect dialect, string table, TableColumnInfo column)
		{
			var name = dialect.QuoteIdentifier(column.Name);
			if (dialect is SqlServerDialect)
				return $"ALTER TABLE {table} ALTER COLUMN {name} {TypeSql(dialect, column)}{(column.Nullable ? " NULL" : " NOT NULL")};";
			return $"ALTER TABLE {table} ALTER COLUMN {name} TYPE {column.DbType} USING {name}::{column.DbType}, " +
				$"ALTER COLUMN {name} {(column.Nullable ? "DROP" : "SET")} NOT NULL, " +
				(column.DefaultValue == null ? $"ALTER COLUMN {name} DROP DEFAULT;" : $"ALTER COLUMN {name} SET{DefaultSql(column)};");
		}

		static string DropIndexSql(ISqlDialect dialect, string table, string schema, string name) =>
			dialect is SqlServerDialect
				? $"DROP INDEX {dialect.QuoteIdentifier(name)} ON {table};"
				: $"DROP INDEX {dialect.QuoteIdentifier(schema)}.{dialect.QuoteIdentifier(name)};";

		static string IndexSql(ISqlDialect dialect, string table, string tableName, TableIndexInfo index)
		{
			var columns = string.Join(", ", index.Columns.Select(c => dialect.QuoteIdentifier(c.Name) + (c.Order == TableIndexColumnOrder.Desc ? " DESC" : " ASC")));
			var name = dialect.QuoteIdentifier(string.IsNullOrEmpty(index.Name) ? "IX_" + tableName + "_" + string.Join("_", index.Columns.Select(c => c.Name)) : index.Name);
			var clustered = dialect is SqlServerDialect ? (index.Clustered ? " CLUSTERED" : " NONCLUSTERED") : "";
			// PostgreSQL and Oracle take no column order in a key constraint.
			if (index.Type == TableIndexType.PrimaryKey)
				return $"ALTER TABLE {table} ADD CONSTRAINT {name} PRIMARY KEY{clustered} ({(dialect is SqlServerDialect ? columns : string.Join(", ", index.Columns.Select(c => dialect.QuoteIdentifier(c.Name))))});";
			return $"CREATE {(index.Type == TableIndexType.Unique ? "UNIQUE " : "")}INDEX {name} ON {table} ({columns});";
		}
	}
}
