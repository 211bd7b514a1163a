/*
 * Lists an activity's versions and lets a download button pick one. The button's data context can
 * be an ActivityVersion or a SimplifiedGridRow. Picking a version that is not current stores its
 * file in the shared ActivityHistoryContext and closes the window.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for ActivityHistoryWindow.xaml
	/// </summary>
	internal partial class ActivityHistoryWindow : PrilaNexWindow
	{
		public ActivityHistoryWindow(ActivityHistoryContext context)
			: base(context)
		{
			InitializeComponent();
		}

		private void OnDownloadActivity(object sender, RoutedEventArgs e)
		{
			var dataContext = (sender as FrameworkElement).DataContext;
			var version = dataContext as ActivityHistoryContext.ActivityVersion;
			var row = dataContext as ActivityHistoryContext.SimplifiedGridRow;
			if (version == null && row == null)
				return;
			if (version?.IsCurrent == true || row?.IsCurrent == true)
				return;

			var ctx = Context as ActivityHistoryContext;
			// Compare versions come from the compare server. A download needs the client to be
			// logged in to the matching server, or it shows an error and the window stays open.
			var serverUrl = version?.IsCompareVersion == true || row?.IsCompareVersion == true ? ctx.CompareUrl : ctx.Url;
			if (serverUrl?.Value != WebApiClient.BaseUrl || !WebApiClient.IsLoggedIn)
			{
				PrilaNexRibbon.ShowErrorMessage($"Please log in to {serverUrl} and retry");
				return;
			}
			ctx.ToDownload = version != null ? version.File : row.File;
			Close();
		}

		/// <summary>
		/// A version's row height, from which the context draws the connectors between the two lists.
		/// </summary>
		private void OnVersionSizeChanged(object sender, SizeChangedEventArgs e)
		{
			if ((sender as FrameworkElement).DataContext is ActivityHistoryContext.ActivityVersion version)
				version.Height = e.NewSize.Height;
		}
	}
}
