using System;
using System.Diagnostics;
using System.IO;
using Npgsql;
using Xunit;

namespace PrilaNex.Tests.Runner
{
    public class ActivityRunnerUpgradeTests
    {
        // `ActivityRunner.exe -allowUpgrade` sets the schema up on an empty database and exits without starting the service.
        [Fact]
        public void AllowUpgradeSetsUpTheSchemaAndExits()
        {
            var name = "prilanex_test_" + Guid.NewGuid().ToString("N");
            using (var c = new NpgsqlConnection(TestDb.ServerConnectionString)) { c.Open(); new NpgsqlCommand($"create database \"{name}\"", c).ExecuteNonQuery(); }
            // The runner reads its own config and ../Web.config: a folder of links to the built files gives it both.
            var root = Path.Combine(Path.GetTempPath(), "runner-" + Path.GetRandomFileName());
            var app = Path.Combine(root, "ActivityRunner");
            Directory.CreateDirectory(app);
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            foreach (var f in Directory.GetFiles(bin))
                if (!f.EndsWith(".config") && !f.EndsWith("ActivityRunner.exe"))
                    Process.Start("ln", $"-s \"{f}\" \"{Path.Combine(app, Path.GetFileName(f))}\"").WaitForExit();
            // The program itself is copied: Mono takes its config and base folder from the real path.
            File.Copy(Path.Combine(bin, "ActivityRunner.exe"), Path.Combine(app, "ActivityRunner.exe"));
            File.WriteAllText(Path.Combine(root, "Web.config"), "<configuration><appSettings><add key=\"Environment\" value=\"Test\" /></appSettings></configuration>");
            File.WriteAllText(Path.Combine(app, "ActivityRunner.exe.config"), $@"<configuration>
  <connectionStrings><add name=""PrilaNex"" providerName=""Npgsql"" connectionString=""{TestDb.ConnectionStringFor(name)}"" /></connectionStrings>
  <appSettings><add key=""Id"" value=""{Guid.NewGuid()}"" /><add key=""Url"" value=""http://localhost:9012/"" /></appSettings>
  <system.data><DbProviderFactories><add name=""Npgsql"" invariant=""Npgsql"" description=""Npgsql"" type=""Npgsql.NpgsqlFactory, Npgsql"" /></DbProviderFactories></system.data>
</configuration>");
            try
            {
                var p = Process.Start(new ProcessStartInfo("mono", "ActivityRunner.exe -allowUpgrade") { WorkingDirectory = app, UseShellExecute = false });
                Assert.True(p.WaitForExit(120000));
                Assert.Equal(0, p.ExitCode);
                using (var c = new NpgsqlConnection(TestDb.ConnectionStringFor(name)))
                {
                    c.Open();
                    Assert.Equal("Test", new NpgsqlCommand("select \"Value\" from sk.\"Configuration\" where \"Key\" = 'Environment'", c).ExecuteScalar());
                }
            }
            finally
            {
                NpgsqlConnection.ClearAllPools();
                using (var c = new NpgsqlConnection(TestDb.ServerConnectionString)) { c.Open(); new NpgsqlCommand($"drop database if exists \"{name}\"", c).ExecuteNonQuery(); }
                Directory.Delete(root, true);
            }
        }
    }
}
