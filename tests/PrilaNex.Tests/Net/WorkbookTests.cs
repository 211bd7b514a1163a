using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using NPOI.XSSF.UserModel;
using PrilaNex.AppModel;
using PrilaNex.net;
using Xunit;

namespace PrilaNex.Tests.Net
{
    // The servers' workbook runs (Workbook.Run) and ExportActivityInfo's Workbook.Analyze, on the
    // engine Workbook.Initialize loads (CalmeTor64.dll, the stand-in): inputs are set into the
    // workbook and outputs read back from it.
    [Collection("NativeEngine")]
    public class WorkbookTests
    {
        static WorkbookTests()
        {
            // The engine's tools folder is process-wide: the one the other tests' engine has (Tools/ in the output).
            Workbook.Initialize(Path.GetTempPath(), AppDomain.CurrentDomain.BaseDirectory);
        }

        /// <summary>An activity folder: Sales.xlsx (cells and formulas with their saved results) and PrilaNexConfig.json.</summary>
        static string Activity(string inputSheet, params (int row, int col, object value, string formula)[] cells)
        {
            string dir = Path.Combine(Path.GetTempPath(), "PrilaNexActivity" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var book = new XSSFWorkbook();
            var sheet = book.CreateSheet("Sales");
            foreach (var (row, col, value, formula) in cells)
            {
                var cell = (sheet.GetRow(row) ?? sheet.CreateRow(row)).CreateCell(col);
                if (formula != null)
                    cell.SetCellFormula(formula);
                if (value is double d)
                    cell.SetCellValue(d);
                else
                    cell.SetCellValue((string)value);
            }
            using (var file = File.Create(Path.Combine(dir, "Sales.xlsx")))
                book.Write(file);
            var info = new ActivityInfo
            {
                MainFileName = "Sales.xlsx",
                InputInfos = new[] { new ActivityInputInfo { Name = "Region", SheetName = inputSheet, Row = 0, Col = 1, Height = 1, Width = 1, RangeType = RangeType.Cell, CellUsages = new[] { CellValueUsage.Text } } },
                OutputInfos = new[]
                {
                    new ActivityOutputInfo { Name = "Region", SheetName = "Sales", Row = 0, Col = 1, Height = 1, Width = 1, RangeType = RangeType.Cell, CellUsages = new[] { CellValueUsage.Text }, DisplayFormats = new[] { "" } },
                    new ActivityOutputInfo { Name = "Orders", SheetName = "Sales", Row = 3, Col = 0, Width = 2, RowsVariable = true, HeaderRows = 1, RangeType = RangeType.RowCol, CellUsages = new[] { CellValueUsage.Text, CellValueUsage.Number }, DisplayFormats = new[] { "", "0.00" } },
                },
            };
            File.WriteAllText(Path.Combine(dir, "PrilaNexConfig.json"), JsonConvert.SerializeObject(info));
            return Path.Combine(dir, "PrilaNexConfig.json");
        }

        static readonly (int, int, object, string)[] SalesCells =
        {
            (0, 0, "Region", null), (0, 1, "South", null),
            (3, 0, "Region", null), (3, 1, "Amount", null),
            (4, 0, "North", "DataFromDatabase.SK(\"Application\",\"\",SqlTable.SK(\"public\",\"orders\"),A4:B4)"), (4, 1, 250.0, null),
            (5, 0, "South", null), (5, 1, 120.0, null),
        };

        static OverallRunStatus Run(string config, RecordingListener listener, bool diagnostics = false)
        {
            var provider = new ConnectionProvider(new DbConnectionConfig("Npgsql", TestDb.ServerConnectionString), null, null, null, null, null, null);
            return Workbook.Run(diagnostics, 7, config, null, null, null, provider, new List<string> { "\"North\"" }, new List<string>(), listener);
        }

        [Fact]
        public void ARunSetsTheInputsAndReportsTheOutputsFromTheWorkbook()
        {
            var listener = new RecordingListener();
            Assert.Equal(OverallRunStatus.Succeeded, Run(Activity("Sales", SalesCells), listener));

            // The input replaced the saved value; the table's rows end at the first blank row.
            Assert.Equal("North", listener.Outputs[0].Raw[0, 0]);
            var orders = listener.Outputs[1];
            Assert.Equal(new object[,] { { "Region", "Amount" }, { "North", 250.0 }, { "South", 120.0 } }, orders.Raw);
            Assert.Equal("250.00", orders.Display[1, 1]);
            // The engine reported the sheet's formula cells (it calculates none).
            var status = Assert.Single(listener.Statuses);
            Assert.Equal(("Sales", 4, 0), (status.Sheet, status.Row, status.Col));
        }

        [Fact]
        public void ADiagnosticsRunGivesTheRunnerTheWorkbookAsRun()
        {
            var listener = new RecordingListener();
            Assert.Equal(OverallRunStatus.Succeeded, Run(Activity("Sales", SalesCells), listener, diagnostics: true));

            // Named after the workbook and the run; the engine wrote it to its temp folder, redirected from Outputs.
            Assert.Equal("Sales_7.xlsx", Path.GetFileName(listener.Diagnostics));
            using (var file = File.OpenRead(listener.Diagnostics))
                Assert.Equal("North", new XSSFWorkbook(file).GetSheet("Sales").GetRow(0).GetCell(1).StringCellValue);
            File.Delete(listener.Diagnostics);
        }

        [Fact]
        public void AnInputTheWorkbookCannotTakeFailsTheRunBeforeAnyOutput()
        {
            var listener = new RecordingListener();
            Assert.Equal(OverallRunStatus.FailedError, Run(Activity("Regions", SalesCells), listener));
            Assert.Empty(listener.Outputs);
        }

        [Fact]
        public void AnalyzeListsTheDatabaseFunctionsWithTheirConnectionsAndObjects()
        {
            string config = Activity("Sales",
                (0, 1, "Application", null),
                (1, 0, 3.0, "ExportToDatabase.SK(B1,\"\",SqlTable.SK(\"public\",\"totals\"),A4:B4)"));

            var rows = Workbook.Analyze(config).Select(i => new[] { i.Function, i.DbConnectionName, i.DbConnectionValue, i.DbObjType, i.DbObjSchema, i.DbObjName });

            Assert.Equal(new[]
            {
                new[] { "ExportToDatabase.SK", "Application", "", "Table", "public", "totals" },
            }, rows);
            Assert.Null(Workbook.Analyze(Path.Combine(Path.GetTempPath(), "NoActivity" + Guid.NewGuid().ToString("N"), "PrilaNexConfig.json")));
        }
    }
}
