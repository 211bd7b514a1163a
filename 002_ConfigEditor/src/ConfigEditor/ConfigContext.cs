/*
 * Wraps configuration sections as editable view models. ConfigContext holds one section, its
 * display name and the Add/Test commands, and reads encryption state directly from the section's
 * SectionInformation. DictionaryConfigContext copies an AppSettingsSection into an observable
 * Pairs list with one ConfigKeyValuePair per setting, so every add or delete must update both the
 * section's Settings and Pairs. Each pair writes edits straight to its
 * KeyValueConfigurationElement and sets HasChanges on the owning MainWindowContext, which it
 * reaches through parent.parent. For a fixed set of section names, a pair shows a masked,
 * read-only rendering and is edited through a dialog instead of inline.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using PrilaNex.net;
using PrilaNex.AppModel;
using System.Collections.ObjectModel;
using System.Linq;
using MimeKit;
using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Base for one section entry in the editor. Subclasses decide what Add and Test do, and this
    /// class handles clearing the new key and flagging unsaved changes.
    /// </summary>
    public abstract class ConfigContext : PropertyChangedNotifier
    {
        /// <summary>
        /// Owning window context. It supplies the encryption provider name and receives HasChanges,
        /// and nested pairs reach it as parent.parent.
        /// </summary>
        internal MainWindowContext parent;
        private ConfigurationSection section;

        public ConfigContext(MainWindowContext parent, ConfigurationSection section, string name, bool editKeys)
        {
            this.parent = parent;
            this.section = section;

            Name = name;
            CanAddKeys = editKeys;
            // Test stays off unless a subclass or caller sets CanTest.
            CanTest = false;

            AddCommand = new DelegateCommand(OnAdd);
            TestCommand = new DelegateCommand(OnTest);
        }

        #region Display
        public string Name { get; }
        #endregion

        #region Encrypt/Decrypt
        /// <summary>
        /// Protection state is read live from the section, not cached. Setting it protects the
        /// section with parent.EncryptionProvider, or unprotects it.
        /// </summary>
        public bool IsEncrypted
        {
            get
            {
                return section.SectionInformation.IsProtected;
            }
            set
            {
                // Skipping a no-op keeps Encrypt All from marking changes on a section that is
                // already encrypted.
                if (value == IsEncrypted) return;

                if (value)
                    section.SectionInformation.ProtectSection(parent.EncryptionProvider);
                else
                    section.SectionInformation.UnprotectSection();

                // ForceSave makes Configuration.Save write the section even though only its
                // protection changed, so the encrypted or plain form reaches the file.
                section.SectionInformation.ForceSave = true;
                parent.HasChanges = true;

                RaisePropertyChanged("IsEncrypted");
            }
        }
        #endregion

        #region Add 
        public bool CanAddKeys { get; }
        public bool CanTest { get; set; }

        private string _NewKey = "";
        public string NewKey
        {
            get { return _NewKey; }
            set
            {
                _NewKey = value;
                RaisePropertyChanged("NewKey");
            }
        }

        public DelegateCommand AddCommand { get; private set; }
        private void OnAdd(DelegateCommand command)
        {
            // An empty key is ignored, and no change is flagged.
            if (string.IsNullOrEmpty(NewKey))
                return;

            // Only a successful add clears the input and marks changes. A rejected key, such as a
            // duplicate, stays in the box.
            if(OnAddOverride())
            {
                NewKey = "";
                parent.HasChanges = true;
            }
        }

        /// <summary>
        /// Returns true when the key was added to both the underlying section and the displayed
        /// list.
        /// </summary>
        protected abstract bool OnAddOverride();
        #endregion

        #region Test 
        public DelegateCommand TestCommand { get; private set; }
        private void OnTest(DelegateCommand command)
        {
            OnTestOverride();
        }

        protected abstract void OnTestOverride();
        #endregion
    }

    #region DictionaryConfigContext
    /// <summary>
    /// Editable view of an AppSettingsSection. The name given by MainWindowContext decides which
    /// entries get masked display and dialog editing.
    /// </summary>
    public class DictionaryConfigContext : ConfigContext
    {
        public ObservableCollection<ConfigKeyValuePair> Pairs { get; } = new ObservableCollection<ConfigKeyValuePair>();
        /// <summary>
        /// Typed copy of the section, so pairs can reach Settings and ElementInformation.Source.
        /// </summary>
        internal AppSettingsSection section;

        public DictionaryConfigContext(MainWindowContext parent, AppSettingsSection section, string name, bool editKeys) : base(parent, section, name, editKeys)
        {
            this.section = section;

            foreach (KeyValueConfigurationElement element in section.Settings)
            {
                Pairs.Add(new ConfigKeyValuePair(this, element));
            }
        }

        protected override bool OnAddOverride()
        {
            // The duplicate check ignores case. If "Host" exists, adding "host" returns false and
            // nothing changes.
            if (Pairs.Any(p => string.Equals(p.Key, NewKey, StringComparison.InvariantCultureIgnoreCase)))
                return false;

            // New entries start with an empty value, which the new pair then renders through
            // MaskPasswords.
            KeyValueConfigurationElement element = new KeyValueConfigurationElement(NewKey, "");
            section.Settings.Add(element);
            Pairs.Add(new ConfigKeyValuePair(this, element));
            return true;
        }

        /// <summary>
        /// Plain dictionaries have no test action.
        /// </summary>
        protected override void OnTestOverride()
        {
        }
    }

    /// <summary>
    /// View model for one key/value setting. Reads and writes go directly to the underlying
    /// KeyValueConfigurationElement.
    /// </summary>
    public class ConfigKeyValuePair : PropertyChangedNotifier
    {
        private DictionaryConfigContext parent;
        private KeyValueConfigurationElement pair;

        public ConfigKeyValuePair(DictionaryConfigContext parent, KeyValueConfigurationElement pair)
        {
            this.parent = parent;
            this.pair = pair;
            // Must run before any binding reads DisplayValue, because it fills _DisplayValue and
            // sets IsReadOnly.
            MaskPasswords();

            DeleteCommand = new DelegateCommand(OnDelete);
            // Deletion is allowed only in sections where keys can be added.
            CanDelete = parent.CanAddKeys;
            EditCommand = new DelegateCommand(OnEdit);
        }

        public string Key { get { return pair.Key; } }

        private string _DisplayValue;
        /// <summary>
        /// Text shown for the entry. For the special connection sections it is the parsed info's
        /// ToString(true); otherwise it is the raw value.
        /// </summary>
        public string DisplayValue
        {
            get { return _DisplayValue; }
            set
            {
                // Masked text cannot be typed over, because writing it back would replace the
                // stored value with the masked form.
                if (IsReadOnly)
                    throw new NotSupportedException();

                // Routes through Value so that masking, the dirty flag and notifications are
                // handled in one place.
                Value = value;
                RaisePropertyChanged("DisplayValue");
            }
        }
        public bool IsReadOnly { get; set; }

        /// <summary>
        /// Chooses the display form by section name. For the ftp, S3 and Azure section names, Parse
        /// also receives the folder of the file the section was loaded from.
        /// </summary>
        private void MaskPasswords()
        {
            IsReadOnly = true;

            switch(parent.Name)
            {
                case "emailConnections":
                    _DisplayValue = EmailConnectionInfo.Parse(pair.Value).ToString(true);
                    break;
                case "activeDirectories":
                    _DisplayValue = ActiveDirectoryInfo.Parse(pair.Value).ToString(true);
                    break;
                case "ftpConnections":
                    string dir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                    _DisplayValue = FtpConnectionInfo.Parse(pair.Value, dir).ToString(true);
                    break;
                case "amazonS3Buckets":
                    string s3Dir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                    _DisplayValue = AmazonS3BucketInfo.Parse(pair.Value, s3Dir).ToString(true);
                    break;
                case "azureBlobStorage":
                    string azureDir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                    _DisplayValue = AzureBlobStorageInfo.Parse(pair.Value, azureDir).ToString(true);
                    break;
                // Any other section name shows the raw value and stays editable inline.
                default:
                    IsReadOnly = false;
                    _DisplayValue = pair.Value;
                    break;
            }
        }

        public string Value
        {
            get { return pair.Value; }
            set
            {
                // Identical text returns early, so accepting a dialog with unchanged text does not
                // mark the file dirty.
                if (pair.Value == value)
                    return;
                pair.Value = value;
                // The masked text is rebuilt from the new value before notifying, so DisplayValue
                // reports the updated form.
                MaskPasswords();
                parent.parent.HasChanges = true;
                RaisePropertyChanged("Value");
                RaisePropertyChanged("DisplayValue");
            }
        }

        public bool CanDelete { get; }
        public DelegateCommand DeleteCommand { get; }
        private void OnDelete(DelegateCommand command)
        {
            // Choosing Cancel leaves both the section and the list untouched.
            if (MessageBox.Show("Are you sure you want to delete this entry?", "Confirm deletion...", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            // The entry is removed from the section by key and from Pairs by instance. Both
            // removals are needed so the saved file and the view agree.
            parent.section.Settings.Remove(pair.Key);
            parent.Pairs.Remove(this);
            parent.parent.HasChanges = true;
        }

        /// <summary>
        /// True for the same five section names that MaskPasswords makes read-only, so every masked
        /// entry has a dialog for editing it.
        /// </summary>
        public bool CanEdit
        {
            get { return parent.Name == "emailConnections" || parent.Name == "ftpConnections" || parent.Name == "activeDirectories" || 
                    parent.Name == "amazonS3Buckets" || parent.Name == "azureBlobStorage"; }
        }
        public DelegateCommand EditCommand { get; }
        /// <summary>
        /// Opens the modal editor that matches the section name; ShowDialog blocks until it closes.
        /// The ftp, S3 and Azure editors also receive the config file's folder.
        /// </summary>
        private void OnEdit(DelegateCommand command)
        {
            if(parent.Name == "emailConnections")
            {
                EmailConnection wnd = new EmailConnection(this);
                wnd.ShowDialog();
            }
            if (parent.Name == "ftpConnections")
            {
                string dir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                FtpConnection wnd = new FtpConnection(this, dir);
                wnd.ShowDialog();
            }
            if (parent.Name == "activeDirectories")
            {
                ActiveDirectoryWindow wnd = new ActiveDirectoryWindow(this);
                wnd.ShowDialog();
            }
            if (parent.Name == "amazonS3Buckets")
            {
                string dir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                AwsS3Bucket wnd = new AwsS3Bucket(this, dir);
                wnd.ShowDialog();
            }
            if (parent.Name == "azureBlobStorage")
            {
                string dir = System.IO.Path.GetDirectoryName(parent.section.ElementInformation.Source);
                AzureBlobStorage wnd = new AzureBlobStorage(this, dir);
                wnd.ShowDialog();
            }

        }
    }
    #endregion
}
