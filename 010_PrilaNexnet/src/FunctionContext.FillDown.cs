using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
    class FillDownContext : FunctionContextBase
    {
        #region Constructor
        RefEditValue _ArgRange;
        RefEditValue _CountRowRange;
        RefEditValue _Height;
        Range loadFromFormulaCell;

        public FillDownContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext, null)
        {
            CountRangeCommand = new DelegateCommand(OnCountRangeCommandExecuted);
            SelectHeightCommand = new DelegateCommand(OnSelectHeightCommandExecuted);
        }
        #endregion Constructor


        #region CountRange
        public string CountRangeTitle
        {
            get { return "Select the range against which the formulas will be copied"; }
        }

        public DelegateCommand CountRangeCommand { get; private set; }

        private void OnCountRangeCommandExecuted(DelegateCommand command)
        {
            var context = new RefEditWindow.Context(CountRangeTitle, null, RefEditMode.Formula, 0, 0);
            RefEdit.SelectDataRange(() => CountRowRange,
                                    context,
                                    RefEdit.RequiredRange,
                                    (selection, hasHeaders) =>
                                    {
                                        if (selection == null)
                                            return; // user cancelled

                                        CountRowRange = selection;
                                    });
        }
        #endregion CountRange

        #region SelectHeight
        public DelegateCommand SelectHeightCommand { get; private set; }

        private void OnSelectHeightCommandExecuted(DelegateCommand command)
        {
            RefEdit.SelectDataRange(() => RefEditValue.Empty(this),
                                    new RefEditWindow.Context("Select a cell containing the height of the target range or enter the height as a fixed value or formula", null, RefEditMode.RawRange, 1, 1),
                                    RefEdit.RequiredNumber,
                                    (selection, headers) =>
                                    {
                                        if (selection == null)
                                            return; // user cancelled
                                        Height = selection;
                                    });
        }
        #endregion SelectHeight

        #region BindableProperties
        public int LinkedHeight => (CountRowRange.EvaluatedValue as Range)?.Rows.Count ?? 0;
        public bool IsCountLinked => CountRowRange.DisplayText != null;
        public string ArgRangeTitle => "Select a cell (or row of cells) that will be copied downwards";

        public RefEditValue ArgRange
        {
            get
            {
                return _ArgRange;
            }
            set
            {
                // Only a change in display text counts. The value is then rebuilt from its
                // evaluated range, so a non-range value gives an ArgRange with no range.
                if (_ArgRange.DisplayText != value.DisplayText)
                {
                    _ArgRange = RefEditValue.FromRange(value.EvaluatedValue as Range, this);
                    RaisePropertyChanged("ArgRange");
                    UpdateFormula();
                }
            }
        }

        private void SetHeightFromLinkedRange()
        {
            string heightText;
            // A linked RegionDown.SK(...) range becomes a CountDown.SK(...) height with the same
            // arguments. SetLinkedRangeFromHeight undoes this by swapping the prefix back, so the
            // two prefixes must stay paired.
            if (_CountRowRange.DisplayText.StartsWith("RegionDown.SK("))
            {
                heightText = "CountDown.SK(" + _CountRowRange.DisplayText.Substring("RegionDown.SK(".Length);
                _Height = RefEditValue.FromDisplayText(heightText, this);
                RaisePropertyChanged("Height");
                UpdateFormula();
            }
            else
            {
                // Any other linked range gives a height of its row count, ROWS(range). This form
                // is not mapped back, so loading it later leaves the count range empty.
                heightText = "ROWS(" + _CountRowRange.DisplayText + ")";
                _Height = RefEditValue.FromDisplayText(heightText, this);
                RaisePropertyChanged("Height");
                UpdateFormula();
            }
        }
        private void SetLinkedRangeFromHeight()
        {
            // Only a CountDown.SK height can be shown as a linked range. Fixed numbers, cell
            // references and other formulas clear the link.
            if (_Height.DisplayText?.StartsWith("CountDown.SK(") ?? false)
            {
                string countRangeText = "RegionDown.SK(" + _Height.DisplayText.Substring("CountDown.SK(".Length);
                _CountRowRange = RefEditValue.FromDisplayText(countRangeText, this);
            }
            else
            {
                _CountRowRange = RefEditValue.Empty(this);
            }
            RaisePropertyChanged("CountRowRange");
            RaisePropertyChanged("IsCountLinked");
            RaisePropertyChanged("LinkedHeight");
        }

        public RefEditValue CountRowRange
        {
            get
            {
                return _CountRowRange;
            }
            set
            {
                if (_CountRowRange.DisplayText != value.DisplayText)
                {
                    _CountRowRange = value;
                    RaisePropertyChanged("CountRowRange");
                    // Changing the range rewrites the height from it, and that also rebuilds the
                    // formula. The height setter is bypassed so the range just set is not reset
                    // from the height.
                    SetHeightFromLinkedRange();
                    RaisePropertyChanged("IsCountLinked");
                    RaisePropertyChanged("LinkedHeight");
                }
            }
        }
        public RefEditValue Height
        {
            get
            {
                return _Height;
            }
            set
            {
                if (_Height.DisplayText != value.DisplayText)
                {
                    _Height = value;
                    RaisePropertyChanged("Height");
                    // The reverse sync writes the backing field directly and raises its own
                    // notifications, so the two setters do not call each other in a loop.
                    SetLinkedRangeFromHeight();
                    UpdateFormula();
                }
            }
        }
        #endregion BindableProperties


        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            // Without a readable first argument nothing else is loaded. The height is optional,
            // and if it is absent the linked range is cleared.
            if (!loader.GetRangeArgument(0, out _ArgRange))
                return;

            loader.GetRangeArgument(1, out _Height);
            SetLinkedRangeFromHeight();

            if (_CountRowRange == null)
                _CountRowRange = RefEditValue.Empty(this);

            UpdateFormula();
        }

        protected override void LoadFromSelection(Range selection)
        {
            // if nothing is selected, ask the user to select the range to fill
            Application excelApp = (Application)ExcelDnaUtil.Application;
            // CountA counts non-empty cells. An empty selection, or one whose Value is null, asks
            // the user for the range to copy.
            bool nothingIsSelected = (excelApp.WorksheetFunction.CountA(selection) == 0);
            if (nothingIsSelected || (selection.Value == null))
            {
                SelectFillInputRange();
            }
            else if (_ArgRange == null)
            {
                _ArgRange = RefEditValue.FromRange(selection, this);
            }

            // adjust this new selection to be the actual range chosen rather than any selection that contained it (could be entire column for example)
            selection = _ArgRange.EvaluatedValue as Range;
            if (selection == null)
                return;

            // check for an existing FillDown() formula below the selected location. if there is one, it means we're editing rather than creating a new operation
            // this is done by cancelling the UI and going to the existing formula for editing instead. the end result is the same - user changes preserved
            try
            {
                loadFromFormulaCell = FindExistingFillDownIfAny(selection);
            }
            catch
            {
                // do nothing - user experience just won't have this feature
            }
            if (loadFromFormulaCell != null)
            {
                // the current UI must be canceled before opening the Fill dialog for the existing formula.
                // to do this we need to defer past the current stack - the function that led us here is
                // already in the process of being cancelled, so clicking the toolbar button again isn't ideal.
                // since it can't be deferred until OperationCanceledException can be fully processed, we placed
                // a check before opening the dialog
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    loadFromFormulaCell.Worksheet.Select();
                    loadFromFormulaCell.Select();
                    Open("FillDown.SK", null, false);
                });
                // Aborts the current dialog; the queued macro runs after this stack unwinds and
                // reopens the dialog on the existing formula.
                throw new OperationCanceledException();
            }

            // guess that the user wants to use the nearest "table header" columns as the CountDown range or height
            try
            {
                // Any failure in the region search just leaves the count range unlinked and does
                // not stop the dialog.
                Range searchLeft = SearchClosestRegion(XlDirection.xlToLeft, selection, out int leftCountDownWidth);
                Range searchRight = SearchClosestRegion(XlDirection.xlToRight, selection, out int rightCountDownWidth);

                Range firstRegionFound;
                if (searchLeft != null && searchRight != null)
                {
                    // When regions exist on both sides, the nearer one wins, and a tie goes to the
                    // left.
                    firstRegionFound = (leftCountDownWidth <= rightCountDownWidth) ? searchLeft : searchRight;
                }
                else if (searchLeft != null)
                {
                    firstRegionFound = searchLeft;
                }
                else
                {
                    firstRegionFound = searchRight;
                }

                if (firstRegionFound != null)
                {
                    _CountRowRange = RefEditValue.FromDisplayText("RegionDown.SK(" + CalculationHelper.FullAddress(firstRegionFound, true, true) + ")", this);
                    SetHeightFromLinkedRange();
                }
                else
                {
                    _CountRowRange = RefEditValue.Empty(this);
                }
            }
            catch
            {
                _CountRowRange = RefEditValue.Empty(this);
            }

            // Height is left as is if a linked region already set it.
            if (_Height == null)
                _Height = RefEditValue.Empty(this);

            UpdateFormula();
        }

        private void SelectFillInputRange()
        {
            RefEditValue rangeSelection = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                                                                     new RefEditWindow.Context(ArgRangeTitle, null, RefEditMode.RawRange, 1, 0),
                                                                     RefEdit.RequiredRange,
                                                                     out bool headers);
            _ArgRange = RefEditValue.FromRange(rangeSelection.EvaluatedValue as Range, this);
        }

        /// <summary>
        /// search in the specified direction for the closest region and return its cell in the first row of the selection
        /// </summary>
        private Range SearchClosestRegion(XlDirection xlDirection, Range selection, out int distanceFromSelection)
        {
            distanceFromSelection = 0;

            // first determine which cell in the selection is the first one we're going to search from
            Range offsetSrc = null;
            Range offsetSearchCell = null;
            if (xlDirection == XlDirection.xlToLeft)
            {
                // Column 1 has nothing to its left.
                if (selection.Column == 1)
                    return null; // selection already is at the far-left boundary

                offsetSrc = selection[1, 1] as Range; // grab the left-most cell of the selection. most logical for a "fill" operation
                offsetSearchCell = offsetSrc.get_Offset(0, -1);
            }
            else if (xlDirection == XlDirection.xlToRight)
            {
                if (selection.Column == selection.Worksheet.Columns.Count)
                    return null; // selection already is at the far-right boundary

                offsetSrc = selection[1, selection.Columns.Count] as Range; // grab the right-most cell of the selection. most logical for a "fill" operation
                offsetSearchCell = offsetSrc.get_Offset(0, 1);
            }
            else
            {
                // no exception, since this is a private function.
                return null;
            }

            // decide where to move our search to depending on what is selected
            if (offsetSearchCell.Value2 == null)
            { // the search cell is blank - jump in that direction to the next cell with content
                // End jumps across blanks to the next filled cell, or to the sheet edge if there
                // is none. The null check below catches that edge case.
                offsetSearchCell = offsetSearchCell.get_End(xlDirection);
            }

            // if the current or future cell is offscreen, we abort as there wouldn't be any point to a range of infinite length
            if (offsetSearchCell.Value2 == null)
                return null;

            // in a region adjacent to the selection, use the CurrentRegion to grab the cells in that contiguous collection
            Range searchRange = offsetSearchCell.CurrentRegion;
            if (xlDirection == XlDirection.xlToLeft)
            {
                // start in the first row of the selection, defaulting to the offsetSearchCell column as 1
                int maximumWidth = Math.Min((searchRange.Column + searchRange.Columns.Count), offsetSearchCell.Column + 1) - searchRange.Column;
                // The result is the region's first-column cell in the selection's first row. This
                // row can fall outside the region if the region is shorter than the selection's
                // offset.
                searchRange = ((Range)searchRange.Cells[selection.Row - searchRange.Row + 1, 1]).get_Resize(1, 1);
                // Left case: distance runs from the selection's left-most column to the region's
                // last column at or left of the search cell. Example: selection at column 10,
                // region spanning columns 3-6, so the distance is 10 - 6 = 4.
                distanceFromSelection = offsetSrc.Column - (searchRange.Column + maximumWidth - 1);
            }
            else
            {
                // Right case: the result is the region's cell in the selection's first row and the
                // search cell's column. The distance is that column minus the selection's
                // right-most column, e.g. 15 - 12 = 3.
                searchRange = ((Range)searchRange.Cells[selection.Row - searchRange.Row + 1, offsetSearchCell.Column - searchRange.Column + 1]).get_Resize(1, 1);
                distanceFromSelection = searchRange.Column - offsetSrc.Column;
            }

            return searchRange;
        }


        /// <summary>
        /// searches one row below the current selection for a cell holding an existing FillDown formula
        /// </summary>
        private Range FindExistingFillDownIfAny(Range selection)
        {
            Application excelApp = (Application)ExcelDnaUtil.Application;

            // there is no row below a selection in the last row of the sheet
            if (selection.Row >= selection.Worksheet.Rows.Count)
                return null;

            selection = selection.get_Offset(1);
            // Only the row right under the selection is checked, across all its columns, and the
            // first match is returned.
            foreach (Range cell in selection)
            {
                // verify cell has an existing FillDown formula
                if (CalculationHelper.Has_Formula(cell) && cell.Formula.StartsWith("=FillDown.SK"))
                    return cell;
            }
            return null;
        }

        protected override string ResultLocationPrompt => "The Fill operation will be represented as a formula in the workbook. Please select a blank cell where this formula will be written.";


        public override void UpdateFormula()
        {
            StringBuilder sb = new StringBuilder();

            // The formula shape is =FillDown.SK(arg, height). FindExistingFillDownIfAny and
            // LoadExistingFormula depend on this argument order.
            sb.Append("=FillDown.SK(" + ArgRange.FormulaText + ", ");
            sb.Append(Height.FormulaText + ")");

            FormulaText = sb.ToString();
        }

        protected override bool PromptForLocation => false;

        protected override bool OnAcceptCommandExecutedOverride()
        {
            // If no range was chosen, a selection is asked for again and true is returned.
            var selection = ArgRange.EvaluatedValue as Range;
            if (selection is null)
            {
                SelectFillInputRange();
                return true;
            }

            // The result is placed in the cell under the top-left of the copied range, so copies
            // start one row below the source.
            ReferenceCell = selection.Cells[2, 1] as Range;
            return false;
        }
        /// <summary>
        /// Gives 0 for anything that is neither a number nor a cell holding a number. A double
        /// converts with rounding, while a cell value is truncated.
        /// </summary>
        private void GetNum(object obj, out int num)
        {
            num = 0;
            if (obj is double)
                num = Convert.ToInt32(obj);
            else if (obj is Range)
            {
                dynamic val = ((Range)obj).Value2;
                if (val is double)
                    num = (int)val;
            }
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            List<KeyValuePair<string, string>> dictionary = new List<KeyValuePair<string, string>>();

            Range selection = ArgRange.EvaluatedValue as Range;
            if (selection == null)
                return dictionary;

            // A linked range gives its row count; otherwise the evaluated height is used.
            int countVal;
            if (IsCountLinked)
                countVal = LinkedHeight;
            else
                GetNum(Height.EvaluatedValue, out countVal);

            // Resize fails when the height is 0 or less, for example when the height is not
            // numeric, so the fill range is only listed for a positive height.
            if (countVal > 0)
            {
                Range fillRange = selection.get_Resize(countVal, selection.Columns.Count);
                dictionary.Add(new KeyValuePair<string, string>("Fill Range", fillRange.get_Address(ReferenceStyle: XlReferenceStyle.xlA1)));
            }

            string value = null;
            // Each source cell is listed with its formula, or else with its formatted value.
            foreach (Range cell in selection)
            {
                if (CalculationHelper.Has_Formula(cell))
                    value = cell.Formula;
                else
                    value = CellValueFormatter.CellValueToStr(cell.Value2);

                dictionary.Add(new KeyValuePair<string, string>(cell.get_Address(ReferenceStyle: XlReferenceStyle.xlA1), value));
            }

            return dictionary;
        }

        protected override List<Range> GetInputDataRangeOverride()
        {
            return new List<Range>();
        }
    }
}
