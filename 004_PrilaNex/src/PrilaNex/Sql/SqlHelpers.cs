/*
 * Sets Dapper's default command timeout from app settings and formats names and values as quoted
 * SQL text fragments.
 */
using Dapper;
using PrilaNex.AppModel;
using System;
using System.Configuration;

namespace PrilaNex.Sql
{
    public static class SqlHelpers
    {
        public static void SetDefaultTimeout()
        {
            // A missing key gives 90 seconds, and a non-numeric setting makes int.Parse throw.
            SqlMapper.Settings.CommandTimeout = int.Parse(ConfigurationManager.AppSettings["defaultDatabaseTimeout"] ?? "90");
        }

        public static string Column(this string name) => $"\"{name}\"";
        public static string Parameter(this string name) => $"@{name}";
        /// <summary>
        /// Quotes are doubled, so it's becomes 'it''s'.
        /// </summary>
        public static string Value(this string value) => $"'{value.Replace("'", "''")}'";
    }
}
