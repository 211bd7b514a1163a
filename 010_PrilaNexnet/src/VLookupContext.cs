/*
 * Builds and re-reads the worksheet formula for a two-range row lookup (VLookup.SK) or row
 * comparison (CompareRows.SK), with the mode taken from a function-name string. A new report
 * starts in LoadFromSelection, which asks the user for both ranges; an existing one starts in
 * LoadExistingFormula, which reads them back from the formula. Both paths set the mode, call
 * Initialize and then OnRangesChanged. OnRangesChanged rebuilds the column lists, prunes report
 * columns, rebuilds or refreshes the FilterTree of match conditions and regenerates FormulaText
 * through UpdateFormula. The load paths write backing fields such as _LeftRange directly, so the
 * setters' rebuilds do not fire mid-load. OnAccept writes header labels and number formats to the
 * sheet.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Action = System.Action;

namespace PrilaNex.net
{
    /// <summary>
    /// This context is used both for VLookup.SK and CompareRows.SK, depending upon the calling function name
    /// </summary>
    internal class VLookupContext : ReportFunctionContext, IFilterTreeContext, ReportFunctionContext.IReportColumnsContext
    {
        /// <summary>
        /// Set by SetAdditionalParameter and compared with "VLookup.SK" in LoadFromSelection; null
        /// or any other value selects CompareRows mode.
        /// </summary>
        private string initialFunctionality;

        /// <summary>
        /// Read only in OnAccept: zero shifts ReferenceCell down one row before headers are
        /// written, and a value larger than ReportItems.Count clears the extra header cells to the
        /// right.
        /// </summary>
        public int PreviousColSize;

        /// <summary>
        /// Rebuilt by CreateReportInfos with one command for each entry of ReportInfos, named by
        /// that entry's Description.
        /// </summary>
        public CommandList AddReportMenu { get; private set; } = new CommandList();

        /// <summary>
        /// minimalContext and additionalParameter are forwarded in swapped order, because the base
        /// constructor takes minimalContext first.
        /// </summary>
        public VLookupContext(Range selection, IntPtr formulaNodePtr, object additionalParameter = null, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter) { }
        protected override void SetAdditionalParameter(object additionalParameter)
        {
            // The "as" cast yields null for any non-string parameter, and LoadFromSelection then
            // treats the context as CompareRows.
            initialFunctionality = additionalParameter as string;
        }

        /// <summary>
        /// Creates the commands and fresh TabularRangeInfo objects, discarding any earlier column
        /// lists. It must run after _IsLookUp is set, because the description suffixes depend on
        /// it. It must also run before OnRangesChanged, whose CreateColumnInfos calls SetDataRange
        /// on these infos.
        /// </summary>
        private void Initialize()
        {
            ReportAllColumnsCommand = new DelegateCommand(OnReportAllColumnsCommandExecuted);
            DeleteAllReportColumnsCommand = new DelegateCommand(OnDeleteAllReportColumnsCommand);
            DeleteSelReportColumnsCommand = new DelegateCommand(OnDeleteSelReportColumnsCommand);

            ModifySelectionCommand = new DelegateCommand<string>(OnModifySelectionCommandExecuted);
            MoveUpCommand = new DelegateCommand(OnMoveUpCommandExecuted);
            MoveDownCommand = new DelegateCommand(OnMoveDownCommandExecuted);

            ChangeFunctionCommand = new DelegateCommand<ReportFunction>(OnChangeFunctionCommandExecuted);

            LeftRangeInfo = new FilterTree.TabularRangeInfo(LeftRangeDescriptionSuffix);
            RightRangeInfo = new FilterTree.TabularRangeInfo(RightRangeDescriptionSuffix);
        }

        /// <summary>
        /// Used as the caption of every RefEdit selection window; CompareRows mode shows "Merge".
        /// </summary>
        public string Title => IsLookUp ? "Lookup" : "Merge";

        bool _IsCompareRows;
        public bool IsCompareRows
        {
            get { return _IsCompareRows; }
        }
        bool _IsLookUp;
        public bool IsLookUp
        {
            get { return _IsLookUp; }
        }
        /// <summary>
        /// Mode is fixed here from initialFunctionality. Both ranges are then requested in turn,
        /// and the selection prefills the first one asked unless it is blank.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            SwappedColsMapping.Clear();

            _IsLookUp = initialFunctionality == "VLookup.SK";
            _IsCompareRows = !_IsLookUp;

            //set default value of before creating context menu
            _HasMatchCondition = true; // Columns are matched by default in compare rows.

            // The commands and range infos must exist before OnRangesChanged runs below.
            Initialize();
            Application xlApp = (Application)ExcelDnaUtil.Application;
           
            // CountA of zero means every cell of the selection is blank. The selection is then
            // taken as the output position, cut to its top-left cell, rather than as data to
            // prefill.
            bool isRangeEmpty = xlApp.WorksheetFunction.CountA(selection) == 0;
            // In lookup mode the selection prefills the key range (RightRange) and the lookup
            // table (LeftRange) is asked second. CompareRows mode does the reverse.
            if (IsLookUp)
            {
                if (isRangeEmpty)
                {
                    selection = selection.Resize[1, 1];
                    ReferenceCell = selection;

                    // The out argument writes _HeadersAboveRight directly, so the
                    // HeadersAboveRight setter and its display-name refresh do not run here.
                    _RightRange = RefEdit.SelectDataRange(RefEditValue.Empty(this)
                        , new RefEditWindow.Context(RightRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                        , out _HeadersAboveRight);
                }
                else
                {
                    _RightRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this, hasHeaders: true, rangeIncludesHeaders: true)
                        , new RefEditWindow.Context(RightRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                        , out _HeadersAboveRight);
                }

                _LeftRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                    new RefEditWindow.Context(LeftRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                    , out _HeadersAboveLeft);
            }
            else
            {
                if (isRangeEmpty)
                {
                    selection = selection.Resize[1, 1];
                    ReferenceCell = selection;

                    _LeftRange = RefEdit.SelectDataRange(RefEditValue.Empty(this),
                    new RefEditWindow.Context(LeftRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                    , out _HeadersAboveLeft);
                }
                else
                {
                    _LeftRange = RefEdit.SelectDataRange(RefEditValue.FromRange(selection, this, hasHeaders: true, rangeIncludesHeaders: true)
                    , new RefEditWindow.Context(LeftRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                    , out _HeadersAboveLeft);
                }

                _RightRange = RefEdit.SelectDataRange(RefEditValue.Empty(this)
                    , new RefEditWindow.Context(RightRangeTitle, Title, RefEditMode.AnyRange), RefEdit.RequiredRange
                    , out _HeadersAboveRight);
            }

            // While no Tree exists yet, an unresolved range makes OnRangesChanged throw
            // OperationCanceledException, which ends this load.
            OnRangesChanged();

            // HeadersAboveLeft is read after OnRangesChanged, which may change it because
            // CreateColumnInfos passes _HeadersAboveLeft by ref. The fields are set directly, so
            // no change notification is raised.
            if (HeadersAboveLeft)
            {
                _CopyHeaders = true;
                _ShowCopyHeaders = true;
            }
        }

        bool _ShowCopyHeaders;
        public bool ShowCopyHeaders
        {
            get { return _ShowCopyHeaders; }
            // Hiding the checkbox also forces CopyHeaders off, so header copying cannot stay on
            // while its option is hidden.
            set
            {
                _ShowCopyHeaders = value;
                if (!value)
                    CopyHeaders = false;
                RaisePropertyChanged(nameof(ShowCopyHeaders));
            }
        }

        bool _CopyHeaders;
        public bool CopyHeaders
        {
            get { return _CopyHeaders; }
            set
            {
                _CopyHeaders = value;
                RaisePropertyChanged(nameof(CopyHeaders));
            }
        }

        bool _MatchOnlyOnce;
        public bool MatchOnlyOnce
        {
            get { return _MatchOnlyOnce; }
            // Clearing this cascades: MultiMatchMode becomes false, and its setter then restores
            // HasMatchCondition to true if it was off.
            set
            {
                _MatchOnlyOnce = value;
                //reset multi match mode if match only once is false
                if (!MatchOnlyOnce)
                    MultiMatchMode = false;

                RaisePropertyChanged(nameof(MatchOnlyOnce));
            }
        }
        bool _MultiMatchMode;
        public bool MultiMatchMode
        {
            get { return _MultiMatchMode; }
            // MultiCriteria is created once on first enable and is kept when the mode is turned
            // off, so turning it back on restores the earlier column choices. Turning the mode off
            // while no equality condition exists forces HasMatchCondition back on.
            set
            {
                _MultiMatchMode = value;
                //create multimatch criteria object if multimatch mode is selected
                if (MultiCriteria == null && value)
                    MultiCriteria = new MultiMatchCriteria(this);

                //reset (equality) match condition if mulitmatch mode is false.
                if (!value && !HasMatchCondition)
                    HasMatchCondition = true;

                RaisePropertyChanged(nameof(MultiMatchMode));
            }
        }
        bool _HasMatchCondition;
        public bool HasMatchCondition
        {
            get { return _HasMatchCondition; }
            set
            {
                // Returning early on an unchanged value means no PropertyChanged event is raised
                // when nothing changed.
                if (_HasMatchCondition == value)
                    return;

                _HasMatchCondition = value;
                RaisePropertyChanged(nameof(HasMatchCondition));
            }
        }
        MultiMatchCriteria _MultiCriteria;
        /// <summary>
        /// Assigned by the MultiMatchMode setter or by LoadExistingFormula; UpdateFormula
        /// dereferences it whenever MultiMatchMode is true.
        /// </summary>
        public MultiMatchCriteria MultiCriteria
        {
            get { return _MultiCriteria; }
            set
            {
                _MultiCriteria = value;
                RaisePropertyChanged(nameof(MultiCriteria));
            }
        }
  
        /// <summary>
        /// Holds the parts of the MultiMatchBy.SK argument: a right-table column that is summed and
        /// compared with a left-table column, and an optional group-by range. All three start as
        /// empty RefEditValues.
        /// </summary>
        public class MultiMatchCriteria : PropertyChangedNotifier
        {
            public MultiMatchCriteria(VLookupContext vlpContext)
            {
                this.context = vlpContext;

                LeftTableCol = RefEditValue.Empty(context);
                RightTableCol = RefEditValue.Empty(context);
                GroupBy = RefEditValue.Empty(context);
            }
            VLookupContext context;

            /// <summary>
            /// Read live from the owning context on each access; a null range info yields a new
            /// empty list each time.
            /// </summary>
            public List<FilterTree.ColumnInfo> LeftColInfo
                => context.LeftRangeInfo?.ColumnInfos ?? new List<FilterTree.ColumnInfo>();

            public List<FilterTree.ColumnInfo> RightColInfo
                => context.RightRangeInfo?.ColumnInfos ?? new List<FilterTree.ColumnInfo>();

            public RefEditValue LeftTableCol { get; set; }

            public RefEditValue RightTableCol { get; set; }

            bool _HasGrouping;
            public bool HasGrouping
            {
                get { return _HasGrouping; }
                set
                {
                    _HasGrouping = value;
                    RaisePropertyChanged(nameof(HasGrouping));
                }
            }
            public RefEditValue GroupBy { get; set; }

            /// <summary>
            /// With RightTableCol "B2:B10", LeftTableCol "E2:E5" and grouping by "A2:A10", this
            /// gives "MultiMatchBy.SK(SUM(B2:B10)=E2:E5,A2:A10)". LoadExistingFormula parses the
            /// same shape: the equality is argument 0, and the SUM call is the equality's argument
            /// 0.
            /// </summary>
            public string GetFormulaText()
            {
                StringBuilder builder = new StringBuilder();
                builder.Append("MultiMatchBy.SK(SUM(");
                builder.Append(RightTableCol.FormulaText);
                builder.Append(")=");
                builder.Append(LeftTableCol.FormulaText);
                if (HasGrouping)
                {
                    builder.Append(",").Append(GroupBy.FormulaText);
                }
                builder.Append(")");
                return builder.ToString();
            }
        }

        /// <summary>
        /// The result is a single row with one column per report item, so three report items give 1
        /// by 3.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = 1;
            width = ReportItems.Count;
        }

        /// <summary>
        /// Returns the first failing message, or null when the editor may be accepted. A right
        /// range is required only in CompareRows mode. A match condition counts as invalid when
        /// _isValidFormula returns 0 for it with "=" prepended.
        /// </summary>
        protected override string Validate()
        {
            Range leftRange = LeftRange.EvaluatedValue as Range;
            Range rightRange = RightRange.EvaluatedValue as Range;

            if (leftRange == null)
                return "Please select the " + LeftRangeLabel;

            if (rightRange == null && IsCompareRows)
                return "Please select the Right Range";

            if (ReportItems.Count == 0)
                return "Add atleast one Field to report";

            if (HasMatchCondition && CalculationHandler._isValidFormula("=" + MatchFormula) == 0)
                return "Invalid Match condition provided.";
            return null;
        }
        /// <summary>
        /// Proposes the cell just right of the right range's first row. For a right range C5:E20,
        /// Cells[1, 4] is F5. With CopyHeaders on, it moves up to F4 so the header row sits above
        /// the result; row 1 has no row above, so no shift is made there.
        /// </summary>
        protected override Range GetPreferredTarget()
        {
            Range rightRange = RightRange.EvaluatedValue as Range;
            if (rightRange == null)
                return base.GetPreferredTarget();

            dynamic result0 = rightRange.Cells[1, rightRange.Columns.Count + 1];
            rightRange = result0;
            if (CopyHeaders && rightRange.Row > 1)
            {
                rightRange = rightRange.Offset[-1];
            }

            return rightRange;
        }
        /// <summary>
        /// Writes header labels into the row above the result when CopyHeaders is on, copies source
        /// number formats into the result cells, then updates dependent formulas.
        /// </summary>
        protected override void OnAccept()
        {
            //Output Header
            if (CopyHeaders)
            {
                // When zero, ReferenceCell moves to the cell below its top-left (Cells[2,1]). The
                // header row computed below is then the row ReferenceCell first occupied.
                if (PreviousColSize == 0)
                {
                    dynamic result = ReferenceCell.Cells[2, 1];
                    ReferenceCell = result;
                }

                Range headerCell = ReferenceCell.Resize[1, 1];
                // When the reference cell lies in an array formula, the header is anchored to that
                // array's top-left cell instead.
                if (CalculationHelper.Has_Array(ReferenceCell))
                {
                    headerCell = ReferenceCell.CurrentArray.Resize[1, 1];
                }
                // A result on row 1 has no row above it for headers, so none are written.
                if (headerCell.Row > 1)
                {
                    //using offset property and header cell we can access data without modifing worksheet
                    if (PreviousColSize > ReportItems.Count)
                        headerCell.Offset[-1, 0].Resize[1, PreviousColSize].Clear();

                    // The header strip starts one row above headerCell and spans one cell per
                    // report item. Four items at D6 give D5:G5. If PreviousColSize was 6, D5:I5 is
                    // cleared first, so stale labels in H5:I5 disappear.
                    Range headerCells = headerCell.Offset[-1, 0].Resize[1, ReportItems.Count];

                    //ensuring that the headers are copied in sequential manner, in the order of column_heade rschema
                    int index = 0;
                    // The cells of a one-row range are enumerated left to right, and index keeps
                    // each cell paired with the report item at the same position. Custom items are
                    // labelled only when their CustomValue.FormulaText is not null.
                    foreach (Range cell in headerCells)
                    {
                        //its a new item just added in UI, so for all new items display name is likely to be same as item name,
                        //hence we are copying item name only for these newly added items
                        if (!ReportItems[index].IsCustom || ReportItems[index].CustomValue.FormulaText != null)
                            cell.Value2 = ReportItems[index].DisplayName;
                        index++;
                    }
                }
            }

            //Formatting (always applied, as it is only one cell)
            for (int index = 0; index < ReportItems.Count; index++)
            {
                // A source column's format is copied only onto result cells still formatted
                // "General" and only for non-custom items. A text ("@") source format is not
                // copied, and NumberFormatLocal is the value transferred.
                string formatInfo = ReferenceCell.Cells[1, index + 1].NumberFormat;

                if (formatInfo == "General" && !ReportItems[index].IsCustom)
                {
                    if (ReportItems[index].Info.Reference.NumberFormat != "@")
                    {
                        ReferenceCell.Cells[1, index + 1].NumberFormatLocal = ReportItems[index].Info.Reference.NumberFormatLocal;
                    }
                }
            }

            UpdateDependentFormulas();
        }
        /// <summary>
        /// Argument positions are fixed because LoadExistingFormula reads them by index: 0 and 1
        /// are the ranges, then 2 Report.SK, 3 MatchBy.SK, 4 the match-once flag, 5
        /// MultiMatchBy.SK, then Headers.SK. One CompareRows example is
        /// "=CompareRows.SK(A1:C10,E1:G10,Report.SK(X),MatchBy.SK(Y),1, Headers.SK(0,1,2))".
        /// </summary>
        public override void UpdateFormula()
        {
            // Swapped-column mapping is refreshed before any text is built.
            UpdateSwappedColsMapping();

            StringBuilder sb = new StringBuilder();
            if (IsCompareRows)
            {
                sb.Append("=CompareRows.SK(");
                sb.Append(LeftRange.FormulaText).Append(",");
                sb.Append(RightRange.FormulaText).Append(",");
            }
            else if (IsLookUp)
            {
                sb.Append("=VLookup.SK(");
                // VLookup.SK takes the key range (RightRange) first and the lookup table second,
                // the reverse of the CompareRows.SK order.
                sb.Append(RightRange.FormulaText).Append(",");
                sb.Append(LeftRange.FormulaText).Append(",");
            }

            sb.Append("Report.SK(");
            // The separator starts empty and becomes "," after the first item, so no leading comma
            // is written; with no items this yields "Report.SK()".
            string comma = string.Empty;
            foreach (var item in ReportItems)
            {
                sb.Append(comma);
                comma = ",";
                sb.Append(item.GetFormulaText());
            }
            // The trailing comma is always written. Without a match condition, argument 3 stays
            // empty, so a match-once flag still lands at position 4: "Report.SK(X),,1".
            sb.Append("),");

            if (HasMatchCondition)
            {
                sb.Append("MatchBy.SK(");
                sb.Append(MatchFormula);
                sb.Append(")");
            }

            if (MultiMatchMode || MatchOnlyOnce)
            {
                //set match only once parameter only if other parameters are used
                sb.Append(",1");
                //multimatch should be used only when match only once flag is true (checkbox enabled)
                if (MultiMatchMode)
                {
                    // MultiMatchBy.SK follows the ",1" flag, because the branch is entered when
                    // either MultiMatchMode or MatchOnlyOnce is set.
                    sb.Append(", ").Append(MultiCriteria.GetFormulaText());
                }
            }

            //if either/both of headers above left or rightrange is set then only headers parameter is to be passed
            if (HeadersAboveLeft || HeadersAboveRight || CopyHeaders)
            {
                // 0 means copy headers; 1 and 2 mark headers above the first and second range as
                // written. A lookup with CopyHeaders and headers above only the key range gives
                // "Headers.SK(0,1)"; a CompareRows with headers above only the right table gives
                // "Headers.SK(2)".
                sb.Append(", Headers.SK(");
                //in all cases - if copy headers (last col of result will be 1. headers) is enabled - set the parameter to 0.
                if (CopyHeaders)
                {
                    sb.Append("0");
                }

                //if atleast one of these conditions true, we need to add "," between left and right parameters
                if (CopyHeaders)
                {
                    if (HeadersAboveRight || HeadersAboveLeft)
                    {
                        sb.Append(",");
                    }
                }

                //swap left and right headers parameter for lookup as lookup is as used inversely (right, left)
                if (IsLookUp)
                {
                    //add right header parameter i.e 1..keys are on right for lookup
                    if (HeadersAboveRight)
                    {
                        sb.Append("1");
                    }

                    if (HeadersAboveRight && HeadersAboveLeft)
                    {
                        sb.Append(",");
                    }

                    if (HeadersAboveLeft)
                    {
                        sb.Append("2");
                    }
                }
                else
                {
                    if (HeadersAboveLeft)
                    {
                        sb.Append("1");
                    }

                    if (HeadersAboveRight && HeadersAboveLeft)
                    {
                        sb.Append(",");
                    }

                    if (HeadersAboveRight)
                    {
                        sb.Append("2");
                    }
                }

                sb.Append(")");
            }

            sb.Append(")");

            // Stored as the complete formula text, starting with "=".
            FormulaText = sb.ToString();
        }

        //Methods for FilterTreeContext
        /// <summary>
        /// Reads an existing VLookup.SK or CompareRows.SK formula back into the editor: the two
        /// ranges (VLookup.SK takes the keys first), the Report.SK columns, MatchBy.SK, the
        /// match-only-once flag with its MultiMatchBy.SK criteria, and the Headers.SK flags.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            SwappedColsMapping.Clear();
            // Mode comes from the existing function name. Initialize follows so the range infos
            // use that mode's suffixes.
            _IsLookUp = ExistingFunction == "VLookup.SK";
            _IsCompareRows = !_IsLookUp;
            Initialize();

            if (IsLookUp)
            {
                // In VLookup.SK the key range is written first, so argument 0 fills the right
                // range.
                loader.GetRangeArgument(0, out _RightRange);
                loader.GetRangeArgument(1, out _LeftRange);
            }
            else
            {
                loader.GetRangeArgument(0, out _LeftRange);
                loader.GetRangeArgument(1, out _RightRange);
            }

            // Headers.SK: 0 copies the headers; 1 and 2 mark headers above the first and second
            // range as written (keys and table for VLookup.SK, left and right for CompareRows.SK).
            var headers = loader.Headers ?? new List<int>();
            // For VLookup.SK, Headers.SK(0,1) gives CopyHeaders true, HeadersAboveRight true and
            // HeadersAboveLeft false; a missing Headers.SK leaves all three false.
            _CopyHeaders = headers.Contains(0);
            bool first = headers.Contains(1), second = headers.Contains(2);
            _HeadersAboveRight = IsLookUp ? first : second;
            _HeadersAboveLeft = IsLookUp ? second : first;

            string functionName;
            // Argument 3 counts only if it is a MatchBy.SK call. Its loader is kept so that
            // OnRangesChanged builds the FilterTree from its first argument.
            _HasMatchCondition = loader.GetFunctionArgument(3, out functionName) && functionName == "MatchBy.SK";
            var matchLoader = _HasMatchCondition ? loader.GetArgumentLoader(3) : null;

            // Argument 4 is read as a number; any nonzero value turns match-once on, and a missing
            // or non-numeric value leaves it off.
            var once = loader.GetScalarArgumentValue(4, out RefEditValue onceValue, typeof(double), false) as double?;
            _MatchOnlyOnce = once.HasValue && once.Value != 0;
            // Argument 5 restores multi-match mode only when it is a MultiMatchBy.SK call.
            if (loader.GetFunctionArgument(5, out functionName) && functionName == "MultiMatchBy.SK")
            {
                _MultiMatchMode = true;
                MultiCriteria = new MultiMatchCriteria(this);
                var multiLoader = loader.GetArgumentLoader(5);
                // MultiMatchBy.SK(SUM(right)=left[, groupBy])
                var equality = multiLoader.GetArgumentLoader(0);
                // If the first argument is not a call with a nested first argument, the two table
                // columns keep the empty values set by the MultiMatchCriteria constructor.
                var sum = equality?.GetArgumentLoader(0);
                if (sum != null)
                {
                    sum.GetRangeArgument(0, out RefEditValue rightCol);
                    equality.GetRangeArgument(1, out RefEditValue leftCol);
                    MultiCriteria.RightTableCol = rightCol;
                    MultiCriteria.LeftTableCol = leftCol;
                }
                // A second MultiMatchBy.SK argument is the group-by range.
                if (multiLoader.ArgumentCount > 1)
                {
                    multiLoader.GetRangeArgument(1, out RefEditValue groupBy);
                    MultiCriteria.GroupBy = groupBy;
                    MultiCriteria.HasGrouping = true;
                }
            }

            // The value is true whenever CopyHeaders is, so this setter's clearing of CopyHeaders
            // cannot undo the loaded flag.
            ShowCopyHeaders = _CopyHeaders || HeadersAboveLeft;
            // The MatchBy.SK node, or IntPtr.Zero when there is none, goes to OnRangesChanged. A
            // non-zero node forces a new FilterTree read from it.
            OnRangesChanged(matchLoader?.Arguments.FirstOrDefault() ?? IntPtr.Zero);

            // Report.SK: each column is one of ReportFunctions over a column of the ranges, or a
            // custom expression.
            ReportItems.Clear();
            // Argument 2 counts only if it is a Report.SK call; otherwise a null loader is passed.
            var reportLoader = loader.GetFunctionArgument(2, out functionName) && functionName == "Report.SK" ? loader.GetArgumentLoader(2) : null;
            // Report columns are resolved against the left table only in lookup mode, and against
            // both tables in CompareRows mode.
            DataRangeReportContext.LoadReportItems(this, reportLoader, LeftRangeInfo.GetHeadCellRangeAddress(ReferenceCell),
                IsCompareRows ? new[] { LeftRangeInfo, RightRangeInfo } : new[] { LeftRangeInfo });
            UpdateOldReportColumns();
            UpdateTargetRangeRef((Application)ExcelDnaUtil.Application);
            // FormulaText is regenerated from the loaded state, so it follows UpdateFormula's
            // layout rather than the text as first read.
            UpdateFormula();
        }

        /// <summary>
        /// The ranges changed: the column lists are rebuilt from them, report columns over columns
        /// that are gone are dropped, and the match conditions start anew over the new columns
        /// (or are read from matchNode, the MatchBy.SK condition of a formula being loaded). A
        /// range left unchosen (its selection was cancelled) cancels the editor.
        /// </summary>
        void OnRangesChanged(IntPtr matchNode = default(IntPtr))
        {
            // An unresolved range throws OperationCanceledException only while no Tree exists,
            // which cancels a load. Once the editor is built, the method returns and leaves the
            // columns, report items and conditions untouched.
            if (_LeftRange?.EvaluatedValue as Range == null || _RightRange?.EvaluatedValue as Range == null)
            {
                if (Tree == null)
                    throw new OperationCanceledException();
                return;
            }
            // Header information is retained once a Tree exists, so later range edits keep the
            // user's header choices.
            CreateColumnInfos(Tree != null, out List<FilterTree.ColumnInfo> removedLeftInfos, out List<FilterTree.ColumnInfo> removedRightInfos);
            // Non-custom report columns over removed columns are dropped; custom expressions are
            // kept.
            ReportItems.RemoveWhere(r => !r.IsCustom && (removedLeftInfos.Contains(r.Info) || removedRightInfos.Contains(r.Info)));
            CreateReportInfos();
            // The condition tree is rebuilt on first use, when loading a MatchBy.SK node, or when
            // any column was removed, since old conditions may name it. Otherwise only its operand
            // list is refreshed and the conditions stay.
            if (Tree == null || matchNode != IntPtr.Zero || removedLeftInfos.Count > 0 || removedRightInfos.Count > 0)
                Tree = new FilterTree(this, matchNode);
            else
                Tree.UpdateOperandList();
            RaisePropertyChanged(nameof(Tree));
            RaisePropertyChanged(nameof(ReportInfos));
            // Every range change ends by regenerating FormulaText.
            UpdateFormula();
        }

        #region IFilterTreeContext Members

        #region Data Range
        public string RightRangeTitle => IsLookUp ?
                "Select range containing key values to lookup" : "Select Right Table";

        RefEditValue _RightRange;
        /// <summary>
        /// The setter triggers a full OnRangesChanged. The load paths write _RightRange instead, so
        /// the rebuild runs once after both ranges are set.
        /// </summary>
        public RefEditValue RightRange
        {
            get { return _RightRange; }
            set
            {
                _RightRange = value;
                RaisePropertyChanged(nameof(RightRange));
                OnRangesChanged();
            }
        }

        public string RightRangeLabel => IsLookUp ? "Key values - This range contains key columns for lookup" : "Right Table";

        bool _HeadersAboveRight;
        public bool HeadersAboveRight
        {
            get { return _HeadersAboveRight; }
            set
            {
                _HeadersAboveRight = value;
                // Column display names depend on whether the row above the data supplies headers.
                SetColumnDisplayNames();
                RaisePropertyChanged(nameof(HeadersAboveRight));
            }
        }

        bool _ShowHeadersAboveRight;
        public bool ShowHeadersAboveRight
        {
            get { return _ShowHeadersAboveRight; }
            set
            {
                _ShowHeadersAboveRight = value;
                RaisePropertyChanged(nameof(ShowHeadersAboveRight));
            }
        }

        public string LeftRangeTitle => IsLookUp ?
                "Select lookup table range containing mappings from key values" : "Select Left Table";

        public string LeftRangeDescriptionSuffix => IsLookUp ? " (Lookup Table)" : " (Left Table)";

        /// <summary>
        /// Replaced by Initialize on each load, so references held elsewhere go stale after a
        /// reload.
        /// </summary>
        public FilterTree.TabularRangeInfo LeftRangeInfo { get; private set; }
        public FilterTree.TabularRangeInfo GetLeftRangeInfo() { return LeftRangeInfo; }

        public string RightRangeDescriptionSuffix => IsLookUp ? " (Key Values)" : " (Right Table)";
        public FilterTree.TabularRangeInfo RightRangeInfo { get; private set; }
        public FilterTree.TabularRangeInfo GetRightRangeInfo() { return RightRangeInfo; }

        /// <summary>
        /// True only in CompareRows mode, where columns of both tables are offered for reporting.
        /// </summary>
        public bool HasBoth => IsCompareRows;
        #endregion

        public FilterTree Tree { get; private set; }

        #region  SET Filtering

        /// <summary>
        /// Empty when no match condition is used. Otherwise the tree is rendered from its root, so
        /// Tree must exist whenever HasMatchCondition is true.
        /// </summary>
        public string MatchFormula
        {
            get
            {
                //return empty string if not match condition is required
                if (!HasMatchCondition)
                    return string.Empty;

                return Tree.BuildFormula(Tree.Root);
            }
        }
        #endregion

        public RefEditValue LeftRange
        {
            get { return _LeftRange; }
            set
            {
                _LeftRange = value;

                RaisePropertyChanged(nameof(LeftRange));
                // Like RightRange, the setter reruns OnRangesChanged, while the load paths write
                // the field to avoid it.
                OnRangesChanged();
            }
        }
        RefEditValue _LeftRange;

        bool _HeadersAboveLeft;
        public bool HeadersAboveLeft
        {
            get { return _HeadersAboveLeft; }
            // Turning headers on shows the copy option for a new report, or for an existing one
            // whose ReferenceCell is below row 1. Turning them off hides it, and the
            // ShowCopyHeaders setter then clears CopyHeaders.
            set
            {
                _HeadersAboveLeft = value;

                if (value)
                {
                    //display copy headers always in case new report is being created.
                    if (IsNew)
                        ShowCopyHeaders = true;
                    //display copy headers if selection includes own headers.
                    else if (ReferenceCell.Row != 1)
                        ShowCopyHeaders = true;
                }
                else
                    ShowCopyHeaders = false;

                SetColumnDisplayNames();

                RaisePropertyChanged(nameof(HeadersAboveLeft));
            }
        }

        public string LeftRangeLabel => IsLookUp ?
                "Lookup Table - This range contains mappings for key values" : "Left Table";

        bool _ShowHeadersAboveLeft;
        public bool ShowHeadersAboveLeft
        {
            get { return _ShowHeadersAboveLeft; }
            set
            {
                _ShowHeadersAboveLeft = value;
                RaisePropertyChanged(nameof(ShowHeadersAboveLeft));
            }
        }

        #region Report

        public List<FilterTree.ColumnInfo> ReportInfos { get; private set; }

        /// <summary>
        /// Uses CommonFunction when one is chosen. Otherwise ReportFunctions[2] is used in
        /// CompareRows mode and ReportFunctions[0] in lookup mode. A null columnInfo gets an empty
        /// header.
        /// </summary>
        public ReportColumnItem AddReportColumn(FilterTree.ColumnInfo columnInfo)
        {
            ReportFunction function = CommonFunction;
            if (function == null)
                function = ReportFunctions[IsCompareRows ? 2 : 0];

            var reportColFunc = function;
            var name = columnInfo != null ? GetDefaultHeader(reportColFunc, columnInfo.Description) : "";
            var reportColumn = new ReportColumnItem(this, columnInfo, reportColFunc, name);
            ReportItems.Add(reportColumn);

            return reportColumn;
        }

        public List<ReportFunction> Functions => ReportFunctions;

        /// <summary>
        /// "@" marks where the column reference goes in each expression. The list order matters,
        /// because AddReportColumn and the delete commands pick entries by index.
        /// </summary>
        public static readonly List<ReportFunction> ReportFunctions = new List<ReportFunction>()
        {
            new ReportFunction("INDEX(@,1)", "First", false),
            new ReportFunction("INDEX(@,ROWS(@))", "Last", false),
            new ReportFunction("@", "All", false),
            new ReportFunction("SUM(@)", "Sum", true),
            new ReportFunction("AVERAGE(@)", "Average", true),
            new ReportFunction("MAX(@)", "Max", true),
            new ReportFunction("MIN(@)", "Min", true),
            new ReportFunction("ROWS(@)", "Count", true),
            new ReportFunction("ROWS(RemoveDuplicates.SK(@))", "Count Unique", true),
            new ReportFunction("STDEV.P(@)", "Std Dev", true),
            new ReportFunction("JoinText.SK(RemoveDuplicates.SK(@),\",\")", "Unique Items", true)
        };

        /// <summary>
        /// The left table's description suffix is cut, compared case-insensitively in the current
        /// culture. " (Left Table)" thus turns "Price (Left Table)" into "Price". If
        /// func.HasColName is set and its Description is "Sum", the result is "Sum of Price";
        /// right-table names keep their suffix.
        /// </summary>
        public string GetDefaultHeader(ReportFunction func, string ColumnName)
        {
            string name = ColumnName;
            if (name.EndsWith(LeftRangeInfo.DescriptionSuffix, StringComparison.CurrentCultureIgnoreCase))
                name = name.Substring(0, name.Length - LeftRangeInfo.DescriptionSuffix.Length);

            if (func.HasColName)
                return func.Description + " of " + name;
            else
                return name;
        }

        /// <summary>
        /// The menu order is: in lookup mode a copy of the first left column, then the Custom
        /// entry, then the left columns, then the right columns in CompareRows mode. Each command
        /// captures its own info, because a foreach variable is fresh on each pass, and the Custom
        /// entry adds an item with an empty expression named "Custom".
        /// </summary>
        private void CreateReportInfos()
        {
            List<FilterTree.ColumnInfo> reportInfos = new List<FilterTree.ColumnInfo>();
            if (IsLookUp)
                reportInfos.Add(new FilterTree.ColumnInfo(LeftRangeInfo.ColumnInfos[0]));
            reportInfos.Add(FilterTree.ColumnInfo.Custom);
            reportInfos.AddRange(LeftRangeInfo.ColumnInfos);
            if (IsCompareRows) reportInfos.AddRange(RightRangeInfo.ColumnInfos);

            ReportInfos = reportInfos;

            AddReportMenu.Clear();
            foreach (var info in reportInfos)
            {
                AddReportMenu.Add(new DelegateCommand(d =>
                {
                    if (info.IsCustom)
                    {
                        var customValue = "";
                        ReportItems.Add(new ReportColumnItem(this, customValue, "Custom"));
                    }
                    else
                    {
                        AddReportColumn(info);
                    }
                })
                { Name = info.Description });
            }
        }


        #region Report Commands

        public DelegateCommand ReportAllColumnsCommand { get; private set; }
        /// <summary>
        /// Only lookup mode reacts: all report columns are replaced by one per left column. In
        /// CompareRows mode the command does nothing.
        /// </summary>
        private void OnReportAllColumnsCommandExecuted(DelegateCommand command)
        {
            if (IsLookUp)
            {
                ReportItems.Clear();
                foreach (var info in LeftRangeInfo.ColumnInfos)
                {
                    AddReportColumn(info);
                }
            }
        }

        public DelegateCommand DeleteAllReportColumnsCommand { get; private set; }
        private void OnDeleteAllReportColumnsCommand(DelegateCommand command)
        {
            // With the list now empty, setting CommonFunction changes no item and only fills the
            // dropdown.
            ReportItems.Clear();
            //Reset Common Function only to avoid empty Common Function Display. Keeps some display on common functions dropdown
            if (CommonFunction == null)
                CommonFunction = ReportFunctions[0];
        }


        public DelegateCommand DeleteSelReportColumnsCommand { get; private set; }
        private void OnDeleteSelReportColumnsCommand(DelegateCommand command)
        {
            // Only unselected items remain, so the CommonFunction reset below leaves them
            // unchanged.
            ReportItems.RemoveWhere(r => r.IsSelected);
            //Reset Common Function only to avoid empty Common Function Display. Keeps some display on common functions dropdown
            if (CommonFunction == null)
                CommonFunction = ReportFunctions[0];
        }

        public DelegateCommand<string> ModifySelectionCommand { get; private set; }
        /// <summary>
        /// "1" selects all items, "0" deselects all, and any other integer inverts each item's
        /// selection; non-integer text is ignored.
        /// </summary>
        private void OnModifySelectionCommandExecuted(DelegateCommand<string> command, string parameter)
        {
            int selection;
            if (!int.TryParse(parameter, out selection))
                return;

            foreach (var r in ReportItems)
            {
                r.IsSelected = (selection == 1) ? true :
                    ((selection == 0) ? false : (!r.IsSelected));
            }
        }

        /// <summary>
        /// Unselected positions map to ~i, which is always negative, so the filter keeps the
        /// selected indexes in ascending order. Indexes {2,3,4} pass, since 4-2+1 equals 3; {1,3}
        /// gives null, since 3-1+1 is not 2. An empty list is returned as is.
        /// </summary>
        private List<int> GetContinuousReportSelection()
        {
            // Find seledted item range - should be continuous
            List<int> indexes = ReportItems.Select((r, i) => r.IsSelected ? i : ~i).Where(i => i >= 0).ToList();
            return (indexes.Count == 0 || indexes.Last() - indexes.First() + 1 == indexes.Count) ? indexes : null;
        }

        public DelegateCommand MoveUpCommand { get; private set; }
        /// <summary>
        /// A block is shifted by moving the single item above it: for a selected block at 2..4 the
        /// call is Move(1, 4).
        /// </summary>
        private void OnMoveUpCommandExecuted(DelegateCommand command)
        {
            // Find seledted item range - should be continuous
            List<int> indexes = GetContinuousReportSelection();
            if (indexes == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
                return;
            }

            // Nothing selected, or a block already at the top, means no move.
            if (indexes.Count == 0 || indexes[0] == 0) return;
            if (indexes.Count == 1)
                ReportItems.Move(indexes[0], indexes[0] - 1); // move single item
            else
                ReportItems.Move(indexes[0] - 1, indexes.Last()); // move item above it below
        }

        public DelegateCommand MoveDownCommand { get; private set; }
        private void OnMoveDownCommandExecuted(DelegateCommand command)
        {
            // Find seledted item range - should be continuous
            List<int> indexes = GetContinuousReportSelection();
            if (indexes == null)
            {
                PrilaNexRibbon.ShowErrorMessage("Selected items must be continuous");
                return;
            }

            // Nothing selected, or a block already ending at the last item, means no move.
            if (indexes.Count == 0 || indexes.Last() == ReportItems.Count - 1) return;
            if (indexes.Count == 1)
                ReportItems.Move(indexes[0], indexes[0] + 1); // move single item
            else
                ReportItems.Move(indexes.Last() + 1, indexes[0]); // move item below it above
        }

        #endregion

        /// <summary>
        /// The right range's row decides whether headers above it can be offered: row 1 has no row
        /// above. SetDataRange then receives each side's show and has-headers fields by ref, may
        /// rewrite them, and reports which column infos no longer exist.
        /// </summary>
        void CreateColumnInfos(bool retainHeadersInfo,
            out List<FilterTree.ColumnInfo> removedLeftInfos, out List<FilterTree.ColumnInfo> removedRightInfos)
        {
            // Update RightRangeInfo
            {
                Range rightRange = _RightRange.EvaluatedValue as Range;
                if (rightRange != null)
                {
                    _ShowHeadersAboveRight = (rightRange.Row > 1);
                }
                RaisePropertyChanged(nameof(ShowHeadersAboveRight));
            }

            // Update LeftRangeInfo
            {
                Range leftRange = _LeftRange.EvaluatedValue as Range;
                LeftRangeInfo.SetDataRange(leftRange, retainHeadersInfo, ref _ShowHeadersAboveLeft, ref _HeadersAboveLeft, out removedLeftInfos);
                RaisePropertyChanged(nameof(HeadersAboveLeft));
                RaisePropertyChanged(nameof(ShowHeadersAboveLeft));
            }

            // Update RightRangeInfo
            {
                Range rightRange = _RightRange.EvaluatedValue as Range;
                RightRangeInfo.SetDataRange(rightRange, retainHeadersInfo, ref _ShowHeadersAboveRight, ref _HeadersAboveRight, out removedRightInfos);
                RaisePropertyChanged(nameof(HeadersAboveRight));
                RaisePropertyChanged(nameof(ShowHeadersAboveRight));
            }

            SetColumnDisplayNames();
        }

        /// <summary>
        /// Applies the current header flags to both range infos; called after any header flag or
        /// range change.
        /// </summary>
        private void SetColumnDisplayNames()
        {
            LeftRangeInfo.SetColumnDisplayNames(headersAboveData: HeadersAboveLeft);
            RightRangeInfo.SetColumnDisplayNames(headersAboveData: HeadersAboveRight);
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Produces "Match By" from the condition tree when it yields text, and "Report" listing
        /// each non-empty display name; "Report" is omitted when there are no report items.
        /// </summary>
        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            List<KeyValuePair<string, string>> props = new List<KeyValuePair<string, string>>();

            if (Tree != null)
            {
                string matchByValue = Tree.BuildDescription();
                if (!string.IsNullOrEmpty(matchByValue))
                {
                    props.Add(new KeyValuePair<string, string>("Match By", matchByValue));
                }
            }

            // Report to this function must always be present
            if (ReportItems.Count > 0)
            {
                StringBuilder reportBuilder = new StringBuilder();
                foreach (var r in ReportItems)
                {
                    if (!string.IsNullOrEmpty(r.DisplayName))
                        reportBuilder.AppendAfterLine(r.DisplayName);
                }
                props.Add(new KeyValuePair<string, string>("Report", reportBuilder.ToString()));
            }

            return props;
        }

        /// <summary>
        /// The right range is listed before the left one, and any range that does not evaluate to a
        /// Range is skipped.
        /// </summary>
        protected override List<Range> GetInputDataRangeOverride()
        {
            var ranges = new List<Range>();
            Range inputRange = RightRange.EvaluatedValue as Range;
            if (inputRange != null)
                ranges.Add(inputRange);

            if (LeftRange != null)
            {
                inputRange = LeftRange.EvaluatedValue as Range;
                if (inputRange != null)
                    ranges.Add(inputRange);
            }

            return ranges;
        }

        #endregion
        #endregion

        #region Common Function
        private ReportFunction _CommonFunction;
        /// <summary>
        /// A non-null function is applied only to selected, non-custom items. Null changes no item
        /// but still raises the change notification.
        /// </summary>
        public ReportFunction CommonFunction
        {
            get { return _CommonFunction; }
            set
            {
                _CommonFunction = value;
                if (_CommonFunction != null)
                {
                    // Only Selected items will participate in common function change
                    foreach (var r in ReportItems)
                    {
                        if (r.IsSelected && !r.IsCustom)
                            r.Function = _CommonFunction;
                    }
                }
                RaisePropertyChanged(nameof(CommonFunction));
            }
        }

        public DelegateCommand<ReportFunction> ChangeFunctionCommand { get; private set; }
        /// <summary>
        /// Forwards the chosen function to CommonFunction, so it follows the same selected-items
        /// rule.
        /// </summary>
        private void OnChangeFunctionCommandExecuted(DelegateCommand<ReportFunction> command, ReportFunction parameter)
        {
            CommonFunction = parameter;
        }

        #endregion
    }
}
