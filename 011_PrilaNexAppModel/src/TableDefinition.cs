/*
 * Serializable layout of an analysis table and of its result. TableDefinition chooses the row,
 * column and flat-table fields as TableCategoryDefinition entries, with aggregates, sorts,
 * filters, computed columns and header switches. TableCategoryDefinition adds grouping, summaries
 * and value include or exclude lists to the plain field settings. AnalysisResult carries the
 * computed grid back as rows of loosely typed values, together with column names and counts.
 */
using System.Dynamic;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq.Expressions;
using Newtonsoft.Json;


namespace PrilaNex.AppModel
{
    public class TableSummaryDefinition
    {
        public TableAggSummary[] AggSummaries { get; set; }
    }

    public class TableAggSummary
    {
        public string AggName { get; set; }
        public TableSummaryItem[] List { get; set; }
    }

    public class TableSummaryItem
    {
        public string AggName { get; set; }
        public string SummaryName { get; set; }
    }

    public class TableFieldDefinition
    {
        public string Name { get; set; }

        public bool? Visible { get; set; }

        public string DisplayName { get; set; }

        public string DisplayFormat { get; set; }

        public TableCategoryFilterLocation FilterLocation { get; set; }
    }

    public class TableCategoryDefinition : TableFieldDefinition
    {
        public bool Group { get; set; }

        public bool Summarize { get; set; }

        public TableSummaryDefinition Summary { get; set; }

        public bool IgnoreDataValues { get; set; }

        public object[] IncludeValues { get; set; }
        public object[] ExcludeValues { get; set; }
    }

    public class TableDefinition
    {
        /// <summary>
        /// With DefaultValueHandling.Ignore the property is left out of serialized JSON while it
        /// holds its default, which for a string is null.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string SourceActivityId { get; set; }

        public bool? ShowFlatTable { get; set; }

        /// <summary>
        /// Filters, aggregates and sorts are typed as object, so Json.NET fills them with whatever
        /// JSON shape arrives, such as a JObject or JArray.
        /// </summary>
        public object Filter { get; set; }

        public object DrillDownFilter { get; set; }

        public ComputedColumnInfo[] ComputedColumns { get; set; }

        public TableCategoryDefinition[] Rows { get; set; }
        public TableCategoryDefinition[] FlatTableColumns { get; set; }
        public TableCategoryDefinition[] Columns { get; set; }
        
        public bool? ShowFlatFieldHeaders { get; set; }
        public bool? ShowRowHeaders { get; set; }
        public bool? ShowColumnHeaders { get; set; }

        public object[] Aggregates { get; set; }

        public string AggregatesDimension { get; set; }
        public int AggregatesIndex { get; set; }

        public bool PerAggregateSort { get; set; }

        public object[] RowsSort { get; set; }
        public object[] ColumnsSort { get; set; }
        public object[] FlatFieldsSort { get; set; }

        public bool PreventExport { get; set; }

        public bool DefaultCollapse { get; set; }
        public string Culture { get; set; }
    }

    public class AnalysisResult
    {
        public bool IsFlat { get; set; }

        public string[] ColumnNames { get; set; }
        public int CategoryCount { get; set; }
        public int AggregateCount { get; set; }
        public int CategoryDisplayCount { get; set; }

        /// <summary>
        /// Jagged array: one inner array per result row, each holding values of any type.
        /// </summary>
        public object[][] Values { get; set; }


        public object[][] FlatTotals { get; set; }
    }
}
