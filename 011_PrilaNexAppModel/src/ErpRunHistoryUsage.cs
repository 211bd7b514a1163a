/*
 * Two plain records: a license expiry kept only in hashed form, and the run-data storage sizes of
 * one activity, split into input and output files and held as nullable values.
 */
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using Npgsql;

namespace PrilaNex.AppModel
{
    public class LicenseExpiry
    {
        public string HashedExpiry { get; set; }
    }

    public class ActivityRunDataSize
    {
        public long ActivityId { get; set; }
        public string ActivityName { get; set; }
        public string SchemaName { get; set; }
        public long? Total { get; set; }
        public long? InputFile { get; set; }
        public long? OutputFile { get; set; }
    }
}
