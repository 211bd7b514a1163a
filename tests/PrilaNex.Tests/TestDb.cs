using System;
using Xunit;

// Windows Forms under Mono keeps one UI state per process: tests that show forms must not run beside each other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrilaNex.Tests
{
    /// <summary>The PostgreSQL server the tests use: PRILANEX_TEST_PG, else the one .ci/run starts on localhost.</summary>
    public static class TestDb
    {
        public static string ServerConnectionString =>
            Environment.GetEnvironmentVariable("PRILANEX_TEST_PG") ?? "Host=localhost;Username=postgres;Password=postgres;Database=postgres";

        /// <summary>The same server, another database.</summary>
        public static string ConnectionStringFor(string database) => ServerConnectionString.Replace("Database=postgres", "Database=" + database);
    }
}
