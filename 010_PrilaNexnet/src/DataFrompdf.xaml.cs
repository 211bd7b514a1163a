/*
 * WPF window built from a DataFromPdfContext given to its base class, which adds one pixel to its
 * height after loading so the layout is recalculated.
 */
using System;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for DataFrompdf.xaml
    /// </summary>
    internal partial class DataFromPdfWindow : PrilaNexWindow
    {
        public DataFromPdfWindow(DataFromPdfContext context) : base(context)
        {
            InitializeComponent();

            Loaded += DataFromPdfWindow_Loaded;
        }

        private void DataFromPdfWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // BeginInvoke queues the change on the dispatcher instead of running it inside the
            // Loaded handler itself.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                Height += 1.0; // force lazy resize
            }));
        }
    }
}
