using System;
using System.CodeDom;
using System.Data.Common;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for RegexReplace.xaml
    /// </summary>
    internal partial class RegexReplaceWindow : PrilaNexWindow
    {
        /// <summary>
        /// The context goes to the base window, which owns it; this window only adds the loaded
        /// handler.
        /// </summary>
        public RegexReplaceWindow(RegexReplaceContext context) : base(context)
        {
            InitializeComponent();
            Loaded += DataFromTextWindow_Loaded;
        }

        private void DataFromTextWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // This is a hack designed to force the window to redraw. We need to do this
            // because the Text editors don't always display text, so we must force a redraw.
            // How do you force a default MVVM XAML element to redraw? Resizing, apparently....
            Dispatcher.BeginInvoke(new Action(() => { Height++; }));
        }
    }
}
