/*
 * Lets a TextBox edit a range reference from the keyboard by delegating to its DataContext, which
 * must implement IRefEditBoxUser; with any other DataContext it acts as a plain TextBox. Pressing
 * F2 toggles a mode in which the arrow, page and Home keys move, resize or jump the reference from
 * GetReference instead of moving the caret, and each change is followed by UpdateUI. Gaining focus
 * reports the box to the DataContext and, when SetFocusMode enabled it, highlights the reference.
 * Losing focus sets the reference's Normalty row and column flags to true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PrilaNex.net;

namespace PrilaNex.net {

    internal class RefEditBox : TextBox {

        protected override void OnGotFocus(RoutedEventArgs e) {
            base.OnGotFocus(e);
            // The DataContext learns that this box is the selected one before any highlight is
            // drawn.
            IRefEditBoxUser dc = this.DataContext as IRefEditBoxUser;
            if (dc != null) {
                dc.UpdateSelectedBox(this);
            }
            if (DrawOnOverlay) Highlight(TryCentre);
        }

        private void Highlight(bool tryCentre) {
            IRefEditBoxUser dc = this.DataContext as IRefEditBoxUser;
            bool f2Mode = (dc != null && dc.GetF2Mode());

            if (dc == null) return;

            EditableRangeReference reference = dc.GetReference();
            // Highlighting happens only while F2 mode is on and the reference is not in an error
            // state; otherwise the call does nothing.
            if (f2Mode && !reference.IsError()) {
                reference.UpdateHighlight(tryCentre);
            }
        }

        protected override void OnLostFocus(RoutedEventArgs e) {
            base.OnLostFocus(e);
            IRefEditBoxUser dc = this.DataContext as IRefEditBoxUser;
            if (dc == null) return;
            var reference = dc.GetReference();
            reference.Normalty.Row = true;
            reference.Normalty.Col = true;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e) {
            IRefEditBoxUser dc = this.DataContext as IRefEditBoxUser;
            if (dc != null) {
                bool f2Mode = dc.GetF2Mode();
                EditableRangeReference reference = dc.GetReference();
                Key key = CalculationHelper.GetRealKey(e);
                if (key == Key.F2) {
                    // Marking the key handled at the preview stage stops the TextBox from acting
                    // on it. F2 toggles the mode whichever way it was set, then refreshes the
                    // highlight with centring requested.
                    e.Handled = true;
                    if (f2Mode) {
                        dc.StopF2Mode();
                    } else {
                        dc.StartF2Mode();
                    }
                    Highlight(true);
                    dc.UpdateUI();
                } else if (f2Mode) {
                    // Keys not listed here stay unhandled, so they still edit the text even in F2
                    // mode.
                    switch (key) {
                        case Key.Left:
                        case Key.Right:
                        case Key.Up:
                        case Key.Down:
                            e.Handled = true;
                            // Shift resizes and Ctrl jumps; with both held ResizewithCtrl is used,
                            // so Shift+Ctrl+Right calls ResizewithCtrl(Key.Right).
                            if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
                                if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
                                    reference.ResizewithCtrl(key);
                                } else {
                                    reference.ResizeReferences(key);
                                }
                            } else {
                                if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
                                    reference.JumpReferenceswithCtrl(key);
                                } else {
                                    reference.MoveReferences(key);
                                }
                            }
                            dc.UpdateUI();
                            break;
                        case Key.PageDown:
                        case Key.PageUp:
                            e.Handled = true;
                            // Ctrl takes precedence over Shift here. Only the sheet move receives
                            // the page key itself; the page-sized move and resize get Up for
                            // PageUp and Down for PageDown.
                            if (e.KeyboardDevice.IsKeyDown(Key.LeftCtrl) || e.KeyboardDevice.IsKeyDown(Key.RightCtrl)) {
                                reference.MoveReferencesBetweenSheets(key);
                            } else if (e.KeyboardDevice.IsKeyDown(Key.LeftShift) || e.KeyboardDevice.IsKeyDown(Key.RightShift)) {
                                reference.ResizeReferenceswithPage(key == Key.PageUp ? Key.Up : Key.Down);
                            } else {
                                reference.MoveReferenceswithPage(key == Key.PageUp ? Key.Up : Key.Down);
                            }
                            dc.UpdateUI();
                            break;
                        case Key.Home:
                            e.Handled = true;
                            reference.RefMovedtoFirstCol();
                            dc.UpdateUI();
                            break;
                    }
                }
            }

            // Runs for every key, handled or not, so the base preview handling always takes place.
            base.OnPreviewKeyDown(e);
        }

        public void AddReference(Area area) {
            IRefEditBoxUser dc = this.DataContext as IRefEditBoxUser;
            if (dc != null) {
                dc.GetReference().AddReference(area);
                dc.UpdateUI();
                // Puts the caret after the last character of the refreshed text.
                this.CaretIndex = this.Text.Length;
            }
        }

        private bool DrawOnOverlay { get; set; }

        private bool TryCentre { get; set; }

        /// <summary>
        /// Sets what OnGotFocus does: with drawOnOverlay false no highlight is drawn on focus, and
        /// tryCentre is passed on to UpdateHighlight.
        /// </summary>
        public void SetFocusMode(bool drawOnOverlay, bool tryCentre = false) {
            DrawOnOverlay = drawOnOverlay;
            TryCentre = tryCentre;
        }
    }
}
