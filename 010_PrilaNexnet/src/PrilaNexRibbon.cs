/*
 * Ribbon handler for the Excel-DNA add-in. Its instance callbacks answer ribbon clicks, and its
 * static helpers are called from those callbacks and from other code to open dialogs, move the
 * selection, export and import workbook names, and turn add-in formulas into plain values. Most
 * click handlers first check the shared static licenseContext and open the license window if it is
 * not valid. If it is valid, they defer their work with ExcelAsyncUtil.QueueAsMacro. The
 * function-definition windows follow a fixed order: remember the active cell, run the PrilaNex.Run
 * macro, stop if the last calculation flagged an error, reselect the cell, then build a
 * DefFuncContext and show a modal window. Shared state lives in static fields: the ribbon UI
 * captured at load, the cached .NET version string, the license context, and a flag that allows
 * only one queued license window at a time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using ExcelDna.Integration;
using PrilaNex.AppModel;
using PrilaNex.Tests;
using Microsoft.Win32;
using Excel = Microsoft.Office.Interop.Excel;
using Office = Microsoft.Office.Core;

namespace PrilaNex.net {
    /// <summary>
    /// Marked COM-visible so that Office can reach the public ribbon callback methods through COM.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(true)]
    public class PrilaNexRibbon : ExcelDna.Integration.CustomUI.ExcelRibbon {
        /// <summary>
        /// Shared by every handler that gates on IsLicenseValid. ShowLicenseWindow replaces it with
        /// the window's context after the license window closes.
        /// </summary>
        private static LicenseContext licenseContext = new LicenseContext();
        /// <summary>
        /// Stays null until Office calls OnLoad, which is why InvalidateLogin uses a
        /// null-conditional call on it.
        /// </summary>
        private static Office.IRibbonUI ribbon;
        public PrilaNexRibbon() {}
        /// <summary>
        /// Cache for the registry lookup. Null means the lookup has not run yet; an empty string
        /// means it ran and found no known release.
        /// </summary>
        public static string DotNetVersion;
        /// <summary>
        /// Keeps the ribbon UI so that InvalidateLogin can later ask Office to query the login
        /// control's label and image again.
        /// </summary>
        public void OnLoad(Office.IRibbonUI r)
        {
            ribbon = r;
        }
        /// <summary>
        /// Runs the .NET version check, which can show an error box, each time Office asks for
        /// visibility. It returns true whatever the check finds, so the controls stay visible
        /// either way.
        /// </summary>
        public bool getVisible(Office.IRibbonControl ctrl) {
            CheckDotNetVersion();
            return true;
        }
        /// <summary>
        /// Adds a form button over the active cell and wires it to the PrilaNex.RunCell macro. No
        /// button is added if a button control already sits exactly at the cell's top-left corner.
        /// </summary>
        public static void CreateRunCellButton()
        {
            var cell = ((Excel.Application)ExcelDnaUtil.Application).ActiveCell;
            if (cell == null)
                return;
            var sheet = cell.Parent as Excel.Worksheet;
            var foundButton = false;
            // Each shape is checked inside its own try/catch, so a shape whose FormControlType
            // cannot be read is skipped instead of ending the scan.
            foreach (Excel.Shape shape in sheet.Shapes) {
                try {
                    if (shape.FormControlType != Excel.XlFormControl.xlButtonControl)
                        continue;
                    // Only the exact top-left position is compared. A button at the same corner
                    // counts as found whatever its size.
                    if (shape.Top == cell.Top && shape.Left == cell.Left) {
                        foundButton = true;
                    }
                }
                catch {
                }
            }
            if (!foundButton) {
                // Position is rounded up and size truncated to whole points. For example, Left
                // 48.75 becomes 49 and Width 64.5 becomes 64.
                var shape = sheet.Shapes.AddFormControl(Excel.XlFormControl.xlButtonControl, (int) Math.Ceiling(cell.Left), (int) Math.Ceiling(cell.Top), (int) cell.Width, (int) cell.Height);
                shape.OnAction = "PrilaNex.RunCell";
            }
        }
        /// <summary>
        /// Returns the chosen folder without a trailing backslash, or null when the dialog is
        /// cancelled. With clearContents set, it first offers to delete the folder's .txt files,
        /// with No as the default answer.
        /// </summary>
        public static string ShowFolderDlg(string title, bool clearContents)
        {
            var fbd = new FolderSelectDialog();
            fbd.Title = string.IsNullOrEmpty(title) ? "Select Folder..." : title;
            if (fbd.ShowDialog()) {
                var folder = fbd.FileName;
                if (clearContents) {
                    // Only .txt files directly in the folder are counted and offered for deletion;
                    // subfolders are left alone.
                    var files = Directory.EnumerateFiles(folder, "*.txt", SearchOption.TopDirectoryOnly).ToList();
                    if (files.Count > 0) {
                        if (MessageBox.Show(FormattableString.Invariant($"Do you want to delete {files.Count} .txt files from the folder {folder}?"), "Confirm delete...", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) == MessageBoxResult.Yes) {
                            foreach (var file in files) {
                                // A file that cannot be deleted is skipped silently, and the
                                // remaining files are still attempted.
                                try {
                                    File.Delete(file);
                                }
                                catch {
                                }
                            }
                        }
                    }
                }
                // Drops one trailing separator. For example, "D:\Dump\" becomes "D:\Dump".
                if (folder.EndsWith("\\"))
                    folder = folder.Substring(0, folder.Length - 1);
                return folder;
            }
            return null;
        }
        /// <summary>
        /// Writes one line per workbook name: the name followed directly by its RefersTo text, with
        /// no separator. Because RefersTo text begins with "=", ReadDefinedNames can split each
        /// line at the first "=". For example, Sheet1!Rate referring to =Sheet1!$B$2 is written as
        /// "Sheet1!Rate=Sheet1!$B$2".
        /// </summary>
        public static void WriteDefinedNames(string fileName)
        {
            var book = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
            // The append flag is false, so an existing file is overwritten, encoded as UTF-8.
            using (var writer = new StreamWriter(fileName, false, Encoding.UTF8)) {
                foreach (Excel.Name name in book.Names) {
                    var varName = name.Name;
                    // The sheet qualifier is stripped only for the skip test below; the line that
                    // is written keeps the full qualified name.
                    varName = varName.Substring(varName.LastIndexOf('!') + 1);
                    // Names with the _xlfn. or _xlnm. prefixes (case-insensitive) and the
                    // _FilterDatabase name are left out of the file.
                    if (varName.StartsWith("_xlfn.", StringComparison.InvariantCultureIgnoreCase) || varName.StartsWith("_xlnm.", StringComparison.InvariantCultureIgnoreCase) ||
                        varName.EqualsI("_FilterDatabase"))
                        continue;
                    writer.Write(name.Name);
                    writer.WriteLine(name.RefersTo as string);
                }
            }
        }
        /// <summary>
        /// Reads the format written by WriteDefinedNames and adds each name to the active workbook.
        /// A name that Excel rejects is skipped. A line without "=" makes IndexOf return -1, and
        /// the Substring call then throws; the inner catch turns that into NamedVariableException
        /// and skips the remaining lines. File-read failures end the same way.
        /// </summary>
        public static ErrorCode ReadDefinedNames(string fileName)
        {
            try {
                var book = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook;
                try {
                    foreach (var nameRecord in File.ReadLines(fileName, Encoding.UTF8)) {
                        var equalIndex = nameRecord.IndexOf("=");
                        var name = nameRecord.Substring(0, equalIndex);
                        // The refers-to text keeps its leading "=", so Names.Add receives it in
                        // formula form.
                        var refersTo = nameRecord.Substring(equalIndex);

                        try {
                            book.Names.Add(name, refersTo, Type.Missing, Type.Missing, Type.Missing,
                                Type.Missing,
                                Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                        }
                        catch {
                        }
                    }
                    return ErrorCode.Success;
                }
                catch {
                    return ErrorCode.NamedVariableException;
                }
            }
            catch (Exception ex) {
                // This outer handler only sees failures outside the inner try, such as getting the
                // active workbook; they are logged and reported as UnknownException.
                Logger.LogException(LogSeverity.Error, ex);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Returns the chosen path as a UTF-16 string in COM task memory, with its length in
        /// characters in count. The caller owns that memory and must release it with CoTaskMemFree.
        /// If the dialog is cancelled, it returns IntPtr.Zero and a count of 0.
        /// </summary>
        public static IntPtr GetOpenFileName(out int count)
        {
            var openFileDlg = new System.Windows.Forms.OpenFileDialog();
            if (openFileDlg.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                var path = openFileDlg.FileName;
                count = path.Length;
                return Marshal.StringToCoTaskMemUni(path);
            }
            count = 0;
            return IntPtr.Zero;
        }

        /// <summary>
        /// These three entry points call the window methods with their default NaN positions.
        /// </summary>
        public static void ViewDefineFunction()
        {
            ShowViewFunctionWindow();
        }
        public static void ExportDefineFunction()
        {
            ShowFunctionExportWindow();
        }
        public static void EditDefineFunction()
        {
            ShowEditFunctionDefinitionWindow();
        }

        /// <summary>
        /// Opens the read-only function view for the function at the active cell. The workbook is
        /// run first. If the last calculation set the error flag (the flag returns 1), the method
        /// returns without any window.
        /// </summary>
        public static void ShowViewFunctionWindow(double left = double.NaN, double top = double.NaN)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var refCell = app.ActiveCell;
            app.Run("PrilaNex.Run");
            if (DefFuncManager._getErrorInLastCalcFlag() == 1)
                return;
            (refCell.Parent as Excel.Worksheet).Select(true);
            // Puts the selection back on the cell captured before the run, so the DefFuncContext
            // built next starts from that cell.
            refCell.Select();
            var context = new DefFuncContext(false, DefFuncWindowType.ViewCells);
            // Viewing needs an existing function, so a new, empty definition is rejected with a
            // message.
            if (context.IsNewFunction) {
                ShowErrorMessage("No Function found to View");
                return;
            }
            context.Refresh(false);
            try {
                var window = new DefFuncGraphWindow(context) { WindowStartupLocation = WindowStartupLocation.Manual, Left = left, Top = top };
                window.ShowDialog();
                (context.ReferenceCell.Parent as Excel.Worksheet).Select();
                context.ReferenceCell.Select();
                if (!context.Accepted && context.IsNewFunction)
                    context.ReferenceCell.Clear();
            }
            catch (NativeException ex) {
                // A NativeException is logged as Fatal, and then the process is ended at once with
                // Environment.FailFast. Any other exception is only logged. The other window
                // helpers below handle exceptions the same way.
                Logger.LogException(LogSeverity.Fatal, ex);
                Environment.FailFast(ex.Message);
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex);
            }
        }
        /// <summary>
        /// Same run-and-reselect sequence as the view window, but a cell with no function is
        /// allowed here. If the editor is not accepted while the function is new, the reference
        /// cell is cleared. After an accepted edit, the reference cell is selected again.
        /// </summary>
        public static void ShowEditFunctionDefinitionWindow(double left = double.NaN, double top = double.NaN)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var refCell = app.ActiveCell;
            app.Run("PrilaNex.Run");
            if (DefFuncManager._getErrorInLastCalcFlag() == 1)
                return;
            (refCell.Parent as Excel.Worksheet).Select(true);
            refCell.Select();
            var context = new DefFuncContext(false, DefFuncWindowType.EditDefinition);
            try {
                var window = new DefFuncEditorWindow(context) { WindowStartupLocation = WindowStartupLocation.Manual, Left = left, Top = top };
                window.ShowDialog();
                if (context.Accepted) {
                    ((Excel._Worksheet)context.ReferenceCell.Worksheet).Select();
                    context.ReferenceCell.Select();
                }
                else if (context.IsNewFunction)
                    context.ReferenceCell.Clear();
            }
            catch (NativeException ex) {
                Logger.LogException(LogSeverity.Fatal, ex);
                Environment.FailFast(ex.Message);
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex);
            }
        }
        /// <summary>
        /// Prepares an export context and rejects cells without a function. It then hands off to
        /// the overload that only shows the window, which callers can also use directly with a
        /// context they already built.
        /// </summary>
        internal static void ShowFunctionExportWindow(double left = double.NaN, double top = double.NaN)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var refCell = app.ActiveCell;
            app.Run("PrilaNex.Run");
            if (DefFuncManager._getErrorInLastCalcFlag() == 1)
                return;
            (refCell.Parent as Excel.Worksheet).Select(true);
            refCell.Select();
            var context = new DefFuncContext(false, DefFuncWindowType.Export);
            if (context.IsNewFunction) {
                ShowErrorMessage("No Function found to Export");
                return;
            }
            context.Refresh(false);
            ShowFunctionExportWindow(context, left, top);
        }
        internal static void ShowFunctionExportWindow(DefFuncContext context, double left, double top)
        {
            try {
                var window = new DefFuncExportWindow(context) { WindowStartupLocation = WindowStartupLocation.Manual, Left = left, Top = top };
                window.ShowDialog();
            }
            catch (NativeException ex) {
                Logger.LogException(LogSeverity.Fatal, ex);
                Environment.FailFast(ex.Message);
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex);
            }
        }
        /// <summary>
        /// Asks the native manager for the first local function of the workbook, looked up by its
        /// full name. On a non-zero pointer, it selects that function's sheet and cell and returns
        /// the function name; otherwise it returns null.
        /// </summary>
        public static string LibraryFuncName(Excel.Workbook book)
        {
            // local func name
            IntPtr ptr;
            DefFuncManager._getLocalFunctionCount(book.FullName, out ptr);
            if (ptr != IntPtr.Zero) {
                int row;
                int col;
                var defInfo = new DefFuncInfo(ptr);
                var cell = defInfo._cell(out row, out col);
                var sheet = book.Worksheets[cell] as Excel.Worksheet;
                sheet.Select();
                // The row and column from _cell are zero-based, so 1 is added to each for Excel's
                // one-based Cells. For example, row 0, column 2 selects C1.
                var anyCell = sheet.Cells[row + 1, col + 1] as Excel.Range;
                anyCell.Select();
                return defInfo._name();
            }
            return null;
        }

        public static void ManageLibraries()
        {
            // The library explorer runs on its own thread, keyed by its Identifier.
            PrilaNexWindow.ShowInOwnThread(() => new LibraryExplorerWindow(), LibraryExplorerWindow.Identifier);
        }

        /// <summary>
        /// Returns true only when the user presses OK, which is also the default button.
        /// </summary>
        public static bool ShowPrompt(string message, bool showWarningIcon = false)
        {
            var image = showWarningIcon ? MessageBoxImage.Warning : MessageBoxImage.Question;
            return MessageBox.Show(message, "PrilaNex...", MessageBoxButton.OKCancel, image, MessageBoxResult.OK) == MessageBoxResult.OK;
        }
        public static void ShowMessage(string message, bool showWarningIcon = false)
        {
            var image = showWarningIcon ? MessageBoxImage.Warning : MessageBoxImage.Information;
            MessageBox.Show(message, "PrilaNex...", MessageBoxButton.OK, image);
        }

        /// <summary>
        /// A message starting with "Register&gt;" opens the license window instead of a message
        /// box, and the text after the prefix is not shown. Otherwise, msg 0 shows an error box and
        /// any other value shows an information box through ShowMessage.
        /// </summary>
        public static void ShowErrorMessage(string message, int msg = 0)
        {
            if (message.StartsWith("Register>")) {
                message = message.Substring("Register>".Length);
                ShowLicenseWindow();
            }
            else if (msg == 0)
                MessageBox.Show(message, "PrilaNex error...", MessageBoxButton.OK, MessageBoxImage.Error);
            else
                ShowMessage(message);
        }
        
        /// <summary>
        /// Opens the formula explorer for the active cell and writes the edited formula back if one
        /// is returned. Cells that hold a plain value are refused; empty cells are allowed. Nothing
        /// opens when WindowContext.Handler is null after the context is built.
        /// </summary>
        public static void ExploreFormula(IntPtr formulaNodePtr, int log)
        {
            try {
                var range = ((Excel.Application)ExcelDnaUtil.Application).ActiveCell;
                if (range == null)
                    return;
                if (!CalculationHelper.Has_Formula(range) && (range.Value2 != null)) {
                    ShowErrorMessage("Formula Explorer cannot be opened in cells containing values!");
                    return;
                }
                var context = new FormulaExplorerContext(formulaNodePtr);
                if (WindowContext.Handler == null)
                    return;
                var window = new FormulaExplorerWindow(context);
                window.ShowDialog();
                // The window's context, which may differ from the one passed in, is read back
                // before the formula cell is reselected.
                context = window.Context as FormulaExplorerContext;
                (context.FormulaCell.Parent as Excel.Worksheet).Select();
                context.FormulaCell.Select();
                if (context.FinalFormula != null) {
                    var lcid = context.App.LanguageSettings.LanguageID[Office.MsoAppLanguageID.msoLanguageIDUI];
                    var formulaCell = context.App.ActiveCell;
                    // The formula is typed in as keystrokes only when log is 0 and the UI language
                    // ID is 1033 (English, United States). In every other case, it is assigned
                    // directly through the object model.
                    if (log == 0 && lcid == 1033) {
                        string formula;
                        // The cell's current text is read as its array formula, its formula, or
                        // its value formatted as text, in that order. Keys are sent only when that
                        // text differs from "=" plus the first head formula.
                        if (CalculationHelper.Has_Array(formulaCell))
                            formula = formulaCell.CurrentArray.FormulaArray;
                        else if (CalculationHelper.Has_Formula(formulaCell))
                            formula = formulaCell.Formula;
                        else
                            formula = CellValueFormatter.CellValueToStr(formulaCell.Value2);

                        if (formula != ("=" + context.Head[0].Formula)) {
                            // AutoCorrect text replacement is turned off while the characters are
                            // sent one at a time. This stops Excel from rewriting the typed text.
                            var autoCorrectOn = context.App.AutoCorrect.ReplaceText;
                            if (autoCorrectOn)
                                context.App.AutoCorrect.ReplaceText = false;
                            context.App.SendKeys("=", true);
                            foreach (var c in context.FinalFormula)
                                context.App.SendKeys(c, true);
                            // Ctrl+Shift+Enter commits the formula as an array formula; Ctrl+Enter
                            // commits it as an ordinary one, matching the cell's original kind.
                            if (CalculationHelper.Has_Array(context.FormulaCell))
                                context.App.SendKeys("^+{ENTER}", true);       // array
                            else
                                context.App.SendKeys("^{ENTER}", true);        // enter
                            // Replacement is turned back on through the current dispatcher at
                            // Input priority, instead of inline right after the keys are sent.
                            if (autoCorrectOn)
                                Dispatcher.CurrentDispatcher.BeginInvoke((Action) delegate { context.App.AutoCorrect.ReplaceText = true; }, DispatcherPriority.Input);
                        }
                    }
                    else {
                        if (CalculationHelper.Has_Array(formulaCell))
                            ArrayHelpers.SetArrayFormula(formulaCell, "=" + context.Head[0].Formula);
                        else
                            formulaCell.Formula = "=" + context.Head[0].Formula;
                    }
                }
            }
            catch (NativeException ex) {
                Logger.LogException(LogSeverity.Fatal, ex);
                Environment.FailFast(ex.Message);
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex);
            }
        }
        /// <summary>
        /// Returns true only when Excel has an active workbook. The explorer-style windows below
        /// check it before opening.
        /// </summary>
        private static bool CanOpenWindow()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            if (app.ActiveWorkbook == null) {
                return false;
            }
            return true;
        }
        public static void ShowConstantFormulas()
        {
            if (!CanOpenWindow())
                return;
            var window = new ConstantExplorerWindow();
            window.ShowDialog();
        }
        /// <summary>
        /// A hasWorkbook value of 0 shows a message asking the user to run the workbook first, and
        /// no window opens.
        /// </summary>
        public static void ShowPrecedentsAndDependents(int hasWorkbook)
        {
            if (hasWorkbook == 0) {
                ShowErrorMessage("The workbook must be run before cell relationships can be traced. Click on the Run button and then try again.");
                return;
            }
            if (!CanOpenWindow())
                return;
            var window = new DataFlowWindow();
            window.ShowDialog();
        }
        public static void ShowFormulasWithUnsupportedFuncs()
        {
            if (!CanOpenWindow())
                return;
            var window = new ShowUnsupportedFuncsWindow();
            window.ShowDialog();
        }
        public static void ShowNamedVariables()
        {
            if (!CanOpenWindow())
                return;
            var window = new NamedVariablesWindow();
            window.ShowDialog();
        }

        /// <summary>
        /// Returns the cell that best stands for the first formula in the range, or null. The
        /// search starts after the range's last cell, so Find wraps around and looks at the first
        /// cell first. It then visits matches by rows until FindNext comes back to the first
        /// address it found.
        /// </summary>
        private static Excel.Range FindFirstFormulaCell(Excel.Range range)
        {
            var lastCell = range[range.Rows.Count, range.Columns.Count];
            var foundCell = range.Find("=", lastCell, Excel.XlFindLookIn.xlFormulas, Excel.XlLookAt.xlPart, Excel.XlSearchOrder.xlByRows, Excel.XlSearchDirection.xlNext, MatchCase: false, SearchFormat: false) as Excel.Range;
            if (foundCell == null)
                return null;
            var firstAddress = foundCell.get_Address();
            do {
                // Matches on "=" can be text constants, so only cells that Has_Formula confirms
                // are treated as formulas.
                if (foundCell != null && CalculationHelper.Has_Formula(foundCell)) {
                    var formula = foundCell.Formula as string;
                    const string continueArrayFunc = "=ContinueArray.SK(";
                    // For a ContinueArray.SK call, its first CSV argument is used as an address on
                    // the same sheet. For example, "=ContinueArray.SK(B2,C3)" gives "B2,C3", and
                    // B2 is returned. If there is no argument, the result is null.
                    if (formula.StartsWith(continueArrayFunc) && formula.EndsWith(")")) {
                        var firstReference = StringUtils.SplitCSV(formula.Substring(continueArrayFunc.Length, formula.Length - continueArrayFunc.Length - 1), ',').ElementAtOrDefault(0);
                        if (firstReference == null)
                            return null;
                        foundCell = foundCell.Worksheet.Range[firstReference];
                    }
                    else {
                        try {
                            // Collapses a cell inside an array formula to the array's top-left
                            // cell. For a cell outside any array, the CurrentArray access fails
                            // and the catch keeps the cell as it is.
                            foundCell = foundCell.CurrentArray.Resize[1, 1];
                        }
                        catch {
                        }
                    }
                    return foundCell;
                }
                foundCell = range.FindNext(foundCell);
            } while (foundCell.get_Address() != firstAddress);
            return null;
        }
        /// <summary>
        /// The control Tag encodes the action. A leading "#" means show Excel's function wizard,
        /// and the first "|" splits off a parameter. For example, "Lookup|a|b" gives name "Lookup"
        /// and param "a|b", while "#Foo" gives name "Foo" with the wizard. An Id of "formula"
        /// selects the first formula cell before the function context opens.
        /// </summary>
        public void OnFunctionButtonClicked(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            var moveToFormula = ctrl.Id == "formula";
            var functionName = ctrl.Tag ?? string.Empty;
            var showUI = functionName.StartsWith("#");
            if (showUI)
                functionName = functionName.Substring(1);
            var param = string.Empty;
            const string delimiter = "|";
            if (!string.IsNullOrEmpty(functionName) && functionName.Contains(delimiter)) {
                var index = functionName.IndexOf(delimiter);
                var nameBeforeDelimiter = functionName.Substring(0, index);
                param = functionName.Substring(index + 1, functionName.Length - index - 1);
                functionName = nameBeforeDelimiter;
            }
            if (showUI) {
                var app = (Excel.Application) ExcelDnaUtil.Application;
                // The wizard path only acts on an empty active cell. It writes "=Name()", shows
                // the wizard, and clears the cell if the formula is still that placeholder. A
                // non-empty cell just returns. IsCalculating stays true for the whole sequence.
                if (app.ActiveCell.Value2 == null) {
                    var formula = "=" + functionName + "()";
                    ExcelEventHandlers.IsCalculating = true;
                    app.ActiveCell.Formula = formula;
                    app.Dialogs[Excel.XlBuiltInDialog.xlDialogFunctionWizard].Show();
                    if (app.ActiveCell.Formula == formula)
                        app.ActiveCell.ClearContents();
                    ExcelEventHandlers.IsCalculating = false;
                }
                return;
            }
            // Runs as a queued macro. When moveToFormula is set, FindFormulaInRange selects the
            // formula cell first, so the selection is in place before FunctionContextBase.Open
            // runs.
            ExcelAsyncUtil.QueueAsMacro(delegate {
                if (moveToFormula)
                    FindFormulaInRange();
                FunctionContextBase.Open(functionName, param, false);
            });
        }
        /// <summary>
        /// Finds the formula that produced the active cell's value and opens a matching explorer.
        /// Fill, stack, filter, VLookup and pivot outputs get their own windows; any other formula
        /// falls back to the general formula explorer on the formula cell.
        /// </summary>
        public void OnTraceValueClicked(Office.IRibbonControl ctrl)
        {
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var range = ((Excel.Application)ExcelDnaUtil.Application).ActiveCell;
                if (range == null)
                    return;
                // The active cell is selected first, so the formula search below runs on that
                // single-cell selection, and the selection is not moved.
                range.Select();
                var formulaRange = FindFormulaInRange(false);
                if (formulaRange == null)
                    return;
                // A formula found below or to the right of the active cell cannot be its source,
                // so nothing opens.
                if (formulaRange.Row > range.Row || formulaRange.Column > range.Column)
                    return;
                string formulaStr;
                if (CalculationHelper.IsOutputFormula(formulaRange, out formulaStr)) {
                    if (formulaStr == "FillDown.SK") {
                        range = range[1, 1] as Excel.Range;
                        // The offset points at the row just above the formula cell. For example,
                        // an active row of 10 and a formula row of 4 give an offset of -7, which
                        // lands on row 3 in the same column.
                        var context = FormulaExplorerContext.CreateForFill(range.get_Offset(-(range.Row - formulaRange.Row + 1), 0));
                        if (WindowContext.Handler == null)
                            return;
                        new FormulaExplorerWindow(context).ShowDialog();
                        return;
                    }
                    if (formulaStr == "StackRows.SK") {
                        var context = FormulaExplorerContext.CreateForStack(formulaRange);
                        if (WindowContext.Handler == null)
                            return;
                        new FormulaExplorerWindow(context).ShowDialog();
                        return;
                    }
                    if (formulaStr == "SelectRows.SK") {
                        var context = FormulaExplorerContext.CreateForFilter(formulaRange);
                        if (WindowContext.Handler == null)
                            return;
                        new FormulaExplorerWindow(context).ShowDialog();
                        return;
                    }
                    if (formulaStr == "VLookup.SK") {
                        var context = new VLookupCustomContext(formulaRange, false);
                        if (WindowContext.Handler == null)
                            return;
                        new VLookupCustomWindow(context).ShowDialog();
                        return;
                    }
                    if (formulaStr == "PivotTable.SK") {
                        var context = new VLookupCustomContext(formulaRange, true);
                        if (WindowContext.Handler == null)
                            return;
                        new VLookupCustomWindow(context).ShowDialog();
                        return;
                    }
                }
                formulaRange.Select();
                ExploreFormula(IntPtr.Zero, 0);
            });
        }
        public void OnGetAllFormulasClicked(Office.IRibbonControl ctrl)
        {
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var app = (Excel.Application) ExcelDnaUtil.Application;
                var formulaWindow = new FormulaTableWindow();
                formulaWindow.ShowDialog();
            });
        }
        /// <summary>
        /// Searches the current selection with FindFirstFormulaCell and, when move is true, selects
        /// the result. A null or non-range selection, or any COM failure, returns null.
        /// </summary>
        public static Excel.Range FindFormulaInRange(bool move = true)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            try {
                var range = app.Selection as Excel.Range;
                if (range != null) {
                    var foundCell = FindFirstFormulaCell(range);
                    if (foundCell != null) {
                        if (move)
                            foundCell.Select();
                        return foundCell;
                    }
                }
            }
            catch {
            }
            return null;
        }

        /// <summary>
        /// Replaces add-in formulas with values on every sheet of the active workbook, logging any
        /// exception. Array formulas are handled in three passes: all values are captured, then the
        /// arrays are cleared, then the values are written back. Capturing everything first means
        /// no array is lost before its values are read. Cells whose formula IsOperation marks are
        /// written as empty strings instead of their values.
        /// </summary>
        public static void PrilaNexFreeWorkbook()
        {
            try {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                foreach (Excel.Worksheet sheet in app.ActiveWorkbook.Worksheets) {
                    // Each sheet is processed inside a CalculationHelper.SheetSelectionHelper
                    // scope that is disposed before the next sheet starts.
                    using (new CalculationHelper.SheetSelectionHelper(sheet)) {
                        var usedRange = sheet.UsedRange;
                        // A sheet with no formulas is skipped. Here the SpecialCells helper
                        // reports that case as null.
                        if (CalculationHelper.SpecialCells(usedRange, Excel.XlCellType.xlCellTypeFormulas) == null)
                            continue;
                        var cellValues = new Dictionary<Excel.Range, object>();
                        var dictionary = new Dictionary<Excel.Range, bool>();
                        foreach (Excel.Range r in usedRange.SpecialCells(Excel.XlCellType.xlCellTypeFormulas)) {
                            if (!CalculationHelper.Has_Array(r))
                                continue;
                            var formula = r.FormulaArray as string;
                            if (string.IsNullOrEmpty(formula))
                                continue;
                            var operation = IsOperation(formula);
                            foreach (Excel.Range cell in r.CurrentArray.Cells) {
                                cellValues.Add(cell, cell.get_Value(Type.Missing));
                                dictionary.Add(cell, operation);
                            }
                        }
                        foreach (Excel.Range r in usedRange.SpecialCells(Excel.XlCellType.xlCellTypeFormulas)) {
                            if (!CalculationHelper.Has_Array(r))
                                continue;
                            if (string.IsNullOrEmpty(r.FormulaArray as string))
                                continue;
                            r.CurrentArray.Clear();
                        }
                        foreach (var cell in cellValues.Keys) {
                            if (!dictionary[cell])
                                cell.set_Value(Type.Missing, cellValues[cell]);
                            else
                                cell.set_Value(Type.Missing, "");
                        }
                        // Formulas are queried again after the arrays are gone, so only ordinary
                        // formulas remain. If none are left, the sheet is done.
                        var remainingFormulas = CalculationHelper.SpecialCells(usedRange, Excel.XlCellType.xlCellTypeFormulas);
                        if (remainingFormulas == null)
                            continue;
                        foreach (Excel.Range r in remainingFormulas) {
                            if (CalculationHelper.Has_Array(r))
                                continue;
                            var formula = r.Formula as string;
                            if (string.IsNullOrEmpty(formula))
                                continue;
                            // With string literals removed, operation calls are found only in
                            // code, not in quoted text. A formula with no literals gets its own
                            // value written back. A formula with literals, such as
                            // =IF(A1="x",1,2), is converted with Copy and PasteSpecial values
                            // instead.
                            var cleanedFormula = CleanFormula(formula);
                            if (IsOperation(cleanedFormula)) 
                                r.set_Value(Type.Missing, "");
                            else if (string.Compare(formula, cleanedFormula) == 0) 
                                r.set_Value(Type.Missing, r.get_Value(Type.Missing));
                            else {
                                r.Copy();
                                r.PasteSpecial(Excel.XlPasteType.xlPasteValues, Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex);
            }
        }
        private static string CleanFormula(string formula)
        {
            // The lazy match removes each quoted literal separately. For example, "a"&"b" becomes
            // &, instead of one match spanning from the first quote to the last.
            var rgx = new Regex("\".*?\"");
            return rgx.Replace(formula, "");
        }
        /// <summary>
        /// This is a plain substring test. Every listed call except DownloadFiles.SK must be
        /// directly preceded by "=", so "=1+FillDown.SK(" does not match, while DownloadFiles.SK
        /// matches anywhere in the formula.
        /// </summary>
        private static bool IsOperation(string formula)
        {
            if (string.IsNullOrEmpty(formula))
                return false;
            return formula.Contains("=PasteValues(") || formula.Contains("=FillDown.SK(") || formula.Contains("=FillRight.SK(") ||
                    formula.Contains("=FillAcross.SK(") || formula.Contains("=DefineFunction.SK(") || formula.Contains("DownloadFiles.SK(");
        }
        public void OnPrilaNexFreeClicked(Office.IRibbonControl ctrl)
        {
            PrilaNexFreeWorkbook();
        }

        public static void Publish()
        {
            if (!CanOpenWindow())
                return;
            var window = new PublishWindow();
            window.ShowDialog();
        }
        /// <summary>
        /// Runs the workbook before the data-flow window is created, and passes the stream to the
        /// window's constructor.
        /// </summary>
        private static void SaveDataFlowImage(Stream outputStream)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            app.Run("PrilaNex.Run");
            var window = new DataFlowWindow(outputStream);
            window.ShowDialog();
        }

        private static void SaveDataFlowImageToFile(string dataFlowPngFile)
        {
            // FileMode.CreateNew throws if the file already exists. The stream is closed only
            // after the window is closed.
            using (var outputStream = new FileStream(dataFlowPngFile, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                SaveDataFlowImage(outputStream);
            }
        }

        /// <summary>
        /// Opens the activity definition window for the current activity. If the active workbook
        /// belongs to no activity, an error message names that workbook instead.
        /// </summary>
        public void OnDefineInputs(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var app = (Excel.Application) ExcelDnaUtil.Application;
                var activityInfo = WindowContext.GetCurrentActivityInfo();
                if (activityInfo != null) {
                    var window = new DefineActivityWindow(activityInfo);
                    window.ShowDialog();
                }
                else
                    ShowErrorMessage(app.ActiveWorkbook.Name + " is not part of an activity. You can create an activity from the Manage Activities screen");
            });
        }
        public void OnOpenFolder(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var app = (Excel.Application) ExcelDnaUtil.Application;
                var book = app.ActiveWorkbook;
                // A workbook that has never been saved has an empty Path, so nothing opens.
                // Otherwise the folder is passed to Process.Start.
                if (book == null || string.IsNullOrEmpty(book.Path))
                    return;
                Process.Start(book.Path);
            });
        }
        /// <summary>
        /// Counts open workbooks before and after the new-activity dialog. The activities window
        /// opens only if the count changed.
        /// </summary>
        public void OnNewActivity(Office.IRibbonControl ctrl)
        {
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var count = app.Workbooks.Count;
                new NewActivityWindow().ShowDialog();
                if (app.Workbooks.Count != count)
                    ActivitiesWindow.ShowInOwnThread(Guid.Empty, false);
            });
        }
        public void OnViewActivities(Office.IRibbonControl ctrl)
        {
            ActivitiesWindow.ShowInOwnThread(Guid.Empty, true);
        }

        /// <summary>
        /// Office calls this to get the login button's label, and calls it again after
        /// InvalidateLogin marks the control invalid. GetLoginImage below is queried the same way.
        /// </summary>
        public string GetLoginLabel(Office.IRibbonControl ctrl)
        {
            if (!WebApiClient.IsLoggedIn)
                return "Login";
            return "Logout";
        }

        public string GetLoginImage(Office.IRibbonControl ctrl)
        {
            if (!WebApiClient.IsLoggedIn)
                return "DistributionListAddNewMember";
            return "DistributionListRemoveMember";
        }

        /// <summary>
        /// Can be called from any thread. Off the main thread, it queues itself as a macro and runs
        /// again on the main thread. When the client is logged out, it also calls
        /// ActivitiesContext.OnLogout.
        /// </summary>
        public static void InvalidateLogin()
        {
            if (ExcelDnaUtil.IsMainThread) {
                ribbon?.InvalidateControl("login");
                if (!WebApiClient.IsLoggedIn) 
                    ActivitiesContext.OnLogout();
            }
            else
                ExcelAsyncUtil.QueueAsMacro(InvalidateLogin);
        }

        /// <summary>
        /// When logged in, the user must confirm before logging out. Otherwise the login prompt is
        /// queued, and the activities window opens only if that login succeeds.
        /// </summary>
        public void OnLogin(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            if (WebApiClient.IsLoggedIn) {
                if (ShowPrompt($"You are logged in to {WebApiClient.BaseUrlDisplay}. Are you sure you want to log out?"))
                    WebApiClient.Logout();
            }
            else
                ExcelAsyncUtil.QueueAsMacro(() => WebApiClient.LoginPromptReqired(() => {
                    if (WebApiClient.IsLoggedIn)
                        ActivitiesWindow.ShowInOwnThread(Guid.Empty, true);
                }, true));
        }
        /// <summary>
        /// Opens the workbook at path, or reuses it, and sets close to tell the caller whether it
        /// should close the workbook afterwards. If that exact file is already open, it is saved,
        /// activated and returned with close false.
        /// </summary>
        internal static Excel.Workbook OpenWorkbook(Excel.Application app, string tempFolder, string path, out bool close)
        {
            close = true;
            var fileName = System.IO.Path.GetFileName(path);
            foreach (Excel.Workbook book in app.Workbooks) {
                if (System.IO.Path.GetFileName(book.FullName) == fileName) {
                    if (book.FullName == path) {
                        book.Save();
                        book.Activate();
                        close = false;
                        return book;
                    }
                    // Excel cannot open two workbooks with the same file name. When another open
                    // workbook has the same name but a different path, a copy is made in
                    // tempFolder under a new GUID name with an .xlsx extension, and the copy is
                    // opened instead.
                    var copyPath = System.IO.Path.Combine(tempFolder, Guid.NewGuid().ToString("N") + ".xlsx");
                    File.Copy(path, copyPath, true);
                    return app.Workbooks.Open(copyPath);
                }
            }
            return app.Workbooks.Open(path);
        }

        public void OnFileIOLog(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                CalculationHelper.ShowFileIOLog();
            });
        }

        /// <summary>
        /// Builds a MakeDynamicContext for a pivot table (true) and opens the window only if the
        /// context reports no error. The chart handler below does the same with false.
        /// </summary>
        public void OnMakePivotDynamicClicked(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var context = new MakeDynamicContext(true);
                if (context.IsError)
                    return;
                var window = new MakeDynamicWindow(context);
                window.ShowDialog();
            });
        }

        public void OnMakeChartDynamicClicked(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var context = new MakeDynamicContext(false);
                if (context.IsError)
                    return;
                var window = new MakeDynamicWindow(context);
                window.ShowDialog();
            });
        }
        public void OnAboutClicked(Office.IRibbonControl ctrl)
        {
            ExcelAsyncUtil.QueueAsMacro(delegate {
                new AboutWindow().ShowDialog();
            });
        }
        public void OnHelpClicked(Office.IRibbonControl ctrl)
        {
            try {
                // The help file is expected next to the loaded XLL. Any failure to open it is
                // ignored.
                System.Windows.Forms.Help.ShowHelp(null, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ExcelDnaUtil.XllPath), "PrilaNex.chm"));
            }
            catch {
            }
        }
        public void OnLicenseClicked(Office.IRibbonControl ctrl)
        {
            ShowLicenseWindow();
        }
        /// <summary>
        /// Computes the version string once and caches it, but shows the error box on every failing
        /// call. The check is an exact match on "4.7.2", and the registry mapping returns that text
        /// for any release at or above 461808, for example 500000.
        /// </summary>
        public static bool CheckDotNetVersion()
        {
            if (DotNetVersion == null) {
                DotNetVersion = Get45PlusFromRegistry();
            }
            if (DotNetVersion != "4.7.2") {
                ShowErrorMessage("PrilaNex requires .NET Framework version 4.7.2 to be installed. Most features will not work properly until this is installed. " + (string.IsNullOrEmpty(DotNetVersion) ? "" : "The currently installed version is " + DotNetVersion));
                return false;
            }
            else {
                return true;
            }
        }
        /// <summary>
        /// Reads the Release value under the 32-bit view of the HKLM v4 Full setup key. It tests
        /// thresholds from the highest down, so the first match wins. For example, 394802 gives
        /// "4.6.2" and 394000 gives "4.6". A missing key or value, or a release below 378389, gives
        /// "". An exception is logged and also gives "".
        /// </summary>
        private static string Get45PlusFromRegistry()
        {
            string result;
            try {
                using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\")) {
                    object value = subKey?.GetValue("Release");
                    if (value != null) {
                        int release = (int) value;
                        if (release >= 461808) {
                            return "4.7.2";
                        }
                        if (release >= 461308) {
                            return "4.7.1";
                        }
                        if (release >= 460798) {
                            return "4.7";
                        }
                        if (release >= 394802) {
                            return "4.6.2";
                        }
                        if (release >= 394254) {
                            return "4.6.1";
                        }
                        if (release >= 393295) {
                            return "4.6";
                        }
                        if (release >= 379893) {
                            return "4.5.2";
                        }
                        if (release >= 378675) {
                            return "4.5.1";
                        }
                        if (release >= 378389) {
                            return "4.5";
                        }
                    }
                    result = "";
                }
            }
            catch (Exception ex) {
                Logger.LogException(LogSeverity.Error, ex, "Failed to get .NET version from the Windows registry");
                result = "";
            }
            return result;
        }

        public static bool LicenseValid => licenseContext.IsLicenseValid;

        /// <summary>
        /// Set while a license window is queued, so repeated clicks do not queue more than one. It
        /// is cleared as soon as the queued macro starts, before the window is shown.
        /// </summary>
        private static bool licenseQueued;

        private static void ShowLicenseWindow()
        {
            if (licenseQueued)
                return;
            licenseQueued = true;
            ExcelAsyncUtil.QueueAsMacro(delegate {
                licenseQueued = false;
                var window = new LicenseWindow();
                window.ShowDialog();
                // The static context is replaced by the one held by the closed window. Later
                // license checks in every handler use it.
                licenseContext = window.Context as LicenseContext;
            });
        }

        /// <summary>
        /// A failure while constructing the settings window is logged, and the user is asked to
        /// save and restart. No window is shown in that case.
        /// </summary>
        public void OnSettingsClicked(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                SettingsWindow window;
                try {
                    window = new SettingsWindow();
                }
                catch (Exception ex) {
                    Logger.LogException(LogSeverity.Error, ex, "Exception creating settings window");
                    ShowErrorMessage("An unexpected error occurred. This session of Excel may be unstable. Save your work and restart Excel.");
                    return;
                }
                window.ShowDialog();
            });
        }

        /// <summary>
        /// Only opens when the active cell holds a formula. A failure while constructing the window
        /// is handled the same way as in the settings window.
        /// </summary>
        public void OnFormulaSettingsClicked(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var cell = ((Excel.Application)ExcelDnaUtil.Application).ActiveCell;
                if (cell == null)
                    return;
                if (!CalculationHelper.Has_Formula(cell)) {
                    ShowErrorMessage("Active cell does not contain a formula");
                    return;
                }
                SuppressMessagesWindow window;
                try {
                    window = new SuppressMessagesWindow();
                }
                catch (Exception ex) {
                    Logger.LogException(LogSeverity.Error, ex, "Exception creating formula settings window");
                    ShowErrorMessage("An unexpected error occurred. This session of Excel may be unstable. Save your work and restart Excel.");
                    return;
                }
                window.ShowDialog();
            });
        }
        public void OnProtectWorkbooks(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var protectWindow = new ProtectWorkbooksWindow();
                protectWindow.ShowDialog();
            });
        }
        public void OnUnProtectWorkbooks(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var protectWindow = new UnProtectWorkbooksWindow();
                protectWindow.ShowDialog();
            });
        }
        public void OpenDatabaseExplorer(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                var databaseExplorerWindow = new DatabaseExplorerWindow();
                databaseExplorerWindow.ShowDialog();
            });
        }
        public void OpenConfigEditor(Office.IRibbonControl ctrl)
        {
            try {
                // Runs ConfigEditor.exe from the add-in's base directory in a new application
                // domain. ExecuteAssembly returns only when that program's entry point returns,
                // and any failure is ignored.
                AppDomain.CreateDomain("ConfigEditor").ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ConfigEditor.exe"));
            }
            catch {
            }
        }
        public void OnQuickRefClicked(Office.IRibbonControl ctrl)
        {
            try {
                // Opens the same help file as OnHelpClicked, but goes straight to the function
                // reference topic.
                System.Windows.Forms.Help.ShowHelp(null, System.IO.Path.Combine(System.IO.Path.GetDirectoryName(ExcelDnaUtil.XllPath), "PrilaNex.chm"), System.Windows.Forms.HelpNavigator.Topic, "FunctionReference/index.htm");
            }
            catch {
            }
        }
        public void ExportWorkbookToFolder(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                // Passing true means the chosen folder's top-level .txt files may be deleted,
                // after the user confirms, before the dump is saved there.
                var folder = ShowFolderDlg("Select Dump Folder", true);
                if (string.IsNullOrEmpty(folder))
                    return;
                CalculationHandler._saveDump(folder);
            });
        }
        public void OpenFolderAsWorkbook(Office.IRibbonControl ctrl)
        {
            if (!licenseContext.IsLicenseValid) {
                ShowLicenseWindow();
                return;
            }
            ExcelAsyncUtil.QueueAsMacro(delegate {
                // Passing false means no files are deleted. The chosen folder is handed to
                // _openDump as it is.
                var folder = ShowFolderDlg("Select Dump Folder", false);
                if (string.IsNullOrEmpty(folder))
                    return;
                CalculationHandler._openDump(folder);
            });
        }
        public void ShowTestRunner(Office.IRibbonControl ctrl)
        {
            ShowTestRunnerWindow();
        }

        /// <summary>
        /// The test runner window runs on its own thread, keyed by its Identifier, the same way as
        /// the library explorer.
        /// </summary>
        public static void ShowTestRunnerWindow() {
            PrilaNexWindow.ShowInOwnThread(() => new TestRunnerWindow(), TestRunnerWindow.Identifier);
        }
    }
}
