/*
 * Hosts a WPF editor for one database connection entry. The user picks an installed connector,
 * types a connection string or edits its properties one by one, and can test the connection; on
 * accept, the result is written back into the caller's array. DbConnectionContext is the data
 * context. Whenever the connector or the text changes, CreateBuilder rebuilds two connection
 * string builders from the text and refills the property list: one builder holds real values, the
 * other has passwords replaced by asterisks for display. Each ConnectionProperty writes its edits
 * into the builders and calls ReloadProperties, which refreshes the other properties and
 * regenerates both strings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Win32;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.net
{
	public partial class DatabaseConnection : UserControl
	{
		/// <summary>
		/// singleEntry must hold at least one element. Element 0 supplies the initial provider and
		/// connection string and is replaced when the user accepts.
		/// </summary>
		public DatabaseConnection(string name, DbConnectionConfig[] singleEntry)
		{
			InitializeComponent();
			DataContext = new DbConnectionContext(name, singleEntry, this);
		}

		public string GetEntryName()
		{
			return (DataContext as DbConnectionContext).EntryName;
		}

		public class DbConnectionContext : PropertyChangedNotifier
		{
			internal UserControl _parent;
			/// <summary>
			/// The caller's array; only element 0 is read and written.
			/// </summary>
			DbConnectionConfig[] entry;
			string _EntryName;

			public DbConnectionContext(string name, DbConnectionConfig[] entry, DatabaseConnection parent)
			{
				_EntryName = name;
				// An empty name makes the entry-name field visible so the user can type one.
				ShowEntryName = string.IsNullOrEmpty(name);
				_parent = parent;
				this.entry = entry;

				connectors = DatabaseConnectorInfo.GetInstalledConnectors();
				connectorByDisplayName = connectors.ToDictionary(c => c.DisplayName);
				ConnectorNames = connectors.Select(c => c.DisplayName).ToList();

				// If no installed connector matches the stored provider and string, the raw
				// provider name is kept as the display name, and CreateBuilder then sets an error
				// instead of building properties.
				connector = DatabaseConnectorInfo.Match(connectors, entry[0].ProviderName, entry[0].ConnectionString);
				_ConnectorName = connector?.DisplayName ?? entry[0].ProviderName;
				_Connection = entry[0].ConnectionString;
				CreateBuilder();

				// Both views filter the same properties collection, split by IsBasic, so
				// rebuilding that collection refreshes both.
				BasicProperties = new ListCollectionView(properties);
				BasicProperties.Filter = o => ((ConnectionProperty)o).IsBasic;

				AdvancedProperties = new ListCollectionView(properties);
				AdvancedProperties.Filter = o => !((ConnectionProperty)o).IsBasic;

				TestCommand = new DelegateCommand(OnTestCommandExecuted);
				AcceptCommand = new DelegateCommand(OnAccept);
				CancelCommand = new DelegateCommand(OnCancel);
			}

			/// <summary>
			/// Resolved from the control on each access, so it reflects whichever window currently
			/// hosts it.
			/// </summary>
			internal Window parent => Window.GetWindow(_parent);

			public bool ShowEntryName { get; private set; }

			public string EntryName
			{
				get { return _EntryName; }
				set
				{
					_EntryName = value;
					RaisePropertyChanged("EntryName");
				}
			}

			#region Connector

			string _ConnectorName;
			DatabaseConnectorInfo connector;
			List<DatabaseConnectorInfo> connectors;
			Dictionary<string, DatabaseConnectorInfo> connectorByDisplayName;

			public string ConnectorName
			{
				get { return _ConnectorName; }
				set
				{
					// Choosing a different connector discards the current connection text and
					// rebuilds from empty. A name with no installed connector leaves connector
					// null through TryGetValue, so CreateBuilder sets an error.
					if (_ConnectorName == value) return;
					_ConnectorName = value;
					connectorByDisplayName.TryGetValue(_ConnectorName, out connector);
					_Connection = string.Empty;
					CreateBuilder();
					RaisePropertyChanged("IsReadOnly");
					RaisePropertyChanged("ConnectorName");
					RaisePropertyChanged("Connection");
				}
			}

			public List<string> ConnectorNames { get; private set; }

			#endregion

			public bool IsReadOnly => false;

			#region Connection 

			string _Connection;

			public string Connection
			{
				get { return _Connection; }
				set
				{
					_Connection = value ?? string.Empty;
					// The result of Match decides the connector for the new text, and a different
					// match updates the shown name. When nothing matches under the OLE DB or ODBC
					// connectors, the name becomes that invariant so CreateBuilder can report the
					// missing provider or driver. connector takes the match, possibly null, before
					// the rebuild.
					DatabaseConnectorInfo matched = DatabaseConnectorInfo.Match(connectors, connector?.Invariant ?? ConnectorName, _Connection);

					if (matched != null)
					{
						if (matched != connector)
							_ConnectorName = matched.DisplayName;
					}
					else if (connector?.Invariant == "System.Data.OleDb")
						_ConnectorName = "System.Data.OleDb";
					else if (connector?.Invariant == "System.Data.Odbc")
						_ConnectorName = "System.Data.Odbc";

					connector = matched;
					CreateBuilder();
					RaisePropertyChanged("ConnectorName");
					RaisePropertyChanged("Connection");
				}
			}

			string _Password;
			string _MaskedConnection;

			public string MaskedConnection
			{
				get { return _MaskedConnection; }
				set
				{
					// The current password is captured before the rebuild, because the masked text
					// carries only asterisks; LoadPropertyFromBuilder writes the captured value
					// back into the real builder. It is cleared afterwards so later rebuilds don't
					// reuse it.
					_Password = properties.FirstOrDefault(p => p.PropType == DatabaseConnectorPropertyType.Password)?.Value ?? "";
					_Connection = value ?? string.Empty;
					_MaskedConnection = value ?? string.Empty;
					DatabaseConnectorInfo matched = DatabaseConnectorInfo.Match(connectors, connector?.Invariant ?? ConnectorName, _Connection);

					if (matched != null)
					{
						if (matched != connector)
							_ConnectorName = matched.DisplayName;
					}
					else if (connector?.Invariant == "System.Data.OleDb")
						_ConnectorName = "System.Data.OleDb";
					else if (connector?.Invariant == "System.Data.Odbc")
						_ConnectorName = "System.Data.Odbc";

					connector = matched;
					CreateBuilder();
					_Password = null;
					RaisePropertyChanged("ConnectorName");
					RaisePropertyChanged("MaskedConnection");
				}
			}

			#endregion

			string _Error;

			public string Error
			{
				get { return _Error; }
				private set
				{
					// Also raises HasError, which is true for any non-empty message; CreateBuilder
					// clears it with an empty string after a successful build.
					_Error = value;
					RaisePropertyChanged("Error");
					RaisePropertyChanged("HasError");
				}
			}

			public bool HasError => !string.IsNullOrEmpty(Error);

			/// <summary>
			/// Keeps the list and the name lookup in step; a repeated name replaces the lookup
			/// entry but adds a second list item.
			/// </summary>
			private ConnectionProperty AddProperty(string name, string description, DatabaseConnectorPropertyType propType, bool isBasic, List<string> list = null)
			{
				ConnectionProperty cp;
				properties.Add(cp = new ConnectionProperty(this, name, description, propType, isBasic, list));
				propertiesDict[name] = cp;
				return cp;
			}

			/// <summary>
			/// Skips the OLE DB Provider key and the ODBC Driver and DSN keys. A known Password
			/// property is always shown as asterisks in the masked builder, and a captured password
			/// is restored into the real builder. Any builder key without a property becomes an
			/// advanced one, typed from its current value: bool gives Boolean, int or double gives
			/// Number, and anything else gives String. Load then reads the value from the real
			/// builder.
			/// </summary>
			private void LoadPropertyFromBuilder(System.ComponentModel.PropertyDescriptor descriptor)
			{
				string name = descriptor.DisplayName;
				if (connector?.Invariant == "System.Data.OleDb" && name.EqualsI("Provider"))
					return;

				if (connector?.Invariant == "System.Data.Odbc" && (name.EqualsI("Driver") || name.EqualsI("DSN")))
					return;

				if (propertiesDict.TryGetValue(name, out ConnectionProperty cp))
				{
					if (cp.PropType == DatabaseConnectorPropertyType.Password)
					{
						maskedConnectionBuilder[name] = "********";
						if (!string.IsNullOrEmpty(_Password))
							connectionBuilder[name] = _Password;
					}
				}
				else
				{
					connectionBuilder.TryGetValue(name, out object value);
					DatabaseConnectorPropertyType propType = DatabaseConnectorPropertyType.String;
					if (value is bool)
						propType = DatabaseConnectorPropertyType.Boolean;
					else if (value is int || value is double)
						propType = DatabaseConnectorPropertyType.Number;
					cp = AddProperty(name, descriptor.Description, propType, false, null);
				}
				cp.Load();
			}

			ObservableCollection<ConnectionProperty> properties = new ObservableCollection<ConnectionProperty>();
			/// <summary>
			/// Case-insensitive, so a builder key such as "data source" finds a property named
			/// "Data Source".
			/// </summary>
			Dictionary<string, ConnectionProperty> propertiesDict = new Dictionary<string, ConnectionProperty>(StringComparer.InvariantCultureIgnoreCase);

			public ListCollectionView BasicProperties { get; private set; }

			public ListCollectionView AdvancedProperties { get; private set; }

			/// <summary>
			/// connectionBuilder holds the real values used for testing and accepting, while
			/// maskedConnectionBuilder holds the same keys with asterisks for passwords.
			/// </summary>
			internal DbConnectionStringBuilder connectionBuilder, maskedConnectionBuilder;

			public bool Accepted { get; set; }

			/// <summary>
			/// Clears the property list and rebuilds it from _Connection. With no builder, the
			/// message is chosen case by case. Empty text asks for a connector or string. Under the
			/// OLE DB or ODBC names, Provider= or Driver= decides between not installed and not
			/// specified, e.g. "Driver={X}" under System.Data.Odbc gives "ODBC driver is not
			/// installed". A connector that returned no builder gives "Connection string is
			/// invalid".
			/// </summary>
			private void CreateBuilder()
			{
				properties.Clear();
				propertiesDict.Clear();
				connectionBuilder = null;
				if (connector != null)
				{
					connectionBuilder = connector.CreateConnectionStringBuilder(_Connection ?? "");
					maskedConnectionBuilder = connector.CreateConnectionStringBuilder(_Connection ?? "");
				}

				if (connectionBuilder == null)
				{
					if (connector == null)
					{
						if (string.IsNullOrEmpty(Connection))
							Error = "Please choose a connector or enter a connection string";
						else if (ConnectorName == "System.Data.OleDb")
						{
							if (Connection.IndexOf("Provider=", StringComparison.InvariantCultureIgnoreCase) >= 0)
								Error = "OLE DB provider is not installed";
							else
								Error = "OLE DB provider is not specified";
						}
						else if (ConnectorName == "System.Data.Odbc")
						{
							if (Connection.IndexOf("Driver=", StringComparison.InvariantCultureIgnoreCase) >= 0)
								Error = "ODBC driver is not installed";
							else
								Error = "ODBC driver is not specified";
						}
						else
							Error = "Connector is not installed";
					}
					else
						Error = "Connection string is invalid";
					return;
				}

				// The connector's own properties are added first as basic ones, so builder keys
				// with the same names reuse them instead of becoming advanced entries.
				foreach (var prop in connector.Props)
					AddProperty(prop.Name, prop.Description, prop.PropertyType, true, null);

				ReloadProperties(null);
				Error = "";
			}

			/// <summary>
			/// Walks the builder's property descriptors, skipping read-only, design-time-only and
			/// ConnectionString entries. It also skips the property that triggered the reload, so
			/// text being typed is not replaced by the builder's form of it. Both strings are then
			/// regenerated, and notifications are raised directly, bypassing the setters that would
			/// rematch the connector.
			/// </summary>
			internal void ReloadProperties(ConnectionProperty source)
			{
				var properties = ((System.ComponentModel.ICustomTypeDescriptor)connectionBuilder).GetProperties();
				foreach (System.ComponentModel.PropertyDescriptor p in properties)
				{
					if (p.IsReadOnly || p.DisplayName.EqualsI("ConnectionString"))
						continue;
					if (p.DisplayName.Equals(source?.Name))
						continue;
					if (p.DesignTimeOnly) continue;
					LoadPropertyFromBuilder(p);
				}
				_Connection = connectionBuilder.ConnectionString;
				_MaskedConnection = maskedConnectionBuilder.ConnectionString;
				RaisePropertyChanged("Connection");
				RaisePropertyChanged("MaskedConnection");
			}

			/// <summary>
			/// Supplies dropdown values: database names for Initial Catalog or Database, and server
			/// names for Data Source on Microsoft or Oracle connectors. In every other case it
			/// returns null, which leaves the property without a list.
			/// </summary>
			internal List<string> GetValueList(ConnectionProperty connectionProperty)
			{
				if (connectionProperty.Name.EqualsI("Initial Catalog") || connectionProperty.Name.EqualsI("Database"))
					return GetDatabases();

				if (connectionProperty.Name.EqualsI("Data Source"))
				{
					using (LongOperationWindow.Show("Obtaining list of data sources", false, parent))
					{
						if (connector.DatabaseType == DatabaseType.Microsoft)
							return GetSQLDataSources();
						if (connector.DatabaseType == DatabaseType.Oracle)
							return GetOracleDataSources();
					}
				}

				return null;
			}

			/// <summary>
			/// Reads the TNS_ADMIN folder from the first subkey under the managed ODP.NET registry
			/// key and lists entry names from tnsnames.ora. Any failure, such as a missing key or
			/// file, returns whatever names were collected before it.
			/// </summary>
			private static List<string> GetOracleDataSources()
			{
				List<string> list = new List<string>();
				try
				{
					RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE", false).OpenSubKey("Oracle", false).OpenSubKey("ODP.NET.Managed", false);
					var subKeyName = key.GetSubKeyNames().FirstOrDefault();
					if (subKeyName != null)
					{
						string path = key.OpenSubKey(subKeyName)?.GetValue("TNS_ADMIN") as string;
						string filename = Path.Combine(path, "tnsnames.ora");

						StringBuilder builder = new StringBuilder();
						int parentheses = 0;
						using (var reader = new StreamReader(filename))
						{
							// Names are read from tnsnames.ora as the text outside parentheses
							// before each top-level "(". A "#" outside parentheses starts a
							// comment, skipped to the end of its line, and the separators "=",
							// space and newlines are stripped.
							do
							{
								char c = (char)reader.Read();
								if (c == '#' && parentheses == 0)
									reader.ReadLine();
								else if (c == '(')
								{
									// Only a top-level "(" ends a name, e.g. "ORCL = (DESCRIPTION
									// = (...))" yields ORCL once, while nested parentheses are
									// only counted.
									if (parentheses == 0)
									{
										string name = builder.ToString();
										if (!name.StartsWith("#"))
											list.Add(name);
										builder = new StringBuilder();
									}
									++parentheses;
								}
								else if (c == ')')
									--parentheses;
								else if (parentheses == 0)
								{
									if (c != '=' && c != ' ' && c != '\n' && c != '\r')
										builder.Append(c);
								}
							} while (!reader.EndOfStream);
							reader.Close();
						}
					}
				}
				catch { }
				return list;
			}

			/// <summary>
			/// Lists SQL Server instances reported by SqlDataSourceEnumerator. Unlike the other
			/// list helpers, this one does not catch exceptions.
			/// </summary>
			private static List<string> GetSQLDataSources()
			{
				List<string> list = new List<string>();
				using (var dt = System.Data.Sql.SqlDataSourceEnumerator.Instance.GetDataSources())
				{
					foreach (DataRow row in dt.Rows)
					{
						string name;
						// Builds the entry as ServerName, a backslash, then InstanceName.
						if (!string.IsNullOrEmpty(row["InstanceName"].ToString()))
							name = row["ServerName"]?.ToString() + "\\" + row["InstanceName"]?.ToString();
						else
							name = (string)row["ServerName"];
						list.Add(name);
					}
				}
				return list;
			}

			/// <summary>
			/// Opens a connection with the current real string. MySQL is queried through
			/// INFORMATION_SCHEMA with the column aliased to database_name, so both paths read the
			/// same column; other providers use the Databases schema collection. A failure returns
			/// the names read so far.
			/// </summary>
			private List<string> GetDatabases()
			{
				List<string> list = new List<string>();
				try
				{
					using (LongOperationWindow.Show("Obtaining list of databases", false, parent))
					using (var conn = DatabaseConnectorInfo.CreateConnection(null, connector.Invariant, Connection, true))
					{
						DataTable dt;
						if (conn.Type == DatabaseType.MySql)
						{
							var cmd = conn.CreateCommand();
							cmd.CommandText = "SELECT SCHEMA_NAME AS `database_name` FROM INFORMATION_SCHEMA.SCHEMATA";
							using (var reader = cmd.ExecuteReader())
							{
								dt = new System.Data.DataTable();
								dt.Load(reader);
							}
						}
						else
							dt = conn.Connection.GetSchema("Databases");
						foreach (DataRow dr in dt.Rows)
						{
							string databaseName = (string)dr["database_name"];
							list.Add(databaseName);
						}
					}
				}
				catch { }
				return list;
			}

			public DelegateCommand TestCommand { get; }

			private void OnTestCommandExecuted(DelegateCommand command)
			{
				// Without a builder, the current Error is shown instead of attempting a
				// connection.
				if (connectionBuilder == null)
				{
					MessageBox.Show(Error, "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				if (string.IsNullOrEmpty(Connection))
				{
					MessageBox.Show("Please fill connection details", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				try
				{
					// Opens with the unmasked string and disposes the connection at once; success
					// or the exception message is shown in a message box.
					using (LongOperationWindow.Show("Trying to open a connection", false, parent))
					using (var connection = DatabaseConnectorInfo.GetFactory(connector.Invariant).CreateConnection())
					{
						connection.ConnectionString = Connection;
						connection.Open();
					}
					MessageBox.Show("Connection successful", "Success...", MessageBoxButton.OK, MessageBoxImage.Information);
				}
				catch (Exception e)
				{
					MessageBox.Show(e.Message, "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
				}
			}

			public DelegateCommand AcceptCommand { get; }

			private void OnAccept(DelegateCommand command)
			{
				// Checks connector, connection text and name in that order and stops at the first
				// one missing.
				if (string.IsNullOrEmpty(ConnectorName))
				{
					MessageBox.Show("Please choose a connector", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				if (string.IsNullOrEmpty(Connection))
				{
					MessageBox.Show("Please fill connection details", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				if (string.IsNullOrEmpty(EntryName))
				{
					MessageBox.Show("Please enter a name", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
					return;
				}
				// Stores the connector's invariant name, or the typed name when nothing matched.
				// The string comes from the real builder when one exists, so real password values
				// are kept.
				entry[0] = new DbConnectionConfig(connector?.Invariant ?? ConnectorName, connectionBuilder?.ToString() ?? Connection);
				parent.DialogResult = true;
				parent.Close();
			}

			public DelegateCommand CancelCommand { get; }

			private void OnCancel(DelegateCommand command)
			{
				// Closes without setting DialogResult or touching entry, so the caller's element 0
				// keeps its previous value.
				parent.Close();
			}
		}

		/// <summary>
		/// One editable key of the connection string, bound to a row in the property views. It
		/// reads and writes through the parent context's builders and keeps only the last entered
		/// text itself.
		/// </summary>
		internal class ConnectionProperty : PropertyChangedNotifier
		{
			DbConnectionContext parent;

			public ConnectionProperty(DbConnectionContext parent, string name, string description, DatabaseConnectorPropertyType propType, bool isBasic, List<string> list)
			{
				this.parent = parent;
				Name = name;
				Description = description;
				PropType = propType;
				IsBasic = isBasic;
				ValueList = list;
				GetListCommand = new DelegateCommand(OnGetListCommandExecuted);
				RemoveCommand = new DelegateCommand(OnRemoveCommandExecuted);
			}

			public string Name { get; private set; }

			public string Description { get; private set; }

			public bool IsBasic { get; private set; }

			public List<string> ValueList { get; private set; }

			public bool IsReadOnly => parent.IsReadOnly;

			public DatabaseConnectorPropertyType PropType { get; private set; }

			public DelegateCommand GetListCommand { get; }

			private void OnGetListCommandExecuted(DelegateCommand cmd)
			{
				// Fetches the dropdown values on demand, which can open a connection or read the
				// registry; a null result clears the list.
				ValueList = parent.GetValueList(this);
				RaisePropertyChanged("ValueList");
			}

			string _Value = "";

			public string Value
			{
				get { return _Value; }
				set
				{
					// A value the builder rejects sets IsError but keeps the typed text. For a
					// password, the masked builder keeps its asterisks. ReloadProperties then
					// refreshes every other property and both strings, skipping this one.
					IsError = false;
					try
					{
						_Value = value;
						parent.connectionBuilder[Name] = value;
						if (PropType != DatabaseConnectorPropertyType.Password)
							parent.maskedConnectionBuilder[Name] = value;
					}
					catch
					{
						IsError = true;
					}
					parent.ReloadProperties(this);
					RaisePropertyChanged("Value");
					RaisePropertyChanged("ShouldSerialize");
					RaisePropertyChanged("IsError");
				}
			}

			public void Load()
			{
				parent.connectionBuilder.TryGetValue(Name, out object value);
				IsError = false;
				// Formats with the invariant culture, so a number such as 1.5 keeps its dot
				// whatever the user's locale; a missing key gives an empty string.
				_Value = value == null ? "" : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
				RaisePropertyChanged("Value");
				RaisePropertyChanged("BoolValue");
				RaisePropertyChanged("ShouldSerialize");
				RaisePropertyChanged("IsError");
			}

			public bool BoolValue
			{
				get
				{
					// Case-insensitive, so "true" also reads as checked; the setter always writes
					// "True" or "False".
					return _Value.EqualsI("True");
				}
				set
				{
					Value = value ? "True" : "False";
				}
			}

			/// <summary>
			/// Reflects whether the builder reports this key as set; it is false when there is no
			/// builder.
			/// </summary>
			public bool ShouldSerialize => parent.connectionBuilder?.ShouldSerialize(Name) == true;

			public bool IsError { get; private set; }

			public DelegateCommand RemoveCommand { get; }

			private void OnRemoveCommandExecuted(DelegateCommand cmd)
			{
				// Drops the key from the real builder, reloads this property's value from it, then
				// refreshes the other properties and regenerates both strings.
				parent.connectionBuilder?.Remove(Name);
				Load();
				parent.ReloadProperties(this);
			}
		}
	}
}
