/*
 * A dialog model that builds either a TextToColumns.SK or a RegexSearch.SK worksheet formula over
 * one column of text. It loads its state from a plain selection or from an existing formula, then
 * keeps a list of ColumnInfo specs. Property setters and commands re-run an in-memory preview
 * formula and rebuild the formula text. On accept it writes a labelled block to the sheet: a
 * delimiter or regex cell, and four option rows (column or pattern, format, if blank, if error).
 * The mode flags IsDelimited, IsFixedWidth and UseRegex clear one another in their setters, and
 * the initializing flag holds back previews while a load is in progress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Microsoft.Office.Interop.Excel;
using System.Globalization;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace PrilaNex.net
{

    internal class TextToColumnsContext : FunctionContextBase
    {
        /// <summary>
        /// While true, UpdateCalcPreviewAndFormula and UpdateFormula return at once, so setters
        /// touched during a load don't evaluate formulas against half-built state.
        /// </summary>
        private bool initializing = false;

        /// <summary>
        /// Column count of the last preview result; OnAccept compares each OriginalIndex against it
        /// to choose how to write the column number.
        /// </summary>
        public int InputMaxCols;
        /// <summary>
        /// Column numbers taken from headers such as "Column 7" that lie beyond the preview width;
        /// rebuilt on each preview, and OnAccept indexes it by OriginalIndex minus InputMaxCols.
        /// </summary>
        public List<int> OutOfRangeColNumbers = new List<int>();
        /// <summary>
        /// Each command is wired to its private handler here; the handlers below share the
        /// ColumnInfos, TextItems and Regex state.
        /// </summary>
        public TextToColumnsContext(Range selection, IntPtr formulaNodePtr, bool minimalContext = false)
            : base(selection, formulaNodePtr, minimalContext)
        {

            RegexNextCommand = new DelegateCommand(OnRegexNextCommandExecuted);
            ExtractRegexCommand = new DelegateCommand(OnExtractRegexCommandExecuted);
            RunRegexCommand = new DelegateCommand(OnRunRegexCommandExecuted);
            AddColDefCommand = new DelegateCommand(OnAddColDefCommandExecuted);
            DeleteColDefCommand = new DelegateCommand(OnDeleteColDefCommandExecuted);
            RegexBackCommand = new DelegateCommand(OnRegexBackCommandExecuted);
            AcceptOverrideCommand = new DelegateCommand(OnAcceptOverrideCommandExecuted);

        }

        /// <summary>
        /// Reuses an existing TextItems instance, but always replaces ColumnInfos with a new empty
        /// list, so earlier column specs are dropped on every load.
        /// </summary>
        private void Initialize()
        {
            if (TextItems == null)
                TextItems = new ObservableCollection<TextItem>();

            ColumnInfos = new List<ColumnInfo>();
        }



        /// <summary>
        /// With no non-empty cells the text reference stays empty; otherwise the selection is cut
        /// to its first column and extended down its region, and TextItems is filled from it. The
        /// regex and options references start empty and are placed later by OnTargetCellSelected.
        /// </summary>
        protected override void LoadFromSelection(Range selection)
        {
            initializing = true;
            Initialize();

            // CountA counts non-empty cells, so zero means there is nothing to split.
            if ((double)(ExcelDnaUtil.Application as Application).WorksheetFunction.CountA(selection) == 0.0D)
            {
                _TextRange = RefEditValue.Empty(this);
            }
            else
            {
                // Type.Missing keeps the row count and only narrows the width to one column.
                selection = selection.Resize[Type.Missing, 1];
                _TextRange = RefEditValue.FromRange(selection, this, false, true).ChangeTo(RegionFuncType.RegionDown, false);

                UpdateTextItems();
            }

            _OptionsRange = RefEditValue.Empty(this);
            _RegexRange = RefEditValue.Empty(this);

            initializing = false;
        }


        /// <summary>
        /// Number of column specs read from an existing options range; stays 0 for new formulas.
        /// OnAccept clears the option cells between the new count and this one.
        /// </summary>
        int intialColumnCount { get; set; }
        /// <summary>
        /// Reads argument 0 as the text range, argument 1 as the regex or the widths or delimiter
        /// (with its cell in _RegexRange), and argument 2 as the options range. The mode is chosen
        /// from the function name.
        /// </summary>
        protected override void LoadExistingFormula(LoadFormulaHelper loader)
        {
            initializing = true;

            Initialize();
            _UseRegex = ExistingFunction == "RegexSearch.SK";
            InitialUseRegex = UseRegex;

            loader.GetRangeArgument(0, out _TextRange);

            if (!UseRegex)
            {
                // Only a string result is interpreted; any other value leaves both the delimited
                // and fixed-width flags unset.
                object widthsOrDelimiter = loader.GetScalarArgumentValue(1, out _RegexRange, typeof(string), false);
                if (widthsOrDelimiter is string)
                {
                    string widthsOrDelimiterText = widthsOrDelimiter as string;
                    // Text whose comma-separated parts all parse as integers, such as "5,10,3", is
                    // treated as fixed widths; a name like "COMMA" fails the parse and is treated
                    // as a delimiter.
                    if (ParseFixedWidth(widthsOrDelimiterText))
                    {
                        // Backing fields are set directly so the setters don't clear ColumnInfos
                        // or run a preview during the load.
                        _IsFixedWidth = true;
                        _FixedWidthValue = widthsOrDelimiterText;
                    }
                    else
                    {
                        _IsDelimited = true;
                        _DelimitedValue = widthsOrDelimiterText;
                    }
                }                         
            }
            else
            {
                // Regex formulas reopen straight at the second stage, with the text items loaded
                // for highlighting.
                IsRegexStageB = true;
                UpdateTextItems();

                _regex = loader.GetScalarArgumentValue(1, out _RegexRange, typeof(string), false) as string;
                if (!string.IsNullOrEmpty(Regex))
                {
                    try
                    {
                        Regex rgx = new Regex(Regex);
                        // GetGroupNames includes "0" for the whole match, so one is subtracted;
                        // for example, "(\d+)-(\w+)" has names 0, 1 and 2, giving 2.
                        MatchCount = (rgx.GetGroupNames().Length - 1);
                    }
                    catch {}
                }
            }


            loader.GetRangeArgument(2, out _OptionsRange);
            Range optionsRange;
            // The options range may be absent or may not evaluate to a Range; in either case no
            // column specs are read.
            optionsRange = _OptionsRange.EvaluatedValue as Range;
            if (optionsRange != null)
            {
              int count = optionsRange.Columns.Count;

                var optionsValue = optionsRange.Value2;
                object[,] options = optionsValue as object[,];
                // A single cell's Value2 is a scalar rather than an array, so it is wrapped in a
                // 1-based 3-by-1 array and left in [1,1]; rows 2 and 3 stay null.
                if (options == null)
                {
                    options = (object[,])Array.CreateInstance(typeof(object), new int[] { 3, 1 }, new int[] { 1, 1 });
                    options[1, 1] = optionsValue;
                }

                // Each options column becomes one ColumnInfo. Row 1 holds the header, or in regex
                // mode the pattern, with the header then being the 1-based index; rows 2 to 4 hold
                // the format, the blank default and the error value.
                for (int i = 1; i <= count; i++)
                {
                    var colInfo = new ColumnInfo();
                    colInfo.Import = true;
                    object headerValue = options[1, i];
                    if (UseRegex)
                    {
                        colInfo.Header = i.ToString(CultureInfo.InvariantCulture);
                        colInfo.Pattern = AppModel.CellValueFormatter.CellValueToStr(options[1, i]);
                    }
                    else
                        colInfo.Header = AppModel.CellValueFormatter.CellValueToStr(headerValue);
                    // The GetLength checks let an options range with fewer than four rows load
                    // without an index error.
                    if(options.GetLength(0) > 1)
                        colInfo.Format = AppModel.CellValueFormatter.CellValueToStr(options[2, i]);
                    if (options.GetLength(0) > 2)
                        colInfo.DefaultValue = AppModel.CellValueFormatter.CellValueToStr(options[3, i]);
                    if (options.GetLength(0) > 3)
                        colInfo.IfErrorValue = AppModel.CellValueFormatter.CellValueToStr(options[4, i]);

                    ColumnInfos.Add(colInfo);
                }

         

            }
            // Remembered so OnAccept can clear columns left over when the spec count shrinks.
            intialColumnCount = ColumnInfos.Count;

            // With this false, GetResultSize reports a 1-by-1 result, so an existing formula
            // reserves no space for a label block.
            writeColumnSpecLabel = false;


            // The flag is cleared before the preview call, otherwise UpdateCalcPreviewAndFormula
            // would return without doing anything.
            initializing = false;

            UpdateCalcPreviewAndFormula();

        

            // Set through the field so that the setter, which re-marks every column as imported,
            // is not triggered.
            if (IsDelimited)
            {
                
                if(ColumnInfos.Where(a => a.Import).Count() < ColumnInfos.Count)
                {
                    _ImportSpecificColumns = true;
                }
            }
        }
        /// <summary>
        /// Builds a preview expression with the values inlined and no leading "=", evaluates it
        /// with RunFormula, records the result width and any out-of-range column numbers, and wraps
        /// the result in CalcPreview. It then resizes the options reference to the imported-column
        /// count and calls UpdateFormula.
        /// </summary>
        public void UpdateCalcPreviewAndFormula()
        {
            if (initializing)
                return;

            StringBuilder sb = new StringBuilder();

            if (HasData)
            {
                if (IsDelimitedOrFixedWidth)
                {
                    sb.Append("TextToColumns.SK(");
                    sb.Append(TextRange.FormulaText).Append(",");

                    // Produces text such as TextToColumns.SK(A1:A10,"COMMA",), with an empty third
                    // argument.
                    sb.Append(AppModel.StringUtils.AsQuoted(IsDelimited ? DelimitedValue : FixedWidthValue)).Append(",");

                    sb.Append(")");
                }


                // Regex preview needs at least one column spec; the patterns are inlined as an
                // array constant, for example {"$1","$2"}.
                if (UseRegex && ColumnInfos.Any())
                {
                    sb.Append("RegexSearch.SK(");
                    sb.Append(TextRange.FormulaText).Append(",");
                    sb.Append(AppModel.StringUtils.AsQuoted(Regex)).Append(",");
                    sb.Append("{");
                    int i = 1;
                    foreach (var item in ColumnInfos)
                    {                    
                        sb.Append(AppModel.StringUtils.AsQuoted(item.Pattern));
                        if (i != ColumnInfos.Count)
                            sb.Append(",");
                        i++;
                    }
                    sb.Append("})");
                }

                string exp = sb.ToString();

                object result = RunFormula(exp);

                ExpressionValue cellResult = result as ExpressionValue;

                // Cols of the evaluated result gives the number of columns the split produced.
                InputMaxCols = cellResult.Cols;
                OutOfRangeColNumbers.Clear();

                if (!UseRegex)
                {
                    foreach (var item in ColumnInfos)
                    {
                        int ic;
                        // "Column 7" becomes 7; with a five-column preview, 7 is added to the
                        // list. Headers that don't parse as a number are skipped.
                        if (int.TryParse(item.Header.Replace("Column ", ""), out ic))
                            if (ic > cellResult.Cols)
                            {
                                OutOfRangeColNumbers.Add(ic);
                            }
                    }
                }
                CalcPreview = new ColumnsValues(result, this);


                Range optionsRange = OptionsRange.EvaluatedValue as Range;
                if (optionsRange != null)
                {
                    // Four rows (pattern or column, format, blank, error) by the imported count,
                    // never less than one column wide.
                    optionsRange = optionsRange.Resize[4, Math.Max(1, ColumnInfos.Where(c => c.Import).Count())];
                    OptionsRange = RefEditValue.FromRange(optionsRange, this, false, true);
                }
            }

            UpdateFormula();
        }


        /// <summary>
        /// Unlike the preview, the stored formula references cells, e.g.
        /// =TextToColumns.SK(A1:A10,D5,D8:F11). When RegexRange is null in the non-regex branch,
        /// the delimiter or widths are inlined as a quoted literal instead.
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing) return;

            StringBuilder sb = new StringBuilder();
            if (UseRegex)
            {
                //=RegexSearch.SK(A31, B31, F150:J150)

                sb.Append("=RegexSearch.SK(");
                sb.Append(TextRange.FormulaText).Append(",");
                sb.Append(RegexRange.FormulaText).Append(",");
                sb.Append(OptionsRange.FormulaText);
                sb.Append(")");

            }
            else
            {
                sb.Append("=TextToColumns.SK(");
                sb.Append(TextRange.FormulaText).Append(",");
                if (RegexRange != null)
                    sb.Append(RegexRange.FormulaText).Append(",");
                else
                    sb.Append(AppModel.StringUtils.AsQuoted(IsDelimited ? DelimitedValue : FixedWidthValue)).Append(",");
                sb.Append(OptionsRange.FormulaText);
                sb.Append(")");

            }


            FormulaText = sb.ToString();
        }


        /// <summary>
        /// Lays out the helper cells relative to the chosen target and moves the target below them.
        /// For a target of C5, the regex or delimiter cell is D5, the options start at D8 with 4
        /// rows by OptionsWidth, and the formula goes to D13. References that are already set are
        /// kept.
        /// </summary>
        protected override string OnTargetCellSelected(ref Range range)
        {
            int strRow = 0;
            //get the regex and options range ranges
            if (_RegexRange.EvaluatedValue == null)
                _RegexRange = RefEditValue.FromRange((Range)range.Cells[1, 2], this, false, true);

            strRow = 2; // this is to determine starting offset for pattern columns
            if (_OptionsRange.EvaluatedValue == null)
                _OptionsRange = RefEditValue.FromRange(((Range)range.Cells[strRow + 2, 2]).Resize[4, Math.Max(1, this.OptionsWidth)], this, false, true);

            range = (Range)range.Cells[strRow + 7, 2];

            return null;
        }

        /// <summary>
        /// Starts from 1-by-1; for new formulas it adds 8 rows (regex) or 6 rows (other modes) and
        /// OptionsWidth columns to cover the label and options block.
        /// </summary>
        protected override void GetResultSize(out int height, out int width)
        {
            height = width = 1;
            if (UseRegex)
            {
                if (writeColumnSpecLabel)
                {                                      
                    height += 8;
                    width += OptionsWidth;
                    return;
                }
            }
            else
            {
                if (writeColumnSpecLabel)
                {
                    height += 6;
                    width += OptionsWidth;
                    return;
                }
            }

        }

        /// <summary>
        /// Writes the label and values around the options block. After the options range is shrunk
        /// to its top-left cell, Offset[-3,-1] reaches the label beside the regex or delimiter
        /// cell; with options at D8 that is C5.
        /// </summary>
        protected override void OnAccept()
        {
            Range optionsRng = OptionsRange.EvaluatedValue as Range;
            Range regexRng = RegexRange.EvaluatedValue as Range;

            optionsRng = optionsRng.Resize[1, 1];
            optionsRng.Offset[-3, -1].Value2 = UseRegex ? "Regex" : "Delimiter";
            SetCellStyle(optionsRng.Offset[-3, -1], LabelStyle);

            // Only new formulas get the "Column Specification" heading and the row labels. Each is
            // skipped when it would fall above row 1 or left of column 1.
            if (IsNew)
            {
                if (optionsRng.Row > 1)
                {
                    optionsRng.Offset[-1].Value2 = "Column Specification";
                    SetCellStyle(optionsRng.Offset[-1], LabelStyle);
                }

                if (optionsRng.Column > 1)
                {
                    optionsRng.Offset[0, -1].Value2 = "Column";
                    optionsRng.Offset[1, -1].Value2 = "Format";
                    optionsRng.Offset[2, -1].Value2 = "If Blank";
                    optionsRng.Offset[3, -1].Value2 = "If Error";
                    SetCellStyle(optionsRng.Resize[4].Offset[0, -1], LabelStyle);
                }
            }


                // For fixed-width mode this writes DelimitedValue first; the same cell is
                // overwritten with the widths further down.
                if (UseRegex)
                {
                    CalculationHelper.SetCellValue(regexRng, Regex);
                }
                else
                {
                    CalculationHelper.SetCellValue(regexRng, DelimitedValue);
                }

            int acceptedCount = 0;
            // Specs are written in DisplayIndex order, and only imported ones are placed, packed
            // into consecutive columns through acceptedCount.
            foreach (ColumnInfo item in ColumnInfos.OrderBy(ci => ci.DisplayIndex))
            {

                if (item.Import)
                {
                    if (UseRegex)
                    {
                        var pattRange = optionsRng.Cells[1, acceptedCount + 1];
                        pattRange.Value2 = item.Pattern;
                    }
                    else
                    {
                        if (ImportSpecificColumns)
                        {
                            var colNoRange = optionsRng.Cells[1, acceptedCount + 1];
                            // An index inside the preview width becomes a 1-based number: with
                            // InputMaxCols 5, OriginalIndex 2 gives 3. Beyond the width,
                            // OriginalIndex 6 reads OutOfRangeColNumbers[1].
                            colNoRange.Value2 = item.OriginalIndex < InputMaxCols ? item.OriginalIndex + 1 : OutOfRangeColNumbers[item.OriginalIndex - InputMaxCols];

                        }
                        else
                        {
                            // When all columns are imported, the column-number row is left blank.
                            var colNoRange = optionsRng.Cells[1, acceptedCount + 1];
                            colNoRange.ClearContents();
                            colNoRange.ClearFormats();
                        }

                    }

                    var colFormatRange = optionsRng.Cells[2, acceptedCount + 1];
                    colFormatRange.Value2 = item.Format;
                    
                    var defRange =optionsRng.Cells[3, acceptedCount + 1];
                    // DefaultAsObject and IfErrorAsObject turn numeric, boolean and error text
                    // into typed cell values.
                    defRange.Value2 = item.DefaultAsObject;
                    
                    var defIfErrorRange = optionsRng.Cells[4, acceptedCount + 1];
                    defIfErrorRange.Value2 = item.IfErrorAsObject;

                    acceptedCount++;
                }
            };


            // Clears option columns past the new count up to the loaded count; for example, 5
            // loaded specs cut to 3 clear columns 4 and 5. Nothing is cleared for new formulas,
            // since intialColumnCount is 0.
            int cols = (!UseRegex && ImportSpecificColumns) ? ColumnInfos.Where(a => a.Import).Count() : ColumnInfos.Count;

            if (intialColumnCount > cols)
            {
                for (int i = cols; i < intialColumnCount; i++)
                {
                    var colNoRange = optionsRng.Cells[1, i + 1];
                    colNoRange.ClearContents();
                    colNoRange.ClearFormats();

                    var colFormatRange = optionsRng.Cells[2, i + 1];
                    colFormatRange.ClearContents();
                    colFormatRange.ClearFormats();

                    var defRange = optionsRng.Cells[3, i + 1];
                    defRange.ClearContents();
                    defRange.ClearFormats();

                    var defIfErrorRange = optionsRng.Cells[4, i + 1];
                    defIfErrorRange.ClearContents();
                    defIfErrorRange.ClearFormats();
                }
            }

            // In non-regex modes the first cell of the regex reference receives the delimiter name
            // or the width list.
            if (!UseRegex && regexRng != null)
            {
                regexRng.Resize[1, 1].Value2 = IsDelimited ? DelimitedValue : FixedWidthValue;
            }
            // The value style is applied only to the columns actually written.
            if (acceptedCount > 0)
                SetCellStyle(optionsRng.Resize[4, acceptedCount], ValueStyle);

        }



        public string TextRangeTitle
        {
            get { return "Select data"; }
        }

        RefEditValue _TextRange;
        /// <summary>
        /// Setting the reference also rebuilds TextItems from its cells.
        /// </summary>
        public RefEditValue TextRange
        {
            get { return _TextRange; }
            set
            {
                _TextRange = value;
                UpdateTextItems();

                RaisePropertyChanged("TextRange");
            }
        }




        /// <summary>
        /// Counts the imported specs but never returns less than 1, so a resize never gets a zero
        /// width.
        /// </summary>
        public int OptionsWidth
        {
            get
            {
                return Math.Max(1, ColumnInfos.Where(i => i.Import).Count());
            }
        }

        public string OptionsTitle
        {
            get { return "Select range containing options"; }
        }

        RefEditValue _RegexRange;
        public RefEditValue RegexRange
        {
            get { return _RegexRange; }
            set { _RegexRange = value; RaisePropertyChanged("RegexRange"); }
        }

        RefEditValue _OptionsRange;
        public RefEditValue OptionsRange
        {
            get { return _OptionsRange; }
            set { _OptionsRange = value; RaisePropertyChanged("OptionsRange"); }
        }

        /// <summary>
        /// Tests only that the reference object is not null.
        /// </summary>
        public bool HasData
        {
            get { return TextRange != null; }
        }


        ColumnsValues _CalcPreview;
        public ColumnsValues CalcPreview
        {
            get { return _CalcPreview; }
            set { _CalcPreview = value; RaisePropertyChanged("CalcPreview"); }
        }



        string _MaxLines = "100";
        public string MaxLines
        {
            get { return _MaxLines; }
            // Changing either line setting re-runs the preview.
            set { _MaxLines = value; RaisePropertyChanged("MaxLines"); UpdateCalcPreviewAndFormula(); }
        }

        string _DiscardLines = "0";
        public string DiscardLines
        {
            get { return _DiscardLines; }
            set { _DiscardLines = value; RaisePropertyChanged("DiscardLines"); UpdateCalcPreviewAndFormula(); }
        }


        /// <summary>
        /// The delimiter starts as the name "COMMA", which is a symbolic name rather than the
        /// character itself.
        /// </summary>
        string _DelimitedValue = "COMMA";
        public string DelimitedValue
        {
            get { return _DelimitedValue; }
            set { _DelimitedValue = value; RaisePropertyChanged("DelimitedValue"); UpdateCalcPreviewAndFormula(); }
        }

        string _FixedWidthValue;
        public string FixedWidthValue
        {
            get { return _FixedWidthValue; }
            set
            {
                _FixedWidthValue = value;
                // Changing the widths re-runs the preview and formula.
                ParseFixedWidth(value);
                UpdateCalcPreviewAndFormula();
            }
        }

        /// <summary>
        /// Returns true only when every comma-separated part parses as an integer. "5,10" passes;
        /// "5,,10" fails on its empty part.
        /// </summary>
        private bool ParseFixedWidth(string value)
        {
            string[] lengths = value.Split(',');
            int length;
            foreach (var item in lengths)
            {
                if (!int.TryParse(item, out length))
                {
                    return false;
                }
            }
            return true;
        }

        bool _IsDelimited;
        /// <summary>
        /// Switching this on clears the fixed-width and regex modes and all column specs; switching
        /// it off leaves the other flags unchanged. Dependent properties are re-announced, and the
        /// preview is re-run.
        /// </summary>
        public bool IsDelimited
        {
            get { return _IsDelimited; }
            set
            {
                _IsDelimited = value;
                if (_IsDelimited)
                {
                    _IsFixedWidth = false;
                    _UseRegex = false;
                    _IsRegexsStageB = false;
                    ColumnInfos.Clear();
                }
                RaisePropertyChanged("IsDelimited");
                RaisePropertyChanged("UseRegex");
                RaisePropertyChanged("IsRegexStageB");
                RaisePropertyChanged("ShowRegexBackButton");
                RaisePropertyChanged("IsFixedWidth");
                RaisePropertyChanged("IsDelimitedOrFixedWidth");
                UpdateCalcPreviewAndFormula();
            }
        }

        bool _IsFixedWidth;
        /// <summary>
        /// Mirrors IsDelimited: switching this on clears the delimited and regex modes and the
        /// column specs, then re-runs the preview.
        /// </summary>
        public bool IsFixedWidth
        {
            get { return _IsFixedWidth; }
            set
            {
                _IsFixedWidth = value;
                if (_IsFixedWidth)
                {
                    _IsDelimited = false;
                    _UseRegex = false;
                    _IsRegexsStageB = false;
                    ColumnInfos.Clear();
                }
                RaisePropertyChanged("IsDelimited");
                RaisePropertyChanged("UseRegex");
                RaisePropertyChanged("IsRegexStageB");
                RaisePropertyChanged("IsFixedWidth");
                RaisePropertyChanged("IsDelimitedOrFixedWidth");
                UpdateCalcPreviewAndFormula();
            }
        }




        public ObservableCollection<TextItem> TextItems { get; set; }


        string _regex;
        /// <summary>
        /// An invalid or null pattern makes UpdateTextItemOutputs throw when it builds the Regex.
        /// The old pattern is then restored and, if non-empty, re-applied. The change event fires
        /// in both cases so the view re-reads the kept value.
        /// </summary>
        public string Regex
        {
            get { return _regex; }
            set
            {
                string oldValue = _regex; ;
                try
                {
                    _regex = value;
                    UpdateTextItemOutputs();
                }
                catch (Exception)
                {
                    _regex = oldValue;
                    if (!string.IsNullOrEmpty(oldValue))
                        UpdateTextItemOutputs();
                }
                RaisePropertyChanged("Regex");
            }
        }

        /// <summary>
        /// Number of capture groups in the current pattern, excluding the whole match.
        /// </summary>
        public int MatchCount { get; set; }

        /// <summary>
        /// Set from the extractor; it maps capture group i to SelectionOrder[i-1] for highlighting.
        /// </summary>
        public List<int> SelectionOrder { get; set; }

        /// <summary>
        /// Adds one TextItem per cell of the text range, with the value as text; does nothing when
        /// the reference is not a Range. The list is cleared first, so repeated calls don't append
        /// duplicates.
        /// </summary>
        private void UpdateTextItems()
        {
            Range range = TextRange.EvaluatedValue as Range;
            if (range == null)
                return;

            TextItems.Clear();

            foreach (Range c in range)
            {
                TextItems.Add(new TextItem()
                {
                    Text = AppModel.CellValueFormatter.CellValueToStr(c.Value2)
                });
            }

        }


        /// <summary>
        /// The back button applies only at the second regex stage.
        /// </summary>
        public bool ShowRegexBackButton { get { return UseRegex && IsRegexStageB; } }

        public DelegateCommand RegexBackCommand { get; private set; }
        /// <summary>
        /// Returns to the first regex stage, where the pattern is edited.
        /// </summary>
        private void OnRegexBackCommandExecuted(DelegateCommand command)
        {
            if (ShowRegexBackButton)
            {
                IsRegexStageB = false;
            }
            RaisePropertyChanged("ShowRegexBackButton");
            RaisePropertyChanged("IsRegexStageB");
        }

        public DelegateCommand AcceptOverrideCommand { get; private set; }
        /// <summary>
        /// Gives the dialog's accept action two steps in regex mode: at the first stage it advances
        /// to the column specs, and only at the second stage does it accept.
        /// </summary>
        private void OnAcceptOverrideCommandExecuted(DelegateCommand command)
        {
            if (UseRegex)
            {
                if (!IsRegexStageB)
                {
                    RegexNextCommand.Execute();
                }
                else
                {
                    AcceptCommand.Execute();
                }
            }
            else
                AcceptCommand.Execute();
        }
    
        public DelegateCommand RegexNextCommand { get; private set; }
        /// <summary>
        /// Requires a non-empty pattern. It replaces ColumnInfos with one spec per capture group,
        /// so a MatchCount of 3 gives patterns "$1", "$2" and "$3" with headers "1", "2" and "3",
        /// then re-runs the preview.
        /// </summary>
        private void OnRegexNextCommandExecuted(DelegateCommand command)
        {

            if (!string.IsNullOrEmpty(Regex))
            {

                IsRegexStageB = true;

                ColumnInfos.Clear();

                for (int i = 1; i <= MatchCount; i++)
                {
                    ColumnInfo colInfo = new ColumnInfo()
                    {
                        Pattern = "$" + i.ToString(CultureInfo.InvariantCulture),
                        Header = i.ToString(CultureInfo.InvariantCulture),
                        Format = "General",
                        IfErrorValue = "#VALUE!",
                        DefaultValue = "",
                        Import = true
                    };

                    ColumnInfos.Add(colInfo);
                }

                UpdateCalcPreviewAndFormula();
            }

            RaisePropertyChanged("IsRegexStageB");
            RaisePropertyChanged("ShowRegexBackButton");
        }
        public DelegateCommand ExtractRegexCommand { get; private set; }
        /// <summary>
        /// Derives a pattern from the segments the user marked, then refreshes the highlighted
        /// groups.
        /// </summary>
        private void OnExtractRegexCommandExecuted(DelegateCommand command)
        {
            ExtrachRegex();
            if (!string.IsNullOrEmpty(Regex))
                UpdateTextItemOutputs();
        }

        public DelegateCommand RunRegexCommand { get; private set; }
        private void OnRunRegexCommandExecuted(DelegateCommand command)
        {
            if (!string.IsNullOrEmpty(Regex))
                UpdateTextItemOutputs();
        }

        /// <summary>
        /// Counter behind the headers of added specs; the first spec added gets "1".
        /// </summary>
        int AddedInx { get; set; }
        public DelegateCommand AddColDefCommand { get; private set; }
        /// <summary>
        /// Each added spec takes the first group as "$1", and the user edits it afterwards.
        /// </summary>
        private void OnAddColDefCommandExecuted(DelegateCommand command)
        {
            string id = (++AddedInx).ToString(CultureInfo.InvariantCulture);
            ColumnInfos.Add(new ColumnInfo()
            {
                Header = id,
                Pattern = "$1",
                Format = "General",
                Import = true
            });

            UpdateCalcPreviewAndFormula();
        }



        /// <summary>
        /// Index of the spec to delete; values outside the list are ignored by the delete handler.
        /// </summary>
        public int SelectedColumn { get; set; }

        public DelegateCommand DeleteColDefCommand { get; private set; }
        /// <summary>
        /// Out-of-range indices do nothing; a valid index removes that spec and re-runs the
        /// preview.
        /// </summary>
        private void OnDeleteColDefCommandExecuted(DelegateCommand command)
        {
            if (SelectedColumn >= 0 && SelectedColumn < ColumnInfos.Count)
            {
                var ci = ColumnInfos[SelectedColumn];
                if (ci != null)
                {
                    ColumnInfos.Remove(ci);
                    UpdateCalcPreviewAndFormula();
                }


            }
        }


        /// <summary>
        /// Uses only the first match in each text item, turning each capture group into a segment
        /// at its index and length. With no SelectionOrder every segment gets ID 1. Otherwise group
        /// i takes SelectionOrder[i-1], or 0 past its end: for SelectionOrder [2,1] and three
        /// groups, the IDs are 2, 1 and 0.
        /// </summary>
        private void UpdateTextItemOutputs()
        {
            Regex rgx = new Regex(Regex);
            foreach (var item in TextItems)
            {
                item.OutputSegments.Clear();
                Match m = rgx.Match(item.Text);
                if (m.Success)
                {
                    for (int i = 1; i < m.Groups.Count; i++)
                    {
                        int selectionId = SelectionOrder != null ? (SelectionOrder.Count >= i ? SelectionOrder[i - 1] : 0) : 1;

                        Group gm = m.Groups[i];
                        item.OutputSegments.Add(new StringSegment(gm.Index, gm.Length) { SelectionID = selectionId });
                    }
                }
            }
        }


        /// <summary>
        /// Uses only text items that have marked input segments, and returns with no change when
        /// there are none. It takes the extractor's first candidate, sets it through the Regex
        /// setter (which also refreshes the outputs) and recomputes MatchCount.
        /// </summary>
        private void ExtrachRegex()
        {
            var items = TextItems.Where((TextItem a) => { return a.InputSegments.Count > 0; });
            if (!items.Any())
                return;

            var rex = RgxExtractor.MakeExtractor(items);

            bool success;
            Regex = rex.ExtractRegex(out success).First();

            SelectionOrder = rex.SelectionOrder;

            Regex rgx = new Regex(Regex);
            MatchCount = (rgx.GetGroupNames().Length - 1);
        }

        bool _IsRegexsStageB;
        /// <summary>
        /// Marks the second regex stage, where column specs are edited rather than the pattern.
        /// </summary>
        public bool IsRegexStageB
        {
            get { return _IsRegexsStageB; }
            set { _IsRegexsStageB = value; RaisePropertyChanged("IsRegexStageB"); }
        }

        /// <summary>
        /// Records at load whether the formula being edited was a regex formula.
        /// </summary>
        public bool InitialUseRegex { get; set; }

        bool _UseRegex;
        /// <summary>
        /// Switching this on clears the delimited and fixed-width flags and reloads the text items.
        /// Unlike the other mode setters, it neither clears ColumnInfos nor re-runs the preview.
        /// </summary>
        public bool UseRegex
        {
            get { return _UseRegex; }
            set
            {
                _UseRegex = value;
                if (_UseRegex)
                {
                    _IsDelimited = false;
                    _IsFixedWidth = false;
                    UpdateTextItems();
                }

                RaisePropertyChanged("IsDelimited");
                RaisePropertyChanged("IsFixedWidth");
                RaisePropertyChanged("UseRegex");
                RaisePropertyChanged("IsDelimitedOrFixedWidth");
            }
        }

        public bool IsDelimitedOrFixedWidth { get { return IsDelimited || IsFixedWidth; } }


        bool _ImportSpecificColumns = true;
        /// <summary>
        /// Starts true. Switching it off in delimited or fixed-width mode marks every spec as
        /// imported, so all columns are written.
        /// </summary>
        public bool ImportSpecificColumns
        {
            get { return _ImportSpecificColumns; }
            set
            {
                _ImportSpecificColumns = value;
                if (!_ImportSpecificColumns && IsDelimitedOrFixedWidth)
                {
                    foreach (var item in ColumnInfos)
                    {
                        if (!item.Import)
                            item.Import = true;
                    }
                }
                RaisePropertyChanged("ImportSpecificColumns");
                UpdateCalcPreviewAndFormula();
            }
        }

        /// <summary>
        /// Writes a value into the cell behind the reference; a null reference is skipped.
        /// </summary>
        private void InputValues(RefEditValue address, object value)
        {
            if (address != null)
            {
                (address.EvaluatedValue as Range).Value2 = value;
            }
        }

        /// <summary>
        /// True for new formulas, which reserve space for labels; LoadExistingFormula sets it
        /// false.
        /// </summary>
        private bool writeColumnSpecLabel = true;
        public List<ColumnInfo> ColumnInfos { get; private set; }

        /// <summary>
        /// Describes one output column. The header or pattern selects it, the format applies to it,
        /// and DefaultValue and IfErrorValue stand in for blank or failed values; the defaults are
        /// "General" and "#VALUE!".
        /// </summary>
        internal class ColumnInfo
        {
            public string Header { get; set; }

            public string Pattern { get; set; }
            public string Format { get; set; } = "General";
            public string DefaultValue { get; set; } = "";
            public string IfErrorValue { get; set; } = "#VALUE!";
            public bool Import { get; set; }
            /// <summary>
            /// Both indices start at -1; OnAccept orders by DisplayIndex and maps OriginalIndex to
            /// a column number.
            /// </summary>
            public int OriginalIndex { get; set; } = -1;
            public int DisplayIndex { get; set; } = -1;
            public object DefaultAsObject
            {
                get { return AsObject(DefaultValue); }
            }
            public object IfErrorAsObject
            {
                get { return AsObject(IfErrorValue); }
            }
            /// <summary>
            /// Tries a double first, then a boolean, then the error texts #N/A and #VALUE!
            /// case-insensitively, and otherwise returns the text. "3.5" gives 3.5, "true" gives
            /// true, and "#n/a" gives the N/A error. The number parse uses the current culture.
            /// </summary>
            private object AsObject(string val)
            {
                // a complete hack
                double d;
                if(double.TryParse(val, out d))
                {
                    return d;
                }
                bool b;
                if(bool.TryParse(val, out b))
                {
                    return b;
                }
                if (PrilaNex.AppModel.StringUtils.EqualsI(val, "#N/A"))
                    return ErrorTypeMethods.ToErrorWrapper(ErrorType.NotAvailable);
                if (PrilaNex.AppModel.StringUtils.EqualsI(val, "#VALUE!"))
                    return ErrorTypeMethods.ToErrorWrapper(ErrorType.Value);
                return val;
            }
        }

        /// <summary>
        /// Returns the cell's value as invariant-culture text, or null for an empty cell.
        /// </summary>
        string UpdateValue(Range address)
        {

            object oldValue = address.Value2;
            
            if (oldValue != null)
            {
                return Convert.ToString(oldValue, CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Maps a delimiter name to its character. The plural names, such as "COMMAS" or "SPACES",
        /// also set mergeDelim so that runs count as one. Names are matched case-sensitively, and
        /// an unknown name falls back to a comma without merging.
        /// </summary>
        void GetDelimiters(string delimiterStr, out char delimiter, out bool mergeDelim)
        {
            delimiter = ',';
            mergeDelim = false;
            if (delimiterStr.Equals("NONE"))
                delimiter = '0';
            else if (delimiterStr.Equals("COMMA"))
                delimiter = ',';
            else if (delimiterStr.Equals("TAB"))
                delimiter = '\t';
            else if (delimiterStr.Equals("SPACE"))
                delimiter = ' ';
            else if (delimiterStr.Equals("SEMICOLON"))
                delimiter = ';';
            else if (delimiterStr.Equals("COLON"))
                delimiter = ':';
            else if (delimiterStr.Equals("PIPE"))
                delimiter = '|';
            else if (delimiterStr.Equals("TILDA"))
                delimiter = '~';
            else if (delimiterStr.Equals("COMMAS"))
            {
                delimiter = ',';
                mergeDelim = true;
            }

            else if (delimiterStr.Equals("TABS"))
            {
                delimiter = '\t';
                mergeDelim = true;
            }

            else if (delimiterStr.Equals("SPACES"))
            {
                delimiter = ' ';
                mergeDelim = true;
            }

            else if (delimiterStr.Equals("COLONS"))
            {
                delimiter = ':';
                mergeDelim = true;
            }

            else if (delimiterStr.Equals("SEMICOLONS"))
            {
                delimiter = ';';
                mergeDelim = true;
            }

            else if (delimiterStr.Equals("PIPES"))
            {
                delimiter = '|';
                mergeDelim = true;
            }
        }

        /// <summary>
        /// Reads one address from formula text, starting at start and ending at the next comma or,
        /// failing that, at the first ")". For "=F(A1,B2)", start 3 gives "A1" with end 5, and
        /// start 6 gives "B2" with end -1. A start of 0, or at the ")", returns null.
        /// </summary>
        Range GetRange(string formula, int start, out int end)
        {
            Application myExcel = ExcelDnaUtil.Application as Application;

            if (start == 0 || start == formula.IndexOf(")"))
            {
                end = -1;
                return null;
            }

            end = formula.IndexOf(",", start);
            if (end != -1)
                return myExcel.get_Range(formula.Substring(start, end - start));

            return myExcel.get_Range(formula.Substring(start, formula.IndexOf(")") - start));
        }

        /// <summary>
        /// Resizes the options reference to the current imported count and rebuilds the formula
        /// text without re-running the preview.
        /// </summary>
        internal void OnColumnsChanged()
        {
            RaisePropertyChanged("OptionsWidth");
            Range optionsRange = OptionsRange.EvaluatedValue as Range;
            if (optionsRange != null)
            {
                optionsRange = optionsRange.Resize[4, OptionsWidth];
                OptionsRange = RefEditValue.FromRange(optionsRange, this, false, true);
            }

            UpdateFormula();
        }

        /// <summary>
        /// Returns the text range as the only input range, or an empty list when it doesn't
        /// evaluate to a Range.
        /// </summary>
        protected override List<Range> GetInputDataRangeOverride()
        {
            List<Range> res = new List<Range>();
            Range TextRangeObj = TextRange.EvaluatedValue as Range;
            if (TextRangeObj != null)
            {
                res.Add(TextRangeObj);
            }

            return res;
        }
    }
}
