/*
 * Reads a binary workbook through Apache POI's HSSF reader and offers its cells in two ways. One
 * is a push visitor whose before-row, cell and after-row callbacks steer the walk with
 * VisitCommand. The other is a pull enumerator of XCellInfo. Each constructor loads the workbook
 * from a stream and selects the first sheet, a sheet by name, or a sheet by 1-based index.
 * ValidateSheet then rejects a missing sheet and reports hidden state to the caller's instance.
 * Formulas yield their cached result, error cells become error codes and blank cells become null.
 */
using org.apache.poi.hssf.usermodel;
using org.apache.poi.ss.usermodel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PrilaNex.net
{
    internal class DataFromPOI : IDataFromX
    {
        #region Properties
        private org.apache.poi.ss.usermodel.Workbook Workbook { get; }

        private Sheet _Sheet = null;
        /// <summary>
        /// Keeps ActualSheetName in step with the selected sheet; a null sheet gives a null name.
        /// </summary>
        private Sheet Sheet
        {
            get => _Sheet;
            set
            {
                _Sheet = value;
                ActualSheetName = _Sheet?.getSheetName();
            }
        }

        /// <summary>
        /// POI row numbers are 0-based, and both loops below treat LastRow as inclusive.
        /// </summary>
        private int FirstRow => Sheet.getFirstRowNum();
        private int LastRow => Sheet.getLastRowNum();
        private string FileName { get; }

        /// <summary>
        /// This is an int (1 by default, or the given index) or the given sheet name. ValidateSheet
        /// branches on its runtime type to find the 0-based sheet index.
        /// </summary>
        public object SheetNameOrIndex { get; }

        public string ActualSheetName { get; private set; } = null;
        #endregion

        #region Ctors
        internal DataFromPOI(IDataFromExcelImpl instance, string fileName, string password)
        {
            FileName = fileName;
            // The default sheet is recorded as 1-based index 1, so ValidateSheet's "minus one"
            // lands on sheet 0.
            SheetNameOrIndex = 1;
            java.io.InputStream inputStream = null;
            try
            {
 
                // The password is set before the workbook is constructed so that decryption during
                // parsing can use it.
                if (!string.IsNullOrEmpty(password))
                    org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(password);
                inputStream = IDataFromXMethods.CreateJavaStream(fileName);
                Workbook = new HSSFWorkbook(inputStream);
                Sheet = ValidateSheet(instance, (b) => b.getSheetAt(0));
            }
            catch (Exception ex) when (ex.InnerException?.Message == "Unknown encryption info 4")
            {
                throw new FunctionStatusException(
                    -21011,
                    $"Cannot read {StructuredMessage.FilePath(fileName)} due to workbook encryption",
                    ErrorType.VALUE_ERROR
                );
            }
            finally
            {
                // Runs on success and failure alike, so the password does not stay set for later
                // reads.
                org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(null);
                // The stream is null here if CreateJavaStream failed.
                inputStream?.close();
            }
        }

        internal DataFromPOI(IDataFromExcelImpl instance, string fileName, string password, string sheetName)
        {
            FileName = fileName;
            SheetNameOrIndex = sheetName;
            java.io.InputStream inputStream = null;
            try
            {
                if (!string.IsNullOrEmpty(password))
                    org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(password);
                inputStream = IDataFromXMethods.CreateJavaStream(fileName);
                Workbook = new HSSFWorkbook(inputStream);
                // getSheet gives null for an unknown name, and ValidateSheet turns that into
                // status -21003.
                Sheet = ValidateSheet(instance, (b) => b.getSheet(sheetName));
            }
            catch (Exception ex) when (ex.InnerException?.Message == "Unknown encryption info 4")
            {
                throw new FunctionStatusException(
                    -21011,
                    $"Cannot read {StructuredMessage.FilePath(fileName)} due to workbook encryption",
                    ErrorType.VALUE_ERROR
                );
            }
            finally
            {
                org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(null);
                inputStream?.close();
            }
        }

        internal DataFromPOI(IDataFromExcelImpl instance, string fileName, string password, int sheetIndex)
        {
            FileName = fileName;
            SheetNameOrIndex = sheetIndex;

            java.io.InputStream inputStream = null;
            try
            {
                if (!string.IsNullOrEmpty(password))
                    org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(password);
                inputStream = IDataFromXMethods.CreateJavaStream(fileName);
                Workbook = new HSSFWorkbook(inputStream);
                // The index is checked before getSheetAt so that an out-of-range index reports the
                // same -21003 status as a missing name. With 3 sheets, index 4 fails and index 2
                // reads getSheetAt(1).
                if (sheetIndex < 1 || sheetIndex > Workbook.getNumberOfSheets())
                {
                    throw new FunctionStatusException(
                        -21003,
                        FormattableString.Invariant($"Sheet {SheetNameOrIndex} does not exist in {StructuredMessage.FilePath(FileName)}"),
                        ErrorType.NULL_ERROR
                    );
                }
                Sheet = ValidateSheet(instance, (b) => b.getSheetAt(sheetIndex - 1));
            }
            catch (Exception ex) when (ex.InnerException?.Message == "Unknown encryption info 4")
            {
                throw new FunctionStatusException(
                    -21011,
                    $"Cannot read {StructuredMessage.FilePath(fileName)} due to workbook encryption",
                    ErrorType.VALUE_ERROR
                );
            }
            finally
            {
                org.apache.poi.hssf.record.crypto.Biff8EncryptionKey.setCurrentUserPassword(null);
                inputStream?.close();
            }
        }

        /// <summary>
        /// Runs the selector against the workbook and throws -21003 when it yields no sheet. It
        /// then sets instance.HiddenSheetCheck when the sheet is hidden or very hidden. A null
        /// instance skips that step.
        /// </summary>
        private Sheet ValidateSheet(IDataFromExcelImpl instance, Func<org.apache.poi.ss.usermodel.Workbook, Sheet> func)
        {
            Sheet sheet = func(Workbook);
            if (sheet == null)
            {
                throw new FunctionStatusException(
                    -21003,
                    FormattableString.Invariant($"Sheet {SheetNameOrIndex} does not exist in file {StructuredMessage.FilePath(FileName)}"),
                    ErrorType.NULL_ERROR
                );
            }

            // A name is looked up in the workbook, and an int is converted from 1-based, so 1
            // becomes 0.
            int index = SheetNameOrIndex is string name ? Workbook.getSheetIndex(name) : ((int)SheetNameOrIndex) - 1;
            if (instance != null)
                instance.HiddenSheetCheck = Workbook.isSheetHidden(index) || Workbook.isSheetVeryHidden(index);

            return sheet;
        }
        #endregion

        #region Method
        /// <summary>
        /// Callers pass the cached result type for formula cells, so FORMULA appears here only when
        /// that cached type is itself a formula, which is reported as corrupt with status -21006.
        /// The address adds 1 to POI's 0-based indices, so row 0, column 2 prints as C1. Error
        /// cells map POI's error value through ErrorType to a code. Any other type yields the #N/A
        /// code.
        /// </summary>
        private object GetValue(Cell cell, CellType type) =>
            type == CellType.NUMERIC ? (object)cell.getNumericCellValue() :
            type == CellType.STRING ? (object)cell.getStringCellValue() :
            type == CellType.FORMULA ? throw new FunctionStatusException(
                -21006,
                FormattableString.Invariant($"cell {ReferenceHelpers.RowColToAddress(cell.getRowIndex() + 1, cell.getColumnIndex() + 1, false, false)} in sheet {SheetNameOrIndex} in {StructuredMessage.FilePath(FileName)} is corrupt: CachedFormulaResultType cannot be Formula"),
                ErrorType.VALUE_ERROR
            ) :
            type == CellType.BLANK ? null :
            type == CellType.BOOLEAN ? (object)cell.getBooleanCellValue() :
            type == CellType.ERROR ? (object)((ErrorType)cell.getErrorCellValue()).ToErrorCode() :
            ErrorType.NA_ERROR.ToErrorCode();

        /// <summary>
        /// Sheet names come back in workbook order.
        /// </summary>
        public List<string> GetSheetNames()
        {
            return Enumerable.Range(0, Workbook.getNumberOfSheets())
                .Select(i => Workbook.getSheetAt(i))
                .Select(s => s.getSheetName()).ToList();
        }

        /// <summary>
        /// Missing cells give null without a type lookup.
        /// </summary>
        private object GetValue(Cell cell) => cell == null ? null : GetValue(cell, GetCellType(cell));

        // if cell is CellType.FORMULA, return cell.getCachedFormulaResultTypeEnum(), see https://poi.apache.org/apidocs/4.1/org/apache/poi/ss/usermodel/Cell.html#getCellTypeEnum--
        private CellType GetCellType(Cell cell) => cell.getCellTypeEnum() == CellType.FORMULA ? cell.getCachedFormulaResultTypeEnum() : cell.getCellTypeEnum();

        /// <summary>
        /// beforeRow is called even for a row POI does not have; such a row then gets no cell or
        /// afterRow calls. NEXT_ROW from beforeRow skips the row and its afterRow. In the cell
        /// loop, ABORT returns at once without afterRow, while NEXT_ROW only ends the row and
        /// afterRow still runs.
        /// </summary>
        public void VisitCells(bool loadSharedStrings, Func<int, VisitCommand> beforeRow, Func<int, int, object, string, VisitCommand> cellVisitor, Func<int, VisitCommand> afterRow)
        {
            for (int i = FirstRow; i <= LastRow; i++)
            {
                VisitCommand visitCommand = beforeRow(i);
                if (visitCommand == VisitCommand.ABORT) break;
                if (visitCommand == VisitCommand.NEXT_ROW) continue;
                var row = Sheet.getRow(i);
                if (row == null) continue;
                // POI's getLastCellNum is one past the last cell, so the final pass finds no cell
                // and the null check skips it.
                for (int j = row.getFirstCellNum(); j <= row.getLastCellNum(); j++)
                {
                    var cell = row.getCell(j);
                    if (cell == null) continue;
                    var value = GetValue(cell);
                    var valText = CellValueFormatter.CellValueToStr(value);
                    visitCommand = cellVisitor(i, j, value, valText);
                    if (visitCommand == VisitCommand.ABORT) return;
                    if (visitCommand == VisitCommand.NEXT_ROW) break;
                }
                visitCommand = afterRow(i);
                if (visitCommand == VisitCommand.ABORT) break;
            }
        }

        /// <summary>
        /// Yields one XCellInfo per existing cell, with 0-based Row and Col. SkipRow is cleared at
        /// the start of each row and read after each yield; once it is set, the rest of that row is
        /// not yielded.
        /// </summary>
        public IEnumerable<XCellInfo> GetCells(bool loadSharedStrings)
        {
            XCellInfo cellInfo = new XCellInfo();
            for (int rowNum = FirstRow; rowNum <= LastRow; rowNum++)
            {
                var row = Sheet.getRow(rowNum);
                if (row == null) continue;
                cellInfo.Row = rowNum;
                cellInfo.SkipRow = false;

                for (int colNum = row.getFirstCellNum(); colNum <= row.getLastCellNum(); colNum++)
                {
                    Cell cell = row.getCell(colNum); // No cell in this column
                    if (cell == null) continue;
                    cellInfo.Col = colNum;

                    object value = GetValue(cell);
                    cellInfo.Value = value;
                    cellInfo.Text = CellValueFormatter.CellValueToStr(value);

                    yield return cellInfo;
                    if (cellInfo.SkipRow) break;
                }
            }
        }
        #endregion
        /// <summary>
        /// Nothing to release, because the constructor has already closed the input stream.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
