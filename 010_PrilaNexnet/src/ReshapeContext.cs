/*
 * Backs a dialog that builds a ReshapeRows.SK or ReshapeColumns.SK worksheet formula from a data
 * range, target row and column counts and an optional pad value. Each property setter stores its
 * value, raises change notification and rebuilds the formula text, so the formula follows every
 * edit. State is loaded either by parsing an existing formula or from the current selection.
 * Loading writes the backing fields directly so the formula is rebuilt once at the end rather than
 * per argument. The remaining overrides compute the result size, the Height and Width description
 * pairs and the input ranges from the evaluated arguments.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    class ReshapeContext : FunctionContextBase
    {
        public ReshapeContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {

        }

        #region Function arguments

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


        private bool _ReshapeRows;
        public bool ReshapeRows
        {
            get { return _ReshapeRows; }
            set
            {
                _ReshapeRows = value;
                RaisePropertyChanged("ReshapeRows");
                UpdateFormula();
            }
        }

        public string TargetHeightTitle { get { return "Enter number of rows in result"; } }

        private RefEditValue _TargetHeightRange;
        public RefEditValue TargetHeightRange
        {
            get { return _TargetHeightRange; }
            set
            {
                _TargetHeightRange = value;
                RaisePropertyChanged("TargetHeightRange");
                UpdateFormula();
            }
        }

        public string TargetWidthTitle { get { return "Enter number of columns in result"; } }

        private RefEditValue _TargetWidthRange;
        public RefEditValue TargetWidthRange
        {
            get { return _TargetWidthRange; }
            set
            {
                _TargetWidthRange = value;
                RaisePropertyChanged("TargetWidthRange");
                UpdateFormula();
            }
        }

        public string FillerTitle { get { return "Select pad value"; } }

        private RefEditValue _Filler;
        public RefEditValue Filler
        {
            get { return _Filler; }
            set
            {
                _Filler = value;
                RaisePropertyChanged("Filler");
                UpdateFormula();
            }
        }

        private bool _HasFiller;
        /// <summary>
        /// Turning the filler on while its text is empty seeds it with a quoted empty string, so
        /// the formula gets an explicit empty pad argument; the backing field is written directly
        /// so only one Filler notification is raised.
        /// </summary>
        public bool HasFiller
        {
            get { return _HasFiller; }
            set
            {
                _HasFiller = value;

                // If empty, set a default
                if (_HasFiller && string.IsNullOrEmpty(Filler.DisplayText))
                {
                    _Filler = _Filler.ChangeDisplayText(AppModel.StringUtils.AsQuoted(string.Empty));
                    RaisePropertyChanged("Filler");
                }

                UpdateFormula();
                RaisePropertyChanged("HasFiller");
            }
        }

        #endregion

        #region Overrides

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            // Any other function name, including ReshapeColumns.SK, loads with ReshapeRows false.
            _ReshapeRows = (ExistingFunction == "ReshapeRows.SK");

            // Arguments are read by position in the order UpdateFormula writes them: data, height,
            // width, filler.
            loader.GetRangeArgument(0, out _ArgRange);
            loader.GetRangeArgument(1, out _TargetHeightRange);
            loader.GetRangeArgument(2, out _TargetWidthRange);
            loader.GetRangeArgument(3, out _Filler);

            // A non-blank fourth argument marks the filler as present, so the pad is kept when the
            // formula is rebuilt.
            _HasFiller = !_Filler.IsBlank;

            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            _ReshapeRows = true;

            // A CountA of zero means the selection holds no non-empty cells, so the data argument
            // starts empty; otherwise the selection is converted with RegionFuncType.RegionDown.
            if (((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
                _ArgRange = RefEditValue.Empty(this);
            else
                _ArgRange = RefEditValue.FromRange(selection, this).ChangeTo(RegionFuncType.RegionDown);

            _TargetHeightRange = RefEditValue.Empty(this);
            _TargetWidthRange = RefEditValue.Empty(this);
            _Filler = RefEditValue.Empty(this);
            _HasFiller = false;

            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            StringBuilder funcString = new StringBuilder();

            funcString.Append("=" + (ReshapeRows ? "ReshapeRows.SK" : "ReshapeColumns.SK") + "(");

            funcString.Append(ArgRange.FormulaText + ", ");
            funcString.Append(TargetHeightRange.FormulaText + ", ");
            // Every one of the first three arguments is followed by ", ", so with HasFiller false
            // the formula ends in ", )" and the fourth argument stays empty.
            funcString.Append(TargetWidthRange.FormulaText + ", ");

            if (HasFiller)
            {
                funcString.Append(Filler.FormulaText);
            }

            funcString.Append(")");

            FormulaText = funcString.ToString();
        }

        /// <summary>
        /// Yields a whole number from a literal double or from a range's Value2. Anything else,
        /// including text, a blank cell or a multi-cell range whose Value2 is an array, yields 0,
        /// which GetResultSize treats as unspecified. A literal is rounded by Convert.ToInt32 (2.5
        /// becomes 2), while a cell value is truncated by the cast (2.7 becomes 2).
        /// </summary>
        private void GetNum(object obj, out int num)
        {
            num = 0;

            if (obj is double)
                num = Convert.ToInt32(obj);
            else if (obj is Excel.Range)
            {
                dynamic value = ((Excel.Range)obj).Value2;

                if (value is double)
                    num = (int)value;
            }
        }

        /// <summary>
        /// Both targets at zero give a 1 by 1 result whatever the data size; if only one is zero,
        /// it is derived from the data cell count by ceiling division so every cell fits.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = width = 0;
            // Only the total cell count of the data range is used to derive a missing dimension.
            // A data argument that did not evaluate to a range counts as zero cells.
            Excel.Range argRange = ArgRange.EvaluatedValue as Excel.Range;
            int argCount = argRange != null ? argRange.Count : 0;

            // Example: 10 data cells with height 3 and width blank give width = Ceiling(10 / 3) =
            // 4, a 3 by 4 result with room for 12 cells.
            GetNum(TargetHeightRange.EvaluatedValue, out height);
            GetNum(TargetWidthRange.EvaluatedValue, out width);

            // If they are both 0, make them 1
            if (height == 0 && width == 0)
            {
                height = 1;
                width = 1;
                return;
            }

            // If a 0 remains, calculate the required value
            if (height == 0)
                height = (int)Math.Ceiling((double)argCount / (double)width);
            else if (width == 0)
                width = (int)Math.Ceiling((double)argCount / (double)height);
        }

        /// <summary>
        /// Adds a Height or Width entry only when that target evaluates to a number, either
        /// directly or as a cell's Value2. The number is shown unrounded and formatted with the
        /// invariant culture, so 2.5 reads "2.5" in any locale.
        /// </summary>
        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var theList = new List<KeyValuePair<string, string>>();

            if (TargetHeightRange != null)
            {
                if (TargetHeightRange.EvaluatedValue is double)
                {
                    theList.Add(new KeyValuePair<string, string>("Height", ((double)TargetHeightRange.EvaluatedValue).ToString(CultureInfo.InvariantCulture)));
                }
                else if (TargetHeightRange.EvaluatedValue is Excel.Range)
                {
                    object value = ((Excel.Range)TargetHeightRange.EvaluatedValue).Value2;
                    if (value is double)
                        theList.Add(new KeyValuePair<string, string>("Height", ((double)value).ToString(CultureInfo.InvariantCulture)));
                }
            }

            if (TargetWidthRange != null)
            {
                if (TargetWidthRange.EvaluatedValue is double)
                {
                    theList.Add(new KeyValuePair<string, string>("Width", ((double)TargetWidthRange.EvaluatedValue).ToString(CultureInfo.InvariantCulture)));
                }
                else if (TargetWidthRange.EvaluatedValue is Excel.Range)
                {
                    object value = ((Excel.Range)TargetWidthRange.EvaluatedValue).Value2;
                    if (value is double)
                        theList.Add(new KeyValuePair<string, string>("Width", ((double)value).ToString(CultureInfo.InvariantCulture)));
                }
            }

            return theList;
        }

        /// <summary>
        /// Only the data argument counts as input, and only when it evaluated to a range; the size
        /// and filler arguments are left out.
        /// </summary>
        protected override List<Excel.Range> GetInputDataRangeOverride()
        {
            List<Excel.Range> selection = new List<Excel.Range>();
            if (ArgRange.EvaluatedValue is Excel.Range)
                selection.Add(ArgRange.EvaluatedValue as Excel.Range);
            return selection;
        }

        #endregion

    }
}
