// Stand-in for IBM.Data.DB2.DB2Factory (IBM Data Server provider). There is no Db2 client here,
// so opening a connection throws.
using System;
using System.Data;
using System.Data.Common;

namespace IBM.Data.DB2
{
    public sealed class DB2Factory : DbProviderFactory
    {
        public static readonly DB2Factory Instance = new DB2Factory();
        public override DbConnection CreateConnection() => new DB2Connection();
    }

    public class DB2Connection : DbConnection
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
        protected override DbCommand CreateDbCommand() => throw NoClient();
        static Exception NoClient() => new NotSupportedException("The IBM Db2 client is not available here.");
    }
}
