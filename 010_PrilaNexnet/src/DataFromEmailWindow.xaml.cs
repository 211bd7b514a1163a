/*
 * Window built from a DataFromEmailContext that grows its own height by one unit just after
 * loading.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Path = System.IO.Path;

namespace PrilaNex.net {
  /// <summary>
  /// Interaction logic for DataFromEmail.xaml
  /// </summary>
  internal partial class DataFromEmailWindow : PrilaNexWindow {

    public DataFromEmailWindow(DataFromEmailContext context) : base(context) {
      InitializeComponent();
      this.Loaded += DataFromEmailWindow_Loaded;
    }

    private void DataFromEmailWindow_Loaded(object sender, RoutedEventArgs e) {
      // Queued so it runs after Loaded handling ends; changing Height makes WPF lay the window out
      // again.
      Dispatcher.BeginInvoke(new Action(() => {
        this.Height++;
      }));
    }
  }
}
