/*
 * Drives the dialog that builds or reloads a DeleteRowsFromTable.SK worksheet formula. The user
 * picks a database connection, a table and a sheet data range, then chooses which database columns
 * are compared against sheet columns and which are output. LoadFromSelection starts a new formula
 * and LoadExistingFormula parses one back into the same state; both run Initialize first, and the
 * initializing flag keeps GetTables, the previews and UpdateFormula idle until setup is complete.
 * Setting the table, the data range or the headers flag rebuilds DbColumns from the database and
 * RangeColumns from the sheet, and SetRangeDbColumns then re-pairs them by name.
 * OnTargetCellSelected and OnAccept lay out and fill the connection, column-info and header cells
 * next to the target cell, and UpdateFormula turns the chosen pairs into cell addresses inside the
 * formula.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using _Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;
using PrilaNex.AppModel;
using System.Collections.ObjectModel;


namespace PrilaNex.net
{
    /// <summary>
    /// Holds the dialog state as bindable properties. Most setters raise change notifications and
    /// several also rebuild the column lists, so assigning a backing field directly, as the load
    /// paths do, skips that rebuild.
    /// </summary>
    class DeleteRowsFromTableContext : DatabaseFunctionContextBase
    {
        public DeleteRowsFromTableContext(_Excel.Range selection, System.IntPtr formulaNodePtr, bool minimalContext = false)
               : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// True while LoadFromSelection is setting up. While it is set, GetTables, both preview
        /// builders and UpdateFormula return at once, so properties can be filled without
        /// triggering database calls.
        /// </summary>
        bool initializing = false;
       

       

        /// <summary>
        /// Resets every list and range to empty so both load paths start from the same state. The
        /// connection provider is initialized before its config names are read.
        /// </summary>
        private void Initialize()
        {
            CalculationHelper.InitializeDbConnectionProvider();
               

            DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();
           
            SelectTableCommand = new DelegateCommand(OnSelectTableCommandExecuted);
            DataRange = RefEditValue.Empty(this);
            RangeColumns = new ObservableCollection<RangeColumn>();
            DbColumns = new ObservableCollection<DbColumn>();
            _DbTableName = string.Empty;
            HeaderInfos = RefEditValue.Empty(this);
            ReportRange = RefEditValue.Empty(this);

        }

        /// <summary>
        /// Replaces the table list and the column collection with fresh empty ones; assigning
        /// DbColumns through its setter raises a change notification.
        /// </summary>
        private void PopulateLists()
        {


            DbTablesList = new ObservableCollection<string>();
            DbColumns = new ObservableCollection<DbColumn>();
        }

        /// <summary>
        /// Starts a new formula from the current selection. The initializing flag is raised around
        /// setup so nothing queries the database until AfterDbConfigNameChanged runs at the end,
        /// which loads the tables and builds the sheet columns.
        /// </summary>
        protected override void LoadFromSelection(_Excel.Range selection)
        {
            initializing = true;
            Initialize();
            UpdateDatabaseType();
            PopulateLists();

            // Counts the non-empty cells in the selection; every other optional CountA argument is
            // passed as Missing.Value.
            double count = ((_Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value, Missing.Value);

            // An empty selection is not offered as the data range, and the picker opens blank
            // instead; otherwise the selection is prefilled. Either way the picker also returns
            // the headers flag, which is written straight to the backing field so no preview runs
            // yet.
            if (count == 0)
            {
                _DataRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), 
                                 new RefEditWindow.Context("Select data to delete", "Delete Rows From Table",
                     RefEditMode.AnyRange), RefEdit.RequiredRange, out _IsHeadersChecked);
            }
            else
            {
                _DataRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this,true,true), new RefEditWindow.Context("Select data to delete", "Delete Rows From Table",
                    RefEditMode.AnyRange), RefEdit.RequiredRange, out _IsHeadersChecked);
            }

            var evalRange = DataRange.EvaluatedValue as _Excel.Range;

            // These ranges stay empty until OnTargetCellSelected places them next to the target
            // cell.
            connTypeRange = RefEditValue.Empty(this);
            connStrRange = RefEditValue.Empty(this);
            _ColumnInfoRange = RefEditValue.Empty(this);
            
            initializing = false;
            AfterDbConfigNameChanged();
            
        }


        public ObservableCollection<string> DbTablesList { get; set; }


        public DelegateCommand SelectTableCommand { get; private set; }

        /// <summary>
        /// Opens the table picker on a copy of DbTablesList. The chosen name goes through the
        /// DbTableName setter, which rebuilds both previews.
        /// </summary>
        private void OnSelectTableCommandExecuted(DelegateCommand command)
        {
           

            DbTableWindow.Show(DbTablesList.ToList(), delegate(string t)
            {
                DbTableName = t;
            });
        }


        /// <summary>
        /// A new connection invalidates the table, so the columns and the table name are cleared
        /// first. SetDBPreviewAndInfo then returns at once because the name is empty, while the
        /// sheet preview still rebuilds RangeColumns.
        /// </summary>
        protected override void AfterDbConfigNameChanged()
        {
            DbColumns.Clear();
            _DbTableName = string.Empty;
           
            GetTables();
            SetDBPreviewAndInfo(100, false);
            SetSheetPreviewAndInfo(100, false);

            AllSelection = true;
        }


        /// <summary>
        /// Writing this backing field directly, as AfterDbConfigNameChanged and Initialize do,
        /// skips the preview refresh and the notification.
        /// </summary>
        public string _DbTableName;
        public string DbTableName
        {
            get
            {
                return _DbTableName;
            }
            set
            {
                // Only a changed name refreshes the previews, so picking the same table again
                // costs no database call.
                if (_DbTableName != value)
                {
                    _DbTableName = value;
                    SetDBPreviewAndInfo(100, false) ;
                    SetSheetPreviewAndInfo(100, false) ;
                    RaisePropertyChanged();
                    RaisePropertyChanged("DbColumns");
                }
            }
        }

        string _Message;
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Any non-empty value here makes Validate fail with this text; each preview clears it
        /// before it runs.
        /// </summary>
        private string _GlobalError = string.Empty;
        public string GlobalError
        {
            get
            {
                return _GlobalError;
            }
            set
            {
                _GlobalError = value;
                RaisePropertyChanged();
            }
        }

       

        RefEditValue _ColumnInfoRange;
        public RefEditValue ColumnInfoRange
        {
            get
            {
                return _ColumnInfoRange;
            }
            set
            {
                _ColumnInfoRange = value;
                
            }
        }

        

        RefEditValue _HeaderInfos;
        public RefEditValue HeaderInfos
        {
            get
            {
                return _HeaderInfos;
            }
            set
            {
                _HeaderInfos = value;
                
                
            }
        }

        private RefEditValue _DataRange;

        public RefEditValue DataRange
        {
            get
            {
                return _DataRange;
            }
            // Setting a range rebuilds both previews and also notifies IsHeadersChecked.
            set
            {
                _DataRange = value;
                SetDBPreviewAndInfo(100, false);
                SetSheetPreviewAndInfo(100, false);
                RaisePropertyChanged("IsHeadersChecked");
                RaisePropertyChanged();

            }
        }

        

        private RefEditValue _ReportRange;
        public RefEditValue ReportRange
        {
            get
            {
                return _ReportRange;
            }
            set
            {
                _ReportRange = value;
                
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// Cells that hold the connection string and type. OnTargetCellSelected places the string
        /// cell when it is not yet a range, and UpdateFormula refers to either cell instead of a
        /// literal when it is a range.
        /// </summary>
        private RefEditValue connStrRange;
        private RefEditValue connTypeRange;
        private bool _CompareAll;
        private bool _OutputAll;
        private bool _ShowPreview;
        private bool _IsHeadersChecked;
        /// <summary>
        /// Receives the cell range of each table-name argument in LoadSqlTable; the second argument
        /// overwrites the first.
        /// </summary>
        private RefEditValue tableRange;

        /// <summary>
        /// Refills DbTablesList from WritableName and WritableConnStr behind a progress window. On
        /// any error the list stays empty, so LoadSqlTable then rejects every table name.
        /// </summary>
        public void GetTables()
        {
            if (initializing)
                return;

            DbTablesList.Clear();

            List<string> tables;
            string error;

            using (var dummy = LongOperationWindow.Show("Opening database connection", false, GetWindow()))
            {
                tables = CalculationHelper.GetTablesFromDatabase(WritableName, WritableConnStr, out error);
            }

            if (string.IsNullOrEmpty(error))
            {
                foreach (var table in tables)
                    DbTablesList.Add(table);
            }

        }
        /// <summary>
        /// Rebuilds DbColumns from the selected table. GetColumnsInfo fills value with one row per
        /// column: row 0 is skipped, column 0 is the name and column 1 is the type. On failure
        /// ShowPreview is turned off and GlobalError is set, so Validate will refuse the dialog.
        /// Afterwards each new column is re-paired with the current sheet columns.
        /// </summary>
        public void SetDBPreviewAndInfo(int maxRows = 100, bool fromFormula = false)
        {
            if (initializing)
                return;

            

            if (string.IsNullOrEmpty(DbTableName))
                return;
            GlobalError = string.Empty;
            DbColumns = new ObservableCollection<DbColumn>();

            using (ExpressionValue value = new ExpressionValue())
            {
                string error;
                using (ExpressionValue columns = new ExpressionValue())
                using (ExpressionValue types = new ExpressionValue())
                {

                    bool succeeded = false;
                    using (var dummy = LongOperationWindow.Show("Getting list of columns", true, GetWindow()))
                    {
                        succeeded = GetColumnsInfo(DbTableName, columns, types, value, out error);
                    }

                    if (succeeded)
                    {
                        var numCols = value.Cols;
                        var numRows = value.Rows;
                        var valueArray = new object[numRows, numCols];

                        // Example: a value with 4 rows describes three table columns, read from
                        // rows 1 to 3.
                        for (int row = 1; row < numRows; row++)
                        {
                            var dbColumn = new DbColumn(databaseType);
                            string str = value.GetArrayCellValue(row, 0) as string;
                            dbColumn.DbColumnName = str;

                            str = value.GetArrayCellValue(row, 1) as string;
                            dbColumn.ColumnType = str;
                            DbColumns.Add(dbColumn);
                        }
                        ShowPreview = true;
                    }
                    else
                    {
                        ShowPreview = false;
                        GlobalError = string.IsNullOrEmpty(error) ? "Unknown error." : error;
                    }
                }
            }
            SetRangeDbColumns();

        }
        

        /// <summary>
        /// Rebuilds RangeColumns from the data range, naming each column by its header cell or by a
        /// generated label, then re-pairs the database columns with the new names.
        /// </summary>
        public void SetSheetPreviewAndInfo(int maxRows = 100, bool fromFormula = false)
        {
            if (initializing)
                return;

            if (DataRange == null || DataRange.IsBlank)
                return;


            RangeColumns = new ObservableCollection<RangeColumn>();
            GlobalError = string.Empty;
            var range = DataRange.EvaluatedValue as Range;
            int numCols = range.Columns.Count;

            // Range indexing is relative to the range, so row 0 is the row just above the data:
            // with headers on, the header row sits outside the selected data range.
            if (IsHeadersChecked)
            {
                for (var i = 1; i <= numCols; i++)
                {
                    string columnName = CalculationHelper.CellRangeToVisualStr(range[0, i]);
                    RangeColumn rangecolumn = new RangeColumn();
                    rangecolumn.RangeColumnName = columnName;
                    _RangeColumns.Add(rangecolumn);
                   
                }

            }
            else
            {
                // The focus needs headers ,So provides headers ,If headers are not provided ,it will provide following values as headers
                for (var i = 0; i < numCols; i++)
                {
                    // Gives the zero-based sheet column of the range's first cell, and adding i
                    // gives each column's sheet position. Example: a range starting in column C
                    // gives 2, 3, 4 for three columns.
                    var firstColumnIndex = range.Resize[1, 1].Column - 1;
                    var header = "Column " + MiscHelper.ColumnNumberToString(firstColumnIndex + i);
                    RangeColumn rangecolumn = new RangeColumn();
                    rangecolumn.RangeColumnName = header;
                    _RangeColumns.Add(rangecolumn);
                    
                }
            }
            // Re-pairing is needed here because every old RangeColumn was replaced.
            SetRangeDbColumns();
            RaisePropertyChanged("DataRange");
            RaisePropertyChanged("RangeColumns");
            RaisePropertyChanged("DbColumns");
            ShowPreview = false;
        }




        
        /// <summary>
        /// Hands every database column the full list of sheet column names. Each column resets its
        /// own choice and picks a match by name, so any manual pairing is lost whenever either list
        /// is rebuilt.
        /// </summary>
        private void SetRangeDbColumns()    
        {
            foreach (var column in DbColumns)
            {
                column.GetRangeColumnNames(RangeColumns.Select(a => a.RangeColumnName).ToList());
            }


        }



        /// <summary>
        /// Checks in order: a preview error, a table name, then that at least one column is
        /// compared and every compared column has a paired sheet column. The base validation runs
        /// only when all of these pass.
        /// </summary>
        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(GlobalError))
                return GlobalError;

            if (DbTableName          ==           string.Empty)
                return "Table name Required";

            bool somethingToCompareFound = false;
            foreach (var column in DbColumns)
            {
                if (column.IsCompare)
                {
                    somethingToCompareFound = true;
                    if (string.IsNullOrEmpty(column.MatchingColumn))
                        return "Range Column should be selected against all the Database Columns to be compared.";

                }
            }
            if (!somethingToCompareFound)
                return "At least one column should be selected for comparing.";

            


            return base.Validate();
        }

        /// <summary>
        /// Lays out the output block relative to the chosen cell and fills only the ranges not
        /// already set, so a reloaded formula keeps its own references. Example: with target A1,
        /// the connection string goes to B1, the column info to B2 over two rows and the header
        /// info to B4, and the formula result moves to B6.
        /// </summary>
        protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
        {
            if (connStrRange.EvaluatedValue is _Excel.Range)
            { }
            else
                connStrRange = RefEditValue.FromRange((range.Cells[1, 2] as Range), this, true, true);


            if (_ColumnInfoRange.EvaluatedValue is _Excel.Range)
            { }
            else
                _ColumnInfoRange = RefEditValue.FromRange(((Range)range.Cells[2, 2]).Resize[2, Math.Max(1, DbColumns.Count)], this, true, true);

            if (HeaderInfos.EvaluatedValue is _Excel.Range)
            { }
            else
                HeaderInfos = RefEditValue.FromRange(((Range)range.Cells[4, 2]).Resize[2, Math.Max(1, DbColumns.Count + 1)], this, true, true);

            range = (range.Cells[6, 2]) as Range;
            



            return null;
        }

        /// <summary>
        /// Widens the result by one column per database column plus one for the labels, and adds
        /// seven rows to the base height.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            
            base.GetResultSize(out height, out width);

            width = width + (DbColumns.Count + 1);
            height = height + 7;
        }
        




        /// <summary>
        /// Writes the layout chosen in OnTargetCellSelected into the sheet: the connection type,
        /// the connection string with a label to its left for a local connection, then one column
        /// per database column holding its name and type, labelled in the column to the left.
        /// Example: column info at B2 with columns Id and Name writes Id and Name into B2:C2, their
        /// types into B3:C3 and the labels into A2:A3.
        /// </summary>
        protected override void OnAccept()
        {
            var connTypeCell = connTypeRange.EvaluatedValue as Range;
            if (connTypeCell != null)
                CalculationHelper.SetCellValue(connTypeCell.Resize[1, 1], WritableName);

            // Only a local connection writes a connection-string cell.
            if (DbConfigName == LocalConnection)
            {
                var connStrCell = connStrRange.EvaluatedValue as Range;
                if (connStrCell != null)
                {
                    CalculationHelper.SetCellValue(connStrCell.Resize[1, 1], _LocalConnectionString);
                    connStrCell.Offset[0, -1].Value2 = "Connection String";
                    SetCellStyle(connStrCell, ValueStyle);
                    SetCellStyle(connStrCell.Offset[0, -1], LabelStyle);
                }


            }
            // Relies on ColumnInfoRange being a range by now; OnTargetCellSelected sets it when it
            // was empty.
            Range firstCell = _ColumnInfoRange.EvaluatedValue as Range;
            firstCell = firstCell.Resize[1, 1];
            int columnNum = 0;
            foreach (var column in DbColumns)
            {
                firstCell.Offset[0, columnNum].Value2 = column.DbColumnName;
                SetCellStyle(firstCell.Offset[0, columnNum], ValueStyle);
                firstCell.Offset[1, columnNum].Value2 = column.ColumnType;
                ++columnNum;



            }
            firstCell.Offset[0, -1].Value2 = "Column Name";
            SetCellStyle(firstCell.Offset[0, -1], LabelStyle);
            firstCell.Offset[1, -1].Value2 = "Column Type";
            SetCellStyle(firstCell.Offset[1, -1], LabelStyle);

           

            // Moves HeaderInfos to three rows below the first column-info cell and one column to
            // the right, one row high and as wide as the column count. Example: column info
            // starting at B2 gives a header range starting at C5.
            HeaderInfos = RefEditValue.FromRange(((Range)firstCell.Offset[3, Missing.Value].Cells[1, 2]).Resize[1, Math.Max(1, DbColumns.Count)], this, true, true);

            var headerInfosCell = (HeaderInfos.EvaluatedValue as Range).Resize[1, 1];
            headerInfosCell = headerInfosCell.Resize[1, 1];
            
        }

        /// <summary>
        /// Builds DeleteRowsFromTable.SK(type, connection string, SqlTable.SK(table), column info,
        /// data, Report.SK(...), Columns.SK(compare), Columns.SK(output), Headers.SK(...)).
        /// LoadExistingFormula reads the arguments back at the same positions, so the order must
        /// stay in step with it.
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;

            var sbFormula = new StringBuilder();

            sbFormula.Append("=");
            sbFormula.Append("DeleteRowsFromTable.SK");

            sbFormula.Append("(");

            // A type cell on the sheet is referenced; without one, the config name is embedded as
            // a quoted literal. The connection string follows the same rule, but only for a local
            // connection; otherwise an empty quoted string is passed.
            if (connTypeRange.EvaluatedValue is Range)
                sbFormula.Append(connTypeRange.FormulaText);
            else
                sbFormula.Append(WritableName.AsQuoted());


            sbFormula.Append(",");
            if (DbConfigName == LocalConnection)
            {
                 if (connStrRange.EvaluatedValue is Range)
                    sbFormula.Append(connStrRange.FormulaText);
                else
                    sbFormula.Append(_LocalConnectionString.AsQuoted());
            }
            else
                sbFormula.Append(string.Empty.AsQuoted());

            // With no table name the formula is left as it was.
            if (DbTableName == null) return;

            // A quoted schema and table such as "s"."t" is split into the two arguments "s","t";
            // LoadSqlTable joins them back with a dot.
            sbFormula.Append(",SqlTable.SK(").Append(DbTableName.Replace("\".\"", "\",\"")).Append(")");
            var firstCell = ColumnInfoRange.EvaluatedValue as Range;


            sbFormula.Append(",").Append(ColumnInfoRange.FormulaText);

            sbFormula.Append(",").Append(DataRange.FormulaText);
            var dataRange = DataRange.EvaluatedValue as Range;


            // Report.SK lists, for every compared column paired with a sheet column, the absolute
            // address of that sheet column's first data cell. Example: data B10:E20 with the pair
            // at sheet column index 2 gives D10.
            sbFormula.Append(",Report.SK(");

            bool first = true;
            foreach (var column in DbColumns)
                {
                    if (!string.IsNullOrEmpty(column.MatchingColumn) && column.IsCompare)
                    {
                        
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            sbFormula.Append(","); ;
                        }
                        var index = RangeColumns.IndexOf(RangeColumns.Where(x => (x.RangeColumnName == column.MatchingColumn)).FirstOrDefault());

                    sbFormula.Append(CalculationHelper.FullAddress(dataRange.Resize[1,1].Offset[0,index], true, true));
                    

                }
                }
            sbFormula.Append(")");
            sbFormula.Append(",");

            // Column-info cells are addressed by each column's position in DbColumns. compareCount
            // advances for every column, but only compared columns are emitted, which matches the
            // layout OnAccept writes. Example: DbColumns Id, Name, Qty with only Name and Qty
            // compared and the info at B2 gives C2 and D2.
            StringBuilder comaprecolumn = new StringBuilder();
            comaprecolumn.Append("Columns.SK(");

                int compareCount = 0;
                int actualCompareCount = 0;

                first = true;
                foreach (var comaprec in DbColumns)
                {
                    if (comaprec.IsCompare)
                    {
                        if (first)
                        {
                            first = false;
                        }
                        else
                        {
                            comaprecolumn.Append(","); ;
                        }
                        comaprecolumn.Append(CalculationHelper.FullAddress(firstCell.Resize[1, 1].Offset[0,compareCount], true, true));
                        actualCompareCount++;
                }
                compareCount++;
               }

                comaprecolumn.Append(")");
            string compareComaprecolumn = comaprecolumn.ToString();
            // With nothing compared, the argument is left empty between its commas.
            if (actualCompareCount > 0)
            {
                sbFormula.Append(compareComaprecolumn);
            }
            sbFormula.Append(",");

            comaprecolumn.Clear();
            comaprecolumn.Append("Columns.SK(");

            // The output list follows the same position rule as the compare list, using IsOutput.
            int outputCount = 0;
            int actualoutputCount = 0;

            first = true;
            foreach (var output in DbColumns)
            {
                if (output.IsOutput)
                {
                    if (first)
                    {
                        first = false;
                    }
                    else
                    {
                        comaprecolumn.Append(","); ;
                    }
                    comaprecolumn.Append(CalculationHelper.FullAddress(firstCell.Resize[1, 1].Offset[0, outputCount], true, true));
                    actualoutputCount++;
                }
                outputCount++;
            }

            comaprecolumn.Append(")");
          
            if (actualoutputCount > 0)
            {
                sbFormula.Append(comaprecolumn.ToString());
            }

            sbFormula.Append(",");
            comaprecolumn.Clear();


            var headerInfoCell = HeaderInfos.EvaluatedValue as Range;

            // Emits Headers.SK(0) without headers and Headers.SK(0,1) with headers, and
            // LoadExistingFormula treats a 1 in this list as headers on. The final parenthesis
            // closes DeleteRowsFromTable.SK.
            sbFormula.Append("Headers.SK(0");
            if (IsHeadersChecked)
                sbFormula.Append(",1)");
            else
                sbFormula.Append(")");
            sbFormula.Append(")");

            FormulaText = sbFormula.ToString();


        }





        
     
        /// <summary>
        /// Rebuilds the table name from SqlTable.SK's one or two string arguments, quoting each and
        /// joining two with a dot. The name is kept only if it appears in DbTablesList, so
        /// GetTables must run first; otherwise the table is cleared.
        /// </summary>
        private void LoadSqlTable(FunctionContextBase.LoadFormulaHelper loader)
        {
            string firststr;
            if (loader.ArgumentCount > 0)
                firststr = (loader.GetScalarArgumentValue(0,out tableRange, typeof(string), false) as string).AsQuoted();
            else
                return;

            if (loader.ArgumentCount == 2)
            {
                firststr =  firststr + "." + (loader.GetScalarArgumentValue(1, out tableRange, typeof(string), false) as string).AsQuoted();
               
              
            }
            if( DbTablesList.Contains(firststr))
            DbTableName = firststr;
            else
                DbTableName = "";

        }



        /// <summary>
        /// Restores the dialog from an existing formula, reading the arguments in the order
        /// UpdateFormula writes them. Unlike LoadFromSelection it does not raise initializing, so
        /// setters here query the database and rebuild previews as they are assigned. It returns
        /// early when the column-info range is missing or argument 2 is not SqlTable.SK.
        /// </summary>
        protected override void LoadExistingFormula(FunctionContextBase.LoadFormulaHelper loader)
        {
            Initialize();
            AllSelection = false;
            PopulateLists();
            string databaseType = loader.GetScalarArgumentValue(0, out connTypeRange, typeof(string), false) as string;
            if (connTypeRange == null)
                connTypeRange = RefEditValue.Empty(this);
            string dbConnStr = loader.GetScalarArgumentValue(1, out connStrRange, typeof(string), false) as string;
            // The connection is restored before GetTables below reads the table list.
            LoadConfigName(databaseType, dbConnStr);
            if (connStrRange == null)
                connStrRange = RefEditValue.Empty(this);
        

            string functionName;

            loader.GetRangeArgument(3, out _ColumnInfoRange);

            if (ColumnInfoRange == null)
            {
                ColumnInfoRange = RefEditValue.Empty(this);
                return;
            }

           

            // Tables must be loaded before LoadSqlTable, which accepts only names in this list;
            // its DbTableName assignment then loads DbColumns.
            GetTables();
            if( loader.GetFunctionArgument(2, out functionName))
            {
                switch (functionName)
                {
                    case "SqlTable.SK":
                        LoadSqlTable(loader.GetArgumentLoader(2));
                        break;
                  
                    default:
                        return;
                }
            }
            else
            {
                return;
            }

            // Assigned to the backing field, so no preview runs yet. The IsHeadersChecked setter
            // below, or the direct SetSheetPreviewAndInfo call, then builds RangeColumns and
            // re-pairs the columns by name.
            loader.GetRangeArgument(4, out _DataRange);

            var headers = loader.Headers;
            if (headers != null)
            {
                if (headers.Contains(1))
                    IsHeadersChecked = true;
                else
                    IsHeadersChecked = false;
            }
            else
                SetSheetPreviewAndInfo(100, false);
            string arg5, arg6;
            loader.GetFunctionArgument(5,out arg5);
            loader.GetFunctionArgument(6, out arg6);

            // Report.SK child i is paired with compare child i by position, and a pair is used
            // only when both lists have the same length. A report cell must lie in the data
            // range's first row and within its columns, and its offset from the range's first
            // column picks the sheet column. The first cell outside those bounds stops the loop,
            // so later pairs are not restored. Example: data B10:E20 and report cell D10 give
            // index 2.
            if (arg5 == "Report.SK")
            {
                var sheetRange = DataRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                var reportColumnArguments = loader.GetArgumentLoader(5).Arguments;
                var rangeColumnArguments = loader.GetArgumentLoader(4).Arguments;
                var dbColumnarguments = loader.GetArgumentLoader(6).Arguments;
                for (int numChild = 0; numChild < loader.GetArgumentLoader(5).ArgumentCount; ++numChild)
                {
                    var rangePtr = reportColumnArguments[numChild];
                    var dbColumnPtr = dbColumnarguments[numChild];
                     if (rangePtr != System.IntPtr.Zero && loader.GetArgumentLoader(5).ArgumentCount == loader.GetArgumentLoader(6).ArgumentCount)
                    {
                        // The formula text behind each argument node is turned back into a range
                        // so its position and value can be read.
                        var rangeColumn = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(rangePtr), this, true);
                        var rangeColumnEvaluated = rangeColumn.EvaluatedValue as Range;
                        int matchingColumnIndex = rangeColumnEvaluated.Column - sheetRange.Column;
                      
                        if ((matchingColumnIndex < 0 || matchingColumnIndex >= sheetRange.Columns.Count || rangeColumnEvaluated.Row != sheetRange.Row))
                        {
                            break;
                        }
                        else
                        {
                            var dbColumn = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(dbColumnPtr), this, true);
                            // The compare cell holds a database column name in the column-info
                            // row, and its value picks the DbColumn. If no name matches, IndexOf
                            // returns -1 and the pair is skipped.
                            var column = DbColumns.IndexOf(DbColumns.Where(x => (x.DbColumnName == (dbColumn.EvaluatedValue as Range).Value2 as string)).FirstOrDefault());

                            if (column >= 0)
                                this.DbColumns[column].MatchingColumn =  this.RangeColumns[matchingColumnIndex] .RangeColumnName; 
                        }
                       
                    }
                }
            }

            // Each compare argument is a column-info cell, and the database column whose name
            // equals that cell's text is marked as compared. The cell is resolved again for each
            // column tried, and the first match ends the search.
            var comparec = loader.GetArgumentLoader(6).Arguments;
            for (int numChild = 0; numChild < comparec.Length; ++numChild)
            {
                var rangePtr = comparec[numChild];
                if (rangePtr != System.IntPtr.Zero)
                {

                    foreach (var column in DbColumns)
                    {
                        var comparecolumn = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(rangePtr), this, true);
                        var comparecolumntValue = comparecolumn.EvaluatedValue as Range;
                        if (comparecolumntValue != null)
                        {
                            var compareColumnName = comparecolumntValue.Value2 as string;
                            if (column.DbColumnName == compareColumnName)
                            {
                                column.IsCompare = true;
                                break;
                            }

                        }

                    }
                }
            }
            // Output arguments are restored the same way, setting IsOutput instead.
            var outputcolumn = loader.GetArgumentLoader(7).Arguments;
            for (int numChild = 0; numChild < outputcolumn.Length; ++numChild)
            {
                var rangePtr = outputcolumn[numChild];
                if (rangePtr != System.IntPtr.Zero)
                {

                    foreach (var column in DbColumns)
                    {
                        var comparecolumn = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(rangePtr), this, true);
                        var comparecolumntValue = comparecolumn.EvaluatedValue as Range;
                        if (comparecolumntValue != null)
                        {
                            var compareColumnName = comparecolumntValue.Value2 as string;
                            if (column.DbColumnName == compareColumnName)
                            {
                                column.IsOutput = true;
                                break;
                            }

                        }

                    }
                }
            }

           

            // Notifies the bound views again after the flags were changed on individual columns.
            RaisePropertyChanged("IsHeadersChecked");
            RaisePropertyChanged("RangeColumns");
            RaisePropertyChanged("DbColumns");

        }

        

     

        _Excel.Range SelectedColumn;
        /// <summary>
        /// Selects the cell that names a sheet column: the header cell above the data when headers
        /// are on, or else the column's first data cell. The worksheet is selected first because
        /// Excel only selects cells on the active sheet. A negative index does nothing.
        /// </summary>
        internal void ShowColumn(int selectedIndex)
        {
            if (selectedIndex > -1)
            {
               var range = DataRange.EvaluatedValue as Range;
                if( IsHeadersChecked)
                SelectedColumn = range.Resize[1, 1].Offset[-1, selectedIndex];
                else
                SelectedColumn = range.Resize[1, 1].Offset[0, selectedIndex];

                SelectedColumn.Worksheet.Select();
                SelectedColumn.Select();
                

               
            }
        }

        /// <summary>
        /// Replacing the collection notifies views; adding or clearing items raises the
        /// collection's own change events instead.
        /// </summary>
        public ObservableCollection<DbColumn> DbColumns
        {
            get => _DbColumns;

            set
            {
                _DbColumns = value;
                RaisePropertyChanged("DbColumns");
            }
        }

        public ObservableCollection<RangeColumn> RangeColumns
        {
            get => _RangeColumns;

            set
            {
                _RangeColumns = value;
                RaisePropertyChanged("RangeColumns");
            }
        }

        private ObservableCollection<DbColumn> _DbColumns;
        /// <summary>
        /// SetSheetPreviewAndInfo adds to this field directly after assigning a new collection
        /// through RangeColumns.
        /// </summary>
        public ObservableCollection<RangeColumn> _RangeColumns;

        private bool _AllSelection = true;

        /// <summary>
        /// Applies the value to every column currently loaded; columns loaded later keep their own
        /// flags.
        /// </summary>
        public bool CompareAll
        {
            get
            {
                return _CompareAll;
            }
            set
            {
                _CompareAll = value;
                foreach (DbColumn column in DbColumns)
                {
                    column.IsCompare = _CompareAll;
                }
                RaisePropertyChanged("CompareAll");
            }

        }


        /// <summary>
        /// Works like CompareAll, but for the output flag.
        /// </summary>
        public bool OutputAll
        {
            get
            {
                return _OutputAll;
            }
            set
            {
                _OutputAll = value;
                foreach (DbColumn column in DbColumns)
                {
                    column.IsOutput = _OutputAll;
                }
                RaisePropertyChanged("OutputAll");
            }

        }
        public bool ShowPreview
        {
            get { return _ShowPreview; }
            set
            {
                _ShowPreview = value;
                RaisePropertyChanged("ShowPreview");

            }
        }

        /// <summary>
        /// Every assignment, even of the same value, rebuilds both previews because the header
        /// labels then come from different cells.
        /// </summary>
        public bool IsHeadersChecked
        {
            get
            {
                return _IsHeadersChecked;
            }

            set
            {

                _IsHeadersChecked = value;
                SetDBPreviewAndInfo(100, false);
                SetSheetPreviewAndInfo(100, false);
                RaisePropertyChanged("IsHeadersChecked");
            }
        }

        public bool AllSelection
        {
            get
            {
                return _AllSelection;
            }
            set
            {
                _AllSelection = value;

              RaisePropertyChanged();

            }
        }

        



        public class RangeColumn : PropertyChangedNotifier
        {

            private string _RangeColumnName;
          
            public string RangeColumnName
            {
                get
                {
                    return _RangeColumnName;
                }

                set
                {
                    _RangeColumnName = value;
                    // The escaped form is recomputed on every assignment, and null is escaped as
                    // an empty string.
                    EscapedRangeColumnName = DataFunctions.EscapeIdentifier(_RangeColumnName ?? string.Empty);
                    RaisePropertyChanged();
                }
            }
            
            public string EscapedRangeColumnName { get; private set; }
        }



        /// <summary>
        /// Describes one database column with its type, its compare and output flags, and its
        /// pairing to a sheet column. The database type is kept for cleaning the name when
        /// matching.
        /// </summary>
        public class DbColumn : PropertyChangedNotifier
        {
            PrilaNex.AppModel.DatabaseType _dbType;
            private string _DbColumnName;
            private string _RangeColumn;
            private string _ColumnType;
            private bool _IsCompare;
            private bool _IsOutput;
            private string _MatchingColumn;
            private List<string> _MatchingColumns;

            public DbColumn(DatabaseType dbType)
            {
                MatchingColumns = new List<string>();
                _MatchingColumn = string.Empty;
                _dbType = dbType;
            }

            public string DbColumnName
            {
                get
                {
                    return _DbColumnName;
                }

                set
                {
                    _DbColumnName = value;
                    RaisePropertyChanged();
                }
            }

            public string RangeColumn
            {
                get
                {
                    return _RangeColumn;
                }

                set
                {
                    _RangeColumn = value;
                    RaisePropertyChanged();
                }
            }

            public string ColumnType
            {
                get
                {
                    return _ColumnType;
                }

                set
                {
                    _ColumnType = value;
                    RaisePropertyChanged();
                }
            }

            public bool IsCompare
            {
                get
                {
                    return _IsCompare;
                }

                set
                {
                    _IsCompare = value;
                    RaisePropertyChanged();
                }
            }

            public bool IsOutput
            {
                get
                {
                    return _IsOutput;
                }

                set
                {
                    _IsOutput = value;
                    RaisePropertyChanged();
                }
            }

            public string MatchingColumn
            {
                get
                {
                    return _MatchingColumn;
                }

                set
                {
                    _MatchingColumn = value;
                    RaisePropertyChanged("MatchingColumn");
                }
            }

            public List<string> MatchingColumns
            {
                get
                {
                    return _MatchingColumns;
                }

                set
                {
                    _MatchingColumns = value;
                    RaisePropertyChanged();
                }
            }

            /// <summary>
            /// Replaces the list of choices with columnNames and picks the pairing. The backing
            /// field is reset first, then set through the property for each name that equals
            /// DbColumnName or matches the cleaned name via EqualsI, so the last match wins. With
            /// no match the pairing stays empty, which Validate rejects for a compared column.
            /// </summary>
            public void GetRangeColumnNames(List<string> columnNames)
            {
                MatchingColumns.Clear();
                _MatchingColumn = string.Empty;
                foreach (var column in columnNames)
                {
                    MatchingColumns.Add(column);
                    if (column == DbColumnName || column.EqualsI(DatabaseExplorerContext.CleanColumnName(DbColumnName, _dbType)))
                    {
                        MatchingColumn = column;
                       
                    }
                }
            }


        }

    }
    }
