/*
 * Shows a busy window for a long operation on its own STA thread and dispatcher, so it keeps
 * responding while the caller's thread is busy. Show returns an ILongOperation at once, but the
 * window appears only after one second, so an operation disposed sooner shows nothing. Disposing
 * the operation closes the window, stops its thread and reactivates the source window, while the
 * Cancel button signals the operation's Token.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
    public partial class LongOperationWindow : Window
    {
        public static ILongOperation Show(string text, bool canCancel, Window srcWindow)
        {
            var op = new LongOperation(srcWindow);

            // The button cancels opCancel; once Dispose has disposed it, Cancel throws and the
            // exception is dropped. Without canCancel the action is null and the constructor hides
            // the button.
            Action cancel = canCancel ? () => 
            {
                try { op.opCancel.Cancel(); } catch { }
            } : (Action)null;

            // Delay and then activate
            System.Threading.Tasks.Task.Delay(1000, op.dispCancel.Token).ContinueWith(t =>
            {
                // Cancelling dispCancel during the delay cancels this task, so the window is never
                // created.
                if(t.IsCanceled)
                {
                    op.dispCancel.Dispose();
                    return;
                }

                var thread = new System.Threading.Thread(() =>
                {
                    // CurrentDispatcher creates the new thread's dispatcher; the queued action
                    // runs once Dispatcher.Run starts its loop.
                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                    {
                        var window = new LongOperationWindow(text, cancel);

                        window.Show();

                        // If dispCancel is already cancelled here, Register runs the callback at
                        // once, so a Dispose that lands after the delay still closes the window.
                        op.dispCancel.Token.Register(() =>
                        {
                            window.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                window.AllowClose = true;
                                window.Close();
                                // InvokeShutdown makes Dispatcher.Run return, letting the thread
                                // end.
                                window.Dispatcher.InvokeShutdown();
                            }), DispatcherPriority.Input);
                        });
                    }));

                    Dispatcher.Run();

                });

                // WPF windows require an STA thread.
                thread.SetApartmentState(System.Threading.ApartmentState.STA);
                thread.Start();
            }, System.Threading.Tasks.TaskScheduler.Default);

            return op;
        }

        /// <summary>
        /// Stays false until the dispose path sets it, so the Closing handler refuses closes from
        /// the user.
        /// </summary>
        bool AllowClose = false;
        Action cancel;

        public LongOperationWindow(string text, Action cancel)
        {
            InitializeComponent();

            msg.Text = text;

            if(cancel == null)
            {
                cancelBtn.Visibility = Visibility.Collapsed;
            }

            this.cancel = cancel;

            this.Closing += LongOperationWindow_Closing;
        }

        class LongOperation : ILongOperation
        {
            public System.Threading.CancellationToken Token => opCancel.Token;

            public readonly System.Threading.CancellationTokenSource dispCancel = new System.Threading.CancellationTokenSource();
            public readonly System.Threading.CancellationTokenSource opCancel = new System.Threading.CancellationTokenSource();
            System.Windows.Window srcWindow;

            public LongOperation(System.Windows.Window srcWindow)
            {
                this.srcWindow = srcWindow;
            }

            public void Dispose()
            {
                // Cancelling dispCancel either stops the pending delay or triggers the window's
                // close callback, so Dispose works whether or not the window exists yet.
                dispCancel.Cancel();
                opCancel.Dispose();
                srcWindow?.Activate();
            }
        }

        private void LongOperationWindow_Closing(object sender, CancelEventArgs e)
        {
            if(AllowClose == false)
            {
                e.Cancel = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            cancel?.Invoke();
        }
    }
}
