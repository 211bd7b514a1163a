using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using PrilaNex.AppModel;
using PrilaNex.Database;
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
                        Assert.Equal(37.75m, cmd.ExecuteScalar());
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

        static long Define(FreshDatabase fresh)
        {
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                var cmd = conn.Connection.CreateCommand();
                cmd.CommandText = @"create table public.sales (amount numeric not null); insert into public.sales values (10.5), (20), (7.25);
create table public.totals (total numeric not null);
create function public.nightly_total() returns void language sql as $$ insert into public.totals select sum(amount) from public.sales $$;";
                cmd.ExecuteNonQuery();
                db.CreateActivitySchema("Sales", "Sales");
                var a = db.CreateActivityAsync("Nightly total", "", false, "Reports", "Totals", 0, ActivityType.StoredProcedure, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result;
                // The web's activity update names the procedure.
                db.UpdateActivityAsync(a.Name, "", false, true, "Reports", "Totals", 0, 0, "StoredProcedure", "public.nightly_total", a.UniqueId, null).Wait();
                return a.Id;
            }
        }

        static long Queue(FreshDatabase fresh, long activityId)
        {
            using (var conn = fresh.Open())
                return fresh.Context(conn).QueueActivityRunAsync(activityId, 0, null, 0, DateTime.UtcNow.ToOADate()).Result.Id;
        }

        static ActivityRunStatus WaitForEnd(FreshDatabase fresh, long runId, int seconds)
        {
            var status = ActivityRunStatus.Queued;
            for (int i = 0; i < seconds * 5 && status.IsPending(); i++)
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

            public RunnerProcess(string database)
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
