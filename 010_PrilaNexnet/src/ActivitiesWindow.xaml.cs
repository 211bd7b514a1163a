using System;
using System.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// The activities list (ribbon: view activities), one window on a thread of its own.
    /// </summary>
    internal partial class ActivitiesWindow : PrilaNexWindow
    {
        public static readonly object Identifier = new object();

        public ActivitiesWindow() : base(new ActivitiesContext())
        {
            InitializeComponent();
        }

        public static void ShowInOwnThread()
        {
            ShowInOwnThread(Guid.Empty, true);
        }

        /// <summary>
        /// Opens the window (or takes the open one) and refreshes the list; uniqueId, when given,
        /// is the activity to go on with once refreshed.
        /// </summary>
        public static void ShowInOwnThread(Guid uniqueId, bool activate)
        {
            var open = GetOpenWindows<ActivitiesWindow>().FirstOrDefault();
            if (open != null)
            {
                var context = (ActivitiesContext)open.Context;
                context.SynchronizationContext.Post(_ => context.OnRefreshActual(uniqueId, activate), null);
                return;
            }
            PrilaNexWindow.ShowInOwnThread(() =>
            {
                var window = new ActivitiesWindow();
                window.Loaded += (s, e) => ((ActivitiesContext)window.Context).OnRefreshActual(uniqueId, activate);
                return window;
            }, Identifier);
        }
    }
}
