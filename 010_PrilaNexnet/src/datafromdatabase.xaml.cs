/*
 * Hosts a window built from a DataFromDatabaseContext and, once it has loaded, grows its height by
 * one unit through the dispatcher.
 */
using System;
using System.Data;
using System.Windows;
using DataTable = System.Data.DataTable;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for DataFromDatabaseWindow.xaml
    /// </summary>
    internal partial class DataFromDatabaseWindow : PrilaNexWindow
    {
        public DataFromDatabaseWindow(DataFromDatabaseContext context) : base(context)
        {
            InitializeComponent();
            Loaded += DataFromDatabaseWindow_Loaded;
        }

        private void DataFromDatabaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued rather than run inline, so the height change happens after the Loaded handler
            // returns and makes WPF lay the window out again.
            Dispatcher.BeginInvoke(new Action(()=> { Height++; }));
        }
    }
}
