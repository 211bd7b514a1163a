// Part of the Microsoft.Office.Interop.Excel stand-in: the Application events the add-in
// subscribes to, with the interop assembly's delegate types. The in-memory objects raise them
// where Excel does: opening, activating, saving and closing workbooks, selecting and changing cells.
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

        internal void OnWorkbookOpen(Workbook wb) => WorkbookOpen?.Invoke(wb);

        internal bool OnWorkbookBeforeClose(Workbook wb)
        {
            bool cancel = false;
            WorkbookBeforeClose?.Invoke(wb, ref cancel);
            return !cancel;
        }

        internal bool OnWorkbookBeforeSave(Workbook wb, bool saveAsUI)
        {
            bool cancel = false;
            WorkbookBeforeSave?.Invoke(wb, saveAsUI, ref cancel);
            return !cancel;
        }

        internal void OnWorkbookAfterSave(Workbook wb, bool success) => WorkbookAfterSave?.Invoke(wb, success);

        internal void OnWorkbookActivate(Workbook wb) => WorkbookActivate?.Invoke(wb);

        internal void OnWorkbookDeactivate(Workbook wb) => WorkbookDeactivate?.Invoke(wb);

        internal void OnSheetSelectionChange(Worksheet sheet, Range target) => SheetSelectionChange?.Invoke(sheet, target);

        internal void OnSheetChange(Worksheet sheet, Range target) => SheetChange?.Invoke(sheet, target);
    }
}
