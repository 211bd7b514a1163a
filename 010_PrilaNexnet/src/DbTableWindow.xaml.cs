/*
 * Shows a dialog where the user picks one table name from a list filtered by typed text, and
 * reports the choice through a callback when the window closes. Show builds a Context over the
 * names and creates the window through the current dialog's OpenFunctionWindow. On Closed it
 * passes the view's current item, or null when Selected is false. Context's SearchText setter
 * removes double quotes and refreshes the view. A double-click or Return on a list item sets
 * Selected and closes the window.
 */
using PrilaNex.net.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;

namespace PrilaNex.net
{
  internal partial class DbTableWindow : PrilaNexWindowBase
  {
    internal class Context : PropertyChangedNotifier
    {
      private string _SearchText = string.Empty;
      private string _CleanSearchText;
      private List<string> tableNames;

      public Context(List<string> tableNames)
      {
        this.tableNames = tableNames;

        TableNamesView = new ListCollectionView(tableNames);
        // Both sides are compared without double quotes and ignoring case, so the name
        // "\"Orders\"" matches the search "ord". An empty or null search matches every name,
        // because IndexOf of an empty string returns 0.
        TableNamesView.Filter = o => ((o as string)?.Replace("\"", "")).IndexOf(_CleanSearchText ?? string.Empty, StringComparison.InvariantCultureIgnoreCase) >= 0;
      }

      public string SearchText
      {
        get => _SearchText;
        set
        {
          _SearchText = value;
          _CleanSearchText = _SearchText?.Replace("\"", "");
          // The view does not watch _CleanSearchText, so without Refresh the list would keep the
          // old filter.
          TableNamesView.Refresh();
          RaisePropertyChanged(nameof(SearchText));
        }
      }

      public bool Selected { get; set; }

      public ListCollectionView TableNamesView { get; }
    }

    public DbTableWindow(Context data)
    {
      // Data is set before InitializeComponent so the XAML bindings find the context when they are
      // created.
      DataContext = Data = data;
      InitializeComponent();
      Loaded += RefEditWindow_Loaded;

      Icon = WpfHelpers.GetImageSource("Images/Icon.ico");
    }

    public Context Data { get; private set; }

    private void RefEditWindow_Loaded(object sender, RoutedEventArgs e)
    {
      OverlayLayer.Load();
      OverlayLayer.Current.AttachToWindow(this, true);

      Activate();
      search.Focus();
    }

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Down)
        return;

      (sender as FrameworkElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
      // Marking the key handled stops the text box from also handling Down after focus has moved
      // into the list.
      e.Handled = true;
    }

    private void OnDoubleClick(object sender, MouseButtonEventArgs e)
    {
      // Only a click that lands on a list item counts, so double-clicking empty list space does
      // not close the dialog.
      if ((e.OriginalSource as FrameworkElement).AncestorsAndSelf<ListBoxItem>().FirstOrDefault() != null)
      {
        Data.Selected = true;
        Close();
      }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
        return;

      if ((e.OriginalSource as FrameworkElement).AncestorsAndSelf<ListBoxItem>().FirstOrDefault() != null)
      {
        Data.Selected = true;
        Close();
      }
    }

    public static void Show(List<string> tableNames, Action<string> onSelected)
    {
      PrilaNexWindow.CurrentDialog.OpenFunctionWindow(() =>
      {
        var data = new Context(tableNames);
        var window = new DbTableWindow(data);
        window.Closed += (s, e) =>
        {
          // Closing the window by any other route leaves Selected false, so the callback receives
          // null.
          if (data.Selected)
            onSelected(data.TableNamesView.CurrentItem as string);
          else
            onSelected(null);
        };

        return window;
      });
    }
  }
}
