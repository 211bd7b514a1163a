using System.Windows;

namespace MigrateData
{
	public class ImportFromDatabaseContext: MigrateContextBase
	{
		public const string Operation = "ImportFromDatabase";

		public ImportFromDatabaseContext(Window parent) : base(parent)
		{
		}

		/// <summary>
		/// Reads from the PrilaNexMigrationSource key and writes to the PrilaNex key.
		/// </summary>
		protected override string dbSourceKey => "PrilaNexMigrationSource";
		protected override string dbTargetKey => "PrilaNex";
	}
}
