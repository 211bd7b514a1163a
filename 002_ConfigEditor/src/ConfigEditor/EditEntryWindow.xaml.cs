using System.Windows;
using System.Windows.Controls;

namespace ConfigEditor
{
    /// <summary>
    /// Hosts an entry editor (DatabaseConnection) as its whole content, sized to the editor; the
    /// editor's commands set DialogResult and close it.
    /// </summary>
    public partial class EditEntryWindow : Window
    {
        public EditEntryWindow(UserControl content)
        {
            InitializeComponent();
            this.Content = content;
            if (!double.IsNaN(content.Width))
            {
                this.Width = content.Width;
                content.ClearValue(FrameworkElement.WidthProperty);
            }
            if (!double.IsNaN(content.Height))
            {
                this.Height = content.Height;
                content.ClearValue(FrameworkElement.HeightProperty);
            }
        }
    }
}
