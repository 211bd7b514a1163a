using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ExcelDna.Integration;

namespace PrilaNex.net
{
    /// <summary>
    /// Base of the windows that edit a function or show a view model (WindowContext): the context
    /// is the DataContext, gets the window's Loaded and Closed, and closes the window by raising
    /// Canceled. The editor dialogs shown on Excel's thread are stacked: CurrentDialog is the top.
    /// </summary>
    internal class PrilaNexWindow : PrilaNexWindowBase
    {
        /// <summary>Dialogs open on Excel's main thread, the last one on top.</summary>
        static readonly List<PrilaNexWindow> dialogs = new List<PrilaNexWindow>();

        /// <summary>Every open window of this kind, on any thread.</summary>
        static readonly List<PrilaNexWindow> openWindows = new List<PrilaNexWindow>();

        /// <summary>Identifiers of the windows shown by ShowInOwnThread.</summary>
        static readonly Dictionary<object, PrilaNexWindow> ownThreadWindows = new Dictionary<object, PrilaNexWindow>();

        IInputElement lastFocused;

        public PrilaNexWindow(WindowContext context)
        {
            Context = context;
            DataContext = context;
            Icon = Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
            ShowInTaskbar = false;

            lock (openWindows) openWindows.Add(this);

            Loaded += (s, e) =>
            {
                if (Thread.CurrentThread.ManagedThreadId == DispatchContext.MainThreadId)
                    lock (dialogs) if (!dialogs.Contains(this)) dialogs.Add(this);
                Context.OnLoaded(s, e);
            };
            Closed += PrilaNexWindow_Closed;
            context.Canceled += Context_Canceled;
            PreviewLostKeyboardFocus += (s, e) =>
            {
                if (e.NewFocus == null || !IsAncestorOf(e.NewFocus as DependencyObject))
                    lastFocused = e.OldFocus;
            };
        }

        public WindowContext Context { get; private set; }

        /// <summary>True when the editor was opened from the data flow window.</summary>
        public bool FromDataFlow { get; set; }

        /// <summary>The editor dialog on top on Excel's main thread, or null.</summary>
        public static PrilaNexWindow CurrentDialog
        {
            get { lock (dialogs) return dialogs.LastOrDefault(); }
        }

        public static IEnumerable<T> GetOpenWindows<T>() where T : PrilaNexWindow
        {
            lock (openWindows) return openWindows.OfType<T>().ToList();
        }

        void Context_Canceled(object sender, EventArgs e)
        {
            if (IsVisible)
                Close();
        }

        void PrilaNexWindow_Closed(object sender, EventArgs e)
        {
            Context.Canceled -= Context_Canceled;
            lock (openWindows) openWindows.Remove(this);
            lock (dialogs) dialogs.Remove(this);
            Context.OnClosed();
            // Set by a context that continues in another window once this one has closed.
            Context.AfterCloseAction?.Invoke();
        }

        /// <summary>
        /// Opens a window over this dialog (a picker, a config editor, a sub-editor) and waits
        /// for it; then this dialog takes the sheet overlay and the focus back.
        /// </summary>
        public void OpenFunctionWindow(Func<Window> createWindow)
        {
            Window window = createWindow();
            if (window == null) return;
            window.Owner = this;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window.ShowDialog();
            if (IsVisible)
            {
                if (ExcelDnaUtil.IsMainThread && OverlayLayer.Current != null)
                    OverlayLayer.Current.AttachToWindow(this, true);
                Activate();
            }
        }

        /// <summary>
        /// Gives the focus back to the control that had it before the user went to the sheet.
        /// </summary>
        public void ResetFocus()
        {
            Activate();
            if (lastFocused != null)
                Keyboard.Focus(lastFocused);
        }

        protected void OnClickOk(object sender, RoutedEventArgs e)
        {
            var functionContext = Context as FunctionContextBase;
            if (functionContext != null)
                functionContext.AcceptCommand.Execute();
            else
                Close();
        }

        protected void OnClickCancel(object sender, RoutedEventArgs e)
        {
            Context.CancelCommand.Execute();
        }

        /// <summary>
        /// Creates and shows a dialog on a thread of its own, so a caller on any thread (also one
        /// that blocks on Result) can wait for it; the task ends with the closed window.
        /// </summary>
        public static Task<T> ShowDialogAsync<T>(Func<T> createWindow) where T : Window
        {
            var completion = new TaskCompletionSource<T>();
            var thread = new Thread(() =>
            {
                try
                {
                    SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                    T window = createWindow();
                    window.ShowDialog();
                    completion.SetResult(window);
                }
                catch (Exception ex)
                {
                    completion.TrySetException(ex);
                }
                finally
                {
                    Dispatcher.CurrentDispatcher.InvokeShutdown();
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            return completion.Task;
        }

        /// <summary>
        /// Shows a modeless window on a thread of its own, so it stays responsive while Excel
        /// calculates. Only one window per identifier: when it is already open it is activated.
        /// </summary>
        public static void ShowInOwnThread(Func<PrilaNexWindow> createWindow, object identifier)
        {
            PrilaNexWindow existing;
            lock (ownThreadWindows) ownThreadWindows.TryGetValue(identifier, out existing);
            if (existing != null)
            {
                existing.Dispatcher.BeginInvoke(new Action(() => existing.Activate()));
                return;
            }

            var thread = new Thread(() =>
            {
                // View models built with the window post back through the current context.
                SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
                PrilaNexWindow window = createWindow();
                lock (ownThreadWindows) ownThreadWindows[identifier] = window;
                window.Closed += (s, e) =>
                {
                    lock (ownThreadWindows) ownThreadWindows.Remove(identifier);
                    window.Dispatcher.InvokeShutdown();
                };
                window.Show();
                Dispatcher.Run();
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
