/*
 * Turns the source of an Excel pivot table, or the sources of a chart's series, into defined names
 * that the pivot or series then reads from. The constructor captures the Excel application, the
 * active workbook and the active sheet, then loads either the pivot under the active cell or the
 * active chart. Any failure along the way shows a message and sets IsError. Loading fills
 * PivotDataRange and PivotNamedVar, or adds one ChartSeriesInfo per series with its ranges and
 * proposed names. On accept, AddName creates or reuses a numbered name for each range, and the
 * pivot SourceData or the series XValues, Values and BubbleSizes are pointed at that name.
 */
using System;
using System.Linq;
using System.Windows;
using System.Collections.ObjectModel;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using PrilaNex.AppModel;
using ExcelDna.Integration;

namespace PrilaNex.net
{
    /// <summary>
    /// A failed load sets IsError and can leave the state only partly filled. After a failed pivot
    /// lookup IsPivot is false, so accept takes the chart path with an empty ChartSeriesInfos and
    /// returns true. If the pivot was found but its source failed to load, PivotDataRange stays
    /// null and accept reports an error.
    /// </summary>
    class MakeDynamicContext : WindowContext
    {
        /// <summary>
        /// Holds one entry per chart series, filled in series order by LoadChartInfo. It stays
        /// empty in pivot mode.
        /// </summary>
        public ObservableCollection<ChartSeriesInfo> ChartSeriesInfos { get; set; } = new ObservableCollection<ChartSeriesInfo>();

        Microsoft.Office.Interop.Excel.Application _App;
        PivotTable _PivotTable;
        /// <summary>
        /// Kept as object because the active sheet may be a chart sheet. When it is not a
        /// Worksheet, GetDefaultName and AddName use the range's own worksheet instead.
        /// </summary>
        object _ActiveSheet;
        Chart _Chart;
        Microsoft.Office.Interop.Excel.Workbook _Workbook;
        /// <summary>
        /// These prefixes start every proposed name. The suffix properties edit only the text after
        /// the prefix.
        /// </summary>
        public const string ChartPrefix = "PrilaNexChart.";
        public const string PivotPrefix = "PrilaNexPivot.";

        /// <summary>
        /// isPivot chooses which load runs. The workbook is captured once here, so names are later
        /// added to it even if another workbook becomes active.
        /// </summary>
        public MakeDynamicContext(bool isPivot)
        {
            // AcceptCommand is set before loading, so it exists even when loading fails.
            this.AcceptCommand = new DelegateCommand(OnAcceptExecuted);
            _App = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            _Workbook = _App.ActiveWorkbook;
            this._ActiveSheet = _App.ActiveSheet;
            if (isPivot)
                LoadPivot();
            else
                LoadChart();
        }

        /// <summary>
        /// Set by SetError on any load failure. Nothing here clears it.
        /// </summary>
        public bool IsError { get; private set; }
        /// <summary>
        /// Only LoadPivot sets this, so it stays false in chart mode and after a failed pivot
        /// lookup.
        /// </summary>
        public bool IsPivot { get; private set; }

        public void SetError ()
        {
            IsError = true;
        }

        public void LoadPivot ()
        {
            var cell = _App.ActiveCell;
            if (cell != null)
            {
                // Reading PivotTable on a cell outside any pivot can throw through interop. The
                // exception is swallowed, and _PivotTable stays null, which is reported just
                // below.
                try
                {
                    _PivotTable = cell.PivotTable;
                }
                catch { }
            }
            IsPivot = _PivotTable != null;
            if (!IsPivot)
            {
                PrilaNexRibbon.ShowErrorMessage("No pivot table selected!", 0);
                SetError();
                return;
            }
            LoadPivotInfo();
        }

        public void LoadChart()
        {
            _App = (Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // ActiveChart is null when no chart is active, and that case is reported as an error.
            _Chart = _App.ActiveChart;
            if (_Chart == null)
            {
                PrilaNexRibbon.ShowErrorMessage("No chart selected!", 0);
                SetError();
                return;
            }
            LoadChartInfo();
        }

        /// <summary>
        /// Walks only workbook-level names; a name whose Parent is a Worksheet is skipped. Each
        /// name is run through ConvertFormula from A1 to A1, then prefixed with the quoted, escaped
        /// workbook name, giving text such as 'Book1'!PrilaNexPivot.Sales. The first name whose
        /// text satisfies the predicate is returned, or null if none does.
        /// </summary>
        Name FindMatchingName(Func<string, bool> predicate)
        {
            foreach (Name name in _Workbook.Names)
            {
                if (!(name.Parent is Worksheet))
                {
                    dynamic qualifiedName = _App.ConvertFormula(name.Name, XlReferenceStyle.xlA1, XlReferenceStyle.xlA1);
                    qualifiedName = "'" + _Workbook.Name.EscapeString() + "'!" + qualifiedName;
                    if (predicate(qualifiedName))
                        return name;
                }
            }
            return null;
        }
        /// <summary>
        /// Series are numbered from 1 in SeriesCollection order. The first series whose
        /// ChartSeriesInfo constructor throws stops the load and sets the error. Series added
        /// before it stay in ChartSeriesInfos.
        /// </summary>
        private void LoadChartInfo()
        {
            int index = 0;
            foreach (Series series in _Chart.SeriesCollection())
            {
                index++;
                try
                {
                    ChartSeriesInfos.Add(new ChartSeriesInfo(series, this, index));
                }
                catch
                {
                    PrilaNexRibbon.ShowErrorMessage("Source is not a valid range!", 0);
                    SetError();
                    return;
                }
            }
        }

        private void LoadPivotInfo()
        {
            // Only pivot caches built from a worksheet database are accepted, because only those
            // have a reference string as SourceData.
            if (_PivotTable.PivotCache().SourceType != XlPivotTableSourceType.xlDatabase)
            {
                PrilaNexRibbon.ShowErrorMessage("Pivot table source is not formula!", 0);
                SetError();
                return;
            }
            // The "as string" cast yields null for any non-string SourceData, and the next check
            // catches that case.
            string source = _PivotTable.SourceData as string;
            if (String.IsNullOrWhiteSpace(source))
            {
                PrilaNexRibbon.ShowErrorMessage("Pivot table source is not a formula!", 0);
                SetError();
                return;
            }
            // The leading '=' is stripped before conversion. For example, "=Sheet1!R1C1:R10C3"
            // becomes "Sheet1!R1C1:R10C3" and then "Sheet1!$A$1:$C$10" in A1 style.
            if (source[0] == '=')
                source = source.Substring(1);
            source = _App.ConvertFormula(source, XlReferenceStyle.xlR1C1, XlReferenceStyle.xlA1);
            // find matching name
            Name name = FindMatchingName(qualifiedName =>
            {
                return CalculationHelper.CaseInsensitiveComparer.Equals(qualifiedName, source);
            });

            // A workbook-level name whose qualified text equals the source, ignoring case, means
            // the pivot already reads from a name. The load stops there with an error.
            if (name != null)
            {
                PrilaNexRibbon.ShowErrorMessage("Pivot table already dynamic!", 0);
                SetError();
                return;
            }

            Range range;
            try
            {
                // _App.Range throws for text that is not a valid reference, and the catch below
                // handles it.
                range = _App.Range[source];
                PivotDataRange = RefEditValue.FromRange(range, this);
                bool hasError;
                // The user can edit the range in the RefEdit dialog. The value it returns replaces
                // the one built from the pivot source.
                PivotDataRange = RefEdit.SelectDataRange(PivotDataRange, new RefEditWindow.Context("Data range", "Pivot Table", RefEditMode.Formula), RefEdit.RequiredRange, out hasError);
                // An existing name that already refers to the chosen range is proposed first.
                // Otherwise the bare prefix is used, which leaves an empty suffix for the user to
                // fill in.
                PivotNamedVar = (GetDefaultName(PivotDataRange, PivotPrefix) ?? PivotPrefix);
            }
            catch
            {
                PrilaNexRibbon.ShowErrorMessage("Source is not a valid range!", 0);
                SetError();
                return;
            }
        }

        /// <summary>
        /// Returns null unless a pivot table was found.
        /// </summary>
        public string PivotTableName
        {
            get
            {
                if (!IsPivot)
                    return null;
                return _PivotTable.Name;
            }
        }
        public RefEditValue PivotDataRange { get; set; }
        public string PivotNamedVar { get; set; }
        /// <summary>
        /// The getter applies RemovePrefix with PivotPrefix. The setter rebuilds PivotNamedVar from
        /// the prefix and the new suffix, then notifies both properties. For example, the suffix
        /// "Sales" gives "PrilaNexPivot.Sales".
        /// </summary>
        public string PivotNamedVarSuffix
        {
            get
            {
                return PivotNamedVar.RemovePrefix(PivotPrefix);
            }
            set
            {
                PivotNamedVar = PivotPrefix + value;
                RaisePropertyChanged("PivotNamedVarSuffix");
                RaisePropertyChanged("PivotNamedVar");
            }
        }

        /// <summary>
        /// Keeps only the text after the last '!'. "Sheet1!PrilaNexPivot.Sales" becomes
        /// "PrilaNexPivot.Sales", and text with no '!' is returned unchanged.
        /// </summary>
        static string RemoveSheetPrefix (string name)
        {
            int index = name.LastIndexOf('!');
            if (index >= 0)
                return name.Substring(index + 1);
            return name;
        }
        
        /// <summary>
        /// Looks for an existing name whose RefersTo is exactly "=" plus the range's DisplayText.
        /// The sheet's names are searched first, then the workbook-level names of the active
        /// workbook. A sheet-level match is returned without its sheet qualifier. The comparison is
        /// an exact string match, so a reference to the same cells written differently is not
        /// found. Returns null when DisplayText is null or nothing matches.
        /// </summary>
        public string GetDefaultName(RefEditValue refEditValue, string prefix)
        {
            string fStr = refEditValue.DisplayText;
            if (fStr != null)
            {
                // A chart sheet is not a Worksheet, so the sheet is then taken from the evaluated
                // Range. If the value is not a Range, only workbook-level names are searched.
                Worksheet worksheet = _ActiveSheet as Worksheet;
                if (worksheet == null)
                {
                    Range range = refEditValue.EvaluatedValue as Range;
                    if (range != null)
                        worksheet = range.Worksheet;
                }

                if (worksheet != null)
                {
                    foreach (Name name in worksheet.Names)
                    {
                        if (name.RefersTo == ("=" + fStr))
                            return RemoveSheetPrefix(name.Name);
                    }
                }

                foreach (Name name in _App.ActiveWorkbook.Names)
                {
                    if (!(name.Parent is Worksheet))
                    {
                        if (name.RefersTo == ("=" + fStr))
                            return name.Name;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Compares name, ignoring case, with the text after the last '!' of each workbook name,
        /// using Excel's 1-based Item index. A sheet-level name and a workbook-level name with the
        /// same text therefore both count as existing.
        /// </summary>
        private bool DoesNameExist (Worksheet worksheet, string name, bool preferSheet)
        {
            Names names = this._Workbook.Names;
            for (int i = 1; i <= names.Count; i++)
            {
                string existingName = names.Item(i, System.Type.Missing, System.Type.Missing).Name;
                string[] parts = existingName.Split(new char[]
				{
					'!'
				});
                existingName = parts[parts.Length - 1];
                if (CalculationHelper.CaseInsensitiveComparer.Equals(existingName, name))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns an existing Name when one matches, otherwise adds a numbered one. The checks run
        /// in this order: a workbook-level name with exactly nameStr and the same RefersTo; then
        /// any name on the sheet with the same RefersTo, whatever it is called; then the numbered
        /// loop. Without a sheet, the numbered name is added at workbook level. Numbering starts at
        /// 1, so nameStr itself is never added; for example, "PrilaNexChart.v" becomes
        /// "PrilaNexChart.v1".
        /// </summary>
        public Name AddName(string nameStr, RefEditValue refEditValue)
        {
            Worksheet sheet = _ActiveSheet as Worksheet;
            if (sheet == null)
            {
                Range range = refEditValue.EvaluatedValue as Range;
                if (range != null)
                    sheet = range.Worksheet;
            }

            // Every match below compares this exact text with RefersTo.
            string refersTo = "=" + refEditValue.DisplayText;
            foreach (Name name in _App.ActiveWorkbook.Names)
            {
                if (!(name.Parent is Worksheet))
                {
                    if (name.Name == nameStr && name.RefersTo == refersTo)
                        return name;
                }
            }

            if (sheet != null)
            {
                // A sheet name that points at the same range is reused even when its name differs
                // from nameStr.
                foreach (Name name in sheet.Names)
                {
                    if (name.RefersTo == refersTo)
                        return name;
                }
                // Tries numbered names nameStr1, nameStr2 and so on. A name that exists with the
                // same target is reused. The first number whose lookup throws, meaning the name
                // does not exist, is added. For example, if "PrilaNexPivot.Sales1" points elsewhere,
                // "PrilaNexPivot.Sales2" is tried next. The loop ends only by returning or by Add
                // throwing.
                for (int i = 1; ; i++)
                {
                    string numberedName = nameStr + i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    try
                    {
                        Name name = sheet.Names.Item(numberedName, System.Type.Missing, System.Type.Missing);
                        if (name.RefersTo == refersTo)
                        {
                            return name;
                        }
                    }
                    catch
                    {
                        return sheet.Names.Add(numberedName, refersTo, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                    }
                }
            }
            else
            {
                // Used when no worksheet can be found. Numbering and reuse follow the same rule as
                // the sheet loop above, but names are looked up in and added to _Workbook.
                for (int j = 1; ; j++)
                {
                    string numberedName = nameStr + j.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    try
                    {
                        Name name = _Workbook.Names.Item(numberedName, System.Type.Missing, System.Type.Missing);
                        if (name.RefersTo == refersTo)
                        {
                            return name;
                        }
                    }
                    catch
                    {
                        return _Workbook.Names.Add(nameStr + j.ToString(System.Globalization.CultureInfo.InvariantCulture), refersTo, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing, System.Type.Missing);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one reference string from a series formula into a RefEditValue. If the text equals
        /// a workbook-level name's qualified form, ignoring case, the series already uses a name.
        /// In that case null is returned, and range is set to the name's RefersToRange when it has
        /// one. Otherwise range is the referenced Range. Any failure, such as text that is not a
        /// range, returns null with range left null.
        /// </summary>
        public RefEditValue GetRefEditValue (string rStr, out Range range)
        {
            range = null;
            try
            {
                dynamic qualifiedRstr = _App.ConvertFormula(rStr, XlReferenceStyle.xlA1, XlReferenceStyle.xlA1);
                // find matching name
                Name name = FindMatchingName(qualifiedName =>
                {
                    return CalculationHelper.CaseInsensitiveComparer.Equals(qualifiedName, qualifiedRstr);
                });

                if (name != null)
                {
                    try
                    {
                        range = name.RefersToRange;
                    } catch { }
                    return null;
                }

                range = _App.Range[rStr];
                return RefEditValue.FromRange(range, this);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Requires a non-blank suffix, then points the pivot's SourceData at the name that AddName
        /// returns. Any exception shows a message and returns false. That includes a null
        /// PivotDataRange after a failed load.
        /// </summary>
        private bool AcceptPivotInfo()
        {
            var workbook = _App.ActiveWorkbook;
            try
            {
                string fStr = "=" + PivotDataRange.DisplayText;
                if (String.IsNullOrWhiteSpace(PivotNamedVarSuffix))
                {
                    PrilaNexRibbon.ShowErrorMessage("Specify a valid name!", 0);
                    return false;
                }
                Name name = AddName(PivotNamedVar, PivotDataRange);
                // SourceData receives the Name's Name text. That is, for example,
                // "PrilaNexPivot.Sales1" for a workbook-level name, or the sheet-qualified form
                // for a sheet-level one.
                _PivotTable.SourceData = name.Name;
                return true;
            }
            catch
            {
                PrilaNexRibbon.ShowErrorMessage("Specify a valid named reference!", 0);
                return false;
            }
        }

        /// <summary>
        /// Handles series in order and stops at the first failure with false. Series handled before
        /// the failure keep their new names and sources. Each part that has a range needs a
        /// non-blank suffix. Whether AddName created a name is detected by the workbook's
        /// Names.Count growing, so when a series fails, only the names created for it are deleted
        /// and reused ones are kept.
        /// </summary>
        private bool AcceptChartInfo()
        {
            foreach (var chartSeriesInfo in ChartSeriesInfos)
            {
                bool created = false;
                Name xName = null, yName = null, bubbleName = null;
                bool xNew = false, yNew = false, bubbleNew = false;
                try {
                    if (chartSeriesInfo.XValuesRange != null)
                    {
                        // Returning from inside the try still runs the finally block, so names
                        // already created for this series are deleted.
                        if (String.IsNullOrWhiteSpace(chartSeriesInfo.XValuesNamedVarSuffix))
                        {
                            PrilaNexRibbon.ShowErrorMessage("Specify valid named reference for XValues!", 0);
                            return false;
                        }
                        int count = _Workbook.Names.Count;
                        xName = AddName(chartSeriesInfo.XValuesNamedVar, chartSeriesInfo.XValuesRange);
                        xNew = _Workbook.Names.Count > count;
                    }
                    if (chartSeriesInfo.ValuesRange != null)
                    {
                        if (String.IsNullOrWhiteSpace(chartSeriesInfo.ValuesNamedVarSuffix))
                        {
                            PrilaNexRibbon.ShowErrorMessage("Specify valid named reference for Values!", 0);
                            return false;
                        }
                        int count = _Workbook.Names.Count;
                        yName = AddName(chartSeriesInfo.ValuesNamedVar, chartSeriesInfo.ValuesRange);
                        yNew = _Workbook.Names.Count > count;
                    }
                    if (chartSeriesInfo.BubbleValuesRange != null)
                    {
                        if (String.IsNullOrWhiteSpace(chartSeriesInfo.BubbleValuesNamedVarSuffix))
                        {
                            PrilaNexRibbon.ShowErrorMessage("Specify valid named reference for BubbleValues!", 0);
                            return false;
                        }
                        int count = _Workbook.Names.Count;
                        bubbleName = AddName(chartSeriesInfo.BubbleValuesNamedVar, chartSeriesInfo.BubbleValuesRange);
                        bubbleNew = _Workbook.Names.Count > count;
                    }
                    // The series sources are changed only after all three names exist, so a
                    // failure while adding names leaves the series untouched.
                    if (xName != null)
                        chartSeriesInfo.Series.XValues = NormaliseNamedVarFormula(xName.Name);
                    if (yName != null)
                        chartSeriesInfo.Series.Values = NormaliseNamedVarFormula(yName.Name);
                    if (bubbleName != null)
                        chartSeriesInfo.Series.BubbleSizes = NormaliseNamedVarFormula(bubbleName.Name);
                    created = true;
                }
                catch
                {
                    PrilaNexRibbon.ShowErrorMessage("Specify valid named references!", 0);
                }
                finally
                {
                    if (!created)
                    {
                        if (xName != null && xNew)
                            xName.Delete();
                        if (yName != null && yNew)
                            yName.Delete();
                        if (bubbleName != null && bubbleNew)
                            bubbleName.Delete();
                    }
                }
                if (!created)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Series formulas need a qualified name. Sheet-level names already contain '!', and
        /// workbook-level ones get the escaped workbook name. For example, "PrilaNexChart.v1" becomes
        /// "Book1!PrilaNexChart.v1".
        /// </summary>
        string NormaliseNamedVarFormula (string name)
        {
            if (name.Contains("!"))
                return name;
            return _Workbook.Name.EscapeString() + "!" + name;
        }

        public DelegateCommand AcceptCommand { get; private set; }
        /// <summary>
        /// IsPivot chooses the accept path, and RaiseCanceled is raised only when that path returns
        /// true.
        /// </summary>
        void OnAcceptExecuted(DelegateCommand command)
        {
            if (this.IsPivot ? AcceptPivotInfo() : AcceptChartInfo())
                this.RaiseCanceled();
        }

        /// <summary>
        /// Holds the state for one series. Each part (X values, values, bubble sizes) has a
        /// RefEditValue when its source resolves to a range; otherwise the raw source text goes
        /// into the matching Formula property. The Show properties report which case applies. The
        /// NamedVar properties hold full names including ChartPrefix, and the Suffix properties
        /// edit the text after it.
        /// </summary>
        public class ChartSeriesInfo : PropertyChangedNotifier
        {
            public RefEditValue XValuesRange { get; set; }
            public bool ShowXValuesRange { get { return XValuesRange != null; } }
            public bool ShowXValuesFormula { get { return !String.IsNullOrEmpty(XValuesFormula); } }
            public bool ShowXValues { get { return ShowXValuesRange || ShowXValuesFormula; } }
            public RefEditValue ValuesRange { get; set; }
            public bool ShowValuesRange { get { return ValuesRange != null; } }
            public RefEditValue BubbleValuesRange { get; set; }
            public bool ShowBubbleValuesRange { get { return BubbleValuesRange != null; } }
            public bool ShowBubbleValuesFormula { get { return !String.IsNullOrEmpty(BubbleValuesFormula); } }
            public bool ShowBubble { get { return ShowBubbleValuesRange || ShowBubbleValuesFormula; } }

            public string Title { get; set; }
            public string XValuesNamedVar { get; set; }
            public string XValuesNamedVarSuffix
            {
                get
                {
                    return XValuesNamedVar.RemovePrefix(ChartPrefix);
                }
                set
                {
                    XValuesNamedVar = ChartPrefix + value;
                    RaisePropertyChanged("XValuesNamedVarSuffix");
                    RaisePropertyChanged("XValuesNamedVar");
                }
            }

            public string ValuesNamedVar { get; set; }
            public string ValuesNamedVarSuffix
            {
                get
                {
                    return ValuesNamedVar.RemovePrefix(ChartPrefix);
                }
                set
                {
                    ValuesNamedVar = ChartPrefix + value;
                    RaisePropertyChanged("ValuesNamedVarSuffix");
                    RaisePropertyChanged("ValuesNamedVar");
                }
            }

            public string BubbleValuesNamedVar { get; set; }
            public string BubbleValuesNamedVarSuffix
            {
                get
                {
                    return BubbleValuesNamedVar.RemovePrefix(ChartPrefix);
                }
                set
                {
                    BubbleValuesNamedVar = ChartPrefix + value;
                    RaisePropertyChanged("BubbleValuesNamedVarSuffix");
                    RaisePropertyChanged("BubbleValuesNamedVar");
                }
            }

            public string XValuesFormula { get; set; }
            public string ValuesFormula { get; set; }
            public string BubbleValuesFormula { get; set; }
            /// <summary>
            /// This is the live Excel series that AcceptChartInfo rewrites.
            /// </summary>
            public Series Series { get; set; }

            /// <summary>
            /// Splits series.Formula with _getSeriesComponents. The second output feeds X values,
            /// the third feeds values and the fourth feeds bubble sizes. Each part becomes a
            /// RefEditValue when it resolves to a plain range.
            /// </summary>
            public ChartSeriesInfo (Series series, MakeDynamicContext c, int index)
            {
                Title = series.Name;
                Series = series;
                string cStr;
                string rVStrBubbles;
                string nameStr;
                string rVStr;
                CalculationHandler._getSeriesComponents(series.Formula, out nameStr, out rVStr, out rVStrBubbles, out cStr);
                Range xRange;
                this.XValuesRange = c.GetRefEditValue(rVStr, out xRange);
                Range vRange;
                this.ValuesRange = c.GetRefEditValue(rVStrBubbles, out vRange);
                Range bRange;
                this.BubbleValuesRange = c.GetRefEditValue(cStr, out bRange);
                // The flags are taken from the three ranges. A single row wider than one column
                // sets isRight, and a single column taller than one row sets isDown. A range from
                // an existing name also counts here, even though its RefEditValue is null.
                bool isDown = false, isRight = false;
                // Excel doesn't respect ordering for these
                Action<Range> adj = (Range r) => {
                    if (r != null)
                    {
                        if (r.Rows.Count == 1 && r.Columns.Count > 1)
                            isRight = true;
                        else if (r.Columns.Count == 1 && r.Rows.Count > 1)
                            isDown = true;
                    }
                };
                adj(xRange);
                adj(vRange);
                adj(bRange);
                // Mixed orientations clear both flags, so no range is changed, and a single cell
                // sets neither flag. For example, X in A2:A10 and values in B2:B10 set only
                // isDown, so both are passed to ChangeTo with RegionDown.
                if (isDown && isRight)
                    isDown = isRight = false;

                // A part with no RefEditValue keeps its source text in XValuesFormula instead.
                // That covers text already using a name or text that is not a range.
                if (XValuesRange != null)
                {
                    if (XValuesRange.EvaluatedValue is Range)
                    {
                        if (isRight)
                            XValuesRange = XValuesRange.ChangeTo(RegionFuncType.RegionRight, false, false, true, true);
                        else if (isDown)
                            XValuesRange = XValuesRange.ChangeTo(RegionFuncType.RegionDown, false, false, true, true);
                    }
                }
                else
                    XValuesFormula = rVStr;

                // The values get the same handling as the X values and fall back to ValuesFormula.
                if (ValuesRange != null)
                {
                    if (ValuesRange.EvaluatedValue is Range)
                    {
                        if (isRight)
                            ValuesRange = ValuesRange.ChangeTo(RegionFuncType.RegionRight, false, false, true, true);
                        else if (isDown)
                            ValuesRange = ValuesRange.ChangeTo(RegionFuncType.RegionDown, false, false, true, true);
                    }
                }
                else
                    ValuesFormula = rVStrBubbles;

                // The bubble sizes get the same handling and fall back to BubbleValuesFormula.
                if (BubbleValuesRange != null)
                {
                    if (BubbleValuesRange.EvaluatedValue is Range)
                    {
                        if (isRight)
                            BubbleValuesRange = BubbleValuesRange.ChangeTo(RegionFuncType.RegionRight, false, false, true, true);
                        else if (isDown)
                            BubbleValuesRange = BubbleValuesRange.ChangeTo(RegionFuncType.RegionDown, false, false, true, true);
                    }
                }
                else
                    BubbleValuesFormula = cStr;
                
                // Reuses the name that already refers to this range if there is one, otherwise
                // uses a fixed default such as "PrilaNexChart.xv". A null range leaves the name
                // null, and that part is skipped on accept.
                XValuesNamedVar = XValuesRange == null ? null : (c.GetDefaultName(XValuesRange, ChartPrefix) ?? ChartPrefix + "xv");
                // Assigning the suffix to itself puts the prefix back and raises change
                // notifications. For example, an existing name "Sales" becomes
                // "PrilaNexChart.Sales".
                if (XValuesNamedVar != null)
                    XValuesNamedVarSuffix = XValuesNamedVarSuffix;
                // Each part has its own fixed default: "v" for values here and "b" for bubble
                // sizes below. Each is then run through the same suffix reassignment.
                ValuesNamedVar = ValuesRange == null ? null : (c.GetDefaultName(ValuesRange, ChartPrefix) ?? ChartPrefix + "v");
                if (ValuesNamedVar != null)
                    ValuesNamedVarSuffix = ValuesNamedVarSuffix;
                BubbleValuesNamedVar = BubbleValuesRange == null ? null : (c.GetDefaultName(BubbleValuesRange, ChartPrefix) ?? ChartPrefix + "b");
                if (BubbleValuesNamedVar != null)
                    BubbleValuesNamedVarSuffix = BubbleValuesNamedVarSuffix;
            }
        }
    }
}
