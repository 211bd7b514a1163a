using System;
using System.Collections.Generic;
using System.Text;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the RemoveDuplicates.SK editor: =RemoveDuplicates.SK(range) keeps the first
    /// of each set of equal rows of the range.
    /// </summary>
    class RemoveDuplicateFunctionContext : FunctionContextBase
    {
        public RemoveDuplicateFunctionContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        public string DataRangeTitle { get { return "Select data"; } }

        private RefEditValue _ArgRange;
        public RefEditValue ArgRange
        {
            get { return _ArgRange; }
            set
            {
                _ArgRange = value;
                RaisePropertyChanged("ArgRange");
                UpdateFormula();
            }
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            loader.GetRangeArgument(0, out _ArgRange);
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            // As the other editors: an empty selection leaves the argument blank, otherwise the
            // selection is widened down over its data region.
            if (((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                _ArgRange = RefEditValue.Empty(this);
            else
                _ArgRange = RefEditValue.FromRange(selection, this).ChangeTo(RegionFuncType.RegionDown);
            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            StringBuilder funcString = new StringBuilder();
            funcString.Append("=RemoveDuplicates.SK(");
            funcString.Append(ArgRange.FormulaText);
            funcString.Append(")");
            FormulaText = funcString.ToString();
        }

        /// <summary>
        /// At most as many rows as the data; as wide as the data.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            var range = ArgRange.EvaluatedValue as Excel.Range;
            height = range?.Rows.Count ?? 1;
            width = range?.Columns.Count ?? 1;
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            return new List<KeyValuePair<string, string>>();
        }

        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            List<Excel.Range> selection = new List<Excel.Range>();
            if (ArgRange.EvaluatedValue is Excel.Range)
                selection.Add(ArgRange.EvaluatedValue as Excel.Range);
            return selection;
        }
    }
}
