using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.Tests.Database;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    public class ScheduleRunnerTests : IClassFixture<FreshDatabase>
    {
        readonly FreshDatabase fresh;
        public ScheduleRunnerTests(FreshDatabase fresh) { this.fresh = fresh; }

        // ScheduleRunner queues a Scheduled run and waits for a runner to end it; a stand-in runner
        // here ends it with the given status.
        [Theory]
        [InlineData("Completed", 0)]
        [InlineData("Failed", -1)]
        public void ExitCodeFollowsHowTheRunEnded(string endStatus, int exitCode)
        {
            long activityId, userId;
            using (var conn = fresh.Open())
            {
                var db = fresh.Context(conn);
                userId = db.InsertUserAsync("sched" + endStatus, "Local", "S", "", "R", "s@example.com", null, Guid.NewGuid().ToString(), null, null, null, null, null, "test").Result;
                db.GrantUserRights(userId, "sk.RunActivity", "", "");
                activityId = db.CreateActivityAsync("Nightly" + endStatus, "", false, "G", "F", 0, ActivityType.Workbook, "h", new MemoryStream(new byte[] { 1 }), null,
                    new ActivityInput[0], new ActivityOutput[0], Guid.NewGuid(), "Sales", null, null, 1, 0).Result.Id;
            }
            var runner = Task.Run(() =>
            {
                using (var conn = new NpgsqlConnection(TestDb.ConnectionStringFor(fresh.Name)))
                {
                    conn.Open();
                    var end = new NpgsqlCommand("update sk.\"ActivityRuns\" set \"Status\" = @status where \"ActivityId\" = @activityId", conn);
                    end.Parameters.AddWithValue("status", endStatus);
                    end.Parameters.AddWithValue("activityId", activityId);
                    for (int i = 0; i < 300 && end.ExecuteNonQuery() == 0; i++)
                        Thread.Sleep(100);
                }
            });

            var config = Path.Combine(Path.GetTempPath(), "ScheduleRunner-" + Path.GetRandomFileName() + ".config");
            File.WriteAllText(config, $@"<configuration>
  <connectionStrings><add name=""PrilaNex"" providerName=""Npgsql"" connectionString=""{TestDb.ConnectionStringFor(fresh.Name)}"" /></connectionStrings>
  <system.data><DbProviderFactories><add name=""Npgsql"" invariant=""Npgsql"" description=""Npgsql"" type=""Npgsql.NpgsqlFactory, Npgsql"" /></DbProviderFactories></system.data>
</configuration>");
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            var domain = AppDomain.CreateDomain("ScheduleRunner", null, new AppDomainSetup { ApplicationBase = baseDir, ConfigurationFile = config });
            try
            {
                Assert.Equal(exitCode, domain.ExecuteAssembly(Path.Combine(baseDir, "ScheduleRunner.exe"), new[] { activityId.ToString(), userId.ToString() }));
            }
            finally
            {
                AppDomain.Unload(domain);
                File.Delete(config);
            }
            runner.Wait();
        }
    }
}
