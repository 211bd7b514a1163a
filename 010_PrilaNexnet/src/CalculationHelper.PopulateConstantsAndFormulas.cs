/*
 * Records the layout of an Excel worksheet into a native calculation handler: rectangles of
 * non-blank cells and merge areas go through CalculationHandler._setConstantArea, and cell
 * formulas go through CalculationHandler._setCellFormula. CreateNonBlankRanges finds the worksheet
 * by name and passes the areas of its constant and formula cells. PopulateConstantsRecursive
 * splits a range into quadrants until each part has either no merged cells or only merged cells.
 * PopulateFormulas searches a range column by column for formulas and reads each hit in blocks of
 * up to 256 rows, with GetSingleCellFormula as the per-cell fallback. Every coordinate passed to
 * the handler is converted from Excel's 1-based rows and columns to 0-based.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

using Microsoft.Office.Interop.Excel;

using ExcelDna.Integration;

using PrilaNex.AppModel;

namespace PrilaNex.net
{
	internal static partial class CalculationHelper
	{
		#region Constants And Area Storage

        /// <summary>
        /// Recursion stops at single cells, so a 1x1 range with a mixed merge state passes nothing
        /// to the handler.
        /// </summary>
        private static void PopulateConstantsRecursive(IntPtr worksheetAddress, Range range)
        {
            // Excel gives true when all cells are merged, false when none are, and neither for a
            // mix, which drives the three branches below.
            object mergeCellsState = range.MergeCells;

            int rowCount = range.Rows.Count;
            int columnCount = range.Columns.Count;

            if (false.Equals(mergeCellsState))
            {
                // No merged cells, so the whole rectangle is passed as one area with flag 0.
                CalculationHandler._setConstantArea(worksheetAddress, range.Row - 1, range.Column - 1, rowCount, columnCount, 0);
            }
            else if (true.Equals(mergeCellsState))
            {
                // The loop counters are advanced inside the body to jump over the rest of each
                // merge area, so each area is handled once.
                for (int i = 0; i < rowCount; ++i)
                {
                    for (int j = 0; j < columnCount; ++j)
                    {
                        Range cell = range.Cells[i + 1, j + 1];
                        Range mergeArea = cell.MergeArea;

                        int row = mergeArea.Row;
                        int column = mergeArea.Column;
                        int mergeRowCount = mergeArea.Rows.Count;
                        int mergeColumnCount = mergeArea.Columns.Count;

                        int cellRow = cell.Row;
                        int cellColumn = cell.Column;

                        // Only the top-left cell of a merge area passes it on (flag 1), so an area
                        // reached again from a later cell is not added twice.
                        if (row == cellRow && column == cellColumn)
                        {
                            CalculationHandler._setConstantArea(worksheetAddress, row - 1, column - 1, mergeRowCount, mergeColumnCount, 1);
                        }

                        // On the first column, if the merge area reaches the right edge of the
                        // range, the whole row band is one area, so the rows it covers below this
                        // cell are skipped.
                        if (j == 0 && column + mergeColumnCount >= cellColumn + columnCount)
                        {
                            i += mergeRowCount + row - cellRow - 1;
                        }

                        // Jumps past the columns the merge area still covers; e.g. a cell in
                        // column 3 inside an area starting at column 2 with width 3 adds 1, so the
                        // next cell visited is column 5.
                        j += mergeColumnCount + column - cellColumn - 1;
                    }
                }
            }
            else
            {
                // A mixed state means the range is split and each part is checked again; e.g. a
                // 5x4 range becomes 2x2 at the top left, 3x2 below it, 2x2 to its right and 3x2 at
                // the bottom right.
                if (rowCount > 1)
                {
                    if (columnCount > 1)
                    {
                        PopulateConstantsRecursive(worksheetAddress, range.Resize[rowCount / 2, columnCount / 2]);
                        PopulateConstantsRecursive(worksheetAddress, (Range)range.Cells[rowCount / 2 + 1, 1].Resize[rowCount - (rowCount / 2), columnCount / 2]);
                        PopulateConstantsRecursive(worksheetAddress, (Range)range.Cells[1, columnCount / 2 + 1].Resize[rowCount / 2, columnCount - (columnCount / 2)]);
                        PopulateConstantsRecursive(worksheetAddress, (Range)range.Cells[rowCount / 2 + 1, columnCount / 2 + 1].Resize[rowCount - (rowCount / 2), columnCount - (columnCount / 2)]);
                    }
                    else
                    {
                        PopulateConstantsRecursive(worksheetAddress, range.Resize[rowCount / 2, 1]);
                        PopulateConstantsRecursive(worksheetAddress, (Range)range.Cells[rowCount / 2 + 1, 1].Resize[rowCount - (rowCount / 2), 1]);
                    }
                }
                else if (columnCount > 1)
                {
                    PopulateConstantsRecursive(worksheetAddress, range.Resize[1, columnCount / 2]);
                    PopulateConstantsRecursive(worksheetAddress, (Range)range.Cells[1, columnCount / 2 + 1].Resize[1, columnCount - (columnCount / 2)]);
                }
            }
        }

        /// <summary>
        /// Returns the formula text of a single cell; for a multi-cell range Formula is an array,
        /// so the cast gives null.
        /// </summary>
        public static string GetSingleCellFormula(Range cell)
        {
            try
            {
                return cell.Formula as string;
            }
            catch
            {
                // If reading Formula fails and the cell has no formula, null is returned; any
                // other case rethrows the original exception.
                if (false.Equals(Has_Formula(cell)))
                    return null;

                throw;
            }
        }

        /// <summary>
        /// Returns an ErrorCode instead of throwing, so callers must check for anything but
        /// Success.
        /// </summary>
        public static ErrorCode CreateNonBlankRanges(string sheetName, IntPtr worksheetAddress)
        {
            try
            {
		        Microsoft.Office.Interop.Excel.Workbook workbook = ((Application)ExcelDnaUtil.Application).ActiveWorkbook;

                sheetName = GetRawSheetName(sheetName);

                Worksheet worksheet = null;
                // Stops early with the lookup's error code if the sheet cannot be found.
                ErrorCode ec = GetWorksheet(workbook, sheetName, out worksheet);

                if (ec != ErrorCode.Success)
				    return ec;

                // The helper is disposed on leaving the block, even when SpecialCells or the
                // handler throws.
                using (SheetSelectionHelper focusHelper = new SheetSelectionHelper(worksheet))
			    {
                    Range range = worksheet.UsedRange;

			        // SpecialCells returns a possibly non-contiguous range, so each rectangle in
			        // Areas is passed on its own.
			        Range constantRange = SpecialCells(range, XlCellType.xlCellTypeConstants);

                    if (constantRange != null)
                        foreach (Range area in constantRange.Areas)
                        {
                            CalculationHandler._setConstantArea(worksheetAddress, area.Row - 1, area.Column - 1, area.Rows.Count, area.Columns.Count, 0);
                        }

			        // Formula cells are added with the same flag 0 as constants, so the handler
			        // sees both as non-blank areas.
			        constantRange = SpecialCells(range, XlCellType.xlCellTypeFormulas);

			        if (constantRange != null)
				        foreach (Range area in constantRange.Areas)
				        {
                            CalculationHandler._setConstantArea(worksheetAddress, area.Row - 1, area.Column - 1, area.Rows.Count, area.Columns.Count, 0);
                        }

			    }

		        return ErrorCode.Success;
            }
            catch (NativeException)
            {
                // Native exceptions map to their own code and are not logged; all others are
                // logged first.
                return ErrorCode.NativeException;
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
        }

        #region Populate Formuls

        /// <summary>
        /// Walks every cell with a formula in the range and passes it to the handler with its array
        /// or merge size.
        /// </summary>
        private static void PopulateFormulas(string sheetName, IntPtr handlerPtr, IntPtr worksheetAddress, Range range)
        {
            if (IsExcel2007(range))
            {
                PopulateFormulas2007(sheetName, handlerPtr, worksheetAddress, range);
                return;
            }

            // An empty range has nothing to search, so it returns before Find.
            double count = range.Application.WorksheetFunction.CountA(range);
            if (count == 0.0d)
                return;

            int firstRow = range.Row;
            int firstColumn = range.Column;
            int rowCount = range.Rows.Count;
            int columnCount = range.Columns.Count;

            object lastCell = range[rowCount, columnCount];

            // Starting after the last cell makes the search wrap to the first cell, and searching
            // by columns makes each hit the top of a run in one column.
            Range foundCell = range.Find(What: "=", After: lastCell, LookIn: XlFindLookIn.xlFormulas,
                                            LookAt: XlLookAt.xlPart, SearchOrder: XlSearchOrder.xlByColumns,
                                            SearchDirection: XlSearchDirection.xlNext, MatchCase: false, SearchFormat: false);

            if (foundCell == null)
                return;

            // The first hit's address is kept because FindNext cycles forever; the outer loop ends
            // once the search returns to it.
            string firstFoundAddress = foundCell.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1,
                                                            System.Type.Missing, System.Type.Missing];

            do
            {
                int startRow = foundCell.Row;
                int column = foundCell.Column;

                // Block height is the rows left down to the bottom of the range, capped at 256;
                // e.g. a range from row 1 with 1000 rows and a hit at row 10 reads 256 rows.
                Range largeFormulaArea = foundCell.Resize[Math.Min(firstRow + rowCount - startRow, 256), System.Type.Missing];

                bool hasArrayInArea = HasAnyArray(largeFormulaArea);

                // The slower per-cell checks are only needed when the block holds an array formula
                // or has any merged cells.
                Boolean checkCells = hasArrayInArea || !false.Equals(largeFormulaArea.MergeCells);

                string formula = null;

                object blockValues = largeFormulaArea.Value2;
                int row = startRow;

                int indexFrom = 1;
                int indexTo = 1;

                string valueText = blockValues as string;
                object[,] blockValueArray = blockValues as object[,];
                object[,] blockFormulas = null;

                // A one-cell block gives a scalar Value2, so indexFrom and indexTo stay 1 and the
                // inner loop runs once for that cell.
                if (blockValueArray == null)
                {
                    formula = GetSingleCellFormula(largeFormulaArea);
                }
                else
                {
                    // Excel arrays are 1-based and the inner loop increments before use, so
                    // starting at 0 visits rows 1 to the upper bound.
                    indexFrom = 0;
                    indexTo = blockValueArray.GetUpperBound(0);

                    try
                    {
                        // If the block formulas cannot be read in one call, each cell is read on
                        // its own below.
                        blockFormulas = largeFormulaArea.Formula as object[,];
                    }
                    catch { }
                }

                do
                {
                    if (blockValueArray != null)
                    {
                        ++indexFrom;
                        row = startRow + indexFrom - 1;

                        if (blockFormulas == null)
                            formula = (string)CalculationHelper.GetSingleCellFormula(largeFormulaArea.Cells[indexFrom, 1]);
                        else
                            formula = blockFormulas[indexFrom, 1] as string;

                        valueText = blockValueArray[indexFrom, 1] as string;
                    }

                    if (!string.IsNullOrEmpty(formula) && formula.StartsWith("="))
                    {
                        Range targetCell = null;
                        // A formula equal to the cell's value text may be plain text beginning
                        // with "=", so the cell is checked; continue goes on to the loop
                        // condition.
                        if (formula == valueText)
                        {
                            // The value equals the formula text: the cell may only hold text, so go on only if it really has a formula.
                            targetCell = largeFormulaArea[indexFrom, 1];
                            if (!Has_Formula(targetCell))
                                continue;
                        }
                        else if (checkCells)
                        {
                            targetCell = largeFormulaArea[indexFrom, 1];
                        }

                        if (checkCells)
                        {
                            // Rows and columns are passed 0-based and the handler is given the
                            // sheet name, not the worksheet pointer.
                            if (CalculationHandler._blockHasArray(sheetName, row - 1, row - 1, column - 1, column - 1) != 0)
                            {
                                // This cell is inside a table or multiple formula declaration
                                formula = targetCell.FormulaArray;

                                // If this is an array, build the array and fix the loop end. The formula may be a table call.
                                if (!string.IsNullOrEmpty(formula))
                                {
                                    Range arrayArea = targetCell.CurrentArray;

                                    // TABLE formulas are not passed on, and an array that starts
                                    // in an earlier column is skipped here, since it is handled
                                    // from that column.
                                    if (!formula.StartsWith("=TABLE(") && arrayArea.Column == column)
                                    {
                                        // Merged array cells are passed with flag 2, others with
                                        // flag 0, both with the full array size.
                                        if (targetCell.MergeCells)
                                            CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, row - 1, column - 1, arrayArea.Rows.Count, arrayArea.Columns.Count, formula, 2);
                                        else
                                            CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, row - 1, column - 1, arrayArea.Rows.Count, arrayArea.Columns.Count, formula, 0);
                                    }


                                    // Moves the index to the array's last row so the next pass
                                    // starts below it; e.g. startRow 10 and an array on rows 12 to
                                    // 14 give 5, row 14.
                                    indexFrom = arrayArea.Row + arrayArea.Rows.Count - startRow;
                                }
                            }
                            else
                            {
                                // No array only here anymore, but merge cells are possible.
                                if (targetCell.MergeCells)
                                {
                                    Range mergeArea = targetCell.MergeArea;
                                    // Only the top-left cell of a merge area passes the formula,
                                    // with the area's size and flag 1.
                                    if (mergeArea.Row == row && mergeArea.Column == column)
                                        CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, row - 1, column - 1, mergeArea.Rows.Count, mergeArea.Columns.Count, formula, 1);
                                }
                                else
                                {
                                    // A plain cell is passed with a size of 0 by 0.
                                    CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, row - 1, column - 1, 0, 0, formula, 0);
                                }
                            }
                        }
                        else
                        {
                            CalculationHandler._setCellFormula(handlerPtr, worksheetAddress, row - 1, column - 1, 0, 0, formula, 0);
                        }
                    }

                } while (indexFrom < indexTo);

                // The row last handled, which may lie past the block when an array was skipped.
                row = startRow + indexFrom - 1;

                // Clamped to the range's last row so the cell stays inside the range.
                largeFormulaArea = range[Math.Min(row - firstRow + 1, rowCount), column - firstColumn + 1];

                // Searching again after the last row handled skips the rest of the block, so no
                // cell is passed twice.
                foundCell = range.FindNext(largeFormulaArea);
            }
            while (foundCell.Address[System.Type.Missing, System.Type.Missing, XlReferenceStyle.xlA1,
                                System.Type.Missing, System.Type.Missing] != firstFoundAddress);
        }
		#endregion Populate Formuls

		#endregion Constants And Area Storage

	}
}
