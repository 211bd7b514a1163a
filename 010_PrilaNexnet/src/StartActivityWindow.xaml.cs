using PrilaNex.net;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for StartActivityWindow.xaml
    /// </summary>
    internal partial class StartActivityWindow : PrilaNexWindow
    {

        /// <summary>
        /// The context goes to the base window first, so it is in place before InitializeComponent
        /// builds the XAML content.
        /// </summary>
        public StartActivityWindow(StartActivityContext context) : base(context)
        {
            InitializeComponent();
            // The height bump is deferred until Loaded, because the window has no completed layout
            // before then.
            this.Loaded += StartActivityWindow_Loaded;
        }

        private void StartActivityWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Queues a small height change on the dispatcher so the window
            // is laid out again after the Loaded handler has returned.
            Dispatcher.BeginInvoke(new Action(() => { this.Height++; }));
        }

    }
}
