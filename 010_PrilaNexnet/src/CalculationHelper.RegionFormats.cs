/*
 * Adds conditional-format rules to a target region and pairs each rule with a source cell, whose
 * background or foreground formatting is passed to ModifyFormatBackground or
 * ModifyFormatForeground. RegionFormats resolves both sheets, then treats background and
 * foreground separately. AnalyseSourceFormat groups the source into runs of matching columns or
 * matching rows, BreakTargetToAreas tiles those groups across the target,
 * BreakTargetToAreasWithCondition trims the areas to where an array condition is true, and
 * ApplyFormats adds one rule per area. A source that fits neither pattern gets one rule per target
 * cell instead. The static formulaCell from GetFormulaCell must be set before any rule is built,
 * incoming bounds are zero-based, and Area values are one-based.
 */
using ExcelDna.Integration;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    static partial class CalculationHelper
    {
        /// <summary>
        /// Analyse type of format in source range, This is very important, minimizing total target ranges in the next steps
        /// We need to analyse how similar between rows or cols, if similar much more we can define the range needed, otherwise this's no problem
        /// </summary>
        /// <param name="worksheetSource">Source worksheet</param>
        /// <param name="startRowSource">Start row of source range</param>
        /// <param name="endRowSource">End row of source range</param>
        /// <param name="startColSource">Start col of source range</param>
        /// <param name="endColSource">End col of source range</param>
        /// <returns> List of int, each item is the last index of a group of similar columns or rows, followed by -1 for columns or -2 for rows; -3 alone for a single cell, empty otherwise</returns>
        private static List<int> AnalyseSourceFormat(Excel.Worksheet worksheetSource, int startRowSource, int startColSource, int endRowSource, int endColSource, bool isBackground)
        {
            // Holds the end index of each group, followed by one orientation tag; it is cleared
            // whenever a pass fails, so a source that fits neither pass returns an empty list.
            List<int> sourceList = new List<int>();
            // Stays true only while every column, or on the second pass every row, is accepted by
            // CheckFormat.
            bool isSame = true;

            //in case 1 cell
            if (startRowSource == endRowSource && startColSource == endColSource)
            {
                // A single cell needs no grouping; the lone tag -3 tells BreakTargetToAreas to
                // stretch this one cell over the whole target.
                sourceList.Add(-3);
                return sourceList;
            }

            //list add 0,1,2,...,equals to number of cols of range
            for (int col = 0; col <= endColSource - startColSource; col++)
            {
                //firstly check before and after with the first row in range.
                if (!CheckFormat(worksheetSource, startRowSource, endRowSource, col + startColSource, col + startColSource, false, isBackground))
                {
                    // One rejected column rules out grouping by columns, and the partial list is
                    // cleared so the row pass starts from nothing rather than mixing column and
                    // row indices.
                    isSame = false;
                    sourceList.Clear();
                    break;
                }

                // Neighbouring columns are compared only in the first source row, after
                // CheckFormat has accepted the column. Example: four columns where 0 and 1 match
                // and 2 and 3 match give 0, then 1, then 1,2, then 1,3, and finally 1,3,-1 with
                // the tag.
                if (col > 0)
                {
                    // if the format is similar to previous cols then increase the number of similar cols, otherwise add col index to list.
                    Excel.Range currentCells = worksheetSource.Cells[startRowSource + 1, col + startColSource + 1];
                    // Cells is one-based while the bounds are zero-based, so the current column is
                    // col + startColSource + 1 and the previous one is one less.
                    Excel.Range previousCells = worksheetSource.Cells[startRowSource + 1, col + startColSource];
                    if (isBackground ? CheckFormatBackgroundCells(currentCells, previousCells) : CheckFormatForegroundCells(currentCells, previousCells))
                    {
                        // Incrementing the last entry keeps it equal to the current column index,
                        // because a group only ever grows by the column right after it.
                        sourceList[sourceList.Count - 1]++;
                    }
                    else
                    {
                        sourceList.Add(col);
                    }
                }
                else
                {
                    // Column 0 always opens the first group.
                    sourceList.Add(col);
                }
            }
            if (isSame)
            {
                // -1 marks column groups; every entry before it is the last column offset of one
                // group.
                sourceList.Add(-1);
            }
            else
            {
                // next add -2 if checking by rows

                isSame = true;

                // The row pass mirrors the column pass with the roles swapped: each row must be
                // accepted across all source columns, and adjacent rows are compared in the first
                // source column.
                for (int row = 0; row <= endRowSource - startRowSource; row++)
                {
                    if (!CheckFormat(worksheetSource, row + startRowSource, row + startRowSource, startColSource, endColSource, true, isBackground))
                    {
                        // If a row is also rejected, the list stays empty, which makes
                        // RegionFormats fall back to one rule per target cell.
                        isSame = false;
                        sourceList.Clear();
                        break;
                    }

                    if (row > 0)
                    {
                        Excel.Range currentCells = worksheetSource.Cells[row + startRowSource + 1, startColSource + 1];
                        // The previous row in one-based terms is row + startRowSource, one above
                        // the current row + startRowSource + 1.
                        Excel.Range previousCells = worksheetSource.Cells[row + startRowSource, startColSource + 1];
                        if (isBackground ? CheckFormatBackgroundCells(currentCells, previousCells) : CheckFormatForegroundCells(currentCells, previousCells))
                        {
                            sourceList[sourceList.Count - 1]++;
                        }
                        else
                        {
                            sourceList.Add(row);
                        }
                    }
                    else
                    {
                        sourceList.Add(row);
                    }
                }
                if (isSame)
                {
                    // -2 marks row groups, which BreakTargetToAreas handles in its row branch.
                    sourceList.Add(-2);
                }
            }
            return sourceList;
        }

        /// <summary>
        /// Analyse condition in array result of function AMB to know where it has value, or how many range like this
        /// </summary>
        /// <param name="condition">Condition value in AMB function</param>
        /// <returns>The list indice with value</returns>
        private static List<Tuple<int,int>> AnalyseCondition(ExpressionValue condition)
        {
            // Each tuple is an inclusive, zero-based run of consecutive true entries.
            List<Tuple<int, int>> conditionIndices = new List<Tuple<int, int>>();
            // -1 means no run is open.
            int startIndex = -1;
            // A column vector is scanned down its rows, and a 1x1 condition also lands here.
            // Example: true, true, false, true gives (0,1) and (3,3).
            if (condition.Cols == 1)
            {
                for (int i = 0; i < condition.Rows; i++)
                {
                    if (condition.GetBool(i,0))
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                    }
                    else
                    {
                        if (startIndex != -1)
                        {
                            // A false entry closes the open run at the index before it.
                            conditionIndices.Add(new Tuple<int,int>(startIndex, i - 1));
                            startIndex = -1;
                        }
                    }
                }
                if (startIndex != -1)
                {
                    // A run still open after the loop reaches the last row.
                    conditionIndices.Add(new Tuple<int, int>(startIndex, condition.Rows - 1));
                }
            }
            else if (condition.Rows == 1)
            {
                // A row vector is scanned the same way across its columns.
                for (int i = 0; i < condition.Cols; i++)
                {
                    if (condition.GetBool(0,i))
                    {
                        if (startIndex == -1)
                        {
                            startIndex = i;
                        }
                    }
                    else
                    {
                        if (startIndex != -1)
                        {
                            conditionIndices.Add(new Tuple<int, int>(startIndex, i - 1));
                            startIndex = -1;
                        }
                    }
                }
                if (startIndex != -1)
                {
                    conditionIndices.Add(new Tuple<int, int>(startIndex, condition.Cols - 1));
                }
            }
            // A condition with several rows and several columns yields an empty list, because
            // those shapes go through BreakAreaToSingleRowsOrCols instead.
            return conditionIndices;
        }

        /// <summary>
        /// Break a continious range to discontinuous ranges (Areas)
        /// </summary>
        /// <param name="conditionIndices">All indices available in condition</param>
        /// <param name="areas">All areas will be generated</param>
        /// <param name="areaIndex">Index of area in all</param>
        /// <param name="isColCondition">Mark whether condition takes a col </param>
        private static void BreakArea(List<Tuple<int, int>> conditionIndices, List<List<Area>> areas, int areaIndex, bool isColCondition)
        {
            // The current areas are copied before the list is cleared, since the loop below
            // rebuilds the same list in place.
            List<Area> oldAreas = new List<Area>(areas[areaIndex]);

            areas[areaIndex].Clear();

            // With no true runs, the group is left with no areas, so ApplyFormats adds no rule for
            // it.
            if (conditionIndices.Count == 0)
            {
                return;
            }

            int startRow;
            int endRow;
            int startCol;
            int endCol;

            for (int j = 0; j < oldAreas.Count; j++)
            {
                startRow = oldAreas[j].StartRow;
                endRow = oldAreas[j].EndRow;
                startCol = oldAreas[j].StartCol;
                endCol = oldAreas[j].EndCol;

                // Each old area yields one piece per run, so the group ends with old areas times
                // runs pieces.
                for (int i = 0; i < conditionIndices.Count; i++)
                {
                    if (isColCondition)
                    {
                        // A column-vector condition slices rows, adding the run offsets to the
                        // area's own start row and keeping its columns. Example: an area starting
                        // at row 5 with runs (0,1) and (3,3) gives rows 5..6 and 8..8.
                        areas[areaIndex].Add(new Area(startRow + conditionIndices[i].Item1, startRow + conditionIndices[i].Item2, startCol, endCol));
                    }
                    else
                    {
                        // A row-vector condition slices columns the same way and keeps the area's
                        // rows.
                        areas[areaIndex].Add(new Area(startRow, endRow, startCol + conditionIndices[i].Item1, startCol + conditionIndices[i].Item2));
                    }
                }
            }
        }

        /// <summary>
        /// Break area to smaller areas, divided by rows or cols by condition (the condition has shape array)
        /// </summary>
        /// <param name="areas"></param>
        /// <param name="index"></param>
        /// <param name="startRowTarget"></param>
        /// <param name="startColTarget"></param>
        /// <param name="endRowTarget"></param>
        /// <param name="endColTarget"></param>
        /// <param name="condition"></param>
        /// <param name="toColums">mark break to columns or rows, true for columns</param>
        private static void BreakAreaToSingleRowsOrCols(List<List<Area>> areas, int index, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, ExpressionValue condition, bool toColums)
        {
            int startColArea;
            int endColArea;
            int startRowArea;
            int endRowArea;

            // Both branches discard the incoming areas and emit strips one column wide or one row
            // high, each limited to a stretch where the condition is true.
            if (toColums)
            {
                // Each existing area is split over its own span. Area coordinates are
                // one-based, while condition indices are zero-based from the target start, which
                // is why the code subtracts startColTarget + 1 below.
                List<Area> oldAreas = new List<Area>(areas[index]);

                areas[index].Clear();

                foreach (Area oldArea in oldAreas)
                {
                startColArea = oldArea.StartCol;

                endColArea = oldArea.EndCol;

                // The columns come from each old area, while the rows always span the full target
                // height rather than the old area's rows.
                for (int iCol = startColArea; iCol < endColArea + 1; iCol++)
                {
                    // A single-row condition decides the whole column at once. Example: with
                    // startColTarget 4 and iCol 7, it reads condition column 7 - 4 - 1 = 2.
                    if (condition.Rows == 1)
                    {
                        if (condition.GetBool(0,iCol - startColTarget - 1))
                        {
                            areas[index].Add(new Area(startRowTarget + 1, endRowTarget + 1, iCol, iCol));
                        }
                    }
                    else
                    {
                        // Otherwise, each run of true cells down this column becomes its own area,
                        // and rowStart holds the one-based start of the open run or -1.
                        int rowStart = -1;
                        // The bound endRowTarget + 2 makes the last one-based row, endRowTarget +
                        // 1, inclusive.
                        for (int iRow = startRowTarget + 1; iRow < endRowTarget + 2; iRow++)
                        {
                            if (condition.GetBool(iRow - startRowTarget - 1,iCol - startColTarget - 1))
                            {
                                if (rowStart == -1)
                                {
                                    rowStart = iRow;
                                }
                            }
                            else
                            {
                                if (rowStart != -1)
                                {
                                    // A false cell closes the run on the row above it.
                                    areas[index].Add(new Area(rowStart, iRow - 1, iCol, iCol));
                                    rowStart = -1;
                                }
                            }
                        }

                        if (rowStart != -1)
                        {
                            // A run still open at the bottom ends at the last target row.
                            areas[index].Add(new Area(rowStart, endRowTarget + 1, iCol, iCol));
                            rowStart = -1;
                        }
                    }
                }
                }
            }
            else
            {
                // The row branch uses the same scheme transposed, taking rows from each old area
                // and scanning columns across the full target width.
                List<Area> oldAreas = new List<Area>(areas[index]);

                areas[index].Clear();

                foreach (Area oldArea in oldAreas)
                {
                startRowArea = oldArea.StartRow;

                endRowArea = oldArea.EndRow;

                for (int iRow = startRowArea; iRow < endRowArea + 1; iRow++)
                {
                    if (condition.Cols == 1)
                    {
                        // A single-column condition decides the whole row, which then covers every
                        // target column.
                        if (condition.GetBool(iRow - startRowTarget - 1,0))
                        {
                            areas[index].Add(new Area(iRow, iRow, startColTarget + 1, endColTarget + 1));
                        }
                    }
                    else
                    {
                        int colStart = -1;
                        for (int iCol = startColTarget + 1; iCol < endColTarget + 2; iCol++)
                        {
                            if (condition.GetBool(iRow - startRowTarget - 1,iCol - startColTarget - 1))
                            {
                                if (colStart == -1)
                                {
                                    colStart = iCol;
                                }
                            }
                            else
                            {
                                if (colStart != -1)
                                {
                                    // A false cell closes the run at the column before it, and a
                                    // run still open after the loop ends at the last target
                                    // column.
                                    areas[index].Add(new Area(iRow, iRow, colStart, iCol - 1));
                                    colStart = -1;
                                }
                            }
                        }

                        if (colStart != -1)
                        {
                            areas[index].Add(new Area(iRow, iRow, colStart, endColTarget + 1));
                            colStart = -1;
                        }
                    }
                }
                }
            }
        }

        //Next step break to smaller areas, make it more efficient
        private static void BreakTargetToAreasWithCondition(Excel.Worksheet worksheetSource, Excel.Worksheet worksheetTarget, int startRowSource, int startColSource, int endRowSource, int endColSource, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, List<int> sourceList, List<List<Area>> areas, List<Excel.Range> sourceCells, bool isBackground, ExpressionValue condition, List<Tuple<int, int>> conditionCells)
        {
            // The last entry of sourceList is the orientation tag. Column groups are full-height
            // strips, so a column-vector condition trims them by rows through BreakArea, and any
            // other shape splits them into single columns.
            if (sourceList[sourceList.Count - 1] == -1)
            {
                // conditionCells holds runs only for vector conditions; for a matrix it is empty,
                // which is why matrices go through BreakAreaToSingleRowsOrCols.
                if (condition.Cols == 1)
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakArea(conditionCells, areas, i, true);
                    }
                }
                else //Current not support Matrix
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakAreaToSingleRowsOrCols(areas, i, startRowTarget, startColTarget, endRowTarget, endColTarget, condition, true);
                    }
                }
            }
            else if (sourceList[sourceList.Count - 1] == -2)
            {
                // Row groups are full-width strips, so a row-vector condition trims them by
                // columns, and any other shape splits them into single rows.
                if (condition.Rows == 1)
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakArea(conditionCells, areas, i, false);
                    }
                }
                else
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakAreaToSingleRowsOrCols(areas, i, startRowTarget, startColTarget, endRowTarget, endColTarget, condition, false);
                    }
                }
            }
            else
            {
                // With the single-cell tag, areas[0] covers the whole target, so either vector
                // shape can trim it directly. The column vector is tested first, which also
                // catches a 1x1 condition.
                if (condition.Cols == 1)
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakArea(conditionCells, areas, i, true);
                    }
                }
                else if (condition.Rows == 1)
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakArea(conditionCells, areas, i, false);
                    }
                }
                else //Current not support Matrix
                {
                    for (int i = 0; i < areas.Count; i++)
                    {
                        BreakAreaToSingleRowsOrCols(areas, i, startRowTarget, startColTarget, endRowTarget, endColTarget, condition, true);
                    }
                }
            }
        }

        //Next step break to smaller areas, make it more efficient
        private static void BreakTargetToAreas(Excel.Worksheet worksheetSource, Excel.Worksheet worksheetTarget, int startRowSource, int startColSource, int endRowSource, int endColSource, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, List<int> sourceList, List<List<Area>> areas, List<Excel.Range> sourceCells, bool isBackground)
        {
            // Sizes are inclusive counts from the zero-based bounds, and every Area built below
            // adds 1 to each bound to become one-based.
            int rowsSource = endRowSource - startRowSource + 1;
            int colsSource = endColSource - startColSource + 1;
            int rowsTarget = endRowTarget - startRowTarget + 1;
            int colsTarget = endColTarget - startColTarget + 1;

            // For tag -3, one source cell is paired with one area covering the whole target in
            // areas[0].
            if (sourceList[sourceList.Count - 1] == -3)
            {
                //single cell in source
                Excel.Range sourceCell = worksheetSource.Cells[startRowSource + 1, startColSource + 1];
                sourceCells.Add(sourceCell);
                areas[0].Add(new Area(startRowTarget + 1, endRowTarget + 1, startColTarget + 1, endColTarget + 1));
            }
            else if (sourceList[sourceList.Count - 1] == -1)
            {
                //source by cols
                int numRepeat = colsTarget / colsSource;

                // The source width tiles across the target colsTarget / colsSource whole times,
                // and each group gets one area per tile. Example: source width 4 with groups
                // 1,3,-1 over target columns 10..19 gives numRepeat 2, so group 0 gets 10..11 and
                // 14..15 and group 1 gets 12..13 and 16..17.
                for (int group = 0; group < sourceList.Count - 1; group++)
                {
                    // hasCellBuffer adds one source cell per group, so sourceCells[i] lines up
                    // with areas[i] for ApplyFormats.
                    bool hasCellBuffer = false;
                    for (int repeat = 0; repeat < numRepeat; repeat++)
                    {
                        // The group's last column in the first source row stands for the whole
                        // group, since its columns matched.
                        Excel.Range sourceCell = worksheetSource.Cells[startRowSource + 1, sourceList[group] + startColSource + 1];

                        // A group starts one column after the previous group's end, shifted by
                        // whole tiles; group 0 starts at the tile's first column.
                        int startColumn = (group == 0 ? repeat * colsSource + startColTarget : repeat * colsSource + startColTarget + sourceList[group - 1] + 1);
                        int endColumn = repeat * colsSource + startColTarget + sourceList[group];

                        if (!hasCellBuffer)
                        {
                            sourceCells.Add(sourceCell);
                            hasCellBuffer = true;
                        }

                        areas[group].Add(new Area(startRowTarget + 1, endRowTarget + 1, startColumn + 1, endColumn + 1));
                    }
                    // A partial last tile starts at numRepeat * colsSource. In the example it
                    // starts at column 18, so group 0 gets 18..19, while group 1 would start at
                    // 20, past the target, and is dropped.
                    if (colsTarget % colsSource != 0)
                    {
                        //first divided cell
                        Excel.Range sourceCell = worksheetSource.Cells[startRowSource + 1, sourceList[group] + startColSource + 1];

                        int startColumn = (group == 0 ? numRepeat * colsSource + startColTarget : numRepeat * colsSource + startColTarget + sourceList[group - 1] + 1);
                        int endColumn = numRepeat * colsSource + startColTarget + sourceList[group];

                        // In case 2 last cols in Target range is divided the need of format source cell, this one only contains start cols.
                        if (startColumn <= endColTarget)
                        {
                            // A group that begins inside the target but runs past it is clipped to
                            // end at endColTarget.
                            if (endColumn >= endColTarget)
                            {
                                endColumn = endColTarget;
                            }

                            // When numRepeat is 0, the cell is added only here. Start columns grow
                            // with the group index, so dropped groups are always the trailing ones
                            // and the index match with areas still holds.
                            if (!hasCellBuffer)
                            {
                                sourceCells.Add(sourceCell);
                                hasCellBuffer = true;
                            }

                            areas[group].Add(new Area(startRowTarget + 1, endRowTarget + 1, startColumn + 1, endColumn + 1));
                        }
                    }
                }
            }
            else
            {
                //source by rows
                int numRepeat = rowsTarget / rowsSource;

                // This branch runs for any tag other than -3 and -1, which AnalyseSourceFormat
                // produces only as -2. It uses the same tiling with rows and full-width areas.
                // Example: source height 3 with groups 0,2,-2 over target rows 0..6 gives group 0
                // rows 0, 3 and 6, and group 1 rows 1..2 and 4..5.
                for (int group = 0; group < sourceList.Count - 1; group++)
                {
                    bool hasCellBuffer = false;
                    for (int repeat = 0; repeat < numRepeat; repeat++)
                    {
                        Excel.Range sourceCell = worksheetSource.Cells[sourceList[group] + startRowSource + 1, startColSource + 1];

                        int startRow = (group == 0 ? repeat * rowsSource + startRowTarget : repeat * rowsSource + startRowTarget + sourceList[group - 1] + 1);
                        int endRow = repeat * rowsSource + startRowTarget + sourceList[group];

                        if (!hasCellBuffer)
                        {
                            sourceCells.Add(sourceCell);
                            hasCellBuffer = true;
                        }

                        areas[group].Add(new Area(startRow + 1, endRow + 1, startColTarget + 1, endColTarget + 1));
                    }
                    if (rowsTarget % rowsSource != 0)
                    {
                        //first divided cell
                        Excel.Range sourceCell = worksheetSource.Cells[sourceList[group] + startRowSource + 1, startColSource + 1];

                        // The partial last tile starts at numRepeat * rowsSource, and groups that
                        // begin below endRowTarget are dropped.
                        int startRow = (group == 0 ? numRepeat * rowsSource + startRowTarget : numRepeat * rowsSource + startRowTarget + sourceList[group - 1] + 1);
                        int endRow = numRepeat * rowsSource + startRowTarget + sourceList[group];

                        // In case 2 last rows in Target range is divided the need of format source cell, this one only contains start rows.
                        if (startRow <= endRowTarget)
                        {
                            if (endRow >= endRowTarget)
                            {
                                endRow = endRowTarget;
                            }

                            if (!hasCellBuffer)
                            {
                                sourceCells.Add(sourceCell);
                                hasCellBuffer = true;
                            }

                            areas[group].Add(new Area(startRow + 1, endRow + 1, startColTarget + 1, endColTarget + 1));
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Lazily turns each one-based Area into a worksheet Range by passing its row and column
        /// bounds, as a tuple, to ConvertToTargetRange and using the result to index
        /// worksheetTarget.Range.
        /// </summary>
        private static IEnumerable<Excel.Range> GetSequenceRanges(List<Area> areas, Excel.Worksheet worksheetTarget)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                Area area = areas[i];
                int startRow = area.StartRow;
                int endRow = area.EndRow;
                int startCol = area.StartCol;
                int endCol = area.EndCol;

                yield return worksheetTarget.Range[new Tuple<int, int, int, int>(startRow, endRow, startCol, endCol).ConvertToTargetRange(worksheetTarget)];
            }
        }

        /// <summary>
        /// Adds one conditional-format rule per area and pairs areas[i] with sourceCells[i], so
        /// both lists must share indices. Every rule refers to the static formulaCell, so
        /// GetFormulaCell must already have run.
        /// </summary>
        private static void ApplyFormats(List<List<Area>> areas, List<Excel.Range> sourceCells, bool isBackground, Excel.Worksheet worksheetTarget)
        {
            for (int i = 0; i < areas.Count; i++)
            {
                foreach (Excel.Range range in GetSequenceRanges(areas[i], worksheetTarget))
                {
                    if (isBackground)
                    {
                        // The new rule is created first, then passed with the group's source cell
                        // to the background or foreground routine.
                        ModifyFormatBackground(sourceCells[i], GetNewFormatCondition(range, formulaCell));
                    }
                    else
                    {
                        ModifyFormatForeground(sourceCells[i], GetNewFormatCondition(range, formulaCell));
                    }
                }
            }
        }

        /// <summary>
        /// Writes into the static formulaCell a form of the address that a rule on the target sheet
        /// can use. Example: Data!B2 with target sheet Data becomes B2, with target sheet Report it
        /// becomes 'Data'!B2, and an address without ! is kept as given.
        /// </summary>
        private static void GetFormulaCell(string formulaAddress, string targetSheetName)
        {
            // LastIndexOf treats everything before the last ! as the sheet name.
            int exclamationIndex = formulaAddress.LastIndexOf('!');
            if (exclamationIndex >= 0)
            {
                string sheetName = formulaAddress.Substring(0, exclamationIndex);
                if (targetSheetName != sheetName)
                {
                    formulaCell = ("'" + sheetName + "'") + formulaAddress.Substring(exclamationIndex);
                }
                else
                {
                    formulaCell = formulaAddress.Substring(exclamationIndex + 1);
                }
            }
            else
            {
                formulaCell = formulaAddress;
            }
        }

        /// <summary>
        /// Adds an expression rule to range whose formula is the static formatFormula prefix, then
        /// the condition, a comma, formulaCell and a closing parenthesis. Example: formulaCell B2
        /// with no condition gives formatFormula followed by TRUE,B2). Each call adds a further
        /// rule rather than replacing one.
        /// </summary>
        private static Excel.FormatCondition GetNewFormatCondition(Excel.Range range, string formulaCell, string condition = null)
        {
            if (condition == null)
            {
                condition = "TRUE";
            }

            string formatFormulaTarget = formatFormula + condition + "," + formulaCell + ")";
            // Excel 2007 conditional-format formulas cannot refer directly to another worksheet,
            // so a reference containing ! is passed as text through INDIRECT.
            if (IsExcel2007(range)  && formulaCell.Contains("!"))
            {
                formatFormulaTarget = formatFormula + condition + ",INDIRECT(\"" + formulaCell + "\"))";
            }

            Excel.FormatCondition newFormatCondition = (Excel.FormatCondition)range.FormatConditions.Add(Excel.XlFormatConditionType.xlExpression, Type.Missing, formatFormulaTarget, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing);
            // The newest rule goes ahead of any rules already on the range, and StopIfTrue off
            // lets those lower rules still be evaluated.
            newFormatCondition.SetFirstPriority();
            newFormatCondition.StopIfTrue = false;

            return newFormatCondition;
        }

        /// <summary>
        /// Takes zero-based, inclusive bounds for the source and target, a pointer read as the
        /// condition, and the formula cell address. Returns GetWorksheet's error if a sheet can't
        /// be resolved, Success once all rules are added, and UnknownException after logging any
        /// exception; rules added before a failure stay on the sheet.
        /// </summary>
        public static ErrorCode RegionFormats(string sheetNameSource, int startRowSource, int startColSource, int endRowSource, int endColSource, string sheetNameTarget, int startRowTarget, int startColTarget, int endRowTarget, int endColTarget, IntPtr conditionPtr, string formulaAddress)
        {
            try
            {
                // Must run first, because every rule-building path below reads the formulaCell it
                // sets.
                GetFormulaCell(formulaAddress, sheetNameTarget);

                Excel.Application application = (Excel.Application)ExcelDnaUtil.Application;
                Excel.Workbook workbook = application.ActiveWorkbook;
                Interior(application.ActiveCell);
                CreateFormatName(workbook);

                Excel.Worksheet worksheetSource = null;
                // Both sheets are looked up in the active workbook only.
                ErrorCode error = GetWorksheet(workbook, sheetNameSource, out worksheetSource);
                if (error != ErrorCode.Success)
                {
                    return error;
                }

                Excel.Worksheet worksheetTarget = null;
                error = GetWorksheet(workbook, sheetNameTarget, out worksheetTarget);
                if (error != ErrorCode.Success)
                {
                    return error;
                }

                // An array condition is indexed by offsets from the target's top-left cell, so its
                // rows and columns line up with the target.
                ExpressionValue condition = new ExpressionValue(conditionPtr);

                //Firstly we analyse to know inside source range, how many different formats
                List<int> sourceListBackground = AnalyseSourceFormat(worksheetSource, startRowSource, startColSource, endRowSource, endColSource, true);
                // Background and foreground are grouped independently, so each can take a
                // different path below.
                List<int> sourceListForeground = AnalyseSourceFormat(worksheetSource, startRowSource, startColSource, endRowSource, endColSource, false);

                //Prepare formats applying to target range, and sorce cells in foreach, the number of areas or of sourceCells match with the number of List of Integer of Source Range
                List<List<Area>> areasBackground = new List<List<Area>>();

                List<List<Area>> areasForeground = new List<List<Area>>();

                // One area list per group, since Count - 1 drops the tag. A lone -3 still needs
                // one list, and an empty result creates none.
                for (int i = 1; i < sourceListBackground.Count; i++)
                {
                    areasBackground.Add(new List<Area>());
                }
                if (sourceListBackground.Count == 1)
                {
                    areasBackground.Add(new List<Area>());
                }

                for (int i = 1; i < sourceListForeground.Count; i++)
                {
                    areasForeground.Add(new List<Area>());
                }
                if (sourceListForeground.Count == 1)
                {
                    areasForeground.Add(new List<Area>());
                }

                List<Excel.Range> sourceListCellsBackground = new List<Excel.Range>();
                List<Excel.Range> sourceListCellsForeground = new List<Excel.Range>();

                // Holds runs of true entries for a vector condition and stays empty for scalars
                // and matrices.
                List<Tuple<int,int>> conditionCells = new List<Tuple<int, int>>();

                if (condition.IsArray)
                {
                    //minimal areas
                    conditionCells = AnalyseCondition(condition);
                }
                
                
                // A non-empty list means the source was grouped. Areas are built, then cut by the
                // condition, then turned into rules, in that order because each step works on the
                // lists the step before produced.
                if (sourceListBackground.Count > 0)
                {
                    //then we break target range to smaller range to apply
                    BreakTargetToAreas(worksheetSource, worksheetTarget, startRowSource, startColSource, endRowSource, endColSource, startRowTarget, startColTarget, endRowTarget, endColTarget, sourceListBackground, areasBackground, sourceListCellsBackground, true);
                    if (condition.IsArray)
                    {
                        BreakTargetToAreasWithCondition(worksheetSource, worksheetTarget, startRowSource, startColSource, endRowSource, endColSource, startRowTarget, startColTarget, endRowTarget, endColTarget, sourceListBackground, areasBackground, sourceListCellsBackground, true, condition, conditionCells);
                    }
                    ApplyFormats(areasBackground, sourceListCellsBackground, true, worksheetTarget);
                }
                else
                {
                    // In the ungrouped fallback, each target cell gets its own rule, with the
                    // source tiled by modulo. Example: for a source 3 rows high, target row offset
                    // 4 uses source row offset 1.
                    int rowsSource = endRowSource - startRowSource + 1;
                    int colsSource = endColSource - startColSource + 1;
                    int rowsTarget = endRowTarget - startRowTarget + 1;
                    int colsTarget = endColTarget - startColTarget + 1;
                    for (int rowTarget = 0; rowTarget < rowsTarget; rowTarget++)
                    {
                        for (int colTarget = 0; colTarget < colsTarget; colTarget++)
                        {
                            Excel.Range sourceCell = worksheetSource.Cells[startRowSource + rowTarget % rowsSource + 1, startColSource + colTarget % colsSource + 1];
                            Excel.Range targetCell = worksheetTarget.Cells[startRowTarget + rowTarget + 1, startColTarget + colTarget + 1];
                            if (condition.IsArray)
                            {
                                // Cells where the array condition is false get no rule, while a
                                // scalar condition gives every target cell a rule.
                                if (condition.GetBool(rowTarget, colTarget))
                                {
                                    if (condition.GetBool(rowTarget, colTarget))
                                    {
                                        //background
                                        ModifyFormatBackground(sourceCell, GetNewFormatCondition(targetCell, formulaCell));
                                    }
                                }
                            }
                            else
                            {
                                ModifyFormatBackground(sourceCell, GetNewFormatCondition(targetCell, formulaCell));
                            }
                        }
                    }
                }

                if (sourceListForeground.Count > 0)
                {
                    // Foreground repeats the same steps with its own lists and source cells.
                    BreakTargetToAreas(worksheetSource, worksheetTarget, startRowSource, startColSource, endRowSource, endColSource, startRowTarget, startColTarget, endRowTarget, endColTarget, sourceListForeground, areasForeground, sourceListCellsForeground, false);
                    if (condition.IsArray)
                    {
                        BreakTargetToAreasWithCondition(worksheetSource, worksheetTarget, startRowSource, startColSource, endRowSource, endColSource, startRowTarget, startColTarget, endRowTarget, endColTarget, sourceListForeground, areasForeground, sourceListCellsForeground, false, condition, conditionCells);
                    }
                    ApplyFormats(areasForeground, sourceListCellsForeground, false, worksheetTarget);
                }
                else
                {
                    // This is the same per-cell fallback for foreground formatting, taken when the
                    // foreground analysis found no groups.
                    int rowsSource = endRowSource - startRowSource + 1;
                    int colsSource = endColSource - startColSource + 1;
                    int rowsTarget = endRowTarget - startRowTarget + 1;
                    int colsTarget = endColTarget - startColTarget + 1;
                    for (int rowTarget = 0; rowTarget < rowsTarget; rowTarget++)
                    {
                        for (int colTarget = 0; colTarget < colsTarget; colTarget++)
                        {
                            Excel.Range sourceCell = worksheetSource.Cells[startRowSource + rowTarget % rowsSource + 1, startColSource + colTarget % colsSource + 1];
                            Excel.Range targetCell = worksheetTarget.Cells[startRowTarget + rowTarget + 1, startColTarget + colTarget + 1];
                            if (condition.IsArray)
                            {
                                if (condition.GetBool(rowTarget, colTarget))
                                {
                                    if (condition.GetBool(rowTarget, colTarget))
                                    {
                                        //foreground
                                        ModifyFormatForeground(sourceCell, GetNewFormatCondition(targetCell, formulaCell));
                                    }
                                }
                            }
                            else
                            {
                                ModifyFormatForeground(sourceCell, GetNewFormatCondition(targetCell, formulaCell));
                            }
                        }
                    }
                }

                return ErrorCode.Success;
            }
            catch (Exception exc)
            {
                // Any exception is logged here and reported as UnknownException by the return
                // below.
                Logger.LogException(LogSeverity.Error, exc);
            }

            return ErrorCode.UnknownException;
        }

        /// <summary>
        /// Maps an edge index to the matching side constant from Excel.Constants, cast back to
        /// XlBordersIndex for the indexer. Left, right and top each map to their own side, and
        /// every other value, including inside and diagonal borders, returns the bottom border.
        /// </summary>
        private static Excel.Border getBorderTarget(Excel.Borders borders, Excel.XlBordersIndex edge)
        {
            if (edge == Excel.XlBordersIndex.xlEdgeLeft)
            {
                return borders[(Excel.XlBordersIndex)Excel.Constants.xlLeft];
            }
            else if (edge == Excel.XlBordersIndex.xlEdgeRight)
            {
                return borders[(Excel.XlBordersIndex)Excel.Constants.xlRight];
            }
            else if (edge == Excel.XlBordersIndex.xlEdgeTop)
            {
                return borders[(Excel.XlBordersIndex)Excel.Constants.xlTop];
            }
            else
            {
                return borders[(Excel.XlBordersIndex)Excel.Constants.xlBottom];
            }
        }
    }
}
