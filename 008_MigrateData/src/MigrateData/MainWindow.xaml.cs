/*
 * Hosts the main window and its first screen. Choosing an operation replaces the window's
 * DataContext with the screen for that operation. Search boxes write their bound text on Return
 * and revert it on Escape.
 */
using PrilaNex.net;
using System;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace MigrateData
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            this.DataContext = new ChooseOperationContext(this);
        }

        private void SearchBox_KeyDown(object sender, KeyEventArgs e)
        {
            var textBox = sender as TextBox;
            // The key handling is posted at Input priority rather than run inline, so it runs
            // after the current key event is handled; Return writes the box text to the bound
            // property and Escape restores the box from it.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (e.Key == Key.Return)
                {
                    textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
                }

                if (e.Key == Key.Escape)
                {
                    textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
                }
            }), DispatcherPriority.Input);
        }
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            // Clearing the box writes the empty text to the source at once, so the search resets
            // without pressing Return.
            if (textBox.Text == "")
            {
                textBox.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
        }
    }

    public class ChooseOperationContext : PropertyChangedNotifier
    {

        private Window window;
        public ChooseOperationContext(Window window)
        {
            this.window = window;
            this.SelectOperationCommand = new DelegateCommand<string>(OnSelectOperation);
        }

        public DelegateCommand<string> SelectOperationCommand { get; }
        private void OnSelectOperation(DelegateCommand<string> command, string operation)
        {
            // An operation string that matches no case leaves the current screen unchanged.
            switch (operation)
            {
                case ImportFromDatabaseContext.Operation:
                    window.DataContext = new ImportFromDatabaseContext(window);
                    break;
                case ExportToArchiveContext.Operation:
                    window.DataContext = new ExportToArchiveContext(window);
                    break;
                case ImportFromArchiveContext.Operation:
                    window.DataContext = new ImportFromArchiveContext(window);
                    break;
            }
        }
    }
}
