using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Edits an entry of a section that has no editor of its own: its value as written in the config.
    /// </summary>
    public partial class EntryValueWindow : Window
    {
        private readonly ConfigKeyValuePair entry;

        public EntryValueWindow(ConfigKeyValuePair entry, string title)
        {
            InitializeComponent();
            this.entry = entry;
            keyText.Text = entry.Key;
            Title = title;
            valueBox.Text = entry.Value;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            entry.Value = valueBox.Text;
            DialogResult = true;
        }
    }

    /// <summary>Edits an activeDirectories entry.</summary>
    public class ActiveDirectoryWindow : EntryValueWindow
    {
        public ActiveDirectoryWindow(ConfigKeyValuePair entry) : base(entry, "Active Directory") { }
    }

    /// <summary>Edits an amazonS3Buckets entry.</summary>
    public class AwsS3Bucket : EntryValueWindow
    {
        public AwsS3Bucket(ConfigKeyValuePair entry, string folderPath) : base(entry, "Amazon S3 Bucket") { }
    }

    /// <summary>Edits an azureBlobStorage entry.</summary>
    public class AzureBlobStorage : EntryValueWindow
    {
        public AzureBlobStorage(ConfigKeyValuePair entry, string folderPath) : base(entry, "Azure Blob Storage") { }
    }
}
