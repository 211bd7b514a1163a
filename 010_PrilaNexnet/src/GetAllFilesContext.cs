using System;
using System.Collections.Generic;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the GetAllFiles.SK editor: =GetAllFiles.SK(folder, pattern, recursive) lists
    /// the files of a folder (local, s3:// or azureblob://) that match the pattern.
    /// </summary>
    class GetAllFilesContext : FunctionContextBase
    {
        public GetAllFilesContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        public string FolderTitle { get { return "Select the folder, or a cell holding it"; } }
        public string PatternTitle { get { return "File name pattern, e.g. *.csv"; } }

        private RefEditValue _Folder;
        public RefEditValue Folder
        {
            get { return _Folder; }
            set { _Folder = value; RaisePropertyChanged("Folder"); UpdateFormula(); }
        }

        private RefEditValue _Pattern;
        public RefEditValue Pattern
        {
            get { return _Pattern; }
            set { _Pattern = value; RaisePropertyChanged("Pattern"); UpdateFormula(); }
        }

        private bool _Recursive;
        public bool Recursive
        {
            get { return _Recursive; }
            set { _Recursive = value; RaisePropertyChanged("Recursive"); UpdateFormula(); }
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            loader.GetRangeArgument(0, out _Folder);
            loader.GetRangeArgument(1, out _Pattern);
            RefEditValue recursive;
            loader.GetRangeArgument(2, out recursive);
            _Recursive = recursive != null && (recursive.FormulaText ?? "").Trim().Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || recursive?.FormulaText?.Trim() == "1";
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            _Folder = RefEditValue.Empty(this);
            _Pattern = RefEditValue.Empty(this);
            _Recursive = false;
            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            StringBuilder funcString = new StringBuilder();
            funcString.Append("=GetAllFiles.SK(");
            funcString.Append(Folder.FormulaTextOrQuotedString() + ", ");
            funcString.Append(Pattern.FormulaTextOrQuotedString());
            if (Recursive)
                funcString.Append(", TRUE");
            funcString.Append(")");
            FormulaText = funcString.ToString();
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var theList = new List<KeyValuePair<string, string>>();
            if (!Folder.IsBlank)
                theList.Add(new KeyValuePair<string, string>("Folder", Folder.DisplayText));
            return theList;
        }

        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            return new List<Excel.Range>();
        }
    }
}
