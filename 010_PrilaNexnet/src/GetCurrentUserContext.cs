/*
 * Drives a dialog that builds a worksheet formula calling GetCurrentUser.SK with a chosen list of
 * user properties and an optional header row. Six fixed property names start in PropertyList
 * (available) and move to SelectedPropertyList (chosen) through each item's commands.
 * LoadFromSelection or LoadExistingFormula fills both lists, and the initializing flag keeps
 * UpdateFormula from rewriting FormulaText meanwhile. UpdateFormula, GetResultSize and
 * OnTargetCellSelected read the selected list and IsHeadersChecked, and OnAccept writes the
 * property names as headers in the row above the reference cell.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    class GetCurrentUserContext : FunctionContextBase
    {
        /// <summary>
        /// Properties still available to pick; ResetPropertyList refills it with six names, and
        /// picking one removes it from here.
        /// </summary>
        public ObservableCollection<PropertyItem> PropertyList { get; } = new ObservableCollection<PropertyItem>();

        private string _GlobalError = string.Empty;

        public GetCurrentUserContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// True while a load is rebuilding the lists, so UpdateFormula does nothing until it is set
        /// back to false.
        /// </summary>
        bool initializing;
        bool _IsHeadersChecked;
        /// <summary>
        /// Width of the header row written by a previously loaded formula, which OnAccept clears
        /// before writing new headers; stays 0 unless a loaded formula had headers.
        /// </summary>
        int existingHeadersCount;
        ObservableCollection<PropertyItem> _SelectedPropertyList;

        private void initialize()
        {
            ResetPropertyList();
            _SelectedPropertyList = new ObservableCollection<PropertyItem>();
            ClearProperties = new DelegateCommand(OnClearPropertiesCommandExecuted);
            existingHeadersCount = 0;
        }

        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            initializing = true;
            initialize();

            var app = (Microsoft.Office.Interop.Excel.Application)(ExcelDnaUtil.Application);

            // Moves all six freshly reset names into the selected list and leaves none available,
            // so a new formula starts with every property chosen.
            _SelectedPropertyList = new ObservableCollection<PropertyItem>(PropertyList);
            PropertyList.Clear();

            initializing = false;

            // Headers default to on for a formula built from a selection.
            _IsHeadersChecked = true;
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            initialize();

            int numArgs = loader.ArgumentCount;

            // A formula with no arguments keeps the reset state: six available, none selected.
            if (numArgs == 0)
                return;

            _SelectedPropertyList = new ObservableCollection<PropertyItem>();

            try
            {
                for (int i = 0; i < numArgs; i++)
                {

                    RefEditValue argRef;
                    string property = loader.GetScalarArgumentValue(i, out argRef, typeof(string)) as string;
                    if (string.IsNullOrEmpty(property))
                    {
                        // The first null or empty argument ends the scan, and later arguments are
                        // not read.
                        break;
                    }


                    // Matching is case-insensitive, so "email" finds Email, and the new selected
                    // item keeps the spelling from the formula. Names not in the available list,
                    // including repeats already moved out, are skipped.
                    int exsitingpropertyIndex = PropertyList.IndexOf(p => AppModel.StringUtils.EqualsI(p.Name, property));
                    if (exsitingpropertyIndex > -1)
                    {
                        _SelectedPropertyList.Add(new PropertyItem(this, property));
                        PropertyList.RemoveAt(exsitingpropertyIndex);
                    }
                }
            }
            catch
            {
                // Any failure while reading arguments returns before the header state is read,
                // keeping whatever was selected so far.
                return;
            }

            // Headers
            List<int> dims = loader.Headers;
            // A 0 in the Headers dimensions marks a header row whose width is the number of
            // selected properties; for example, 3 loaded names give existingHeadersCount 3.
            if (dims != null && dims.Contains(0))
            {
                _IsHeadersChecked = true;
                existingHeadersCount = SelectedPropertyList.Count;
            }

            initializing = false;
        }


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

        public bool ClearVisible
        {
            // The methods that change the selected list raise a change notice for this value.
            get { return SelectedPropertyList.Count > 0; }
        }

        public DelegateCommand ClearProperties { get; private set; }
        private void OnClearPropertiesCommandExecuted(DelegateCommand command)
        {
            // Restores all six available names in their fixed order and empties the selection.
            ResetPropertyList();
            _SelectedPropertyList.Clear();
            RaisePropertyChanged("ClearVisible");
        }

        private void ResetPropertyList()
        {
            PropertyList.Clear();
            PropertyList.Add(new PropertyItem(this, "Id"));
            PropertyList.Add(new PropertyItem(this, "UserName"));
            PropertyList.Add(new PropertyItem(this, "Email"));
            PropertyList.Add(new PropertyItem(this, "FirstName"));
            PropertyList.Add(new PropertyItem(this, "MiddleName"));
            PropertyList.Add(new PropertyItem(this, "LastName"));
        }

        /// <summary>
        /// One property name shown in either list. Its three commands call back into the owning
        /// context, which moves the item between lists.
        /// </summary>
        internal class PropertyItem : PropertyChangedNotifier
        {
            GetCurrentUserContext context;
            string _Name;

            private PropertyItem(GetCurrentUserContext context)
            {
                DeleteItem = new DelegateCommand(OnDeleteItemCommandExecuted);
                AddSelectedProperty = new DelegateCommand(OnAddSelectedProperty);
                ChangeOrder = new DelegateCommand(OnChangeOrderCommandExecuted);
                this.context = context;
            }
            public PropertyItem(GetCurrentUserContext context, string propertyName) : this(context)
            {
                _Name = propertyName;
            }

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

        public void AddSelectedProperty(string property)
        {
            SelectedPropertyList.Add(new PropertyItem(this, property));
            // Available entries are removed by exact, case-sensitive name. The added item is a new
            // object, not the one taken from PropertyList.
            PropertyList.RemoveWhere(p => p.Name == property);
            RaisePropertyChanged("ClearVisible");
        }

        internal void RemoveSelectedProperty(PropertyItem property)
        {
            // The same item object returns to the end of the available list, so that list's order
            // can differ from ResetPropertyList's.
            SelectedPropertyList.Remove(property);
            PropertyList.Add(property);
            RaisePropertyChanged("ClearVisible");
        }

        internal void ChangeOrderOfSelectedProperty(PropertyItem property)
        {
            // Same steps as RemoveSelectedProperty: the item leaves the selection and is appended
            // to the available list.
            SelectedPropertyList.Remove(property);
            PropertyList.Add(property);
            RaisePropertyChanged("ClearVisible");
        }

        string _Message;
        public string Message
        {
            get { return _Message; }
            set
            {
                _Message = value;
                RaisePropertyChanged("Message");
            }
        }

        public string GlobalError
        {
            get { return _GlobalError; }
            set { _GlobalError = value; RaisePropertyChanged("GlobalError"); }
        }

        protected override string Validate()
        {
            if (!string.IsNullOrEmpty(GlobalError))
                return GlobalError;
            // Checks run in order: GlobalError first, then an empty selection, then the base
            // checks.
            if (SelectedPropertyList.Count == 0)
                return "Select atleast one property";
            return base.Validate();
        }

        protected override string OnTargetCellSelected(ref Microsoft.Office.Interop.Excel.Range range)
        {
            // With headers on, the result anchor moves to the second row of the chosen range,
            // leaving the top row for the names OnAccept writes.
            if (IsHeadersChecked)
            {
                range = range.Cells[2, 1];
            }
            else
            {
                range = range.Cells[1, 1];
            }
            return null;
        }

        protected override void GetResultSize(out int height, out int width)
        {
            // One data row plus one header row when checked; for example, three properties with
            // headers give a height of 2 and a width of 3.
            height = 1;
            if (IsHeadersChecked)
                height += 1;
            width = SelectedPropertyList.Count();
        }

        public override void UpdateFormula()
        {
            if (initializing)
                return;

            StringBuilder Sb = new StringBuilder();
            Sb.Append("=");
            Sb.Append("GetCurrentUser.SK(");
            // Each name is quoted and followed by a comma, so Headers.SK is always the last
            // argument. Id and Email with headers give
            // =GetCurrentUser.SK("Id","Email",Headers.SK(0)); without headers the call ends in
            // Headers.SK().
            foreach (var property in SelectedPropertyList)
            {
                Sb.Append("\"").Append(property.Name).Append("\"").Append(",");
            }

            Sb.Append("Headers.SK(");
            if (IsHeadersChecked)
                Sb.Append("0");
            Sb.Append("))");

            FormulaText = Sb.ToString();
        }

        #region formula accept

        protected override void OnAccept()
        {
            // Headers go in the row directly above rootCell. A header row from a loaded formula is
            // cleared first across existingHeadersCount columns, so loading 4 headers and
            // accepting 2 clears 4 cells and rewrites 2.
            var rootCell = ReferenceCell;

            //Clear existing header
            if (existingHeadersCount > 0)
                rootCell.Offset[-1].Resize[1, existingHeadersCount].Clear();

            if (IsHeadersChecked)
            {
                // Writes one name per column, starting in rootCell's column and moving right in
                // selection order.
                for (int i = 0; i < SelectedPropertyList.Count; i++)
                {
                    rootCell.Offset[-1, i].Value2 = SelectedPropertyList[i].Name;
                }
            }
        }
        #endregion
    }
}
