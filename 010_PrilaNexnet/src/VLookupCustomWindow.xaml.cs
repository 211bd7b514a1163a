/*
 * Builds the window from the given context and, once it has loaded, queues a one-unit height
 * increase on its dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    internal partial class VLookupCustomWindow : PrilaNexWindow
    {
        public VLookupCustomWindow(VLookupCustomContext context) : base(context)
        {
            this.InitializeComponent();
            this.Loaded += VLookupCustomWindow_Loaded;
        }

        private void VLookupCustomWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues the resize to run after this Loaded handler returns, so the
            // height changes after loading finishes.
            this.Dispatcher.BeginInvoke((Action)delegate
            {
                this.Height += 1;
            });
        }
    }
}
