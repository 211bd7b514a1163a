/*
 * Window that passes its context to the PrilaNexWindow base, builds its XAML content, then scrolls
 * the styles list to the selected item once loaded.
 */
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for FormatAsTable.xaml
    /// </summary>
    internal partial class FormatAsTableWindow : PrilaNexWindow
    {
        public FormatAsTableWindow(FormatAsTableContext context) : base (context)
        {
            InitializeComponent();

            // Waits for Loaded so the list has been laid out before scrolling.
            this.Loaded += FormatAsTableWindow_Loaded;
        }

        private void FormatAsTableWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.stylesBox.ScrollIntoView(this.stylesBox.SelectedItem);
        }
    }
}
