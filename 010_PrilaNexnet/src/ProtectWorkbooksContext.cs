using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of ProtectWorkbooksWindow (ribbon): protects the structure and every sheet of
    /// the chosen open workbooks with the password typed in the window's password box.
    /// </summary>
    internal class ProtectWorkbooksContext : WindowContext
    {
        internal class WorkbookItem : PropertyChangedNotifier
        {
            bool _IsSelected = true;
            public WorkbookItem(Excel.Workbook workbook) { Workbook = workbook; }
            public Excel.Workbook Workbook { get; private set; }
            public string Name => Workbook.Name;
            public bool IsSelected { get { return _IsSelected; } set { _IsSelected = value; RaisePropertyChanged(nameof(IsSelected)); } }
        }

        public ProtectWorkbooksContext()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Workbooks = app.Workbooks.Cast<Excel.Workbook>().Select(w => new WorkbookItem(w)).ToList();
            AcceptCommand = new DelegateCommand(OnAcceptCommandExecuted);
        }

        public List<WorkbookItem> Workbooks { get; private set; }

        public DelegateCommand AcceptCommand { get; private set; }

        /// <summary>The password box is not bindable, so it is read from the window.</summary>
        protected string Password => (GetWindow() as ProtectWorkbooksWindow)?.passwordBox.Password
            ?? (GetWindow() as UnProtectWorkbooksWindow)?.passwordBox.Password;

        void OnAcceptCommandExecuted(DelegateCommand command)
        {
            string password = Password;
            var failed = new List<string>();
            foreach (var item in Workbooks.Where(w => w.IsSelected))
            {
                try
                {
                    Apply(item.Workbook, password);
                }
                catch (System.Exception ex)
                {
                    Logger.LogException(AppModel.LogSeverity.Warning, ex);
                    failed.Add(item.Name);
                }
            }
            if (failed.Count > 0)
                MessageBox.Show(FailureMessage + string.Join(", ", failed), "PrilaNex...", MessageBoxButton.OK, MessageBoxImage.Warning);
            RaiseCanceled();
        }

        protected virtual string FailureMessage => "Could not protect: ";

        protected virtual void Apply(Excel.Workbook workbook, string password)
        {
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                sheet.Protect(password);
            workbook.Protect(password, true);
        }
    }

    /// <summary>
    /// View model of UnProtectWorkbooksWindow (ribbon): removes the protection that
    /// ProtectWorkbooksContext sets, with the password typed in the window.
    /// </summary>
    internal class UnProtectWorkbooksContext : ProtectWorkbooksContext
    {
        protected override string FailureMessage => "Could not unprotect (wrong password?): ";

        protected override void Apply(Excel.Workbook workbook, string password)
        {
            workbook.Unprotect(password);
            foreach (Excel.Worksheet sheet in workbook.Worksheets)
                sheet.Unprotect(password);
        }
    }
}
