/*
 * Holds the migration config a screen works from: the parameter list and the table list, loaded
 * from an XML file or, for archive import, from the config.xml entry inside the zip. Tables are
 * shown through a filtered view driven by search text and two show-only switches. AllChecked keeps
 * a three-state select-all in line with the visible rows. The object also serves as the window's
 * DataContext while the config is edited, hands control back to its owning screen on close, and
 * writes itself back to XML for saving and for export archives.
 */
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel.Sql;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Threading;
using System.Xml.Linq;

namespace MigrateData
{
    public class MigrationConfigContext : PropertyChangedNotifier
    {
        private Window window;
        internal MigrateContextBase migrateContext;
        public MigrationConfigContext(Window window, MigrateContextBase migrateContext)
        {
            this.window = window;
            this.migrateContext = migrateContext;
            this.BrowseConfigCommand = new DelegateCommand(OnBrowseConfig);
            this.EditConfigCommand = new DelegateCommand(OnEditConfig);
            this.DeleteTableCommand = new DelegateCommand<CopyTableItem>(OnDeleteTable);
            this.DeleteParameterCommand = new DelegateCommand<ParameterItem>(OnDeleteParameter);
            this.AddParameterCommand = new DelegateCommand(OnAddParameter);
            this.SaveCommand = new DelegateCommand(OnSave);
            this.CloseCommand = new DelegateCommand(OnClose);

            // Tables is initialised before the constructor body runs, so its default view can be
            // taken and filtered here; any binding to the default view of Tables sees the same
            // filter.
            TablesView = CollectionViewSource.GetDefaultView(Tables);
            TablesView.Filter = FilterTables;
        }
        private string _Path;
        public string Path
        {
            get => _Path;
            set
            {
                // Setting the same path again does nothing, so no reload happens.
                if (_Path == value) return;
                // A path wrapped in double quotes is stored without them, so "a.xml" with quotes
                // is kept as a.xml. The change notice is then posted at Input priority, so the
                // bound text box gets the unquoted text after its current edit, rather than being
                // raised at the end of this setter.
                if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    _Path = value.Substring(1, value.Length - 2);
                    window.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        RaisePropertyChanged("Path");
                    }), DispatcherPriority.Input);
                }
                else
                {
                    _Path = value;
                }

                LoadConfig(); // will also raise the property changed event

                // This holds only when no quotes were stripped; in the quoted case the notice was
                // already posted above.
                if (_Path == value)
                {
                    RaisePropertyChanged("Path");
                }
            }
        }

        public DelegateCommand BrowseConfigCommand { get; private set; }
        private void OnBrowseConfig(DelegateCommand command)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = "XML files (.xml)|*.xml";
            dialog.FilterIndex = 1;

            // Choosing a file sets Path, and that loads it.
            var dir = Path;
            var assemblyDir = System.AppDomain.CurrentDomain.BaseDirectory;
            if (String.IsNullOrEmpty(dir))
            {
                dir = assemblyDir;
            }
            if (!Directory.Exists(dir))
            {
                dir = System.IO.Path.GetDirectoryName(dir);
            }
            if (!Directory.Exists(dir))
            {
                dir = assemblyDir;
            }
            dialog.InitialDirectory = dir;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                Path = dialog.FileName;
            }
        }

        public DelegateCommand EditConfigCommand { get; private set; }
        private void OnEditConfig(DelegateCommand command)
        {
            // Switches the window to the editor bound to this object, then lists the source
            // schemas and preselects the one holding the first configured table, or none when the
            // list is empty or no schema matches.
            window.DataContext = this;

            Schemas = migrateContext.GetAllTables();
            if (Tables.Count > 0)
            {
                SelectedSchema = Schemas.FirstOrDefault(s => s.Name == Tables[0].Schema);
            }
            else
            {
                SelectedSchema = null;
            }
        }

        public List<DbSchema> Schemas { get; private set; }

        private DbSchema _SelectedSchema;

        public DbSchema SelectedSchema
        {
            get => _SelectedSchema;
            set
            {
                _SelectedSchema = value;
                RaisePropertyChanged("SelectedSchema");
            }
        }


        public DelegateCommand SaveCommand { get; private set; }
        private void OnSave(DelegateCommand command)
        {
            var dialog = new SaveFileDialog();
            dialog.Filter = "XML files (.xml)|*.xml";
            dialog.FilterIndex = 1;

            var dir = Path;
            var assemblyDir = System.AppDomain.CurrentDomain.BaseDirectory;
            if (String.IsNullOrEmpty(dir))
            {
                dir = assemblyDir;
            }
            if (!Directory.Exists(dir))
            {
                dir = System.IO.Path.GetDirectoryName(dir);
            }
            if (!Directory.Exists(dir))
            {
                dir = assemblyDir;
            }
            dialog.InitialDirectory = dir;

            if (dialog.ShowDialog() == DialogResult.OK)
            {
                this.ToXElement().Save(dialog.FileName);
                // The archive import context keeps its archive path, since the saved plain XML
                // cannot be read back as an archive.
                if (!(migrateContext is ImportFromArchiveContext))
                {
                    // LoadConfig is called even when Path did not change, so the editor reloads
                    // what was written and tables left out of the file drop from the list.
                    this.Path = dialog.FileName;
                    this.LoadConfig();
                }
            }
        }

        public DelegateCommand CloseCommand { get; private set; }
        private void OnClose(DelegateCommand command)
        {
            // Reloading from Path throws away any unsaved edits before returning to the owning
            // screen.
            LoadConfig();
            window.DataContext = this.migrateContext;
        }

        private string _Error;
        public string Error
        {
            get => _Error;
            set
            {
                _Error = value;
                RaisePropertyChanged("Error");
            }
        }

        private bool _Loaded;
        public bool Loaded
        {
            get => _Loaded;
            private set
            {
                _Loaded = value;
                RaisePropertyChanged("Loaded");
            }
        }

        private void LoadConfig()
        {
            // State is reset before anything is read, so an empty path or a failed load leaves
            // both lists empty and Loaded false. CheckedCount is raised on every exit because the
            // table list may have changed.
            Loaded = false;
            Error = "";
            Parameters.Clear();
            Tables.Clear();

            if (String.IsNullOrEmpty(Path))
            {
                RaisePropertyChanged("CheckedCount");
                return;
            }

            XElement config = null;
            try
            {
                if (migrateContext is ImportFromArchiveContext)
                {
                    // A zip without a Data/config.xml entry gets null from GetEntry, and the
                    // resulting exception lands in the catch below like any other read failure.
                    using (var archive = ZipFile.OpenRead(Path))
                    {
                        config = XElement.Load(archive.GetEntry("Data/config.xml").Open());
                    }
                }
                else
                {
                    config = XElement.Load(Path);
                }
            }
            catch
            {
                Error = "Failed to load config file";
                RaisePropertyChanged("CheckedCount");
                return;
            }

            // A file without a Parameters or Tables element is reported as a load failure.
            if (config.Element("Parameters") == null || config.Element("Tables") == null)
            {
                Error = "Failed to load config file";
                RaisePropertyChanged("CheckedCount");
                return;
            }
            // Missing name, type, value or schema attributes become null, while a missing filter,
            // deleteCriteria or batchColumns becomes an empty string.
            foreach (XElement xParameter in config.Element("Parameters").Elements("Parameter"))
            {
                Parameters.Add(new ParameterItem(this, (string)xParameter.Attribute("name"),
                    (string)xParameter.Attribute("type"),
                    (string)xParameter.Attribute("value")));
            }
            foreach (XElement xTable in config.Element("Tables").Elements("Table"))
            {
                Tables.Add(new CopyTableItem(this, (string)xTable.Attribute("schema"), (string)xTable.Attribute("name"), (string)xTable.Attribute("filter") ?? "", (string)xTable.Attribute("deleteCriteria") ?? "", (string)xTable.Attribute("batchColumns") ?? ""));
            }
            // Loaded is set only after both lists are filled.
            Loaded = true;
            RaisePropertyChanged("CheckedCount");
        }

        public ObservableCollection<ParameterItem> Parameters { get; } = new ObservableCollection<ParameterItem>();

        public ObservableCollection<CopyTableItem> Tables { get; } = new ObservableCollection<CopyTableItem>();

        public ICollectionView TablesView { get; private set; }

        public DelegateCommand AddParameterCommand { get; }
        private void OnAddParameter(DelegateCommand command)
        {
            // A new parameter starts with an empty name and value and the type ExcelDate.
            Parameters.Add(new ParameterItem(this, "", "ExcelDate", ""));
        }
        public DelegateCommand<ParameterItem> DeleteParameterCommand { get; }
        private void OnDeleteParameter(DelegateCommand<ParameterItem> command, ParameterItem parameter)
        {
            Parameters.Remove(parameter);
        }
        private void OnDeleteTable(DelegateCommand<CopyTableItem> command, CopyTableItem tableItem)
        {
            Tables.Remove(tableItem);
            // Expects Schemas to have been filled by OnEditConfig; the schema that owned the
            // removed table, if listed, is refreshed.
            var schema = this.Schemas.FirstOrDefault(s => s.Name == tableItem.Schema);
            schema?.Refresh();
        }

        public DelegateCommand<CopyTableItem> DeleteTableCommand { get; }

        /// <summary>
        /// With 5 tables, of which 3 are checked and one of those has an Error, the Tables element
        /// gets 2 Table elements, while every parameter is written.
        /// </summary>
        public XElement ToXElement()
        {
            var xRoot = new XElement("Root");

            var xParameters = new XElement("Parameters");
            foreach (var parameter in Parameters)
            {
                xParameters.Add(parameter.ToXElement());
            }
            xRoot.Add(xParameters);

            var xTables = new XElement("Tables");
            foreach (var table in Tables)
            {
                if (table.IsChecked && String.IsNullOrEmpty(table.Error))
                {
                    xTables.Add(table.ToXElement());
                }
            }
            xRoot.Add(xTables);

            return xRoot;
        }

        public bool? _AllChecked = true;
        public bool? AllChecked
        {
            get => _AllChecked;
            set
            {
                // Any value other than true, null from a three-state box included, is stored as
                // false, and only tables visible through the filter are set.
                _AllChecked = (value == true);
                foreach (var table in this.TablesView)
                {
                    ((CopyTableItem)table).SetChecked((bool)_AllChecked);
                }
                RaisePropertyChanged("AllChecked");
                RaisePropertyChanged("CheckedCount");
            }
        }

        /// <summary>
        /// Counts only the tables visible through the filter.
        /// </summary>
        public int CheckedCount => TablesView.Cast<CopyTableItem>().Count(t => t.IsChecked);

        private string _SearchTableText;
        public string SearchTableText
        {
            get => _SearchTableText;
            set
            {
                // After the view refreshes, the select-all state is recomputed for the rows still
                // visible.
                _SearchTableText = value.Trim();
                TablesView.Refresh();
                UpdateAllChecked();
                RaisePropertyChanged("SearchTableText");
            }
        }

        private bool FilterTables(object o)
        {
            CopyTableItem table = (CopyTableItem)o;
            // Any one condition hides a table: its name does not contain the search text, ignoring
            // case; ShowOnlyErrors is on and it has no Error; or ShowOnlyChecked is on and it is
            // unchecked. A search for "ord" keeps Orders and hides Customers.
            if (
                (!String.IsNullOrWhiteSpace(SearchTableText) && table.Table.IndexOf(SearchTableText, StringComparison.OrdinalIgnoreCase) < 0) ||
                (ShowOnlyErrors && String.IsNullOrEmpty(table.Error)) ||
                (ShowOnlyChecked && !table.IsChecked)
            )
            {
                return false;
            }
            return true;
        }

        private bool _ShowOnlyErrors;
        public bool ShowOnlyErrors
        {
            get => _ShowOnlyErrors;
            set
            {
                _ShowOnlyErrors = value;
                TablesView.Refresh();
                UpdateAllChecked();
                RaisePropertyChanged("ShowOnlyErrors");
            }
        }

        private bool _ShowOnlyChecked;
        public bool ShowOnlyChecked
        {
            get => _ShowOnlyChecked;
            set
            {
                _ShowOnlyChecked = value;
                TablesView.Refresh();
                UpdateAllChecked();
                RaisePropertyChanged("ShowOnlyChecked");
            }
        }

        /// <summary>
        /// Recomputes select-all from the visible rows. With no unchecked rows it is true, which
        /// includes an empty view; with no checked rows it is false; a mix such as 3 checked and 2
        /// unchecked gives null. The field is set directly so the state is not re-applied to each
        /// row.
        /// </summary>
        public void UpdateAllChecked()
        {
            int countChecked = 0;
            int countUnchecked = 0;
            foreach (var table in this.TablesView)
            {
                if (((CopyTableItem)table).IsChecked)
                {
                    ++countChecked;
                }
                else
                {
                    ++countUnchecked;
                }
            }
            if (countUnchecked == 0)
            {
                _AllChecked = true;
            }
            else
            if (countChecked == 0)
            {
                _AllChecked = false;
            }
            else
            {
                _AllChecked = null;
            }
            RaisePropertyChanged("AllChecked");
            RaisePropertyChanged("CheckedCount");
        }

        /// <summary>
        /// Forwards to the owning screen's command, so both views start the same copy with the same
        /// checks.
        /// </summary>
        public DelegateCommand CopyDataCommand => migrateContext.CopyDataCommand;
    }
}
