using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// Where one column of an analysis lives: a base column (ColumnIndex), a computed column
    /// (ComputedIndex) or a column of linked table LinkedTableIndex; -1 marks "not this kind".
    /// </summary>
    public class ColumnState
    {
        public string UniqueName { get; set; }
        public string DisplayName { get; set; }
        /// <summary>Unique (after resolution) name of the column shown in place of this one.</summary>
        public string DisplayUsing { get; set; }
        public int ColumnIndex { get; set; } = -1;
        public int ComputedIndex { get; set; } = -1;
        public int LinkedTableIndex { get; set; } = -1;
        /// <summary>Set once the query needs the column.</summary>
        public bool IsReferenced { get; set; }
    }

    /// <summary>
    /// One aggregate of a pivot table: Function (Sum, Count, Average, Min, Max) of the column
    /// Exp, over the rows Filter keeps. JSON: {"Function": ..., "Exp": ..., "Filter": {...}, "Name": ...}.
    /// </summary>
    public class AggregateFuncExp
    {
        public string Function { get; set; }
        public string Exp { get; set; }
        public FilterExp Filter { get; set; }
        /// <summary>The name the aggregate's result column goes by; its text form unless given.</summary>
        public string Name { get; set; }

        /// <summary>Null for a missing object.</summary>
        public static AggregateFuncExp Deserialize(JObject jobj)
        {
            if (jobj == null)
                return null;
            var function = jobj.Value<string>("Function");
            if (string.IsNullOrEmpty(function))
                throw new FormatException("An aggregate needs a Function");
            var filter = jobj["Filter"] as JObject;
            var rv = new AggregateFuncExp
            {
                Function = function,
                Exp = jobj.Value<string>("Exp") ?? "",
                Filter = filter != null ? FilterExp.Deserialize(filter) : null,
            };
            rv.Name = jobj.Value<string>("Name") ?? rv.ToString();
            return rv;
        }

        public void GetIdentifiers(ICollection<string> identifiers)
        {
            if (!string.IsNullOrEmpty(Exp))
                identifiers.Add(Exp);
            Filter?.GetIdentifiers(identifiers);
        }

        /// <summary>
        /// The SQL of the aggregate; a filter becomes a CASE inside it, so rows it drops do not
        /// count. Count of no column counts rows.
        /// </summary>
        public string ToSql(ICalculator calculator)
        {
            var sqlFunction = SqlFunction(Function);
            var value = string.IsNullOrEmpty(Exp) ? "1" : FilterExp.EscapeIdentifier(Exp);
            var filterSql = Filter?.ToSql(calculator);
            if (!string.IsNullOrEmpty(filterSql))
                value = $"case when {filterSql} then {value} end";
            return $"{sqlFunction}({value})";
        }

        static string SqlFunction(string function)
        {
            switch (function)
            {
                case "Sum": return "Sum";
                case "Count": return "Count";
                case "Average": return "Avg";
                case "Min": return "Min";
                case "Max": return "Max";
                default: throw new PivotCalculatorException("Unknown aggregate function " + function);
            }
        }

        public override string ToString()
        {
            var filter = Filter?.ToString();
            return $"{Function}({Exp}){(string.IsNullOrEmpty(filter) ? "" : " where " + filter)}";
        }
    }
}
