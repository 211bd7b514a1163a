/*
 * Builds and edits a DataFromDatabase.SK worksheet formula that imports rows from a database
 * table, a stored procedure or a free-text query into an Excel range, and drives the dialog around
 * it. A fresh selection starts in table mode and loads the table list, while an existing formula
 * is parsed back into connection, source, data range, Report.SK column list, max rows and enforce
 * flag. The three mode flags TableToggle, IsProcedure and ManualQueryEnabled switch one another
 * off in their setters, and those setters, like TableName and ManualQuery, re-run GetTables,
 * SetProcedureParameters or SetPreviewAndInfo, which refills ColumnInfos and the preview grid. The
 * initializing flag makes those reloads and UpdateFormula return early while a load is in
 * progress. UpdateFormula rebuilds FormulaText and DataSourceDef from ColumnInfos, and OnAccept
 * writes labels, column names and the query text into the sheet.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System.Collections;
using PrilaNex.AppModel.Sql;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PrilaNex.net
{
    /// <summary>
    /// Dialog context for one DataFromDatabase.SK formula; it relies on inherited members such as
    /// DbConfigName, WritableName, WritableConnStr, databaseType, IsNew and the accept command,
    /// none of which are declared here.
    /// </summary>
    class DataFromDatabaseContext : DatabaseFunctionContextBase
    {
        #region Instance Variables
        /// <summary>
        /// Set while LoadFromSelection or LoadExistingFormula runs; GetTables,
        /// SetProcedureParameters, SetPreviewAndInfo and UpdateFormula return at once while it is
        /// true, so setters fired during loading neither query the database nor rebuild the
        /// formula.
        /// </summary>
        private bool initializing;
        /// <summary>
        /// Column count of the data range read from an existing formula; OnAccept clears and blanks
        /// at least this many columns so a shorter column list leaves no stale cells behind. It
        /// stays 0 for a new formula.
        /// </summary>
        int OldRangeColumns;

        /// <summary>
        /// Contains the database column info
        /// </summary>
        public List<DatabaseColInfo> ColumnInfos { get; set; }
        public List<DatabaseColInfo> SpecInfos { get; set; }

        /// <summary>
        /// Parameters for the stored procedures
        /// </summary>
        public ObservableCollection<ProcParam> Parameters { get; } = new ObservableCollection<ProcParam>();

        /// <summary>
        /// The data values written by the query
        /// </summary>
        RefEditValue _DataRange;

        /// <summary>
        /// The filter clicked
        /// </summary>
        public bool filterClicked;

        /// <summary>
        /// The filter update formula
        /// </summary>
        public bool filterUpdateFormula;
        /// <summary>
        /// Time the last SetPreviewAndInfo query finished; a call within one second of it is
        /// ignored, which absorbs the chains of setters that each ask for a preview. Its default
        /// value lets the first call through.
        /// </summary>
        DateTime queryTime;

        /// <summary>
        /// Cell holding the database config name when the formula references one; Empty when the
        /// name is written as a literal, which UpdateFormula detects by EvaluatedValue not being a
        /// Range.
        /// </summary>
        RefEditValue ConnTypeRange;
        /// <summary>
        /// Cell holding the query text in query mode; UpdateFormula references it instead of
        /// quoting ManualQuery when it evaluates to a Range.
        /// </summary>
        RefEditValue _ManualQueryRange;
        bool _ShowPreview;
        DatabaseImportedValues _CalcPreview;
        RefEditValue tableRange;
        /// <summary>
        /// Cell holding the connection string for a local connection; only consulted when
        /// DbConfigName equals LocalConnection.
        /// </summary>
        RefEditValue connStrRange;
        /// <summary>
        /// Written as the last argument for query and procedure modes; a new formula keeps true,
        /// but LoadExistingFormula resets it to false unless a seventh argument supplies it.
        /// </summary>
        bool _EnforceReportRange = true;
        #endregion Instance Variables

        /// <summary>
        /// Does no setup itself; the collections and commands used elsewhere are created in
        /// Initialize, reached through LoadFromSelection or LoadExistingFormula.
        /// </summary>
        public DataFromDatabaseContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false) : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// Creates the commands, collections and empty references shared by both load paths;
        /// anything touching ColumnInfos, ExistingTables or DataRange before this runs would see
        /// null.
        /// </summary>
        void Initialize()
        {
            CalculationHelper.InitializeDbConnectionProvider();
            DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();
            FilterSortCommand = new DelegateCommand(OnFilterSortCommandExecuted);

            /*
             * FROM THIS POINT ON STUFF ADDED FOR TABLES
             */
            ExistingTables = new ObservableCollection<string>();
            SelectTableCommand = new DelegateCommand(OnSelectTableCommandExecuted);
            ShowProcPreviewCommand = new DelegateCommand(OnShowProcPreviewCommandExecuted);
            ColumnInfos = new List<DatabaseColInfo>();
            SpecInfos = new List<DatabaseColInfo>();
            DataRange = RefEditValue.Empty(this);
            _MaxRows = RefEditValue.Empty(this);
            // The backing field is set directly so the TableToggle setter, which would fetch
            // tables and run a preview, does not fire; table mode is the starting mode.
            _TableToggle = true;
            LoadedFromExisting = false;
        }

        /// <summary>
        /// Starting point for a new formula; every reference starts Empty, so OnTargetCellSelected
        /// later places them relative to the chosen cell.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            initializing = true;
            Initialize();

            UpdateDatabaseType();

            ConnTypeRange = RefEditValue.Empty(this);
            _ManualQueryRange = RefEditValue.Empty(this);
            connStrRange = RefEditValue.Empty(this);
            tableRange = RefEditValue.Empty(this);
            initializing = false;
            // GetTables runs only after initializing is cleared, otherwise it would return early;
            // the following SetPreviewAndInfo does nothing yet because TableName is still empty
            // and query mode is off.
            GetTables();
            SetPreviewAndInfo();
        }
        #region Load Formula
        /// <summary>
        /// Turns the arguments of a SqlTable.SK or SqlProc.SK call into the single TableName
        /// string: one argument gives its AsQuoted text, two are each quoted and joined with a dot.
        /// UpdateFormula later turns that quote-dot-quote joint back into a comma to split the name
        /// into two arguments again.
        /// </summary>
        internal static string LoadSqlTable(LoadFormulaHelper loader, out RefEditValue tableRange)
        {
            // No arguments yields an empty name and a null range; the caller replaces the null
            // with an Empty reference.
            if (loader.ArgumentCount == 0)
            {
                tableRange = null;
                return "";
            }
            if (loader.ArgumentCount == 1)
                return (loader.GetScalarArgumentValue(0, out tableRange, typeof(string)) as string).AsQuoted();
            return (loader.GetScalarArgumentValue(0, out tableRange, typeof(string)) as string).AsQuoted()
                + "." + (loader.GetScalarArgumentValue(1, out tableRange, typeof(string)) as string).AsQuoted();
        }

        /// <summary>
        /// Parses an existing formula whose arguments are, by index: 0 config name, 1 connection
        /// string, 2 source call (SqlTable.SK, SqlProc.SK or SqlQuery.SK), 3 data range, 4
        /// Report.SK column cells, 5 max rows and 6 the enforce flag.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();
            LoadedFromExisting = true;
            // The config name may be a literal or a cell; for a literal the out reference comes
            // back null and is replaced with Empty so later EvaluatedValue checks work.
            var dbConfig = loader.GetScalarArgumentValue(0, out ConnTypeRange, typeof(string)) as string;
            if (ConnTypeRange == null)
                ConnTypeRange = RefEditValue.Empty(this);

            var connectionString = loader.GetScalarArgumentValue(1, out connStrRange, typeof(string)) as string;
            LoadConfigName(dbConfig, connectionString);

            if (connStrRange == null)
                connStrRange = RefEditValue.Empty(this);

            string method;

            // The nested loader reads the arguments inside the source call, while
            // GetFunctionArgument reports which function that call is.
            var tableLoader = loader.GetArgumentLoader(2);
            if (loader.GetFunctionArgument(2, out method))
            {
                if (method == "SqlTable.SK")
                {
                    // The TableName setter fires here but does nothing, because initializing is
                    // still true.
                    TableName = LoadSqlTable(tableLoader, out tableRange);
                }
                else if (method== "SqlProc.SK")
                {
                    // The IsProcedure setter turns off the other modes and clears TableName while
                    // initializing still suppresses GetTables and SetProcedureParameters.
                    IsProcedure = true;
                    // Clearing the flag before assigning TableName lets its setter run
                    // SetProcedureParameters, which fills Parameters from the database; the loop
                    // below needs that list to know how many argument cells to read.
                    initializing = false;
                    TableName = LoadSqlTable(tableLoader, out tableRange);

                    // SqlProc.SK holds schema and procedure name in arguments 0 and 1, so
                    // parameter values start at index 2 and are matched to Parameters by position.
                    int index = 2;

                    // Any exception while reading parameter arguments ends loading here, so the
                    // data range and later arguments are not read for this formula.
                    try
                    {
                        foreach (ProcParam Param in Parameters)
                        {
                            RefEditValue v;
                            tableLoader.GetRangeArgument(index, out v);
                            Param.ParamValue = v;
                            index++;
                        }
                    }
                    catch
                    {
                        return;
                    }
                }
                else if (method== "SqlQuery.SK")
                {
                    // The ManualQueryEnabled setter switches off procedure and table modes and
                    // clears Parameters; its own preview is skipped because the query is still
                    // empty.
                    ManualQueryEnabled = true;
                    var parameter1 = tableLoader.GetScalarArgumentValue(0, out _ManualQueryRange, typeof(string)) as string;

                    if (_ManualQueryRange == null)
                        _ManualQueryRange = RefEditValue.Empty(this);
                    else
                    {
                        // A query cell whose content comes from a formula is marked read-only, and
                        // OnAccept does not overwrite such a cell.
                        var rangeCheck = this._ManualQueryRange.EvaluatedValue as Range;
                        if(rangeCheck != null)
                            IsManualQueryReadOnly = CalculationHelper.Has_Formula(rangeCheck);
                    }

                    // The ManualQuery setter calls SetPreviewAndInfo, which returns early while
                    // initializing is set.
                    ManualQuery = parameter1;
                }
                else
                {
                    // Any other source function ends loading without reading the remaining
                    // arguments.
                    return;
                }
            }
            else
            {
                return;
            }

            if (tableRange == null)
                tableRange = RefEditValue.Empty(this);

            // Argument 3 is the data range whose first row holds the column headers.
            loader.GetRangeArgument(3, out _DataRange);

            {
                var range = DataRange.EvaluatedValue as Range;
                // The width is kept so OnAccept can clear every column the old layout used, even
                // after columns are removed.
                this.OldRangeColumns = range.Columns.Count;
            }
            // Without a Report.SK argument every header in the data range's first row becomes an
            // imported column; for example headers Id, Name and Total in B3:D3 yield three
            // ColumnInfos, all with Import set.
            if (loader.ArgumentCount < 4)
            {
                var range = DataRange.EvaluatedValue as Range;
                var cols = range.Columns.Count;
                for (int e = 1; e <= cols; e++)
                {
                    var ci = new DatabaseColInfo(range[1, e].value2 as string);
                    ci.Import = true;
                    ColumnInfos.Add(ci);
                }
            }
            else if (loader.GetFunctionArgument(4, out method) && method == "Report.SK")
            {
                var loaders = loader.GetArgumentLoader(4).Arguments;
                for (int index = 0; index < loaders.Length; index++)
                {
                    var formulaNodePtr = loaders[index];
                    // A zero pointer marks an empty argument slot and is skipped, as is any
                    // argument that does not evaluate to a range.
                    if (formulaNodePtr != IntPtr.Zero)
                    {
                        var refCell = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(formulaNodePtr), this, true);
                        var rangeCheck = refCell.EvaluatedValue as Range;
                        if (rangeCheck != null)
                        {
                            var ci = new DatabaseColInfo(rangeCheck.Value2 as string);
                            ci.Import = true;
                            ColumnInfos.Add(ci);
                        }
                    }
                }
            }

            // Max rows is the sixth argument; a blank cell or empty slot there switches the option
            // off again.
            if (loader.ArgumentCount >= 6)
            {
                IsMaxRowsEnabled = true;
                loader.GetRangeArgument(5, out _MaxRows);
                if (_MaxRows.IsBlank)
                    IsMaxRowsEnabled = false;
            }

            _EnforceReportRange = false;
            if (loader.ArgumentCount >= 7)
            {
                RefEditValue val;
                _EnforceReportRange = (bool)loader.GetScalarArgumentValue(6, out val, typeof(bool));
            }

            initializing = false;
            // With fromFormula set, columns the preview returns that are not already in
            // ColumnInfos arrive unchecked, so only the columns listed in the formula stay
            // imported.
            SetPreviewAndInfo(fromFormula: true);
        }

        /// <summary>
        /// A different connection means a different catalogue, so the table list and preview are
        /// reloaded.
        /// </summary>
        protected override void AfterDbConfigNameChanged()
        {
            GetTables();
            SetPreviewAndInfo();
        }

        #endregion

        #region Update Formula
        /// <summary>
        /// Assembles FormulaText piece by piece; in table mode the result looks like
        /// =SelectRows.SK(DataFromDatabase.SK(cfg,"",SqlTable.SK(schema,name),B3:D4),Report.SK($B$3,$D$3)),
        /// with max rows, the enforce flag and the Report.SK list added only when the conditions
        /// below hold.
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;

            StringBuilder sb = new StringBuilder();
            // For a loaded formula the data range is rebuilt from its top-left cell as two rows by
            // the current column count, so 5 columns anchored at B3 give B3:F4.
            if (LoadedFromExisting)
            {
                var existingRange = DataRange.EvaluatedValue as Range;
                DataRange = RefEditValue.FromRange(existingRange.Cells[1, 1].Resize[2, Math.Max(1, ColumnInfos.Count)], this);
            }
            // Filtering, procedures and queries emit DataFromDatabase.SK directly; plain table
            // mode wraps it in SelectRows.SK, which is closed again after the data range.
            bool addSelect = filterUpdateFormula || IsProcedure || ManualQueryEnabled;
            if (addSelect)
                sb.Append("=DataFromDatabase.SK(");
            else
                sb.Append("=SelectRows.SK(DataFromDatabase.SK(");

            // The config name is written as a quoted literal unless it is bound to a cell, in
            // which case the cell reference is written.
            if (!(ConnTypeRange.EvaluatedValue is Range))
                sb.Append(WritableName.AsQuoted());
            else
                sb.Append(ConnTypeRange.FormulaText);
            sb.Append(",");

            // Only a local connection carries its connection string in the formula; other
            // configurations get an empty string argument. No comma follows because each source
            // part begins with its own comma.
            if (this.DbConfigName != LocalConnection)
                sb.Append("".AsQuoted());
            else if (!(connStrRange.EvaluatedValue is Range))
                sb.Append(_LocalConnectionString.AsQuoted());
            else
                sb.Append(connStrRange.FormulaText);

            if (IsProcedure)
            {
                sb.Append(",SqlProc.SK(");
                // A dotted name has its joint turned into an argument separator, so
                // "dbo"."GetOrders" becomes "dbo","GetOrders"; a name without a dot gets an empty
                // first argument in front of it.
                sb.Append(TableName.Contains(".") ? TableName.Replace("\".\"", "\",\"") : ("\"\"," + TableName));

                foreach (var param in Parameters)
                {
                    // Each parameter becomes one argument: a cell reference as its formula text,
                    // no value as an empty slot, a number or boolean in invariant culture so the
                    // decimal separator is a dot, and text quoted.
                    if (!(param.ParamValue.EvaluatedValue is Range))
                    {
                        var type = param.ParamValue.EvaluatedValue?.GetType();
                        if (type == null)
                            sb.Append(",");
                        else if (type == typeof(double) || type == typeof(bool))
                            sb.Append(",").Append(Convert.ToString(param.ParamValue.EvaluatedValue, CultureInfo.InvariantCulture));
                        else if (type == typeof(string))
                            sb.Append(",").Append((param.ParamValue.EvaluatedValue as string).AsQuoted());
                        else if (type == typeof(ErrorWrapper))
                            return;
                    }
                    else
                        sb.Append(",").Append(param.ParamValue.FormulaText);
                }
                sb.Append(")");
            }
            else if (ManualQueryEnabled)
            {
                sb.Append(",SqlQuery.SK(");
                // Without a query cell one is created one row below the data range's top-left
                // cell.
                if (_ManualQueryRange == null)
                {
                    var rangeRaw = this.DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                    rangeRaw = rangeRaw.Resize[1, 1];
                    _ManualQueryRange = RefEditValue.FromRange(rangeRaw.Offset[1, 0], this);
                }

                // A query bound to a cell is referenced; otherwise the query text itself is quoted
                // into the formula.
                if (!(_ManualQueryRange.EvaluatedValue is Range))
                    sb.Append(ManualQuery.AsQuoted()).Append(")");
                else
                    sb.Append(_ManualQueryRange.FormulaText).Append(")");
            }
            else
                sb.Append(",SqlTable.SK(" + TableName.Replace("\".\"", "\",\"") + ")");

            var range = DataRange.EvaluatedValue as Range;
            sb.Append(",").Append(_DataRange.FormulaText);

            // Closes DataFromDatabase.SK when it sits inside SelectRows.SK, so the Report.SK and
            // later arguments belong to the outer call.
            if (!addSelect)
                sb.Append(")");

            var cols = ColumnInfos.Count();
            // The external source gets the formula built so far without its leading equals sign
            // plus one closing parenthesis; for the wrapped form that closes SelectRows.SK, for
            // the direct form it closes DataFromDatabase.SK.
            DataSourceDef = new ExternalDataSource(RefEditValue.FromFormulaText(sb.ToString(1, sb.Length - 1) + ")", this, false), _DataRange);
            DataSourceDef.DisplayText = "Table: " + TableName + " from connection: \"" + DbConfigName + "\"";
            // Report holds the indices of imported columns, so Import flags T, F, T give the array
            // 0, 2.
            DataSourceDef.Report = Enumerable.Range(0, cols).Where(i => ColumnInfos[i].Import).ToArray();
            if (IsMaxRowsEnabled)
                DataSourceDef.MaxRows = MaxRows;
            bool first = true;
            // Report.SK lists the first-row cell of the data range above each imported column, so
            // with the data range at B3 and columns 0 and 2 imported it writes $B$3 and $D$3.
            if (ReportCount > 0)
            {
                sb.Append(",Report.SK(");
                for (int col = 0; col < cols; ++col)
                {
                    if (ColumnInfos[col].Import)
                    {
                        if (first)
                            first = false;
                        else
                            sb.Append(",");
                        sb.Append(range.Resize[1, 1].Offset[0, col].get_AddressLocal());
                    }
                }
                sb.Append(")");
            }

            // Max rows is written only in table mode, since TableToggle is false for procedures
            // and queries.
            if (TableToggle && IsMaxRowsEnabled)
                sb.Append(",").Append(MaxRows.FormulaText);
            // The double comma leaves one argument slot empty before the enforce flag, which
            // StringBuilder writes as True or False.
            if (ManualQueryEnabled || IsProcedure)
                sb.Append(",,").Append(_EnforceReportRange);
            sb.Append(")");
            FormulaText = sb.ToString();
            // The filter form of the formula is used for one rebuild only.
            filterUpdateFormula = false;
        }

        /// <summary>
        /// Number of columns marked for import; Validate and UpdateFormula both depend on it.
        /// </summary>
        int ReportCount => ColumnInfos.Count(a => a.Import);
        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the data range.
        /// </summary>
        /// <value>
        /// The data range.
        /// </value>
        public RefEditValue DataRange
        {
            get { return _DataRange; }
            set { _DataRange = value; RaisePropertyChanged("DataRange"); }
        }

        /// <summary>
        /// Builds a catalogue query that lists the parameters of the procedure in TableName; a name
        /// with two non-empty dotted parts is treated as schema and name, and double quotes become
        /// single quotes so the parts act as string literals. For example "dbo"."GetOrders" becomes
        /// SPECIFIC_SCHEMA = 'dbo' AND SPECIFIC_NAME = 'GetOrders'.
        /// </summary>
        public string GetProcedureQuery()
        {
            string query;
            var procNames = TableName.Split('.');
            // SetProcedureParameters takes the ODBC route for Postgres, so it does not use this
            // branch.
            if (databaseType == DatabaseType.Postgres)
            {
                if (procNames.Count() == 2 && !string.IsNullOrEmpty(procNames[0]) && !string.IsNullOrEmpty(procNames[1]))
                    query = "SELECT * FROM information_schema.parameters WHERE SPECIFIC_SCHEMA = " + procNames[0].Replace("\"", "'") +
                        " AND SPECIFIC_NAME = " + procNames[1].Replace("\"", "'") + " order by ORDINAL_POSITION;";
                else
                    query = "SELECT * FROM information_schema.parameters WHERE SPECIFIC_NAME = " + TableName.Replace("\"", "'") + " order by ORDINAL_POSITION;";
            }
            else if (databaseType == DatabaseType.Oracle)
            {
                // The Oracle query keeps only arguments with no package name and is ordered by
                // position, so Parameters follows the procedure's declared order.
                if (procNames.Count() == 2 && !string.IsNullOrEmpty(procNames[0]) && !string.IsNullOrEmpty(procNames[1]))
                    query = "select argument_name, in_out, data_type from all_arguments where "
                        + " owner = " + procNames[0].Replace("\"", "'")
                        + " and package_name is null "
                        + "and object_name = " + procNames[1].Replace("\"", "'")
                        + " order by position";
                else
                    query = "select argument_name, in_out, data_type from all_arguments where object_name = " + TableName.Replace("\"", "'") + " order by position";
            }
            else if (databaseType == DatabaseType.Teradata)
                query = "HELP PROCEDURE " + TableName + ";";
            else
            {
                // Columns are selected as name, type, mode because SetProcedureParameters reads
                // them by position 0, 1 and 2.
                if (procNames.Count() == 2 && !string.IsNullOrEmpty(procNames[0]) && !string.IsNullOrEmpty(procNames[1]))
                    query = "SELECT PARAMETER_NAME, DATA_TYPE, PARAMETER_MODE FROM information_schema.parameters WHERE SPECIFIC_SCHEMA = "
                    + procNames[0].Replace("\"", "'")
                    + " AND SPECIFIC_NAME = "
                    + procNames[1].Replace("\"", "'")
                    + ";";
                else
                    query = "SELECT PARAMETER_NAME, DATA_TYPE, PARAMETER_MODE FROM information_schema.parameters WHERE SPECIFIC_NAME = " + TableName.Replace("\"", "'") + ";";
            }
            return query;
        }

        /// <summary>
        /// Returns the first failing check, so a pending database error hides the other messages.
        /// </summary>
        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(GlobalError))
                return GlobalError;
            // Query mode has no table, so an empty name only fails the other modes.
            if (TableName == string.Empty && !ManualQueryEnabled)
                return "Table name Required";
            // In table mode no checked column means the user unchecked them all; in procedure and
            // query modes ColumnInfos fills only after a preview has run.
            if (ReportCount == 0)
                if (TableToggle)
                    return "Atleast one column must be checked";
                else
                    return "Click on Show Preview and make sure that expected results are returned";
            return base.Validate();
        }

        #endregion

        #region Range Queries
        /// <summary>
        /// Lays the formula's inputs out relative to the chosen cell: with A1 chosen in table mode
        /// the connection string goes to B1 and the data range to B2 sized two rows by the column
        /// count; query mode puts the query in B2 and moves the data range to B3.
        /// </summary>
        protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
        {
            // References already bound to cells, such as those loaded from an existing formula,
            // are kept.
            if (!(connStrRange.EvaluatedValue is Range))
                connStrRange = RefEditValue.FromRange(range.Cells[1, 2], this);
            if (DataRange.EvaluatedValue == null)
                DataRange = RefEditValue.FromRange(range.Cells[ManualQueryEnabled ? 3 : 2, 2].Resize[2, Math.Max(1, ColumnInfos.Count)], this);

            if (ManualQueryEnabled)
            {
                var queryRange = _ManualQueryRange.EvaluatedValue as Range;
                // check if the value wasn't originally set by the formula
                if (queryRange == null || queryRange.Value2 == null)
                {
                    _ManualQueryRange = RefEditValue.FromRange(range.Cells[2, 2], this);
                }
            }

            // move to where the column information will be shown. It won't be if the user chooses to click on the Filter/Sort
            // button
            range = range.Cells[ManualQueryEnabled ? 7 : 6, 2];

            return null;
        }
        #endregion

        #region Ui Helpers
        /// <summary>
        /// Adds one column per database column and extra rows to the base size: two when filtering,
        /// five otherwise, and one more for the query row.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            base.GetResultSize(out height, out width);
            width = width + ColumnInfos.Count();
            if (filterClicked)
                height += 2;
            else
                height += 5;
            if (ManualQueryEnabled)
                height += 1;
        }

        protected override string ResultLocationPrompt
        {
            // The filter path asks only for a place to write column information, so the prompt and
            // OK text change while filterClicked is set.
            get { return filterClicked ? "Select a blank range where column information will be written." : base.ResultLocationPrompt; }
        }

        protected override string ResultLocationOKText
        {
            get { return filterClicked ? "Next" : base.ResultLocationOKText; }
        }
        #endregion

        #region Accept
        /// <summary>
        /// Writes the formula's inputs into the sheet before the formula itself is inserted: config
        /// name, connection string with its label, data-range headers or query, and the list of
        /// imported column names.
        /// </summary>
        protected override void OnAccept()
        {
            var conntype = this.ConnTypeRange.EvaluatedValue as Range;
            if (conntype != null)
                conntype.Resize[1, 1].SetCellValue(WritableName);

            if (this.DbConfigName == LocalConnection)
            {
                var connstr = connStrRange.EvaluatedValue as Range;
                if (connstr != null)
                {
                    connstr.Resize[1, 1].SetCellValue(WritableConnStr);

                    // The "Connection String" label goes into the cell to the left of the value.
                    connstr.Offset[0, -1].Value2 = "Connection String";
                    SetCellStyle(connstr, ValueStyle);
                    SetCellStyle(connstr.Offset[0, -1], LabelStyle);
                }
            }

            var range = DataRange.EvaluatedValue as Range;
            range = range.Resize[1, 1];
            // clear previous results 
            for (int col = 0; col < Math.Max(Math.Max(1, ColumnInfos.Count), OldRangeColumns); ++col)
                for (int row = 0; row < 2; ++row)
                    range.Offset[row, col].Clear();

            // The imported column names are listed three rows below the data range's top-left
            // cell.
            var rangeCols = range.Offset[3];
            var cols = ColumnInfos.Count();

            // A "Columns" label is written to the left only when there is a column there and the
            // cell is empty, so existing content is not overwritten.
            if (range.Column > 1)
            {
                Range headerCell = range.Offset[0, -1];
                if (headerCell.Value2 == null)
                {
                    headerCell.Value2 = "Columns";
                    SetCellStyle(headerCell, LabelStyle);
                }
            }
            // Procedure results are not described up front, so the names found by the last preview
            // are written as headers.
            if (IsProcedure)
            {
                int x = 0;
                foreach (var columnInfo in ColumnInfos)
                {
                    range.Offset[0, x].Value2 = columnInfo.ColumnName;
                    SetCellStyle(range.Offset[0, x], ValueStyle);
                    x++;
                }
            }
            else if (ManualQueryEnabled)
            {
                Range manRange = _ManualQueryRange.EvaluatedValue as Range;
                manRange = manRange.Resize[1, 1];
                if (manRange.Column > 1)
                {
                    Range headerCell = manRange.Offset[0, -1];
                    if (headerCell.Value2 == null)
                    {
                        headerCell.Value2 = "Query";
                        SetCellStyle(headerCell, LabelStyle);
                    }
                }

                // if the query is not formulated, and it has already been set there is no need to insert the query
                if (!CalculationHelper.Has_Formula(manRange))
                    manRange.Value2 = ManualQuery;

                SetCellStyle(manRange, ValueStyle);
                {
                    int x = 0;
                    foreach (var columnInfo in ColumnInfos)
                    {
                        range.Offset[0, x].Value2 = columnInfo.ColumnName;
                        SetCellStyle(range.Offset[0, x].Resize[2], ValueStyle);
                        x++;
                    }
                }
            }
            else
            {
                #region GetColumnInfo
                // For tables, GetColumnsInfo returns one row per column after a header row; the
                // first value names the column and locates it in ColumnInfos, and both values are
                // written into that column's two rows of the data range.
                using (var queryResult = new ExpressionValue())
                using (var desc = new ExpressionValue())
                using (var results = new ExpressionValue())
                {
                    string errorMsg;
                    if (GetColumnsInfo(TableName, desc, results, queryResult, out errorMsg))
                    {
                        var rows = queryResult.Rows;
                        for (int row = 1; row < rows; ++row)
                        {
                            int index = 0;
                            for (int col = 0; col < 2; ++col)
                            {
                                object cellVal = queryResult.GetArrayCellValue(row, col);
                                if (col == 0)
                                    index = ColumnInfos.IndexOf(ci => ci.ColumnName == cellVal as string);

                                if (index >= 0)
                                {
                                    range.Offset[col, index].SetCellValue(cellVal);
                                    SetCellStyle(range.Offset[col, index], ValueStyle);
                                }
                            }
                        }
                    }
                    else
                    {
                        // A failed lookup is reported through GlobalError, which Validate returns
                        // before any other check.
                        GlobalError = string.IsNullOrEmpty(errorMsg) ? "Unknown error." : errorMsg;
                    }
                }
                #endregion
            }
            // if it is a filter, don't write the column names, since that information probably wasn't calculated
            // because many things have changed
            if (!filterClicked)
            {
                // Imported names are written left to right without gaps, while each unimported
                // column clears one cell counted back from the right end. With 4 columns flagged
                // T, F, T, F the names land at offsets 0 and 1 and offsets 3 and 2 are cleared.
                int addcolumn = 0;
                int targetcol = 1;
                for (int col = 0; col < cols; ++col)
                {
                    if (ColumnInfos[col].Import)
                    {
                        rangeCols.Offset[0, addcolumn].SetCellValue(ColumnInfos[col].ColumnName);
                        addcolumn = addcolumn + 1;
                    }
                    else
                    {
                        rangeCols.Offset[0, cols - targetcol].Clear();
                        targetcol = targetcol + 1;
                    }
                }

                //Clearing the remaining length after a give columnInfo is imported/ports of the queried data.
                var len = this.OldRangeColumns;
                var addcol = ColumnInfos.Count();
                // Cells beyond the current column count up to the old width are blanked, so going
                // from 6 columns to 4 blanks offsets 4 and 5.
                if (addcol < len)
                {
                    for (int i = addcol; i < len; i++)
                    {
                        rangeCols.Offset[0, i].Value2 = "";
                    }
                }
            }
        }
        #endregion

        #region Filter/Sort Phases
        /// <summary>
        /// Gets or sets the filter sort command.
        /// </summary>
        /// <value>
        /// The filter sort command.
        /// </value>
        public DelegateCommand FilterSortCommand { get; private set; }

        /// <summary>
        /// Gets or sets the external source.
        /// </summary>
        /// <value>
        /// The external source.
        /// </value>
        public ExternalDataSource DataSourceDef { get; private set; }

        /// <summary>
        /// Raises the <see cref="E:FilterSortCommandExecuted" /> event.
        /// </summary>
        /// <param name="command">The command.</param>
        private void OnFilterSortCommandExecuted(DelegateCommand command)
        {
            // after accepting the insert formula, show the filter window.
            AfterCloseAction = () =>
            {
                // Runs after the dialog closes, opening the filter window on the DataSourceDef
                // built by the last UpdateFormula.
                FilterUIContext ctx = new FilterUIContext(ReferenceCell, IntPtr.Zero, DataSourceDef, false);
                var window = new FilterUIWindow(ctx);
                window.WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
                window.ShowDialog();
            }; ;
            // Both flags are set before accepting: filterUpdateFormula makes UpdateFormula drop
            // the SelectRows.SK wrapper, and filterClicked changes the result size and prompts and
            // stops OnAccept from writing the column-name list.
            filterClicked = true;
            // set the filter formula
            filterUpdateFormula = true;
            // accept this insert formula phase. The above OnAccept method does the work of inserting the column information
            // so that the filter button can be used
            AcceptCommand.Execute();
        }

        bool _ExcludeHeaders = true;

        public bool ExcludeHeaders
        {
            set { _ExcludeHeaders = value; RaisePropertyChanged("ExcludeHeaders"); }
            get { return _ExcludeHeaders; }
        }
        
        protected override void OnAcceptCommandCancelled()
        {
            // On cancel the filter form of the formula is abandoned and the pending filter window
            // is not opened.
            filterUpdateFormula = false;
            AfterCloseAction = null;
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region Properties
        public ObservableCollection<string> ExistingTables { get; set; }

        public bool ShowPreview
        {
            // Drives whether the preview grid is shown; SetPreviewAndInfo sets it from the query
            // outcome, and the mode setters hide it when the mode changes.
            get { return _ShowPreview; }
            set { _ShowPreview = value; RaisePropertyChanged("ShowPreview"); }
        }

        public DatabaseImportedValues CalcPreview
        {
            // Grid source for the preview; replaced after each successful query.
            get { return _CalcPreview; }
            set { _CalcPreview = value; RaisePropertyChanged("CalcPreview"); }
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region Get Tables & Procedure Queries

        public void GetTables()
        {
            // Fills ExistingTables with tables or, in procedure mode, stored procedures for the
            // current connection; it does nothing during loading.
            if (initializing)
                return;

            // The list is emptied first, so after a failed lookup it stays empty and the error
            // text is not shown.
            ExistingTables.Clear();
            List<string> tables;
            string errorMsg;
            using (LongOperationWindow.Show("Getting list of " + (IsProcedure ? "stored procedures" : "tables"), false, GetWindow()))
            {
                // IsProcedure decides whether procedures or tables are listed, which is why the
                // IsProcedure setter assigns its field before calling GetTables.
                tables = CalculationHelper.GetTablesFromDatabase(WritableName, WritableConnStr, out errorMsg, IsProcedure);
            }

            if (string.IsNullOrEmpty(errorMsg))
            {
                foreach (string table in tables)
                    ExistingTables.Add(table);
            }
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region The Procedure Process
        public void SetProcedureParameters()
        {
            // Refills Parameters for the procedure in TableName; outside procedure mode or with no
            // name it does nothing.
            if (initializing || !IsProcedure || string.IsNullOrEmpty(TableName))
                return;

            GlobalError = string.Empty;
            // For Postgres the ODBC driver derives the parameters from the procedure itself, and
            // each is recorded with its DbType and Direction names, for example Int32 and Input.
            if (this.databaseType == DatabaseType.Postgres)
            {
                using (LongOperationWindow.Show("Obtaining Stored Procedure parameters", false, GetWindow()))
                {
                    using (var con = DataFunctions.ConnectionProvider.GetConnection(WritableName, WritableConnStr, false))
                    {
                        var com = con.CreateCommand();
                        com.CommandType = CommandType.StoredProcedure;
                        com.CommandText = TableName;

                        //fills the Parameters collection with parameters from the stored procedure; 
                        System.Data.Odbc.OdbcCommandBuilder.DeriveParameters(com as System.Data.Odbc.OdbcCommand);

                        Parameters.Clear();
                        for (int count = 0; count < com.Parameters.Count; count++)
                        {
                            var parameter = com.Parameters[count];
                            Parameters.Add(new ProcParam(this, parameter.ParameterName, parameter.DbType.ToString(), parameter.Direction.ToString()));
                        }
                    }
                }
            }
            else
            {
                // Other databases run the GetProcedureQuery text through QueryDatabaseActual in
                // "Query" mode and read its rows from input.
                using (var input = new ExpressionValue())
                {
                    ColumnInfos.Clear();
                    Parameters.Clear();

                    string errorMsg;
                    var query = GetProcedureQuery();

                    using (var inArg = new ExpressionValue())
                    using (var results = new ExpressionValue())
                    {
                        bool qResult;
                        using (LongOperationWindow.Show("Obtaining Stored Procedure parameters", false, GetWindow()))
                        {
                            qResult = DataFunctions.QueryDatabaseActual(
                                IntPtr.Zero,
                                WritableName,
                                WritableConnStr,
                                "Query",
                                query,
                                inArg,
                                results,
                                IntPtr.Zero,
                                IntPtr.Zero,
                                true,
                                input,
                                out errorMsg,
                                false,
                                "");
                        }
                        if (qResult)
                        {
                            try
                            {
                                // Teradata rows give the name in column 0, a two-character type
                                // code in column 1 and the mode in column 15; the code is
                                // lowercased and mapped to a type name, and codes ending in a
                                // space such as "i " must match exactly. Unknown codes are kept as
                                // returned.
                                if (databaseType == DatabaseType.Teradata)
                                {
                                    int rows = input.Rows;

                                    for (int row = 1; row < rows; ++row)
                                    {
                                        object cellVal = input.GetArrayCellValue(row, 0);
                                        string typeCode = input.GetArrayCellValue(row, 1).ToString();
                                        string mode = (input.GetArrayCellValue(row, 15) as string);

                                        string typ;
                                        switch (typeCode.ToLowerInvariant())
                                        {
                                            case "bf": typ = "BYTE"; break;
                                            case "bv": typ = "VARBYTE"; break;
                                            case "cf": typ = "CHAR"; break;
                                            case "cv": typ = "VARCHAR"; break;
                                            case "d ": typ = "Decimal"; break;
                                            case "da": typ = "DATE"; break;
                                            case "f ": typ = "FLOAT"; break;
                                            case "i1": typ = "BYTEINT"; break;
                                            case "i2": typ = "SMALLINT"; break;
                                            case "i8": typ = "BIGINT"; break;
                                            case "i ": typ = "INTEGER"; break;
                                            case "bo": typ = "BLOB"; break;
                                            case "co": typ = "CLOB"; break;
                                            default: typ = typeCode; break;
                                        }

                                        // Mode "I" becomes In and "O" becomes Out; anything else
                                        // leaves the direction empty.
                                        string dir = (mode.ToString() == "I") ? "In" : ((mode.ToString() == "O") ? "Out" : "");
                                        Parameters.Add(new ProcParam(this, cellVal.ToString(), typ, dir));
                                    }
                                }
                                else
                                {
                                    int rows = input.Rows;
                                    // Row 0 holds the result's column names, so parameter rows
                                    // start at 1; name, type and mode are read from columns 0 to 2
                                    // as GetProcedureQuery orders them.
                                    for (int row = 1; row < rows; ++row)
                                    {
                                        object name = input.GetArrayCellValue(row, 0);
                                        object type = input.GetArrayCellValue(row, 1);
                                        string mode = input.GetArrayCellValue(row, 2) as string;

                                        // oracle refcursor shouldn't be included on procedure parameters list
                                        if (!mode.EqualsI("REF CURSOR"))
                                            Parameters.Add(new ProcParam(this, name.ToString(), type.ToString(), mode.ToString()));
                                    }
                                }

                                RaisePropertyChanged("Parameters");
                            }
                            catch
                            {
                                GlobalError = "Error in Procedure";
                                return;
                            }
                        }
                        else
                        {
                            GlobalError = string.IsNullOrEmpty(errorMsg) ? "Unknown error." : errorMsg;
                        }
                    }
                }
            }
        }

        #endregion 

        /*
         * ADDED FOR TABLES
         */
        #region Retrieve First 100 Rows from Database

        public void SetPreviewAndInfo(int maxRows = 100, bool fromFormula = false)
        {
            // A second call within one second of the last query returns at once, so a chain of
            // setters triggers one query, not several.
            if ((DateTime.Now - queryTime).TotalSeconds < 1)
                return;
            // Nothing is queried during loading or in table and procedure modes without a name;
            // query mode may run with an empty query, which produces the "Query must be specified"
            // message.
            if (initializing ||
                (!ManualQueryEnabled &&
                    string.IsNullOrEmpty(TableName)))
                return;

            GlobalError = string.Empty;
            using (var output = new ExpressionValue())
            {
                string errorMsg;
                // A copy of the current column list is kept so columns returned again keep their
                // Import choice after ColumnInfos is rebuilt.
                var orig = System.Linq.Enumerable.ToList(ColumnInfos);
                ColumnInfos.Clear();
                string query;
                // The manual query info will be obtained from the query directlyc
                if (ManualQueryEnabled)
                    query = "#Query";
                else if (IsProcedure)
                    query = "#Procedure";
                else if (databaseType == DatabaseType.Postgres || databaseType == DatabaseType.MySql)
                    query = "SELECT * FROM " + TableName + " LIMIT 100";
                else if (databaseType == DatabaseType.Oracle)
                    query = "SELECT * FROM " + TableName + " where rownum <= 100";
                else if (databaseType == DatabaseType.Db2)
                    query = "SELECT * FROM " + TableName + " fetch first 100 rows only";
                else
                    query = "SELECT TOP 100 * FROM " + TableName;

                using (var input = new ExpressionValue())
                using (var tableResult = new ExpressionValue())
                {
                    if (IsProcedure)
                    {
                        int count = Parameters.Count;
                        if (count > 0)
                        {
                            // Parameter values go into a one-row array at columns 1 to count,
                            // leaving column 0 empty; two parameters give a 1 by 3 array with
                            // values at 1 and 2.
                            input.ConvertToArray(1, count + 1);
                            int index = 1;
                            foreach (var p in Parameters)
                            {
                                input.SetArrayCellValue(0, index, p.Value);
                                index++;
                            }
                        }
                    }

                    bool queryResult;
                    using (LongOperationWindow.Show("Querying database", true, GetWindow()))
                    {
                        // The mode string tells QueryDatabaseActual how to treat the command text:
                        // "SProc" for a procedure name, "Query" for free SQL and "Table" for the
                        // generated SELECT.
                        queryResult = DataFunctions.QueryDatabaseActual(
                            IntPtr.Zero,
                            WritableName,
                            WritableConnStr,
                            IsProcedure ? "SProc" : (ManualQueryEnabled ? "Query" : "Table"),
                            IsProcedure ? TableName : (ManualQueryEnabled ? ManualQuery : query),
                            input,
                            tableResult,
                            IntPtr.Zero,
                            IntPtr.Zero,
                            true,
                            output,
                            out errorMsg,
                            false,
                            TableName);
                    }
                    if (queryResult)
                    {
                        var cols = output.Cols;
                        // The row cap includes the header row, so with the default 100 a 500-row
                        // result copies 100 rows and the grid shows 99 data rows.
                        var rows = Math.Min(output.Rows, maxRows);
                        object[,] vals = new object[rows, cols];
                        for (int row = 0; row < rows; ++row)
                        {
                            for (int col = 0; col < cols; ++col)
                            {
                                object cellVal = output.GetArrayCellValue(row, col);
                                // Row 0 holds column names; a name already known keeps its
                                // DatabaseColInfo, while a new one is unchecked when loading from
                                // a formula and checked otherwise.
                                if (row == 0)
                                {
                                    // first time info needs to be parsed
                                    // get name of column
                                    var colName = cellVal as string;
                                    // See if the one from the preview has been selected before
                                    var ci = orig.FirstOrDefault(a => a.ColumnName == colName);
                                    if (ci == null)
                                    {
                                        // this is a new column, if it comes from the formula it means that it was not imported before, otherwise
                                        // it is newly imported column
                                        if (fromFormula)
                                        {
                                            ColumnInfos.Add(new DatabaseColInfo(colName) { Import = false });
                                        }
                                        else
                                        {
                                            ColumnInfos.Add(new DatabaseColInfo(colName) { Import = true });
                                        }
                                    }
                                    else
                                    {
                                        // In query mode a column that returns is always checked
                                        // again, since query results are imported whole.
                                        if (ManualQueryEnabled)
                                            ci.Import = true;
                                        ColumnInfos.Add(ci);
                                    }
                                }
                                vals[row, col] = cellVal;

                            }
                        }

                        CalcPreview = new DatabaseImportedValues(vals, this);
                        ShowPreview = true;
                        ErrorMessage = string.Empty;
                    }
                    else
                    {
                        ShowPreview = false;
                        GlobalError = string.IsNullOrEmpty(errorMsg) ? "Unknown error." : errorMsg;

                        // An empty query in query mode gets a specific prompt; otherwise the
                        // database error text is shown.
                        ErrorMessage = (ManualQueryEnabled && string.IsNullOrEmpty(this.ManualQuery)) ? "Query must be specified" : GlobalError;
                    }
                }
            }
            // The timestamp is updated only after a query attempt, not after the early returns
            // above.
            queryTime = DateTime.Now;
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region Database Import Info Class
        public class DatabaseColInfo
        {
            /// <summary>
            /// One result column with its import choice; the preview checkboxes and Report.SK both
            /// read Import.
            /// </summary>
            public DatabaseColInfo(string columnName)
            {
                ColumnName = columnName;
            }
            public string ColumnName { get; set; }
            public bool Import { get; set; }
        }

        /// <summary>
        /// Grid source over the preview array, whose row 0 holds the column names; data rows are
        /// shifted by one so grid row 0 is array row 1.
        /// </summary>
        public class DatabaseImportedValues : ValuesGridSource
        {
            DataFromDatabaseContext context;
            object[,] arr;
            int rows;
            int columns;

            public DatabaseImportedValues(object[,] values, DataFromDatabaseContext context)
            {
                this.context = context;
                this.arr = values;
                // The header row is not a data row, so a 100-row array reports 99 rows.
                rows = values.GetLength(0) - 1;
                columns = values.GetLength(1);
            }

            public override int Rows => rows;

            public override int Columns => columns;

            public override string GetColumnName(int col)
            {
                // Names come from ColumnInfos, which SetPreviewAndInfo fills in the same order as
                // the array's columns.
                return context.ColumnInfos[col].ColumnName;
            }

            public override string GetFormattedValue(int row, int col)
            {
                return CellValueFormatter.CellValueToStr(arr[row + 1, col]);
            }

            public override string GetRowName(int row)
            {
                return (row + 1).ToString(CultureInfo.InvariantCulture);
            }

            public override bool IsReference => false;

            /// <summary>
            /// Column checkboxes appear only in table mode; procedures and queries import every
            /// column, so their headers always read as checked.
            /// </summary>
            public override bool CheckBoxesInHeaders => !context.ManualQueryEnabled && !context.IsProcedure;

            public override bool IsHeaderChecked(int col)
            {
                if (context.ManualQueryEnabled || context.IsProcedure)
                    return true;
                return context.ColumnInfos[col].Import;
            }

            public override void SetHeaderChecked(int col, bool value)
            {
                // Ticking a header changes Import directly, which the next UpdateFormula turns
                // into the Report.SK list.
                if (!context.ManualQueryEnabled && !context.IsProcedure)
                    context.ColumnInfos[col].Import = value;
            }

            public override string GetLongestRowName()
            {
                // Row labels are 1-based numbers, so the longest label is the row count itself,
                // for example "99".
                return rows.ToString(CultureInfo.InvariantCulture);
            }

            public override bool IsCellReadOnly(int row, int col) => true;

            public override void AddItemsToDropDown(int row, int col, IList list)
            {
                // nothing to do
                
            }

            public override bool IsRowVisible(int row) { return true; }
            public override bool ShowDropDownForHeader(int row) { return false; }
        }
        #endregion

        /// <summary>
        /// One stored-procedure parameter: name, type and mode text from the database plus a value
        /// bound to either a cell or a literal.
        /// </summary>
        public class ProcParam : PropertyChangedNotifier
        {
            DataFromDatabaseContext _context;

            public ProcParam(DataFromDatabaseContext context, string name, string type, string mode)
            {
                _ParamName = name;
                _ParamType = type;
                _ParamMode = mode;
                _context = context;
                // The value starts Empty, so ShowProcPreview treats the parameter as missing until
                // the user fills it.
                _ParamValue = RefEditValue.Empty(context);
            }

            string _ParamName;
            string _ParamType;
            string _ParamMode;
            RefEditValue _ParamValue;

            public string ParamName
            {
                get { return _ParamName; }
                private set { _ParamName = value; }
            }

            public string ParamType
            {
                get { return _ParamType; }
                private set { _ParamType = value; }
            }

            public string ParamMode
            {
                get { return _ParamMode; }
                private set { _ParamMode = value; }
            }

            public RefEditValue ParamValue
            {
                get
                {
                    return _ParamValue;
                }
                set
                {
                    _ParamValue = value;
                }
            }

            /// <summary>
            /// Value passed to the preview query: the cell contents when bound to a range,
            /// otherwise the literal value.
            /// </summary>
            public object Value
            {
                get
                {
                    var paramRange = ParamValue.EvaluatedValue as Range;
                    if (paramRange != null)
                        return paramRange.Value2;
                    return ParamValue.EvaluatedValue;
                }
            }
        }

        /*
         * ADDED FOR TABLES
         */
        #region The Retrieve Columns with Selector Process

        public DelegateCommand SelectTableCommand { get; private set; }

        void OnSelectTableCommandExecuted(DelegateCommand command)
        {
            // The chosen name is assigned to TableName, whose setter loads parameters or a preview
            // for it.
            DbTableWindow.Show(this.ExistingTables.ToList(), table => TableName = table);
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region The Display Data Process

        public DelegateCommand ShowProcPreviewCommand { get; private set; }

        void OnShowProcPreviewCommandExecuted(DelegateCommand command)
        {
            if (IsProcedure)
                ShowProcPreview();
            else
                SetPreviewAndInfo();
        }

        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region Gui Objects


        string _TableName = string.Empty;
        public string TableName
        {
            get { return _TableName; }
            set
            {
                // Changing the name reloads parameters in procedure mode and a preview in table
                // mode; query mode does nothing because its source is ManualQuery.
                _TableName = value;
                RaisePropertyChanged("TableName");
                if (IsProcedure)
                    SetProcedureParameters();
                else if (!ManualQueryEnabled)
                    SetPreviewAndInfo();
            }
        }

        public RefEditValue ManualQueryRange
        {
            get { return _ManualQueryRange; }
            // Binding a query cell copies its text into ManualQuery, which triggers a preview, and
            // marks the query read-only when the cell holds a formula.
            set { _ManualQueryRange = value; if (_ManualQueryRange != null) { var query = _ManualQueryRange.EvaluatedValue as Range; if (query != null) { this.ManualQuery = CellValueFormatter.CellValueToStr(query.Value2); this.IsManualQueryReadOnly = CalculationHelper.Has_Formula(query); } } RaisePropertyChanged("ManualQueryRange"); }
        }

        public bool IsManualQueryReadOnly { get; private set; }

        bool _ManualQueryEnabled;
        public bool ManualQueryEnabled
        {
            get { return _ManualQueryEnabled; }
            set
            {
                // The old query is read before the flag changes; from table mode with a table
                // chosen it is a SELECT of the checked columns, so switching to query mode starts
                // from for example SELECT "Id","Total" FROM dbo.Orders.
                string oldquery = query;
                _ManualQueryEnabled = value;
                if (_ManualQueryEnabled)
                {
                    IsProcedure = false;
                    TableToggle = false;
                    ErrorMessage = string.Empty;
                    // The backing field is set directly to avoid the ManualQuery setter's preview;
                    // a preview runs explicitly below only when there is text to run.
                    _ManualQuery = oldquery;
                    ShowPreview = false;
                    if (!string.IsNullOrEmpty(this.ManualQuery))
                        SetPreviewAndInfo();
                    RaiseProps();
                }
            }
        }

        bool _IsProcedure;
        public bool IsProcedure
        {
            get { return _IsProcedure; }
            set
            {
                // The field is set first so GetTables below lists procedures rather than tables.
                _IsProcedure = value;
                if (_IsProcedure)
                {
                    TableToggle = false;
                    ManualQueryEnabled = false;
                    GetTables();
                    // Clearing the name makes its setter call SetProcedureParameters, which
                    // returns at once for an empty name.
                    TableName = string.Empty;
                    ErrorMessage = string.Empty;
                    ColumnInfos.Clear();
                    ShowPreview = false;
                    RaiseProps();
                }
                else
                {
                    // Leaving procedure mode drops the parameter list, which the other modes do
                    // not use.
                    Parameters.Clear();
                }
            }
        }

        bool _TableToggle;
        public bool TableToggle
        {
            get { return _TableToggle; }
            set
            {
                // Turning table mode on switches the other modes off, reloads the table list and
                // runs a preview; turning it off only stores the value.
                _TableToggle = value;
                if (_TableToggle)
                {
                    IsProcedure = false;
                    ManualQueryEnabled = false;
                    ErrorMessage = string.Empty;
                    GetTables();
                    ShowPreview = false;
                    SetPreviewAndInfo();
                    RaiseProps();
                }
            }
        }

        /// <summary>
        /// The filter and sort button is offered only for new formulas in table mode.
        /// </summary>
        public bool ShowFilterSort => this.TableToggle && IsNew;

        public bool LoadedFromExisting
        {
            get;
            set;
        }

        /// <summary>
        /// Notifies every binding whose value depends on the current mode in one go after a mode
        /// switch.
        /// </summary>
        private void RaiseProps()
        {
            RaisePropertyChanged("ManualQueryEnabled");
            RaisePropertyChanged("IsProcedure");
            RaisePropertyChanged("TableToggle");
            RaisePropertyChanged("PreviewButton");
            RaisePropertyChanged("TableOrProc");
            RaisePropertyChanged("ManualQuery");
            RaisePropertyChanged("ShowFilterSort");
        }

        string _ManualQuery;
        public string ManualQuery
        {
            get { return _ManualQuery; }
            set
            {
                // Each assignment runs a preview, subject to the one-second throttle and the
                // initializing flag.
                _ManualQuery = value;
                SetPreviewAndInfo();
                RaisePropertyChanged("ManualQuery");
            }
        }

        string query
        {
            get
            {
                // Outside table mode, or with no table chosen, this is the stored query; otherwise
                // it is a SELECT of the checked columns from TableName.
                if (!TableToggle || String.IsNullOrEmpty(TableName))
                    return ManualQuery;
                StringBuilder selDescquery = new StringBuilder();
                selDescquery.Append("SELECT ");
                bool firstCol = true;
                foreach (DatabaseColInfo ci in ColumnInfos.Where(a => a.Import))
                {
                    if (!firstCol)
                        selDescquery.Append(",");
                    selDescquery.Append(ci.ColumnName.AsQuoted());
                    firstCol = false;
                }
                selDescquery.Append(" FROM ");
                selDescquery.Append(TableName);
                return selDescquery.ToString();
            }
        }

        RefEditValue _MaxRows;

        bool _IsMaxRowsEnabled;
        public bool IsMaxRowsEnabled
        {
            get { return _IsMaxRowsEnabled; }
            set { _IsMaxRowsEnabled = value; RaisePropertyChanged("IsMaxRowsEnabled"); }
        }

        /// <summary>
        /// The explicit preview button is shown for procedures and queries, whose previews are not
        /// run on every change.
        /// </summary>
        public bool PreviewButton => IsProcedure || ManualQueryEnabled;

        string _ErrorMessage;
        public string ErrorMessage
        {
            get { return _ErrorMessage; }
            set { _ErrorMessage = value; RaisePropertyChanged("ErrorMessage"); }
        }

        public string TableOrProc
        {
            // Label text that depends on the mode: "Procedure", "Query" or "TableName".
            get
            {
                if (IsProcedure)
                    return "Procedure";
                else if (ManualQueryEnabled)
                    return "Query";
                else
                    return "TableName";
            }
        }
        #endregion

        /*
         * ADDED FOR TABLES
         */
        #region Procedure GUI Toggles

        public void ShowProcPreview()
        {
            // Every parameter must have a value before the procedure is run; one blank value shows
            // "Missing parameter values" instead.
            bool valid = true;
            foreach (ProcParam Param in Parameters)
            {
                if (Param.ParamValue.IsBlank)
                    valid = false;
            }
            if (valid)
            {
                SetPreviewAndInfo();
                return;
            }
            ErrorMessage = "Missing parameter values";
        }

        #endregion

        #region Bindings to GUI
        public RefEditValue MaxRows
        {
            get { return _MaxRows; }
            // Written into the formula only in table mode with max rows enabled.
            set { _MaxRows = value; RaisePropertyChanged("MaxRows"); }
        }
        
        string _GlobalError = string.Empty;
        /// <summary>
        /// Cleared at the start of each query and set by failed lookups; Validate returns it before
        /// any other check.
        /// </summary>
        public string GlobalError { get { return _GlobalError; } set { _GlobalError = value; RaisePropertyChanged("GlobalError"); } }
        #endregion
    }
}
