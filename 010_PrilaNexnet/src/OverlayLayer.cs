/*
 * Connects a native overlay object, which is created for Excel's main window and keeps colored
 * sheet ranges, to a WPF window whose input it turns into Excel scrolling and selection changes.
 * Initialize binds the native function pointers, and only then can Load create the single instance
 * kept in Current. AttachToWindow hooks the window's message loop, so wheel messages scroll the
 * sheet, and its PreviewKeyDown, so navigation keys move or resize the Excel selection and inform
 * a RefEdit. The static notify methods take zero-based rows and columns and convert them to
 * Excel's one-based ones, while a DispatcherTimer blinks one range by deleting and re-adding it.
 */
namespace PrilaNex.net
{
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Threading;
    using Application = System.Windows.Application;
    using KeyEventArgs = System.Windows.Input.KeyEventArgs;
    using System.Linq;

    class OverlayLayer
    {
        /// <summary>
        /// The one loaded instance: Load sets it only when it is null, and Destroy clears it. The
        /// static notify methods read Current.window, so they need Load to have run and a window to
        /// be attached.
        /// </summary>
        public static OverlayLayer Current { get; private set; }

        /// <summary>
        /// Kept so that DetachWindowEvents removes the hook from the same source it was added to,
        /// even after the window has gone.
        /// </summary>
        private HwndSource hs;
        private Window window;


        /// <summary>
        /// Stops the flash timer and unhooks the window, then disables the native object before
        /// destroying it. It clears the RefEdit and custom-edit state first, so no selection is
        /// pushed to Excel while the object is torn down.
        /// </summary>
        public void Destroy()
        {
            if (timer != null)
                timer.Stop();

            if (window != null)
                DetachWindowEvents();

            if (Current != null)
            {
                // Through the setter, null only stores the value and selects nothing in Excel.
                CurrentRefEdit = null;
                IsEditingCustom = false;
                Current._disable();
                Current._destroy();
                Current = null;
            }
            window = null;
        }

        /// <summary>
        /// Calling it again while an instance exists does nothing. Excel's main window handle comes
        /// through the interop Hwnd property, and d_create must already be bound by Initialize.
        /// </summary>
        public static void Load()
        {
            if (Current != null) return;
            Current = new OverlayLayer(OverlayLayer._create(new IntPtr(((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Hwnd)));
        }

        /// <summary>
        /// Win32 message id for vertical wheel rotation.
        /// </summary>
        const int WM_MOUSEWHEEL = 0x020A;

        /// <summary>
        /// If the same window is passed again, it is only re-enabled, so the hook and key handler
        /// are never registered twice. A different window first has its predecessor's hooks
        /// removed. With enable false, the native overlay state is left as it is.
        /// </summary>
        public void AttachToWindow(Window window, bool enable = true)
        {
            if (this.window == window)
            {
                if (enable)
                    _enable();
                return;
            }

            if( this.window != null)
                DetachWindowEvents();

            this.window = window;

            if (enable)
                _enable();

            AttachWindowEvents();
        }

        private void AttachWindowEvents()
        {
            // FromVisual gives a source only once the window has a native handle, so the window
            // must already be shown when this runs.
            hs = PresentationSource.FromVisual(window) as HwndSource;
            hs.AddHook(WndProc);
            window.PreviewKeyDown += window_KeyDown;
        }

        private void DetachWindowEvents()
        {
            hs.RemoveHook(WndProc);
            window.PreviewKeyDown -= window_KeyDown;
        }

        /// <summary>
        /// Only observes wheel messages: handled is never set, so WPF still gets every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if(msg == WM_MOUSEWHEEL)
                window_MouseWheel(wParam);
            return new IntPtr(0);
        }

        /// <summary>
        /// When the pointer is over the window itself, the wheel is left to the window's own
        /// controls. Otherwise the worksheet is scrolled and the overlay is told to refresh its
        /// visible ranges.
        /// </summary>
        private void window_MouseWheel(IntPtr wParam)
        {
            if (window.IsMouseOver)
                return;

            int delta;
            // The wheel delta is the signed high word of wParam. It is widened to a pointer-sized
            // integer first because an explicit IntPtr-to-int cast overflows on 64-bit when the
            // value does not fit.
            if (Environment.Is64BitProcess)
                delta = (Int16) ((Int64) wParam >> 16);
            else
                delta = (Int16) ((Int32) wParam >> 16);

            double wheelScrollLines = System.Windows.Forms.SystemInformation.MouseWheelScrollLines;
            double wheelScrollDelta = System.Windows.Forms.SystemInformation.MouseWheelScrollDelta;
            // Example: one notch forward gives delta 120, and with a scroll delta of 120 and 3
            // lines that is 120/120*3 = 3 lines. A delta of 30 gives 0.75, which truncates to 0.
            DisplayHelper.ScrollByLines((int) (delta / wheelScrollDelta * wheelScrollLines));
            _updateVisibleRanges();
        }

        /// <summary>
        /// Reproduces Excel navigation keys on the worksheet while focus stays in the window. It
        /// returns without setting Handled whenever it declines a key, so the key then reaches the
        /// window normally.
        /// </summary>
        void window_KeyDown(object sender, KeyEventArgs e)
        {
            if (IsEditingCustom)
                return;

            var focusedElement = e.OriginalSource as DependencyObject;
            // If neither a RefEdit nor any other control holds the focus (or only the window
            // itself does), the key is taken over for Excel navigation.
            var refedit = focusedElement.AncestorsAndSelf<RefEdit>().FirstOrDefault();
            if (refedit == null)
            {
                var someControl = focusedElement.AncestorsAndSelf<System.Windows.Controls.Control>().FirstOrDefault();
                // allow, when some Control (not RefEdit) has focus
                if (someControl != null && someControl != this.window)
                    return;
            }
            else
            {
                // do not notify RefEdit, since we control selection
                if (refedit.IsReadOnly)
                    return;
            }

            var key = e.GetRealKey();
            
            // F2 toggles whether the RefEdit is picking a range with the keyboard.
            if (key == Key.F2 && refedit != null)
                refedit.IsSelecting = !refedit.IsSelecting;

            // With a RefEdit, keys drive Excel only while it is selecting. With no RefEdit, the
            // null falls back to true and handling goes on.
            if (!(refedit?.IsSelecting ?? true)) return;

            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            var activeSheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            if (activeSheet == null) return;

            Microsoft.Office.Interop.Excel.Range activeCell, selection;
            activeCell = app.ActiveCell;
            selection = app.Selection as Microsoft.Office.Interop.Excel.Range;
            if (selection == null) return;

            // The selection before the key, kept for the no-movement check after the switch, since
            // selection is reassigned there.
            var earlySelection = selection;
            var activeWin = app.ActiveWindow;

            // Item1 is used as the row page step for PageUp and PageDown, and Item2 as the column
            // step for Alt+PageUp and Alt+PageDown.
            Tuple<int, int> gridSize = RefBox.GetGridSize(selection);
            // startBox stands for the whole selection and endBox for the active cell alone. After
            // the switch they give the new selection and the new active cell.
            RefBox startBox = new RefBox(activeCell, selection);
            RefBox endBox = new RefBox(activeCell, activeCell);
            // scrollDirection records which axis the scroll follows: 1 means vertical, -1 means
            // horizontal and 0 means no resize direction.
            int scrollDirection = 0;

            // Records which edge of the selection holds the active cell: Row true for the top row
            // and false for the bottom, Col true for the left column and false for the right. For
            // B2:D6 with active D6, Row is false (6 = 2+5-1) and Col is false (4 = 2+3-1). An
            // active cell inside the block, such as C4, returns. In a one-row selection the first
            // test wins, so Row is true.
            RowColNormal norming = new RowColNormal();
            if (activeCell.Row == selection.Row)
                norming.Row = true;
            else if (activeCell.Row == selection.Row + selection.Rows.Count - 1)
                norming.Row = false;
            else
                return;
            if (activeCell.Column == selection.Column)
                norming.Col = true;
            else if (activeCell.Column == selection.Column + selection.Columns.Count - 1)
                norming.Col = false;
            else
                return;

            bool shift = e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift);
            // Cleared when a case sets selection and activeCell directly instead of through the
            // boxes.
            bool editSelection = true;
            switch (key)
            {
                // Ctrl switches sheet, and only startBox's failure aborts. Alt pages right by the
                // column step, and the plain key pages down. With Shift only the selection is
                // resized and the active cell stays; without Shift both move.
                case Key.PageDown:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        if (!startBox.SheetChange(true))
                            return;
                        endBox.SheetChange(true);
                    }
                    else if (e.KeyboardDevice.IsKeyDown(Key.LeftAlt) || e.KeyboardDevice.IsKeyDown(Key.RightAlt))
                    {
                        if (shift)
                        {
                            if (!startBox.Resize(norming, Key.Right, gridSize.Item2))
                                return;
                            scrollDirection = -1;
                        }
                        else
                        {
                            if (!startBox.Move(Key.Right, gridSize.Item2))
                                return;
                            if (!endBox.Move(Key.Right, gridSize.Item2))
                                return;
                        }
                    }
                    else
                    {
                        if (shift)
                        {
                            if (!startBox.Resize(norming, Key.Down, gridSize.Item1))
                                return;
                            scrollDirection = 1;
                        }
                        else
                        {
                            if (!startBox.Move(Key.Down, gridSize.Item1))
                                return;
                            if (!endBox.Move(Key.Down, gridSize.Item1))
                                return;
                        }
                    }
                    break;
                // Mirror of PageDown: Ctrl goes to the previous sheet, Alt pages left, and the
                // plain key pages up.
                case Key.PageUp:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        if (!startBox.SheetChange(false))
                            return;
                        endBox.SheetChange(false);
                    }
                    else if (e.KeyboardDevice.IsKeyDown(Key.LeftAlt) || e.KeyboardDevice.IsKeyDown(Key.RightAlt))
                    {
                        if (shift)
                        {
                            if (!startBox.Resize(norming, Key.Left, gridSize.Item2))
                                return;
                            scrollDirection = -1;
                        }
                        else
                        {
                            if (!startBox.Move(Key.Left, gridSize.Item2))
                                return;
                            if (!endBox.Move(Key.Left, gridSize.Item2))
                                return;
                        }
                    }
                    else
                    {
                        if (shift)
                        {
                            if (!startBox.Resize(norming, Key.Up, gridSize.Item1))
                                return;
                            scrollDirection = 1;
                        }
                        else
                        {
                            if (!startBox.Move(Key.Up, gridSize.Item1))
                                return;
                            if (!endBox.Move(Key.Up, gridSize.Item1))
                                return;
                        }
                    }
                    break;
                // Ctrl+Shift extends the selection with CtrlResize, and Ctrl alone jumps both
                // boxes. Shift resizes by one cell, and the plain key moves the active cell and
                // collapses the selection onto it.
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Left:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        if (shift)
                        {
                            if (!startBox.CtrlResize(norming, key))
                                return;
                            scrollDirection = key == Key.Up || key == Key.Down ? 1 : -1;
                        }
                        else
                        {
                            if (!startBox.CtrlJump(key))
                                return;
                            if (!endBox.CtrlJump(key))
                                return;
                        }
                    }
                    else
                    {
                        if (shift)
                        {
                            if (!startBox.Resize(norming, key, 1))
                                return;
                            scrollDirection = key == Key.Up || key == Key.Down ? 1 : -1;
                        }
                        else
                        {
                            // MergeCells returns an object that need not be a bool, so only a
                            // boxed true matches. Down and Right then step by the selection's
                            // height or width: a selection over rows 2 to 4 moves 3 rows down. Up
                            // and Left still step by 1.
                            if (true.Equals(selection.MergeCells) && (key == Key.Down || key == Key.Right))
                            {
                                var diffRow = startBox.End.Row - startBox.Start.Row + 1;
                                var diffCol = startBox.End.Column - startBox.Start.Column + 1;
                                if (key == Key.Down)
                                    endBox.StartMove(key, diffRow);
                                else
                                    endBox.StartMove(key, diffCol);
                            }
                            else
                                endBox.StartMove(key, 1);
                            // The selection becomes the moved active cell.
                            startBox = endBox;
                            scrollDirection = key == Key.Up || key == Key.Down ? 1 : -1;
                        }
                    }
                    break;
                // Ctrl+Shift resizes to the first row and column, and Ctrl alone goes straight to
                // A1. Shift resizes using the active cell's column, and the plain key moves to the
                // first column and collapses the selection.
                case Key.Home:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        if (shift)
                        {
                            if (!startBox.ResizeToFirstRowCol())
                                return;
                        }
                        else
                        {
                            editSelection = false;
                            selection = activeSheet.Cells[1, 1];
                            activeCell = selection;
                        }
                    }
                    else
                    {
                        if (shift)
                            startBox.ResizeToCol(endBox.Start.Column);
                        else
                        {
                            endBox.GoToFirstCol();
                            startBox = endBox;
                        }
                    }
                    break;
                // Only Ctrl combinations are handled, using the sheet's UsedRange. For a used
                // range of C3:F10, lastRow is 3+8-1 = 10 and lastCol is 3+4-1 = 6.
                case Key.End:
                    if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl))
                    {
                        var usedRange = activeSheet.UsedRange;
                        if (usedRange == null) return;
                        if (shift)
                        {
                            var lastRow = usedRange.Row + usedRange.Rows.Count - 1;
                            var lastCol = usedRange.Column + usedRange.Columns.Count - 1;
                            if (!startBox.ResizeToLastRowCol(lastRow, lastCol))
                                return;
                        }
                        else
                        {
                            editSelection = false;
                            // The Cells index is relative to the used range, so for C3:F10 the
                            // cell at [8, 4] is F10.
                            selection = (Microsoft.Office.Interop.Excel.Range)usedRange.Cells[usedRange.Rows.Count, usedRange.Columns.Count];
                            activeCell = selection;
                        }
                    }
                    break;
            }

            if (editSelection)
            {
                selection = startBox.RangeInExcel();
                activeCell = endBox.RangeInExcel();
            }

            // do nothing when remaining on same position
            if (earlySelection.Worksheet.Name == selection.Worksheet.Name &&
                earlySelection.Address == selection.Address)
                return;

            // The target sheet is activated first, since Excel only selects ranges on the active
            // sheet.
            if (app.ActiveSheet.Name != selection.Worksheet.Name)
                selection.Worksheet.Select();

            // refedit
            if (refedit != null)
            {
                // Zero-based inclusive bounds: B2:D6 gives rows 1 to 5 and columns 1 to 3. The
                // RefEdit may change the area through ref, and the range is rebuilt from the
                // result. If that rebuild fails, nothing is selected.
                Area selectedArea = new Area(selection.Row - 1, selection.Row + selection.Rows.Count - 2, selection.Column - 1, selection.Column + selection.Columns.Count - 2);
                refedit.NotifyMouseSelection(ref selectedArea, true);
                if (CalculationHelper.GetRange(selection.Worksheet, selectedArea, out selection) != ErrorCode.Success) return;
            }
            
            // Screen updating is off so that Select and Activate repaint once.
            app.ScreenUpdating = false;
            selection.Select();
            activeCell.Activate();
            app.ScreenUpdating = true;

            // By default the view follows the active cell. For a resize it follows the moving
            // edge: if the active cell is on the top row, the bottom edge (startBox.End) moved.
            // The same holds for the left column.
            var scrollBox = endBox.Start;
            if (scrollDirection != 0)
            {
                if(scrollDirection == 1)
                {
                    if (norming.Row)
                        scrollBox = startBox.End;
                    else
                        scrollBox = startBox.Start;
                }
                else if(scrollDirection == -1)   // when -1 is passed, must be left/right shift event
                {
                    if (norming.Col)
                        scrollBox = startBox.End;
                    else
                        scrollBox = startBox.Start;
                }
            }
            
            DisplayHelper.ScrollIntoView(scrollBox.Sheet.Cells[scrollBox.Row, scrollBox.Column], false, scrollDirection);

            // Marked handled so the window does not also act on a key Excel has already acted on.
            e.Handled = true;
        }


        RefEdit _CurrentRefEdit;
        /// <summary>
        /// When a different, non-null RefEdit is set and its value evaluates to a Range on a
        /// visible sheet, that sheet is activated and the range selected in Excel. Setting the same
        /// value again does nothing.
        /// </summary>
        public RefEdit CurrentRefEdit
        {
            get { return _CurrentRefEdit; }
            set
            {
                if (_CurrentRefEdit == value) return;
                _CurrentRefEdit = value;

                if (this.CurrentRefEdit != null)
                {
                    var range = (this.CurrentRefEdit.Value?.EvaluatedValue as Microsoft.Office.Interop.Excel.Range);
                    if (range != null)
                    {
                        var sheet = range.Worksheet;
                        if (sheet.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible)
                        {
                            var curWin = range.Application.ActiveSheet;
                            if (curWin.Name != sheet.Name)
                                sheet.Select();
                            range.Select();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// While true, window_KeyDown ignores every key. Destroy resets it.
        /// </summary>
        public bool IsEditingCustom { get; set; }

        private DispatcherTimer timer;
        private string sheetName;
        /// <summary>
        /// Area and color of the range being flashed, together with sheetName. hidden is true while
        /// the range is removed from the overlay.
        /// </summary>
        private Area flashArea;
        private int colorIndex;
        private bool hidden;

        private void ShowRange()
        {
            if (!String.IsNullOrEmpty(sheetName))
            {
                // replace is 0, so other overlay ranges stay. An empty sheetName means nothing is
                // flashing.
                OverlayLayer.Current._addRange(sheetName, flashArea.StartRow, flashArea.EndRow, flashArea.StartCol, flashArea.EndCol, 0, colorIndex);
            }
        }

        private void HideRange()
        {
            if (!String.IsNullOrEmpty(sheetName))
            {
                OverlayLayer.Current._deleteRange(sheetName, flashArea.StartRow, flashArea.EndRow, flashArea.StartCol, flashArea.EndCol);
            }
        }

        /// <summary>
        /// At the 200 ms interval the range is off for 200 ms and on for 200 ms. Because hidden
        /// starts false, the first tick deletes the range.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            hidden = !hidden;
            if (hidden)
                HideRange();
            else
                ShowRange();
        }

        /// <summary>
        /// FlashRange adds nothing itself: the first tick deletes the range and the next adds it
        /// back. If the sheet cannot be selected, the exception is swallowed and flashing still
        /// starts.
        /// </summary>
        public void FlashRange(string sheetName, Area area, int colorIndex /*=0...23*/)
        {
            var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
            if (app.ActiveSheet.Name != sheetName)
            {
                try
                {
                    app.Worksheets[sheetName].Select();
                }
                catch { }
            }

            if(timer == null)
            {
                timer = new System.Windows.Threading.DispatcherTimer();
                timer.Interval = TimeSpan.FromMilliseconds(200);
                timer.Tick += Timer_Tick;
            }
            // Must come before the fields are overwritten, so that a previous range left hidden is
            // re-added with its own sheet and area.
            StopFlash();

            this.sheetName = sheetName;
            this.flashArea = area;
            this.colorIndex = colorIndex;

            timer.Start();
        }

        /// <summary>
        /// A range stopped in its hidden phase is re-added so it stays visible. Resetting hidden
        /// makes the next flash start by hiding.
        /// </summary>
        public void StopFlash()
        {
            if (timer != null)
                timer.Stop();
            if (hidden)
                ShowRange();
            hidden = false;
        }

        /// <summary>
        /// All four outputs stay -1 during calculation, and row and col stay -1 when the cursor is
        /// not over a cell. The pixels are screen coordinates, which RangeFromPoint also takes. The
        /// cursor over C5 gives row 4 and col 2.
        /// </summary>
        public static void GetMousePosition(out int row, out int col, out int rowPixel, out int colPixel)
        {
            row = col = rowPixel = colPixel = -1;

            if (ExcelEventHandlers.IsCalculating)
                return;

            var pos = System.Windows.Forms.Cursor.Position;
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

            rowPixel = pos.Y;
            colPixel = pos.X;

            var range = app.ActiveWindow.RangeFromPoint(pos.X, pos.Y) as Microsoft.Office.Interop.Excel.Range;
            if (range != null)
            {
                row = range.Row - 1;
                col = range.Column - 1;
            }
        }

        /// <summary>
        /// A non-zero done marks a finished selection, which brings the window forward. The RefEdit
        /// informed is the current one when it is editable, else the window's own one if it is a
        /// RefEditWindow. That RefEdit may adjust the area before the matching Excel range is
        /// selected. Only a finished selection with no RefEdit is passed to the window's context.
        /// </summary>
        public static void NotifyMouseSelection(Area selectedArea, int done)
        {
            if (ExcelEventHandlers.IsCalculating)
                return;

            if (done != 0)
                OverlayLayer.Current.window.Activate();

            RefEdit refedit = OverlayLayer.Current.CurrentRefEdit != null && !OverlayLayer.Current.CurrentRefEdit.IsReadOnly ?  OverlayLayer.Current.CurrentRefEdit :
                (OverlayLayer.Current.window as RefEditWindow)?.refEdit;

            if (refedit != null)
                refedit.NotifyMouseSelection(ref selectedArea, done != 0);

            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            var activeSheet = app.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
            if (activeSheet == null)
                return;

            Microsoft.Office.Interop.Excel.Range selected;
            if (CalculationHelper.GetRange(activeSheet, selectedArea, out selected) == ErrorCode.Success)
            {
                app.ScreenUpdating = false;
                selected.Select();
                app.ScreenUpdating = true;
            }

            if (done != 0 && refedit == null)
            {
                (OverlayLayer.Current.window as PrilaNexWindow)?.ResetFocus();
                (OverlayLayer.Current.window as PrilaNexWindow)?.Context.OnMouseSelection(selectedArea);
            }
        }

        /// <summary>
        /// Brings the window forward, then passes the zero-based cell to the window's context when
        /// it is a PrilaNexWindow.
        /// </summary>
        public static void NotifyDoubleClick(int row, int col)
        {
            if (ExcelEventHandlers.IsCalculating)
                return;

            OverlayLayer.Current.window.Activate();

            (OverlayLayer.Current.window as PrilaNexWindow)?.Context.OnMouseDoubleClick(row, col);
        }

        /// <summary>
        /// Converts zero-based indexes to Excel's one-based cells, so (0, 0) is A1. The cell is
        /// dynamic because ActiveSheet is untyped.
        /// </summary>
        public static void ScrollIntoView(int viewRow, int viewCol, int direction)
        {
            if (ExcelEventHandlers.IsCalculating)
                return;

            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            dynamic cell = app.ActiveSheet.Cells[viewRow + 1, viewCol + 1];
            DisplayHelper.ScrollIntoView(cell, false, direction);
        }



        #region Reference handling and P/Invoke methods

        /// <summary>
        /// With no UnmanagedFunctionPointer attribute, this delegate uses the platform's default
        /// convention. The others use ThisCall with the native instance as their first argument.
        /// </summary>
        private delegate IntPtr createDelegate(IntPtr excelMainHwnd);
        private static createDelegate d_create = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void destroyDelegate(IntPtr instance);
        private static destroyDelegate d_destroy = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void addRangeDelegate(IntPtr instance, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, int rowStart, int rowEnd, int colStart, int colEnd, int replace, int color);
        private static addRangeDelegate d_addRange = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void deleteRangeDelegate(IntPtr instance, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string sheetName, int rowStart, int rowEnd, int colStart, int colEnd);
        private static deleteRangeDelegate d_deleteRange = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void clearRangesDelegate(IntPtr instance);
        private static clearRangesDelegate d_clearRanges = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void updateVisibleRangesDelegate(IntPtr instance);
        private static updateVisibleRangesDelegate d_updateVisibleRanges = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void enableDelegate(IntPtr instance);
        private static enableDelegate d_enable = null;

        [UnmanagedFunctionPointer(CallingConvention.ThisCall)]
        private delegate void disableDelegate(IntPtr instance);
        private static disableDelegate d_disable = null;

        /// <summary>
        /// Native instance handle returned by _create, passed as the first argument to each
        /// ThisCall delegate.
        /// </summary>
        public IntPtr Ptr { get; private set; }

        /// <summary>
        /// Holds the pointer only; it does not create the native object.
        /// </summary>
        public OverlayLayer(IntPtr ptr)
        {
            Ptr = ptr;
        }

        /// <summary>
        /// Binds every native entry point from the callback table. It must run before Load or any
        /// native call, or the delegates are still null.
        /// </summary>
        public static void Initialize(ref CallbackInfo callbackInfo)
        {
            d_create = (createDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_create, typeof(createDelegate));
            d_destroy = (destroyDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_destroy, typeof(destroyDelegate));
            d_addRange = (addRangeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_addRange, typeof(addRangeDelegate));
            d_deleteRange = (deleteRangeDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_deleteRange, typeof(deleteRangeDelegate));
            d_clearRanges = (clearRangesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_clearRanges, typeof(clearRangesDelegate));
            d_updateVisibleRanges = (updateVisibleRangesDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_updateVisibleRanges, typeof(updateVisibleRangesDelegate));
            d_enable = (enableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_enable, typeof(enableDelegate));
            d_disable = (disableDelegate)Marshal.GetDelegateForFunctionPointer(callbackInfo.OverlayLayer_disable, typeof(disableDelegate));
        }

        /// <summary>
        /// A structured exception from native code is rethrown as NativeException.
        /// DebuggerNonUserCode makes the debugger step over this wrapper.
        /// </summary>
        [DebuggerNonUserCode()]
        public static IntPtr _create(IntPtr excelMainHwnd)
        {
            try
            {
                return d_create(excelMainHwnd);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode()]
        public void _destroy()
        {
            try
            {
                d_destroy(this.Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        /// <param name="replace">0: don't replace 1:replace (remove all ranges before adding this one)</param>
        /// <param name="color">0...23</param>
        [DebuggerNonUserCode()]
        public void _addRange(string sheetName, int rowStart, int rowEnd, int colStart, int colEnd, int replace, int color)
        {
            try
            {
                d_addRange(this.Ptr, sheetName, rowStart, rowEnd, colStart, colEnd, replace, color);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Removes one range by sheet and bounds. It is used by the flash timer to hide the range.
        /// </summary>
        [DebuggerNonUserCode()]
        public void _deleteRange(string sheetName, int rowStart, int rowEnd, int colStart, int colEnd)
        {
            try
            {
                d_deleteRange(this.Ptr, sheetName, rowStart, rowEnd, colStart, colEnd);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode()]
        public void _clearRanges()
        {
            try
            {
                d_clearRanges(this.Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Called after wheel scrolling so the overlay redraws for the new visible area.
        /// </summary>
        [DebuggerNonUserCode()]
        public void _updateVisibleRanges()
        {
            try
            {
                d_updateVisibleRanges(this.Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        [DebuggerNonUserCode()]
        public void _enable()
        {
            try
            {
                d_enable(this.Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        /// <summary>
        /// Called by Destroy before _destroy, while the instance is still alive.
        /// </summary>
        [DebuggerNonUserCode()]
        public void _disable()
        {
            try
            {
                d_disable(this.Ptr);
            }
            catch (System.Runtime.InteropServices.SEHException)
            {
                throw new NativeException();
            }
        }

        #endregion
    }
}
