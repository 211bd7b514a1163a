using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using PrilaNex.AppModel;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// View model of the SelectRows.SK editor (filter, sort and report over a table):
    /// =SelectRows.SK(data, FilterBy.SK(condition), SortBy.SK(column, ascending, ...), Report.SK(column, ...)),
    /// the last three each optional. The data is a range, or the import of a DataFromDatabase.SK
    /// editor (ExternalDataSource). The additional parameter "FilterBy.SK" or "SortBy.SK" says
    /// which part a new formula starts with.
    /// </summary>
    internal class FilterUIContext : DataRangeReportContext
    {
        /// <summary>
        /// A condition the filter tree offers: its formula pattern ('@' the column, '#' the value)
        /// and how it reads.
        /// </summary>
        internal class OperatorFunction : DisplayString
        {
            readonly FunctionContextBase.FormulaPattern pattern;

            OperatorFunction(string name, string description, string pattern, bool isSimpleOperation = false) : base(name, description)
            {
                this.pattern = new FunctionContextBase.FormulaPattern(pattern, description);
                IsSimpleOperation = isSimpleOperation;
            }

            /// <summary>A plain comparison of a column with a value.</summary>
            public bool IsSimpleOperation { get; private set; }

            public string ToFormula(string leftOperand, string rightOperand)
            {
                return pattern.Value.Replace("@", leftOperand).Replace("#", rightOperand ?? string.Empty);
            }

            /// <summary>The condition over the whole first row of the data (all/any column).</summary>
            public string ToFormula(string range)
            {
                return pattern.Value.Replace("@", range);
            }

            public static readonly OperatorFunction ExcelNotEqualsTo = new OperatorFunction("ExcelNotEqualsTo", "Not equals to", "@<>#");
            public static readonly OperatorFunction PrilaNexEqualsTo = new OperatorFunction("PrilaNexEqualsTo", "Equals to", "EXACT(@,#)");

            /// <summary>
            /// Every single-column condition. The first is the default of a new condition; a
            /// pattern that starts like another comes before it.
            /// </summary>
            public static readonly List<OperatorFunction> Functions = new List<OperatorFunction>
            {
                new OperatorFunction("EqualsTo", "Equals to", "@=#", true),
                new OperatorFunction("NotEqualsTo", "Not equals to", "NOT(@=#)", true),
                // Before LessThan, which would otherwise read "A1<>5" as "A1 < (>5)".
                ExcelNotEqualsTo,
                new OperatorFunction("GreaterThanOrEqualTo", "Greater than or equal to", "@>=#", true),
                new OperatorFunction("LessThanOrEqualTo", "Less than or equal to", "@<=#", true),
                new OperatorFunction("GreaterThan", "Greater than", "@>#", true),
                new OperatorFunction("LessThan", "Less than", "@<#", true),
                new OperatorFunction("BeginsWith", "Begins with", "SEARCH(#,@)=1"),
                new OperatorFunction("DoesNotContain", "Does not contain", "NOT(ISNUMBER(SEARCH(#,@)))"),
                new OperatorFunction("Contains", "Contains", "ISNUMBER(SEARCH(#,@))"),
                new OperatorFunction("BelongsTo", "Belongs to", "ISNUMBER(MATCH(@,#,0))"),
                new OperatorFunction("DoesNotBelongTo", "Does not belong to", "ISNA(MATCH(@,#,0))"),
                new OperatorFunction("IsNA", "Is #N/A", "ISNA(@)"),
                new OperatorFunction("NotNA", "Not #N/A", "NOT(ISNA(@))"),
                new OperatorFunction("IsError", "Is Error", "ISERROR(@)"),
                new OperatorFunction("NotError", "Not Error", "NOT(ISERROR(@))"),
                new OperatorFunction("IsLogical", "Is Logical", "ISLOGICAL(@)"),
                new OperatorFunction("IsBlank", "Is Blank", "ISBLANK(@)"),
                new OperatorFunction("IsText", "Is Text", "ISTEXT(@)"),
                new OperatorFunction("IsNumber", "Is Number", "ISNUMBER(@)"),
                PrilaNexEqualsTo,
            };

            /// <summary>The conditions offered in the editor's operator lists.</summary>
            public static readonly List<OperatorFunction> UIFunctions = Functions.Where(f => f != PrilaNexEqualsTo && f != ExcelNotEqualsTo).ToList();

            /// <summary>Conditions on every column of a row ('@' is the data's first row).</summary>
            public static readonly List<OperatorFunction> AllColumnFunctions = new List<OperatorFunction>
            {
                new OperatorFunction("AllBlank", "Are blank", "COUNTBLANK(@)=COLUMNS(@)"),
                new OperatorFunction("AllNotBlank", "Are not blank", "COUNTBLANK(@)=0"),
                new OperatorFunction("AllNumbers", "Are numbers", "COUNT(@)=COLUMNS(@)"),
            };

            /// <summary>Conditions on at least one column of a row.</summary>
            public static readonly List<OperatorFunction> AnyColumnFunctions = new List<OperatorFunction>
            {
                new OperatorFunction("AnyBlank", "Is blank", "COUNTBLANK(@)>0"),
                new OperatorFunction("AnyNotBlank", "Is not blank", "COUNTBLANK(@)<COLUMNS(@)"),
                new OperatorFunction("AnyNumber", "Is a number", "COUNT(@)>0"),
            };

            static OperatorFunction Match(IEnumerable<OperatorFunction> functions, WindowContext context, string formula, out ReferenceHelpers.RangeReference range, out string textValue)
            {
                string sheetName = context.ReferenceCell.Worksheet.Name;
                foreach (var function in functions)
                {
                    if (function.pattern.MatchFormula(sheetName, formula, out range, out textValue) && range != null)
                        return function;
                }
                range = null;
                textValue = null;
                return null;
            }

            /// <summary>The single-column condition a formula is written with, or null.</summary>
            public static OperatorFunction MatchFormula(WindowContext context, string formula, out ReferenceHelpers.RangeReference range, out string textValue)
            {
                return Match(Functions, context, formula, out range, out textValue);
            }

            public static OperatorFunction MatchAllColumnFormula(WindowContext context, string formula, out ReferenceHelpers.RangeReference range)
            {
                return Match(AllColumnFunctions, context, formula, out range, out string textValue);
            }

            public static OperatorFunction MatchAnyColumnFormula(WindowContext context, string formula, out ReferenceHelpers.RangeReference range)
            {
                return Match(AnyColumnFunctions, context, formula, out range, out string textValue);
            }
        }

        /// <summary>One sort key: a column and its direction.</summary>
        internal class SortItem : PropertyChangedNotifier, ISortCriterion
        {
            readonly FilterUIContext context;
            FilterTree.ColumnInfo _Info;
            bool _Ascending = true;

            public SortItem(FilterUIContext context, FilterTree.ColumnInfo info, bool ascending)
            {
                this.context = context;
                _Info = info;
                _Ascending = ascending;
                DeleteCommand = new DelegateCommand(c => context.SortItems.Remove(this));
            }

            public FilterTree.ColumnInfo Info
            {
                get { return _Info; }
                set { _Info = value; RaisePropertyChanged(nameof(Info)); RaisePropertyChanged(nameof(DisplayName)); context.UpdateFormula(); }
            }

            public bool Ascending
            {
                get { return _Ascending; }
                set { _Ascending = value; RaisePropertyChanged(nameof(Ascending)); context.UpdateFormula(); }
            }

            public string DisplayName => _Info?.Description;

            public DelegateCommand DeleteCommand { get; private set; }
        }

        string initialPart;
        ExternalDataSource dataSource;

        public FilterUIContext(Excel.Range selection, IntPtr formulaNodePtr, object additionalParameter, bool minimalContext)
            : base(selection, formulaNodePtr, minimalContext, additionalParameter)
        {
        }

        protected override void SetAdditionalParameter(object additionalParameter)
        {
            initialPart = additionalParameter as string;
            dataSource = additionalParameter as ExternalDataSource;
        }

        void Initialize()
        {
            LeftRangeInfo = new FilterTree.TabularRangeInfo();
            SortItems.CollectionChanged += (s, e) => UpdateFormula();
            ReportItems.CollectionChanged += (s, e) => UpdateFormula();
            AddSortCommand = new DelegateCommand(c => SortItems.Add(new SortItem(this, LeftRangeInfo.ColumnInfos.FirstOrDefault(), true)));
            AddReportCommand = new DelegateCommand(c =>
            {
                var info = LeftRangeInfo.ColumnInfos.FirstOrDefault();
                if (info != null)
                    ReportItems.Add(new ReportColumnItem(this, info, ReportFunctions[0], GetDefaultHeader(ReportFunctions[0], info.Description)));
            });
        }

        public override string Title => "Select Rows";

        public override string DataRangeTitle => "Select the table to filter";

        bool initializing;

        public FilterTree Tree { get; private set; }

        bool _HasFilter;
        public bool HasFilter
        {
            get { return _HasFilter; }
            set { _HasFilter = value; RaisePropertyChanged(nameof(HasFilter)); UpdateFormula(); }
        }

        public ObservableCollection<SortItem> SortItems { get; } = new ObservableCollection<SortItem>();

        public DelegateCommand AddSortCommand { get; private set; }
        public DelegateCommand AddReportCommand { get; private set; }

        /// <summary>The functions a report column of SelectRows.SK may apply.</summary>
        public static readonly List<ReportFunction> ReportFunctions = VLookupContext.ReportFunctions;

        protected override void OnDataRangeChanged() { OnDataRangeChanged(IntPtr.Zero); }

        void OnDataRangeChanged(IntPtr filterNode)
        {
            var range = _DataRange?.EvaluatedValue as Excel.Range;
            if (range == null && dataSource == null)
            {
                if (Tree == null)
                    throw new OperationCanceledException();
                return;
            }
            LeftRangeInfo.SetDataRange(dataSource != null ? (dataSource.Source.EvaluatedValue as Excel.Range ?? ReferenceCell) : range,
                Tree != null, ref _ShowHeadersAboveData, ref _HeadersAboveData, out List<FilterTree.ColumnInfo> removedInfos, dataSource);
            LeftRangeInfo.SetColumnDisplayNames(_HeadersAboveData);
            ReportInfos = LeftRangeInfo.ColumnInfos.ToList();
            ReportItems.RemoveWhere(r => !r.IsCustom && removedInfos.Contains(r.Info));
            SortItems.RemoveWhere(r => removedInfos.Contains(r.Info));
            Tree = new FilterTree(this, filterNode, true);
            RaisePropertyChanged(nameof(Tree));
            RaisePropertyChanged(nameof(ReportInfos));
            RaisePropertyChanged(nameof(ShowHeadersAboveData));
            RaisePropertyChanged(nameof(HeadersAboveData));
            UpdateFormula();
        }

        protected override void LoadFromSelection(Excel.Range selection)
        {
            initializing = true;
            Initialize();
            if (dataSource != null)
            {
                _DataRange = dataSource.Source;
            }
            else
            {
                SelectDataRange(selection);
            }
            _HasFilter = initialPart != "SortBy.SK";
            OnDataRangeChanged();
            if (initialPart == "SortBy.SK" && LeftRangeInfo.ColumnInfos.Count > 0)
                SortItems.Add(new SortItem(this, LeftRangeInfo.ColumnInfos[0], true));
            initializing = false;
            UpdateFormula();
        }

        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;
            Initialize();
            loader.GetRangeArgument(0, out _DataRange);
            _HeadersAboveData = loader.Headers != null && loader.Headers.Contains(1);

            IntPtr filterNode = IntPtr.Zero;
            LoadFormulaHelper sortLoader = null, reportLoader = null;
            for (int i = 1; i < loader.ArgumentCount; i++)
            {
                if (!loader.GetFunctionArgument(i, out string name)) continue;
                if (name == "FilterBy.SK")
                    filterNode = loader.GetArgumentLoader(i).Arguments.FirstOrDefault();
                else if (name == "SortBy.SK")
                    sortLoader = loader.GetArgumentLoader(i);
                else if (name == "Report.SK")
                    reportLoader = loader.GetArgumentLoader(i);
            }
            _HasFilter = filterNode != IntPtr.Zero;
            OnDataRangeChanged(filterNode);

            // SortBy.SK(column, ascending, column, ascending, ...)
            for (int i = 0; sortLoader != null && i < sortLoader.ArgumentCount; i += 2)
            {
                sortLoader.GetRangeArgument(i, out RefEditValue column);
                var info = ColumnOf(column.EvaluatedValue as Excel.Range);
                var ascending = sortLoader.GetScalarArgumentValue(i + 1, out RefEditValue direction, typeof(double), false) as double?;
                if (info != null)
                    SortItems.Add(new SortItem(this, info, !ascending.HasValue || ascending.Value != 0));
            }

            LoadReportItems(this, reportLoader, LeftRangeInfo.GetHeadCellRangeAddress(ReferenceCell), LeftRangeInfo);
            UpdateOldReportColumns();
            initializing = false;
            UpdateFormula();
        }

        public override void UpdateFormula()
        {
            if (initializing || Tree == null) return;
            var sb = new StringBuilder("=SelectRows.SK(");
            sb.Append(_DataRange.FormulaText);
            if (HasFilter)
                sb.Append(",FilterBy.SK(").Append(Tree.BuildFormula(Tree.Root)).Append(")");
            var sorts = SortItems.Where(s => s.Info != null).ToList();
            if (sorts.Count > 0)
                sb.Append(",SortBy.SK(").Append(string.Join(",", sorts.Select(s => s.Info.GetFormulaText(this) + "," + (s.Ascending ? "1" : "0")))).Append(")");
            if (ReportItems.Count > 0)
                sb.Append(",Report.SK(").Append(string.Join(",", ReportItems.Select(r => r.GetFormulaText()))).Append(")");
            if (HeadersAboveData)
                sb.Append(",Headers.SK(1)");
            sb.Append(")");
            FormulaText = sb.ToString();
        }

        protected override void GetResultSize(out int height, out int width)
        {
            var range = _DataRange?.EvaluatedValue as Excel.Range;
            height = range?.Rows.Count ?? 1;
            width = ReportItems.Count > 0 ? ReportItems.Count : (range?.Columns.Count ?? 1);
        }

        protected override List<KeyValuePair<string, string>> BuildDescriptionOverride()
        {
            var list = new List<KeyValuePair<string, string>>();
            if (HasFilter && Tree != null)
                list.Add(new KeyValuePair<string, string>("Filter", Tree.BuildDescription()));
            if (SortItems.Count > 0)
                list.Add(new KeyValuePair<string, string>("Sort", string.Join(", ", SortItems.Select(s => s.DisplayName + (s.Ascending ? " ascending" : " descending")))));
            return list;
        }
    }
}
