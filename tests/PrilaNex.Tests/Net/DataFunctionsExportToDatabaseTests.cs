using System;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.net;
using Xunit;
using static PrilaNex.Tests.Net.DataFunctionsEngine;

namespace PrilaNex.Tests.Net
{
    // ExportToDatabase.SK (UpdateOrInsert) and DeleteRowsFromTable.SK on the local PostgreSQL: the rows
    // go through a temporary table, each row reports what happened to it, and the run's end commits
    // (a cancelled run's end rolls back).
    [Collection("NativeEngine")]
    public class DataFunctionsExportToDatabaseTests
    {
        [Fact]
        public void UpsertInsertsThenUpdatesOnlyChangedRows()
        {
            WithTable("df_export_", table => $"create table {table} (id integer primary key, name text, qty double precision default 7)", (table, admin) =>
            {
                object[,] info = {
                    { "id", "name", "qty" },
                    { "integer", "text", "double precision" },
                    { "FALSE", "TRUE", "TRUE" },
                    { "", "", "DEFAULT" },
                    { "PRIMARY", "", "" } };
                Assert.Equal(new object[] { "INSERT", "INSERT" }, Export(table, info, new object[,] { { 1.0, "pen", 2.0 }, { 2.0, "ink", null } }));
                Assert.Equal(new object[] { "UPDATE", "NONE" }, Export(table, info, new object[,] { { 1.0, "pencil", 2.0 }, { 2.0, "ink", 7.0 } }));
                DataFunctions.ConnectionProvider.Complete(OverallRunStatus.Success);

                using (var reader = new NpgsqlCommand($"select string_agg(id || ':' || name || ':' || qty, ',' order by id) from {table}", admin).ExecuteReader())
                {
                    Assert.True(reader.Read());
                    // The null quantity of the first export took the column default.
                    Assert.Equal("1:pencil:2,2:ink:7", reader.GetString(0));
                }
            });
        }

        // A column info can type a column with precision and scale, as SQL Server's gives decimal(18,2).
        [Fact]
        public void UpsertTakesATypeWithPrecisionAndScale()
        {
            WithTable("df_export_", table => $"create table {table} (id integer primary key, name text, qty numeric(10,2))", (table, admin) =>
            {
                object[,] info = { { "id", "name", "qty" }, { "integer", "text", "numeric(10,2)" }, { "FALSE", "TRUE", "TRUE" }, { "", "", "" }, { "PRIMARY", "", "" } };
                Assert.Equal(new object[] { "INSERT", "INSERT" }, Export(table, info, new object[,] { { 1.0, "pen", 2.5 }, { 2.0, "ink", 0.25 } }));
                DataFunctions.ConnectionProvider.Complete(OverallRunStatus.Success);
                Assert.Equal("1:2.50,2:0.25", new NpgsqlCommand($"select string_agg(id || ':' || qty, ',' order by id) from {table}", admin).ExecuteScalar());
            });
        }

        [Fact]
        public void ACancelledRunRollsBackWhatItExported()
        {
            WithTable("df_cancel_", table => $"create table {table} (id integer primary key, name text, qty double precision)", (table, admin) =>
            {
                object[,] info = {
                    { "id", "name", "qty" },
                    { "integer", "text", "double precision" },
                    { "FALSE", "TRUE", "TRUE" },
                    { "", "", "" },
                    { "PRIMARY", "", "" } };
                Assert.Equal(new object[] { "INSERT", "INSERT" }, Export(table, info, new object[,] { { 1.0, "pen", 2.0 }, { 2.0, "ink", 3.0 } }));
                // The user refused the commit in the log window, or stopped the run.
                DataFunctions.ConnectionProvider.Complete(OverallRunStatus.Cancelled);

                Assert.Equal(0L, new NpgsqlCommand($"select count(*) from {table}", admin).ExecuteScalar());
            });
        }

        [Fact]
        public void DeleteRowsByKeyReportsEachRowAndTheDeletedValues()
        {
            WithTable("df_delete_", table => $"create table {table} (id integer primary key, name text); insert into {table} values (1, 'pen'), (2, 'ink'), (3, 'pad')", (table, admin) =>
            {
                using (var columnInfo = Array(new object[,] { { "id", "name" }, { "integer", "text" }, { "FALSE", "TRUE" }, { "", "" }, { "PRIMARY", "" } }))
                using (var keys = Array(new object[,] { { 3.0 }, { 9.0 }, { 1.0 } }))
                using (var keyColumn = Array(new object[,] { { 0.0 } }))
                using (var output = Array(new object[,] { { 1.0 } }))
                using (var none = new ExpressionValue())
                using (var result = new ExpressionValue())
                {
                    var code = DataFunctions.DeleteRowsFromTable(IntPtr.Zero, "PostgreSQL", TestDb.ServerConnectionString, table, columnInfo.Address, keyColumn.Address, output.Address,
                        "", none.Address, none.Address, keys.Address, keys.Address, result.Address, out _, out _);
                    Assert.Equal(ErrorCode.Success, code);
                    var cells = Cells(result);
                    Assert.Equal("DELETE", cells[0, 0]);
                    Assert.Equal("pad", cells[0, 1]);
                    Assert.Equal("NONE", cells[1, 0]);
                    Assert.Equal(ErrorType.CellNotFound, ErrorTypeMethods.ToErrorType(cells[1, 1]));
                    Assert.Equal("pen", cells[2, 1]);
                }
                DataFunctions.ConnectionProvider.Complete(OverallRunStatus.Success);
                Assert.Equal("ink", new NpgsqlCommand($"select string_agg(name, ',') from {table}", admin).ExecuteScalar());
            });
        }

        /// <summary>
        /// Runs body on a new table of the local PostgreSQL made by createSql, with a new connection
        /// provider; the provider's end rolls back what a failed body left open, and the table is dropped.
        /// </summary>
        static void WithTable(string prefix, Func<string, string> createSql, Action<string, NpgsqlConnection> body)
        {
            Load();
            var table = prefix + Guid.NewGuid().ToString("N");
            using (var admin = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                admin.Open();
                new NpgsqlCommand(createSql(table), admin).ExecuteNonQuery();
                try
                {
                    DataFunctions.ConnectionProvider = new ConnectionProvider(null, null, null, null, null, null, null);
                    body(table, admin);
                }
                finally
                {
                    // A failed export leaves its connection's transaction open: roll it back first.
                    DataFunctions.ConnectionProvider.Complete(OverallRunStatus.Error);
                    new NpgsqlCommand($"drop table if exists {table}", admin).ExecuteNonQuery();
                }
            }
        }

        static object[] Export(string table, object[,] info, object[,] rows)
        {
            using (var columnInfo = Array(info))
            using (var data = Array(rows))
            using (var input = Array(new object[,] { { 0.0, 1.0, 2.0 } }))
            using (var keys = Array(new object[,] { { 0.0 } }))
            using (var none = new ExpressionValue())
            using (var result = new ExpressionValue())
            {
                var code = DataFunctions.ExportToDatabase(IntPtr.Zero, "PostgreSQL", TestDb.ServerConnectionString, table, columnInfo.Address, "UpdateOrInsert",
                    rows.GetLength(0), rows.GetLength(1), data.Address, input.Address, none.Address, keys.Address, none.Address, 0, 0, IntPtr.Zero,
                    result.Address, out var messagePtr, out int messageLength);
                Assert.Equal("", messageLength == 0 ? "" : System.Runtime.InteropServices.Marshal.PtrToStringUni(messagePtr, messageLength));
                Assert.Equal(ErrorCode.Success, code);
                var cells = Cells(result);
                return new[] { cells[0, 0], cells[1, 0] };
            }
        }
    }
}
