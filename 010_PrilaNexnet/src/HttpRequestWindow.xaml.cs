/*
 * Window code-behind that hands its HttpRequestContext to the base window constructor, then loads
 * the XAML layout.
 */
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting.Messaging;
using System.Windows;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for HttpRequestWindow.xaml
	/// </summary>
	internal partial class HttpRequestWindow : PrilaNexWindow
	{
		public HttpRequestWindow(HttpRequestContext context) : base(context)
		{
			// Builds the controls declared in the XAML.
			InitializeComponent();
		}
	}
}
