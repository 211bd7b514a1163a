/*
 * Shows a ValuesGridSource as a WPF element by hosting a Windows Forms DataGridView inside a
 * WindowsFormsHost, docked under a hidden Values/Formulas radio bar. The grid runs in virtual
 * mode: CellValueNeeded pulls text from the source on demand, and CellValuePushed writes edits
 * back through Source.SetValue. When the source has header-like rows, they sit frozen at the top,
 * followed by one extra separator row, and CellRowToSourceRow maps grid rows to source rows around
 * it. A 1×1 source swaps the grid for a read-only textbox. Column headers can carry checkboxes,
 * summed up by a three-state box in the top-left corner. The flags ignoreGridEvent,
 * ignoreDispChanged and settingCellValue stop the grid's own events from echoing back into the
 * source while this class changes the grid itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Interop;
using WF = System.Windows.Forms;
using System.Windows.Shapes;

using PrilaNex.net;
using PrilaNex.net.Utils;
using Path = System.Windows.Shapes.Path;
using System.Collections;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Windows.Input;

namespace PrilaNex.net
{
	/// <summary>
	/// A WPF element with one visual child, the DockPanel; measure and arrange pass straight
	/// through to it.
	/// </summary>
	public class ValuesGrid : FrameworkElement
	{
		public static readonly DependencyProperty SourceProperty = DependencyProperty.Register("Source", typeof(ValuesGridSource), typeof(ValuesGrid), new FrameworkPropertyMetadata(OnSourceChanged));

		/// <summary>
		/// ignoreDispChanged mutes Grid_ColumnDisplayIndexChanged while UpdateSource applies the
		/// source's column order. settingCellValue tells Grid_CellValuePushed to refresh the
		/// editing control after UpdateComboBoxValue assigns a value.
		/// </summary>
		private bool ignoreDispChanged, settingCellValue;
		private static System.Drawing.Brush backgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(240, 240, 240)), darkBackgroundBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(54, 96, 146));

		private bool isValues = true;
		private DockPanel panel;
		private WindowsFormsHost host;
		private CustomDataGridView grid;
		private System.Windows.Forms.TextBox textbox;
		/// <summary>
		/// Set during UpdateSource and while combo items are added; it keeps validating and
		/// pushed-value events from reaching the source.
		/// </summary>
		private bool ignoreGridEvent;
		private Window parentWindow;
		/// <summary>
		/// State of the top-left checkbox: true means every column header is checked, false means
		/// none is, and null means some are (drawn as the mixed state).
		/// </summary>
		private bool? _TopLeftChecked = false;

		public ValuesGrid()
		{
			panel = new DockPanel { Background = Brushes.White };

			// Collapsed here; UpdateSource shows it only when Source.IsReference is true.
			StackPanel radioPanel = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
			radioPanel.Children.Add(new RadioButton { Content = "Values", Margin = new Thickness(4), IsChecked = true });
			radioPanel.Children.Add(new RadioButton { Content = "Formulas", Margin = new Thickness(4) });
			// One handler on the panel catches the bubbling Checked event from both radio buttons.
			radioPanel.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnValuesFormulasToggle));
			DockPanel.SetDock(radioPanel, Dock.Top);
			panel.Children.Add(radioPanel);

			host = new WindowsFormsHost();
			panel.Children.Add(host);
			// The panel is the only logical child reported by LogicalChildren.
			children[0] = panel;

			grid = new CustomDataGridView();
			host.Child = grid;
			grid.AutoGenerateColumns = false;
			grid.AutoSize = false;
			grid.ReadOnly = false;
			grid.EditMode = WF.DataGridViewEditMode.EditOnEnter;
			grid.AllowUserToAddRows = false;
			grid.AllowUserToDeleteRows = false;
			grid.AllowUserToOrderColumns = false;
			grid.CausesValidation = false;
			// In virtual mode the grid stores no cell values; every displayed value comes from
			// grid_CellValueNeeded.
			grid.VirtualMode = true;
			grid.CellValueNeeded += grid_CellValueNeeded;
			grid.RowPostPaint += dataGridView1_RowPostPaint;
			grid.CellPainting += Grid_CellPainting;
			grid.MouseEnter += grid_MouseEnter;
			grid.MouseLeave += grid_MouseLeave;
			grid.CellBeginEdit += Grid_CellBeginEdit;
			grid.EditingControlShowing += Grid_EditingControlShowing;
			grid.CellValidating += Grid_CellValidating;
			grid.CellValuePushed += Grid_CellValuePushed;
			grid.ColumnDisplayIndexChanged += Grid_ColumnDisplayIndexChanged;
			grid.CurrentCellChanged += Grid_CurrentCellChanged;
			grid.CellClick += Grid_CellClick;
			// Cancelling in the DataError handler keeps value conversion errors from reaching the
			// grid's default error report.
			grid.DataError += (object s, WF.DataGridViewDataErrorEventArgs  e) => { e.Cancel = true; };
			grid.Scroll += Grid_Scroll;
			grid.CellDoubleClick += grid_CellDoubleClick;

			// Read-only textbox that replaces the grid in the host when the source is a single
			// cell.
			textbox = new System.Windows.Forms.TextBox();
			textbox.ReadOnly = true;
			textbox.BackColor = System.Drawing.Color.White;
			textbox.MouseEnter += grid_MouseEnter;
			textbox.MouseLeave += grid_MouseLeave;

			AddLogicalChild(panel);
			AddVisualChild(panel);
		}

		/// <summary>
		/// The separator band is painted in RowPostPaint and spans the displayed columns, so its
		/// row is repainted after each scroll.
		/// </summary>
		private void Grid_Scroll(object sender, WF.ScrollEventArgs e)
		{
			if (Source == null)
				return;
			if (Source.HeaderLikeRows == 0)
				return;
			grid.InvalidateRow(Source.HeaderLikeRows);
		}

		/// <summary>
		/// Skipping the base handler for the top-left corner cell stops the grid's built-in
		/// reaction to that click; Grid_CellClick still receives the click and toggles all header
		/// checkboxes.
		/// </summary>
		class CustomDataGridView : WF.DataGridView
		{
			protected override void OnCellMouseDown(WF.DataGridViewCellMouseEventArgs e)
			{
				if (e.RowIndex < 0 && e.ColumnIndex < 0)
					return;
				base.OnCellMouseDown(e);
			}
		}

		private void Grid_ColumnDisplayIndexChanged(object sender, WF.DataGridViewColumnEventArgs e)
		{
			if (ignoreDispChanged)
				return;
			// Sends a column reorder made by the user back to the source, unless UpdateSource is
			// the one setting DisplayIndex.
			Source.SetDisplayIndex(e.Column.Index, e.Column.DisplayIndex);
		}

		private void Grid_CurrentCellChanged(object sender, EventArgs e)
		{
			var cell = grid.CurrentCellAddress;
			if (Source == null)
				return;
			Source.SetSelectedCell(cell.Y, cell.X);
		}

		private void Grid_CellBeginEdit(object sender, WF.DataGridViewCellCancelEventArgs e)
		{
			if (Source == null || Source.IsCellReadOnly(e.RowIndex, e.ColumnIndex))
				e.Cancel = true;
		}

		private void Grid_EditingControlShowing(object sender, WF.DataGridViewEditingControlShowingEventArgs e)
		{
			// DropDown style lets the user type text that is not in the list; UpdateComboBoxValue
			// then accepts it.
			var c = e.Control as WF.ComboBox;
			if (c != null)
				c.DropDownStyle = WF.ComboBoxStyle.DropDown;
		}

		private void Grid_CellValidating(object sender, WF.DataGridViewCellValidatingEventArgs e)
		{
			if (ignoreGridEvent)
				return;
			UpdateComboBoxValue(e);
		}

		/// <summary>
		/// Commits the text in the current editor to the cell. A null argument (from a window focus
		/// change) makes it read EditedFormattedValue instead of the validating value.
		/// </summary>
		private void UpdateComboBoxValue(WF.DataGridViewCellValidatingEventArgs e)
		{
			var c = grid.EditingControl as WF.ComboBox;
			if (c != null) {
				var cell = grid.CurrentCell as WF.DataGridViewComboBoxCell;
				var val = (e != null ? e.FormattedValue : cell.EditedFormattedValue);
				// Reuses an existing item that matches without regard to case, so typing "abc"
				// picks a listed "ABC". Unmatched text is kept as typed.
				object item = c.Items.OfType<string>().Where(s => string.Equals(s, val as string, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault() ?? val;
				// A combo cell only takes values found in its Items, so new text is added to both
				// the editor's list and the cell's list before it is assigned.
				if (!c.Items.Contains(item)) {
					ignoreGridEvent = true;
					c.Items.Add(item);
					cell.Items.Add(item);
					ignoreGridEvent = false;
				}

				if (grid.IsCurrentCellDirty)
					grid.CommitEdit(WF.DataGridViewDataErrorContexts.Commit);
				// settingCellValue makes Grid_CellValuePushed call RefreshEdit, so the editor
				// shows the stored value.
				settingCellValue = true;
				cell.Value = item;
				settingCellValue = false;
			}

			if (grid.EditingControl is WF.TextBox) {
				var cell = grid.CurrentCell as WF.DataGridViewTextBoxCell;
				var val = (e != null ? e.FormattedValue : cell.EditedFormattedValue);
				if (grid.IsCurrentCellDirty)
					grid.CommitEdit(WF.DataGridViewDataErrorContexts.Commit);

				settingCellValue = true;
				// Assigns the value only while the cell is still being edited, so a committed cell
				// is not pushed a second time.
				if (cell.IsInEditMode) {
					cell.Value = val;
				}
				settingCellValue = false;
			}
		}

		private void Grid_CellValuePushed(object sender, WF.DataGridViewCellValueEventArgs e)
		{
			if (ignoreGridEvent)
				return;
			// Returns -1 for the separator row, which has no source row, so nothing is written for
			// it.
			int row = CellRowToSourceRow(e.RowIndex);
			if (row < 0)
				return;
			Source.SetValue(row, e.ColumnIndex, e.Value);
			if (settingCellValue)
				grid.RefreshEdit();
		}

		/// <summary>
		/// Maps a grid row to a source row. With HeaderLikeRows = 2, grid rows 0 and 1 map to 0 and
		/// 1, row 2 is the separator and gives -1, and row 3 maps to source row 2. Without
		/// header-like rows the index is returned unchanged.
		/// </summary>
		private int CellRowToSourceRow(int row)
		{
			int headerRow = Source.HeaderLikeRows;
			if (headerRow > 0) {
				if (row == headerRow)
					return -1;
				if (row > headerRow)
					row--;
			}
			return row;
		}

		private void OnValuesFormulasToggle(object sender, RoutedEventArgs e)
		{
			RadioButton rb = e.Source as RadioButton;
			if (rb == null)
				return;
			if ((rb.Content as string) == "Values")
				isValues = true;
			else
				isValues = false;

			if (Source == null)
				return;
			// A 1×1 source is shown in the textbox, which virtual mode does not refresh, so its
			// text is set here directly.
			if (host.Child == textbox) {
				textbox.Text = isValues ? Source.GetFormattedValue(0, 0) : Source.GetFormula(0, 0);
			} else {
				grid.Refresh();
			}
		}

		private void grid_MouseEnter(object sender, EventArgs e)
		{
			// Both mouse enter and leave raise the same routed event, for a PopupButton ancestor
			// to react to.
			this.RaiseEvent(new RoutedEventArgs(PopupButton.ChildMouseChangedEvent));
		}

		private void grid_MouseLeave(object sender, EventArgs e)
		{
			this.RaiseEvent(new RoutedEventArgs(PopupButton.ChildMouseChangedEvent));
		}

		private void grid_CellDoubleClick(object sender, WF.DataGridViewCellEventArgs e)
		{
			Source.OnDoubleClick(e.RowIndex, e.ColumnIndex);
		}

		private void grid_CellValueNeeded(object sender, WF.DataGridViewCellValueEventArgs e)
		{
			if (Source == null)
				return;
			int row = CellRowToSourceRow(e.RowIndex);
			// The separator row shows empty cells.
			if (row < 0) {
				e.Value = string.Empty;
				return;
			}
			// Rows or columns beyond the source's current size leave e.Value unset.
			if (row < Source.Rows && e.ColumnIndex < Source.Columns)
				e.Value = isValues ? Source.GetFormattedValue(row, e.ColumnIndex) : Source.GetFormula(row, e.ColumnIndex);
		}

		void dataGridView1_RowPostPaint(object sender, WF.DataGridViewRowPostPaintEventArgs e)
		{
			var senderGrid = sender as WF.DataGridView;
			// Writes the row name into the row header. The separator row instead gets the source's
			// SeparatorText in white bold on a dark label box.
			int row = CellRowToSourceRow(e.RowIndex);
			string name = row < 0 ? Source.SeparatorText : Source.GetRowName(row);
			// Normal names start 15 pixels into the header, leaving that strip at the left free.
			var rowRect = new System.Drawing.Rectangle(e.RowBounds.Left + 15, e.RowBounds.Top, senderGrid.RowHeadersWidth - 15, e.RowBounds.Height);
			var sf = new System.Drawing.StringFormat() {
				Alignment = System.Drawing.StringAlignment.Near,
				LineAlignment = System.Drawing.StringAlignment.Center,
			};
			var textBrush = System.Drawing.SystemBrushes.ControlText;
			var font = senderGrid.Font;
			if (row < 0) {
				// separator row
				int maxValueColumnRight = e.RowBounds.X;
				System.Drawing.Rectangle colRect = new System.Drawing.Rectangle();
				// Finds the right edge of the rightmost displayed column, so the light band covers
				// the displayed columns and no further.
				for (int i = 0; i < senderGrid.ColumnCount; i++) {
					colRect = senderGrid.GetColumnDisplayRectangle(i, true);
					maxValueColumnRight = Math.Max(maxValueColumnRight, colRect.Right);
				}
				colRect = e.RowBounds;
				colRect.Width = maxValueColumnRight - colRect.X - 1;
				e.Graphics.FillRectangle(backgroundBrush, colRect);

				font = new System.Drawing.Font(font, System.Drawing.FontStyle.Bold);
				var textSize = WF.TextRenderer.MeasureText(name, font);
				// The dark label is 10 pixels wider than the bold text, and the text is then inset
				// 4 pixels on each side.
				rowRect = new System.Drawing.Rectangle(e.RowBounds.Left, e.RowBounds.Top, textSize.Width + 10, e.RowBounds.Height);
				e.Graphics.FillRectangle(darkBackgroundBrush, rowRect);
				textBrush = System.Drawing.Brushes.White;
				rowRect.Inflate(-4, 0);
			}

			e.Graphics.DrawString(name, font, textBrush, rowRect, sf);
		}

		private void Grid_CellClick(object sender, WF.DataGridViewCellEventArgs e)
		{
			// A click on the top-left corner cell toggles all column header checkboxes together.
			// The mixed state (null) counts as false, so it becomes true.
			if(e.RowIndex <0 && e.ColumnIndex < 0)
			{
				if(Source?.CheckBoxesInHeaders ?? false)
				{
					_TopLeftChecked = !(_TopLeftChecked??false);
					grid.InvalidateCell(-1, -1);

					var cnt = Source.Columns;
					for (int i = 0; i < cnt; i++)
					{
						// Each column's check state is stored in the source first, then mirrored
						// in its header cell, and unchecked columns get gray text.
						Source.SetHeaderChecked(i, (_TopLeftChecked ?? false));
						var cell = grid.Columns[i].HeaderCell as DatagridViewCheckBoxHeaderCell;
						if(cell != null)
							cell.Checked = _TopLeftChecked ?? false;
						grid.Columns[i].DefaultCellStyle.ForeColor = cell.Checked ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
					}
					grid.ClearSelection();
				}
			}
			// Every click, the corner included, reports the clicked cell to the source.
			Source.SetSelectedCell(e.RowIndex, e.ColumnIndex);
		}

		private void Grid_CellPainting(object sender, WF.DataGridViewCellPaintingEventArgs e)
		{
			if(e.RowIndex<0)
			{
				if(e.ColumnIndex <0)
				{
					// Paints the corner cell as usual, then draws a three-state checkbox 5 pixels
					// from its right edge, centred vertically, from _TopLeftChecked.
					if (Source?.CheckBoxesInHeaders ?? false)
					{
						e.Paint(e.ClipBounds, WF.DataGridViewPaintParts.All);
						System.Drawing.Point checkBoxLocation = new System.Drawing.Point();
						var checkBoxSize = WF.CheckBoxRenderer.GetGlyphSize(e.Graphics, WF.VisualStyles.CheckBoxState.UncheckedNormal);
						var cellBounds = e.CellBounds;
						checkBoxLocation.X = cellBounds.Location.X + cellBounds.Width - checkBoxSize.Width - 5;
						checkBoxLocation.Y = cellBounds.Location.Y + (cellBounds.Height / 2) - (checkBoxSize.Height / 2);

						var _cbState = WF.VisualStyles.CheckBoxState.MixedNormal;
						if (_TopLeftChecked ?? false)
							_cbState = WF.VisualStyles.CheckBoxState.CheckedNormal;
						else if (_TopLeftChecked == false)
							_cbState = WF.VisualStyles.CheckBoxState.UncheckedNormal;

						WF.CheckBoxRenderer.DrawCheckBox(e.Graphics, checkBoxLocation, _cbState);

						e.Handled = true;
					}
				}
				// Column header cells (row -1, column ≥ 0) are left to default or
				// DatagridViewCheckBoxHeaderCell painting.
				return;
			}
			int row = CellRowToSourceRow(e.RowIndex);
			// Marking separator cells handled stops default painting; RowPostPaint draws the band
			// over them.
			if (row < 0)
				e.Handled = true;
		}

		private object[] children = new object[1];
		protected override int VisualChildrenCount
		{
			get
			{
				return 1;
			}
		}

		protected override Visual GetVisualChild(int index)
		{
			return panel;
		}

		protected override System.Collections.IEnumerator LogicalChildren
		{
			get
			{
				return children.GetEnumerator();
			}
		}

		/// <summary>
		/// On the first measure that finds an ancestor Window, subscribes once to its keyboard
		/// focus changes. Later measures skip the search.
		/// </summary>
		protected override Size MeasureOverride(Size availableSize)
		{
			if (parentWindow == null) {
				parentWindow = this.Ancestors<Window>().FirstOrDefault();
				if (parentWindow != null)
					parentWindow.GotKeyboardFocus += ParentWindow_FocusChanged;
			}
			panel.Measure(availableSize);
			return panel.DesiredSize;
		}

		private void ParentWindow_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
		{
			// When focus moves anywhere in the window, a pending grid edit is committed to the
			// source and the editor redrawn.
			UpdateComboBoxValue(null);
			grid.RefreshEdit();
		}

		protected override Size ArrangeOverride(Size finalSize)
		{
			panel.Arrange(new Rect(0, 0, finalSize.Width, finalSize.Height));
			return finalSize;
		}

		public ValuesGridSource Source
		{
			get { return (ValuesGridSource)GetValue(SourceProperty); }
			set { SetValue(SourceProperty, value); }
		}

		private static void OnSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			((ValuesGrid)d).UpdateSource();
		}

		/// <summary>
		/// Rebuilds the grid from the source whenever Source changes. A null source just empties
		/// the rows.
		/// </summary>
		private void UpdateSource()
		{
			var source = Source;
			if (source == null) {
				grid.RowCount = 0;
				return;
			}

			grid.SuspendLayout(); // avoid repeated layouts and repaints
			ignoreGridEvent = true;

			// Drops any edit in progress so it is not pushed into the new source.
			grid.CancelEdit();

			if (source.Rows == 1 && source.Columns == 1) {
				textbox.Text = Source.GetFormattedValue(0, 0);
				if (host.Child != textbox)
					host.Child = textbox;
			} else {
				int columns = source.Columns;
				// Counts the columns that existed before this call, which the later loop updates.
				// Grid 5, source 3 trims to 3 and updates 3. Grid 2, source 4 adds columns 2 and 3
				// already set up and updates only 0 and 1.
				int maxExistingColumn;
				if (grid.ColumnCount > columns) {
					maxExistingColumn = columns;
					grid.ColumnCount = columns;
				} else {
					maxExistingColumn = grid.ColumnCount;
					for (int i = grid.ColumnCount; i < columns; i++) {
						var newColumn = new WF.DataGridViewTextBoxColumn() {
							Name = source.GetColumnName(i),
							FillWeight = 0.01f,
							SortMode = WF.DataGridViewColumnSortMode.NotSortable,
							Visible = source.IsDisplayed(i)
						};
						grid.Columns.Add(newColumn);
						if (source.CheckBoxesInHeaders)
						{
							var isChecked = source.IsHeaderChecked(i);
							newColumn.HeaderCell = new DatagridViewCheckBoxHeaderCell(this, isChecked);
							newColumn.DefaultCellStyle.ForeColor = isChecked ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
						}
					}
				}
				for (int i = 0; i < columns; i++) {
					grid.Columns[i].Visible = source.IsDisplayed(i);
				}

				// IsBold(-1) refers to the column header row.
				if (source.IsBold(-1)) {
					grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(WF.Control.DefaultFont, System.Drawing.FontStyle.Bold);
				} else {
					grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font(WF.Control.DefaultFont, System.Drawing.FontStyle.Regular);
				}

				for (int i = 0; i < maxExistingColumn; i++) {
					var column = grid.Columns[i];
					column.Name = source.GetColumnName(i);
					var headerCell = (column.HeaderCell as DatagridViewCheckBoxHeaderCell);
					if (source.CheckBoxesInHeaders)
					{
						var isChecked = source.IsHeaderChecked(i);
						if (headerCell == null)
							column.HeaderCell = new DatagridViewCheckBoxHeaderCell(this, isChecked);
						else
							headerCell.Checked = source.IsHeaderChecked(i);
						column.DefaultCellStyle.ForeColor = isChecked ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
					}
					else if (headerCell != null)
						column.HeaderCell = new WF.DataGridViewColumnHeaderCell();
					

				}

				// Applies the source's column order without Grid_ColumnDisplayIndexChanged writing
				// it back.
				ignoreDispChanged = true;
				for (int i = 0; i < columns; i++) {
					grid.Columns[i].DisplayIndex = source.GetDisplayIndex(i);
				}
				ignoreDispChanged = false;

				// One grid row more than the source when a separator is needed.
				grid.RowCount = source.Rows + (source.HeaderLikeRows > 0 ? 1 : 0);
				// Header-like rows are frozen so they stay on screen while scrolling. Each cell
				// becomes either a combo box filled by the source or a text cell holding the
				// column name. Because ignoreGridEvent is still set, these assignments are not
				// pushed back to the source.
				for (int i = 0; i < source.HeaderLikeRows; i++) {
					grid.Rows[i].Frozen = true;
					for (int j = 0; j < source.Columns; j++) {
						if (source.ShowDropDownForHeader(i)) {
							var dd = new WF.DataGridViewComboBoxCell();
							dd.DisplayStyle = WF.DataGridViewComboBoxDisplayStyle.ComboBox;
							source.AddItemsToDropDown(i, j, dd.Items);
							grid.Rows[i].Cells[j] = dd;
						} else
							grid.Rows[i].Cells[j].Value = source.GetColumnName(i);
					}
					grid.Rows[i].Visible = source.IsRowVisible(i);
					if (source.IsBold(i))
						grid.Rows[i].DefaultCellStyle.Font = new System.Drawing.Font(WF.Control.DefaultFont, System.Drawing.FontStyle.Bold);
					else
						grid.Rows[i].DefaultCellStyle.Font = new System.Drawing.Font(WF.Control.DefaultFont, System.Drawing.FontStyle.Regular);
				}
				// The separator row is frozen too, so it stays directly under the header rows.
				if (source.HeaderLikeRows > 0)
					grid.Rows[source.HeaderLikeRows].Frozen = true;

				var rowName = Source.GetLongestRowName();
				// Sizes the row headers to the longest row name plus 20 pixels of padding.
				grid.RowHeadersWidth = WF.TextRenderer.MeasureText(rowName, grid.Font).Width + 20;

				if (host.Child != grid)
					host.Child = grid;
			}

			// Users can drag columns into a new order only when headers carry checkboxes.
			grid.AllowUserToOrderColumns = source.CheckBoxesInHeaders;

			UpdateTopLeftCheck();

			panel.Children[0].Visibility = Source.IsReference ? Visibility.Visible : Visibility.Collapsed;

			ignoreGridEvent = false;
			grid.ResumeLayout(true);
			grid.Refresh();

			// Fits the header height later, at input priority, after the new columns and fonts
			// have been applied.
			this.Dispatcher.BeginInvoke(new Action(() => grid.AutoResizeColumnHeadersHeight()), System.Windows.Threading.DispatcherPriority.Input);
		}

		/// <summary>
		/// Derives the corner state from the source. With 3 columns and 2 checked the result is
		/// null (mixed). With zero columns both counts equal col, so the result is true.
		/// </summary>
		private void UpdateTopLeftCheck()
		{
			int trueCount= 0, falseCount = 0;
			var source = Source;
			if (source == null || !source.CheckBoxesInHeaders)
				return;
			var col = source.Columns;

			for (int i = 0; i < col; i++)
			{
				if (source.IsHeaderChecked(i))
					trueCount++;
				else
					falseCount++;
			}

			_TopLeftChecked = trueCount == col ? true : falseCount == col ? false : (bool?)null;
		}

		/// <summary>
		/// Column header cell that draws a checkbox at its right edge, holds the checked state and
		/// toggles it when clicked.
		/// </summary>
		class DatagridViewCheckBoxHeaderCell : WF.DataGridViewColumnHeaderCell
		{
			System.Drawing.Point checkBoxLocation;
			System.Drawing.Size checkBoxSize;
			bool _checked;
			System.Drawing.Point _cellLocation = new System.Drawing.Point();
			ValuesGrid grid;
			WF.VisualStyles.CheckBoxState _cbState = WF.VisualStyles.CheckBoxState.UncheckedNormal;

			public DatagridViewCheckBoxHeaderCell(ValuesGrid grid, bool isChecked)
			{
				this.grid = grid;
				_checked = isChecked;
			}

			public bool Checked
			{
				get { return _checked; }
				set
				{
					_checked = value;
					// Setting Checked repaints only this header cell.
					DataGridView.InvalidateCell(this);
				}
			}

			protected override void Paint(System.Drawing.Graphics graphics,
				System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle cellBounds,
				int rowIndex, WF.DataGridViewElementStates dataGridViewElementState,
				object value, object formattedValue, string errorText,
				WF.DataGridViewCellStyle cellStyle,
				WF.DataGridViewAdvancedBorderStyle advancedBorderStyle,
				WF.DataGridViewPaintParts paintParts)
			{
				base.Paint(graphics, clipBounds, cellBounds, rowIndex,
					dataGridViewElementState, value,
					formattedValue, errorText, cellStyle,
					advancedBorderStyle, paintParts);

				System.Drawing.Point p = new System.Drawing.Point();
				var checkBoxSize = WF.CheckBoxRenderer.GetGlyphSize(graphics, WF.VisualStyles.CheckBoxState.UncheckedNormal);
				// The checkbox sits 5 pixels from the cell's right edge and is centred vertically,
				// matching the corner checkbox.
				p.X = cellBounds.Location.X + cellBounds.Width - checkBoxSize.Width - 5;
				p.Y = cellBounds.Location.Y + (cellBounds.Height / 2) - (checkBoxSize.Height / 2);
				_cellLocation = cellBounds.Location;
				checkBoxLocation = p;
				this.checkBoxSize = checkBoxSize;
				if (_checked)
				{
					_cbState = WF.VisualStyles.CheckBoxState.CheckedNormal;
				}
				else
				{
					_cbState = WF.VisualStyles.CheckBoxState.UncheckedNormal;
				}
				WF.CheckBoxRenderer.DrawCheckBox
				(graphics, this.checkBoxLocation, _cbState);
			}

			protected override System.Drawing.Size GetPreferredSize(System.Drawing.Graphics graphics, WF.DataGridViewCellStyle cellStyle, int rowIndex, System.Drawing.Size constraintSize)
			{
				System.Drawing.Size cbSize = WF.CheckBoxRenderer.GetGlyphSize(graphics, WF.VisualStyles.CheckBoxState.UncheckedNormal);
				System.Drawing.Size pSize = base.GetPreferredSize(graphics, cellStyle, rowIndex, constraintSize);
				// Widens the preferred size by the glyph plus 10 pixels so the checkbox fits
				// beside the header text, but never beyond the given width limit.
				pSize.Width += cbSize.Width + 10;
				pSize.Width = Math.Min(constraintSize.Width, pSize.Width);
				return pSize;
			}

			/// <summary>
			/// Any click on the header cell toggles it, wherever it lands. The new state is stored
			/// in the source, the column text turns black or gray, and the corner checkbox state is
			/// recomputed and repainted.
			/// </summary>
			protected override void OnMouseClick(WF.DataGridViewCellMouseEventArgs e)
			{
				_checked = !_checked;

				OwningColumn.DefaultCellStyle.ForeColor = _checked ? System.Drawing.Color.Black : System.Drawing.Color.Gray;
				grid.Source.SetHeaderChecked(e.ColumnIndex, _checked);

				DataGridView.InvalidateCell(this);

				grid.UpdateTopLeftCheck();
				DataGridView.InvalidateCell(-1, -1);

				base.OnMouseClick(e);
			}
		}
	}

}
