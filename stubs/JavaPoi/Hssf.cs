// Stand-in for Apache POI's org.apache.poi.hssf.usermodel (the .xls workbook) as IKVM gave it to
// .NET (not served here): the Java-named members PrilaNex.net calls, handed on to NPOI's HSSF.
using System;
using java.io;
using org.apache.poi.ss.usermodel;
using org.apache.poi.ss.util;
using N = NPOI.HSSF.UserModel;

namespace org.apache.poi.hssf.usermodel
{
    public class HSSFWorkbook : Workbook, IDisposable
    {
        private readonly N.HSSFWorkbook book;

        public HSSFWorkbook() { book = new N.HSSFWorkbook(); }

        public HSSFWorkbook(InputStream stream)
        {
            try
            {
                book = new N.HSSFWorkbook(stream.Stream);
            }
            catch (NPOI.POIFS.FileSystem.OfficeXmlFileException e)
            {
                throw new poifs.filesystem.OfficeXmlFileException(e.Message, e);
            }
            catch (NPOI.POIFS.FileSystem.NotOLE2FileException e)
            {
                throw new poifs.filesystem.NotOLE2FileException(e.Message, e);
            }
            catch (NPOI.EncryptedDocumentException e)
            {
                throw new EncryptedDocumentException(e.Message, e);
            }
        }

        public int getNumberOfSheets() => book.NumberOfSheets;

        public HSSFSheet getSheetAt(int index) => new HSSFSheet((N.HSSFSheet)book.GetSheetAt(index));

        Sheet Workbook.getSheetAt(int index) => getSheetAt(index);

        public HSSFSheet getSheet(string name)
        {
            var sheet = book.GetSheet(name);
            return sheet == null ? null : new HSSFSheet((N.HSSFSheet)sheet);
        }

        Sheet Workbook.getSheet(string name) => getSheet(name);

        public int getSheetIndex(string name) => book.GetSheetIndex(name);

        public bool isSheetHidden(int index) => book.IsSheetHidden(index);

        public bool isSheetVeryHidden(int index) => book.IsSheetVeryHidden(index);

        public HSSFSheet createSheet(string name) => new HSSFSheet((N.HSSFSheet)book.CreateSheet(name));

        public HSSFDataFormat createDataFormat() => new HSSFDataFormat(book.CreateDataFormat());

        public HSSFCellStyle createCellStyle() => new HSSFCellStyle(book.CreateCellStyle());

        public void write(OutputStream stream) => book.Write(stream.Stream, true);

        public void close() => book.Close();

        public void Dispose() => book.Close();
    }

    public class HSSFSheet : Sheet
    {
        internal HSSFSheet(N.HSSFSheet sheet) { Inner = sheet; }

        internal N.HSSFSheet Inner { get; }

        public string getSheetName() => Inner.SheetName;

        public int getFirstRowNum() => Inner.FirstRowNum;

        public int getLastRowNum() => Inner.LastRowNum;

        public HSSFRow getRow(int index)
        {
            var row = Inner.GetRow(index);
            return row == null ? null : new HSSFRow(row);
        }

        Row Sheet.getRow(int index) => getRow(index);

        public HSSFRow createRow(int index) => new HSSFRow(Inner.CreateRow(index));

        public void removeRow(HSSFRow row) => Inner.RemoveRow(row.Inner);

        public int addMergedRegion(CellRangeAddress region) => Inner.AddMergedRegion(region.Range);

        public void protectSheet(string password) => Inner.ProtectSheet(password);
    }

    public class HSSFRow : Row
    {
        internal HSSFRow(NPOI.SS.UserModel.IRow row) { Inner = row; }

        internal NPOI.SS.UserModel.IRow Inner { get; }

        public short getFirstCellNum() => Inner.FirstCellNum;

        public short getLastCellNum() => Inner.LastCellNum;

        public HSSFCell getCell(int index)
        {
            var cell = Inner.GetCell(index);
            return cell == null ? null : new HSSFCell(cell);
        }

        Cell Row.getCell(int index) => getCell(index);

        public HSSFCell createCell(int index) => new HSSFCell(Inner.CreateCell(index));

        Cell Row.createCell(int index) => createCell(index);

        public void setHeightInPoints(float height) => Inner.HeightInPoints = height;
    }

    public class HSSFCell : Cell
    {
        internal HSSFCell(NPOI.SS.UserModel.ICell cell) { Inner = cell; }

        internal NPOI.SS.UserModel.ICell Inner { get; }

        public CellType getCellTypeEnum() => CellType.From(Inner.CellType);

        public CellType getCachedFormulaResultTypeEnum() => CellType.From(Inner.CachedFormulaResultType);

        public void setCellType(int type) => Inner.SetCellType((NPOI.SS.UserModel.CellType)type);

        public void setCellValue(double value) => Inner.SetCellValue(value);

        public void setCellValue(string value) => Inner.SetCellValue(value);

        public void setCellErrorValue(byte value) => Inner.SetCellErrorValue(value);

        public void setCellStyle(CellStyle style) => Inner.CellStyle = ((HSSFCellStyle)style).Inner;

        public double getNumericCellValue() => Inner.NumericCellValue;

        public string getStringCellValue() => Inner.StringCellValue;

        public bool getBooleanCellValue() => Inner.BooleanCellValue;

        public byte getErrorCellValue() => Inner.ErrorCellValue;

        public int getRowIndex() => Inner.RowIndex;

        public int getColumnIndex() => Inner.ColumnIndex;
    }

    public class HSSFCellStyle : CellStyle
    {
        internal HSSFCellStyle(NPOI.SS.UserModel.ICellStyle style) { Inner = style; }

        internal NPOI.SS.UserModel.ICellStyle Inner { get; }

        public void setDataFormat(short format) => Inner.DataFormat = format;
    }

    public class HSSFDataFormat
    {
        private readonly NPOI.SS.UserModel.IDataFormat format;

        internal HSSFDataFormat(NPOI.SS.UserModel.IDataFormat format) { this.format = format; }

        public short getFormat(string pattern) => format.GetFormat(pattern);
    }
}
