/*
 * Holds Excel-side helpers for the calculation engine. They redraw charts after a calculation and
 * remove an autofilter that overlaps a target area. They also read and write cell comments and the
 * workbook name as unmanaged UTF-16 buffers, and show, rename or clear the per-workbook logs kept
 * in the shared allLogs collection and calculationLog field. Other helpers build quoted
 * sheet-qualified addresses and paste defined-function argument values into their reference
 * ranges. Strings returned as IntPtr come from Marshal.StringToCoTaskMemUni with their character
 * count in the out parameter, so the receiver frees them with Marshal.FreeCoTaskMem.
 */
using ExcelDna.Integration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Excel;
using DataTable = System.Data.DataTable;

namespace PrilaNex.net
{
    /// <summary>
    /// Class with helper functions for calculation
    /// </summary>
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Updates the charts within a sheet
        /// </summary>
        private static SelectionAndScrollPosition UpdateCharts(Microsoft.Office.Interop.Excel.Application application)
        {
            // The search looks for a cell outside a sheet's used range. If the used range does not
            // start at A1, it picks A1. Otherwise it picks the first row below the used range, and
            // failing that the first column to its right. For example, used range A1:D10 gives row
            // 1+10=11, so A11 is chosen.
            dynamic cell = null;
            foreach (dynamic loopSheet in application.ActiveWorkbook.Worksheets)
            {
                dynamic usedRange = loopSheet.UsedRange;
                dynamic cells = loopSheet.Cells;
                int row = usedRange.Row;
                int column = usedRange.Column;
                if (row > 1 || column > 1)
                {
                    cell = cells[1, 1];
                    break;
                }

                row = row + usedRange.Rows.Count;
                if (row <= cells.Rows.Count)
                {
                    cell = cells[row, 1];
                    break;
                }

                column = column + usedRange.Columns.Count;
                if (column <= cells.Columns.Count)
                {
                    cell = cells[1, column];
                    break;
                }
            }

            // With no worksheets, or every used range filling its whole sheet, no cell is found
            // and the charts are left untouched.
            if (cell == null)
            {
                return null;
            }

            // The current selection and scroll state are captured before anything is selected, and
            // returned so the caller can put them back.
            var selectionAndScrollPosition = new SelectionAndScrollPosition(application);

            ((Worksheet)cell.Parent).Select(true);
            // The sheet is selected first because Range.Select only succeeds on the active sheet.
            cell.Select();

            foreach (var sheet in application.ActiveWorkbook.Worksheets)
            {
                foreach (ChartObject chartObject in (dynamic)((_Worksheet)sheet).ChartObjects())
                {
                    Microsoft.Office.Interop.Excel.Chart chart = chartObject.Chart;
                    // Setting PlotVisibleOnly to its opposite and back leaves the option as it
                    // was. The only effect is the two writes, which make Excel re-plot each
                    // embedded chart.
                    bool oldState = chart.PlotVisibleOnly;
                    chart.PlotVisibleOnly = !oldState;
                    chart.PlotVisibleOnly = oldState;
                }
            }

            // Chart sheets are not in the Worksheets collection, so they get the same toggle in a
            // separate loop.
            foreach (Microsoft.Office.Interop.Excel.Chart chart in application.ActiveWorkbook.Charts)
            {
                bool oldState = chart.PlotVisibleOnly;
                chart.PlotVisibleOnly = !oldState;
                chart.PlotVisibleOnly = oldState;
            }

            return selectionAndScrollPosition;
        }

        /// <summary>
        /// Closes the "Calculation Log" After the calculation of all sheets is complete
        /// </summary>
        public static void CloseLogAfterCalculation()
        {
            // The log is raised once and then dropped, so the next calculation starts with a new
            // one. A second call finds null and does nothing.
            calculationLog?.RaiseCalculationComplete();
            calculationLog = null;
        }

        /// <summary>
        /// Helps in checking the area and clearing the filter if needed
        /// </summary>
        public static ErrorCode CheckAreaAndClearFilter(string sheetName, Area area)
        {
            var book = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            Microsoft.Office.Interop.Excel.Worksheet worksheet = null;
            // A lookup failure from GetWorksheet is passed back unchanged and no filter is
            // touched.
            ErrorCode errorCode = GetWorksheet(book, sheetName, out worksheet);
            if (errorCode != ErrorCode.Success) return errorCode;
            return ClearFilterActual(area, worksheet);
        }

        /// <summary>
        /// Actually clears the filter directly if needed
        /// </summary>
        private static ErrorCode ClearFilterActual(Area area, Worksheet worksheet)
        {
            try
            {
                if (worksheet.AutoFilterMode)
                {
                    var filterRange = worksheet.AutoFilter.Range;
                    // Excel rows are 1-based; subtracting one compares them with the area's
                    // zero-based rows. A filter at Excel rows 5 to 14 gives 4..13, and an area
                    // over rows 10..20 overlaps it.
                    int filterStartRow = filterRange.Row - 1;
                    int filterEndRow = filterStartRow + filterRange.Rows.Count - 1;

                    // The test is inclusive on both ends and ignores columns. Any shared row
                    // removes the whole autofilter from the sheet, not just its criteria.
                    if (area.StartRow <= filterEndRow && area.EndRow >= filterStartRow)
                    {
                        // Clear the filter
                        worksheet.AutoFilterMode = false;
                    }
                }
                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                // Any COM failure is logged and reported as UnknownException instead of reaching
                // the native caller.
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Opens a window an waits until user provides an input or timesout
        /// </summary>
        public static ErrorCode WaitForInput(IntPtr argsPtr, string message, string key, int timeout, string inputType, IntPtr resultPtr)
        {
            // Reading .Result blocks the calling thread until the dialog closes, whether by input
            // or timeout.
            var window = PrilaNexWindow.ShowDialogAsync<InputPromptWindow>(() => new InputPromptWindow(message, key, timeout, inputType)).Result;

            var context = window.Context as InputPromptContext;
            var result = new ExpressionValue(resultPtr);

            // An accepted prompt stores the typed text as a scalar. Otherwise the result holds a
            // TIMEOUT error value, and the method still reports Success.
            result.SetScalarValue(context.Accepted ? (object)context.Input : ErrorType.TIMEOUT.ToErrorWrapper());
            return ErrorCode.Success;
        }

        /// <summary>
        /// Gets the name of the active workbook
        /// </summary>
        public static IntPtr GetActiveWorkbookName(out int count)
        {
            var activeBook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            // With no workbook open the name is empty, count is 0, and a buffer is still
            // allocated.
            var workBookName = activeBook == null ? string.Empty : activeBook.FullName;
            count = workBookName.Length;
            return Marshal.StringToCoTaskMemUni(workBookName);
        }

        /// <summary>
        /// Gets the cell comment from a particular cell
        /// </summary>
        public static IntPtr GetCellComment(string sheetName, int row, int col, out int count)
        {
            count = 0;
            var activeBook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            try
            {
                // Row and column arrive zero-based and are shifted for Excel's 1-based Cells. An
                // unknown sheet name throws here and ends in the catch.
                var cell = ((dynamic)activeBook.Worksheets[sheetName]).Cells[row + 1, col + 1];

                if (cell.Comment == null)
                {
                    // A cell without a comment returns a null pointer with count 0, the same as
                    // any failure.
                    return IntPtr.Zero;
                }

                string text = cell.Comment.Text();
                // count is the number of UTF-16 characters, not bytes.
                count = text.Length;
                return Marshal.StringToCoTaskMemUni(text);
            }
            catch
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Sets the cell comment of a particular cell
        /// </summary>
        public static void SetCellComment(string sheetName, string comment, int row, int col)
        {
            var activeBook = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            try
            {
                var cell = ((dynamic)activeBook.Worksheets[sheetName]).Cells[row + 1, col + 1];

                if (cell.Comment != null)
                {
                    // Any existing comment is removed first, because Excel's AddComment fails on a
                    // cell that already has one.
                    cell.Comment.Delete();
                }

                // An empty or whitespace-only comment therefore just deletes the cell's comment.
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    cell.AddComment(comment);
                }
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
            }
        }

        /// <summary>
        /// Clears the calculation log associated with a workbook name
        /// </summary>
        public static void ClearCalculationLog(string workbookName)
        {
            // Logs are matched by workbook full name, and only the first match is cleared.
            CalculationLog log = allLogs.FirstOrDefault(l => l.WorkbookName == workbookName);
            if (log != null)
            {
                foreach (var window in PrilaNexWindow.GetOpenWindows<CalcLogWindow>())
                {
                    if ((window.Context as CalcLogContext).Log == log)
                    {
                        // Each window is closed through its own dispatcher because it belongs to
                        // its UI thread. The close is queued, so it may run after log.Clear below.
                        window.Dispatcher.BeginInvoke((Action)window.Close);
                    }
                }

                log.Clear();
            }
        }

        /// <summary>
        /// Renames the workbook in the existing logs
        /// </summary>
        public static void RenameWorkbook(string oldName, string newName)
        {
            CalculationLog log = allLogs.FirstOrDefault(l => l.WorkbookName == oldName);
            if (log != null)
            {
                // Renaming the log keeps the full-name lookups in ClearCalculationLog and the Show
                // methods working after a workbook is saved under a new name.
                log.WorkbookName = newName;
            }
        }

        /// <summary>
        ///  Show Calculation Log
        /// </summary>
        public static void ShowCalculationLog()
        {
            var app = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application);
            if (app.ActiveWorkbook != null)
            {
                // The dialog is modal and appears only if a log exists for the active workbook's
                // full name; otherwise nothing is shown.
                CalculationLog log = allLogs.FirstOrDefault(l => l.WorkbookName == app.ActiveWorkbook.FullName);
                if (log != null)
                {
                    new CalcLogWindow(log).ShowDialog();
                }
            }
        }

        /// <summary>
        /// This function displays io messages of filewrite and fileread
        /// </summary>
        public static void ShowFileIOLog()
        {
            var app = ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application);
            if (app.ActiveWorkbook == null)
            {
                return;
            }
            CalculationLog log = allLogs.FirstOrDefault(l => l.WorkbookName == app.ActiveWorkbook.FullName);
            if (log != null)
            {
                new FileIOLogWindow(log).ShowDialog();
            }
        }

        /// <summary>
        /// Queues the calculation complete handler when no calculation is running
        /// </summary>
        public static void SetupCalculationComplete()
        {
            if (!ExcelEventHandlers.IsCalculating)
            {
                // The handler is queued to run later in Excel's macro context. While a calculation
                // is running nothing is queued here.
                ExcelAsyncUtil.QueueAsMacro(CalculationHandler._onCalculationComplete);
            }
        }

        /// <summary>
        ///This functions proper handling for sheet names that have special characters
        /// </summary>
        public static string SheetPrefix(this Microsoft.Office.Interop.Excel.Worksheet sheet, bool includeBookName = false)
        {
            string sheetName = sheet.Name;
            string result = sheetName;
            // A name must be quoted when it starts with a digit, reads as a cell reference (one to
            // three letters followed by digits), contains anything other than letters, digits or
            // '_', or carries a book name. For example "Data" and "Sheet1" give Data! and Sheet1!,
            // "Q1" gives 'Q1'!, "My Sheet" gives 'My Sheet'!, and "Q'1" gives 'Q''1'!.
            if (char.IsDigit(sheetName.FirstOrDefault()) || System.Text.RegularExpressions.Regex.IsMatch(sheetName, "^[A-Za-z]{1,3}[0-9]+$") || sheetName.Any(c => !char.IsLetterOrDigit(c) && c != '_') || includeBookName)
            {
                // Need to quote the worksheet name, doubling any internal single-quotes
                result = "'" + (includeBookName ? "[" + ((Microsoft.Office.Interop.Excel.Workbook)(sheet.Parent)).Name + "]" : "") + sheetName.Replace("'", "''") + "'";
            }
            // Need a trailing '!' separator
            return result + "!";
        }

        /// <summary>
        /// This function returns full address of a range including the sheetName
        /// </summary>
        public static string FullAddress(this Microsoft.Office.Interop.Excel.Range range, bool rowAbs = true, bool colAbs = true, bool includeBookName = false)
        {

            // The address is sheet-local, such as $A$1:$B$3 with both flags true, so the sheet
            // prefix is added to give 'My Sheet'!$A$1:$B$3.
            var addr = range.get_Address(rowAbs, colAbs);
            return range.Worksheet.SheetPrefix(includeBookName) + addr;
        }

        /// <summary>
        /// This functions check if the range is null- particlurarly for array arguments
        /// </summary>
        private static bool IsRangeNull(Microsoft.Office.Interop.Excel.Range range)
        {
            // Each cell of the range is checked in turn, and an empty range counts as null.
            foreach (Microsoft.Office.Interop.Excel.Range r in range)
            {
                object val = r.Value2;
                if (val != null)
                {
                    // Value2 reports cell errors as int codes. A cell counts as empty only when it
                    // is blank or holds the #N/A code inside an array. Any other value ends the
                    // scan with false.
                    if(!(val.GetType() == typeof(int) && ((int)val ==ErrorType.NotAvailable.ToErrorCode()) && Has_Array(r)))
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Check if diagnostics is enabled
        /// </summary>
        public static ErrorCode IsEnableDiagnostics(out int check)
        {
            // check starts at 1, so if reading the settings throws it stays 1 while
            // UnknownException is returned.
            check = 1;
            try
            {
                if (!SKSettings.Instance.EnableDiagnostics)
                    check = 0;
                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Only 1, 2 and 3 get special suffixes; every other number gets "th", so 4 gives "4th". It
        /// is used to number arguments in error messages.
        /// </summary>
        private static string nth(int n)
        {
            switch (n)
            {
                case 1: return "1st";
                case 2: return "2nd";
                case 3: return "3rd";
                default: return n + "th";
            }
        }

        /// <summary>
        /// Entension , It sets the value in cell in a manner that the number format of cell is kept and only text is entered
        /// </summary>
        public static void SetCellValue(this Range cell, object value)
        {
            string oldFormat = cell.NumberFormat;
            // The cell is formatted as Text while the value is written so Excel stores it as
            // given. For example, "00123" keeps its zeros and "1-2" is not turned into a date. The
            // original format is then put back.
            cell.NumberFormat = "@";
            cell.Value2 = value;
            cell.NumberFormat = oldFormat;
        }

        // Copies the def func argument values to the defined function in memory
        // On which def func operation will be performed
        public static bool CopyDefFuncArgValues(Microsoft.Office.Interop.Excel.Workbook book, DefFuncCalculationInfo calcInfo)
        {
            try
            {
                // All argument descriptions are read first so the later passes can walk the same
                // list by index.
                int argCnt = calcInfo._getArgumentCount();
                List<DefFuncArg> defFuncArgs = new List<DefFuncArg>();
                for(int i=0;i<argCnt; i++)
                {
                    ArgumentType type;
                    Area paramArea;
                    string sheetName; 
                    RegionFuncType regFuncType;
                    calcInfo._getArgumentInfo(i, out type, out sheetName, out paramArea, out regFuncType);
                    defFuncArgs.Add(new DefFuncArg(sheetName, paramArea, type, regFuncType));
                }
                // Every reference range is cleared before any value is pasted. This removes stale
                // values before the CountA checks, and a later clear cannot erase an earlier paste
                // into an overlapping range. A range that cannot be resolved stops with false,
                // leaving earlier ranges already cleared.
                for (int i = 0; i < defFuncArgs.Count; i++)
                {
                    DefFuncArg defFuncArg = defFuncArgs[i];
                    if (defFuncArg.argType == ArgumentType.ReferenceArgument)
                    {
                        if (GetRange(book, defFuncArg.sheetName, defFuncArg.paramArea, out defFuncArg.paramRange) != ErrorCode.Success)
                        {
                            return false;
                        }
                        defFuncArg.paramRange.Clear();
                    }
                }
                var app = book.Application;
                for (int  i= 0; i < defFuncArgs.Count; i++)
                {
                    DefFuncArg defFuncArg = defFuncArgs[i];
                    if (defFuncArg.argType == ArgumentType.ReferenceArgument)
                    {
                        Microsoft.Office.Interop.Excel.Range paramRange = defFuncArg.paramRange;
                        ExpressionValue exprValue = new ExpressionValue(calcInfo._getInputValuePtr(i));
                        int valueRowCnt = exprValue.Rows;
                        int valueColCnt = exprValue.Cols;

                        bool exceeds = false;
                        int rowCnt = defFuncArg.paramArea.Rows;
                        int colCnt = defFuncArg.paramArea.Cols;

                        // rowCnt and colCnt start as the declared area and become the block
                        // actually pasted; exceeds marks a value that does not fit.
                        switch (defFuncArg.regionFuncType)
                        {
                            case RegionFuncType.RawRef: 
                                // A fixed reference is truncated to its area. For example, area
                                // 3x2 with a 5x2 value sets exceeds and pastes 3x2.
                                exceeds = rowCnt < valueRowCnt || colCnt < valueColCnt; 
                                rowCnt = Math.Min(rowCnt, valueRowCnt);
                                colCnt = Math.Min(colCnt, valueColCnt);
                                break;
                            case RegionFuncType.RegionDown:
                                // A region growing down may take the value's height. The block of
                                // the value's size plus one row must be blank, so the row after
                                // the pasted data stays empty. For example, a 4x2 value checks 5x2
                                // cells; if they are blank, 4 rows are pasted.
                                exceeds = colCnt < valueColCnt || (app.WorksheetFunction.CountA(defFuncArg.paramRange.Resize[valueRowCnt + 1, valueColCnt]) != 0);
                                colCnt = Math.Min(colCnt, valueColCnt); 
                                if (!exceeds)
                                {
                                    rowCnt = valueRowCnt;
                                }
                                break;
                            case RegionFuncType.RegionRight: 
                                // A region growing right is handled the same way sideways. The
                                // value's block plus one column must be blank before the width
                                // grows to the value's width.
                                exceeds = rowCnt < valueRowCnt || (app.WorksheetFunction.CountA(defFuncArg.paramRange.Resize[valueRowCnt, valueColCnt + 1]) != 0); 
                                rowCnt = Math.Min(rowCnt, valueRowCnt);
                                if (!exceeds)
                                {
                                    colCnt = valueColCnt;
                                }
                                break;
                            case RegionFuncType.RegionAcross: 
                                // A region growing both ways needs the value's block plus one row
                                // and one column blank. If it is not blank, the declared area's
                                // size is kept.
                                exceeds = (app.WorksheetFunction.CountA(defFuncArg.paramRange.Resize[valueRowCnt + 1, valueColCnt + 1]) != 0);
                                if (!exceeds)
                                {
                                    rowCnt = valueRowCnt;
                                    colCnt = valueColCnt;
                                }
                                break;
                        }
                        // A misfit only shows a message naming the argument's position and the
                        // function; the paste below still runs with the truncated size.
                        if (exceeds)
                        {
                            PrilaNexRibbon.ShowErrorMessage("" + nth(i+1) + " argument  to \"" + calcInfo._getFuncName() + "\" is not fitting in the defined function workbook!\n Please verify the inputs to the defined function!");
                        }
                        exprValue.PasteToRange(paramRange, rowCnt, colCnt);
                    }
                    
                }
                return true;
            }
            catch (Exception e)
            {
                // Any exception during resolving, counting or pasting is logged and reported as
                // false; ranges already cleared or pasted stay as they are.
                Logger.LogException(LogSeverity.Error, e);
                return false;
            }
        }
    }
}
