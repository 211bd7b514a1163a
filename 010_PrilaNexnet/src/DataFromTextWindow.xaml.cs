/*
 * WPF window that hands its DataFromTextContext to the base window and, once loaded, grows its own
 * height by one unit through the dispatcher.
 */
using System;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for DataFromText.xaml
    /// </summary>
    partial class DataFromTextWindow : PrilaNexWindow
    {
        public DataFromTextWindow(DataFromTextContext context) : base(context)
        {
            InitializeComponent();
            this.Loaded += DataFromTextWindow_Loaded;
        }

        void DataFromTextWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            Action action = () => this.Height++;
            // BeginInvoke queues the increment to run after this Loaded handler returns, not
            // inside it; every Loaded event adds one more unit.
            this.Dispatcher.BeginInvoke(action);
        }
    }
}
