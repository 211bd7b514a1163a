/*
 * Holds SQL text under string keys, filled once per query-store type and dialect type, plus plain
 * row classes for column, constraint, index and trigger metadata. QueryStoreBase.Get hands out a
 * lazily built instance: the first caller creates it, sets its dialect, runs the subclass
 * Initialize to fill the dictionary, and only then publishes it. Later callers get that same
 * instance. DbIndexInformation.Essential turns the rows of one index into a short text summary.
 */
using Oracle.DataAccess.Client;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace PrilaNex.AppModel.Sql
{
	public abstract class QueryStoreBase<Q> : IQueryStore
		where Q : class, IQueryStore, new()
	{
		ISqlDialect _Dialect;

		public string this[string key]
		{
			get
			{
				// An unknown key throws KeyNotFoundException from the dictionary.
				return dictionary[key];
			}
			protected set
			{
				// Add throws on a duplicate key, so Initialize may set each key only once.
				dictionary.Add(key, value);
			}
		}

		public ISqlDialect Dialect => _Dialect;

		protected abstract void Initialize();

		void IQueryStore.Initialize()
		{
			Initialize();
		}

		internal static Q Get<T>(T dialect)
			where T : ISqlDialect
		{
			return Cache<T>.Get(dialect);
		}

		class Cache<T> where T : ISqlDialect
		{
			/// <summary>
			/// Cache&lt;T&gt; is a nested generic class, so this field exists once per pair of
			/// store type Q and dialect type T; a later call with another dialect object of the
			/// same type still gets the first store.
			/// </summary>
			static volatile Q _instance;
			static readonly object instanceLock = new object();
			public static Q Get(T dialect)
			{
				if (_instance == null)
				{
					lock (instanceLock)
					{
						// Checked again under the lock so two threads that both saw null build
						// only one instance.
						if (_instance == null)
						{
							var instance = new Q();
							((instance as QueryStoreBase<Q>)._Dialect) = dialect;
							instance.Initialize();
							// Assigned only after Initialize has run, so threads reading the
							// volatile field without the lock see either null or a filled
							// dictionary.
							_instance = instance;
						}
					}
				}
				return _instance;
			}
		}

		protected QueryStoreBase()
		{
		}

		Dictionary<string, string> dictionary = new Dictionary<string, string>();
	}



	#region : Metadata Query Containers :

	public class DbColumnInformation
	{
		public string table_name { get; set; }
		public string column_name { get; set; }
		public string column_default { get; set; }
		public string is_nullable { get; set; }
		public string data_type { get; set; }
		public int? character_maximum_length { get; set; }
		public int? numeric_precision { get; set; }
		public int? numeric_scale { get; set; }
		public string collation_name { get; set; }
		public bool is_auto_increment { get; set; }
		public bool is_db_generated { get; set; }
	}

	public class DbColumnCustomMetadata
	{
		public string table_name { get; set; }
		public string column_name { get; set; }
		public string property_name { get; set; }
		public string property_value { get; set; }
	}

	public class DbConstraintInformation
	{
		public string constraint_name { get; set; }
		public string table_name { get; set; }
		public string column_name { get; set; }
		public int ordinal_position { get; set; }
		public string unique_constraint_name { get; set; }
		public string match_option { get; set; }
		public string update_rule { get; set; }
		public string delete_rule { get; set; }
		public string constraint_type { get; set; }
	}

	public class DbDefaultConstraintInformation
	{
		public string column_name { get; set; }
		public string constraint_name { get; set; }
	}

	public class DbIndexInformation
	{
		public string table_name { get; set; }
		public string index_name { get; set; }
		public string column_name { get; set; }
		public string order { get; set; }
		public string column_type { get; set; }
		public string filter_definition { get; set; }
		public bool is_primary_key { get; set; }
		public bool is_unique { get; set; }
		public bool is_clustered { get; set; }

		public static string Essential(IEnumerable<DbIndexInformation> cols)
		{
			// Index-wide traits (kind, filter) come from the first row; an empty sequence throws.
			var first = cols.First();
			var type =
				first.is_primary_key ? (first.is_clustered ? "primary clustered" : "primary non-clustered") :
				first.is_unique ? "unique" : "index";
			// Only rows whose column_type is empty or "KEY" become keys; e.g. rows Id/"asc" and
			// Name/"desc" on a unique index give "unique (Id asc, Name desc)".
			var keys = string.Join(", ", from c in cols where string.IsNullOrEmpty(c.column_type) || c.column_type == "KEY" select c.column_name + " " + c.order);
			return type + " (" + keys + ")" + (string.IsNullOrEmpty(first.filter_definition) ? "" : " where " + first.filter_definition);
		}
	}

	public class DbTriggerInformation
	{
		public string schema_name { get; set; }
		public string table_name { get; set; }
		public string trigger_name { get; set; }
		public string trigger_definition { get; set; }
		public string function_name { get; set; }
		public bool is_instead_of_trigger { get; set; }
		public bool is_disabled { get; set; }
	}
	#endregion

}
