/*
 * Wires an ExportToDbfContext into the shared base window and, once the window has loaded,
 * enlarges its height one time.
 */
using System;
using PrilaNex.net.Utils;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace PrilaNex.net
{
    internal partial class ExportToDbfWindow : PrilaNexWindow
    {
        public ExportToDbfWindow(ExportToDbfContext context) : base(context)
        {
            InitializeComponent();
            Loaded += ExportToDbfWindow_Loaded;
        }

        private void ExportToDbfWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued on the dispatcher, so the one-unit height change runs after the Loaded
            // handler returns.
            Dispatcher.BeginInvoke(new Action(() => Height++));
        }
    }
}
