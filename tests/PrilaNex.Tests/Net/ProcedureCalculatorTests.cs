using System;
using System.Collections.Generic;
using System.IO;
using Npgsql;
using OfficeOpenXml;
using PrilaNex.AppModel;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // ProcedureCalculator: the runner's procedures read a table from a workbook by its header names
    // and write it to a database table; a header the sheet lacks is reported, naming it.
    [Collection("NativeEngine")]
    public class ProcedureCalculatorTests
    {
        static ProcConstantExpr Const(object value) => new ProcConstantExpr { Value = value };

        static string Workbook(params object[][] rows)
        {
            string file = Path.Combine(Path.GetTempPath(), "PrilaNexProc" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                var sheet = package.Workbook.Worksheets.Add("Data");
                for (int r = 0; r < rows.Length; r++)
                    for (int c = 0; c < rows[r].Length; c++)
                        sheet.Cells[r + 1, c + 1].Value = rows[r][c];
                package.Save();
            }
            return file;
        }

        static ProcInfo Procedure(string file, string table, string itemHeader, string sheetName = "Data")
        {
            var proc = new ProcInfo();
            proc.Objects.Add(new ProcTable { Id = 1, Name = "Items", Columns = { new ProcTableColumn { ColumnId = 1 }, new ProcTableColumn { ColumnId = 2 } } });
            proc.Objects.Add(new ProcOperation
            {
                Id = 2,
                Name = "Read items",
                Info = new DataTableFromExcelInfo
                {
                    SingleFilePath = Const(file),
                    SingleSheetName = Const(sheetName),
                    DstTable = new ProcTableRefExpr { ObjectId = 1 },
                    Columns = { new DataTableFromExcelColumn { ValueToFind = Const(itemHeader), DstTableColumnId = 1 }, new DataTableFromExcelColumn { ValueToFind = Const("Qty"), DstTableColumnId = 2 } },
                },
            });
            proc.Objects.Add(new ProcOperation
            {
                Id = 3,
                Name = "Write items",
                Info = new ExportToDatabaseTableInfo
                {
                    DbSchema = Const("public"),
                    DbTable = Const(table),
                    Mode = Const("TableReplace"),
                    SrcTable = new ProcTableRefExpr { ObjectId = 1 },
                    Columns = { new ExportToDatabaseColumn { SrcTableColumnId = 1, DbColumnName = "item" }, new ExportToDatabaseColumn { SrcTableColumnId = 2, DbColumnName = "qty" } },
                },
            });
            return proc;
        }

        static void Sql(string sql)
        {
            using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        [Fact]
        public void AWorkbookTableIsWrittenToTheDatabaseTableAndAMissingHeaderIsReported()
        {
            // The server loads the engine before it runs procedures (Workbook.Initialize).
            PrilaNex.Engine.NativeEngine.Load();
            string table = "netcore_proc_" + Guid.NewGuid().ToString("N");
            string file = Workbook(new object[] { "Item", "Qty" }, new object[] { "pen", 2.0 }, new object[] { "ink", 5.0 });
            Sql($"create table public.{table} (item text not null, qty integer)");
            try
            {
                var listener = new RecordingListener();
                var provider = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
                ProcedureCalculator.Calculate(Procedure(file, table, "Item"), new List<string>(), provider, listener);
                provider.Complete(OverallRunStatus.Succeeded);
                Assert.Empty(listener.Statuses);

                using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand($"select string_agg(item || '=' || qty, ',' order by item) from public.{table}", conn))
                        Assert.Equal("ink=5,pen=2", cmd.ExecuteScalar());
                }

                // A header that is not in the first row stops that operation; it is reported under
                // the operation's name, and the rest of the procedure still runs.
                var second = new RecordingListener();
                var provider2 = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
                ProcedureCalculator.Calculate(Procedure(file, table, "Article"), new List<string>(), provider2, second);
                provider2.Complete(OverallRunStatus.Succeeded);
                var status = Assert.Single(second.Statuses);
                Assert.Equal("Read items", status.Sheet);
                Assert.Equal(21007, status.Code);
                Assert.Contains("'Article'", status.Message);
            }
            finally
            {
                Sql($"drop table if exists public.{table}");
                File.Delete(file);
            }
        }

        [Fact]
        public void WithNoSheetNamedTheFirstWorksheetIsReadPastALeadingChartSheet()
        {
            PrilaNex.Engine.NativeEngine.Load();
            string table = "netcore_proc_" + Guid.NewGuid().ToString("N");
            string file = Path.Combine(Path.GetTempPath(), "PrilaNexProc" + Guid.NewGuid().ToString("N") + ".xlsx");
            using (var package = new ExcelPackage(new FileInfo(file)))
            {
                package.Workbook.Worksheets.AddChart("Chart", OfficeOpenXml.Drawing.Chart.eChartType.ColumnClustered);
                var sheet = package.Workbook.Worksheets.Add("Data");
                sheet.Cells[1, 1].Value = "Item";
                sheet.Cells[1, 2].Value = "Qty";
                sheet.Cells[2, 1].Value = "pen";
                sheet.Cells[2, 2].Value = 2.0;
                package.Save();
            }
            Sql($"create table public.{table} (item text not null, qty integer)");
            try
            {
                var listener = new RecordingListener();
                var provider = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
                ProcedureCalculator.Calculate(Procedure(file, table, "Item", null), new List<string>(), provider, listener);
                provider.Complete(OverallRunStatus.Succeeded);
                Assert.Empty(listener.Statuses);

                using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
                {
                    conn.Open();
                    using (var cmd = new NpgsqlCommand($"select string_agg(item || '=' || qty, ',') from public.{table}", conn))
                        Assert.Equal("pen=2", cmd.ExecuteScalar());
                }
            }
            finally
            {
                Sql($"drop table if exists public.{table}");
                File.Delete(file);
            }
        }

        // Values the table's columns cannot hold (a text for a number, a text longer than the
        // column) stop the write; the operation is reported naming those columns.
        [Fact]
        public void ValuesTheColumnsCannotHoldAreReportedNamingTheColumns()
        {
            PrilaNex.Engine.NativeEngine.Load();
            string table = "netcore_proc_" + Guid.NewGuid().ToString("N");
            string file = Workbook(new object[] { "Item", "Qty" }, new object[] { "pen", 2.0 }, new object[] { "pencil", "many" });
            Sql($"create table public.{table} (item varchar(3) not null, qty integer)");
            try
            {
                var listener = new RecordingListener();
                var provider = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
                ProcedureCalculator.Calculate(Procedure(file, table, "Item"), new List<string>(), provider, listener);
                provider.Complete(OverallRunStatus.Succeeded);
                var status = Assert.Single(listener.Statuses);
                Assert.Equal("Write items", status.Sheet);
                Assert.Equal(28019, status.Code);
                Assert.Contains("'item'", status.Message);
                Assert.Contains("'qty'", status.Message);
            }
            finally
            {
                Sql($"drop table if exists public.{table}");
                File.Delete(file);
            }
        }
    }
}
