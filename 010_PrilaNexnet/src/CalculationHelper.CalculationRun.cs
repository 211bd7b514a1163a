/*
 * Sends workbook formulas from Excel to a native calculation handler, and runs the Excel side of a
 * calculation run. PopulateFormulas2007 splits a range into blocks, PopulateFormulasInBlock2007
 * walks each block cell by cell, and PopulateFormulaInCell chooses whether a cell goes to
 * CalculationHandler._setCellFormula as a plain, merged or array formula, with rows and columns
 * made zero-based. StartCalculation and CompleteCalculation are called as a pair. The first stores
 * isSingleCell, oldCalculation and displayAlerts in static fields, switches alerts off and creates
 * calculationLog; the second reads those fields back to restore Excel. The other methods edit
 * cells, save a copy of the workbook and rebuild the database connection provider from the add-in
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using IO = System.IO;
using System.Windows;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System.Collections.Concurrent;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Reads the block's values once, and its formulas once where possible, then passes each
        /// cell to PopulateFormulaInCell with its block offsets (rDelta, cDelta) and its sheet row
        /// and column (br, bc). brStart and bcStart are the block's top-left sheet row and column.
        /// </summary>
        private static void PopulateFormulasInBlock2007(string sheetName, IntPtr handlerPtr, IntPtr worksheetAddress, Excel.Range block, int brStart, int bcStart)
        {
            // MergeCells is not false when the block is fully or partly merged, so hasMerged is
            // true for any block with a merged or array cell. Only those blocks pay for the
            // per-cell range lookups in PopulateFormulaInCell.
            bool hasMerged = HasAnyArray(block) || !false.Equals(block.MergeCells);
            int br = brStart, bc = bcStart;
            int rDelta = 1, cDelta = 1, lastRowIndex = 1, lastColIndex = 1;
            string valueText = null, formula = null;
            object[,] blockValueArray = null, blockFormulas = null;
            // Value2 of a single cell is a scalar, of a multi-cell block a one-based object[,];
            // valueText holds the value so it can be compared with the formula text.
            var blockValue = block.Value2;
            valueText = blockValue as string;
            blockValueArray = blockValue as object[,];

            if (blockValueArray != null)
            {
                // rDelta starts one below the array's lower bound so that the first increment in
                // the loop lands on the first row.
                rDelta = blockValueArray.GetLowerBound(0) - 1;
                lastRowIndex = blockValueArray.GetUpperBound(0);
                lastColIndex = blockValueArray.GetUpperBound(1);
                try
                {
                    // Reading Formula for the whole block can throw; blockFormulas stays null and
                    // each cell's formula is then read one at a time.
                    blockFormulas = block.Formula as object[,];
                }
                catch { }
                for (; ; )
                {
                    rDelta += 1;
                    // Sheet row of the current cell. For example, with lower bound 1, brStart 10
                    // and rDelta 3, br is 10 + 3 - 1 = 12.
                    br = brStart + rDelta - blockValueArray.GetLowerBound(0);
                    cDelta = blockValueArray.GetLowerBound(1) - 1;
                    for (; ; )
                    {
                        cDelta += 1;
                        bc = bcStart + cDelta - blockValueArray.GetLowerBound(1);
                        // Without a block-wide formula array, each cell's formula is read
                        // separately through the Range indexer.
                        if (blockFormulas == null)
                            formula = GetSingleCellFormula(block[rDelta, cDelta]);
                        else
                            formula = blockFormulas[rDelta, cDelta] as string;
                        valueText = blockValueArray[rDelta, cDelta] as string;
                        PopulateFormulaInCell(sheetName, handlerPtr, worksheetAddress, block, hasMerged, rDelta, cDelta, br, bc, valueText, formula);
                        // The loops test after the call, so every row and column up to the upper
                        // bound is visited, including a single-column or single-row block.
                        if (cDelta >= lastColIndex) break;
                    }
                    if (rDelta >= lastRowIndex) break;
                }

            }
            else
            {
                // A one-cell block leaves br, bc at brStart, bcStart and rDelta, cDelta at 1,
                // which addresses the block itself. valueText holds the scalar value when that
                // value is a string.
                formula = GetSingleCellFormula(block);
                PopulateFormulaInCell(sheetName, handlerPtr, worksheetAddress, block, hasMerged, rDelta, cDelta, br, bc, valueText, formula);
            }
        }

        /// <summary>
        /// Registers one cell's formula with the native handler. A cell is skipped when its text
        /// does not start with "=", or when it does not truly hold a formula. Array and merged
        /// areas are registered once, from their top-left cell, along with their size.
        /// </summary>
        private static void PopulateFormulaInCell(string sheetName, IntPtr handlerPtr, IntPtr worksheetAddress, Excel.Range block, bool hasMerged, int rDelta, int cDelta, int br, int bc, string valueText, string formula)
        {
            // Constants and empty cells are not sent.
            if (string.IsNullOrEmpty(formula) || !formula.StartsWith("="))
                return;

            Excel.Range cellInBlock = null;
            // When the formula text equals the value text, the cell may hold text that starts with
            // "=" rather than a formula, so Has_Formula decides.
            if (formula == valueText)
            {
                cellInBlock = block[rDelta, cDelta];
                // A non-formula cell here returns early, so cellInBlock is always set whenever
                // hasMerged is true below.
                if (!Has_Formula(cellInBlock))
                    return;
            }
            else if (hasMerged)
            {
                cellInBlock = block[rDelta, cDelta];
            }

            if (hasMerged)
            {
                // Asks the native side whether this single cell, in zero-based coordinates,
                // belongs to an array.
                if (CalculationHandler._blockHasArray(sheetName, br - 1, br - 1, bc - 1, bc - 1) != 0)
                {
                    string arrayFormula = cellInBlock.FormulaArray;
                    // Array formulas that begin with "=TABLE(" are not sent.
                    if (!string.IsNullOrEmpty(arrayFormula) && !arrayFormula.StartsWith("=TABLE("))
                    {
                        var oCurrArray = cellInBlock.CurrentArray;
                        // Only the array's top-left cell is sent, with the array's row and column
                        // counts. Every other cell of the same array is skipped, so each array is
                        // sent once.
                        if (oCurrArray.Row == br && oCurrArray.Column == bc)
                        {
                            if (cellInBlock.MergeCells)
                                CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, br - 1, bc - 1, oCurrArray.Rows.Count, oCurrArray.Columns.Count, arrayFormula, 2); //LegacyArrayMerged
                            else
                                CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, br - 1, bc - 1, oCurrArray.Rows.Count, oCurrArray.Columns.Count, arrayFormula, 0);
                        }
                    }
                }
                else
                {
                    // A merged cell is sent once, from the top-left of its merge area, with mode 1
                    // and the area's size. Cells that are not merged are sent with size 0x0 and
                    // mode 0, as in the plain branch.
                    if (cellInBlock.MergeCells)
                    {
                        var oMergeArea = cellInBlock.MergeArea;
                        if (oMergeArea.Row == br && oMergeArea.Column == bc)
                        {
                            CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, br - 1, bc - 1, oMergeArea.Rows.Count, oMergeArea.Columns.Count, formula, 1);
                        }
                    }
                    else
                        CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, br - 1, bc - 1, 0, 0, formula, 0);
                }
            }
            else
                CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, br - 1, bc - 1, 0, 0, formula, 0);
        }

        /// <summary>
        /// Lets BreakIntoBlocks2007 split the range, and passes each block's own Row and Column as
        /// its starting sheet position. The first callback does nothing.
        /// </summary>
        private static void PopulateFormulas2007(string sheetName, IntPtr handlerPtr, IntPtr worksheetAddress, Excel.Range range)
        {
            BreakIntoBlocks2007 breakIntoBlocks = new BreakIntoBlocks2007(range.Application, r => { }, r =>
              PopulateFormulasInBlock2007(sheetName, handlerPtr, worksheetAddress, r, r.Row, r.Column), 256, 1024);
            breakIntoBlocks.Process(range);

        }

        /// <summary>
        /// Prepares a value for writing back to Excel. Boxed ints become ErrorWrapper,
        /// two-dimensional arrays are converted element by element in place, and strings that start
        /// with an apostrophe get one more.
        /// </summary>
        private static object ConvertErrors(object value)
        {
            if (value == null)
                return null;

            if (value.GetType() == typeof(int))  // Might be an error - we convert it to an ErrorWrapper
                return new ErrorWrapper(value);

            // We'll check it the object is an array, in which case we have to iterate
            // through the array, make the substitution, and return the modified array. 
            // The object[] branch will only be taken for a return from an array function.
            if (value is object[,])
            {
                // The array is changed in place and is returned as the same object.
                var dims = (object[,])value;
                for (int i = dims.GetLowerBound(0); i <= dims.GetUpperBound(0); i++)
                    for (int j = dims.GetLowerBound(1); j <= dims.GetUpperBound(1); j++)
                        dims[i, j] = ConvertErrors(dims[i, j]);
            }

            // For example, "'abc" becomes "''abc". Excel then keeps the leading apostrophe as text
            // rather than treating it as a prefix.
            if (value is string && ((string)value).StartsWith("'")) // Need to add another quote in front
                value = "'" + (string)value;

            return value;
        }

        /// <summary>
        /// Clears contents but keeps formats. When the top-left cell is part of an array, the whole
        /// array is cleared, because Excel rejects changes to part of an array.
        /// </summary>
        public static void ClearRange(Excel.Range range)
        {
            var cell = range[1, 1];
            if (Has_Array(cell))
            {
                var currentArray = cell.CurrentArray;
                // Runs before the array itself is cleared, while CurrentArray still describes its
                // extent.
                ClearContinueCellsBelowRange(currentArray);
                currentArray.ClearContents();
            }
            else
            {
                //do not use .Value = null as that will clear the formats too.
                range.ClearContents();
            }
        }

        /// <summary>
        /// Maps an extension, including its leading dot, to a save format. excelFile is set to
        /// false for text, CSV, printer, HTML and web-archive formats. The match is case-sensitive,
        /// so ".CSV" or any unknown extension falls to the default: xlOpenXMLWorkbook, with
        /// excelFile left true.
        /// </summary>
        public static Excel.XlFileFormat getFileFormat(string extension, out bool excelFile)
        {
            excelFile = true;
            switch (extension)
            {
                case ".xlsm":
                    return Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled;
                case ".xlsx":
                    return Excel.XlFileFormat.xlOpenXMLWorkbook;
                case ".xlsb":
                    return Excel.XlFileFormat.xlExcel12;
                case ".xls":
                    return Excel.XlFileFormat.xlExcel8;
                case ".txt":
                    excelFile = false;
                    return Excel.XlFileFormat.xlTextWindows;
                case ".csv":
                    excelFile = false;
                    return Excel.XlFileFormat.xlCSV;
                case ".prn":
                    excelFile = false;
                    return Excel.XlFileFormat.xlTextPrinter;
                case ".html":
                case ".htm":
                    excelFile = false;
                    return Excel.XlFileFormat.xlHtml;
                case ".mht":
                case ".mhtml":
                    excelFile = false;
                    return Excel.XlFileFormat.xlWebArchive;
                default:
                    return Excel.XlFileFormat.xlOpenXMLWorkbook;
            }
        }

        /// <summary>
        /// Replaces the range's formulas with their current results. The values are copied before
        /// the clear, so ClearRange can be used safely, and are then pasted over the same rows and
        /// columns.
        /// </summary>
        private static void ConvertToValues(Excel.Range range)
        {
            using (var list = new ExpressionValue(range.Rows.Count, range.Columns.Count))
            {
                list.CopyFromRange(range, 0, 0);
                ClearRange(range);
                list.PasteToRange(range, list.Rows, list.Cols);
            }
        }

        /// <summary>
        /// Saves a copy of the active workbook to fileName through SaveCopyAs. The open workbook
        /// keeps its own path and stays open.
        /// </summary>
        private static void CopyCleanSaveAndCloseActiveWorkbook(string fileName)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var activeWorkbook = (Excel._Workbook)app.ActiveWorkbook;
            activeWorkbook.SaveCopyAs(fileName);
        }

        /// <summary>
        /// Returns an ErrorCode instead of throwing. errorMsgOut and countOut are set to zero here
        /// and nothing changes them.
        /// </summary>
        public static ErrorCode SaveCleanedExportSheetsSrcBook(string filePath, out IntPtr errorMsgOut, out int countOut)
        {
            errorMsgOut = IntPtr.Zero;
            countOut = 0;
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                Excel.XlCalculation oldCalc = app.Calculation;
                // Manual mode keeps Excel from recalculating while the copy is saved; the old mode
                // is restored afterwards, even when saving fails.
                app.Calculation = Excel.XlCalculation.xlCalculationManual;
                try
                {
                    CopyCleanSaveAndCloseActiveWorkbook(filePath);
                }
                finally
                {
                    app.Calculation = oldCalc;
                }
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                // Native exceptions return their own code without logging. Every other exception
                // is logged and returns UnknownException.
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Forces one cell, given by zero-based row and col, to be recalculated. dirty == 1 marks
        /// the cell dirty. Otherwise, an array formula or a plain formula is written back
        /// unchanged, so Excel treats the cell as re-entered.
        /// </summary>
        public static ErrorCode ResetFormula(string sheetName, int row, int col, int dirty)
        {
            try
            {
                var application = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Worksheet worksheet = null;
                ErrorCode errorCode = GetWorksheet(application, sheetName, out worksheet);
                if (errorCode != ErrorCode.Success)
                    return errorCode;
                using (new SheetSelectionHelper(worksheet))
                {
                    Excel.Range range = null;
                    // Converts the zero-based row and col to Excel's one-based addressing.
                    errorCode = GetRange(worksheet, row + 1, col + 1, 1, 1, out range);
                    if (errorCode != ErrorCode.Success)
                        return errorCode;

                    if (dirty == 1)      //for flagged as volatile only, do a .Dirty() (which is also marked as 'hard' volatile)
                    {
                        var usedrange = worksheet.UsedRange;
                        range.Dirty();
                    }
                    else if (Has_Array(range))
                        range.CurrentArray.Replace(")", ")", Excel.XlLookAt.xlPart, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);   //this ")" is intended
                    else
                        range.Formula = range.Formula;
                }
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Writes a formula at zero-based row and col. If height and width are both 0, a plain
        /// formula goes into a single cell. Otherwise, an array formula goes over height x width
        /// cells; for example, row 0, col 0, height 2, width 3 gives a 2x3 range starting at A1.
        /// </summary>
        public static ErrorCode AddFormula(string formula, int height, int width, int row, int col)
        {
            var wasCalculating = ExcelEventHandlers.IsCalculating;
            // IsCalculating is raised during the write and set back to its earlier value in
            // finally, including on early error returns.
            ExcelEventHandlers.IsCalculating = true;
            try
            {
                var application = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Worksheet worksheet = null;
                ErrorCode errorCode = GetActiveWorksheet(application, out worksheet);
                if (errorCode != ErrorCode.Success)
                    return errorCode;

                Excel.Range range = null;
                if (height == 0 && width == 0)
                {
                    errorCode = GetRange(worksheet, row + 1, col + 1, 1, 1, out range);
                    if (errorCode != ErrorCode.Success)
                        return errorCode;
                    range.Formula = formula;
                }
                else
                {
                    errorCode = GetRange(worksheet, row + 1, col + 1, height, width, out range);
                    if (errorCode != ErrorCode.Success)
                        return errorCode;
                    ArrayHelpers.SetArrayFormula(range, formula, false, false);
                }

                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
            finally
            {
                ExcelEventHandlers.IsCalculating = wasCalculating;
            }
        }

        /// <summary>
        /// Prepares Excel for a run and stores the state that CompleteCalculation restores.
        /// continueCalculation is set to 0 when the user declines, and that happens before
        /// IsCalculating, DisplayAlerts or the log are touched.
        /// </summary>
        public static void StartCalculation(IntPtr handlerAddress, IntPtr listenerAddress, int sheetCount, int singleCell, out int continueCalculation)
        {
            continueCalculation = 1;
            var application = (Excel.Application)ExcelDnaUtil.Application;
            isSingleCell = singleCell != 0;
            oldCalculation = application.Calculation;

            Excel.Workbook workbook = application.ActiveWorkbook;
            var name = workbook.Name;

            InitializeDbConnectionProvider();

            // If we have a single cell , then don't recalc
            if (isSingleCell)
            {
                // A single-cell run keeps the current calculation mode. It only warns when the
                // mode is not automatic.
                if (oldCalculation != Excel.XlCalculation.xlCalculationAutomatic)
                {
                    if (!PrilaNexRibbon.ShowPrompt("Running a single cell when the calculation mode is not automatic may result in inconsistent results. Do you want to continue?", false))
                    {
                        continueCalculation = 0;
                        return;
                    }
                }
            }
            else
            {
                if (application.Workbooks.Count > 1)
                {
                    // When PromptIfMultipleOpen is off, the answer defaults to No, so the run
                    // continues with the other workbooks open.
                    MessageBoxResult result = SKSettings.Instance.PromptIfMultipleOpen
                        ? MessageBox.Show("Running can be slow when multiple workbooks are open. Do you want to close other open workbooks? You will be prompted to save any unsaved changes. Click No to run without closing other workbooks.", "PrilaNex...", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.No)
                        : MessageBoxResult.No;
                    if (result == MessageBoxResult.Cancel)
                    {
                        continueCalculation = 0;
                        return;
                    }
                    if (result == MessageBoxResult.Yes)
                    {
                        // The workbooks are materialized with ToList before closing, because
                        // closing changes the Workbooks collection being enumerated. They are
                        // matched by Name, not FullName.
                        foreach (Excel.Workbook otherWorkbook in application.Workbooks.Cast<Excel.Workbook>().Where(o => o.Name != name).ToList())
                            ((Excel._Workbook)otherWorkbook).Close(Type.Missing, Type.Missing, Type.Missing);
                    }
                }

                // A full run switches to manual calculation. CompleteCalculation later does a full
                // rebuild and restores oldCalculation.
                if (oldCalculation != Excel.XlCalculation.xlCalculationManual) application.Calculation = Excel.XlCalculation.xlCalculationManual;
            }

            ExcelEventHandlers.IsCalculating = true;

            if (workbook != null)
            {
                workbook.Activate();
                workbook.ActiveSheet.Select(true);
            }
            FunctionContextBase.CreateFormulaInfoCache();
            // The user's DisplayAlerts setting is saved here and restored at the start of
            // CompleteCalculation.
            displayAlerts = application.DisplayAlerts;
            application.DisplayAlerts = false;

            // Only one log is kept per workbook FullName. The previous one is cleared and removed
            // before a new run.
            var oldLog = allLogs.FirstOrDefault(o => o.WorkbookName == application.ActiveWorkbook.FullName);
            if (oldLog != null)
            {
                oldLog.Clear();
                allLogs.Remove(oldLog);
            }

            // A new calculationLog, and its window when ShowLog is on, is created only when a
            // handler address is supplied.
            if (handlerAddress != IntPtr.Zero)
            {
                allLogs.Add(calculationLog = new CalculationLog(application.ActiveWorkbook.FullName, handlerAddress, listenerAddress, sheetCount));
                if (SKSettings.Instance.ShowLog)
                {
                    PrilaNexWindow.ShowInOwnThread(() => new CalcLogWindow(calculationLog), calculationLog);
                }
            }
        }

        private static string AddinDirectory
        {
            // The add-in folder is "PrilaNex" under the user's local application data folder. The
            // connection, HTTP session and other configuration is read from and written to this
            // folder.
            get { return IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrilaNex"); }
        }

        /// <summary>
        /// Rebuilds DataFunctions.ConnectionProvider from the add-in configuration. Every save or
        /// delete of a connection setting calls it, so the provider follows the files.
        /// </summary>
        public static void InitializeDbConnectionProvider()
        {
            string ftpPath = null, amazonS3Path = null, azureBlobPath = null, httpSessionsPath = null, activeDirPath = null;
            string connStringPath = null;
            try
            {
                // If loading or parsing fails, the exception is ignored and the paths not yet read
                // stay null. The provider is still built with whatever was read.
                var config = ConfigHelper.LoadAddinConfiguration(AddinDirectory);

                connStringPath = ConfigHelper.GetConnectionStringsPath(config);
                ftpPath = ConfigParsingHelpers.GetConfigPath(config, "ftpConnections");
                amazonS3Path = ConfigParsingHelpers.GetConfigPath(config, "amazonS3Buckets");
                azureBlobPath = ConfigParsingHelpers.GetConfigPath(config, "azureBlobStorage");
                httpSessionsPath = ConfigParsingHelpers.GetConfigPath(config, "httpSessions");
                activeDirPath = ConfigParsingHelpers.GetConfigPath(config, "activeDirectories");
            }
            catch { }

            var oldProvider = DataFunctions.ConnectionProvider;
            DataFunctions.ConnectionProvider = new ConnectionProvider(null, connStringPath, ftpPath, amazonS3Path, azureBlobPath, httpSessionsPath, activeDirPath);

            // The previous provider, which may be null on first use, is passed to the new one, and
            // CancelAction is pointed at the new provider. Cancelling from the log therefore
            // reaches the provider in current use.
            DataFunctions.ConnectionProvider.CopyFromOldProvider(oldProvider);
            CalculationLog.CancelAction = DataFunctions.ConnectionProvider.CancelCurrentCommand;
        }

        public static void SaveDbConnection(string name, string providerName, string connectionString)
        {
            // The name "Application" (any case) is saved as "PrilaNex".
            ConfigHelper.SaveDbConnection(AddinDirectory, name.EqualsI("Application") ? "PrilaNex" : name, providerName, connectionString);
            InitializeDbConnectionProvider();
        }

        public static void DeleteDbConnection(string name)
        {
            ConfigHelper.DeleteDbConnection(AddinDirectory, name);
            InitializeDbConnectionProvider();
        }

        /// <summary>
        /// Commits or rolls back the run's database work through ConnectionProvider.Complete. After
        /// a successful run with open connections, each log window bound to calculationLog asks for
        /// confirmation. A refusal marks the log rolled back and changes status to Cancelled before
        /// Complete is called.
        /// </summary>
        public static ErrorCode CloseDbConnections(OverallRunStatus status)
        {
            try
            {
                if (status == OverallRunStatus.Success && calculationLog != null && DataFunctions.ConnectionProvider.HasConnections)
                {
                    if (calculationLog != null)
                    {
                        foreach (var window in PrilaNexWindow.GetOpenWindows<CalcLogWindow>())
                        {
                            var ctx = window.Context as CalcLogContext;
                            // .Result blocks until the user answers the confirmation.
                            if (ctx != null && ctx.Log == calculationLog && !ctx.ConfirmDbTransaction().Result)
                            {
                                calculationLog.DbTransactionRolledBack = true;
                                status = OverallRunStatus.Cancelled;
                            }
                        }
                    }
                }
                DataFunctions.ConnectionProvider.Complete(status);
                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                // The wording comes from the final status, so a run cancelled in a confirmation
                // window is logged as a rollback.
                Logger.LogException(LogSeverity.Error, ex, $"Failed to {(status == OverallRunStatus.Success ? "commit" : "rollback")} database connection(s) cleanly");
                return ErrorCode.UnknownException;
            }
        }

        public static void SaveHttpSessionConfig(string name)
        {
            ConfigHelper.SaveHttpSession(AddinDirectory, name);
            InitializeDbConnectionProvider();
        }

        /// <summary>
        /// Entries are dropped when no log exists, which is the case when StartCalculation got a
        /// zero handler address.
        /// </summary>
        public static void AddLogEntry(IntPtr sheetId, int row, int col, string message, int statusCode, StatusCategory category, int numOccurences)
        {
            if (calculationLog != null)
            {
                calculationLog.AddLogEntry(sheetId, row, col, message, statusCode, category, numOccurences);
            }
        }

        /// <summary>
        /// Undoes StartCalculation. For a full run it does a full rebuild in automatic mode.
        /// Database-backed pivot caches are refreshed and charts updated, except after a
        /// single-cell run that started in a non-automatic mode. finally restores the calculation
        /// mode and cleans up.
        /// </summary>
        public static ErrorCode CompleteCalculation()
        {
            if (calculationLog != null)
                calculationLog.LoadFileIOLog();
            var application = (Excel.Application)ExcelDnaUtil.Application;

            application.DisplayAlerts = displayAlerts;
            SelectionAndScrollPosition oSourceSelectedPosition = null;
            try
            {
                if (!isSingleCell)
                {
                    // For example, if oldCalculation was manual, the run switches to automatic
                    // here, and finally sets it back to manual after the rebuild.
                    application.CalculateFullRebuild();
                    application.Calculation = Excel.XlCalculation.xlCalculationAutomatic;
                }

                if (!isSingleCell || oldCalculation == Excel.XlCalculation.xlCalculationAutomatic)
                {
                    foreach (Excel.PivotCache cache in application.ActiveWorkbook.PivotCaches())
                    {
                        if (cache.SourceType == Excel.XlPivotTableSourceType.xlDatabase)
                        {
                            //get Refreshing error if trying to change anything on a table... i.e. the targeted pivot table is in the same Excel
                            //document as the "normal" Excel sheet where the table is -> Refreshing via userinterface works.
                            try { cache.Refresh(); } catch { }
                        }
                    }
                    // The selection and scroll position returned by UpdateCharts is kept until
                    // finally, then disposed there.
                    oSourceSelectedPosition = UpdateCharts(application);
                }

                return ErrorCode.Success;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, null);
                return ErrorCode.UnknownException;
            }
            finally
            {
                // Cleanup runs even when the rebuild or a refresh throws, so IsCalculating is
                // always cleared and the calculation mode set back to oldCalculation.
                FunctionContextBase.ClearFormulaInfoNameCache();
                //Restore the calculation mode
                if (oldCalculation != application.Calculation)
                {
                    application.Calculation = oldCalculation;
                }

                ExcelEventHandlers.IsCalculating = false;

                if (!isSingleCell)
                {
                    // The native completion callback is sent only for full runs.
                    CalculationHandler._onCalculationComplete();
                }

                if (oSourceSelectedPosition != null)
                {
                    oSourceSelectedPosition.Dispose();
                }
                // Temp files recorded for open books during the run are deleted one by one; a
                // failed delete is ignored. The dictionary is then emptied for the next run.
                foreach (var tempFile in openBooksToTempFile.Values)
                {
                    try { IO.File.Delete(tempFile); } catch { }
                }
                openBooksToTempFile.Clear();
            }
        }
    }
}
