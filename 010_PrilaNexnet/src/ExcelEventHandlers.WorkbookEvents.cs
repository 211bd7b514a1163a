/*
 * Wires Excel workbook and sheet events to the add-in's function, calculation and activity
 * managers, and supplies small ICommand classes that pass themselves to their delegates. Every
 * Excel handler returns early while IsCalculating is set, and most work is queued with
 * ExcelAsyncUtil.QueueAsMacro instead of run inside the event. A workbook close is recorded in
 * BeforeClose and only confirmed by a later Activate or Deactivate. BeforeSave stores the old full
 * name so that AfterSave can rename entries. Sheet changes are collected into one list and handled
 * by a single queued macro.
 */
using ExcelDna.Integration;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Office.Interop.Excel;
using Microsoft.Win32;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Deployment.Internal;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Threading;
using System.Xml.XPath;
using Application = System.Windows.Application;
using Window = System.Windows.Window;
using System.Drawing.Drawing2D;
using System.Windows.Media.Effects;
using WinFormsScreen = System.Windows.Forms.Screen;
using System.Runtime.ExceptionServices;

namespace PrilaNex.net
{
    /// <summary>
    /// ICommand whose delegate receives the command itself, so the handler can read its Name and
    /// Data; CanExecute always returns true.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<DelegateCommand> _executeMethod;
        /// <summary>
        /// A null delegate is accepted here, and Execute then does nothing.
        /// </summary>
        public DelegateCommand(Action<DelegateCommand> executeMethod)
        {
            _executeMethod = executeMethod;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public virtual void Execute()
        {
            if (_executeMethod != null) _executeMethod(this);
        }

        /// <summary>
        /// The accessors discard subscribers, so CanExecuteChanged is never raised; this matches
        /// CanExecute being constant.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
        bool ICommand.CanExecute(object parameter) { return true; }
        void ICommand.Execute(object parameter) { Execute(); }

        public string Name { get; set; }
        public object Data { get; set; }

        public override string ToString()
        {
            // With no Name set, base.ToString gives the full type name.
            return string.IsNullOrEmpty(Name) ? base.ToString() : Name;
        }
    }

    /// <summary>
    /// Typed variant whose delegate gets the command and the argument; unlike the non-generic
    /// class, a null delegate throws at construction.
    /// </summary>
    public class DelegateCommand<T> : ICommand
    {
        private readonly Action<DelegateCommand<T>, T> _executeMethod;

        public DelegateCommand(Action<DelegateCommand<T>, T> executeMethod)
        {
            if (executeMethod == null) throw new ArgumentNullException("executeMethod");
            _executeMethod = executeMethod;
        }

        [System.Diagnostics.DebuggerNonUserCode]
        public void Execute(T parameter)
        {
            if (_executeMethod != null) _executeMethod(this, parameter);
        }

        public event EventHandler CanExecuteChanged { add { } remove { } }
        bool ICommand.CanExecute(object parameter) { return true; }
        void ICommand.Execute(object parameter)
        {
            // An argument of the wrong type is dropped silently; null is passed on as default(T).
            if (parameter != null && !typeof(T).IsAssignableFrom(parameter.GetType())) return;
            Execute(parameter == null ? default(T) : (T)parameter);
        }

        public string Name { get; set; }
        public object Data { get; set; }
    }

    /// <summary>
    /// IsSelected is a plain property and raises no change notification of its own.
    /// </summary>
    public class CommandList : ObservableCollection<DelegateCommand>
    {
        public bool IsSelected { get; set; }
        public CommandList() : base() { }
    }

    partial class ExcelEventHandlers
    {
        /// <summary>
        /// While true, BeforeClose skips the save prompt and BeforeSave skips the export window; it
        /// is set around programmatic closes so they are not prompted again.
        /// </summary>
        public static bool SkipLibFuncSaveCloseHandlers = false;

        static void app_WorkbookOpen(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            ActivitiesContext.UpdateIsOpen();
        }

        /// <summary>
        /// Pending-close state shared by BeforeClose, Activate, Deactivate and WorkbookClosed.
        /// </summary>
        static bool closing = false;
        static int countAtClosing = 0;
        static string closingName = null;

        /// <summary>
        /// For a library function workbook not in debug mode (_isDebugMode returns 0), every answer
        /// cancels Excel's own close: Yes queues the export window, No closes the workbook unsaved,
        /// and Cancel leaves it open.
        /// </summary>
        static void app_WorkbookBeforeClose(Microsoft.Office.Interop.Excel.Workbook Wb, ref bool Cancel)
        {
            if (IsCalculating)
                return;

            if (!SkipLibFuncSaveCloseHandlers)
            {
                var name = PrilaNexRibbon.LibraryFuncName(Wb);

                if (name != null && DefFuncManager._isDebugMode(Wb.FullName) == 0)
                {
                    var result = System.Windows.MessageBox.Show("Want to save your changes to the Define function '" + name + "' ?",
                                                  "PrilaNex...",
                                                  MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

                    if (result == MessageBoxResult.Yes)
                        ExcelAsyncUtil.QueueAsMacro(() =>
                            { var ctx = new DefFuncContext(createNew: false, type: DefFuncWindowType.Export);
                                ctx.Refresh(saveWorkingState: true);
                                PrilaNexRibbon.ShowFunctionExportWindow(ctx, Double.NaN, Double.NaN);
                            });

                    else if (result == MessageBoxResult.No)
                    {
                        // The flag makes the nested BeforeClose raised by Close(false) skip the
                        // prompt; that nested call then records the pending close itself.
                        SkipLibFuncSaveCloseHandlers = true;
                        ((_Workbook)Wb).Close(false);
                        SkipLibFuncSaveCloseHandlers = false;
                    }

                    Cancel = true;
                }
            }

            // A cancelled close, whether set here or by another handler, must not leave
            // pending-close data behind.
            if (Cancel)
                return;

            closing = true;
            // The count lets Activate tell whether the close really happened: it must have dropped
            // by then.
            countAtClosing = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Workbooks.Count;
            closingName = Wb.FullName;
        }

        /// <summary>
        /// closingName is read when the queued macro runs, and ClearClosingData runs only after
        /// DefFuncManager has been told.
        /// </summary>
        static void app_WorkbookClosed()
        {
            if (IsCalculating)
                return;

            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                DefFuncManager._closeWorkbook(closingName);
                ClearClosingData();
            });

            ActivitiesContext.UpdateIsOpen();
        }

        private static void ClearClosingData()
        {
            closing = false;
            countAtClosing = 0;
            closingName = null;
        }

        static string beforeSaveName = null;

        /// <summary>
        /// The name is stored before the skip check so AfterSave can rename even for programmatic
        /// saves; the save itself is never cancelled here.
        /// </summary>
        static void app_WorkbookBeforeSave(Microsoft.Office.Interop.Excel.Workbook Wb, bool SaveAsUI, ref bool Cancel)
        {
            if (IsCalculating)
                return;

            beforeSaveName = Wb.FullName;

            if (SkipLibFuncSaveCloseHandlers)
                return;

            var funcName = PrilaNexRibbon.LibraryFuncName(Wb);

            if (funcName == null || DefFuncManager._isDebugMode(Wb.FullName) != 0)
                return;

            ExcelAsyncUtil.QueueAsMacro(() =>
                { var ctx = new DefFuncContext(createNew: true, type: DefFuncWindowType.Export);
                    ctx.Refresh(saveWorkingState: true);
                    PrilaNexRibbon.ShowFunctionExportWindow(ctx, Double.NaN, Double.NaN);
                });
        }

        public static bool IsCalculating { get; set; }

        /// <summary>
        /// Example: three workbooks open at BeforeClose and two at the next Activate means the
        /// close went through; three means it did not, and the pending data is dropped.
        /// </summary>
        static void app_WorkbookActivate(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            if (IsCalculating)
                return;

            var name = Wb.FullName;

            if (closing && ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Workbooks.Count < countAtClosing)
                app_WorkbookClosed();
            else
                ClearClosingData();
            
            ExcelAsyncUtil.QueueAsMacro(() => DefFuncManager._activateWorkbook(name));
        }

        static void app_WorkbookDeactivate(Microsoft.Office.Interop.Excel.Workbook Wb)
        {
            if (IsCalculating)
                return;

            var name = Wb.FullName;

            // With only one workbook open, no other workbook's Activate can confirm a pending
            // close, so deactivation is handled as the close and the deactivate notification is
            // skipped.
            if (((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Workbooks.Count == 1)
            {
                app_WorkbookClosed();
                return;
            }

            ExcelAsyncUtil.QueueAsMacro(() => DefFuncManager._deactivateWorkbook(name));
        }

        /// <summary>
        /// A successful Save As changes FullName, so both managers move their entries from the
        /// pre-save name; a failed save changes nothing.
        /// </summary>
        static void app_WorkbookAfterSave(Microsoft.Office.Interop.Excel.Workbook Wb, bool Success)
        {
            if (IsCalculating)
                return;

            if (Success)
            {
                DefFuncManager._renameWorkbook(beforeSaveName, Wb.FullName);
                CalculationHelper.RenameWorkbook(beforeSaveName, Wb.FullName);
            }
        }

        public static event SheetSelectionChangedHandler SheetSelectionChanged;

        /// <summary>
        /// Subscribers are called synchronously; the status bar update runs later as a macro and is
        /// skipped while an overlay is shown.
        /// </summary>
        static void app_SheetSelectionChange(object Sh, Range Target)
        {
            if (OverlayLayer.Current != null || IsCalculating)
                return;

            SheetSelectionChanged?.Invoke(Sh, Target);

            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

                // A nonzero CutCopyMode means a cut or copy is pending, and the status bar is left
                // untouched.
                if ((int)app.CutCopyMode > 0)
                    return;

                // Assigning false hands the status bar back to Excel's default text.
                app.StatusBar = false;

                if (!CalculationHelper.Has_Array(Target))
                    return;

                app.DisplayStatusBar = true;
                // Only the top-left cell of the selection is described.
                var r = Target.Resize[1, 1];
                app.StatusBar = CalculationHelper.CellRangeToVisualStr(r);
            });
        }

        /// <summary>
        /// Set while the queued macro runs so that edits it makes are not collected as user
        /// changes.
        /// </summary>
        static bool ignoreSheetChange = false;

        /// <summary>
        /// Changes arriving before the queued macro runs are batched; only the first one queues it.
        /// </summary>
        static List<Range> changedRanges = new List<Range>();

        static void app_SheetChange(object Sh, Range Target)
        {
            if (ignoreSheetChange ||IsCalculating || !PrilaNexRibbon.LicenseValid)
                return;

            // Captured at event time, not when the macro runs.
            bool selectRange = FunctionContextBase.SelectRange;

            changedRanges.Add(Target);
            if (changedRanges.Count > 1)
                return;

            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

                ignoreSheetChange = true;

                try
                {
                    // Cell-by-cell calculation runs only for a single event with a single area;
                    // otherwise only cleared areas are handled.
                    bool oneCellAtOnce = changedRanges.Count == 1
                                         && changedRanges[0].Areas.Count == 1; // single or copy-paste

                    foreach (Range r in changedRanges)
                    {
                        foreach (Range cell in r.Areas)
                        {
                            // An area counts as cleared only when CountA finds no non-empty cell
                            // in it.
                            var has_Empty_Cell = app.WorksheetFunction.CountA(cell) == 0;

                            if (has_Empty_Cell) //cell is empty
                            {
                                CalculationHelper.ClearContinueCellsBelowRange(cell);

                                // Converts 1-based Excel positions to 0-based inclusive bounds;
                                // B3:C4 gives rows 2..3 and columns 1..2.
                                CalculationHandler._onCellsCleared(cell.Worksheet.Name, cell.Row - 1, cell.Row - 1 + cell.Rows.Count - 1, cell.Column - 1, cell.Column - 1 + cell.Columns.Count - 1);

                                // Each formula cell of the area has its own info name; cells outside the used range hold none.
                                var usedCells = app.Intersect(cell, cell.Worksheet.UsedRange);
                                if (usedCells != null)
                                    foreach (Range c in usedCells.Cells)
                                        FunctionContextBase.UpdateFormulaInfoName(c, true, false, null);
                            }
                            else if (oneCellAtOnce)
                            {
                                // A multi-cell area is processed only when it holds an array.
                                if ((cell.Rows.Count != 1 || cell.Columns.Count != 1) &&
                                     !true.Equals(CalculationHelper.Has_Array(cell)))
                                    continue;

                                // A null resource in using is legal and is not disposed, so the
                                // wrapper exists only when selectRange is false; only the area's
                                // first cell is passed on.
                                using (selectRange ? null : new CalculationHelper.SelectionAndScrollPosition(app))
                                    CalculationHelper.CalculateOrClearSingleCell(CalculationHelper.CellOpMode.Change, cell[1, 1], selectRange);
                            }
                        }
                    }
                }
                finally
                {
                    // Reset even on failure; otherwise every later change would be ignored, and a
                    // non-empty list would keep new changes from queueing a macro.
                    ignoreSheetChange = false;
                    changedRanges.Clear();
                }
            });
        }
    }

    /// <summary>
    ///  Class designed to carry Window Handle
    /// </summary>
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private IntPtr _hwnd;

        /// <summary>
        /// The handle is stored as given, with no validation.
        /// </summary>
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }

        public IntPtr Handle
        {
            get { return _hwnd; }
        }
    }
}
