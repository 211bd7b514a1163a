/*
 * Represents one Excel cell reference as a row, a column, absolute flags and a target worksheet,
 * tied to the active cell it was built from. Text such as 'My Sheet'!$B$12 is parsed into these
 * parts, and ToString formats them back, adding a sheet prefix only when the sheet differs from
 * the active cell's sheet. Move, CtrlJump and RotateAbsFlags then change the position or the flags
 * in answer to arrow keys. CtrlJump finds the edge of a run of filled cells, or the next filled
 * cell, by binary searches that probe the sheet with CountA.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
namespace PrilaNex.net {
    /// <summary>
    /// This is a value type, so Move, CtrlJump and RotateAbsFlags only change the copy they are
    /// called on; callers must keep the struct in a variable and use that variable afterwards.
    /// </summary>
    struct RefCell
    {
        public int Row, Column;
        /// <summary>
        /// SheetNameExplicit decides whether ToString puts the sheet name in front; it is cleared
        /// whenever the reference points at the active cell's own sheet.
        /// </summary>
        public bool RowAbsolute, ColumnAbsolute, SheetNameExplicit;
        public Microsoft.Office.Interop.Excel.Worksheet Sheet;
        /// <summary>
        /// A null ActiveCell or a null Sheet marks the reference as an error, which IsError reports
        /// and ToString prints as an empty string.
        /// </summary>
        public Microsoft.Office.Interop.Excel.Range ActiveCell;
        /// <summary>
        /// Builds a relative reference on the active cell's sheet; a null activeCell leaves Sheet
        /// null, so the result is an error.
        /// </summary>
        public RefCell(Microsoft.Office.Interop.Excel.Range activeCell, int row, int col)
        {
            this.Row = row;
            this.Column = col;
            RowAbsolute = ColumnAbsolute = SheetNameExplicit = false;
            this.ActiveCell = activeCell;
            this.Sheet = (Microsoft.Office.Interop.Excel.Worksheet)(activeCell == null ? null : activeCell.Parent);
        }
        /// <summary>
        /// A null activeCell, or text that fails to parse, leaves ActiveCell null and so gives an
        /// error reference; a sheet name that matches no worksheet leaves Sheet null with the same
        /// result.
        /// </summary>
        public RefCell(Microsoft.Office.Interop.Excel.Range activeCell, string cellReference)
        {
            this.Sheet = null;
            this.ActiveCell = activeCell;
            this.SheetNameExplicit = true;
            this.Row = this.Column = 0;
            this.ColumnAbsolute = this.RowAbsolute = false;
            if (this.ActiveCell == null) return;
            if (!ParseCellReference(cellReference, out string sheetName, out Row, out Column, out this.RowAbsolute, out this.ColumnAbsolute))
            {
                this.ActiveCell = null;
                return;
            }
            if (sheetName == null)
            {
                // The text had no sheet prefix, so the reference lives on the active cell's sheet
                // and prints without one.
                this.Sheet = (Microsoft.Office.Interop.Excel.Worksheet)this.ActiveCell.Parent;
                this.SheetNameExplicit = false;
                return;
            }
            try
            {
                // The lookup throws when no worksheet has this name; the empty catch turns that
                // into a null Sheet, which IsError then reports.
                this.Sheet = (Microsoft.Office.Interop.Excel.Worksheet)this.ActiveCell.Application.Worksheets[sheetName];
            }
            catch { }
            // Naming the active cell's own sheet explicitly still prints as a plain address.
            if (this.Sheet != null && this.Sheet.Name == this.ActiveCell.Parent.Name)
            {
                this.SheetNameExplicit = false;
            }
        }
        /// <summary>
        /// Reads an optional sheet prefix ending at '!', then an optional '$', one to three column
        /// letters, an optional '$' and the row digits. Example: $C$7 gives col 3 and row 7, both
        /// absolute; AB3 gives col 28 (1*26+2) and row 3. The default limits are row 1048576 and
        /// column 16384, which is XFD (24*676 + 6*26 + 4).
        /// </summary>
        public static bool ParseCellReference(string cellReference, out string sheetName, out int row, out int col, out bool rowAbs, out bool colAbs, int lastRow = 1048576, int lastColumn = 16384)
        {
            sheetName = null;
            rowAbs = colAbs = false;
            // isColumn stays true while column letters may still follow; a second '$' or the first
            // digit ends the column part.
            bool isColumn = true;
            col = row = 0;
            if (string.IsNullOrEmpty(cellReference)) return false;
            int i = cellReference.IndexOf('!');
            if (i >= 0)
            {
                sheetName = cellReference.Substring(0, i);
                // A quoted name like 'My Sheet' loses its quotes, and doubled quotes inside it
                // become single ones. A lone quote is kept as is.
                if (sheetName.Length >= 2 && sheetName[0] == '\'' && sheetName.Last() == '\'')
                {
                    sheetName = sheetName.Substring(1, sheetName.Length - 2).Replace("''", "'");
                }
                cellReference = cellReference.Substring(i + 1);
                if (cellReference.Contains('!')) return false;
            }
            cellReference = cellReference.ToUpperInvariant();
            // dollarCount counts the leading '$' plus each column letter, so a digit is accepted
            // only after at least one of these.
            int letterCount = 0, dollarCount = 0;
            foreach (char c in cellReference)
            {
                if (c == '$')
                {
                    // A '$' after the row digits have started makes the reference invalid.
                    if (isColumn == false) return false;
                    if (dollarCount == 0)
                    {
                        dollarCount++;
                        colAbs = true;
                    }
                    else
                    {
                        // A '$' that comes after the leading '$' or after letters marks the row as
                        // absolute and closes the column part.
                        isColumn = false;
                        letterCount++;
                        rowAbs = true;
                    }
                }
                else if (char.IsLetter(c))
                {
                    if (isColumn == true)
                    {
                        // Letters are base 26 with A as 1: ABC gives (1*26+2)*26+3 = 731.
                        col = col * 26 + (c - 'A' + 1);
                        dollarCount++;
                        // The leading '$' was counted in dollarCount too, so it is subtracted
                        // here; a fourth letter fails.
                        if (dollarCount - (colAbs ? 1 : 0) > 3) return false;
                    }
                    else return false;
                }
                else if (dollarCount > 0 && char.IsDigit(c))
                {
                    if (isColumn == true) isColumn = false;
                    row = row * 10 + (c - '0');
                    // The limit is checked after each digit, so a long run of digits is rejected
                    // before the int can overflow.
                    if (row > lastRow) return false;
                    letterCount++;
                }
                else return false;
            }
            // Both parts are required, so a bare column such as B or a bare row such as $5 fails.
            if (row == 0 || col == 0 || row > lastRow || col > lastColumn) return false;
            return true;
        }
        public bool IsError()
        {
            return this.ActiveCell == null || this.Sheet == null;
        }
        public override string ToString()
        {
            if (IsError())
            {
                return string.Empty;
            }
            string s = ReferenceHelpers.RowColToAddress(Row, Column, RowAbsolute, ColumnAbsolute);
            if (SheetNameExplicit)
            {
                // Only names of letters, digits and underscores that do not start with a digit
                // are left unquoted. Apostrophes inside a quoted name are doubled.
                if (Sheet.Name.All(ch => char.IsLetterOrDigit(ch) || ch == '_') && !char.IsDigit(Sheet.Name[0])) return Sheet.Name + '!' + s;
                return '\'' + Sheet.Name.Replace("'", "''") + "'!" + s;
            }
            return s;
        }
        /// <summary>
        /// Steps jump rows or columns at a time in the direction of k and passes over hidden ones.
        /// It returns false without moving when the walk leaves the sheet or k is not an arrow key.
        /// Example: at row 5 going Up by 1 with row 4 hidden, it lands on row 3.
        /// </summary>
        public bool Move(Key k, int jump)
        {
            int j;
            switch (k)
            {
                case Key.Up:
                    // The j > 0 test comes first, so Rows[0] is never indexed.
                    for (j = this.Row - jump; j > 0 && this.Sheet.Rows[j].Hidden; j -= jump) { }
                    if (j < 1) return false;
                    this.Row = j;
                    return true;
                case Key.Down:
                    for (j = this.Row + jump; j <= this.Sheet.Rows.Count && this.Sheet.Rows[j].Hidden; j += jump) { }
                    if (j > this.Sheet.Rows.Count) return false;
                    this.Row = j;
                    return true;
                case Key.Left:
                    for (j = this.Column - jump; j > 0 && this.Sheet.Columns[j].Hidden; j -= jump) { }
                    if (j < 1) return false;
                    this.Column = j;
                    return true;
                case Key.Right:
                    for (j = this.Column + jump; j <= this.Sheet.Columns.Count && this.Sheet.Columns[j].Hidden; j += jump) { }
                    if (j > this.Sheet.Columns.Count) return false;
                    this.Column = j;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Each call moves one step through the cycle $A$1, A$1, $A1, A1 and back to $A$1; it
        /// always returns true.
        /// </summary>
        public bool RotateAbsFlags()
        {
            if (this.ColumnAbsolute)
            {
                if (this.RowAbsolute)
                {
                    this.ColumnAbsolute = false;
                }
                else
                {
                    this.ColumnAbsolute = this.RowAbsolute = false;
                }
            }
            else
            {
                if (this.RowAbsolute)
                {
                    this.ColumnAbsolute = true;
                    this.RowAbsolute = false;
                }
                else
                {
                    this.ColumnAbsolute = this.RowAbsolute = true;
                }
            }
            return true;
        }
        private bool IsBlankCell()
        {
            return this.Sheet.Cells[this.Row, this.Column].Value == null;
        }
        /// <summary>
        /// Counts the non-empty cells in rows start..end of the current column with one CountA
        /// call; the jump methods use it to probe the sheet in a binary search instead of reading
        /// the cells one by one.
        /// </summary>
        private int RowWiseNonBlankCount(int start, int end) {
            return (int)this.ActiveCell.Application.WorksheetFunction.CountA(this.Sheet.Range[this.Sheet.Cells[start, this.Column], this.Sheet.Cells[end, this.Column]]);
        }
        private int ColumnWiseNonBlankCount(int start, int end)
        {
            return (int)this.ActiveCell.Application.WorksheetFunction.CountA(this.Sheet.Range[this.Sheet.Cells[this.Row, start], this.Sheet.Cells[this.Row, end]]);
        }
        /// <summary>
        /// Moves from a blank cell to the nearest filled cell in direction k. If there is none, it
        /// goes to the first or last row or column; at that edge the position stays where it is.
        /// </summary>
        private bool CtrlJumpFromBlankCell(Key k)
        {
            switch (k)
            {
                case Key.Up:
                    int rowBegin = 1;
                    int rowEnd = this.Row;
                    // Rows rowEnd..Row stay all blank, and rowBegin is the candidate answer.
                    // Example: at Row 10 with only row 4 filled, the probes are 5 (blank, end=5),
                    // 3 (filled, begin=3) and 4 (filled, begin=4), ending on row 4; with nothing
                    // filled it ends on row 1.
                    while (rowBegin + 1 < rowEnd)
                    {
                        int mid = (rowBegin + rowEnd) / 2;
                        if (this.RowWiseNonBlankCount(mid, this.Row) == 0) rowEnd = mid;
                        else rowBegin = mid;
                    }
                    this.Row = rowBegin;
                    break;
                case Key.Down:
                    {
                        rowBegin = this.Row;
                        rowEnd = this.Sheet.Rows.Count;
                        // Mirror of Up: rows Row..rowBegin stay blank, and rowEnd ends as the
                        // first row whose range holds a filled cell, or as the last row of the
                        // sheet.
                        while (rowBegin + 1 < rowEnd)
                        {
                            int mid = (rowBegin + rowEnd) / 2;
                            if (this.RowWiseNonBlankCount(this.Row, mid) != 0) rowEnd = mid;
                            else rowBegin = mid;
                        }
                        this.Row = rowEnd;
                        break;
                    }
                case Key.Left:
                    int columnBegin = 1;
                    int columnEnd = this.Column;
                    // Same search as the Up case, run over the columns of the current row.
                    while (columnBegin + 1 < columnEnd)
                    {
                        int mid = (columnBegin + columnEnd) / 2;
                        if (this.ColumnWiseNonBlankCount(mid, this.Column) == 0) columnEnd = mid;
                        else columnBegin = mid;
                    }
                    this.Column = columnBegin;
                    break;
                case Key.Right:
                    {
                        columnBegin = this.Column;
                        columnEnd = this.Sheet.Columns.Count;
                        while (columnBegin + 1 < columnEnd)
                        {
                            int mid = (columnBegin + columnEnd) / 2;
                            if (this.ColumnWiseNonBlankCount(this.Column, mid) != 0) columnEnd = mid;
                            else columnBegin = mid;
                        }
                        this.Column = columnEnd;
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// From a blank cell, or when the next cell is blank, it goes to the next filled cell;
        /// inside a run of filled cells it goes to the far end of that run. It returns false,
        /// without moving, when the first one-cell Move fails at the sheet edge.
        /// </summary>
        public bool CtrlJump(Key k)
        {
            if (this.IsBlankCell()) return this.CtrlJumpFromBlankCell(k);
            // The first step uses Move, so hidden rows or columns next to the cell are passed over
            // before the neighbour is tested.
            if (!this.Move(k, 1)) return false;
            if (this.IsBlankCell()) return this.CtrlJumpFromBlankCell(k);
            switch (k)
            {
                case Key.Up:
                    int rowIni = this.Row;
                    int rowBegin = 0;
                    // rowBegin 0 stands for a row before the sheet; the search keeps the smallest
                    // rowIni for which CountA over rowIni..Row equals the number of rows, so all
                    // of them are filled. Example: at Row 8 with rows 5..8 filled, probe 4 counts
                    // 4 of 5 (begin=4), probe 6 counts 3 of 3 (ini=6), probe 5 counts 4 of 4
                    // (ini=5), ending on row 5.
                    while (rowIni > rowBegin + 1)
                    {
                        int mid = (rowIni + rowBegin) / 2;
                        if (this.RowWiseNonBlankCount(mid, this.Row) == this.Row - mid + 1) rowIni = mid;
                        else rowBegin = mid;
                    }
                    this.Row = rowIni;
                    break;
                case Key.Left:
                    int columnIni = this.Column;
                    int columnBegin = 0;
                    while (columnIni > columnBegin + 1)
                    {
                        int mid = (columnIni + columnBegin) / 2;
                        if (this.ColumnWiseNonBlankCount(mid, this.Column) == this.Column - mid + 1) columnIni = mid;
                        else columnBegin = mid;
                    }
                    this.Column = columnIni;
                    break;
                case Key.Down:
                    rowIni = this.Row;
                    // Rows.Count + 1 is a sentinel just past the last row, so a filled run that
                    // reaches the bottom ends on the last row.
                    int lastRow = this.Sheet.Rows.Count + 1;
                    while (rowIni + 1 < lastRow)
                    {
                        int mid = (rowIni + lastRow) / 2;
                        if (this.RowWiseNonBlankCount(this.Row, mid) == mid - this.Row + 1) rowIni = mid;
                        else lastRow = mid;
                    }
                    this.Row = rowIni;
                    break;
                case Key.Right:
                    columnIni = this.Column;
                    // Columns.Count + 1 is the same kind of sentinel, one past the last column.
                    int lastColumn = this.Sheet.Columns.Count + 1;
                    while (columnIni + 1 < lastColumn)
                    {
                        int mid = (columnIni + lastColumn) / 2;
                        if (this.ColumnWiseNonBlankCount(this.Column, mid) == mid - this.Column + 1) columnIni = mid;
                        else lastColumn = mid;
                    }
                    this.Column = columnIni;
                    break;
                default:
                    return false;
            }
            return true;
        }
    }
}
