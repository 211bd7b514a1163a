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
        DateOnly,
        // The names other versions use for the same types, and the pivot column usages.
        String = Text, Double = Number, Int = Integer, Int64 = BigInteger, Time = ExcelTime,
        Amount, Percent, HighCard, LowCard
    }

}
