// Stand-in for the Worksheet object of Microsoft.Office.Interop.Excel: a sheet of in-memory
// cells (values, formulas, number formats, comments, merged areas) with its names, shapes,
// pivot tables and list objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    internal class CellData
    {
        public object Value;
        public string Formula;
        public Range ArrayArea;
        public Range MergeArea;
        public string NumberFormat = "General";
        public Comment Comment;
        public Font Font;
        public Interior Interior;
        public Borders Borders;
        public object Style;
    }

    public class _Worksheet
    {
        public const int MaxRows = 1048576;
        public const int MaxColumns = 16384;

        internal readonly Dictionary<long, CellData> cells = new Dictionary<long, CellData>();

        internal _Worksheet(Workbook book, string name)
        {
            Parent = book;
            Name = name;
            Names = new Names(null, (Worksheet)this);
            Shapes = new Shapes();
            ListObjects = new ListObjects();
            Selection = ActiveCell = new Range((Worksheet)this, 1, 1, 1, 1);
        }

        public Workbook Parent { get; }
        public Application Application => Parent.Application;
        public string Name { get; set; }
        public XlSheetVisibility Visible { get; set; } = XlSheetVisibility.xlSheetVisible;
        public Names Names { get; }
        public Shapes Shapes { get; }
        public ListObjects ListObjects { get; }
        public bool AutoFilterMode { get; set; }
        public AutoFilter AutoFilter => new AutoFilter { Range = UsedRange };
        internal Range ActiveCell { get; set; }
        internal dynamic Selection { get; set; }
        internal List<PivotTable> pivotTables = new List<PivotTable>();
        internal List<ChartObject> chartObjects = new List<ChartObject>();
        readonly List<FormatCondition> formatConditions = new List<FormatCondition>();

        internal FormatConditions FormatConditionsOf(Range range) => new FormatConditions(formatConditions, range);

        public int Index => Parent.Worksheets.sheets.IndexOf((Worksheet)this) + 1;
        public dynamic Next => Index < Parent.Worksheets.Count ? Parent.Worksheets[Index + 1] : null;
        public dynamic Previous => Index > 1 ? Parent.Worksheets[Index - 1] : null;

        /// <summary>All cells; Cells[row, column] is one cell (1-based).</summary>
        public Range Cells => new Range((Worksheet)this, 1, 1, MaxRows, MaxColumns);
        public Range Rows => Cells;
        public Range Columns => Cells;

        /// <summary>The block from A1's row and column of the first used cell to the last used one (A1 when none).</summary>
        public Range UsedRange
        {
            get
            {
                var used = cells.Where(c => c.Value.Value != null || c.Value.Formula != null).Select(c => c.Key).ToList();
                if (used.Count == 0)
                    return new Range((Worksheet)this, 1, 1, 1, 1);
                int r1 = used.Min(k => Row(k)), r2 = used.Max(k => Row(k)), c1 = used.Min(k => Col(k)), c2 = used.Max(k => Col(k));
                return new Range((Worksheet)this, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            }
        }

        /// <summary>Range["A1"], Range["A1:B2"], Range[cell1, cell2] or a sheet-level name.</summary>
        public SheetRange Range => new SheetRange((Worksheet)this);

        public Range get_Range(object Cell1, object Cell2 = null) => Range[Cell1, Cell2];

        /// <summary>A cell by address: sheet["A1"].</summary>
        public Range this[string address] => Range[address];

        public void Activate()
        {
            Parent.Activate();
            Parent.ActiveSheet = this;
        }

        public void Select(object Replace = null) => Activate();

        /// <summary>Whether the sheet's cells are protected (Protect).</summary>
        public bool ProtectContents { get; private set; }
        internal string protectPassword;

        public void Protect(object Password = null, object DrawingObjects = null, object Contents = null, object Scenarios = null, object UserInterfaceOnly = null)
        {
            ProtectContents = !(Contents is bool contents) || contents;
            protectPassword = Password as string;
        }

        /// <summary>Unprotects the sheet; a wrong password is refused, as Excel does.</summary>
        public void Unprotect(object Password = null)
        {
            if (ProtectContents && !string.IsNullOrEmpty(protectPassword) && protectPassword != Password as string)
                throw new System.Runtime.InteropServices.COMException("The password you supplied is not correct.");
            ProtectContents = false;
            protectPassword = null;
        }

        public void Delete()
        {
            Parent.Worksheets.sheets.Remove((Worksheet)this);
        }

        public dynamic PivotTables(object Index = null) => Index == null ? (object)pivotTables : pivotTables[Convert.ToInt32(Index) - 1];

        public dynamic ChartObjects(object Index = null) => Index == null ? (object)chartObjects : chartObjects[Convert.ToInt32(Index) - 1];

        internal static long Key(int row, int col) => ((long)row << 16) | (uint)col;
        internal static int Row(long key) => (int)(key >> 16);
        internal static int Col(long key) => (int)(key & 0xFFFF);

        internal CellData Cell(int row, int col, bool create)
        {
            CellData cell;
            if (!cells.TryGetValue(Key(row, col), out cell) && create)
                cells[Key(row, col)] = cell = new CellData();
            return cell;
        }

        internal Range Span(Range first, Range last)
        {
            int r1 = Math.Min(first.Row, last.Row), c1 = Math.Min(first.Column, last.Column);
            int r2 = Math.Max(first.Row + first.Rows.Count, last.Row + last.Rows.Count) - 1;
            int c2 = Math.Max(first.Column + first.Columns.Count, last.Column + last.Columns.Count) - 1;
            return new Range((Worksheet)this, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
        }

        /// <summary>The values of the used rows, for a plain text copy.</summary>
        internal IEnumerable<object[]> CellRows()
        {
            if (cells.Count == 0)
                yield break;
            var used = UsedRange;
            for (int r = used.Row; r < used.Row + used.Rows.Count; r++)
            {
                var row = new object[used.Column + used.Columns.Count - 1];
                for (int c = 1; c <= row.Length; c++)
                    row[c - 1] = Cell(r, c, false)?.Value;
                yield return row;
            }
        }
    }

    public class Worksheet : _Worksheet
    {
        internal Worksheet(Workbook book, string name)
            : base(book, name)
        {
        }
    }

    public class SheetRange
    {
        readonly Worksheet sheet;

        internal SheetRange(Worksheet sheet)
        {
            this.sheet = sheet;
        }

        public Range this[object Cell1, object Cell2 = null]
        {
            get
            {
                Range first = Cell1 as Range ?? Resolve((string)Cell1);
                if (Cell2 == null || Cell2 is System.Reflection.Missing)
                    return first;
                return sheet.Span(first, Cell2 as Range ?? Resolve((string)Cell2));
            }
        }

        Range Resolve(string address)
        {
            int r1, c1, r2, c2;
            if (A1.TryParseArea(address, out r1, out c1, out r2, out c2))
                return new Range(sheet, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            var name = sheet.Names.names.Concat(sheet.Parent.Names.names).FirstOrDefault(n => string.Equals(((DefinedName)n).LocalName, address, StringComparison.OrdinalIgnoreCase));
            if (name != null)
                return name.RefersToRange;
            throw new ArgumentException("Not a reference: " + address);
        }
    }
}
