/*
 * Backs a dialog that builds or edits a =FormatAsTable.SK(...) cell formula, which takes a table
 * style name, a destination range and six boolean table options. A session starts in
 * LoadFromSelection for a new formula seeded from the selected cells, or in LoadExistingFormula,
 * which reads the current formula's eight arguments. Both call Initialize first so the style list
 * exists before anything reads it. Each option is held both as a bool and as a RefEditValue; when
 * the RefEditValue evaluates to a Range, the formula refers to that cell, and OnAccept writes the
 * dialog's value into it. UpdateFormula writes the arguments back in the same order the loader
 * reads them.
 */
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
    class FormatAsTableContext : FunctionContextBase
    {
        /// <summary>
        /// Pairs one workbook table style with the owning context; the context calls Refresh on
        /// every item whenever any option flag changes.
        /// </summary>
        internal class TableStyleItem : PropertyChangedNotifier
        {
            public TableStyleItem(FormatAsTableContext context, TableStyle style)
            {
                Context = context;
                Style = style;
            }

            public FormatAsTableContext Context { get; private set; }

            public TableStyle Style { get; private set; }

            internal void Refresh()
            {
                // An empty property name is the INotifyPropertyChanged signal that every property
                // of the item may have changed, so no property needs naming one by one.
                RaisePropertyChanged(String.Empty);
            }
        }

        /// <summary>
        /// Each option has a RefEditValue for its formula argument and a bool for its current
        /// value; the RefEditValue decides whether the formula holds a literal or a cell reference.
        /// </summary>
        RefEditValue _IsHeaderRowRange;
        private bool _IsHeaderRowApplicable;
        RefEditValue _IsFirstColumnRange;
        private bool _IsFirstColumnApplicable;
        RefEditValue _IsTotalRowRange;
        private bool _IsTotalRowApplicable;
        RefEditValue _IsLastColumnRange;
        private bool _IsLastColumnApplicable;
        RefEditValue _IsBandedRowsRange;
        private bool _IsBandedRowsApplicable;
        RefEditValue _IsBandedColsRange;
        private bool _IsBandedColsApplicable;
        RefEditValue _DestinationRange;
        RefEditValue _StyleNameRange;

        public FormatAsTableContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {
        }

        /// <summary>
        /// Rebuilds the list from the active workbook's TableStyles and skips any entry that is not
        /// a TableStyle. It replaces the collection, so it must run before SelectedStyle or
        /// styleName use it.
        /// </summary>
        private void Initialize()
        {
            ActiveTableStyles = new ObservableCollection<TableStyleItem>();
            foreach (var tableStyle in ((Application)ExcelDnaUtil.Application).ActiveWorkbook.TableStyles)
            {
                if(tableStyle is TableStyle)
                    ActiveTableStyles.Add(new TableStyleItem(this, tableStyle as TableStyle));
            }
        }

        public bool IsHeaderRowApplicable
        {
            get
            {
                return _IsHeaderRowApplicable;
            }

            set
            {
                // Every option setter follows the same order: store the value, raise its own
                // change notice, then refresh every style item.
                this._IsHeaderRowApplicable = value;
                this.RaisePropertyChanged(nameof(IsHeaderRowApplicable));
                UpdateStylesDisplay();
            }
        }

        public bool IsFirstColumnApplicable
        {
            get
            {
                return _IsFirstColumnApplicable;
            }

            set
            {
                this._IsFirstColumnApplicable = value;
                this.RaisePropertyChanged(nameof(IsFirstColumnApplicable));
                UpdateStylesDisplay();
            }
        }

        public bool IsTotalRowApplicable
        {
            get
            {
                return _IsTotalRowApplicable;
            }

            set
            {
                this._IsTotalRowApplicable = value;
                this.RaisePropertyChanged(nameof(IsTotalRowApplicable));
                UpdateStylesDisplay();
            }
        }

        public bool IsLastColumnApplicable
        {
            get
            {
                return _IsLastColumnApplicable;
            }

            set
            {
                this._IsLastColumnApplicable = value;
                this.RaisePropertyChanged(nameof(IsLastColumnApplicable));
                UpdateStylesDisplay();
            }
        }

        public bool IsBandedRowsApplicable
        {
            get
            {
                return _IsBandedRowsApplicable;
            }

            set
            {
                this._IsBandedRowsApplicable = value;
                this.RaisePropertyChanged(nameof(IsBandedRowsApplicable));
                UpdateStylesDisplay();
            }
        }
        public bool IsBandedColsApplicable
        {
            get
            {
                return _IsBandedColsApplicable;
            }

            set
            {
                this._IsBandedColsApplicable = value;
                this.RaisePropertyChanged(nameof(IsBandedColsApplicable));
                UpdateStylesDisplay();
            }
        }

        /// <summary>
        /// Receives the header flag that RefEdit.SelectDataRange reports in LoadFromSelection.
        /// </summary>
        private bool hasHeader;

        private void UpdateStylesDisplay()
        {
            foreach (TableStyleItem styleItem in this.ActiveTableStyles)
            {
                styleItem.Refresh();
            }
        }

        public ObservableCollection<TableStyleItem> ActiveTableStyles { get; set; }

        public string DestinationRangeTitle => "Select destination Range";

        public RefEditValue DestinationRange
        {
            get
            {
                return _DestinationRange;
            }

            set
            {
                _DestinationRange = value;
                this.RaisePropertyChanged(nameof(DestinationRange));
            }
        }

        public TableStyleItem SelectedStyle
        {
            get;
            set;
        }

        /// <summary>
        /// Falls back to the first workbook style when nothing is selected; Enumerable.First throws
        /// on an empty list, so this requires the workbook to have at least one table style.
        /// </summary>
        private string styleName
        {
            get
            {
                if (this.SelectedStyle != null)
                    return this.SelectedStyle.Style.Name;
                else
                    return ActiveTableStyles.First().Style.Name;
            }
        }

        /// <summary>
        /// Argument indexes match the order UpdateFormula writes: 0 style, 1 destination, 2 header
        /// row, 3 banded rows, 4 first column, 5 last column, 6 banded columns, 7 total row.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();
            loader.GetRangeArgument(1, out _DestinationRange);
            var styleName = loader.GetScalarArgumentValue(0, out _StyleNameRange, typeof(string)) as String;
            // Load the appropriate table style.
            SelectedStyle = ActiveTableStyles.FirstOrDefault(a => a.Style.Name == styleName);
            // An unknown or missing style name falls back to the first style, so a selection
            // always exists when the workbook has styles.
            if (SelectedStyle == null)
                SelectedStyle = ActiveTableStyles.First();

            // A missing or non-bool argument makes the as-cast yield null, which GetValueOrDefault
            // turns into false. The fields are set directly, so no style refresh runs partway
            // through loading.
            _IsHeaderRowApplicable = (loader.GetScalarArgumentValue(2, out _IsHeaderRowRange, typeof(bool)) as bool?).GetValueOrDefault();
            _IsBandedRowsApplicable = (loader.GetScalarArgumentValue(3, out _IsBandedRowsRange, typeof(bool)) as bool?).GetValueOrDefault();
            _IsFirstColumnApplicable = (loader.GetScalarArgumentValue(4, out _IsFirstColumnRange, typeof(bool)) as bool?).GetValueOrDefault();
            _IsLastColumnApplicable = (loader.GetScalarArgumentValue(5, out _IsLastColumnRange, typeof(bool)) as bool?).GetValueOrDefault();
            _IsBandedColsApplicable = (loader.GetScalarArgumentValue(6, out _IsBandedColsRange, typeof(bool)) as bool?).GetValueOrDefault();
            _IsTotalRowApplicable = (loader.GetScalarArgumentValue(7, out _IsTotalRowRange, typeof(bool)) as bool?).GetValueOrDefault();

            // Absent arguments leave null references. Replacing them with empty values lets
            // OnAccept and UpdateFormula read EvaluatedValue without null checks.
            if (_DestinationRange == null)
                _DestinationRange = RefEditValue.Empty(this);
            if (_StyleNameRange == null)
                _StyleNameRange = RefEditValue.Empty(this);
            if (_IsHeaderRowRange == null)
                _IsHeaderRowRange = RefEditValue.Empty(this);
            if (_IsBandedRowsRange == null)
                _IsBandedRowsRange = RefEditValue.Empty(this);
            if (_IsFirstColumnRange == null)
                _IsFirstColumnRange = RefEditValue.Empty(this);
            if (_IsLastColumnRange == null)
                _IsLastColumnRange = RefEditValue.Empty(this);
            if (_IsBandedColsRange == null)
                _IsBandedColsRange = RefEditValue.Empty(this);
            if (_IsTotalRowRange == null)
                _IsTotalRowRange = RefEditValue.Empty(this);
        }

        /// <summary>
        /// Starts a new formula: the header row and banded rows options default to true, and the
        /// other four options stay false.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            // Load the available table styles.
            Initialize();
            _IsHeaderRowApplicable = true;
            _IsBandedRowsApplicable = true;
            // A CountA of 0 means every selected cell is blank, so the picker opens with no range
            // instead of proposing the empty selection.
            if (((Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection) == 0)
            {
                _DestinationRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                    new RefEditWindow.Context(
                        title: DestinationRangeTitle,
                        groupTitle: "Format as Table"),
                        RefEdit.RequiredRange, out hasHeader);
            }
            else
            {
                _DestinationRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this),
                    new RefEditWindow.Context(
                        title: DestinationRangeTitle,
                        groupTitle: "Format as Table"),
                        RefEdit.RequiredRange, out hasHeader);
            }
            // FirstOrDefault leaves SelectedStyle null when the workbook lists no styles.
            SelectedStyle = ActiveTableStyles.FirstOrDefault();
            // A new formula holds every option as a literal, so each argument reference starts
            // empty.
            _StyleNameRange = RefEditValue.Empty(this);
            _IsHeaderRowRange = RefEditValue.Empty(this);
            _IsBandedRowsRange = RefEditValue.Empty(this);
            _IsFirstColumnRange = RefEditValue.Empty(this);
            _IsLastColumnRange = RefEditValue.Empty(this);
            _IsBandedColsRange = RefEditValue.Empty(this);
            _IsTotalRowRange = RefEditValue.Empty(this);
        }

        protected override void GetResultSize(out int height, out int width)
        {
            // The formula's result is sized as a single cell, 1 by 1.
            height = width = 1;
        }

        /// <summary>
        /// Pushes the dialog's values into any argument cells the formula references, writing only
        /// the top-left cell of each referenced range. For example, if the header argument refers
        /// to B2:B4, only B2 receives True or False.
        /// </summary>
        protected override void OnAccept()
        {
            if (_StyleNameRange.EvaluatedValue is Range)
            {
                var myRng = _StyleNameRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], styleName);
            }
            if (_IsHeaderRowRange.EvaluatedValue is Range)
            {
                var myRng = _IsHeaderRowRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsHeaderRowApplicable);
            }
            if (_IsBandedRowsRange.EvaluatedValue is Range)
            {
                var myRng = _IsBandedRowsRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsBandedRowsApplicable);
            }
            if (_IsFirstColumnRange.EvaluatedValue is Range)
            {
                var myRng = _IsFirstColumnRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsFirstColumnApplicable);
            }
            if (_IsLastColumnRange.EvaluatedValue is Range)
            {
                var myRng = _IsLastColumnRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsLastColumnApplicable);
            }
            if (_IsBandedColsRange.EvaluatedValue is Range)
            {
                var myRng = _IsBandedColsRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsBandedColsApplicable);
            }
            if (_IsTotalRowRange.EvaluatedValue is Range)
            {
                var myRng = _IsTotalRowRange.EvaluatedValue as Range;
                CalculationHelper.SetCellValue(myRng.Resize[1, 1], this.IsTotalRowApplicable);
            }
            var destRng = DestinationRange.EvaluatedValue as Range;
            if (destRng != null)
            {
                destRng = destRng.Resize[1, 1];
            }
        }

        /// <summary>
        /// Each argument is written as a literal unless its RefEditValue evaluates to a Range; in
        /// that case its reference text is written, so linked cells stay linked. Take a style named
        /// Blue that is not linked, a destination whose text is A1:C10 and the LoadFromSelection
        /// defaults: the result is =FormatAsTable.SK("Blue",
        /// A1:C10,True,True,False,False,False,False), with the name quoted by AsQuoted.
        /// </summary>
        public override void UpdateFormula()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("=FormatAsTable.SK(");


            // A literal style name is followed by a comma and a space; a referenced one is
            // followed by a bare comma.
            if (!(_StyleNameRange.EvaluatedValue is Range))
            {
                sb.Append(PrilaNex.AppModel.StringUtils.AsQuoted(styleName)).Append(", ");
            }
            else {
                sb.Append(_StyleNameRange.FormulaText).Append(",");
            }

            sb.Append(DestinationRange.FormulaText);

            if (!(_IsHeaderRowRange.EvaluatedValue is Range))
            {
                // The invariant culture writes the booleans as True and False whatever the user's
                // locale is.
                sb.Append(",").Append(IsHeaderRowApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsHeaderRowRange.FormulaText);
            }

            if (!(_IsBandedRowsRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(IsBandedRowsApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsBandedRowsRange.FormulaText);
            }

            if (!(_IsFirstColumnRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(IsFirstColumnApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsFirstColumnRange.FormulaText);
            }

            if (!(_IsLastColumnRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(IsLastColumnApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsLastColumnRange.FormulaText);
            }
            
            if (!(_IsBandedColsRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(IsBandedColsApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsBandedColsRange.FormulaText);
            }

            if (!(_IsTotalRowRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(IsTotalRowApplicable.ToString(CultureInfo.InvariantCulture));
            } else {
                sb.Append(",").Append(_IsTotalRowRange.FormulaText);
            }

            sb.Append(")");
            // The assembled text becomes the new formula only after all eight arguments and the
            // closing parenthesis have been appended.
            FormulaText = sb.ToString();
        }
    }
}
