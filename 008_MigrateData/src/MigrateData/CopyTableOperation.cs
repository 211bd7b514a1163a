/*
 * Presents chosen columns of an underlying data reader as a new reader, and can put a synthetic
 * integer column first that carries each row's position. The constructor maps each exposed column
 * to its ordinal in the source once. Reads then pass through to the source, while the synthetic
 * column is served from a running row counter.
 */
using Dapper;
using Kraft.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Documents;

namespace MigrateData
{
    public class CopyActionRow
    {
        public string Action { get; set; }
        public long Count { get; set; }
    }

    class TableDataReader : DataReaderBase
    {
        private IDataReader source;
        private List<TableColumnInfo> columnInfos;

        protected Dictionary<string, int> indices;
        protected int[] srcIndices;

        /// <summary>
        /// When uid is given it becomes column 0 and the listed columns shift up by one; its source
        /// ordinal is stored as -1 because it has no column in the source.
        /// </summary>
        public TableDataReader(IDataReader source, List<TableColumnInfo> columnInfos, string uid)
        {
            this.source = source;
            this.columnInfos = new List<TableColumnInfo>();
            if (uid != null)
            {
                uidCol = 0;
                this.columnInfos.Add(new TableColumnInfo() { Name = uid, DbType = "int" });
            }
            this.columnInfos.AddRange(columnInfos.ToList());
            // Name lookups ignore case, so two listed names that differ only in case, or a name
            // equal to uid, make Add throw.
            indices = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
            srcIndices = new int[this.columnInfos.Count + uidCol + 1];
            int i = 0;
            foreach (var columnInfo in this.columnInfos)
            {
                // Each source ordinal is resolved once here instead of on every value read.
                srcIndices[i] = (i == this.uidCol) ? -1 : source.GetOrdinal(columnInfo.Name);
                indices.Add(columnInfo.Name, i);
                ++i;
            }
        }

        public override int FieldCount => columnInfos.Count;

        public override object this[string name] => base[indices[name]];

        public override string GetName(int i) => columnInfos[i].Name;

        public override Type GetFieldType(int i) => source.GetFieldType(srcIndices[i]);

        public override string GetDataTypeName(int i) => columnInfos[i].DbType;

        public override int GetOrdinal(string name) => indices[name];

        private int uidCol = -1;
        /// <summary>
        /// rowIndex starts at -1 and goes up with each successful Read, so RowsRead is 0 before the
        /// first row and then equals the number of rows read so far.
        /// </summary>
        public int RowsRead => rowIndex + 1;
        private int rowIndex = -1;

        protected override object GetRawObject(int i)
        {
            if (i == uidCol)
            {
                // The synthetic column yields the zero-based row position, so the first row gets 0
                // and the second gets 1.
                return rowIndex;
            }
            return source.GetValue(srcIndices[i]);
        }

        protected override bool ReadOverride()
        {
            if (source.Read())
            {
                ++rowIndex;
                return true;
            }
            return false;
        }
    }
}
