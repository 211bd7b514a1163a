/*
 * Shows a window in which the user picks a range in the running Excel instance, with a Context
 * object as its data-binding source. Context holds the chosen value, the header options and a list
 * of the active workbook's worksheets. Setting its Value rebuilds that list and marks the sheet
 * the value lies on, and picking a sheet from the list switches Excel to it and carries the
 * current selection over. The window counts a close as accepted only after Complete, and then runs
 * the optional Validator, staying open when it returns a message.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PrilaNex.net
{
	/// <summary>
	/// Interaction logic for RefEditWindow.xaml
	/// </summary>
	
	internal partial class RefEditWindow : PrilaNexWindowBase
	{
		internal class Context : PropertyChangedNotifier
		{
			/// <summary>
			/// A width or height of 0 is the default here, so a caller that passes neither gets 0
			/// for both.
			/// </summary>
			public Context(string message, string title, RefEditMode editMode, int fixedHeight = 0, int fixedWidth = 0, bool showAlternatives = false)
			{
				Message = message;
				Title = title;
				EditMode = editMode;
				ShowAlternatives = showAlternatives;
				FixedHeight = fixedHeight;
				FixedWidth = fixedWidth;
			}

			/// <summary>
			/// The form the editors call by name: title is the prompt, featureName (or groupTitle)
			/// the window caption. The box takes one area, which is what every caller asks for
			/// (multiSelection: false).
			/// </summary>
			public Context(string title, string featureName = null, string groupTitle = null, RefEditMode mode = RefEditMode.AnyRange, int height = 0, int width = 0, bool multiSelection = false)
				: this(title, featureName ?? groupTitle, mode, height, width)
			{
			}

			public string OKText { get; set; } = "OK";
			public string CancelText { get; set; } = "Cancel";

			bool _HasHeaders;
			bool _EnableHasHeaders;
			RefEditValue _Value;
			ICollectionView _Alternatives;
			DisplayString _SelectedAlternative;
			SheetValue _SelectedSheet;
			bool _ShowNewSheet;
			bool _CreateNewSheet;

			public string Message { get; private set; }
			public string Title { get; set; }
			public RefEditMode EditMode { get; private set; }
			public int FixedHeight { get; private set; }
			public int FixedWidth { get; private set; }
			public bool HasHeaders { get => _HasHeaders; set { _HasHeaders = value; RaisePropertyChanged(nameof(HasHeaders)); } }
			/// <summary>
			/// The headers option is offered only in AnyRange mode.
			/// </summary>
			public bool ShowHasHeaders => EditMode == RefEditMode.AnyRange;
			public bool EnableHasHeaders { get => _EnableHasHeaders; set { _EnableHasHeaders = value; RaisePropertyChanged(nameof(EnableHasHeaders)); } }
			public RefEditValue Value
			{
				get => _Value;
				set
				{
					_Value = value;
					// Each assignment rebuilds the sheet list from the active workbook, so the
					// list follows sheets added, renamed or hidden since the last set.
					Sheets = new List<SheetValue>();
					var application = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
					foreach (Microsoft.Office.Interop.Excel.Worksheet sheet in application.ActiveWorkbook.Worksheets)
						Sheets.Add(new SheetValue(this, sheet.Name, sheet.Visible));
					var userSelectedSheet = _Value?.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
					// A null value, or one that does not evaluate to a Range, falls back to
					// Excel's active sheet.
					var selectedSheet = userSelectedSheet?.Worksheet ?? application.ActiveSheet as Microsoft.Office.Interop.Excel.Worksheet;
					if (selectedSheet != null)
					{
						// A hidden sheet is made visible so it can be shown, while its SheetValue
						// keeps the original visibility for the label.
						if (selectedSheet.Visible != Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible)
							selectedSheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;

						var sheetName = selectedSheet.Name;
						// The backing field is set directly, so none of the SelectedSheet setter's
						// Excel switching runs here. First throws if no list entry has this name.
						_SelectedSheet = Sheets.First(v => v.Value == sheetName);
					}
					RaisePropertyChanged(nameof(Value));
				}
			}
			public bool ShowAlternatives { get; private set; }
			public ICollectionView Alternatives { get => _Alternatives; set { _Alternatives = value; RaisePropertyChanged(nameof(Alternatives)); } }
			public DisplayString SelectedAlternative { get => _SelectedAlternative; set { _SelectedAlternative = value; RaisePropertyChanged(nameof(SelectedAlternative)); } }
			public List<SheetValue> Sheets { get; private set; }

			internal class SheetValue : DisplayString
			{
				/// <summary>
				/// The value is the plain sheet name used for lookups, while the displayed text
				/// gets " (Hidden)" for any sheet that was not visible.
				/// </summary>
				public SheetValue(Context context, string name, Microsoft.Office.Interop.Excel.XlSheetVisibility originalVisibility) : 
					base(name, name + (originalVisibility != Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible ? " (Hidden)" : ""))
				{
					this.context = context;
					Visibility = originalVisibility;
					SelectCommand = new DelegateCommand(OnSelectCommandExecuted);
				}
				Context context;
				public Microsoft.Office.Interop.Excel.XlSheetVisibility Visibility { get; private set; }
				public DelegateCommand SelectCommand { get; private set; }

				void OnSelectCommandExecuted(DelegateCommand command)
				{
					context.SelectedSheet = this;
				}
			}

			public SheetValue SelectedSheet
			{
				get => _SelectedSheet;
				set
				{
					// Setting the sheet that is already selected does nothing, and setting null
					// only clears the choice without touching Excel.
					if (_SelectedSheet == value)
						return;

					_SelectedSheet = value;

					if (_SelectedSheet == null)
						return;

					var application = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
					var initialSheet = application.ActiveSheet;
					var initialStart = application.ActiveCell;
					var initialValue = application.Selection as Microsoft.Office.Interop.Excel.Range;
					// Two boxes are built from where the user is now: one spans from the active
					// cell to the whole selection, the other is the active cell alone, so both can
					// be moved to the new sheet.
					var mainValue = new RefBox(initialStart, initialValue);
					var mainStart = new RefBox(initialStart, initialStart);

					var newSheet = application.ActiveWorkbook.Worksheets[(object)_SelectedSheet.Value] as Microsoft.Office.Interop.Excel.Worksheet;
					if (newSheet.Visible != Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible)
						newSheet.Visible = Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible;

					// The rest runs only when SheetChange returns true, and the start box is then
					// moved as well.
					if (mainValue.SheetChange(newSheet))
					{
						mainStart.SheetChange(newSheet);
						Microsoft.Office.Interop.Excel.Range newValueRange = mainValue.RangeInExcel();
						var startRange = mainStart.RangeInExcel();

						// Selecting the sheet (as Ctrl+PageUp does) makes Excel resize or restore the window so that the value is in view.
						newValueRange.Worksheet.Select(System.Type.Missing);

						var edit = OverlayLayer.Current?.CurrentRefEdit;
						if (edit != null && ShowNewSheet)
						{
							// Excel rows and columns count from 1, and Area takes zero-based first
							// and last indices; for B3:D5 that gives rows 2 to 4 and columns 1 to
							// 3.
							var area = new Area(newValueRange.Row - 1, newValueRange.Row + newValueRange.Rows.Count - 2
								, newValueRange.Column -1, newValueRange.Column + newValueRange.Columns.Count - 2);
							// The area is passed by ref, so the edit can change it before it is
							// turned back into a Range.
							edit.NotifyMouseSelection(ref area, true);
							if (CalculationHelper.GetRange(newValueRange.Worksheet, area, out newValueRange) == ErrorCode.Success)
							{
								// Screen updating is off only around the two calls, and the
								// finally block turns it back on even if Select or Activate
								// throws.
								application.ScreenUpdating = false;
								try
								{
									newValueRange.Select();
									// Make sure both cells are visible when returning. (First select the new cell, then activate the original cell for input.)
									startRange.Activate();
								}
								finally
								{
									application.ScreenUpdating = true;
								}
							}
						}
					}

					OverlayLayer.Current.CurrentRefEdit?.Focus();
					RaisePropertyChanged(nameof(SelectedSheet));
				}
			}

			internal void UpdateSelectedSheet(Microsoft.Office.Interop.Excel.Worksheet sheet)
			{
				// Only the binding is notified here, so this reflects a sheet that is already
				// active without selecting it again through the setter.
				_SelectedSheet = Sheets.First(v => v.Value == sheet.Name);
				RaisePropertyChanged(nameof(SelectedSheet));
			}

			public bool ShowNewSheet { get => _ShowNewSheet; set { _ShowNewSheet = value; RaisePropertyChanged(nameof(ShowNewSheet)); } }
			public bool CreateNewSheet { get => _CreateNewSheet; set { _CreateNewSheet = value; RaisePropertyChanged(nameof(CreateNewSheet)); } }
			/// <summary>
			/// OK and Cancel are hidden only in RawRange mode when the new-sheet option is off.
			/// </summary>
			public bool ShowOKCancel => EditMode != RefEditMode.RawRange || ShowNewSheet;
		}

		/// <summary>
		/// Starts as true, so closing the window any way other than through Complete counts as
		/// cancelled and skips the validator.
		/// </summary>
		internal bool Cancelled { get; private set; } = true;
		public RefEditWindow(Context data)
		{
			DataContext = Data = data;
			InitializeComponent();
			Loaded += RefEditWindow_Loaded;
			Icon = Utils.WpfHelpers.GetImageSource("Images/Icon.ico");
			Closing += RefEditWindow_Closing;
		}

		public Context Data { get; private set; }

		private void RefEditWindow_Closing(object sender, CancelEventArgs e)
		{
			if (Cancelled)
				return;
			if (Validator != null)
			{
				string errorMsg;
				// A null or empty message means the value is accepted.
				if (!string.IsNullOrEmpty(errorMsg = Validator(refEdit.Value)))
				{
					e.Cancel = true;
					// Reset so that a later close by other means is again treated as cancelled,
					// until Complete is called once more.
					Cancelled = true;
					PrilaNexRibbon.ShowErrorMessage(errorMsg);
				}
			}
		}

		internal Func<RefEditValue, string> Validator { get; set; }

		void RefEditWindow_Loaded(object sender, RoutedEventArgs e)
		{
			OverlayLayer.Load();
			// The overlay is loaded and attached before the edit takes focus. The edit's
			// alternatives view is then copied into Data so the bound list is notified.
			OverlayLayer.Current.AttachToWindow(this, true);
			this.Activate();
			this.refEdit.Focus();
			refEdit.CreateAlternatives(this);
			Data.Alternatives = refEdit.AlternativesView;
		}

		void OnSelectionComplete(object sender, RoutedEventArgs e)
		{
			Complete();
		}

		void OnHeadersToggled(object sender, RoutedEventArgs e)
		{
			// Alternatives are rebuilt only when a value has been entered.
			if (refEdit.Value != null)
				refEdit.CreateAlternatives(this);
		}

		internal void Complete()
		{
			Cancelled = false;
			Close();
		}
	}
}
