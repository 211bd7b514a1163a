/*
 * Shows a zip extraction window bound to an ExtractZipContext and enlarges it by one unit of
 * height once it has loaded.
 */
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for ExtractZipWindow.xaml
    /// </summary>
    internal partial class ExtractZipWindow : PrilaNexWindow
    {
        public ExtractZipWindow(ExtractZipContext context) : base(context)
        {
            InitializeComponent();
            Loaded += ExtractZipWindow_Loaded;
        }

        private void ExtractZipWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues the height change to run after the Loaded handler returns, so the
            // window is resized once more after its first layout.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                Height++;
            }));
        }
    }
}
