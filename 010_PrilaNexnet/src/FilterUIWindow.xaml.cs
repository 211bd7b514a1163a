/*
 * Passes a FilterUIContext to the base window, keeps a typed reference to it and loads the XAML
 * layout.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
  /// <summary>
  /// Interaction logic for filterui.xaml
  /// </summary>
  internal partial class FilterUIWindow : PrilaNexWindow
  {
    private FilterUIContext MainContext;

    public FilterUIWindow(FilterUIContext context) : base(context)
    {
      // The "as" cast leaves MainContext null, rather than throwing, when Context is not a
      // FilterUIContext.
      MainContext = Context as FilterUIContext;
      InitializeComponent();
    }
  }
}
