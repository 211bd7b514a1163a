/*
 * Models one repeat or container node in a tree of template formulae used when exporting to Excel,
 * built either by parsing an existing formula or as an empty node under a parent. Parsing rebuilds
 * the formula text around its nested argument, resolves the node's data range (taking the parent's
 * when the first argument is empty or matches it) and main range, and adds a nested
 * UsingTemplate.SK call as a child. Each node owns a RepeatData element that becomes the context's
 * current repeat element when the node is selected, reset or fails validation. Validate and
 * UpdateChildFormulae act on children first, then on that element.
 */
using System.Linq;
using System.Text;
using static PrilaNex.net.CalculationHelper;
using Excel = Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
namespace PrilaNex.net
{
	/// <summary>
	/// The formulae that is used for repetition of data in excel
	/// </summary>
	class TemplateRepeatFormula : UsingTemplateTreeFormulae
	{

		/// <summary>
		/// Direction that Reset returns to; set at construction and replaced by SetResetDirn.
		/// </summary>
		string _ResetDirection;
		string _RepeatDirection;
		public RepeatData RepeatDataElement;

		/// <summary>
		/// RepeatDirection must be set before LoadFormulaParts, which picks the argument layout
		/// from it; if that call fails the constructor returns early, leaving commands, ranges,
		/// children and RepeatDataElement unset.
		/// </summary>
		public TemplateRepeatFormula(ExportToExcelContext context,UsingTemplateFormula parentFormulae,
			FunctionContextBase.LoadFormulaHelper formulaHelper, string repeatDirection, RefEditValue parentDataRange, bool isHeadersAboveData)
			: base(context)
		{
			_UsingTemplateTreeFormulaeParent = parentFormulae;
			this.RepeatDirection = repeatDirection;
			_ResetDirection = repeatDirection;
			_FormulaText = formulaHelper.GetFormula();
			if (!LoadFormulaParts(formulaHelper))
				return;
			Initialize();
			string firstArg = formulaHelper.GetArgumentFormula(0);
			string functionName;
			// An empty first argument means this node reuses the parent's data range and header
			// placement.
			if (firstArg == string.Empty)
			{
				IsDataRangeInherited = true;
				ThisDataRange = parentDataRange;
				IsHeadersAboveData = isHeadersAboveData;
			}
			else
			{
				ThisDataRange = RefEditValue.FromFormulaText(firstArg, Context, true);
				Excel.Range tempRange = ThisDataRange.EvaluatedValue as Excel.Range;
				// A first argument that does not evaluate to a range, or whose full address equals
				// the parent data range, is also treated as inherited.
				if (tempRange == null || CalculationHelper.FullAddress(tempRange, false, false, true) ==
					CalculationHelper.FullAddress(GetParentDataRange(), false, false, true))
				{
					IsDataRangeInherited = true;
					ThisDataRange = parentDataRange;
					IsHeadersAboveData = isHeadersAboveData;
				}
				else
				{
					IsDataRangeInherited = false;
					// An own data range counts as having headers above the data only when the
					// first header flag is 1; otherwise IsHeadersAboveData is left unchanged here.
					if (formulaHelper.Headers != null && formulaHelper.Headers.Count > 0 && formulaHelper.Headers[0] == 1)
						IsHeadersAboveData = true;
				}
			}

			// Container layout: main range at argument 5 and nested formula at argument 4; the
			// repeat layout below shifts both by one.
			if (RepeatDirection == "None")		//Container	
			{
				string thirdArg = formulaHelper.GetArgumentFormula(5);
				if (thirdArg == string.Empty)
					MainRange = RefEditValue.Empty(Context);
				else
				{
					MainRange = RefEditValue.FromFormulaText(thirdArg, Context, true);
					// An argument that does not evaluate to a range falls back to an empty
					// reference.
					if (MainRange == null || !(MainRange.EvaluatedValue is Excel.Range))
						MainRange = RefEditValue.Empty(Context);
				}
				if (formulaHelper.GetFunctionArgument(4, out functionName))		//Function check
				{
					// Only a nested UsingTemplate.SK call becomes a child; any other function here
					// is ignored.
					if (functionName == "UsingTemplate.SK")
					{
						UsingTemplateTreeFormulaeChildren.Add(
							new UsingTemplateFormula(Context, this, formulaHelper.GetArgumentLoader(4),
							ThisDataRange, IsHeadersAboveData));
					}
				}
			}
			else
			{
				string sixthArg = formulaHelper.GetArgumentFormula(6);
				if (sixthArg == string.Empty)
					MainRange = RefEditValue.Empty(Context);
				else
				{
					MainRange = RefEditValue.FromFormulaText(sixthArg, Context, true);
					if (MainRange == null || !(MainRange.EvaluatedValue is Excel.Range))
						MainRange = RefEditValue.Empty(Context);
				}
				if (formulaHelper.GetFunctionArgument(5, out functionName))		//Function check
				{
					if (functionName == "UsingTemplate.SK")
					{
						var tempFormulae = new UsingTemplateFormula(Context, this, formulaHelper.GetArgumentLoader(5),
							ThisDataRange, IsHeadersAboveData);
						UsingTemplateTreeFormulaeChildren.Add(tempFormulae);
						// Repeat nodes also record the child so Reset can restore it; the
						// container branch records nothing, so after Reset a container built here
						// has no children.
						ResetTemplateTreeFormulaeChildren.Add(tempFormulae);                       
					}
				}
			}
			RepeatDataElement = new RepeatData(Context, this, true, formulaHelper);
		}

        /// <summary>
        /// Builds a new node with empty formula text that inherits the parent's data range, has an
        /// empty main range and starts with one new UsingTemplateFormula child; unlike the parsing
        /// constructor it does not record that child for Reset.
        /// </summary>
        public TemplateRepeatFormula(ExportToExcelContext context, UsingTemplateFormula parentFormulae,string repeatDirection,
			RefEditValue parentDataRange, bool isHeadersAboveData) : base(context)
        {
			_UsingTemplateTreeFormulaeParent = parentFormulae;
			Initialize();
			_FormulaText = "";
			IsDataRangeInherited = true;
			ThisDataRange = parentDataRange;
			IsHeadersAboveData = isHeadersAboveData;
			MainRange = RefEditValue.Empty(Context);
			UsingTemplateTreeFormulaeChildren.Add(new UsingTemplateFormula(Context, this,ThisDataRange,IsHeadersAboveData));
			this.RepeatDirection = repeatDirection;
			_ResetDirection = repeatDirection;
			RaiseTreePropertyChanges();
			RepeatDataElement = new RepeatData(Context, this, false, null);
		}
        void Initialize()
		{
			ViewExpandedCommand = new DelegateCommand(OnViewExpandedCommandExecuted);
			DeleteEntireRepeat = new DelegateCommand(OnDeleteEntireRepeatCommandExecuted);
			DeleteIntermediateRepeat = new DelegateCommand(OnDeleteIntermediateRepeatCommandExecuted);
		}

		/// <summary>
		/// Makes the current direction the one Reset restores.
		/// </summary>
		public void SetResetDirn() { _ResetDirection = _RepeatDirection; }

		public string RepeatDirection
		{
			get => _RepeatDirection;
            // RepeatType is raised too because it is derived from the direction.
            set
			{
				_RepeatDirection = value; RaisePropertyChanged("RepeatDirection"); RaisePropertyChanged("RepeatType");
            }
		}

        public string RepeatType
		{
			get {
				// For example, None gives Container and Down gives RepeatDown.
				if (_RepeatDirection == "None")
					return "Container";
				else
					return "Repeat" + _RepeatDirection;
			}
        }
		public bool IsSelected
		{
			get => _IsSelected;
            // Selecting makes this node's RepeatData the context's current element and hides the
            // template; deselecting only raises the change notifications.
            set {
				_IsSelected = value;
				if (_IsSelected)
				{
					Context.RepeatElement = RepeatDataElement;
					Context.ShowTemplate = false;
				}
				RaisePropertyChanged("IsSelected");
				RaiseTreePropertyChanges();
			}
		}

		/// <summary>
		/// Writes the backing field directly, so no RepeatDirection or RepeatType notification is
		/// raised; the children are replaced by the saved reset list and a new RepeatData is made
		/// current.
		/// </summary>
		public void Reset()
		{
			_RepeatDirection = _ResetDirection;
			UsingTemplateTreeFormulaeChildren.Clear();
			for (int i = 0; i < ResetTemplateTreeFormulaeChildren.Count; i++)
				UsingTemplateTreeFormulaeChildren.Add(ResetTemplateTreeFormulaeChildren[i]);
			RepeatDataElement = new RepeatData(Context, this, true, null);
			Context.RepeatElement = RepeatDataElement;
			Context.ShowTemplate = false;
		}

		/// <summary>
		/// Splits the formula around its nested argument: FormulaPart1 is the function name and the
		/// arguments before it, FormulaPart2 the arguments after it plus the closing parenthesis.
		/// Fewer than six arguments shows an error and returns false. Example, RepeatDown with nine
		/// arguments a0 to a8: part 1 is RepeatDown.SK(a0,a1,a2,a3,a4 and part 2 is a6,a7,a8),
		/// leaving out a5.
		/// </summary>
		public bool LoadFormulaParts(FunctionContextBase.LoadFormulaHelper formulaHelper)
		{
			StringBuilder tempBuilder = new StringBuilder();
			if (RepeatDirection == "None")
			{
				if (formulaHelper.ArgumentCount < 6)
				{
					PrilaNexRibbon.ShowErrorMessage("Wrong Formula. Please Close the window");
					return false;
				}
				tempBuilder.Append("Container.SK(").Append(formulaHelper.GetArgumentFormula(0)).Append(",").
				  Append(formulaHelper.GetArgumentFormula(1)).Append(",").Append(formulaHelper.GetArgumentFormula(2)).Append(",").
				  Append(formulaHelper.GetArgumentFormula(3));
				FormulaPart1 = tempBuilder.ToString();
				tempBuilder = new StringBuilder();
				tempBuilder.Append(formulaHelper.GetArgumentFormula(5));
				// Argument 6 is appended only when the count is exactly seven.
				if(formulaHelper.ArgumentCount == 7)
                {
					tempBuilder.Append(",") .Append(formulaHelper.GetArgumentFormula(6));
                }
				tempBuilder.Append(")");
				FormulaPart2 = tempBuilder.ToString();
			}
			else
			{
				if (formulaHelper.ArgumentCount < 6)
				{
					PrilaNexRibbon.ShowErrorMessage("Wrong Formula. Please Close the window");
					return false;
				}
				// Any direction other than Down is written as RepeatRight.
				if (RepeatDirection == "Down")
					tempBuilder.Append("RepeatDown.SK(");
				else
					tempBuilder.Append("RepeatRight.SK(");
				tempBuilder.Append(formulaHelper.GetArgumentFormula(0)).Append(",").Append(formulaHelper.GetArgumentFormula(1)).Append(",").
				Append(formulaHelper.GetArgumentFormula(2)).Append(",").Append(formulaHelper.GetArgumentFormula(3)).Append(",").Append(formulaHelper.GetArgumentFormula(4));
				FormulaPart1 = tempBuilder.ToString();
				tempBuilder = new StringBuilder();
				tempBuilder.Append(formulaHelper.GetArgumentFormula(6));
				if(formulaHelper.ArgumentCount > 7)
                {
					tempBuilder.Append(",") .Append(formulaHelper.GetArgumentFormula(7));
				}
				if (formulaHelper.ArgumentCount > 8)
				{
					tempBuilder.Append(",").Append(formulaHelper.GetArgumentFormula(8));
				}
				tempBuilder.Append(")");
				FormulaPart2 = tempBuilder.ToString();
			}
			return true;
		}

		public DelegateCommand DeleteIntermediateRepeat { get; private set; }
		private void OnDeleteIntermediateRepeatCommandExecuted(DelegateCommand command)
		{
			// Removal is handled by the context's UsingTemplateElement, which receives this node.
			Context.UsingTemplateElement.RemoveIntermediateRepeat(this);
		}
		public DelegateCommand DeleteEntireRepeat { get; private set; }
		private void OnDeleteEntireRepeatCommandExecuted(DelegateCommand command)
		{
			Context.UsingTemplateElement.RemoveEntireRepeat(this);
		}

		/// <summary>
		/// Refreshes the context tree, then selects this node, which makes its RepeatData current.
		/// </summary>
		protected void OnViewExpandedCommandExecuted(DelegateCommand cmd)
		{
			Context.RaiseTreePropertyChanges();
			IsSelected = true;
		}

		/// <summary>
		/// IsDirectSelect is cleared while this node is removed from its parent and the parent is
		/// selected, then set back to true; the parent must be a UsingTemplateFormula.
		/// </summary>
		public void DeleteThisFormula()
		{
			Context.IsDirectSelect = false;
			_UsingTemplateTreeFormulaeParent.UsingTemplateTreeFormulaeChildren.Remove(this);
			(_UsingTemplateTreeFormulaeParent as UsingTemplateFormula).IsSelected = true;
			Context.IsDirectSelect = true;
			RaisePropertyChanged("UsingTemplateFormulaElement");
		}

		/// <summary>
		/// Finds this node's position among the parent's children by matching FormulaText, so
		/// siblings with identical text resolve to the first one, and lets the parent's data
		/// element check the range at that index; no match gives an error message and false.
		/// </summary>
		public override bool CheckMainRange(Excel.Range range, out string errorMsg)
		{
			var parentFormula = _UsingTemplateTreeFormulaeParent as UsingTemplateFormula;
			int index = Comparisons.IndexOf<UsingTemplateTreeFormulae>(parentFormula.UsingTemplateTreeFormulaeChildren,
				lambda => FormulaText == lambda.FormulaText);
			if (index < 0)
			{
				errorMsg = "System backend error";
				return false;
			}
			return parentFormula.UsingTemplateDataElement.CheckChildFullRange(range, index, out errorMsg);
		}

		/// <summary>
		/// Children are checked first and the first failure stops the check; only when all pass is
		/// this node's RepeatData checked.
		/// </summary>
		public override bool Validate()
		{
			foreach (UsingTemplateTreeFormulae child in UsingTemplateTreeFormulaeChildren)
			{
				if (!child.Validate())
					return false;
			}
			if (!RepeatDataElement.CheckData())
			{//Setting selected repeatelement as this might be not selected one after child error
				// Making this element current shows the error against this node even if a child
				// was selected during the child checks.
				Context.RepeatElement = RepeatDataElement;
				Context.ShowTemplate = false;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Children are updated before this node's RepeatData is told to update.
		/// </summary>
		public override void UpdateChildFormulae()
		{
			foreach (UsingTemplateTreeFormulae child in UsingTemplateTreeFormulaeChildren)
			{
				child.UpdateChildFormulae();
			}

			RepeatDataElement.ExternalUpdateCALL();
		}
	}
}
