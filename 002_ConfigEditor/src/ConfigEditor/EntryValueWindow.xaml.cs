using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Edits a activeDirectories entry: its value as written in the config.
    /// </summary>
    public partial class ActiveDirectoryWindow : Window
    {
        private readonly ConfigKeyValuePair entry;

        public ActiveDirectoryWindow(ConfigKeyValuePair entry)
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
