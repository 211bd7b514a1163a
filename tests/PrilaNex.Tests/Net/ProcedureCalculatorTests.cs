using System;
using System.Collections.Generic;
using System.IO;
using MimeKit;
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

        static ProcInfo Procedure(string file, string table, string itemHeader)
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
                    SingleSheetName = Const("Data"),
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
                var listener = new Listener();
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
                var second = new Listener();
                var provider2 = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
                ProcedureCalculator.Calculate(Procedure(file, table, "Article"), new List<string>(), provider2, second);
                provider2.Complete(OverallRunStatus.Succeeded);
                var status = Assert.Single(second.Statuses);
                Assert.Equal("Read items", status.Item1);
                Assert.Equal(21007, status.Item2);
                Assert.Contains("'Article'", status.Item3);
            }
            finally
            {
                Sql($"drop table if exists public.{table}");
                File.Delete(file);
            }
        }

        /// <summary>The runner's side of a procedure run: it records the statuses reported.</summary>
        class Listener : IProgressListener
        {
            public List<Tuple<string, int, string>> Statuses { get; } = new List<Tuple<string, int, string>>();

            public void ReportStatus(string sheetName, int row, int col, int statusCode, StatusCategory category, string firstMsg, int numOccurrences) => Statuses.Add(Tuple.Create(sheetName, statusCode, firstMsg));
            public void ReportProgress(string sheetName, int row, int col, int active, int complete) { }
            public void ClearPreviousStatus() { }
            public int ShouldCancel() => 0;
            public void ProcessOutput(int index, ActivityOutputValue value, string[] filePaths) => throw new NotSupportedException();
            public void CreateDiagnosticsFileEntry(string filePath) => throw new NotSupportedException();
            public void SendEmails(ref OverallRunStatus status) => throw new NotSupportedException();
            public int SendEmail(MimeMessage email, string configName, bool retain, double retryPeriod, (List<string>, List<string>, List<string>) invalid) => throw new NotSupportedException();
            public ActivityInput[] GetActivityInputInfos(Guid activityUniqueId, out object activityObj) => throw new NotSupportedException();
            public long StartActivity(object activityObj, string[] inputs, string condition, out string errorMessage) => throw new NotSupportedException();
            public string GetActivityRunStatus(long activityRunId, out ActivityRunOutput[] outputs, out string errorMessage) => throw new NotSupportedException();
            public string StoreFile(string filePath, string schemaName, string tableName, out string errorMessage) => throw new NotSupportedException();
            public string LoadFile(string fileId, out string errorMessage) => throw new NotSupportedException();
            public List<StoredFile> GetStoredFileDetails(List<string> fileIds) => throw new NotSupportedException();
            public User GetCurrentUser() => throw new NotSupportedException();
            public string WaitForInput(string message, string key, int timeout, string inputType) => throw new NotSupportedException();
            public string CreateDocumentLink(string type, string sourceName, string relativePath, string description) => throw new NotSupportedException();
            public void GrantRight(string rightName, List<long> userIds, List<string> roleNames, string keyColumnName, string keyColumnValue) => throw new NotSupportedException();
            public void SetSuggestedInputs(ActivityInputInfo[] infos, string[] inputValues) => throw new NotSupportedException();
            public void SetPickerValues(int inputIndex, DbCellPickerValue[][] values) => throw new NotSupportedException();
        }
    }
}
