using System;

namespace PrilaNex.AppModel.Sql
{
	/// <summary>
	/// Specifies the database table that a class should link to.
	/// The table may also specify a schema and/or audit table.
	/// </summary>
	[AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
	public sealed class DbTableAttribute : Attribute
	{
		/// <summary>
		/// Sets the database table name.
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// Optionally sets the database schema name.
		/// If omitted (recommended), the schema will not be specified when referring
		/// to the table in SQL.  This may cause problems for non-Oracle/SQL-Server
		/// databases, and it is recommended that they always be provided.
		/// </summary>
		public string Schema { get; set; }

		/// <summary>
		/// Optionally sets the audit table name.
		/// </summary>
		public string AuditName { get; set; }
	}

	/// <summary>
	/// Specifies the database column that a class attribute should link to.
	/// </summary>
	[AttributeUsage(AttributeTargets.Property, Inherited = true, AllowMultiple = false)]
	public sealed class DbColumnAttribute : Attribute
	{
		public string Name { get; set; }
		public int MaxLength { get; set; }
		public bool PrimaryKey { get; set; }
	}

	/// <summary>
	/// Applied to a function return type to indicate the result is based on
	/// versioned record row queries.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = false)]
	public sealed class RecordQueryAttribute : Attribute
	{
		public bool Active { get; set; }
		public bool SpecificVersion { get; set; }
		public bool AllVersions { get; set; }
		public bool Replace { get; set; }
		public bool Sync { get; set; }
	}

	/// <summary>
	/// Rows here are keyed by StartInputId alone; EndInputId is a plain nullable column.
	/// </summary>
	public class RecordBase
	{
		[DbColumn(PrimaryKey = true)]
		public long StartInputId { get; set; }

		[DbColumn]
		public long? EndInputId { get; set; }

	}

	/// <summary>
	/// Applied to a function return type to indicate the result is based on
	/// versioned entity row queries.
	/// </summary>
	[AttributeUsage(AttributeTargets.Method, Inherited = true, AllowMultiple = true)]
	public sealed class EntityQueryAttribute : Attribute
	{
		/// <summary>
		/// Unlike RecordQueryAttribute, this may be applied several times to one method.
		/// </summary>
		public bool Active { get; set; }
		public bool SpecificTime { get; set; }
		public bool SpecificVersion { get; set; }
		public bool AllTimes { get; set; }
		public bool AllVersions { get; set; }
		public bool Replace { get; set; }
		public bool Sync { get; set; }
		public string Alias { get; set; }
	}

	public class EntityBase
	{
		[DbColumn]
		public DateTime StartDate { get; set; }

		[DbColumn(PrimaryKey = true)]
		public long StartInputId { get; set; }

		[DbColumn]
		public DateTime? EndDate { get; set; }

		/// <summary>
		/// Together with StartInputId this forms the two-column key marked on this class.
		/// </summary>
		[DbColumn(PrimaryKey = true)]
		public long? EndInputId { get; set; }

	}
}
