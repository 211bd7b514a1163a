using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Stored by name; renaming members breaks saved JSON.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TableColumnType
    {
        Text,
        Number,
        ExcelDate,
        /// <summary>
        /// Equals ExcelDate's value.
        /// </summary>
        [Obsolete] Date = ExcelDate,
        Boolean,
        Integer,
        BigInteger,
        AutoIncrement,
        DateTime,
        ExcelTime,
        DateOnly
    }

}
