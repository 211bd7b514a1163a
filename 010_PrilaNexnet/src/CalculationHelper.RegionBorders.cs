/*
 * Copies the border look of a source block of cells onto a target block, repeating the source
 * pattern as a tile across the target and cutting the last tile short where it overruns.
 * RegionBorders resolves both worksheets and gets a per-edge breakdown of the source borders from
 * AnalyseSourceBorders. It then calls OuterBordersHelper once for each outer edge (indices 0 to 3)
 * and InteriorBordersHelper for the two interior directions (4 and 5). A one-cell source takes a
 * shorter path that only paints the four outer edges. All three methods send each source cell and
 * target range to ModifyBorderPropertyHelper through GetNewFormatCondition, using the class-level
 * hasDisplayFormat and formulaCell state.
 */
using System;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Paints one outer edge of the target, chosen by index: 0 left column, 1 top row, 2 right
        /// column, 3 bottom row. borderList[index] holds 0-based offsets along that source edge,
        /// each marking the last cell of a run. Each run takes its border from the source cell at
        /// that offset. A single entry means the whole edge is copied from one cell. An empty list
        /// paints nothing, because every loop below runs over the list.
        /// </summary>
        public static void OuterBordersHelper(Worksheet worksheetSource, Worksheet worksheetTarget,
           System.Collections.Generic.List<System.Collections.Generic.List<int>> borderList, int startRowSource, int startColSource, int endRowSource, int endColSource, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, int index)
        {
            // All start and end arguments are 0-based and inclusive, so 1 is added wherever a cell
            // is addressed through Cells or GetRange.
            int sourceRowCount = endRowSource - startRowSource + 1;
            int sourceColCount = endColSource - startColSource + 1;
            int targetRowCount = endRowTarget - startRowTarget + 1;
            int targetColCount = endColTarget - startColTarget + 1;
            // These count the whole copies of the source edge that fit in the target. For example,
            // 5 source rows over 12 target rows gives 2 copies with 2 rows left over, which the
            // block at the end of the method handles.
            int repeatRowCount = targetRowCount / sourceRowCount;
            int repeatColCount = targetColCount / sourceColCount;
            // Vertical edges (0 and 2) tile by rows and horizontal edges (1 and 3) tile by
            // columns, so this equals repeatRowCount or repeatColCount.
            var repeatCount = (index == 0 || index == 2) ? targetRowCount / sourceRowCount : targetColCount / sourceColCount;
            // With one run the whole target edge is painted in a single step, so no tiling or
            // remainder is needed.
            if (borderList[index].Count == 1)
            {
                Range rangeSourceSingle;
                Range targetRange;
                if (index == 0)
                {
                    // Left edge: takes the source cell in the first source column at the run's row
                    // and targets the full-height first target column.
                    rangeSourceSingle = worksheetSource.Cells[startRowSource + borderList[index][0] + 1, startColSource + 1];
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, endRowTarget - startRowTarget + 1, 1, out targetRange);
                }
                else if (index == 1)
                {
                    // Top edge: takes the source cell in the first source row at the run's column
                    // and targets the full-width first target row.
                    rangeSourceSingle = worksheetSource.Cells[startRowSource + 1, startColSource + borderList[index][0] + 1];
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, 1, endColTarget - startColTarget + 1, out targetRange);
                }
                else if (index == 2)
                {
                    // Right edge: mirrors the left-edge case, using the last source column and the
                    // last target column.
                    rangeSourceSingle = worksheetSource.Cells[startRowSource + borderList[index][0] + 1, endColSource + 1];
                    GetRange(worksheetTarget, startRowTarget + 1, endColTarget + 1, endRowTarget - startRowTarget + 1, 1, out targetRange);
                }
                else
                {
                    // Bottom edge: mirrors the top-edge case, using the last source row and the
                    // last target row.
                    rangeSourceSingle = worksheetSource.Cells[endRowSource + 1, startColSource + borderList[index][0] + 1];
                    GetRange(worksheetTarget, endRowTarget + 1, startColTarget + 1, 1, endColTarget - startColTarget + 1, out targetRange);
                }
                // When hasDisplayFormat is set, the whole target range goes through one call.
                // Otherwise each cell of the range gets its own call.
                if (hasDisplayFormat)
                {
                    ModifyBorderPropertyHelper(rangeSourceSingle, GetNewFormatCondition(targetRange, formulaCell, null), index);
                }
                else
                {
                    foreach (Range range in targetRange)
                    {
                        ModifyBorderPropertyHelper(rangeSourceSingle, GetNewFormatCondition(range, formulaCell, null), index);
                    }
                }
            }
            else
            {
                // Run j covers offsets from the end of run j-1 plus one up to borderList[j],
                // shifted by i source lengths. For example, with borderList [1, 4], startRowTarget
                // 10 and i 0, run 0 gives beginRow 11 and length 2, and run 1 gives beginRow 13
                // and length 3.
                for (int i = 0; i < repeatCount; i++)
                {
                    for (int j = 0; j < borderList[index].Count; j++)
                    {
                        // Accelerate modifying borders
                        Range rangeSource;
                        Range targetRange;
                        int beginRow, targetLength;
                        // Vertical edges step through target rows, while the column stays fixed at
                        // the first or last target column.
                        if (index == 0 || index == 2)
                        {
                            beginRow = startRowTarget + i * (sourceRowCount) + (j == 0 ? 1 : borderList[index][j - 1] + 2);
                            targetLength = startRowTarget + i * (sourceRowCount) + borderList[index][j] - beginRow + 2;
                            if (index == 0)
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + borderList[index][j] + 1, startColSource + 1];
                                GetRange(worksheetTarget, beginRow, startColTarget + 1, targetLength, 1, out targetRange);
                            }
                            else
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + borderList[index][j] + 1, endColSource + 1];
                                GetRange(worksheetTarget, beginRow, endColTarget + 1, targetLength, 1, out targetRange);
                            }
                        }
                        else
                        {
                            // On horizontal edges, beginRow and targetLength hold a 1-based column
                            // and a width, not a row and a height.
                            beginRow = startColTarget + i * (sourceColCount) + (j == 0 ? 1 : borderList[index][j - 1] + 2);
                            targetLength = startColTarget + i * (sourceColCount) + borderList[index][j] - beginRow + 2;
                            if (index == 1)
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + 1, startColSource + borderList[index][j] + 1];
                                GetRange(worksheetTarget, startRowTarget + 1, beginRow, 1, targetLength, out targetRange);
                            }
                            else
                            {
                                rangeSource = worksheetSource.Cells[endRowSource + 1, startColSource + borderList[index][j] + 1];
                                GetRange(worksheetTarget, endRowTarget + 1, beginRow, 1, targetLength, out targetRange);
                            }
                        }
                        if (hasDisplayFormat)
                        {
                            ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(targetRange, formulaCell, null), index);
                        }
                        else
                        {
                            foreach (Range range in targetRange)
                            {
                                ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(range, formulaCell, null), index);
                            }
                        }
                    }
                }
                // When the target length is not a whole multiple of the source length, the pattern
                // is laid once more after the last full copy and clipped at the target end.
                if (((index == 0 || index == 2) && targetRowCount % sourceRowCount != 0 || (index == 1 || index == 3) && targetColCount % sourceColCount != 0) && borderList[index].Count != 1)
                {
                    for (int j = 0; j < borderList[index].Count; j++)
                    {
                        Range rangeSource;
                        Range targetRange;
                        int beginRow, targetLength;
                        if (index == 0 || index == 2)
                        {
                            // The base is the first target offset after repeatRowCount full
                            // copies. Runs are laid out from there in the same way as in the
                            // tiling loop.
                            beginRow = startRowTarget + repeatRowCount * (sourceRowCount) + (j == 0 ? 1 : borderList[index][j - 1] + 2);
                            targetLength = startRowTarget + repeatRowCount * (sourceRowCount) + borderList[index][j] - beginRow + 2;
                            if (index == 0)
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + borderList[index][j] + 1, startColSource + 1];
                                GetRange(worksheetTarget, beginRow, startColTarget + 1, targetLength, 1, out targetRange);
                            }
                            else
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + borderList[index][j] + 1, endColSource + 1];
                                GetRange(worksheetTarget, beginRow, endColTarget + 1, targetLength, 1, out targetRange);
                            }
                            // Detects a run that reaches or passes the last target row (1-based
                            // endRowTarget + 1). For example, 5 source rows over 12 target rows
                            // starting at 0 gives base 10 and a first run at row 11 with length 2.
                            // That run ends at row 12, so the length is recomputed as 11 - 11 + 2
                            // = 2.
                            if (beginRow + targetLength - 1 >= endRowTarget + 1)
                            {
                                targetLength = endRowTarget - beginRow + 2;
                                // Setting j to Count ends the run loop after this clipped run, so
                                // no run starts beyond the target.
                                j = borderList[index].Count;
                            }
                            // The range is rebuilt here because targetLength may have just been
                            // clipped, so the one obtained above is replaced.
                            GetRange(worksheetTarget, beginRow, index == 0 ? startColTarget + 1 : endColTarget + 1, targetLength, 1, out targetRange);
                        }
                        else
                        {
                            beginRow = startColTarget + repeatColCount * sourceColCount + (j == 0 ? 1 : borderList[index][j - 1] + 2);
                            targetLength = startColTarget + repeatColCount * sourceColCount + borderList[index][j] - beginRow + 2;
                            if (index == 1)
                            {
                                rangeSource = worksheetSource.Cells[startRowSource + 1, startColSource + borderList[index][j] + 1];
                                GetRange(worksheetTarget, startRowTarget + 1, beginRow, 1, targetLength, out targetRange);
                            }
                            else
                            {
                                rangeSource = worksheetSource.Cells[endRowSource + 1, startColSource + borderList[index][j] + 1];
                                GetRange(worksheetTarget, endRowTarget + 1, beginRow, 1, targetLength, out targetRange);
                            }
                            // Applies the same clipping to columns for the top and bottom edges,
                            // ending at the last target column, endColTarget + 1.
                            if (beginRow + targetLength - 1 >= endColTarget + 1)
                            {
                                targetLength = endColTarget - beginRow + 2;
                                j = borderList[index].Count;
                            }
                            // The range is rebuilt with the possibly clipped width, on the top or
                            // bottom target row according to index.
                            GetRange(worksheetTarget, index == 1 ? startRowTarget + 1 : endRowTarget + 1, beginRow, 1, targetLength, out targetRange);
                        }
                        if (hasDisplayFormat)
                        {
                            ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(targetRange, formulaCell, null), index);
                        }
                        else
                        {
                            foreach (Range range in targetRange)
                            {
                                ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(range, formulaCell, null), index);
                            }
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Paints interior borders: index 4 covers the vertical lines between columns and index 5
        /// the horizontal lines between rows. A source with n columns (or rows) has n-1 interior
        /// lines, so the tiling period is n-1 rather than n. The last target column (or row) is
        /// left out, since it has no interior line after it.
        /// </summary>
        public static void InteriorBordersHelper(Worksheet worksheetSource, Worksheet worksheetTarget,
           System.Collections.Generic.List<System.Collections.Generic.List<int>> borderList, int startRowSource, int startColSource, int endRowSource, int endColSource, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, int index)
        {
            int sourceRowCount = endRowSource - startRowSource + 1;
            int sourceColCount = endColSource - startColSource + 1;
            int targetRowCount = endRowTarget - startRowTarget + 1;
            int targetColCount = endColTarget - startColTarget + 1;
            // A source one column wide has no vertical interior lines, and a source one row high
            // has no horizontal ones. Nothing is copied in that case.
            if (index == 4 ? sourceColCount < 2 : sourceRowCount < 2)
            {
                return;
            }
            // Only the count matching index is recomputed. The other stays 1 and is never read for
            // this index.
            int repeatRowCount = 1, repeatColCount = 1;
            if (index == 4)
            {
                repeatColCount = targetColCount / (sourceColCount - 1);
            }
            else
            {
                repeatRowCount = targetRowCount / (sourceRowCount - 1);
            }
            var repeatCount = index == 4 ? targetColCount / (sourceColCount - 1) : targetRowCount / (sourceRowCount - 1);
            // With no runs, every target cell is painted from the source cell at the wrapped
            // position. Rows wrap modulo sourceRowCount, and the interior direction wraps modulo
            // its line count (n-1).
            if (borderList[index].Count == 0)
            {
                for(int i = 0; i < targetRowCount; i++)
                {
                    for(int j = 0; j < targetColCount; j++)
                    {
                        Range targetRange = worksheetTarget.Cells[startRowTarget + i + 1, startColTarget + j + 1];
                        // Cells in the last target column are skipped for index 4, and cells in
                        // the last target row are skipped for index 5.
                        if (index == 4 && j != targetColCount - 1 && sourceColCount != 1)
                        {
                            ModifyBorderPropertyHelper(worksheetSource.Cells[startRowSource + i % sourceRowCount + 1, startColSource + j % (sourceColCount-1) + 1], GetNewFormatCondition(targetRange, formulaCell, null), 4);
                        }
                        if (index == 5 && i != targetRowCount - 1 && sourceRowCount != 1)
                        {
                            ModifyBorderPropertyHelper(worksheetSource.Cells[startRowSource + i % (sourceRowCount - 1) + 1, startColSource + j % sourceColCount + 1], GetNewFormatCondition(targetRange, formulaCell, null), 5);
                        }
                    }
                }
                return;
            }
            // A single run copies the top-left source cell's interior border onto the whole
            // target, except the last column (index 4) or the last row (index 5).
            if (borderList[index].Count == 1)
            {
                Range rangeSource = worksheetSource.Cells[startRowSource + 1, startColSource + 1];
                Range targetRange;
                if (index == 4)
                {
                    // The width is endColTarget - startColTarget, one less than targetColCount, so
                    // the last column is left out.
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, endRowTarget - startRowTarget + 1, endColTarget - startColTarget, out targetRange);
                }
                else
                {
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, endRowTarget - startRowTarget, endColTarget - startColTarget + 1, out targetRange);
                }
                if (hasDisplayFormat)
                {
                    ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(targetRange, formulaCell, null), index);
                }
                else
                {
                    foreach (Range range in targetRange)
                    {
                        ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(range, formulaCell, null), index);
                    }
                }
                return;
            }
            // Tiles the runs repeatCount times, each copy spanning sourceColCount - 1 columns
            // (index 4) or sourceRowCount - 1 rows (index 5).
            for (int i = 0; i < repeatCount; i++)
            {
                for (int j = 0; j < borderList[index].Count; j++)
                {
                    Range rangeSource;
                    Range targetRange;
                    if (index == 4)
                    {
                        rangeSource = worksheetSource.Cells[startRowSource + 1, startColSource + borderList[4][j] + 1];
                        // For index 4, startRow holds a 1-based column. For example, with 3 source
                        // columns, borderList[4] [0, 1] and 4 target columns from 0, the runs
                        // start at columns 1, 2, 3 and 4, each of width 1.
                        int startRow = startColTarget + i * (sourceColCount - 1) + (j == 0 ? 1 : borderList[4][j - 1] + 2);
                        int length = startColTarget + i * (sourceColCount - 1) + borderList[4][j] - startRow + 2;
                        // A run ending exactly on the last target column is shortened by one. If
                        // it covers only that column (as column 4 does in the example above), the
                        // break drops the rest of this copy, and the outer loop moves on.
                        if (startRow + length - 1 == endColTarget + 1)
                        {
                            if (length == 1)
                            {
                                break;
                            }
                            length = endColTarget - startRow + 1;
                        }
                        GetRange(worksheetTarget, startRowTarget + 1, startRow, endRowTarget - startRowTarget + 1, length, out targetRange);
                    }
                    else
                    {
                        rangeSource = worksheetSource.Cells[startRowSource + borderList[5][j] + 1, startColSource + 1];
                        int startRow = startRowTarget + i * (sourceRowCount - 1) + (j == 0 ? 1 : borderList[5][j - 1] + 2);
                        int length = startRowTarget + i * (sourceRowCount - 1) + borderList[5][j] - startRow + 2;
                        // This is the row equivalent of the column clipping above. A run ending on
                        // the last target row loses that row, and a run made up of only that row
                        // ends this copy.
                        if (startRow + length - 1 == endRowTarget + 1)
                        {
                            if (length == 1)
                            {
                                break;
                            }
                            length = endRowTarget - startRow + 1;
                        }
                        GetRange(worksheetTarget, startRow, startColTarget + 1, length, endColTarget - startColTarget + 1, out targetRange);
                    }
                    if (hasDisplayFormat)
                    {
                        ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(targetRange, formulaCell, null), index);
                    }
                    else
                    {
                        foreach (Range range in targetRange)
                        {
                            ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(range, formulaCell, null), index);
                        }
                    }
                }
            }
            // A partial copy is laid when the target length is not a multiple of the interior
            // period (n-1).
            if (((index == 4 ? targetColCount % (sourceColCount - 1) : targetRowCount % (sourceRowCount - 1)) != 0))
            {
                for (int j = 0; j < borderList[index].Count; j++)
                {
                    Range rangeSource, targetRange;
                    if (index == 4)
                    {
                        rangeSource = worksheetSource.Cells[startRowSource + 1, startColSource + borderList[4][j] + 1];
                        int startRow = startColTarget + repeatColCount * (sourceColCount - 1) + (j == 0 ? 1 : borderList[4][j - 1] + 2);
                        int length = startColTarget + repeatColCount * (sourceColCount - 1) + borderList[4][j] - startRow + 2;
                        // This clips at or beyond the last target column and then stops the loop.
                        // For example, 3 source columns over 5 target columns from 0 gives base 4
                        // and a first run at column 5 with length 1, which clips to 4 - 5 + 1 = 0.
                        if (startRow + length - 1 >= endColTarget + 1)
                        {
                            length = endColTarget - startRow + 1;
                            j = borderList[4].Count;
                        }
                        // A zero length means the leftover is only the last column, which has no
                        // interior line, so nothing is painted.
                        if (length == 0)
                        {
                            break;
                        }
                        GetRange(worksheetTarget, startRowTarget + 1, startRow, endRowTarget - startRowTarget + 1, length, out targetRange);
                    }
                    else
                    {
                        rangeSource = worksheetSource.Cells[startRowSource + borderList[5][j] + 1, startColSource + 1];
                        int startRow = startRowTarget + repeatRowCount * (sourceRowCount - 1) + (j == 0 ? 1 : borderList[5][j - 1] + 2);
                        int length = startRowTarget + repeatRowCount * (sourceRowCount - 1) + borderList[5][j] - startRow + 2;
                        // This applies the same clipping and stopping to rows, with a zero length
                        // meaning only the last target row is left.
                        if (startRow + length - 1 >= endRowTarget + 1)
                        {
                            length = endRowTarget - startRow + 1;
                            j = borderList[5].Count;
                        }
                        if (length == 0)
                        {
                            break;
                        }
                        GetRange(worksheetTarget, startRow, startColTarget + 1, length, endColTarget - startColTarget + 1, out targetRange);
                    }
                    if (hasDisplayFormat)
                    {
                        ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(targetRange, formulaCell, null), index);
                    }
                    else
                    {
                        foreach (Range range in targetRange)
                        {
                            ModifyBorderPropertyHelper(rangeSource, GetNewFormatCondition(range, formulaCell, null), index);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Entry point that copies the border layout of a source rectangle onto a target rectangle.
        /// Both rectangles are given as 0-based inclusive row and column bounds on named sheets. It
        /// returns the first error from resolving either sheet, Success when done, or
        /// UnknownException after logging any exception. Borders already applied before an
        /// exception stay in place.
        /// </summary>
        public static ErrorCode RegionBorders(string sheetNameSource, int startRowSource, int startColSource, int endRowSource, int endColSource, string sheetNameTarget, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, string formulaAddress)
        {
            try
            {
                // Uses the Excel application that ExcelDna exposes and works on the active
                // workbook, not a workbook passed in.
                var xlApp = (Application)ExcelDnaUtil.Application;
                var workbook = xlApp.ActiveWorkbook;

                // These calls run before any border work. The helpers below read the class-level
                // hasDisplayFormat and formulaCell fields rather than parameters, so their
                // behavior depends on what those fields hold at this point.
                Interior(xlApp.ActiveCell);
                CreateFormatName(workbook);
                GetFormulaCell(formulaAddress, sheetNameTarget);
                Worksheet worksheetSource = null;
                // The source sheet is resolved first, so if both names fail, the source sheet's
                // error code is the one returned.
                var err = GetWorksheet(workbook, sheetNameSource, out worksheetSource);
                if (err != ErrorCode.Success)
                {
                    return err;
                }
                Worksheet worksheetTarget = null;
                err = GetWorksheet(workbook, sheetNameTarget, out worksheetTarget);
                if (err != ErrorCode.Success)
                {
                    return err;
                }
                var sourceRowCount = endRowSource - startRowSource + 1;
                var sourceColCount = endColSource - startColSource + 1;
                //Analyse source borders compositions
                System.Collections.Generic.List<System.Collections.Generic.List<int>> borderList = AnalyseSourceBorders(worksheetSource, startRowSource, startColSource, endRowSource, endColSource);
                // borderList is indexed by edge, 0 to 3 for the outer edges and 4 and 5 for the
                // interior directions, matching the index arguments below. A source larger than
                // one cell is tiled through the helpers, and a one-cell source uses the direct
                // path in the else branch.
                if (!(sourceRowCount == 1 && sourceColCount == 1))
                {
                    //Outer four borders
                    for (int i = 0; i < 4; i++)
                    {
                        //Conditional borders
                        OuterBordersHelper(worksheetSource, worksheetTarget, borderList,
                       startRowSource, startColSource, endRowSource, endColSource,
                       startRowTarget, startColTarget, endRowTarget, endColTarget, i);
                    }

                    // Interior borders are painted after all four outer edges.
                    for (int i = 4; i < 6; i++)
                    {
                        //Interior borders
                        InteriorBordersHelper(worksheetSource, worksheetTarget, borderList,
                       startRowSource, startColSource, endRowSource, endColSource,
                       startRowTarget, startColTarget, endRowTarget, endColTarget, i);
                    }
                }
                else
                {
                    //只有一个单元格
                    Range srcRange = worksheetSource.Cells[startRowSource + 1, startColSource + 1];

                    // A one-cell source gives its borders to the four target edges: left column,
                    // right column, top row and bottom row. Interior borders are not painted in
                    // this case.
                    Range targetLeftColumn;
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, endRowTarget - startRowTarget + 1, 1, out targetLeftColumn);
                    Range targetRightColumn;
                    GetRange(worksheetTarget, startRowTarget + 1, endColTarget + 1, endRowTarget - startRowTarget + 1, 1, out targetRightColumn);
                    Range targetTopRow;
                    GetRange(worksheetTarget, startRowTarget + 1, startColTarget + 1, 1, endColTarget - startColTarget + 1, out targetTopRow);
                    Range targetBottomRow;
                    GetRange(worksheetTarget, endRowTarget + 1, startColTarget + 1, 1, endColTarget - startColTarget + 1, out targetBottomRow);
                    // The index passed with each edge matches OuterBordersHelper: 0 left, 2 right,
                    // 1 top, 3 bottom.
                    if (hasDisplayFormat)
                    {
                        ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(targetLeftColumn, formulaCell, null), 0);
                        ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(targetRightColumn, formulaCell, null), 2);
                        ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(targetTopRow, formulaCell, null), 1);
                        ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(targetBottomRow, formulaCell, null), 3);
                    }
                    else
                    {
                        foreach (Range range in targetLeftColumn)
                        {
                            ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(range, formulaCell, null), 0);
                        }
                        foreach (Range range in targetRightColumn)
                        {
                            ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(range, formulaCell, null), 2);
                        }
                        foreach (Range range in targetTopRow)
                        {
                            ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(range, formulaCell, null), 1);
                        }
                        foreach (Range range in targetBottomRow)
                        {
                            ModifyBorderPropertyHelper(srcRange, GetNewFormatCondition(range, formulaCell, null), 3);
                        }
                    }
                }
                // Success is returned only after every edge and interior direction has been
                // processed without an exception.
                return ErrorCode.Success;
            }
            catch (Exception e)
            {
                // Any exception from Excel or the helpers is logged, reported as UnknownException,
                // and not rethrown.
                Logger.LogException(LogSeverity.Error, e);
                return ErrorCode.UnknownException;
            }
        }
    }
}
