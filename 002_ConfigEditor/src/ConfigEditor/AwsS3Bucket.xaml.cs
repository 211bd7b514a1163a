using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Edits a amazonS3Buckets entry: its value as written in the config.
    /// </summary>
    public partial class AwsS3Bucket : Window
    {
        private readonly ConfigKeyValuePair entry;

        public AwsS3Bucket(ConfigKeyValuePair entry, string folderPath)
        {
            InitializeComponent();
            this.entry = entry;
            this.DataContext = entry;
            valueBox.Text = entry.Value;
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            entry.Value = valueBox.Text;
            DialogResult = true;
        }
    }
}
