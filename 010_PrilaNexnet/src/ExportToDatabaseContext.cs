/*
 * Backs the dialog that creates or edits an ExportToDatabase.SK worksheet formula, which sends a
 * worksheet range to a database table. A new function starts in LoadFromSelection and an existing
 * one in LoadExistingFormula; both fill DbColumns with the table's columns and RangeColumns with
 * one entry per input column, and SetColumnMappings links the two by case-insensitive name. While
 * initializing is set, GetTables, RefreshDbColumns, SetRangeColumns and UpdateFormula do nothing.
 * Validate checks the choices, OnTargetCellSelected and OnAccept place and write the helper cells,
 * and UpdateFormula builds formula text whose argument positions LoadExistingFormula reads back.
 */
namespace PrilaNex.net
{
    using Microsoft.Office.Interop.Excel;
    using PrilaNex.AppModel;
    using PrilaNex.net.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using System.Windows.Controls;
    using static DataFunctions;

    /// <summary>
    /// UI Context for the Export To Database function.
    /// </summary>
    internal class ExportToDatabaseContext : DatabaseFunctionContextBase
    {
        #region Private fields

        // Whether this object is in initialization phase
        private bool initializing;

        /// <summary>
        /// Backing field for DbTableName. Initialize assigns it directly, which skips the setter
        /// and so does not trigger RefreshDbColumns. LoadSqlTable stores the name with each part
        /// quoted.
        /// </summary>
        public string _DbTableName = "";

        /// <summary>
        /// Holds an operation name without its suffix, such as TableReplace or BatchReplace;
        /// GetActualOperation adds the "(Delete)" or "(NoTemp)" suffix when the formula is built.
        /// </summary>
        private string _Operation;

        /// <summary>
        /// Optional range written as the argument after BatchRange in the formula and read back
        /// only when the formula has more than twelve arguments.
        /// </summary>
        private RefEditValue _PredecessorRange;

        /// <summary>
        /// Empty means no connection problem; Validate reports this message before any other check.
        /// </summary>
        private string _ConnectionError = string.Empty;

        /// <summary>
        /// Set by RefreshDbColumns when the chosen table is not in DbTablesList; a non-empty value
        /// stops the column refresh.
        /// </summary>
        private string _TableError = string.Empty;

        private string _Message;

        /// <summary>
        /// Five-row block on the sheet with one column per written database column: name, type,
        /// nullable, value source and key. It is argument 3 of the formula, and the name row is
        /// what the Columns.SK arguments point at.
        /// </summary>
        private RefEditValue _ColumnInfoRange;

        /// <summary>
        /// The data range to export; its column count decides how many RangeColumns entries exist,
        /// and its first row holds the cells referenced by Report.SK.
        /// </summary>
        private RefEditValue _InputRange;

        /// <summary>
        /// Cell that holds the connection string. OnTargetCellSelected places it only when it is
        /// not already a range, and OnAccept writes it only for the local connection.
        /// </summary>
        private RefEditValue connStrRange;

        private RefEditValue _ReportRange;

        /// <summary>
        /// Range whose column count Validate compares with the number of batch keys; written as
        /// argument 11 only for BatchReplace.
        /// </summary>
        private RefEditValue _BatchRange;

        /// <summary>
        /// Cell that holds the operation when argument 4 of an existing formula is a reference. It
        /// stays null for a new function, in which case UpdateFormula writes the operation inline.
        /// </summary>
        private RefEditValue _OperationRange;

        /// <summary>
        /// Cell that holds the connection config name (argument 0); when it is a range,
        /// UpdateFormula references it instead of writing the name inline.
        /// </summary>
        private RefEditValue connTypeRange;

        /// <summary>
        /// Filled through out parameters by LoadSqlTable; with a two-part table name the second
        /// argument's range replaces the first.
        /// </summary>
        private RefEditValue tableRange;

        /// <summary>
        /// Columns of the target table. For an existing formula the stored order is kept and new
        /// columns are appended; entries marked MissingInDb remain in the list but are skipped when
        /// column-info offsets are counted.
        /// </summary>
        private System.Collections.ObjectModel.ObservableCollection<DbColumn> _DbColumns = new System.Collections.ObjectModel.ObservableCollection<DbColumn>();

        /// <summary>
        /// Entry i describes column i of the input range; SetRangeColumns keeps this position match
        /// when the range moves or is resized.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<RangeColumn> _RangeColumns = new System.Collections.ObjectModel.ObservableCollection<RangeColumn>();

        private bool _SelectAll;

        private bool _OutputAll;

        private bool _KeyAll;

        private bool _BatchAll;

        /// <summary>
        /// True only while the operation is BatchReplace; ShowBatchFn copies it to every DbColumn.
        /// </summary>
        private bool _ShowBatch;

        /// <summary>
        /// Whether the minimal-mode checkbox is shown; only MySql and PostgreSql with certain
        /// operations set it.
        /// </summary>
        private bool _ShowMinimalMode;

        private bool _IsHeadersChecked;

        /// <summary>
        /// Turns on the operation suffix for MySql and PostgreSql; LoadExistingFormula sets it when
        /// the stored operation carries a suffix.
        /// </summary>
        private bool _IsMinimalModeChecked;

        private string _MinimalModeText = "";

        /// <summary>
        /// Starts true, so a new function writes the Export_Status header row in OnAccept and adds
        /// 0 to the Headers.SK argument.
        /// </summary>
        private bool _CopyHeaders = true;

        /// <summary>
        /// Set by GetTables when the table list cannot be loaded and reset in
        /// AfterDbConfigNameChanged; while set, RefreshDbColumns keeps the connection error and
        /// reads no columns.
        /// </summary>
        private bool connectionErrorOccured = false;

        /// <summary>
        /// Columns read from the sheet when an existing formula is loaded; OnAccept uses its count
        /// to clear column-info cells left over when fewer columns are written now.
        /// </summary>
        private List<DbColumn> existingDbColumns;

        private Range SelectedColumn;

        /// <summary>
        /// When true, OnAccept leaves the operation cell alone so a formula there is not
        /// overwritten.
        /// </summary>
        private bool _HasFormulaInOperationsRange;

        #endregion

        /// <summary>
        /// Constructs a new instance of <see cref="ExportToDatabaseContext"/>.
        /// </summary>
        /// <param name="selection">The selection range.</param>
        /// <param name="formulaNodePtr">The handle to the function being edited, or the empty handle to insert a new function.</param>
        /// <param name="minimalContext">Whether the context supports only basic UI only in embedded mode.</param>
        public ExportToDatabaseContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        #region Initialisation

        /// <summary>
        /// Shared first step of LoadFromSelection and LoadExistingFormula. It loads the config
        /// names, wires the table command, resets the optional ranges and creates DbTablesList,
        /// which GetTables fills later. It does not clear DbColumns.
        /// </summary>
        private void Initialize()
        {
            //Load Databases 
            CalculationHelper.InitializeDbConnectionProvider();
            // Runs after the connection provider is initialized on the line above, which this call
            // depends on.
            this.DbConfigNames = DataFunctions.ConnectionProvider.GetDbConfigNames();

            // Wire up commands
            this.SelectTableCommand = new DelegateCommand(this.OnSelectTableCommandExecuted);

            // Initialize editable fields
            _DbTableName = string.Empty;
            // Empty values rather than null, so Validate can read BatchRange.EvaluatedValue and
            // UpdateFormula can read FormulaText of these ranges without a null reference.
            this.ReportRange = RefEditValue.Empty(this);
            this.BatchRange = RefEditValue.Empty(this);
            this.PredecessorRange = RefEditValue.Empty(this);

            // The lists
            this.DbTablesList = new System.Collections.ObjectModel.ObservableCollection<string>();
        }

        /// <summary>
        /// Picks the default operation for the current databaseType: UpdateOrInsert for MySql and
        /// PostgreSql, TableReplace for any other type. Assigning through the Operation property
        /// also updates the batch and minimal-mode display.
        /// </summary>
        private void UpdateSelectedOperation()
        {
            //set operation
            switch (this.databaseType)
            {
                case DatabaseType.MySql:
                case DatabaseType.PostgreSql:
                    this.Operation = "UpdateOrInsert";
                    break;
                default:
                    this.Operation = "TableReplace";
                    break;
            }
        }

        /// <summary>
        /// Path for a new function. The input range is chosen while initializing blocks the
        /// database and formula methods, then range columns, the connection ranges and the table
        /// list are set up in that order.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            // Keeps SetRangeColumns and the other guarded methods from running until the input
            // range has been chosen.
            this.initializing = true;

            // Initialize fields and lists with default values
            this.Initialize();

            // Must run before the operation calls below, since both switch on databaseType.
            UpdateDatabaseType();

            //Select all Database operations
            OperationsList = new System.Collections.ObjectModel.ObservableCollection<string>();
            AddOperationListTo(OperationsList);

            //Select the appropriate operation from Operations
            UpdateSelectedOperation();


            // Set the input range
            if (((Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                _InputRange = RefEdit.SelectDataRange(
                    RefEditValue.Empty(this),
                    new RefEditWindow.Context("Select range to be exported", "Export To Database", RefEditMode.AnyRange),
                    RefEdit.RequiredRange,
                    out _IsHeadersChecked);
            else
                _InputRange = RefEdit.SelectDataRange(
                    RefEditValue.FromRange(selection, this),
                    new RefEditWindow.Context("Select range to be exported", "Export To Database", RefEditMode.AnyRange),
                    RefEdit.RequiredRange,
                    out _IsHeadersChecked);

            // Cleared before SetRangeColumns, which would otherwise return without building any
            // entries.
            initializing = false;

            this.SetRangeColumns(null, false);

            this.connTypeRange = RefEditValue.Empty(this);
            this.connStrRange = RefEditValue.Empty(this);
            this.ColumnInfoRange = RefEditValue.Empty(this);

            // Loads the tables and rebuilds the operation list and default operation; with no
            // table chosen yet, RefreshDbColumns returns at once.
            this.AfterDbConfigNameChanged();
            // Marks every range column as selected; the mapping step inside SetRangeColumns ran
            // with autoMatch false and selected none.
            this.SelectAll = true;
        }

        /// <summary>
        /// Gets or sets the list of available tables in the selected database connection.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> DbTablesList { get; set; }

        /// <summary>
        /// Gets or sets the list of valid operations for the selected database type.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> OperationsList { get; set; }

        /// <summary>
        /// Appends without clearing, so callers pass a new or cleared list. MySql and PostgreSql
        /// get every DbOperation value in enum order; any other type gets only TableReplace,
        /// BatchReplace and InsertAll.
        /// </summary>
        private void AddOperationListTo(System.Collections.ObjectModel.ObservableCollection<string> operationsList)
        {

            switch (this.databaseType)
            {
                case DatabaseType.MySql:
                case DatabaseType.PostgreSql:
                    foreach (DataFunctions.DbOperation dbOp in Enum.GetValues(typeof(DataFunctions.DbOperation)))
                    {
                        operationsList.Add(dbOp.ToString());
                    }
                    break;

                default:
                    operationsList.Add(DataFunctions.DbOperation.TableReplace.ToString());
                    operationsList.Add(DataFunctions.DbOperation.BatchReplace.ToString());
                    operationsList.Add(DataFunctions.DbOperation.InsertAll.ToString());
                    break;
            }
        }

        /// <summary>
        /// Counts IsBatch flags across all DbColumns, MissingInDb entries included. Validate
        /// compares this with the BatchRange width; for example two batch keys against a
        /// three-column range fails.
        /// </summary>
        public int BatchColsChecked()
        {
            int i = 0;
            foreach (DbColumn dbCol in this.DbColumns)
            {
                if (dbCol.IsBatch)
                {
                    i++;
                }
            }
            return i;
        }

#endregion Initialisation

#region Commands

        /// <summary>
        /// Gets the command that opens a selection window for the name of the table to query.
        /// </summary>
        public DelegateCommand SelectTableCommand { get; private set; }

        /// <summary>
        /// The window receives a copy of the table names; the chosen name goes through the
        /// DbTableName setter, so the columns of that table are read at once.
        /// </summary>
        private void OnSelectTableCommandExecuted(DelegateCommand command)
        {
            // Launch table selector
            DbTableWindow.Show(this.DbTablesList.ToList(), t =>
            {
                //Set table
                this.DbTableName = t;
            });
        }
        
        /// <summary>
        /// The change notification fires only on a new value or while no operation is set, but the
        /// batch and minimal-mode display is recomputed on every assignment.
        /// </summary>
        public string Operation
        {
            get
            {
                return _Operation;
            }
            set
            {
                if ((Operation == null) || (this._Operation != value))
                {
                    this._Operation = value;
                    this.RaisePropertyChanged("Operation");
                }
                // Batch key controls are shown only for BatchReplace.
                if (this._Operation == "BatchReplace")
                {
                    this.ShowBatchFn(true);
                }
                else
                {
                    this.ShowBatchFn(false);
                }
                // The minimal-mode checkbox is offered only for MySql and PostgreSql, labelled by
                // operation: the replace operations use the "(Delete)" form and InsertAll the
                // "(NoTemp)" form in GetActualOperation. Other operations hide it.
                switch (this.databaseType)
                {
                    case DatabaseType.MySql:
                    case DatabaseType.PostgreSql:
                        switch(this._Operation)
                        {
                            case "BatchReplace":
                            case "TableReplace":
                                MinimalModeText = "Disable Minimal Changes Mode";
                                ShowMinimalMode = true;
                                break;
                            case "InsertAll":
                                MinimalModeText = "Disable Bulk Copy";
                                ShowMinimalMode = true;
                                break;
                            default:
                                ShowMinimalMode = false;
                                break;
                        }
                        break;
                    default:
                        ShowMinimalMode = false;
                        break;
                }
            }
        }

        /// <summary>
        /// Builds the operation text written to the formula. MySql and PostgreSql add a suffix only
        /// when minimal mode is checked, for example InsertAll becomes "InsertAll(NoTemp)" and
        /// UpdateOrInsert becomes "UpdateOrInsert(Delete)". Other database types always add it:
        /// TableReplace becomes "TableReplace(Delete)". Validate treats any result ending in ")" as
        /// not needing a key.
        /// </summary>
        private string GetActualOperation()
        {
            switch (this.databaseType)
            {
                case DatabaseType.MySql:
                case DatabaseType.PostgreSql:
                    if (this.IsMinimalModeChecked)
                    {
                        if (this.Operation != "InsertAll")
                        {
                            return this.Operation + "(Delete)";
                        }
                        else
                        {
                            return this.Operation + "(NoTemp)";
                        }
                    }
                    else
                    {
                        return this.Operation;
                    }
                default:
                    if (this.Operation == "BatchReplace" || this.Operation == "TableReplace")
                    {
                        return this.Operation + "(Delete)";
                    }
                    else if (this.Operation == "InsertAll")
                    {
                        return this.Operation + "(NoTemp)";
                    }
                    else
                    {
                        return this.Operation;
                    }
            }
        }

        public RefEditValue PredecessorRange
        {
            get
            {
                return this._PredecessorRange;
            }
            set
            {
                this._PredecessorRange = value;
                this.RaisePropertyChanged("PredecessorRange");
            }
        }

        /// <summary>
        /// On a real change the columns are refreshed before the notifications are raised, so views
        /// that react to DbColumns already see the new table's columns.
        /// </summary>
        public string DbTableName
        {
            get
            {
                return this._DbTableName;
            }
            set
            {
                if (this._DbTableName != value)
                {
                    this._DbTableName = value;
                    this.RefreshDbColumns();
                    this.RaisePropertyChanged("DbTableName");
                    RaisePropertyChanged("DbColumns");
                }
            }
        }

        public string Message
        {
            get
            {
                return this._Message;
            }
            set
            {
                this._Message = value;
                this.RaisePropertyChanged("Message");
            }
        }

        public string ConnectionError
        {
            get
            {
                return this._ConnectionError;
            }
            set
            {
                this._ConnectionError = value;
                this.RaisePropertyChanged("ConnectionError");
            }
        }

        public string TableError
        {
            get
            {
                return this._TableError;
            }
            set
            {
                this._TableError = value;
                this.RaisePropertyChanged("TableError");
            }
        }

        /// <summary>
        /// Raises no change notification, unlike the other range properties.
        /// </summary>
        public RefEditValue ColumnInfoRange
        {
            get
            {
                return this._ColumnInfoRange;
            }
            set
            {
                this._ColumnInfoRange = value;
            }
        }

        /// <summary>
        /// Captures the old range before replacing it so SetRangeColumns can shift the existing
        /// entries to the new position.
        /// </summary>
        public RefEditValue InputRange
        {
            get
            {
                return this._InputRange;
            }
            set
            {
                Range oldRange = this._InputRange?.EvaluatedValue as Range;
                this._InputRange = value;
                Range newRange = this._InputRange.EvaluatedValue as Range;
                // Keep the column mappings only if the range stays on the same sheet and row
                if (newRange == null || oldRange?.Worksheet.Name != newRange.Worksheet.Name || oldRange?.Row != newRange.Row)
                {
                    this.RangeColumns.Clear();
                }
                // Runs even after a clear; with an empty list it simply creates fresh entries for
                // every column.
                this.SetRangeColumns(oldRange, false);
                this.RaisePropertyChanged("IsHeadersChecked");
                this.RaisePropertyChanged("InputRange");
            }
        }

        public RefEditValue ReportRange
        {
            get
            {
                return this._ReportRange;
            }
            set
            {
                this._ReportRange = value;
                this.RaisePropertyChanged("ReportRange");
            }
        }

        public RefEditValue BatchRange
        {
            get
            {
                return this._BatchRange;
            }
            set
            {
                this._BatchRange = value;
                this.RaisePropertyChanged("BatchRange");
            }
        }

        public RefEditValue OperationRange
        {
            get
            {
                return this._OperationRange;
            }
            set
            {
                this._OperationRange = value;
                this.RaisePropertyChanged("OperationRange");
            }
        }

        /// <summary>
        /// Clears the error flag so the new connection is tried again, reloads tables and columns
        /// for the current table name, then rebuilds the operation list and resets the operation to
        /// the default for databaseType, discarding the previous choice.
        /// </summary>
        protected override void AfterDbConfigNameChanged()
        {
            this.connectionErrorOccured = false;
            this.DbColumns.Clear();
            this.GetTables();
            this.RefreshDbColumns();
            this.OperationsList.Clear();
            AddOperationListTo(OperationsList);
            UpdateSelectedOperation();
        }

        /// <summary>
        /// Normal is the default; DbKey marks a primary key column; MissingInDb marks a stored
        /// column absent from the table; NewInDb marks a table column absent from the stored list.
        /// </summary>
        public enum DbColumnStatus { Normal, DbKey, MissingInDb, NewInDb };

        /// <summary>
        /// One column of the input range: its header text, whether it is exported and the database
        /// column it is written to, chosen from MatchingDbColumns.
        /// </summary>
        public class RangeColumn : PropertyChangedNotifier
        {
            /// <summary>
            /// Passed to CleanColumnName when a header is matched automatically.
            /// </summary>
            private DatabaseType _dbType;

            /// <summary>
            /// Underlying storage for <see cref="IsSelected"/>.
            /// </summary>
            private bool _IsSelected;

            /// <summary>
            /// Underlying storage for <see cref="RangeColumnName"/>.
            /// </summary>
            private string _RangeColumnName;

            /// <summary>
            /// Underlying storage for <see cref="MatchingDbColumn"/>.
            /// </summary>
            private string _MatchingDbColumn;

            /// <summary>
            /// Underlying storage for <see cref="MatchingDbColumns"/>.
            /// </summary>
            private List<string> _MatchingDbColumns;

            public RangeColumn(DatabaseType dbType)
            {
                this.MatchingDbColumns = new List<string>();
                this._dbType = dbType;
            }

            /// <summary>
            /// Gets or sets a value indicating whether this object is selected in the main UI.
            /// </summary>
            public bool IsSelected
            {
                get
                {
                    return this._IsSelected;
                }

                set
                {
                    this._IsSelected = value;
                    this.RaisePropertyChanged("IsSelected");
                }
            }

            /// <summary>
            /// Gets or sets the name of the range column.
            /// </summary>
            public string RangeColumnName
            {
                get
                {
                    return this._RangeColumnName;
                }

                set
                {
                    this._RangeColumnName = value;
                    // The escaped form is recomputed on every name change; a null name is escaped
                    // as an empty string.
                    this.EscapedRangeColumnName = DataFunctions.EscapeIdentifier(this._RangeColumnName ?? string.Empty);
                    this.RaisePropertyChanged("RangeColumnName");
                }
            }

            public string EscapedRangeColumnName { get; private set; }

            public string MatchingDbColumn
            {
                get
                {
                    return this._MatchingDbColumn;
                }

                set
                {
                    this._MatchingDbColumn = value;
                    this.RaisePropertyChanged("MatchingDbColumn");
                }
            }

            public List<string> MatchingDbColumns
            {
                get
                {
                    return this._MatchingDbColumns;
                }

                set
                {
                    this._MatchingDbColumns = value;
                    this.RaisePropertyChanged("MatchingDbColumns");
                }
            }

            /// <summary>
            /// An existing match is looked up again in the case-insensitive columnSet, so "custid"
            /// becomes the table's "CustID" and a name no longer in the table becomes null. With no
            /// match and autoSelect set, the raw header is tried first, then its cleaned form, and
            /// the column is selected only if one is found. Fields are set directly and one
            /// notification is raised at the end.
            /// </summary>
            public void SetDbColumnNames(List<string> columns, bool autoSelect, Dictionary<string, string> columnSet)
            {

                this.MatchingDbColumns = columns;
                if (!String.IsNullOrEmpty(this._MatchingDbColumn))
                {
                    // A failed lookup sets matchedName to null, so the stale mapping is cleared
                    // rather than kept.
                    columnSet.TryGetValue(this._MatchingDbColumn, out string matchedName);
                    this._MatchingDbColumn = matchedName;
                }
                else if (autoSelect)
                {
                    this._MatchingDbColumn = null;
                    string cleanedName = DatabaseExplorerContext.CleanColumnName(this.RangeColumnName, this._dbType);

                    // The out targets the field itself, so a miss leaves it null and the cleaned
                    // name gets a second lookup.
                    if (!columnSet.TryGetValue(this.RangeColumnName, out this._MatchingDbColumn))
                    {
                        columnSet.TryGetValue(cleanedName, out this._MatchingDbColumn);
                    }
                    this.IsSelected = !string.IsNullOrEmpty(this._MatchingDbColumn);
                }
                RaisePropertyChanged("MatchingDbColumn");
            }
        }


        /// <summary>
        /// A column of the target table, filled either from the database in RefreshDbColumns or
        /// from the column-info cells in LoadExistingFormula. IsOutput, IsKey and IsBatch become
        /// the output, key and batch key arguments of the formula.
        /// </summary>
        public class DbColumn : PropertyChangedNotifier
        {
            /// <summary>
            /// Underlying storage for <see cref="DbColumnName"/>.
            /// </summary>
            private string _DbColumnName;

            /// <summary>
            /// Underlying storage for <see cref="ColumnType"/>.
            /// </summary>
            private string _ColumnType;

            /// <summary>
            /// Underlying storage for <see cref="Nullable"/>.
            /// </summary>
            private string _Nullable;

            /// <summary>
            /// Underlying storage for <see cref="ValueSource"/>.
            /// </summary>
            private string _ValueSource;

            /// <summary>
            /// Underlying storage for <see cref="Key"/>.
            /// </summary>
            private string _Key;

            /// <summary>
            /// Underlying storage for <see cref="IsOutput"/>.
            /// </summary>
            private bool _IsOutput;

            /// <summary>
            /// Underlying storage for <see cref="IsKey"/>.
            /// </summary>
            private bool _IsKey;

            /// <summary>
            /// Underlying storage for <see cref="IsBatch"/>.
            /// </summary>
            private bool _IsBatch;

            /// <summary>
            /// Mirrors the context's ShowBatch so each row's batch checkbox follows the operation.
            /// </summary>
            private bool _ShowBatch;
            private DbColumnStatus _Status;

            /// <summary>
            /// Gets or sets the name of a column.
            /// </summary>
            public string DbColumnName
            {
                get
                {
                    return this._DbColumnName;
                }

                set
                {
                    this._DbColumnName = value;
                    this.RaisePropertyChanged("DbColumnName");
                }
            }

            /// <summary>
            /// Gets or sets the type of a column.
            /// </summary>
            public string ColumnType
            {
                get
                {
                    return this._ColumnType;
                }

                set
                {
                    this._ColumnType = value;
                    this.RaisePropertyChanged("ColumnType");
                }
            }

            /// <summary>
            /// Gets or sets a boolean value indicating if it is nullable.
            /// </summary>
            public string Nullable
            {
                get
                {
                    return this._Nullable;
                }

                set
                {
                    this._Nullable = value;
                    this.RaisePropertyChanged("Nullable");
                }
            }

            /// <summary>
            /// Gets or sets the column's value source.
            /// </summary>
            public string ValueSource
            {
                get
                {
                    return this._ValueSource;
                }

                set
                {
                    this._ValueSource = value;
                    this.RaisePropertyChanged("ValueSource");
                }
            }

            /// <summary>
            /// Gets or sets the column's key type.
            /// </summary>
            public string Key
            {
                get
                {
                    return this._Key;
                }

                set
                {
                    this._Key = value;
                    this.RaisePropertyChanged("Key");
                }
            }


            /// <summary>
            /// Gets or sets a value indicating whether this object is an output in main UI.
            /// </summary>
            public bool IsOutput
            {
                get
                {
                    return this._IsOutput;
                }

                set
                {
                    this._IsOutput = value;
                    this.RaisePropertyChanged("IsOutput");
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether this object is a key in main UI.
            /// </summary>
            public bool IsKey
            {
                get
                {
                    return this._IsKey;
                }

                set
                {
                    this._IsKey = value;
                    this.RaisePropertyChanged("IsKey");
                }
            }

            /// <summary>
            /// Gets or sets a value indicating whether this object is a batch key in main UI.
            /// </summary>
            public bool IsBatch
            {
                get
                {
                    return this._IsBatch;
                }
                set
                {
                    this._IsBatch = value;
                    this.RaisePropertyChanged("IsBatch");
                }
            }

            public bool ShowBatch
            {
                get { return _ShowBatch; }
                set
                {
                    _ShowBatch = value;
                    this.RaisePropertyChanged("ShowBatch");
                }
            }

            public DbColumnStatus Status
            {
                get { return _Status; }
                set
                {
                    _Status = value;
                    RaisePropertyChanged("Status");
                }
            }

            public bool IsEnabled
            {
                get { return _IsEnabled; }
                set
                {
                    _IsEnabled = value;
                    RaisePropertyChanged("IsEnabled");
                }
            }

            /// <summary>
            /// Columns start enabled.
            /// </summary>
            private bool _IsEnabled = true;
        }

        /// <summary>
        /// Does nothing while initializing. The list is cleared before the query, so on a failure
        /// it stays empty and the error message plus connectionErrorOccured make RefreshDbColumns
        /// skip reading columns.
        /// </summary>
        public void GetTables()
        {
            if (this.initializing)
            {
                return;
            }
            this.DbTablesList.Clear();

            // Get list of tables
            List<string> tables;

            string errorMessage;
            // The progress window is disposed when the using block ends, whether the query returns
            // or throws.
            using(LongOperationWindow.Show("Opening database connection", false, this.GetWindow()))
            {
                tables = CalculationHelper.GetTablesFromDatabase(this.WritableName, this.WritableConnStr, out errorMessage);
            }
            if (string.IsNullOrEmpty(errorMessage))
            {
                foreach (string t in tables)
                {
                    this.DbTablesList.Add(t);
                }
                this.ConnectionError = string.Empty;
            }
            else
            {
                this.ConnectionError = errorMessage;
                this.connectionErrorOccured = true;
            }
        }

        /// <summary>
        /// Copies the flag to the context and to each column now in DbColumns.
        /// </summary>
        private void ShowBatchFn(bool toggle)
        {
            this.ShowBatch = toggle;
            foreach (DbColumn dbcol in DbColumns)
            {
                dbcol.ShowBatch = toggle;
            }
        }

#endregion Commands

#region General properties and commands

        /// <summary>
        /// Reads the columns of the selected table (as defined by <see cref="DbTableName"/>) from the database.
        /// </summary>
        public void RefreshDbColumns()
        {
            // Nothing is read while initializing or before a table is chosen.
            if (this.initializing || string.IsNullOrEmpty(this.DbTableName))
            {
                return;
            }

            // The table is checked case-insensitively against DbTablesList. After a connection
            // failure the list is empty, so the check is skipped rather than blaming the table.
            if (this.connectionErrorOccured || this.DbTablesList.Contains(this.DbTableName, StringComparer.InvariantCultureIgnoreCase))
                this.TableError = "";
            else
                this.TableError = "Table " + this.DbTableName + " does not exist.";

            if (this.connectionErrorOccured)
            {
                return;
            }
            // Cleared here so a message from a previous table does not block the new one.
            this.ConnectionError = string.Empty;

            if (!string.IsNullOrEmpty(this.TableError))
            {
                return;
            }

            // Keyed case-insensitively so stored names from the sheet match the database names
            // regardless of case.
            var dbColumns = new Dictionary<string, DbColumn>(StringComparer.InvariantCultureIgnoreCase);
            var dbColumnsSet = new List<string>();

            // Get definitions of columns
            using (ExpressionValue result = new ExpressionValue())
                {
                string errorMessage;
                using (ExpressionValue names = new ExpressionValue()) using (ExpressionValue operation = new ExpressionValue())
                {
                    bool success;
                    using (LongOperationWindow.Show("Getting list of columns", true, this.GetWindow()))
                    {
                        success = this.GetColumnsInfo(this.DbTableName, names, operation, result, out errorMessage);
                    }
                    if (success)
                    {
                        // i holds the number of result rows; row 0 is skipped by starting j at 1,
                        // so a result with 4 rows gives 3 columns. Result columns 0 to 4 are name,
                        // type, nullable, value source and key.
                        int rows = result.Cols, i = result.Rows;
                        for (int j = 1; j < i; j++)
                        {
                            DbColumn dbCol = new DbColumn();
                            string val = result.GetArrayCellValue(j,0) as string;
                            dbCol.DbColumnName = val;
                            val = result.GetArrayCellValue(j,1) as string;
                            dbCol.ColumnType = val;
                            val = result.GetArrayCellValue(j,2) as string;
                            dbCol.Nullable = val;
                            val = result.GetArrayCellValue(j,3) as string;
                            dbCol.ValueSource = val;
                            val = result.GetArrayCellValue(j, 4) as string;
                            dbCol.Key = val;
                            // A primary key column is marked DbKey and, for a new function only,
                            // preselected as a key so Validate finds one.
                            if (dbCol.Key.EqualsI("Primary"))
                            {
                                dbCol.Status = DbColumnStatus.DbKey;
                                if (IsNew)
                                    dbCol.IsKey = true;
                            }
                            // Dictionary.Add throws if two columns share a name ignoring case.
                            dbColumns.Add(dbCol.DbColumnName, dbCol);
                            dbColumnsSet.Add(dbCol.DbColumnName);
                        }
                    }
                    else
                    {
                        // An empty message becomes "Unknown error." so ConnectionError is
                        // non-empty and the merge below is skipped.
                        this.ConnectionError = string.IsNullOrEmpty(errorMessage) ? "Unknown error." : errorMessage;
                    }
                }
            }

            // A new function takes the table's columns in table order. An existing one keeps its
            // stored order, swaps each stored entry for the fresh one or marks it MissingInDb,
            // then appends unlisted columns as NewInDb unless they are keys. Example: stored A,B
            // and table B,C give A (MissingInDb), B, C (NewInDb).
            if (string.IsNullOrEmpty(this.ConnectionError))
            {
                if (this.IsNew)
                {
                    this.DbColumns.Clear();
                    foreach (string name in dbColumnsSet)
                    {
                        this.DbColumns.Add(dbColumns[name]);
                    }
                }
                else
                {
                    for (int i = 0; i < this.DbColumns.Count; ++i)
                    {
                        DbColumn column;
                        if (dbColumns.TryGetValue(this.DbColumns[i].DbColumnName, out column))
                        {
                            // The fresh object replaces the stored one, so flags set on the old
                            // entry are not carried over; LoadExistingFormula sets them afterwards
                            // on these objects.
                            this.DbColumns[i] = column;
                        }
                        else
                        {
                            this.DbColumns[i].Status = DbColumnStatus.MissingInDb;
                        }
                    }
                    foreach (string name in dbColumnsSet.Except(this.DbColumns.Select(s => s.DbColumnName), StringComparer.InvariantCultureIgnoreCase))
                    {
                        this.DbColumns.Add(dbColumns[name]);
                        if (DbColumns.Last().Status != DbColumnStatus.DbKey)
                            this.DbColumns.Last().Status = DbColumnStatus.NewInDb;
                    }
                }

                // Range columns are matched again; automatic matching is used only for a new
                // function.
                this.SetColumnMappings(this.IsNew);
            }
        }

        /// <summary>
        /// Brings RangeColumns in line with the current input range while keeping each entry on its
        /// worksheet column. Starting further right drops leading entries, starting further left
        /// inserts blank ones, then the end is trimmed or padded. Example: old B:D moved to D:F
        /// removes two entries, keeps the one for D and pads back to three.
        /// </summary>
        public void SetRangeColumns(Range oldRange, bool autoMatch)
        {
            // if the data range has not been setup yet, don't do anything
            if (this.initializing || this.InputRange == null || this.InputRange.IsBlank)
            {
                return;
            }

            // A reference that does not evaluate to a range leaves the entries unchanged.
            Range rangeColumns = this.InputRange.EvaluatedValue as Range;
            if (rangeColumns == null)
            {
                return;
            }

            if (oldRange != null)
            {
                if (oldRange.Column < rangeColumns.Column)
                {
                    this.RangeColumns.RemoveRange(0, Math.Min(this.RangeColumns.Count, rangeColumns.Column - oldRange.Column));
                }
                // When the range starts further left, one entry per added column is inserted at
                // the front.
                int newColumns = rangeColumns.Column >= oldRange.Column ? 0 : Math.Min(oldRange.Column - rangeColumns.Column, rangeColumns.Columns.Count);
                for (int i = 0; i < newColumns; ++i)
                {
                    this.RangeColumns.Insert(0, new RangeColumn(databaseType));
                }
            }

            // After the shift, the list is trimmed or padded at the end to the exact column count
            // of the new range.
            int newColumnCount = rangeColumns.Columns.Count;
            while (this.RangeColumns.Count > newColumnCount)
            {
                this.RangeColumns.RemoveAt(this.RangeColumns.Count - 1);
            }
            while (this.RangeColumns.Count < newColumnCount)
            {
                this.RangeColumns.Add(new RangeColumn(databaseType));
            }

            this.SetRangeColumnNames(rangeColumns, newColumnCount);
            this.SetColumnMappings(autoMatch);
        }

        /// <summary>
        /// Without headers the names are Column1, Column2 and so on. With headers, range[0, i + 1]
        /// is the cell one row above the first row of the range, so headers are expected directly
        /// above the data.
        /// </summary>
        private void SetRangeColumnNames(Range range, int colCount)
        {
            for (int i = 0; i < colCount; ++i)
            {
                var rangeColumn = this.RangeColumns[i];
                rangeColumn.RangeColumnName = !this.IsHeadersChecked ? FormattableString.Invariant($"Column{i + 1}") : CalculationHelper.CellRangeToVisualStr(range[0, i + 1]);
            }
        }

        /// <summary>
        /// Sets the column mappings for <see cref="RangeColumns"/> and <see cref="DbColumns"/>.
        /// </summary>
        /// <param name="autoMatch">A value indicating whether to automatically select matching columns.</param>
        private void SetColumnMappings(bool autoMatch)
        {
            // Every DbColumn is offered, MissingInDb ones included; ToDictionary throws if two
            // names are equal ignoring case.
            var dbColumnNames = this.DbColumns.Select(c => c.DbColumnName).ToList();
            var columnSet = dbColumnNames.ToDictionary(c => c, c => c, StringComparer.InvariantCultureIgnoreCase);
            foreach (var range in this.RangeColumns)
            {
                range.SetDbColumnNames(dbColumnNames, autoMatch, columnSet);
            }            
        }

        /// <summary>
        /// Returns the first failing check's message in this order: connection, table, operation,
        /// key, batch width, column mapping, then the base checks.
        /// </summary>
        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(this.ConnectionError))
            {
                return this.ConnectionError;
            }

            if (this.DbTableName == string.Empty)
            {
                return "Table name Required";
            }

            if (this.Operation == null || this.Operation == string.Empty)
            {
                return "Operation not been set";
            }

            bool atLeastOneKeySelected = false;
            foreach (DbColumn dbCol in this.DbColumns)
            {
                if (dbCol.IsKey)
                {
                    atLeastOneKeySelected = true;
                }
            }

            // A key column is required only for an operation text without a suffix. Any database
            // other than MySql or PostgreSql always gets a suffix and never needs a key; MySql
            // UpdateOrInsert without minimal mode does.
            if (!atLeastOneKeySelected && !this.GetActualOperation().EndsWith(")"))
            {
                return "Key Not Set";
            }

            if (this.Operation == "BatchReplace")
            {
                // Checked only when BatchRange evaluates to a range; an empty BatchRange passes.
                Range batchRangeColumns = this.BatchRange.EvaluatedValue as Range;
                if (batchRangeColumns != null && batchRangeColumns.Columns.Count != this.BatchColsChecked())
                {
                    return "Number of columns in Batch Range did not match number of Batch Keys";
                }
            }


            // Only columns that still exist in the table can be targets; a selected range column
            // whose match is null or a MissingInDb column fails here.
            var dbColumns = new HashSet<string>(this.DbColumns.Where(c => c.Status != DbColumnStatus.MissingInDb).Select(c => c.DbColumnName), StringComparer.InvariantCultureIgnoreCase);

            foreach (var rangeColumn in this.RangeColumns)
            {
                if (rangeColumn.IsSelected && !dbColumns.Contains(rangeColumn.MatchingDbColumn))
                {
                    return "Range columns should be mapped to existing database columns.";
                }
            }

# endregion General properties and commands

# region Build UI

            return base.Validate();
        }

        /// <summary>
        /// Lays out the helper cells from the top-left of the chosen range and moves the result
        /// cell down. With the range at A1: connection string in B1, column info in B2 down to row
        /// 6 with one column per DbColumn (at least one), result in B9. Ranges already set by a
        /// loaded formula are kept.
        /// </summary>
        protected override string OnTargetCellSelected(ref Range range)
        {
            //set connection String
            if (!(this.connStrRange.EvaluatedValue is Range))
            {
                this.connStrRange = RefEditValue.FromRange((Range)range.Cells[1, 2], this);
            }
            //set ColumnInfo
            if (!(this.ColumnInfoRange.EvaluatedValue is Range))
            {
                this.ColumnInfoRange = RefEditValue.FromRange(((Range)range.Cells[2, 2]).Resize[5, Math.Max(1, DbColumns.Count)], this);
            }
            //set target cell
            range = (Range)range.Cells[9, 2];
            return null;
        }

        /// <summary>
        /// Adds one column per database column plus one and eight rows; for four columns the width
        /// grows by 5 and the height by 8, matching the B-column, row-9 layout of
        /// OnTargetCellSelected.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            base.GetResultSize(out height, out width);
            width += DbColumns.Count + 1;
            height += 8;
        }

        #endregion

        #region Save to Excel

        /// <summary>
        /// Writes the cells the formula refers to: config name, the local connection string with
        /// its label, the operation text and the column-info block with row labels in the column to
        /// its left. When CopyHeaders is set it also writes a header row above ReferenceCell.
        /// </summary>
        protected override void OnAccept()
        {
            // Set the connection type
            Range connectionTypeRange = this.connTypeRange.EvaluatedValue as Range;
            if (connectionTypeRange != null)
            {
                CalculationHelper.SetCellValue(connectionTypeRange.Resize[1, 1], this.WritableName);
            }

            // Set the connection string
            if (this.DbConfigName == LocalConnection)
            {
                Range connectionStringRange = this.connStrRange.EvaluatedValue as Range;
                if (connectionStringRange != null)
                {
                    CalculationHelper.SetCellValue(connectionStringRange.Resize[1, 1], _LocalConnectionString);
                    // The label goes one cell to the left, so the connection string cell cannot be
                    // in the first sheet column.
                    connectionStringRange.Offset[0, -1].Value2 = "Connection String";
                    this.SetCellStyle(connectionStringRange, ValueStyle);
                    this.SetCellStyle(connectionStringRange.Offset[0, -1], LabelStyle);
                }
            }

            // Set the Operation 
            if (this.OperationRange != null && !this.HasFormulaInOperationsRange && this.Operation != null)
            {
                Range operationRange = this.OperationRange.EvaluatedValue as Range;
                if (operationRange != null)
                {
                    operationRange = operationRange.Resize[1, 1];
                    operationRange.set_Value(Type.Missing, GetActualOperation());
                }    
            }

            // Set the ColumnInfoRange
            Range columnInfoRange = this.ColumnInfoRange.EvaluatedValue as Range;
            // Reduced to its top-left cell so each Offset below addresses a single cell.
            columnInfoRange = columnInfoRange.Resize[1, 1];
            int i = 0;
            foreach (DbColumn dbCol in this.DbColumns)
            {
                // MissingInDb columns are skipped and i advances only for written ones, so the
                // block is packed; UpdateFormula uses the same packed index.
                if (dbCol.Status != DbColumnStatus.MissingInDb)
                {
                    columnInfoRange.Offset[0, i].Value2 = dbCol.DbColumnName;
                    this.SetCellStyle(columnInfoRange.Offset[0, i], ValueStyle);
                    columnInfoRange.Offset[1, i].Value2 = dbCol.ColumnType;
                    columnInfoRange.Offset[2, i].Value2 = dbCol.Nullable;
                    columnInfoRange.Offset[3, i].Value2 = dbCol.ValueSource;
                    columnInfoRange.Offset[4, i].Value2 = dbCol.Key;
                    i += 1;
                }
            }

            // When a reloaded formula had more columns than are written now, the leftover block is
            // cleared. Example: six stored and four written clears five rows by two columns
            // starting at offset 4.
            if (existingDbColumns != null && existingDbColumns.Count > i)
            {
                // clear out excess columns on re-use
                Range extraColumns = columnInfoRange
                    .Offset[0, i]
                    .Resize[5, existingDbColumns.Count - i];
                extraColumns.ClearContents();
                extraColumns.ClearFormats();
            }
            columnInfoRange.Offset[0, -1].Value2 = "Column Name";
            this.SetCellStyle(columnInfoRange.Offset[0, -1], LabelStyle);
            columnInfoRange.Offset[1, -1].Value2 = "Column Type";
            this.SetCellStyle(columnInfoRange.Offset[1, -1], LabelStyle);
            columnInfoRange.Offset[2, -1].Value2 = "Nullable";
            this.SetCellStyle(columnInfoRange.Offset[2, -1], LabelStyle);
            columnInfoRange.Offset[3, -1].Value2 = "Value Source";
            this.SetCellStyle(columnInfoRange.Offset[3, -1], LabelStyle);
            columnInfoRange.Offset[4, -1].Value2 = "Key";
            this.SetCellStyle(columnInfoRange.Offset[4, -1], LabelStyle);

            // Writes Export_Status above ReferenceCell and the output column names to its right in
            // DbColumns order, so ReferenceCell cannot be in the first row.
            if (CopyHeaders)
            {
                // Set the header columns'
                Range headerColumns = this.ReferenceCell.Resize[1, 1].Offset[-1, 0];
                headerColumns.Value2 = "Export_Status";
                i = 0;
                foreach (DbColumn dbCol in this.DbColumns)
                {
                    if (dbCol.Status != DbColumnStatus.MissingInDb && dbCol.IsOutput)
                    {
                        headerColumns.Offset[0, i + 1].Value2 = dbCol.DbColumnName;
                        i += 1;
                    }
                }
            }
        }

        #endregion Save to Excel

        #region Formula

        /// <summary>
        /// Builds the formula in argument order: connection name, connection string, SqlTable.SK,
        /// column info, operation, input range, Report.SK, Columns.SK, output, key and batch key
        /// Columns.SK, batch range, predecessor and Headers.SK. An early return leaves FormulaText
        /// with its previous value.
        /// </summary>
        public override void UpdateFormula()
        {
            if (this.initializing)
            {
                return;
            }

            StringBuilder sb = new StringBuilder();
            StringBuilder columns = new StringBuilder();

            sb.Append("=ExportToDatabase.SK(");

            // A connection-type cell is referenced so the formula follows that cell; otherwise the
            // name is written inline.
            if (connTypeRange.EvaluatedValue is Range)
                sb.Append(connTypeRange.FormulaText);
            else 
                sb.Append(this.WritableName.AsQuoted());
            sb.Append(",");
            // A connection string is passed only for the local connection; any other config gets
            // an empty quoted string in this position.
            if (DbConfigName == LocalConnection)
            {
                if (connStrRange.EvaluatedValue is Range)
                {
                    sb.Append(connStrRange.FormulaText);
                }
                else
                {
                    sb.Append(_LocalConnectionString.AsQuoted());
                }
            }
            else
            {
                sb.Append(String.Empty.AsQuoted());
            }
    
            if (string.IsNullOrEmpty(this.DbTableName))
            {
                return;
            }
            // The separator between quoted parts is turned into an argument separator, so a
            // two-part name becomes two arguments of SqlTable.SK, the form LoadSqlTable reads
            // back.
            sb.Append(",").Append("SqlTable.SK(").Append(this.DbTableName.Replace("\".\"","\",\"")).Append(")");
            // The reference spans five rows and as many columns as OnAccept writes, which excludes
            // MissingInDb columns.
            var columnInfoStr = RefEditValue.FromRange((this.ColumnInfoRange.EvaluatedValue as Range).Resize[5, this.DbColumns.Where(c => c.Status != DbColumnStatus.MissingInDb).Count()], this);
            sb.Append(",").Append(columnInfoStr.FormulaText);
            
            if (this.Operation == null)
            {
                return;
            }

            // With no operation cell the operation text is written inline; otherwise the cell is
            // referenced, even if it holds a formula.
            if (this.OperationRange == null)
            {
                sb.Append(",").Append(this.GetActualOperation().AsQuoted());
            }
            else
            {
                sb.Append(",").Append(this.OperationRange.FormulaText);
            }
            

            sb.Append(",").Append(this.InputRange.FormulaText);

            // The RefRange doesn't need stored separately, but it makes for easier reading.

            Range refRange = (this.InputRange.EvaluatedValue as Range).Resize[1, 1];
            sb.Append(",Report.SK(");
            columns.Append(",Columns.SK(");

            int iRange = 0;
            bool firstOne = true;

            // Maps each written column name to its packed index among non-MissingInDb columns, the
            // index OnAccept used when writing names.
            var dbColumnDict = this.DbColumns.Where(c => c.Status != DbColumnStatus.MissingInDb).Select((c, ind) => Tuple.Create(c, ind)).ToDictionary(t => t.Item1.DbColumnName, t => t.Item2, StringComparer.InvariantCultureIgnoreCase);
            Range colRange2 = (this.ColumnInfoRange.EvaluatedValue as Range).Resize[1, 1];

            // iRange counts every range column, selected or not, so Report offsets match input
            // positions while Columns offsets use packed indexes. Example: A selected as Id, B
            // unselected, C selected as Name, with DbColumns Id, Old (MissingInDb), Name gives
            // Report offsets 0 and 2 and Columns offsets 0 and 1.
            foreach (RangeColumn rangeCol in this.RangeColumns)
            {
                if (rangeCol.IsSelected)
                {
                    if (firstOne)
                    {
                        firstOne = false;
                    }
                    else
                    {
                        sb.Append(",");
                        columns.Append(",");
                    }

                    // Stops if a selected range column has no MatchingDbColumn or maps to a
                    // column that is not written; Validate rejects that case before a formula is
                    // accepted.
                    if (rangeCol.MatchingDbColumn == null || !dbColumnDict.TryGetValue(rangeCol.MatchingDbColumn, out int colIndex))
                    {
                        return;
                    }
                    columns.Append(RefEditValue.FromRange(colRange2.Offset[0, colIndex], this).FormulaText);
                    sb.Append(RefEditValue.FromRange(refRange.Offset[0, iRange], this).FormulaText);
                }
                iRange += 1;
            }
            columns.Append(")");
            string columnRow = columns.ToString();

            sb.Append(")");
            sb.Append(columnRow);
            sb.Append(",");
            columns.Clear();
            columns.Append("Columns.SK(");
            firstOne = true;
            int j = 0, k = 0;
            // j counts only written columns, so each output reference lands on the column-info
            // cell OnAccept wrote for that column.
            foreach (DbColumn dbCol in this.DbColumns)
            {
                if (dbCol.Status != DbColumnStatus.MissingInDb)
                {
                    if (dbCol.IsOutput)
                    {
                        if (firstOne)
                        {
                            firstOne = false;
                        }
                        else
                        {
                            columns.Append(",");
                        }

                        columns.Append(RefEditValue.FromRange(colRange2.Offset[0, j], this).FormulaText);
                        k += 1;
                    }
                    j += 1;
                }
            }
            columns.Append(")");
            string outputCol = columns.ToString();
            // With no output columns the empty Columns.SK is dropped and the argument is left
            // blank.
            if (k > 0)
                sb.Append(outputCol);
            sb.Append(",");
            columns.Clear();
            columns.Append("Columns.SK(");

            //Append Keys if any
            int keyNum = 0;
            k = 0;
            firstOne = true;
            foreach (DbColumn dbCol in this.DbColumns)
            {
                if (dbCol.Status != DbColumnStatus.MissingInDb)
                {
                    if (dbCol.IsKey)
                    {
                        if (firstOne)
                        {
                            firstOne = false;
                        }
                        else
                        {
                            columns.Append(",");
                        }

                        // keyNum is the packed index of the column, the same counting as the
                        // output loop.
                        columns.Append(RefEditValue.FromRange(colRange2.Offset[0, keyNum], this).FormulaText);
                        k += 1;
                    }
                    keyNum += 1;
                }
            }
            columns.Append(")");
            string keyCol = columns.ToString();
            if (k > 0)
                sb.Append(keyCol);
            sb.Append(",");
            columns.Clear();

            //Append BatchKeys if any
            if (this.Operation == "BatchReplace")
            {
                columns.Append("Columns.SK(");
                keyNum = 0;
                k = 0;
                firstOne = true;
                foreach (DbColumn dbCol in this.DbColumns)
                {
                    // MissingInDb columns are skipped and not counted, like in the keys loop, so
                    // the offset stays packed.
                    if (dbCol.Status == DbColumnStatus.MissingInDb)
                        continue;
                    if (dbCol.IsBatch)
                    {
                        if (firstOne)
                        {
                            firstOne = false;
                        }
                        else
                        {
                            columns.Append(",");
                        }

                        columns.Append(CalculationHelper.FullAddress(colRange2.Resize[1, 1].Offset[0, keyNum]));
                        k += 1;
                    }
                    keyNum += 1;
                }
                columns.Append(")");
                string batchKeyCol = columns.ToString();
                if (k > 0)
                    sb.Append(batchKeyCol);
                sb.Append(",");
                //Append BatchRange if anyrange
                if (BatchRange != null && BatchRange.FormulaText != string.Empty)
                {
                    sb.Append(this.BatchRange.FormulaText);
                }
                sb.Append(",");
            }
            else
                sb.Append(",,");

            //Append PredecessorRange if any
            if (this.PredecessorRange != null && this.PredecessorRange.FormulaText != string.Empty)
            {
                sb.Append(PredecessorRange.FormulaText);
            }
            sb.Append(",");

            //Append Headers where 0 => Copy Headers, 1=> Column Names
            sb.Append("Headers.SK(").Append(this.CopyHeaders ? this.IsHeadersChecked ? "0,1" : "0" : this.IsHeadersChecked ? "1" : "").Append(")");

            sb.Append(")");
            this.FormulaText = sb.ToString();
        }

        #endregion Formula

        #region Load from Formula
        /// <summary>
        /// Reads one or two scalar arguments, quotes each and joins them with a dot. With no
        /// arguments the table is left unset; any argument after the second is ignored. Setting
        /// DbTableName starts the column refresh.
        /// </summary>
        private void LoadSqlTable(LoadFormulaHelper loader)
        {
            string table;
            if (loader.ArgumentCount > 0)
                table = (loader.GetScalarArgumentValue(0, out this.tableRange, typeof(string)) as string).AsQuoted();
            else
                return;
            if (loader.ArgumentCount == 2)
                table += "." + (loader.GetScalarArgumentValue(1, out this.tableRange, typeof(string)) as string).AsQuoted();
            this.DbTableName = table;
        }
        /// <summary>
        /// Edit path; reads arguments by the same positions UpdateFormula writes. Order matters:
        /// stored columns are read into DbColumns before the table is set, so RefreshDbColumns
        /// merges them with the live table, and the flags are marked last on the merged objects.
        /// Loading stops early without column info or a SqlTable.SK table argument.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            // Initialize fields and lists with default values
            this.Initialize();

            //Set ConnectionKey and connStr
            string connKey = loader.GetScalarArgumentValue(0, out this.connTypeRange, typeof(string)) as string;
            if (this.connTypeRange == null)
            {
                this.connTypeRange = RefEditValue.Empty(this);
            }
            // LoadConfigName gets both values and picks the config; connStrRange is replaced by an
            // empty value afterwards if the argument was no cell.
            var connStr = loader.GetScalarArgumentValue(1, out this.connStrRange, typeof(string)) as string;
            LoadConfigName(connKey, connStr);
            if (this.connStrRange == null)
            {
                this.connStrRange = RefEditValue.Empty(this);
            }
            // Argument 3 is the column-info block; without it nothing past the connection is
            // loaded.
            loader.GetRangeArgument(3, out this._ColumnInfoRange);
            if (this.ColumnInfoRange == null)
            {
                this.ColumnInfoRange = RefEditValue.Empty(this);
                return;
            }
            else
            {
                Range columnInfoRange = this.ColumnInfoRange.EvaluatedValue as Range;

                this.existingDbColumns = new List<DbColumn>();
                if (columnInfoRange != null)
                {
                    for (int i = 1; i <= columnInfoRange.Columns.Count; i += 1)
                    {
                        DbColumn dbCol = new DbColumn();
                        string val = (columnInfoRange[1, i] as Range).Value2 as string;
                        dbCol.DbColumnName = val;
                        val = (columnInfoRange[2, i] as Range).Value2 as string;
                        dbCol.ColumnType = val;
                        // Nullable is read as a boolean cell value; anything that is not a boolean
                        // becomes "FALSE".
                        dbCol.Nullable = (((columnInfoRange[3, i] as Range).Value2 as bool?) ?? false) ? "TRUE" : "FALSE";
                        dbCol.ValueSource = (columnInfoRange[4, i] as Range).Value2 as string;
                        dbCol.Key = (columnInfoRange[5, i] as Range).FormulaArray as string;
                        if (dbCol.Key.EqualsI("Primary"))
                        {
                            dbCol.Status = DbColumnStatus.DbKey;
                        }
                        this.existingDbColumns.Add(dbCol);
                        // Stored columns enter DbColumns in sheet order, which RefreshDbColumns
                        // keeps; existingDbColumns keeps the count for OnAccept.
                        this.DbColumns.Add(dbCol);
                    }
                }
            }

            // Tables are loaded before the table is set so RefreshDbColumns can check that the
            // table exists.
            this.GetTables();

            string funcStr;
            // Argument 2 must be a SqlTable.SK call; anything else stops loading with the
            // operation and ranges not set.
            if (loader.GetFunctionArgument(2, out funcStr))
            {
                switch (funcStr)
                {
                    case "SqlTable.SK":
                        this.LoadSqlTable(loader.GetArgumentLoader(2));
                        break;
                    default:
                        return;
                }
            }
            else
            {
                return;
            }

            //Load Operations
            OperationsList = new System.Collections.ObjectModel.ObservableCollection<string>();

            AddOperationListTo(OperationsList);
            // The suffix is stripped and turns minimal mode on, for example "TableReplace(Delete)"
            // becomes TableReplace with the checkbox set, so GetActualOperation can rebuild the
            // same text.
            string loadedOperation = (loader.GetScalarArgumentValue(4, out this._OperationRange, typeof(string), true) as string);
            if (loadedOperation.EndsWith("(Delete)")){
                this.IsMinimalModeChecked = true;
                loadedOperation = Comparisons.RemoveSuffix(loadedOperation, "(Delete)");
            }          
            else if (loadedOperation.EndsWith("(NoTemp)"))
            {
                this.IsMinimalModeChecked = true;
                loadedOperation = Comparisons.RemoveSuffix(loadedOperation, "(NoTemp)");
            }
            // Matched case-insensitively against the operations allowed for the database type. An
            // unknown value adds a placeholder entry to the list and leaves Operation as it was.
            string selectedOperation = OperationsList.FirstOrDefault(c => string.Equals(c, loadedOperation, StringComparison.OrdinalIgnoreCase));
            if (selectedOperation == null)
            {
                OperationsList.Add("Invalid Operation Type");
            }
            else
            {
                this.Operation = selectedOperation;
            }
            if (OperationRange != null)
            {
                Range operationRange = OperationRange.EvaluatedValue as Range;
                // A reference that does not evaluate to a range, or a cell holding a formula,
                // marks the cell as formula-driven so OnAccept will not overwrite it.
                if (operationRange == null || CalculationHelper.Has_Formula(operationRange))
                {
                    this.HasFormulaInOperationsRange = true;
                }
                else
                {
                    this.HasFormulaInOperationsRange = false;
                }    
            }
            else
            {
                this.HasFormulaInOperationsRange = false;
            }

            //Load InputRange
            loader.GetRangeArgument(5,out this._InputRange);


            //Load Header info
            var headers = loader.Headers;
            // A formula without Headers.SK turns both headers and copied headers off.
            this._IsHeadersChecked = headers?.Contains(1) ?? false;
            this._CopyHeaders = headers?.Contains(0) ?? false;

            this.SetRangeColumns(null, false);

            //Read Arguments
            string report, columnFuncnName;
            string outputColsName;
            string keyColsName;
            string batchKeyColsName;
            loader.GetFunctionArgument(6, out report);
            loader.GetFunctionArgument(7, out columnFuncnName);
            loader.GetFunctionArgument(8, out outputColsName);
            loader.GetFunctionArgument(9, out keyColsName);
            loader.GetFunctionArgument(10, out batchKeyColsName);

            // Read main arguments
            loader.GetRangeArgument(11, out this._BatchRange);

            // The predecessor argument exists only when the formula has more than twelve
            // arguments.
            if (loader.ArgumentCount > 12)
            {
                loader.GetRangeArgument(12, out this._PredecessorRange);
            }
            // Built after the merge, so the flags below are set on the same objects DbColumns now
            // holds; lookups ignore case.
            var dbColumnDict = this.DbColumns.ToDictionary(c => c.DbColumnName, StringComparer.InvariantCultureIgnoreCase);
            //Check For Report
            if (report == "Report.SK" && columnFuncnName == "Columns.SK")
            {
                Range InputCols = this.InputRange.EvaluatedValue as Range;
                IntPtr[] rangeColArr = loader.GetArgumentLoader(6).Arguments;
                IntPtr[] rangeRowArr = loader.GetArgumentLoader(7).Arguments;

                for (int i = 0; i < loader.GetArgumentLoader(6).ArgumentCount; i += 1)
                {
                    IntPtr rangeCol = rangeColArr[i];
                    IntPtr rangeRow = rangeRowArr[i];
                    if (rangeCol != IntPtr.Zero && loader.GetArgumentLoader(6).ArgumentCount == loader.GetArgumentLoader(7).ArgumentCount)
                    {
                        Range range = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(rangeCol), this).EvaluatedValue as Range;
                        int colNum = range.Column - InputCols.Column;
                        // A Report cell outside the first row of the input, or outside its
                        // columns, ends the loop, leaving later pairs unmapped.
                        if (range.Row == InputCols.Row && -1 < colNum && colNum < InputCols.Columns.Count)
                        {
                            string rangeColStr = range.Value2 as string;
                            if (range != null)
                            {
                                //Find the column in ColumnInfo
                                Range colRange = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(rangeRow), this).EvaluatedValue as Range;
                                if (colRange != null)
                                {
                                    string colRow = colRange.Value2 as string;
                                    if (dbColumnDict.TryGetValue(colRow ?? "", out var col))
                                    {
                                        RangeColumns[colNum].MatchingDbColumn = col.DbColumnName;
                                    }
                                    // The range column is selected even when the name in the
                                    // column-info cell matches no database column.
                                    RangeColumns[colNum].IsSelected = true;
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
            }

            //Mark Output Columns
            foreach (IntPtr cellRangePtr in loader.GetArgumentLoader(8).Arguments)
            {
                if (cellRangePtr != IntPtr.Zero)
                {
                    Range cellRange = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(cellRangePtr), this).EvaluatedValue as Range;
                    if (cellRange != null)
                    {
                        string cellValue = cellRange.Value2 as string;
                        if (dbColumnDict.TryGetValue(cellValue ?? "", out var col))
                        {
                            col.IsOutput = true;
                        }
                    }
                }
            }

            //Mark Key Columns
            foreach (IntPtr cellRangePtr in loader.GetArgumentLoader(9).Arguments)
            {
                if (cellRangePtr != IntPtr.Zero)
                {
                    Range cellRange = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(cellRangePtr), this).EvaluatedValue as Range;
                    if (cellRange != null)
                    {
                        string cellValue = cellRange.Value2 as string;
                        if (dbColumnDict.TryGetValue(cellValue ?? "", out var col))
                        {
                            col.IsKey = true;
                        }
                    }
                }
            }

            //Mark Batch Key Columns
            foreach (IntPtr cellRangePtr in loader.GetArgumentLoader(10).Arguments)
            {
                if (cellRangePtr != IntPtr.Zero)
                {
                    foreach (DbColumn dbcol in this.DbColumns)
                    {
                        Range cellRange = RefEditValue.FromFormulaText(WindowContext.Handler._formulaNodeFormula(cellRangePtr), this).EvaluatedValue as Range;
                        if (cellRange != null)
                        {
                            string cellValue = cellRange.Value2 as string;
                            if (dbColumnDict.TryGetValue(cellValue ?? "", out var col))
                            {
                                col.IsBatch = true;
                            }
                        }
                    }    
                }
            }

            // These ranges were filled through out parameters, which bypass the setters, so their
            // notifications are raised here.
            if (Operation == "BatchReplace" && BatchRange != null)
            {
                RaisePropertyChanged("BatchRange");

            }
            if (PredecessorRange != null)
            {
                RaisePropertyChanged("PredecessorRange");
            }

            //Update UI
            this.RaisePropertyChanged("IsHeadersChecked");
            this.RaisePropertyChanged("RangeColumns");
            this.RaisePropertyChanged("DbColumns");

        }

        #endregion Load from Formula

        /// <summary>
        /// Selects the header cell above the input range, or the first data cell, of the given
        /// column; -1 selects nothing. The sheet is activated first because Excel selects a range
        /// only on the active sheet.
        /// </summary>
        internal void ShowColumn(int selectedIndex)
        {
            if (selectedIndex > -1)
            {
                Range range = this.InputRange.EvaluatedValue as Range;
                if (this.IsHeadersChecked)
                {
                    this.SelectedColumn = range.Resize[1, 1].Offset[-1, selectedIndex];
                }
                else
                {
                    this.SelectedColumn = range.Resize[1, 1].Offset[0, selectedIndex];
                }
                this.SelectedColumn.Worksheet.Select();
                this.SelectedColumn.Select();
            }
        }

        public bool HasFormulaInOperationsRange
        {
            get { return _HasFormulaInOperationsRange; }
            set
            {
                _HasFormulaInOperationsRange = value;
                RaisePropertyChanged("HasFormulaInOperationsRange");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<DbColumn> DbColumns
        {
            get
            {
                return this._DbColumns;
            }
            set
            {
                this._DbColumns = value;
                this.RaisePropertyChanged("DbColumns");
            }
        }

        public System.Collections.ObjectModel.ObservableCollection<RangeColumn> RangeColumns
        {
            get { return _RangeColumns; }
            set
            {
                _RangeColumns = value;
                RaisePropertyChanged("RangeColumns");
            }
        }
        
        /// <summary>
        /// Pushes the value to every range column; the getter returns the last value set, not a
        /// state derived from the entries.
        /// </summary>
        public bool SelectAll
        {
            get
            {
                return _SelectAll;
            }
            set
            {
                _SelectAll = value;
                foreach (RangeColumn dbCol in RangeColumns)
                {
                    dbCol.IsSelected = _SelectAll;
                }
                RaisePropertyChanged("SelectAll");
            }
        }

        /// <summary>
        /// Sets IsOutput on every column, MissingInDb ones included.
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
                foreach (DbColumn dbCol in DbColumns)
                {
                    dbCol.IsOutput = _OutputAll;
                }
                RaisePropertyChanged("OutputAll");
            }
        }

        /// <summary>
        /// Sets IsKey on every column, MissingInDb ones included, so Validate then finds a key.
        /// </summary>
        public bool KeyAll
        {
            get
            {
                return _KeyAll;
            }
            set
            {
                _KeyAll = value;
                foreach (DbColumn dbCol in DbColumns)
                {
                    dbCol.IsKey = _KeyAll;
                }
                RaisePropertyChanged("KeyAll");
            }
        }

        /// <summary>
        /// Sets IsBatch on every column; BatchColsChecked then equals the full column count.
        /// </summary>
        public bool BatchAll
        {
            get
            {
                return _BatchAll;
            }
            set
            {
                _BatchAll = value;
                foreach (DbColumn dbCol in DbColumns)
                {
                    dbCol.IsBatch = _BatchAll;
                }
                RaisePropertyChanged("BatchAll");
            }
        }

        public bool ShowBatch
        {
            get { return _ShowBatch; }
            set
            {
                _ShowBatch = value;
                RaisePropertyChanged("ShowBatch");
            }
        }

        public bool ShowMinimalMode
        {
            get { return _ShowMinimalMode; }
            set
            {
                _ShowMinimalMode = value;
                RaisePropertyChanged("ShowMinimalMode");
            }
        }

        public string MinimalModeText
        {
            get
            {
                return _MinimalModeText;
            }
            set
            {
                _MinimalModeText = value;
                RaisePropertyChanged("MinimalModeText");
            }
        }

        /// <summary>
        /// Renames the range columns to headers or ColumnN names; existing mappings are kept rather
        /// than matched again.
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
                Range rangeColumns = this.InputRange.EvaluatedValue as Range;
                if (rangeColumns != null)
                {
                    this.SetRangeColumnNames(rangeColumns, rangeColumns.Columns.Count);
                }
                RaisePropertyChanged("IsHeadersChecked");
            }
        }

        public bool IsMinimalModeChecked
        {
            get { return _IsMinimalModeChecked; }
            set
            {
                _IsMinimalModeChecked = value;
                RaisePropertyChanged("IsMinimalModeChecked");
            }
        }

        public bool CopyHeaders
        {
            get
            {
                return _CopyHeaders;
            }
            set
            {
                _CopyHeaders = value;
                RaisePropertyChanged("CopyHeaders");
            }
        }
    }
}
