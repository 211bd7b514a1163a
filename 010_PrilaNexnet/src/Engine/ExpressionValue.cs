using System;
using System.Collections;
using System.Runtime.InteropServices;
using PrilaNex.AppModel;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// A value of the native engine: a scalar, an array of cells (row by row, in chunks of
    /// ValuesPerChunk cells) or a sequence of values. The value lives in native memory at Address;
    /// every read and write goes to that memory, so a value the engine changed is seen at once
    /// (Update only re-reads what was cached). Native layout (little-endian):
    ///   0  int    type (ExpressionValueType)      8  8 bytes payload (double, int bool/error, or pointer)
    ///   16 int    rows    20 int cols    24 int flags (1 expandable, 2 sequence)
    /// The first 16 bytes are laid out as a cell, so a scalar is read like a cell. A cell is
    /// 16 bytes: int type (CellValueType), 4 unused, 8 bytes payload. An array's payload points to
    /// its chunk table (one pointer per chunk; a chunk not in memory is zero until loaded); a
    /// sequence's cells each point to a value. Strings are read and written by the engine.
    /// </summary>
    internal class ExpressionValue : IDisposable
    {
        public const int ValuesPerChunk = 65536;

        const int PayloadOffset = 8;
        const int RowsOffset = 16;
        const int ColsOffset = 20;
        const int FlagsOffset = 24;
        const int CellSize = 16;
        const int SequenceFlag = 2;

        private readonly bool owned;
        private ExpressionValue[] sequence;

        /// <summary>A new blank value made by the engine; Dispose frees it.</summary>
        public ExpressionValue()
        {
            Address = PrilaNexNative._createExpressionValue();
            owned = true;
        }

        /// <summary>Wraps a value the engine owns.</summary>
        public ExpressionValue(IntPtr address)
        {
            Address = address;
            Update();
        }

        public ExpressionValue(int rows, int cols)
            : this(rows, cols, false, false)
        {
        }

        public ExpressionValue(int rows, int cols, bool expandable, bool isSequence)
            : this()
        {
            ConvertToArray(rows, cols, expandable, isSequence);
        }

        public IntPtr Address { get; private set; }

        private ExpressionValueType Type => (ExpressionValueType)Marshal.ReadInt32(Address);

        public bool IsArray => Type == ExpressionValueType.Array;

        public int Rows => IsArray ? Marshal.ReadInt32(Address, RowsOffset) : 1;

        public int Cols => IsArray ? Marshal.ReadInt32(Address, ColsOffset) : 1;

        /// <summary>The values of a sequence, one per cell, or null when this is no sequence.</summary>
        public ExpressionValue[] Sequence => sequence;

        /// <summary>Re-reads what is cached from native memory (the values of a sequence).</summary>
        public void Update()
        {
            sequence = null;
            if (Address == IntPtr.Zero || !IsArray || (Marshal.ReadInt32(Address, FlagsOffset) & SequenceFlag) == 0)
                return;
            var values = new ExpressionValue[Rows * Cols];
            for (int i = 0; i < values.Length; i++)
            {
                IntPtr valuePtr = Marshal.ReadIntPtr(CellPtr(i / Cols, i % Cols), PayloadOffset);
                values[i] = valuePtr == IntPtr.Zero ? null : new ExpressionValue(valuePtr);
            }
            sequence = values;
        }

        /// <summary>The value of a scalar; of an array, its first cell.</summary>
        public object ScalarValue => IsArray ? (Rows > 0 && Cols > 0 ? GetArrayCellValue(0, 0) : null) : ReadCell(Address);

        public void SetScalarValue(object value)
        {
            WriteCell(Address, value);
            sequence = null;
        }

        /// <summary>
        /// Makes this an array of rows x cols blank cells. An expandable array grows by AppendRow;
        /// the cells of a sequence hold values.
        /// </summary>
        public void ConvertToArray(int rows, int cols, bool expandable = false, bool isSequence = false)
        {
            PrilaNexNative._createExpressionValueArray(Address, rows, cols, expandable ? 1 : 0, isSequence ? 1 : 0);
            Update();
        }

        /// <summary>Adds one blank row at the end of an expandable array.</summary>
        public void AppendRow()
        {
            int reload;
            PrilaNexNative._appendRowToExpressionValue(Address, out reload);
        }

        public object GetArrayCellValue(int row, int col)
        {
            return IsArray ? ReadCell(CellPtr(row, col)) : ReadCell(Address);
        }

        public void SetArrayCellValue(int row, int col, object value)
        {
            WriteCell(IsArray ? CellPtr(row, col) : Address, value);
        }

        public CellValueType GetArrayCellValueType(int row, int col)
        {
            return (CellValueType)Marshal.ReadInt32(IsArray ? CellPtr(row, col) : Address);
        }

        /// <summary>The cell as a condition: TRUE, or a number other than zero.</summary>
        public bool GetBool(int row, int col)
        {
            object value = GetArrayCellValue(row, col);
            if (value is bool b)
                return b;
            if (value is double d)
                return d != 0;
            return false;
        }

        /// <summary>Whether the value (of an array, its first cell) is an error.</summary>
        public bool IsError()
        {
            return ErrorTypeMethods.ToErrorType(ScalarValue) != ErrorType.None;
        }

        /// <summary>Whether the value (of an array, its first cell) is the given error.</summary>
        public bool IsError(ErrorType errorType)
        {
            object value = ScalarValue;
            return value is ErrorWrapper ew && ew.ToErrorType() == errorType;
        }

        public bool IsNull()
        {
            var type = Type;
            return type == ExpressionValueType.Blank || type == ExpressionValueType.Missing;
        }

        public object[,] GetArray()
        {
            var result = new object[Rows, Cols];
            for (int r = 0; r < result.GetLength(0); r++)
                for (int c = 0; c < result.GetLength(1); c++)
                    result[r, c] = GetArrayCellValue(r, c);
            return result;
        }

        public string[,] GetStringArray()
        {
            var result = new string[Rows, Cols];
            for (int r = 0; r < result.GetLength(0); r++)
                for (int c = 0; c < result.GetLength(1); c++)
                    result[r, c] = CellValueFormatter.CellValueToStr(GetArrayCellValue(r, c));
            return result;
        }

        /// <summary>Makes this an array of the given values, row by row (by default one column).</summary>
        public void SetArrayValue(IList values, int rows = 0, int cols = 1)
        {
            if (rows == 0)
                rows = (values.Count + cols - 1) / cols;
            ConvertToArray(rows, cols);
            for (int i = 0; i < values.Count && i < rows * cols; i++)
                SetArrayCellValue(i / cols, i % cols, values[i]);
        }

        public void CopyFromArray(object[,] values)
        {
            int rows = values.GetLength(0), cols = values.GetLength(1);
            int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
            ConvertToArray(rows, cols);
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    SetArrayCellValue(r, c, values[r0 + r, c0 + c]);
        }

        /// <summary>
        /// Copies the values of a worksheet range into this array, from the given cell of the
        /// array on; the array is made to fit the range when it does not.
        /// </summary>
        public void CopyFromRange(Range range, int rowOffset = 0, int colOffset = 0)
        {
            int rows = range.Rows.Count, cols = range.Columns.Count;
            if (!IsArray || Rows < rows + rowOffset || Cols < cols + colOffset)
                ConvertToArray(rows + rowOffset, cols + colOffset);
            object value = range.Value2;
            if (value is object[,] values)
            {
                int r0 = values.GetLowerBound(0), c0 = values.GetLowerBound(1);
                for (int r = 0; r < rows; r++)
                    for (int c = 0; c < cols; c++)
                        SetArrayCellValue(rowOffset + r, colOffset + c, values[r0 + r, c0 + c]);
            }
            else
                SetArrayCellValue(rowOffset, colOffset, value);
        }

        /// <summary>Writes the first rows x cols cells into the worksheet from the range's first cell.</summary>
        public void PasteToRange(Range range, int rows, int cols)
        {
            if (rows <= 0 || cols <= 0)
                return;
            var values = new object[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    values[r, c] = GetArrayCellValue(r, c);
            range.Resize[rows, cols].Value2 = values;
        }

        public void Dispose()
        {
            if (owned && Address != IntPtr.Zero)
            {
                PrilaNexNative._destroyExpressionValue(Address);
                Address = IntPtr.Zero;
            }
        }

        private IntPtr CellPtr(int row, int col)
        {
            int cols = Marshal.ReadInt32(Address, ColsOffset);
            int rows = Marshal.ReadInt32(Address, RowsOffset);
            if (row < 0 || col < 0 || row >= rows || col >= cols)
                throw new IndexOutOfRangeException($"Cell ({row}, {col}) is outside the {rows} x {cols} array");
            long index = (long)row * cols + col;
            int chunk = (int)(index / ValuesPerChunk);
            IntPtr chunks = Marshal.ReadIntPtr(Address, PayloadOffset);
            IntPtr chunkPtr = Marshal.ReadIntPtr(chunks, chunk * IntPtr.Size);
            if (chunkPtr == IntPtr.Zero)
            {
                int unloadedIndex;
                PrilaNexNative._loadChunk(Address, chunk, out unloadedIndex);
                chunks = Marshal.ReadIntPtr(Address, PayloadOffset);
                chunkPtr = Marshal.ReadIntPtr(chunks, chunk * IntPtr.Size);
            }
            return chunkPtr + (int)(index % ValuesPerChunk) * CellSize;
        }

        private static object ReadCell(IntPtr cell)
        {
            switch ((ExpressionValueType)Marshal.ReadInt32(cell))
            {
                case ExpressionValueType.Blank:
                    return null;
                case ExpressionValueType.Missing:
                    return System.Type.Missing;
                case ExpressionValueType.Pending:
                    return ErrorType.GettingData.ToErrorWrapper();
                case ExpressionValueType.Number:
                    return BitConverter.Int64BitsToDouble(Marshal.ReadInt64(cell, PayloadOffset));
                case ExpressionValueType.InPlaceString:
                case ExpressionValueType.AllocString:
                    return PrilaNexNative._getCellValueString(cell);
                case ExpressionValueType.Boolean:
                    return Marshal.ReadInt32(cell, PayloadOffset) != 0;
                case ExpressionValueType.Error:
                    return ((ErrorType)Marshal.ReadInt32(cell, PayloadOffset)).ToErrorWrapper();
                default:
                    return new ExpressionValue(Marshal.ReadIntPtr(cell, PayloadOffset));
            }
        }

        private static void WriteCell(IntPtr cell, object value)
        {
            var type = (ExpressionValueType)Marshal.ReadInt32(cell);
            if (value is string s)
            {
                PrilaNexNative._setOutCellValueString(cell, s);
                return;
            }
            if (type == ExpressionValueType.AllocString)
                PrilaNexNative._setOutCellValueString(cell, null);
            if (value is DateTime dt)
                value = dt.ToOADate();
            if (value is int code && code.ToErrorType() != ErrorType.None)
                value = code.ToErrorType();
            if (value is ErrorWrapper ew)
                value = ew.ToErrorType();
            switch (value)
            {
                case null:
                    Write(cell, ExpressionValueType.Blank, 0);
                    break;
                case bool b:
                    Write(cell, ExpressionValueType.Boolean, b ? 1 : 0);
                    break;
                case ErrorType et:
                    Write(cell, ExpressionValueType.Error, (int)et);
                    break;
                case System.Reflection.Missing _:
                    Write(cell, ExpressionValueType.Missing, 0);
                    break;
                case IConvertible c when c.GetTypeCode() >= TypeCode.SByte && c.GetTypeCode() <= TypeCode.Decimal:
                    Write(cell, ExpressionValueType.Number, BitConverter.DoubleToInt64Bits(c.ToDouble(null)));
                    break;
                default:
                    PrilaNexNative._setOutCellValueString(cell, CellValueFormatter.CellValueToStr(value));
                    break;
            }
        }

        private static void Write(IntPtr cell, ExpressionValueType type, long payload)
        {
            Marshal.WriteInt64(cell, PayloadOffset, payload);
            Marshal.WriteInt32(cell, (int)type);
        }
    }
}
