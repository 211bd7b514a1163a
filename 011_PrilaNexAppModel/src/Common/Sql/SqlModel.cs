using System.Collections.Generic;

namespace PrilaNex.AppModel.Sql
{
	/// <summary>A table as the SQL builders name it (see TableBase&lt;T&gt;).</summary>
	public interface ITable
	{
		string _Schema_ { get; }
		string _Name_ { get; }
		/// <summary>The alias, or null when the table prints without one.</summary>
		string _Alias_ { get; }
		ISqlDialect _Dialect_ { get; }
		ITable _WithAlias_();
	}

	/// <summary>
	/// A column of a table. It prints as "alias.column" when its table has an alias, else as the
	/// bare quoted column name.
	/// </summary>
	public struct TableColumn
	{
		public TableColumn(ITable table, string name)
		{
			Table = table;
			Name = name;
		}

		public ITable Table { get; }
		public string Name { get; }

		/// <summary>The name given to the column's default constraint: DF_schema_table_column.</summary>
		public string DefaultConstraintName => $"DF_{Table._Schema_}_{Table._Name_}_{Name}";

		public override string ToString()
		{
			var name = Table._Dialect_.QuoteIdentifier(Name);
			return Table._Alias_ == null ? name : Table._Alias_ + "." + name;
		}
	}

	/// <summary>A named query parameter; it prints as the dialect's placeholder, e.g. @name.</summary>
	public class Parameter<T>
	{
		public Parameter(string name, ISqlDialect dialect)
		{
			Name = name;
			Dialect = dialect;
		}

		public string Name { get; }
		public ISqlDialect Dialect { get; }

		public override string ToString() => Dialect.PlaceHolder(Name);
	}

	/// <summary>A store of named SQL strings, filled once per dialect.</summary>
	public interface IQueryStore
	{
		void Initialize();
	}

	/// <summary>
	/// One join of a chain: JoinType (e.g. "inner join") joins the right table of the first
	/// condition to what the previous join (or the left table of the first condition) gives.
	/// </summary>
	public class JoinDefn
	{
		public JoinDefn Previous { get; set; }
		public string JoinType { get; set; }
		public List<(TableColumn, TableColumn)> Conditions { get; set; }
	}

	/// <summary>Parameter values by name.</summary>
	public class ParameterDictionary
	{
		public ParameterDictionary()
		{
		}

		public ParameterDictionary(ParameterDictionary other)
		{
			foreach (var p in other.Pairs)
				Pairs.Add(p.Key, p.Value);
		}

		public Dictionary<string, object> Pairs { get; } = new Dictionary<string, object>();

		public ParameterDictionary Add(string name, object value)
		{
			Pairs.Add(name, value);
			return this;
		}
	}

	// Column types the dialects map: Unicode (U) or ASCII (A) strings, case-insensitive (CI) or
	// case-sensitive (CS), and binary data kept in the row.
	public sealed class UStringCI { }
	public sealed class UStringCS { }
	public sealed class AStringCI { }
	public sealed class AStringCS { }
	public sealed class InlineByteA { }

	public static class DialectHelper
	{
		/// <summary>A string literal with inner quotes doubled (N'...' on SQL Server); null gives null.</summary>
		public static string QuoteValue(this ISqlDialect dialect, string value)
		{
			if (value == null)
				return "null";
			return (dialect is SqlServerDialect ? "N'" : "'") + value.Replace("'", "''") + "'";
		}
	}
}
