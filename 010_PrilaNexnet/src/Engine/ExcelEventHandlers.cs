using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    partial class ExcelEventHandlers
    {
        private static Application attached;

        /// <summary>Subscribes the handlers to the Excel application's events (from XlAutoOpen).</summary>
        public static void Attach()
        {
            var app = ExcelDnaUtil.Application as Application;
            if (app == null || app == attached)
                return;
            Detach();
            app.WorkbookOpen += app_WorkbookOpen;
            app.WorkbookBeforeClose += app_WorkbookBeforeClose;
            app.WorkbookBeforeSave += app_WorkbookBeforeSave;
            app.WorkbookAfterSave += app_WorkbookAfterSave;
            app.WorkbookActivate += app_WorkbookActivate;
            app.WorkbookDeactivate += app_WorkbookDeactivate;
            app.SheetSelectionChange += app_SheetSelectionChange;
            app.SheetChange += app_SheetChange;
            attached = app;
        }

        /// <summary>Unsubscribes them again (from XlAutoClose).</summary>
        public static void Detach()
        {
            var app = attached;
            if (app == null)
                return;
            app.WorkbookOpen -= app_WorkbookOpen;
            app.WorkbookBeforeClose -= app_WorkbookBeforeClose;
            app.WorkbookBeforeSave -= app_WorkbookBeforeSave;
            app.WorkbookAfterSave -= app_WorkbookAfterSave;
            app.WorkbookActivate -= app_WorkbookActivate;
            app.WorkbookDeactivate -= app_WorkbookDeactivate;
            app.SheetSelectionChange -= app_SheetSelectionChange;
            app.SheetChange -= app_SheetChange;
            attached = null;
        }
    }
}
