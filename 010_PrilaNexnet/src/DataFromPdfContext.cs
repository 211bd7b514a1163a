/*
 * Holds the dialog state for inserting or editing a DataFromPdf.SK worksheet formula. The formula
 * takes a PDF path, an optional password, a setup folder holding JSON configuration, and a
 * four-row column specification block whose rows are Column, Type, Format and If Blank. An
 * instance loads from a plain selection or from an existing formula, and both paths call
 * Initialize first. Loading or editing a setup through PdfSetupContext rebuilds ColumnInfos, the
 * pool of available columns, while ImportColumns holds the chosen, reorderable subset.
 * OnTargetCellSelected places missing argument cells, UpdateFormula assembles the formula text,
 * and OnAccept writes labels, paths and the specification block into the sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using PrilaNex.AppModel;
using Microsoft.Office.Interop.Excel;
using Microsoft.CSharp.RuntimeBinder;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
	internal class DataFromPdfContext : FunctionContextBase
	{
		/// <summary>
		/// Ordered list of chosen columns; its order is the column order written to the options
		/// block, and its count is OptionsWidth.
		/// </summary>
		public ObservableCollection<ImportColumnItem> ImportColumns { get; private set; } = new ObservableCollection<ImportColumnItem>();

		string _Pages;
		RefEditValue _PasswordRange;
		RefEditValue _ConfigRange;
		/// <summary>
		/// Options block read from an existing formula, so it is non-null only when editing;
		/// UpdateOptionsRange resizes from it and OnAccept clears it before rewriting.
		/// </summary>
		Range existingOptionsRange;
		RefEditValue _OptionsRange;
		string _SelectedConfig;
		string _DisplayConfig;
		ObservableCollection<string> _Configs;
		bool _SpecVisible;
		bool _UseRelativePath;
		/// <summary>
		/// Shared by loading, new-setup and edit-setup; UpdateColumns reads its Columns and
		/// MaskAreas, so it must be assigned first.
		/// </summary>
		PdfSetupContext SetupContext;

		/// <summary>
		/// Not changed anywhere in this class, so the spec labels and the six extra result rows are
		/// always included.
		/// </summary>
		bool writeColumnSpecLabel = true;
		bool writeConfigNameLabel = true;
		/// <summary>
		/// Whether OnAccept writes the setup path into the setup cell; InterpretRangeAsPath sets
		/// it, and edit mode clears it unless the cell was read as a path.
		/// </summary>
		bool writeConfigName = true;
		#region Constructors
		public DataFromPdfContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
		: base(selection, formulaNodePtr, minimalContext)
		{
		}

		/// <summary>
		/// Must run before anything else touches the context, since it creates InputFilePath, the
		/// empty references, ColumnInfos, Configs and every command; PopulateConfigs runs last
		/// because it clears and replaces Configs.
		/// </summary>
		void Initialize()
		{
			InputFilePath = new FilePathsArgument(this, () => { }, "PDF (.pdf)|*.pdf| All Files (*.*)|*.*", false, false, false);
			_PasswordRange = RefEditValue.Empty(this);
			_ConfigRange = RefEditValue.Empty(this);

			ColumnInfos = new List<ColumnInfo>();
			Configs = new ObservableCollection<string>();
			_OptionsRange = RefEditValue.Empty(this);

			NewSetupCommand = new DelegateCommand(NewSetupCommandExecuted);
			EditSetupCommand = new DelegateCommand(EditSetupCommandExecuted);

			ReportAllColumnsCommand = new DelegateCommand(OnReportAllColumnsCommandExecuted);
			DeleteAllReportColumnsCommand = new DelegateCommand(OnDeleteAllReportColumnsCommand);
			DeleteSelReportColumnsCommand = new DelegateCommand(OnDeleteSelReportColumnsCommand);
			ModifySelectionCommand = new DelegateCommand<string>(OnModifySelectionCommandExecuted);
			MoveUpCommand = new DelegateCommand(OnMoveUpCommandExecuted);
			MoveDownCommand = new DelegateCommand(OnMoveDownCommandExecuted);

			AddSelectedColumn = new DelegateCommand<ColumnInfo>(OnAddSelectedColumn);

			PopulateConfigs();
		}

		protected override void LoadFromSelection(Range selection)
		{
			Initialize();

			// When the selection holds no usable path, ShowBrowse makes accept open the file
			// browser instead (see OnAcceptCommandExecutedOverride).
			if (!InputFilePath.InterpretRangeAsPath(selection, true, true))
				InputFilePath.ShowBrowse = true;

		}

		protected override void LoadExistingFormula(LoadFormulaHelper loader)
		{
			Initialize();

			InputFilePath.Load(loader);
			// Argument indices follow UpdateFormula's order: path, password (1), setup (2),
			// options (3).
			loader.GetRangeArgument(1, out _PasswordRange);
			_SelectedConfig = loader.GetScalarArgumentValue(2, out _ConfigRange, typeof(string)) as string;
			// A setup given as a cell reference is inspected to set UseRelativePath and
			// writeConfigName from how the cell holds its path.
			if (_ConfigRange.EvaluatedValue is Range configLoc)
			{
				InterpretRangeAsPath(configLoc);
			}
			// Setting DisplayConfig runs UpdateSelectedConfig, so in relative mode the value is
			// recombined with the workbook folder back into _SelectedConfig.
			if (_UseRelativePath && !string.IsNullOrEmpty(_SelectedConfig))
			{
				DisplayConfig = PathHelper.RelativePath(_SelectedConfig, WBPath);
			}
			else
			{
				DisplayConfig = _SelectedConfig;
			}

			if (!string.IsNullOrEmpty(_SelectedConfig))
			{
				// A setup that fails to load returns before the options argument is read, leaving
				// ImportColumns empty and _OptionsRange as its empty reference.
				SetupContext = new PdfSetupContext(_SelectedConfig, New: false);
				if (!string.IsNullOrEmpty(SetupContext.ErrorString))
				{
					PrilaNexRibbon.ShowErrorMessage(SetupContext.ErrorString);
					return;
				}
				SpecVisible = true;
				UpdateColumns();
			}

			loader.GetRangeArgument(3, out _OptionsRange);
			if ((existingOptionsRange = _OptionsRange.EvaluatedValue as Range) != null)
			{
				int width = existingOptionsRange.Columns.Count;
				var values = existingOptionsRange.Value2;
				// Value2 of a single cell is a scalar, so it is wrapped in a 1-based 4x1 array;
				// rows 2 to 4 then stay null.
				if (!(values is object[,] options))
				{
					// single cell value
					options = (object[,])Array.CreateInstance(typeof(object), new[] { 4, 1 }, new[] { 1, 1 });
					options[1, 1] = values;
				}

				// Each header in row 1 is matched to ColumnInfos by Description. For example, with
				// a block of 4x3 whose third header is not in the current setup, only two items
				// are rebuilt and the third column is dropped from the rewritten block.
				for (int col = 1; col <= width; col++)
				{
					object val = options[1, col];
					string header = CellValueFormatter.CellValueToStr(val);
					var info = ColumnInfos.FirstOrDefault((ci) => ci.Description == header);

					if (info != null)
					{
						var item = new ImportColumnItem(this, info);
						if (options.GetLength(0) > 1)
						{
							item.Type = CellValueFormatter.CellValueToStr(options[2, col]);
						}
						if (options.GetLength(0) > 2)
						{
							item.Format = CellValueFormatter.CellValueToStr(options[3, col]);
						}
						if (options.GetLength(0) > 3)
						{
							item.DefaultValue = CellValueFormatter.CellValueToStr(options[4, col]);
						}
						ImportColumns.Add(item);
					}
				}
				// The setup and options cells already exist in the sheet, so their labels are not
				// written again on accept, nor is the setup name unless its cell was read as a path.
				if (writeConfigNameLabel)
					writeConfigName = false;
				writeConfigNameLabel = false;
			}
		}

		#endregion

		#region Properties

		public FilePathsArgument InputFilePath { get; private set; }

		/// <summary>
		/// Number of chosen columns; it sizes the options block and the result width, and Validate
		/// rejects zero.
		/// </summary>
		private int OptionsWidth => ImportColumns.Count();

		public string PathTitle => "Select cell(s) containing path(s)";

		/// <summary>
		/// Excel returns an empty Path for a workbook that has never been saved, which
		/// UseRelativePath and PopulateConfigs check for.
		/// </summary>
		private string WBPath => ((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook.Path;

		public string Pages
		{
			get => _Pages;
			set
			{
				_Pages = value;
				RaisePropertyChanged(nameof(Pages));
			}
		}


		public RefEditValue PasswordRange
		{
			get => _PasswordRange;
			set
			{
				if (_PasswordRange == value) return;
				_PasswordRange = value;
				RaisePropertyChanged(nameof(PasswordRange));
			}
		}

		public RefEditValue ConfigRange
		{
			get => _ConfigRange;
			set
			{
				if (_ConfigRange == value) return;
				_ConfigRange = value;
				RaisePropertyChanged(nameof(ConfigRange));
			}
		}

		public string SelectedConfig
		{
			get => _SelectedConfig;
			set
			{
				_SelectedConfig = value;
				RaisePropertyChanged(nameof(SelectedConfig));
			}
		}

		/// <summary>
		/// Combo text for the setup; the equality guard means assigning its current value neither
		/// recomputes SelectedConfig nor raises PropertyChanged.
		/// </summary>
		public string DisplayConfig
		{
			get => _DisplayConfig;
			set
			{
				if (_DisplayConfig == value) return;

				_DisplayConfig = value;
				UpdateSelectedConfig();
				RaisePropertyChanged(nameof(DisplayConfig));
			}
		}

		public ObservableCollection<string> Configs
		{
			get => _Configs;
			set
			{
				_Configs = value;
				RaisePropertyChanged(nameof(Configs));
			}
		}

		public bool SpecVisible
		{
			get => _SpecVisible;
			set
			{
				_SpecVisible = value;
				RaisePropertyChanged(nameof(SpecVisible));
			}
		}

		/// <summary>
		/// Turning this on for an unsaved workbook is reverted with a message; the display value
		/// and every Configs entry are then converted between relative and absolute form.
		/// </summary>
		public bool UseRelativePath
		{
			get => _UseRelativePath;
			set
			{
				if (_UseRelativePath == value) return;

				_UseRelativePath = value;
				if (_UseRelativePath && string.IsNullOrEmpty(WBPath))
				{
					_UseRelativePath = false;
					MessageBox.Show("Cannot use relative path before saving the current workbook", "Relative Path Error", MessageBoxButton.OK);
				}
				UpdateConfigDisplayName();
				RaisePropertyChanged(nameof(UseRelativePath));
			}
		}
		#endregion
		#region Actions
		void InterpretRangeAsPath(Range range)
		{
			if (CalculationHelper.Has_Formula(range) && !CalculationHelper.Has_Array(range))
			{
				range.Calculate();
			}
			// Only the top-left cell is read; a merged single-row area counts as one cell.
			string val = range.Resize[1, 1].Value2 as string;
			object merged = range.MergeCells;

			if (range.Rows.Count == 1 && (range.Columns.Count == 1 || true.Equals(merged)))
			{
				if (PathHelper.IsFileSystemPath(val) || PathHelper.IsUri(val))
				{
					if (CalculationHelper.Has_Formula(range))
					{
						// For a formula cell, both flags follow whether the formula is a relative
						// path; the setter then rebuilds the display names from _SelectedConfig,
						// which LoadExistingFormula has already assigned.
						UseRelativePath = writeConfigName = PathHelper.IsRelativePath(range.Formula);
					}
					else
					{
						// A literal path keeps being written as an absolute value.
						writeConfigName = true;
						UseRelativePath = false;
					}
					writeConfigNameLabel = false;
				}
			}

		}
		/// <summary>
		/// Recomputes DisplayConfig, which updates SelectedConfig, then maps every Configs entry.
		/// With the workbook in C:\Books, absolute mode turns Setups\Invoice into
		/// C:\Books\Setups\Invoice (Path.Combine returns an already absolute entry unchanged), and
		/// relative mode goes the other way. The current display value is appended if missing, so
		/// the combo can show it.
		/// </summary>
		void UpdateConfigDisplayName()
		{
			string wbFolder = WBPath;
			if (_UseRelativePath && !string.IsNullOrEmpty(_SelectedConfig))
			{
				DisplayConfig = PathHelper.RelativePath(_SelectedConfig, wbFolder);
			}
			else
			{
				DisplayConfig = _SelectedConfig;
			}

			if (_UseRelativePath)
			{
				Configs = new ObservableCollection<string>(
					Configs.Select(c => PathHelper.RelativePath(c, wbFolder)));
			}
			else
			{
				Configs = new ObservableCollection<string>(
					Configs.Select(c => Path.Combine(wbFolder, c)).ToList());
			}

			if (!Configs.Contains(_DisplayConfig))
			{
				Configs.Add(_DisplayConfig);
			}
		}

		/// <summary>
		/// Lists each folder below the workbook folder, searched recursively, that contains at
		/// least one .json file, excluding the workbook folder itself. Distinct removes repeats
		/// when one folder holds several files. The first folder becomes the default selection, and
		/// an unsaved workbook gives an empty list.
		/// </summary>
		void PopulateConfigs()
		{
			Configs.Clear();
			string wbFolder = WBPath;

			if (string.IsNullOrEmpty(wbFolder)) return;

			var folders = Directory.EnumerateFiles(wbFolder, "*.json", SearchOption.AllDirectories)
				.Select(f => Path.GetDirectoryName(f))
				.Where(c => c != wbFolder) // the current directory
				.Distinct();

			Configs = new ObservableCollection<string>(folders);
			if (Configs.Count > 0)
			{
				SelectedConfig = DisplayConfig = Configs.First();
			}
		}

		/// <summary>
		/// Inverse of the relative display: a relative display value is joined to the workbook
		/// folder.
		/// </summary>
		void UpdateSelectedConfig()
		{
			if (_UseRelativePath)
			{
				SelectedConfig = Path.Combine(WBPath, _DisplayConfig);
			}
			else
			{
				SelectedConfig = _DisplayConfig;
			}
		}

		public DelegateCommand NewSetupCommand { get; private set; }
		/// <summary>
		/// Opens an empty setup window; after acceptance the save and the column refresh are queued
		/// on the current dispatcher at Input priority, so they run after onClosed returns.
		/// </summary>
		void NewSetupCommandExecuted(DelegateCommand command)
		{
			SetupContext = new PdfSetupContext(configFolder: null, New: true);
			PdfSetupWindow.Show(SetupContext, onClosed: () =>
			{
				if (SetupContext.Accepted)
				{
					Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() =>
					{
						SetupContext.SaveCommand.Execute();
						_SelectedConfig = SetupContext.ConfigPath.FileNames;
						// _SelectedConfig and _DisplayConfig are set directly, so the
						// DisplayConfig assignment below hits its equality guard; that is why
						// PropertyChanged is raised by hand.
						_DisplayConfig = _UseRelativePath ? PathHelper.RelativePath(_SelectedConfig, WBPath) : _SelectedConfig;
						if (!Configs.Contains(_DisplayConfig))
						{
							Configs.Add(_DisplayConfig);
						}
						DisplayConfig = _DisplayConfig;
						RaisePropertyChanged(nameof(DisplayConfig));
						SpecVisible = true;
						UpdateColumns();
					}), System.Windows.Threading.DispatcherPriority.Input);
				}
			});
		}

		public DelegateCommand EditSetupCommand { get; private set; }
		/// <summary>
		/// Same flow as a new setup but on the selected folder; a load error is shown and the
		/// window is never opened.
		/// </summary>
		void EditSetupCommandExecuted(DelegateCommand command)
		{
			SetupContext = new PdfSetupContext(_SelectedConfig, New: false);
			if (!string.IsNullOrEmpty(SetupContext.ErrorString))
			{
				PrilaNexRibbon.ShowErrorMessage(SetupContext.ErrorString);
				return;
			}
			PdfSetupWindow.Show(SetupContext, onClosed: () =>
			{
				if (SetupContext.Accepted)
				{
					Dispatcher.CurrentDispatcher.BeginInvoke(new System.Action(() =>
					{
						SetupContext.SaveCommand.Execute();
						_SelectedConfig = SetupContext.ConfigPath.FileNames;
						_DisplayConfig = _UseRelativePath ? PathHelper.RelativePath(_SelectedConfig, WBPath) : _SelectedConfig;
						if (!Configs.Contains(_DisplayConfig))
						{
							Configs.Add(_DisplayConfig);
						}
						DisplayConfig = _DisplayConfig;
						RaisePropertyChanged(nameof(DisplayConfig));

						SpecVisible = true;
						UpdateColumns();
					}), System.Windows.Threading.DispatcherPriority.Input);
				}
			});

		}

		/// <summary>
		/// Rebuilds the pool: setup columns, then mask areas, then three fixed "sk_field" columns.
		/// A setup with two columns and one mask area gives six infos. A new formula chooses all of
		/// them; an edited one keeps the user's list.
		/// </summary>
		void UpdateColumns()
		{
			ColumnInfos.Clear();

			foreach (PdfSetupContext.Column c in SetupContext.Columns)
			{
				ColumnInfos.Add(new ColumnInfo(string.Empty, c.Name));
			}

			foreach (var area in SetupContext.MaskAreas)
			{
				ColumnInfos.Add(new ColumnInfo(string.Empty, area.AreaName, null));
			}

			ColumnInfos.Add(new ColumnInfo("sk_field", "Page No", "Number"));
			ColumnInfos.Add(new ColumnInfo("sk_field", "Serial No", "Number"));
			ColumnInfos.Add(new ColumnInfo("sk_field", "File Name", "Text"));

			if (IsNew)
			{
				ImportColumns.Clear();
				foreach (var info in ColumnInfos)
				{
					ImportColumns.Add(new ImportColumnItem(this, info));
				}
			}
		}

		public DelegateCommand<ColumnInfo> AddSelectedColumn { get; private set; }
		void OnAddSelectedColumn(DelegateCommand<ColumnInfo> command, ColumnInfo info)
		{
			ImportColumns.Add(new ImportColumnItem(this, info));
			// Keeps the options reference width in step with the chosen count when editing.
			UpdateOptionsRange();
		}

		public DelegateCommand ReportAllColumnsCommand { get; private set; }
		void OnReportAllColumnsCommandExecuted(DelegateCommand command)
		{
			ImportColumns.Clear();
			foreach (var info in ColumnInfos)
			{
				ImportColumns.Add(new ImportColumnItem(this, info));
			}
			UpdateOptionsRange();
		}

		public DelegateCommand DeleteAllReportColumnsCommand { get; private set; }
		void OnDeleteAllReportColumnsCommand(DelegateCommand command)
		{
			ImportColumns.Clear();
			UpdateOptionsRange();
		}

		public DelegateCommand DeleteSelReportColumnsCommand { get; private set; }
		void OnDeleteSelReportColumnsCommand(DelegateCommand command)
		{
			ImportColumns.RemoveWhere((r) => r.IsSelected);
			UpdateOptionsRange();
		}

		public DelegateCommand<string> ModifySelectionCommand { get; private set; }
		void OnModifySelectionCommandExecuted(DelegateCommand<string> command, string parameter)
		{
			// "0" clears every selection, "1" selects all, any other integer toggles each item,
			// and non-numeric text does nothing.
			if (!int.TryParse(parameter, out int inclusion)) return;

			switch (inclusion)
			{
				default:
					foreach (var r in ImportColumns)
					{
						r.IsSelected = !r.IsSelected;
					}
					break;
				case 0:
					foreach (var r in ImportColumns)
					{
						r.IsSelected = false;
					}
					break;
				case 1:
					foreach (var r in ImportColumns)
					{
						r.IsSelected = true;
					}
					break;
			}
		}

		/// <summary>
		/// Unselected rows map to a negative value and are filtered out, leaving selected indexes
		/// in order. The list is returned when empty or contiguous, else null: 2,3,4 gives 4-2+1 =
		/// 3 = count, which is contiguous, while 1,3 gives 3, not 2, so null.
		/// </summary>
		List<int> GetContinuousReportSelection()
		{
			var results = ImportColumns
				.Select((r, i) => r.IsSelected ? i : ~i)
				.Where((i) => i >= 0)
				.ToList();

			return results.Count == 0 || results.Last() - results.First() + 1 == results.Count ? results : null;
		}

		public DelegateCommand MoveUpCommand { get; private set; }
		void OnMoveUpCommandExecuted(DelegateCommand command)
		{
			var results = GetContinuousReportSelection();
			if (results == null)
			{
				PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
				return;
			}

			if (results.Count == 0 || results[0] == 0)
			{
				// empty selection or already at top
				return;
			}

			if (results.Count == 1)
			{
				ImportColumns.Move(results[0], results[0] - 1);
				return;
			}

			// Moving the item just above the block to the block's last index shifts the whole
			// block up: for block 2..4, Move(1,4) leaves it at 1..3.
			ImportColumns.Move(results[0] - 1, results.Last());
		}

		public DelegateCommand MoveDownCommand { get; private set; }
		void OnMoveDownCommandExecuted(DelegateCommand command)
		{
			var results = GetContinuousReportSelection();
			if (results == null)
			{
				PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
				return;
			}

			if (results.Count == 0 || results.Last() == ImportColumns.Count - 1)
			{
				// empty selection or already at bottom
				return;
			}

			if (results.Count == 1)
			{
				ImportColumns.Move(results[0], results[0] + 1);
				return;
			}

			// Mirror of move-up: for block 2..4, Move(5,2) puts item 5 above it and the block ends
			// at 3..5.
			ImportColumns.Move(results.Last() + 1, results[0]);
		}
		/// <summary>
		/// Called from an item's delete command so the options reference is resized too.
		/// </summary>
		internal void RemoveSelectedColumn(ImportColumnItem item)
		{
			ImportColumns.Remove(item);
			UpdateOptionsRange();
		}

		#endregion
		#region Formula

		public List<ColumnInfo> ColumnInfos { get; private set; }

		/// <summary>
		/// Value is the column type (empty or "sk_field") and Description the column name used as
		/// the match key; DefaultValue is "#N/A" unless given, while the private constructor leaves
		/// Format and DefaultValue null.
		/// </summary>
		internal class ColumnInfo : DisplayString
		{
			private ColumnInfo(string value, string description) : base(value, description)
			{
			}
			public ColumnInfo(string value, string description, string format = null, string defaultValue = "#N/A") : base(value, description)
			{
				Format = format;
				DefaultValue = defaultValue;
			}
			public string Format { get; set; }
			public string DefaultValue { get; set; }
		}

		/// <summary>
		/// Argument order matches the loader indices 0 to 3. The password text sits between the
		/// first two commas, and the setup is a cell reference when one exists, otherwise the
		/// quoted selected path.
		/// </summary>
		public override void UpdateFormula()
		{
			StringBuilder formulaBuilder = new StringBuilder();

			formulaBuilder.Append("=DataFromPdf.SK(");

			// A path held in a cell is referenced; otherwise the file names are embedded as a
			// quoted literal.
			if (InputFilePath.PathRange.EvaluatedValue is Range)
			{
				formulaBuilder.Append(InputFilePath.PathRange.FormulaText).Append(",");
			}
			else
			{
				// add new "" input as path
				formulaBuilder.Append(InputFilePath.FileNames.AsQuoted()).Append(",");
			}

			// not required argument
			if (_PasswordRange != null)
			{
				// add new empty ref for password
				formulaBuilder.Append(_PasswordRange.FormulaText);
			}
			if (_ConfigRange != null)
				formulaBuilder.Append(',').Append(_ConfigRange.FormulaText).Append(',');
			else
				formulaBuilder.Append(',')
						.Append(_SelectedConfig.AsQuoted()).Append(',');

			formulaBuilder.Append(_OptionsRange.FormulaText);

			formulaBuilder.Append(")");

			FormulaText = formulaBuilder.ToString();

		}


		/// <summary>
		/// Lays out missing argument cells one row below the chosen cell, counting placed cells in
		/// i. With D10 chosen and both missing, the path goes to D11, the setup to E11, the options
		/// block to G11 (four rows, OptionsWidth columns, with F left for row labels), and the
		/// formula target moves to G16.
		/// </summary>
		protected override string OnTargetCellSelected(ref Range range)
		{
			int i = 0;
			// write the options to targetCell
			if (InputFilePath.PathRange.EvaluatedValue == null)
			{
				i++;
				InputFilePath.SetPathRangeInternal(
					RefEditValue.FromRange(
						(Range)range.Cells[2, i], this, true, true));
			}
			if (ConfigRange.EvaluatedValue == null)
			{
				i++;
				ConfigRange = RefEditValue.FromRange(
					(Range)range.Cells[2, i], this, true, true);
			}
			if (_OptionsRange.EvaluatedValue == null)
			{
				_OptionsRange = RefEditValue.FromRange(
					((Range)range.Cells[2, i + 2]).Resize[4, Math.Max(1, OptionsWidth)],
					this, true, true);
			}
			range = (Range)range.Cells[7, i + 2];
			return null;
		}

		/// <summary>
		/// Starts at 1x1, adds a column per label that will be written, and with spec labels adds
		/// six rows and OptionsWidth columns: both labels and three columns give 7x6.
		/// </summary>
		protected override void GetResultSize(out int height, out int width)
		{
			height = width = 1;

			if (InputFilePath.WriteFileNamesLabel)
				width += 1;
			if (writeConfigNameLabel)
				width += 1;
			if (writeColumnSpecLabel)
			{
				height += 0 + 6;
				width += OptionsWidth;
			}
		}

		protected override string Validate()
		{
			// If report option is not selected
			if (OptionsWidth == 0)
			{
				return "Atleast one column must be selected to import";
			}

			return null;
		}

		/// <summary>
		/// Returns true only when it launched a file browse because a new formula has no file yet.
		/// </summary>
		protected override bool OnAcceptCommandExecutedOverride()
		{
			if (IsNew && !InputFilePath.HasFile)
			{
				// if a file has not been selected to extract data
				if (InputFilePath.ShowBrowse)
				{
					// only if forced to browse
					InputFilePath.BrowseFileCommand.Execute();
				}
				else
				{
					(PrilaNexWindow.CurrentDialog as DataFromPdfWindow).pathRangeBox.Browse();
				}
				return true;

			}
			return false;
		}

		protected override void OnAccept()
		{
			// FullName's directory is the folder relative paths are computed against.
			string wbFolder = (ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).ActiveWorkbook.FullName;
			wbFolder = Path.GetDirectoryName(wbFolder);

			if (InputFilePath.PathRange.EvaluatedValue is Range r)
			{
				// add filename in previous cell
				r = r.Resize[1, 1];
				// A label is written only above row 1 and only into an empty cell.
				if (InputFilePath.WriteFileNamesLabel && r.Row > 1 && r.Offset[-1].Value2 == null)
				{
					r.Offset[-1].Value2 = "Filename";
					SetCellStyle(r.Offset[-1], LabelStyle);

				}
				if (InputFilePath.WriteFileName)
				{
					// Multiple file names are newline-separated and are written down consecutive
					// cells.
					foreach (var f in InputFilePath.FileNames.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
					{
						if (InputFilePath.UseRelativePath)
						{
							r.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(f, wbFolder) + "\")";
						}
						else
						{
							r.Value = f;
						}
						SetCellStyle(r, ValueStyle);
						r = (Range)r.Cells[2, 1];
					}
				}
			}

			if (_ConfigRange.EvaluatedValue is Range c)
			{
				// add folder label in previous cell
				c = c.Resize[1, 1];
				if (writeConfigNameLabel && c.Row > 1 && c.Offset[-1].Value2 == null)
				{
					c.Offset[-1].Value2 = "Folder";
					SetCellStyle(c.Offset[-1], LabelStyle);
				}
				if (writeConfigName)
				{
					if (UseRelativePath)
					{
						c.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(_SelectedConfig, wbFolder) + "\")";
					}
					else
					{
						c.Value = _SelectedConfig;
					}
					SetCellStyle(c, ValueStyle);
					c = (Range)c.Cells[2, 1];
				}
			}

			// Output cell whose per-column number formats may be set below.
			var exportRange = ReferenceCell;

			Range options = _OptionsRange.EvaluatedValue as Range;
			// Top-left cell of the options block; each chosen column j fills the four rows of
			// column j+1.
			options = options.Resize[1, 1];

			if (writeColumnSpecLabel && options.Row > 1)
			{
				options.Offset[-1].Value2 = "Column Specification";
				SetCellStyle(options.Offset[-1], LabelStyle);
			}

			if (writeColumnSpecLabel && options.Column > 1)
			{
				options.Offset[0, -1].Value2 = "Column";
				options.Offset[1, -1].Value2 = "Type";
				options.Offset[2, -1].Value2 = "Format";
				options.Offset[3, -1].Value2 = "If Blank";
				SetCellStyle(options.Resize[4].Offset[0, -1], LabelStyle);
			}

			// Clearing the old block first removes leftover cells of columns that are no longer
			// chosen.
			if (existingOptionsRange != null)
				existingOptionsRange.Clear();
			int j = 0;
			foreach (var item in ImportColumns)
			{
				CalculationHelper.SetCellValue((Range)options.Cells[1, j + 1], item.Description);
				CalculationHelper.SetCellValue((Range)options.Cells[2, j + 1], item.Type);
				CalculationHelper.SetCellValue((Range)options.Cells[3, j + 1], item.Format);
				CalculationHelper.SetCellValue((Range)options.Cells[4, j + 1], item.DefaultAsObject);

				try
				{
					// apply a custom format to an output cell that still
					// has the default number format
					if (((Range)exportRange.Cells[1, j + 1]).NumberFormat == "General" &&
						item.Format != "General" &&
						item.Format != "Number" &&
						item.Format != "Trim Text" &&
						item.Format != "Text")
					{
						((Range)exportRange.Cells[1, j + 1]).NumberFormatLocal = item.Format;
					}
				}
				catch
				{ }
				j++;

			}
			// style the range
			SetCellStyle(options.Resize[4, j], ValueStyle);
		}

		/// <summary>
		/// Edit mode only: keeps the existing block's top-left and row count but sets its width to
		/// the chosen count, with a minimum of 1; new formulas get their block in
		/// OnTargetCellSelected.
		/// </summary>
		void UpdateOptionsRange()
		{
			if (existingOptionsRange != null)
			{
				int rows = existingOptionsRange.Rows.Count;
				int cols = Math.Max(1, OptionsWidth);
				Range optionsRange = existingOptionsRange.Resize[rows, cols];

				_OptionsRange = RefEditValue.FromRange(optionsRange, this, true, true);
			}
		}
		#endregion

		#region Import Sub-Item

		/// <summary>
		/// One chosen column; Description, Type, Format and DefaultValue return the item's override
		/// or fall back to Info when the override is null.
		/// </summary>
		internal class ImportColumnItem : PropertyChangedNotifier
		{
			/// <summary>
			/// Per-item lists of choices; a value set that is not in the list is appended so the
			/// combo can show it.
			/// </summary>
			public List<string> FormatList { get; set; } = new List<string>() { "Text", "Number", "m/d/yyyy", "d/m/yyyy" };
			public List<string> DefaultList { get; set; } = new List<string>() { "#N/A", "0", };

			string _DefaultValue;
			string _Format;

			public ImportColumnItem(DataFromPdfContext context)
			{
				DeleteItem = new DelegateCommand(OnDeleteItemCommandExecuted);
				this.context = context;
			}
			public ImportColumnItem(DataFromPdfContext context, ColumnInfo info) : this(context)
			{
				Info = info;
				Description = info.Description;
				Type = info.Value;
				Format = info.Format;
				DefaultValue = info.DefaultValue;
			}

			public ImportColumnItem(DataFromPdfContext context, ColumnInfo info, string name) : this(context)
			{
				Info = info;
				// Assigns the backing field directly, so no change notification is raised here.
				_Description = name;
				Type = info.Value;
				Format = info.Format;
				DefaultValue = info.DefaultValue;
			}

			public string DefaultValue
			{
				get => _DefaultValue ?? Info.DefaultValue;
				set
				{
					_DefaultValue = value;
					if (value != null && !DefaultList.Contains(value))
					{
						DefaultList.Add(value);
					}
					RaisePropertyChanged(nameof(DefaultValue));
					RaisePropertyChanged(nameof(DefaultList));
				}
			}

			/// <summary>
			/// Write-only sink for typed entries; empty text is ignored so it cannot clear the
			/// chosen value.
			/// </summary>
			public string NewDefaultValue
			{
				set
				{
					if (!string.IsNullOrEmpty(value))
						DefaultValue = value;
				}
			}

			public string Format
			{
				get => _Format ?? Info.Format;
				set
				{
					_Format = value;
					if (value != null && !FormatList.Contains(value))
						FormatList.Add(value);
					RaisePropertyChanged(nameof(Format));
					RaisePropertyChanged(nameof(FormatList));
				}
			}

			public string NewFormat
			{
				set
				{
					if (!string.IsNullOrEmpty(value))
						Format = value;
				}
			}

			public object DefaultAsObject => AsObject(DefaultValue);

			/// <summary>
			/// Tries a number first, then a boolean, then an Excel error literal compared
			/// case-insensitively, and otherwise returns the text: "0" gives 0.0, "TRUE" gives
			/// true, "#n/a" gives the NA error.
			/// </summary>
			private object AsObject(string val)
			{
				if (double.TryParse(val, out double d))
				{
					return d;
				}
				if (bool.TryParse(val, out bool b))
				{
					return b;
				}
				if (StringUtils.EqualsI(val, "#DIV/0!"))
				{
					return ErrorTypeMethods.Div0;
				}
				if (StringUtils.EqualsI(val, "#N/A"))
				{
					return ErrorTypeMethods.NA;
				}
				if (StringUtils.EqualsI(val, "#NAME?"))
				{
					return ErrorTypeMethods.Name;
				}
				if (StringUtils.EqualsI(val, "#NULL!"))
				{
					return ErrorTypeMethods.Null;
				}
				if (StringUtils.EqualsI(val, "#NUM!"))
				{
					return ErrorTypeMethods.Num;
				}
				if (StringUtils.EqualsI(val, "#REF!"))
				{
					return ErrorTypeMethods.Ref;
				}
				if (StringUtils.EqualsI(val, "#VALUE!"))
				{
					return ErrorTypeMethods.Value;
				}
				return val;
			}

			public ColumnInfo Info { get; private set; }
			public List<ColumnInfo> InfosList => context.ColumnInfos;

			string _Description;
			string _Type;
			private DataFromPdfContext context;

			public string Description
			{
				get => _Description ?? Info.Description;
				set
				{
					_Description = value;
					RaisePropertyChanged(nameof(Description));
				}
			}

			public string Type
			{
				get => _Type ?? Info.Value;
				set
				{
					_Type = value;
					RaisePropertyChanged(nameof(Type));
				}
			}

			public DelegateCommand DeleteItem { get; private set; }
			void OnDeleteItemCommandExecuted(DelegateCommand command)
			{
				// Goes through the context so the options range is resized along with the removal.
				context.RemoveSelectedColumn(this);
			}

			bool _IsSelected;
			public bool IsSelected
			{
				get => _IsSelected;
				set
				{
					_IsSelected = value;
					RaisePropertyChanged(nameof(IsSelected));
				}
			}
		}
		#endregion
	}
}
