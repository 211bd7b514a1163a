/*
 * Keeps the add-in's user settings in one shared object and mirrors them into an XML file under
 * the local application data folder. Initialise works out the file path and calls Reload. Reload
 * loads the XML root, or starts an empty Settings root, then copies each known child element into
 * its backing field and keeps a reference to that element. Each property setter updates its field,
 * creates its child element if none was read, writes the new text, raises a change notification
 * and saves the whole file. MaxChunksInMemory is also pushed to native code on load and on set,
 * while IndicativeMode is never stored in the file.
 */
using System;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using System.Globalization;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Holds each setting as a pair: a typed backing field that callers read, and the XElement it
    /// was read from or written to, so saves rewrite the same node instead of adding new ones.
    /// </summary>
    class SKSettings : PropertyChangedNotifier
    {
        /// <summary>
        /// Null until Initialise runs; Reload skips loading while it is null or empty, and Save
        /// uses it as the target file.
        /// </summary>
        private static string SettingsXMLPath;

        /// <summary>
        /// Created at type initialisation while root is still null, so Initialise must run before
        /// any setter, because a setter may call root.Add and every setter calls Save on root.
        /// </summary>
        public static readonly SKSettings Instance = new SKSettings();

        // Connections
        private string _ConnectionsFileName = "connections";
        /// <summary>
        /// Null until Reload finds a ConnectionsFileName element or the setter creates one; the
        /// other element fields follow the same rule for their own names.
        /// </summary>
        private System.Xml.Linq.XElement _ConnectionsFileNameElement;

        /// <summary>
        /// Default kept when the file has no AppsFolder element; RestoreDefaults repeats the same
        /// expression.
        /// </summary>
        private string _AppsFolder = System.Environment.ExpandEnvironmentVariables("%localappdata%\\PrilaNex\\Apps");
        private System.Xml.Linq.XElement _AppsFolderElement;

        private bool _ShowLog = true;
        private System.Xml.Linq.XElement _ShowLogElement;

        private bool _PromptIfMultipleOpen = true;
        private System.Xml.Linq.XElement _PromptIfMultipleOpenElement;

        private bool _UseNamesForLongFormulas = false;
        private System.Xml.Linq.XElement _UseNamesForLongFormulasElement;

        private bool _EnableDiagnostics = false;
        private System.Xml.Linq.XElement _EnableDiagnosticsElement;

        private bool _UpdateDependentFormulas = false;
        private System.Xml.Linq.XElement _UpdateDependentFormulasElement;

        private bool _CheckForServerCertRev = true;
        private System.Xml.Linq.XElement _CheckForServerCertRevElement;

        /// <summary>
        /// This default of 100000 reaches native code only through the setter; Reload sends a value
        /// only when the element exists and parses.
        /// </summary>
        private int _MaxChunksInMemory = 100000;
        private System.Xml.Linq.XElement _MaxChunksInMemoryElement;

        /// <summary>
        /// Represents the XML root object within the configuration file.
        /// </summary>
        private System.Xml.Linq.XElement root;

        /// <summary>
        /// The connections file name
        /// </summary>
        public string ConnectionsFileName
        {
            get
            {
                return _ConnectionsFileName;
            }
            set
            {
                _ConnectionsFileName = value;
                if (_ConnectionsFileNameElement  == null)
                {
                    _ConnectionsFileNameElement = new XElement("ConnectionsFileName");
                    root.Add(_ConnectionsFileNameElement);
                }
                // Writing Value replaces the element's text in place, so repeated sets keep a
                // single ConnectionsFileName node.
                _ConnectionsFileNameElement.Value = value;

                // The notification goes out before the file is written, so listeners see the new
                // value even if Save then fails and only logs it.
                RaisePropertyChanged("ConnectionsFileName");
                this.Save();
            }
        }

        /// <summary>
        /// The Apps folder.
        /// </summary>
        public string AppsFolder
        {
            get
            {
                return _AppsFolder;
            }
            set
            {
                // The field keeps the absolute form, but the element below stores the text as
                // passed. For example, setting "Apps" with current directory C:\work gives the
                // field C:\work\Apps but writes "Apps", and Reload later reads that text back
                // without GetFullPath. GetFullPath throws on null or empty input before anything
                // is stored.
                _AppsFolder = System.IO.Path.GetFullPath(value);
                if (_AppsFolderElement == null)
                {
                    _AppsFolderElement = new System.Xml.Linq.XElement("AppsFolder");
                    root.Add(_AppsFolderElement);
                }
                _AppsFolderElement.Value = value;

                RaisePropertyChanged("AppsFolder");
                this.Save();
            }
        }

        /// <summary>
        /// Should the log be shown in the log file and in the UI
        /// </summary>
        public bool ShowLog
        {
            get
            {
                return _ShowLog;
            }
            set
            {
                _ShowLog = value;
                if (_ShowLogElement == null)
                {
                    _ShowLogElement = new System.Xml.Linq.XElement("ShowLog");
                    root.Add(_ShowLogElement);
                }
                // Invariant formatting writes "True" or "False", which Boolean.TryParse in Reload
                // accepts regardless of case.
                _ShowLogElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("ShowLog");
                this.Save();
            }
        }

        /// <summary>
        /// Should the user be prompted if multiple are open
        /// </summary>
        public bool PromptIfMultipleOpen
        {
            get
            {
                return _PromptIfMultipleOpen;
            }
            set
            {
                _PromptIfMultipleOpen = value;
                if (_PromptIfMultipleOpenElement == null)
                {
                    _PromptIfMultipleOpenElement = new System.Xml.Linq.XElement("PromptIfMultipleOpen");
                    root.Add(_PromptIfMultipleOpenElement);
                }
                _PromptIfMultipleOpenElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("PromptIfMultipleOpen");
                this.Save();
            }
        }

        /// <summary>
        /// Should we use names for long formulas
        /// </summary>
        public bool UseNamesForLongFormulas
        {
            get
            {
                return _UseNamesForLongFormulas;
            }
            set
            {
                _UseNamesForLongFormulas = value;
                if (_UseNamesForLongFormulasElement == null)
                {
                    _UseNamesForLongFormulasElement = new System.Xml.Linq.XElement("UseNamesForLongFormulas");
                    root.Add(_UseNamesForLongFormulasElement);
                }
                _UseNamesForLongFormulasElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("UseNamesForLongFormulas");
                this.Save();
            }
        }

        /// <summary>
        /// Should diagnostics be enabled
        /// </summary>
        public bool EnableDiagnostics
        {
            get
            {
                return _EnableDiagnostics;
            }
            set
            {
                _EnableDiagnostics = value;
                if (_EnableDiagnosticsElement == null)
                {
                    _EnableDiagnosticsElement = new System.Xml.Linq.XElement("EnableDiagnostics");
                    root.Add(_EnableDiagnosticsElement);
                }
                _EnableDiagnosticsElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("EnableDiagnostics");
                this.Save();
            }
        }

        /// <summary>
        /// Should depenedent formulas be calculated on a key event
        /// </summary>
        public bool UpdateDependentFormulas
        {
            get
            {
                return _UpdateDependentFormulas;
            }
            set
            {
                _UpdateDependentFormulas = value;
                if (_UpdateDependentFormulasElement == null)
                {
                    _UpdateDependentFormulasElement = new System.Xml.Linq.XElement("UpdateDependentFormulas");
                    root.Add(_UpdateDependentFormulasElement);
                }
                _UpdateDependentFormulasElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("UpdateDependentFormulas");
                this.Save();
            }
        }

        /// <summary>
        /// Should the server certificate be checked for revocation.
        /// </summary>
        public bool CheckForServerCertRev
        {
            get
            {
                return _CheckForServerCertRev;
            }
            set
            {
                _CheckForServerCertRev = value;
                if (_CheckForServerCertRevElement == null)
                {
                    _CheckForServerCertRevElement = new System.Xml.Linq.XElement("CheckForServerCertRev");
                    root.Add(_CheckForServerCertRevElement);
                }
                _CheckForServerCertRevElement.Value = value.ToString(CultureInfo.InvariantCulture);

                RaisePropertyChanged("CheckForServerCertRev");
                this.Save();
            }
        }

        /// <summary>
        /// The maximum number of chunks kept in memory
        /// </summary>
        public int MaxChunksInMemory
        {
            get
            {
                return _MaxChunksInMemory;
            }
            set
            {
                _MaxChunksInMemory = value;
                if (_MaxChunksInMemoryElement == null)
                {
                    _MaxChunksInMemoryElement = new System.Xml.Linq.XElement("MaxChunksInMemory");
                    root.Add(_MaxChunksInMemoryElement);
                }
                _MaxChunksInMemoryElement.Value = value.ToString(CultureInfo.InvariantCulture);
                // Pushed to native code before the change is announced and saved; no range check
                // is made here, so any int, including zero or a negative number, is passed
                // through.
                PrilaNexNative._setMaxChunksInMemory(value);
                RaisePropertyChanged("MaxChunksInMemory");
                this.Save();
            }
        }

        /// <summary>
        /// Copies settings from the file into the fields without raising change notifications, so
        /// bound views are not told about reloaded values.
        /// </summary>
        public void Reload()
        {
            // Any failure to read or parse the file, such as a missing file on first run, is
            // swallowed, and root stays as it was before the call.
            try
            {
                if (!string.IsNullOrEmpty(SKSettings.SettingsXMLPath))
                {
                    root = System.Xml.Linq.XElement.Load(SKSettings.SettingsXMLPath);
                }
            }
            catch
            {
                // Ignore
            }

            // Only when no root was ever loaded does it become an empty Settings element; the
            // fields then keep their initial defaults.
            if (root == null)
            {
                root = new System.Xml.Linq.XElement("Settings");
            }

            // Each setting is taken from the first child with its name. A missing element leaves
            // the field unchanged and its element reference null, so the setter creates the
            // element later.
            _ConnectionsFileNameElement = root.Element("ConnectionsFileName");
            if (_ConnectionsFileNameElement != null)
            {
                _ConnectionsFileName = _ConnectionsFileNameElement.Value;
            }

            _AppsFolderElement = root.Element("AppsFolder");
            if (_AppsFolderElement != null)
            {
                _AppsFolder = _AppsFolderElement.Value;
            }

            _ShowLogElement = root.Element("ShowLog");
            if (_ShowLogElement != null)
            {
                // TryParse writes false into the field when the text is not a boolean, so an
                // unreadable value turns this setting off rather than keeping its default of true;
                // the other boolean settings behave the same way.
                Boolean.TryParse(_ShowLogElement.Value, out _ShowLog);
            }

            _PromptIfMultipleOpenElement = root.Element("PromptIfMultipleOpen");
            if (_PromptIfMultipleOpenElement != null)
            {
                Boolean.TryParse(_PromptIfMultipleOpenElement.Value, out _PromptIfMultipleOpen);
            }

            _UseNamesForLongFormulasElement = root.Element("UseNamesForLongFormulas");
            if (_UseNamesForLongFormulasElement != null)
            {
                Boolean.TryParse(_UseNamesForLongFormulasElement.Value, out _UseNamesForLongFormulas);
            }

            _EnableDiagnosticsElement = root.Element("EnableDiagnostics");
            if (_EnableDiagnosticsElement != null)
            {
                Boolean.TryParse(_EnableDiagnosticsElement.Value, out _EnableDiagnostics);
            }

            _UpdateDependentFormulasElement = root.Element("UpdateDependentFormulas");
            if (_UpdateDependentFormulasElement != null)
            {
                Boolean.TryParse(_UpdateDependentFormulasElement.Value, out _UpdateDependentFormulas);
            }

            _CheckForServerCertRevElement = root.Element("CheckForServerCertRev");
            if (_CheckForServerCertRevElement != null)
            {
                Boolean.TryParse(_CheckForServerCertRevElement.Value, out _CheckForServerCertRev);
            }

            _MaxChunksInMemoryElement = root.Element("MaxChunksInMemory");
            if (_MaxChunksInMemoryElement != null)
            {
                // On a non-numeric value, TryParse sets the field to 0 and native code is not
                // told. On success, for example "50000", the native limit becomes 50000.
                if (Int32.TryParse(_MaxChunksInMemoryElement.Value, out _MaxChunksInMemory))
                {
                    PrilaNexNative._setMaxChunksInMemory(_MaxChunksInMemory);
                }
            }
        }

        /// <summary>
        /// Must run before the singleton is used; it also creates the settings folder as a side
        /// effect of GetSKSettingsPath.
        /// </summary>
        public static void Initialise()
        {
            SKSettings.SettingsXMLPath = SKSettings.GetSKSettingsPath();
            SKSettings.Instance.Reload();
        }

        /// <summary>
        /// Goes through each public setter, so every value is written to the XML and raises its
        /// notification, and the file is saved nine times; MaxChunksInMemory is also reset in
        /// native code.
        /// </summary>
        public void RestoreDefaults()
        {
            this.ConnectionsFileName = "connections";
            this.AppsFolder = System.Environment.ExpandEnvironmentVariables("%localappdata%\\PrilaNex\\Apps");
            this.ShowLog = true;
            this.PromptIfMultipleOpen = true;
            this.UseNamesForLongFormulas = false;
            this.EnableDiagnostics = false;
            this.UpdateDependentFormulas = false;
            this.CheckForServerCertRev = true;
            this.MaxChunksInMemory = 100000;
        }

        private static string GetSKSettingsPath()
        {
            // Resolves to the PrilaNex\Settings.xml path under LocalApplicationData;
            // CreateDirectory does nothing if the folder exists and gives Save a folder to write
            // into.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string sKSettingsPath = System.IO.Path.Combine(appData, "PrilaNex");
            System.IO.Directory.CreateDirectory(sKSettingsPath);

            return System.IO.Path.Combine(sKSettingsPath, "Settings.xml");
        }

        /// <summary>
        /// Writes the whole root to disk, overwriting the file. Errors are logged and shown to the
        /// user but not rethrown, so a setter's in-memory change stays even when the file is not
        /// updated.
        /// </summary>
        public void Save()
        {
            try
            {
                root.Save(SKSettings.SettingsXMLPath);
            }
            catch (Exception e)
            {
                Logger.LogException(PrilaNex.AppModel.LogSeverity.Error, e);
                PrilaNexRibbon.ShowErrorMessage("Failed to save settings. Please check permissions on " + SKSettings.SettingsXMLPath);
            }
        }

        /// <summary>
        /// Not backed by the XML file: the getter asks CalculationHelper each time and treats any
        /// nonzero result as true, and the setter neither saves nor touches root.
        /// </summary>
        public bool IndicativeMode
        {
            get 
            {
                return (CalculationHelper.IsInIndicativeMode() != 0);
            }
            set
            {
                CalculationHelper.SetIndicativeMode(value);
                RaisePropertyChanged("IndicativeMode");
            }
        }
    }
}
