// Stand-in for Microsoft.Office.Interop.Excel.Application (Excel's primary interop assembly): the
// in-memory Excel application the add-in talks to. Workbooks, sheets and cells live in memory;
// formulas are kept as text (the engine, not this stand-in, computes values and writes them).
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public partial class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
            WorksheetFunction = new WorksheetFunction();
            AutoCorrect = new AutoCorrect();
            LanguageSettings = new LanguageSettings();
            Dialogs = new Dialogs();
            ActiveWindow = new Window();
        }

        public Workbooks Workbooks { get; }
        public Workbook ActiveWorkbook { get; internal set; }
        public dynamic ActiveSheet => ActiveWorkbook?.ActiveSheet;
        public Sheets Worksheets => ActiveWorkbook?.Worksheets;
        public Range ActiveCell => (ActiveSheet as Worksheet)?.ActiveCell;
        public dynamic Selection => (ActiveSheet as Worksheet)?.Selection;
        public Window ActiveWindow { get; }
        public Chart ActiveChart { get; set; }
        public WorksheetFunction WorksheetFunction { get; }
        public AutoCorrect AutoCorrect { get; }
        public LanguageSettings LanguageSettings { get; }
        public Dialogs Dialogs { get; }
        public XlCalculation Calculation { get; set; } = XlCalculation.xlCalculationAutomatic;
        public bool CalculateBeforeSave { get; set; } = true;
        public bool DisplayAlerts { get; set; } = true;
        public bool ScreenUpdating { get; set; } = true;
        public bool DisplayStatusBar { get; set; } = true;
        public bool Visible { get; set; }
        /// <summary>The handle of Excel's main window (the host's; 0 when it shows none).</summary>
        public int Hwnd { get; set; }
        public dynamic StatusBar { get; set; } = false;
        public dynamic CutCopyMode { get; set; } = 0;
        internal Range Clipboard { get; set; }
        /// <summary>What called the running macro (set by the host).</summary>
        public dynamic Caller { get; set; }

        /// <summary>Macros the host registered by name, run by Run.</summary>
        public Dictionary<string, Func<object[], object>> Macros { get; } = new Dictionary<string, Func<object[], object>>(StringComparer.OrdinalIgnoreCase);

        public dynamic Run(object Macro, params object[] args)
        {
            Func<object[], object> macro;
            if (!Macros.TryGetValue(Macro as string ?? "", out macro))
                throw new InvalidOperationException("The macro '" + Macro + "' is not available.");
            return macro(args);
        }

        public RangeByAddress Range => new RangeByAddress(this);

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            return Range[Cell1, Cell2];
        }

        /// <summary>The cells two ranges of one sheet share, or null.</summary>
        public Range Intersect(Range Arg1, Range Arg2, params object[] more)
        {
            if (Arg1 == null || Arg2 == null || Arg1.Worksheet != Arg2.Worksheet)
                return null;
            int r1 = Math.Max(Arg1.Row, Arg2.Row), c1 = Math.Max(Arg1.Column, Arg2.Column);
            int r2 = Math.Min(Arg1.Row + Arg1.Rows.Count, Arg2.Row + Arg2.Rows.Count) - 1;
            int c2 = Math.Min(Arg1.Column + Arg1.Columns.Count, Arg2.Column + Arg2.Columns.Count) - 1;
            return r1 <= r2 && c1 <= c2 ? new Range(Arg1.Worksheet, r1, c1, r2 - r1 + 1, c2 - c1 + 1) : null;
        }

        /// <summary>Converts the references of a formula between A1 and R1C1 style.</summary>
        public dynamic ConvertFormula(object Formula, XlReferenceStyle FromReferenceStyle, object ToReferenceStyle = null, object ToAbsolute = null, object RelativeTo = null)
        {
            string text = Formula as string;
            var to = ToReferenceStyle is XlReferenceStyle style ? style : FromReferenceStyle;
            if (text == null || to == FromReferenceStyle)
                return text;
            return to == XlReferenceStyle.xlA1 ? A1.FromR1C1(text, 1, 1) : A1.ToR1C1(text, 1, 1);
        }

        public void SendKeys(object Keys, object Wait = null)
        {
        }

        public void CalculateFullRebuild()
        {
        }

        /// <summary>Evaluates a reference (a name or an address) to its range; other formulas are not computed here.</summary>
        public dynamic Evaluate(object Name)
        {
            string text = (Name as string)?.TrimStart('=');
            if (string.IsNullOrEmpty(text))
                return null;
            try
            {
                return Range[text];
            }
            catch (ArgumentException)
            {
                return ErrorValue(2029);
            }
        }

        internal static int ErrorValue(int xlErr)
        {
            return unchecked((int)0x800A0000) | xlErr;
        }

        internal Worksheet FindSheet(string book, string sheet)
        {
            Workbook wb = book == null ? ActiveWorkbook : Workbooks.Cast<Workbook>().FirstOrDefault(w => string.Equals(w.Name, book, StringComparison.OrdinalIgnoreCase));
            if (wb == null)
                return null;
            return sheet == null ? wb.ActiveSheet as Worksheet : wb.Worksheets.Cast<Worksheet>().FirstOrDefault(s => string.Equals(s.Name, sheet, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>Application.Range[...]: a range by address ("Sheet1!A1:B2", "[Book.xlsx]Sheet1!A1") or name.</summary>
    public class RangeByAddress
    {
        readonly Application app;

        internal RangeByAddress(Application app)
        {
            this.app = app;
        }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                Range first = Cell1 as Range ?? Resolve(Cell1 as string);
                if (Cell2 == null || Cell2 is System.Reflection.Missing)
                    return first;
                Range last = Cell2 as Range ?? Resolve(Cell2 as string);
                return first.Worksheet.Span(first, last);
            }
        }

        Range Resolve(string address)
        {
            if (string.IsNullOrEmpty(address))
                throw new ArgumentException("No address");
            string book = null, sheet = null, cells = address.TrimStart('=');
            int bang = cells.LastIndexOf('!');
            if (bang >= 0)
            {
                sheet = cells.Substring(0, bang).Trim('\'');
                cells = cells.Substring(bang + 1);
                if (sheet.StartsWith("["))
                {
                    int close = sheet.IndexOf(']');
                    book = sheet.Substring(1, close - 1);
                    sheet = sheet.Substring(close + 1);
                }
            }
            Worksheet ws = app.FindSheet(book, sheet);
            if (ws == null)
                throw new ArgumentException("No sheet for " + address);
            return ws.Range[cells];
        }
    }
}
