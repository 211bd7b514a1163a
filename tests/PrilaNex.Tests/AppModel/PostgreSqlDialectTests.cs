using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using Xunit;

namespace PrilaNex.Tests.AppModel
{
    // The dialect's SQL run on the test PostgreSQL, each test in a schema of its own.
    public class PostgreSqlDialectTests : IDisposable
    {
        static readonly PostgreSqlDialect dialect = PostgreSqlDialect.Instance;
        readonly string schema = "am_" + Guid.NewGuid().ToString("N").Substring(0, 10);
        readonly NpgsqlConnection conn = new NpgsqlConnection(TestDb.ServerConnectionString);

        public PostgreSqlDialectTests()
        {
            conn.Open();
            conn.Execute($"create extension if not exists citext; create schema {dialect.QuoteIdentifier(schema)};");
            conn.ReloadTypes();
        }

        public void Dispose()
        {
            conn.Execute($"drop schema {dialect.QuoteIdentifier(schema)} cascade;");
            conn.Dispose();
        }

        class Table : ITable
        {
            public Table(string schema, string name, string alias = null) { _Schema_ = schema; _Name_ = name; _Alias_ = alias; }
            public string _Schema_ { get; }
            public string _Name_ { get; }
            public string _Alias_ { get; }
            public ISqlDialect _Dialect_ => dialect;
            public ITable _WithAlias_() => this;
            public override string ToString() => dialect.TableName(_Schema_, _Name_, TableType.Normal) + (_Alias_ == null ? "" : dialect.AliasSyntax + _Alias_);
        }

        [Fact]
        public void QuotedNamesAndLiteralsRoundTrip()
        {
            var t = dialect.TableName(schema, "we\"ird", TableType.Normal);
            var when = new DateTime(2020, 1, 2, 3, 4, 5, 678);
            conn.Execute($"create table {t} ({dialect.QuoteIdentifier("te\"xt")} citext, n double precision, b boolean, t timestamp, d timestamp, i bigint, z citext);");
            conn.Execute($"insert into {t} values ({dialect.LiteralValue("it's")}, {dialect.LiteralValue(0.1)}, {dialect.LiteralValue(true)}, {dialect.LiteralValue(when)}, {dialect.LiteralValue(when.Date)}, {dialect.LiteralValue(long.MaxValue)}, {dialect.LiteralValue(null)});");
            var row = conn.QuerySingle($"select {dialect.QuoteIdentifier("te\"xt")} as s, n, b, t, d, i, z from {t}");
            Assert.Equal("it's", (string)row.s);
            Assert.Equal(0.1, (double)row.n);
            Assert.True((bool)row.b);
            Assert.Equal(when, (DateTime)row.t);
            Assert.Equal(when.Date, (DateTime)row.d);
            Assert.Equal(long.MaxValue, (long)row.i);
            Assert.Null(row.z);
        }

        [Fact]
        public void ColumnTypesReadBackAsTheirTypes()
        {
            conn.Execute($@"create table {dialect.TableName(schema, "types", TableType.Normal)} (
                ci {dialect.ColumnType<string>()}, cs {dialect.ColumnType<UStringCS>(20)}, i {dialect.ColumnType<int>()}, l {dialect.ColumnType<long>()},
                f {dialect.ColumnType<double>()}, b {dialect.ColumnType<bool>()}, t {dialect.ColumnType<DateTime>()}, g {dialect.ColumnType<Guid>()},
                blob {dialect.ColumnType<byte[]>()}, inl {dialect.ColumnType<InlineByteA>()}, id {dialect.ColumnTypeAutoIncrement()}, def integer default 7);");
            var cols = conn.Query<DbColumnInformation>(dialect.ColumnInformationQuery("@s", "@t"), new { s = schema, t = "types" }).ToDictionary(c => c.column_name);
            Assert.Equal(typeof(UStringCI), dialect.DbType(cols["ci"]));
            Assert.Equal(typeof(UStringCS), dialect.DbType(cols["cs"]));
            Assert.Equal(20, dialect.GetTableColumnInfo(cols["cs"]).Length);
            Assert.Equal(typeof(int), dialect.DbType(cols["i"]));
            Assert.Equal(typeof(long), dialect.DbType(cols["l"]));
            Assert.Equal(typeof(double), dialect.DbType(cols["f"]));
            Assert.Equal(typeof(bool), dialect.DbType(cols["b"]));
            Assert.Equal(typeof(DateTime), dialect.DbType(cols["t"]));
            Assert.Equal(typeof(Guid), dialect.DbType(cols["g"]));
            Assert.Equal("oid", cols["blob"].data_type);
            Assert.Equal("bytea", cols["inl"].data_type);
            Assert.Equal(TableColumnType.AutoIncrement, dialect.GetTableColumnInfo(cols["id"]).Usage);
            Assert.Equal("7", dialect.GetTableColumnInfo(cols["def"]).DefaultValue);
            // A null table name lists every table of the schema.
            Assert.Equal(12, conn.Query<DbColumnInformation>(dialect.ColumnInformationQuery("@s", "null"), new { s = schema }).Count());
        }

        [Fact]
        public void UpsertInsertsThenUpdatesAndReturnsTheRow()
        {
            var table = new Table(schema, "kv", "x");
            conn.Execute($"create table {dialect.TableName(schema, "kv", TableType.Normal)} (k integer primary key, v citext, n integer);");
            TableColumn k = new TableColumn(table, "k"), v = new TableColumn(table, "v"), n = new TableColumn(table, "n");
            var sql = dialect.Upsert(table, new (TableColumn, object)[] { (k, "@k") }, new (TableColumn, object)[] { (v, "@v"), (n, "1") }, false, new (TableColumn, object)[] { (v, "@v") });
            Assert.Equal("a", conn.QuerySingle(sql, new { k = 1, v = "a" }).v);
            var updated = conn.QuerySingle(sql, new { k = 1, v = "b" });
            Assert.Equal("b", (string)updated.v);
            Assert.Equal(1, (int)updated.n);
            // Without update columns a matching row is left as it is.
            var keep = dialect.Upsert(table, new (TableColumn, object)[] { (k, "@k") }, new (TableColumn, object)[] { (v, "@v") }, false, new (TableColumn, object)[0]);
            Assert.Empty(conn.Query(keep, new { k = 1, v = "c" }));
            Assert.Equal("b", conn.ExecuteScalar<string>($"select v from {dialect.TableName(schema, "kv", TableType.Normal)}"));
            // updateAll updates every inserted column.
            var all = dialect.Upsert(table, new (TableColumn, object)[] { (k, "@k") }, new (TableColumn, object)[] { (v, "@v"), (n, "2") }, true, null);
            Assert.Equal(2, (int)conn.QuerySingle(all, new { k = 1, v = "d" }).n);
            Assert.Equal(1L, conn.ExecuteScalar<long>($"select count(*) from {dialect.TableName(schema, "kv", TableType.Normal)}"));
        }

        [Fact]
        public void ExistsConditionsAndIfBlocks()
        {
            Table t = new Table(schema, "e"), missing = new Table(schema, "missing");
            conn.Execute($"create table {t} (k integer);");
            var col = new TableColumn(t, "k");
            var noCol = new TableColumn(t, "nope");
            Assert.True(conn.ExecuteScalar<bool>($"select {dialect.TableExists(t)} and {dialect.TableDoesNotExist(missing)} and {dialect.ColumnExists(t, col)} and {dialect.ColumnDoesNotExist(t, noCol)} and {dialect.RowDoesNotExists(t, "k = 5")}"));
            Assert.False(conn.ExecuteScalar<bool>($"select {dialect.TableExists(missing)} or {dialect.ColumnExists(t, noCol)}"));
            // If runs the body only when the condition holds, else the else part.
            conn.Execute(dialect.If(dialect.TableDoesNotExist(missing), $"create table {missing} (k integer);"));
            conn.Execute(dialect.If(dialect.TableDoesNotExist(missing), "raise exception 'ran twice';", $"insert into {missing} values (1);"));
            Assert.Equal(1L, conn.ExecuteScalar<long>($"select count(*) from {missing}"));
            conn.Execute(dialect.CreateIndexIfNotExists(t, "unique nonclustered", "ix_e", null, dialect.QuoteIdentifier("k")));
            conn.Execute(dialect.CreateIndexIfNotExists(t, "unique nonclustered", "ix_e", null, dialect.QuoteIdentifier("k")));
            var index = conn.Query<DbIndexInformation>(dialect.IndexInformationQuery("@s", "@t", dialect.TRUE), new { s = schema, t = "e" }).Single();
            Assert.True(index.is_unique);
            Assert.Equal("ASC", index.order);
        }

        [Fact]
        public void PickerMatchesTheTextOfAnotherInputLiterally()
        {
            var t = dialect.TableName(schema, "codes", TableType.Normal);
            conn.Execute($"create table {t} (code citext); insert into {t} values ('A_1'), ('AB1'), ('B_1');");
            // The values start with the form's input Prefix, whose "_" is a character, not a wildcard.
            var picker = new DbCellPickerInfo { CustomQuery = $"select distinct {{top (@_count_)}} code as \"Value\" from {t} where {{code startswith @Prefix}} {{order by code}} {{limit @_count_}}" };
            var values = DbContext.GetPickerValuesAsync(dialect, conn, picker, 21, "", "", "both", 0, new Dictionary<string, string> { ["@Prefix"] = "\"A_\"" }).Result;
            Assert.Equal(new[] { "A_1" }, values.Select(v => v.Value));
        }
    }
}
