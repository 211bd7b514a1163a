/*
 * Builds and edits an ExportToDBF.SK worksheet formula that exports a data range to a DBF file.
 * The formula's arguments are the data range, the path, a Report.SK list of first-cell references
 * for the exported columns, a two-row options range (headers in row 1, data types in row 2), the
 * file type and a Headers.SK flag. Both load paths fill ColumnInfos while initializing is set, so
 * setters do not rebuild anything until the state is complete. Each refresh runs a preview formula
 * against a temporary file and then rebuilds the formula text. OnAccept writes the options, path
 * and labels into the cells laid out by OnTargetCellSelected.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
	internal class ExportToDbfContext : FunctionContextBase
	{
		public ExportToDbfContext(
			Microsoft.Office.Interop.Excel.Range selection,
			IntPtr formulaNodePtr,
			bool minimalContext = false,
			object additionalParameter = null)
			: base(selection, formulaNodePtr, minimalContext, additionalParameter)
		{
		}

		/// <summary>
		/// One output column. InitialHeader is matched against the data range's header cells to
		/// find the source column, and Header and DataType are written to options rows 1 and 2.
		/// DisplayIndex sets the column order in the formulas and the options, and is the fallback
		/// offset when no header matches.
		/// </summary>
		internal class ColumnInfo
		{
			public string Header { get; set; }
			public string InitialHeader { get; set; }
			public bool Export { get; set; }
			public string DataType { get; set; } = "Character";
			public int OriginalIndex { get; set; } = -1;
			public int DisplayIndex { get; set; } = -1;
		}

		/// <summary>
		/// Filled by the loader from argument 4. When it is not null, UpdateFormula writes its
		/// reference instead of the literal file type, and OnAccept writes FileType into its first
		/// cell.
		/// </summary>
		private RefEditValue fileTypeRange;
		private bool _IsHeadersChecked;
		private bool _ExportByColumnName;
		/// <summary>
		/// The options range read from a loaded formula. OnAccept clears it before writing, so
		/// cells left over from a wider earlier range do not remain.
		/// </summary>
		private Range existingOptionsRange;
		private RefEditValue _OptionsRange;
		/// <summary>
		/// Set during loading so that UpdateCalcPreviewAndFormula, which property setters such as
		/// FileType call, returns at once until loading ends.
		/// </summary>
		private bool initializing;
		/// <summary>
		/// Header text of each column referenced in a loaded Report.SK, in argument order. It is
		/// matched to options columns by position.
		/// </summary>
		private List<string> selectedHeaders;
		/// <summary>
		/// Header text of every data range column, refreshed by GetHeaders before any
		/// GetColumnIndex lookup.
		/// </summary>
		private List<string> allHeaders;


		public List<ColumnInfo> ColumnInfos { get; private set; }

		/// <summary>
		/// True for a new formula. Loading an existing formula clears it, so OnAccept writes no
		/// labels and GetResultSize reports a single cell.
		/// </summary>
		private bool writeColumnSpecLabel = true;
		private string optionsArrayStr = string.Empty;

		public FilePathsArgument FilePath { get; private set; }

		/// <summary>
		/// Number of checked columns. This is the options range width; Validate rejects zero.
		/// </summary>
		private int OptionsWidth
		{
			get { return ColumnInfos.Count(ci => ci.Export); }
		}

		public string DataRangeTitle
		{
			get
			{
				return "Select data to export";
			}
		}

		/// <summary>
		/// Both load paths call this first, so a reload starts from empty lists and a new path
		/// argument filtered to DBF files.
		/// </summary>
		private void Initialize()
		{
			ColumnInfos = new List<ColumnInfo>();
			selectedHeaders = new List<string>();
			allHeaders = new List<string>();
			FilePath = new FilePathsArgument(this, () => { }, "DB Files (.DBF)|*.DBF|All Files (*.*)|*.*", true);
		}

		protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
		{
			initializing = true;

			Initialize();

			Application application = (Application)ExcelDnaUtil.Application;
			_OptionsRange = RefEditValue.Empty(this);
			// An empty selection opens the data range picker blank; otherwise the selection
			// prefills it.
			if (application.WorksheetFunction.CountA(selection) == 0)
			{
				_DataRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(DataRangeTitle, "Export To DBF"), RefEdit.RequiredRange, out _IsHeadersChecked);
			}
			else
			{
				_DataRange = RefEdit.SelectDataRange(
					RefEditValue.FromRange(selection, this),
					new RefEditWindow.Context(DataRangeTitle, "Export To DBF"),
					RefEdit.RequiredRange,
					out _IsHeadersChecked);
			}
			_ = DataRange.EvaluatedValue;

			// When the selection cannot be read as a path, the file browser is offered instead.
			if (!FilePath.InterpretRangeAsPath(selection))
			{
				FilePath.ShowBrowse = true;
			}

			// The FileType setter's refresh returns early here because initializing is still set.
			FileType = "dBase III";

			UpdateColumnSpec();

			initializing = false;

			// Runs once after initializing is cleared, so the preview and formula are built from
			// the complete state.
			UpdateCalcPreviewAndFormula();
		}

		/// <summary>
		/// Rebuilds state from an existing formula. Argument 0 is the data range, 1 the path, 2
		/// Report.SK with the column references, 3 the options range and 4 the file type. Without a
		/// data range, loading stops early with an empty options range and the default file type.
		/// </summary>
		protected override void LoadExistingFormula(LoadFormulaHelper loader)
		{
			initializing = true;
			Initialize();
			FilePath.Load(loader, 1);

			if (!loader.GetRangeArgument(0, out _DataRange))
			{
				_OptionsRange = RefEditValue.Empty(this);
				FileType = "dBase III";
				initializing = false;
				return;
			}

			// A Headers.SK argument containing 1 means the data range has a header row.
			if (loader.Headers != null && loader.Headers.Contains(1))
			{
				_IsHeadersChecked = true;
			}

			string reportFunctionName;
			if (loader.GetFunctionArgument(2, out reportFunctionName))
			{
				if (reportFunctionName == "Report.SK")
				{
					IntPtr[] reportArguments = loader.GetArgumentLoader(2).Arguments;
					// Each Report.SK argument is a one-cell reference. With headers on, the cell
					// is moved up one row to read its header text. A column starting in row 1
					// keeps its own cell, because there is no row above it.
					for (int i = 0; i < reportArguments.Length; i++)
					{
						IntPtr refComponentPtr = reportArguments[i];
						if (refComponentPtr != IntPtr.Zero)
						{
							Microsoft.Office.Interop.Excel.Range colRange =
								RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(refComponentPtr), this).EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
							if (colRange != null)
							{
								if (IsHeadersChecked && colRange.Row > 1)
								{
									colRange = colRange.Resize[1, 1].Offset[-1, 0];
								}

								object header = colRange.Value2;
								selectedHeaders.Add(CellValueFormatter.CellValueToStr(header));
							}
						}
					}
				}
			}

			loader.GetRangeArgument(3, out _OptionsRange);
			existingOptionsRange = _OptionsRange.EvaluatedValue as Range;
			if (existingOptionsRange != null)
			{
				int width = existingOptionsRange.Columns.Count;
				object optionsArray = existingOptionsRange.Value2;
				object[,] valuesArray = optionsArray as object[,];
				// A one-cell options range gives a scalar Value2. It is wrapped in a 1-based 2x1
				// array, with the value in [1,1] and [2,1] left null, so the loop below can index
				// the same way.
				if (valuesArray == null)
				{
					valuesArray = (object[,])Array.CreateInstance(typeof(object), new int[] { 2, 1 }, new int[] { 1, 1 });
					valuesArray[1, 1] = optionsArray;
				}

				// One ColumnInfo per options column. The Report.SK header at the same position
				// becomes InitialHeader; if there is none, the options header cell is used.
				for (int i = 1; i <= width; i++)
				{
					ColumnInfo info = new ColumnInfo();
					info.Export = true;
					// Options columns are matched to Report.SK references by position. Columns
					// beyond the reference list use their own header cell as the initial header.
					info.InitialHeader = i <= selectedHeaders.Count ? selectedHeaders[i - 1] : CellValueFormatter.CellValueToStr(valuesArray[1, i]);

					object o = valuesArray[1, i];
					info.Header = CellValueFormatter.CellValueToStr(o);
					_ExportByColumnName = true;
					// A numeric options header means a column number rather than a name. For
					// example, 3.0 becomes "Column 3" for both headers and clears
					// ExportByColumnName. The flag is reset on each pass, so the last column
					// decides its final value.
					if ((info.Header != string.Empty) && (o.GetType() == typeof(double)))
					{
						info.Header = "Column " + ((int)(double)o).ToString();
						info.InitialHeader = "Column " + ((int)(double)o).ToString();
						_ExportByColumnName = false;
					}
					// The data type comes from row 2 only when the options range has a second row;
					// otherwise the default "Character" stays.
					if (valuesArray.GetLength(0) > 1)
					{
						info.DataType = CellValueFormatter.CellValueToStr(valuesArray[2, i]);
					}

					ColumnInfos.Add(info);
				}
			}

			string fileType;
			// A string argument 4 sets the file type. Any other value falls back to "dBase III".
			if ((fileType = loader.GetScalarArgumentValue(4, out fileTypeRange, typeof(string), false) as string) != null)
			{
				FileType = fileType;
			}
			else
			{
				FileType = "dBase III";
			}

			UpdateColumnSpec();
			// When editing, the path and column specification labels are not written again.
			FilePath.WriteFileNamesLabel = false;
			writeColumnSpecLabel = false;
			initializing = false;
			UpdateCalcPreviewAndFormula();
		}

		private RefEditValue _DataRange;
		public RefEditValue DataRange
		{
			get { return _DataRange; }
			set
			{
				_DataRange = value;
				RaisePropertyChanged("DataRange");
				UpdateColumnSpec();
				UpdateCalcPreviewAndFormula();
			}
		}

		private string _RawPreview;
		public string RawPreview
		{
			get { return _RawPreview; }
			set
			{
				_RawPreview = value;
				RaisePropertyChanged("RawPreview");
			}
		}

		/// <summary>
		/// Builds a preview formula and runs it. The preview writes to a new temporary .dbf path
		/// and uses an inline options array instead of the options cells, so no cell the user chose
		/// is touched. It then resizes the options range to the exported width and rebuilds the
		/// formula text.
		/// </summary>
		public void UpdateCalcPreviewAndFormula()
		{
			if (initializing)
			{
				return;
			}
			StringBuilder sb = new StringBuilder();
			if (DataRange?.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
			{
				string tempPath = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N") + ".dbf");
				BuildOptionsArray();
				sb.Append("ExportToDBF.SK(");
				sb.Append(DataRange.FormulaText).Append(",");
				sb.Append(tempPath.AsQuoted()).Append(",");
				sb.Append("Report.SK(");
				Microsoft.Office.Interop.Excel.Range firstCellRange = (DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Resize[1, 1];
				GetHeaders();
				// The columns follow DisplayIndex order. Each reference is the first data cell
				// offset to the column whose header equals InitialHeader. For example, with
				// headers {"Id","Name"} and InitialHeader "Name", the offset is 1. When the lookup
				// gives a negative index, DisplayIndex is used as the offset.
				foreach (ColumnInfo info in ColumnInfos.OrderBy(ci => ci.DisplayIndex))
				{
					if (info.Export)
					{
						int index = GetColumnIndex(info);
						if (index < 0)
						{
							sb.Append(CalculationHelper.FullAddress(firstCellRange.Offset[0, info.DisplayIndex])).Append(",");
						}
						else
						{
							sb.Append(CalculationHelper.FullAddress(firstCellRange.Offset[0, index])).Append(",");
						}
					}
				}
				// Drops the comma after the last column reference.
				sb.Remove(sb.Length - 1, 1);
				sb.Append(")");

				// This comma ends the Report.SK argument; the inline array that follows takes the
				// position of the options range in the real formula.
				sb.Append(",");
				sb.Append(optionsArrayStr).Append(",");
				sb.Append(FileType.AsQuoted()).Append(",");

				sb.Append("Headers.SK(");
				if (_IsHeadersChecked)
				{
					sb.Append("1");
				}
				sb.Append(")");

				sb.Append(")");
				string newFormula = sb.ToString();
				RunFormula(newFormula);

				StringBuilder rawPreviewSb = new StringBuilder();
				RawPreview = rawPreviewSb.ToString();

				Range optionsRng = _OptionsRange.EvaluatedValue as Range;
				if (optionsRng != null)
				{
					// Keeps the options range two rows high and as wide as the checked columns,
					// with at least one column. For example, three checked columns give 2x3.
					optionsRng = optionsRng.Resize[2, Math.Max(1, OptionsWidth)];
					_OptionsRange = RefEditValue.FromRange(optionsRng, this);
				}
			}

			UpdateFormula();
		}

		/// <summary>
		/// Reads one header per data column from the row above the data range, whether or not
		/// headers are checked. When the data starts in row 1, its first row is read instead. For
		/// example, data B5:D20 gives the headers in B4:D4.
		/// </summary>
		private void GetHeaders()
		{
			allHeaders.Clear();
			Microsoft.Office.Interop.Excel.Range dataRng = DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			int width = dataRng.Columns.Count;
			if (dataRng.Row > 1)
			{
				dataRng = dataRng.Resize[1, 1].Offset[-1, 0];
			}
			else
			{
				dataRng = dataRng.Resize[1, 1];
			}
			for (int i = 0; i < width; i++)
			{
				object hdrVal = dataRng.Offset[0, i].Value2;
				allHeaders.Add(CellValueFormatter.CellValueToStr(hdrVal));
			}
		}

		/// <summary>
		/// Returns the position of the first header equal to InitialHeader. If the lookup throws,
		/// the result is 0, so the first column is used.
		/// </summary>
		private int GetColumnIndex(ColumnInfo info)
		{
			int index = 0;
			try
			{
				index = Comparisons.IndexOf(allHeaders, h => h.Equals(info.InitialHeader));
			}
			catch
			{ }
			return index;
		}

		/// <summary>
		/// The preview covers at most the first 100 data rows. Its header row is the row above the
		/// data when headers are checked and the data does not start in row 1; otherwise it is the
		/// first data row.
		/// </summary>
		private void UpdateColumnSpec()
		{
			if (DataRange != null)
			{
				Microsoft.Office.Interop.Excel.Range firstDataColumnRange = DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
				Microsoft.Office.Interop.Excel.Range headersRange = DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
				if (IsHeadersChecked)
				{
					if (headersRange.Row > 1)
					{
						headersRange = headersRange.Offset[-1, 0];
					}
				}
				headersRange = headersRange.Resize[1, firstDataColumnRange.Columns.Count];
				if (firstDataColumnRange.Rows.Count > 100)
				{
					firstDataColumnRange = firstDataColumnRange.Resize[100, firstDataColumnRange.Columns.Count];
				}

				CalcPreview = new ExportedValuesDbf(firstDataColumnRange, this, headersRange);
			}
		}

		/// <summary>
		/// The path argument is a cell reference when the path is in a range, otherwise the quoted
		/// file names. The file type is likewise a reference or a quoted literal. An empty data
		/// range still gives a leading empty argument and an empty Report.SK().
		/// </summary>
		public override void UpdateFormula()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("=ExportToDBF.SK(");
			if (DataRange != null)
			{
				sb.Append(DataRange.FormulaText).Append(",");
			}
			else
			{
				sb.Append(",");
			}
			if (FilePath.PathRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
			{
				sb.Append(FilePath.PathRange.FormulaText).Append(",");
			}
			else
			{
				sb.Append(FilePath.FileNames.AsQuoted()).Append(",");
			}
			sb.Append("Report.SK(");
			// Without a data range no column references are written.
			Microsoft.Office.Interop.Excel.Range dataRangeValue = DataRange?.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			Microsoft.Office.Interop.Excel.Range firstCellRange = dataRangeValue != null ? dataRangeValue.Resize[1, 1] : null;
			if (firstCellRange != null)
			{
				GetHeaders();
			}
			// The Where clause passes either every column or none, so no references are written
			// without a data range.
			foreach (ColumnInfo info in ColumnInfos.Where(ci => firstCellRange != null).OrderBy(ci => ci.DisplayIndex))
			{
				if (info.Export)
				{
					int index = GetColumnIndex(info);
					if (index < 0)
					{
						sb.Append(CalculationHelper.FullAddress(firstCellRange.Offset[0, info.DisplayIndex])).Append(",");
					}
					else
					{
						sb.Append(CalculationHelper.FullAddress(firstCellRange.Offset[0, index])).Append(",");
					}
				}
			}
			// The comma is removed only when it is the last character, so "Report.SK(" stays
			// intact when no column is written.
			if (sb[sb.Length - 1] == ',')
			{
				sb.Length--;
			}
			sb.Append("),");

			sb.Append(_OptionsRange.FormulaText).Append(",");

			if (fileTypeRange != null)
			{
				sb.Append(fileTypeRange.FormulaText).Append(",");
			}
			else
			{
				sb.Append(FileType.AsQuoted()).Append(",");
			}

			sb.Append("Headers.SK(");
			if (_IsHeadersChecked)
			{
				sb.Append("1");
			}
			sb.Append(")");

			sb.Append(")");

			FormulaText = sb.ToString();
		}

		/// <summary>
		/// Resizes the options range to the new number of checked columns before refreshing, so the
		/// formula refers to a range of the matching width.
		/// </summary>
		internal void OnColumnsChanged()
		{
			Microsoft.Office.Interop.Excel.Range optionsRng = _OptionsRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			if (optionsRng != null)
			{
				optionsRng = optionsRng.Resize[2, Math.Max(1, OptionsWidth)];
				_OptionsRange = RefEditValue.FromRange(optionsRng, this);
			}
			UpdateCalcPreviewAndFormula();
		}

		public bool IsHeadersChecked
		{
			get { return _IsHeadersChecked; }
			set
			{
				_IsHeadersChecked = value;
				RaisePropertyChanged("IsHeadersChecked");
				// Checking headers also sets ExportByColumnName to the same value. Both changes
				// are announced, and the preview is rebuilt for the new header row.
				_ExportByColumnName = _IsHeadersChecked;
				RaisePropertyChanged("ExportByColumnName");
				UpdateColumnSpec();
				UpdateCalcPreviewAndFormula();
			}
		}

		public bool ExportByColumnName
		{
			get { return _ExportByColumnName; }
			set
			{
				_ExportByColumnName = value;
				RaisePropertyChanged("ExportByColumnName");
			}
		}

		/// <summary>
		/// Builds an Excel array constant with the quoted headers of the checked columns in the
		/// first row and empty entries in the second. For example, Id and Name give
		/// {"Id","Name";,}. With no checked column the string is empty.
		/// </summary>
		public void BuildOptionsArray()
		{
			StringBuilder sb = new StringBuilder();
			StringBuilder sb1 = new StringBuilder();
			int idx = 0;
			foreach (ColumnInfo info in ColumnInfos.OrderBy(ci => ci.DisplayIndex))
			{
				if (info.Export)
				{
					if (idx == 0)
					{
						sb.Append("{");
					}
					else
					{
						sb.Append(",");
						sb1.Append(",");
					}
					sb.Append(info.Header.AsQuoted());
					idx++;
				}
			}
			if (idx > 0)
			{
				sb.Append(";");
				sb.Append(sb1.ToString());
				sb.Append("}");
			}
			optionsArrayStr = sb.ToString();
		}

		private string _FileType;
		public string FileType
		{
			get { return _FileType; }
			set
			{
				// Setting the same value returns early and skips the refresh.
				if (_FileType == value)
				{
					return;
				}
				_FileType = value;
				RaisePropertyChanged("FileType");
				UpdateCalcPreviewAndFormula();
			}
		}

		protected override string Validate()
		{
			if (OptionsWidth == 0)
			{
				return "At least one column must be checked";
			}
			return null;
		}

		/// <summary>
		/// Lays out the output relative to the target cell: the path at row 1 column 2, the options
		/// at row 4 column 2 (two rows high), and the formula moved to row 7 column 1. For target
		/// A1 this gives B1, B4:B5 for one column, and A7.
		/// </summary>
		protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
		{
			if (!(FilePath.PathRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range))
			{
				FilePath.SetPathRangeInternal(RefEditValue.FromRange((Microsoft.Office.Interop.Excel.Range)range.Cells[1, 2], this));
			}
			if (_OptionsRange.EvaluatedValue == null)
			{
				_OptionsRange = RefEditValue.FromRange(((Microsoft.Office.Interop.Excel.Range)range.Cells[4, 2]).Resize[2, Math.Max(1, OptionsWidth)], this);
			}
			range = range.Cells[7, 1];
			return null;
		}

		/// <summary>
		/// With no file name the browser is opened. An invalid name shows a warning. A name without
		/// an extension asks the user: Yes appends ".DBF", No keeps the name, and Cancel returns
		/// true like the other two early cases.
		/// </summary>
		protected override bool OnAcceptCommandExecutedOverride()
		{
			if (string.IsNullOrEmpty(FilePath.FileNames))
			{
				FilePath.BrowseFileCommand.Execute();
				return true;
			}

			string extension = string.Empty;
			try
			{
				extension = Path.GetExtension(FilePath.FileNames).ToLower();
			}
			catch
			{
				System.Windows.MessageBox.Show(PrilaNexWindow.CurrentDialog, "The file Name is not valid", "PrilaNex...", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
				return true;
			}

			if (string.IsNullOrEmpty(extension))
			{
				System.Windows.MessageBoxResult r = System.Windows.MessageBox.Show(PrilaNexWindow.CurrentDialog, "The specified file name does not have any extension. Do you want to save a file with a .DBF extension instead?", "PrilaNex...", System.Windows.MessageBoxButton.YesNoCancel, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.Yes);
				if (r == System.Windows.MessageBoxResult.Yes)
				{
					if (!string.IsNullOrEmpty(FilePath.FileNames))
					{
						FilePath.FileNames = FilePath.FileNames + ".DBF";
					}

					return false;
				}
				else if (r == System.Windows.MessageBoxResult.No)
				{
					return false;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Works from the options range's top-left cell. Labels go above it and to its left only
		/// when there is room and the formula is new. The old options are then cleared before the
		/// headers and types of the checked columns are written in DisplayIndex order.
		/// </summary>
		protected override void OnAccept()
		{
			Microsoft.Office.Interop.Excel.Range optionsRange = _OptionsRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			optionsRange = optionsRange.Resize[1, 1];
			if (writeColumnSpecLabel && optionsRange.Row > 1)
			{
				optionsRange.Offset[-1].Value2 = "Column Specification";
				SetCellStyle(optionsRange.Offset[-1], LabelStyle);
			}
			if (writeColumnSpecLabel && optionsRange.Column > 1)
			{
				optionsRange.Offset[0, -1].Value2 = "Column";
				optionsRange.Offset[1, -1].Value2 = "Data Type";
				SetCellStyle(optionsRange.Resize[2].Offset[0, -1], LabelStyle);
			}

			if (existingOptionsRange != null)
			{
				existingOptionsRange.Clear();
			}
			int i = 0;
			foreach (ColumnInfo info in ColumnInfos.OrderBy(ci => ci.DisplayIndex))
			{
				if (info.Export)
				{
					CalculationHelper.SetCellValue((Microsoft.Office.Interop.Excel.Range)optionsRange.Cells[1, i + 1], info.Header);
					CalculationHelper.SetCellValue((Microsoft.Office.Interop.Excel.Range)optionsRange.Cells[2, i + 1], info.DataType);
					i++;
				}
			}
			SetCellStyle(optionsRange.Resize[2, i], ValueStyle);

			Microsoft.Office.Interop.Excel.Range fileRange = FilePath.PathRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			if (fileRange != null)
			{
				if (FilePath.WriteFileNamesLabel && fileRange.Column > 1)
				{
					fileRange.Offset[0, -1].Value2 = "Filename";
					SetCellStyle(fileRange.Offset[0, -1], LabelStyle);
				}
				if (FilePath.WriteFileName)
				{
					// A relative path is written as a RelativePath.SK formula, resolved against
					// the active workbook's folder.
					if (FilePath.UseRelativePath)
					{
						string workbookPath = (ExcelDnaUtil.Application as Application).ActiveWorkbook.FullName;
						workbookPath = Path.GetDirectoryName(workbookPath);
						fileRange.Formula = "=RelativePath.SK(\"" + PathHelper.RelativePath(FilePath.FileNames, workbookPath) + "\")";
					}
					else
					{
						fileRange.Value = FilePath.FileNames;
					}
					SetCellStyle(fileRange, ValueStyle);
				}
			}

			if (fileTypeRange != null)
			{
				(fileTypeRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range).Resize[1, 1].Value2 = FileType;
			}

		}

		/// <summary>
		/// Copies headers from the preview by list position, not by DisplayIndex.
		/// </summary>
		private void UpdateColumnInfoHeaders()
		{
			if (CalcPreview != null)
			{
				int index = 0;
				foreach (ColumnInfo info in ColumnInfos)
				{
					info.Header = CalcPreview.GetColumnHeader(index);
					index++;
				}
			}
		}

		private ExportedValuesDbf _CalcPreview;
		public ExportedValuesDbf CalcPreview
		{
			get { return _CalcPreview; }
			set
			{
				_CalcPreview = value;
				RaisePropertyChanged("CalcPreview");
			}
		}

		private RefEditValue _ReportColumns;
		public RefEditValue ReportColumns
		{
			get { return _ReportColumns; }
			set
			{
				_ReportColumns = value;
				RaisePropertyChanged("ReportColumns");
				UpdateCalcPreviewAndFormula();
			}
		}

		protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
		{
			List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
			if (FilePath != null && FilePath.HasFile)
			{
				// Only the file name is shown, without its directory.
				list.Add(new KeyValuePair<string, string>("File", Path.GetFileName(FilePath.FileNames)));
			}
			if (DataRange != null)
			{
				list.Add(new KeyValuePair<string, string>("Exported Data", DataRange.FormulaText));
			}
			return list;
		}

		protected override List<Microsoft.Office.Interop.Excel.Range> GetInputDataRangeOverride()
		{
			List<Microsoft.Office.Interop.Excel.Range> inputRanges = new List<Microsoft.Office.Interop.Excel.Range>();
			Microsoft.Office.Interop.Excel.Range inRange = DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
			if (inRange != null)
			{
				inputRanges.Add(inRange);
			}
			return inputRanges;
		}

		/// <summary>
		/// A new formula needs 7 rows by 1 plus the options width. This covers the path row, the
		/// labels, the two options rows and the formula cell in row 7. When an existing formula is
		/// edited, only one cell is needed.
		/// </summary>
		protected override void GetResultSize(out int height, out int width)
		{
			height = width = 1;
			if (writeColumnSpecLabel)
			{
				height = height + 6;
				width = width + OptionsWidth;
			}
		}
	}
}
