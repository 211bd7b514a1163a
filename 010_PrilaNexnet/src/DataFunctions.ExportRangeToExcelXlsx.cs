/*
 * Writes a block of host values into one worksheet of an .xlsx file with EPPlus, taking formats,
 * heights, widths and merges from a setup workbook reached through a GCHandle.
 * ExportRangeToExcelXlsx first wraps the native pointers as ExpressionValue objects and turns the
 * overwrite options into export flags. It then opens or creates the destination package, finds or
 * adds the target sheet and works out a zero-based start row and column. One of four paths
 * follows: template print mode, outline groups, a full array export with optional header and
 * footer rows, or a single scalar cell. Sheet protection comes last, then the package is saved,
 * and the finally block disposes it.
 */
using IKVM.Runtime;
using Markdig;
using Newtonsoft.Json;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using OfficeOpenXml.Table;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Package;
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Messaging;
using System.Security;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml.Linq;
using Match = System.Text.RegularExpressions.Match;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Area arguments are zero-based, as the +1 added wherever they index one-based EPPlus
        /// cells shows. replaceExistingFile and hasHeader act only when they equal 1, while
        /// hasGroups is tested against both 0 and 1. Zero pointers for options, colIndices,
        /// rowIndices and overwriteOptionsPtr mean those inputs are absent.
        /// </summary>
        public static ErrorCode ExportRangeToExcelXlsx(
            IntPtr argsPtr,
            IntPtr packagePtr,
            string srcSheetName,
            IntPtr valuesPtr,
            Area formatArea,
            string destPath,
            string destinationSheetName,
            string password,
            int replaceExistingFile,
            string appendReference,
            int gap,
            IntPtr overwriteOptionsPtr, // Pass zero to use defaults.
            int hasHeader,
            IntPtr options,
            int headerRows,
            int footerRows,
            string optionsSheetName, // Provided only when exporting options separately
            Area optionsArea,
            IntPtr colIndices,
            IntPtr rowIndices,
            IntPtr formatOpsPtr,
            IntPtr templatePrintArray,
            IntPtr templateCellsArray,
            int hasGroups, // 0 for no groups, 1 for export row/col groups
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            // The whole body is a lambda handed to Execute together with the three out parameters,
            // and errors inside it are raised as FunctionStatusException with negative codes.
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                // Template sheets, format areas and options sheets are all read from the package
                // behind packagePtr, so no path can run without it.
                if (packagePtr == IntPtr.Zero)
                    throw new FunctionStatusException(-27001, "The setup workbook is missing. The activity might not have been published correctly..");

                // Prepare destination file path
                FileInfo destinationFile = new FileInfo(destPath);
                // FileInfo accepts a directory path without complaint, so the directory case has
                // to be rejected explicitly before anything is deleted or opened.
                if (System.IO.Directory.Exists(destPath))
                    throw new FunctionStatusException(-27002, "The specified " + StructuredMessage.FilePath(destPath) + " is the path of a directory but a file path was expected.");
                // Only a value of exactly 1 deletes the file; otherwise an existing workbook is
                // opened below and written into, and its other sheets stay in place.
                if (replaceExistingFile == 1 && destinationFile.Exists)
                    destinationFile.Delete();

                // valuesPtr is always wrapped. The optional pointers below stay null when they are
                // zero.
                ExpressionValue values = new ExpressionValue(valuesPtr);
                ExpressionValue _options = null;
                if (options != IntPtr.Zero)
                    _options = new ExpressionValue(options);
                ExpressionValue _colIndices = null;
                if (colIndices != IntPtr.Zero)
                    _colIndices = new ExpressionValue(colIndices);
                ExpressionValue _rowIndices = null;
                if (rowIndices != IntPtr.Zero)
                    _rowIndices = new ExpressionValue(rowIndices);
                ExpressionValue overwriteOptions = null;
                if (overwriteOptionsPtr != IntPtr.Zero)
                    overwriteOptions = new ExpressionValue(overwriteOptionsPtr);

                // Template Print Mode
                bool isTemplatePrint = templatePrintArray != IntPtr.Zero || templateCellsArray != IntPtr.Zero;

                // Every flag starts false and is set only from overwriteOptions. skipNawNaNs and
                // skipBlanks decide whether NA and null values leave the destination cell
                // untouched.
                bool overwrite = false;
                bool transpose = false;
                bool exportValues = false;
                bool exportFormulas = false;
                bool exportNumberFormats = false;
                bool exportContentFormats = false;
                bool exportBorders = false;
                bool skipBlanks = false;
                bool skipNawNaNs = false;
                bool appendRowsWithoutFormatting = false;

                // The options array holds headerRows header rows, then one row each for the
                // per-column NA flag, number format and visibility, then footerRows footer rows.
                // Each flag checks that the array is tall enough to hold its row. For example,
                // headerRows 1 and footerRows 1 need 3 rows for hasHeaders, 4 for hasColumnFormats
                // and 5 for hasColVisibilities.
                bool hasHeaders = _options != null && _options.Rows >= headerRows + footerRows + 1;
                bool hasColumnFormats = _options != null && _options.Rows >= headerRows + footerRows + 2;
                bool hasColVisibilities = _options != null && _options.Rows >= headerRows + footerRows + 3;
                // hasHeaderOptions decides whether header rows are written and whether the data
                // starts below them. hasHeaders only says that the NA-flag row exists.
                bool hasHeaderOptions = hasHeader == 1;

                // Both per-source-column arrays start all true, so with no options every column is
                // shown, and NAs are blanked until the adjustment further down.
                bool[] skipNAs = Enumerable.ToArray(Enumerable.Repeat(true, values.Cols));
                bool[] visibilities = Enumerable.ToArray(Enumerable.Repeat(true, values.Cols));

                int preGap = 0;
                int postGap = 0;
                int transPreGap = 0;

                // Without overwrite options, values, number formats, content formats and borders
                // are exported, but formulas are not.
                if (overwriteOptions == null)
                {
                    exportBorders = exportContentFormats = exportNumberFormats = exportValues = true;
                }
                else
                {
                    string[,] options2 = overwriteOptions.GetStringArray();
                    // The first cell picks the mode. "overwrite" in any letter case enables
                    // overwrite, and any other text enables transpose, with the gap settings read
                    // from the next three cells of the first row.
                    if (string.Equals(options2[0, 0], "overwrite", StringComparison.InvariantCultureIgnoreCase))
                    {
                        overwrite = true;
                        // A one-cell array means overwrite with everything except formulas,
                        // including appendRowsWithoutFormatting. That flag later forces every
                        // value to be written, even blanks and NAs.
                        if (options2.Length == 1)
                            exportContentFormats = exportNumberFormats = exportBorders = exportValues = appendRowsWithoutFormatting = true;
                        else
                        {
                            // Every cell is matched case-sensitively, including the leading
                            // "overwrite", which matches no case and has no effect. Flags only
                            // accumulate, so listing "Formats" and "Borders" together gives the
                            // same result as "Formats" alone.
                            foreach (string arrayElement in options2)
                            {
                                switch (arrayElement)
                                {
                                    case "Values": exportValues = true; break;
                                    case "Formulas": exportFormulas = true; break;
                                    case "Formats":
                                        exportContentFormats = exportNumberFormats = exportBorders = true;
                                        break;
                                    case "SkipBlanks": skipBlanks = true; break;
                                    case "NumberFormats": exportNumberFormats = true; break;
                                    case "ContentFormats": exportContentFormats = true; break;
                                    case "Borders": exportBorders = true; break;
                                    // SkipNAs also turns on skipBlanks, so NA cells and blank
                                    // cells both leave the existing destination cell unchanged.
                                    case "SkipNAs": skipBlanks = true; exportValues = true; skipNawNaNs = true; break;
                                    // NAsToBlanks writes every value unconditionally. Because it
                                    // also stops skipNAs from being cleared when there is no
                                    // NA-flag row, NA values are written as null.
                                    case "NAsToBlanks": exportValues = true; appendRowsWithoutFormatting = true; break;
                                }
                            }
                        }
                    }
                    else
                    {
                        // Cells 1, 3 and 2 of the first row hold the pre-gap, post-gap and
                        // transposed pre-gap. Each is parsed as a double and truncated, so "2.7"
                        // gives 2, and text that is not a number makes Parse throw.
                        transpose = true;
                        preGap = (int)double.Parse(options2[0, 1]);
                        postGap = (int)double.Parse(options2[0, 3]);
                        transPreGap = (int)double.Parse(options2[0, 2]);
                        exportBorders = exportContentFormats = exportNumberFormats = exportValues = true;
                    }
                }

                // With an NA-flag row, a column blanks NAs unless its flag is exactly the boolean
                // false; null or non-boolean flags keep blanking. Without that row, NAs are kept
                // as errors unless appendRowsWithoutFormatting was set.
                if (hasHeaders)
                    for (int j = 0; j < skipNAs.Length; j++)
                        skipNAs[j] = !((_options.GetArrayCellValue(headerRows + 0, j) as bool?) == false);
                else if (!appendRowsWithoutFormatting)
                    for (int j = 0; j < skipNAs.Length; j++)
                        skipNAs[j] = false;

                // The visibility row is cast directly to bool, so it must hold a boolean for each
                // column of values.
                if (hasColVisibilities)
                    for (int j = 0; j < visibilities.Length; j++)
                        visibilities[j] = (bool)_options.GetArrayCellValue(headerRows + 2, j);

                // The package is declared outside the try so that the catch can tell whether
                // opening failed and the finally can dispose it.
                ExcelPackage destinationPackage = null;

                try
                {
                    // When the file already exists its workbook is loaded, so new content is added
                    // to it rather than replacing the whole file.
                    destinationPackage = new ExcelPackage(destinationFile, PrilaNexNative._getTempDataPath());

                    // The GCHandle target is the setup ExcelPackage owned by the caller. It is
                    // only read here and is never disposed in this method.
                    ExcelPackage sourcePackage = (ExcelPackage)GCHandle.FromIntPtr(packagePtr).Target;

                    ExcelWorksheet destinationWorksheet;
                    // Excel limits sheet names to 31 characters, so longer names are cut to that
                    // length. A null or empty name falls back to Sheet1.
                    string destinationSheetNameTruncated = string.IsNullOrEmpty(destinationSheetName) ? "Sheet1" : (destinationSheetName.Length > 31 ? destinationSheetName.Remove(31) : destinationSheetName);

                    destinationWorksheet = null;
                    ExcelAddress appendReferenceAddress = null;
                    // startRow and startCol are zero-based offsets added to every destination
                    // index, with the +1 applied where each cell is addressed.
                    var startRow = 0;
                    var startCol = 0;
                    bool appendRight = false;
                    bool deleteExistingData = false;

                    if (!string.IsNullOrEmpty(appendReference))
                    {
                        appendReferenceAddress = new ExcelAddress(appendReference);
                        // A reference that reaches row 1048576 covers whole columns, and one that
                        // reaches column 16384 covers whole rows; these set appendRight according
                        // to transpose. Otherwise, in overwrite mode, the reference's top-left
                        // cell becomes the fixed start.
                        if (appendReferenceAddress.End.Row >= 1048576)
                            appendRight = transpose;
                        else if (appendReferenceAddress.End.Column >= 16384)
                            appendRight = !transpose;
                        else if (overwrite)
                        {
                            // Example: reference C5 in overwrite mode gives startRow 4 and
                            // startCol 2, so the first value lands in C5.
                            startRow = appendReferenceAddress.Start.Row - 1;
                            startCol = appendReferenceAddress.Start.Column - 1;
                        }
                        // In transpose mode the start moves to the reference's last column when
                        // appending right, or to its last row otherwise. For A1:D1 appending
                        // right, startCol becomes 3, so output begins in column D. In the
                        // appending-right case preGap and transPreGap are also swapped.
                        if (transpose)
                            if (appendRight)
                            {
                                startCol = appendReferenceAddress.End.Column - 1;
                                var tempGap = preGap;
                                preGap = transPreGap;
                                transPreGap = tempGap;
                            }
                            else
                                startRow = appendReferenceAddress.End.Row - 1;
                    }
                    else
                    {
                        // Without an append reference the sheet is cleared before writing, except
                        // in group mode, which only sets outline levels on the content already
                        // there.
                        if (hasGroups == 0)
                            deleteExistingData = true;
                    }

                    // The first sheet whose name matches by EqualsI is reused and, when
                    // deleteExistingData is set, its cells are cleared.
                    foreach (ExcelWorksheet outputWorksheet in destinationPackage.Workbook.Worksheets)
                    {
                        if (outputWorksheet.Name.EqualsI(destinationSheetNameTruncated))
                        {
                            if (deleteExistingData)
                                outputWorksheet.Cells.Clear(false);
                            destinationWorksheet = outputWorksheet;
                            break;
                        }
                    }

                    // A sheet that is missing is added. An existing sheet in plain append mode
                    // takes the block after its last cell that shows text, plus gap.
                    if (destinationWorksheet == null)
                        destinationWorksheet = destinationPackage.Workbook.Worksheets.Add(destinationSheetNameTruncated);
                    else if (!(deleteExistingData || overwrite || transpose) && (hasGroups == 0))
                    {
                        // This branch is reached only with an append reference, because an empty
                        // one either sets deleteExistingData or comes with a nonzero hasGroups, so
                        // appendReferenceAddress is not null here.
                        if (appendRight)
                        {

                            // LastOrDefault keeps the last cell with text in EPPlus enumeration
                            // order, and its column plus gap becomes the zero-based start column.
                            // For example, a last column of 5 (E) with gap 1 gives startCol 6, so
                            // output starts in column G; with no text at all the offset is just
                            // gap.
                            var lastUsedCell = destinationWorksheet.Cells.LastOrDefault(x => !string.IsNullOrEmpty(x.Text));
                            startCol = (lastUsedCell?.Start.Column ?? 0) + gap;
                            startRow = appendReferenceAddress.Start.Row - 1;
                        }
                        else
                        {
                            // Example: a last text row of 10 with gap 2 gives startRow 12, so the
                            // first output row is 13. The start column comes from the append
                            // reference.
                            var lastUsedCell = destinationWorksheet.Cells.LastOrDefault(x => !string.IsNullOrEmpty(x.Text));
                            startRow = (lastUsedCell?.Start.Row ?? 0) + gap;
                            startCol = appendReferenceAddress.Start.Column - 1;
                        }
                    }

                    // Template Print Mode
                    if (isTemplatePrint)
                    {
                        // Each print element copies the formats of a format area onto a print
                        // area, offset by startRow and startCol.
                        if (templatePrintArray != IntPtr.Zero)
                        {
                            TemplatePrintArray templatePrintPtr = new TemplatePrintArray(templatePrintArray).Load();

                            int totalPrintElement = templatePrintPtr.count;
                            // The last element sets the origin: its print-area start is subtracted
                            // from the offsets, so that element lands exactly at the start cell
                            // and the others keep their positions relative to it. Example: a last
                            // print area starting at row 3 with startRow 0 gives startRow -3, and
                            // -3 + 3 + 1 puts it at sheet row 1.
                            TemplatePrint tempPrintMax = templatePrintPtr.getTemplatePrintElement(totalPrintElement - 1);
                            if (transpose)
                                bgt(tempPrintMax.printArea.EndRow - tempPrintMax.printArea.StartRow, tempPrintMax.printArea.EndCol - tempPrintMax.printArea.StartCol);

                            startRow -= tempPrintMax.printArea.StartRow;
                            startCol -= tempPrintMax.printArea.StartCol;

                            // Elements are processed from last to first, so where print areas
                            // overlap, the earlier elements are styled last.
                            for (int i = totalPrintElement - 1; i >= 0; i--)
                            {
                                TemplatePrint tempPrint = templatePrintPtr.getTemplatePrintElement(i);
                                ExcelWorksheet templateWorkSheet = sourcePackage.Workbook.Worksheets[tempPrint.templateSheetName];
                                ExcelRange templateRange = templateWorkSheet.Cells[tempPrint.templateArea.StartRow + 1, tempPrint.templateArea.StartCol + 1, tempPrint.templateArea.EndRow + 1, tempPrint.templateArea.EndCol + 1];

                                ExcelWorksheet formatWorkSheet = sourcePackage.Workbook.Worksheets[tempPrint.formatAreaSheetName];
                                ExcelRange formatRange = formatWorkSheet.Cells[tempPrint.formatArea.StartRow + 1, tempPrint.formatArea.StartCol + 1, tempPrint.formatArea.EndRow + 1, tempPrint.formatArea.EndCol + 1];

                                ExcelRange destinationRange = destinationWorksheet.Cells
                                    [startRow + tempPrint.printArea.StartRow + 1,
                                    startCol + tempPrint.printArea.StartCol + 1,
                                    startRow + tempPrint.printArea.EndRow + 1,
                                    startCol + tempPrint.printArea.EndCol + 1];

                                // Copy format pattern from format area to destination area (temp format)
                                CellsFormatPattern cellFormatTemp = new CellsFormatPattern(null, formatRange, tempPrint.printConditions);
                                // Passing false for both flags applies number and content formats,
                                // matching the !exportNumberFormats and !exportContentFormats
                                // arguments used elsewhere. Content formats take printConditions,
                                // while the borders below take templateConditions.
                                cellFormatTemp.SetStyle(destinationRange, false, false);

                                BordersFormatPattern borders = new BordersFormatPattern(null, formatRange, tempPrint.templateConditions);
                                borders.SetStyle(destinationRange);
                            }
                        }

                        // Heights and widths are gathered per destination row and column across
                        // all template cells and written once at the end, because several template
                        // cells can touch the same row or column.
                        var maxRowHeight = new Dictionary<int, RowMetaData>();
                        var maxColWidth = new Dictionary<int, OneDDimension>();

                        if (templateCellsArray != IntPtr.Zero)
                        {
                            TemplateCellsArray templateCellsPtr = new TemplateCellsArray(templateCellsArray).Load();

                            int totalCellsElement = templateCellsPtr.count;
                            for (int i = 0; i < totalCellsElement; i++)
                            {
                                TemplateCells tempCells = templateCellsPtr.getTemplateCellsElement(i);
                                ExcelWorksheet templateCellsWorkSheet = sourcePackage.Workbook.Worksheets[tempCells.templateCellsSheetName];
                                ExcelRange templateRange = templateCellsWorkSheet.Cells[tempCells.templateCells.StartRow + 1, tempCells.templateCells.StartCol + 1, tempCells.templateCells.EndRow + 1, tempCells.templateCells.EndCol + 1];

                                ExcelRange destinationRange = destinationWorksheet.Cells
                                    [startRow + tempCells.printCells.StartRow + 1,
                                    startCol + tempCells.printCells.StartCol + 1,
                                    startRow + tempCells.printCells.EndRow + 1,
                                    startCol + tempCells.printCells.EndCol + 1];

                                // Merging is set before styles and values, and a merged range
                                // later receives only one value.
                                if (tempCells.isMerged)
                                    destinationRange.Merge = true;

                                CellsFormatPattern contentFormat = new CellsFormatPattern(null, templateRange, null);
                                contentFormat.SetStyle(destinationRange, false, false);

                                BordersFormatPattern borders = new BordersFormatPattern(null, templateRange, null);
                                borders.SetStyle(destinationRange);

                                // Height, Width Calculation
                                int tempColIndex = templateRange.Start.Column;
                                int tempColLastIndex = templateRange.End.Column;
                                int tempRowIndex = templateRange.Start.Row;
                                int tempRowLastIndex = templateRange.End.Row;

                                // Template rows are reused in a cycle: when the destination range
                                // is taller than the template range, the index wraps back to the
                                // first template row. A 2-row template over 5 destination rows
                                // reads template rows r, r+1, r, r+1, r.
                                for (int destRow = 0; destRow < destinationRange.Rows; destRow++)
                                {
                                    int rowIndex = destinationRange.Start.Row + destRow;
                                    if (tempRowIndex > tempRowLastIndex)
                                    {
                                        tempRowIndex = templateRange.Start.Row;
                                    }
                                    ExcelRow tempRow = templateCellsWorkSheet.Row(tempRowIndex);

                                    // The first template cell that touches a row creates its
                                    // RowMetaData with the template row's custom-height flag,
                                    // merge state and height; later cells pass theirs to
                                    // ChecknSetVal.
                                    if (maxRowHeight.ContainsKey(rowIndex))
                                    {
                                        maxRowHeight[rowIndex].ChecknSetVal(tempRow.CustomHeight, tempCells.isMerged, tempRow.Height);
                                    }
                                    else
                                    {
                                        maxRowHeight[rowIndex] = new RowMetaData(tempRow.CustomHeight, tempCells.isMerged, tempRow.Height);
                                    }

                                    tempRowIndex++;
                                }

                                // Columns follow the same wrapping as rows, and each destination
                                // column collects widths in an OneDDimension.
                                for (int destCol = 0; destCol < destinationRange.Columns; destCol++)
                                {
                                    int colIndex = destinationRange.Start.Column + destCol;
                                    if (tempColIndex > tempColLastIndex)
                                    {
                                        tempColIndex = templateRange.Start.Column;
                                    }

                                    var tempCol = templateCellsWorkSheet.Column(tempColIndex);

                                    if (maxColWidth.ContainsKey(colIndex))
                                    {
                                        maxColWidth[colIndex].ChecknSetVal(tempCells.isMerged, tempCol.Width);
                                    }
                                    else
                                    {
                                        maxColWidth[colIndex] = new OneDDimension(tempCells.isMerged, tempCol.Width);
                                    }

                                    tempColIndex++;
                                }

                                // An unmerged range takes the data array cell by cell, converted
                                // with EPPlusValue and assigned as one block. A merged range takes
                                // only the top-left value, because a merged area shows a single
                                // value.
                                if (!tempCells.isMerged)
                                {
                                    object[,] valueArray = new object[destinationRange.Rows, destinationRange.Columns];
                                    for (int col = 0; col < destinationRange.Columns; col++)
                                    {
                                        for (int row = 0; row < destinationRange.Rows; row++)
                                        {
                                            object val = tempCells.dataArray.GetArrayCellValue(row, col);
                                            object epplusval = ExportSheetsImpl.EPPlusValue(argsPtr, val, 27005,
                                            false, false);
                                            valueArray[row, col] = epplusval;
                                        }
                                    }
                                    destinationRange.Value = valueArray;
                                }
                                else
                                {
                                    object val = tempCells.dataArray.GetArrayCellValue(0, 0);
                                    object epplusval = ExportSheetsImpl.EPPlusValue(argsPtr, val, 27005, false, false);
                                    destinationRange.Value = epplusval;
                                }
                            }
                        }

                        // Rows whose metadata reports a custom height get the final value from
                        // GetFinalVal; for the others CustomHeight is cleared.
                        foreach (KeyValuePair<int, RowMetaData> row in maxRowHeight)
                        {
                            var temp = row.Value.CustomHeight;
                            if (temp)
                                destinationWorksheet.Row(row.Key).Height = row.Value.GetFinalVal();
                            else
                                destinationWorksheet.Row(row.Key).CustomHeight = false;
                        }

                        // Every collected column gets the final width from GetFinalVal.
                        foreach (KeyValuePair<int, OneDDimension> col in maxColWidth)
                        {
                            destinationWorksheet.Column(col.Key).Width = col.Value.GetFinalVal();
                        }
                    }
                    else
                    {

                        // This source sheet supplies row heights, column widths, cell formats and
                        // merges for the array export.
                        ExcelWorksheet sheetClone = sourcePackage.Workbook.Worksheets[srcSheetName];
                        // In group mode each row of values describes one group: type text,
                        // one-based start, count and depth. Only outline levels are written, and
                        // no cell values.
                        if (values.IsArray && hasGroups == 1)
                        {
                            object[,] groups = values.GetArray();
                            int minRow = int.MaxValue, maxRow = 0, minCol = int.MaxValue, maxCol = 0;
                            var rowGroups = new System.Collections.Generic.List<int[]>(); // Start, count, depth
                            var colGroups = new System.Collections.Generic.List<int[]>();
                            for (int i = 0; i < values.Rows; i++)
                            {
                                string groupType = groups[i, 0].ToString();
                                // A failed TryParse leaves start, count or depth at 0.
                                int.TryParse(groups[i, 1].ToString(), out int start); int.TryParse(groups[i, 2].ToString(), out int count); int.TryParse(groups[i, 3].ToString(), out int depth);
                                // Types other than exactly "Row" and "Column" are ignored.
                                if (groupType == "Row")
                                {
                                    rowGroups.Add(new[] { start, count, depth });
                                    if (start < minRow) minRow = start;
                                    if (start + count - 1 > maxRow) maxRow = start + count - 1;
                                }
                                else if (groupType == "Column")
                                {
                                    colGroups.Add(new[] { start, count, depth });
                                    if (start < minCol) minCol = start;
                                    if (start + count - 1 > maxCol) maxCol = start + count - 1;
                                }
                            }
                            // minRow stays at int.MaxValue when there are no row groups, so this
                            // test skips the block. Each covered row takes the depth of the last
                            // group listed over it, and its outline level is that depth minus 1.
                            // Example: groups Row 2,3,1 and Row 3,1,2 give levels 0, 1, 0 for rows
                            // 2 to 4.
                            if (minRow <= maxRow)
                            {
                                var rowLevels = new int[maxRow - minRow + 1];
                                foreach (var g in rowGroups)
                                    for (int i = g[0] - minRow; i < g[0] + g[1] - minRow; i++)
                                        rowLevels[i] = g[2];
                                for (int i = 0; i < rowLevels.Length; i++)
                                    destinationWorksheet.Row(minRow + i).OutlineLevel = rowLevels[i] - 1;
                            }
                            // Column groups use the same span and last-group-wins rule on column
                            // indices.
                            if (minCol <= maxCol)
                            {
                                var colLevels = new int[maxCol - minCol + 1];
                                foreach (var g in colGroups)
                                    for (int i = g[0] - minCol; i < g[0] + g[1] - minCol; i++)
                                        colLevels[i] = g[2];
                                for (int i = 0; i < colLevels.Length; i++)
                                    destinationWorksheet.Column(minCol + i).OutlineLevel = colLevels[i] - 1;
                            }
                        }
                        else if (values.IsArray)
                        {

                            // A non-empty optionsSheetName switches to per-column format copying,
                            // with header and footer formats, widths and merges taken from the
                            // options sheet.
                            bool useOptionsSheet = !string.IsNullOrEmpty(optionsSheetName);

                            ExcelWorksheet optionsWorksheet = null;
                            if (useOptionsSheet) optionsWorksheet = sourcePackage.Workbook.Worksheets[optionsSheetName];

                            // outRows counts every written row: the data rows plus footers, plus
                            // header rows only when hasHeader is 1. Example: 10 value rows with 2
                            // header and 1 footer row give 13, or 11 without headers.
                            int outRows = hasHeaderOptions ? values.Rows + headerRows + footerRows : values.Rows + footerRows;

                            if (transpose)
                                bgt(outRows, values.Cols);

                            // Only CellsFormat entries aimed at the source sheet whose target area
                            // overlaps formatArea go into lists[0]. They drive the per-cell
                            // conditional pass further down.
                            ExportFormats formatOptions = new ExportFormats(formatOpsPtr).Load();
                            List<ExportFormat>[] lists = { new List<ExportFormat>(), new List<ExportFormat>() };

                            foreach (ExportFormat format in formatOptions.Value)
                            {
                                if (format.TargetSheetName.EqualsI(srcSheetName))
                                {
                                    Area targetArea = format.TargetArea;
                                    if (targetArea.Intersects(formatArea) && (format is CellsFormat))
                                        lists[0].Add(format);
                                }
                            }

                            // Apply value or formula
                            if (!overwrite | exportValues | exportFormulas)
                            {
                                // Values are written unless overwrite mode asked for neither
                                // values nor formulas, as with an overwrite listing only Formats.
                                // Cancellation and progress are checked every 1000 rows, starting
                                // at row 0.
                                for (int i = 0; i < outRows; i++)
                                {
                                    if (i % 1000 == 0) PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                                    int iRowSrc = -1;
                                    int iRowSource = -1;
                                    ExcelRow rowFormat;
                                    ExcelRow rowDest;
                                    // Each output row is a header, a footer or a data row. The
                                    // branch picks the row whose height is copied, and the
                                    // matching branch below picks where the cell values come from.
                                    if (hasHeaderOptions && i < headerRows)
                                    {
                                        rowFormat = optionsWorksheet.Row(optionsArea.StartRow + i + 1);
                                        rowDest = destinationWorksheet.Row(i + startRow + 1);
                                    }
                                    else if (outRows - i <= footerRows)
                                    {
                                        // Footer rows map to options rows that come after
                                        // headerRows and the three per-column rows. Example:
                                        // headerRows 1, footerRows 2 and outRows 13 map i = 11 to
                                        // 1+3+2+11-13 = 4 and i = 12 to 5.
                                        int iRowSrc1 = headerRows + 3 + footerRows + i - outRows;
                                        rowFormat = optionsWorksheet.Row(optionsArea.StartRow + iRowSrc1 + 1);
                                        // The footer destination row is derived from the output
                                        // index i, so footer heights apply to the footer output rows.
                                        rowDest = destinationWorksheet.Row(i + startRow + 1);
                                    }
                                    else
                                    {
                                        // iRowSrc indexes the values array. _rowIndices, when
                                        // given, maps it to the offset inside formatArea whose
                                        // height is copied, and the row number is capped at
                                        // Excel's last row, 1048576.
                                        iRowSrc = hasHeaderOptions ? i - headerRows : i;
                                        iRowSource = _rowIndices == null || iRowSrc < 0 ? iRowSrc : Convert.ToInt32(_rowIndices.GetArrayCellValue(iRowSrc, 0));
                                        rowFormat = sheetClone.Row(Math.Min(formatArea.StartRow + iRowSource + 1, 1048576));
                                        rowDest = destinationWorksheet.Row(i + startRow + 1);
                                    }

                                    // destCol counts only visible columns, so hidden source
                                    // columns close up in the output.
                                    var destCol = 0;
                                    for (int j = 0; j < values.Cols; j++)
                                    {
                                        if (!visibilities[j]) continue;
                                        object gfRaw;

                                        ExcelRange cell = destinationWorksheet.Cells[i + startRow + 1, destCol + startCol + 1];
                                        if (hasHeaderOptions && i < headerRows)
                                        {
                                            // Header rows take their cell values from row i of the
                                            // options array.
                                            gfRaw = _options.GetArrayCellValue(i, j);
                                        }
                                        else if (outRows - i <= footerRows)
                                        {
                                            int iRowSrc2 = headerRows + 3 + footerRows + i - outRows;
                                            gfRaw = _options.GetArrayCellValue(iRowSrc2, j);
                                        }
                                        else
                                        {
                                            gfRaw = values.GetArrayCellValue(iRowSrc, j);
                                            if (_colIndices != null)
                                                Convert.ToInt32(_colIndices.GetArrayCellValue(j, 0));
                                        }
                                        object gf = ExportSheetsImpl.EPPlusValue(argsPtr, gfRaw, 27005, false, false);
                                        // NA results are compared with ExcelErrorValue.NA by
                                        // reference. When the column's skipNAs flag is set, they
                                        // become null before the write rules below.
                                        if (gf == ExcelErrorValue.NA && skipNAs[j])
                                            gf = null;
                                        string gfstr = gf as string;

                                        // A string starting with "=" becomes a formula only when
                                        // Formulas was requested; otherwise it is written as
                                        // ordinary text if values are exported.
                                        if ((gfstr?.StartsWith("=") ?? false) && exportFormulas)
                                            cell.Formula = gfstr;
                                        else if (exportValues)
                                        {
                                            // appendRowsWithoutFormatting writes every value.
                                            // Otherwise NA is skipped under SkipNAs and null under
                                            // SkipBlanks, which leaves the existing destination
                                            // cell as it was.
                                            if (appendRowsWithoutFormatting || !(gf == ExcelErrorValue.NA && skipNawNaNs) && !(gf == null && skipBlanks))
                                                cell.Value = gf;
                                        }
                                        destCol++;
                                    }
                                    // Every output row, including header and footer rows, takes
                                    // its height from the format row chosen above.
                                    rowDest.Height = rowFormat.Height;
                                }
                            }

                            // Apply formats
                            if (values.Rows > 0)
                                using (ExpressionValue notEmpty = overwrite ? new ExpressionValue(values.Rows, useOptionsSheet ? 1 : values.Cols, false, false) : null)
                                {
                                    // notEmpty exists only in overwrite mode and marks the cells
                                    // that really received content, so formats are not applied to
                                    // cells left untouched. With an options sheet it has one
                                    // column, refilled for each source column; otherwise it has
                                    // one column per source column. iClmDest counts visible
                                    // columns only.
                                    for (int j = 0, iClmDest = 0; j < values.Cols; j++)
                                    {
                                        if (!visibilities[j]) continue;
                                        // _colIndices maps each source column to its offset in
                                        // formatArea. A negative mapping skips copying formats
                                        // from the source sheet.
                                        int jCol = _colIndices == null ? j : Convert.ToInt32(_colIndices.GetArrayCellValue(j, 0));
                                        ExcelColumn colFormat;
                                        if (useOptionsSheet && jCol >= 0)
                                        {
                                            // The first row of formatArea in this column supplies
                                            // the pattern for the whole data column of values.Rows
                                            // cells, which starts below any header rows.
                                            ExcelRange rangeFormat = sheetClone.Cells[formatArea.StartRow + 1, formatArea.StartCol + jCol + 1];
                                            ExcelRange rangeDest = destinationWorksheet.Cells[(hasHeaderOptions ? headerRows : 0) + startRow + 1, iClmDest + startCol + 1, (hasHeaderOptions ? headerRows : 0) + startRow + values.Rows, iClmDest + startCol + 1];
                                            if (overwrite)
                                            {
                                                // Column 0 of notEmpty is recomputed for this source
                                                // column with the same blank and NA rules as the
                                                // value pass, so it is current when the pattern
                                                // reads it.
                                                for (int i = 0; i < values.Rows; i++)
                                                {
                                                    object value = values.GetArrayCellValue(i, j);
                                                    object val = ExportSheetsImpl.EPPlusValue(argsPtr, value, 27005, false, false);
                                                    object epplusval = skipNAs[j] && val == ExcelErrorValue.NA ? null : val;

                                                    notEmpty.SetArrayCellValue(i, 0,
                                                        ((!skipBlanks || epplusval != null)
                                                        && (!skipNawNaNs || !(epplusval == ExcelErrorValue.NA))));
                                                }
                                            }

                                            CellsFormatPattern formats = new CellsFormatPattern(null, rangeFormat, notEmpty);
                                            formats.SetStyle(rangeDest, !exportNumberFormats, !exportContentFormats);
                                            if (exportBorders)
                                            {
                                                ExcelRange formatR = rangeFormat;
                                                // When formatArea spans more than one row, the
                                                // border pattern uses the first two rows of this
                                                // column; a single-row area uses just its one cell.
                                                if (formatArea.EndRow > formatArea.StartRow)
                                                    formatR = sheetClone.Cells[formatArea.StartRow + 1, formatArea.StartCol + jCol + 1, formatArea.StartRow + 2, formatArea.StartCol + jCol + 1];

                                                BordersFormatPattern borders = new BordersFormatPattern(null, formatR, null);
                                                borders.SetStyle(rangeDest);
                                            }

                                            // Header formats come from the first headerRows rows
                                            // of optionsArea and go to the header rows at the top
                                            // of the output.
                                            if (hasHeaderOptions && headerRows > 0)
                                            {
                                                ExcelRange optionsRange = optionsWorksheet.Cells[optionsArea.StartRow + 1, optionsArea.StartCol + j + 1, optionsArea.StartRow + headerRows, optionsArea.StartCol + j + 1];
                                                CellsFormatPattern formatsHeader = new CellsFormatPattern(null, optionsRange, null);
                                                ExcelRange rangeDest2 = destinationWorksheet.Cells[startRow + 1, iClmDest + startCol + 1, startRow + headerRows, iClmDest + startCol + 1];
                                                formatsHeader.SetStyle(rangeDest2, !exportNumberFormats, !exportContentFormats);
                                                if (exportBorders)
                                                {
                                                    BordersFormatPattern bordersHeader = new BordersFormatPattern(null, optionsRange, null);
                                                    bordersHeader.SetStyle(rangeDest2);
                                                }
                                            }

                                            // Footer formats come from the last footerRows rows of
                                            // optionsArea and go to the last footerRows output
                                            // rows. Example: optionsArea.EndRow 9 with footerRows
                                            // 2 reads sheet rows 9 and 10.
                                            if (footerRows > 0)
                                            {
                                                ExcelRange F = optionsWorksheet.Cells[optionsArea.EndRow + 1 - footerRows + 1, optionsArea.StartCol + j + 1, optionsArea.EndRow + 1, optionsArea.StartCol + j + 1];
                                                CellsFormatPattern formatter = new CellsFormatPattern(null, F, null);
                                                ExcelRange rangeDest2 = destinationWorksheet.Cells[startRow + 1 + outRows - footerRows, iClmDest + startCol + 1, startRow + outRows, iClmDest + startCol + 1];
                                                formatter.SetStyle(rangeDest2, !exportNumberFormats, !exportContentFormats);
                                                if (exportBorders)
                                                {
                                                    BordersFormatPattern bordersH = new BordersFormatPattern(null, F, null);
                                                    bordersH.SetStyle(rangeDest2);
                                                }
                                            }

                                            // A non-empty format text in the number-format options
                                            // row overrides the number format on every data cell
                                            // of the column.
                                            if (hasColumnFormats)
                                            {
                                                var cFormat = _options.GetArrayCellValue(headerRows + 1, j) as string;
                                                if (cFormat != null && cFormat.Length > 0)
                                                    foreach (ExcelRangeBase column in rangeDest)
                                                        column.Style.Numberformat.Format = cFormat;
                                            }
                                        }

                                        // Width comes from the options sheet column when one is
                                        // used, otherwise from the mapped source column. With no
                                        // options sheet and a negative mapping, the width is left
                                        // as it is.
                                        colFormat = null;
                                        if (useOptionsSheet)
                                            colFormat = optionsWorksheet.Column(optionsArea.StartCol + j + 1);
                                        else if (jCol >= 0)
                                            colFormat = sheetClone.Column(formatArea.StartCol + jCol + 1);
                                        if (colFormat != null)
                                            destinationWorksheet.Column(iClmDest + startCol + 1).Width = colFormat.Width;
                                        iClmDest++;
                                    }

                                    // Without an options sheet the whole formatArea is applied to
                                    // the whole data block in one step, and notEmpty covers every
                                    // source column.
                                    if (!useOptionsSheet)
                                    {
                                        if (overwrite)
                                        {
                                            for (int j = 0; j < values.Cols; j++)
                                            {
                                                for (int i = 0; i < values.Rows; i++)
                                                {
                                                    object value = values.GetArrayCellValue(i, j);
                                                    object val = ExportSheetsImpl.EPPlusValue(argsPtr, value, 27005, false, false);
                                                    notEmpty.SetArrayCellValue(i, j,
                                                        ((!skipBlanks || val != null)
                                                        && (!skipNawNaNs || !(val == ExcelErrorValue.NA))));
                                                }
                                            }
                                        }

                                        ExcelRange rangeFormat = sheetClone.Cells[formatArea.StartRow + 1, formatArea.StartCol + 1, formatArea.EndRow + 1, formatArea.EndCol + 1];
                                        ExcelRange rangeDest = destinationWorksheet.Cells[startRow + 1, startCol + 1, startRow + values.Rows, startCol + values.Cols];
                                        CellsFormatPattern formats = new CellsFormatPattern(null, rangeFormat, notEmpty);
                                        formats.SetStyle(rangeDest, !exportNumberFormats, !exportContentFormats);
                                        if (exportBorders)
                                        {
                                            BordersFormatPattern borders = new BordersFormatPattern(null, rangeFormat, null);
                                            // SetEqualAreaStyle receives the notEmpty mask, so
                                            // borders follow the same skipped cells as the
                                            // formats.
                                            borders.SetEqualAreaStyle(rangeDest, notEmpty);
                                        }
                                    }

                                    // Apply conditional formats
                                    if ((exportNumberFormats || exportContentFormats) && lists[0].Count > 0)
                                    {
                                        // iClmDest2 starts at -1 and is incremented before use, so
                                        // it holds the zero-based index among visible columns.
                                        int iClmSrc = 0, iClmDest2 = -1;
                                        for (; iClmSrc < values.Cols; iClmSrc++)
                                        {
                                            if (!visibilities[iClmSrc]) continue;
                                            iClmDest2++;
                                            var jCol = _colIndices == null ? iClmSrc : Convert.ToInt32(_colIndices.GetArrayCellValue(iClmSrc, 0));
                                            if (jCol >= 0)
                                                for (int i = 0; i < values.Rows; i++)
                                                {
                                                    // Cells skipped during the value pass are skipped
                                                    // here as well. With an options sheet in overwrite
                                                    // mode the value is converted again; without one the
                                                    // notEmpty mask is read.
                                                    if (useOptionsSheet & overwrite)
                                                    {
                                                        object value = values.GetArrayCellValue(i, iClmSrc);
                                                        object val = ExportSheetsImpl.EPPlusValue(argsPtr, value, 27005, false, false);
                                                        if (skipBlanks && val == null)
                                                            continue;
                                                        if (skipNawNaNs && val == ExcelErrorValue.NA)
                                                            continue;
                                                    }
                                                    else
                                                    if (!useOptionsSheet && notEmpty != null && !notEmpty.GetBool(i, iClmSrc))
                                                        continue;
                                                    // _rowIndices maps the data row to its source row,
                                                    // so conditions and patterns line up with the rows
                                                    // the values came from.
                                                    int iRowSrc = _rowIndices == null ? i : Convert.ToInt32(_rowIndices.GetArrayCellValue(i, 0));
                                                    foreach (ExportFormat format in lists[0])
                                                    {
                                                        CellsFormat cellsFormat = format as CellsFormat;
                                                        if (cellsFormat != null)
                                                        {
                                                            Area sourceArea = cellsFormat.TargetArea;
                                                            // iRow and jClm are the cell's offsets inside the
                                                            // format's target area, and only cells inside that
                                                            // area are styled. Example: formatArea starting at
                                                            // row 4 with iRowSrc 2 and a target area starting at
                                                            // row 5 gives iRow 1.
                                                            int iRow = formatArea.StartRow + iRowSrc - sourceArea.StartRow;
                                                            int jClm = formatArea.StartCol + jCol - sourceArea.StartCol;
                                                            if (iRow >= 0 && jClm >= 0 && iRow < sourceArea.Rows && jClm < sourceArea.Cols)
                                                            {
                                                                ExpressionValue condition = cellsFormat.ConditionValue;
                                                                // A condition that is one row or one column high is
                                                                // applied across the whole area. A null or
                                                                // error-valued condition never blocks the format.
                                                                if (condition != null && !condition.IsError())
                                                                {
                                                                    if (!condition.GetBool(condition.Rows == 1 ? 0 : iRow, condition.Cols == 1 ? 0 : jClm))
                                                                        continue;
                                                                }
                                                                // The offsets wrap over the source area so a small
                                                                // pattern repeats; with a 2-row source area, iRow 5
                                                                // maps to 1.
                                                                iRow = iRow % cellsFormat.SourceArea.Rows;
                                                                jClm = jClm % cellsFormat.SourceArea.Cols;

                                                                ExcelRange rangeSource = sourcePackage.Workbook.Worksheets[cellsFormat.SourceSheetName].Cells[cellsFormat.SourceArea.StartRow + 1 + iRow, cellsFormat.SourceArea.StartCol + 1 + jClm];
                                                                // The destination cell sits below any header rows,
                                                                // at data row i and visible column iClmDest2.
                                                                ExcelRange rangeDest2 = destinationWorksheet.Cells[(hasHeaderOptions ? headerRows : 0) + startRow + 1 + i, startCol + 1 + iClmDest2];
                                                                CellsFormatPattern.SetStyle(null, rangeSource.Style, rangeDest2.Style, !exportNumberFormats,
                                                                    !exportContentFormats);
                                                            }
                                                        }
                                                    }
                                                }
                                        }
                                    }
                                }
                            // Merged ranges on the source sheet that touch formatArea are
                            // re-created relative to the start cell and clipped to formatArea.
                            // Example: formatArea rows 4 to 9 (zero-based) with a merge over sheet
                            // rows 5 to 6 gives output rows 1 to 2 plus startRow.
                            if (!useOptionsSheet)
                            {
                                foreach (string mergedCell in sheetClone.MergedCells)
                                {
                                    ExcelAddress rng = new ExcelAddress(mergedCell);
                                    Area mergedArea = new Area(rng.Start.Row - 1, rng.End.Row - 1, rng.Start.Column - 1, rng.End.Column - 1);
                                    if (mergedArea.Intersects(formatArea))
                                    {
                                        destinationWorksheet.Cells[
                                            Math.Max(1, rng.Start.Row - formatArea.StartRow) + startRow,
                                            Math.Max(1, rng.Start.Column - formatArea.StartCol) + startCol,
                                            Math.Min(formatArea.EndRow + 1, rng.End.Row) - formatArea.StartRow + startRow,
                                            Math.Min(formatArea.EndCol + 1, rng.End.Column) - formatArea.StartCol + startCol].Merge = true;
                                    }
                                }
                            }
                            else
                            {
                                // With an options sheet, each merged range is passed to
                                // MergeHeaderOrFooter for the header area and for the footer area.
                                // The footer is placed at the output row where the footers begin.
                                foreach (string mergedCell in optionsWorksheet.MergedCells)
                                {
                                    ExcelAddress rng = new ExcelAddress(mergedCell);
                                    Area mergedArea = new Area(rng.Start.Row - 1, rng.End.Row - 1, rng.Start.Column - 1, rng.End.Column - 1);

                                    if (hasHeaderOptions && headerRows > 0)
                                    {
                                        Area headerArea = new Area(optionsArea.StartRow, optionsArea.StartRow + headerRows - 1, optionsArea.StartCol, optionsArea.EndCol);
                                        MergeHeaderOrFooter(visibilities, destinationWorksheet, startRow, startCol, mergedArea, headerArea);
                                    }
                                    if (footerRows > 0)
                                    {
                                        Area footerArea = new Area(optionsArea.EndRow - footerRows + 1, optionsArea.EndRow, optionsArea.StartCol, optionsArea.EndCol);
                                        MergeHeaderOrFooter(visibilities, destinationWorksheet, startRow + outRows - footerRows, startCol, mergedArea, footerArea);
                                    }
                                }
                            }
                        }
                        else
                        {
                            // A value that is not an array is written to the single start cell.
                            if (transpose)
                                bgt(1, 1);

                            destinationWorksheet.Cells[startRow + 1, startCol + 1].Value = ExportSheetsImpl.EPPlusValue(argsPtr, values.ScalarValue, 27005, false, false);
                        }
                    }

                    // A non-empty password protects the sheet and blocks editing of objects and
                    // scenarios.
                    if (!string.IsNullOrEmpty(password))
                    {
                        destinationWorksheet.Protection.IsProtected = true;
                        destinationWorksheet.Protection.AllowEditObject = false;
                        destinationWorksheet.Protection.AllowEditScenarios = false;
                        destinationWorksheet.Protection.SetPassword(password);
                    }

                    // Saving writes the package back to destinationFile.
                    destinationPackage.Save();
                }
                catch (Exception ex)
                {
                    // A null package means the constructor failed, so the error is reported with
                    // code -27007 and the file name. A failure after the package was opened is
                    // rethrown unchanged.
                    if (destinationPackage == null)
                        throw new FunctionStatusException(-27007, "Could not create an Excel workbook at " + StructuredMessage.FilePath(destinationFile.Name) + "\n" + ex.Message);
                    throw;
                }
                finally
                {
                    // The package is disposed whether or not saving succeeded.
                    if (destinationPackage != null)
                        destinationPackage.Dispose();
                }
            });
        }
    }
}
