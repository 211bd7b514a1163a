/*
 * Shows the row-export window, which passes its export context to the base window and, once
 * loaded, grows one unit taller.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
	/// <summary>
	/// Window for exporting rows.
	/// </summary>
	internal partial class ExportRowsWindow : PrilaNexWindow
	{
		public ExportRowsWindow(ExportRowsContext context) : base(context)
		{
			InitializeComponent();
			Loaded += ExportRowsWindow_Loaded;
		}

		private void ExportRowsWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// BeginInvoke queues the increment, so the height changes after the Loaded handler
			// returns, not during it.
			Dispatcher.BeginInvoke(new Action(() => Height++));
		}
	}
}
