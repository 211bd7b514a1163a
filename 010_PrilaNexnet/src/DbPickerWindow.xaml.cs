using System;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// Edits a database cell picker of an activity input (connection, schema, table, column, match
    /// type). "Select table" closes it so the caller can open the table list (DbTableWindow) and
    /// come back with the chosen table.
    /// </summary>
    internal partial class DbPickerWindow : PrilaNexWindowBase
    {
        internal class Context : PropertyChangedNotifier
        {
            public Context(DbPickerWindow window, DbCellPickerInfo info)
            {
                this.window = window;
                Info = info ?? new DbCellPickerInfo();
                AcceptCommand = new DelegateCommand(c => Close(true, false));
                SelectTableCommand = new DelegateCommand(c => Close(true, true));
                CancelCommand = new DelegateCommand(c => Close(false, false));
            }

            readonly DbPickerWindow window;

            public DbCellPickerInfo Info { get; private set; }

            public Array MatchTypes => Enum.GetValues(typeof(DbCellPickerMatchType));

            /// <summary>True when the window closed to let the user pick the table.</summary>
            public bool SelectTable { get; private set; }

            public bool Accepted { get; private set; }

            public DelegateCommand AcceptCommand { get; }
            public DelegateCommand SelectTableCommand { get; }
            public DelegateCommand CancelCommand { get; }

            void Close(bool accepted, bool selectTable)
            {
                Accepted = accepted;
                SelectTable = selectTable;
                window.Close();
            }
        }

        public DbPickerWindow(DbCellPickerInfo info)
        {
            DataContext = Data = new Context(this, info);
            InitializeComponent();
            Icon = Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
        }

        public Context Data { get; private set; }

        /// <summary>
        /// Opens the picker over the current dialog; onClosed runs unless the user cancelled.
        /// </summary>
        public static void Show(DbCellPickerInfo info, Action<Context> onClosed)
        {
            PrilaNexWindow.CurrentDialog.OpenFunctionWindow(() =>
            {
                var window = new DbPickerWindow(info);
                window.Closed += (s, e) =>
                {
                    if (window.Data.Accepted)
                        onClosed(window.Data);
                };
                return window;
            });
        }
    }
}
