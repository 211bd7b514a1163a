/*
 * Shows a "please wait" window for a long operation, but only if the operation is still running
 * after one second. Show returns an ILongOperation handle at once and runs the window on its own
 * STA thread with its own dispatcher. Disposing the handle cancels dispCancel, which either stops
 * the pending delay or closes the window and ends that thread. The optional Cancel button signals
 * the handle's Token and cancels the current command on the connection provider.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace PrilaNex.net
{
    internal partial class LongOperationWindow : PrilaNexWindowBase
    {
        class LongOperation : ILongOperation
        {
            Window srcWindow;
            /// <summary>
            /// dispCancel controls the window's lifetime and opCancel is the cancellation the work
            /// observes through Token.
            /// </summary>
            public readonly CancellationTokenSource dispCancel = new CancellationTokenSource();
            public readonly CancellationTokenSource opCancel = new CancellationTokenSource();
            public LongOperation(Window srcWindow)
            {
                this.srcWindow = srcWindow;
            }

            public CancellationToken Token => opCancel.Token;

            /// <summary>
            /// Dispose is the only path that closes the window, and it also reactivates the
            /// caller's window.
            /// </summary>
            public void Dispose()
            {
                dispCancel.Cancel();
                opCancel.Dispose();
                srcWindow?.Activate();
                if (DataFunctions.ConnectionProvider != null)
                    CalculationHelper.InitializeDbConnectionProvider();
            }
        }
        /// <summary>
        /// Stays false until Dispose's close callback sets it, so the user cannot close the window
        /// directly.
        /// </summary>
        bool AllowClose;
        Action cancel;
        public LongOperationWindow(string text, Action cancel)
        {
            InitializeComponent();
            msg.Text = text;
            Icon = Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
            ShowCaptionButtons = false;
            if (cancel == null)
                cancelBtn.Visibility = System.Windows.Visibility.Collapsed;
            this.cancel = cancel;
            Closing += (s, e) =>
            {
                if (!AllowClose)
                    e.Cancel = true;
            };
        }
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancel?.Invoke();
        }

        public static ILongOperation Show(string text, bool canCancel, Window srcWindow)
        {
            var connectionProvider = DataFunctions.ConnectionProvider;
            var op = new LongOperation(srcWindow);
            // If the work is disposed within 1000 ms, the delay is cancelled, the continuation
            // sees IsCanceled and no window is ever created.
            Task.Delay(1000, op.dispCancel.Token).ContinueWith(t =>
            {
                if (t.IsCanceled)
                {
                    op.dispCancel.Dispose();
                    return;
                }
                // CurrentDispatcher on the new thread creates that thread's own dispatcher, and
                // Dispatcher.Run pumps it until InvokeShutdown.
                var thread = new Thread(() =>
                {
                    System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        var window = new LongOperationWindow(text, canCancel ? new Action(() =>
                        {
                            // After Dispose has disposed opCancel, Cancel throws
                            // ObjectDisposedException and the click does nothing.
                            try { op.opCancel.Cancel(); } catch { return; }
                            // Uses the provider captured when Show was called, not whatever is
                            // current at click time.
                            var prov = connectionProvider;
                            if (prov == null) return;
                            prov.CancelCurrentCommand();
                        }) : null);
                        window.Show();
                        // If dispCancel is already cancelled, Register runs the close callback at
                        // once.
                        op.dispCancel.Token.Register(() => window.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            window.AllowClose = true;
                            window.Close();
                            // Shutting down this dispatcher makes Dispatcher.Run return and lets
                            // the thread end.
                            System.Windows.Threading.Dispatcher.CurrentDispatcher.InvokeShutdown();
                        }), System.Windows.Threading.DispatcherPriority.Input));
                    }));
                    System.Windows.Threading.Dispatcher.Run();
                });
                // WPF windows require an STA thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }, TaskScheduler.Default);
            return op;
        }
    }
}
