/*
 * Displays an update window backed by an UpdateManager context; once loaded, the window brings
 * itself to the front and has the manager check for updates under the web API base URL.
 */
using System;
using System.Security.AccessControl;
using System.Windows;

namespace PrilaNex.net
{
    /// <summary>
    /// Interaction logic for UpdateWindow.xaml
    /// </summary>
    partial class UpdateWindow : PrilaNexWindow
    {
        public static readonly object Identifier = new object();

        public UpdateWindow()
            : base(new UpdateManager())
        {
            InitializeComponent();
            this.Loaded += UpdateWindow_Loaded;
        }

        async void UpdateWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var um = Context as UpdateManager;
            // Returns without checking when the context is not an UpdateManager or no base URL is
            // set.
            if (um == null || string.IsNullOrEmpty(WebApiClient.BaseUrl)) return;
            Activate();
            await um.CheckForUpdates(WebApiClient.BaseUrl + "/dist/Addin");
        }
    }
}
