/*
 * Keeps a StackRows.SK or StackColumns.SK formula text in step with an editable, observable list
 * of range arguments. Either load override fills Args while ignoreChange is set, then rebuilds the
 * formula once. After that, any added, removed or reassigned argument, or a change of direction,
 * rebuilds the formula. The result size sums the argument extents along the stacking axis and
 * takes the largest extent across it. On accept, number formats from the sources' first rows are
 * copied onto matching columns of the reference cell's first row.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using System.Text;
using ExcelDna.Integration;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace PrilaNex.net
{
    internal class StackContext : FunctionContextBase
    {
        /// <summary>
        /// True stacks arguments top to bottom (StackRows.SK); false stacks them side by side
        /// (StackColumns.SK).
        /// </summary>
        private bool _IsVertical;
        /// <summary>
        /// Each Args.Add raises CollectionChanged and each ArgRange assignment calls UpdateFormula,
        /// so this flag stops those calls from rebuilding the formula during bulk loads.
        /// </summary>
        private bool ignoreChange;

        public StackContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext, null)
        {
            this.AddArgsCommand = new DelegateCommand(this.OnAddArgsCommandExecuted);
        }

        public string FunctionName { get { return this.IsVertical ? "StackRows.SK" : "StackColumns.SK"; } }

        /// <summary>
        /// Args stays null until this runs, so both load overrides call it before adding anything.
        /// </summary>
        void Initialize()
        {
            this.Args = new ObservableCollection<ArgContext>();
            this.Args.CollectionChanged += this.Args_CollectionChanged;
        }

        public DelegateCommand AddArgsCommand { get; private set; }
        void OnAddArgsCommandExecuted(DelegateCommand obj)
        {
            // The Add raises CollectionChanged, which rebuilds the formula and renumbers every
            // argument name.
            this.Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
        }

        private void Args_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            this.UpdateFormula();
            // ArgName depends on list position, so every name is refreshed after any insert or
            // removal.
            foreach (ArgContext arg in this.Args)
            {
                arg.RefreshName();
            }
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            this.Initialize();
            // Any existing function name other than StackRows.SK is loaded as horizontal.
            this._IsVertical = this.ExistingFunction == "StackRows.SK";

            this.ignoreChange = true;
            for (int i = 0; i < loader.Arguments.Length; i++)
            {
                RefEditValue argRange;
                loader.GetRangeArgument(i, out argRange);
                this.Args.Add(new ArgContext(this) { ArgRange = argRange });
            }
            this.ignoreChange = false;
            this.UpdateFormula();
        }

        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            this.Initialize();
            this._IsVertical = true;

            this.ignoreChange = true;
            // CountA of zero means the selection has no non-empty cells, so two empty argument
            // slots are offered instead.
            if ((double)(ExcelDnaUtil.Application as Microsoft.Office.Interop.Excel.Application).WorksheetFunction.CountA(selection) == 0)
            {
                this.Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
                this.Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
            }
            else
            {
                // The selection becomes the first argument in its RegionDown form, and an empty
                // second slot follows for the user to fill.
                var startRefEdit = RefEditValue.FromRange(selection, this, true, true).ChangeTo(RegionFuncType.RegionDown,
                    false, false, true, true);
                this.Args.Add(new ArgContext(this) { ArgRange = startRefEdit });

                this.Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
            }

            this.ignoreChange = false;
            this.UpdateFormula();
        }

        public bool IsVertical
        {
            get { return this._IsVertical; }
            set
            {
                // Assigning the property, unlike the loaders' direct field writes, notifies the
                // view and rebuilds the formula.
                this._IsVertical = value;
                this.RaisePropertyChanged("IsVertical");
                this.UpdateFormula();
            }
        }

        protected override void GetResultSize(out int height, out int width)
        {
            // Arguments that do not evaluate to a Range are skipped. For example, vertical
            // stacking of a 3x2 and a 4x5 range gives height 7 and width 5.
            height = width = 0;

            foreach (ArgContext argContext in this.Args)
            {
                var range = argContext.ArgRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                if (range != null)
                {
                    if (this.IsVertical)
                    {
                        height += range.Rows.Count;
                        width = Math.Max(width, range.Columns.Count);
                    }
                    else
                    {
                        height = Math.Max(height, range.Rows.Count);
                        width += range.Columns.Count;
                    }
                }
            }

            // When no argument yields a range, the size falls back to 1x1 rather than zero.
            if (height == 0 || width == 0)
            {
                height = width = 1;
            }
        }

        protected override void OnAccept()
        {
            if (this.IsVertical)
            {
                int resultColumn = 0;
                // In vertical mode every argument shares the result columns, so only the first
                // argument's first row supplies formats.
                var firstRange = this.Args.First().ArgRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                if (firstRange != null)
                {
                    foreach (Range range in firstRange.Resize[1, firstRange.Columns.Count])
                    {
                        // Only result columns still formatted as General are changed, and sources
                        // formatted as text ("@") are skipped. The local format string is copied
                        // so it matches the user's locale.
                        if ((ReferenceCell.Cells[1, resultColumn + 1] as Range).NumberFormat == "General")
                        {
                            if (!(range.NumberFormat == "@"))
                            {
                                (ReferenceCell.Cells[1, resultColumn + 1] as Range).NumberFormatLocal = range.NumberFormatLocal;
                            }
                        }
                        resultColumn++;
                    }
                }
            }
            else
            {
                // columnNumber keeps running across arguments, so arguments of 2 and 3 columns map
                // to result columns 1–2 and 3–5.
                int columnNumber = 0;
                foreach (ArgContext argContext in this.Args)
                {
                    var range = argContext.ArgRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                    if (range != null)
                    {
                        foreach (Range subRange in range.Resize[1, range.Columns.Count])
                        {
                            if ((ReferenceCell.Cells[1, columnNumber + 1] as Range).NumberFormat == "General")
                            {
                                if (!(subRange.NumberFormat == "@"))
                                {
                                    (ReferenceCell.Cells[1, columnNumber + 1] as Range).NumberFormatLocal = subRange.NumberFormatLocal;
                                }
                            }
                            columnNumber++;
                        }
                    }
                }
            }
        }

        public override void UpdateFormula()
        {
            // Bulk loads call this once after clearing the flag, so intermediate states are never
            // written.
            if (this.ignoreChange)
            {
                return;
            }

            StringBuilder formula = new StringBuilder();
            formula.Append("=" + this.FunctionName + "(");
            int i = 0;
            foreach (ArgContext arg in this.Args)
            {
                formula.Append(arg.ArgRange.FormulaText);
                // A comma goes after every argument but the last. An empty Args yields "=Name()",
                // and an empty argument contributes its FormulaText as it stands.
                if (i != this.Args.Count - 1)
                {
                    formula.Append(",");
                }
                ++i;
            }
            formula.Append(")");
            this.FormulaText = formula.ToString();
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var result = new List<KeyValuePair<string, string>>();

            // Only arguments that currently evaluate to a Range are counted, e.g. "2 Vertical
            // ranges".
            var validRanges = this.Args.Count(ag => ag.ArgRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range);
            result.Add(new KeyValuePair<string, string>("Stack",
                validRanges.ToString(CultureInfo.InvariantCulture) + (this.IsVertical ? " Vertical " : " Horizontal ") + "ranges"));
            return result;
        }

        protected override List<Microsoft.Office.Interop.Excel.Range> GetInputDataRangeOverride()
        {
            // Collects the evaluated ranges in argument order; unresolved arguments are left out.
            var ranges = new List<Microsoft.Office.Interop.Excel.Range>();
            foreach (var arg in this.Args)
            {
                Microsoft.Office.Interop.Excel.Range range = arg.ArgRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
                if (range != null)
                {
                    ranges.Add(range);
                }
            }
            return ranges;
        }

        public ObservableCollection<ArgContext> Args { get; private set; }

        /// <summary>
        /// One row of the argument list. It holds its parent so it can remove itself, compute its
        /// name and trigger formula rebuilds.
        /// </summary>
        internal class ArgContext : PropertyChangedNotifier
        {
            private StackContext context;

            public ArgContext(StackContext context)
            {
                this.context = context;
                this.DeleteCommand = new DelegateCommand(this.OnDeleteCommandExecuted);
            }

            public DelegateCommand DeleteCommand { get; private set; }
            void OnDeleteCommandExecuted(DelegateCommand obj)
            {
                // Removing from the parent's collection raises its CollectionChanged, which
                // rebuilds the formula and renumbers the remaining names.
                this.context.Args.Remove(this);
            }

            public string ArgName
            {
                get
                {
                    // The position is 1-based, so the third argument reads "Selection 3". It is
                    // only re-read when RefreshName raises the notification.
                    return "Selection " + 
                        (this.context.Args.IndexOf(this) + 1).ToString(
                        CultureInfo.InvariantCulture);
                }
            }

            private RefEditValue _ArgRange;
            public RefEditValue ArgRange
            {
                get { return this._ArgRange; }
                set
                {
                    this._ArgRange = value;
                    this.RaisePropertyChanged("ArgRange");
                    // The parent skips this rebuild while ignoreChange is set.
                    this.context.UpdateFormula();
                }
            }

            internal void RefreshName()
            {
                // Notifies only; the name itself is recomputed from the current index when the
                // getter is next read.
                this.RaisePropertyChanged("ArgName");
            }
        }
    }
}
