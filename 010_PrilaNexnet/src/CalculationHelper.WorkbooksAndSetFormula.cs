/*
 * Static helpers that act on the running Excel instance reached through Excel-DNA: copying chosen
 * sheets of an open workbook into a new book, closing a book, picking a free book path, writing
 * formulas or text into cells, saving a copy of the active book and forwarding data-load requests.
 * Every public method here catches its exceptions, logs them and returns an ErrorCode instead of
 * throwing, so callers must check the result. Strings handed back go out as CoTaskMem pointers
 * allocated with Marshal.StringToCoTaskMemUni, paired with their length in characters. SetFormula
 * also sets the shared setFormulaCalled flag before doing any work.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using ExcelApp = Microsoft.Office.Interop.Excel.Application;
using Application = System.Windows.Application;
using Sheet = Microsoft.Office.Interop.Excel._Worksheet;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Windows;
using System.Reflection;
using System.Runtime.InteropServices;
using static ExcelDna.Integration.ExcelDnaUtil;
using LogSeverity = PrilaNex.AppModel.LogSeverity;


namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        public static ErrorCode CloneWorkbook(string bookName, IntPtr sheetNamesPtr)
        {
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                string name = Path.GetFileName(bookName);
                // Workbooks is indexed by file name without a directory, so a full path in
                // bookName is cut down to its file name first.
                Microsoft.Office.Interop.Excel.Workbook oldBook = excelApp.Workbooks[name];
                oldBook.Activate();
                // Records the original visibility of each sheet this method unhides, so the
                // finally block can put it back.
                Dictionary<string, XlSheetVisibility> hiddenSheets = new Dictionary<string, XlSheetVisibility>();
                var activeSheet = oldBook.ActiveSheet;
                // The active sheet's name is captured before selection changes so the original
                // selection can be restored afterwards.
                string activeSheetName = activeSheet.Name;
                dynamic cloneBook = null;
                try
                {
                    int count = 0;
                    // A null pointer means every sheet in the book is copied; otherwise only
                    // sheets named by the decoded formula regions are.
                    if (sheetNamesPtr == IntPtr.Zero)
                    {
                        foreach (dynamic item in oldBook.Sheets)
                        {
                            // Hidden and very hidden sheets are made visible first, and their old
                            // state is kept in hiddenSheets.
                            var visibility = (XlSheetVisibility)item.Visible;
                            if (visibility != XlSheetVisibility.xlSheetVisible)
                            {
                                item.Visible = XlSheetVisibility.xlSheetVisible;
                                hiddenSheets.Add(item.Name, visibility);
                            }
                            // The first sheet is selected with true, which replaces the current
                            // selection, and each later one with false, which adds it to the
                            // group; for three sheets this gives Select(true), Select(false),
                            // Select(false).
                            item.Select(count++ == 0);
                        }
                    }
                    else
                    {
                        // Some sheets, selectively
                        FormulaRegions output = new FormulaRegions(sheetNamesPtr);
                        output.Load(false, true, false);
                        // The HashSet keeps each sheet name once, so a sheet holding several
                        // formulas is selected once and hiddenSheets.Add never sees a duplicate
                        // key.
                        HashSet<string> selectedSheets = new HashSet<string>(output.Formulas.Select(i => i.SheetName));
                        foreach (var sheetName in selectedSheets)
                        {
                            var item = oldBook.Sheets[sheetName];
                            var visibility = (XlSheetVisibility)item.Visible;
                            if (visibility != XlSheetVisibility.xlSheetVisible)
                            {
                                item.Visible = XlSheetVisibility.xlSheetVisible;
                                hiddenSheets.Add(sheetName, visibility);
                            }
                            item.Select(count++ == 0);
                        }
                    }

                    // The grouped selection is copied, and the workbook that is active right after
                    // the copy is taken as the clone.
                    CopySelectedSheets(excelApp);
                    cloneBook = excelApp.ActiveWorkbook;
                }
                catch
                {
                    throw;
                }
                finally
                {
                    // Runs on success and on failure: reactivates the source book, collapses the
                    // group selection back to the sheet that was active, restores each unhidden
                    // sheet's visibility, and finally activates the clone if one was obtained.
                    oldBook.Activate();
                    oldBook.Sheets[activeSheetName].Select(true);
                    foreach (var sheet in hiddenSheets)
                    {
                        oldBook.Sheets[sheet.Key].Visible = sheet.Value;
                    }

                    if (cloneBook != null)
                        cloneBook.Activate();
                }
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// The close is queued with QueueAsMacro, so Success means only that it was queued; the
        /// book closes later without saving changes, and an error raised then is not caught by this
        /// method.
        /// </summary>
        public static ErrorCode CloseWorkbook(string bookName)
        {
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                string name = Path.GetFileName(bookName);
                Microsoft.Office.Interop.Excel.Workbook oldBook = excelApp.Workbooks[name];
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    oldBook.Close(false, Type.Missing, Type.Missing);
                });
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Builds a path that matches no open workbook's FullName, compared case-insensitively, by
        /// inserting "(n)" before the extension. Each candidate is rebuilt from the original
        /// bookName, so with Book.xlsx and Book(1).xlsx open in the same folder the loop tries
        /// Book(1).xlsx, then returns Book(2).xlsx.
        /// </summary>
        public static ErrorCode GetValidBookName(string bookName, out IntPtr newBookNamePtr, out int count)
        {
            newBookNamePtr = IntPtr.Zero;
            count = 0;
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                HashSet<string> allBooks = new HashSet<string>(CaseInsensitiveComparer);
                foreach (Microsoft.Office.Interop.Excel.Workbook item in excelApp.Workbooks)
                {
                    allBooks.Add(item.FullName);
                }

                string newBook = bookName;
                int copyNumber = 1;
                while (allBooks.Contains(newBook))
                {
                    newBook = Path.Combine(Path.GetDirectoryName(bookName), Path.GetFileNameWithoutExtension(bookName) + "(" + copyNumber + ")" + Path.GetExtension(bookName));
                    ++copyNumber;
                }

                // Only open books are checked for clashes, so an existing file at the chosen path
                // is deleted from disk.
                if (File.Exists(newBook))
                    File.Delete(newBook);

                newBookNamePtr = Marshal.StringToCoTaskMemUni(newBook);
                // count is the number of UTF-16 characters, not bytes.
                count = newBook.Length;
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Row and column arrive zero-based and are shifted by one for Excel's 1-based cells; the
        /// sheet is looked up in the active workbook.
        /// </summary>
        public static ErrorCode SetFormulaName(string sheetName, int row, int col)
        {
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                Microsoft.Office.Interop.Excel.Sheets sheets = excelApp.ActiveWorkbook.Worksheets;
                dynamic activeSheet = sheets[sheetName] as Microsoft.Office.Interop.Excel.Worksheet;
                Range cell = null;
                var error = GetRange(activeSheet, row + 1, col + 1, 1, 1, out cell);
                if (error != ErrorCode.Success)
                    return error;

                FunctionContextBase.UpdateFormulaInfoName(cell, false, false, null);
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        public static object Dictionary { get; set; }

        /// <summary>
        /// isArray 0 writes a plain formula; otherwise an array formula is written, with merged
        /// areas handled apart. When indicative is nonzero the range passed to OnRangeFormulaSet
        /// grows by one row, so a 3x2 area is reported as 4x2.
        /// </summary>
        public static ErrorCode SetFormula(string sheetName, Area area, int isArray, string formula, int indicative)
        {
            setFormulaCalled = true;
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                Range range = null;
                var error = GetRange(excelApp.ActiveWorkbook, sheetName, area, out range);
                if (error != ErrorCode.Success)
                    return error;

                if (isArray == 0)
                {
                    range.Formula = formula;
                    OnRangeFormulaSet(excelApp, range, true);
                }
                else
                {
                    // MergeCells yields an object rather than a bool, so true.Equals only matches
                    // an area that is fully merged.
                    if (true.Equals(range.MergeCells))
                    {
                        // The area is unmerged so the array formula can go into its top-left cell
                        // alone, then merged again.
                        range.UnMerge();
                        CalculationHandler._onCalculationComplete();
                        ArrayHelpers.SetArrayFormula(range.Resize[1, 1], formula, false, false);
                        CalculationHandler._onCalculationComplete();
                        range.Merge();
                    }
                    else
                    {
                        // If the top-left cell already belongs to an array, the whole existing
                        // array (CurrentArray) is cleared along with the continuation cells below
                        // it, not just the target area.
                        if (true.Equals(Has_Array(range[1, 1] as Range)))
                        {
                            Range arrayRange = (range[1, 1] as Range).CurrentArray;
                            ClearContinueCellsBelowRange(arrayRange);
                            arrayRange.ClearContents();
                        }
                        else
                        {
                            range.ClearContents();
                        }
                        CalculationHandler._onCalculationComplete();
                        ArrayHelpers.SetArrayFormula(range, formula, true, indicative != 0);
                        if (indicative != 0)
                            range = range.Resize[range.Rows.Count + 1, Type.Missing];
                        OnRangeFormulaSet(excelApp, range, false);
                    }
                }
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                // Unlike the other helpers, this failure is logged as Fatal, with the sheet and
                // area in the message.
                string errorString = "Failed to set a formula in the range " + sheetName + "!" + area;
                Logger.LogException(LogSeverity.Fatal, exception, errorString);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Works on whatever sheet is active, with zero-based row and column that are shifted to
        /// 1-based.
        /// </summary>
        public static ErrorCode SetStringValue(int row, int col, string value)
        {
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                Range cell = null;
                var error = GetRange(excelApp.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet, row + 1, col + 1, 1, 1, out cell);
                if (error != ErrorCode.Success)
                    return error;

                cell.Value2 = value;
                return ErrorCode.Success;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// A single cell is checked directly; larger ranges are scanned row by row through 1-based
        /// Cells and the scan stops at the first formula found.
        /// </summary>
        public static bool ArrayHasFormula(Range range)
        {
            int row = range.Rows.Count, col = range.Columns.Count;
            if (row == 1 && col == 1)
                return Has_Formula(range);

            for (int i = 0; i < row; i++)
            {
                for (int j = 0; j < col; j++)
                {
                    if (Has_Formula((Range)range.Cells[i + 1, j + 1]))
                        return true;
                }
            }
            return false;
        }

        public static ErrorCode CopyActiveWorkbook(out IntPtr fileName, out int length)
        {
            fileName = IntPtr.Zero;
            length = 0;
            try
            {
                ExcelApp excelApp = ExcelDnaUtil.Application as ExcelApp;
                Microsoft.Office.Interop.Excel.Workbook activeBook = excelApp.ActiveWorkbook;

                // The copy goes under the temp data path with a GUID name, so repeated exports do
                // not clash; SaveCopyAs leaves the active book's own name and path unchanged.
                string newBook = Path.Combine(PrilaNexNative._getTempDataPath(), "export_" + Guid.NewGuid().ToString() + ".xlsx");
                activeBook.SaveCopyAs(newBook);
                fileName = Marshal.StringToCoTaskMemUni(newBook);
                length = newBook.Length;
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// The out values are zeroed first so they are defined even when an exception is caught,
        /// and the file path is passed through FixupStaleWorkbook before the request goes on to
        /// DataFunctions.GetDataFromExcel.
        /// </summary>
        public static ErrorCode GetDataFromExcelAddin(IntPtr argsPtr, string filePath, string password, IntPtr sheetIndexOrNamePtr, int hasRegion, int isRegionAcross, Area area, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int maxDataRows, int discardBlankRows, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            statusCode = 0;
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                filePath = FixupStaleWorkbook(filePath);

                return DataFunctions.GetDataFromExcel(
                    argsPtr, filePath, password, sheetIndexOrNamePtr, hasRegion, isRegionAcross, area, 
                    valuePtr, optionsPtr, headerType, maxDataRows, discardBlankRows, isFirstFile, guessFileType, 
                    out errorMsgPtr, out errorMsgLength, out statusCode);
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }
    }
}
