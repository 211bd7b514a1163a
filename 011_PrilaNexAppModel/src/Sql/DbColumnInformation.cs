using System.Linq;

namespace PrilaNex.AppModel.Sql
{
	public struct TableColumnGroup
	{
		public TableColumnGroup(params TableColumn[] columns) { Columns = columns; }
		public TableColumn[] Columns { get; }
		public string References(string suffix, params TableColumn[] keyColumns)
		{
			// The key name uses only the first column of each side, so "Order" referencing
			// "Customer" in schema "dbo" gives FK_dbo_Order_Customer. A second key between the
			// same two tables needs a suffix to get a distinct name. Both arrays must be
			// non-empty.
			var keyName = string.Join("_", "FK", Columns[0].Table._Schema_, Columns[0].Table._Name_, keyColumns[0].Table._Name_);
			if (!string.IsNullOrEmpty(suffix)) keyName += "_" + suffix;
			// SQL pairs the local and referenced columns by position, so Columns and keyColumns
			// must be in matching order and of equal count.
			return string.Format("constraint {0} foreign key ({1}) references {2} ({3})",
				keyName, string.Join(", ", Columns), keyColumns[0].Table,
				string.Join(", ", keyColumns));
		}
		public string References(params TableColumn[] keyColumns)
		{
			return References("", keyColumns);
		}
	}
    public class QueryUtils
    {
        protected ISqlDialect Dialect;

        protected string Q(string identifier)
        {
            return Dialect.QuoteIdentifier(identifier);
        }

		protected string V(string value)
		{
			return Dialect.QuoteValue(value);
		}

    }

    public class QueryBase : QueryUtils
    {
		public class Wrapper
		{
			string expr;
			ISqlDialect dialect;
			public Wrapper(string expr, ISqlDialect dialect)
			{
				this.expr = expr;
				this.dialect = dialect;
			}
			public override string ToString() => expr;
			public string As(string name) => expr + " as " + dialect.QuoteIdentifier(name);
		}
		/// <summary>
		/// Lets an expression be aliased with dialect quoting, e.g. _("count(*)").As("n") gives
		/// "count(*) as " plus the quoted n.
		/// </summary>
		protected Wrapper _(string expression) => new Wrapper(expression, Dialect);


		protected string BlobLength(TableColumn column)
		{
			// Every branch maps null to 0. On PostgreSQL the column holds a large-object id, so a
			// null or '0' id means no object and sk.lo_size is not called.
			if (Dialect is SqlServerDialect)
				return $"isnull(datalength({column}), 0)";
			else if (Dialect is PostgreSqlDialect)
				return $"case when {column} is null or {column} = '0' then 0 else sk.lo_size({column}) end";
			else
				return $"coalesce(lengthb({column}), 0)";
		}

		protected string TextLength(TableColumn column)
		{
			// Character counts are doubled on SQL Server and the fallback dialect, so 10
			// characters give 20. The PostgreSQL branch returns the plain character count.
			if (Dialect is SqlServerDialect)
				return $"isnull(len({column}) * 2, 0)";
			else if (Dialect is PostgreSqlDialect)
				return $"case when {column} is null or {column} = '0' then 0 else length({column}) end";
			else
				return $"coalesce(length({column}) * 2, 0)";
		}

		public static (TableColumn, object)[] Pairs(params (TableColumn, object)[] pairs)
		{
			return pairs;
		}

		protected string Concat(params object[] values)
		{
			return Dialect.Concat(values);
		}

		/// <summary>
		/// Oracle cannot run several DDL statements as one plain batch, so they are wrapped by
		/// BatchExecuteImmediate. Other dialects take them joined by CRLF.
		/// </summary>
		protected string BatchForDDL(params string[] queries)
		{
			if (Dialect is OracleDialect)
				return OracleDialect.Instance.BatchExecuteImmediate(true, queries);
			else
				return string.Join("\r\n", queries);
		}

		protected string TRUE
		{
			get
			{
				return Dialect.TRUE;
			}
		}

		protected string FALSE
		{
			get
			{
				return Dialect.FALSE;
			}
		}

		protected string EMPTY
		{
			get
			{
				// Oracle stores '' as null, so a single space stands in for an empty string there.
				return (Dialect is OracleDialect) ? "' '" : "''";
			}
		}

		protected string BeginBlock
		{
			get
			{
				// Empty outside Oracle, so a query template can always include BeginBlock/EndBlock
				// whatever the dialect.
				return (Dialect is OracleDialect) ? "begin" : "";
			}
		}

		protected string EndBlock
		{
			get
			{
				return (Dialect is OracleDialect) ? "end;" : "";
			}
		}

		/// <summary>
		/// Outside Oracle this yields nothing, so the following select returns its rows directly.
		/// </summary>
		protected string RefCursor(Parameter<Oracle.DataAccess.Client.OracleRefCursor> c) => (Dialect is OracleDialect) ? $"open {c} for " : "";

		protected string Top(object o) => Dialect.Top(o);
		protected string Limit(object o) => Dialect.Limit(o);
		protected string Length(object o) => Dialect.Length(o);
	}

	/// <summary>
	/// Contains all the queries made available from the Frame app logic layer.
	/// Dynamic query generation goes here.
	/// </summary>
	public class PublicQuery<T> : QueryBase
    {
	}

	/// <summary>
	/// Contains queries used within the frame app logic, otherwise should not be used in client code.
	/// Dynamic query generation goes here.
	/// </summary>
	public class PrivateQuery<T> : QueryBase
    {
    }

	/// <summary>
	/// Contains queries which are shared between the frame app logic layer and the apps layer.
	/// Dynamic query generation goes here.
	/// </summary>
	public class InternalQuery<T> : QueryBase
    {
	}

	/// <summary>
	/// Contains all the queries made available from the Apps layer.
	/// Dynamic query generation goes here.
	/// </summary>
	public class PrivateAccessQuery<T> : QueryBase
    {
    }

	/// <summary>
	/// Contains all the queries made available from the Apps layer.
	/// Dynamic query generation goes here.
	/// </summary>
	public class AccessQuery<T> : QueryBase
    {
    }

	/// <summary>
	/// Contains queries intended to be used by special tools with full access to the application data.
	/// Dynamic query generation goes here.
	/// </summary>
	public class FullAccessQuery<T> : QueryBase
    {
    }
}
