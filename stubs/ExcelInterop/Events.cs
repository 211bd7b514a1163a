// Part of the Microsoft.Office.Interop.Excel stand-in: the Application events the add-in
// subscribes to, with the interop assembly's delegate types. The in-memory objects raise them
// where Excel does: opening, activating, saving and closing workbooks, selecting and changing cells.
// As with Excel, a handler that fails does not stop the operation that raised the event (the
// failure is traced).
namespace Microsoft.Office.Interop.Excel
{
    public delegate void AppEvents_WorkbookOpenEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookBeforeCloseEventHandler(Workbook Wb, ref bool Cancel);
    public delegate void AppEvents_WorkbookBeforeSaveEventHandler(Workbook Wb, bool SaveAsUI, ref bool Cancel);
    public delegate void AppEvents_WorkbookAfterSaveEventHandler(Workbook Wb, bool Success);
    public delegate void AppEvents_WorkbookActivateEventHandler(Workbook Wb);
    public delegate void AppEvents_WorkbookDeactivateEventHandler(Workbook Wb);
    public delegate void AppEvents_SheetSelectionChangeEventHandler(object Sh, Range Target);
    public delegate void AppEvents_SheetChangeEventHandler(object Sh, Range Target);

    public partial class Application
    {
        public event AppEvents_WorkbookOpenEventHandler WorkbookOpen;
        public event AppEvents_WorkbookBeforeCloseEventHandler WorkbookBeforeClose;
        public event AppEvents_WorkbookBeforeSaveEventHandler WorkbookBeforeSave;
        public event AppEvents_WorkbookAfterSaveEventHandler WorkbookAfterSave;
        public event AppEvents_WorkbookActivateEventHandler WorkbookActivate;
        public event AppEvents_WorkbookDeactivateEventHandler WorkbookDeactivate;
        public event AppEvents_SheetSelectionChangeEventHandler SheetSelectionChange;
        public event AppEvents_SheetChangeEventHandler SheetChange;

        static void Raise(System.Delegate handlers, System.Action<System.Delegate> invoke)
        {
            if (handlers == null)
                return;
            foreach (var handler in handlers.GetInvocationList())
            {
                try
                {
                    invoke(handler);
                }
                catch (System.Exception e)
                {
                    System.Diagnostics.Trace.TraceWarning("An Excel event handler failed: " + e.Message);
                }
            }
        }

        internal void OnWorkbookOpen(Workbook wb) => Raise(WorkbookOpen, h => ((AppEvents_WorkbookOpenEventHandler)h)(wb));

        internal bool OnWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            Raise(WorkbookBeforeClose, h => ((AppEvents_WorkbookBeforeCloseEventHandler)h)(wb, ref cancel));
            return !cancel;
        }

        internal bool OnWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            Raise(WorkbookBeforeSave, h => ((AppEvents_WorkbookBeforeSaveEventHandler)h)(wb, saveAsUI, ref cancel));
            return !cancel;
        }

        internal void OnWorkbookAfterSave(Workbook wb, bool success) => Raise(WorkbookAfterSave, h => ((AppEvents_WorkbookAfterSaveEventHandler)h)(wb, success));

        internal void OnWorkbookActivate(Workbook wb) => Raise(WorkbookActivate, h => ((AppEvents_WorkbookActivateEventHandler)h)(wb));

        internal void OnWorkbookDeactivate(Workbook wb) => Raise(WorkbookDeactivate, h => ((AppEvents_WorkbookDeactivateEventHandler)h)(wb));

        internal void OnSheetSelectionChange(Worksheet sheet, Range target) => Raise(SheetSelectionChange, h => ((AppEvents_SheetSelectionChangeEventHandler)h)(sheet, target));

        internal void OnSheetChange(Worksheet sheet, Range target) => Raise(SheetChange, h => ((AppEvents_SheetChangeEventHandler)h)(sheet, target));
    }
}
