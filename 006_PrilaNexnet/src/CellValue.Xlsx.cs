/*
 * Exports a block of cell values into a sheet of an xlsx file on disk using EPPlus. The block can
 * also be a scalar, a table of row and column outline groups, or template print items. The single
 * method runs its body inside Execute. The body validates the destination, wraps the native
 * pointers in ExpressionValue objects and turns the overwrite or append options into flags. It
 * then opens the destination workbook, picks or adds the target sheet and works out a zero-based
 * start row and column. Styles, borders, widths, heights and merges are copied from sheets of a
 * separate in-memory package reached through a GCHandle. Area coordinates are zero-based and get
 * +1 wherever they become EPPlus row or column numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;
using OfficeOpenXml;

namespace PrilaNex.net
{
	internal static partial class DataFunctions
	{
		/// <summary>
		/// Integer flags such as replaceExistingFile, hasHeader and hasGroups count as set only
		/// when they equal the Sk2BoolValues member they are compared with. Area arguments are
		/// zero-based. The three out parameters are filled by Execute, not by the body.
		/// </summary>
		public static ErrorCode ExportRangeToExcelXlsx(IntPtr argsPtr, IntPtr packagePtr,
			string srcSheetName, IntPtr valuesPtr, Area formatArea,
			string destPath, string destinationSheetName,
			string password, int replaceExistingFile,
			string appendReference, int gap, IntPtr overwriteOptionsPtr,
			int hasHeader, IntPtr options, int headerRows, int footerRows,
			string optionsSheetName, Area optionsArea,
			IntPtr colIndices, IntPtr rowIndices, IntPtr formatOpsPtr,
			IntPtr templatePrintArray, IntPtr templateCellsArray, int hasGroups,
			out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
		{
			// The whole export runs as a lambda inside Execute, which is handed the three out
			// parameters that carry the error message and status back to the native caller.
			return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
			{
				// obtain options info *before* clearing the range
				if (packagePtr == IntPtr.Zero) { throw new FunctionStatusException(ErrorCode.PackageNotFound, "The setup workbook is missing. The activity might not have been published correctly.."); };
				// fi is reused later to open the destination package and to name the file if
				// package creation fails.
				FileInfo fi = new FileInfo(destPath);
				// The directory check comes before any deletion, so a directory path is rejected
				// without touching the file system.
				if (Directory.Exists(destPath))
				{
					throw new FunctionStatusException(ErrorCode.DestFileIsDir, "The specified " + StructuredMessage.FilePath(destPath) + " is the path of a directory but a file path was expected.");
				}
				// Only with the replace flag set is an existing file deleted. Otherwise the
				// existing workbook is opened, and the target sheet is reused, appended to or
				// overwritten.
				if (replaceExistingFile == (int)Sk2BoolValues.True)
					if (fi.Exists)
						fi.Delete();

				// values.Cols sizes the per-column flag arrays below, and values.Rows drives the
				// row loops.
				ExpressionValue values = new ExpressionValue(valuesPtr);
				// Each optional pointer is wrapped only when nonzero; a null wrapper means the
				// option was not supplied, and later code tests for null before use.
				ExpressionValue opts = null;
				if (options != IntPtr.Zero)
				{
					opts = new ExpressionValue(options);
				}
                    ExpressionValue colIndicesValueExpr = null;
				if (colIndices != IntPtr.Zero)
				{
					colIndicesValueExpr = new ExpressionValue(colIndices);
				}
                    ExpressionValue rowIndicesValueExpr = null;
				if (rowIndices != IntPtr.Zero)
				{
					rowIndicesValueExpr = new ExpressionValue(rowIndices);
				}
				ExpressionValue otUnion = null;
				if (overwriteOptionsPtr != IntPtr.Zero)
				{
					otUnion = new ExpressionValue(overwriteOptionsPtr);
				}

				// When either template pointer is present, the template branch runs and the
				// values, groups and scalar paths are skipped entirely.
				bool isTemplatePrintItemsRead = templatePrintArray != IntPtr.Zero || templateCellsArray != IntPtr.Zero;
				bool isOverwrite = false;
				bool appendDown = false;
				bool appendRight = false;
				bool exportValues = false;
				bool exportFormulas = false;
				bool skipBlanks = false;
                    bool exportNumberFormats = false;
                    bool exportContentFormats = false;
				bool applyBorders = false;
                    bool skipNAs = false;
				bool naIsBlank = false;
                    // Options table layout: rows 0..headerRows-1 hold header values, row
                    // headerRows holds per-column N/A flags, row headerRows+1 holds number format
                    // strings, row headerRows+2 holds include flags, and footer values follow.
                    // With headerRows 1 and footerRows 1 the thresholds are 3, 4 and 5 rows.
                    bool hasHeaderOptions = opts != null && opts.Rows >= (headerRows + footerRows + 1);
                    bool hasFooterHeaderOptions = opts != null && opts.Rows >= (headerRows + footerRows + 2);
                    bool hasFooterFooterOptions = opts != null && opts.Rows >= (headerRows + footerRows + 3);
				bool hasHeaderRows = hasHeader == (int)Sk2BoolValues.True;
				
				// naToBlankCols holds the N/A-to-blank flag per column, and includedCols holds
				// whether each column is written at all.
				bool[] naToBlankCols = Enumerable.Repeat(true, values.Cols).ToArray();
				bool[] includedCols = Enumerable.Repeat(true, values.Cols).ToArray();
				// Created only in overwrite mode, where it marks which output cells were actually
				// written so format copying can be limited to them; it is disposed in the inner
				// finally.
				ExpressionValue writtenCells = null;
				
				// The gaps are parsed only in append mode; transPreGap is swapped with preGap when
				// appending to the right.
				int preGap = 0;
				int postGap = 0;
				int transPreGap = 0;
				if (otUnion != null)
				{
					// The first cell decides the mode: "overwrite", matched case-insensitively,
					// selects overwrite; any other text selects append-down, with gap numbers in
					// columns 1 to 3.
					string[,] ou = otUnion.GetStringArray();
					if (string.Equals(ou[0, 0], "overwrite", StringComparison.InvariantCultureIgnoreCase))
                    {
						isOverwrite = true;
						// A lone "overwrite" cell turns on values, borders, N/A-as-blank and both
						// format kinds. With more cells, every cell is matched case-sensitively
						// against the keywords and unknown text is ignored. For example,
						// {"overwrite","Values","SkipBlanks"} writes values only, keeps existing
						// blanks untouched and copies no formats or borders.
						if (ou.Length == 1)
							exportValues = applyBorders = naIsBlank = exportContentFormats = exportNumberFormats = true;
						else {
							int firstRow = ou.GetLowerBound(0);
							int lastRow = ou.GetUpperBound(0);
							int firstCol = ou.GetLowerBound(1);
							int lastCol = ou.GetUpperBound(1);
							for (int x = firstRow; x <= lastRow; ++x)
								for (int y = firstCol; y <= lastCol; ++y)
						      		switch (ou[x, y])
						      		{
									case "Values": exportValues = true;
										break;
									case "Formulas": exportFormulas = true;
										break;
									case "Formats": exportContentFormats = exportNumberFormats = applyBorders = true;
										break;
									case "SkipBlanks": skipBlanks = true;
										break;
									case "NumberFormats": exportNumberFormats = true;
										break;
									case "ContentFormats": exportContentFormats = true;
										break;
									case "Borders": applyBorders = true;
										break;
									// SkipNAs also turns on skipBlanks and exportValues, so
									// choosing it alone still writes values.
									case "SkipNAs": skipBlanks = exportValues = skipNAs = true;
										break;
									case "NAsToBlanks": exportValues = naIsBlank = true;
										break;
									default: 
										break;
						      		}
						}
					}
					else {
						// Double.Parse follows the current culture and throws on non-numeric text.
						// The cast truncates, so "2.9" gives a gap of 2. Column 1 feeds preGap,
						// column 3 postGap and column 2 transPreGap.
						appendDown = true;
						preGap = (int)(Double.Parse(ou[0, 1]));
						postGap = (int)(Double.Parse(ou[0, 3]));
						transPreGap = (int)(Double.Parse(ou[0, 2]));
						applyBorders = exportContentFormats = exportNumberFormats =	exportValues	   = true;
					}
				} else { 
					// Without overwrite options this is a plain write: values plus every kind of
					// formatting, neither overwrite nor append.
					applyBorders = exportContentFormats = exportNumberFormats = exportValues = true; 
				}
				
				// A column keeps N/A-to-blank unless its flag cell is exactly boolean false; a
				// missing or non-boolean cell counts as true. For example, true, "x", false gives
				// true, true, false.
				if (hasHeaderOptions)
				{
					for (int i = 0; i < naToBlankCols.Length; ++i )
						naToBlankCols[i] = !((opts.GetArrayCellValue(headerRows, i) as bool?) == false);
				}
				else if (!naIsBlank)
				{
					for (int i = 0; i < naToBlankCols.Length; ++i)
						naToBlankCols[i] = false;
				}
				
				// Each include flag is unboxed with a cast, so every cell in that options row must
				// hold a boolean. The loop bound equals values.Cols.
				if (hasFooterFooterOptions)
				{
					for (int i = 0; i < naToBlankCols.Length; ++i ){
						includedCols[i] = (bool)opts.GetArrayCellValue(headerRows+2, i);
					}
				}

				// Declared outside the try so the catch can tell a failure to create the package
				// from later failures.
				ExcelPackage excelPkg = null;
				try {
					ExcelWorksheet outSheet = null;
					ExcelAddress appendReferenceAddress = null;
					int startRow = 0, startCol = 0;
					// Existing cells are cleared only when no append reference is given and no
					// grouping is requested.
					bool clearExisting = false;
					// Makes room for a block of rows by cols cells at the start position, moving it past the leading gaps.
					void WriteToOut(int rows, int cols, ref int transGap)
					{
						// The ref transGap goes into the gaps value that InsertSpace receives by
						// ref. The moved insertion position is copied back into the captured
						// startRow and startCol, so every later write uses the shifted origin.
						var gaps = new OutputGaps { preGap = preGap, postGap = postGap, transPreGap = transGap };
						var insertion = new OutputInsertion { appendRight = appendRight, outSheet = outSheet, startRow = startRow, startCol = startCol };
						insertion.InsertSpace(rows, cols, ref gaps);
						startRow = insertion.startRow;
						startCol = insertion.startCol;
					}
					
		    			// The destination package is opened on fi, together with a temporary data
		    			// path from the native side.
		    			excelPkg = new ExcelPackage(fi, PrilaNexNative._getTempDataPath());
					// packagePtr is a GCHandle to the in-memory source package holding the source,
					// options, template and format sheets; the handle is only read here, never
					// freed.
					GCHandle outHandle = GCHandle.FromIntPtr (packagePtr);
					ExcelPackage outPackage = (ExcelPackage)outHandle.Target;
					// An empty name becomes "Sheet1", and names are cut to Excel's 31-character
					// sheet name limit: a 40-character name keeps its first 31 characters.
					string outSheetName = string.IsNullOrEmpty(destinationSheetName) ? "Sheet1" : (destinationSheetName.Length > 31 ? destinationSheetName.Remove(31) : destinationSheetName);
					
					if (!string.IsNullOrEmpty(appendReference))
					{
						appendReferenceAddress = new ExcelAddress(appendReference);
						// A reference touching the last Excel row (1048576) leaves no room below,
						// and one touching the last column (16384) leaves none to the right, so
						// appendRight is derived from appendDown in those cases.
						if (appendReferenceAddress.End.Row >= 1048576)
							appendRight = appendDown;
						else if (appendReferenceAddress.End.Column >= 16384)
							appendRight = !appendDown;
						else if (isOverwrite)
						{
							// In overwrite mode the block starts at the reference's top-left cell:
							// "C5:D8" gives startRow 4 and startCol 2.
							startRow = appendReferenceAddress.Start.Row - 1;
							startCol = appendReferenceAddress.Start.Column - 1;
						}
						// Appending starts from the reference's last row (or last column when
						// appending right): "A1:C10" gives startRow 9, and WriteToOut later moves
						// past the gaps. Appending right swaps the two leading gaps so the column
						// gap is applied first.
						if (appendDown)
						{
							if (appendRight)
							{
								startCol = appendReferenceAddress.End.Column - 1;
								int tempPreGap = preGap;
								preGap = transPreGap;
								transPreGap = tempPreGap;
							}
							else startRow = appendReferenceAddress.End.Row - 1;
						}
					} else if (hasGroups == (int)Sk2BoolValues.False) clearExisting = true;
					
					// The first sheet whose name matches through EqualsI is reused, and all its
					// cells are wiped when clearExisting is set.
					foreach (ExcelWorksheet tmpSheet in excelPkg.Workbook.Worksheets)
					{
						if (tmpSheet.Name.EqualsI(outSheetName))
						{
							if (clearExisting) tmpSheet.Cells.Clear();
							outSheet = tmpSheet;
							break;
						}
					}
					if (outSheet == null)
						outSheet = excelPkg.Workbook.Worksheets.Add(outSheetName);
					else if (!clearExisting && !isOverwrite && !appendDown && hasGroups == (int)Sk2BoolValues.False)
					{
		    				if (appendRight)
		    				{
			    				var lc = outSheet.Cells.LastOrDefault(cell => cell != null && cell.Value != null);
			    				startCol = (lc == null ? 0 : lc.Start.Column) + gap;
			    				startRow = appendReferenceAddress.Start.Row - 1;
		    				}
		    				else
		    				{
			    				var lr = outSheet.Cells.LastOrDefault(cell => cell != null && cell.Value != null);
			    				startRow = (lr == null ? 0 : lr.Start.Row) + gap;
			    				startCol = appendReferenceAddress.Start.Column - 1;
		    				}
					}
					
					if (isTemplatePrintItemsRead)
					{
						// Keyed by 1-based output row or column, these collect heights and widths
						// from all template cells and are applied once after every template cell
						// is written.
						Dictionary<int, RowMetaData> templateRowsHeights = new Dictionary<int, RowMetaData>();
						Dictionary<int, OneDDimension> templateColsWidths = new Dictionary<int, OneDDimension>();
						if (templatePrintArray != IntPtr.Zero)
						{
							// The last print element's area reserves space and shifts the origin;
							// the elements are then styled in reverse order.
							TemplatePrintArray templatePrintArrayPtr = new TemplatePrintArray(templatePrintArray).Load();
							int templatePrintArrayCount = templatePrintArrayPtr.count;
							TemplatePrint templatePrintPtrToRemove = templatePrintArrayPtr.getTemplatePrintElement(templatePrintArrayCount - 1);
							if (appendDown){
	    							WriteToOut(templatePrintPtrToRemove.printArea.Rows, templatePrintPtrToRemove.printArea.Cols, ref transPreGap);
							}
							// Subtracting the print area start makes later offsets relative to it.
							// Start row 10 with a last print area starting at row 3 gives startRow
							// 7, and an element starting at row 3 lands on 1-based row 7+3+1 = 11.
							startRow = startRow - templatePrintPtrToRemove.printArea.StartRow;
							startCol = startCol - templatePrintPtrToRemove.printArea.StartCol;
							for (int i = templatePrintArrayCount - 1; i >= 0; --i)
							{
								TemplatePrint templatePrint = templatePrintArrayPtr.getTemplatePrintElement(i);
								ExcelWorksheet templateSheetPtr = outPackage.Workbook.Worksheets[templatePrint.templateSheetName];
								ExcelWorksheet formatSheetPtr = outPackage.Workbook.Worksheets[templatePrint.formatAreaSheetName];
								ExcelRange templateCellPtrs = templateSheetPtr.Cells[templatePrint.templateArea.StartRow + 1, templatePrint.templateArea.StartCol + 1, templatePrint.templateArea.EndRow + 1, templatePrint.templateArea.EndCol + 1];
								ExcelRange formatCellPtrs = formatSheetPtr.Cells[templatePrint.formatArea.StartRow + 1, templatePrint.formatArea.StartCol + 1, templatePrint.formatArea.EndRow + 1, templatePrint.formatArea.EndCol + 1];
								ExcelRange outCellPtrs = outSheet.Cells[startRow+templatePrint.printArea.StartRow + 1, startCol+templatePrint.printArea.StartCol + 1, startRow+templatePrint.printArea.EndRow + 1, startCol+templatePrint.printArea.EndCol + 1];

								// Styles are copied from the format area under the print
								// conditions, and borders under the template conditions.
								CellsFormatPattern templateCellsFormatPattern = new CellsFormatPattern(null, formatCellPtrs, templatePrint.printConditions);
								templateCellsFormatPattern.SetStyle(outCellPtrs, false, false);
								BordersFormatPattern templateBordersFormatPattern = new BordersFormatPattern(null, formatCellPtrs, templatePrint.templateConditions);
								templateBordersFormatPattern.SetStyle(outCellPtrs);
							}
						}
					
						// Handle the templateCellsArray
						if (templateCellsArray != IntPtr.Zero)
						{
							// Each template cell block gets styles and borders without conditions,
							// an optional merge, row and column sizes taken from the template
							// sheet, and finally its values.
							TemplateCellsArray templateCellPtr = new TemplateCellsArray(templateCellsArray).Load();
							int templatePrintArrayCount = templateCellPtr.count;
							for (int i = 0; i < templatePrintArrayCount; i++)
							{
								TemplateCells templateCell = templateCellPtr.getTemplateCellsElement(i);
								ExcelWorksheet templateSheetPtr = outPackage.Workbook.Worksheets[templateCell.templateCellsSheetName];
								ExcelRange templateCellPtrs = templateSheetPtr.Cells[templateCell.templateCells.StartRow + 1, templateCell.templateCells.StartCol + 1, templateCell.templateCells.EndRow + 1, templateCell.templateCells.EndCol + 1];
								ExcelRange outCellPtrs = outSheet.Cells[startRow + templateCell.printCells.StartRow + 1, startCol + templateCell.printCells.StartCol + 1, startRow + templateCell.printCells.EndRow + 1, startCol + templateCell.printCells.EndCol + 1];
								
								if (templateCell.isMerged) outCellPtrs.Merge = true;
								CellsFormatPattern templateCellsFormatPattern = new CellsFormatPattern(null, templateCellPtrs, null);
								templateCellsFormatPattern.SetStyle(outCellPtrs, false, false);
								BordersFormatPattern templateBordersFormatPattern = new BordersFormatPattern(null, templateCellPtrs, null);
								templateBordersFormatPattern.SetStyle(outCellPtrs);
								
								//Ensure it never fails when the ranges are bigger than the table
								int templateCol = templateCellPtrs.Start.Column;
								int templateEndCol = templateCellPtrs.End.Column;
								int templateRow = templateCellPtrs.Start.Row;
								int templateEndRow = templateCellPtrs.End.Row;

								//Set the row and column dimension data
								for (int i1 = 0; i1 < outCellPtrs.Rows; i1++)
								{
									// When the output range is taller than the template, the
									// template row wraps to its start: a 2-row template over 5
									// output rows reads rows r, r+1, r, r+1, r.
									int outRowIndex = outCellPtrs.Start.Row + i1;
									if (templateRow > templateEndRow)
									{
										templateRow = templateCellPtrs.Start.Row;
									}
									ExcelRow excelRow = templateSheetPtr.Row(templateRow);
										
									// A row already recorded by an earlier template cell is
									// combined through ChecknSetVal; the first template cell to
									// reach a row creates its entry.
									if (templateRowsHeights.ContainsKey(outRowIndex))
										templateRowsHeights[outRowIndex].ChecknSetVal(excelRow.CustomHeight, templateCell.isMerged, excelRow.Height);
									else
										templateRowsHeights[outRowIndex] = new RowMetaData(excelRow.CustomHeight, templateCell.isMerged, excelRow.Height);
									
									templateRow++;
								}
								for (int i1 = 0; i1 < outCellPtrs.Columns; i1++)
								{
									int outColIndex = outCellPtrs.Start.Column + i1;
									if (templateCol > templateEndCol)
									{
										templateCol = templateCellPtrs.Start.Column;
									}
									ExcelColumn excelColumn = templateSheetPtr.Column(templateCol);
										
									if (templateColsWidths.ContainsKey(outColIndex))
										templateColsWidths[outColIndex].ChecknSetVal(templateCell.isMerged, excelColumn.Width);
									else
										templateColsWidths[outColIndex] = new OneDDimension(templateCell.isMerged, excelColumn.Width);
									
									templateCol++;
								}

								// Unmerged ranges receive a full 2D array in one assignment, each
								// value converted by EPPlusValue; merged ranges receive only the
								// top-left source value.
								if (!templateCell.isMerged)
								{
									object[,] dataArray = new object[outCellPtrs.Rows, outCellPtrs.Columns];
									for (int j = 0; j < outCellPtrs.Columns; ++j)
									{
										for (int k = 0; k < outCellPtrs.Rows; ++k)
										{
											object cellValue = templateCell.dataArray.GetArrayCellValue(k, j);
											object value = ExportSheetsImpl.EPPlusValue(argsPtr, cellValue, 27005, false, false);
											dataArray[k, j] = value;
										}
									}
									outCellPtrs.Value = dataArray;
								}
								else
								{
									object cellValue = templateCell.dataArray.GetArrayCellValue(0, 0);
									object value = ExportSheetsImpl.EPPlusValue(argsPtr, cellValue, 27005, false, false);
									outCellPtrs.Value = value;
								}
							}
						}
						//set rows heights and columns widths
						foreach (KeyValuePair<int, RowMetaData> rowH in templateRowsHeights)
						{
							// Rows without a custom template height get CustomHeight cleared
							// rather than a copied height.
							if (rowH.Value.CustomHeight)
							{
								outSheet.Row(rowH.Key).Height = rowH.Value.GetFinalVal();
							}
							else
							{
								outSheet.Row(rowH.Key).CustomHeight = false;
							}
						}
						foreach (KeyValuePair<int, OneDDimension> colW in templateColsWidths)
						{
							// Column widths are always applied, with no custom-width check.
							outSheet.Column(colW.Key).Width = colW.Value.GetFinalVal();
						}

						
					}
					else
					{
						// srcSheet supplies format-area styles, row heights, column widths and
						// merges for the non-template paths.
						ExcelWorksheet srcSheet = outPackage.Workbook.Worksheets[srcSheetName];
						// Group mode treats values as rows of [type, start, size, level] and sets
						// outline levels without writing any cell values.
						if (values.IsArray && hasGroups == (int)Sk2BoolValues.True)
						{
							object[,] arrayValue = values.GetArray();
							int minRow = Int32.MaxValue;
							int maxRow = 0;
							int minCol = Int32.MaxValue;
							int maxCol = 0;
							List<int[]> groupsList = new List<int[]>();
							List<int[]> groupsListCols = new List<int[]>();

							for (int reference = 0; reference < values.Rows; reference++)
							{
								string type = arrayValue[reference, 0].ToString();
								int start = 0;
								// TryParse leaves 0 when a cell is not an integer.
								int.TryParse(arrayValue[reference, 1].ToString(), out start);
								int size = 0;
								int.TryParse(arrayValue[reference, 2].ToString(), out size);
								int groupLevel = 0;
								int.TryParse(arrayValue[reference, 3].ToString(), out groupLevel);

								if (type == "Row")
								{
									groupsList.Add(new int[] { start, size, groupLevel });
									// The min and max track the span covered by all row groups:
									// start 5 with size 3 covers rows 5 to 7.
									if (start < minRow) minRow = start; if (start + size - 1 > maxRow) maxRow = start + size - 1;
								}
								else if (type == "Column")
								{
									groupsListCols.Add(new int[] { start, size, groupLevel });
									if (start < minCol) minCol = start; if (start + size - 1 > maxCol) maxCol = start + size - 1;
								}
							}
							// The span is non-empty only if at least one Row spec was seen, since
							// minRow otherwise stays at Int32.MaxValue. Later specs overwrite
							// earlier ones, and the outline level is the spec level minus one. For
							// example, (5,3,2) then (6,1,3) gives levels 1, 2, 1 on rows 5 to 7.
							if (minRow <= maxRow)
							{
								int[] rgArr = new int[maxRow - minRow + 1];
								foreach (int[] gSpec in groupsList)
								{
									for (int i = gSpec[0] - minRow; i < gSpec[0] + gSpec[1] - minRow; ++i)
									{
										rgArr[i] = gSpec[2];
									}
								}
								for (int j = 0; j < rgArr.Length; ++j)
								{
									outSheet.Row(minRow + j).OutlineLevel = rgArr[j] - 1;
								}
							}
							// Columns follow the same scheme as rows, with start used directly as
							// the EPPlus column number.
							if (minCol <= maxCol)
							{
								int[] jgArr = new int[maxCol - minCol + 1];
								foreach (int[] gSpec in groupsListCols)
								{
									for (int j = gSpec[0] - minCol; j < gSpec[0] + gSpec[1] - minCol; ++j)
									{
										jgArr[j] = gSpec[2];
									}
								}
								for (int k = 0; k < jgArr.Length; ++k)
								{
									outSheet.Column(minCol + k).OutlineLevel = jgArr[k] - 1;
								}
							}
							
						}
						else
						{
						if (values.IsArray)
						{
							// The presence of an options sheet switches formatting from one
							// whole-area copy to per-column copies with header and footer formats.
							bool hasOptions = !string.IsNullOrEmpty(optionsSheetName);
							ExcelWorksheet optionsSheetPtr = null;
							if (hasOptions) optionsSheetPtr = outPackage.Workbook.Worksheets[optionsSheetName];
							// Footer rows are always counted, header rows only when hasHeader is
							// set: 10 data rows, 2 header rows and 1 footer row give 13.
							int valuesRows = (hasHeaderRows)
							                          ? values.Rows + headerRows + footerRows
							                          : values.Rows + footerRows;
							if (appendDown)
							{
	    							WriteToOut(valuesRows, values.Cols, ref transPreGap);
							}
							// Only CellsFormat operations aimed at the source sheet and
							// intersecting formatArea are kept for the per-cell pass further down.
							ExportFormats formatOpsValue = new ExportFormats(formatOpsPtr).Load();
							List<ExportFormat>[] matchingFormatOptions = new List<ExportFormat>[] { new List<ExportFormat>(), new List<ExportFormat>() };
							foreach (ExportFormat curFormatOp in formatOpsValue.Value)
							{
								if (curFormatOp.TargetSheetName.EqualsI(srcSheetName) && curFormatOp.TargetArea.Intersects(formatArea)) 
								{
									if (curFormatOp is CellsFormat) matchingFormatOptions[0].Add(curFormatOp);
								}
							}

		    					// Values are skipped only in overwrite mode when neither values
		    					// nor formulas were requested.
		    					if (!isOverwrite || exportValues || exportFormulas)
		    					{

								for (int i = 0; i < valuesRows; ++i)
								{
									// Every 1000 rows, starting with row 0, the native side checks
									// for cancellation and reports progress.
									if (i%1000==0) PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
							
									int originalRowInd = -1, srcRowInd = -1;
									ExcelRow srcRow, outRow; 
									// Header rows come from the top of the options area. Data rows
									// take their height from the source row chosen through
									// rowIndices, clamped to the last Excel row.
									if ((hasHeaderRows && i < headerRows))
									{
										srcRow = optionsSheetPtr.Row(optionsArea.StartRow + i + 1);
										outRow = outSheet.Row(i + startRow + 1);
									}
									else if ((valuesRows - i) <= footerRows)
									{
										// Footer rows map into the options table after the three
										// flag rows. With headerRows 1, footerRows 2 and
										// valuesRows 13, i=11 maps to row 4 and i=12 to row 5.
										int curOrigRowInd1 = headerRows + 3 + footerRows + (i - valuesRows);
										srcRow = optionsSheetPtr.Row(optionsArea.StartRow + curOrigRowInd1 + 1);
										outRow = outSheet.Row(i + startRow + 1);
									}
									else
									{
										originalRowInd = hasHeaderRows ? (i - headerRows) : i;
										srcRowInd = (rowIndicesValueExpr == null || originalRowInd < 0) ? originalRowInd : Convert.ToInt32(rowIndicesValueExpr.GetArrayCellValue(originalRowInd, 0));
										srcRow = srcSheet.Row(Math.Min(formatArea.StartRow + srcRowInd + 1, 1048576));
										outRow = outSheet.Row(i + startRow + 1);
									}
									int tempi = 0;
									// tempi counts only included columns, so excluded columns are
									// left out and the output columns stay contiguous.
									for (int j = 0; j < values.Cols; ++j)
									{
										if (includedCols[j])
										{
											ExcelRange outCell = outSheet.Cells[i + startRow + 1, tempi + startCol + 1];
											object value;
											if ((hasHeaderRows) && (i < headerRows))
											{
												value =  opts.GetArrayCellValue(i, j);
											}
											else if ((valuesRows - i) <= footerRows)
											{
												int curOrigRowInd1 = headerRows + 3+ footerRows + (i - valuesRows);
												value = opts.GetArrayCellValue(curOrigRowInd1, j);
											}
											else
											{
												int originalColInd = (colIndicesValueExpr == null) ? j : Convert.ToInt32(colIndicesValueExpr.GetArrayCellValue(j, 0));
												value = values.GetArrayCellValue(originalRowInd, j);	
											}
											// An N/A result becomes null when its column's flag is
											// set, before the skip checks below run.
											object epp = ExportSheetsImpl.EPPlusValue(argsPtr, value, 27005, false, false);
											if (epp == ExcelErrorValue.NA && naToBlankCols[j]) epp = null;
											string eppStr = epp as string;
											// A string starting with "=" becomes a formula only
											// when formulas are exported. Otherwise, a skipped
											// blank or N/A leaves the existing output cell
											// untouched unless naIsBlank is set.
											if (eppStr != null && eppStr.StartsWith("=") && exportFormulas) outCell.Formula = eppStr;
											else if (exportValues && (naIsBlank || (!(epp == ExcelErrorValue.NA && skipNAs) && !(epp == null && skipBlanks)))) outCell.Value = epp;
											++tempi;
										}
									}
									// Every output row copies the height of its header, footer or
									// source row.
									outRow.Height = srcRow.Height;
								}
		    					}
							if (values.Rows > 0)
							{
								try {
							    		// With an options sheet, the single column is refilled for
							    		// each output column before use; without one it covers the
							    		// whole block.
							    		if (isOverwrite) writtenCells = new ExpressionValue(values.Rows, hasOptions ? 1 : values.Cols, false, false);
									int output_col_n = 0;
									for (int j = 0; j < values.Cols; ++j)
									{
										if (includedCols[j])
										{
											int srcColInd = (colIndicesValueExpr == null) ? j : Convert.ToInt32(colIndicesValueExpr.GetArrayCellValue(j, 0));
											ExcelColumn srcColumn = null;
											// The per-column format source is the first row of
											// formatArea in the mapped source column. It is
											// applied to the data rows below any header rows, and
											// a negative mapped column gets no format.
											if (hasOptions && srcColInd >= 0)
											{
												ExcelRange fromFmtCellPtrs = srcSheet.Cells[formatArea.StartRow + 1, formatArea.StartCol + srcColInd + 1];
												ExcelRange outCellPtrs = outSheet.Cells[(hasHeaderRows ? headerRows : 0) + startRow + 1, output_col_n + startCol + 1, (hasHeaderRows ? headerRows : 0) + startRow + values.Rows, output_col_n + startCol + 1];
												if (isOverwrite)
												{
													for (int i = 0; i < values.Rows; ++i)
													{
														object cellValue = values.GetArrayCellValue(i, j);
														object value = ExportSheetsImpl.EPPlusValue(argsPtr, cellValue, 27005, false, false);
														object exported = (naToBlankCols[j] && value == ExcelErrorValue.NA) ? null : value;
														// A row counts as written unless it is a skipped
														// blank or N/A, and the pattern then styles only
														// written cells.
														writtenCells.SetArrayCellValue(i, 0, ((!skipBlanks || exported != null) && (!skipNAs || exported != ExcelErrorValue.NA)));
													}
												}
												CellsFormatPattern templateCellsFormatPattern = new CellsFormatPattern(null, fromFmtCellPtrs, writtenCells);
												// The two export flags are passed negated, so a
												// format kind that was not requested is left out of
												// the copy.
												templateCellsFormatPattern.SetStyle(outCellPtrs, !exportNumberFormats, !exportContentFormats);
												if (applyBorders)
												{
													ExcelRange borderSrcCells = fromFmtCellPtrs;
													// When the format area has more than one row,
													// borders come from its first two rows in that
													// column; otherwise they come from the single cell.
													if (formatArea.EndRow > formatArea.StartRow) borderSrcCells = srcSheet.Cells[formatArea.StartRow + 1, formatArea.StartCol + srcColInd + 1, formatArea.StartRow + 2, formatArea.StartCol + srcColInd + 1];

													BordersFormatPattern templateBordersFormatPattern = new BordersFormatPattern(null, borderSrcCells, null);
													templateBordersFormatPattern.SetStyle(outCellPtrs);
												}
												
												if (hasHeaderRows && (headerRows > 0))
												{
													// Header formats come from the first headerRows rows
													// of options column j, where j is the position in
													// values, not the mapped source column.
													ExcelRange headerOptsFmtSrcRangePtr = optionsSheetPtr.Cells[optionsArea.StartRow + 1, optionsArea.StartCol + j + 1, optionsArea.StartRow + headerRows, optionsArea.StartCol + j + 1];
													CellsFormatPattern checkHeaderGroupSourceFormatPattern = new CellsFormatPattern(null, headerOptsFmtSrcRangePtr, null);
													ExcelRange headerOptsFmtTargetRangePtr = outSheet.Cells[startRow + 1, output_col_n + startCol + 1, startRow + headerRows, output_col_n + startCol + 1];
													checkHeaderGroupSourceFormatPattern.SetStyle(headerOptsFmtTargetRangePtr, !exportNumberFormats, !exportContentFormats);
													if (applyBorders)
													{
														BordersFormatPattern checkHeaderGroupSourceBorderPattern = new BordersFormatPattern(null, headerOptsFmtSrcRangePtr, null);
														checkHeaderGroupSourceBorderPattern.SetStyle(headerOptsFmtTargetRangePtr);
													}
												}
												if (footerRows > 0){

													// Footer formats come from the last footerRows rows
													// of the options area: EndRow 9 with 2 footer rows
													// gives 1-based rows 9 to 10.
													ExcelRange footerOptsFmtSrcRangePtr = optionsSheetPtr.Cells[optionsArea.EndRow + 1 - footerRows + 1, optionsArea.StartCol + j + 1, optionsArea.EndRow + 1, optionsArea.StartCol + j + 1];
													CellsFormatPattern checkFooterGroupSourceFormatPattern = new CellsFormatPattern(null, footerOptsFmtSrcRangePtr, null);
													ExcelRange footerOptsFmtTargetRangePtr = outSheet.Cells[startRow + 1 + valuesRows - footerRows, output_col_n + startCol + 1, startRow + valuesRows, output_col_n + startCol + 1];
													checkFooterGroupSourceFormatPattern.SetStyle(footerOptsFmtTargetRangePtr, !exportNumberFormats, !exportContentFormats);
													if (applyBorders)
													{
														BordersFormatPattern checkFooterGroupSourceBorderPattern = new BordersFormatPattern(null, footerOptsFmtSrcRangePtr, null);
														checkFooterGroupSourceBorderPattern.SetStyle(footerOptsFmtTargetRangePtr);
													}
												}
												if (hasFooterHeaderOptions){
													// A non-empty format string in the options row
													// headerRows+1 overrides the number format of every
													// data cell in that column.
													string tcf = opts.GetArrayCellValue(headerRows + 1, j) as string;
													if (tcf != null && tcf.Length > 0) {
														foreach (ExcelRangeBase rng in outCellPtrs)
														{
															rng.Style.Numberformat.Format = tcf;
														}
													}
												}
											}
											// The width comes from the options column when options
											// exist, otherwise from the mapped source column; a
											// negative mapping keeps the current width.
											srcColumn = null;
											if (hasOptions)
											{
												srcColumn = optionsSheetPtr.Column(optionsArea.StartCol + j + 1);
											}
											else if (srcColInd >= 0)
											{
												srcColumn = srcSheet.Column(formatArea.StartCol + srcColInd + 1);
											}
											if (srcColumn != null)
												outSheet.Column(output_col_n + startCol + 1).Width = srcColumn.Width;
											++output_col_n;
										}
									}
							
									// Without options, the whole format area is copied onto the
									// block in one call, with no header offset. writtenCells stays
									// null outside overwrite mode, so every cell gets styled.
									if (!hasOptions)
									{
										if (isOverwrite)
										{
											for (int j = 0; j < values.Cols; ++j)
											{
												for (int i = 0; i < values.Rows; ++i)
												{
													object cellValue = values.GetArrayCellValue(i, j);
													object value = ExportSheetsImpl.EPPlusValue(argsPtr, cellValue, 27005, false, false);
													writtenCells.SetArrayCellValue(i, j, ((!skipBlanks || value != null) && (!skipNAs || value != ExcelErrorValue.NA)));
												}
											}
										}
										ExcelRange fromFmtCellPtrs1 = srcSheet.Cells[formatArea.StartRow + 1, formatArea.StartCol + 1, formatArea.EndRow + 1, formatArea.EndCol + 1];
										ExcelRange outCellPtrs1 = outSheet.Cells[startRow + 1, startCol + 1, startRow + values.Rows, startCol + values.Cols];
										CellsFormatPattern templateCellsFormatPattern = new CellsFormatPattern(null, fromFmtCellPtrs1, writtenCells);
										templateCellsFormatPattern.SetStyle(outCellPtrs1, !exportNumberFormats, !exportContentFormats);
										if (applyBorders)
										{
											BordersFormatPattern templateBordersFormatPattern = new BordersFormatPattern(null, fromFmtCellPtrs1, null);
											templateBordersFormatPattern.SetEqualAreaStyle(outCellPtrs1, writtenCells);
										}
									}
									// Cells not written are skipped. Each remaining cell is mapped
									// back to source coordinates and checked against every
									// matching CellsFormat target. The format source cell tiles by
									// modulo, so a 2-row source area maps rowIndex 3 to row 1.
									if ((exportNumberFormats || exportContentFormats) && matchingFormatOptions[0].Count > 0)
									{
										int j = 0, tfcc_j = -1;
										for (; j < values.Cols; ++j)
										{
											if (includedCols[j])
											{
												++tfcc_j;
												int srcColInd = (colIndicesValueExpr == null) ? j : Convert.ToInt32(colIndicesValueExpr.GetArrayCellValue(j, 0));
												if (srcColInd >= 0)
												{
													for (int i = 0; i < values.Rows; ++i)
													{
														if (hasOptions && isOverwrite)
														{
															object cellValue = values.GetArrayCellValue(i, j);
															object value = ExportSheetsImpl.EPPlusValue(argsPtr, cellValue, 27005, false, false);
															if ((skipBlanks && value == null) || (skipNAs && value == ExcelErrorValue.NA)) continue;
														}
														else if (!hasOptions && (writtenCells != null && !writtenCells.GetBool(i, j))) continue;
														int srcRowInd = (rowIndicesValueExpr == null) ? i : Convert.ToInt32(rowIndicesValueExpr.GetArrayCellValue(i, 0));
														foreach (ExportFormat curFormatOp in matchingFormatOptions[0])
														{
															CellsFormat curCF = curFormatOp as CellsFormat;
															if (curCF != null)
															{
																Area curCFArea = curCF.TargetArea;
																int rowIndex = formatArea.StartRow + srcRowInd - curCFArea.StartRow;
																int colIndex = formatArea.StartCol + srcColInd - curCFArea.StartCol;
																if (rowIndex >= 0 && colIndex >= 0 && rowIndex < curCFArea.Rows && colIndex < curCFArea.Cols)
																{
																	ExpressionValue curCond = curCF.ConditionValue;
																	if (!(curCond == null || curCond.IsError())) 
																		if (!curCond.GetBool((curCond.Rows == 1) ? 0 : rowIndex, (curCond.Cols == 1) ? 0 : colIndex)) continue;
																	rowIndex %= curCF.SourceArea.Rows;
																	colIndex %= curCF.SourceArea.Cols;
																	ExcelRange fmtSrcCell = outPackage.Workbook.Worksheets[curCF.SourceSheetName].Cells[curCF.SourceArea.StartRow + 1 + rowIndex, curCF.SourceArea.StartCol + 1 + colIndex];
																	// tfcc_j is the output position among included
																	// columns, offset below any header rows.
																	ExcelRange fmtTarCell = outSheet.Cells[(hasHeaderRows ? headerRows : 0) + startRow + 1 + i, startCol+ 1 + tfcc_j];
																	CellsFormatPattern.SetStyle(null, fmtSrcCell.Style, fmtTarCell.Style, !exportNumberFormats, !exportContentFormats);
																}
															}
														}
													}
												}
											}
										}
									}
								} finally
                                {
									// Disposal runs even if formatting throws; writtenCells is
									// null outside overwrite mode.
									writtenCells?.Dispose();
								}
							}
							// Source merges touching formatArea are shifted to the output and
							// clipped to it. With formatArea starting at zero-based (2,0) and
							// start 0,0, merge B3:B5 becomes B1:B3.
							if (!hasOptions)	// merging src sheet only when no OPTIONS is defined
							{
								foreach (string mergedCell in srcSheet.MergedCells)
								{
									ExcelAddress mergedExcelRange = new ExcelAddress(mergedCell);
									Area matArea = 	new Area(mergedExcelRange.Start.Row - 1, mergedExcelRange.End.Row - 1, mergedExcelRange.Start.Column - 1, mergedExcelRange.End.Column - 1);
									if (matArea.Intersects(formatArea))
									{
										outSheet.Cells[
											    Math.Max(1, mergedExcelRange.Start.Row - formatArea.StartRow) 
												+ startRow, 
											    Math.Max(1, mergedExcelRange.Start.Column - formatArea.StartCol) 
												+ startCol, 
											    Math.Min(formatArea.EndRow + 1, mergedExcelRange.End.Row) 
												- formatArea.StartRow
												+ startRow,
											    Math.Min(formatArea.EndCol + 1, mergedExcelRange.End.Column) 
												- formatArea.StartCol
												+ startCol
										].Merge = true; 
									}
								}
							}
							else 	// merging options sheet only when OPTIONS is defined (this option works only for header and footer part)
							{
								// Each options-sheet merge is passed to MergeHeaderOrFooter once
								// for the header rows and once for the footer rows, with the
								// output row where that part begins.
								foreach (string mergedCell in optionsSheetPtr.MergedCells)
								{
									ExcelAddress mergedExcelRange = new ExcelAddress(mergedCell);
									Area matArea = new Area(mergedExcelRange.Start.Row - 1, mergedExcelRange.End.Row - 1, mergedExcelRange.Start.Column - 1, mergedExcelRange.End.Column - 1);
									if (hasHeaderRows && (headerRows > 0))
									{
										Area headerOptsFmtSrcRange = new Area(optionsArea.StartRow, (optionsArea.StartRow + headerRows - 1), optionsArea.StartCol, optionsArea.EndCol);
										MergeHeaderOrFooter(includedCols, outSheet, startRow, startCol, matArea, headerOptsFmtSrcRange);
									}
									if (footerRows > 0)
									{
										Area footerOptsFmtSrcRange = new Area(optionsArea.EndRow - footerRows + 1, optionsArea.EndRow, optionsArea.StartCol, optionsArea.EndCol);
										MergeHeaderOrFooter(includedCols, outSheet, startRow + valuesRows - footerRows, startCol, matArea, footerOptsFmtSrcRange);
									}
								}
							}
						}
						else
						{
							// A scalar fills one cell at the start position; appending reserves a
							// 1×1 block first.
							if (appendDown)
							{
	    							WriteToOut(1, 1, ref transPreGap);
							}
							outSheet.Cells[startRow + 1, startCol+ 1].Value = ExportSheetsImpl.EPPlusValue(argsPtr, values.ScalarValue, 27005, false, false);
						}
						}
					}
					// Protection is applied only for a non-empty password and disallows editing
					// objects and scenarios.
					if (!string.IsNullOrEmpty(password) )
					{
						outSheet.Protection.IsProtected = true;
						outSheet.Protection.AllowEditObject = false;
						outSheet.Protection.AllowEditScenarios = false;
						outSheet.Protection.SetPassword(password);
					}
					// Saving writes the destination package back to fi.
					excelPkg.Save();
				}
				catch (Exception ex)
				{
                        // A failure before the package existed is reported as PackageCreateFailure
                        // with the file name. Any later exception is rethrown unchanged, and the
                        // finally disposes the package either way.
                        if (excelPkg == null) throw new FunctionStatusException(ErrorCode.PackageCreateFailure, "Could not create an Excel workbook at " + StructuredMessage.FilePath(fi.Name) + "\n" + ex.Message);
                        throw;
				}
				finally { excelPkg?.Dispose(); }
			});
		}
	}
}
