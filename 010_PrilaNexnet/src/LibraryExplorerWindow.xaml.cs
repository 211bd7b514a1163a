using System.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// The function libraries window (ribbon: manage libraries), on a thread of its own.
    /// </summary>
    internal partial class LibraryExplorerWindow : PrilaNexWindow
    {
        public static readonly object Identifier = new object();

        public LibraryExplorerWindow() : base(new LibraryExplorerContext())
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// View model of LibraryExplorerWindow: the libraries FuncLibrary keeps, adding a folder as
    /// a library and removing one.
    /// </summary>
    internal class LibraryExplorerContext : WindowContext
    {
        public LibraryExplorerContext()
        {
            AddLibraryCommand = new DelegateCommand(OnAddLibraryCommandExecuted);
            RemoveLibraryCommand = new DelegateCommand(c =>
            {
                if (SelectedLibrary != null)
                    FuncLibrary.RemoveLibrary(SelectedLibrary);
            });
        }

        public ReadOnlySafeObservableList<FuncLibrary> Libraries => FuncLibrary.Libraries;

        FuncLibrary _SelectedLibrary;
        public FuncLibrary SelectedLibrary
        {
            get { return _SelectedLibrary; }
            set { _SelectedLibrary = value; RaisePropertyChanged(nameof(SelectedLibrary)); }
        }

        public DelegateCommand AddLibraryCommand { get; private set; }
        public DelegateCommand RemoveLibraryCommand { get; private set; }

        void OnAddLibraryCommandExecuted(DelegateCommand command)
        {
            var dialog = new FolderSelectDialog { Title = "Select a library folder" };
            if (!dialog.ShowDialog() || string.IsNullOrEmpty(dialog.FileName))
                return;
            // A folder already listed is not added twice.
            if (Libraries.Any(l => string.Equals(l.FolderPath, dialog.FileName, System.StringComparison.OrdinalIgnoreCase)))
                return;
            var library = new FuncLibrary(System.IntPtr.Zero);
            library.Initialize(dialog.FileName);
            FuncLibrary.AddLibrary(library);
        }
    }
}
