/*
 * Checks and reorders the columns of an analysis data source so that every computed column and
 * linked table comes after what it needs. AnalysisSourceRearrangement wraps each base, computed
 * and linked column in a ColumnMeta, indexed by unique name and by display name. It then runs
 * ColumnMeta.CheckDependencies depth-first from each computed column and linked table. Each visit
 * either appends the column to a shared list after its dependencies or returns a message naming a
 * circular or unknown reference. With no message, that list is replayed to fill the target's
 * LinkedTables and ComputedColumns in dependency order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Per-column state for the dependency check. Here done means already ordered or a base column,
    /// and inside means the column is on the current visit path.
    /// </summary>
    public class ColumnMeta
    {
        /// <summary>
        /// Used only to label this column in dependency messages and paths.
        /// </summary>
        private string displayName;
        public bool done { get; set; }
        private bool inside;
        /// <summary>
        /// AnalysisSourceRearrangement sets exactly one of mainDataSource, linkedDataSource with
        /// linkedCol, or computedCol on each instance. That choice is how GetColInfo and
        /// CheckDependencies tell base, linked and computed columns apart.
        /// </summary>
        public TableViewInfo mainDataSource { get; set; }
        public AnalysisLinkedDataSource linkedDataSource { get; set; }
        public ComputedColumnInfo computedCol { get; set; }
        public TableColumnInfo linkedCol { get; set; }

        /// <summary>
        /// Captures each run of non-quote characters between double quotes. A formula "Price" *
        /// "Qty" yields Price and Qty, which are then looked up as unique names.
        /// </summary>
        private static System.Text.RegularExpressions.Regex nameRefRegex =
            new System.Text.RegularExpressions.Regex(@"""([^""]+)""");

        /// <summary>
        /// Lazily yields the captured names in order, so a name quoted twice is yielded twice.
        /// </summary>
        static IEnumerable<string> GetReferencedColumns(string formula)
        {
            var refs = nameRefRegex.Matches(formula);

            foreach (System.Text.RegularExpressions.Match match in refs)
            {
                yield return match.Groups[1].Value;
            }
        }

        public ColumnMeta(string columnName, bool done = false)
        {
            displayName = columnName;
            this.done = done;
        }

        private string escapeDisplay()
        {
            return "'" + displayName + "'";
        }

        /// <summary>
        /// Label for messages and paths, checked in this order: a linked column gives Table!'Name'
        /// using its source's table, a computed one gives #Computed!'Name', and anything else gives
        /// #BaseTable!'Name'.
        /// </summary>
        private string GetColInfo()
        {
            if (linkedDataSource != null)
                return linkedDataSource.Table + "!" + escapeDisplay();
            else if (computedCol != null)
                return "#Computed!" + escapeDisplay();
            return "#BaseTable!" + escapeDisplay();
        }

        /// <summary>
        /// Post-order visit of a computed column: first its DisplayUsing column, then every quoted
        /// name in its formula, each with this column's label added to the path. Messages from all
        /// of them are concatenated rather than stopping at the first. Only then is the column
        /// marked done and appended to colMetaArray, which places it after everything it uses. It
        /// is appended even when a message was produced, but the caller discards the list in that
        /// case.
        /// </summary>
        private string CheckComputedColDependencies(
            IReadOnlyDictionary<string, ColumnMeta> colList,
            IReadOnlyDictionary<string, ColumnMeta> displayNamesList,
            List<ColumnMeta> colMetaArray, string flow,
            bool strict
        )
        {
            string result = "";

            if (!String.IsNullOrEmpty(computedCol.DisplayUsing))
            {
                ColumnMeta colMeta;
                string subresult = "";
                // DisplayUsing holds a unique name. A name not found in colList is reported only
                // in strict mode and otherwise ignored.
                if (colList.TryGetValue(computedCol.DisplayUsing, out colMeta))
                {
                    subresult = colMeta.CheckDependencies(colList, displayNamesList, colMetaArray, flow + " -> " + GetColInfo(), strict);
                }
                else if(strict)
                {
                    subresult += "| " + GetColInfo() + " has unknown column reference in display using. ";
                }

                if (subresult != "")
                {
                    result += subresult;
                }
            }

            // A formula with no quoted names adds no dependencies.
            var refs = GetReferencedColumns(computedCol.Formula);
            foreach (string columnName in refs)
            {
                ColumnMeta colMeta;
                string subresult = "";
                if (colList.TryGetValue(columnName, out colMeta))
                {
                    subresult = colMeta.CheckDependencies(colList, displayNamesList, colMetaArray, flow + " -> " + GetColInfo(), strict);
                }
                else if (strict)
                {
                    subresult += "| " + GetColInfo() + " has unknown column reference in its formula. ";
                }

                if (subresult != "")
                {
                    result += subresult;
                }
            }

            done = true;
            colMetaArray.Add(this);
            return result;
        }

        /// <summary>
        /// A linked source is settled as a whole, starting from whichever of its columns is visited
        /// first. For each linked column it visits the column registered under a key's display
        /// name, the bucket value column when this column is the bucket limit, and the DisplayUsing
        /// column when that lies outside this source. It then marks the column done. Only this
        /// ColumnMeta is appended, standing for the whole source.
        /// </summary>
        private string CheckLinkedSourceDependencies(
            IReadOnlyDictionary<string, ColumnMeta> colList,
            IReadOnlyDictionary<string, ColumnMeta> displayNamesList,
            List<ColumnMeta> colMetaArray, 
            string flow, 
            bool strict
        )
        {
            string result = "";

            foreach (TableColumnInfo col in linkedDataSource.LinkedColumns)
            {
                if (col.IsKey)
                {
                    // Key columns were not registered by display name, so this lookup finds the
                    // non-key column registered under that name. That column must exist, because
                    // the indexer throws KeyNotFoundException otherwise.
                    string subresult = displayNamesList[col.DisplayName].CheckDependencies(colList, displayNamesList, colMetaArray, flow + " -> " + GetColInfo(), strict);

                    if (subresult != "")
                    {
                        result += subresult;
                    }
                }

                // Applies only when bucketing is on. BucketLimit names one of this source's
                // columns by unique name, and BucketValue must be a unique name present in
                // colList.
                if (linkedDataSource.BucketLimitType != AppModel.BucketLimitType.None && col.UniqueName == linkedDataSource.BucketLimit)
                {
                    string subresult = colList[linkedDataSource.BucketValue].CheckDependencies(colList, displayNamesList, colMetaArray, flow + " -> " + GetColInfo(), strict);

                    if (subresult != "")
                    {
                        result += subresult;
                    }
                }

                ColumnMeta colMeta = colList[col.UniqueName];
                if (!String.IsNullOrEmpty(colMeta.linkedCol.DisplayUsing))
                {
                    ColumnMeta colUsingMeta = colList[colMeta.linkedCol.DisplayUsing];
                    // A DisplayUsing column from this same source is skipped because this loop
                    // settles all of that source's columns. Recursing into it would walk the
                    // source a second time.
                    if (colUsingMeta.linkedDataSource == null || colUsingMeta.linkedDataSource != this.linkedDataSource)
                    {
                        string subresult = colUsingMeta.CheckDependencies(colList, displayNamesList, colMetaArray, flow + " -> " + GetColInfo(), strict);

                        if (subresult != "")
                        {
                            result += subresult;
                        }
                    }
                }

                // Every linked column of the source, this one included, is marked done, so later
                // visits to any of them return at once.
                colMeta.done = true;
            }

            colMetaArray.Add(this);
            return result;
        }

        /// <summary>
        /// Entry point of the visit. A done column returns an empty string, and a column already on
        /// the current path returns the cycle with that path. Example: computed A uses B and B uses
        /// A; starting at A gives Circular Reference:  -&gt; #Computed!'A' -&gt; #Computed!'B'; and
        /// the reached column is not repeated at the end. strict is true in every call in this file
        /// and turns unknown references into messages.
        /// </summary>
        public string CheckDependencies(
            IReadOnlyDictionary<string, ColumnMeta> colList,
            IReadOnlyDictionary<string, ColumnMeta> displayNamesList,
            List<ColumnMeta> colMetaArray,
            string flow = "",
            bool strict = true
        )
        {
            string result = "";

            if (done)
                return "";

            if (inside)
            {
                return "Circular Reference: " + flow + "; ";
            }
            inside = true;

            // The early return leaves inside set to true. This does no harm only because base
            // columns are created with done already set.
            if (mainDataSource != null)
            {
                return ""; // base source table, no need to check
            }

            // A column is built either as linked or as computed, so at most one of these two
            // branches runs.
            if (linkedDataSource != null)
            {
                result = CheckLinkedSourceDependencies(colList, displayNamesList, colMetaArray, flow, strict);
            }

            if (computedCol != null)
            {
                result = CheckComputedColDependencies(colList, displayNamesList, colMetaArray, flow, strict);
            }

            // Cleared on the way out so that reaching this column later by another path is not
            // taken for a cycle.
            inside = false;

            return result;
        }
    }

    public class TableViewInfo : DbTableInfo
    {
        public string DbConnectionName { get; set; }
        public bool OwnsTable { get; set; }
        public string DatabaseType { get; set; }
        public ComputedColumnInfo[] ComputedColumns { get; set; }
        public AnalysisLinkedDataSource[] LinkedTables { get; set; }

        /// <summary>
        /// Fills newAnalysisSource from analysisSource: the same base settings, plus linked tables
        /// and computed columns in dependency order. Returns an empty string on success, or else
        /// the first dependency message found, in which case only the base settings have been
        /// copied. BaseColumns, ComputedColumns, LinkedTables, and each source's LinkedColumns and
        /// ComputedColumns must be non-null, since they are iterated directly.
        /// </summary>
        public static string AnalysisSourceRearrangement(TableViewInfo analysisSource, TableViewInfo newAnalysisSource)
        {
            newAnalysisSource.Schema = analysisSource.Schema;
            newAnalysisSource.Table = analysisSource.Table;
            newAnalysisSource.DatabaseType = analysisSource.DatabaseType;
            // BaseColumns is assigned, not copied, so both objects share the same collection.
            newAnalysisSource.BaseColumns = analysisSource.BaseColumns;
            newAnalysisSource.OwnsTable = analysisSource.OwnsTable;
            newAnalysisSource.Indexes = analysisSource.Indexes;
            newAnalysisSource.DbConnectionName = analysisSource.DbConnectionName;

            Dictionary<string, ColumnMeta> colList = new Dictionary<string, ColumnMeta>();
            Dictionary<string, ColumnMeta> displayNames = new Dictionary<string, ColumnMeta>();
            List<ColumnMeta> colMetaArray = new List<ColumnMeta>();
            ColumnMeta colM;
            // Each column is registered by unique name in colList and by display name in
            // displayNames. A repeated name overwrites the earlier entry, so the last column
            // registered under a name wins.
            foreach (var column in analysisSource.BaseColumns)
            {
                // Base columns start done because they depend on nothing.
                colList[column.UniqueName] = colM = new ColumnMeta(column.DisplayName, true);
                colM.mainDataSource = analysisSource;
                displayNames[column.DisplayName] = colM;
            }
            foreach (var column in analysisSource.ComputedColumns)
            {
                colList[column.UniqueName] = colM = new ColumnMeta(column.DisplayName);
                colM.computedCol = column;
                displayNames[column.DisplayName] = colM;
            }

            foreach (AnalysisLinkedDataSource lds in analysisSource.LinkedTables)
            {
                foreach (TableColumnInfo col in lds.LinkedColumns)
                {
                    colList[col.UniqueName] = colM = new ColumnMeta(col.DisplayName);
                    colM.linkedDataSource = lds;
                    colM.linkedCol = col;
                    // Key columns stay out of displayNames. A later lookup of a key's display name
                    // then resolves to a non-key column with that name rather than to the key
                    // itself.
                    if (!col.IsKey)
                        displayNames[col.DisplayName] = colM;
                }
                foreach (var column in lds.ComputedColumns)
                {
                    colList[column.UniqueName] = colM = new ColumnMeta(column.DisplayName);
                    colM.computedCol = column;
                    displayNames[column.DisplayName] = colM;
                }
            }

            // Checks run over the main computed columns, then the linked sources' computed
            // columns, then the linked sources themselves. Columns already ordered as dependencies
            // of earlier ones are skipped, and the first message ends the method.
            foreach (var column in analysisSource.ComputedColumns)
            {
                ColumnMeta colMeta = colList[column.UniqueName];
                if (colMeta != null && !colMeta.done)
                {
                    string result = colMeta.CheckDependencies(colList, displayNames, colMetaArray, "", true);
                    if (result != "")
                        return result;
                }
            }

            foreach (AnalysisLinkedDataSource lds in analysisSource.LinkedTables)
            {
                foreach (var column in lds.ComputedColumns)
                {
                    ColumnMeta colMeta = colList[column.UniqueName];
                    if (colMeta != null && !colMeta.done)
                    {
                        string result = colMeta.CheckDependencies(colList, displayNames, colMetaArray, "", true);
                        if (result != "")
                            return result;
                    }
                }
            }

            foreach (AnalysisLinkedDataSource lds in analysisSource.LinkedTables)
            {
                foreach (var column in lds.LinkedColumns)
                {
                    ColumnMeta colMeta = colList[column.UniqueName];
                    // Break exits this source's column loop, not just the current column, since
                    // the first column visited marks them all done.
                    if (colMeta.done) break;
                    string result = colMeta.CheckDependencies(colList, displayNames, colMetaArray, "", true);
                    if (result != "")
                        return result;
                }
            }

            // Now we know checked all dependencies and have a valid mapping.
            // Lets make the arrangement, reversing the setting order.

            var analysisColList = new List<ComputedColumnInfo>();

            // Replays colMetaArray in dependency order. Each linked-source entry starts a copy of
            // that source with no computed columns. Computed columns gathered since the previous
            // source go to the main ComputedColumns if no source has started yet, and otherwise
            // onto the last copied source. Example: order C1, L1, C2, C3, L2, C4 gives main [C1],
            // L1 with [C2, C3] and L2 with [C4], the last set by the flush after the loop. A
            // computed column can thus end up under a different source than the one it was defined
            // in.
            newAnalysisSource.LinkedTables = new AnalysisLinkedDataSource[analysisSource.LinkedTables.Length];
            // Starts empty, so a result with no main-level computed columns gets an empty array
            // rather than null.
            newAnalysisSource.ComputedColumns = new ComputedColumnInfo[0];
            bool hasLink = false;
            int linkCount = 0;
            foreach (ColumnMeta cM in colMetaArray)
            {
                if (cM.linkedDataSource != null)
                {
                    AnalysisLinkedDataSource subLinkedTable = new AnalysisLinkedDataSource();
                    subLinkedTable.BucketLimit = cM.linkedDataSource.BucketLimit;
                    subLinkedTable.BucketLimitType = cM.linkedDataSource.BucketLimitType;
                    subLinkedTable.BucketValue = cM.linkedDataSource.BucketValue;
                    // The LinkedColumns array is shared with the original source, not duplicated.
                    subLinkedTable.LinkedColumns = cM.linkedDataSource.LinkedColumns;
                    subLinkedTable.Schema = cM.linkedDataSource.Schema;
                    subLinkedTable.Table = cM.linkedDataSource.Table;
                    // This way the table data source is ended.
                    subLinkedTable.ComputedColumns = new ComputedColumnInfo[0];

                    if (analysisColList.Count != 0)
                    {
                        if (hasLink == false)
                        {
                            newAnalysisSource.ComputedColumns = analysisColList.ToArray();
                        }
                        else
                        {
                            newAnalysisSource.LinkedTables[linkCount - 1].ComputedColumns = analysisColList.ToArray();
                        }
                        analysisColList.Clear();
                    }

                    newAnalysisSource.LinkedTables[linkCount] = subLinkedTable;
                    hasLink = true;
                    linkCount++;
                }
                if (cM.computedCol != null)
                    analysisColList.Add(cM.computedCol);
            }

            // Flushes the computed columns that come after the last linked source, or all of them
            // when no linked source appeared.
            if (analysisColList.Count != 0)
            {
                if (hasLink == false)
                {
                    newAnalysisSource.ComputedColumns = analysisColList.ToArray();
                }
                else
                {
                    newAnalysisSource.LinkedTables[linkCount - 1].ComputedColumns = analysisColList.ToArray();
                }
                analysisColList.Clear();
            }

            return "";
        }
    }

    /// <summary>
    /// Formula refers to other columns by their unique names in double quotes, and DisplayUsing
    /// holds one unique name. The dependency check in ColumnMeta follows both.
    /// </summary>
    public class ComputedColumnInfo
    {
        public string DisplayName { get; set; }

        public string UniqueName { get; set; }

        public string Formula { get; set; }

        public TableColumnType Usage { get; set; }

        public string DisplayUsing { get; set; }

        public string DisplayFormat { get; set; }
    }

    /// <summary>
    /// When BucketLimitType is not None, BucketLimit names one of LinkedColumns by unique name, and
    /// the dependency check treats the column named by BucketValue as a dependency of that column.
    /// </summary>
    public class AnalysisLinkedDataSource
    {
        public string Schema { get; set; }
        public string Table { get; set; }
        public TableColumnInfo[] LinkedColumns { get; set; }
        public BucketLimitType BucketLimitType { get; set; }
        public string BucketValue { get; set; }
        public string BucketLimit { get; set; }

        public ComputedColumnInfo[] ComputedColumns { get; set; }
    }
}
