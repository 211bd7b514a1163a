/*
 * Holds one table entry of a migration configuration as a bindable row. The row carries the schema
 * and table name, a where filter, a delete rule, batch columns and status text. Setting IsChecked
 * makes the owning MigrationConfigContext recount its checked rows. SetChecked changes the flag
 * without that callback, so the parent can set many rows without a recount for each one.
 * CreateCopyTable turns the row into a CopyInfo for a CopyTable, and ToXElement writes the same
 * fields back as a Table element.
 */
using PrilaNex.net;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Linq;

namespace MigrateData
{
	public class CopyTableItem: PropertyChangedNotifier
	{
		MigrationConfigContext parent;

		public CopyTableItem(MigrationConfigContext parent, string schema, string table, string filter, string deleteCriteria, string batchColumns)
		{
			this.parent = parent;
			this.Schema = schema;
			this.Table = table;
			this.Filter = filter;
			this.DeleteCriteria = deleteCriteria;
			this.BatchColumns = batchColumns;
			this.ChangeTableCommand = new DelegateCommand(OnChangeTable);
		}

		bool _IsChecked = true; // The checkbox is checked the first time an item is added to the config 
		public bool IsChecked
		{
			get => _IsChecked;
			set
			{
				_IsChecked = value;
				// The parent is told before the event is raised, so its aggregate checked state
				// already includes this row when bindings react.
				parent.UpdateAllChecked();
				RaisePropertyChanged("IsChecked");
			}
		}

		public void SetChecked(bool isChecked)
		{
			this._IsChecked = isChecked;
			RaisePropertyChanged("IsChecked");
		}

		public string Schema { get; private set; }
		public string Table { get; private set; }

		string _Filter;
		public string Filter
		{
			get => _Filter;
			set
			{
				_Filter = value;
				RaisePropertyChanged("Filter");
			}
		}

		/// <summary>
		/// Static, so every row shares one list. Rows added from a schema pick start with "None".
		/// </summary>
		static List<string> _DeleteCriteriaOptions = new List<string>() { "None", "NotInSource", "NotInSourceBatches" };
		public List<string> DeleteCriteriaOptions => _DeleteCriteriaOptions;

		string _DeleteCriteria;
		public string DeleteCriteria
		{
			get => _DeleteCriteria;
			set
			{
				_DeleteCriteria= value;
				RaisePropertyChanged("DeleteCriteria");
			}
		}

		string _BatchColumns;
		public string BatchColumns
		{
			get => _BatchColumns;
			set
			{
				_BatchColumns = value;
				RaisePropertyChanged("BatchColumns");
			}
		}

		string _Error;
		public string Error
		{
			get => _Error;
			set
			{
				_Error = value;
				RaisePropertyChanged("Error");
			}
		}

		string _Message;
		public string Message
		{
			get => _Message;
			set
			{
				_Message = value;
				RaisePropertyChanged("Message");
			}
		}

		bool _ChangesRequired;
		public bool ChangesRequired
		{
			get => _ChangesRequired;
			set
			{
				_ChangesRequired = value;
				RaisePropertyChanged("ChangesRequired");
			}
		}
		public DelegateCommand ChangeTableCommand { get; private set; }

		private void OnChangeTable(DelegateCommand command)
		{
			// ApplyOperation supplies the MigrationInfo. On success the row clears
			// ChangesRequired, and any exception is shown in a message box rather than propagated.
			this.parent.migrateContext.ApplyOperation((migrationInfo, __) =>
			{
				try
				{
					CreateCopyTable(migrationInfo).ChangeTable();
					Message = "Changes complete. Retry migration.";
					ChangesRequired = false;
				}
				catch (System.Exception ex)
				{
					MessageBox.Show(ex.Message ?? "", "Error...", MessageBoxButton.OK, MessageBoxImage.Hand);
				}
			});
		}

		public CopyTable CreateCopyTable(MigrationInfo migrationInfo)
		{
			// BatchColumns is split on spaces and commas with empty pieces dropped. For example,
			// "Id, Date" gives ["Id", "Date"] and "" gives an empty array.
			var copyInfo = new CopyInfo
			{
				SchemaName = this.Schema,
				TableName = this.Table,
				WhereClause = this.Filter,
				DeleteCriteria = this.DeleteCriteria,
				BatchColumns = this.BatchColumns.Split(new [] { ' ', ',' }, System.StringSplitOptions.RemoveEmptyEntries)
			};
			return new CopyTable(migrationInfo, copyInfo);
		}

		internal XElement ToXElement()
		{
			var element = new XElement("Table");
			element.SetAttributeValue("schema", this.Schema);
			element.SetAttributeValue("name", this.Table);
			element.SetAttributeValue("filter", this.Filter);
			element.SetAttributeValue("deleteCriteria", this.DeleteCriteria);
			// SetAttributeValue omits an attribute whose value is null, so null fields leave no
			// attribute in the element.
			element.SetAttributeValue("batchColumns", this.BatchColumns);
			return element;
		}

		public DelegateCommand<CopyTableItem> DeleteTableCommand => parent.DeleteTableCommand;
	}
}
