/*
 * Lets the user edit a list as multiline text and hands the result back. Show builds the window
 * through the current dialog's function-window host, and the nested Context holds the values, the
 * bound text and the accept and cancel commands. Each edit of Text rebuilds Values, and the Closed
 * handler passes Values to the callback only when Accept ran.
 */
using System;
using System.Linq;
using PrilaNex.net.Utils;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace PrilaNex.net
{
    internal partial class ListPickerWindow : PrilaNexWindowBase
    {
        public ListPickerWindow(Object[] values)
        {
            // The data context is set before InitializeComponent, so XAML bindings resolve against
            // Context from the start.
            DataContext = Data = new Context(this, values);
            InitializeComponent();
            Loaded += RefEditWindow_Loaded;
            Icon = Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
        }

        public new Context Data { get; private set; }

        private void RefEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            OverlayLayer.Load();
            OverlayLayer.Current.AttachToWindow(this, true);
            Activate();
            box.Focus();
        }

        internal class Context : PropertyChangedNotifier
        {
            public Context(ListPickerWindow window, Object[] values)
            {
                this.window = window;
                this.Values = values;
                AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
                CancelCommand = new DelegateCommand(OnCancelCommandExecuted);
                // Null values give empty text; otherwise each value goes on its own line.
                _Text = values != null ? string.Join(Environment.NewLine, values) : string.Empty;
            }

            public Object[] Values { get; private set; }
            /// <summary>
            /// Starts true, so any close other than Accept, including the title-bar button, counts
            /// as cancelled.
            /// </summary>
            public bool Cancelled { get; private set; } = true;
            private ListPickerWindow window;

            private string _Text = string.Empty;
            public string Text
            {
                get => _Text;
                set
                {
                    _Text = value;
                    // Blank lines are dropped and every entry becomes a string, so "a\r\n\r\nb"
                    // gives ["a","b"]. Until Text is set, Values stays the array passed in, which
                    // may be null.
                    this.Values = (_Text ?? string.Empty).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).ToArray<object>();
                    base.RaisePropertyChanged("Text");
                }
            }
            public DelegateCommand AcceptCommand { get; }
            private void OnAcceptCommandExecuted(DelegateCommand command)
            {
                this.Cancelled = false;
                this.window.Close();
            }

            public DelegateCommand CancelCommand { get; }

            private void OnCancelCommandExecuted(DelegateCommand command)
            {
                this.window.Close();
            }
        }

        public static void Show(Object[] values, Action<Object[]> onSelected)
        {
            PrilaNexWindow.CurrentDialog.OpenFunctionWindow(() =>
            {
                ListPickerWindow window = new ListPickerWindow(values);
                window.Closed += (s, e) =>
                {
                    // Runs after the window closes; the callback is skipped unless Accept cleared
                    // Cancelled.
                    if (!window.Data.Cancelled)
                    {
                        onSelected(window.Data.Values);
                    }
                };
                return window;
            });
        }
    }
}
