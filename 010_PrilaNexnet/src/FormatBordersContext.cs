/*
 * Backs a dialog that builds a =FormatBorders.SK(source, destination[, precedent]) formula from
 * range inputs. Each range property stores its value, raises a change notification and rebuilds
 * FormulaText through UpdateFormula. The two loaders fill the fields directly with the
 * initializing flag set, so UpdateFormula returns early until loading is done. LoadFromSelection
 * prompts the user for the source and destination ranges. LoadExistingFormula reads them back from
 * the arguments of a formula being edited.
 */
using NPOI.OpenXmlFormats.Dml;
using System;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;
using static PrilaNex.net.RefEdit;

namespace PrilaNex.net
{
    class FormatBordersContext : FunctionContextBase
    {
        /// <summary>
        /// Set while a loader fills the fields, so UpdateFormula skips rebuilding from half-loaded
        /// values.
        /// </summary>
        private bool initializing;
        private RefEditValue _SourceRange;
        private RefEditValue _DestinationRange;
        private RefEditValue _PrecedentRange;
        /// <summary>
        /// Receives the header-row flag from each range prompt; the destination prompt runs last,
        /// so its answer is the one kept.
        /// </summary>
        private bool _IsHeaderRowApplicable;

        public FormatBordersContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext, null)
        {
        }

        /// <summary>
        /// Titles shown on the range prompts opened by LoadFromSelection.
        /// </summary>
        public string SourceRangeTitle
        {
            get { return "Select source Range"; }
        }

        public RefEditValue SourceRange
        {
            get { return _SourceRange; }
            // Each range setter notifies bindings first and then rebuilds the formula text.
            set
            {
                _SourceRange = value;
                RaisePropertyChanged("SourceRange");
                UpdateFormula();
            }
        }

        public string DestinationRangeTitle
        {
            get { return "Select destination Range"; }
        }

        public RefEditValue DestinationRange
        {
            get { return _DestinationRange; }
            set
            {
                _DestinationRange = value;
                RaisePropertyChanged("DestinationRange");
                UpdateFormula();
            }
        }

        public string PrecedentRangeTitle
        {
            get { return "Select Precedent Range"; }
        }

        public RefEditValue PrecedentRange
        {
            get { return _PrecedentRange; }
            set
            {
                _PrecedentRange = value;
                RaisePropertyChanged("PrecedentRange");
                UpdateFormula();
            }
        }

        /// <summary>
        /// Reads FormulaText of source and destination directly, so both must be set when this
        /// runs. The precedent is added only when it evaluates to a Range, so an empty precedent
        /// leaves the two-argument form.
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;

            StringBuilder funcBuilder = new StringBuilder();
            funcBuilder.Append("=FormatBorders.SK(");
            funcBuilder.Append(SourceRange.FormulaText).Append(",");
            funcBuilder.Append(DestinationRange.FormulaText);

            if (PrecedentRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range)
            {
                funcBuilder.Append(",").Append(PrecedentRange.FormulaText);
            }

            funcBuilder.Append(")");

            FormulaText = funcBuilder.ToString();
        }

        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            initializing = true;
            {
                // An empty selection, counted by CountA, opens the source prompt blank; otherwise
                // the selection is offered as its starting value.
                if (((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                {

                    _SourceRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                                                 new RefEditWindow.Context(title: SourceRangeTitle,
                                                                          featureName: "Format Borders",
                                                                          mode: RefEditMode.Formula,
                                                                          width: 0,
                                                                          height: 0,
                                                                          multiSelection: false),
                                                  RefEdit.RequiredRange,
                                                  out _IsHeaderRowApplicable);
                }
                else
                {

                    _SourceRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this, true, true),
                                                 new RefEditWindow.Context(title: SourceRangeTitle,
                                                                          featureName: "Format Borders",
                                                                          mode: RefEditMode.Formula,
                                                                          width: 0,
                                                                          height: 0,
                                                                          multiSelection: false),
                                                   RefEdit.RequiredRange, out _IsHeaderRowApplicable);


                }
            
                // The destination prompt always starts blank; the precedent is not prompted for
                // and starts empty.
                _DestinationRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                                                              new RefEditWindow.Context(title: DestinationRangeTitle,
                                                                                       featureName: "Format Borders",
                                                                                       mode: RefEditMode.Formula,
                                                                                       width: 0,
                                                                                       height: 0,
                                                                                       multiSelection: false),
                                                             RefEdit.RequiredRange,
                                                             out _IsHeaderRowApplicable);

                _PrecedentRange = RefEditValue.Empty(this);

            }
            initializing = false;
        }

        /// <summary>
        /// Arguments are read by position 0 to 2, and any that come back null become empty values,
        /// so UpdateFormula and bindings always have an object to read.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            {
                loader.GetRangeArgument(0, out _SourceRange);
                loader.GetRangeArgument(1, out _DestinationRange);                
                loader.GetRangeArgument(2, out _PrecedentRange);
               

                if (_SourceRange == null)
                    _SourceRange = RefEditValue.Empty(this);
                if (_DestinationRange == null)
                    this._DestinationRange = RefEditValue.Empty(this);              
                if (_PrecedentRange == null)
                    _PrecedentRange = RefEditValue.Empty(this);
            }
            initializing = false;
        }       
    }
}
