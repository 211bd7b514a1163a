using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using PrilaNex.Tests.Database;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    // `mono ActivityRunner.exe` on a fresh database runs a stored procedure activity queued as the web queues it.
    public class ActivityRunTests
    {
        // The worker pool's first poll after start takes the run queued before it; the procedure's work is committed.
        [Fact]
        public void QueuedStoredProcedureRunCompletes()
        {
            using (var fresh = new FreshDatabase())
            {
                var runId = Queue(fresh, Define(fresh));
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.Equal(ActivityRunStatus.Succeeded, WaitForEnd(fresh, runId, 60));
                    using (var conn = fresh.Open())
                    {
                        var cmd = conn.Connection.CreateCommand();
                        cmd.CommandText = "select total from public.totals";
                        Assert.Equal(10.5m, cmd.ExecuteScalar());
                    }
                }
            }
        }

        // A run queued while the runner waits for its next poll (30 s away) is taken when the web posts wakeup.
        [Fact]
        public void WakeupOverHttpPicksUpTheQueuedRun()
        {
            using (var fresh = new FreshDatabase())
            {
                var activityId = Define(fresh);
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.True(runner.Ready.Wait(60000));
                    Thread.Sleep(1000);
                    var runId = Queue(fresh, activityId);
                    using (var http = new HttpClient())
                        Assert.Equal(HttpStatusCode.NoContent, http.PostAsync(runner.Url + "wakeup", new StringContent("")).Result.StatusCode);
                    Assert.Equal(ActivityRunStatus.Succeeded, WaitForEnd(fresh, runId, 15));
                }
            }
        }

        // The workflow's runner queues its first step; the step's end queues the next; the last one's end ends the workflow.
        [Fact]
        public void WorkflowRunsItsStepsInTurn()
        {
            using (var fresh = new FreshDatabase())
            {
                var runId = Queue(fresh, Workflow(fresh, false, Define(fresh), Define(fresh, "Second total")));
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.Equal(ActivityRunStatus.Succeeded, WaitForEnd(fresh, runId, 60));
                    using (var conn = fresh.Open())
                    {
                        var db = new DbContext(conn, new BlobStorageProvidersConfig());
                        Assert.NotNull(db.GetActivityRunOnly(runId).StartTime);
                        Assert.All(db.GetActivityRunsByWorkflowRunId(runId).Item1, r => Assert.Equal(ActivityRunStatus.Succeeded, r.Status));
                        var cmd = conn.Connection.CreateCommand();
                        cmd.CommandText = "select count(*) from public.totals";
                        Assert.Equal(2L, cmd.ExecuteScalar());
                    }
                }
            }
        }

        // A failing step (its procedure is missing) logs the error and cancels a workflow set to cancel on any failure.
        [Fact]
        public void FailingStepCancelsTheWorkflow()
        {
            using (var fresh = new FreshDatabase())
            {
                var runId = Queue(fresh, Workflow(fresh, true, Define(fresh, "Broken total", "public.no_such_total"), Define(fresh)));
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.Equal(ActivityRunStatus.Cancelled, WaitForEnd(fresh, runId, 60));
                    using (var conn = fresh.Open())
                    {
                        var runs = new DbContext(conn, new BlobStorageProvidersConfig()).GetActivityRunsByWorkflowRunId(runId);
                        Assert.Equal(new[] { ActivityRunStatus.Cancelled, ActivityRunStatus.Failed }, runs.Item1.ConvertAll(r => r.Status).ToArray());
                        Assert.Contains("Failed to run stored procedure public.no_such_total", Assert.Single(runs.Item2).Message);
                    }
                }
            }
        }

        // A failed procedure's transaction is rolled back and its connection closed: no session stays in a transaction.
        // The runner's own polling opens short transactions, so a session is counted only while it stays idle in one.
        [Fact]
        public void FailedProcedureLeavesNoTransactionOpen()
        {
            using (var fresh = new FreshDatabase())
            {
                var runId = Queue(fresh, Define(fresh, "Broken total", "public.no_such_total"));
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.Equal(ActivityRunStatus.Failed, WaitForEnd(fresh, runId, 60));
                    using (var conn = fresh.Open())
                    {
                        var cmd = conn.Connection.CreateCommand();
                        cmd.CommandText = "select count(*) from pg_stat_activity where datname = current_database() and state like 'idle in transaction%' and state_change < now() - interval '2 seconds'";
                        Thread.Sleep(3000);
                        Assert.Equal(0L, cmd.ExecuteScalar());
                    }
                }
            }
        }

        // POST cancel stops the stored procedure the run waits on; the run ends Failed with the reason in its log.
        [Fact]
        public void CancelOverHttpStopsTheRunningProcedure()
        {
            using (var fresh = new FreshDatabase())
            {
                var activityId = Define(fresh, "Slow total", "public.slow_total");
                using (var conn = fresh.Open())
                {
                    var cmd = conn.Connection.CreateCommand();
                    cmd.CommandText = "create function public.slow_total() returns void language sql as $$ select pg_sleep(60) $$;";
                    cmd.ExecuteNonQuery();
                }
                var runId = Queue(fresh, activityId);
                using (var runner = new RunnerProcess(fresh.Name))
                {
                    Assert.Equal(ActivityRunStatus.Started, WaitForEnd(fresh, runId, 60, s => s != ActivityRunStatus.Started));
                    // The cancel reaches a command the server runs: wait until PostgreSQL runs the procedure's call.
                    using (var conn = fresh.Open())
                    {
                        var cmd = conn.Connection.CreateCommand();
                        cmd.CommandText = "select count(*) from pg_stat_activity where datname = current_database() and state = 'active' and query like '%slow_total%' and pid <> pg_backend_pid()";
                        for (int i = 0; i < 100 && (long)cmd.ExecuteScalar() == 0; i++)
                            Thread.Sleep(100);
                    }
                    using (var http = new HttpClient())
                        Assert.Equal(HttpStatusCode.NoContent, http.PostAsync(runner.Url + "cancel", new StringContent($"[{runId}]", System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
                    Assert.Equal(ActivityRunStatus.Failed, WaitForEnd(fresh, runId, 15));
                    using (var conn = fresh.Open())
                        Assert.Contains("cancelled", Assert.Single(new DbContext(conn, new BlobStorageProvidersConfig()).GetActivityRunsByWorkflowRunId(runId).Item2).Message);
                }
            }
        }

        // POST cancel reaches a running .NET plug-in procedure through its context's CancellationToken; the run ends Failed.
        [Fact]
        public void CancelOverHttpStopsTheRunningPlugin()
        {
            using (var fresh = new FreshDatabase())
            {
                using (var conn = fresh.Open())
                    fresh.Context(conn);
                using (var runner = new RunnerProcess(fresh.Name, plugin: true))
                {
                    // The runner saves the plug-in's procedure as an activity when it starts.
                    Assert.True(runner.Ready.Wait(60000));
                    long runId;
                    using (var conn = fresh.Open())
                        runId = Queue(fresh, fresh.Context(conn).GetActivityDetails(new Guid(SlowModule.Id)).Id);
                    Assert.Equal(ActivityRunStatus.Started, WaitForEnd(fresh, runId, 30, s => s != ActivityRunStatus.Started));
                    using (var http = new HttpClient())
                        Assert.Equal(HttpStatusCode.NoContent, http.PostAsync(runner.Url + "cancel", new StringContent($"[{runId}]", System.Text.Encoding.UTF8, "application/json")).Result.StatusCode);
                    Assert.Equal(ActivityRunStatus.Failed, WaitForEnd(fresh, runId, 15));
                    using (var conn = fresh.Open())
                        Assert.Contains("canceled", Assert.Single(new DbContext(conn, new BlobStorageProvidersConfig()).GetActivityRunsByWorkflowRunId(runId).Item2).Message);
                }
            }
        }

        public class SlowInputs { }
        public class SlowOutputs { }

        /// <summary>The plug-in the runner loads from ../bin (this assembly, linked there as tests-plugin.dll): one procedure that waits until cancelled.</summary>
        [Export(typeof(IDotNetModule)), ModuleName("Slow", "Slow work")]
        public class SlowModule : IDotNetModule
        {
            public const string Id = "5b1d3c1e-8a52-4f0e-9a57-2c4d9b1f7a10";
            public LogExceptionDelegate Log { get; set; }
            public void Initialize(ModuleInitMode mode) { }

            [Procedure(Id, "Wait")]
            public Task Wait(SlowInputs inputs, IProcContext context, SlowOutputs outputs) => Task.Delay(Timeout.Infinite, context.CancellationToken);
        }

        public class DueLine { public DateTime? Due { get; set; } }
        public class DueInputs
        {
            public double? Rate { get; set; }
            public DateTime? Start { get; set; }
            [StaticTextOptions("North", "South")]
            public List<string> Regions { get; set; }
            public List<DueLine> Lines { get; set; }
        }
        public class DueOutputs { public DateTime Due { get; set; } }
        public class DueTotal { [DisplayFormat("#,##0.00")] public double Amount { get; set; } }
        public class DueTotals { public List<DueTotal> Totals { get; set; } }

        /// <summary>A plug-in run in this process through ProcRunner, as the runner and the web run one: one procedure that gives a date, one that takes inputs of each kind.</summary>
        [ModuleName("Dues", "Due dates")]
        public class DueModule : IDotNetModule
        {
            // Explicit, so DotNetModuleInfo finds no public property to read a config name from: that check names AppModel's
            // ActiveDirectoryInfo, which Mono cannot load (no System.DirectoryServices.AccountManagement), and the failed type
            // would then stop the web server's startup in this test process.
            LogExceptionDelegate IDotNetModule.Log { get; set; }
            public void Initialize(ModuleInitMode mode) { }

            [Procedure("0c6f4e2a-31d5-4b8e-a0f7-9d2e6b4c1a58", "Due")]
            public Task Due(SlowInputs inputs, IProcContext context, DueOutputs outputs)
            {
                outputs.Due = new DateTime(2024, 1, 31);
                return Task.CompletedTask;
            }

            [Procedure("7e3b9d14-5a2c-4f61-b8e0-2d9c7a4f3e16", "Enter")]
            public Task Enter(DueInputs inputs, IProcContext context, DueTotals outputs) => Task.CompletedTask;
        }

        // The input values a plug-in update gives back (GetInputValue) are read again (SetInputValue) when the page posts them with the
        // next update or run: JSON numbers whatever the server's culture, dates as day numbers, a text list as a one-column grid.
        [Fact]
        public void PluginInputValuesReadBackUnderAGermanCulture()
        {
            var held = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var given = new DueInputs { Rate = 1.5, Start = new DateTime(2024, 1, 31, 12, 0, 0), Regions = new List<string> { "North", "South" }, Lines = new List<DueLine> { new DueLine { Due = new DateTime(2024, 2, 29) } } };
                var read = new DueInputs();
                foreach (var input in new DotNetModuleInfo(new DueModule(), null, null).Procedures.Single(p => p.Name == "Enter").Inputs)
                    input.SetInputValue(read, input.GetInputValue(given));
                Assert.Equal(JsonConvert.SerializeObject(given), JsonConvert.SerializeObject(read));
            }
            finally
            {
                CultureInfo.CurrentCulture = held;
            }
        }

        // A table output's cells are shown in their column's DisplayFormat.
        [Fact]
        public void PluginTableOutputIsShownInItsColumnFormat()
        {
            var column = new DotNetModuleInfo(new DueModule(), null, null).Procedures.Single(p => p.Name == "Enter").Outputs.Single().TableColumns.Single();
            Assert.Equal("1,234.50", column.FormatValue(1234.5));
        }

        // A plug-in's DateTime output is stored as an OLE Automation day number, as a workbook's date output is.
        [Fact]
        public void PluginDateOutputIsStoredAsADayNumber()
        {
            var procedure = new DotNetModuleInfo(new DueModule(), null, null).Procedures.Single(p => p.Name == "Due");
            var runner = new ProcRunner(new ProcConfigSettings(), new Dictionary<Guid, DotNetProcedureInfo> { [procedure.UniqueId] = procedure }, procedure.UniqueId, 0, 0, null,
                ActivityRunType.InternalRun, null, new ActivityRunInfo(), new ActivityRunInput[0], new[] { new ActivityRunOutput() }, CancellationToken.None, Path.GetTempPath());
            Assert.Equal(OverallRunStatus.Succeeded, runner.RunDotNetProcedureAsync(new List<string>(), new RunActionContext()).Result);
            Assert.Equal("[[45322.0]]", JObject.Parse(runner.RunOutputs.Single().Value)["Raw"].ToString(Formatting.None));
        }

        // A run without a run id that is given fewer inputs than the plug-in declares ends with its status (its suggestions
        // cover the inputs given) instead of throwing before its transactions are completed.
        [Fact]
        public void PluginRunGivenFewerInputsThanItDeclaresEnds()
        {
            var procedure = new DotNetModuleInfo(new DueModule(), null, null).Procedures.Single(p => p.Name == "Enter");
            var runner = new ProcRunner(new ProcConfigSettings(), new Dictionary<Guid, DotNetProcedureInfo> { [procedure.UniqueId] = procedure }, procedure.UniqueId, 0, 0, null,
                ActivityRunType.InternalRun, null, new ActivityRunInfo(), new ActivityRunInput[0], new[] { new ActivityRunOutput() }, CancellationToken.None, Path.GetTempPath());
            Assert.Equal(OverallRunStatus.Succeeded, runner.RunDotNetProcedureAsync(new List<string>(), new RunActionContext()).Result);
            Assert.Empty(runner.Suggestions);
        }

        // Each status a plug-in reports is a log entry of its own, even when the first write is refused once and retried.
        [Fact]
        public void PluginStatusWrittenOnRetryKeepsItsOwnId()
        {
            using (var fresh = new FreshDatabase())
            {
                var activityId = Define(fresh);
                var runId = Queue(fresh, activityId);
                using (var conn = fresh.Open())
                {
                    var cmd = conn.Connection.CreateCommand();
                    cmd.CommandText = @"create sequence public.tries; create function public.refuse_once() returns trigger language plpgsql as $$ begin if nextval('public.tries') = 1 then raise exception 'busy'; end if; return new; end $$;
create trigger refuse_once before insert on sk.""ActivityRunLogEntries"" for each row execute function public.refuse_once();";
                    cmd.ExecuteNonQuery();
                }
                var runner = new ProcRunner(new ProcConfigSettings { PrilaNexDbConnectionString = new DbConnectionConfig("Npgsql", TestDb.ConnectionStringFor(fresh.Name)) }, new Dictionary<Guid, DotNetProcedureInfo>(),
                    Guid.Empty, activityId, 0, runId, ActivityRunType.Normal, null, new ActivityRunInfo(), new ActivityRunInput[0], null, CancellationToken.None, Path.GetTempPath());
                ((IProcContext)runner).ReportStatus(1, StatusCategory.Info, "Checked");
                ((IProcContext)runner).ReportStatus(2, StatusCategory.Info, "Dated");
                runner.SetEndedStatus(OverallRunStatus.Succeeded);
                using (var conn = fresh.Open())
                    Assert.Equal(new[] { (1L, "Checked"), (2L, "Dated") }, new DbContext(conn, new BlobStorageProvidersConfig()).GetActivityRunsByWorkflowRunId(runId).Item2.Select(e => (e.Id, e.Message)));
            }
        }

        static long Define(FreshDatabase fresh, string name = "Nightly total", string procedure = "public.nightly_total")
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var cmd = conn.Connection.CreateCommand();
                cmd.CommandText = @"create table if not exists public.sales (amount numeric not null); insert into public.sales select 10.5 where not exists (select 1 from public.sales);
create table if not exists public.totals (total numeric not null);
create or replace function public.nightly_total() returns void language sql as $$ insert into public.totals select sum(amount) from public.sales $$;";
                cmd.ExecuteNonQuery();
                if (db.GetActivitySchemas().Count == 0)
                    db.CreateActivitySchema("Sales", "Sales");
                var a = db.CreateActivityAsync(name, "", false, "Reports", "Totals", 0, ActivityType.StoredProcedure, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                // The web's activity update names the procedure.
                db.UpdateActivityAsync(a.Name, "", false, true, "Reports", "Totals", 0, 0, "StoredProcedure", procedure, a.UniqueId, null).Wait();
                return a.Id;
            }
        }

        /// <summary>A workflow whose steps run one after another, each started by the end of the one before.</summary>
        static long Workflow(FreshDatabase fresh, bool cancelOnAnyFailure, params long[] steps)
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var id = Guid.NewGuid();
                var ids = new List<Guid> { id };
                var definition = new WorkflowDefinition { Activities = new List<WorkflowActivityDefinition> { new WorkflowActivityDefinition { ActivityUniqueId = id } }, Connections = new List<WorkflowConnectionDefinition>() };
                foreach (var step in steps)
                {
                    ids.Add(db.GetActivityDetailsAsync(step).Result.UniqueId);
                    definition.Activities.Add(new WorkflowActivityDefinition { ActivityUniqueId = ids[ids.Count - 1], Index = ids.Count - 1 });
                    definition.Connections.Add(new WorkflowConnectionDefinition { FromActivityUniqueId = ids[ids.Count - 2], FromActivityIndex = ids.Count - 2, ToActivityUniqueId = ids[ids.Count - 1], ToActivityIndex = ids.Count - 1,
                        Info = JsonConvert.SerializeObject(new WorkflowConnectionInfo { AutoStart = true }) });
                }
                var workflow = new Workflow { Name = "Nightly flow", Description = "", Group = "Reports", Function = "Flow", Schema = "Sales", UniqueId = id, IsActive = true,
                    Info = JsonConvert.SerializeObject(new WorkflowInfo { CancelOnAnyFailure = cancelOnAnyFailure }) };
                return db.WriteWorkflowAsync(new CreateWorkflowRequest { Workflow = workflow, WorkflowDefinition = definition }, 0, new MemoryStream(new byte[] { 2 }), "w").Result.Id;
            }
        }

        static long Queue(FreshDatabase fresh, long activityId)
        {
            using (var conn = fresh.Open())
                return fresh.Context(conn).QueueActivityRunAsync(activityId, 0, null, 0, DateTime.UtcNow.ToOADate()).Result.Id;
        }

        static ActivityRunStatus WaitForEnd(FreshDatabase fresh, long runId, int seconds, Func<ActivityRunStatus, bool> waiting = null)
        {
            var status = ActivityRunStatus.Queued;
            for (int i = 0; i < seconds * 5 && (waiting ?? (s => s.IsPending()))(status); i++)
            {
                Thread.Sleep(200);
                using (var conn = fresh.Open())
                    status = new DbContext(conn, new BlobStorageProvidersConfig()).GetActivityRunOnly(runId).Status;
            }
            return status;
        }

        /// <summary>The built runner in a folder of its own (links to the built files, its config, ../Web.config), started with mono.</summary>
        class RunnerProcess : IDisposable
        {
            readonly string root = Path.Combine(Path.GetTempPath(), "runner-" + Path.GetRandomFileName());
            readonly Process process;
            public readonly string Url;
            public readonly ManualResetEventSlim Ready = new ManualResetEventSlim();

            public RunnerProcess(string database, bool plugin = false)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                Url = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}/";
                listener.Stop();
                var app = Path.Combine(root, "ActivityRunner");
                Directory.CreateDirectory(app);
                var bin = AppDomain.CurrentDomain.BaseDirectory;
                foreach (var f in Directory.GetFileSystemEntries(bin))
                    if (!f.EndsWith(".config") && !f.EndsWith("ActivityRunner.exe") && !f.EndsWith("Temp"))
                        Process.Start("ln", $"-s \"{f}\" \"{Path.Combine(app, Path.GetFileName(f))}\"").WaitForExit();
                File.Copy(Path.Combine(bin, "ActivityRunner.exe"), Path.Combine(app, "ActivityRunner.exe"));
                if (plugin)
                    Process.Start("ln", $"-s \"{typeof(SlowModule).Assembly.Location}\" \"{Directory.CreateDirectory(Path.Combine(root, "bin")).FullName}/tests-plugin.dll\"").WaitForExit();
                File.WriteAllText(Path.Combine(root, "Web.config"), "<configuration><appSettings><add key=\"Environment\" value=\"Test\" /></appSettings></configuration>");
                File.WriteAllText(Path.Combine(app, "ActivityRunner.exe.config"), $@"<configuration>
  <connectionStrings><add name=""PrilaNex"" providerName=""Npgsql"" connectionString=""{TestDb.ConnectionStringFor(database)}"" /></connectionStrings>
  <appSettings><add key=""Id"" value=""{Guid.NewGuid()}"" /><add key=""Url"" value=""{Url}"" /><add key=""Threads"" value=""2"" /></appSettings>
  <system.data><DbProviderFactories><add name=""Npgsql"" invariant=""Npgsql"" description=""Npgsql"" type=""Npgsql.NpgsqlFactory, Npgsql"" /></DbProviderFactories></system.data>
</configuration>");
                process = new Process { StartInfo = new ProcessStartInfo("mono", "ActivityRunner.exe") { WorkingDirectory = app, UseShellExecute = false, RedirectStandardOutput = true } };
                process.OutputDataReceived += (s, e) => { if (e.Data?.Contains("Service is now ready") == true) Ready.Set(); };
                process.Start();
                process.BeginOutputReadLine();
            }

            public void Dispose()
            {
                process.Kill();
                process.WaitForExit();
                Npgsql.NpgsqlConnection.ClearAllPools();
                Directory.Delete(root, true);
            }
        }
    }
}
