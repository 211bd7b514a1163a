/*
 * Hosts the editor's main window and its view model. On start, MainWindowContext uses folder mode
 * when the program folder holds any .xll file; otherwise it uses file mode, pointed at
 * ActivityRunner.exe.config if that file exists. Setting Path reloads everything: Configs is
 * cleared, the configuration is opened (through ConfigHelper for a folder, or as a mapped exe
 * configuration for a file), the encryption provider is chosen, and section groups are walked
 * recursively to wrap each present section in a ConfigContext subtype. Child contexts share this
 * object and set HasChanges on edits. Save writes the single Configuration and then reloads it
 * from disk.
 */
using System;
using System.Linq;
using System.Configuration;
using PrilaNex.net;
using PrilaNex.AppModel;
using System.Windows;
using System.IO;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Configuration.Provider;

namespace ConfigEditor
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The context keeps the window so it can use the dispatcher.
            this.DataContext = new MainWindowContext(this);

            Closed += MainWindow_Closed;
        }

        /// <summary>
        /// Forwards the window's Closed event to the context.
        /// </summary>
        private void MainWindow_Closed(object sender, EventArgs e)
        {
            (DataContext as MainWindowContext).OnClosed();
        }
    }

    public class MainWindowContext : PropertyChangedNotifier
    {
        /// <summary>
        /// Used for Dispatcher access when Path strips quotes.
        /// </summary>
        public MainWindow mainWindow;
        /// <summary>
        /// The single Configuration that all section contexts edit. It is null when nothing is
        /// loaded, which makes Save and Reload do nothing.
        /// </summary>
        private System.Configuration.Configuration configuration;
        public ObservableCollection<ConfigContext> Configs { get; } = new ObservableCollection<ConfigContext>();

        public MainWindowContext(MainWindow mainWindow)
        {
            this.mainWindow = mainWindow;

            BrowseCommand = new DelegateCommand(OnBrowse);
            SaveCommand = new DelegateCommand(OnSave);
            ReloadCommand = new DelegateCommand(OnReload);
            EncryptAllCommand = new DelegateCommand(OnEncryptDecryptAll);
            DecryptAllCommand = new DelegateCommand(OnEncryptDecryptAll);

            // determine the mode, default to folder
            _LoadFolder = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.xll").Length > 0;

            // Mode fields are assigned directly rather than through the setters, so the mode is
            // settled before setting Path triggers the first load.
            if (LoadFolder)
            {
                // default to current assembly path
                this.Path = AppDomain.CurrentDomain.BaseDirectory;
            }
            else
            {
                // Set before Path so that ReloadConfigsFromPath runs in file mode.
                _LoadFile = true;

                // default to the activity runner .config
                string configPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.exe.config");
                if (System.IO.File.Exists(configPath))
                    this.Path = configPath;
            }
        }

        #region Mode

        private bool _LoadFile;
        /// <summary>
        /// LoadFile and LoadFolder are mutually exclusive: turning one on turns the other off
        /// through its setter. Turning one off leaves the other alone, and changing mode does not
        /// reload.
        /// </summary>
        public bool LoadFile
        {
            get { return _LoadFile; }
            set
            {
                _LoadFile = value;
                if (LoadFile)
                    LoadFolder = false;
                RaisePropertyChanged("LoadFile");
            }
        }

        private bool _LoadFolder;
        public bool LoadFolder
        {
            get { return _LoadFolder; }
            set
            {
                _LoadFolder = value;
                if (LoadFolder)
                    LoadFile = false;
                RaisePropertyChanged("LoadFolder");
            }
        }

        #endregion

        #region Load Path

        private string _Path;
        /// <summary>
        /// A new path reloads the configs immediately; an identical value is ignored.
        /// </summary>
        public string Path
        {
            get { return _Path; }
            set
            {
                if (this._Path == value)
                    return;

                // this handles the case that you are receiving the path via drag/drop and it is wrapped in ""
                // try removing them and updating the value for subsequent operations
                if (value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                {
                    // For example, "app.config" with its quotes (12 characters) becomes
                    // app.config. The notification is deferred at Input priority so the binding
                    // that supplied the quoted text finishes its update before the stripped value
                    // is pushed back.
                    this._Path = value.Substring(1, value.Length - 2);
                    mainWindow.Dispatcher.BeginInvoke(new Action(() => { RaisePropertyChanged("Path"); }), System.Windows.Threading.DispatcherPriority.Input);
                }
                else
                {
                    this._Path = value;
                }

                // go ahead and reload the form
                ReloadConfigsFromPath();

                // raise event to force update of original value
                if (this._Path == value)
                    RaisePropertyChanged("Path");
            }
        }

        #region Browse
        public DelegateCommand BrowseCommand { get; private set; }
        /// <summary>
        /// Opens a folder picker or a .config file picker depending on mode. Choosing a result sets
        /// Path, which reloads.
        /// </summary>
        private void OnBrowse(DelegateCommand command)
        {
            if (LoadFolder)
            {
                FolderSelectDialog dialog = new FolderSelectDialog();
                dialog.Title = "Select a Folder";

                string path = Path;
                if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                    path = AppDomain.CurrentDomain.BaseDirectory;

                dialog.InitialDirectory = path;

                if (dialog.ShowDialog())
                {
                    Path = dialog.FileName;
                }
            }
            else
            {
                System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
                dialog.Filter = "config files (.config)|*.config";
                dialog.FilterIndex = 1;

                string path = Path;
                if (string.IsNullOrEmpty(path))
                    path = AppDomain.CurrentDomain.BaseDirectory;
                // For an existing file path the dialog starts in its folder, and falls back to the
                // program folder if that folder does not exist either.
                if (!Directory.Exists(path))
                    path = System.IO.Path.GetDirectoryName(path);
                if (!Directory.Exists(path))
                    path = AppDomain.CurrentDomain.BaseDirectory;

                dialog.InitialDirectory = path;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    Path = dialog.FileName;
                }
            }
        }
        #endregion

        #endregion

        #region Dirty Bit
        private bool _HasChanges;
        /// <summary>
        /// Dirty flag set by contexts and pairs on edits, and cleared after a successful load or
        /// save.
        /// </summary>
        public bool HasChanges
        {
            get { return _HasChanges; }
            set
            {
                _HasChanges = value;
                RaisePropertyChanged("HasChanges");
            }
        }
        #endregion

        #region Save
        public DelegateCommand SaveCommand { get; private set; }
        private void OnSave(DelegateCommand command)
        {
            if (configuration == null)
                return;

            try
            {
                // Saves the one Configuration that every context edits. On failure the message is
                // shown and HasChanges stays set.
                this.configuration.Save();
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "Error saving config", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // refresh configuration file
            ReloadConfigsFromPath();
            // Cleared here as well, because a reload that returns early does not reset the flag.
            HasChanges = false;
        }
        #endregion

        #region Reload
        public DelegateCommand ReloadCommand { get; private set; }
        private void OnReload(DelegateCommand command)
        {
            // Does nothing when no configuration is loaded; setting Path is how one gets loaded.
            if (configuration == null)
                return;

            ReloadConfigsFromPath();
        }
        #endregion

        #region Encrypt / Decrypt
        public DelegateCommand EncryptAllCommand { get; private set; }
        public DelegateCommand DecryptAllCommand { get; private set; }
        /// <summary>
        /// One handler serves both commands. Comparing the command to EncryptAllCommand picks the
        /// direction, and each context's IsEncrypted setter skips sections already in that state.
        /// </summary>
        private void OnEncryptDecryptAll(DelegateCommand command)
        {
            foreach (var config in Configs)
            {
                config.IsEncrypted = command == EncryptAllCommand;
            }
        }

        /// <summary>
        /// Provider name passed to ProtectSection.
        /// </summary>
        internal string EncryptionProvider { get; private set; }
        #endregion

        #region Load configuration
        /// <summary>
        /// Rebuilds Configs from Path for the current mode. Returns false for a missing path or
        /// file, and shows a message box for any exception. Unsaved edits are lost because the
        /// configuration is reopened from disk.
        /// </summary>
        private bool ReloadConfigsFromPath()
        {
            try
            {
                // Cleared first so a failed or empty load leaves no sections bound to the old
                // Configuration.
                Configs.Clear();
                configuration = null;

                if(LoadFolder)
                {
                    if (string.IsNullOrEmpty(Path))
                        return false;
                    if (!Directory.Exists(Path))
                        return false;

                    // In folder mode EncryptionProvider is not reset here; only
                    // configProtectedData below can change it.
                    configuration = ConfigHelper.LoadAddinConfiguration(Path);
                }
                else
                {
                    if (string.IsNullOrEmpty(Path))
                        return false;

                    // Requires more than two characters, so a lone pair of quotes is not reduced
                    // to an empty path.
                    if (Path.Length > 2 && Path.StartsWith("\"") && Path.EndsWith("\""))
                    {
                        _Path = Path.Substring(1, Path.Length - 2);
                        RaisePropertyChanged("Path");
                    }

                    if (!System.IO.File.Exists(Path))
                        return false;

                    System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                    map.ExeConfigFilename = Path;
                    // ConfigurationUserLevel.None opens just the mapped file, without per-user
                    // configuration layers.
                    configuration = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);

                    // Framework default provider, replaced below if the file declares its own.
                    this.EncryptionProvider = "RsaProtectedConfigurationProvider";
                }

                // figure out the encryption provider name (may be different from framework default)
                var protectedData = configuration.GetSection("configProtectedData") as ProtectedConfigurationSection;
                if(protectedData.ElementInformation.IsPresent)
                {
                    // When several providers are declared, the last one wins. For example,
                    // providers A then B makes B the encryption provider.
                    var providerSettings = protectedData.Providers.OfType<ProviderSettings>().LastOrDefault();
                    if (providerSettings != null)
                        this.EncryptionProvider = providerSettings.Name;
                }

                // load config groups, and build
                foreach (ConfigurationSectionGroup group in configuration.SectionGroups)
                {
                    // Top-level groups start with an empty prefix, and each nested level prepends
                    // "group/", so section s in group g is named "g/s".
                    ReadSectionGroup(group, "");
                }
                foreach (ConfigurationSection section in configuration.Sections)
                {
                    ReadSection(section, "");
                }

                HasChanges = false;
                return true;
            }
            catch(Exception ex)
            {
                MessageBox.Show(ex.Message, "Error loading config", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
        private void ReadSectionGroup(ConfigurationSectionGroup sectionGroup, string prefix)
        {
            foreach (ConfigurationSectionGroup group in sectionGroup.SectionGroups)
            {
                ReadSectionGroup(group, prefix + sectionGroup.Name + "/");
            }
            foreach (ConfigurationSection section in sectionGroup.Sections)
            {
                ReadSection(section, prefix + sectionGroup.Name + "/");
            }
        }
        private void ReadSection(ConfigurationSection section, string prefix)
        {
            // Sections that are neither declared nor present in the file are skipped.
            bool isLoaded = section.SectionInformation.IsDeclared || section.ElementInformation.IsPresent;
            string name = prefix + section.SectionInformation.Name;

            if (!isLoaded)
                return;

            // Keys can be added or deleted only in these named sections.
            bool editKeys = false;
            if (name == "connectionStrings" || name == "ftpConnections" || name == "httpSessions" || name == "staticFolders" || name == "emailConnections" || name == "activeDirectories"
                || name == "amazonS3Buckets" || name == "azureBlobStorage")
                editKeys = true;

            // The type checks run in order and the first match wins; a section of any other type
            // is not shown.
            var dictionary = section as AppSettingsSection;
            if (dictionary != null)
            {
                Configs.Add(new DictionaryConfigContext(this, dictionary, name, editKeys));
                return;
            }

            var connections = section as ConnectionStringsSection;
            if (connections != null)
            {
                Configs.Add(new ConnectionsConfigContext(this, connections, name, editKeys));
                return;
            }

            var smtp = section as System.Net.Configuration.SmtpSection;
            if (smtp != null)
            {
                // The SMTP context is built without the editKeys flag.
                Configs.Add(new SmtpConfigContext(this, smtp, name));
                return;
            }
        }
        #endregion

        /// <summary>
        /// Runs when the window closes; the body is empty.
        /// </summary>
        internal void OnClosed()
        {
        }
    }
}
