/*
 * Helpers that work on Excel ranges through interop. They walk, count or clear the chain of cells
 * under an array whose formulas begin with =ContinueArray.SK(, and they run actions with the
 * calculation flag set and the view restored afterwards. They also detect array-returning
 * functions in a formula, compute zero-based used-range bounds, turn cell values into test or
 * display text, and pass a workbook name to the native side. Several methods share
 * ExcelEventHandlers.IsCalculating and SelectionAndScrollPosition objects, whose Dispose restores
 * selection and scroll position.
 */
using System;
using System.Linq;
using PrilaNex.AppModel;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        #region Continue Functions

        /// <summary>
        /// Counts only the rows of the continuation blocks below target, not target's own rows.
        /// Each step moves to the cell under the first column of the current block's last row. The
        /// walk stops at the sheet's last row, at a cell without a formula, or at a formula not
        /// starting with =ContinueArray.SK(, ignoring case. Example: a 3-row array, then a 2-row
        /// ContinueArray.SK array, then an empty cell gives 2.
        /// </summary>
        public static int GetRowsOfContinueCellsBelowRange(Range target)
        {
            int count = 0;

            var incell = target;

            while (true)
            {
                // get__Default is relative to incell, so (Rows.Count, 1) is the first-column cell
                // of incell's last row.
                incell = incell.get__Default(incell.Rows.Count, 1) as Range;
                // Stops on the sheet's final row so that the Cells[2, 1] step below never reaches
                // past the sheet.
                if (incell.Row >= incell.EntireColumn.Cells.Count  )
                    break;

                // Cells[2, 1] relative to a single cell is the cell directly beneath it.
                incell = (Range)incell.Cells[2, 1];

                if (!Has_Formula(incell))
                    break;

                string formula = incell.Formula as string;

                if (!formula.StartsWith("=ContinueArray.SK(", StringComparison.InvariantCultureIgnoreCase))
                    break;

                // A continuation inside an array is taken as its whole block, so the next step
                // starts under that block's last row.
                if (Has_Array(incell))
                    incell = incell.CurrentArray;

                count += incell.Rows.Count;
            }

            return count;

        }

        /// <summary>
        /// row and col are zero-based. Errors from GetWorksheet or GetRange are returned unchanged.
        /// A cell outside any array clears nothing and still gives Success.
        /// </summary>
        public static ErrorCode ClearContinueCells(string sheetName, int row, int col)
        {
            Excel.Workbook ActiveWorkbook = ((Application)ExcelDnaUtil.Application).ActiveWorkbook;

            sheetName = GetRawSheetName(sheetName);

            Excel.Worksheet ws = null;

            var ec = GetWorksheet(ActiveWorkbook, sheetName, out ws);

            if (ec != ErrorCode.Success)
                return ec;

            Excel.Range cell = null;

            // Adds 1 to turn the zero-based arguments into Excel's one-based indexes.
            ec = GetRange(ws, row + 1, col + 1, 1, 1, out cell);

            if (ec != ErrorCode.Success)
                return ec;

            if (Has_Array(cell))
                CalculationHelper.ClearContinueCellsBelowRange(cell.CurrentArray);

            return ErrorCode.Success;
        }

        /// <summary>
        /// Performs the same walk as GetRowsOfContinueCellsBelowRange but clears each block's
        /// contents instead of counting; target itself is kept. ClearContents removes values and
        /// formulas but leaves formatting.
        /// </summary>
        public static void ClearContinueCellsBelowRange(Range target)
        {

            var incell = target;

            while (true)
            {
                incell = incell.get__Default(incell.Rows.Count, 1) as Range;

                if (incell.Row >= incell.EntireColumn.Cells.Count )
                    break;

                incell = incell.Cells[2, 1];

                if (!Has_Formula(incell))
                    break;

                string formula = incell.Formula as string;

                if (!formula.StartsWith("=ContinueArray.SK(", StringComparison.InvariantCultureIgnoreCase))
                    break;

                if (Has_Array(incell))
                    incell = incell.CurrentArray;

                // Clearing leaves incell pointing at the same block, so the next pass still steps
                // down from its last row.
                incell.ClearContents();
            }
        }

        #endregion // Continue Functions
        #region RunCalculation
        // Wraps in a using SelectionAndScrollPosition object to restore the selection and position
        /// <summary>
        /// Preserves the cell selection and position.
        /// </summary>
        /// <param name="action"> The method to execute. </param>
        public static void RunCalculation(Action action)
        {

            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;

            using (var savedSelectionAndPos = new SelectionAndScrollPosition(excelApp))
            {
                // Set before the sheet is selected and before the action runs, so the flag is true
                // for both.
                ExcelEventHandlers.IsCalculating = true;
                try
                {
                    var workbook = excelApp.ActiveWorkbook;
                    if (workbook != null)
                    {
                        dynamic ws = workbook.ActiveSheet;
                        // ActiveSheet is dynamic because it may be a chart. Select(true) replaces
                        // any group of selected sheets with the active one.
                        ws.Select(true);
                        // The connection provider is initialized only when a workbook is open, but
                        // the action runs in either case.
                        InitializeDbConnectionProvider();
                    }
                    action();
                }
                finally
                {
                    // The flag is reset even when the action throws; the using block then
                    // restores selection and scroll position.
                    ExcelEventHandlers.IsCalculating = false;
                }
            }
        }
        #endregion // RunCalculation

        /// <summary>
        /// Scans each '(' from left to right and reads the name before it. Returns true on the
        /// first name that is in arrayFunctions or that DefFuncManager reports as returning an
        /// array, so the match may be a nested call rather than the outermost one. A formula
        /// without '(', such as =MyName, is looked up as a workbook name and its RefersTo is
        /// scanned instead; a failed lookup gives false.
        /// </summary>
        public static bool IsOutputFormula(Range cell, out string topLevelFunction)
        {
            topLevelFunction = null;
            string cellFormula = GetSingleCellFormula(cell);

            if (!string.IsNullOrEmpty(cellFormula) && cellFormula.StartsWith("="))
            {
                int p1 = cellFormula.IndexOf("(");
                if (p1 < 0)
                {
                    try
                    {
                        cellFormula = (cell.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Names.Item(cellFormula.Substring(1),
                            System.Type.Missing, System.Type.Missing).RefersTo as string;
                    }
                    catch
                    {
                        return false;
                    }
                    if (cellFormula == null)
                        return false;
                    p1 = cellFormula.IndexOf("(");
                }
                while (p1 >= 0)
                {
                    var p0 = p1 - 1;
                    // Walks back over letters, digits, '_' and '.', so dotted names are captured
                    // whole. Example: in =SUM(Foo.Bar(A1)) the first '(' yields SUM and the next
                    // yields Foo.Bar.
                    while (p0 >= 0)
                    {
                        char ch = cellFormula[p0];

                        if (char.IsLetterOrDigit(ch) || ch == '_' || ch == '.')
                            p0--;
                        else
                            break;
                    }
                    // When '(' follows a non-name character, as in =(A1), the name is an empty
                    // string and is still checked.
                    topLevelFunction = cellFormula.Substring(p0 + 1, p1 - p0 - 1).Trim();

                    // The second argument passes 1 when the cell belongs to an array and 0
                    // otherwise.
                    if (arrayFunctions.Contains(topLevelFunction, StringComparer.InvariantCultureIgnoreCase)
                        || (DefFuncManager._definedFunctionReturnsArray(topLevelFunction, Has_Array(cell) ? 1 : 0) != 0))
                    {
                        return true;
                    }
                    p1 = cellFormula.IndexOf('(', p1 + 1);
                }
            }

            return false;
        }

        /// <summary>
        /// Outputs the zero-based last used row and column, or -1 for both on failure. Example:
        /// UsedRange B3:D10 gives lastRow (3 + 8 - 1) - 1 = 9 and lastCol (2 + 3 - 1) - 1 = 3.
        /// </summary>
        public static ErrorCode GetActiveBookUsedRange(string qualifiedSheetName, out int lastRow, out int lastCol)
        {
            lastRow = lastCol = -1;
            try
            {

                Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;

                Excel.Worksheet ws = null;

                // This overload takes the Application and a qualified sheet name, rather than the
                // workbook used in ClearContinueCells.
                var ec = GetWorksheet(excelApp, qualifiedSheetName, out ws);

                if (ec != ErrorCode.Success)
                    return ec;

                Range r = ws.UsedRange;
                lastRow = (r.Row + r.Rows.Count  - 1) - 1;
                lastCol = (r.Column + r.Columns.Count - 1) - 1;
                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Renders one cell as C++ literal text. An empty cell gives an empty string. A double uses
        /// round-trip formatting plus ".0" when it has no point or exponent, so 5 becomes 5.0. A
        /// string becomes an LR raw string, and a bool is lower-case. Any other type, including a
        /// multi-cell array, reaches FailFast and then null.
        /// </summary>
        public static string RangeToTestStr(Range range, bool fullError)
        {

            object value = range.Value2;

            string strValue = null;

            if (value == null)
                return string.Empty;

            if (value is double)
            {
                strValue = ((double)value).ToString("r", System.Globalization.CultureInfo.InvariantCulture);
                if (!strValue.Contains(".") && !strValue.Contains("E") && !strValue.Contains("e"))
                    strValue += ".0";
            }
            else if (value is string)
            {
                strValue = "LR\"___(" + (string)value + ")___\"";
            }
            else if (value is bool)
            {
                strValue = ((bool)value).ToString(System.Globalization.CultureInfo.InvariantCulture).ToLower();
            }
            else if (value is int)
            {
                // Value2 returns Excel error values as Int32 codes, so an int here is an error
                // cell mapped to its ErrorType name.
                strValue = "ErrorType::" + ErrorTypeMethods.ToErrorType((int)value).ToString();
                if (fullError)
                    strValue = "CellValue(" + strValue + ")";
            }
            else
            {
                FailFast(value is System.Object[,] ? "Single cell expected" : "Cell Value of type " + value.GetType().FullName + " was encountered.");
                return null;
            }
            return strValue;
        }

        /// <summary>
        /// A number with a format other than General or @ is rendered with the cell's local number
        /// format through WorksheetFunction.Text. Anything else, or an empty result, falls back to
        /// CellValueFormatter.CellValueToStr.
        /// </summary>
        public static string CellRangeToVisualStr(Excel.Range cellRange)
        {
            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
            dynamic value = cellRange.Value2;

            string strValue = null;

            if (value is double)
            {

                var formatstr = cellRange.NumberFormatLocal;
                if ((formatstr != "General") && (formatstr != "@"))
                {
                    strValue = (string)excelApp.WorksheetFunction.Text(value, formatstr);
                }
            }

            if (string.IsNullOrEmpty(strValue))
            {
                strValue = CellValueFormatter.CellValueToStr(value);
            }
            return strValue;
        }

        /// <summary>
        /// Reads Value rather than Value2, so date-formatted cells arrive as DateTime and print as
        /// d/mmm/yyyy. Strings are wrapped in quotes, and other values use the visual text.
        /// </summary>
        public static string CellRangeToDateStr(Excel.Range cellRange)
        {
            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
            object value = cellRange.Value;

            if (value == null)
                return string.Empty;


            if (value.GetType() == typeof(System.DateTime))
            {
                return excelApp.WorksheetFunction.Text(value, "d/mmm/yyyy"); 
            }
            else if (value is string)
            {
                return "\"" + CellRangeToVisualStr(cellRange) + "\"";
            }
            return CellRangeToVisualStr(cellRange);
        }
        /// <summary>
        /// Range.SpecialCells throws when no cells match, which becomes null here. The flag is
        /// restored to its previous value, so calling this inside RunCalculation keeps it true.
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCode]
        public static Range SpecialCells(Microsoft.Office.Interop.Excel.Range ur, XlCellType cellType)
        {
            bool wasCalculating = ExcelEventHandlers.IsCalculating;
            ExcelEventHandlers.IsCalculating = true;

            try
            {
                return ur.SpecialCells(cellType, System.Type.Missing);
            }
            catch
            {
                return null;
            }
            finally
            {
                ExcelEventHandlers.IsCalculating = wasCalculating;
            }
        }

        /// <summary>
        /// Stores the snapshot in the shared field that RestoreSelectionAndScrollPosition disposes.
        /// </summary>
        public static void SaveSelectionAndScrollPosition()
        {
            _savedSelectionAndScrollPosition = new SelectionAndScrollPosition((Excel.Application)ExcelDnaUtil.Application);
        }

        public static void RestoreSelectionAndScrollPosition()
        {
            // The field is cleared after disposal, so a second restore without a new save does
            // nothing.
            if (_savedSelectionAndScrollPosition != null)
            {
                _savedSelectionAndScrollPosition.Dispose();
                _savedSelectionAndScrollPosition = null;
            }
        }

        /// <summary>
        /// Looks up the name in the active workbook and passes its RefersTo text with
        /// workbookAddress to CalculationHandler._setBookNamedVariable. Before the lookup it
        /// selects A1 on the active sheet, or on the first worksheet when the active sheet is not a
        /// worksheet. The finally block restores the original view. A missing name returns
        /// NamedVariableNotFound, and any other exception is logged as UnknownException.
        /// </summary>
        public static ErrorCode PopulateSingleName(string name, IntPtr workbookAddress)
        {
            Excel.Application excelApp = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Workbook workbook = excelApp.ActiveWorkbook;
            SelectionAndScrollPosition selecPos = null;
            try
            {
                selecPos = new SelectionAndScrollPosition(excelApp);

                Excel.Worksheet ws = selecPos.ActiveSheet as Excel.Worksheet;

                if (ws == null)
                {
                    // The break takes only the first worksheet; with none, ws stays null and the
                    // A1 selection is skipped.
                    foreach (Excel.Worksheet w in workbook.Worksheets)
                    {
                        ws = w;
                        w.Select(true);
                        break;
                    }
                }

                if (ws != null)
                    (ws.Cells[1, 1] as Range).Select();

                Name nm = null;

                try
                {
                    nm = workbook.Names.Item(name, System.Type.Missing, System.Type.Missing);
                }
                catch
                {
                    return ErrorCode.NamedVariableNotFound;
                }

                CalculationHandler._setBookNamedVariable(workbookAddress, name, nm.RefersTo as string);

                return ErrorCode.Success;
            }

            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
            finally
            {
                if (selecPos != null)
                    selecPos.Dispose();
            }
        }
    }
}
