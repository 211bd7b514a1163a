// Stand-in for Apache POI's org.apache.poi.ss (usermodel, util), its exceptions and
// Biff8EncryptionKey as IKVM gave them to .NET (not served here): the Java-named members
// PrilaNex.net calls, handed on to NPOI.
using System;
using NPOI.SS.UserModel;

namespace org.apache.poi
{
    public class EncryptedDocumentException : Exception
    {
        public EncryptedDocumentException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace org.apache.poi.poifs.filesystem
{
    public class OfficeXmlFileException : ArgumentException
    {
        public OfficeXmlFileException(string message, Exception inner) : base(message, inner) { }
    }

    public class NotOLE2FileException : System.IO.IOException
    {
        public NotOLE2FileException(string message, Exception inner) : base(message, inner) { }
    }
}

namespace org.apache.poi.hssf.record.crypto
{
    public static class Biff8EncryptionKey
    {
        /// <summary>The password the next workbook opened on this thread is decrypted with.</summary>
        public static void setCurrentUserPassword(string password)
            => NPOI.HSSF.Record.Crypto.Biff8EncryptionKey.CurrentUserPassword = password;
    }
}

namespace org.apache.poi.ss.usermodel
{
    /// <summary>POI's CellType enum: the old integer codes (NUMERIC 0 ... ERROR 5) and getCode.</summary>
    public sealed class CellType
    {
        private CellType(int code) { Code = code; }

        private int Code { get; }

        public static readonly CellType NUMERIC = new CellType(0);
        public static readonly CellType STRING = new CellType(1);
        public static readonly CellType FORMULA = new CellType(2);
        public static readonly CellType BLANK = new CellType(3);
        public static readonly CellType BOOLEAN = new CellType(4);
        public static readonly CellType ERROR = new CellType(5);
        public static readonly CellType _NONE = new CellType(-1);

        public int getCode() => Code;

        internal static CellType From(NPOI.SS.UserModel.CellType type)
        {
            switch (type)
            {
                case NPOI.SS.UserModel.CellType.Numeric: return NUMERIC;
                case NPOI.SS.UserModel.CellType.String: return STRING;
                case NPOI.SS.UserModel.CellType.Formula: return FORMULA;
                case NPOI.SS.UserModel.CellType.Blank: return BLANK;
                case NPOI.SS.UserModel.CellType.Boolean: return BOOLEAN;
                case NPOI.SS.UserModel.CellType.Error: return ERROR;
                default: return _NONE;
            }
        }
    }

    /// <summary>POI's FormulaError: the error codes a cell holds (#DIV/0! is 7 ...).</summary>
    public sealed class FormulaError
    {
        private FormulaError(NPOI.SS.UserModel.FormulaError error) { Error = error; }

        private NPOI.SS.UserModel.FormulaError Error { get; }

        public static readonly FormulaError NULL = new FormulaError(NPOI.SS.UserModel.FormulaError.NULL);
        public static readonly FormulaError DIV0 = new FormulaError(NPOI.SS.UserModel.FormulaError.DIV0);
        public static readonly FormulaError VALUE = new FormulaError(NPOI.SS.UserModel.FormulaError.VALUE);
        public static readonly FormulaError REF = new FormulaError(NPOI.SS.UserModel.FormulaError.REF);
        public static readonly FormulaError NAME = new FormulaError(NPOI.SS.UserModel.FormulaError.NAME);
        public static readonly FormulaError NUM = new FormulaError(NPOI.SS.UserModel.FormulaError.NUM);
        public static readonly FormulaError NA = new FormulaError(NPOI.SS.UserModel.FormulaError.NA);

        public byte getCode() => Error.Code;
    }

    public interface Workbook
    {
        int getNumberOfSheets();
        Sheet getSheetAt(int index);
        Sheet getSheet(string name);
        int getSheetIndex(string name);
        bool isSheetHidden(int index);
        bool isSheetVeryHidden(int index);
    }

    public interface Sheet
    {
        string getSheetName();
        int getFirstRowNum();
        int getLastRowNum();
        Row getRow(int index);
        int addMergedRegion(org.apache.poi.ss.util.CellRangeAddress region);
    }

    public interface Row
    {
        short getFirstCellNum();
        short getLastCellNum();
        Cell getCell(int index);
        Cell createCell(int index);
        void setHeightInPoints(float height);
    }

    public interface Cell
    {
        CellType getCellTypeEnum();
        CellType getCachedFormulaResultTypeEnum();
        void setCellType(int type);
        void setCellValue(double value);
        void setCellValue(string value);
        void setCellErrorValue(byte value);
        void setCellStyle(CellStyle style);
        double getNumericCellValue();
        string getStringCellValue();
        bool getBooleanCellValue();
        byte getErrorCellValue();
        int getRowIndex();
        int getColumnIndex();
    }

    public interface CellStyle
    {
        void setDataFormat(short format);
    }
}

namespace org.apache.poi.ss.util
{
    /// <summary>POI's CellRangeAddress: a 0-based rectangle; -1 for a whole column or row.</summary>
    public class CellRangeAddress
    {
        internal CellRangeAddress(NPOI.SS.Util.CellRangeAddress range) { Range = range; }

        public CellRangeAddress(int firstRow, int lastRow, int firstCol, int lastCol)
            : this(new NPOI.SS.Util.CellRangeAddress(firstRow, lastRow, firstCol, lastCol)) { }

        internal NPOI.SS.Util.CellRangeAddress Range { get; }

        public static CellRangeAddress valueOf(string reference)
            => new CellRangeAddress(NPOI.SS.Util.CellRangeAddress.ValueOf(reference));

        public int getFirstRow() => Range.FirstRow;
        public int getLastRow() => Range.LastRow;
        public int getFirstColumn() => Range.FirstColumn;
        public int getLastColumn() => Range.LastColumn;
    }
}
