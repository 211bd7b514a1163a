// Stand-in for the Range object of Microsoft.Office.Interop.Excel: a block of cells of an
// in-memory worksheet (1-based rows and columns), with values, formulas, array formulas, merged
// areas, number formats, comments and formats. Indexed properties of the interop assembly
// (Offset[r, c], Resize[r, c], Address[...], _Default[r, c]) are objects with an indexer here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Microsoft.Office.Interop.Excel
{
    public class Range : IEnumerable
    {
        internal enum Kind { Cells, Rows, Columns }

        readonly int rows, cols;
        readonly Kind kind;
        readonly List<Range> areas;

        internal Range(Worksheet sheet, int row, int col, int rows, int cols, Kind kind = Kind.Cells)
        {
            if (row < 1 || col < 1 || rows < 1 || cols < 1 || row + rows - 1 > _Worksheet.MaxRows || col + cols - 1 > _Worksheet.MaxColumns)
                throw new ArgumentException($"No such range: row {row}, column {col}, {rows} x {cols}");
            Worksheet = sheet;
            Row = row;
            Column = col;
            this.rows = rows;
            this.cols = cols;
            this.kind = kind;
        }

        /// <summary>A range of several areas (the first gives Row and Column).</summary>
        internal Range(List<Range> areas)
            : this(areas[0].Worksheet, areas[0].Row, areas[0].Column, areas[0].rows, areas[0].cols)
        {
            this.areas = areas;
        }

        public Worksheet Worksheet { get; }
        public dynamic Parent => Worksheet;
        public Application Application => Worksheet.Application;
        public int Row { get; }
        public int Column { get; }
        public Range Cells => new Range(Worksheet, Row, Column, rows, cols);
        public Range Rows => new Range(Worksheet, Row, Column, rows, cols, Kind.Rows);
        public Range Columns => new Range(Worksheet, Row, Column, rows, cols, Kind.Columns);
        public Range EntireRow => new Range(Worksheet, Row, 1, rows, _Worksheet.MaxColumns, Kind.Rows);
        public Range EntireColumn => new Range(Worksheet, 1, Column, _Worksheet.MaxRows, cols, Kind.Columns);
        public Areas Areas => new Areas(areas ?? new List<Range> { this });

        public int Count => kind == Kind.Rows ? rows : kind == Kind.Columns ? cols : (int)Math.Min(int.MaxValue, CountLarge);
        public dynamic CountLarge => (long)rows * cols;

        public RangeIndexer Offset => new RangeIndexer((r, c) => get_Offset(r, c));
        public RangeIndexer Resize => new RangeIndexer((r, c) => get_Resize(r, c));
        public CellIndexer _Default => new CellIndexer(this);

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            return new Range(Worksheet, Row + Int(RowOffset, 0), Column + Int(ColumnOffset, 0), rows, cols);
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            return new Range(Worksheet, Row, Column, Int(RowSize, rows), Int(ColumnSize, cols));
        }

        /// <summary>Cell (row, column) relative to this range, 1-based; of Rows or Columns, one row or column.</summary>
        public dynamic get__Default(object RowIndex, object ColumnIndex = null)
        {
            int index = Int(RowIndex, 1);
            if (ColumnIndex == null || ColumnIndex is System.Reflection.Missing)
            {
                if (kind == Kind.Rows)
                    return new Range(Worksheet, Row + index - 1, Column, 1, cols);
                if (kind == Kind.Columns)
                    return new Range(Worksheet, Row, Column + index - 1, rows, 1);
                return new Range(Worksheet, Row + (index - 1) / cols, Column + (index - 1) % cols, 1, 1);
            }
            return new Range(Worksheet, Row + index - 1, Column + Int(ColumnIndex, 1) - 1, 1, 1);
        }

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public dynamic this[object RowIndex, object ColumnIndex = null] => get__Default(RowIndex, ColumnIndex);

        public dynamic Item(object RowIndex, object ColumnIndex = null) => get__Default(RowIndex, ColumnIndex);

        public AddressIndexer Address => new AddressIndexer(this);

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool rowAbs = !(RowAbsolute is bool ra) || ra, colAbs = !(ColumnAbsolute is bool ca) || ca;
            string address = A1.Format(Row, Column, rowAbs, colAbs);
            if (rows > 1 || cols > 1)
                address += ":" + A1.Format(Row + rows - 1, Column + cols - 1, rowAbs, colAbs);
            if (areas != null)
                address = string.Join(",", areas.Select(a => a.get_Address(RowAbsolute, ColumnAbsolute)));
            if (External is bool ext && ext)
                address = "[" + Worksheet.Parent.Name + "]" + Worksheet.Name + "!" + address;
            return address;
        }

        public string get_AddressLocal(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
            => get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        internal string FullAddress() => "=" + (Worksheet.Name.Contains(" ") ? "'" + Worksheet.Name + "'" : Worksheet.Name) + "!" + get_Address();

        public dynamic Value2
        {
            get { return Get(c => c?.Value); }
            set { Set((object)value, (c, v) => { c.Value = v; c.Formula = null; }); Application.OnSheetChange(Worksheet, this); }
        }

        public dynamic Value
        {
            get { return Value2; }
            set { Value2 = value is DateTime dt ? dt.ToOADate() : value; }
        }

        public dynamic get_Value(object RangeValueDataType = null) => Value;

        public void set_Value(object RangeValueDataType, object value) => Value = value;

        /// <summary>The formula of each cell; a cell without one gives its value as text.</summary>
        public dynamic Formula
        {
            get { return Get(c => c?.Formula ?? AsText(c?.Value)); }
            set { Set((object)value, SetFormula); Application.OnSheetChange(Worksheet, this); }
        }

        /// <summary>One formula over the whole range, as an array formula.</summary>
        public dynamic FormulaArray
        {
            get { return Worksheet.Cell(Row, Column, false)?.Formula; }
            set
            {
                var area = new Range(Worksheet, Row, Column, rows, cols);
                ForEachCell((r, c) => { var cell = Worksheet.Cell(r, c, true); cell.Formula = (string)value; cell.ArrayArea = area; cell.Value = null; });
            }
        }

        /// <summary>The array formula area the first cell is in; throws when there is none, as Excel does.</summary>
        public Range CurrentArray => Worksheet.Cell(Row, Column, false)?.ArrayArea ?? throw new System.Runtime.InteropServices.COMException("No array formula");

        public dynamic NumberFormat
        {
            get { return Worksheet.Cell(Row, Column, false)?.NumberFormat ?? "General"; }
            set { ForEachCell((r, c) => Worksheet.Cell(r, c, true).NumberFormat = (string)value); }
        }

        public dynamic NumberFormatLocal
        {
            get { return NumberFormat; }
            set { NumberFormat = value; }
        }

        public dynamic Text => AsText(Worksheet.Cell(Row, Column, false)?.Value);

        public dynamic MergeCells
        {
            get { return Worksheet.Cell(Row, Column, false)?.MergeArea != null; }
            set { if (value is bool b && b) Merge(); else UnMerge(); }
        }

        public Range MergeArea => Worksheet.Cell(Row, Column, false)?.MergeArea ?? new Range(Worksheet, Row, Column, 1, 1);

        public void Merge(object Across = null)
        {
            var area = new Range(Worksheet, Row, Column, rows, cols);
            ForEachCell((r, c) => Worksheet.Cell(r, c, true).MergeArea = area);
        }

        public void UnMerge()
        {
            ForEachCell((r, c) => { var cell = Worksheet.Cell(r, c, false); if (cell?.MergeArea != null) cell.MergeArea = null; });
        }

        public Comment Comment => Worksheet.Cell(Row, Column, false)?.Comment;

        public Comment AddComment(object Text = null)
        {
            var comment = new Comment();
            comment.Text(Text);
            Worksheet.Cell(Row, Column, true).Comment = comment;
            return comment;
        }

        public Font Font => Worksheet.Cell(Row, Column, true).Font ?? (Worksheet.Cell(Row, Column, true).Font = new Font());
        public Interior Interior => Worksheet.Cell(Row, Column, true).Interior ?? (Worksheet.Cell(Row, Column, true).Interior = new Interior());
        public Borders Borders => Worksheet.Cell(Row, Column, true).Borders ?? (Worksheet.Cell(Row, Column, true).Borders = new Borders());
        public dynamic Style
        {
            get { return Worksheet.Cell(Row, Column, false)?.Style; }
            set { ForEachCell((r, c) => Worksheet.Cell(r, c, true).Style = value); }
        }
        public DisplayFormat DisplayFormat => new DisplayFormat(this);
        public FormatConditions FormatConditions => Worksheet.FormatConditionsOf(this);

        /// <summary>The pivot table the first cell is in; throws when there is none, as Excel does.</summary>
        public PivotTable PivotTable => Worksheet.pivotTables.FirstOrDefault(p => p.TableRange2 != null && Application.Intersect(p.TableRange2, new Range(Worksheet, Row, Column, 1, 1)) != null)
            ?? throw new System.Runtime.InteropServices.COMException("The cell is in no pivot table");

        public double Left => (Column - 1) * 48.0;
        public double Top => (Row - 1) * 15.0;
        public double Width => cols * 48.0;
        public double Height => rows * 15.0;

        public void Clear()
        {
            ForEachCell((r, c) => Worksheet.cells.Remove(_Worksheet.Key(r, c)));
        }

        public void ClearContents()
        {
            ForEachCell((r, c) => { var cell = Worksheet.Cell(r, c, false); if (cell != null) { cell.Value = null; cell.Formula = null; cell.ArrayArea = null; } });
        }

        /// <summary>Deletes the cells: of whole rows (columns), the rows (columns) below (to the right) move up (left).</summary>
        public void Delete(object Shift = null)
        {
            bool rowsWhole = cols == _Worksheet.MaxColumns, colsWhole = rows == _Worksheet.MaxRows;
            var moved = new Dictionary<long, CellData>();
            foreach (var entry in Worksheet.cells)
            {
                int r = _Worksheet.Row(entry.Key), c = _Worksheet.Col(entry.Key);
                bool inside = r >= Row && r < Row + rows && c >= Column && c < Column + cols;
                if (inside)
                    continue;
                if (rowsWhole && r >= Row + rows)
                    r -= rows;
                else if (!rowsWhole && c >= Column + cols && r >= Row && r < Row + rows)
                    c -= cols;
                moved[_Worksheet.Key(r, c)] = entry.Value;
            }
            Worksheet.cells.Clear();
            foreach (var entry in moved)
                Worksheet.cells[entry.Key] = entry.Value;
        }

        public void ClearFormats()
        {
            ForEachCell((r, c) => { var cell = Worksheet.Cell(r, c, false); if (cell != null) { cell.NumberFormat = "General"; cell.Font = null; cell.Interior = null; cell.Borders = null; cell.Style = null; } });
        }

        public void Activate()
        {
            Worksheet.Activate();
            Worksheet.ActiveCell = new Range(Worksheet, Row, Column, 1, 1);
        }

        public void Select()
        {
            Worksheet.Activate();
            Worksheet.Selection = this;
            Worksheet.ActiveCell = new Range(Worksheet, Row, Column, 1, 1);
            Application.OnSheetSelectionChange(Worksheet, this);
        }

        public void Calculate()
        {
        }

        public void Dirty()
        {
        }

        public void Copy(object Destination = null)
        {
            Worksheet.Application.Clipboard = this;
            Worksheet.Application.CutCopyMode = 1;
            if (Destination is Range target)
                target.get_Resize(rows, cols).Value2 = Value2;
        }

        public void PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteValues, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            var source = Worksheet.Application.Clipboard;
            if (source != null)
                get_Resize(source.rows, source.cols).Value2 = source.Value2;
        }

        /// <summary>Replaces text in the formulas (or values) of the cells.</summary>
        public bool Replace(object What, object Replacement, XlLookAt LookAt = XlLookAt.xlPart, params object[] options)
        {
            string what = (string)What, with = (string)Replacement;
            ForEachCell((r, c) =>
            {
                var cell = Worksheet.Cell(r, c, false);
                if (cell?.Formula != null && (LookAt == XlLookAt.xlPart ? cell.Formula.Contains(what) : cell.Formula == what))
                    cell.Formula = LookAt == XlLookAt.xlPart ? cell.Formula.Replace(what, with) : with;
                else if (cell?.Value is string s && (LookAt == XlLookAt.xlPart ? s.Contains(what) : s == what))
                    cell.Value = LookAt == XlLookAt.xlPart ? s.Replace(what, with) : with;
            });
            return true;
        }

        /// <summary>The cells holding formulas or constants, as one range of several areas (one per cell); throws when none, as Excel does.</summary>
        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var found = new List<Range>();
            ForEachCell((r, c) =>
            {
                var cell = Worksheet.Cell(r, c, false);
                if (cell == null) return;
                if (Type == XlCellType.xlCellTypeFormulas ? cell.Formula != null : cell.Formula == null && cell.Value != null)
                    found.Add(new Range(Worksheet, r, c, 1, 1));
            });
            if (found.Count == 0)
                throw new System.Runtime.InteropServices.COMException("No cells were found.");
            return found.Count == 1 ? found[0] : new Range(found);
        }

        /// <summary>The first cell after After (by rows or columns) whose formula or value holds What.</summary>
        public Range Find(object What, object After = null, object LookIn = null, object LookAt = null, object SearchOrder = null, XlSearchDirection SearchDirection = XlSearchDirection.xlNext, object MatchCase = null, object MatchByte = null, object SearchFormat = null)
        {
            lastFind = (string)What;
            lastLookIn = LookIn is XlFindLookIn li ? li : XlFindLookIn.xlFormulas;
            lastLookAt = LookAt is XlLookAt la ? la : XlLookAt.xlPart;
            byColumns = SearchOrder is XlSearchOrder so && so == XlSearchOrder.xlByColumns;
            return FindFrom(After as Range);
        }

        public Range FindNext(object After = null) => FindFrom(After as Range ?? lastFound);

        string lastFind;
        XlFindLookIn lastLookIn;
        XlLookAt lastLookAt;
        bool byColumns;
        Range lastFound;

        Range FindFrom(Range after)
        {
            var order = new List<(int r, int c)>();
            foreach (var key in Worksheet.cells.Keys.OrderBy(k => byColumns ? ((long)_Worksheet.Col(k) << 32) | (uint)_Worksheet.Row(k) : k))
            {
                int r = _Worksheet.Row(key), c = _Worksheet.Col(key);
                if (r >= Row && r < Row + rows && c >= Column && c < Column + cols)
                    order.Add((r, c));
            }
            int start = after == null ? 0 : order.FindIndex(p => p.r == after.Row && p.c == after.Column) + 1;
            for (int i = 0; i < order.Count; i++)
            {
                var (r, c) = order[(start + i) % order.Count];
                var cell = Worksheet.Cell(r, c, false);
                string text = lastLookIn == XlFindLookIn.xlFormulas ? cell.Formula ?? AsText(cell.Value) : AsText(cell.Value);
                if (text != null && (lastLookAt == XlLookAt.xlPart ? text.Contains(lastFind) : text == lastFind))
                    return lastFound = new Range(Worksheet, r, c, 1, 1);
            }
            return null;
        }

        /// <summary>The last non-blank cell from this cell in a direction (Ctrl+arrow).</summary>
        public Range get_End(XlDirection Direction)
        {
            int dr = Direction == XlDirection.xlDown ? 1 : Direction == XlDirection.xlUp ? -1 : 0;
            int dc = Direction == XlDirection.xlToRight ? 1 : Direction == XlDirection.xlToLeft ? -1 : 0;
            int r = Row, c = Column;
            while (r + dr >= 1 && c + dc >= 1 && r + dr <= _Worksheet.MaxRows && c + dc <= _Worksheet.MaxColumns && Worksheet.Cell(r + dr, c + dc, false)?.Value != null)
            {
                r += dr;
                c += dc;
            }
            return new Range(Worksheet, r, c, 1, 1);
        }

        /// <summary>The block of non-blank cells around this cell.</summary>
        public Range CurrentRegion
        {
            get
            {
                int r1 = Row, c1 = Column, r2 = Row + rows - 1, c2 = Column + cols - 1;
                bool grown = true;
                while (grown)
                {
                    grown = false;
                    if (r1 > 1 && AnyValue(r1 - 1, c1, r1 - 1, c2)) { r1--; grown = true; }
                    if (c1 > 1 && AnyValue(r1, c1 - 1, r2, c1 - 1)) { c1--; grown = true; }
                    if (AnyValue(r2 + 1, c1, r2 + 1, c2)) { r2++; grown = true; }
                    if (AnyValue(r1, c2 + 1, r2, c2 + 1)) { c2++; grown = true; }
                }
                return new Range(Worksheet, r1, c1, r2 - r1 + 1, c2 - c1 + 1);
            }
        }

        bool AnyValue(int r1, int c1, int r2, int c2)
        {
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                    if (Worksheet.Cell(r, c, false)?.Value != null)
                        return true;
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            if (areas != null)
                return areas.SelectMany(a => a.Cast<Range>()).ToList().GetEnumerator();
            if (kind == Kind.Rows)
                return Enumerable.Range(0, rows).Select(i => new Range(Worksheet, Row + i, Column, 1, cols)).GetEnumerator();
            if (kind == Kind.Columns)
                return Enumerable.Range(0, cols).Select(i => new Range(Worksheet, Row, Column + i, rows, 1)).GetEnumerator();
            return Enumerable.Range(0, rows * cols).Select(i => new Range(Worksheet, Row + i / cols, Column + i % cols, 1, 1)).GetEnumerator();
        }

        public override bool Equals(object obj) => obj is Range r && r.Worksheet == Worksheet && r.Row == Row && r.Column == Column && r.rows == rows && r.cols == cols;

        public override int GetHashCode() => Row * 31 + Column;

        void SetFormula(CellData cell, object value)
        {
            string text = value as string;
            if (text != null && text.StartsWith("="))
            {
                cell.Formula = text;
                cell.Value = null;
                return;
            }
            cell.Formula = null;
            double number;
            cell.Value = text != null && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) ? number : value;
        }

        object Get(Func<CellData, object> read)
        {
            if (rows == 1 && cols == 1)
                return read(Worksheet.Cell(Row, Column, false));
            var values = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    values[r + 1, c + 1] = read(Worksheet.Cell(Row + r, Column + c, false));
            return values;
        }

        void Set(object value, Action<CellData, object> write)
        {
            if (value is object[,] values)
            {
                int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
                for (int r = 0; r < rows && r < values.GetLength(0); r++)
                    for (int c = 0; c < cols && c < values.GetLength(1); c++)
                        write(Worksheet.Cell(Row + r, Column + c, true), values[r0 + r, c0 + c]);
                return;
            }
            ForEachCell((r, c) => write(Worksheet.Cell(r, c, true), value));
        }

        void ForEachCell(Action<int, int> action)
        {
            if (areas != null)
            {
                foreach (var area in areas)
                    area.ForEachCell(action);
                return;
            }
            for (int r = Row; r < Row + rows; r++)
                for (int c = Column; c < Column + cols; c++)
                    action(r, c);
        }

        static string AsText(object value)
        {
            if (value == null)
                return "";
            if (value is bool b)
                return b ? "TRUE" : "FALSE";
            if (value is double d)
                return d.ToString(CultureInfo.InvariantCulture);
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        static int Int(object value, int missing)
        {
            return value == null || value is System.Reflection.Missing ? missing : Convert.ToInt32(value);
        }
    }

    /// <summary>Offset[r, c] and Resize[r, c] of a range.</summary>
    public class RangeIndexer
    {
        readonly Func<object, object, Range> get;

        internal RangeIndexer(Func<object, object, Range> get)
        {
            this.get = get;
        }

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public Range this[object RowIndex, object ColumnIndex = null] => get(RowIndex, ColumnIndex);
    }

    /// <summary>_Default[r, c] of a range: one cell.</summary>
    public class CellIndexer
    {
        readonly Range range;

        internal CellIndexer(Range range)
        {
            this.range = range;
        }

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public dynamic this[object RowIndex, object ColumnIndex = null] => range.get__Default(RowIndex, ColumnIndex);
    }

    /// <summary>Address[...] of a range; without brackets, the absolute A1 address.</summary>
    public class AddressIndexer
    {
        readonly Range range;

        internal AddressIndexer(Range range)
        {
            this.range = range;
        }

        public string this[object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null]
            => range.get_Address(RowAbsolute, ColumnAbsolute, ReferenceStyle, External, RelativeTo);

        public static implicit operator string(AddressIndexer address) => address?.range.get_Address();

        public override string ToString() => range.get_Address();

        public override bool Equals(object obj) => obj is AddressIndexer a ? a.ToString() == ToString() : obj is string s && s == ToString();

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(AddressIndexer a, AddressIndexer b) => (object)a == null ? (object)b == null : a.Equals(b);

        public static bool operator !=(AddressIndexer a, AddressIndexer b) => !(a == b);
    }

    public class Areas : IEnumerable
    {
        readonly List<Range> areas;

        internal Areas(List<Range> areas)
        {
            this.areas = areas;
        }

        public int Count => areas.Count;

        [System.Runtime.CompilerServices.IndexerName("_Index")]

        public Range this[object Index] => areas[Convert.ToInt32(Index) - 1];

        public Range Item(object Index) => this[Index];

        public IEnumerator GetEnumerator() => areas.GetEnumerator();
    }

    public class Comment
    {
        string text = "";

        /// <summary>Sets the text when given some; gives the text.</summary>
        public string Text(object Text = null, object Start = null, object Overwrite = null)
        {
            if (Text is string s)
                text = s;
            return text;
        }

        public void Delete()
        {
        }
    }
}
