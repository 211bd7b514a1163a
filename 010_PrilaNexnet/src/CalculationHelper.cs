/*
 * Connects Excel interop objects to the native calculation engine reached through
 * CalculationHandler. Worksheet and range lookups report failure as an ErrorCode instead of
 * throwing, and they convert between Excel's 1-based rows and columns and the engine's 0-based
 * positions. The single-cell path works in stages: it finds a target cell, checks that the cell
 * holds an engine operation, then passes the formula, position and size to _calculateSingleCell.
 * The static fields selectRangeOnSet and setFormulaCalled are set before that engine call and read
 * during or after it, so such calls must not overlap. Indicative mode is stored as a hidden
 * workbook-level name.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Reflection;
using System.Globalization;

using Microsoft.Office.Interop.Excel;
using MW = System.Windows;
using WF = System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Win32;
using System.Windows.Controls;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;
using System.Diagnostics.CodeAnalysis;
using Npgsql.TypeHandlers;
using System.Windows.Media;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// The 'as' cast yields null when the active sheet is not a Worksheet (for example a chart
        /// sheet), which is reported as NoActiveWorksheet. A COM exception is logged and mapped to
        /// UnknownException, and worksheet stays null on every failure path.
        /// </summary>
        private static ErrorCode GetActiveWorksheet(Excel.Application application, out Excel.Worksheet worksheet)
        {
            worksheet = null;
            try
            {
                worksheet = application.ActiveSheet as Excel.Worksheet;
                if (worksheet != null)
                {
                    return ErrorCode.Success;
                }
                else
                {
                    return ErrorCode.NoActiveWorksheet;
                }
            }
            catch (System.Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Accepts a bare sheet name, looked up in the active workbook, or a name of the form
        /// "[Book]Sheet". The text is split at the first ']'. For "[Data.xlsx]Prices" the bracket
        /// is at index 10, so the workbook is Substring(1, 9) = "Data.xlsx" and the sheet is
        /// "Prices".
        /// </summary>
        private static ErrorCode GetWorksheet(Excel.Application application, string qualifiedSheetName, out Excel.Worksheet worksheet)
        {
            worksheet = null;

            int iClosingBracket = qualifiedSheetName.IndexOf(']');
            // closing bracket should at least be at index 2 and opening bracket should be at index 0
            if (iClosingBracket < 0)
            {
                // does not include workbook and sheetname
                var workBook = application.ActiveWorkbook;
                // The Worksheets indexer throws for an unknown name, and any such failure is
                // reported as InvalidSheetName.
                try
                {
                    worksheet = workBook.Worksheets[qualifiedSheetName];
                }
                catch
                {
                    return ErrorCode.InvalidSheetName;
                }
            }
            else
            {
                // already includes workbook and sheetname
                if (iClosingBracket < 2)
                    return ErrorCode.InvalidSheetName;
                else if (qualifiedSheetName[0] != '[')
                    return ErrorCode.InvalidSheetName;

                // Reaching this point means the name starts with '[' and has at least one
                // character before ']'. For example, "[]Sheet" was rejected because its bracket
                // sits at index 1.
                Excel.Workbook book = null;
                // give user the benefit of the doubt. Maybe sheetname contains closing bracket
                try
                {
                    // Any failure here, including a name that is simply misspelled, is reported as
                    // WorkbookNotOpen.
                    book = application.Workbooks[qualifiedSheetName.Substring(1, iClosingBracket - 1)];
                }
                catch
                {
                    return ErrorCode.WorkbookNotOpen;
                }

                // This is everything after the first ']' and may be empty, in which case the
                // lookup below fails with WorksheetDoesntExist.
                string sheetName = qualifiedSheetName.Substring(iClosingBracket + 1);

                try
                {
                    worksheet = book.Worksheets[sheetName];
                }
                catch
                {
                    return ErrorCode.WorksheetDoesntExist;
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Every failure of the indexer, whatever its cause, is reported as WorksheetDoesntExist,
        /// and worksheet is left null.
        /// </summary>
        public static ErrorCode GetWorksheet(Excel.Workbook workbook, string sheetName, out Excel.Worksheet worksheet)
        {
            worksheet = null;
            try
            {
                worksheet = workbook.Worksheets[sheetName];
                return ErrorCode.Success;
            }
            catch
            {
                return ErrorCode.WorksheetDoesntExist;
            }
        }

        /// <summary>
        /// startRow and startCol are 1-based, as Excel's Cells expects, and height and width are
        /// cell counts. For (3, 2, 2, 4) the corners are Cells[3,2] and Cells[4,5], giving B3:E4. A
        /// 1x1 request returns the single cell itself. An index Excel rejects is logged and
        /// reported as RowColOutOfBounds.
        /// </summary>
        public static ErrorCode GetRange(Excel.Worksheet worksheet, int startRow, int startCol, int height, int width, out Excel.Range range)
        {
            range = null;
            try
            {
                Excel.Range tlCell = worksheet.Cells[startRow, startCol];
                if (height == 1 && width == 1)
                {
                    range = tlCell;
                    return ErrorCode.Success;
                }
                else
                {
                    Excel.Range brCell = worksheet.Cells[startRow + height - 1, startCol + width - 1];
                    range = worksheet.Range[tlCell, brCell];
                    return ErrorCode.Success;
                }
            }
            catch (System.Exception exception)
            {
                Logger.LogException(LogSeverity.Error, exception);
                return ErrorCode.RowColOutOfBounds;
            }
        }

        /// <summary>
        /// Area holds 0-based inclusive bounds. StartRow 0, EndRow 2, StartCol 1, EndCol 1 becomes
        /// start (1, 2) with height 3 and width 1, which is B1:B3.
        /// </summary>
        public static ErrorCode GetRange(Excel.Worksheet worksheet, Area area, out Excel.Range range)
        {
            return GetRange(worksheet, area.StartRow + 1, area.StartCol + 1, area.EndRow - area.StartRow + 1, area.EndCol - area.StartCol + 1, out range);
        }

        /// <summary>
        /// A failed sheet lookup returns that ErrorCode unchanged and leaves range null. Otherwise
        /// it converts the Area the same way as the overload above.
        /// </summary>
        public static ErrorCode GetRange(Excel.Workbook book, string sheetName, Area area, out Excel.Range range)
        {
            range = null;
            Excel.Worksheet worksheet = null;
            ErrorCode errorCode = GetWorksheet(book, sheetName, out worksheet);
            if (errorCode != ErrorCode.Success)
                return errorCode;

            return GetRange(worksheet, area.StartRow + 1, area.StartCol + 1, area.EndRow - area.StartRow + 1, area.EndCol - area.StartCol + 1, out range);

        }

        /// <summary>
        /// Strips a leading "[Book]" prefix, so "[Book]Sheet" becomes "Sheet". A name without ']'
        /// or not starting with '[' is returned as is. An empty string also returns unchanged,
        /// because the IndexOf test short-circuits before the name is indexed.
        /// </summary>
        private static string GetRawSheetName(string qualifiedSheetName)
        {
            int iClosingBracket = qualifiedSheetName.IndexOf(']');

            if (iClosingBracket < 0 || qualifiedSheetName[0] != '[')
            {
                return qualifiedSheetName;
            }

            return qualifiedSheetName.Substring(iClosingBracket + 1);
        }

        /// <summary>
        /// Frame 1 of the stack trace is the method that called FailFast, so the message names the
        /// failing caller. The message is logged at Crash severity first, because
        /// Environment.FailFast ends the process at once without running finally blocks.
        /// </summary>
        private static void FailFast(string message)
        {
            var stackTrace = new StackTrace();
            var method = stackTrace.GetFrame(1).GetMethod();
            var methodName = method.Name;
            string failFastMessage = "Unexpected PrilaNex.NET error in method " + methodName;
            if (message != null)
            {
                failFastMessage += ". Additional Info: " + message;
            }
            Logger.LogMessage(LogSeverity.Crash, failFastMessage);
            Environment.FailFast(failFastMessage);
        }

        /// <summary>
        /// WPF reports Key.System while Alt is involved and puts the actual key in SystemKey. This
        /// returns whichever of the two identifies the pressed key.
        /// </summary>
        public static Key GetRealKey(this MW.Input.KeyEventArgs e)
        {
            if (e.Key == Key.System)
                return e.SystemKey;
            else
                return e.Key;
        }

        /// <summary>
        /// workBook is captured before Copy, because copying the selected sheets creates a new
        /// workbook that becomes the active one. The source theme colors go through a fixed temp
        /// file, which each call overwrites, and are loaded into the new workbook together with its
        /// palette.
        /// </summary>
        public static void CopySelectedSheets(Excel.Application app)
        {
            var workBook = app.ActiveWorkbook;

            string tmpFile = Path.Combine(PrilaNexNative._getTempDataPath(), "colors.xml");
            workBook.Theme.ThemeColorScheme.Save(tmpFile);
            app.ActiveWindow.SelectedSheets.Copy();
            app.ActiveWorkbook.Colors = workBook.Colors;
            app.ActiveWorkbook.Theme.ThemeColorScheme.Load(tmpFile);
        }

        /// <summary>
        /// UpdateLinks false keeps external links from refreshing on open, and AddToMru false keeps
        /// the file out of the recent list. Any exception is reported as FileOpenFail.
        /// </summary>
        public static ErrorCode OpenWorkbook(string path)
        {
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;

            try
            {
                app.Workbooks.Open(path, false /*UpdateLinks*/, AddToMru: false);
                return ErrorCode.Success;
            }
            catch
            {
                return ErrorCode.FileOpenFail;
            }
        }

        /// <summary>
        /// CalculateBeforeSave is switched off so that SaveAs does not trigger a recalculation. The
        /// finally block puts back the original setting whether the save succeeds or throws.
        /// </summary>
        public static ErrorCode SaveWorkbook(string path)
        {
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;

            bool calculateBeforeSave = app.CalculateBeforeSave;

            if (calculateBeforeSave)
            {
                app.CalculateBeforeSave = false;
            }

            try
            {
                app.ActiveWorkbook.SaveAs(path, AccessMode: XlSaveAsAccessMode.xlNoChange, AddToMru: false);
                return ErrorCode.Success;
            }
            catch
            {
                return ErrorCode.UnknownException;
            }
            finally
            {
                if (calculateBeforeSave != app.CalculateBeforeSave)
                {
                    app.CalculateBeforeSave = calculateBeforeSave;
                }
            }
        }

        /// <summary>
        /// Converts the cell's 1-based position to 0-based and asks the engine, by sheet name only,
        /// whether it has a formula there. Any nonzero answer means true.
        /// </summary>
        public static bool Has_Formula(this Excel.Range cell)
        {
            return CalculationHandler._cellHasFormula(cell.Worksheet.Name, cell.Row - 1, cell.Column - 1) != 0;
        }

        /// <summary>
        /// Start and end row and column are the same, so only the range's top-left cell is tested.
        /// </summary>
        public static bool Has_Array(this Excel.Range range)
        {
            int startRow = range.Row - 1;
            int startCol = range.Column - 1;

            return CalculationHandler._blockHasArray(range.Worksheet.Name, startRow, startRow, startCol, startCol) != 0;
        }

        /// <summary>
        /// Tests the whole block. For C5:D7 the engine receives rows 4 to 6 and columns 2 to 3.
        /// </summary>
        public static bool HasAnyArray(this Excel.Range range)
        {
            int startRow = range.Row - 1;
            int startCol = range.Column - 1;

            return CalculationHandler._blockHasArray(range.Worksheet.Name, startRow, startRow + range.Rows.Count - 1, startCol, startCol + range.Columns.Count - 1) != 0;
        }

        /// <summary>
        /// Returns 1 only when the hidden name's RefersTo equals "=TRUE", ignoring case. It returns
        /// 0 when there is no active workbook, or when Names.Item throws because the name is
        /// absent.
        /// </summary>
        [DebuggerNonUserCode]
        public static int IsInIndicativeMode()
        {
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
            var workBook = app.ActiveWorkbook;
            if (workBook == null)
            {
                return 0;
            }

            try
            {
                Excel.Name nameObj = workBook.Names.Item("PrilaNex.IndicativeMode");
                if (nameObj == null)
                {
                    return 0;
                }

                return StringUtils.EqualsI(nameObj.RefersTo as string, "=TRUE") ? 1 : 0;
            }
            catch
            {
                return 0;
            }
        }

        public static void SetIndicativeMode(bool value)
        {
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
            var workBook = app.ActiveWorkbook;
            if (workBook == null)
            {
                return;
            }

            // bool.ToString gives "True" or "False", and upper-casing gives "=TRUE" or "=FALSE".
            // This matches the text IsInIndicativeMode compares against.
            string refersTo = "=" + value.ToString(CultureInfo.InvariantCulture).ToUpper();

            try
            {
                // Names.Item throws when the name is absent, so the catch creates it hidden. An
                // existing name is re-hidden and updated in place.
                var nameObj = workBook.Names.Item("PrilaNex.IndicativeMode");
                nameObj.Visible = false;
                nameObj.RefersTo = refersTo;
            }
            catch
            {
                workBook.Names.Add("PrilaNex.IndicativeMode", refersTo, Visible: false);
            }
        }

        public static void HideCellComment()
        {
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
            var cell = app.ActiveCell;
            if (cell == null)
            {
                return;
            }

            bool isPrilaNexFormula = cell.Has_Formula();
        }

        /// <summary>
        /// Calculate and Change send clear flag 0 to the engine, and ClearOnly sends 1. Any mode
        /// other than Calculate opens the definition editor for DefineFunction.SK cells.
        /// </summary>
        internal enum CellOpMode
        {
            Calculate,
            ClearOnly,
            Change,
        }

        public static void CalculateSingleCell()
        {
            CalculateOrClearSingleCell(CellOpMode.Calculate);
        }

        public static void ClearSingleCell()
        {
            CalculateOrClearSingleCell(CellOpMode.ClearOnly);
        }

        /// <summary>
        /// Copied from selectRange at the start of a single-cell call and read by OnRangeFormulaSet
        /// to decide whether to select the written range.
        /// </summary>
        static bool selectRangeOnSet = false;
        static SelectionAndScrollPosition _savedSelectionAndScrollPosition;
        static bool isSingleCell = false;
        static Excel.XlCalculation oldCalculation;
        static CalculationLog calculationLog ;
        /// <summary>
        /// Cleared before each engine call and checked afterward to decide whether Excel must be
        /// forced to recalculate the cell.
        /// </summary>
        static bool setFormulaCalled = false;
        static bool? _isExcel2007;

        /// <summary>
        /// The target is an explicit cell if one is given. Otherwise, when Application.Caller is a
        /// string (a macro run from a shape), it is the top-left cell of that shape on the active
        /// sheet. Failing both, it is the active cell. Error messages are shown only when no cell
        /// was passed, so calls made with an explicit cell fail silently.
        /// </summary>
        public static void CalculateOrClearSingleCell(CellOpMode mode, Excel.Range cell = null, bool selectRange = false)
        {
            try
            {
                bool activeCellPassed = (cell == null);

                Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
                if (cell == null)
                {
                    string outputShape = app.Caller as string;
                    if (outputShape == null)
                    {
                        cell = app.ActiveCell;
                        if (cell == null)
                        {
                            return;
                        }
                    }
                    else
                    {
                        Excel.Worksheet worksheet = null;
                        if (GetActiveWorksheet(app, out worksheet) != ErrorCode.Success)
                        {
                            return;
                        }
                        try
                        {
                            var shape = worksheet.Shapes.Item(outputShape);
                            cell = shape.TopLeftCell;
                        }
                        catch
                        {
                            return;
                        }

                    }

                    if (cell == null)
                    {
                        return;
                    }
                }

                // Checks run in order: blank cell, no engine formula, then a formula that is not
                // an operation. Each check returns early.
                if (cell.Value == null)
                {
                    if (activeCellPassed)
                    {
                        PrilaNexRibbon.ShowErrorMessage("Cell " + cell.Address[false, false] + " is blank. Please select a cell with a PrilaNex operation.");
                    }
                    return;
                }

                if (!cell.Has_Formula())
                {
                    if (activeCellPassed)
                    {
                        PrilaNexRibbon.ShowErrorMessage("Cell " + cell.Address[false, false] + " does not contain a formula. Please select a cell with a PrilaNex operation.");
                    }
                    return;
                }

                // The name IsOutputFormula yields is compared with DefineFunction.SK below.
                string outputFormula;
                if (!IsOutputFormula(cell, out outputFormula))
                {
                    if (activeCellPassed)
                    {
                        PrilaNexRibbon.ShowErrorMessage("Cell " + cell.Address[false, false] + " contains a formula that is not an operation. Please select a cell with a PrilaNex operation.");
                    }
                    return;
                }

                // These cells are never sent to the engine in Calculate mode. In other modes the
                // cell is activated and the editor opened with NaN for both coordinates. If that
                // throws, the empty catch lets execution fall through to the engine call.
                if (StringUtils.EqualsI(outputFormula, "DefineFunction.SK"))
                {
                    if (mode == CellOpMode.Calculate)
                        return;

                    try
                    {
                        cell.Activate();
                        PrilaNexRibbon.ShowEditFunctionDefinitionWindow(Double.NaN, Double.NaN);
                        return;
                    }
                    catch
                    {
                    }
                }

                selectRangeOnSet = selectRange;
                setFormulaCalled = false;
                CheckAreaAndClearFilter((cell.Parent as Excel.Worksheet).Name, new Area(cell.Row - 1, cell.Column - 1));
                // For an array formula, FormulaArray is sent together with the 0-based top-left
                // corner and size of CurrentArray, so an array in B2:C4 gives row 1, column 1, 3
                // rows and 2 columns. A scalar cell sends a size of 0 by 0.
                if (cell.Has_Array())
                {
                    Excel.Range arrayRange = cell.CurrentArray;
                    CalculationHandler._calculateSingleCell(
                        ((Excel.Worksheet)cell.Parent).Name,
                        cell.FormulaArray,
                        arrayRange.Row - 1,
                        arrayRange.Column - 1,
                        arrayRange.Rows.Count,
                        arrayRange.Columns.Count,
                        (mode == CellOpMode.ClearOnly) ? 1 : 0
                    );
                }
                else
                {
                    CalculationHandler._calculateSingleCell(
                        ((Excel.Worksheet)cell.Parent).Name,
                        cell.Formula,
                        cell.Row - 1,
                        cell.Column - 1,
                        0,
                        0,
                        (mode == CellOpMode.ClearOnly) ? 1 : 0
                    );
                }

                // fallback if OnRangeFormulaSet wasn't called i.e. Range.Value was used to set
                if (!setFormulaCalled)
                {
                    Excel.Range usedRange = cell.Worksheet.UsedRange;
                    // Dirty marks the cell as needing evaluation, so the Calculate that follows
                    // recomputes it instead of treating it as current.
                    cell.Dirty();
                    cell.Calculate();
                }

                // Cleared so that formula-set callbacks outside this call do not change the
                // selection.
                selectRangeOnSet = false;
            }
            catch (System.Exception exception) // this pattern prevents crash
            {
                Logger.LogException(LogSeverity.Error, exception);
            }
        }

        /// <summary>
        /// Does nothing unless selectRangeOnSet is true. It first brings the range's sheet forward
        /// when its name differs from the active sheet's. When headers are guessed for a block, the
        /// selection grows up by one row: B3:D6 (4 rows) is offset to B2:D5 and resized to 5 rows,
        /// giving B2:D6 with its columns unchanged.
        /// </summary>
        static void OnRangeFormulaSet(Excel.Application app, Excel.Range range, bool scalar)
        {
            if (selectRangeOnSet)
            {
                //switch back to current worksheet if it's different
                if ((string)app.ActiveSheet.Name != range.Worksheet.Name)
                {
                    range.Worksheet.Select();
                }
                if (scalar)
                {
                    range.Select();
                }
                else
                {
                    if (RefEdit.GuessIfCellFormulaHasHeaders(range[1, 1] as Excel.Range))
                    {
                        int rows = range.Rows.Count + 1;
                        range.Offset[-1].Resize[rows].Select();
                    }
                    else
                    {
                        range.Select();
                    }
                }
            }
        }

        /// <summary>
        /// Returns -1 when the sheet or cell cannot be found and 0 when the cell is not part of an
        /// array. Otherwise it returns the array's row count plus the rows of continuation cells
        /// below it. Row and col are 1-based, as Excel's.
        /// </summary>
        public static int GetRowsOfArrayFormula(string sheetName, int row, int col)
        {
            // The workbook part of a qualified name is dropped by GetRawSheetName, so the lookup
            // always happens in the active workbook.
            Excel.Application app = ExcelDnaUtil.Application as Excel.Application;
            var workBook = app.ActiveWorkbook;

            sheetName = GetRawSheetName(sheetName);

            Excel.Worksheet worksheet = null;
            if (GetWorksheet(workBook, sheetName, out worksheet) != ErrorCode.Success)
                return -1;

            Excel.Range cell = null;

            // row and col are passed through unchanged because GetRange also takes 1-based
            // positions.
            if (GetRange(worksheet, row, col, 1, 1, out cell) != ErrorCode.Success)
                return -1;

            if (cell.Has_Array())
            {
                // For an array in A1:B3 with two continuation rows below it, this returns 3 + 2 =
                // 5.
                return cell.CurrentArray.Rows.Count + GetRowsOfContinueCellsBelowRange(cell.CurrentArray);
            }
            else
            {
                return 0;
            }
        }
    }
}
