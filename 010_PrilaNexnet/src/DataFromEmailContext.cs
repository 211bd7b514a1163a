/*
 * Holds the state of the DataFromEmail.SK function builder dialog. It keeps the email file paths,
 * the choice of email properties and the headers flag, and turns them into formula text and cell
 * writes. Two lists, PropertyList (available) and SelectedPropertyList (chosen), exchange
 * PropertyItem objects, and each item's commands call back into this context to move itself.
 * Loading either from a selection or from an existing formula resets both lists and sets
 * initializing, which keeps UpdateFormula from rebuilding the formula while the lists are half
 * filled. OnAccept then writes file names, a file label and property headers around the result
 * cell.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
    class DataFromEmailContext : FunctionContextBase
    {
        #region Constructor

        public DataFromEmailContext(Range selection, System.IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }
        /// <summary>
        /// True while a load is in progress. UpdateFormula returns early while it is set.
        /// </summary>
        private bool initializing=false;

        private void initialize()
        {
            // Rebuilds the path argument, the available properties, an empty selection and the
            // clear command, so each load starts from the same state.
            FilePaths = new FilePathsArgument(this, () => { }, "Email Files (.eml;.msg)|*.eml;*.msg|All Files (*.*)|*.*");// last * is important to see files properly
            ResetPropertyList();
            _SelectedPropertyList = new ObservableCollection<PropertyItem>();
            ClearProperties = new DelegateCommand(OnClearPropertiesCommandExecuted);
        }

        protected override void LoadFromSelection(Range selection)
        {
            initializing = true;
            initialize();
            Microsoft.Office.Interop.Excel.Application application = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // If the selection cannot be read as a path, the dialog shows its own browse option
            // instead.
            if(!FilePaths.InterpretRangeAsPath(selection,true,true))
            {
                FilePaths.ShowBrowse = true;
            }
            // A new function starts with all eleven properties selected, in the order
            // ResetPropertyList adds them, and with headers turned on. The available list is left
            // empty.
            _SelectedPropertyList = new ObservableCollection<PropertyItem>(PropertyList);
            PropertyList.Clear();
            initializing = false;
            _IsHeadersChecked = true;
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            initialize();
            FilePaths.Load(loader);
            FilePaths.WriteFileNamesLabel = false;

            // Argument 1 must be a nested EmailDetails.SK call. Each of its string arguments is
            // moved from the available list to the selection, which keeps the two lists disjoint.
            if (loader.GetFunctionArgument(1, out string functionName) && functionName == "EmailDetails.SK")
            {
                LoadFormulaHelper argLoader = loader.GetArgumentLoader(1);
                int count = argLoader.Arguments.Count();
                if (count == 0) return;

                _SelectedPropertyList = new ObservableCollection<PropertyItem>();
                try
                {
                    for (int i = 0; i < count; i++)
                    {
                                                    string property = argLoader.GetScalarArgumentValue(i, out _, typeof(string)) as string;
                        if (string.IsNullOrEmpty(property))
                        {
                            // The first empty or non-string argument ends the load. The early
                            // returns here and below leave initializing set.
                            return;
                        }

                        int index = PropertyList.IndexOf(p => p.Name.EqualsI(property));
                        _SelectedPropertyList.Add(new PropertyItem(this, property));
                        PropertyList.RemoveAt(index);
                    }
                }
                catch
                {
                    return;
                }
            }
            else
            {

                return;
            }
            List<int> selectList = loader.Headers;
            if (selectList != null)
            {
                // Header index 0 is what UpdateFormula emits as Headers.SK(0) when headers are
                // checked.
                if (selectList.Contains(0))
                {
                    _IsHeadersChecked = true;
                }
            }
            initializing = false;
        }

        #endregion Constructor
        #region Arguments
        public FilePathsArgument FilePaths { get; private set; }

        private bool _IsHeadersChecked;
        public bool IsHeadersChecked
        {
            get
            {
                return _IsHeadersChecked;
            }

            set
            {
                _IsHeadersChecked = value;
                RaisePropertyChanged("IsHeadersChecked");
            }
        }

        public ObservableCollection<PropertyItem> PropertyList { get; } = new ObservableCollection<PropertyItem>();
        public bool ClearVisible
        {
            get
            {
                return SelectedPropertyList.Count != 0;
            }
        }
        public DelegateCommand ClearProperties { get; private set; }
        private void OnClearPropertiesCommandExecuted(DelegateCommand command)
        {
            ResetPropertyList();
            _SelectedPropertyList.Clear();
            RaisePropertyChanged("ClearVisible");
        }
        /// <summary>
        /// Restores the full fixed set of eleven property names. These names are passed to
        /// EmailDetails.SK as written.
        /// </summary>
        private void ResetPropertyList()
        {
            PropertyList.Clear();
            PropertyList.Add(new PropertyItem(this, "To"));
            PropertyList.Add(new PropertyItem(this, "From"));
            PropertyList.Add(new PropertyItem(this, "Subject"));
            PropertyList.Add(new PropertyItem(this, "Body"));
            PropertyList.Add(new PropertyItem(this, "TextBody"));
            PropertyList.Add(new PropertyItem(this, "HtmlBody"));
            PropertyList.Add(new PropertyItem(this, "AttachmentName"));
            PropertyList.Add(new PropertyItem(this, "AttachmentPath"));
            PropertyList.Add(new PropertyItem(this, "SentOn"));
            PropertyList.Add(new PropertyItem(this, "CC"));
            PropertyList.Add(new PropertyItem(this, "BCC"));
        }

        private ObservableCollection<PropertyItem> _SelectedPropertyList = new ObservableCollection<PropertyItem>();
        public ObservableCollection<PropertyItem> SelectedPropertyList
        {
            get
            {
                return _SelectedPropertyList;
            }

            set
            {
                if (_SelectedPropertyList != value)
                {
                    _SelectedPropertyList = value;
                    RaisePropertyChanged("_SelectedPropertyList");
                }
            }
        }

        /// <summary>
        /// Moves a property by name from the available list to the end of the selection. The
        /// selection order becomes the column order of the formula and the headers.
        /// </summary>
        public void AddSelectedProperty(string property)
        {
            SelectedPropertyList.Add(new PropertyItem(this, property));
            PropertyList.RemoveWhere(p => p.Name == property);
            RaisePropertyChanged("ClearVisible");
        }

        internal void RemoveSelectedProperty(PropertyItem property)
        {
            SelectedPropertyList.Remove(property);
            PropertyList.Add(property);
            RaisePropertyChanged("ClearVisible");
        }

        internal void ChangeOrderOfSelectedProperty(PropertyItem property)
        {
            SelectedPropertyList.Remove(property);
            PropertyList.Add(property);
            RaisePropertyChanged("ClearVisible");
        }
        #endregion Arguments

        #region Validation
        private string _Message;
        public string Message
        {
            get
            {
                return _Message;
            }
            set
            {
                _Message = value;
                RaisePropertyChanged("Message");
            }
        }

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
                RaisePropertyChanged("GlobalError");
            }
        }



        #endregion Validation

        #region Function Building

        /// <summary>
        /// Checks run in order, and only the first failure is reported. A global error comes first,
        /// then a missing file, then a file error, then an empty property selection, and only then
        /// the base checks.
        /// </summary>
        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(GlobalError))
                return GlobalError;
            if (!FilePaths.HasFile)
            {
                return "Please select a file";
            }
            if (!string.IsNullOrEmpty(FilePaths.FileError))
            {
                return FilePaths.FileError;
            }

            if (SelectedPropertyList.Count == 0)
                return "Select atleast one property";

            return base.Validate();
        }

        /// <summary>
        /// When no path cell is set yet, the path goes into the second row of the picked range, and
        /// the result moves two columns to the right. If B5 is picked, the path lands in B6 and the
        /// formula in D6. Otherwise the formula lands in B6. Either way, the row above the result
        /// is left for headers.
        /// </summary>
        protected override string OnTargetCellSelected(ref Range range)
        {
            int MinSizeOffset = 1;
            int PathOffset = 0;
            if (FilePaths.PathRange.EvaluatedValue == null)
            {
                PathOffset += 2;
                FilePaths.SetPathRangeInternal(RefEditValue.FromRange(range.Cells[2, 1], this, true, true));
            }
            range = range.Cells[MinSizeOffset + 1, PathOffset + 1];
            return null;
        }

        /// <summary>
        /// The result is two rows high, with one column per selected property and two extra columns
        /// when the file-name label is written. For example, three properties give 2x3, or 2x5 with
        /// the label.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = 2;
            width = SelectedPropertyList.Count();
            if (FilePaths.WriteFileNamesLabel) width += 2;
        }

        /// <summary>
        /// With path cell A1, properties To and Subject, and headers on, this builds
        /// =DataFromEmail.SK(A1,EmailDetails.SK("To","Subject"),Headers.SK(0)). With headers off,
        /// the last argument is Headers.SK().
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;
            StringBuilder sb = new StringBuilder();

            sb.Append("=DataFromEmail.SK(");

            sb.Append(FilePaths.PathRange.FormulaText).Append(",EmailDetails.SK(");

            bool first = true;
            foreach(PropertyItem p in SelectedPropertyList)
            {
                if (first)
                    first = false;
                else
                    sb.Append(",");
                sb.Append("\"").Append(p.Name).Append("\"");

            }
            sb.Append("),");

            sb.Append("Headers.SK(");
            if (IsHeadersChecked)
            {
                sb.Append("0");
            }
            sb.Append("))");
            FormulaText = sb.ToString();
        }
        #endregion Function Building

        #region Saving Changes
        protected override void OnAccept()
        {
            // Only the first cell of the path range is used as the anchor for writing labels and
            // file names.
            var range = FilePaths.PathRange.EvaluatedValue as Range;
            var targetRange = ReferenceCell;

            if (range != null)
            {
                range = range.Resize[1, 1];
                // The label goes above the path cell only if that row exists and the cell is
                // empty, so existing content is not overwritten.
                if (FilePaths.WriteFileNamesLabel && range.Row > 1 && range.Offset[-1].Value2 == null)
                {
                    range.Offset[-1].Value2 = FilePaths.HasMultipleFiles ? "Filenames" : "Filename";
                    SetCellStyle(range.Offset[-1], FunctionContextBase.LabelStyle);
                }
                if (FilePaths.WriteFileName)
                {
                    var app = ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application;
                    string saveFolder = app.ActiveWorkbook.FullName; ;
                    saveFolder = System.IO.Path.GetDirectoryName(saveFolder);
                    // Writes one file per row downward from the path cell. With relative paths,
                    // each row holds a RelativePath.SK formula relative to the active workbook's
                    // folder. Otherwise it holds the full path as a value.
                    foreach (string file in FilePaths.FileNames.Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.None))
                    {
                        if(FilePaths.UseRelativePath)
                        {
                            range.Formula= "=RelativePath.SK(\"" + PathHelper.RelativePath(file, saveFolder) + "\")";
                        }
                        else
                        range.Value = file;
                        SetCellStyle(range, FunctionContextBase.ValueStyle);
                        range = (range as dynamic).Cells[2, 1];
                    }
                }
            }
            if(IsHeadersChecked)
            {
                // Headers go in the row directly above the result cell, one per selected property
                // in selection order. This matches the row that OnTargetCellSelected leaves free.
                for (int i = 0; i < SelectedPropertyList.Count; i++)
                {
                    targetRange.Offset[-1, i].Value2 = SelectedPropertyList[i].Name;
                }
            }
        }

        /// <summary>
        /// For a new function with no file, this opens a browser instead of accepting. It uses the
        /// dialog's own browse command when ShowBrowse is set, and otherwise the path box of the
        /// current DataFromEmailWindow. It returns true only in that case.
        /// </summary>
        protected override bool OnAcceptCommandExecutedOverride()
        {
            if (IsNew && !FilePaths.HasFile)
            {
                if (FilePaths.ShowBrowse)
                {
                    FilePaths.BrowseFileCommand.Execute();
                }
                else
                {
                    (PrilaNexWindow.CurrentDialog as DataFromEmailWindow).pathRangeBox.Browse();
                }
                return true;
            }
            return false;
        }
        #endregion Saving Changes

        #region Description

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if (FilePaths != null && FilePaths.HasFile)
            {
                StringBuilder sb = new StringBuilder();
                // Lists only the base file names, one per line, under a single "File(s)" entry.
                foreach (string file in FilePaths.FileNames.Split(new string[] { System.Environment.NewLine }, System.StringSplitOptions.None))
                {
                sb.AppendAfterLine( System.IO.Path.GetFileName(file));
                }
                list.Add(new KeyValuePair<string, string>("File(s)", sb.ToString()));
            }
            return list;

        }
        #endregion Description

        #region Inner Classes
        /// <summary>
        /// A single instance moves between the available list and the selection. Its commands call
        /// back into the owning context, which does the moving and raises ClearVisible.
        /// </summary>
        internal class PropertyItem : PropertyChangedNotifier
        {
            public PropertyItem(DataFromEmailContext context, string propertyName) : this(context)
            {
                this._Name = propertyName;
            }
            private PropertyItem(DataFromEmailContext context)
            {
                DeleteItem = new DelegateCommand(OnDeleteItemCommandExecuted);
                AddSelectedProperty = new DelegateCommand(OnAddSelectedProperty);
                ChangeOrder = new DelegateCommand(OnChangeOrderCommandExecuted);
                this.context = context;
            }
            private DataFromEmailContext context;

            private string _Name;
            public string Name
            {
                get
                {
                    return _Name;
                }
                set
                {
                    _Name = value;
                    RaisePropertyChanged("Name");
                }
            }

            public DelegateCommand DeleteItem { get; private set; }

            private void OnDeleteItemCommandExecuted(DelegateCommand command)
            {
                context.RemoveSelectedProperty(this);
            }

            public DelegateCommand ChangeOrder { get; private set; }

            private void OnChangeOrderCommandExecuted(DelegateCommand command)
            {
                context.ChangeOrderOfSelectedProperty(this);
            }
            public DelegateCommand AddSelectedProperty { get; private set; }
            private void OnAddSelectedProperty(DelegateCommand command)
            {
                context.AddSelectedProperty(Name);
            }
            internal void Refresh()
            {
                RaisePropertyChanged("Name");
            }
        }
        #endregion Inner classes
    }
}
