/*
 * Wraps the entries of a connection-strings config section as bindable Connection objects, so they
 * can be listed, added, edited and deleted. The context loads only the entries declared in the
 * edited file, and it checks that a new name is unique before adding an empty entry and opening it
 * in the editor. Each Connection writes its changes straight into its ConnectionStringSettings and
 * sets HasChanges on the context's parent. Deleting an entry removes it from both the config
 * section and the bound list, which keeps the two in step.
 */
using System;
using System.Collections.ObjectModel;
using System.Configuration;
using System.Linq;
using PrilaNex.AppModel;
using PrilaNex.net;
using static System.StringComparison;

namespace ConfigEditor
{
    public class ConnectionsConfigContext : ConfigContext
    {
        internal ConnectionStringsSection section;

        public ObservableCollection<Connection> Connections { get; } = new ObservableCollection<Connection>();

        public ConnectionsConfigContext(
            MainWindowContext parent, 
            ConnectionStringsSection section, 
            string name, 
            bool editKeys) : base(parent, section, name, editKeys)
        {
            this.section = section;
            // IsPresent is false for entries inherited from parent configuration files, so only
            // entries written in this file are listed and editable.
            foreach (ConnectionStringSettings c in section.ConnectionStrings)
            {
                if (c.ElementInformation.IsPresent)
                {
                    Connections.Add(new Connection(this, c));
                }
            }
        }

        protected override bool OnAddOverride()
        {
            // Names are compared case-insensitively with the invariant culture, so "Main" is
            // rejected when "MAIN" already exists.
            if (Connections.Any(p => string.Equals(p.Name, NewKey, InvariantCultureIgnoreCase)))
            {
                return false;
            }

            section.ConnectionStrings.Add(new ConnectionStringSettings(NewKey, ""));
            // The entry is read back from the section by key, so the Connection wraps the same
            // object the section will save.
            var connection = new Connection(this, section.ConnectionStrings[NewKey]);
            Connections.Add(connection);
            // IsNew must be set before EditCommand runs, because OnEdit uses it for the dialog
            // title and to remove the entry if the dialog is cancelled.
            connection.IsNew = true;
            connection.EditCommand.Execute();
            return true;
        }

        protected override void OnTestOverride()
        {
        }
    }

    public class Connection : PropertyChangedNotifier
    {
        private ConnectionsConfigContext parent;
        private ConnectionStringSettings settings;

        public Connection(ConnectionsConfigContext parent, ConnectionStringSettings settings)
        {
            this.parent = parent;
            this.settings = settings;
            DeleteCommand = new DelegateCommand(OnDelete);
            // Read once at construction, so a later change to CanAddKeys does not update existing
            // rows.
            CanDelete = parent.CanAddKeys;
            EditCommand = new DelegateCommand(OnEdit);
        }

        public string Name => settings.Name;

        public string ConnectionString
        {
            get => settings.ConnectionString;
            set
            {
                // Returning early on an equal value keeps a no-op assignment from flagging unsaved
                // changes.
                if (settings.ConnectionString == value)
                {
                    return;
                }

                settings.ConnectionString = value;
                parent.parent.HasChanges = true;
                RaisePropertyChanged();
            }
        }

        public string ProviderName
        {
            get => settings.ProviderName;
            set
            {
                if (settings.ProviderName == value)
                {
                    return;
                }

                settings.ProviderName = value;
                parent.parent.HasChanges = true;
                RaisePropertyChanged();
            }
        }

        public bool CanDelete { get; }
        public DelegateCommand DeleteCommand { get; }

        private void OnDelete(DelegateCommand command)
        {
            parent.section.ConnectionStrings.Remove(settings);
            parent.Connections.Remove(this);
            parent.parent.HasChanges = true;
        }

        public bool IsNew { get; set; }
        public DelegateCommand EditCommand { get; }

        private void OnEdit(DelegateCommand command)
        {
            // The dialog receives the same DbConnectionConfig instance through dbc, and its values
            // are read back from providers[0] after the dialog closes.
            var providers = new[]
            {
                new DbConnectionConfig(ProviderName, ConnectionString)
            };
            var dbc = new DatabaseConnection(Name, providers);
            var dialog = new EditEntryWindow(dbc)
            {
                Title = IsNew 
                    ? "New Database Connection" 
                    : "Edit Database Connection: " + Name
            };

            if (dialog.ShowDialog() == true)
            {
                var config = providers[0];
                // The SQL Server invariant name is stored as an empty provider name rather than
                // written out.
                ProviderName = config.ProviderName == DatabaseConnectorInfo.SqlServer.Invariant 
                    ? "" 
                    : config.ProviderName;
                ConnectionString = config.ConnectionString;
            }
            else if (IsNew)
            {
                // A new entry whose first edit is cancelled is removed again, so the list never
                // keeps an empty placeholder.
                DeleteCommand.Execute();
            }

            // Cleared so that later edits show the "Edit" title and a cancel keeps the entry.
            IsNew = false;
        }
    }
}
