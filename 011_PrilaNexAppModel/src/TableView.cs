/*
 * Pairs a schema and table name with an ownership flag and a raw JSON Info string that GetInfo
 * parses.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class TableView
    {
        public string SchemaName { get; set; }
        public string TableName { get; set; }
        public bool OwnsTable { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string Info { get; set; }

        /// <summary>
        /// Parses Info afresh on each call; null or empty Info gives null.
        /// </summary>
        public TableViewInfo GetInfo()
        {
            if (!string.IsNullOrEmpty(Info))
                return JsonConvert.DeserializeObject<TableViewInfo>(Info);
            else
                return null;
        }
    }
}
