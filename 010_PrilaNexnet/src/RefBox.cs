/*
 * RefBox holds a rectangular range on one worksheet as two 1-based RefCell corners, Start at
 * top-left and End at bottom-right. It can be built from reference text, an Excel selection,
 * 0-based Area values, a list of cells or a single cell. It supports keyboard-style editing of
 * that range: plain moves and Shift-resizes, Ctrl jumps over blocks of data, and Home/End-style
 * resizes. It also supports region extension through CalculationHandler, overlay highlighting, and
 * conversion back to an Excel Range or an Area. A null ActiveCell marks the error state; callers
 * should test IsError before any member that reads Sheet or ActiveCell. Row and column numbers are
 * shifted by one when passed to Area, XLREFX or the overlay layer, which all count from 0.
 */
using System;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace PrilaNex.net
{
    /// <summary>
    /// A value type, so assigning a RefBox (as the region and CtrlJump code does with this) gives
    /// an independent struct that can be edited without changing the original box.
    /// </summary>
    internal struct RefBox
    {
        /// <summary>
        /// Start is the top-left corner and End the bottom-right, both 1-based; Rows and Cols
        /// assume Start is not past End.
        /// </summary>
        public RefCell Start, End;
        /// <summary>
        /// Reads the sheet from Start only, but writes it to both corners so they keep naming the
        /// same worksheet.
        /// </summary>
        public Worksheet Sheet
        {
            get
            {
                return Start.Sheet;
            }
            set
            {
                Start.Sheet = End.Sheet = value;
            }
        }
        /// <summary>
        /// The setter changes only Start's flag, so code that reads End's flag does not see changes
        /// made through this property.
        /// </summary>
        public bool SheetNameExplicit
        {
            get { return Start.SheetNameExplicit; }
            set { Start.SheetNameExplicit = value; }
        }
        /// <summary>
        /// The error test reads this getter, so setting it to null through the setter (both
        /// corners) is how parsing marks a box as failed.
        /// </summary>
        public Range ActiveCell
        {
            get
            {
                return Start.ActiveCell;
            }
            set
            {
                Start.ActiveCell = End.ActiveCell = value;
            }
        }
        /*
         * Creates a RefBox variable from a string.
         * Unlike creating a box from Y/X region of Excel, can be used anytime (no need for active selection).
         * As same as creating from an excel selection, the front cell is the reference point
         * Options :   1) Multiselect :    ',' separated eg RefBox A,B = RefBox(A ; B)
         *             2) Selectionselect: ':' separated eg RefBox A:B = RefBox(<starting point of A> ; <ending point of B>)
         *             3) Active Sheet Case: cell reference doesn't have sheet mentioned
         *             4) Cross Sheet Case: cell reference explicitly mentions sheet eg "RefBox Sheet1!A1 = RefBox A1 but reference sheet = Sheet1"
         */
        public RefBox(Range activeCell, string cellReference)
        {

            // With no active cell or no text, the result is a 0,0 box; if activeCell is null,
            // IsError will also report it as failed.
            if (activeCell == null || string.IsNullOrEmpty(cellReference))
            {
                Start = new RefCell(activeCell, 0, 0);
                End = new RefCell(activeCell, 0, 0);
                ActiveCell = activeCell;
                return;
            }
            // Sentinel corners: the first parsed cell always wins the Min/Max below, so the box
            // starts as exactly that cell.
            Start = new RefCell(activeCell, int.MaxValue, int.MaxValue);
            End = new RefCell(activeCell, int.MinValue, int.MinValue);
            ActiveCell = activeCell;
            SheetNameExplicit = true;
            // Only ':' separates pieces; each piece is parsed on its own against the active cell.
            var range = cellReference.Split(':');
            for (int i = 0; i < range.Length; i++)
            {
                RefCell temp = new RefCell(ActiveCell, range[i]);
                // One unreadable piece fails the whole reference; the corners are left as they
                // were when parsing stopped.
                if (temp.IsError())
                {
                    ActiveCell = null;
                    return;
                }
                // The first piece decides the sheet, the explicit-sheet flag and the $ flags for
                // both corners.
                if (i == 0)
                {
                    End.RowAbsolute = Start.RowAbsolute = temp.RowAbsolute;
                    End.ColumnAbsolute = Start.ColumnAbsolute = temp.ColumnAbsolute;
                    Sheet = temp.Sheet;
                    SheetNameExplicit = temp.SheetNameExplicit;
                }
                else
                {
                    // A later piece may omit the sheet, but if it names one it must match the
                    // first piece's sheet; otherwise the box is an error.
                    if (temp.SheetNameExplicit && Sheet.Name != temp.Sheet.Name)
                    {
                        ActiveCell = null;
                        return;
                    }
                    // The last piece's $ flags replace End's. Middle pieces of a text like
                    // A1:B2:C3 only widen the box.
                    if (i == range.Length - 1)
                    {
                        End.RowAbsolute = temp.RowAbsolute;
                        End.ColumnAbsolute = temp.ColumnAbsolute;
                    }
                }
                // Grow the bounding box so the corners are normalised whatever the order. For
                // example, "B3:A1" gives Start (1,1) and End (3,2).
                Start.Row = Math.Min(Start.Row, temp.Row);
                Start.Column = Math.Min(Start.Column, temp.Column);
                End.Row = Math.Max(End.Row, temp.Row);
                End.Column = Math.Max(End.Column, temp.Column);
            }
        }
        

        /*
         * Creates a RefBox variable from the input references
         * Sheet, SheetNameExplicit variables have to be set later.
         */
        public RefBox(Range activeCell, int startRow, int startCol, int endRow, int endCol)
        {
            // Sheet is set only when activeCell is given; an ErrorBox built with null keeps
            // whatever sheet RefCell leaves it with.
            Start = new RefCell(activeCell, startRow, startCol);
            End = new RefCell(activeCell, endRow, endCol);
            if (activeCell != null)
                Sheet = activeCell.Parent;
            SheetNameExplicit = false;
        }

        /*
         * Creates a RefBox variable from an excel selection
         * The front Cell is the reference (in case of single/multiple adjacent cells)
         */
        public RefBox(Range activeCell, Range selection)
        {
            // End is derived from the size of the selection. For example, a selection at row 2,
            // column 2 with 4 rows and 3 columns gives End (5,4), that is B2:D5.
            Start = new RefCell(activeCell, selection.Row, selection.Column);
            End = new RefCell(activeCell, selection.Row + selection.Rows.Count - 1, selection.Column + selection.Columns.Count - 1);
            Sheet = selection.Worksheet;
            // The sheet name is marked explicit only when the selection lies on another sheet than
            // the active cell.
            SheetNameExplicit = Sheet.Name != activeCell.Worksheet.Name;
        }
        /*
         * Creates a RefBox variable from an Area(SRData) variable
         */

        public RefBox(Range activeCell, Area area)
        {
            // Area counts from 0, so StartRow 0 and StartCol 0 become cell A1 here.
            Start = new RefCell(activeCell, area.StartRow + 1, area.StartCol + 1);
            End = new RefCell(activeCell, area.EndRow + 1, area.EndCol + 1);
            Sheet = activeCell.Parent;
            SheetNameExplicit = false;
        }

        /*
         * Creates a RefBox variable from a list of RefCells
         * The front Cell is the reference sheet for all the cells
         */
        public RefBox(ListRefCells listofRefs)
        {
            // Same sentinel trick as the string constructor: the corners shrink and grow to the
            // bounding box of every listed cell.
            Start = new RefCell(listofRefs.ActiveCell, int.MaxValue, int.MaxValue);
            End = new RefCell(listofRefs.ActiveCell, int.MinValue, int.MinValue);
            ActiveCell = listofRefs.ActiveCell;
            foreach (RefCell temp in listofRefs.Cells)
            {
                Start.Row = Math.Min(Start.Row, temp.Row);
                Start.Column = Math.Min(Start.Column, temp.Column);
                End.Row = Math.Max(End.Row, temp.Row);
                End.Column = Math.Max(End.Column, temp.Column);
            }
            // The sheet and its flag come from the first cell alone, so the list must hold at
            // least one cell.
            Sheet = listofRefs.Cells[0].Sheet;
            SheetNameExplicit = listofRefs.Cells[0].SheetNameExplicit;
        }
        
        /* 
         * Creates a RefBox from a single cell
         * No cross sheet support, no active cell
         */
        public RefBox(RefCell cell)
        {
            // Both corners are set to the given cell, giving a 1x1 box.
            Start = End = cell;
        }
        public RefBox(Range activeCell, string sheetName, Area area)
        {
            Start = new RefCell(activeCell, area.StartRow + 1, area.StartCol + 1);
            End = new RefCell(activeCell, area.EndRow + 1, area.EndCol + 1);
            ActiveCell = activeCell;
            // The sheet is found by name in the active workbook, so the name must exist there.
            Sheet = activeCell.Application.ActiveWorkbook.Worksheets[sheetName];
            // The sheet name is marked explicit only when the target sheet differs from the one
            // holding the active cell.
            SheetNameExplicit = Sheet.Name != activeCell.Parent.Name;

        }
        /// <summary>
        /// The error state is only the lack of an active cell; the corner values say which error
        /// text ToString shows.
        /// </summary>
        public bool IsError()
        {
            return ActiveCell == null;
        }
        /// <summary>
        /// The row -1 marker makes ToString show "#NULL!" for this box.
        /// </summary>
        public RefBox ErrorBox()
        {
            return new RefBox(null, -1, -1, -1, -1);
        }
        /// <summary>
        /// Uses Excel's COUNTA over the box, so cells holding formulas that return "" still count
        /// as filled; needs a non-error box.
        /// </summary>
        public bool IsEmpty()
        {
            return ActiveCell.Application.WorksheetFunction.CountA(RangeInExcel()) == 0;
        }
        /// <summary>
        /// Inclusive count. For example, rows 3..7 give 5.
        /// </summary>
        public int Rows()
        {
            return End.Row - Start.Row + 1;
        }
        
        public int Cols()
        {
            return End.Column - Start.Column + 1;
        }

        /// <summary>
        /// An error box prints an Excel error literal instead of a reference: "#NULL!" when
        /// Start.Row is -1, as from ErrorBox, and "#VALUE!" for any other failed box, such as the
        /// -2 region result.
        /// </summary>
        public override string ToString()
        {
            if (IsError())
            {
                if(Start.Row == -1)
                    return "#NULL!";
                else
                    return "#VALUE!";
            }
            // A single cell prints without the ':' part.
            if (Rows() == 1 && Cols() == 1)
                return Start.ToString();
            return Start.ToString() + ":" + End.ToString();
        }

        /// <summary>
        /// Both corners shift together. If Start cannot move, End is not tried; if End fails after
        /// Start moved, Start stays moved.
        /// </summary>
        public bool Move(Key k, int jump)
        {
            return Start.Move(k, jump) && End.Move(k, jump);
        }

        /// <summary>
        /// The result of Start's move is ignored; the box always collapses onto Start afterwards.
        /// </summary>
        public void StartMove(Key k, int jump)
        {
            Start.Move(k, jump);
            End = Start;
        }
        /// <summary>
        /// Shift+arrow resize. In normalty, Row=true means the bottom edge is the one that moves
        /// and false means the top edge; Col=true means the right edge and false the left. A
        /// one-line box resets the flag toward the key's direction so it grows that way.
        /// </summary>
        public bool Resize(RowColNormal normalty, Key k, int jump)
        {
            switch (k)
            {
                case Key.Up:    //left-top
                    // A single row cannot shrink upward, so the top edge becomes the moving one
                    // and grows up.
                    if (Rows() == 1)
                    {
                        normalty.Row = false;
                        return Start.Move(Key.Up, jump);    //single line select
                    }
                    if (normalty.Row)
                    {
                        // The move is tried on temp first, so End is untouched when it fails.
                        RefCell temp = End;
                        if (!temp.Move(Key.Up, jump))
                            return false;
                        // Shrinking stops at the top row. For example, rows 3..7 with jump 6 give
                        // temp row 1, so End becomes 3 and one row is left.
                        if (temp.Row < Start.Row)
                            End.Row = Start.Row;
                        else
                            End.Row = temp.Row;
                        return true;
                    }
                    else
                        return Start.Move(Key.Up, jump);
                case Key.Down:  //left-bottom
                    // A single row grows downward from its bottom edge.
                    if (Rows() == 1)
                    {
                        normalty.Row = true;
                        return End.Move(Key.Down, jump);    //single line select
                    }
                    if (normalty.Row)
                        return End.Move(Key.Down, jump);
                    else
                    {
                        // Shrinks from the top; Start is not moved past End. For example, rows
                        // 3..7 with jump 9 leave Start at 7.
                        RefCell temp = Start;
                        if (!temp.Move(Key.Down, jump))
                            return false;
                        if (temp.Row > End.Row)
                            Start.Row = End.Row;
                        else
                            Start.Row = temp.Row;
                        return true;
                    }
                // Same logic as Up, applied to columns: a single column grows left; otherwise the
                // right edge shrinks but not past Start.Column.
                case Key.Left:  //bottom-left
                    if (Cols() == 1)
                    {
                        normalty.Col = false;
                        return Start.Move(Key.Left, jump);    //single line select
                    }
                    if (normalty.Col)
                    {
                        RefCell temp = End;
                        if (!temp.Move(Key.Left, jump))
                            return false;
                        if (temp.Column < Start.Column)
                            End.Column = Start.Column;
                        else
                            End.Column = temp.Column;
                        return true;
                    }
                    else
                        return Start.Move(Key.Left, jump);
                // Mirror of Down for columns: the right edge grows, or the left edge shrinks but
                // not past End.Column.
                case Key.Right: //top-right
                    if (Cols() == 1)
                    {
                        normalty.Col = true;
                        return End.Move(Key.Right, jump);    //single line select
                    }
                    if (normalty.Col)
                        return End.Move(Key.Right, jump);
                    else
                    {
                        RefCell temp = Start;
                        if (!temp.Move(Key.Right, jump))
                            return false;
                        if (temp.Column > End.Column)
                            Start.Column = End.Column;
                        else
                            Start.Column = temp.Column;
                        return true;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Scrolls to viewCell instead of the box itself, then draws the box on the overlay. The
        /// overlay takes 0-based bounds, and replace passes 1 so the earlier highlight is swapped
        /// out.
        /// </summary>
        public void Highlight(bool tryCenter, RefCell viewCell, int direction, bool replace = true)
        {
            if (IsError()) return;

            DisplayHelper.ScrollIntoView((viewCell.Sheet.Cells[viewCell.Row, viewCell.Column] as Range),
                    tryCenter, direction);

            // The ?. skips drawing when no overlay layer is current; the scroll above still
            // happens.
            OverlayLayer.Current?._addRange(
                Sheet.Name,
                Start.Row - 1, End.Row - 1,
                Start.Column - 1, End.Column - 1,
                replace ? 1 : 0, 0);
        }
        /// <summary>
        /// Like the first overload but scrolls the box's own range, and lets the caller choose the
        /// colour.
        /// </summary>
        public void Highlight(bool tryCenter, int direction, bool replace = true, int color = 0)
        {
            if (IsError()) return;

            DisplayHelper.ScrollIntoView(
                RangeInExcel(),
                tryCenter,
                direction);

            OverlayLayer.Current?._addRange(
                Sheet.Name,
                Start.Row - 1, End.Row - 1,
                Start.Column - 1, End.Column - 1,
                replace ? 1 : 0, color);
        }
        /// <summary>
        /// Draws without scrolling and always passes 0 for replace, so the box is added next to
        /// existing highlights.
        /// </summary>
        public void HighlightScrollLess(int color = 0)
        {
            if (IsError()) return;

            OverlayLayer.Current?._addRange(
                Sheet.Name,
                Start.Row - 1, End.Row - 1,
                Start.Column - 1, End.Column - 1,
                0, color);
        }
        /// <summary>
        /// Scrolls only; an error box is ignored because it has no range to show.
        /// </summary>
        public void ScrollIntoView(bool tryCentre, int direction)
        {
            if (IsError()) return;
            DisplayHelper.ScrollIntoView(RangeInExcel(), tryCentre, direction);
        }
        /// <summary>
        /// Steps to the next or previous sheet, skipping any that are not plainly visible, such as
        /// hidden ones. It returns false and leaves the box unchanged when the end of the workbook
        /// is reached.
        /// </summary>
        public bool SheetChange(bool forward)
        {
            if (Sheet == null)  return false;
            Worksheet temp = Sheet;
            do
            {
                temp = forward ? temp.Next : temp.Previous;
            } while (temp != null && temp.Visible != XlSheetVisibility.xlSheetVisible);
            if (temp == null)   return false;
            // A sheet name is needed in the reference only when the new sheet differs from the one
            // holding the active cell.
            SheetNameExplicit = temp.Name != ActiveCell.Parent.Name;
            Sheet = temp;
            return true;
        }
        /// <summary>
        /// Moves the box to a given sheet. Only the current Sheet is checked for null; newSheet
        /// must be non-null.
        /// </summary>
        public bool SheetChange(Worksheet newSheet)
        {
            if (Sheet == null)  return false;
            SheetNameExplicit = newSheet.Name != ActiveCell.Parent.Name;
            Sheet = newSheet;
            return true;
        }
        /// <summary>
        /// Returns the row and column counts of the pane showing this box, as computed by
        /// GetGridSize.
        /// </summary>
        public Tuple<int, int> SheetGridSize()
        {
            dynamic range = Sheet.Range[Sheet.Cells[Start.Row, Start.Column], Sheet.Cells[End.Row, End.Column]];
            return GetGridSize(range);
        }

        /// <summary>
        /// Looks for the first pane of the active window whose visible area overlaps the range. It
        /// returns one less than that pane's visible rows and columns, for example (29,14) for 30
        /// rows and 15 columns, or (1,1) if no pane overlaps.
        /// </summary>
        public static Tuple<int,int> GetGridSize(Range range)
        {
            Tuple<int, int> ret = Tuple.Create(1, 1);
            Application App = range.Application;
            int paneCount = App.ActiveWindow.Panes.Count;
            for (int i = 1; i <= paneCount; i++)
            {
                //pane 1 and 3 are skipped if FreezePanes sheet
                //with four frozen panes only the 4th pane is checked
                if (App.ActiveWindow.FreezePanes && (i == 1 || i == 3 || (paneCount == 4 && i < 4)))
                    continue;
                Microsoft.Office.Interop.Excel.Pane pane = App.ActiveWindow.Panes[i];
                // Intersect returning null means this pane shows none of the range, so the next
                // pane is tried.
                if (App.Intersect(range, pane.VisibleRange) != null)
                {
                    ret = Tuple.Create(pane.VisibleRange.Rows.Count - 1, pane.VisibleRange.Columns.Count - 1);
                    break;
                }
            }
            return ret;
        }

        /// <summary>
        /// Checks only Start.Row across the box's columns, so it is meant for one-row strips like
        /// those CtrlJump builds.
        /// </summary>
        private bool IsRowBlank() 
        {
            return RowWiseNonBlankCount(Start.Row, Start.Row) == 0;
        }

        private bool IsColumnBlank() 
        {
            return ColumnWiseNonBlankCount(Start.Column, Start.Column) == 0;
        }
        /// <summary>
        /// COUNTA over rows start..end, limited to the box's columns; Excel returns a double, hence
        /// the cast.
        /// </summary>
        private int RowWiseNonBlankCount(int start, int end)
        {
            return (int)ActiveCell.Application.WorksheetFunction.
                CountA(Sheet.Range[Sheet.Cells[start, Start.Column], Sheet.Cells[end, End.Column]]);
        }

        private int ColumnWiseNonBlankCount(int start, int end)
        {
            return (int)ActiveCell.Application.WorksheetFunction
                .CountA(Sheet.Range[Sheet.Cells[Start.Row, start], Sheet.Cells[End.Row, end]]);
        }
        
        /* Ctrl + Key has been pressed and the current position is BLANK*/
        private bool CtrlJumpFromBlankRow(Key k)
        {
            // Binary search over COUNTA of a growing block, which works because a block holding a
            // filled row stays non-empty when it grows. This path is used when the strip's own row
            // is blank, and it writes the result into both corners.
            switch (k)
            {
                case Key.Up:
                    {
                        // Up: rows from high down to Start.Row stay all blank, and the loop ends
                        // with low = high-1. For example, from row 10 with only row 4 filled, mid
                        // 5 sets high 5, mid 3 sets low 3, and mid 4 sets low 4, so the result is
                        // 4; with nothing filled it is row 1.
                        int low = 1, high = Start.Row;
                        while (low + 1 < high)
                        {
                            int mid = (low + high) / 2;
                            if (RowWiseNonBlankCount(mid, Start.Row) == 0)
                                high = mid;
                            else
                                low = mid;
                        }
                        Start.Row = End.Row = low;
                        break;
                    }

                case Key.Down:
                    {
                        // Down: rows Start.Row..low stay all blank and the result is high, the
                        // first filled row below or the sheet's last row. For example, from row 10
                        // with row 15 filled, it stops at 15.
                        int low = Start.Row, high = Sheet.Rows.Count;
                        while (low + 1 < high)
                        {
                            int mid = (low + high) / 2;
                            if (RowWiseNonBlankCount(Start.Row, mid) == 0)
                                low = mid;
                            else
                                high = mid;
                        }
                        Start.Row = End.Row = high;
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Column version of the blank-strip search, using COUNTA over the box's rows and either
        /// column 1 or the sheet's column count as the far limit.
        /// </summary>
        private bool CtrlJumpFromBlankColumn(Key k)
        {
            switch (k)
            {
                case Key.Left:
                    {
                        // Left: ends on the nearest filled column at or before low, or column 1 if
                        // everything to the left is blank.
                        int low = 1, high = Start.Column;
                        while (low + 1 < high)
                        {
                            int mid = (low + high) / 2;
                            if (ColumnWiseNonBlankCount(mid, Start.Column) == 0)
                                high = mid;
                            else
                                low = mid;
                        }
                        Start.Column = End.Column = low;
                        break;
                    }
                case Key.Right:
                    {
                        // Right: ends on the first filled column to the right, or the sheet's last
                        // column.
                        int low = Start.Column, high = Sheet.Columns.Count;
                        while (low + 1 < high)
                        {
                            int mid = (low + high) / 2;
                            if (ColumnWiseNonBlankCount(Start.Column, mid) == 0)
                                low = mid;
                            else
                                high = mid;
                        }
                        Start.Column = End.Column = high;
                        break;
                    }

                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The RefCell is placed on this box's sheet, not on the active cell's sheet, so the jump
        /// reads the right sheet.
        /// </summary>
        private RefCell ExtractCellFromSameSheet(int row, int col)
        {
            return new RefCell(ActiveCell, row, col) { Sheet = Sheet };
        }

        /// <summary>
        /// Ctrl+Up/Down for a one-row strip. It is only called on the temporary strips in CtrlJump
        /// and CtrlResize, so its moves never reach the caller's box until it copies the rows over.
        /// </summary>
        private bool CtrlJumpRow(Key k)
        {
            // Starting in a blank row, jump straight to the next filled row, or to the sheet edge.
            if (IsRowBlank())
                return CtrlJumpFromBlankRow(k);
            // Struct copy of the strip taken before the one-step move, so the jump below can start
            // from the original row.
            RefBox originalBox = this;
            if (!Move(k, 1))
                return false;
            // Filled row followed by a blank one means the strip sits at the edge of a block, so
            // the jump goes to the next block across the gap.
            if (IsRowBlank())
                return CtrlJumpFromBlankRow(k);
            switch (k)
            {
                case Key.Up:
                    {
                        // Inside a block, the jump is decided by RefCell.CtrlJump on the strip's
                        // first column only, starting from the original row.
                        RefCell start = originalBox.ExtractCellFromSameSheet(originalBox.Start.Row, Start.Column);
                        if (!start.CtrlJump(k))
                            return false;
                        Start.Row = End.Row = start.Row;
                        break;
                    }
                case Key.Down:
                    {
                        RefCell end = originalBox.ExtractCellFromSameSheet(originalBox.Start.Row, Start.Column);
                        if (!end.CtrlJump(k))
                            return false;
                        Start.Row = End.Row = end.Row;
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Column twin of CtrlJumpRow, for one-column strips: it handles a blank start and a block
        /// edge with the column search, and otherwise uses RefCell.CtrlJump on the strip's top row.
        /// </summary>
        private bool CtrlJumpColumn(Key k)
        {
            if (IsColumnBlank())
                return CtrlJumpFromBlankColumn(k);
            RefBox originalBox = this;
            if (!Move(k, 1))
                return false;
            if (IsColumnBlank())
                return CtrlJumpFromBlankColumn(k);
            switch (k)
            {
                case Key.Left:
                    {
                        RefCell start = originalBox.ExtractCellFromSameSheet(Start.Row, originalBox.Start.Column);
                        if (!start.CtrlJump(k))
                            return false;
                        Start.Column = End.Column = start.Column;
                        break;
                    }
                case Key.Right:
                    {
                        RefCell end = originalBox.ExtractCellFromSameSheet(Start.Row, originalBox.Start.Column);
                        if (!end.CtrlJump(k))
                            return false;
                        Start.Column = End.Column = end.Column;
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }

        /*
         *  Ctrl + Jump operation on a heap cell
         *  Only Ctrl+Up/Ctrl+Down and Ctrl+Left/Ctrl+Right operations are supported,
         *  but we need other two for the algorithm we use
         */
        public bool CtrlJump(Key k)
        {

            // Ctrl+arrow for a box of any size. The leading and trailing row strips (or column
            // strips) each jump on their own. The box then keeps its height or width and is placed
            // from where the two strips landed.
            switch (k)
            {
                case Key.Up:
                    {
                        // One-row strips for the top and bottom edges of the box, across its full
                        // width.
                        RefBox start = new RefBox(ActiveCell, Start.Row, Start.Column, Start.Row, End.Column);
                        RefBox end = new RefBox(ActiveCell, End.Row, Start.Column, End.Row, End.Column);
                        // The strips take this box's sheet and active cell, so their COUNTA probes
                        // read the same sheet.
                        start.Sheet = Sheet;
                        start.ActiveCell = ActiveCell;
                        end.Sheet = Sheet;
                        end.ActiveCell = ActiveCell;
                        int rows = Rows();

                        // Either strip failing, for example at the sheet edge, aborts the jump
                        // with the box unchanged.
                        if (!start.CtrlJumpRow(k) || !end.CtrlJumpRow(k))
                            return false;

                        // Top-align on the top strip's landing row if it reached row 1, or if the
                        // two landings are farther apart than the box height. For example, a 3-row
                        // box whose strips land on 5 and 12 becomes rows 5..7.
                        if (start.Start.Row == 1 || end.Start.Row - start.Start.Row + 1 > rows)
                        {
                            Start.Row = start.Start.Row;
                            End.Row = Start.Row + rows - 1;
                        }
                        else
                        {
                            RefBox probe = start;
                            // Probe the row where the box's top would sit if its bottom were
                            // aligned to the bottom strip's landing row.
                            probe.Start.Row = probe.End.Row = end.Start.Row - rows + 1;
                            // Too close to the top for a bottom-aligned box, so pin the box to
                            // rows 1..rows.
                            if (probe.Start.Row < 1)
                            {
                                Start.Row = 1;
                                End.Row = rows;
                            }
                            else if (probe.IsRowBlank())
                            {
                                Start.Row = start.Start.Row;
                                End.Row = Start.Row + rows - 1;
                            }
                            else
                            {
                                // The probe row is filled, so the box is bottom-aligned. For
                                // example, a 3-row box whose strips land on 10 and 12 becomes rows
                                // 10..12.
                                Start.Row = probe.Start.Row;
                                End.Row = end.Start.Row;
                            }
                        }
                        break;
                    }
                case Key.Down:
                    {
                        RefBox start = new RefBox(ActiveCell, Start.Row, Start.Column, Start.Row, End.Column);
                        RefBox end = new RefBox(ActiveCell, End.Row, Start.Column, End.Row, End.Column);
                        start.Sheet = Sheet;
                        start.ActiveCell = ActiveCell;
                        end.Sheet = Sheet;
                        end.ActiveCell = ActiveCell;
                        int rows = Rows();

                        if (!start.CtrlJumpRow(k) || !end.CtrlJumpRow(k))
                            return false;

                        // Reaching the sheet's last row bottom-aligns the box there.
                        if (end.Start.Row == Sheet.Rows.Count)
                        {
                            Start.Row = end.Start.Row - rows + 1;
                            End.Row = end.Start.Row;
                        }
                        else
                        {
                            // Same probe as Up. For example, a 3-row box with landings 10 and 14
                            // probes row 12: if it is filled, the box becomes rows 12..14, and if
                            // blank, rows 10..12.
                            RefBox probe = start;
                            probe.Start.Row = probe.End.Row = end.Start.Row - rows + 1;
                            if (probe.Start.Row < 1)
                            {
                                Start.Row = 1;
                                End.Row = rows;
                            }
                            else if (probe.IsRowBlank())
                            {
                                Start.Row = start.Start.Row;
                                End.Row = Start.Row + rows - 1;
                            }
                            else
                            {
                                Start.Row = probe.Start.Row;
                                End.Row = end.Start.Row;
                            }
                        }
                        break;
                    }

                // Column version of the Up case, using left and right column strips: it
                // left-aligns at column 1 or on a wide spread, and otherwise probes cols-1 columns
                // left of the right strip's landing.
                case Key.Left:
                    {
                        RefBox start = new RefBox(ActiveCell, Start.Row, Start.Column, End.Row, Start.Column);
                        RefBox end = new RefBox(ActiveCell, Start.Row, End.Column, End.Row, End.Column);
                        start.Sheet = Sheet;
                        start.ActiveCell = ActiveCell;
                        end.Sheet = Sheet;
                        end.ActiveCell = ActiveCell;
                        int cols = Cols();

                        if (!start.CtrlJumpColumn(k) || !end.CtrlJumpColumn(k))
                            return false;
                        
                        if (start.Start.Column == 1 || end.Start.Column - start.Start.Column + 1 > cols)
                        {
                            Start.Column = start.Start.Column;
                            End.Column = Start.Column + cols - 1;
                        }
                        else
                        {
                            RefBox probe = start;
                            probe.Start.Column = probe.End.Column = end.Start.Column - cols + 1;
                            if (probe.Start.Column < 1)
                            {
                                Start.Column = 1;
                                End.Column = cols;
                            }
                            else if (probe.IsColumnBlank())
                            {
                                Start.Column = start.Start.Column;
                                End.Column = Start.Column + cols - 1;
                            }
                            else
                            {
                                Start.Column = probe.Start.Column;
                                End.Column = end.Start.Column;
                            }
                        }
                        break;
                    }
                // Column version of the Down case: reaching the last column right-aligns the box
                // there; otherwise the same probe decides between the left strip's landing and
                // right alignment.
                case Key.Right:
                    {
                        RefBox start = new RefBox(ActiveCell, Start.Row, Start.Column, End.Row, Start.Column);
                        RefBox end = new RefBox(ActiveCell, Start.Row, End.Column, End.Row, End.Column);
                        start.Sheet = Sheet;
                        start.ActiveCell = ActiveCell;
                        end.Sheet = Sheet;
                        end.ActiveCell = ActiveCell;
                        int cols = Cols();

                        if (!start.CtrlJumpColumn(k) || !end.CtrlJumpColumn(k))
                            return false;

                        if (end.Start.Column == Sheet.Columns.Count)
                        {
                            Start.Column = end.Start.Column - cols + 1;
                            End.Column = end.Start.Column;
                        }
                        else
                        {
                            RefBox probe = start;
                            probe.Start.Column = probe.End.Column = end.Start.Column - cols + 1;
                            if (probe.Start.Column < 1)
                            {
                                Start.Column = 1;
                                End.Column = cols;
                            }
                            else if (probe.IsColumnBlank())
                            {
                                Start.Column = start.Start.Column;
                                End.Column = Start.Column + cols - 1;
                            }
                            else
                            {
                                Start.Column = probe.Start.Column;
                                End.Column = end.Start.Column;
                            }
                        }
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }

        /* 
         *  Ctrl + Resize operation
         *  Only Ctrl+Up/Ctrl+Down and Ctrl+Left/Ctrl+Right operations are supported as per TYPE 1 Ctrl Resize
         */
        public bool CtrlResize(RowColNormal normalty, Key k)
        {
            // Ctrl+Shift+arrow. Only the edge that normalty marks as moving jumps; if a shrinking
            // edge would cross the fixed one, the box collapses to one line and the moving edge
            // switches.
            switch(k)
            {
                case Key.Up:
                    {
                        // A single row can only grow upward, so the top edge becomes the moving
                        // one.
                        if (Rows() == 1)
                            normalty.Row = false;
                        if (!normalty.Row)
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, Start.Column, Start.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpRow(k))
                                return false;
                            Start.Row = edge.Start.Row;
                        }
                        else
                        {
                            RefBox edge = new RefBox(ActiveCell, End.Row, Start.Column, End.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            // The bottom edge jumps up; landing at or above the top collapses the
                            // box onto its top row, and the top edge becomes the moving one.
                            if (!edge.CtrlJumpRow(k))
                                return false;
                            if (edge.Start.Row <= Start.Row)
                            {
                                End.Row = Start.Row;
                                normalty.Row = false;
                            }
                            else
                                End.Row = edge.Start.Row;
                        }
                        break;
                    }
                case Key.Down:
                    {
                        // A single row grows downward from the bottom edge.
                        if (Rows() == 1)
                            normalty.Row = true;
                        if (normalty.Row)
                        {
                            RefBox edge = new RefBox(ActiveCell, End.Row, Start.Column, End.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpRow(k))
                                return false;
                            End.Row = edge.Start.Row;
                        }
                        else
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, Start.Column, Start.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            // The top edge jumps down; landing at or below the bottom collapses
                            // the box onto its bottom row, and the bottom edge becomes the moving
                            // one.
                            if (!edge.CtrlJumpRow(k))
                                return false;
                            if (edge.Start.Row >= End.Row)
                            {
                                normalty.Row = true;
                                Start.Row = End.Row;
                            }
                            else
                                Start.Row = edge.Start.Row;
                        }
                        break;
                    }
                // Column version of Up: the left edge grows, or the right edge shrinks and
                // collapses onto the left column if it would cross it.
                case Key.Left:
                    {
                        if (Cols() == 1)
                            normalty.Col = false;
                        if (!normalty.Col)
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, Start.Column, End.Row, Start.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpColumn(k))
                                return false;
                            Start.Column = edge.Start.Column;
                        }
                        else
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, End.Column, End.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpColumn(k))
                                return false;
                            
                            if (edge.Start.Column <= Start.Column)
                            {
                                End.Column = Start.Column;
                                normalty.Col = false;
                            }
                            else
                                End.Column = edge.Start.Column;
                        }
                        break;
                    }
                // Column version of Down: the right edge grows, or the left edge shrinks and
                // collapses onto the right column if it would cross it.
                case Key.Right:
                    {
                        if (Cols() == 1)
                            normalty.Col = true;
                        if (normalty.Col)
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, End.Column, End.Row, End.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpColumn(k))
                                return false;
                            End.Column = edge.Start.Column;
                        }
                        else
                        {
                            RefBox edge = new RefBox(ActiveCell, Start.Row, Start.Column, End.Row, Start.Column);
                            edge.Sheet = Sheet;
                            edge.ActiveCell = ActiveCell;
                            if (!edge.CtrlJumpColumn(k))
                                return false;
                            if (edge.Start.Column >= End.Column)
                            {
                                Start.Column = End.Column;
                                normalty.Col = true;
                            }
                            else
                                Start.Column = edge.Start.Column;
                        }
                        break;
                    }
                default:
                    return false;
            }
            return true;
        }

        /* Function For Shift+Ctrl+Home Keyboard Shortcut
         * Starts the selection from (Start.Row, 1), constants both Start(TopLeft) & End(BottomRight) points
         */
        public bool JumpToFirstCol()
        {
            // Returns false with no change when the box already starts in column 1.
            if (Start.Column == 1)
                return false;
            // Shifts the box to column 1 keeping its width. For example, columns 3..5 become 1..3.
            End.Column -= Start.Column - 1;
            Start.Column = 1;
            return true;
        }

        /* 
         * Function For Ctrl+Shift+Home Keyboard Shortcut
         * Extends the selection from the selection start to the first column (Start.Row, 1)
         * Doesn't move the point (End constant), selects to the left from the selection start (Start constant)
         */
        public bool ResizeToFirstCol()
        {
            if (Start.Column == 1)
                return false;
            // The left edge goes to column 1 and End stays put, so the box widens.
            Start.Column = 1;
            return true;
        }

        /* 
         * Function For Ctrl+Shift+Home Keyboard Shortcut
         * Extends the selection from the selection start to the a given column
         * Doesn't move the point (End column constant), selects to the left from the selection start constant
         */
        public bool ResizeToCol(int col)
        {
            // End.Column is assigned before the check, so it changes even when false is returned
            // because Start is already in column 1.
            End.Column = col;
            if (Start.Column == 1)
                return false;
            Start.Column = 1;
            return true;
        }

        /* 
         * Function For Shift+Home Keyboard Shortcut
         * Resets the selection to the first cell in a 'non selection start expanding' fashion 
         * FirstCell - (Selection Start's Row, First Column)
         */
        public bool ResizeToFirstRowCol()
        {
            // Start goes to A1 while End stays, so the box grows up and left to the sheet's first
            // cell.
            if (Start.Column == 1 && Start.Row == 1)
                return false;
            Start.Column = 1;
            Start.Row = 1;
            return true;
        }

        /* 
         * Function For Ctrl+Shift+End Keyboard Shortcut
         * Extends the selection from the selection start to the end cell in a 'non selection start expanding' fashion 
         * Last Cell - (Last Row, Last Column) constants both Start(TopLeft) & End(BottomRight) points
         */
        public bool ResizeToLastRowCol(int row, int col)
        {
            // Returns false only when End is already at (row, col); otherwise End is moved there
            // and Start stays.
            if (End.Row == row && End.Column == col)
                return false;
            End.Row = row;
            End.Column = col;
            return true;
        }

        /* Function For Ctrl+Home Keyboard Shortcut
         * Moves the selection to the single cell (Start.Row, 1)
         */
        public bool GoToFirstCol()
        {
            if (Start.Column == 1)
                return false;
            Start.Column = 1;
            // The box collapses to the single cell (Start.Row, 1), dropping any height it had.
            End = Start;
            return true;
        }

        /*
         * Function to return the Range Variable corresponding to a RefBox
         * Needed for all operation including Interfacing with Excel (They work with Range Variable)
         */
        public Range RangeInExcel()
        {
            // Needs a non-null Sheet, so it must not be called on an error box.
            Range start = Sheet.Cells[Start.Row, Start.Column] as Range, end = Sheet.Cells[End.Row, End.Column] as Range;
            return Sheet.Range[start, end];
        }

        /* 
         * Function for RegionDown Keyboard Shortcut or KeyVN Shortcut
         * Extends the referenced RefBox to the last non-empty row with the column constants.
         * Also part_1 fixation done here.
         */
        public RefBox RegionDown()
        {
            // An empty box gives the "#NULL!" error box without calling the region search.
            if (IsEmpty())
                return new RefBox(null, -1, -1, -1, -1);            
            // Passes the box to the region search with every bound moved down by one to 0-based.
            XLREFX input = new XLREFX(Start.Row - 1, End.Row - 1, Start.Column - 1, End.Column - 1);
            XLREFX output = CalculationHandler._RegionDown(Sheet.Name, input);
            
            RefBox ret = this;
            // A rowFirst of -1 from the search becomes "#NULL!"; -2 becomes a box that ToString
            // shows as "#VALUE!".
            if (output.rowFirst == -1)
                return new RefBox(null, -1, -1, -1, -1);
            if (output.rowFirst == -2)
                return new RefBox(null, -2, -2, -2, -2);
            // Only End moves; it is converted back to 1-based, while Start keeps its position and
            // flags.
            ret.End.Row = output.rowLast + 1;
            ret.End.Column = output.colLast + 1;
            ret.End.RowAbsolute = true;     //beause region down is down only
            // When the result is a single row, Start's row is also made absolute.
            if (ret.Rows() == 1)            //part1 prefix
                ret.Start.RowAbsolute = true;
            return ret;
        }


        /*
         * Function for RegionRight Keyboard Shortcut or KeyHN Shortcut
         * Extends the referenced RefBox to the last non-empty col with the row constants.
         * Also part_1 fixation done here.
         */
        public RefBox RegionRight()
        {
            // Column twin of RegionDown, with the same error codes, but the right edge's column is
            // made absolute.
            if (IsEmpty())
                return new RefBox(null, -1, -1, -1, -1);
            
            XLREFX input = new XLREFX(Start.Row - 1, End.Row - 1, Start.Column - 1, End.Column - 1);
            XLREFX output = CalculationHandler._RegionRight(Sheet.Name, input);
            RefBox ret = this;
            if (output.rowFirst == -1)
                return new RefBox(null, -1, -1, -1, -1);
            if (output.rowFirst == -2)
                return new RefBox(null, -2, -2, -2, -2);
            ret.End.Row = output.rowLast + 1;
            ret.End.Column = output.colLast + 1;
            ret.End.ColumnAbsolute = true;   //beause region right is right only
            // When the result is a single column, Start's column is also made absolute.
            if (ret.Cols() == 1)             //part1 prefix
                ret.Start.ColumnAbsolute = true;
            return ret;
        }


        /* 
         * Function for RegionAcross Keyboard Shortcut or KeyHM Shortcut
         * Extends the referenced RefBox to the last non-empty cell with both top-left and bottom-right constants
         * Also part_1 fixation done here.
         */
        public RefBox RegionAcross()
        {
            // Grows both ways from Start; End's column is made absolute. Start gets
            // column-absolute for one column, and both Start flags for a single cell.
            if (IsEmpty())
                return new RefBox(null, -1, -1, -1, -1);
            XLREFX input = new XLREFX(Start.Row - 1, End.Row - 1, Start.Column - 1, End.Column - 1);
            XLREFX output = CalculationHandler._RegionAcross(Sheet.Name, input);
            if (output.rowFirst == -1)
                return new RefBox(null, -1, -1, -1, -1);
            if (output.rowFirst == -2)
                return new RefBox(null, -2, -2, -2, -2);
            RefBox ret = this;
            ret.End.Row = output.rowLast + 1;
            ret.End.Column = output.colLast + 1;
            ret.End.ColumnAbsolute = true;   //beause region right is right only
            if (ret.Cols() == 1)             //part1 prefix
                ret.Start.ColumnAbsolute = true;
            if (ret.Rows() == 1 && ret.Cols() == 1)
                ret.Start.RowAbsolute = ret.Start.ColumnAbsolute = true;

            return ret;
        }

        /*
         *  Function for turning a RegionAcross result into its bottom single valued cell for formatting
         */
        public RefBox SingleValue() {
            // Error box when CalculationHelper.Has_Array reports true for the active cell, when
            // the box is in error, or when it spans more than one row and column; && binds before
            // ||.
            if (CalculationHelper.Has_Array(ActiveCell) || IsError() || Rows() > 1 && Cols() > 1)
                return ErrorBox();
            RefBox ret = this;
            // A one-column strip is kept whole only when the active cell is in that column. For
            // example, B2:B9 stays B2:B9 for an active cell in column B and becomes an error for
            // column C.
            if (Rows() > 1)
            {
                int col = ActiveCell.Column;
                if (col >= ret.Start.Column && col <= ret.End.Column)
                {
                    ret.Start.Column = col;
                    ret.End.Column = col;
                    return ret;
                }
            }
            else if (Cols() > 1)
            {
                // A one-row strip is kept only when the active cell's row is that row.
                int row = ActiveCell.Row;
                if (row >= ret.Start.Row && row <= ret.End.Row)
                {
                    ret.Start.Row = row;
                    ret.End.Row = row;
                    return ret;
                }
            }
            else
                return ret;
            // Reached when the active cell lies outside a strip's line.
            return ErrorBox();
        }
        
        /*
         * Check if two RefBoxes share a space of cells
         * Cross sheet return FALSE
         */ 
        public bool ShareSpace(RefBox right)
        {
            // Sheets are compared by name; on the same sheet, inclusive overlap on both axes
            // counts. For example, A1:B2 and B2:C3 share B2.
            if (Sheet.Name != right.Sheet.Name)
                return false;
            if (End.Row >= right.Start.Row && Start.Row <= right.End.Row && End.Column >= right.Start.Column && Start.Column <= right.End.Column)
                return true;
            return false;
        }
        /*
         * Function for converting an RefBox into a SRData.AREA variable (so that its is compatible with the EXE side server)
         */ 
        public Area ToArea()
        {
            // Converts back to 0-based for Area. For example, B3 gives StartRow 2 and StartCol 1.
            return new Area() { StartRow = Start.Row - 1, StartCol = Start.Column - 1, EndRow = End.Row - 1, EndCol = End.Column - 1 };
        }

        /*
         * Function to check for empty formula cells in a particular area
         * Cross sheet is supported
         * 1) Uses Range.SpecialCells() method (efficient in filtering stuff)
         * 2) To decide if no area in the givem area is a formula cell, checks it is NOT intersecting with the given Rangeinexcel test area
         */
        public bool IsAreaFormulaEmpty()
        {
            // A null result from the helper counts as no formula cells.
            Range test = RangeInExcel();
            Range check = CalculationHelper.SpecialCells(test, XlCellType.xlCellTypeFormulas);//There is overload, change cell kinds if you need.
            if (check != null && ((Application)ExcelDnaUtil.Application).Intersect(check,test) != null)  // Intersection may span across other areas, hence rechecking
                return false;
            return true;
        }
        /*
         * Function to check for empty (formula or numeric) cells in a particular area
         * Cross sheet is supported
         * 1) Uses Range.SpecialCells() method (efficient in filtering stuff)
         * 2) To decide if no area in the givem area is a formula or constants cell, checks it is NOT intersecting with the given Rangeinexcel test area
         */
        public bool IsAreaAllEmpty()
        {
            // Constants are checked first and formulas second; either type found inside the box
            // makes the area non-empty.
            Range test = RangeInExcel();
            Range check = CalculationHelper.SpecialCells(test, XlCellType.xlCellTypeConstants);
            if (check != null && ((Application)ExcelDnaUtil.Application).Intersect(check, test) != null)
                return false;
            check = CalculationHelper.SpecialCells(test, XlCellType.xlCellTypeFormulas);
            if (check != null && ((Application)ExcelDnaUtil.Application).Intersect(check, test) != null)
                return false;
            return true;
        }
    }
}
