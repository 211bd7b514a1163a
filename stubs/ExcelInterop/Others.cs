// Stand-in for the other objects of Microsoft.Office.Interop.Excel the add-in uses (windows and
// panes, charts and series, pivot tables, shapes, list objects, worksheet functions, dialogs,
// theme) and for Microsoft.Office.Core's ribbon interfaces and theme colours.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Excel
{
    public class Window
    {
        public Panes Panes { get; } = new Panes();
        public Pane ActivePane => Panes[1];
        public bool FreezePanes { get; set; }

        /// <summary>The selected sheets of the active workbook (the active sheet).</summary>
        public Sheets SelectedSheets
        {
            get
            {
                var book = ExcelApplication.Current?.ActiveWorkbook;
                var sheets = new Sheets(book);
                if (book?.ActiveSheet is Worksheet sheet)
                    sheets.sheets.Add(sheet);
                return sheets;
            }
        }

        /// <summary>Scrolls the active pane by rows (Down, Up) and columns (ToRight, ToLeft).</summary>
        public void SmallScroll(object Down = null, object Up = null, object ToRight = null, object ToLeft = null)
        {
            var pane = ActivePane;
            pane.ScrollRow = System.Math.Max(1, pane.ScrollRow + Int(Down) - Int(Up));
            pane.ScrollColumn = System.Math.Max(1, pane.ScrollColumn + Int(ToRight) - Int(ToLeft));
        }

        /// <summary>The cell under a screen point of the active pane (a cell is 48 x 15 points), or null.</summary>
        public dynamic RangeFromPoint(int x, int y)
        {
            var pane = ActivePane;
            var sheet = ExcelApplication.Current?.ActiveSheet as Worksheet;
            if (sheet == null || x < 0 || y < 0)
                return null;
            return sheet.Cells.get__Default(pane.ScrollRow + (int)(y / 15.0), pane.ScrollColumn + (int)(x / 48.0));
        }

        static int Int(object value) => value == null || value is System.Reflection.Missing ? 0 : System.Convert.ToInt32(value);
    }

    public class Panes : IEnumerable
    {
        readonly List<Pane> panes = new List<Pane> { new Pane(1) };

        public int Count => panes.Count;

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public Pane this[int Index] => panes[Index - 1];

        public Pane Item(int Index) => this[Index];

        public IEnumerator GetEnumerator() => panes.GetEnumerator();
    }

    /// <summary>A window pane of 40 rows by 20 columns; a point is one screen pixel.</summary>
    public class Pane
    {
        internal Pane(int index)
        {
            Index = index;
        }

        public int Index { get; }
        public int ScrollRow { get; set; } = 1;
        public int ScrollColumn { get; set; } = 1;

        public Range VisibleRange
        {
            get
            {
                var app = ExcelApplication.Current;
                var sheet = app?.ActiveSheet as Worksheet;
                return sheet == null ? null : sheet.Cells.get_Resize(40, 20).get_Offset(ScrollRow - 1, ScrollColumn - 1);
            }
        }

        public int PointsToScreenPixelsX(int Points) => Points;

        public int PointsToScreenPixelsY(int Points) => Points;
    }

    /// <summary>The application the host created last (the panes of its window belong to it).</summary>
    public static class ExcelApplication
    {
        public static Application Current { get; set; }
    }

    public class Chart
    {
        readonly List<Series> series = new List<Series>();

        public string Name { get; set; }
        public bool PlotVisibleOnly { get; set; } = true;

        public dynamic SeriesCollection(object Index = null) => Index == null ? (object)series : series[Convert.ToInt32(Index) - 1];
    }

    public class ChartObject
    {
        public string Name { get; set; }
        public Chart Chart { get; } = new Chart();
    }

    public class Series
    {
        public string Name { get; set; }
        public dynamic Formula { get; set; }
        public dynamic XValues { get; set; }
        public dynamic Values { get; set; }
        public dynamic BubbleSizes { get; set; }
    }

    public class PivotCache
    {
        public XlPivotTableSourceType SourceType { get; set; } = XlPivotTableSourceType.xlDatabase;

        public void Refresh()
        {
        }
    }

    public class PivotTable
    {
        readonly PivotCache cache = new PivotCache();

        public string Name { get; set; }
        public dynamic SourceData { get; set; }
        public Range TableRange2 { get; set; }
        public Range DataBodyRange { get; set; }
        public dynamic DataFields { get; set; } = new List<PivotField>();
        public dynamic RowFields { get; set; } = new List<PivotField>();
        public dynamic ColumnFields { get; set; } = new List<PivotField>();

        public PivotCache PivotCache() => cache;
    }

    public class Shape
    {
        public string Name { get; set; }
        public XlFormControl FormControlType { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        /// <summary>The macro the control runs.</summary>
        public string OnAction { get; set; }
        public Range TopLeftCell { get; set; }
    }

    public class Shapes : IEnumerable
    {
        readonly List<Shape> shapes = new List<Shape>();

        public int Count => shapes.Count;

        public Shape Item(object Index) => Index is string name ? shapes.First(s => s.Name == name) : shapes[Convert.ToInt32(Index) - 1];

        public Shape AddFormControl(XlFormControl Type, double Left, double Top, double Width, double Height)
        {
            var shape = new Shape { Name = "Button " + (shapes.Count + 1), FormControlType = Type, Left = Left, Top = Top };
            shapes.Add(shape);
            return shape;
        }

        public IEnumerator GetEnumerator() => shapes.GetEnumerator();
    }

    public class ListColumn
    {
        public string Name { get; set; }
        /// <summary>The total row's function of the column (an XlTotalsCalculation number; 0 is none).</summary>
        public dynamic TotalsCalculation { get; set; } = 0;
    }

    public class PivotField
    {
        public string Name { get; set; }
        public string SourceName { get; set; }
        public XlConsolidationFunction Function { get; set; } = XlConsolidationFunction.xlSum;
    }

    public class ListObject
    {
        public string Name { get; set; }
        public Range DataBodyRange { get; set; }
        public bool ShowHeaders { get; set; } = true;
        public bool ShowTotals { get; set; }
        public List<ListColumn> ListColumns { get; } = new List<ListColumn>();
    }

    public class ListObjects : List<ListObject>
    {
    }

    public class AutoFilter
    {
        public Range Range { get; set; }
    }

    /// <summary>The worksheet functions the add-in calls, computed over the in-memory cells.</summary>
    public class WorksheetFunction
    {
        static IEnumerable<object> Values(object arg)
        {
            if (arg is Range r)
            {
                object v = r.Value2;
                return v is object[,] a ? a.Cast<object>() : new[] { v };
            }
            return new[] { arg };
        }

        /// <summary>Counts the numbers.</summary>
        public double Count(object Arg1, params object[] more) => Values(Arg1).Concat(more.SelectMany(Values)).Count(v => v is double);

        public double CountA(object Arg1, params object[] more) => Values(Arg1).Concat(more.SelectMany(Values)).Count(v => v != null);

        public double CountBlank(Range Arg1) => Values(Arg1).Count(v => v == null || v as string == "");

        /// <summary>Counts the cells equal to the criterion (text without case, numbers by value).</summary>
        public double CountIf(Range Arg1, object Arg2)
        {
            return Values(Arg1).Count(v => v != null && (v is double d && Arg2 is IConvertible c && !(Arg2 is string) ? d == c.ToDouble(null) : string.Equals(Convert.ToString(v), Convert.ToString(Arg2), StringComparison.OrdinalIgnoreCase)));
        }

        /// <summary>A number in a .NET rendering of the Excel format (date formats and plain number formats).</summary>
        public string Text(object Arg1, string Arg2)
        {
            if (!(Arg1 is IConvertible c) || Arg1 is string)
                return Convert.ToString(Arg1);
            double d = c.ToDouble(null);
            string format = Arg2.Replace("mmm", "MMM").Replace("mm", "MM").Replace("AM/PM", "tt");
            if (Arg2.IndexOfAny(new[] { 'd', 'y', 'm' }) >= 0)
                return DateTime.FromOADate(d).ToString(format);
            return d.ToString(format);
        }
    }

    public class AutoCorrect
    {
        public bool ReplaceText { get; set; } = true;
    }

    public class Dialog
    {
        /// <summary>The stand-in shows no dialog: it is cancelled.</summary>
        public bool Show(params object[] args) => false;
    }

    public class Dialogs
    {
        public Dialog this[XlBuiltInDialog Index] => new Dialog();
    }

    public class LanguageSettings
    {
        public LanguageIdIndexer LanguageID => new LanguageIdIndexer();
    }

    public class LanguageIdIndexer
    {
        /// <summary>English (United States).</summary>
        public int this[MsoAppLanguageID id] => 1033;
    }

    public class Theme
    {
        public ThemeColorScheme ThemeColorScheme { get; } = new ThemeColorScheme();
    }
}

namespace Microsoft.Office.Core
{
    public interface IRibbonControl
    {
        string Id { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void InvalidateControl(string ControlID);
    }

    public class ThemeColor
    {
        public int RGB { get; set; }
    }

    /// <summary>The Office theme's colours (as RGB ints, red in the low byte).</summary>
    public class ThemeColorScheme
    {
        readonly int[] colors = { 0x000000, 0xFFFFFF, 0x7D491F, 0xE1ECEE, 0xBD814F, 0x4D50C0, 0x59BB9B, 0xA26480, 0xC6AC4B, 0x4696F7 };

        public ThemeColor Colors(MsoThemeColorSchemeIndex Index) => new ThemeColor { RGB = colors[(int)Index - 1] };

        /// <summary>Writes the ten colours to a file, one number a line.</summary>
        public void Save(string FileName) => System.IO.File.WriteAllLines(FileName, System.Array.ConvertAll(colors, c => c.ToString()));

        /// <summary>Reads colours written by Save.</summary>
        public void Load(string FileName)
        {
            var lines = System.IO.File.ReadAllLines(FileName);
            for (int i = 0; i < colors.Length && i < lines.Length; i++)
                colors[i] = int.Parse(lines[i]);
        }
    }
}
