/*
 * Lists the column kinds of a table, which JSON writes and reads by name rather than by number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace PrilaNex.AppModel
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum TableColumnType
    {
        Text,
        Number,
        ExcelDate,
        [Obsolete] Date = ExcelDate,
        Boolean,
        Integer,
        BigInteger,
        AutoIncrement,
        DateTime,
        ExcelTime,
        DateOnly,
        // The pivot column usages, and synonyms of the types above.
        Amount,
        Percent,
        HighCard,
        LowCard,
        /// <summary>
        /// Each synonym reuses its target's number, so String and Text are the same value.
        /// </summary>
        String = Text,
        Double = Number,
        Int = Integer,
        Int64 = BigInteger,
        Time = ExcelTime
    }

}
