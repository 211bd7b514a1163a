using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// A node of the UsingTemplate.SK tree of an ExportToExcel.SK formula: a template
    /// (UsingTemplateFormula) or a repeat/container (TemplateRepeatFormula) in it. Each node has
    /// its data range (ThisDataRange, inherited from the parent when its formula leaves the data
    /// argument empty), the range of the template it covers (MainRange) and its formula text.
    /// </summary>
    abstract class UsingTemplateTreeFormulae : PropertyChangedNotifier
    {
        protected UsingTemplateTreeFormulae(ExportToExcelContext context)
        {
            Context = context;
        }

        public ExportToExcelContext Context { get; private set; }

        protected internal UsingTemplateTreeFormulae _UsingTemplateTreeFormulaeParent;
        protected bool _IsSelected;
        protected internal string _FormulaText = string.Empty;

        public ObservableCollection<UsingTemplateTreeFormulae> UsingTemplateTreeFormulaeChildren { get; } = new ObservableCollection<UsingTemplateTreeFormulae>();

        /// <summary>The children Reset restores (those the formula had when loaded).</summary>
        protected List<UsingTemplateTreeFormulae> ResetTemplateTreeFormulaeChildren { get; } = new List<UsingTemplateTreeFormulae>();

        public RefEditValue ThisDataRange { get; set; }
        public RefEditValue MainRange { get; set; }
        public bool IsHeadersAboveData { get; set; }
        public bool IsDataRangeInherited { get; set; }

        public string FormulaText => _FormulaText;

        /// <summary>The formula text before and after the nested template argument.</summary>
        public string FormulaPart1 { get; set; }
        public string FormulaPart2 { get; set; }

        public DelegateCommand ViewExpandedCommand { get; protected set; }

        /// <summary>The data range of the node above, or the export's data range at the top.</summary>
        protected Excel.Range GetParentDataRange()
        {
            return (_UsingTemplateTreeFormulaeParent?.ThisDataRange?.EvaluatedValue as Excel.Range)
                ?? Context.DataRange?.EvaluatedValue as Excel.Range;
        }

        /// <summary>The data argument as written: empty when the range is the parent's.</summary>
        protected string DataArgument => IsDataRangeInherited || ThisDataRange == null ? string.Empty : ThisDataRange.FormulaText;

        public void RaiseTreePropertyChanges()
        {
            RaisePropertyChanged(nameof(UsingTemplateTreeFormulaeChildren));
            RaisePropertyChanged("IsSelected");
        }

        public void RaiseTreeChildrenPropertyChanges()
        {
            RaiseTreePropertyChanges();
            foreach (var child in UsingTemplateTreeFormulaeChildren)
                child.RaiseTreeChildrenPropertyChanges();
        }

        /// <summary>Checks a main range chosen for this node; errorMsg says why not.</summary>
        public virtual bool CheckMainRange(Excel.Range range, out string errorMsg)
        {
            errorMsg = null;
            return true;
        }

        public virtual bool Validate()
        {
            return UsingTemplateTreeFormulaeChildren.All(c => c.Validate());
        }

        /// <summary>Rebuilds the formula text of this node from its children's.</summary>
        public virtual void UpdateChildFormulae()
        {
            foreach (var child in UsingTemplateTreeFormulaeChildren)
                child.UpdateChildFormulae();
        }
    }

    /// <summary>
    /// A template: UsingTemplate.SK(data, template, part, ...[, Headers.SK(1)]), where template is
    /// the sheet area laid out once per export and each part a RepeatDown.SK, RepeatRight.SK or
    /// Container.SK over a range of it (TemplateRepeatFormula). Other arguments of a loaded
    /// formula are kept as written.
    /// </summary>
    class UsingTemplateFormula : UsingTemplateTreeFormulae
    {
        /// <summary>The arguments after the template: a child node, or text kept as written.</summary>
        readonly List<object> parts = new List<object>();

        /// <summary>A new template at the top of the export.</summary>
        public UsingTemplateFormula(ExportToExcelContext context, RefEditValue dataRange, bool isHeadersAboveData)
            : this(context, (UsingTemplateTreeFormulae)null, dataRange, isHeadersAboveData)
        {
        }

        /// <summary>The export's UsingTemplate.SK argument.</summary>
        public UsingTemplateFormula(ExportToExcelContext context, FunctionContextBase.LoadFormulaHelper formulaHelper, RefEditValue dataRange, bool isHeadersAboveData)
            : this(context, (UsingTemplateTreeFormulae)null, formulaHelper, dataRange, isHeadersAboveData)
        {
        }

        /// <summary>A new, empty template inside a repeat.</summary>
        public UsingTemplateFormula(ExportToExcelContext context, UsingTemplateTreeFormulae parent, RefEditValue dataRange, bool isHeadersAboveData)
            : base(context)
        {
            _UsingTemplateTreeFormulaeParent = parent;
            IsDataRangeInherited = parent != null;
            ThisDataRange = dataRange;
            IsHeadersAboveData = isHeadersAboveData;
            MainRange = RefEditValue.Empty(context);
            UsingTemplateDataElement = new UsingTemplateData(this, RefEditValue.Empty(context));
            Initialize();
            UpdateChildFormulae();
        }

        /// <summary>A loaded UsingTemplate.SK, at the top (parent null) or inside a repeat.</summary>
        public UsingTemplateFormula(ExportToExcelContext context, UsingTemplateTreeFormulae parent, FunctionContextBase.LoadFormulaHelper formulaHelper,
            RefEditValue dataRange, bool isHeadersAboveData)
            : base(context)
        {
            _UsingTemplateTreeFormulaeParent = parent;
            _FormulaText = formulaHelper.GetFormula();
            string firstArg = formulaHelper.GetArgumentFormula(0);
            if (string.IsNullOrEmpty(firstArg) && parent != null)
            {
                IsDataRangeInherited = true;
                ThisDataRange = dataRange;
                IsHeadersAboveData = isHeadersAboveData;
            }
            else
            {
                formulaHelper.GetRangeArgument(0, out RefEditValue ownData);
                ThisDataRange = string.IsNullOrEmpty(firstArg) ? dataRange : ownData;
                IsHeadersAboveData = formulaHelper.Headers != null ? formulaHelper.Headers.Contains(1) : isHeadersAboveData;
            }
            MainRange = RefEditValue.Empty(context);
            formulaHelper.GetRangeArgument(1, out RefEditValue template);
            UsingTemplateDataElement = new UsingTemplateData(this, template);
            Initialize();

            for (int i = 2; i < formulaHelper.ArgumentCount; i++)
            {
                string direction = null;
                if (formulaHelper.GetFunctionArgument(i, out string name))
                    direction = name == "RepeatDown.SK" ? "Down" : name == "RepeatRight.SK" ? "Right" : name == "Container.SK" ? "None" : null;
                if (direction != null)
                {
                    var child = new TemplateRepeatFormula(context, this, formulaHelper.GetArgumentLoader(i), direction, ThisDataRange, IsHeadersAboveData);
                    UsingTemplateTreeFormulaeChildren.Add(child);
                    ResetTemplateTreeFormulaeChildren.Add(child);
                    parts.Add(child);
                }
                else
                    parts.Add(formulaHelper.GetArgumentFormula(i));
            }
        }

        void Initialize()
        {
            ViewExpandedCommand = new DelegateCommand(c =>
            {
                Context.RaiseTreePropertyChanges();
                IsSelected = true;
            });
            UsingTemplateTreeFormulaeChildren.CollectionChanged += (s, e) =>
            {
                // Children added or removed in the tree become (or stop being) parts; text parts stay.
                foreach (var child in UsingTemplateTreeFormulaeChildren.Where(c => !parts.Contains(c)).ToList())
                    parts.Add(child);
                parts.RemoveAll(p => p is UsingTemplateTreeFormulae node && !UsingTemplateTreeFormulaeChildren.Contains(node));
            };
        }

        public UsingTemplateData UsingTemplateDataElement { get; private set; }

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                // Selecting shows this template's area and parts in the export window.
                if (_IsSelected)
                {
                    Context.UsingTemplateElement = UsingTemplateDataElement;
                    Context.ShowTemplate = true;
                }
                RaisePropertyChanged(nameof(IsSelected));
            }
        }

        public override void UpdateChildFormulae()
        {
            base.UpdateChildFormulae();
            var sb = new StringBuilder("UsingTemplate.SK(");
            sb.Append(_UsingTemplateTreeFormulaeParent == null ? ThisDataRange?.FormulaText : DataArgument);
            sb.Append(",").Append(UsingTemplateDataElement.TemplateRange?.FormulaText);
            foreach (var part in parts)
                sb.Append(",").Append(part is UsingTemplateTreeFormulae node ? node.FormulaText : (string)part);
            if (!IsDataRangeInherited && IsHeadersAboveData)
                sb.Append(",Headers.SK(1)");
            sb.Append(")");
            _FormulaText = sb.ToString();
        }

        /// <summary>A template needs its area on the sheet.</summary>
        public override bool Validate()
        {
            if (!(UsingTemplateDataElement.TemplateRange?.EvaluatedValue is Excel.Range))
            {
                PrilaNexRibbon.ShowErrorMessage("Select the template range");
                IsSelected = true;
                return false;
            }
            return base.Validate();
        }

        /// <summary>
        /// A nested template's area must lie inside the main range of the repeat it is in.
        /// </summary>
        public override bool CheckMainRange(Excel.Range range, out string errorMsg)
        {
            errorMsg = null;
            var outer = _UsingTemplateTreeFormulaeParent?.MainRange?.EvaluatedValue as Excel.Range;
            if (outer != null && !UsingTemplateData.Inside(range, outer))
            {
                errorMsg = "The template must lie inside the repeated range";
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// The template shown in the export window (UsingTemplate control): its area and its repeats.
    /// </summary>
    class UsingTemplateData : PropertyChangedNotifier
    {
        readonly UsingTemplateFormula formula;
        RefEditValue _TemplateRange;

        public UsingTemplateData(UsingTemplateFormula formula, RefEditValue templateRange)
        {
            this.formula = formula;
            _TemplateRange = templateRange;
            AddRepeatDownCommand = new DelegateCommand(c => AddRepeat("Down"));
            AddRepeatRightCommand = new DelegateCommand(c => AddRepeat("Right"));
            AddContainerCommand = new DelegateCommand(c => AddRepeat("None"));
        }

        public UsingTemplateFormula Formula => formula;

        public RefEditValue TemplateRange
        {
            get { return _TemplateRange; }
            set
            {
                string errorMsg;
                var range = value?.EvaluatedValue as Excel.Range;
                if (range != null && !formula.CheckMainRange(range, out errorMsg))
                    PrilaNexRibbon.ShowErrorMessage(errorMsg);
                else
                    _TemplateRange = value;
                RaisePropertyChanged(nameof(TemplateRange));
            }
        }

        public DelegateCommand AddRepeatDownCommand { get; private set; }
        public DelegateCommand AddRepeatRightCommand { get; private set; }
        public DelegateCommand AddContainerCommand { get; private set; }

        void AddRepeat(string direction)
        {
            formula.UsingTemplateTreeFormulaeChildren.Add(new TemplateRepeatFormula(formula.Context, formula, direction, formula.ThisDataRange, formula.IsHeadersAboveData));
            formula.Context.RaiseTreePropertyChanges();
        }

        /// <summary>The repeat goes; its nested templates' repeats take its place.</summary>
        public void RemoveIntermediateRepeat(TemplateRepeatFormula repeat)
        {
            var siblings = repeat._UsingTemplateTreeFormulaeParent.UsingTemplateTreeFormulaeChildren;
            int index = siblings.IndexOf(repeat);
            if (index < 0) return;
            siblings.RemoveAt(index);
            foreach (var nested in repeat.UsingTemplateTreeFormulaeChildren.SelectMany(t => t.UsingTemplateTreeFormulaeChildren).ToList())
            {
                nested._UsingTemplateTreeFormulaeParent = repeat._UsingTemplateTreeFormulaeParent;
                siblings.Insert(index++, nested);
            }
            formula.Context.RaiseTreePropertyChanges();
        }

        /// <summary>The repeat goes with everything inside it.</summary>
        public void RemoveEntireRepeat(TemplateRepeatFormula repeat)
        {
            repeat.DeleteThisFormula();
            formula.Context.RaiseTreePropertyChanges();
        }

        /// <summary>
        /// The main range of the template's index-th part must lie inside the template area and
        /// must not overlap the main range of another part.
        /// </summary>
        public bool CheckChildFullRange(Excel.Range range, int index, out string errorMsg)
        {
            errorMsg = null;
            var template = _TemplateRange?.EvaluatedValue as Excel.Range;
            if (template != null && !Inside(range, template))
            {
                errorMsg = "The range must lie inside the template range " + _TemplateRange.DisplayText;
                return false;
            }
            var children = formula.UsingTemplateTreeFormulaeChildren;
            for (int i = 0; i < children.Count; i++)
            {
                if (i == index) continue;
                var other = children[i].MainRange?.EvaluatedValue as Excel.Range;
                if (other != null && AreaOf(other).Intersects(AreaOf(range)) && other.Worksheet.Name == range.Worksheet.Name)
                {
                    errorMsg = "The range overlaps the range of another repeat: " + children[i].MainRange.DisplayText;
                    return false;
                }
            }
            return true;
        }

        internal static Area AreaOf(Excel.Range range)
        {
            return new Area(range.Row, range.Row + range.Rows.Count - 1, range.Column, range.Column + range.Columns.Count - 1);
        }

        internal static bool Inside(Excel.Range inner, Excel.Range outer)
        {
            var innerArea = AreaOf(inner);
            var outerArea = AreaOf(outer);
            return inner.Worksheet.Name == outer.Worksheet.Name
                && innerArea.StartRow >= outerArea.StartRow && innerArea.EndRow <= outerArea.EndRow && innerArea.StartCol >= outerArea.StartCol && innerArea.EndCol <= outerArea.EndCol;
        }
    }

    /// <summary>
    /// A repeat or container of a template as the export window edits it (TemplateRepeat and
    /// ManageEnforcePage controls): its main range, the ranges inside it that repeat per item
    /// (RepeatedRanges), and its other arguments as written. It rebuilds the repeat's formula:
    /// RepeatDown.SK(data, a1, a2, a3, a4, template, main[, repeated][, a8]) or
    /// Container.SK(data, a1, a2, a3, template, main[, a6]), where repeated lists the repeated
    /// ranges (one reference, or several in parentheses).
    /// </summary>
    class RepeatData : WindowContext
    {
        readonly TemplateRepeatFormula formula;
        readonly List<string> leadingArgs = new List<string>();
        string lastArg;

        public RepeatData(ExportToExcelContext context, TemplateRepeatFormula formula, bool isExisting, FunctionContextBase.LoadFormulaHelper formulaHelper)
        {
            ExportContext = context;
            this.formula = formula;
            ReferenceCell = context.ReferenceCell;
            bool container = formula.RepeatDirection == "None";
            int leading = container ? 3 : 4;
            if (formulaHelper != null)
            {
                for (int i = 1; i <= leading; i++)
                    leadingArgs.Add(formulaHelper.GetArgumentFormula(i));
                int mainIndex = container ? 5 : 6;
                if (!container && formulaHelper.ArgumentCount > 7)
                {
                    string repeated = formulaHelper.GetArgumentFormula(7).Trim();
                    if (repeated.StartsWith("(") && repeated.EndsWith(")"))
                        repeated = repeated.Substring(1, repeated.Length - 2);
                    foreach (var text in repeated.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0))
                        RepeatedRanges.Add(new RepeatedRange(this, RefEditValue.FromFormulaText(text, this, true)));
                }
                int lastIndex = container ? mainIndex + 1 : mainIndex + 2;
                if (formulaHelper.ArgumentCount > lastIndex)
                    lastArg = formulaHelper.GetArgumentFormula(lastIndex);
            }
            else
            {
                for (int i = 0; i < leading; i++)
                    leadingArgs.Add(string.Empty);
            }
            RepeatedRanges.CollectionChanged += (s, e) => ExternalUpdateCALL();
        }

        public ExportToExcelContext ExportContext { get; private set; }

        public TemplateRepeatFormula Formula => formula;

        public ObservableCollection<RepeatedRange> RepeatedRanges { get; } = new ObservableCollection<RepeatedRange>();

        public RefEditValue MainRange
        {
            get { return formula.MainRange; }
            set
            {
                string errorMsg;
                var range = value?.EvaluatedValue as Excel.Range;
                if (range != null && !formula.CheckMainRange(range, out errorMsg))
                    PrilaNexRibbon.ShowErrorMessage(errorMsg);
                else
                {
                    formula.MainRange = value;
                    ExternalUpdateCALL();
                }
                RaisePropertyChanged(nameof(MainRange));
            }
        }

        public void RemoveRepeatedRange(RepeatedRange item)
        {
            RepeatedRanges.Remove(item);
        }

        /// <summary>
        /// A repeated range must lie inside the main range and follow the one before it in the
        /// repeat's direction (below it for RepeatDown, right of it for RepeatRight).
        /// </summary>
        public bool CheckRepeatedRangesOrder(RepeatedRange item, RefEditValue value, out string errorMessage)
        {
            errorMessage = null;
            var range = value?.EvaluatedValue as Excel.Range;
            if (range == null)
            {
                errorMessage = "Please select a range";
                return false;
            }
            var main = formula.MainRange?.EvaluatedValue as Excel.Range;
            if (main != null && !UsingTemplateData.Inside(range, main))
            {
                errorMessage = "The repeated range must lie inside the main range " + formula.MainRange.DisplayText;
                return false;
            }
            int index = RepeatedRanges.IndexOf(item);
            var area = UsingTemplateData.AreaOf(range);
            var before = index > 0 ? RepeatedRanges[index - 1].RRange?.EvaluatedValue as Excel.Range : null;
            var after = index >= 0 && index + 1 < RepeatedRanges.Count ? RepeatedRanges[index + 1].RRange?.EvaluatedValue as Excel.Range : null;
            bool down = formula.RepeatDirection != "Right";
            if (before != null)
            {
                var beforeArea = UsingTemplateData.AreaOf(before);
                if (down ? area.StartRow <= beforeArea.EndRow : area.StartCol <= beforeArea.EndCol)
                {
                    errorMessage = "The repeated ranges must follow each other " + (down ? "downwards" : "to the right");
                    return false;
                }
            }
            if (after != null)
            {
                var afterArea = UsingTemplateData.AreaOf(after);
                if (down ? area.EndRow >= afterArea.StartRow : area.EndCol >= afterArea.StartCol)
                {
                    errorMessage = "The repeated ranges must follow each other " + (down ? "downwards" : "to the right");
                    return false;
                }
            }
            return true;
        }

        /// <summary>A repeat needs its main range.</summary>
        public bool CheckData()
        {
            if (!(formula.MainRange?.EvaluatedValue is Excel.Range))
            {
                PrilaNexRibbon.ShowErrorMessage("Select the range of " + formula.RepeatType);
                return false;
            }
            return true;
        }

        /// <summary>Rebuilds the repeat's formula from its arguments and its nested template.</summary>
        public void ExternalUpdateCALL()
        {
            bool container = formula.RepeatDirection == "None";
            var sb = new StringBuilder(formula.RepeatType + ".SK(");
            sb.Append(formula.IsDataRangeInherited ? string.Empty : formula.ThisDataRange?.FormulaText);
            foreach (var arg in leadingArgs)
                sb.Append(",").Append(arg);
            sb.Append(",").Append(formula.UsingTemplateTreeFormulaeChildren.FirstOrDefault()?.FormulaText);
            sb.Append(",").Append(formula.MainRange?.FormulaText);
            if (!container)
            {
                var repeated = RepeatedRanges.Select(r => r.RRange?.FormulaText).Where(t => !string.IsNullOrEmpty(t)).ToList();
                if (repeated.Count > 0 || lastArg != null)
                    sb.Append(",").Append(repeated.Count == 1 ? repeated[0] : repeated.Count > 1 ? "(" + string.Join(",", repeated) + ")" : string.Empty);
            }
            if (lastArg != null)
                sb.Append(",").Append(lastArg);
            sb.Append(")");
            formula._FormulaText = sb.ToString();
        }
    }
}
