/*
 * Builds the text of a worksheet formula calling FormatCellContents.SK with four range arguments:
 * source, destination, conditions and precedent. The ranges come either from the current selection
 * through RefEdit dialogs or from parsing an existing formula. The loaders write the backing
 * fields directly, while each public range setter raises a change notification and then rebuilds
 * FormulaText.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Windows.Controls;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Runtime.CompilerServices;

namespace PrilaNex.net
{
    class FormatCellContentContext : FunctionContextBase
    {
        /// <summary>
        /// True while a loader fills the fields, so UpdateFormula returns early instead of reading
        /// ranges that are only partly set.
        /// </summary>
        bool initializing;
        RefEditValue _SourceRange;
        RefEditValue _DestinationRange;
        RefEditValue _ConditionsRange;
        RefEditValue _PrecedentRange;
        /// <summary>
        /// Written by both RefEdit selection calls, so the destination prompt's value replaces the
        /// source prompt's.
        /// </summary>
        bool _IsHeaderRowApplicable;

        public FormatCellContentContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false) : base(selection, formulaNodePtr, minimalContext, null)
        {

        }

        public string SourceRangeTitle { get { return "Select source Range"; } }

        public RefEditValue SourceRange
        {
            get { return _SourceRange; }
            // The notification is raised before the formula is rebuilt, so the new value is
            // already stored when UpdateFormula reads it.
            set { _SourceRange = value; RaisePropertyChanged("SourceRange"); UpdateFormula(); }
        }

        public string DestinationRangeTitle { get { return "Select destination Range"; } }

        public RefEditValue DestinationRange
        {
            get { return _DestinationRange; }
            set { _DestinationRange = value; RaisePropertyChanged("DestinationRange"); UpdateFormula(); }
        }

        public string ConditionsRangeTitle { get { return "Select Conditions Range"; } }

        public RefEditValue ConditionsRange
        {
            get { return _ConditionsRange; }
            set { _ConditionsRange = value; RaisePropertyChanged("ConditionsRange"); UpdateFormula(); }
        }
        public string PrecedentRangeTitle { get { return "Select Precedent Range"; } }

        public RefEditValue PrecedentRange
        {
            get { return _PrecedentRange; }
            set { _PrecedentRange = value; RaisePropertyChanged("PrecedentRange"); UpdateFormula(); }
        }

        /// <summary>
        /// Joins the four FormulaText values in argument order, for example A1:A5, B1:B5, C1:C5 and
        /// D1 give "=FormatCellContents.SK(A1:A5,B1:B5,C1:C5,D1)".
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;

            var sb = new StringBuilder();
            sb.Append("=FormatCellContents.SK(");
            sb.Append(SourceRange.FormulaText).Append(",");
            sb.Append(DestinationRange.FormulaText).Append(",");
            sb.Append(ConditionsRange.FormulaText).Append(",");
            sb.Append(PrecedentRange.FormulaText);
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            initializing = true;

            //source selection
            if (((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
            {
                _SourceRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(SourceRangeTitle, "Format Cell Content", RefEditMode.Formula, 0, 0, false), RefEdit.RequiredRange, out _IsHeaderRowApplicable);
            }
            else
            {
                _SourceRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this, true, true), new RefEditWindow.Context(SourceRangeTitle, "Format Cell Content", RefEditMode.Formula, 0, 0, false), RefEdit.RequiredRange, out _IsHeaderRowApplicable);
            }

            // The destination prompt always starts empty, and the conditions and precedent ranges
            // get no prompt here.
            _DestinationRange = RefEdit.SelectDataRange(RefEditValue.Empty(this), new RefEditWindow.Context(DestinationRangeTitle, "Format Cell Content", RefEditMode.Formula, 0, 0, false), RefEdit.RequiredRange, out _IsHeaderRowApplicable);
            _ConditionsRange = RefEditValue.Empty(this);
            _PrecedentRange = RefEditValue.Empty(this);

            initializing = false;
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;

            loader.GetRangeArgument(0, out _SourceRange);
            loader.GetRangeArgument(1, out _DestinationRange);
            loader.GetRangeArgument(2, out _ConditionsRange);
            loader.GetRangeArgument(3, out _PrecedentRange);

            // GetRangeArgument can leave a field null, which is then replaced with an empty value
            // so that UpdateFormula can read FormulaText on all four ranges.
            if (_SourceRange == null)
                _SourceRange = RefEditValue.Empty(this);
            if (_DestinationRange == null)
                _DestinationRange = RefEditValue.Empty(this);
            if (_ConditionsRange == null)
                _ConditionsRange = RefEditValue.Empty(this);
            if (_PrecedentRange == null)
                _PrecedentRange = RefEditValue.Empty(this);

            // The flag is cleared without calling UpdateFormula, so FormulaText is not rebuilt by
            // this load.
            initializing = false;
        }
    }
}
