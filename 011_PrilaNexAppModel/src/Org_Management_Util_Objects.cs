/*
 * Holds a database-restore record and a file integrity check. FileHashChecker reads lines of the
 * form name:hash, resolves each name under the folder, and compares the stored hash with
 * ActivityInfo.CalculateFileHash. Missing and mismatched files are collected, so a single
 * exception lists every failure.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Text;

namespace PrilaNex.AppModel
{
    public class DbRestoreDetails
    {
        public DateTime Time { get; set; }
        public string From { get; set; }
    }

    public class FileHashChecker
    {
        public static void Check(string folder, string hashesFile)
        {
            // With no hash list there is nothing to verify, so the check returns without error.
            if (!System.IO.File.Exists(hashesFile))
                return;

            var errors = new StringBuilder();
            var hashes = System.IO.File.ReadAllLines(hashesFile);
            foreach (var line in hashes)
            {
                // A line without a colon has no parts[1], so indexing it throws.
                var parts = line.Split(':');
                var file = System.IO.Path.Combine(folder, parts[0]);
                var hash = parts[1];
                if (!System.IO.File.Exists(file))
                {
                    errors.Append(file).AppendLine(" is missing");
                    continue;
                }
                if (hash != ActivityInfo.CalculateFileHash(file))
                {
                    errors.Append(file).AppendLine(" is incompatible or corrupt");
                }
            }
            if(errors.Length > 0)
                throw new Exception(errors.ToString());
        }
    }
}
