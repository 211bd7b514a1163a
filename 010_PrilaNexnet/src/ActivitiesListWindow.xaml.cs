/*
 * Shows a searchable list of activity names in a dialog and reports the chosen name's index to a
 * callback once the window closes. Context wraps the list in a ListCollectionView whose filter
 * keeps the names that contain the search text, and each change to SearchText refreshes that view.
 * A double-click or Return on a list item closes the window. The Closed handler set up in Show
 * then maps the view's current item back to its position in the original list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using PrilaNex.net.Utils;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for ActivitiesListWindow.xaml
	/// </summary>
	internal partial class ActivitiesListWindow : PrilaNexWindowBase
	{
		public ActivitiesListWindow(Context data)
		{
			DataContext = Data = data;
			InitializeComponent();
			Loaded += RefEditWindow_Loaded;
			Icon = WpfHelpers.GetImageSource("Images/Icon.ico");
		}

		public Context Data { get; private set; }

		private void RefEditWindow_Loaded(object sender, RoutedEventArgs e)
		{
			OverlayLayer.Load();
			// Attaching the overlay needs the window to be loaded, and focusing the search box
			// lets typing start filtering at once.
			OverlayLayer.Current.AttachToWindow(this, true);
			Activate();
			search.Focus();
		}

		private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Down)
				return;
			(sender as FrameworkElement).MoveFocus(new TraversalRequest(FocusNavigationDirection.Down));
			e.Handled = true;
		}

		private void OnDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Only clicks that land inside a ListBoxItem close the window, so clicks on empty list
			// space or the scrollbar are ignored.
			if ((e.OriginalSource as FrameworkElement).AncestorsAndSelf<ListBoxItem>().FirstOrDefault() != null)
				Close();
		}

		private void OnKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key != Key.Return)
				return;
			if ((e.OriginalSource as FrameworkElement).AncestorsAndSelf<ListBoxItem>().FirstOrDefault() != null)
				Close();
		}

		internal class Context : PropertyChangedNotifier
		{
			private string _SearchText = string.Empty;

			public Context(List<string> activities)
			{
				// The match ignores case, so "ab" keeps "Lab". An empty search gives IndexOf 0,
				// which keeps every name.
				ActivitiesView = new ListCollectionView(activities) { Filter = o => (o as string).IndexOf(_SearchText, StringComparison.InvariantCultureIgnoreCase) >= 0 };
			}

			public string SearchText
			{
				get => _SearchText;
				set
				{
					_SearchText = value;
					// The filter reads _SearchText, so the field must be stored before Refresh
					// runs.
					ActivitiesView.Refresh();
					RaisePropertyChanged(nameof(SearchText));
				}
			}

			public ListCollectionView ActivitiesView { get; private set; }
		}

		public static void Show(List<string> activities, Action<int> onSelected)
		{
			PrilaNexWindow.CurrentDialog.OpenFunctionWindow(() =>
			{
				var context = new Context(activities);
				var window = new ActivitiesListWindow(context);
				window.Closed += (object s, EventArgs e) =>
				{
					// This also runs when the window is closed without a choice. With no current
					// item, IndexOf(null) gives -1 unless the list holds a null. For duplicate
					// names it gives the first match.
					onSelected(activities.IndexOf(context.ActivitiesView.CurrentItem as string));
				};

				return window;
			});

		}
	}
}
