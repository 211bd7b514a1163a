using System;
using System.Windows;

namespace PrilaNex.net
{
  /// <summary>
  /// The UI and logic for the export to text window.
  /// </summary>
  internal partial class ExportToTextWindow : PrilaNexWindow
  {
    /// <summary>
    /// Constructor.
    /// </summary>
    /// <param name="context">The export to text context.</param>
    public ExportToTextWindow(ExportToTextContext context) : base(context)
    {
      InitializeComponent();

      // The height nudge must wait until loading, since the layout is not complete during
      // construction.
      Loaded += ExportToTextWindow_Loaded;
    }

    private void ExportToTextWindow_Loaded(object sender, RoutedEventArgs e)
    {
      // Deferred through the dispatcher so the height change runs after the current load pass,
      // forcing the layout to be recalculated once the content is in place.
      Dispatcher.BeginInvoke(new Action(() => { Height++; }));
    }
  }
}
