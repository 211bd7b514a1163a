/*
 * Turns a table definition into SQL, runs it and returns rows plus header metadata for a pivot or
 * flat table. The private constructor resolves every column into a ColumnState, marks the columns
 * that are needed, and builds a chain of common table expressions: t0 over the base table, then
 * one CTE per linked table that is actually used. BuildSQL then appends either a grouped pivot
 * select or a flat select capped at 3000 rows. CalculateAsync runs that query and, for plain flat
 * tables with aggregates, runs a totals query on the same command. The shared StringBuilder, the
 * current command and the parameter map tie the build steps together, so the constructor must run
 * before either build method.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PrilaNex.net
{
    /// <summary>
    /// The instance is single-use: the constructor fixes the column states, aggregates and base
    /// query, and CalculateAsync then drives the one or two build-and-execute rounds.
    /// </summary>
    public class PivotCalculator : ICalculator
    {
        /// <summary>
        /// Starts from ShowFlatTable and is forced to true whenever a drill-down filter is present.
        /// </summary>
        bool isFlatTable;
        /// <summary>
        /// True only when a drill-down filter was supplied, either in parameters or in the
        /// definition; it suppresses the totals query.
        /// </summary>
        bool isRowDetailsRequest;
        TableViewInfo dataSource;
        FilterExp filter;
        /// <summary>
        /// Drill-down condition, ANDed with the main filter in the flat select only.
        /// </summary>
        FilterExp rowDetailsFilter;
        /// <summary>
        /// Unique names of the definition's Rows followed by its Columns; this order gives the
        /// pivot output columns c1, c2, and so on.
        /// </summary>
        List<string> categories;
        /// <summary>
        /// Unique names of the DisplayUsing columns of each category that has one, in category
        /// order; they become the cd1, cd2 output columns.
        /// </summary>
        List<string> categoryDisplays;
        Dictionary<string, string> parameters;
        Dictionary<string, ComputedColumnInfo> computedColumns;
        List<string> flatTableColumns;
        /// <summary>
        /// Number of flat table columns flagged Group; BuildFlatTableAggSQL groups by that many
        /// leading flat columns.
        /// </summary>
        int flatGroupIndex;

        /// <summary>
        /// Builds the main query, reads every row into object arrays, then fills the header lists,
        /// whose order matches the SQL column order. For flat, non-drill-down requests that have
        /// aggregates, it then reuses the same command for a totals query.
        /// </summary>
        public static async Task<AnalysisResult> CalculateAsync(
            TableViewInfo source,
            TableDefinition definition,
            Dictionary<string, string> parameters,
            ScopedDbConnection connection)
        {
            PivotCalculator calculator = new PivotCalculator(source, definition, parameters);
            // The same command object serves both queries, so parameters added while building the
            // first query are still attached when the totals query runs.
            DbCommand cmd = connection.CreateCommand();
            calculator.BuildSQL(cmd);
            // A timeout of 0 tells ADO.NET to wait without limit.
            cmd.CommandTimeout = 0;

            AnalysisResult result = new AnalysisResult();

            try
            {
                using DbDataReader reader = await cmd.ExecuteReaderAsync();
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    for (int i = 0; i < row.Length; i++)
                    {
                        // Null columns come back as DBNull, so only real DateTime values are
                        // converted; 1900-01-01 midnight, for example, becomes the OLE Automation
                        // value 2.0.
                        if (row[i].GetType() == typeof(DateTime))
                        {
                            var dt = (DateTime)row[i];
                            row[i] = dt.ToOADate();
                        }
                    }
                    rows.Add(row);
                }

                result.Values = rows.ToArray();
            }
            catch (Exception ex)
            {
                // The full SQL text is logged before the original exception is rethrown unchanged.
                Logger.LogMessage(LogSeverity.Error, "Error executing query:\r\n" + cmd.CommandText);
                throw;
            }



            // The flat select returns only the c and cd columns, so the aggregate names are placed
            // after the display names. The pivot select returns c, then a, then cd columns, and
            // its headers follow that order.
            if (calculator.isFlatTable)
            {
                List<string> allHeaders = new List<string>(calculator.flatTableColumns);
                result.CategoryCount = calculator.flatTableColumns.Count;
                result.AggregateCount = calculator.aggregates.Count;
                allHeaders.AddRange(calculator.categoryDisplays);
                result.CategoryDisplayCount = calculator.categoryDisplays.Count;
                allHeaders.AddRange(calculator.aggregates.Select(a => a.Name));
                result.ColumnNames = allHeaders.ToArray();
                result.IsFlat = true;
            }
            else
            {
                List<string> allHeaders = new List<string>(calculator.categories);
                result.CategoryCount = calculator.categories.Count;
                allHeaders.AddRange(calculator.aggregates.Select(a => a.Name));
                result.AggregateCount = calculator.aggregates.Count;
                allHeaders.AddRange(calculator.categoryDisplays);
                result.CategoryDisplayCount = calculator.categoryDisplays.Count;
                result.ColumnNames = allHeaders.ToArray();
            }

            // The totals query runs only for plain flat tables with at least one aggregate;
            // drill-down requests return detail rows only.
            if (calculator.isFlatTable && !calculator.isRowDetailsRequest && calculator.aggregates.Count > 0)
            {
                // This replaces CommandText but keeps the parameters already on the command;
                // existingParameters hands back their names, so the values are not added twice.
                calculator.BuildFlatTableAggSQL(cmd);
                cmd.CommandTimeout = 0;
                try
                {
                    using DbDataReader reader = await cmd.ExecuteReaderAsync();
                    List<object[]> rows = new List<object[]>();
                    while (reader.Read())
                    { 
                        object[] row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }

                    result.FlatTotals = rows.ToArray();
                }
                catch (Exception ex)
                {
                    Logger.LogMessage(LogSeverity.Error, "Error executing query:\r\n" + cmd.CommandText);
                    throw;
                }
            }

            return result;
        }

        // Aggregates used, with duplicates removed
        List<AggregateFuncExp> aggregates = new List<AggregateFuncExp>();

        /// <summary>
        /// Every column keyed by unique name; all later lookups through this map throw for a name
        /// that is not a known column.
        /// </summary>
        Dictionary<string, ColumnState> columnStatesByUniqueName = new Dictionary<string, ColumnState>();
        /// <summary>
        /// Keyed by display name; it resolves DisplayUsing values given as display names and pairs
        /// linked key columns with the column they join to.
        /// </summary>
        Dictionary<string, ColumnState> columnStatesByDisplayName = new Dictionary<string, ColumnState>();
        /// <summary>
        /// Shared buffer for SQL text; each build method copies it out and clears it, so the build
        /// methods must not overlap.
        /// </summary>
        StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Order matters here: the drill-down filter and computed columns are attached before the
        /// column states are created, references are marked before BuildBaseQuery reads the
        /// IsReferenced flags, and any bad filter JSON surfaces as a PivotCalculatorException.
        /// </summary>
        private PivotCalculator(
            TableViewInfo dataSource,
            TableDefinition definition,
            Dictionary<string, string> parameters)
        {
            this.dataSource = dataSource;
            // Any DatabaseType other than the two checked leaves the dialect null.
            this.dialect = StringUtils.EqualsI(dataSource.DatabaseType, "SqlServer") ? SqlServerDialect.Instance
                : StringUtils.EqualsI(dataSource.DatabaseType, "PostgreSQL") ? PostgreSqlDialect.Instance
                : (ISqlDialect)null;

            isFlatTable = definition.ShowFlatTable ?? false;
            flatTableColumns = definition.FlatTableColumns?.Select(c => c.Name).ToList() ?? new List<string>();
            flatGroupIndex = definition.FlatTableColumns?.Where(f => f.Group).Count() ?? 0;
            // A non-empty drill-down filter in the parameters takes precedence over
            // definition.DrillDownFilter. It is removed from the caller's dictionary before the
            // dictionary is stored, so it is no longer among the parameter values.
            if (parameters.TryGetValue("_DrillDown.Filter_", out string ddf) && !string.IsNullOrEmpty(ddf))
            {
                parameters.Remove("_DrillDown.Filter_");
                try
                {
                    JObject drillDownFilterJSON = JsonConvert.DeserializeObject<JObject>(ddf);
                    rowDetailsFilter = FilterExp.Deserialize(drillDownFilterJSON);
                    isFlatTable = true;
                    isRowDetailsRequest = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Error deserializing rowDetailsfilter condition");
                    throw new PivotCalculatorException("The rowDetailsfilter provided is invalid", ex);
                }
            }
            else if (definition.DrillDownFilter != null)
            {
                try
                {
                    rowDetailsFilter = FilterExp.Deserialize(definition.DrillDownFilter as JObject);
                    isFlatTable = true;
                    isRowDetailsRequest = true;
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Error deserializing SingleRowFilter condition");
                    throw new PivotCalculatorException("The SingleRowFilter provided is invalid", ex);
                }
            }
            this.parameters = parameters;
            // ToDictionary throws if two computed columns share a UniqueName.
            this.computedColumns = definition.ComputedColumns?.ToDictionary(c => c.UniqueName) ?? new Dictionary<string, ComputedColumnInfo>();
            // Here this is the position of the last linked table, or -1 when there are none;
            // BuildBaseQuery later overwrites it with the index of the last CTE.
            lastTableIndex = dataSource.LinkedTables.Length - 1;
            if (lastTableIndex < 0)
            {
                // Definition-level computed columns are appended in place to the data source: to
                // the base table when there are no linked tables, otherwise to the last linked
                // table, whose CTE comes last and sees every earlier column through select *.
                this.dataSource.ComputedColumns = this.dataSource.ComputedColumns.Concat(computedColumns.Values).ToArray();
            }
            else
            {
                this.dataSource.LinkedTables[lastTableIndex].ComputedColumns = this.dataSource.LinkedTables[lastTableIndex].ComputedColumns.Concat(computedColumns.Values).ToArray();
            }
            // Must follow the append above so the definition's computed columns also get column
            // states.
            CreateColumnStates();

            // Organize the columns into the aggregates, rows and columns needed for the pivot table.

            // Aggregates the user wants from the pivot table
            HashSet<string> columnsReferenced = new HashSet<string>();
            categories = definition.Rows.Concat(definition.Columns).Select(c => c.Name).ToList();
            categoryDisplays = new List<string>();
            List<string> rowDetailsIdentifiers = new List<string>();
            if (isRowDetailsRequest)
            {
                rowDetailsFilter.GetIdentifiers(rowDetailsIdentifiers);
            }
            // A flat table lists its own columns instead of the pivot row and column categories.
            string[] cats = isFlatTable ? flatTableColumns.ToArray() : categories.ToArray();

            foreach (string c in cats)
            {
                columnsReferenced.Add(c);
                // An unknown category name throws KeyNotFoundException here.
                ColumnState cs = columnStatesByUniqueName[c];
                if (!string.IsNullOrEmpty(cs.DisplayUsing))
                {
                    categoryDisplays.Add(cs.DisplayUsing);
                }
            }

            // Distinct list of aggregates
            HashSet<(string FunctionName, string ExpName, string Filter)> aggregateKeys = new HashSet<(string, string, string)>();
            // Aggregates must hold an object array; each element that deserializes to non-null is
            // kept once per function, expression and filter text.
            foreach (object o in (object[])definition.Aggregates)
            {
                AggregateFuncExp af = AggregateFuncExp.Deserialize(o as JObject);
                if (af != null)
                {
                    //Add aggregate if it is not present already, and regardless, make sure the cols it references are marked as referenced
                    string filterString = af.Filter?.ToString() ?? "";
                    // Average is not queried directly: it becomes a Sum and a Count over the same
                    // expression and filter. For example, Sum(x) followed by Average(x) yields
                    // only Sum(x) and Count(x), as a1 and a2.
                    if (af.Function == "Average")
                    {
                        AggregateFuncExp sumAggr = new AggregateFuncExp { Function = "Sum", Exp = af.Exp, Filter = af.Filter };
                        sumAggr.Name = sumAggr.ToString();
                        AggregateFuncExp countAggr = new AggregateFuncExp { Function = "Count", Exp = af.Exp, Filter = af.Filter };
                        countAggr.Name = countAggr.ToString();
                        if (aggregateKeys.Add(("Sum", af.Exp, filterString)))
                        {
                            aggregates.Add(sumAggr);
                        }
                        if (aggregateKeys.Add(("Count", af.Exp, filterString)))
                        {
                            aggregates.Add(countAggr);
                        }
                    }
                    else if (aggregateKeys.Add((af.Function, af.Exp, filterString)))
                    {
                        aggregates.Add(af);
                    }
                    // Referenced columns are collected even when the aggregate itself was a
                    // duplicate.
                    af.GetIdentifiers(columnsReferenced);
                }
            }

            // All column uniquenames referenced in the base table
            HashSet<string> columnsReferencedInBase = new HashSet<string>(columnsReferenced.Union(rowDetailsIdentifiers));

            // Parse the overall filter expression, if one exists
            try
            {
                // A filter that is not a JSON object is treated as no filter.
                filter = definition.Filter is JObject ? FilterExp.Deserialize(definition.Filter as JObject) : null;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex, "Error deserializing filter condition");
                throw new PivotCalculatorException("The filter provided is invalid", ex);
            }

            filter?.GetIdentifiers(columnsReferencedInBase);
            rowDetailsFilter?.GetIdentifiers(columnsReferencedInBase);

            // Figure out which linked tables are referenced and propagate references downward if necessary
            HashSet<int> linkedTablesVisited = new HashSet<int>();
            // MarkReferenced follows DisplayUsing links, formulas, join keys and bucket columns,
            // so this set grows into everything the CTE chain must select.
            foreach (string name in columnsReferencedInBase)
            {
                MarkReferenced(name, linkedTablesVisited);
            }

            // Builds the CTE text once; later build steps only append a final select to it.
            BuildBaseQuery();
        }

        /// <summary>
        /// Tells the four column kinds apart by which of LinkedTableIndex and ComputedIndex is
        /// negative: base (both negative), base computed, linked and linked computed. ColumnIndex
        /// and ComputedIndex are positions within their own arrays.
        /// </summary>
        private void CreateColumnStates()
        {
            int baseColumnIndex = 0;
            foreach (TableColumnInfo c in dataSource.BaseColumns)
            {
                ColumnState cs = columnStatesByUniqueName[c.UniqueName] = new ColumnState
                {
                    UniqueName = c.UniqueName,
                    ColumnIndex = baseColumnIndex,
                    DisplayUsing = c.DisplayUsing,
                    DisplayName = c.DisplayName,
                };
                columnStatesByDisplayName[c.DisplayName] = cs;
                baseColumnIndex++;
            }
            // Computed columns are numbered separately from ordinary columns, starting again at 0.
            baseColumnIndex = 0;
            foreach (ComputedColumnInfo c in dataSource.ComputedColumns)
            {
                ColumnState cs = columnStatesByUniqueName[c.UniqueName] = new ColumnState
                {
                    UniqueName = c.UniqueName,
                    ComputedIndex = baseColumnIndex,
                    DisplayUsing = c.DisplayUsing,
                    DisplayName = c.DisplayName,
                };
                columnStatesByDisplayName[c.DisplayName] = cs;
                baseColumnIndex++;
            }

            int linkedTableIndex = 0;
            foreach (AnalysisLinkedDataSource t in dataSource.LinkedTables)
            {
                int linkedColumnIndex = 0;
                foreach (TableColumnInfo c in t.LinkedColumns)
                {
                    ColumnState cs = columnStatesByUniqueName[c.UniqueName] = new ColumnState
                    {
                        UniqueName = c.UniqueName,
                        LinkedTableIndex = linkedTableIndex,
                        ColumnIndex = linkedColumnIndex,
                        DisplayUsing = c.DisplayUsing,
                        DisplayName = c.DisplayName,
                    };
                    // Linked columns never replace an existing display name, so a linked key
                    // resolves through this map to the earlier column with the same display name,
                    // which is what JoinCondition relies on. Computed columns, by contrast,
                    // overwrite.
                    if (!columnStatesByDisplayName.ContainsKey(c.DisplayName))
                    {
                        columnStatesByDisplayName[c.DisplayName] = cs;
                    }
                    linkedColumnIndex++;
                }
                linkedColumnIndex = 0;
                foreach (ComputedColumnInfo c in t.ComputedColumns)
                {
                    ColumnState cs = columnStatesByUniqueName[c.UniqueName] = new ColumnState
                    {
                        UniqueName = c.UniqueName,
                        LinkedTableIndex = linkedTableIndex,
                        ComputedIndex = linkedColumnIndex,
                        DisplayUsing = c.DisplayUsing,
                        DisplayName = c.DisplayName,
                    };
                    columnStatesByDisplayName[c.DisplayName] = cs;
                    linkedColumnIndex++;
                }
                linkedTableIndex++;
            }

            // Resolve uniquenames for DisplayUsing columns
            foreach (ColumnState internalState in columnStatesByUniqueName.Values)
            {
                if (!string.IsNullOrEmpty(internalState.DisplayUsing)
                    && !columnStatesByUniqueName.ContainsKey(internalState.DisplayUsing))
                {
                    internalState.DisplayUsing = this.columnStatesByDisplayName[internalState.DisplayUsing].UniqueName;
                    if (internalState.LinkedTableIndex < 0 && internalState.ComputedIndex < 0)
                    {
                        this.dataSource.BaseColumns[internalState.ColumnIndex].DisplayUsing = internalState.DisplayUsing;
                    }
                    else if (internalState.LinkedTableIndex < 0)
                    {
                        this.dataSource.ComputedColumns[internalState.ComputedIndex].DisplayUsing = internalState.DisplayUsing;
                    }
                    else if (internalState.ComputedIndex < 0)
                    {
                        this.dataSource.LinkedTables[internalState.LinkedTableIndex].LinkedColumns[internalState.ColumnIndex].DisplayUsing = internalState.DisplayUsing;
                    }
                    else
                    {
                        this.dataSource.LinkedTables[internalState.LinkedTableIndex].ComputedColumns[internalState.ComputedIndex].DisplayUsing = internalState.DisplayUsing;
                    }
                }
            }
        }

        /// <summary>
        /// Recursively marks a column and everything it depends on. The IsReferenced check stops
        /// repeated visits and reference cycles.
        /// </summary>
        private void MarkReferenced(string columnName, HashSet<int> linkedTablesVisited)
        {
            ColumnState cs = columnStatesByUniqueName[columnName];

            if (cs.IsReferenced)
                return;

            cs.IsReferenced = true;
            TableColumnInfo column;

            // If it's a base table column, mark its DisplayUsing column as referenced, if any.
            if (cs.LinkedTableIndex < 0 && cs.ComputedIndex < 0)
            {
                column = dataSource.BaseColumns[cs.ColumnIndex];
                if (!string.IsNullOrEmpty(column.DisplayUsing))
                {
                    MarkReferenced(column.DisplayUsing, linkedTablesVisited);
                }
                return;
            }

            ComputedColumnInfo computedColumn = null;
            if (cs.LinkedTableIndex < 0)
            {
                computedColumn = this.dataSource.ComputedColumns[cs.ComputedIndex];
            }
            else if (cs.ComputedIndex >= 0)
            {
                computedColumn = this.dataSource.LinkedTables[cs.LinkedTableIndex].ComputedColumns[cs.ComputedIndex];
            }

            if (computedColumn != null)
            {
                // This is a computed column, scan the formula and mark any referenced columns as referenced
                if (!string.IsNullOrEmpty(computedColumn.DisplayUsing))
                {
                    MarkReferenced(computedColumn.DisplayUsing, linkedTablesVisited);
                }
                // Formula references are the double-quoted names in the formula; they must be
                // unique names, or the lookup at the start of the recursive call throws.
                foreach (string name in GetReferencedColumns(computedColumn.Formula))
                {
                    MarkReferenced(name, linkedTablesVisited);
                }
            }
            if (cs.LinkedTableIndex < 0)
            {
                return;
            }

            // This is a linked table column
            // We need to visit the linked table. Visit only once.
            // In other words, we don't support left outer join on more than one column at a time.

            AnalysisLinkedDataSource table = this.dataSource.LinkedTables[cs.LinkedTableIndex];

            // A linked table's key columns are marked the first time any of its columns is marked,
            // so its join can be built.
            if (!linkedTablesVisited.Contains(cs.LinkedTableIndex))
            {
                linkedTablesVisited.Add(cs.LinkedTableIndex);
                foreach (TableColumnInfo c in table.LinkedColumns)
                {
                    if (c.IsKey)
                    {
                        MarkReferenced(c.UniqueName, linkedTablesVisited);
                    }
                }
            }
            if (computedColumn != null)
            {
                // we're done because the rest only applies to non-computed columns
                return;
            }

            // Wasn't computed, so it's a table column.
            column = table.LinkedColumns[cs.ColumnIndex];

            // Mark DisplayUsing columns as referenced
            if (!string.IsNullOrEmpty(column.DisplayUsing))
            {
                MarkReferenced(column.DisplayUsing, linkedTablesVisited);
            }
            // Pull in the columns referenced by the join conditions
            if (column.IsKey)
            {
                // For a key column this resolves to the column it joins to, through the
                // display-name map; when no earlier column shares the name it resolves to itself,
                // and the IsReferenced check returns at once.
                MarkReferenced(columnStatesByDisplayName[column.DisplayName].UniqueName, linkedTablesVisited);
            }
            // Pull in the columns referenced for the bucket statement
            else if (table.BucketLimitType != BucketLimitType.None && column.UniqueName == table.BucketLimit)
            {
                MarkReferenced(table.BucketValue, linkedTablesVisited);
            }
            else if (table.BucketLimitType != BucketLimitType.None)
            {
                MarkReferenced(table.BucketLimit, linkedTablesVisited);
            }
        }

        /// <summary>
        /// Captures the text between each pair of double quotes; for example, a formula "Price" *
        /// "Qty" yields Price and Qty.
        /// </summary>
        static Regex nameRefRegex = new Regex(@"""([^""]+)""");
        private static IEnumerable<string> GetReferencedColumns(string formula)
        {
            foreach (Match match in nameRefRegex.Matches(formula))
            {
                string name = match.Groups[1].Value;
                yield return name;
            }
        }

        /// <summary>
        /// For example, categories Region and Year with one aggregate and one display column give:
        /// select "Region" as c1, "Year" as c2, &lt;aggregate&gt; as a1, Max("RegionName") as cd1
        /// from t{i} group by "Region", "Year". Display columns use Max because they are not in the
        /// group by.
        /// </summary>
        private void AddPivotTableSQL(int i)
        {
            string categoryFlat = string.Join(", ", categories.Select(c => I(c)));
            string categoryList = string.Join(", ", categories.Select((c, ci) => string.Format("{0} as c{1}", I(c), ci + 1)));
            string aggrList = string.Join(", ", aggregates.Select((a, ai) => string.Format("{0} as a{1}", a.ToSql(this), ai + 1))
                .Concat(categoryDisplays.Select((c, ci) => $"Max({I(c)}) as cd{ci + 1}")));
            // The separating comma is added only when both lists are non-empty; with no categories
            // there is no group by and the result is a single total row.
            if (categoryList.Length > 0 && aggrList.Length > 0)
            {
                aggrList = ", " + aggrList;
            }
            string filterStr = filter?.ToSql(this) ?? "";

            sb.AppendLine();
            sb.AppendLine("select " + categoryList + aggrList);
            sb.AppendLine($"from t{i}");
            if (filterStr.Length > 0)
            {
                sb.AppendLine("where " + filterStr);
            }
            if (categoryFlat.Length > 0)
            {
                sb.AppendLine("group by " + categoryFlat);
            }
        }

        /// <summary>
        /// Emits detail rows without aggregation. Top(3000) goes before the column list and
        /// Limit(3000) after the where clause, so each dialect can cap rows in its own position.
        /// </summary>
        private void AddFlatTableSQL(int i)
        {
            string categoryList = string.Join(", ", flatTableColumns.Select((c, ci) => string.Format("{0} as c{1}", I(c), ci + 1)));
            string aggrList = string.Join(", ", categoryDisplays.Select((c, ci) => $"{I(c)} as cd{ci + 1}"));
            if (categoryList.Length > 0 && aggrList.Length > 0)
            {
                aggrList = ", " + aggrList;
            }
            string filterStr = filter?.ToSql(this) ?? "";
            string rowDetailsFilterStr = rowDetailsFilter?.ToSql(this) ?? "";

            // Both filters give (drill-down) and main; only the main filter gives main; only the
            // drill-down filter is kept unchanged.
            if (rowDetailsFilterStr.Length > 0 && filterStr.Length > 0)
            {
                rowDetailsFilterStr = $"({rowDetailsFilterStr}) and {filterStr}";
            }
            else if (filterStr.Length > 0)
            {
                rowDetailsFilterStr = filterStr;
            }
            sb.AppendLine();
            sb.AppendLine("select " + dialect.Top(3000) + " " + categoryList + aggrList);
            sb.AppendLine($"from t{i}");
            if (rowDetailsFilterStr.Length > 0)
            {
                sb.AppendLine("where " + rowDetailsFilterStr);
            }
            sb.AppendLine(dialect.Limit(3000));
        }

        // Aggregates are pushed out until the very end of the query so additional parameters can be introduced

        string baseQuery;
        /// <summary>
        /// After BuildBaseQuery, the number of the final CTE; skipped linked tables do not count.
        /// </summary>
        int lastTableIndex;

        /// <summary>
        /// Maps a request parameter name to its generated SQL name (p1, p2 and so on), so repeated
        /// uses share one parameter.
        /// </summary>
        readonly Dictionary<string, string> existingParameters = new Dictionary<string, string>();

        /// <summary>
        /// t0 selects the referenced base columns, aliased to their unique names, plus base
        /// computed columns. Each linked table with referenced columns adds t{k} built on t{k-1}.
        /// With linked tables A (unused) and B (used), B becomes t1 and lastTableIndex ends at 1.
        /// </summary>
        private void BuildBaseQuery()
        {
            List<TableColumnInfo> baseColumns = dataSource.BaseColumns.Where(c => columnStatesByUniqueName[c.UniqueName].IsReferenced).ToList();
            List<ComputedColumnInfo> baseComputedColumns = dataSource.ComputedColumns.Where(c => columnStatesByUniqueName[c.UniqueName].IsReferenced).ToList();
            sb.Append(@"
with
t0 as
  (
    select " + ColumnList(baseColumns) + ComputedList(baseComputedColumns) + @"
    from " + I(dataSource.Schema) + (@"." + I(dataSource.Table)) + ComputedApply(baseComputedColumns) + @"
  )");

            int tableIndex = 0;
            foreach (AnalysisLinkedDataSource j in dataSource.LinkedTables)
            {
                List<TableColumnInfo> linkedColumns = j.LinkedColumns.Where(c => columnStatesByUniqueName[c.UniqueName].IsReferenced).ToList();
                List<ComputedColumnInfo> linkedComputed = j.ComputedColumns.Where(c => columnStatesByUniqueName[c.UniqueName].IsReferenced).ToList();
                if (linkedColumns.Count + linkedComputed.Count == 0) continue; // skip if none of this table's columns are referenced

                tableIndex++;

                // Only computed columns are needed from this table, so no join is made; the
                // formulas are applied to the previous CTE.
                if (linkedColumns.Count == 0)
                {
                    // No columns used from linked tables, it's just a computed column
                    sb.Append($@",
t{tableIndex} as
  (
    select *
    from t{tableIndex - 1}" + ComputedApply(linkedComputed) + @"
  )");
                    continue;
                }
                else if (j.BucketLimitType == BucketLimitType.None)
                {
                    // Handle equi-join
                    sb.Append($@",
m{tableIndex} as
  (
    select {ColumnList(linkedColumns)}
    from {I(j.Schema)}.{I(j.Table)}
  ),
t{tableIndex} as
  (
    select *
    from t{tableIndex - 1} left join m{tableIndex} on {JoinCondition(j, "", "")}" + ComputedApply(linkedComputed) + @"
  )");
                }
                else
                {
                    // There is a bucket statement.
                    // We take the input and attach to it a row of bucket data corresponding to the input value.
                    TableColumnInfo bucketLimit = j.LinkedColumns[columnStatesByUniqueName[j.BucketLimit].ColumnIndex];
                    // Prefixes are needed because the outer apply sees both t{k-1} and b{k}; key
                    // equalities are ANDed onto the limit comparison.
                    string joinCondition = JoinCondition(j, $"t{tableIndex - 1}.", $"b{tableIndex}.");
                    if (joinCondition.Length > 0)
                    {
                        joinCondition = " and " + joinCondition;
                    }
                    // The input value is compared against each bucket limit with limitOp, and
                    // limitDirection sets how the limits are ordered before top(1) takes the first
                    // row.
                    string limitOp = ""; // comparison direction
                    string limitDirection = ""; // direction for top(1) to pick
                    switch (j.BucketLimitType)
                    {
                        case BucketLimitType.LargestLessThan:
                            limitOp = "<";
                            break;
                        case BucketLimitType.LargestLessThanOrEqualTo:
                            limitOp = "<=";
                            break;
                        case BucketLimitType.SmallestGreaterThan:
                            limitOp = ">";
                            limitDirection = " desc";
                            break;
                        case BucketLimitType.SmallestGreaterThanOrEqualTo:
                            limitOp = ">=";
                            limitDirection = " desc";
                            break;
                    }

                    sb.Append($@",
t{tableIndex} as
  (
    select * from t{tableIndex - 1}
    outer apply
    (
      select top(1) {ColumnList(linkedColumns)}
      from {I(j.Schema)}.{I(j.Table)} as b{tableIndex}
      where t{tableIndex - 1}.{I(j.BucketValue)} {limitOp} b{tableIndex}.{I(bucketLimit.Name)}{joinCondition}
      order by b{tableIndex}.{I(bucketLimit.Name)}{limitDirection}
    ) as m{tableIndex}" + ComputedApply(linkedComputed) + @"
  )");
                }
            }

            // The base query is saved once and cleared from the buffer; the build methods append
            // their own select to a copy of it.
            baseQuery = sb.ToString();
            lastTableIndex = tableIndex;
            sb.Clear();
        }

        ISqlDialect dialect;
        /// <summary>
        /// Build the SQL that aggregates the table.
        /// </summary>
        public void BuildFlatTableAggSQL(IDbCommand command)
        {
            this.command = command;

            // The flat group index determines which of the flat table columns are for grouping the results. A flat group index of 0 means no grouping: a single row of totals will 
            // be returned.
            List<string> groupingColumnsUniqueNames = flatTableColumns.Where((f, i) => i < this.flatGroupIndex).ToList();
            string grpString = string.Join(", ", groupingColumnsUniqueNames.Select(c => I(c)));
            string categoryList = string.Join(", ", groupingColumnsUniqueNames.Select((c, ci) => string.Format("{0} as c{1}", I(c), ci + 1)));
            string aggregatesList = string.Join(", ", aggregates.Select((a, ai) => string.Format("{0} as a{1}", a.ToSql(this), ai + 1)));
            if (categoryList.Length > 0 && aggregatesList.Length > 0)
            {
                aggregatesList = ", " + aggregatesList;
            }
            string filterStr = filter?.ToSql(this) ?? "";

            sb.AppendLine();
            sb.AppendLine("select " + categoryList + aggregatesList);
            sb.AppendLine($"from t{lastTableIndex}");
            if (filterStr.Length > 0)
            {
                sb.AppendLine("where " + filterStr);
            }
            if (groupingColumnsUniqueNames.Count > 0)
            {
                sb.AppendLine("group by " + grpString);
            }
            // The final select reads from the last CTE, t{lastTableIndex}.
            command.CommandText = baseQuery + sb.ToString();
            sb.Clear();
        }
        /// <summary>
        /// Set by the build methods before SQL is generated; AddParameter adds its parameters to
        /// this command.
        /// </summary>
        IDbCommand command;

        /// <summary>
        /// Build the SQL to dump all of the fields in the table.
        /// </summary>
        private void BuildSQL(IDbCommand command)
        {
            this.command = command;

            if (isFlatTable)
            {
                AddFlatTableSQL(lastTableIndex);
            }
            else
            {
                AddPivotTableSQL(lastTableIndex);
            }

            command.CommandText = baseQuery + sb.ToString();
            sb.Clear();
        }

        /// <summary>
        /// Returns the SQL name for a request parameter and creates the parameter only on first
        /// use. The DbType comes from the Usage of the column it is compared with. Date and
        /// DateTime use Double, the same numeric form CalculateAsync gives DateTime results. A name
        /// missing from parameters throws.
        /// </summary>
        public string AddParameter(string parameterName, string columnUniqueName)
        {
            if (existingParameters.TryGetValue(parameterName, out string paramName))
            {
                return '@' + paramName;
            }

            // Add the actual parameter
            IDbDataParameter param = command.CreateParameter();
            // Names are numbered by how many already exist; the third distinct parameter becomes
            // p3.
            param.ParameterName = "p" + (existingParameters.Count + 1);
            existingParameters.Add(parameterName, param.ParameterName);

            ColumnState cs = columnStatesByUniqueName[columnUniqueName];
            TableColumnType columnType;

            // Try to figure out the type the param should be. Number, string, date, whatever.
            if (cs.ComputedIndex >= 0)
            {
                ComputedColumnInfo c = cs.LinkedTableIndex < 0 ? this.dataSource.ComputedColumns[cs.ComputedIndex] : this.dataSource.LinkedTables[cs.LinkedTableIndex].ComputedColumns[cs.ComputedIndex];
                columnType = c.Usage;
            }
            else
            {
                TableColumnInfo c = cs.LinkedTableIndex < 0 ? this.dataSource.BaseColumns[cs.ColumnIndex] : this.dataSource.LinkedTables[cs.LinkedTableIndex].LinkedColumns[cs.ColumnIndex];
                columnType = c.Usage;
            }

            // The stored text is parsed as JSON, so 42 becomes a long and "abc" in quotes becomes
            // a string; the value is assigned as parsed.
            object unserializedValue = JsonConvert.DeserializeObject(parameters[parameterName]);

            switch (columnType)
            {
                case TableColumnType.Amount:
                case TableColumnType.Percent:
                case TableColumnType.HighCard:
                case TableColumnType.LowCard:
                    param.DbType = DbType.Double;
                    break;
                default:
                    if (columnType == TableColumnType.Date || columnType == TableColumnType.DateTime)
                    {
                        param.DbType = DbType.Double;
                    }
                    else
                    {
                        param.DbType = DbType.String;
                    }
                    break;
            }

            param.Value = unserializedValue;
            command.Parameters.Add(param);

            // return the name of the parameter in the SQL
            return '@' + param.ParameterName;
        }

        /// <summary>
        /// Aliasing each source column to its unique name lets every later CTE and the final select
        /// refer to unique names only.
        /// </summary>
        private string ColumnList(IEnumerable<TableColumnInfo> cols)
        {
            return string.Join(", ", cols.Select(c => I(c.Name) + " as " + I(c.UniqueName)));
        }

        /// <summary>
        /// The c{i} aliases line up with those produced by ComputedApply for the same list, so both
        /// calls must receive the columns in the same order.
        /// </summary>
        private string ComputedList(IEnumerable<ComputedColumnInfo> cols)
        {
            return string.Join("", cols.Select((c, i) => $", c{i}.{I(c.UniqueName)}"));
        }

        // Since computed columns can be formulaic, this includes things like cross joins to trick sql server into storing the calculation once
        private string ComputedApply(IEnumerable<ComputedColumnInfo> cols)
        {
            // Postgresql and sqlserver have different mechanisms to apply calculated columns. This string supports inserting one of lateral join, cross apply.
            string joinStr = dialect is PostgreSqlDialect ? "inner join lateral" : "cross apply";
            string onTrueStr = dialect is PostgreSqlDialect ? " ON True" : "";
            string nullStr = "NULL";
            return string.Join("", cols.Select((c, i) => $@"
{joinStr} (select {(string.IsNullOrWhiteSpace(c.Formula) ? nullStr : c.Formula)} as {I(c.UniqueName)}) as c{i}{onTrueStr}"));
        }

        /// <summary>
        /// Each key column is set equal to the column that owns its display name in the
        /// display-name map, and multiple keys are joined with and; a table without key columns
        /// yields an empty string. A key K whose display name belongs to base column X gives X = K,
        /// with the given prefixes.
        /// </summary>
        private string JoinCondition(AnalysisLinkedDataSource table, string basePrefix, string linkPrefix)
        {
            return string.Join(" and ", table.LinkedColumns.Where(c => c.IsKey).Select(c =>
            {
                string displayUsing = columnStatesByDisplayName[c.DisplayName].UniqueName;
                return basePrefix + I(displayUsing) + " = " + linkPrefix + I(c.UniqueName);
            }));
        }

        /// <summary>
        /// Wraps a name in double quotes and doubles any quote inside it, so a"b becomes "a""b".
        /// </summary>
        private static string I(string identifier)
        {
            return '"' + identifier.Replace("\"", "\"\"") + '"';
        }
    }
}
