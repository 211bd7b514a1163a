/*
 * Backs an Excel dialog that builds a =StoreFile.SK formula from a file-path range and a database
 * table name. When the dialog opens on a selection, LoadFromSelection asks for the file range
 * through RefEdit and then fills the table list. When it opens on an existing formula,
 * LoadExistingFormula reads the arguments back and keeps the table name only if that list contains
 * it. GetTables fills DbTablesList from CalculationHelper.GetTablesFromDatabase. UpdateFormula
 * writes FormulaText from FilePath and TableName, and Validate rejects an empty table name.
 */
using Microsoft.Office.Interop.Excel;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;

namespace PrilaNex.net
{
    internal class StoreFileContext : FunctionContextBase
    {
        /// <summary>
        /// True only while LoadFromSelection sets up fields, so GetTables and UpdateFormula return
        /// at once during that time.
        /// </summary>
        bool initializing = false;
        private string _Message;
        private RefEditValue _FilePath;
        private string _TableName;
        private string _GlobalError = string.Empty;
        private RefEditValue connStrRange = null;
        private RefEditValue connTypeRange = null;
        private RefEditValue tableRange = null;

        public StoreFileContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext, null)
        {

        }

        /// <summary>
        /// Resets the command, FilePath and TableName. PopulateLists must also run before
        /// GetTables, because GetTables calls Clear on DbTablesList, which PopulateLists creates.
        /// </summary>
        private void Initialize()
        {
            CalculationHelper.InitializeDbConnectionProvider();

            SelectTableCommand = new DelegateCommand(OnSelectTableCommandExecuted);
            FilePath = RefEditValue.Empty(this);
            TableName = string.Empty;
        }

        private void PopulateLists()
        {
            DbTablesList = new ObservableCollection<string>();
        }

        protected override void LoadFromSelection(Range selection)
        {
            initializing = true;

            // Defaults
            this.Initialize();
            PopulateLists();
            bool exportToFile;
            // CountA counts non-empty cells. An all-blank selection starts the range picker from
            // an empty value, and any other selection is offered as the starting range.
            if (((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
            {
                this._FilePath = RefEdit.SelectDataRange(
                    RefEditValue.Empty(this),
                    new RefEditWindow.Context("Select file to store", "Store File", RefEditMode.RawRange, 1, 1, false),
                    RefEdit.RequiredRange,
                    out exportToFile);
            }
            else
            {
                this._FilePath = RefEdit.SelectDataRange(
                    RefEditValue.FromRange(selection, this, true, true),
                    new RefEditWindow.Context("Select file to store", "Store File", RefEditMode.RawRange, 1, 1, false),
                    RefEdit.RequiredRange,
                    out exportToFile);
            }

            connTypeRange = RefEditValue.Empty(this);
            connStrRange = RefEditValue.Empty(this);
            // Cleared before OnConnectionConfigured so that its GetTables call is not skipped.
            initializing = false;

            this.OnConnectionConfigured();
        }

        public ObservableCollection<string> DbTablesList
        {
            get;
            set;
        }

        public DelegateCommand SelectTableCommand
        {
            get; private set;
        }
        private void OnSelectTableCommandExecuted(DelegateCommand command)
        {
            // The chosen name goes through the TableName setter, so the dialog is notified of the
            // change.
            DbTableWindow.Show(
                DbTablesList.ToList(),
                new Action<string>((t) => {
                    this.TableName = t;
                }));
        }

        public string Message
        {
            get { return _Message; }
            set
            {
                _Message = value;
                this.RaisePropertyChanged("Message");
            }
        }
        public string GlobalError
        {
            get { return _GlobalError; }
            set
            {
                _GlobalError = value;
                this.RaisePropertyChanged("GlobalError");
            }
        }
        public RefEditValue FilePath
        {
            get { return _FilePath; }
            set
            {
                _FilePath = value;
                RaisePropertyChanged("FilePath");
            }
        }
        public string TableName
        {
            get { return _TableName; }
            set
            {
                _TableName = value;
                RaisePropertyChanged("TableName");
            }
        }

        private void OnConnectionConfigured()
        {
            // Sets the backing field, so no TableName change notification is raised here.
            this._TableName = string.Empty;
            GetTables();
        }

        public void GetTables()
        {
            if(initializing)
            {
                return;
            }

            DbTablesList.Clear();
            string error;
            // Five column name and type pairs are passed with the other arguments to the helper.
            // The list is filled only when the helper reports no error; on error it stays empty
            // after the Clear above.
            List<string[]> columnDefinitions = new List<string[]>();
            columnDefinitions.Add(new string[] { "Id", "nvarchar" });
            columnDefinitions.Add(new string[] { "Name", "nvarchar" });
            columnDefinitions.Add(new string[] { "Compression", "nvarchar" });
            columnDefinitions.Add(new string[] { "Created", "float" });
            columnDefinitions.Add(new string[] { "Content", "varbinary" });
            List<string> tables = CalculationHelper.GetTablesFromDatabase("Application", "", columnDefinitions, out error);
            if(string.IsNullOrEmpty(error))
            {
                foreach(string t in tables)
                {
                    DbTablesList.Add(t);
                }
            }
        }

        protected override string Validate()
        {
            if(!string.IsNullOrEmpty(GlobalError))
            {
                return GlobalError;
            }
            
            // GlobalError takes precedence over this check. A null TableName is not equal to
            // string.Empty, so it passes on to base.Validate.
            if (this.TableName == string.Empty)
            {
                return "Table name Required";
            }
            return base.Validate();
        }

        public override void UpdateFormula()
        {
            if (initializing)
            {
                return;
            }
            var sb = new System.Text.StringBuilder();
            sb.Append("=StoreFile.SK(");
            // On a null FilePath or TableName, this returns without assigning FormulaText, so the
            // earlier formula text stays.
            if(this.FilePath == null)
            {
                return;
            }
            sb.Append(this.FilePath.FormulaText).Append(",");
            if(this.TableName == null)
            {
                return;
            }
            // Turns the quoted schema.table form into two arguments, e.g. "a"."b" becomes "a","b",
            // giving =StoreFile.SK(A1,"a","b").
            sb.Append(TableName.Replace("\".\"", "\",\""));
            sb.Append(")");
            this.FormulaText = sb.ToString();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();
            PopulateLists();

            if (loader.ArgumentCount > 0)
            {
                // The out variable is a new local that shadows the connStrRange field, so the
                // field is not assigned here.
                loader.GetRangeArgument(0, out var connStrRange);
                this._FilePath = connStrRange;
            }
            else return;
            if (this.FilePath == null)
            {
                this.FilePath = RefEditValue.Empty(this);
            }

            GetTables();

            string dbTableStr;
            if (loader.ArgumentCount > 1)
            {
                dbTableStr = loader.GetScalarArgumentValue(1, out tableRange, typeof(string), false) as string;
                dbTableStr = StringUtils.AsQuoted(dbTableStr);
            }
            else return;
            // The table is rebuilt only when there are exactly three arguments. Arguments 1 and 2
            // are each quoted and joined with ".", which reverses the Replace in UpdateFormula.
            // With two arguments the method returns, and TableName keeps the empty value set by
            // Initialize.
            if (loader.ArgumentCount == 3)
            {
                dbTableStr = dbTableStr + "." + StringUtils.AsQuoted(loader.GetScalarArgumentValue(2, out tableRange, typeof(string), false) as string);
            }
            else return;
            // A name missing from the fetched list becomes an empty string, which Validate then
            // reports as required.
            if (this.DbTablesList.Contains(dbTableStr))
            {
                this.TableName = dbTableStr;
            }
            else
            {
                TableName = "";
            }
        }
    }
}
