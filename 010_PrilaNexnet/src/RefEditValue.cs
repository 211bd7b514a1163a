/*
 * Holds one reference for a reference-edit box in three linked forms: a display text, a formula
 * text and an evaluated value. The display text carries a sheet prefix, the formula text drops the
 * prefix when it matches the reference cell's sheet, and the evaluated value is often an Excel
 * Range. Instances come from a range, a formula text or a display text; every text path runs
 * through Change, which rewrites each reference that ReferenceHelpers finds. ChangeTo,
 * CreateAlternatives and IsRawRangeOrRegion turn a range value into a raw address or a RegionDown,
 * RegionRight or RegionAcross ".SK(...)" text, and RegionStartingRange checks that such a text
 * would give back the same range. The Change* and From* methods return new instances; only
 * UpdateFormulaText and SetContext alter an existing one.
 */
using System;
using PrilaNex.AppModel;
using Microsoft.Office.Interop.Excel;
using System.Text;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Collections.Generic;
using ErrorWrapper = System.Runtime.InteropServices.ErrorWrapper;

namespace PrilaNex.net {
	class RefEditValue {
		/// <summary>
		/// Supplies the reference cell, whose sheet and workbook decide which prefixes are dropped,
		/// and the evaluator. SetContext can replace it.
		/// </summary>
		WindowContext context;

		RefEditValue(WindowContext context) {this.context = context;}

		/// <summary>
		/// The private constructor leaves both texts and EvaluatedValue null and IsNull false, so
		/// the result is blank (IsBlank is true).
		/// </summary>
		public static RefEditValue Empty(WindowContext context) {
			return new RefEditValue(context);
		}

		/// <summary>
		/// isAbsolute sets both absolute flags. With hasHeaders and rangeIncludesHeaders, or with
		/// checkRowHeader / checkColumnHeader and a text first row or column, the header row or
		/// column is left out. A range of several areas keeps only its first unless
		/// allowMultipleSelection; with throwInvalidExpression no range (no expression) throws
		/// instead of giving an empty value. preventIncreasedFocus, throwFormulaException and
		/// warnWhenEditable concern text typed into the box later: a value made from a range has
		/// nothing for them to check.
		/// </summary>
		public static RefEditValue FromRange(Microsoft.Office.Interop.Excel.Range range, WindowContext context, bool rowAbs = true, bool colAbs = true,
				bool? isAbsolute = null, bool hasHeaders = false, bool rangeIncludesHeaders = false, bool checkRowHeader = false, bool checkColumnHeader = false,
				bool allowMultipleSelection = false, bool preventIncreasedFocus = false, bool throwInvalidExpression = false, bool throwFormulaException = false,
				bool warnWhenEditable = false) {
			// Without throwInvalidExpression a null range is not an error and falls through to an
			// empty value.
			if (range == null && throwInvalidExpression)
				throw new ArgumentNullException(nameof(range));
			if (isAbsolute.HasValue)
				rowAbs = colAbs = isAbsolute.Value;
			// Interop collections are 1-based, so Areas[1] is the first area.
			if (range != null && !allowMultipleSelection && range.Areas.Count > 1)
				range = range.Areas[1];
			// Only the top-left cell is tested for text, and a single-row range is never trimmed.
			// For example, A1:C5 becomes A2:C5 through Offset(1,0).Resize(4,3).
			if (range != null && range.Rows.Count > 1 &&
					(hasHeaders && rangeIncludesHeaders || checkRowHeader && range.get_Resize(1, 1).Value2 is string))
				range = range.get_Offset(1, 0).get_Resize(range.Rows.Count - 1, range.Columns.Count);
			// This runs after any row trim, so it tests the top-left cell of the already trimmed
			// range.
			if (range != null && range.Columns.Count > 1 && checkColumnHeader && range.get_Resize(1, 1).Value2 is string)
				range = range.get_Offset(0, 1).get_Resize(range.Rows.Count, range.Columns.Count - 1);
			RefEditValue editValue = new RefEditValue(context);
			if (range != null) {
				// Despite its name, wbName holds the worksheet's name.
				string wbName = range.Worksheet.Name;
				editValue.DisplayText =
					CalculationHelper.FullAddress(range, rowAbs, colAbs, false);
				// There are three formula forms. The same sheet and workbook as the reference cell
				// give the bare address. The same sheet name in another workbook gives FullAddress
				// with its last flag true. Any other case, including a null reference cell, reuses
				// the display text.
				if (wbName == context.ReferenceCell?.Worksheet.Name &&
						(range.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name == (context.ReferenceCell.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name)
					editValue.FormulaText = range.get_Address(rowAbs, colAbs);
				else if (wbName == context.ReferenceCell?.Worksheet.Name)
					editValue.FormulaText = CalculationHelper.FullAddress(range, rowAbs, colAbs, true);
				else
					editValue.FormulaText = editValue.DisplayText;
				editValue.IsNull = false;
				editValue.EvaluatedValue = range;
			}
			return editValue;
		}

		/// <summary>
		/// The text is taken as formula text, so unqualified references get the reference cell's
		/// sheet prefix in the display text only. With evaluate false, EvaluatedValue stays null
		/// and IsNull stays false.
		/// </summary>
		public static RefEditValue FromFormulaText(string expression, WindowContext context, bool evaluate = true) {
			RefEditValue editValue = new RefEditValue(context);
			editValue.Change(expression, false, evaluate);
			return editValue;
		}

		/// <summary>
		/// The text is taken as display text, so unqualified references are qualified with the
		/// active cell's sheet, and the value is always evaluated.
		/// </summary>
		public static RefEditValue FromDisplayText(string expression, WindowContext context) {
			RefEditValue editValue = new RefEditValue(context);
			editValue.Change(expression, true, true);
			return editValue;
		}

		public string DisplayText {get; set;}
		public string FormulaText {get; private set;}
		/// <summary>
		/// Only an ErrorWrapper value changes the result, which then passes FormulaText through
		/// AsQuoted.
		/// </summary>
		public string FormulaTextOrQuotedString() {
			if (EvaluatedValue is ErrorWrapper
				)
				return FormulaText.AsQuoted();
			return FormulaText;
		}
		/// <summary>
		/// Set only when ChangeDisplayText is given a selected item.
		/// </summary>
		public DisplayString SelectedItem {get; private set;}
		public bool IsBlank => string.IsNullOrEmpty(DisplayText);
		/// <summary>
		/// True when evaluation reports a null result. ChangeTo also sets it when a one-row start
		/// holds a #NULL! error.
		/// </summary>
		public bool IsNull {get; private set;}
		public object EvaluatedValue {get; private set;}

		/// <summary>
		/// A Range becomes a zero-based, inclusive Area. For example, B2:D5 (Row 2, 4 rows, Column
		/// 2, 3 columns) gives rows 1..4 and columns 1..3. Any other value is passed as its formula
		/// text.
		/// </summary>
		public RefBox ToBox() {
			if (EvaluatedValue is Range range) {
				return new RefBox(
					context.ReferenceCell,
					(range.Parent as Worksheet).Name,
					new Area(range.Row - 1, range.Row + range.Rows.Count - 2,
						range.Column - 1, range.Column + range.Columns.Count - 2));
			} 
			return new RefBox(context.ReferenceCell, FormulaText);
		}

		/// <summary>
		/// Text that does not start with '$' is first tried as a date or time. A negative year or
		/// hour means that part was not found.
		/// </summary>
		public RefEditValue ChangeDisplayText(string text, DisplayString selectedItem = null) {
			RefEditValue editValue = new RefEditValue(context);
			if (text != null && text.Length > 0 && text[0] != '$') {
				CalculationHandler._parseStringAsDateTime(text,
					out int year, out int month, out int day, 
					out int hour, out int minute, out int second);

				// With both parts found, the expression becomes DATE(y,m,d)+TIME(h,mi,s); with one
				// part found, only that call is used.
				string dateFormula =
					year >= 0 ? $"DATE({year},{month},{day})" : "";
				string timeFormula =
					hour >= 0 ? $"TIME({hour},{minute},{second})" : "";
				if (year >= 0 || hour >= 0) {
					string adjustedExpression = (year >= 0 && hour >= 0) ?
						(dateFormula + "+" + timeFormula) :
						dateFormula + timeFormula;
					// In this date path the text is kept as typed for display, and any
					// selectedItem is ignored.
					object evaluatedValue = context.GetEvaluatedValue(
						adjustedExpression,
						out bool isNull, false);
					return new RefEditValue(context) {
						DisplayText = text,
						FormulaText = adjustedExpression,
						EvaluatedValue = evaluatedValue,
						IsNull = isNull
					};
				}
			}
			// FormulaText and EvaluatedValue come from the item's Value, but the shown text is
			// replaced by its Description afterwards.
			if (selectedItem != null) {
				editValue.SelectedItem = selectedItem;
				editValue.Change(selectedItem.Value, true, true);
				editValue.DisplayText = selectedItem.Description;
				return editValue; }
			editValue.Change(text, true, true);
			return editValue;
		}

		public RefEditValue ChangeFormulaText(string text) {
			RefEditValue editValue = new RefEditValue(context);
			editValue.Change(text, false, true);
			return editValue;
		}

		/// <summary>
		/// Private worker that overwrites this instance. Null or empty text clears every field.
		/// </summary>
		void Change(string text, bool changingDisplay, bool evaluate = true) {
			if (string.IsNullOrEmpty(text)) {
				DisplayText = FormulaText = null;
				EvaluatedValue = null;
				IsNull = false;
				return; }
			StringBuilder displayString = new StringBuilder();
			StringBuilder formulaString = new StringBuilder();
			// Every character up to pos has already been copied to both builders, so -1 means
			// nothing has been copied yet.
			int pos = -1; // pos of the last char of the last match from before

			Application app = context.ReferenceCell.Application;
			// The reference cell's own prefix is used only when its workbook is the active one.
			// Otherwise the active cell's sheet prefix stands in for it.
			string cellSheetPrefix =
				(context.ReferenceCell.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name ==
					app.ActiveWorkbook.Name ?
				CalculationHelper.SheetPrefix(context.ReferenceCell.Worksheet, false) :
				null;
			string activeCellSheetPrefix =
				CalculationHelper.SheetPrefix(context.ReferenceCell.Application.ActiveCell.Worksheet, false);

			if (cellSheetPrefix == null)
				cellSheetPrefix = activeCellSheetPrefix;
			foreach (Match match in ReferenceHelpers.GetValidRefs(text)) {
				int matchPos = match.Index;
				int matchLength = match.Length;
				// For an explicitly qualified reference, the sheet name is found by scanning back
				// from the '!'. The compared substring runs from the name's start through the '!'.
				if (matchPos > 0 && text[matchPos - 1] == '!') { // reference with explicit sheet name
					int originalTextNamePos = matchPos - 1; // position of the '!'
					originalTextNamePos -= ReferenceHelpers.SheetNameLengthFromEnd(text, originalTextNamePos);
					// When the prefix equals the reference cell's prefix, only the formula drops
					// it; the display keeps the text as typed.
					if (text.Substring(originalTextNamePos, matchPos - originalTextNamePos) == cellSheetPrefix) {
						formulaString.Append(text, pos + 1, originalTextNamePos - (pos + 1));
						formulaString.Append(text, matchPos, matchLength);
					}
					else {
						formulaString.Append(text, pos + 1, matchPos + matchLength - (pos + 1));
					}
					displayString.Append(text, pos + 1, matchPos + matchLength - (pos + 1));
				}
				else {
					formulaString.Append(text, pos + 1, matchPos - (pos + 1));
					displayString.Append(text, pos + 1, matchPos - (pos + 1));
					// A reference right after ':' is the second half of a range such as A1:B2, so
					// no prefix goes before it.
					if (matchPos == 0 || text[matchPos - 1] != ':') {
						// Typed display text is qualified with the active cell's sheet and formula
						// input with the reference cell's. The formula gets a prefix only when
						// typed text names a sheet other than the reference cell's.
						displayString.Append(changingDisplay ? activeCellSheetPrefix : cellSheetPrefix);
						if (changingDisplay && cellSheetPrefix != activeCellSheetPrefix)
							formulaString.Append(activeCellSheetPrefix);
					}
					formulaString.Append(text, matchPos, matchLength);
					displayString.Append(text, matchPos, matchLength);
				}
				// Moves pos to the last character of this match so the next gap starts just after
				// it.
				pos = matchPos + matchLength - 1;
			}
			// Copies whatever follows the last match, or the whole text when nothing matched.
			displayString.Append(text, pos + 1, text.Length - (pos + 1));
			formulaString.Append(text, pos + 1, text.Length - (pos + 1));
			DisplayText = displayString.ToString();
			FormulaText = formulaString.ToString();
			if (evaluate) {
				// The fully qualified DisplayText is evaluated, not FormulaText.
				EvaluatedValue = context.GetEvaluatedValue(
					DisplayText, out bool isNull, true);
				IsNull = isNull;
			}
		}

		/// <summary>
		/// Defaults to 1x1 and only parses text with exactly one ':'. Both ends are checked against
		/// sheet limits of 1048576 rows and 16384 columns. For example, A1:C4 gives height 4 and
		/// width 3. If either end fails to parse, both values stay 1.
		/// </summary>
		static void ParseRangeRefToGetHeightAndWidth(string range, out int height, out int width) {
			height = 1;
			width = 1;
			string[] parts = range.Split(':');
			if (parts.Length == 1 || parts.Length > 2)
				return;
			if (RefCell.ParseCellReference(parts[0], out string _, out int row1, out int col1, out bool _, out bool _, 1048576, 16384) &&
					RefCell.ParseCellReference(parts[1], out string _, out int row2, out int col2, out bool _, out bool _, 1048576, 16384)) {
				height = row2 - row1 + 1;
				width = col2 - col1 + 1;
			}
		}

		/// <summary>
		/// Splits at the first '!'. The sheet name becomes sheetName, and region is the text with
		/// the sheet name and '!' removed. For "RegionDown.SK(Data!$A$1:$C$4)", where the scanned
		/// name is Data, sheetName is Data, region is "RegionDown.SK($A$1:$C$4)", and the minimum
		/// size is 4x3. Text without '!' leaves empty strings and 1x1.
		/// </summary>
		static public void SheetAndRegion(string displayText, 
				out string sheetName, out string region, 
				out int minHeight, out int minWidth) {
			sheetName = string.Empty;
			region = string.Empty;
			minHeight = 1;
			minWidth = 1;
			if (string.IsNullOrEmpty(displayText))
				return;

			int posOfExclamationMark = displayText.IndexOf('!');
			if (posOfExclamationMark < 0)
				return;
			int originalTextWorksheetNameStartPos = posOfExclamationMark;
			originalTextWorksheetNameStartPos -= ReferenceHelpers.SheetNameLengthFromEnd(displayText, originalTextWorksheetNameStartPos);
			string prefix = displayText.Substring(0, originalTextWorksheetNameStartPos);
			string range = displayText.Substring(posOfExclamationMark + 1).Trim();
			// A trailing ')' from a region function is stripped only for size parsing; region
			// keeps it.
			ParseRangeRefToGetHeightAndWidth(range.EndsWith(")") ?
				range.Substring(0, range.Length - 1) : range,
					out minHeight, out minWidth);
			region = prefix + range;
			sheetName = displayText.Substring(originalTextWorksheetNameStartPos, posOfExclamationMark - originalTextWorksheetNameStartPos);
			// A quoted name loses its outer quotes and has doubled quotes undoubled, so 'It''s'
			// becomes It's.
			if (sheetName.StartsWith("'"))
				sheetName = sheetName.Substring(1, sheetName.Length - 2);
			sheetName = sheetName.Replace("''", "'");
		}
		
		/// <summary>
		/// Rebuilds the value as a raw range or as one of the region functions. The value is
		/// returned unchanged when it is not a range or when the text is not a raw address or a
		/// region form.
		/// </summary>
		/// <summary>
		/// initFromSelection: the value is the user's selection, so a single row is also offered
		/// as a region (as singleAlso).
		/// </summary>
		internal RefEditValue ChangeTo(RegionFuncType regionType, bool singleAlso = false, bool includeHeadersAboveData = false, bool rowAbs = true, bool colAbs = true, bool initFromSelection = false) {
			// A selection is offered as a region even when it is a single row or cell.
			singleAlso |= initFromSelection;
			Range evaluatedValue = EvaluatedValue as Range;
			if (evaluatedValue == null)
				return this;
			Application app = evaluatedValue.Application;
			string rangeWorkbookName =
				(evaluatedValue.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook).Name;
			// The check uses the current text and range, before any header row is added.
			if (!IsRawRangeOrRegion())
				return this;
			// Grows the range one row upward, so A2:C5 becomes A1:C5.
			if (includeHeadersAboveData) {
				evaluatedValue = evaluatedValue.get_Offset(-1, Type.Missing).get_Resize(evaluatedValue.Rows.Count + 1, Type.Missing);
			}
			string rangeSheetName = evaluatedValue.Worksheet.Name;
			// A range outside the active workbook gets no reference cell, so
			// rangeOnReferenceCellSheet is false and the full address is used.
			Range referenceCell = rangeWorkbookName == app.ActiveWorkbook.Name ? context.ReferenceCell : null;
			bool rangeOnReferenceCellSheet = rangeSheetName == referenceCell?.Worksheet.Name;
			bool isNull = false;
			string text;
			string displayText;

			if (regionType == RegionFuncType.RawRange) {
				displayText = CalculationHelper.FullAddress(
					evaluatedValue, rowAbs, colAbs, false);
				text = rangeOnReferenceCellSheet ?
					evaluatedValue.get_Address(rowAbs, colAbs) :
					displayText;
			} else {
				Range regionStartingRange = RegionStartingRange(evaluatedValue, regionType, 
					singleAlso, out isNull);// isNull can be set to true
				// Null means the region would not reproduce this range, so the value is returned
				// unchanged.
				if (regionStartingRange == null)
					return this;
				displayText = text = regionType.ToString() + ".SK(" +
					CalculationHelper.FullAddress(regionStartingRange, rowAbs, colAbs, false) +
					")";
				if (rangeOnReferenceCellSheet)
					text = regionType.ToString() + ".SK(" +
						regionStartingRange.get_Address(rowAbs, colAbs) +
						")";
			}
			// EvaluatedValue is the whole, possibly header-extended range, not the starting range.
			return new RefEditValue(context) {
				FormulaText = text, DisplayText = displayText, 
				EvaluatedValue = evaluatedValue,
				IsNull = isNull };
		}

		/// <summary>
		/// Converts to zero-based, inclusive bounds and takes the start each function uses: the
		/// first row for RegionDown, the top-left cell for RegionAcross, the first column for
		/// RegionRight. The start is returned only if CalculationHandler's region ends at the
		/// range's last row and column. For example, B2:D5 with RegionDown gives row 1..4 and col
		/// 1..3, start B2:D2 and XLREFX(1,1,1,3). It is accepted if rowLast is 4 and colLast is 3.
		/// </summary>
		static Range RegionStartingRange(Range range, RegionFuncType regionType, bool singleAlso, out bool isNull) {
			string dependentSheetName = range.Worksheet.Name;
			int row = range.Row - 1; // y0
			int row2 = row + range.Rows.Count - 1; // y1
			int col = range.Column - 1; // x0
			int col2 = col + range.Columns.Count - 1; // x1

			Range regionStartingRange = range;

			XLREFX xlrefx = new XLREFX();
			bool hasNull = false;
			switch (regionType) {
				case RegionFuncType.RegionDown:
					regionStartingRange = regionStartingRange.get_Resize(1, Type.Missing);
					hasNull = HasNull(regionStartingRange);
					// Without singleAlso, a one-row range has no region form unless its start
					// holds a #NULL! error.
					if (!singleAlso && row == row2 && !hasNull) {
						isNull = false;
						return null; // 1 cell only 
					}
					xlrefx = CalculationHandler._RegionDown(dependentSheetName,
						new XLREFX(row, row, col, col2));
					// A one-row start holding #NULL! that the region call also reports as null is
					// accepted as is, with isNull set true.
					if (hasNull && xlrefx.IsNull && row2 == row) {
						isNull = true; // returns a range but the row is really NULL
						return regionStartingRange; }
					break;
				case RegionFuncType.RegionAcross:
					regionStartingRange = regionStartingRange.get_Resize(1, 1);
					hasNull = HasNull(regionStartingRange);
					if (!singleAlso && row == row2 && col == col2 && !hasNull) {
						isNull = false;
						return null; // 1 cell only 
					}
					xlrefx = CalculationHandler._RegionAcross(dependentSheetName,
						new XLREFX(row, row, col, col));
					if (hasNull && xlrefx.IsNull && row2 == row && col2 == col) {
						isNull = true; // returns a range but the row is really NULL
						return regionStartingRange; }
					break;
				case RegionFuncType.RegionRight:
					regionStartingRange = regionStartingRange.get_Resize(Type.Missing, 1);
					hasNull = HasNull(regionStartingRange);
					if (!singleAlso && col == col2 && !hasNull) {
						isNull = false;
						return null; // 1 cell only 
					}
					xlrefx = CalculationHandler._RegionRight(dependentSheetName,
						new XLREFX(row, row2, col, col));
					if (hasNull && xlrefx.IsNull && col2 == col) {
						isNull = true; // returns a range but the row is really NULL
						return regionStartingRange; }
					break;
			}
			isNull = false;
			return xlrefx.rowLast == row2 && xlrefx.colLast == col2 ? regionStartingRange : null;
		}

		/// <summary>
		/// Error values arrive from Value2 as int, so every cell is checked for one whose
		/// ToErrorType is ErrorType.Null.
		/// </summary>
		static bool HasNull(Range range) {
			foreach (object cell in range) {
				object item = ((Range)cell).Value2;
				if (item is int) {
					int intValue = (int)item;
					if (intValue.ToErrorType() == ErrorType.Null)
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Refills the view's source list, which must be an IList&lt;DisplayString&gt;, with (text,
		/// description) choices. A non-range value gets only "as is".
		/// </summary>
		internal void CreateAlternatives(ICollectionView alternativesView, 
				RefEditMode editMode, 
				int fixedHeight, int fixedWidth, bool hasHeaders,
				out bool isRawRangeOrRegion) {
			isRawRangeOrRegion = IsRawRangeOrRegion();
			IList<DisplayString> alternatives = alternativesView.SourceCollection as IList<DisplayString>;
			alternatives.Clear();
			if (!(EvaluatedValue is Range selectedRange)) {
				alternatives.Add(new DisplayString(DisplayText, "as is"));
				alternativesView.MoveCurrentToFirst();
				return; }
			DisplayString rawRangeRow1On = new DisplayString(DisplayText, "as is");
			string select = "";
			// With headers, the first row is dropped, the "as is" entry becomes the data rows' raw
			// range, and descriptions say "data".
			if (hasHeaders && isRawRangeOrRegion && selectedRange.Rows.Count > 1) {
				selectedRange = selectedRange.get_Resize(selectedRange.Rows.Count - 1, Type.Missing).get_Offset(1, Type.Missing);
				var rawRangeRow2onText = CalculationHelper.FullAddress(selectedRange, true, true, false);
				rawRangeRow1On = new DisplayString(rawRangeRow2onText, $"as raw range: {rawRangeRow2onText}");
				select = "data ";
			}
			// A value whose text is neither raw nor a region form gets its raw range offered
			// first.
			if (!isRawRangeOrRegion) {
				var rawRangeText = CalculationHelper.FullAddress(selectedRange, true, true, false);
				alternatives.Add(
					new DisplayString(rawRangeText, $"as raw range: {rawRangeText}"));
			}
			Range regionStartingRange;
			bool isNull;
			// A fixed height rules out RegionDown, and a fixed width rules out RegionRight.
			// RegionAcross needs neither to be fixed. Contains skips an entry already in the list.
			if (editMode != RefEditMode.RawRange && fixedHeight == 0) {
				if ((regionStartingRange = RegionStartingRange(
						selectedRange, RegionFuncType.RegionDown,	// RegionDown
						true,  out isNull)
						) != null) {
					var regionDownItem =new DisplayString(
						"RegionDown.SK(" + CalculationHelper.FullAddress(
							regionStartingRange, true, true, false) + ")"
						, $"as non-blank rows: RegionDown( top {select}row )");
					if (!alternatives.Contains(regionDownItem))
						alternatives.Add(regionDownItem); }
			}
			// The raw or "as is" entry is left out only in RangeRegionFormula mode when the text
			// is not raw or a region form.
			if ((editMode != RefEditMode.RangeRegionFormula || isRawRangeOrRegion) &&
					!alternatives.Contains(rawRangeRow1On)) {
				alternatives.Add(rawRangeRow1On); }
			if (editMode != RefEditMode.RawRange && fixedWidth == 0) {
				if ((regionStartingRange = RegionStartingRange(selectedRange, 
						RegionFuncType.RegionRight,	// RegionRight
						true,  out isNull)) != null) {
					var regionRightItem = new DisplayString(
						"RegionRight.SK(" + CalculationHelper.FullAddress(
							regionStartingRange, true, true, false) + ")",
						$"as non-blank columns: RegionRight( first {select}column )");
					if (!alternatives.Contains(regionRightItem))
						alternatives.Add(regionRightItem); }
			}
			if (editMode != RefEditMode.RawRange && fixedHeight == 0 && fixedWidth == 0) {
				if ((regionStartingRange = RegionStartingRange(
						selectedRange, RegionFuncType.RegionAcross,	// RegionAcross
						true, out isNull)) != null) {
					var regionAcrossItem = new DisplayString(
						"RegionAcross.SK(" + CalculationHelper.FullAddress(
							regionStartingRange, true, true, false) + ")",
						$"as non-blank region: RegionAcross( top-left {select}cell )");
					if (!alternatives.Contains(regionAcrossItem))
						alternatives.Add(regionAcrossItem); }
			}
			int ix;
			// The raw or "as is" entry becomes current for a single row without headers or for
			// non-raw text; otherwise the first entry does.
			if ((selectedRange.Rows.Count == 1 && !hasHeaders || !isRawRangeOrRegion) &&
					(ix = alternatives.IndexOf(rawRangeRow1On)) >= 0) {
				alternativesView.MoveCurrentToPosition(ix);
			}
			else {
				alternativesView.MoveCurrentToFirst();
			}
		}

		/// <summary>
		/// Only FormulaText is taken from the recomputed value; DisplayText and EvaluatedValue stay
		/// as they are.
		/// </summary>
		internal void UpdateFormulaText(DisplayString selectedItem) {
			RefEditValue newEditValue = ChangeDisplayText(DisplayText, selectedItem);
			this.FormulaText = newEditValue.FormulaText;
		}

		/// <summary>
		/// Matches the display text against the absolute full address and each of the three region
		/// texts built from the range. Text written with relative addresses never matches.
		/// </summary>
		internal bool IsRawRangeOrRegion() {
			if (!(EvaluatedValue is Range selectedRange))
				return false;
			if (CalculationHelper.FullAddress(selectedRange, true, true, false) == DisplayText)
				return true; // a raw address
			Range regionStartingRange;
			return (regionStartingRange = RegionStartingRange(selectedRange, RegionFuncType.RegionDown, true, out var _)) != null &&
					DisplayText == "RegionDown.SK(" + CalculationHelper.FullAddress(regionStartingRange, true, true, false) + ")" || // RegionDown
				(regionStartingRange = RegionStartingRange(selectedRange, RegionFuncType.RegionRight, true, out var _)) != null &&
					DisplayText == "RegionRight.SK(" + CalculationHelper.FullAddress(regionStartingRange, true, true, false) + ")" || // RegionRight
				(regionStartingRange = RegionStartingRange(selectedRange, RegionFuncType.RegionAcross, true, out var _)) != null &&
					DisplayText == "RegionAcross.SK(" + CalculationHelper.FullAddress(regionStartingRange, true, true, false) + ")"; // RegionAcross 
		}

		internal bool IsRegion(RegionFuncType regionType, int headerRows, int headerColumns) {
			if (!(EvaluatedValue is Range selectedRange))
				return false;
			// Headers that would leave no data row or column mean no region.
			if (headerRows >= selectedRange.Rows.Count || headerColumns >= selectedRange.Columns.Count)
				return false;
			// Drops header rows from the top and header columns from the left. For example, 5 rows
			// with headerRows 1 leave 4 rows starting one lower.
			if (headerRows > 0)
				selectedRange = selectedRange.get_Resize(selectedRange.Rows.Count - headerRows, Type.Missing).get_Offset(headerRows, Type.Missing);
			if (headerColumns > 0)
				selectedRange = selectedRange.get_Resize(Type.Missing, selectedRange.Columns.Count - headerColumns).get_Offset(Type.Missing, headerColumns);
			return RegionStartingRange(selectedRange, regionType, true, out bool _) != null;
		}

		/// <summary>
		/// Replaces the context used by later Change and ToBox calls; the texts already built are
		/// kept.
		/// </summary>
		internal void SetContext(WindowContext context) {
			this.context = context;
		}
	}
}
