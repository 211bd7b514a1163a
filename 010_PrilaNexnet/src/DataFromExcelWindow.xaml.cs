using System;

using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for DataFromExcel.xaml
    /// </summary>
    internal partial class DataFromExcelWindow : PrilaNexWindow
    {
        public DataFromExcelWindow(DataFromExcelContext context) : base(context)
        {
            InitializeComponent();
            // The one-pixel resize waits until Loaded, when the window and its list exist.
            this.Loaded += DataFromExcelWindow_Loaded;
        }

        private void DataFromExcelWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Queued through the dispatcher so the resize runs after the Loaded handler returns,
            // forcing another layout pass once the window is shown.
            this.Dispatcher.BeginInvoke(new Action(()=>
            {
                this.Height = this.Height + 1; // BOGUS but necessary to get ColumnSpecs to Render. Not sure why.
            }));
        }
    }    

}
