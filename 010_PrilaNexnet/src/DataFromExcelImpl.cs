/*
 * Imports cells from one sheet of a workbook into a native result value, in one of three ways.
 * Process either walks the sheet row by row through VisitRows, building column maps from the first
 * row with a native options call in ParseHeaders and writing each row with InsertRowToResultValue,
 * or, for an across region, grows a rectangle outward from the start cell over a lazily filled
 * CachedValues grid. ProcessPattern instead loads a tree of Block objects and their anchors from
 * two input tables. It then walks that tree with an explicit stack of State objects in Match,
 * turning the collected anchor values into result rows. ParseHeaders must run before any
 * InsertRowToResultValue call, because it sets the maps and flags that call reads. The sheet
 * handler is created in the constructor and released by Dispose.
 */
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace PrilaNex.net
{
    public class DataFromExcelImpl : IDataFromExcelImpl, IDisposable
    {
        /// <summary>
        /// Call arguments, including the native pointers wrapped below; every setting the class
        /// uses is read from here.
        /// </summary>
        private DataFromExcelArgs Args { get; }

        private Area Area => Args.Area;

        /// <summary>
        /// Without an options array there is no header matching, so the first row counts as data;
        /// HeaderType 2 gives the same result.
        /// </summary>
        private bool NoHeaders => IsOptionEmpty || Args.HeaderType == 2;
        /// <summary>
        /// True only when an options array is present and HeaderType is 1: the first row is still
        /// read as headers for ParseHeaders but is not written to the result.
        /// </summary>
        private bool ExcludeHeaders => !IsOptionEmpty && Args.HeaderType == 1;
        /// <summary>
        /// Shift between a visited row's index and its result row. It is 1 when the header row is
        /// read but excluded, so visitor row 1 becomes result row 0, and 0 otherwise.
        /// </summary>
        private int RowOffset => ExcludeHeaders ? 1 : 0;

        private ExpressionValue ResultValue { get; }
        private ExpressionValue OptionValue { get; }
        /// <summary>
        /// Options that are missing or scalar mean a one-to-one column layout and, through
        /// NoHeaders, no header row.
        /// </summary>
        private bool IsOptionEmpty => OptionValue == null || !OptionValue.IsArray;
        private ExpressionValue BlockValue { get; }
        private ExpressionValue AnchorValue { get; }
        /// <summary>
        /// For each source column of the area, the result columns that receive its value; an empty
        /// array drops the column. Filled by ParseHeaders.
        /// </summary>
        private int[][] sourceToResultColumns { get; set; }
        private List<string> Headers { get; set; } = new List<string>();
        /// <summary>
        /// How many result rows one source data row expands into: the longest source list of any
        /// result column, and at least 1. For example, a result column fed by three sources gives
        /// 3.
        /// </summary>
        private int rowsPerSrcRow;
        private bool hasMetaFields;
        private bool hasMultiMatch;
        /// <summary>
        /// Zero-based sheet row of the latest non-blank row seen while discarding blanks, read back
        /// for the row meta field.
        /// </summary>
        private int discardBlanksSourceRow;
        /// <summary>
        /// For each result column, its (source index, kind) pairs from the native options call.
        /// Kind 's' marks a meta field, 'h' and 'v' mark a header or value column of a multi-match,
        /// and the one-to-one layout uses '\0'.
        /// </summary>
        private ValueTuple<int, char>[][] resultToSourceColumns;
        private bool disposedValue;
        private IDataFromX DataFromX { get; }

        /// <summary>
        /// Checked only at the end of Process; when true, the call ends with error -21010 naming
        /// the sheet as hidden.
        /// </summary>
        public bool HiddenSheetCheck { get; set; }

        /// <summary>
        /// Block and anchor pointers are optional and only ProcessPattern reads them, so they stay
        /// null when zero. The handler is created last because CreateHandler reads Args through the
        /// property set above.
        /// </summary>
        public DataFromExcelImpl(DataFromExcelArgs args)
        {
            Args = args;
            ResultValue = new ExpressionValue(Args.ValuePtr);
            OptionValue = new ExpressionValue(Args.OptionsPtr);
            if (Args.BlockPtr != IntPtr.Zero)
            {
                BlockValue = new ExpressionValue(Args.BlockPtr);
            }
            if (Args.AnchorPtr != IntPtr.Zero)
            {
                AnchorValue = new ExpressionValue(Args.AnchorPtr);
            }
            DataFromX = CreateHandler(this);
        }

        /// <summary>
        /// Opens the sheet by name when the sheet argument holds a string, or by number when it
        /// holds a double, truncated toward zero by the cast (3.7 opens sheet 3). Any other scalar,
        /// such as a blank, raises -21013 as a reference error.
        /// </summary>
        private IDataFromX CreateHandler(IDataFromExcelImpl instance)
        {
            var sheetIndexOrName = new ExpressionValue(Args.SheetIndexOrNamePtr)
                .ScalarValue;
            if (sheetIndexOrName is string)
            {
                return IDataFromXMethods.CreateHandler(instance, Args.FilePath, Args.Password,
                    sheetIndexOrName as string, Args.FileType,
                    retry: true, CreateHandlerSource.DataFromExcel);
            }
            else if (sheetIndexOrName is double)
            {
                return IDataFromXMethods.CreateHandler(instance, Args.FilePath, Args.Password,
                    (int) (double) sheetIndexOrName, Args.FileType,
                    retry: true, CreateHandlerSource.DataFromExcel);
            }

            throw new FunctionStatusException(-21013,
                "Sheet name or number must be provided", ErrorType.ReferenceError);
        }

        /// <summary>
        /// Builds both column maps and the meta flags. Process calls it once, on the first visited
        /// row, before that row is inserted. Without options it sets a one-to-one layout. Otherwise
        /// it hands the header texts and the option array to the native _processOptions call and
        /// reads back two sequences: one entry per source column and one per result column.
        /// </summary>
        private void ParseHeaders(string[] headerStrs)
        {
            rowsPerSrcRow = 1;
            hasMetaFields = false;
            hasMultiMatch = false;
            // The forward map is indexed by area column and the reverse map by result column; with
            // options, the result is as wide as the option array.
            sourceToResultColumns = new int[Area.Cols][];
            resultToSourceColumns = new ValueTuple<int, char>[IsOptionEmpty ? Area.Cols : OptionValue.Cols][];
            if (IsOptionEmpty)
            {
                for (var i = 0; i < Area.Cols; i++)
                {
                    // One-to-one layout: source column i goes only to result column i, so
                    // rowsPerSrcRow stays 1 and there are no meta or multi-match columns.
                    sourceToResultColumns[i] = new[] {i};
                    resultToSourceColumns[i] = new[] {new ValueTuple<int, char>(i, '\0')};
                }

                return;
            }

            for (var i = 0; i < Area.Cols; i++)
            {
                // Default to no targets, so a source column that the native call leaves unmapped
                // is dropped from the result.
                sourceToResultColumns[i] = Array.Empty<int>();
            }

            for (var i = 0; i < OptionValue.Cols; i++)
            {
                // Likewise, a result column that the meta sequence does not describe gets no meta
                // or multi-match writes.
                resultToSourceColumns[i] = Array.Empty<ValueTuple<int, char>>();
            }

            using var headerValue = new ExpressionValue();
            using var metaValue = new ExpressionValue();
            using var XOutValue = new ExpressionValue();

            // One-row array of header texts for the native call. Null texts become empty strings
            // there, while Headers keeps them as they are; Headers is later indexed by source
            // column to label 'h' and 'v' columns.
            headerValue.ConvertToArray(1, headerStrs.Length);
            for (var i = 0; i < headerStrs.Length; i++)
            {
                headerValue.SetArrayCellValue(0, i, headerStrs[i] ?? "");
                Headers.Add(headerStrs[i]);
            }

            // The native option processing fills XOutValue and metaValue; the flag before them
            // tells it whether the texts are real headers.
            PrilaNexNative._processOptions(
                Args.NativeArgsPtr,
                Args.FilePath,
                Args.SheetNameOrNumber,
                Args.IsFirstFile ? 1 : 0,
                Area.StartRow,
                Area.StartCol,
                OptionValue.Address,
                headerValue.Address,
                !NoHeaders ? 1 : 0,
                XOutValue.Address,
                metaValue.Address
            );

            XOutValue.Update();
            metaValue.Update();

            var XOut = XOutValue.Sequence;
            // With no forward map the method returns early: every source column stays unmapped and
            // the meta sequence is not read, so the flags keep their reset values.
            if (XOut == null)
            {
                return;
            }

            // Entries beyond the area width are ignored.
            var n = Math.Min(XOut.Length, sourceToResultColumns.Length);
            for (var i = 0; i < n; i++)
            {
                var X = XOut[i];
                if (X.IsArray)
                {
                    var targetCols = sourceToResultColumns[i] = new int[X.Cols];
                    for (var j = 0; j < X.Cols; j++)
                    {
                        // Each entry is a one-row array of result column indices held as doubles;
                        // for example, [0, 2] sends this source column to result columns 0 and 2.
                        targetCols[j] = (int) (double) X.GetArrayCellValue(0, j);
                    }
                }
            }

            var metaValues = metaValue.Sequence;
            // Each meta entry is a two-row array for one result column: row 0 holds source indices
            // or negative meta codes, and row 1 holds the kind as a character code.
            for (var i = 0; i < metaValues.Length; i++)
            {
                var val = metaValues[i];
                if (val.IsArray)
                {
                    var metaCols = resultToSourceColumns[i] = new ValueTuple<int, char>[val.Cols];
                    // The widest meta list sets the row expansion: a result column with sources at
                    // 2, 3 and 4 makes every data row produce three result rows.
                    rowsPerSrcRow = Math.Max(rowsPerSrcRow, metaCols.Length);
                    for (var j = 0; j < val.Cols; j++)
                    {
                        var x = (int) (double) val.GetArrayCellValue(0, j);
                        var c = (char) (ushort) (double) val.GetArrayCellValue(1, j);
                        if (c == 's')
                        {
                            // Set by any 's' entry, but InsertRowToResultValue fills a meta column
                            // only when its first entry is 's'.
                            hasMetaFields = true;
                        }
                        else if (c is 'h' or 'v')
                        {
                            hasMultiMatch = true;
                        }

                        metaCols[j] = new ValueTuple<int, char>(x, c);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one visited row at the result position worked out from its index. A header row
        /// kept in the result takes a single row (elAtATime). Every data row takes a block of
        /// rowsPerSrcRow rows, each holding a copy of the mapped values, and meta and multi-match
        /// columns are then filled for each row of the block.
        /// </summary>
        private void InsertRowToResultValue(int rowIndex, object[] rowVals)
        {
            var resultOffset = 0;
            var elAtATime = true;
            // With no header row in the result, data row k starts at k * rowsPerSrcRow; for
            // example, with 3 rows per source row, k = 2 starts at row 6.
            if (NoHeaders || ExcludeHeaders)
            {
                elAtATime = false;
                resultOffset = rowIndex * rowsPerSrcRow;
            }
            else if (rowIndex > 0)
            {
                elAtATime = false;
                resultOffset = (rowsPerSrcRow * (rowIndex - 1)) + 1;
            }

            var outerLoopSize = elAtATime ? 1 : rowsPerSrcRow;
            // Grow the result first, so every row of the block exists before its cells are set.
            EnsureResultValueSize(resultOffset + outerLoopSize);
            for (var n = 0; n < outerLoopSize; n++)
            {
                for (var i = 0; i < rowVals.Length; i++)
                {
                    var val = rowVals[i];
                    // Blank source cells are not written, so those result cells keep whatever the
                    // grown rows hold.
                    if (!Aux.IsCellBlank(val))
                    {
                        foreach (var j in sourceToResultColumns[i])
                        {
                            ResultValue.SetArrayCellValue(resultOffset + n, j, val);
                        }
                    }
                }

                if (hasMetaFields)
                {
                    for (var j = 0; j < ResultValue.Cols; j++)
                    {
                        var sources = resultToSourceColumns[j];
                        // Only columns whose first source is a meta entry are filled here, and
                        // that entry's index picks the field.
                        if (sources.Length == 0 || sources[0].Item2 != 's')
                        {
                            continue;
                        }

                        // Codes: -1 file name, -2 file path, -3 one-based sheet row, -4 actual
                        // sheet name. The header row gets a label instead of the value, and any
                        // other code writes nothing.
                        switch (sources[0].Item1)
                        {
                            case -1:
                                ResultValue.SetArrayCellValue(resultOffset + n, j,
                                    elAtATime ? "filename" : Args.FileName);
                                break;

                            case -2:
                                ResultValue.SetArrayCellValue(resultOffset + n, j,
                                    elAtATime ? "filepath" : Args.FilePath);
                                break;

                            case -3:
                                // The row number is worked back from the index: with StartRow 4
                                // and an excluded header, index 0 came from sheet row 5 and gives
                                // 0 + 1 + 4 + 1 = 6, the one-based row. When blank rows are
                                // discarded the index no longer tracks the sheet, so the row saved
                                // by the visitor is used instead.
                                ResultValue.SetArrayCellValue(resultOffset + n, j,
                                    elAtATime ? "row" : (object) (double) (Args.DiscardBlankRows ? discardBlanksSourceRow + 1 : rowIndex + RowOffset + Area.StartRow + 1));
                                break;

                            case -4:
                                ResultValue.SetArrayCellValue(resultOffset + n, j,
                                    elAtATime ? "sheetname" : DataFromX.ActualSheetName);
                                break;
                        }
                    }
                }
            }

            // The multi-match pass runs after the whole block is filled and overwrites the 'h' and
            // 'v' columns.
            if (!hasMultiMatch)
            {
                return;
            }

            for (var i = 0; i < resultToSourceColumns.Length; i++)
            {
                var sources = resultToSourceColumns[i];
                if (sources.Length == 0)
                {
                    continue;
                }

                // Header column: the header row gets the first source's header name. In a data
                // row, block row j gets the header name of source j, so the block lists each
                // matched header once.
                if (sources[0].Item2 == 'h')
                {
                    if (elAtATime)
                    {
                        ResultValue.SetArrayCellValue(resultOffset, i, Headers[sources[0].Item1]);
                    }
                    else
                    {
                        for (var j = 0; j < sources.Length; j++)
                        {
                            ResultValue.SetArrayCellValue(resultOffset + j, i, Headers[sources[j].Item1]);
                        }
                    }
                }
                else if (sources[0].Item2 == 'v')
                {
                    // Value column: the header row gets the first header name plus " value", and
                    // in a data row block row j gets the cell of source j. Paired with an 'h'
                    // column over the same sources, this turns one wide row into one row per
                    // matched column.
                    if (elAtATime)
                    {
                        ResultValue.SetArrayCellValue(resultOffset, i, Headers[sources[0].Item1] + " value");

                    }
                    else
                    {
                        for (var j = 0; j < sources.Length; j++)
                        {
                            ResultValue.SetArrayCellValue(resultOffset + j, i, rowVals[sources[j].Item1]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Appends rows one at a time until the result has at least the requested count. It never
        /// removes rows, so a smaller request does nothing.
        /// </summary>
        private void EnsureResultValueSize(int rows)
        {
            while (rows > ResultValue.Rows)
            {
                ResultValue.AppendRow();
            }
        }

        /// <summary>
        /// Cell visitor shared by both row walks. Cells left of the area are skipped, the first
        /// cell right of it ends the row, and the rest are stored at their offset within the area
        /// (column StartCol + 2 goes to slot 2).
        /// </summary>
        private VisitCommand ProcessCellsInRow(int col, object val, string text, RowData rowData)
        {
            if (col < Area.StartCol)
            {
                return VisitCommand.NEXT_CELL;
            }

            if (col > Area.EndCol)
            {
                return VisitCommand.NEXT_ROW;
            }

            rowData.Insert(col - Area.StartCol, val, text);
            return VisitCommand.NEXT_CELL;
        }

        /// <summary>
        /// Walks rows with three callbacks, at row start, per cell and at row end. Only non-blank
        /// rows reach the visitor, numbered 0, 1, 2 in order of appearance, so the result rows have
        /// no gaps.
        /// </summary>
        private void VisitRowsDiscardBlanks(Action<int, RowData> rowVisitor)
        {
            var rowData = new RowData(Area.Cols);
            var nonBlankCount = 0;
            DataFromX.VisitCells(true, 
                r =>
                {
                    // Rows above the area are passed over. Without a region, a row-bounded area
                    // stops the whole walk once it is past its last row.
                    if (r < Area.StartRow) return VisitCommand.NEXT_ROW;
                    if (!Args.HasRegion && Area.IsRowBounded && r > Area.EndRow) return VisitCommand.ABORT;
                    // The buffer is reused, so it is cleared at each row start before any cells
                    // arrive.
                    rowData.Clean();
                    return VisitCommand.NEXT_CELL;
                },
                (r, c, v, t) => ProcessCellsInRow(c, v, t, rowData),
                r =>
                {
                    if (rowData.IsBlank) return VisitCommand.NEXT_ROW;
                    discardBlanksSourceRow = r;
                    rowVisitor(nonBlankCount++, rowData);
                    // MaxDataRows counts rows after an excluded header: with MaxDataRows 10 and an
                    // excluded header, the walk stops after 11 non-blank rows.
                    if (Args.MaxDataRows > 0 && nonBlankCount - RowOffset >= Args.MaxDataRows)
                    {
                        return VisitCommand.ABORT;
                    }

                    return VisitCommand.NEXT_ROW;
                });
        }

        /// <summary>
        /// Walks rows the same way but keeps blank rows and passes each row's distance from
        /// StartRow as its index. A row number that is never visited therefore leaves a gap, which
        /// is filled when the result grows.
        /// </summary>
        private void VisitRowsBasic(Action<int, RowData> rowVisitor)
        {
            var rowData = new RowData(Area.Cols);
            var lastRow = -1;
            DataFromX.VisitCells(true,
                r =>
                {
                    if (r < Area.StartRow) return VisitCommand.NEXT_ROW;
                    if (!Args.HasRegion && Area.IsRowBounded && r > Area.EndRow) return VisitCommand.ABORT;
                    // In a region, the first jump in row numbers ends the walk, so the region is
                    // one contiguous run of rows.
                    if (Args.HasRegion && lastRow >= 0 && lastRow + 1 < r) return VisitCommand.ABORT;
                    // Stop before reading a row past the limit. With StartRow 0, an excluded
                    // header and MaxDataRows 2, row 3 gives 3 - 1 + 1 = 3, which is more than 2.
                    if (Args.MaxDataRows > 0 && r - (Area.StartRow  + RowOffset)+ 1 > Args.MaxDataRows) return VisitCommand.ABORT;
                    rowData.Clean();
                    return VisitCommand.NEXT_CELL;
                },
                (r, c, v, t) => ProcessCellsInRow(c, v, t, rowData),
                r =>
                {
                    if (Args.HasRegion)
                    {
                        // A region ends at its first blank row, and also when the first row to
                        // arrive here is not the start row.
                        if (rowData.IsBlank || (lastRow < 0 && r > Area.StartRow))
                        {
                            return VisitCommand.ABORT;
                        }

                    }

                    rowVisitor(r - Area.StartRow, rowData);

                    lastRow = r;

                    // The same limit is checked after the row is handed over, so the walk ends
                    // without opening another row; in the example above, row 2 gives 2 - 1 + 1 =
                    // 2.
                    if (Args.MaxDataRows > 0 && r - (Area.StartRow + RowOffset) + 1 >= Args.MaxDataRows)
                    {
                        return VisitCommand.ABORT;
                    }

                    return VisitCommand.NEXT_ROW;
                });
        }

        private void VisitRows(Action<int, RowData> rowVisitor)
        {
            // The discarding walk applies no region rules beyond the row bound.
            if (Args.DiscardBlankRows)
            {
                VisitRowsDiscardBlanks(rowVisitor);
                return;
            }

            VisitRowsBasic(rowVisitor);
        }
        
        /// <summary>
        /// Per-row buffer sized to the area width. Values start null and texts start empty, and
        /// Clean restores that state, so a cell absent from the row reads as blank.
        /// </summary>
        private class RowData
        {
            public object[] Vals { get; }
            public string[] Texts { get; }
            public bool IsBlank => Aux.IsRowBlank(Vals);

            public RowData(int colSize)
            {
                Vals = new object[colSize];
                // Texts never hold null, which lets ParseHeaders and the header row use them
                // directly.
                Texts = Enumerable.Repeat(string.Empty, colSize).ToArray();
            }

            public void Insert(int index, object val, string text)
            {
                Vals[index] = val;
                Texts[index] = text ?? string.Empty;
            }

            public void Clean()
            {
                for (var i = 0; i < Vals.Length; i++)
                {
                    Vals[i] = null;
                    Texts[i] = string.Empty;
                }
            }
        }

        /// <summary>
        /// One cached cell; the default, with both fields null, stands for a cell the source never
        /// produced.
        /// </summary>
        private struct CachedCellValue
        {
            public object Value;
            public string Text;
        }

        /// <summary>
        /// Random-access view over a single forward-only cell enumeration. Every cell read is kept
        /// in a jagged list of rows, so earlier cells are served from memory. A request past the
        /// loaded cells pulls more from the enumerator until it reaches or passes the requested
        /// position. Filling by appending relies on cells arriving in row order and, within a row,
        /// by rising column.
        /// </summary>
        private class CachedValues
        {
            IDataFromX source;
            System.Collections.Generic.IEnumerator<XCellInfo> e;

            public CachedValues(IDataFromX source)
            {
                this.source = source;
                e = source.GetCells(true).GetEnumerator();
            }

            List<List<CachedCellValue>> Values = new List<List<CachedCellValue>>();

            public CachedCellValue this[int row, int col]
            {
                get
                {   
                    CachedCellValue cachedCellValue = default(CachedCellValue);
                    CachedCellValue emptyCellValue = default(CachedCellValue);
                    XCellInfo data;
                    List<CachedCellValue> emptyList = new List<CachedCellValue>();

                    // Cache hit: the row is before the last loaded row, or it is the last row and
                    // the column is already loaded. In a finished row, a column past its end is a
                    // blank cell; for example, with rows 0 to 2 loaded, (1, 9) past row 1's end
                    // returns the default.
                    if(row < Values.Count - 1 || (row == Values.Count - 1  && col < Values[row].Count))
                    {
                        if(col < Values[row].Count)
                            return Values[row][col];
                        return emptyCellValue;
                    }

                    while(e.MoveNext())
                    {
                        data = e.Current;
                        cachedCellValue.Value = data.Value;
                        cachedCellValue.Text = data.Text;
                        
                        // Add empty rows up to the incoming cell's row; ToList gives each a fresh
                        // list, so the rows never share storage.
                        while(data.Row - Values.Count >= 0)
                        {
                            Values.Add(emptyList.ToList());
                        }

                        // Pad the row with empty cells up to the incoming column, so that list
                        // position equals column index.
                        while(data.Col - Values[data.Row].Count > 0)
                        {
                            Values[data.Row].Add(emptyCellValue);
                        }

                        Values[data.Row].Add(cachedCellValue);

                        // Stop once the enumerator has reached the requested row at or past the
                        // column, or has moved to a later row; the requested cell is then either
                        // loaded or blank.
                        if((col <= data.Col && row <= data.Row) || row < data.Row)
                        {
                            if(row < Values.Count && col < Values[row].Count)
                                return Values[row][col];
                            return emptyCellValue;
                        }
                    }

                    // The enumerator ran out before reaching the position. The value is the
                    // sentinel and the text stays null, so the cell also reads as blank.
                    emptyCellValue.Value = EndOfFileSentinel;
                    return emptyCellValue;
                }
            }
        }

        private class State
        {
            /*
                State objects represent the progress through the recursive pattern
                matching.
                Block attributes can be found in the Block class definition.
                ------

                The remaining attributes are stored state, indicated in their names.
            */
            public Block Block; 
            /// <summary>
            /// Sibling block most recently pushed as an alternative from this state; cleared after
            /// each accepted match.
            /// </summary>
            public Block LastSibling;
            /// <summary>
            /// Origin the absolute anchor search starts from; it moves past each accepted match
            /// along the block's repeat direction.
            /// </summary>
            public int RowIndex;
            public int ColIndex;
            /// <summary>
            /// Extent of the accepted matches, summed along the repeat direction and taken as a
            /// maximum across it.
            /// </summary>
            public int TotalHeight;
            public int TotalWidth;
            /// <summary>
            /// Position the children start from, copied from the matched position before each child
            /// is pushed.
            /// </summary>
            public int ChildRowIndex;
            public int ChildColIndex;
            /// <summary>
            /// The parent's matched position at the time this state was created.
            /// </summary>
            public int ParentRowIndex;
            public int ParentColIndex;
            /// <summary>
            /// Top-left cell where the absolute anchors matched, written by MatchAbsoluteAnchors.
            /// </summary>
            public int CurrentRowIndex;
            public int CurrentColIndex;
            public State Source;//The sibling that set this state to the next match path attempt
            /// <summary>
            /// Builds the state for the next child after LastChildIndex. It starts at the child
            /// position and is seeded with a copy of this state's anchor values. The caller must
            /// then advance LastChildIndex, or the same child is built again.
            /// </summary>
            public State ChildState()
            {
                var b = Block.Children[LastChildIndex + 1];
                var state = new State
                {
                    Block = b,
                    ParentRowIndex = CurrentRowIndex,
                    RowIndex = ChildRowIndex,
                    ParentColIndex = CurrentColIndex,
                    ColIndex = ChildColIndex,
                    ReqdAction = RequiredAction.MatchAbsoluteAnchors,
                    ParentState = this,
                    AnchorValues = AnchorValues.ToList(),
                    VisitedParent = LastChildIndex == -1
                };
                
                return state;
            }
            /// <summary>
            /// Accepted matches so far, compared against AllowedRepetitions.
            /// </summary>
            public int Repetitions;
            public RequiredAction ReqdAction;
            public bool VisitedParent;
            public State ParentState; //Getting the parent isn't required, but convenient

            /// <summary>
            /// -1 before any child is pushed; it is also reset after each match.
            /// </summary>
            public int LastChildIndex = -1;
            /// <summary>
            /// Rows handed up by children that still wait on this block's own checks; Final holds
            /// rows ready to pass to the parent or to the overall result.
            /// </summary>
            public List<List<object>> Results = new List<List<object>>();
            public List<List<object>> Final = new List<List<object>>();
            /// <summary>
            /// Values captured by anchors along the path; a leaf turns a copy of them into one
            /// output row.
            /// </summary>
            public List<object> AnchorValues = new List<object>();
        }

        /// <summary>
        /// Inclusive integer range; bounds left unset mean 0 to int.MaxValue.
        /// </summary>
        private class Interval
        {
            public int Min;
            public int Max = int.MaxValue;
        }

        private class Block
        {
            /*
                Block objects represent the hierarchy of the pattern, with each
                node containing attributes that describe conditions that are used
                for matching the block.
                State objects are used to walk the Block tree.
            */
            public Block Parent { get; set; }
            /// <summary>
            /// Next child of the same parent, or null for the last child and for a block without a
            /// parent.
            /// </summary>
            public Block NextSibling
            {
                get
                    {
                        if (Parent == null)
                        {
                            return null;
                        }
                        else
                        {
                            if (Index + 1 < Parent.Children.Count)
                            {
                                return Parent.Children[Index + 1];
                            }
                            else
                            {
                                return null;
                            }
                        }
                    }
            }
            /// <summary>
            /// Position among the parent's children, set by LoadPattern.
            /// </summary>
            public int Index { get; set; }
 			/// <summary>
 			/// One-based offset range of the first match from the search origin: Min 1 means the
 			/// origin itself.
 			/// </summary>
 			public Interval StartRow { get; } = new Interval();
            public Interval StartCol { get; } = new Interval();
            /// <summary>
            /// Offset range from the end of the previous match for later repetitions, applied along
            /// RepeatDir only.
            /// </summary>
            public Interval Gap { get; } = new Interval();
            /// <summary>
            /// How many times in succession the block may match.
            /// </summary>
            public Interval AllowedRepetitions { get; } = new Interval();
            public Direction RepeatDir;
            public Direction ChildStacking;
            public List<Block> Children { get; } = new List<Block>();
            /// <summary>
            /// Absolute anchors are checked at each candidate position; RelativeAnchors are checked
            /// from the matched position once the children have matched.
            /// </summary>
            public List<Anchor> Anchors { get; } = new List<Anchor>();
            public List<Anchor> RelativeAnchors { get; } = new List<Anchor>();
        }

        /// <summary>
        /// Condition on one cell at a one-based offset from a block's matched position; the
        /// defaults, 1 and 1, point at that position itself.
        /// </summary>
        private class Anchor
        {
            public int RowPos = 1;
            public int ColPos = 1;
            public AnchorConditionType ConditionType;
            public string ConditionValue;
        }

        /// <summary>
        /// Names in the anchor table that match none of these fall back to Text.
        /// </summary>
        private enum AnchorConditionType
        {
            Text,
            Regex,
            Number,
            Blank
        }

        private enum Direction
        {
            None,
            Horizontal,
            Vertical
        }

        /// <summary>
        /// Next step for the state on top of the stack; Match performs one step on each pass of its
        /// loop.
        /// </summary>
        private enum RequiredAction
        {
            MatchAbsoluteAnchors,
            VisitChildren,
            MatchRelativeAnchors,
            EvaluateAlternatives,
            PopOnFailedMatch,
            AcceptMatch,
            AcceptAlternative
        };

        /// <summary>
        /// Fills the result by one of two paths: an across region, whose extent is found by
        /// scanning outward from the start cell, or a row walk that maps columns through the
        /// options. Both paths end with the hidden sheet check.
        /// </summary>
        public void Process()
        {
            if (Args.HasRegion && Args.IsRegionAcross)
            {
                // The across scan copies raw cells, so header based matching is refused.
                if(!NoHeaders)
                    throw new FunctionStatusException(-21012,
                        "Header based matching is not supported with RegionAcross",
                        ErrorType.ReferenceError);
                var cachedValues = new CachedValues(DataFromX);
                var height = 0;
                var width = 0;
                ProcessRegionAcross(cachedValues, Args.Area.StartRow, Args.Area.StartCol, ref height, ref width);
                // A zero dimension means the start cell was blank. The result is set to an error
                // value, then a reference error names the start cell as a one-based address.
                if(height == 0 || width == 0)
                {
                    ResultValue.SetScalarValue(default(ErrorType).ToErrorWrapper());
                    throw new FunctionStatusException(21009, "No data was found because the starting cell " + ReferenceHelpers.RowColToAddress(Area.StartRow + 1, Area.StartCol + 1) + " in " + StructuredMessage.FilePath(Args.FilePath) + " was blank", ErrorType.ReferenceError);
                }
                ResultValue.ConvertToArray(height, width, false, false);
                for(var i = 0; i < height; i++)
                {
                    // Cancellation and progress are checked every 1000 rows, on rows 0, 1000, 2000
                    // and so on.
                    if(i % 1000 == 0) PrilaNexNative._checkCancellationAndReportProgress(Args.NativeArgsPtr);
                    for(var j = 0; j < width; j++)
                    {
                        ResultValue.SetArrayCellValue(i, j, cachedValues[Args.Area.StartRow + i, Args.Area.StartCol + j].Value);
                    }
                }
            }
            else
            {
                // The width is fixed here, from the area or the option array, and rows are added
                // as they arrive.
                ResultValue.ConvertToArray(0, IsOptionEmpty ? Area.Cols : OptionValue.Cols, true, false);
                var skip = false;
                var firstRow = true;
                VisitRows(
                    (rowIndex, rowData) =>
                    {
                        if (rowIndex % 1000 == 0) PrilaNexNative._checkCancellationAndReportProgress(Args.NativeArgsPtr);
                        // Once the header row is found missing, the rest of the walk is ignored.
                        if (skip) return;
                        // Headers are expected but the first visited row is not row 0, so there is
                        // no header row to match. For example, with the area starting at row 5 and
                        // the first visited row at 7, the index is 2 and nothing is imported. The
                        // discarding walk always starts at 0, so this happens only in the basic
                        // walk.
                        if (rowIndex > 0 && firstRow && !NoHeaders)
                        {
                            skip = true;
                            return;
                        }

                        if (rowIndex == 0)
                        {
                            // The first row's texts feed ParseHeaders whether or not they end up
                            // in the result.
                            ParseHeaders(rowData.Texts);
                            if (!ExcludeHeaders)
                            {
                                // With headers the row goes in as text; without them it is the
                                // first data row and goes in as values.
                                InsertRowToResultValue(0, !NoHeaders ? rowData.Texts : rowData.Vals);
                            }
                        }
                        else
                        {
                            if (firstRow)
                            {
                                // Reached only without headers, since the header case was skipped
                                // above; the native call gets one empty name per column.
                                ParseHeaders(rowData.Texts.Select(s => "").ToArray());
                            }
                            // Subtracting the offset puts the first data row after an excluded
                            // header at result row 0.
                            InsertRowToResultValue(rowIndex - RowOffset, rowData.Vals);
                        }

                        firstRow = false;
                    });

                // The basic walk without a region pads the result to the bounded area's full
                // height, minus an excluded header and capped by MaxDataRows, so trailing blank
                // rows still appear. A 10-row area with an excluded header gives 9 rows, or 5 with
                // MaxDataRows 5.
                if (!Args.HasRegion && !Args.DiscardBlankRows)
                {
                    if (Area.IsRowBounded && (NoHeaders || !firstRow))
                    {
                        if (Args.MaxDataRows > 0)
                        {
                            EnsureResultValueSize(Math.Min(Area.Rows - RowOffset, Args.MaxDataRows));
                        }
                        else
                        {
                            EnsureResultValueSize(Area.Rows - RowOffset);
                        }
                    }
                }

                // An empty result with no visited row raises -21015; an empty result after a
                // visited header-only row is left as it is.
                if (ResultValue.Rows == 0)
                {
                    if (firstRow)
                    {
                        throw new FunctionStatusException(-21015,
                            FormattableString.Invariant($"No rows imported because the cells in the range {Area.FirstRowString(false)} are blank in sheet {DataFromX.SheetNameOrIndex} in {StructuredMessage.FilePath(Args.FilePath)}"));
                    }
                }
            }

            // done to raise an error, that way the partially read data will not be written
            if (HiddenSheetCheck)
            {
                throw new FunctionStatusException(-21010,
                    FormattableString.Invariant($"The sheet {DataFromX.SheetNameOrIndex} in {StructuredMessage.FilePath(Args.FilePath)} is a hidden sheet"));
            }
        }

        /// <summary>
        /// Unique object marking the end of the cell stream, compared by reference.
        /// </summary>
        private static object EndOfFileSentinel = new object();

        /// <summary>
        /// A cell is blank when either its value or its text is null, which covers padding, unread
        /// positions and the end-of-data sentinel.
        /// </summary>
        private bool _IsCellBlank(CachedValues cachedValues, int row, int col)
        {
            var cachedVal = cachedValues[row, col];
            return cachedVal.Text == null || cachedVal.Value == null;
        }
 
        /// <summary>
        /// Adds to count the length of the unbroken run of non-blank cells starting at (row, col),
        /// going down or to the right; a blank start adds nothing. For example, going down from row
        /// 5 with rows 5, 6 and 7 filled and row 8 blank, count grows by 3 and the scan stops on
        /// row 8.
        /// </summary>
        private void _CountDirection(bool isDirectionDown, CachedValues cachedValues, int row, int col, ref int count)
        {
            var prevBlanksCount = 2;
            while (!_IsCellBlank(cachedValues, row, col))
            {
                var cnt = 1;
                if (prevBlanksCount > 0)
                {
                    --prevBlanksCount;
                    var indexCount = 0;
                    var indexCountSwitch = 0;
                    while (true)
                    {
                        if (isDirectionDown) ++indexCount;
                        else ++indexCountSwitch;
                        if (_IsCellBlank(cachedValues, row + indexCount, col + indexCountSwitch)) break;
                        ++cnt;
                    }
                }

                count += cnt;
                if (isDirectionDown) row += cnt; else col += cnt;
            }
        }

        /// <summary>
        /// Grows a rectangle from (row0, col0) until the row just below it and the column just to
        /// its right are both blank. Each pass extends the height by one row plus the filled run
        /// that follows in the first column, and extends the width the same way along the first
        /// row. It then checks the cell diagonally past the corner; a filled corner clears both end
        /// flags and the loop extends again.
        /// </summary>
        private void ProcessRegionAcross(CachedValues cachedValues, int row0, int col0, ref int height, ref int width)
        {
            var i = row0;
            var j = col0;
            // A blank start cell leaves height and width at 0, which Process reports as an error.
            bool cont = _IsCellBlank(cachedValues, i, j);
            bool hEnd = false, wEnd = false;

            while(!cont)
            {
                if(!hEnd)
                {
                    ++height;
                    int count = 0;
                    _CountDirection(true, cachedValues, row0 + height, col0, ref count);
                    height += count;
                }

                if(!wEnd)
                {
                    ++width;
                    int count = 0;
                    _CountDirection(false, cachedValues, row0, col0 + width, ref count);
                    width += count;
                }

                i = row0 + height;
                j = col0 + width;
                if(_IsCellBlank(cachedValues, i, j))
                {
                    // Bottom edge: the row just below the rectangle, checked from col0 + width - 1
                    // back to col0 + 1, must be blank for the height to end.
                    if(!hEnd && width > 1)
                    {
                        hEnd = true;
                        for(var c = 1; c < width; ++c)
                        {
                            if(!_IsCellBlank(cachedValues, i, j - c))
                            {
                                hEnd = false;
                                break;
                            }
                        }
                    }

                    if(!wEnd && height > 1)
                    {
                        wEnd = true;
                        for(var c = 1; c < height; ++c)
                        {
                            if(!_IsCellBlank(cachedValues, i - c, j))
                            {
                                wEnd = false;
                                break;
                            }
                        }
                    }

                    // Stop when every dimension that is still growing has a blank edge; a
                    // dimension of 1 counts as ended. For example, a filled 3 by 3 block at the
                    // start reaches height 3 and width 3 on the first pass; its corner, bottom and
                    // right edges are blank, so the loop ends.
                    if((width == 1 || hEnd) && (height == 1 || wEnd))
                    {
                        cont = true;
                    }
                }
                else 
                {
                    // A filled corner means the data continues diagonally, so both dimensions keep
                    // growing.
                    hEnd = wEnd = false;
                }
            }
        }

        /// <summary>
        /// Scans candidate positions row by row, then column by column, for the first one where
        /// every absolute anchor of the block holds. It returns that position in i and j and
        /// appends the captured values to AnchorValues. A block without absolute anchors matches at
        /// the first candidate. When no candidate matches, i and j are set back to the origin and
        /// false is returned.
        /// </summary>
        private static bool MatchAbsoluteAnchors(Block block, CachedValues values, int rowIndex, int colIndex, ref List<object> AnchorValues, out int i, out int j, int repetitions, out bool exit, int parentRowIndex, int parentColIndex)
        {
            var matchesAbsoluteAnchors = false;
            exit = false;
            int END_SPACE_COL;
            int END_SPACE_ROW;
            int START_SPACE_COL;
            int START_SPACE_ROW;
            // After the first repetition, the window runs along the repeat direction from Gap.Min
            // to Gap.Max past the previous match, with the other coordinate fixed at the start
            // offset. Repeating vertically from row 15 with Gap 0 to 2 tries rows 15, 16 and 17.
            if(repetitions > 0)
            {
                if(block.RepeatDir == Direction.Vertical)
                {
                    START_SPACE_ROW = block.Gap.Min + rowIndex;
                    START_SPACE_COL = block.StartCol.Min + colIndex - 1;

                    END_SPACE_ROW = block.Gap.Max + rowIndex;
                    END_SPACE_COL = START_SPACE_COL;
                }
                else
                {
                    START_SPACE_ROW = block.StartRow.Min + rowIndex - 1;
                    START_SPACE_COL = block.Gap.Min + colIndex;
                    
                    END_SPACE_ROW = START_SPACE_ROW;
                    END_SPACE_COL = block.Gap.Max + colIndex;
                }
            }
            else
            {
				// First match: StartRow and StartCol give one-based offsets from the origin, so
				// Min 1 to Max 3 from row 10 tries rows 10 to 12.
				START_SPACE_ROW = block.StartRow.Min + rowIndex - 1;
				START_SPACE_COL = block.StartCol.Min + colIndex - 1;

                END_SPACE_ROW = block.StartRow.Max + rowIndex - 1;
                END_SPACE_COL = block.StartCol.Max + colIndex - 1;
            }
            
            // A negative coordinate ends the scan rather than skipping that candidate.
            for (i = START_SPACE_ROW; i <= END_SPACE_ROW && i >= 0; ++i)
            {
                for (j = START_SPACE_COL; j <= END_SPACE_COL && j >= 0; ++j)
                {
                    matchesAbsoluteAnchors = true;
                    // Captures are kept per candidate and added only when all anchors hold, so a
                    // partial match leaves AnchorValues unchanged.
                    var tempAnchors = new List<object>();
                    foreach (var anchor in block.Anchors)
                    {
                        var rowPos = i + anchor.RowPos - 1;
                        var colPos = j + anchor.ColPos - 1;
                        // Reaching the end of the data stops the whole search, and exit tells
                        // Match to unwind.
                        if(values[rowPos, colPos].Value != null && values[rowPos, colPos].Value == EndOfFileSentinel)
                        {
                            exit = true;
                            return false;
                        }
                        switch (anchor.ConditionType)
                        {
                            case AnchorConditionType.Text:
                                Regex regex = new Regex(@"^[a-zA-Z]+$");
                                // Without a value, Text requires the cell text to be ASCII letters
                                // only; with a value, the cell value must be a string equal to it.
                                if (string.IsNullOrEmpty(anchor.ConditionValue))
                                {
                                    if (!regex.IsMatch(values[rowPos, colPos].Text ?? String.Empty))
                                    {
                                        matchesAbsoluteAnchors = false;
                                    }
                                    else
                                    {
                                        tempAnchors.Add(values[rowPos, colPos].Value);
                                    }
                                }
                                else if (!anchor.ConditionValue.Equals(values[rowPos, colPos].Value))
                                {
                                    matchesAbsoluteAnchors = false;
                                }
                                else
                                {
                                    tempAnchors.Add(values[rowPos, colPos].Value);
                                }
                                break;

                            case AnchorConditionType.Regex:
                                // An empty pattern never matches. On a match the last group is
                                // captured, which is the whole match when the pattern has no
                                // groups: ID(\d+) on ID42 captures 42.
                                if (string.IsNullOrEmpty(anchor.ConditionValue))
                                {
                                    matchesAbsoluteAnchors = false;
                                }
                                else
                                {
                                    Regex _regex = new Regex(anchor.ConditionValue);
                                    if (!_regex.IsMatch(values[rowPos, colPos].Text ?? String.Empty))
                                    {
                                        matchesAbsoluteAnchors = false;
                                    }
                                    else
                                    {
                                        var match = _regex.Match(values[rowPos, colPos].Text ?? String.Empty);
                                        tempAnchors.Add(match.Groups[match.Groups.Count-1].Value);
                                    }
                                }
                                break;

                            case AnchorConditionType.Number:
                                Regex numericRegex = new Regex(@"^[0-9]+$");
                                // Without a value, Number requires the text to be digits only, so
                                // signs and decimals fail. With a value, the cell must hold a
                                // double equal to the value parsed in the invariant culture, so
                                // 2.50 matches a cell of 2.5.
                                if (string.IsNullOrEmpty(anchor.ConditionValue))
                                {
                                    if (!numericRegex.IsMatch(values[rowPos, colPos].Text ?? String.Empty))
                                    {
                                        matchesAbsoluteAnchors = false;
                                    }
                                    else
                                    {
                                        tempAnchors.Add(values[rowPos, colPos].Value);
                                    }
                                }
                                else if (!(values[rowPos, colPos].Value is double cellNumber && double.TryParse(anchor.ConditionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var anchorNumber) && cellNumber == anchorNumber))
                                {
                                    matchesAbsoluteAnchors = false;
                                }
                                else
                                {
                                    tempAnchors.Add(values[rowPos, colPos].Value);
                                }
                                break;
                            
                            case AnchorConditionType.Blank:
                                // Blank holds when the value is null or the text is empty, and it
                                // captures that value.
                                if (values[rowPos, colPos].Value != null && values[rowPos, colPos].Text != string.Empty)
                                {
                                    matchesAbsoluteAnchors = false;
                                }
                                else
                                {
                                    tempAnchors.Add(values[rowPos, colPos].Value);
                                }
                                break;
                                
                            default:
                                matchesAbsoluteAnchors = false;
                                break;
                        }

                        if (!matchesAbsoluteAnchors)
                        {
                            tempAnchors.Clear();
                            break;
                        }
                    }

                    if (matchesAbsoluteAnchors)
                    {
                        AnchorValues.AddRange(tempAnchors);
                        return true;
                    }
                }
            }
            // No candidate matched, so the origin is reported.
            i = rowIndex;
            j = colIndex;
            return matchesAbsoluteAnchors;
        }

        /// <summary>
        /// Checks a block's relative anchors at one position with the same conditions as the
        /// absolute ones. On success it replaces anchorValues with the captures; on failure it
        /// leaves the list empty. A block without children returns true at once, whatever relative
        /// anchors it has. Unlike the absolute check, it does not test for the end of the data.
        /// </summary>
        private static bool MatchRelativeAnchors(Block block, CachedValues values, int rowIndex, int colIndex, ref List<object> anchorValues)
        {
            anchorValues.Clear();
            if(block.Children.Count == 0)
            {
                return true;
            }
            
            var relAnchorsFound = true;
            var anchorVals = new List<object>();
            foreach (var anchor in block.RelativeAnchors)
            {
                var rowPos = rowIndex + anchor.RowPos - 1;
                var colPos = colIndex + anchor.ColPos - 1;
                switch (anchor.ConditionType)
                {
                    case AnchorConditionType.Text:
                        Regex regex = new Regex(@"^[a-zA-Z]+$");
                        if (string.IsNullOrEmpty(anchor.ConditionValue))
                        {
                            if (!regex.IsMatch(values[rowPos, colPos].Text ?? string.Empty))
                            {
                                relAnchorsFound = false;
                            }
                            else
                            {
                                anchorVals.Add(values[rowPos, colPos].Value);
                            }
                        }
                        else if (!anchor.ConditionValue.Equals(values[rowPos, colPos].Value))
                        {
                            relAnchorsFound = false;
                        }
                        else
                        {
                            anchorVals.Add(values[rowPos, colPos].Value);
                        }
                        
                        break;

                    case AnchorConditionType.Regex:
                        if (string.IsNullOrEmpty(anchor.ConditionValue))
                        {
                            relAnchorsFound = false;
                            break;
                        }
                        Regex _regex = new Regex(anchor.ConditionValue);
                        if (!_regex.IsMatch(values[rowPos, colPos].Text ?? string.Empty))
                        {
                            relAnchorsFound = false;
                        }
                        else
                        {
                            var match = _regex.Match(values[rowPos, colPos].Text ?? string.Empty);
                            anchorVals.Add(match.Groups[match.Groups.Count-1].Value);
                        }
                        
                        break;

                    case AnchorConditionType.Number:
                        Regex numericRegex = new Regex(@"^[0-9]+$");
                        if (string.IsNullOrEmpty(anchor.ConditionValue))
                        {
                            if (!numericRegex.IsMatch(values[rowPos, colPos].Text ?? string.Empty))
                            {
                                relAnchorsFound = false;
                            }
                            else
                            {
                                anchorVals.Add(values[rowPos, colPos].Value);
                            }
                        }
                        else if (!(values[rowPos, colPos].Value is double cellNumber && double.TryParse(anchor.ConditionValue, NumberStyles.Float, CultureInfo.InvariantCulture, out var anchorNumber) && cellNumber == anchorNumber))
                        {
                            relAnchorsFound = false;
                        }
                        else
                        {
                            anchorVals.Add(values[rowPos, colPos].Value);
                        }
                        
                        break;

                    case AnchorConditionType.Blank:
                        if (values[rowPos, colPos].Value != null && values[rowPos, colPos].Text != string.Empty)
                        {
                            relAnchorsFound = false;
                        }
                        else
                        {
                            anchorVals.Add(values[rowPos, colPos].Value);
                        }
                        break;

                    default:
                        relAnchorsFound = false;
                        break;
                }
                if (!relAnchorsFound)
                {
                    anchorVals.Clear();
                    break;
                }
            }
            anchorValues.AddRange(anchorVals);
            return relAnchorsFound;
        }

        /// <summary>
        /// The loaded pattern root is static, so it is shared by every instance and replaced by
        /// each LoadPattern call.
        /// </summary>
        private static Block block = new Block();
        private static Block childBlock = new Block();	
        /// <summary>
        /// Loads the pattern, matches it against the whole sheet from (0, 0) and writes each
        /// collected row as a result row. Rows can differ in length, so shorter ones are padded to
        /// the widest with the null error code. An empty match list raises -21008.
        /// </summary>
        public void ProcessPattern()
        {
            LoadPattern(BlockValue, AnchorValue);
            var values = new CachedValues(DataFromX);
            List<List<object>> Result = new List<List<object>>();
            Stack<State> stack = new Stack<State>();
            stack.Push(new State
            {
                Block = block,
                RowIndex = 0,
                ColIndex = 0
            });
            Match(stack, values, ref Result);
            if(Result.Count == 0)
                throw new FunctionStatusException(-21008, "Pattern does not match the input data", default(ErrorType));
            int maxCols = Result.Max(row => row.Count);
            ResultValue.ConvertToArray(Result.Count, maxCols, false, false);
            for(int row = 0; row < Result.Count; ++row)
            {
                var it = Result[row];
                int col = 0;
                for(; col < it.Count; ++col)
                {
                    ResultValue.SetArrayCellValue(row, col, it[col]);
                }
                for(; col < maxCols; ++col)
                {
                    ResultValue.SetArrayCellValue(row, col, ErrorType.NullError.ToErrorCode());
                }
            }
        }

        /// <summary>
        /// Drives the pattern match as a state machine over an explicit stack. Each pass takes the
        /// top state and performs its ReqdAction: matching anchors, pushing children, trying
        /// sibling blocks as alternatives at the same origin, accepting a match and looking for the
        /// next repetition, or popping and handing collected rows up. Rows move from a state's
        /// Results to its Final, then into the parent's Results or, at the root, into Result.
        /// </summary>
        static void Match(Stack<State> stack, CachedValues values, ref List<List<object>> Result)
        {
            // Set when an anchor cell lies past the end of the data. While it is set, each state
            // reached is forced to pop, moving its pending rows to Final, so the stack unwinds.
            bool EXIT = false;
            while (stack.Count > 0)
            {
                var state = stack.Peek();
                var block = state.Block;

                if(EXIT)
                {
					state.ReqdAction = RequiredAction.PopOnFailedMatch;
					state.Final.AddRange(state.Results.ToList());
					state.Results.Clear();
                }

                // An alternative has been accepted for this state: the state leaves the stack and
                // its rows go in front of the parent's rows.
                if(state.ReqdAction == RequiredAction.AcceptAlternative)
                {
					stack.Pop();
					
					if(state.ParentState != null)
					{
						state.ParentState.Results.InsertRange(0, state.Final.ToList());
					}
					else
					{
						Result.InsertRange(0, state.Final.ToList());
					}
                }
                else if(state.ReqdAction == RequiredAction.MatchAbsoluteAnchors)
                {
					// Captures restart from the parent's values on every attempt, so a failed
					// attempt leaves nothing behind.
					state.AnchorValues.Clear();
					if(state.ParentState != null)
					{
						state.AnchorValues.AddRange(state.ParentState.AnchorValues.ToList());
					}
					if(MatchAbsoluteAnchors(block, values, state.RowIndex, state.ColIndex, ref state.AnchorValues, out state.CurrentRowIndex, out state.CurrentColIndex, state.Repetitions, out EXIT, state.ParentRowIndex, state.ParentColIndex))
					{
						state.ReqdAction = RequiredAction.VisitChildren;
					}
					else
					{
						// Without relative anchors, nothing else checks the rows already
						// collected, so they become final before the pop.
						if(block.RelativeAnchors.Count == 0 )
						{
							state.Final.AddRange(state.Results.ToList());
							state.Results.Clear();
						}
						state.ReqdAction = RequiredAction.PopOnFailedMatch;
					}

					// At the end of the data, an alternative state stops the unwinding here, and a
					// childless state with no source hands its rows up at once.
					if(EXIT)
					{
						if(state.Source != null)
						{
                            EXIT = false;
						}
                        else if(block.Children.Count == 0)
						{
							if(state.ParentState != null)
							{
								state.ParentState.Results.AddRange(state.Final);
							}
							else
							{
								Result.AddRange(state.Final);
							}
							state.Final.Clear();
						}
					}
                }
                else if(state.ReqdAction == RequiredAction.VisitChildren)
                {
                    // Children search from where this block's anchors matched.
                    state.ChildRowIndex = state.CurrentRowIndex;
                    state.ChildColIndex = state.CurrentColIndex;

					if(block.Children.Count == 0)
					{
						state.ReqdAction = RequiredAction.EvaluateAlternatives;
					}
					else if(state.LastChildIndex + 1 < block.Children.Count)
					{
                        // Push the next child before advancing LastChildIndex, because ChildState
                        // reads the old value.
                        stack.Push(state.ChildState());
						state.LastChildIndex = state.LastChildIndex + 1;
                    }
					else if(block.RelativeAnchors.Count > 0)
					{
						// Once all children have run, the relative anchors are checked next, if
						// there are any.
						state.ReqdAction = RequiredAction.MatchRelativeAnchors;
					}
					else
					{
						// With no relative anchors, the children's rows are accepted as they are.
						state.Final.AddRange(state.Results.ToList());
						state.ReqdAction = RequiredAction.EvaluateAlternatives;
                        state.Results.Clear();
					}
                }
                else if(state.ReqdAction == RequiredAction.MatchRelativeAnchors)
                {
                    List<object> tempAnch = new List<object>();
                    // Relative anchors are read from the matched position, and their captures are
                    // appended to every collected row. A pass also settles the alternative that
                    // led here.
                    if(MatchRelativeAnchors(block, values, state.CurrentRowIndex, state.CurrentColIndex, ref tempAnch))
                    {
                        if(state.Source != null)
                        {
                            state.Source.ReqdAction = RequiredAction.AcceptAlternative;
                        }
                        state.ReqdAction = RequiredAction.AcceptMatch;
                        foreach(var listvalues in state.Results)
                        {
                            listvalues.AddRange(tempAnch);
                        }
                        
                        state.Final.AddRange(state.Results.ToList());
                        state.Results.Clear();
                    }
                    else
                    {
                        state.ReqdAction = RequiredAction.PopOnFailedMatch;
                    }
                }
                else if(state.ReqdAction == RequiredAction.EvaluateAlternatives)
                {
					// Below the minimum, the block must repeat again before any alternatives are
					// tried.
					if(state.Repetitions < block.AllowedRepetitions.Min)
					{
						state.ReqdAction = RequiredAction.AcceptMatch;
					}
                    else
                    {
                        // Siblings after this block are tried one at a time in order, and
                        // LastSibling remembers the last one pushed.
                        var b = state.LastSibling;
                        if(state.LastSibling != null)
                        {
                            b = b.NextSibling;
                        }
                        else
                        {
                            b = block.NextSibling;
                        }
                        if(b != null)
                        {
							state.LastSibling = b;
                            // The alternative starts from the same origin and parent as this
                            // state, with Source pointing back so that its outcome can settle this
                            // state.
                            stack.Push(new State
                            {
                                Block = b,
                                Source = state,
								ParentState = state.ParentState,
                                RowIndex = state.RowIndex,
                                ColIndex = state.ColIndex,
                                ParentRowIndex = state.ParentRowIndex,
                                ParentColIndex = state.ParentColIndex,
                                AnchorValues = state.ParentState != null ? state.ParentState.AnchorValues.ToList() : null
                            });
                        }
                        else if(block.Parent != null)
                        {
                            List<object> temp_anchors = new List<object>(); //Used only as a dummy parameter, not useful or used in any way
                            // With no sibling left, the parent's relative anchors are tried at
                            // this state's origin, and the captures are discarded.
                            if(MatchRelativeAnchors(block.Parent, values, state.RowIndex, state.ColIndex, ref temp_anchors))
                            {
                                // If the parent has relative anchors and they hold here, this
                                // state pops and the parent accepts its match.
                                if(block.Parent.RelativeAnchors.Count > 0)
                                {
                                    state.ReqdAction = RequiredAction.PopOnFailedMatch;
                                    state.ParentState.ReqdAction = RequiredAction.AcceptMatch;
                                }
                                else
                                {
                                    state.ReqdAction = RequiredAction.AcceptMatch;
                                    // Otherwise, a fresh state for the parent block is pushed,
                                    // positioned according to the parent's repeat direction. This
                                    // happens only when the parent or this state holds final rows,
                                    // or when this state's origin differs from the parent's.
                                    if(state.ParentState.Final.Count != 0 || state.Final.Count != 0 || state.RowIndex != state.ParentState.RowIndex || state.ColIndex != state.ParentState.ColIndex)
							        {
                                        stack.Push(new State
                                        {
                                            Block = block.Parent,
                                            Source = state,
                                            ParentState = state.ParentState.ParentState,
                                            RowIndex = block.Parent.RepeatDir == Direction.Horizontal ? state.ParentRowIndex : state.RowIndex,
                                            CurrentRowIndex = block.Parent.RepeatDir == Direction.Horizontal ? state.ParentRowIndex : state.RowIndex,
                                            ColIndex = block.Parent.RepeatDir == Direction.Vertical ? state.ParentColIndex : state.ColIndex,
                                            CurrentColIndex = block.Parent.RepeatDir == Direction.Vertical ? state.ParentColIndex : state.ColIndex
                                        });
                                    }
                                }
                            }
                            else
                            {
                                state.ReqdAction = RequiredAction.AcceptMatch;
                            }
                        }
						else
						{
							state.ReqdAction = RequiredAction.AcceptMatch;
						}
                    }

                    // The state that pushed this alternative is marked to leave the stack on its
                    // next pass, putting its rows in front of its parent's.
                    if(state.Source != null)
                    {
                        state.Source.ReqdAction = RequiredAction.AcceptAlternative;
                    }
                }
                else if(state.ReqdAction == RequiredAction.PopOnFailedMatch)
                {
                    // The block has failed when its repetitions fall outside the allowed range.
                    var failedMatch = state.Repetitions < block.AllowedRepetitions.Min || state.Repetitions > block.AllowedRepetitions.Max;
                    if(state.ParentState != null)
                    {
                        // A failed block that is not an alternative fails its parent. A passing
                        // block hands its rows up, in front while unwinding at the end of the data
                        // and behind otherwise.
                        if(failedMatch == true )
						{
							if(state.Source == null)
							{
								state.ParentState.ReqdAction = RequiredAction.PopOnFailedMatch;
							}
						}
						else
						{
							if(EXIT)
							{
								state.ParentState.Results.InsertRange(0, state.Final.ToList());
							}
							else
							{
								state.ParentState.Results.AddRange(state.Final.ToList());
							}
							state.Final.Clear();
						}
                    }
                    else
                    {
                        // At the root, the rows of a failed block are dropped and the rows of a
                        // passing block join the result.
                        if(failedMatch == true )
                        {
                            state.Final.Clear();
                        }
                        else
                        {
							if(EXIT)
							{
								Result.InsertRange(0, state.Final.ToList());
							}
							else
							{
								Result.AddRange(state.Final.ToList());
							}
							state.Final.Clear();
                        }
                    }

					// After at least one match the block is done, so it is popped. If it was the
					// parent's last child, the parent restarts for its next repetition, moved to
					// where this block ended along the parent's repeat direction.
					if(state.Repetitions > 0)
					{
						stack.Pop();
                        if(state.ParentState != null ) {
                            if(block.Index >= block.Parent.Children.Count - 1)
                            {
							    state.ParentState.ReqdAction = RequiredAction.MatchAbsoluteAnchors;
							    state.ParentState.LastChildIndex = -1;
							    state.ParentState.Source = state; //Hook up a sibling
							    state.ParentState.Repetitions = state.ParentState.Repetitions + 1;
							    state.ParentState.RowIndex = block.Parent.RepeatDir == Direction.Vertical? state.RowIndex : state.ParentState.RowIndex;
							    state.ParentState.ColIndex = block.Parent.RepeatDir == Direction.Vertical ? state.ParentState.ColIndex : state.ColIndex;
							    state.ParentState.CurrentRowIndex = state.ParentState.RowIndex;
							    state.ParentState.CurrentColIndex = state.ParentState.ColIndex;
                            }
                        }

                        // The end position along this block's own repeat direction is passed to
                        // whichever state is now on top.
                        int rowIndex, colIndex;
                        if(state.ParentState != null)
                        {
                            rowIndex = block.RepeatDir == Direction.Vertical? state.RowIndex : state.ParentState.RowIndex;
                            colIndex = block.RepeatDir == Direction.Vertical ? state.ParentState.ColIndex : state.ColIndex;
                        }
                        else
                        {
                            rowIndex = state.RowIndex;
                            colIndex = state.ColIndex;
                        }
						
						if(stack.Count > 0)
						{
							state = stack.Peek(); //block state may have been altered
                            state.RowIndex = rowIndex;
                            state.CurrentRowIndex = state.RowIndex;
                            state.ColIndex = colIndex;
                            state.CurrentColIndex = state.ColIndex;
						}
                    }
                    else
                    {
                        // No match at all: pop, and the parent goes back to pushing its next
                        // child.
                        stack.Pop();
                        if(state.ParentState != null )
                        {
                            state.ParentState.ReqdAction = RequiredAction.VisitChildren;
                        }
                    }
                }
                else if(state.ReqdAction == RequiredAction.AcceptMatch)
                {
                    // A leaf's captured values become one output row.
                    if(block.Children.Count == 0)
                    {
                        state.Final.Add(state.AnchorValues.ToList());
                    }
                    
                    // Advance the origin past the match along the repeat direction. The extent is
                    // the largest anchor offset plus the largest relative offset plus how far the
                    // match sat from the origin. Vertical, origin row 10, matched at row 12,
                    // deepest anchor at RowPos 3 and no relative anchors gives row 15 as the next
                    // origin and adds 5 to TotalHeight.
                    switch (block.RepeatDir)
                    {
                        case Direction.Vertical:
                            state.TotalHeight += (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.RowPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.RowPos) : 0) + state.CurrentRowIndex - state.RowIndex;
                            state.TotalWidth = Math.Max(state.TotalWidth, (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.ColPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.ColPos) : 0) + state.CurrentColIndex - state.ColIndex);
                            state.RowIndex = (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.RowPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.RowPos) : 0) + state.CurrentRowIndex;
                            state.CurrentRowIndex = state.RowIndex;
                            break;

                        case Direction.Horizontal:
                            state.TotalWidth += (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.ColPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.ColPos) : 0) + state.CurrentColIndex - state.ColIndex;
                            state.TotalHeight = Math.Max(state.TotalHeight, (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.RowPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.RowPos) : 0) + state.CurrentRowIndex - state.RowIndex);
                            state.ColIndex = (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.ColPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.ColPos) : 0) + state.CurrentColIndex;
                            state.CurrentColIndex = state.ColIndex;
                            break;

                        // With no repeat direction, only the totals change and the origin stays
                        // where it is.
                        case Direction.None:
                            state.TotalHeight = Math.Max(state.TotalHeight, (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.RowPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.RowPos) : 0) + state.CurrentRowIndex - state.RowIndex);
                            state.TotalWidth = Math.Max(state.TotalWidth, (block.Anchors.Count > 0 ? block.Anchors.Max(t => t.ColPos) : 0) + (block.RelativeAnchors.Count > 0 ? block.RelativeAnchors.Max(t => t.ColPos) : 0) + state.CurrentColIndex - state.ColIndex);
                            break;
                    }
					// Count the match, then look for another one unless the maximum has been
					// reached.
					state.Repetitions++;
					if(state.Repetitions < block.AllowedRepetitions.Max)
					{
						state.ReqdAction = RequiredAction.MatchAbsoluteAnchors;
					}
					else
					{
						state.ReqdAction = RequiredAction.PopOnFailedMatch;
					}
					// Reset the per-match bookkeeping, so the next attempt tries children and
					// alternatives from the start.
					state.Source = null;
					state.LastSibling = null;
					state.LastChildIndex = -1;
					state.AnchorValues.Clear();
					if(state.ParentState != null)
					{
						state.AnchorValues.AddRange(state.ParentState.AnchorValues);
					}
                }
            }
        }

        /// <summary>
        /// Disposes the sheet handler only when called through Dispose; later calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    DataFromX.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            // Do not change this code. Put cleanup code in 'Dispose(bool disposing)' method.
            Dispose(true);
        }

        /// <summary>
        /// Builds the block tree from the block table, one row per block, and attaches each anchor
        /// row to its block. Column 1 of a block row is the one-based row of its parent, or 0 for
        /// none. A parent must appear before its children, because it is looked up among the blocks
        /// built so far. Columns 2 to 11 give the start row and column ranges, the gap range, the
        /// repeat direction, the repetition range and the child stacking.
        /// </summary>
        private static void LoadPattern(ExpressionValue BlockValue, ExpressionValue AnchorValue)
        {
            List<Block> blocks = new List<Block>();
            for (var i = 0; i < BlockValue.Rows; i++)
            {
                var b = new Block();
                blocks.Add(b);
                var parentIndex = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 1));
                if (parentIndex == 0)
                {
                    b.Parent = null;
                }
                else
                {
                    b.Parent = blocks[parentIndex - 1];
                    b.Parent.Children.Add(b);
                    b.Index = b.Parent.Children.Count() - 1;
                }

                b.StartRow.Min = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 2));
                b.StartRow.Max = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 3));
                b.StartCol.Min = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 4));
                b.StartCol.Max = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 5));
                b.Gap.Min = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 6));
                b.Gap.Max = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 7));
                // Direction names go through Enum.TryParse, which is case-sensitive, with None as
                // the fallback for unknown text or null; a cell that is not a string fails the
                // cast.
                b.RepeatDir = Enum.TryParse((string) BlockValue.GetArrayCellValue(i, 8), out Direction temp) ? temp : Direction.None;
                b.AllowedRepetitions.Min = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 9));
                b.AllowedRepetitions.Max = Convert.ToInt32(BlockValue.GetArrayCellValue(i, 10));
				b.ChildStacking = Enum.TryParse((string) BlockValue.GetArrayCellValue(i, 11), out Direction tmp) ? tmp : Direction.None;

                // Anchor rows name their block by one-based row in column 0. Column 3 equal to
                // Absolute makes an absolute anchor, and any other text makes a relative one.
                // Columns 2 and 4 give the row and column offsets, column 6 the condition type and
                // column 7 its value.
                for (var j = 0; j < AnchorValue.Rows; j++)
                {
                    if (Convert.ToInt32(AnchorValue.GetArrayCellValue(j, 0)) == i + 1)
                    {
                        if((string) AnchorValue.GetArrayCellValue(j, 3) == "Absolute")
                        {
                            b.Anchors.Add(new Anchor
                            {
                                RowPos = Convert.ToInt32(AnchorValue.GetArrayCellValue(j, 2)),
                                ColPos = Convert.ToInt32(AnchorValue.GetArrayCellValue(j, 4)),
                                ConditionType = Enum.TryParse((string) AnchorValue.GetArrayCellValue(j, 6), out AnchorConditionType conditionType) ? conditionType : AnchorConditionType.Text,
                                ConditionValue = (string) AnchorValue.GetArrayCellValue(j, 7)
                            });
                        }
                        else
                        {
                            b.RelativeAnchors.Add(new Anchor
                            {
                                RowPos = Convert.ToInt32(AnchorValue.GetArrayCellValue(j, 2)),
                                ColPos = Convert.ToInt32(AnchorValue.GetArrayCellValue(j, 4)),
                                ConditionType = Enum.TryParse((string) AnchorValue.GetArrayCellValue(j, 6), out AnchorConditionType conditionType) ? conditionType : AnchorConditionType.Text,
                                ConditionValue = (string) AnchorValue.GetArrayCellValue(j, 7)
                            });
                        }
                    }
                }
            }
            // The first block row becomes the root the matcher starts from; an empty block table
            // fails here.
            block = blocks[0];
        }
    }
}
