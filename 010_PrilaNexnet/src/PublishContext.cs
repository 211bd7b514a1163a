/*
 * Lets the user mark each sheet of the active Excel workbook as input or output and stores those
 * marks in a dedicated configuration sheet. The constructor runs Load once, which reads any
 * earlier marks from that sheet and builds one SheetItem for every other sheet. When
 * PublishCommand executes, the configuration sheet is created through a Save As prompt if it is
 * missing. The marks are then written back as name/type rows, sheets other than inputs are hidden
 * and the context closes itself. The book field is shared by both steps and is replaced after Save
 * As.
 */
namespace PrilaNex.net
{
    using Microsoft.Office.Interop.Excel;
    using System;
    using System.Collections.Generic;

    internal class PublishContext : WindowContext
    {
        public const string AppSheetName = "PrilaNexApp";

        /// <summary>
        /// Captured in Load and read again on publish, where it is replaced after the Save As
        /// dialog.
        /// </summary>
        private Microsoft.Office.Interop.Excel.Workbook book;

        public PublishContext()
        {
            PublishCommand = new DelegateCommand(OnPublishCommandExecuted);
            Load();
        }

        /// <summary>
        /// Holds every sheet except the configuration sheet, in workbook order, each carrying its
        /// input/output mark.
        /// </summary>
        public List<SheetItem> Sheets { get; private set; }

        private void Load()
        {
            var excelApp = (Application)ExcelDnaUtil.Application;
            book = excelApp.ActiveWorkbook;
            Sheets = new List<SheetItem>();

            var inputSheet = new List<string>();
            var outputSheet = new List<string>();

            // try get default configures from entries of the appsheet
            try
            {
                // Indexing by name fails when the sheet is absent, and the catch below then leaves
                // both lists empty, so every sheet starts unmarked.
                var sheet = book.Worksheets[AppSheetName] as Worksheet;
                // Column A holds sheet names and column B the matching type; the loop walks down
                // column A and stops at the first empty cell, so a gap ends the list.
                var entries = sheet["A:A"];
                foreach (Range entry in entries)
                {
                    // stop iteration if value is null
                    if (entry.Value == null)
                        break;

                    // configure should in by pair
                    var typeCell = (Range)entry.Cells[1, 2];
                    // Only the exact texts Input and Output are recognised; any other type leaves
                    // the name unmarked.
                    var type = typeCell.Value2;

                    if (type == "Input")
                        inputSheet.Add(entry.Value as string);
                    else if (type == "Output")
                        outputSheet.Add(entry.Value as string);
                }
            }
            catch
            {
                // PASS
            }

            // load all sheets
            foreach (dynamic sheet in book.Sheets)
            {
                string name = sheet.Name;
                // The configuration sheet itself is never offered for marking.
                if (name != AppSheetName)
                {
                    var item = new SheetItem(name);
                    // A name found in both lists is treated as input only.
                    if (inputSheet.Contains(name))
                        item.IsInput = true;
                    else if (outputSheet.Contains(name))
                        item.IsOutput = true;
                    Sheets.Add(item);
                }
            }
        }

        public DelegateCommand PublishCommand { get; private set; }

        private void OnPublishCommandExecuted(DelegateCommand command)
        {
            Worksheet appSheet = null;

            // try get the configure sheet
            try
            {
                // Clears columns A to C so the list and the formula are rewritten from scratch; if
                // the lookup fails, the catch path builds a new sheet instead.
                appSheet = book.Worksheets[AppSheetName] as Worksheet;
                appSheet["A:C"].Clear();
            }
            catch
            {
                var app = book.Application;

                // Attention, if this sheet is opened and nerver
                // saved, it will crash the excel
                if (!string.IsNullOrEmpty(book.Path) && !book.Saved)
                    book.Save();

                // show save as dialog
                if (!app.Dialogs[XlBuiltInDialog.xlDialogSaveAs].Show())
                    return;

                // the save as dialog will break the global book variable
                // so retrive it again
                book = app.ActiveWorkbook;

                // if not exit, create a new sheet
                var lastSheet = book.Sheets[book.Sheets.Count];
                // Placed after the last sheet so the existing sheet order is unchanged.
                appSheet = book.Worksheets.Add(After: lastSheet);
                appSheet.Name = AppSheetName;
            }

            var hasAnyOutputSheet = false;
            // Computed up front because the hiding rule inside the loop depends on whether any
            // input exists at all, not only on the sheets seen so far.
            var hasAnyInputSheet = Sheets.Exists(s => s.IsInput);
            // Rows are written from A1 downward with no gaps, matching the stop-at-first-empty
            // rule in Load; for example, inputs A and C with output B produce rows A/Input,
            // B/Output, C/Input in Sheets order.
            var cell = appSheet["A1"];

            foreach (var item in Sheets)
            {
                if (item.IsInput)
                {
                    cell.Value = item.Name;
                    ((Range)cell.Cells[1, 2]).Value = "Input";
                    // Cells[2,1], relative to the current cell, is the cell directly below, so the
                    // next sheet goes on the next row.
                    cell = (Range)cell.Cells[2, 1];
                }
                else if (item.IsOutput)
                {
                    cell.Value = item.Name;
                    ((Range)cell.Cells[1, 2]).Value = "Output";
                    cell = (Range)cell.Cells[2, 1];
                    hasAnyOutputSheet = true;
                }

                // Output sheets and unmarked sheets are both hidden, unless no sheet is marked as
                // input, since Excel keeps at least one sheet visible. Only input sheets are left as
                // they are.
                if (!item.IsInput && hasAnyInputSheet)
                    book.Sheets[item.Name].Visible = XlSheetVisibility.xlSheetHidden;
            }

            // set a default save result block
            if (hasAnyOutputSheet)
            {
                // Added only when there is an output row; the formula refers to A1, where the
                // written list starts.
                appSheet["C1"].Formula =
                    "=ExportSheets.SK(RegionDown.SK(A1),\"Save Results>\")";
            }

            // hide appsheet
            appSheet.Visible = XlSheetVisibility.xlSheetHidden;

            // raise cancel command to close this context
            RaiseCanceled();
        }

        /// <summary>
        /// Holds the mark for one sheet; the setters keep IsInput and IsOutput from both being
        /// true, so a sheet is input, output or neither.
        /// </summary>
        public class SheetItem : PropertyChangedNotifier
        {
            public const string IsInputProperty = "IsInput";
            private bool _IsInput;

            public const string IsOutputProperty = "IsOutput";
            private bool _IsOutput;

            public SheetItem(string name)
            {
                this.Name = name;
            }

            public string Name { get; private set; }

            public bool IsInput
            {
                get { return this._IsInput; }
                set
                {
                    this._IsInput = value;
                    this.RaisePropertyChanged(IsInputProperty);
                    // Setting a flag true clears the other flag and raises its change too, so
                    // bound views update; setting a flag false never touches the other.
                    if (this._IsInput && this._IsOutput)
                    {
                        this._IsOutput = false;
                        this.RaisePropertyChanged(IsOutputProperty);
                    }
                }
            }

            public bool IsOutput
            {
                get { return this._IsOutput; }
                set
                {
                    this._IsOutput = value;
                    this.RaisePropertyChanged(IsOutputProperty);
                    if (this._IsInput && this._IsOutput)
                    {
                        this._IsInput = false;
                        this.RaisePropertyChanged(IsInputProperty);
                    }
                }
            }
        }
    }
}
