/*
 * Holds one named, typed parameter of a migration configuration as a bindable row and writes it
 * out as a Parameter element. ParTypeOptions is a static list shared by every instance and offers
 * the types to choose from, but the Type setter accepts any string. Deletion uses the owning
 * configuration's command, which takes a ParameterItem.
 */
using PrilaNex.net;
using System.Collections.Generic;
using System.Windows;
using System.Xml.Linq;

namespace MigrateData
{
	public class ParameterItem: PropertyChangedNotifier
	{
		MigrationConfigContext config;

		public ParameterItem(MigrationConfigContext config, string name, string type, string value)
		{
			this.config = config;
			this.Name = name;
			this.Type = type;
			this.Value = value;
		}

		string _Name;
		public string Name
		{
			get => _Name;
			set
			{
				_Name = value;
				RaisePropertyChanged("Name");
			}
		}

		string _Type;
		public string Type
		{
			get => _Type;
			set
			{
				_Type = value;
				RaisePropertyChanged("Type");
			}
		}

		static List<string> _ParTypeOptions = new List<string>() { "ExcelDate", "Text", "Number", "Date" };
		public List<string> ParTypeOptions => _ParTypeOptions;

		string _Value;
		public string Value
		{
			get => _Value;
			set
			{
				_Value = value;
				RaisePropertyChanged("Value");
			}
		}

		// internal methods

		internal XElement ToXElement()
		{
			// SetAttributeValue leaves out attributes whose value is null, so an unset Value
			// produces no value attribute.
			var element = new XElement("Parameter");
			element.SetAttributeValue("name", this.Name);
			element.SetAttributeValue("type", this.Type);
			element.SetAttributeValue("value", this.Value);
			return element;
		}

		/// <summary>
		/// Exposed on each row so a row's delete button can bind to the configuration's single
		/// command.
		/// </summary>
		public DelegateCommand<ParameterItem> DeleteParameterCommand => this.config.DeleteParameterCommand;
	}
}
