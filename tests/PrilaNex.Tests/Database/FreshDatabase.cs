using System;
using Npgsql;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;

namespace PrilaNex.Tests.Database
{
    /// <summary>A new, empty PostgreSQL database for one test class, dropped afterwards.</summary>
    public class FreshDatabase : IDisposable
    {
        public string Name { get; } = "prilanex_test_" + Guid.NewGuid().ToString("N");

        public FreshDatabase()
        {
            Admin($"create database \"{Name}\"");
        }

        void Admin(string sql)
        {
            using (var conn = new NpgsqlConnection(TestDb.ServerConnectionString))
            {
                conn.Open();
                using (var cmd = new NpgsqlCommand(sql, conn))
                    cmd.ExecuteNonQuery();
            }
        }

        public ScopedDbConnection Open() => new ScopedDbConnection(NpgsqlFactory.Instance, TestDb.ConnectionStringFor(Name), DatabaseType.PostgreSQL);

        /// <summary>A context on the database with the schema set up.</summary>
        public DbContext Context(ScopedDbConnection conn)
        {
            var db = new DbContext(conn, new BlobStorageProvidersConfig());
            db.Init(new Version(1, 0), ModuleInitMode.AllowedUpgrade, "Test");
            return db;
        }

        public void Dispose()
        {
            NpgsqlConnection.ClearAllPools();
            Admin($"drop database if exists \"{Name}\" with (force)");
        }
    }
}
