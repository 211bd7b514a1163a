// Stand-in for Oracle.DataAccess.Client (ODP.NET): the factory, connection, command and parameter
// types PrilaNex names. There is no Oracle client here, so opening a connection throws.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    public enum OracleDbType { Array, RefCursor }

    /// <summary>A cursor an Oracle block opens for the caller.</summary>
    public sealed class OracleRefCursor { }

    public sealed class OracleClientFactory : DbProviderFactory
    {
        public static readonly OracleClientFactory Instance = new OracleClientFactory();
        public override DbConnection CreateConnection() => new OracleConnection();
        public override DbCommand CreateCommand() => new OracleCommand();
        public override DbParameter CreateParameter() => new OracleParameter();
    }

    public class OracleConnection : DbConnection
    {
        public override string ConnectionString { get; set; }
        public override string Database => "";
        public override string DataSource => "";
        public override string ServerVersion => "";
        public override ConnectionState State => ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) => throw NoClient();
        public override void Close() { }
        public override void Open() => throw NoClient();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw NoClient();
        protected override DbCommand CreateDbCommand() => new OracleCommand { Connection = this };
        internal static Exception NoClient() => new NotSupportedException("The Oracle client (ODP.NET) is not available here.");
    }

    public class OracleCommand : DbCommand
    {
        readonly OracleParameterCollection parameters = new OracleParameterCollection();
        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => parameters;
        protected override DbTransaction DbTransaction { get; set; }
        public new OracleParameter CreateParameter() => new OracleParameter();
        protected override DbParameter CreateDbParameter() => CreateParameter();
        public override void Cancel() { }
        public override void Prepare() { }
        public override int ExecuteNonQuery() => throw OracleConnection.NoClient();
        public override object ExecuteScalar() => throw OracleConnection.NoClient();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => throw OracleConnection.NoClient();
    }

    public class OracleParameter : DbParameter
    {
        public OracleDbType OracleDbType { get; set; }
        public string UdtTypeName { get; set; }
        public override DbType DbType { get; set; }
        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = DbType.Object;
    }

    public class OracleParameterCollection : DbParameterCollection
    {
        readonly List<DbParameter> items = new List<DbParameter>();
        public override int Count => items.Count;
        public override object SyncRoot => items;
        public override int Add(object value) { items.Add((DbParameter)value); return items.Count - 1; }
        public override void AddRange(Array values) { foreach (var v in values) Add(v); }
        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains((DbParameter)value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];
        protected override DbParameter GetParameter(string parameterName) => items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => items[IndexOf(parameterName)] = value;
    }
}
