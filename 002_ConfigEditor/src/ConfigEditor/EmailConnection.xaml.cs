using System.Windows;

namespace ConfigEditor
{
    /// <summary>
    /// Edits an emailConnections entry through EmailConnectionContext.
    /// </summary>
    public partial class EmailConnection : Window
    {
        public EmailConnection(ConfigKeyValuePair entry)
        {
            InitializeComponent();
            this.DataContext = new EmailConnectionContext(entry, this);
        }
    }
}
