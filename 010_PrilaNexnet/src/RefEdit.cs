using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;
using Window = System.Windows.Window;

namespace PrilaNex.net
{
    /// <summary>
    /// What a RefEdit (and the RefEditWindow around it) accepts.
    /// </summary>
    internal enum RefEditMode
    {
        /// <summary>Any range; the has-headers option is shown.</summary>
        AnyRange,
        /// <summary>A range, a region function or any formula.</summary>
        Formula,
        /// <summary>A range or a region function over it.</summary>
        RangeRegionFormula,
        /// <summary>A plain range only, no region alternatives.</summary>
        RawRange
    }

    /// <summary>
    /// The data context of a RefEditBox: the reference being edited and its F2 (keyboard
    /// selection) mode.
    /// </summary>
    internal interface IRefEditBoxUser
    {
        void UpdateSelectedBox(RefEditBox box);
        bool GetF2Mode();
        void StartF2Mode();
        void StopF2Mode();
        EditableRangeReference GetReference();
        void UpdateUI();
    }

    /// <summary>
    /// Reference box: an editable combo box (RefEditTextBox) holding a range, a formula or a
    /// value, typed or picked on the sheet with the mouse or, in selecting mode (F2), the keys.
    /// Its Value is a RefEditValue; its drop-down offers the region alternatives of a range.
    /// </summary>
    internal class RefEdit : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(RefEditValue), typeof(RefEdit),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged));

        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(RefEdit), new FrameworkPropertyMetadata(false));

        readonly RefEditTextBox textBox;
        readonly ObservableCollection<DisplayString> alternatives = new ObservableCollection<DisplayString>();
        bool updatingText;

        public RefEdit()
        {
            AlternativesView = CollectionViewSource.GetDefaultView(alternatives);
            textBox = new RefEditTextBox { ItemsSource = AlternativesView, DisplayMemberPath = nameof(DisplayString.Description) };
            // RefEditTextBox keys its default style to its own type and no theme dictionary of this
            // assembly holds one, so it takes the system theme's ComboBox style (the editable
            // template with PART_EditableTextBox, which OnApplyTemplate looks for).
            textBox.SetResourceReference(FrameworkElement.StyleProperty, typeof(ComboBox));
            Content = textBox;
            textBox.SetBinding(ComboBox.IsReadOnlyProperty, new Binding(nameof(IsReadOnly)) { Source = this });
        }

        public RefEditValue Value
        {
            get { return (RefEditValue)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        /// <summary>
        /// Set while the arrow keys move the selection on the sheet instead of the caret; F2
        /// toggles it (OverlayLayer).
        /// </summary>
        public bool IsSelecting { get; set; }

        /// <summary>The region alternatives of the current value (RefEditWindow shows them).</summary>
        public ICollectionView AlternativesView { get; private set; }

        static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var edit = (RefEdit)d;
            var value = e.NewValue as RefEditValue;
            edit.UpdateDisplayText(value?.DisplayText);
        }

        /// <summary>
        /// The text shown changed (typed, or an alternative picked): the value follows it.
        /// </summary>
        internal void OnTextChanged(string text, DisplayString selectedItem)
        {
            if (updatingText) return;
            RefEditValue value = Value ?? EmptyValue();
            if (value == null) return;
            updatingText = true;
            try
            {
                Value = value.ChangeDisplayText(text, selectedItem);
            }
            finally
            {
                updatingText = false;
            }
        }

        /// <summary>
        /// Shows text without changing the value (the value already holds it).
        /// </summary>
        internal void UpdateDisplayText(string text)
        {
            if (updatingText) return;
            updatingText = true;
            try
            {
                textBox.Text = text ?? string.Empty;
                if (Value != null && text != null)
                    Value.DisplayText = text;
            }
            finally
            {
                updatingText = false;
            }
        }

        /// <summary>
        /// A pick from the alternatives ends selecting on the sheet.
        /// </summary>
        internal void UpdateIsSelecting()
        {
            if (textBox.ActualSelectedItem != null)
                IsSelecting = false;
        }

        RefEditValue EmptyValue()
        {
            var context = DataContext as WindowContext;
            return context == null ? null : RefEditValue.Empty(context);
        }

        /// <summary>
        /// Cells selected on the sheet (mouse or keys) become the value.
        /// </summary>
        public void NotifyMouseSelection(ref Area area, bool done)
        {
            if (IsReadOnly) return;
            var application = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            var sheet = application.ActiveSheet as Worksheet;
            if (sheet == null) return;
            // A RefEditWindow that asks for a fixed size gets the selection resized to it.
            var windowData = (Window.GetWindow(this) as RefEditWindow)?.Data;
            if (windowData != null)
            {
                if (windowData.FixedHeight > 0) area.EndRow = area.StartRow + windowData.FixedHeight - 1;
                if (windowData.FixedWidth > 0) area.EndCol = area.StartCol + windowData.FixedWidth - 1;
            }
            Range range;
            if (CalculationHelper.GetRange(sheet, area, out range) != ErrorCode.Success || range == null)
                return;
            RefEditValue value = Value ?? EmptyValue();
            if (value == null) return;
            Value = value.ChangeDisplayText(CalculationHelper.FullAddress(range, true, true, false), null);
            if (done)
                textBox.Focus();
        }

        /// <summary>
        /// Fills the alternatives (raw range, RegionDown/Right/Across) for the window's mode and
        /// selects the one that matches the value.
        /// </summary>
        internal void CreateAlternatives(RefEditWindow window)
        {
            if (Value == null) return;
            var data = window.Data;
            bool isRawRangeOrRegion;
            Value.CreateAlternatives(AlternativesView, data.EditMode, data.FixedHeight, data.FixedWidth, data.HasHeaders, out isRawRangeOrRegion);
            data.EnableHasHeaders = isRawRangeOrRegion;
        }

        /// <summary>
        /// Lets the user pick the cells on the sheet: the box takes the focus in selecting mode.
        /// </summary>
        public void Browse()
        {
            IsSelecting = true;
            textBox.Focus();
        }

        protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnGotKeyboardFocus(e);
            if (OverlayLayer.Current != null)
                OverlayLayer.Current.CurrentRefEdit = this;
        }

        public new bool Focus()
        {
            return textBox.Focus();
        }

        #region Static helpers

        /// <summary>Validator: the value must be a range.</summary>
        public static string RequiredRange(RefEditValue value)
        {
            if (value == null || !(value.EvaluatedValue is Range))
                return "Please select a range";
            return null;
        }

        /// <summary>Validator: the value must be a number or a cell holding one.</summary>
        public static string RequiredNumber(RefEditValue value)
        {
            object evaluated = value?.EvaluatedValue;
            var range = evaluated as Range;
            if (range != null)
                evaluated = range.Count == 1 ? range.Value2 : null;
            if (evaluated is double || evaluated is int)
                return null;
            return "Please select a cell containing a number or enter a number";
        }

        /// <summary>
        /// True when the output of the formula in cell looks like it has a header row above it:
        /// the cell above holds text, not a formula.
        /// </summary>
        public static bool GuessIfCellFormulaHasHeaders(Range cell)
        {
            if (cell == null || cell.Row <= 1)
                return false;
            Range above = cell.get_Offset(-1, 0);
            return above.Value2 is string && !CalculationHelper.Has_Formula(above);
        }

        /// <summary>
        /// Asks for a range in a RefEditWindow and waits; null when cancelled.
        /// </summary>
        public static RefEditValue SelectDataRange(RefEditValue initialValue, RefEditWindow.Context context, Func<RefEditValue, string> validator, out bool hasHeaders)
        {
            var window = CreateWindow(initialValue, context, validator);
            ShowWindow(window, false);
            hasHeaders = context.HasHeaders;
            return window.Cancelled ? null : window.refEdit.Value;
        }

        /// <summary>
        /// Asks for a range in a RefEditWindow; onSelected gets it (null when cancelled) and
        /// whether it has headers. workbook and sheetName name where the user picks (the
        /// workbook and sheet are activated first); with hideOwner the dialog it was opened from
        /// is hidden meanwhile.
        /// </summary>
        public static void SelectDataRange(Func<RefEditValue> initialValue, RefEditWindow.Context context, Func<RefEditValue, string> validator,
            Action<RefEditValue, bool> onSelected, Microsoft.Office.Interop.Excel.Workbook workbook = null, string sheetName = null, bool hideOwner = false)
        {
            if (workbook != null)
            {
                workbook.Activate();
                if (!string.IsNullOrEmpty(sheetName))
                    (workbook.Worksheets[sheetName] as Worksheet)?.Activate();
            }
            var window = CreateWindow(initialValue(), context, validator);
            ShowWindow(window, hideOwner);
            onSelected(window.Cancelled ? null : window.refEdit.Value, context.HasHeaders);
        }

        static RefEditWindow CreateWindow(RefEditValue initialValue, RefEditWindow.Context context, Func<RefEditValue, string> validator)
        {
            context.Value = initialValue;
            var window = new RefEditWindow(context) { Validator = validator };
            window.refEdit.Value = initialValue;
            return window;
        }

        static void ShowWindow(RefEditWindow window, bool hideOwner)
        {
            PrilaNexWindow dialog = PrilaNexWindow.CurrentDialog;
            if (dialog == null)
            {
                window.ShowDialog();
                return;
            }
            if (!hideOwner)
            {
                dialog.OpenFunctionWindow(() => window);
                return;
            }
            // The dialog stays open (its ShowDialog goes on) but out of sight while the user
            // picks the cells.
            dialog.Visibility = Visibility.Hidden;
            try
            {
                window.ShowDialog();
            }
            finally
            {
                dialog.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}
