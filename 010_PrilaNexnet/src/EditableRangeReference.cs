/*
 * Keeps an editable cell reference for one active Excel cell as both text and a parsed RefBox, and
 * lets keyboard keys move, resize, jump or switch the sheet of that reference. The key-driven
 * methods follow one path. They take the current box, or reparse the text into a ListRefCells for
 * moves. If the reference is in error, they build a one-cell box at the active cell's row and
 * column instead. They then apply the operation, and only if it reports success do they draw a
 * highlight and store the new text and box together. XLREFX is a small row and column bounds
 * struct with a null test.
 */
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Data;
using System.Windows.Controls;
using System.Windows;
using ExcelDna.Integration;
using System.Windows.Input;
using System.Windows.Threading;
using System.Net.WebSockets;
using System.Runtime.Remoting.Messaging;
using System.Linq;

using System.Runtime.Remoting.Contexts;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Office = Microsoft.Office.Core;
using Microsoft.Office.Core;
using System.Dynamic;

namespace PrilaNex.net
{
    /// <summary>
    /// Owns one reference being edited. _RangeRefStr and _RangeRefBox are always assigned together,
    /// so ToString and IsError describe the same reference.
    /// </summary>
    class EditableRangeReference
    {
        /// <summary>
        /// Every RefBox and ListRefCells is built against this cell, and its row, column and
        /// worksheet give the one-cell fallback when the reference text is in error.
        /// </summary>
        Excel.Range _ActiveCell;
        string _RangeRefStr;
        RefBox _RangeRefBox;

        /// <summary>
        /// Passed to Resize and CtrlResize and read afterwards. For Up and Down its Row flag picks
        /// the box's End over Start as the highlight anchor, and for Left and Right its Col flag
        /// does the same. It is public and kept across calls.
        /// </summary>
        public RowColNormal Normalty = new RowColNormal();
        public EditableRangeReference(Excel.Range activeCell)
        {
            _ActiveCell = activeCell;
            _RangeRefStr = string.Empty;
            // Starts with empty text. The box built from it is what IsError checks until
            // UpdateRef, AddReference or a key method replaces it.
            _RangeRefBox = new RefBox(_ActiveCell, _RangeRefStr);
        }

        /// <summary>
        /// Range.Parent is the worksheet holding the cell. Comparing sheet names skips the Select
        /// call, and the sheet switch it causes, when that sheet is already active.
        /// </summary>
        public void SelectActiveSheet()
        {
            //only change current sheet if _ActiveCell points to a different sheet
            Excel.Application app =(Excel.Application) ExcelDnaUtil.Application;

            if (_ActiveCell != null && _ActiveCell.Parent.Name != app.ActiveSheet.Name)
                _ActiveCell.Parent.Select();
        }


        public bool IsError()
        {
            return _RangeRefBox.IsError();
        }

        public override string ToString()
        {
            return _RangeRefStr;
        }
        public RefBox ToBox()
        {
            return _RangeRefBox;
        }
        /// <summary>
        /// Stores the text as given and reparses it. Text that fails to parse is still kept and
        /// shows up through IsError, so the next key method starts from the active cell.
        /// </summary>
        public void UpdateRef(string reference)
        {
            _RangeRefStr = reference;
            _RangeRefBox = new RefBox(_ActiveCell, reference);
        }
        /// <summary>
        /// Does nothing while the reference is in error. tryCentre goes straight to
        /// RefBox.Highlight as its first argument.
        /// </summary>
        public void UpdateHighlight(bool tryCentre)
        {
            if (!IsError())
            {
                _RangeRefBox.Highlight(tryCentre, 0, true, 0);
            }
        }
        /// <summary>
        /// Clears through the shared OverlayLayer.Current rather than through this instance's box.
        /// </summary>
        public void RemoveHighlights()
        {
            OverlayLayer.Current._clearRanges();
        }
        /// <summary>
        /// Reparses the text into a ListRefCells instead of using the stored RefBox, then moves one
        /// step in the key's direction. On success the box is rebuilt from the moved text, so both
        /// fields match, and FastHighlight draws the result.
        /// </summary>
        public void MoveReferences(Key key)
        {
            ListRefCells boxes = new ListRefCells(_ActiveCell, _RangeRefStr);

            if (boxes.IsError())
            {
                // Fallback reference: a single cell at the active cell's position, tied to its
                // worksheet.
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);
                refCell.Sheet = _ActiveCell.Parent;

                boxes = new ListRefCells(refCell);
            }
            if (boxes.Move(key, 1))
            {
                _RangeRefStr = boxes.ToString();
                _RangeRefBox = new RefBox(_ActiveCell, _RangeRefStr);

                boxes.FastHighlight(false, key);
            }
        }
        /// <summary>
        /// Ctrl+arrow resize. CtrlResize decides the new extent, and nothing is stored or
        /// highlighted when it returns false.
        /// </summary>
        public void ResizewithCtrl(Key key)
        {
            RefBox boxes = _RangeRefBox;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);
                refCell.Sheet = _ActiveCell.Parent;

                boxes = new RefBox(refCell);
            }


            if (boxes.CtrlResize(Normalty, key))
            {
                // Vertical keys pass 1 and horizontal keys pass -1 as the third Highlight
                // argument. The anchor is End when Normalty's flag for that axis is set, otherwise
                // Start.
                switch (key)
                {
                    case Key.Up:
                    case Key.Down:
                        if (Normalty.Row)
                        {
                            boxes.Highlight(false, boxes.End, 1, true);
                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, 1, true);
                        }
                        break;
                    case Key.Left:
                    case Key.Right:
                        if (Normalty.Col)
                        {
                            boxes.Highlight(false, boxes.End, -1, true);
                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, -1, true);
                        }
                        break;
                }

                // The text is read back from the box after the operation, so the text and the box
                // stay matched.
                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }
        /// <summary>
        /// Same flow as ResizewithCtrl, but with a plain Resize of one step.
        /// </summary>
        public void ResizeReferences(Key key)
        {
           
            RefBox boxes = _RangeRefBox;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);

                boxes = new RefBox(refCell);
            }

            if (boxes.Resize(Normalty, key, 1))
            {
                // Anchor and direction rules match ResizewithCtrl.
                switch (key)
                {
                    case Key.Up:
                    case Key.Down:
                        if (Normalty.Row)
                        {
                            boxes.Highlight(false, boxes.End, 1, true);
                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, 1, true);
                        }
                        break;
                    case Key.Left:
                    case Key.Right:
                        if (Normalty.Col)
                        {
                            boxes.Highlight(false, boxes.End, -1, true);

                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, -1, true);
                        }
                        break;
                }


                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }
        /// <summary>
        /// Here the anchor follows the key rather than Normalty. Up and Left highlight from Start,
        /// Down and Right from End, with 1 for vertical keys and -1 for horizontal ones.
        /// </summary>
        public void JumpReferenceswithCtrl(Key key)
        {
            RefBox boxes = _RangeRefBox;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);

                boxes = new RefBox(refCell);
            }
            if (boxes.CtrlJump(key))
            {
                switch (key)
                {
                    case Key.Up:
                        boxes.Highlight(false, boxes.Start, 1, true);
                        break;
                    case Key.Down:
                        boxes.Highlight(false, boxes.End, 1, true);
                        break;
                    case Key.Left:
                        boxes.Highlight(false, boxes.Start, -1, true);
                        break;
                    case Key.Right:
                        boxes.Highlight(false, boxes.End, -1, true);
                        break;
                }


                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }
        /// <summary>
        /// Key.Next is passed to SheetChange as true and any other key as false.
        /// </summary>
        public void MoveReferencesBetweenSheets(Key key)
        {

            RefBox boxes = _RangeRefBox;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);
                refCell.Sheet = _ActiveCell.Parent;

                boxes = new RefBox(refCell);
            }
            if (boxes.SheetChange(key == Key.Next))
            {
                // The first argument, which UpdateHighlight fills from tryCentre, is true here,
                // while the other key methods pass false.
                boxes.Highlight(true, 1, true, 0);

                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }
        /// <summary>
        /// The step is Item1 of the box's SheetGridSize, used for both vertical and horizontal
        /// keys. For example, if Item1 is 30, Resize is asked to change the box by 30 instead of 1.
        /// </summary>
        public void ResizeReferenceswithPage(Key key)
        {

            RefBox boxes = _RangeRefBox;
            Tuple<int, int> gridsize;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);

                boxes = new RefBox(refCell);
            }

            gridsize = boxes.SheetGridSize();

            if (boxes.Resize(Normalty, key, gridsize.Item1))
            {
                switch (key)
                {
                    case Key.Up:
                    case Key.Down:
                        if (Normalty.Row)
                        {
                            boxes.Highlight(false, boxes.End, 1, true);
                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, 1, true);
                        }
                        break;
                    case Key.Left:
                    case Key.Right:
                        if (Normalty.Col)
                        {
                            boxes.Highlight(false, boxes.End, -1, true);

                        }
                        else
                        {
                            boxes.Highlight(false, boxes.Start, -1, true);
                        }
                        break;
                }

                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }

        /// <summary>
        /// A RefBox built from the parsed list supplies SheetGridSize, and its Item1 is the step
        /// for Move. Unlike MoveReferences, this method draws the highlight before the fields are
        /// updated, and it uses Highlight rather than FastHighlight.
        /// </summary>
        public void MoveReferenceswithPage(Key key)
        {
            ListRefCells boxes = new ListRefCells(_ActiveCell, _RangeRefStr);
            RefBox mostRecent;
            Tuple<int, int> gridsize;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);
                refCell.Sheet = _ActiveCell.Parent;

                boxes = new ListRefCells(refCell);
            }

            mostRecent = new RefBox(boxes);

            gridsize = mostRecent.SheetGridSize();

            if (boxes.Move(key, gridsize.Item1))
            {
                boxes.Highlight(false, key);

                _RangeRefStr = boxes.ToString();
                _RangeRefBox = new RefBox(_ActiveCell, _RangeRefStr);
            }
        }

        /// <summary>
        /// JumpToFirstCol moves the reference to the first column. The highlight then uses the same
        /// Start anchor and -1 that leftward keys use.
        /// </summary>
        public void RefMovedtoFirstCol()
        {
            RefBox boxes = _RangeRefBox;

            if (boxes.IsError())
            {
                RefCell refCell = new RefCell(_ActiveCell, _ActiveCell.Row, _ActiveCell.Column);

                boxes = new RefBox(refCell);
            }
            if (boxes.JumpToFirstCol())
            {
                boxes.Highlight(false, boxes.Start, -1, true);


                _RangeRefStr = boxes.ToString();
                _RangeRefBox = boxes;
            }
        }

        /// <summary>
        /// Each Area bound is raised by one before the box is built. An area starting at row 0,
        /// column 0 therefore yields a box starting at row 1, column 1, Excel's first cell. The
        /// previous text is replaced, not appended to.
        /// </summary>
        public void AddReference(Area area)
        {
            RefBox refbox = new RefBox(_ActiveCell, area.StartRow + 1, area.StartCol + 1, area.EndRow + 1, area.EndCol + 1);

            _RangeRefStr = refbox.ToString();
            _RangeRefBox = refbox;

        }

    }

    /// <summary>
    /// Bounds holder whose constructor takes both row bounds before both column bounds.
    /// </summary>
    internal struct XLREFX
    {
        public int rowFirst, rowLast, colFirst, colLast;

        public XLREFX(int rowFirst, int rowLast, int colFirst, int colLast)
        {
            this.rowFirst = rowFirst;
            this.rowLast = rowLast;
            this.colFirst = colFirst;
            this.colLast = colLast;
        }

        /// <summary>
        /// Only the first row and first column are tested. XLREFX(-1, 5, 0, 3) is null, while
        /// XLREFX(0, -1, 0, -1) is not.
        /// </summary>
        public bool IsNull => rowFirst < 0 || colFirst < 0;
    }
}
