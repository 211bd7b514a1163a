/*
 * Lists the tables of one database schema for picking and adds the picked ones to a
 * MigrationConfigContext. The existing set holds names of this schema's tables already in the
 * configuration. The view filter hides those tables and any that do not match the search text, and
 * the checked counts ignore them. Refresh rebuilds that set, and it must run after config.Tables
 * changes so the view stays in step. Each DbTable reports a user check through UpdateAllChecked,
 * which derives the tri-state AllChecked.
 */
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;

namespace MigrateData
{
	public class DbSchema: PropertyChangedNotifier
	{
		MigrationConfigContext config;
		public ICollectionView TablesView;
		private HashSet<string> existing = new HashSet<string>();

		public DbSchema(MigrationConfigContext config, string name, List<string> tables)
		{
			this.config = config;
			this.Name = name;
			this.Tables = tables.Select(t => new DbTable(this, t)).ToList();
			// The default view is shared by bindings to the same list, so they all see this
			// filter.
			TablesView = CollectionViewSource.GetDefaultView(Tables);
			TablesView.Filter = FilterTables;

			this.AddToConfigCommand = new DelegateCommand(OnAddToConfig);

			Refresh();
		}

		public void Refresh()
		{
			this.existing = new HashSet<string>(
				config.Tables.Where(t => t.Schema == this.Name).Select(t => t.Table)
			);

			TablesView.Refresh();
		}

		public string Name { get; }
		public List<DbTable> Tables { get; }
		public DelegateCommand AddToConfigCommand { get; }

		private void OnAddToConfig(DelegateCommand command)
		{
			// Each checked table that is not yet configured gets an empty filter, empty batch
			// columns and the None delete rule. Refresh then hides the added tables.
			foreach (var table in Tables)
				if (!existing.Contains(table.Name) && table.IsChecked)
					config.Tables.Add(new CopyTableItem(config, this.Name, table.Name, "", "None", ""));
			Refresh();
		}

		private string _SearchTableText;
		public string SearchTableText
		{
			get => _SearchTableText;
			set
			{
				// Trimmed so that surrounding spaces do not break the substring match. A null
				// value would throw here.
				_SearchTableText = value.Trim();
				TablesView.Refresh();
				RaisePropertyChanged("SearchTableText");
			}
		}

		private bool FilterTables(object item)
		{
			var table = (DbTable)item;
			if (existing.Contains(table.Name)) return false;
			if (!string.IsNullOrWhiteSpace(SearchTableText) && table.Name.IndexOf(SearchTableText, StringComparison.OrdinalIgnoreCase) < 0)
				return false;
			return true;
		}

		public bool? _AllChecked;
		public bool? AllChecked
		{
			get => _AllChecked;
			set
			{
				// Any value other than true, including null from a three-state checkbox, becomes
				// false. The new value is applied to every table, hidden ones included, and
				// SetChecked avoids one recount per table.
				_AllChecked = value == true;
				foreach (var t in Tables)
					t.SetChecked(_AllChecked.Value);
				RaisePropertyChanged("AllChecked");
				RaisePropertyChanged("CheckedCount");
			}
		}

		public int CheckedCount
		{
			get => Tables.Count(t => !existing.Contains(t.Name) && t.IsChecked);
		}

		public void UpdateAllChecked()
		{
			int cntChecked = 0;
			int cntNotChecked = 0;
			foreach (var table in Tables)
				if (!this.existing.Contains(table.Name))
					if (table.IsChecked)
						cntChecked++;
					else
						cntNotChecked++;
			// For example, 3 visible tables with 2 checked give null. If all are checked, or none
			// are visible, the result is true.
			if (cntNotChecked == 0)
				this._AllChecked = true;
			else if (cntChecked == 0)
				this._AllChecked = false;
			else
				this._AllChecked = null;
			RaisePropertyChanged("AllChecked");
			RaisePropertyChanged("CheckedCount");
		}
	}

	public class DbTable: PropertyChangedNotifier
	{
		public DbTable(DbSchema schema, string tableName)
		{
			Schema = schema;
			Name = tableName;
		}

		public DbSchema Schema { get; }
		public string Name { get; }

		bool _IsChecked;
		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				_IsChecked = value;
				Schema.UpdateAllChecked();
				RaisePropertyChanged("IsChecked");
			}
		}

		public void SetChecked(bool isChecked)
		{
			this._IsChecked = isChecked;
			RaisePropertyChanged("IsChecked");
		}
	}

}
