using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
	internal partial class ExportToDatabaseWindow : PrilaNexWindow
	{
		public ExportToDatabaseWindow(ExportToDatabaseContext context)
			: base(context)
		{
			InitializeComponent();

			Loaded += ExportToDatabaseWindow_Loaded;
		}

		private void ExportToDatabaseWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Queued on the dispatcher so the one-pixel height change runs after Loaded returns;
			// changing Height makes WPF lay the window out again.
			Dispatcher.BeginInvoke(new System.Action(() =>
			{
				Height++;
			}));
		}

		private void Columns_Previev(object sender, System.EventArgs e)
		{
			// Senders other than a ListBox are ignored. SelectedIndex is -1 when nothing is
			// selected, and it is passed to ShowColumn unchanged.
			if (!(sender is ListBox LB)) return;
			(Context as ExportToDatabaseContext).ShowColumn(LB.SelectedIndex);
		}
	}
}
