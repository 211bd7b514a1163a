/*
 * Exports a two-dimensional range of values either to an Excel workbook or to a dBASE table.
 * ExportRangeToExcel checks the destination extension and sends ".xls" paths to ExportToExcelXls,
 * which writes through the POI HSSF classes; every other path goes to ExportRangeToExcelXlsx.
 * ExportToExcelXls opens or creates the workbook and picks the target sheet. It works out where an
 * append starts, then writes header rows, value rows and footer rows, using number formats, row
 * heights and merges read from the EPPlus setup package behind packagePtr. ExportToDbf creates the
 * table through OLE DB and inserts one SQL statement per row. For Numeric columns it then patches
 * the field descriptors in the finished file. Each public export hands its body to Execute
 * together with the error message and status outputs.
 */
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;
using OfficeOpenXml;

using org.apache.poi.hssf.usermodel;
using org.apache.poi.ss.usermodel;
using org.apache.poi.ss.util;
using java.io;

using System.Runtime.InteropServices;
using exception=System.Exception;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// The choice depends only on the extension of destPath, compared with ".xls" through
        /// StringUtils.EqualsI. overwriteOptions and hasGroups are passed on only to the xlsx
        /// export, because the .xls export has no parameters for them.
        /// </summary>
        public static ErrorCode ExportRangeToExcel(IntPtr argsPtr, //1
            IntPtr packagePtr,  //2
            string srcSheetName, //3
            IntPtr valuesPtr, //4
            Area formatArea, //5x2
            string destPath, //6
            string destinationSheetName, //7
            string password, //8
            int replaceExistingFile, //9
            string appendReference, //10
            int gap, //11
            IntPtr overwriteOptions, //12
            int hasHeader, //13
            IntPtr options, //14
            int headerRows, //15
            int footerRows, //16
            string optionsSheetName, //17
            Area optionsArea, //18x2
            IntPtr colIndices, //19
            IntPtr rowIndices, //20
            IntPtr formatOpsPtr, //21
            IntPtr templatePrintArray, //22
            IntPtr templateCellsArray, //23
            int hasGroups, //24
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            if (StringUtils.EqualsI(Path.GetExtension(destPath), ".xls"))
            {
                return ExportToExcelXls(argsPtr, packagePtr, srcSheetName, valuesPtr, formatArea, destPath, destinationSheetName, password, replaceExistingFile, appendReference, gap, hasHeader, options, headerRows, footerRows, optionsSheetName, optionsArea, colIndices, rowIndices, formatOpsPtr, templatePrintArray, templateCellsArray, out errorMsgPtr, out errorMsgLength, out statusCode);
            }
            // Any other extension, including a path with no extension (Path.GetExtension returns
            // an empty string), is written by the xlsx export.
            return ExportRangeToExcelXlsx(argsPtr, packagePtr, srcSheetName, valuesPtr, formatArea, destPath, destinationSheetName, password, replaceExistingFile, appendReference, gap, overwriteOptions, hasHeader, options, headerRows, footerRows, optionsSheetName, optionsArea, colIndices, rowIndices, formatOpsPtr, templatePrintArray, templateCellsArray, hasGroups, out errorMsgPtr, out errorMsgLength, out statusCode);
        }

        /// <summary>
        /// The output is laid out as optional header rows taken from the options sheet, then the
        /// value rows, then footer rows taken from the options sheet. All of them start at the
        /// offset (row, col) worked out from appendReference and gap. Number formats and row
        /// heights come from the cells of the setup sheet that match each output cell. Columns
        /// flagged as not written are dropped, and later columns shift left to fill the gap.
        /// </summary>
        public static ErrorCode ExportToExcelXls(IntPtr argsPtr, //1
            IntPtr packagePtr,  //2
            string srcSheetName, //3
            IntPtr valuesPtr, //4
            Area formatArea, //5x2
            string destPath, //6
            string destinationSheetName, //7
            string password, //8
            int replaceExistingFile, //9
            string appendReference, //10
            int gap, //11
            int hasHeader, //12
            IntPtr options, //13
            int headerRows, //14
            int footerRows, //15
            string optionsSheetName, //16
            Area optionsArea, //17x2
            IntPtr colIndices, //18
            IntPtr rowIndices, //19
            IntPtr formatOpsPtr, //20
            IntPtr templatePrintArray, //21
            IntPtr templateCellsArray, //22
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                // The pointer is a GCHandle to the EPPlus package that holds the setup and options
                // sheets. Nothing can be formatted without it, so the export stops before it
                // touches the destination.
                if (packagePtr == IntPtr.Zero)
                {
                    throw new FunctionStatusException(-27001, "The setup workbook is missing. The activity might not have been published correctly..");
                }

                var fi = new FileInfo(destPath);
                // This check runs before anything is deleted, so a directory path fails without
                // side effects.
                if (Directory.Exists(destPath))
                    throw new FunctionStatusException(-27002, "The specified " + StructuredMessage.FilePath(destPath) + " is the path of a directory but a file path was expected.");
                // When replacement is requested, the old file is deleted, and the existence check
                // below then builds a new empty workbook. Otherwise an existing file is loaded and
                // the export adds to it.
                if (replaceExistingFile == (int)Sk2BoolValues.True && fi.Exists)
                {
                    fi.Delete();
                }

                var file = new java.io.File(destPath);
                HSSFWorkbook npoiWorkbook;
                if (file.exists())
                {
                    // The HSSFWorkbook constructor reads the whole stream, so the stream can be
                    // closed at once. The path is opened again later for writing.
                    FileInputStream fis = new FileInputStream(file);
                    npoiWorkbook = new HSSFWorkbook(fis);
                    fis.close();
                }
                else
                    npoiWorkbook = new HSSFWorkbook();

                // Options, ColIndices and RowIndices stay null when their pointer is zero. Every
                // later use of Options is guarded by hasHeaderOptions, hasFooterSubTotal or the
                // header and footer row checks.
                ExpressionValue values = new ExpressionValue(valuesPtr);
                ExpressionValue Options = null;
                if (options != IntPtr.Zero)
                {
                    Options = new ExpressionValue(options);
                }
                ExpressionValue ColIndices = null;
                if (colIndices != IntPtr.Zero)
                {
                    ColIndices = new ExpressionValue(colIndices);
                }
                ExpressionValue RowIndices = null;
                if (rowIndices != IntPtr.Zero)
                {
                    RowIndices = new ExpressionValue(rowIndices);
                }

                bool hasPrintSetup = templatePrintArray != IntPtr.Zero || templateCellsArray != IntPtr.Zero;
                // Options is read as a block: the header rows at 0..headerRows-1, the #N/A flag
                // row at headerRows, the written-column flag row at headerRows+2, and the footer
                // rows from headerRows+3. For example, with headerRows 1 and footerRows 1, the N/A
                // flags are in row 1, the written flags in row 3 and the footer in row 4. Row 2 is
                // not read by this method.
                bool hasHeaderOptions = Options != null && Options.Rows >= headerRows + footerRows + 1;
                bool hasFooterSubTotal = Options != null && Options.Rows >= headerRows + footerRows + 3;
                bool hasHeaderRow = hasHeader == (int)Sk2BoolValues.True;

                // By default every column turns #N/A into blank and every column is written. The
                // option rows below can override both, column by column.
                bool[] naToBlankCols = Enumerable.ToArray(Enumerable.Repeat(true, values.Cols));

                bool[] writtenCols = Enumerable.ToArray(Enumerable.Repeat(true, values.Cols));
                if (hasHeaderOptions)
                {
                    for (int i = 0; i < naToBlankCols.Length; i++)
                    {
                        // Only an explicit false keeps #N/A in a column. A null or non-Boolean
                        // flag writes #N/A as blank.
                        naToBlankCols[i] = (Options.GetArrayCellValue(headerRows, i) as bool?) != false;
                    }
                }
                if (hasFooterSubTotal)
                {
                    for (int i = 0; i < naToBlankCols.Length; i++)
                    {
                        // This row decides which columns are written at all. Columns marked
                        // false are skipped, and later columns shift left into their place.
                        writtenCols[i] = (bool)Options.GetArrayCellValue(headerRows + 2, i);
                    }
                }

                using (npoiWorkbook)
                {
                    // The package object belongs to whoever allocated the handle. This method only
                    // reads the setup and options sheets from it.
                    var pack = (ExcelPackage)GCHandle.FromIntPtr(packagePtr).Target;
                    #region Sheet
                    // An empty name becomes "Sheet1", and a name longer than 31 characters is cut
                    // to its first 31, which is the .xls limit for sheet names.
                    var name = string.IsNullOrEmpty(destinationSheetName) ? "Sheet1" : destinationSheetName.Length > 31 ? destinationSheetName.Remove(31) : destinationSheetName;
                    HSSFSheet outSheet = null;


                    // row and col are the zero-based top-left corner of the output. They stay 0
                    // for a new or cleared sheet.
                    CellRangeAddress appendRef = null;
                    int row = 0;
                    int col = 0;
                    bool columnAppend = false;
                    bool newSheet = false;

                    // A parsed last row of -1 selects the row-append scan below, and a last column
                    // of -1 selects the column append. When neither is -1, columnAppend stays
                    // false, so the row-append scan is used.
                    if (!string.IsNullOrEmpty(appendReference))
                    {
                        appendRef = CellRangeAddress.valueOf(appendReference);
                        if (appendRef.getLastRow() == -1)
                        {
                            columnAppend = false;
                        }
                        else if (appendRef.getLastColumn() == -1)
                        {
                            columnAppend = true;
                        }
                    }
                    else
                    {
                        // With no append reference, a sheet of the same name is cleared and
                        // written from A1 rather than added to.
                        newSheet = true;
                    }

                    for (int i = 0; i < npoiWorkbook.getNumberOfSheets(); i++)
                    {
                        HSSFSheet sheet = npoiWorkbook.getSheetAt(i);
                        if (StringUtils.EqualsI(sheet.getSheetName(), name))
                        {
                            if (newSheet)
                            {
                                // Rows are removed from the highest index down, so removing a row
                                // never affects rows that are still to be visited.
                                for (int r = sheet.getLastRowNum(); r >= 0; r--)
                                {
                                    HSSFRow sheetRow = sheet.getRow(r);
                                    if (null != sheetRow)
                                        sheet.removeRow(sheetRow);
                                }
                            }
                            outSheet = sheet;
                            break;
                        }
                    }
                    // A newly created sheet skips the append scan, so an append into a missing
                    // sheet also starts at row 0, column 0.
                    if (outSheet == null)
                    {
                        outSheet = npoiWorkbook.createSheet(name);
                    }
                    else if (!newSheet)
                    {
                        if (columnAppend)
                        {

                            // Column append writes at the reference's first row. col becomes one
                            // past the rightmost non-blank cell in the reference's rows, plus gap.
                            // For example, if the rightmost filled cell is at index 4 (column E)
                            // and gap is 1, col becomes 6, and the output starts in column G with
                            // F left empty.
                            row = appendRef.getFirstRow();
                            for (int lastRow = appendRef.getLastRow(), r = row; r <= lastRow; r++)
                            {
                                HSSFRow sheetRow = outSheet.getRow(r);
                                if (null != sheetRow)
                                {
                                    short last = sheetRow.getLastCellNum();
                                    for (int j = 0; j <= last; j++)
                                    {
                                        HSSFCell cell = sheetRow.getCell(j);
                                        if ((null != cell && cell.getCellTypeEnum() != CellType.BLANK))
                                            col = System.Math.Max(col, j + gap + 1);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //row append


                            int lastRow = outSheet.getLastRowNum() + 1;

                            // Row append writes at the reference's first column. row becomes one
                            // past the lowest row that has a non-blank cell inside the reference's
                            // columns, plus gap. For example, if the last filled row is index 9
                            // and gap is 2, row becomes 12.
                            col = appendRef.getFirstColumn();
                            int lastColumn = appendRef.getLastColumn();
                            for (int r = 0; r < lastRow; r++)
                            {
                                HSSFRow sheetRow = outSheet.getRow(r);
                                if (null != sheetRow)
                                {
                                    for (int c = col; c <= lastColumn; c++)
                                    {
                                        HSSFCell cell = sheetRow.getCell(c);
                                        if (null != cell && cell.getCellTypeEnum() != CellType.BLANK)
                                            row = r + gap + 1;
                                    }
                                }
                            }
                        }
                    }


                    #endregion Sheet
                    #region Options
                    // When either template pointer is set, this whole block is skipped. The sheet
                    // then gets no new cells and is only protected and saved.
                    if (!hasPrintSetup)
                    {
                        var setupSheet = pack.Workbook.Worksheets[srcSheetName];
                        if (values.IsArray)
                        {
                            ExcelWorksheet optionsSheet = null;
                            if (!string.IsNullOrEmpty(optionsSheetName))
                            {
                                optionsSheet = pack.Workbook.Worksheets[optionsSheetName];
                            }

                            // lastRow is the number of output rows. For example, 10 value rows
                            // with headerRows 2 and footerRows 1 give 13 rows with the header
                            // enabled, or 11 rows without it.
                            var lastRow = (hasHeaderRow ? values.Rows + headerRows + footerRows : values.Rows + footerRows);

                            // Each loaded format is put in one list or the other. The first list
                            // holds formats that target the source sheet inside formatArea. The
                            // second holds formats that target the options sheet inside
                            // optionsArea, and only when an options sheet exists.
                            var formats = new ExportFormats(formatOpsPtr).Load();
                            var otherFormats = new List<ExportFormat>[2] { new List<ExportFormat>(), new List<ExportFormat>() };
                            HSSFDataFormat dataFormat = npoiWorkbook.createDataFormat();
                            // Styles are cached by number-format string. Each distinct format then
                            // creates one HSSF style instead of one style per cell, which matters
                            // because an .xls workbook holds only a limited number of cell styles.
                            var dictStyles = new Dictionary<string, object>();
                            foreach (var format in formats.Value)
                            {
                                if (StringUtils.EqualsI(format.TargetSheetName, srcSheetName) && format.TargetArea.Intersects(formatArea))
                                {
                                    otherFormats[0].Add(format);
                                }
                                else if (optionsSheet != null && StringUtils.EqualsI(format.TargetSheetName, optionsSheetName) && format.TargetArea.Intersects(optionsArea))
                                {
                                    otherFormats[1].Add(format);
                                }
                            }
                            for (int r = 0; r < lastRow; r++)
                            {
                                // Progress is reported and cancellation is checked at rows 0,
                                // 1000, 2000 and so on. A cancel therefore takes effect within
                                // 1000 rows.
                                if (r % 1000 == 0)
                                {
                                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                                }
                                int rowIndex = -1;
                                int rowIndexRel = -1;
                                ExcelRow rangeRow;
                                Row outRow;
                                // Each output row comes from one of three sources: a header row
                                // read from optionsArea at offset r, a footer row, or a value row.
                                // The +1 turns the zero-based Area coordinates into EPPlus's
                                // one-based rows.
                                if (hasHeaderRow && r < headerRows)
                                {
                                    //Options
                                    rangeRow = optionsSheet.Row(optionsArea.StartRow + r + 1);
                                    outRow = outSheet.createRow(r + row);
                                }
                                else if (lastRow - r <= footerRows)
                                {
                                    // This maps the last footerRows output rows onto the Options
                                    // rows from headerRows+3. For example, with headerRows 2,
                                    // footerRows 1 and lastRow 13, output row 12 gives rel =
                                    // 2+3+1+12-13 = 5.
                                    var rel = headerRows + 3 + footerRows + r - lastRow;
                                    rangeRow = optionsSheet.Row(optionsArea.StartRow + rel + 1);
                                    outRow = outSheet.createRow(r + row);
                                }
                                else
                                {
                                    //Array Section
                                    rowIndex = hasHeaderRow ? r - headerRows : r;
                                    // RowIndices, when given, maps each value row to the setup row
                                    // whose format it takes. Without it, value row n takes setup
                                    // row n. The Min keeps the requested row within EPPlus's limit
                                    // of 1048576 rows.
                                    rowIndexRel = RowIndices == null || rowIndex < 0 ? rowIndex : System.Convert.ToInt32(RowIndices.GetArrayCellValue(rowIndex, 0));
                                    rangeRow = setupSheet.Row(System.Math.Min(formatArea.StartRow + rowIndexRel + 1, 1048576));
                                    outRow = outSheet.createRow(r + row);
                                }
                                // colIndex counts only the written columns, so the output column
                                // is colIndex + col, not c + col.
                                int colIndex = 0;
                                // Each output row takes the height of the row it is formatted
                                // from.
                                outRow.setHeightInPoints((float)rangeRow.Height);
                                for (int c = 0; c < values.Cols; c++)
                                {
                                    if (writtenCols[c])
                                    {

                                        object value;
                                        string format = null;
                                        bool isDate = false;
                                        outSheet.getRow(r + row).createCell(colIndex + col);
                                        if (hasHeaderRow && r < headerRows)
                                        {
                                            value = Options.GetArrayCellValue(r, c);
                                            var targetRange = optionsSheet.Cells[optionsArea.StartRow + r + 1, optionsArea.StartCol + c + 1];
                                            // A cell counts as a date only when the matching
                                            // options cell holds a DateTime, whatever its number
                                            // format is.
                                            if ((targetRange.Value) is DateTime)
                                            {
                                                isDate = true;
                                            }
                                            format = targetRange.Style.Numberformat.Format;
                                        }
                                        else if (lastRow - r <= footerRows)
                                        {
                                            var rel = headerRows + 3 + footerRows + r - lastRow;
                                            value = Options.GetArrayCellValue(rel, c);
                                            var targetRange = optionsSheet.Cells[optionsArea.StartRow + rel + 1, optionsArea.StartCol + c + 1];
                                            format = targetRange.Style.Numberformat.Format;
                                            if ((targetRange.Value) is DateTime)
                                            {
                                                isDate = true;
                                            }
                                        }
                                        else
                                        {
                                            value = values.GetArrayCellValue(rowIndex, c);

                                            if (ColIndices != null)
                                            {
                                                var colIndexRel = System.Convert.ToInt32(ColIndices.GetArrayCellValue(c, 0));
                                            }


                                            // The format cell is always taken from source column
                                            // c. The row comes from the mapped rowIndexRel.
                                            var targetRange = setupSheet.Cells[formatArea.StartRow + rowIndexRel + 1, formatArea.StartCol + c + 1];

                                            format = targetRange.Style.Numberformat.Format;
                                            if ((targetRange.Value) is DateTime)
                                            {
                                                isDate = true;
                                            }
                                        }
                                        HSSFCellStyle styleCell = null;
                                        // The first cell that uses a format string creates its
                                        // style. Every later cell with the same string reuses that
                                        // style.
                                        if (dictStyles.ContainsKey(format))
                                        {
                                            styleCell = dictStyles[format] as HSSFCellStyle;
                                        }
                                        else
                                        {
                                            styleCell = npoiWorkbook.createCellStyle();
                                            styleCell.setDataFormat(dataFormat.getFormat(format));
                                            dictStyles.Add(format,
                                            styleCell);
                                        }
                                        // The value goes into the output column colIndex + col,
                                        // with the cached style, the date flag and the
                                        // #N/A-to-blank flag of source column c.
                                        ExportSheetsImpl.NpoiValue(argsPtr, value
                                                    , 27005
                                                    , outRow,
                                                    styleCell,
                                            colIndex + col,
                                                    isDate,
                                                    naToBlankCols[c], false);

                                        colIndex++;
                                    }
                                }
                            }

                            #region Deal With Merges
                            // Merges from the setup sheet are copied only when no header options
                            // exist. Each merge that overlaps formatArea is clipped to formatArea
                            // and moved to the output offset. For example, with
                            // formatArea.StartRow 4 and a merge over one-based rows 3 to 6, the
                            // first row is Max(1,-1)+row-1 = row and the last is
                            // Min(EndRow+1,6)-4+row-1 = row+1 (with EndRow at least 5).
                            if (!hasHeaderOptions)
                            {
                                foreach (String range in setupSheet.MergedCells)
                                {
                                    ExcelAddress cell = new ExcelAddress(range);
                                    Area AreaCell = new Area(cell.Start.Row - 1, cell.End.Row - 1, cell.Start.Column - 1, cell.End.Column - 1);
                                    if (AreaCell.Intersects(formatArea))
                                    {
                                        outSheet.addMergedRegion(
                                            new CellRangeAddress(
                                                System.Math.Max(1, cell.Start.Row - formatArea.StartRow) + row - 1,
                                                System.Math.Min(formatArea.EndRow + 1, cell.End.Row) - formatArea.StartRow + row - 1,

                                                System.Math.Max(1, cell.Start.Column - formatArea.StartCol) + col - 1,
                                                System.Math.Min(formatArea.EndCol + 1, cell.End.Column) - formatArea.StartCol + col - 1)
                                        );

                                    }

                                }
                            }

                            // Merges on the options sheet are copied twice. Those inside the first
                            // headerRows rows of optionsArea go to the header output, and those
                            // inside its last footerRows rows go to the footer output, which
                            // starts at row + lastRow - footerRows.
                            if (optionsSheet != null)
                            {
                                foreach (String range in optionsSheet.MergedCells)
                                {
                                    ExcelAddress cell = new ExcelAddress(range);
                                    Area AreaCell = new Area(cell.Start.Row - 1, cell.End.Row - 1, cell.Start.Column - 1, cell.End.Column - 1);

                                    if (hasHeaderRow && headerRows > 0)
                                    {
                                        Area optionsHeaderArea = new Area(optionsArea.StartRow, optionsArea.StartRow + headerRows - 1, optionsArea.StartCol, optionsArea.EndCol);
                                        MergeHeaderOrFooter(writtenCols, outSheet, row, col, AreaCell, optionsHeaderArea);
                                    }

                                    if (footerRows > 0)
                                    {
                                        Area optionsFooterArea = new Area(optionsArea.EndRow - footerRows + 1, optionsArea.EndRow, optionsArea.StartCol, optionsArea.EndCol);
                                        MergeHeaderOrFooter(writtenCols, outSheet, row + lastRow - footerRows, col, AreaCell, optionsFooterArea);
                                    }


                                }
                            }
                            #endregion
                        }

                        else
                        {
                            // A scalar value is written as one cell at (row, col) with a new
                            // default style. An existing row at that position is reused rather
                            // than replaced.
                            HSSFDataFormat dataFormat = npoiWorkbook.createDataFormat();
                            HSSFCellStyle stylecell = npoiWorkbook.createCellStyle();
                            ExportSheetsImpl.NpoiValue(argsPtr, values.ScalarValue
                                                    , 27005
                                                    , outSheet.getRow(row) ?? outSheet.createRow(row),
                                                    stylecell,
                                                    col, false, false, false);

                        }
                    }
                    #endregion
                    // When a password is given, only the destination sheet is protected, not the
                    // whole workbook.
                    if (StringUtils.EnsureNotNull(password) != "")
                    {
                        outSheet.protectSheet(password);
                    }
                    // The destination is opened only now, so a failed export leaves it as it was.
                    var fileout = new FileOutputStream(destPath);
                    // The finally block closes the output stream even when writing fails.
                    try
                    {
                        npoiWorkbook.write(fileout);
                    }
                    finally
                    {
                        fileout.close();
                    }
                }
            });
        }

        /// <summary>
        /// Copies one merged range from a header or footer area onto an EPPlus sheet. The range is
        /// clipped to the area, and its columns are shifted left past the unwritten columns. For
        /// example, with writtenCols [false,true,true,true] and a merge over relative columns 1 to
        /// 3, the single skipped column 0 moves both ends down by one, giving output columns 0 to
        /// 2. When every column in the span is skipped, the end falls below the start and nothing
        /// is merged. The +1 converts the indexes to EPPlus's one-based addressing.
        /// </summary>
        private static void MergeHeaderOrFooter(bool[] writtenCols, ExcelWorksheet outSheet, int startRow, int startCol, Area srcMergedArea, Area hfArea)
        {
            if (hfArea.Intersects(srcMergedArea))
            {
                var mergeArea = new Area(Math.Max(srcMergedArea.StartRow, hfArea.StartRow), Math.Min(srcMergedArea.EndRow, hfArea.EndRow), Math.Max(srcMergedArea.StartCol, hfArea.StartCol), Math.Min(srcMergedArea.EndCol, hfArea.EndCol));
                int mergeStartRelCol = mergeArea.StartCol - hfArea.StartCol;
                int mergeEndRelCol = mergeArea.EndCol - hfArea.StartCol;
                int outStartColIndex = mergeStartRelCol;
                int outEndColIndex = mergeEndRelCol;
                for (int i = 0; i < mergeStartRelCol; i++)
                {
                    if (!writtenCols[i])
                    {
                        outStartColIndex--;
                        outEndColIndex--;
                    }
                }
                for (int j = mergeStartRelCol; j <= mergeEndRelCol; j++)
                {
                    if (!writtenCols[j])
                    {
                        outEndColIndex--;
                    }
                }
                if (outStartColIndex <= outEndColIndex)
                {
                    outSheet.Cells[startRow + mergeArea.StartRow - hfArea.StartRow + 1, startCol + outStartColIndex + 1, startRow + mergeArea.EndRow - hfArea.StartRow + 1, startCol + outEndColIndex + 1].Merge = true;

                }
            }
        }

        /// <summary>
        /// Same mapping as the overload above, for a legacy sheet, whose rows and columns count from 0.
        /// </summary>
        private static void MergeHeaderOrFooter(bool[] writtenCols, Sheet outSheet, int startRow, int startCol, Area srcMergedArea, Area hfArea)
        {
            // writtenCols is indexed from hfArea.StartCol. The flags and the area must therefore
            // share the same column origin as the Options columns.
            if (hfArea.Intersects(srcMergedArea))
            {
                var mergeArea = new Area(Math.Max(srcMergedArea.StartRow, hfArea.StartRow), Math.Min(srcMergedArea.EndRow, hfArea.EndRow), Math.Max(srcMergedArea.StartCol, hfArea.StartCol), Math.Min(srcMergedArea.EndCol, hfArea.EndCol));
                int mergeStartRelCol = mergeArea.StartCol - hfArea.StartCol;
                int mergeEndRelCol = mergeArea.EndCol - hfArea.StartCol;
                int outStartColIndex = mergeStartRelCol;
                int outEndColIndex = mergeEndRelCol;
                // A skipped column before the merge shifts both ends left. A skipped column inside
                // the merge shrinks only its end.
                for (int i = 0; i < mergeStartRelCol; i++)
                {
                    if (!writtenCols[i])
                    {
                        outStartColIndex--;
                        outEndColIndex--;
                    }
                }
                for (int j = mergeStartRelCol; j <= mergeEndRelCol; j++)
                {
                    if (!writtenCols[j])
                    {
                        outEndColIndex--;
                    }
                }
                // A merge whose columns are all skipped ends up with its end before its start and
                // is dropped.
                if (outStartColIndex <= outEndColIndex)
                {
                    outSheet.addMergedRegion(
                        new CellRangeAddress(
                            startRow + mergeArea.StartRow - hfArea.StartRow, startRow + mergeArea.EndRow - hfArea.StartRow, startCol + outStartColIndex, startCol + outEndColIndex
                        )
                    );

                }
            }
        }



        /// <summary>
        /// Bracketing lets names with spaces or reserved words appear in the generated SQL. Null
        /// names are rejected, and so are names containing a bracket, because a bracket would end
        /// the quoting early.
        /// </summary>
        private static string BracketDbfName(string name)
        {
            if (name == null || name.IndexOf('[') >= 0 || name.IndexOf(']') >= 0)
            {
                throw new FunctionStatusException(-111002, "Invalid name " + name + ". Names cannot contain square brackets.");
            }
            return "[" + name + "]";
        }

        /// <summary>
        /// Builds the dBASE table through the ACE OLE DB provider with one CREATE TABLE and one
        /// INSERT per value row, all as literal SQL text. Numeric(width,decimals) columns are
        /// created as Character(width) and filled with padded text. After the connection closes,
        /// their field descriptors are rewritten in place as numeric fields with the requested
        /// decimal count.
        /// </summary>
        public static ErrorCode ExportToDbf(IntPtr argsPtr, IntPtr valuesPtr, IntPtr colIndices, int rangeStartRow, string filePath, IntPtr options, string fileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                // The helper builds the error messages for bad cells. It takes colIndices and
                // rangeStartRow.
                var helper = new ExportToDbfHelper(new ExpressionValue(colIndices), rangeStartRow);
                string directory = Path.GetDirectoryName(filePath);
                // The connection's data source is the folder, and the table is named after the
                // file without its extension.
                string tableName = BracketDbfName(Path.GetFileNameWithoutExtension(filePath));
                var fi = new FileInfo(filePath);
                // Any existing file is removed first so that CREATE TABLE can create it anew.
                if (fi.Exists)
                {
                    fi.Delete();
                }
                string provider = GetProviderForDbf();
                if (provider == null)
                {
                    // The message names the bitness of the running process, because the provider
                    // must match it.
                    throw new FunctionStatusException(-111001,
                        "Install the " + (Environment.Is64BitProcess ? 64 : 32) + " bit version of Microsoft.ACE.OleDb provider.");
                }
                string connectionString = "Provider=" + provider + ";" +
                               "Data Source=" + directory + ";" +
                               "Extended Properties=" + fileType;
                var values = new ExpressionValue(valuesPtr);
                ExpressionValue Options = null;
                if (options != IntPtr.Zero)
                {
                    Options = new ExpressionValue(options);
                }
                // Options must be given. Row 0 holds the column names and row 1 the column types,
                // one column per output field, and every per-column array below is indexed in that
                // order.
                var columns = new int[Options.Cols];
                var decimalFormats = new string[Options.Cols];
                var decimals = new int[Options.Cols];
                var charLength = new int[Options.Cols];
                using (var conn = new OleDbConnection(connectionString))
                {
                    using (var cmd = conn.CreateCommand())
                    {
                        using (ConnectionProvider.UseCommand(cmd))
                        {
                            try
                            {
                                // Progress is reported and cancellation is checked once before the
                                // connection opens. The insert loop below does not check again.
                                PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                                conn.Open();
                                var columnsCommand = new StringBuilder();
                                var columnsCommandNoTypes = new StringBuilder();
                                var columnValues = new StringBuilder();
                                for (int i = 0; i < Options.Cols; i++)
                                {
                                    string columnName = BracketDbfName(System.Convert.ToString(Options.GetArrayCellValue(0, i), CultureInfo.CurrentCulture));
                                    string type = Options.GetArrayCellValue(1, i) as string;
                                    // For example, "Numeric(8,2)" passes the checks, creates a
                                    // Character(8) column and stores the format '{0,8:0.00}', so
                                    // 3.14159 is written as '    3.14'.
                                    if (type.StartsWith("Numeric(", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (!type.EndsWith(")"))
                                        {
                                            throw new FunctionStatusException(-111002, "Invalid column type " + type + ". Expected a type of the form Numeric(width,decimals)");
                                        }
                                        // The Substring strips the "Numeric(" prefix and the
                                        // closing parenthesis. For "Numeric(8,2)" it takes 3
                                        // characters from index 8, giving "8,2".
                                        var typeParts = type.Substring("Numeric(".Length, type.Length - "Numeric()".Length).Split(',');
                                        int outWidth;
                                        int outDecimals;
                                        // The decimal count must leave at least two positions in
                                        // the width. For example, Numeric(5,3) is accepted and
                                        // Numeric(5,4) is rejected.
                                        if (typeParts.Length != 2 || !int.TryParse(typeParts[0], out outWidth) || !int.TryParse(typeParts[1], out outDecimals) || outWidth <= 0 || outDecimals < 0 || outDecimals > outWidth - 2)
                                        {
                                            throw new FunctionStatusException(-111002, "Invalid column type " + type + ". Expected a type of the form Numeric(width,decimals)");
                                        }
                                        decimals[i] = outDecimals;
                                        columns[i] = outWidth;
                                        if (outDecimals == 0)
                                        {
                                            // The doubled braces are literal braces in the stored
                                            // format. A width of 8 with no decimals gives
                                            // '{0,8:0}', a right-aligned integer inside single
                                            // quotes.
                                            decimalFormats[i] = FormattableString.Invariant($"'{{0,{outWidth}:0}}'");
                                        }
                                        else
                                        {
                                            decimalFormats[i] = FormattableString.Invariant($"'{{0,{outWidth}:0.{new string('0', outDecimals)}}}'");
                                        }
                                        type = FormattableString.Invariant($"Character({outWidth})");
                                    }
                                    else if (type.StartsWith("Character(", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (!type.EndsWith(")"))
                                        {
                                            throw new FunctionStatusException(-111002, "Invalid column type " + type + ". Expected a type of the form Character(width)");
                                        }
                                        int strWidth;
                                        if (!int.TryParse(type.Substring("Character(".Length, type.Length - "Character()".Length), out strWidth) || strWidth <= 0)
                                        {
                                            throw new FunctionStatusException(-111002, "Invalid column type " + type + ". Expected a type of the form Character(width)");
                                        }
                                        // The width recorded here limits string length in the
                                        // insert loop. It is always positive, so a stored 0 means
                                        // the column type was not of the form Character(width).
                                        charLength[i] = strWidth;
                                    }
                                    else if (!type.All(ch => char.IsLetterOrDigit(ch) || ch == ' ' || ch == '(' || ch == ')' || ch == ','))
                                    {
                                        throw new FunctionStatusException(-111002, "Invalid column type " + type + ".");
                                    }
                                    columnsCommand.Append(columnName).Append(" ").Append(type);
                                    columnsCommandNoTypes.Append(columnName);
                                    columnsCommand.Append(", ");
                                    columnsCommandNoTypes.Append(", ");

                                }
                                // Drops the trailing ", " left by the last column.
                                columnsCommand.Length -= 2;
                                columnsCommandNoTypes.Length -= 2;
                                string fileColumns = columnsCommandNoTypes.ToString();
                                cmd.CommandText = "CREATE TABLE " + tableName + " (" + columnsCommand.ToString() + ")";
                                cmd.ExecuteNonQuery();
                                for (int i = 0; i < values.Rows; i++)
                                {
                                    columnValues.Clear();
                                    for (int j = 0; j < values.Cols; j++)
                                    {
                                        object cellValue = values.GetArrayCellValue(i, j);
                                        string fieldOut = Options.GetArrayCellValue(0, j) as string;
                                        string format = Options.GetArrayCellValue(1, j) as string;
                                        // String values are accepted only in Character columns. A
                                        // plain "Character" type without a width falls back to a
                                        // limit of 254. A Numeric(width,decimals) column is
                                        // declared as Character, but it still rejects strings,
                                        // because its type text starts with "Numeric".
                                        if (cellValue is string)
                                        {
                                            if (format.StartsWith("Character", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                int smallerOf = charLength[j];
                                                if (smallerOf == 0)
                                                {
                                                    smallerOf = 254;
                                                }
                                                if ((cellValue as string).Length > smallerOf)
                                                {
                                                    throw new FunctionStatusException(-111003, helper.ErrorMessage(cellValue, fieldOut, i, j, null, FormattableString.Invariant($"should not exceed {smallerOf} characters")));
                                                }
                                            }
                                            else
                                            {
                                                throw new FunctionStatusException(-111002, helper.ErrorMessage(cellValue, fieldOut, i, j, format, null));
                                            }
                                            // Single quotes are doubled inside the SQL literal, so
                                            // O'Neil is written as 'O''Neil'.
                                            cellValue = "'" + (cellValue as string).Replace("'", "''") + "'";

                                        }
                                        else if (values.GetArrayCellValueType(i, j) == CellValueType.Number)
                                        {

                                            if (string.Equals(format, "Date", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // The value is an OLE Automation date serial. Only
                                                // the range 1 to 2958465 is accepted, and it is
                                                // written as a quoted dd/MMM/yyyy literal with
                                                // invariant month names.
                                                if ((double)cellValue < 1d || (double)cellValue > 2958465)
                                                {
                                                    throw new FunctionStatusException(-111002, helper.ErrorMessage(cellValue, fieldOut, i, j, null, "should represent a date between 1 Jan 1900 (1) and 31 Dec 9999 (2958465)"));
                                                }
                                                cellValue = "'" + DateTime.FromOADate((double)cellValue).ToString("dd/MMM/yyyy", CultureInfo.InvariantCulture) + "'";
                                            }
                                            else if (format.StartsWith("Numeric", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                if (decimalFormats[j] != null)
                                                {
                                                    object oldValueLogErrors = cellValue;
                                                    cellValue = string.Format(CultureInfo.InvariantCulture, decimalFormats[j], cellValue);
                                                    // The two quote characters are not counted. A number
                                                    // whose formatted text is wider than the column,
                                                    // such as 1234567.5 in Numeric(8,2), which becomes
                                                    // 10 characters, is rejected.
                                                    if ((cellValue as string).Length - 2 > columns[j])
                                                    {
                                                        throw new FunctionStatusException(-111003, helper.ErrorMessage(oldValueLogErrors, fieldOut, i, j, null, "cannot be cast into the specified format"));
                                                    }
                                                }
                                                else
                                                {
                                                    // A plain "Numeric" type without width and decimals
                                                    // writes the round-trip text of the double, without
                                                    // quotes.
                                                    cellValue = ((double)(cellValue)).ToString("r", CultureInfo.InvariantCulture);
                                                }
                                            }
                                            else
                                            {
                                                throw new FunctionStatusException(-111002, helper.ErrorMessage(cellValue, fieldOut, i, j, format, null));
                                            }


                                        }
                                        else if (values.GetArrayCellValueType(i, j) == CellValueType.Boolean)
                                        {

                                            // Booleans are accepted only in Logical columns. The
                                            // value itself is appended through its ToString.
                                            if (!string.Equals(format, "Logical", StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                throw new FunctionStatusException(-111002, helper.ErrorMessage(cellValue, fieldOut, i, j, format, null));

                                            }

                                        }
                                        else
                                        {

                                            if (cellValue is ErrorWrapper)
                                            {
                                                var cellValueAsError = cellValue as ErrorWrapper;
                                                // #N/A becomes SQL NULL. Every other error value
                                                // stops the export with a message naming the error.
                                                if (cellValueAsError.ToErrorType() == ErrorType.NA)
                                                {
                                                    cellValue = "NULL";
                                                }
                                                else {
                                                    throw new FunctionStatusException(-111002, helper.ErrorMessage(CellValueFormatter.ErrorToString(cellValueAsError.ToErrorType()), fieldOut, i, j, null, "should not be an error"));

                                                }

                                            }

                                        }

                                        columnValues.Append(cellValue).Append(",");

                                    }
                                    // Drops the trailing comma before the row's values are closed
                                    // off.
                                    columnValues.Length--;
                                    cmd.CommandText = "INSERT INTO " + tableName + " (" + fileColumns + ") VALUES (" + columnValues.ToString() + ")";
                                    cmd.ExecuteNonQuery();
                                }
                            }
                            catch (exception e) when (!(e is NativeException))
                            {
                                // For any exception other than NativeException, the native
                                // cancellation check is called again when the exception is a
                                // cancellation. The original exception is then rethrown.
                                if (IsCanceled(e))
                                {
                                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                                }

                                throw;
                            }
                        }
                    }
                }
                // The patch runs after the OLE DB connection has been disposed, and only when at
                // least one column used Numeric(width,decimals).
                if (decimalFormats.Where(n => n != null).Any())
                {
                    using (var fileStream = System.IO.File.OpenWrite(filePath))
                    {
                        using (var binWriter = new BinaryWriter(fileStream))
                        {
                            // In a dBASE file, a 32-byte header comes first, followed by one
                            // 32-byte descriptor per field. The field type is at offset 11 of a
                            // descriptor and the decimal count at offset 17. Columns without a
                            // numeric format skip their whole descriptor.
                            binWriter.Seek(32, SeekOrigin.Begin);
                            for (int i = 0; i < decimalFormats.Length; i++)
                            {

                                if (decimalFormats[i] == null)
                                {
                                    binWriter.Seek(32, SeekOrigin.Current);
                                }
                                else
                                {
                                    binWriter.Seek(11, SeekOrigin.Current);
                                    binWriter.Write((byte)'N'); //offset 11 from begin
                                    // Skipping 5 bytes from offset 12 reaches offset 17 and leaves
                                    // the width byte at 16 unchanged. The final 14-byte skip ends
                                    // at the next descriptor.
                                    binWriter.Seek(5, SeekOrigin.Current);
                                    //manipulate decimals
                                    binWriter.Write((byte)decimals[i]);
                                    binWriter.Seek(14, SeekOrigin.Current);
                                }
                            }
                        }
                    }
                }
            });
        }
    }
}
