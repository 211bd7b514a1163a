/*
 * Backs a dialog that builds a Combinations.SK worksheet formula from an editable list of ranges,
 * each wrapped in an ArgContext. LoadExistingFormula or LoadFromSelection fills the list after
 * calling Initialize. After that, every argument edit, header toggle, add or delete goes through
 * UpdateFormula, which rebuilds FormulaText and the expected result size. The ignoreChange flag
 * holds those rebuilds off while a load fills the list, and one rebuild runs at its end. OnAccept
 * then copies number formats from the source ranges onto the result's first row.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
	internal class CaseGenContext : FunctionContextBase
	{
		/// <summary>
		/// Total column count across all argument ranges; UpdateFormula recomputes it and
		/// GetResultSize reads it as the result width.
		/// </summary>
		private int Cols;
		private int _Cases;
        /// <summary>
        /// Set during loads so the many UpdateFormula calls from ArgRange setters, header flags and
        /// CollectionChanged do nothing until the list is complete.
        /// </summary>
        private bool ignoreChange;
        
        public CaseGenContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
			: base(selection, formulaNodePtr, minimalContext)
		{
            AddArgsCommand = new DelegateCommand(OnAddArgsCommandExecuted);
        }

		public string FunctionName => "Combinations.SK";

        /// <summary>
        /// Args is null until one of the load methods calls this, so AddArgsCommand and
        /// UpdateFormula depend on a load having run first.
        /// </summary>
        private void Initialize()
        {
            Args = new ObservableCollection<ArgContext>();
            Args.CollectionChanged += Args_CollectionChanged;
        }

        public DelegateCommand AddArgsCommand { get; private set; }
        private void OnAddArgsCommandExecuted(DelegateCommand command)
        {
            Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
        }

        /// <summary>
        /// Positions shift on every insert or removal, so every argument refreshes its "Range n"
        /// label, not just the one that changed.
        /// </summary>
        private void Args_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateFormula();

            foreach(var arg in Args)
            {
                arg.RefreshName();
            }
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            Initialize();

            // Setting ArgRange and the header flags below would otherwise rebuild the formula once
            // per argument from a half-built list.
            ignoreChange = true;
            
            var headers = loader.Headers;
            
            for (var i = 0; i < loader.ArgumentCount; i++)
            {
                loader.GetRangeArgument(i, out RefEditValue range);
                ArgContext arg = new ArgContext(this)
                {
                    ArgRange = range,
                };
                // When the formula has no header list, the flags that updateProps derived from the
                // sheet are left as they are. When it does, positions are 1-based, so argument i
                // is checked if the list contains i + 1.
                if (headers != null)
                {
                    if (headers.Contains(i + 1))
                    {
                        arg.ShowHeadersAboveData = true;
                        arg.IsHeadersChecked = true;
                    }
                    else
                    {
                        arg.IsHeadersChecked = false;
                    }
                }
                
                Args.Add(arg);
            }
            
            ignoreChange = false;
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
		{
            Initialize();

            ignoreChange = true;

            var countNonBlanks =
                ((Excel.Application)ExcelDnaUtil.Application).WorksheetFunction.CountA(selection);
            // With an empty selection, two empty slots are offered. Otherwise the selection fills
            // the first slot, expanded with RegionDown, and the second slot stays empty.
            if (countNonBlanks == 0)
            {
                Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
                Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
            }
            else
            { 
                var range = RefEditValue.FromRange(selection, this)
                    .ChangeTo(RegionFuncType.RegionDown, initFromSelection: true);
                Args.Add(new ArgContext(this) { ArgRange = range });
                Args.Add(new ArgContext(this) { ArgRange = RefEditValue.Empty(this) });
            }

            ignoreChange = false;

            UpdateFormula();
        }

        public bool ShowCounts { get; private set; }
		public int Cases { get { return _Cases; } private set { _Cases = value; RaisePropertyChanged(nameof(Cases)); } }

		/// <summary>
		/// With ranges of 3 rows by 2 columns and 4 rows by 1 column, Cases is 3 × 4 = 12 and Cols
		/// is 3, giving a 12 by 3 result. Any unresolved argument falls back to 1 by 1.
		/// </summary>
		protected override void GetResultSize(out int height, out int width)
		{
			height = width = 1;

			if (ShowCounts)
			{
				height = Cases;
				width = Cols;
			}
		}

		protected override void OnAccept()
		{
			// Counts result columns across all ranges in order, so a 2-column range followed by a
			// 1-column range maps onto result columns 1, 2 and 3.
			int col = 0;
			foreach (var arg in Args)
			{
				var range = arg.ArgRange.EvaluatedValue as Excel.Range;
				if (range == null)
				{
					continue;
				}
				// Walks only the first row of the source range, one cell per column.
				foreach (Excel.Range sourceCell in range.Resize[1, range.Columns.Count])
				{
					// Only a result column still in General format is changed, and text-formatted
					// ("@") sources are not copied.
					if (ReferenceCell.Cells[1, col + 1].NumberFormat == "General")
					{
						if (sourceCell.NumberFormat != "@")
						{
							ReferenceCell.Cells[1, col + 1].NumberFormatLocal = sourceCell.NumberFormatLocal;
						}
					}

					col++;
				}
			}
		}

		public override void UpdateFormula()
		{
			if (ignoreChange)
			{
				return;
			}

			var sb = new StringBuilder();
			sb.Append("=" + FunctionName + "(");

			var index = 0;
			// Cases starts at 1 as the product's identity. Once any argument fails to evaluate to
			// a range it becomes 0 and stays 0, which turns ShowCounts off.
			ShowCounts = false;
			Cases = 1;
            Cols = 0;
            foreach (var arg in Args)
			{
				sb.Append(arg.ArgRange.FormulaText);
				if (index != Args.Count - 1)
				{
					sb.Append(",");
				}
				index++;

				var evaluatedValue = arg.ArgRange.EvaluatedValue as Excel.Range;
				if (evaluatedValue != null)
				{
					Cases *= evaluatedValue.Rows.Count;
					Cols += evaluatedValue.Columns.Count;
				}
				else
				{
					Cases = 0;
				}
			}

			ShowCounts = Cases != 0;
            // ShowCounts has a plain private setter, so its change is raised here by hand.
            RaisePropertyChanged(nameof(ShowCounts));

            // The header list holds the 1-based positions of checked arguments, e.g. with the
            // first and third checked the text ends in ", Headers.SK(1, 3))", or ", Headers.SK())"
            // when none are checked.
            sb.Append(", Headers.SK(");
            if (Args.Any(a => a.IsHeadersChecked))
            {
                var first = true;
                int i = 1;
                foreach (var arg in Args)
                {
                    if (arg.IsHeadersChecked)
                    {
                        if (!first)
                        {
                            sb.Append(", ");
                        }

                        sb.Append(i.ToString(CultureInfo.InvariantCulture));
                        first = false;
                    }

                    i++;
                }
            }

            // The first parenthesis closes Headers.SK and the second closes the outer function
            // call.
            sb.Append(")");
            sb.Append(")");

			this.FormulaText = sb.ToString();
		}

		/// <summary>
		/// Arguments that do not evaluate to a range are skipped, so the list can be shorter than
		/// Args.
		/// </summary>
		protected override List<Excel.Range> GetInputDataRangeOverride()
        {
			var ranges = new List<Excel.Range>();

			foreach (var arg in this.Args)
			{
				var range = arg.ArgRange.EvaluatedValue as Excel.Range;
				if (range != null)
				{
					ranges.Add(range);
				}
			}

			return ranges;
        }

        public ObservableCollection<ArgContext> Args { get; private set; }

        internal class ArgContext : PropertyChangedNotifier
        {
			private CaseGenContext context;
            private RefEditValue _ArgRange;
			private bool _ShowHeadersAboveData;
            private bool _IsHeadersChecked;

            public ArgContext(CaseGenContext context)
			{
				this.context = context;

				DeleteCommand = new DelegateCommand(OnDeleteCommandExecuted);
            }

            public DelegateCommand DeleteCommand { get; private set; }
            /// <summary>
            /// Removing the argument raises CollectionChanged, which rebuilds the formula and
            /// renumbers the remaining labels.
            /// </summary>
            private void OnDeleteCommandExecuted(DelegateCommand command)
            {
                context.Args.Remove(this);
            }


            public string ArgName => "Range " + (context.Args.IndexOf(this) + 1).ToString(CultureInfo.InvariantCulture);

            public RefEditValue ArgRange { 
				get { return _ArgRange; }
				// Every assignment, including the one in an object initializer, recomputes the
				// header flags and asks the owner to rebuild its formula.
				set
                {
                    _ArgRange = value;
                    RaisePropertyChanged(nameof(ArgRange));
					updateProps();
                    context.UpdateFormula();
                }
			}

            private void updateProps()
            {
                var range = _ArgRange.EvaluatedValue as Excel.Range;

                if (range != null)
                {
                    var first = range.Resize[1, 1];
                    // True when the range starts below row 1 and the row directly above it, at the
                    // same width, has any nonblank cell. The Row > 1 test keeps Offset[-1] from
                    // going above the sheet.
                    ShowHeadersAboveData = first.Row > 1 
                        && first.Application.WorksheetFunction.CountA(range.Resize[1].Offset[-1]) > 0;

                    // A header can only stay checked while a header row exists, so a lost header
                    // row clears the check.
                    if (!ShowHeadersAboveData)
                    {
                        IsHeadersChecked = ShowHeadersAboveData;
                    }
                }
            }

            public bool ShowHeadersAboveData
            {
                get { return _ShowHeadersAboveData; }
                set
                {
                    _ShowHeadersAboveData = value;
                    RaisePropertyChanged(nameof(ShowHeadersAboveData));
                }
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
                    RaisePropertyChanged(nameof(IsHeadersChecked));
                    // Toggling the check changes the Headers.SK list, so the formula is rebuilt.
                    context.UpdateFormula();
                }
            }

            internal void RefreshName()
            {
                RaisePropertyChanged(nameof(ArgName));
            }
        }
	}
}
