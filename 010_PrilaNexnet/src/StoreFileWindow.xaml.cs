/*
 * Wires a StoreFileContext into the shared base window and, after it loads, grows the window's
 * height by one unit.
 */
using System;
using PrilaNex.net.Utils;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace PrilaNex.net
{
    internal partial class StoreFileWindow : PrilaNexWindow
    {
        public StoreFileWindow(StoreFileContext context) : base(context)
        {
            InitializeComponent();
            Loaded += StoreFileWindow_Loaded;
        }

        private void StoreFileWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred through the dispatcher, so the resize happens after loading completes.
            Dispatcher.BeginInvoke(new Action(() => Height++));
        }
    }
}
