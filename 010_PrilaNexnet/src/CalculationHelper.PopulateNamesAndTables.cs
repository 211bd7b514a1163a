/*
 * Copies defined names and Excel tables from the active workbook into a native calculation handler
 * through the CalculationHandler setter calls. The name methods first capture the selection and
 * scroll state in a SelectionAndScrollPosition. They make sure a worksheet is active, select its
 * cell A1, and then send each name with its RefersTo formula text. The captured object is disposed
 * in a finally block. A NativeException maps to ErrorCode.NativeException, and any other exception
 * is logged and returned as UnknownException.
 */
using System;
using System.Linq;
using ExcelDna.Integration;
using log4net;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Sends every workbook-scoped name of the active workbook to the native workbook at
        /// workbookAddress, and returns Success once all have been sent.
        /// </summary>
        public static ErrorCode PopulateNames(IntPtr workbookAddress)
        {
            Application application = (Application)ExcelDnaUtil.Application;
            Microsoft.Office.Interop.Excel.Workbook workbook = application.ActiveWorkbook;

            SelectionAndScrollPosition selectionAndScrollPosition = null;

            try
            {
                selectionAndScrollPosition = new SelectionAndScrollPosition(application);
                Worksheet activeSheet = selectionAndScrollPosition.ActiveSheet as Worksheet;
                // ActiveSheet may be null or something other than a Worksheet, such as a chart
                // sheet; the first worksheet of the workbook is then used and selected. The loop
                // breaks after one item, so it never goes past the first sheet.
                if (activeSheet == null)
                {
                    foreach (Worksheet worksheet in workbook.Worksheets)
                    {
                        activeSheet = worksheet;
                        worksheet.Select(true);
                        break;
                    }
                }

                if (activeSheet != null)
                {
                    // The flag is raised only for the duration of the A1 selection. It is then put
                    // back to its earlier value rather than to false, so a caller that already had
                    // it set keeps it set.
                    bool previousCalculationState = ExcelEventHandlers.IsCalculating;
                    ExcelEventHandlers.IsCalculating = true;
                    (activeSheet.Cells[1, 1] as Range).Select();
                    ExcelEventHandlers.IsCalculating = previousCalculationState;
                }

                foreach (Name name in workbook.Names)
                {
                    string nameFullString = name.Name;
                    // Sheet-scoped names come back qualified, as in "Sheet1!Rate", so only names
                    // without '!' are passed on as workbook names. Their RefersTo text, for
                    // example "=Sheet1!$A$1", is passed on unchanged.
                    if (!nameFullString.Contains('!'))
                    {
                        CalculationHandler._setBookNamedVariable(workbookAddress, nameFullString, (string)name.RefersTo);
                    }
                }

                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
            finally
            {
                if (selectionAndScrollPosition != null)
                {
                    selectionAndScrollPosition.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends one sheet-scoped name of the given sheet to the native worksheet at
        /// worksheetAddress. The result is NamedVariableNotFound when that sheet has no such name.
        /// </summary>
        public static ErrorCode PopulateSingleSheetName(string sheetName, string name, IntPtr worksheetAddress)
        {
            Application application = (Application)ExcelDnaUtil.Application;
            Microsoft.Office.Interop.Excel.Workbook workbook = application.ActiveWorkbook;

            SelectionAndScrollPosition selectionAndScrollPosition = null;

            try
            {
                selectionAndScrollPosition = new SelectionAndScrollPosition(application);
                Worksheet activeSheet = selectionAndScrollPosition.ActiveSheet as Worksheet;

                Worksheet worksheet = null;
                // The sheet name goes through GetRawSheetName before the lookup. Any non-Success
                // code from GetWorksheet is returned as is, and the finally block still disposes
                // the captured state.
                sheetName = GetRawSheetName(sheetName);
                ErrorCode worksheetRetrievalErrorCode = GetWorksheet(workbook, sheetName, out worksheet);
                if (worksheetRetrievalErrorCode != ErrorCode.Success)
                {
                    return worksheetRetrievalErrorCode;
                }

                // With no active worksheet, the target sheet itself becomes the active one, so the
                // A1 selection below always has a sheet.
                if (activeSheet == null)
                {
                    activeSheet = worksheet;
                    worksheet.Select(true);
                }

                (activeSheet.Cells[1, 1] as Range).Select();

                Name nameObject = null;
                // Names.Item throws when the name is absent. Any exception from the lookup is
                // reported as NamedVariableNotFound instead of reaching the general handlers.
                try
                {
                    nameObject = worksheet.Names.Item(name);
                }
                catch
                {
                    return ErrorCode.NamedVariableNotFound;
                }

                CalculationHandler._setSheetNamedVariable(worksheetAddress, name, (string)nameObject.RefersTo);

                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
            finally
            {
                if (selectionAndScrollPosition != null)
                {
                    selectionAndScrollPosition.Dispose();
                }
            }
        }

        /// <summary>
        /// Sends every name scoped to the given sheet to the native worksheet at worksheetAddress,
        /// by way of PopulateNamesInWorksheet on the current Excel application.
        /// </summary>
        public static ErrorCode PopulateSheetNames(string sheetName, IntPtr worksheetAddress)
        {
            Application application = (Application)ExcelDnaUtil.Application;
            return PopulateNamesInWorksheet(sheetName, application, worksheetAddress);
        }

        /// <summary>
        /// Same setup as PopulateSingleSheetName: it resolves the sheet, ensures an active sheet
        /// and selects A1, this time with the calculating flag raised. It then sends the
        /// worksheet's whole Names collection.
        /// </summary>
        private static ErrorCode PopulateNamesInWorksheet(string sheetName, Application application, IntPtr worksheetAddress)
        {
            Microsoft.Office.Interop.Excel.Workbook workbook = application.ActiveWorkbook;

            SelectionAndScrollPosition selectionAndScrollPosition = null;

            try
            {
                selectionAndScrollPosition = new SelectionAndScrollPosition(application);
                Worksheet activeSheet = selectionAndScrollPosition.ActiveSheet as Worksheet;

                Worksheet worksheet = null;
                sheetName = GetRawSheetName(sheetName);
                ErrorCode worksheetRetrievalErrorCode = GetWorksheet(workbook, sheetName, out worksheet);
                if (worksheetRetrievalErrorCode != ErrorCode.Success)
                {
                    return worksheetRetrievalErrorCode;
                }

                if (activeSheet == null)
                {
                    activeSheet = worksheet;
                    worksheet.Select(true);
                }

                bool previousCalculationState = ExcelEventHandlers.IsCalculating;
                ExcelEventHandlers.IsCalculating = true;
                (activeSheet.Cells[1, 1] as Range).Select();
                ExcelEventHandlers.IsCalculating = previousCalculationState;

                foreach (Name name in worksheet.Names)
                {
                    string nameString = name.Name;
                    // Keeps only the text after the last '!'. For example, "Sheet1!Rate" becomes
                    // "Rate", and "'A!B'!Rate" also becomes "Rate". A name with no '!' gives
                    // LastIndexOf -1, so Substring(0) keeps it whole.
                    nameString = nameString.Substring(nameString.LastIndexOf('!') + 1);
                    CalculationHandler._setSheetNamedVariable(worksheetAddress, nameString, (string)name.RefersTo);
                }

                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
            finally
            {
                if (selectionAndScrollPosition != null)
                {
                    selectionAndScrollPosition.Dispose();
                }
            }
        }

        /// <summary>
        /// Registers every table (ListObject) on every worksheet of the active workbook with the
        /// handler at handlerAddress, along with its columns. Unlike the name methods, it neither
        /// captures nor changes the selection.
        /// </summary>
        public static ErrorCode PopulateTables(IntPtr handlerAddress)
        {
            try
            {
                CalculationHandler calculationHandler = new CalculationHandler(handlerAddress);

                Application application = (Application)ExcelDnaUtil.Application;
                Microsoft.Office.Interop.Excel.Workbook workbook = application.ActiveWorkbook;

                foreach (Worksheet worksheet in workbook.Worksheets)
                {
                    foreach (ListObject table in worksheet.ListObjects)
                    {
                        // DataBodyRange is null for a table with no data rows; such a table is
                        // passed over.
                        Range tableRange = table.DataBodyRange;
                        if (tableRange == null)
                            continue;

                        // Excel rows and columns start at 1, while the handler receives
                        // zero-based, inclusive bounds of the data body. Example: a body starting
                        // at C3 with 10 rows and 4 columns gives rows 2 to 11 and columns 2 to 5.
                        // The header and totals rows are not in DataBodyRange; their presence goes
                        // as the 1/0 flags.
                        System.IntPtr dataTableAddress = calculationHandler._setDataTable(table.Name,
                                                                                         table.ShowHeaders == true ? 1 : 0,
                                                                                         table.ShowTotals == true ? 1 : 0,
                                                                                         worksheet.Name,
                                                                                         tableRange.Row - 1,
                                                                                         tableRange.Row - 1 + tableRange.Rows.Count - 1,
                                                                                         tableRange.Column - 1,
                                                                                         tableRange.Column - 1 + tableRange.Columns.Count - 1);

                        // Columns are sent in ListColumns order to the table handle returned just
                        // above, so each column is attached to its own table.
                        foreach (ListColumn column in table.ListColumns)
                        {
                            // The cast keeps the numeric value of Excel's totals-calculation enum,
                            // so DataTableColumnTotalType is read by that number.
                            CalculationHandler._setDataTableColumn(dataTableAddress, column.Name, (DataTableColumnTotalType)column.TotalsCalculation);
                        }
                    }
                }

                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
        }
    }
}
