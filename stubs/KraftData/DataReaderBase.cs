// Stand-in for Kraft.Data.DataReaderBase: an IDataReader whose subclass supplies the columns,
// the raw value of a column (GetRawObject) and the row advance (ReadOverride); the typed getters
// are built on those. Only what MigrateData's readers use.
using System;
using System.Data;
using System.Globalization;

namespace Kraft.Data
{
    public abstract class DataReaderBase : IDataReader
    {
        bool closed;

        public abstract int FieldCount { get; }
        public abstract string GetName(int i);
        public abstract Type GetFieldType(int i);
        protected abstract object GetRawObject(int i);
        protected abstract bool ReadOverride();

        public virtual object this[int i] => GetValue(i);
        public virtual object this[string name] => this[GetOrdinal(name)];

        public virtual string GetDataTypeName(int i) => GetFieldType(i).Name;

        public virtual int GetOrdinal(string name)
        {
            for (int i = 0; i < FieldCount; i++)
                if (string.Equals(GetName(i), name, StringComparison.OrdinalIgnoreCase))
                    return i;
            throw new IndexOutOfRangeException(name);
        }

        public bool Read() => !closed && ReadOverride();

        public object GetValue(int i) => GetRawObject(i) ?? DBNull.Value;

        public int GetValues(object[] values)
        {
            int n = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < n; i++)
                values[i] = GetValue(i);
            return n;
        }

        public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;

        T Get<T>(int i) => (T)Convert.ChangeType(GetValue(i), typeof(T), CultureInfo.InvariantCulture);
        public bool GetBoolean(int i) => Get<bool>(i);
        public byte GetByte(int i) => Get<byte>(i);
        public char GetChar(int i) => Get<char>(i);
        public DateTime GetDateTime(int i) => Get<DateTime>(i);
        public decimal GetDecimal(int i) => Get<decimal>(i);
        public double GetDouble(int i) => Get<double>(i);
        public float GetFloat(int i) => Get<float>(i);
        public Guid GetGuid(int i) => (Guid)GetValue(i);
        public short GetInt16(int i) => Get<short>(i);
        public int GetInt32(int i) => Get<int>(i);
        public long GetInt64(int i) => Get<long>(i);
        public string GetString(int i) => (string)GetValue(i);

        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => Copy((byte[])GetValue(i), fieldOffset, buffer, bufferoffset, length);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => Copy(GetString(i).ToCharArray(), fieldoffset, buffer, bufferoffset, length);

        static long Copy<T>(T[] source, long offset, T[] buffer, int bufferOffset, int length)
        {
            if (buffer == null)
                return source.Length;
            int n = (int)Math.Max(0, Math.Min(length, source.Length - offset));
            Array.Copy(source, offset, buffer, bufferOffset, n);
            return n;
        }

        public IDataReader GetData(int i) => throw new NotSupportedException();

        public DataTable GetSchemaTable()
        {
            var table = new DataTable("SchemaTable");
            table.Columns.Add("ColumnName", typeof(string));
            table.Columns.Add("ColumnOrdinal", typeof(int));
            table.Columns.Add("DataType", typeof(Type));
            table.Columns.Add("DataTypeName", typeof(string));
            for (int i = 0; i < FieldCount; i++)
                table.Rows.Add(GetName(i), i, GetFieldType(i), GetDataTypeName(i));
            return table;
        }

        public int Depth => 0;
        public bool IsClosed => closed;
        public int RecordsAffected => -1;
        public bool NextResult() => false;

        public void Close()
        {
            if (closed) return;
            closed = true;
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }

        public void Dispose() => Close();
    }
}
