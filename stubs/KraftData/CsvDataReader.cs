// Stand-in for Kraft.Data.CsvDataReader: reads comma-separated text with a header row, as
// MigrateData writes it (strings in double quotes with inner quotes doubled, dates as
// yyyy-MM-ddTHH:mm:ss.fffffff, numbers in the invariant culture, an empty unquoted field for null), and gives
// each column the .NET type it is constructed with.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Kraft.Data
{
    public class CsvDataReader : DataReaderBase
    {
        readonly TextReader reader;
        readonly List<(string Name, Type Type)> columns;
        readonly int[] fieldIndex;
        object[] row;

        public CsvDataReader(TextReader reader, List<(string, Type)> columns)
        {
            this.reader = reader;
            this.columns = columns.Select(c => (c.Item1, c.Item2)).ToList();
            var header = ReadFields() ?? new List<(string, bool)>();
            var names = header.Select(h => h.Item1).ToList();
            // Columns are found in the file by header name, so the file may order them differently.
            fieldIndex = this.columns.Select(c => names.FindIndex(n => string.Equals(n, c.Name, StringComparison.OrdinalIgnoreCase))).ToArray();
            var missing = this.columns.Where((c, i) => fieldIndex[i] < 0).Select(c => c.Name).ToList();
            if (missing.Count > 0)
                throw new InvalidDataException("The CSV data has no column " + string.Join(", ", missing));
        }

        public override int FieldCount => columns.Count;
        public override string GetName(int i) => columns[i].Name;
        public override Type GetFieldType(int i) => columns[i].Type;

        protected override object GetRawObject(int i)
        {
            if (row == null)
                throw new InvalidOperationException("No current row.");
            return row[i];
        }

        protected override bool ReadOverride()
        {
            var fields = ReadFields();
            if (fields == null)
            {
                row = null;
                return false;
            }
            row = new object[columns.Count];
            for (int i = 0; i < columns.Count; i++)
            {
                var (text, quoted) = fieldIndex[i] < fields.Count ? fields[fieldIndex[i]] : ("", false);
                row[i] = (!quoted && text.Length == 0) ? DBNull.Value : Convert(text, columns[i].Type);
            }
            return true;
        }

        static object Convert(string text, Type type)
        {
            var t = Nullable.GetUnderlyingType(type) ?? type;
            var inv = CultureInfo.InvariantCulture;
            if (t == typeof(string)) return text;
            if (t == typeof(Guid)) return Guid.Parse(text);
            if (t == typeof(DateTime)) return DateTime.Parse(text, inv, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            if (t == typeof(DateTimeOffset)) return DateTimeOffset.Parse(text, inv);
            if (t == typeof(TimeSpan)) return TimeSpan.Parse(text, inv);
            if (t == typeof(byte[])) return System.Convert.FromBase64String(text);
            if (t.IsEnum) return Enum.Parse(t, text);
            return System.Convert.ChangeType(text, t, inv);
        }

        /// <summary>One record's fields with whether each was quoted; null at the end of the data.</summary>
        List<(string, bool)> ReadFields()
        {
            int c = reader.Read();
            if (c < 0)
                return null;
            var fields = new List<(string, bool)>();
            var sb = new StringBuilder();
            bool quoted = false;
            while (true)
            {
                if (c == '"' && sb.Length == 0 && !quoted)
                {
                    quoted = true;
                    // Inside quotes: a doubled quote is one quote; commas and line breaks are data.
                    while ((c = reader.Read()) >= 0)
                    {
                        if (c == '"')
                        {
                            if (reader.Peek() == '"') { reader.Read(); sb.Append('"'); }
                            else break;
                        }
                        else sb.Append((char)c);
                    }
                    c = reader.Read();
                    continue;
                }
                if (c == ',')
                {
                    fields.Add((sb.ToString(), quoted));
                    sb.Clear();
                    quoted = false;
                }
                else if (c == '\r' || c == '\n' || c < 0)
                {
                    if (c == '\r' && reader.Peek() == '\n')
                        reader.Read();
                    fields.Add((sb.ToString(), quoted));
                    return fields;
                }
                else
                    sb.Append((char)c);
                c = reader.Read();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                reader.Dispose();
        }
    }
}
