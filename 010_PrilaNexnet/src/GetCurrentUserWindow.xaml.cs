using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Windows;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for GetCurrentUserWindow.xaml
	/// </summary>
	internal partial class GetCurrentUserWindow : PrilaNexWindow
	{
		public GetCurrentUserWindow(GetCurrentUserContext context) : base(context)
		{
			this.InitializeComponent();

			// Subscribed after InitializeComponent so the handler only runs once the XAML content
			// exists.
			Loaded += GetCurrentUserWindow_Loaded;
		}

		private void GetCurrentUserWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Queued on the dispatcher so the height change runs after the initial layout pass;
			// changing it directly in Loaded may be overwritten by layout.
			Dispatcher.BeginInvoke(new System.Action(() => {
				// Trick to eliminate the window content horizontal scroll bar here
				Height += 1;
			}));
		}
	}
}
