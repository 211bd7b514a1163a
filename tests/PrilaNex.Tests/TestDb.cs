using System;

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
