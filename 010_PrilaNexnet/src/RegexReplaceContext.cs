/*
 * Backs a dialog that builds an Excel =RegexReplace.SK formula from one column of text, a regex
 * and a replacement string. It is filled either from a cell selection or by parsing an existing
 * formula. In the second case GetSettingFromRegex works back from the stored pattern to one of ten
 * preset modes, ticking special-character boxes and filling the find text. The initializing flag
 * holds off UpdateRegex and UpdateFormula while the loaders set fields directly. After loading,
 * changing the mode, the find text or a checkbox rebuilds RegexExp through UpdateRegex, and the
 * extract command previews the result on each text row. OnAccept writes the regex and replacement
 * into the first cell of whichever of those inputs is a range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Office.Interop.Excel;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    /// <summary>
    /// Holds three inputs as RefEditValue objects: text, regex and replacement. The regex and the
    /// replacement may each be a typed value or a cell reference, and that choice decides how
    /// UpdateFormula and OnAccept treat them.
    /// </summary>
    class RegexReplaceContext : FunctionContextBase
    {
        /// <summary>
        /// While true, UpdateRegex and UpdateFormula return at once. This lets the loaders set
        /// fields and tick checkboxes without rebuilding the regex or the formula from half-loaded
        /// state.
        /// </summary>
        bool initializing = false;
        private RefEditValue _TextRange;
        private RefEditValue _ReplacementRange;
        private RefEditValue _RegexRange;
        private string _regexExp;
        private string _replacement = string.Empty;

        /// <summary>
        /// Current mode. Both load paths assign this field directly, which skips the property
        /// setter that would reset Replacement and GenericString.
        /// </summary>
        public DisplayString _replacementSetting;

        #region SettingsValues

        /// <summary>
        /// Mode keys. Each is the Value of one DisplayString in AllReplacementSetting and a case in
        /// UpdateRegex, and GetSettingFromRegex maps the patterns below back to them.
        /// </summary>
        public const string OnlyNumbers = "OnlyNumbers";
        public const string RemoveExcessSpace = "RemoveExcessSpace";
        public const string Trim = "Trim";
        public const string ReplaceNumbers = "ReplaceNumbers";
        public const string ReplaceSpecChar = "ReplaceSpecChar";
        public const string ReplaceLiteral = "ReplaceLiteral";
        public const string ReplaceGeneric = "ReplaceGeneric";
        public const string OnlyAlphabet = "OnlyAlphabet";
        public const string OnlyAlphaNumeric = "OnlyAlphaNumeric";
        public const string OnlyLetters = "OnlyLetters";
        /// <summary>
        /// Matches any non-digit and is replaced with the empty Replacement this mode sets, so
        /// "a1b2" becomes "12".
        /// </summary>
        public const string OnlyNumbersExp = "[^\\d]";
        /// <summary>
        /// Matches runs of two or more whitespace characters, which are replaced with one space, so
        /// "a   b" becomes "a b".
        /// </summary>
        public const string RemoveExcessSpaceExp = "\\s{2,}";
        public const string ExcessSpaceReplacement = " ";
        /// <summary>
        /// Leading and trailing whitespace are separate alternatives, so "  ab " becomes "ab".
        /// </summary>
        public const string TrimExp = "^\\s+|\\s+$";
        public const string ReplaceNumbersExp = "\\d";

        /// <summary>
        /// In .NET, \w also matches digits and underscore, so OnlyLettersExp keeps "a_1" whole
        /// while OnlyAlphabetExp reduces it to "a".
        /// </summary>
        public const string OnlyAlphabetExp = "[^a-zA-Z]";
        public const string OnlyAlphaNumericExp = "[^a-zA-Z0-9]";
        public const string OnlyLettersExp = "[^\\w]";


        /// <summary>
        /// These characters need a backslash inside a character class. MakeSpecCharRegex adds the
        /// backslash and IsSpecCharRegex strips it when reading a class back.
        /// </summary>
        private string escapedSpecChar = "^-]\\";

        #endregion

        public RegexReplaceContext(Microsoft.Office.Interop.Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext = false) :
            base(selection, formulaNodePtr, minimalContext)
        {
            // The extract button's command rebuilds the regex and then refreshes every preview
            // row.
            this.ExtractRegexCommand = new DelegateCommand(OnExtractRegexCommandExecuted);
        }

        /// <summary>
        /// Both load paths call this first because UpdateTextItems and IsSpecCharRegex write into
        /// the collections it creates.
        /// </summary>
        private void Initialize()
        {
            TextItems = new ObservableCollection<RegexReplaceContext.ReplacementInfoItem>();
            this.InitializeBasixSpecialChars();
        }

        protected override void LoadFromSelection(Microsoft.Office.Interop.Excel.Range selection)
        {
            initializing = true;
            Initialize();

            // The interop CountA call needs all thirty argument slots, so the unused ones get
            // Type.Missing. A count of zero means no non-empty cell, and the text input is left
            // empty.
            if (((Application)ExcelDna.Integration.ExcelDnaUtil.Application).WorksheetFunction.CountA(selection, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing, Type.Missing) == 0)
            {
                _TextRange = RefEditValue.Empty(this);
            }
            else
            {
                // Keeps only the first column of the selection before ChangeTo with RegionDown, so
                // the text input is a single column, then fills the preview rows from it.
                selection = selection.get_Resize(Type.Missing, 1);
                _TextRange = RefEditValue.FromRange(selection, this).ChangeTo(RegionFuncType.RegionDown, false, false);
                UpdateTextItems();
            }

            _ReplacementRange = RefEditValue.Empty(this);
            _RegexRange = RefEditValue.Empty(this);

            // The default mode is Regex Replace. It is set through the field, so GenericString and
            // Replacement keep their start values.
            _replacementSetting = AllReplacementSetting.First(a => a.Value == ReplaceGeneric);
            initializing = false;
        }

        /// <summary>
        /// Reads argument 0 as the text range, 1 as the regex and 2 as the replacement. Each of the
        /// last two may come back as a typed value or as a range.
        /// </summary>
        protected override void LoadExistingFormula(FunctionContextBase.LoadFormulaHelper loader)
        {

            initializing = true;
            Initialize();
            loader.GetRangeArgument(0, out _TextRange);
            this._regexExp = loader.GetScalarArgumentValue(1, out _RegexRange, typeof(string)) as string;
            // A copy goes in by ref because GetSettingFromRegex may rewrite it, for example by
            // unescaping a literal, while _regexExp keeps the stored pattern.
            string loadedRegexText = this._regexExp;
            this._replacementSetting = GetSettingFromRegex(ref loadedRegexText);
            
            // Only the Find and Regex modes put the pattern text into the find box here. The
            // special-character mode has already filled GenericString inside IsSpecCharRegex.
            if ((ReplacementSetting.Value == ReplaceLiteral) || (ReplacementSetting.Value == ReplaceGeneric))
            {
                _genericString = loadedRegexText;
            }
            if(ReplacementSetting.Value == RemoveExcessSpace)
            {
                _replacement = " ";
            }
            _replacement = loader.GetScalarArgumentValue(2, out _ReplacementRange, typeof(string)) as string;
            // The preview is computed once here from the loaded pattern. After that it updates
            // only through ExtractRegexCommand.
            UpdateTextItems();
            UpdateTextItemOutputs();

            // A null input is replaced with an Empty value so that UpdateFormula and OnAccept,
            // which read EvaluatedValue on it, always have an object.
            if (this._RegexRange == null)
                this._RegexRange = RefEditValue.Empty(this);

            if (this._ReplacementRange == null)
                this._ReplacementRange = RefEditValue.Empty(this);

            initializing = false;
        }

        /// <summary>
        /// The regex and the replacement each go into the formula either as a range's formula text,
        /// when the input evaluates to a Range, or as a literal quoted by AsQuoted.
        /// </summary>
        public override void UpdateFormula()
        {
            if (initializing)
                return;

            StringBuilder sb = new StringBuilder();

            sb.Append("=RegexReplace.SK(");
            sb.Append(TextRange.FormulaText);
            if (!(_RegexRange.EvaluatedValue is Range))
            {
                sb.Append(",").Append(RegexExp.AsQuoted()).Append(",");
            }
            else
            {
                sb.Append(_RegexRange.FormulaText).Append(",");
            }

            if (!(_ReplacementRange.EvaluatedValue is Range))
            {
                sb.Append(Replacement.AsQuoted());
            }
            else
            {
                sb.Append(_ReplacementRange.FormulaText);
            }
            

            sb.Append(")");

            FormulaText = sb.ToString();
        }

        /// <summary>
        /// When the regex or replacement input is a reference, writes the dialog's value into the
        /// top-left cell of that range, so the referenced cells hold what the preview used. Does
        /// nothing when the text input is not a range.
        /// </summary>
        protected override void OnAccept()
        {
            if ((TextRange == null) || !(TextRange.EvaluatedValue is Microsoft.Office.Interop.Excel.Range))
                return;

            Microsoft.Office.Interop.Excel.Range range = TextRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
            Microsoft.Office.Interop.Excel.Range regexrange = _RegexRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
            if (regexrange != null)
            {
                CalculationHelper.SetCellValue(regexrange.get_Resize(1, 1), 
                    this.RegexExp);
            }
            Microsoft.Office.Interop.Excel.Range replacerange = ReplacementRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;
            if (replacerange != null)
            {
                CalculationHelper.SetCellValue(replacerange.get_Resize(1, 1), 
                    this.Replacement);
            }

            range.get_Resize(1, 1);
        }

        public string TextRangeTitle
        {
            get { return "Select data"; }
        }
        public RefEditValue TextRange
        {
            get { return _TextRange; }
            set
            {
                _TextRange = value;
                // Setting the text range refills the preview rows from the new range.
                UpdateTextItems();
                RaisePropertyChanged("TextRange");
            }
        }

        public RefEditValue ReplacementRange
        {
            get { return _ReplacementRange; }
            set
            {
                _ReplacementRange = value;
                RaisePropertyChanged("ReplacementRange");
            }
        }

        /// <summary>
        /// True for any non-null text input, including the Empty value set when the selection had
        /// no data.
        /// </summary>
        public bool HasData
        {
            get { return TextRange != null; }
        }

        public ObservableCollection<ReplacementInfoItem> TextItems { get; set; }

        public string RegexExp { get => this._regexExp;
            set
            {
                this._regexExp = value;
                this.RaisePropertyChanged("RegexExp");
            }
        }

        public string Replacement

        {
            get => this._replacement;
            set
            {
                this._replacement = value;
                RaisePropertyChanged("Replacement");
            }
        }

        /// <summary>
        /// Adds one preview row per cell in the range, with its text made by
        /// CellValueFormatter.CellValueToStr. Outputs stay unset until UpdateTextItemOutputs runs.
        /// When the input is not a Range, the old rows are left as they were.
        /// </summary>
        private void UpdateTextItems()
        {
            Microsoft.Office.Interop.Excel.Range range = TextRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;

            if (range == null)
                return;

            TextItems.Clear();

            foreach (Microsoft.Office.Interop.Excel.Range row in range)
            {
                TextItems.Add(new ReplacementInfoItem { Text = CellValueFormatter.CellValueToStr(row.Value2) });
            }
        }
        /// <summary>
        /// Holds the find or pattern text for the Regex, Find and Other modes. Each assignment
        /// rebuilds RegexExp through UpdateRegex.
        /// </summary>
        public string GenericString { get => this._genericString;
            set
            {
                this._genericString = value;

                this.UpdateRegex();
                RaisePropertyChanged("GenericString");
                
            }
        }

        private string _genericString = string.Empty;

        /// <summary>
        /// Changing the mode sets Replacement to a single space for RemoveExcessSpace and to empty
        /// otherwise. It then clears GenericString, rebuilds RegexExp and notifies the dependent
        /// display properties. Checked special characters keep their state.
        /// </summary>
        public DisplayString ReplacementSetting { get => this._replacementSetting;
            
                set
            {
                this._replacementSetting = value;
                if (_replacementSetting.Value == RemoveExcessSpace)
                    Replacement = " ";
                else
                    Replacement = string.Empty;
                
                this.GenericString = string.Empty;
   
                this.UpdateRegex();
                RaisePropertyChanged("GenericStringPurpose");
                RaisePropertyChanged("ShowSpecCharList");
                RaisePropertyChanged("ShowGeneric");
                RaisePropertyChanged("ShowReplace");
            }
        }

        /// <summary>
        /// Each read returns a fresh list of new DisplayString objects, so callers look up entries
        /// by Value.
        /// </summary>
        public List<DisplayString> AllReplacementSetting
        {
            get
            {
                return new List<DisplayString>
                {
                    new DisplayString(RegexReplaceContext.OnlyNumbers, "Retain only numbers"),
                    new DisplayString(RegexReplaceContext.RemoveExcessSpace,"Remove extra spacing"),
                    new DisplayString(RegexReplaceContext.Trim,"Trim space form start & end"),
                    new DisplayString(RegexReplaceContext.ReplaceNumbers,"Remove (or replace) Numbers"),
                    new DisplayString(RegexReplaceContext.ReplaceSpecChar,"Remove (or replace) choosen set of specific charater"),

                    new DisplayString(RegexReplaceContext.ReplaceLiteral,"Find and Replace"),
                    new DisplayString(RegexReplaceContext.ReplaceGeneric,"Regex Replace"),
                    new DisplayString(RegexReplaceContext.OnlyAlphabet,"Retain Only Alphabet"),
                    new DisplayString(RegexReplaceContext.OnlyAlphaNumeric,"Retain Only Alphabet and numbers"),
                    new DisplayString(RegexReplaceContext.OnlyLetters,"Retain words")
                };
            }
        }

        /// <summary>
        /// SpecCharProps calls this when a checkbox changes.
        /// </summary>
        public void RefreshRegex()
        {
            this.UpdateRegex();
        }

        public bool ShowSpecCharList
        {
            // The checkbox list is shown only in ReplaceSpecChar mode.
            get { return  (ReplacementSetting.Value == ReplaceSpecChar);}
        }

        public List<SpecCharProps> BasixSpecialChars { get; set; }

        /// <summary>
        /// Each SpecChar is stored in regex escape form, for example backslash followed by t for
        /// Tab, so it can be written into a character class and found in one. The constructor does
        /// not set IsChecked, so building the list triggers no RefreshRegex.
        /// </summary>
        public void InitializeBasixSpecialChars()
        {
            this.BasixSpecialChars = new List<SpecCharProps>();

            this.BasixSpecialChars.Add(new SpecCharProps(this,"\\t", "Tab"));
            this.BasixSpecialChars.Add(new SpecCharProps(this,";", "Semi-Colon"));
            this.BasixSpecialChars.Add(new SpecCharProps(this,",", "Comma"));
            this.BasixSpecialChars.Add(new SpecCharProps(this,"\\s", "Space"));
            this.BasixSpecialChars.Add(new SpecCharProps(this,"\\n", "Enter"));
        }

        /// <summary>
        /// Replaces only the first occurrence, so ReplaceFirst("a,b,c", ",", "") gives "ab,c". When
        /// search is absent the text comes back unchanged.
        /// </summary>
        public static string ReplaceFirst(string text, string search, string replace)
        {
            int pos = text.IndexOf(search);
            if (pos < 0)
                return text;


            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length);
        }
        /// <summary>
        /// Decides whether rgx is a character class that MakeSpecCharRegex could have built, and if
        /// so restores the dialog state. It strips the brackets, ticks each listed special
        /// character it finds and removes one copy of it, and turns each escaped ^, -, ] or \ into
        /// a plain character. Every remaining character must then pass FilterTree.IsRegexLiteral.
        /// Example: "[\t,\-]" ticks Tab and Comma and leaves "\-", which yields "-"; nothing
        /// remains, so GenericString becomes "-".
        /// </summary>
        private bool IsSpecCharRegex(string rgx)
        {
            if(string.IsNullOrEmpty(rgx) || (rgx.First()!='[') || (rgx.Last()!=']'))
            {
                return false;
            }
            rgx = rgx.Substring(1, rgx.Length - 2);
            bool bIsYes = true;
            foreach (SpecCharProps sammy in this.BasixSpecialChars)
            {
                if(rgx.Contains(sammy.SpecChar))
                {
                    // Each tick calls RefreshRegex through the IsChecked setter. During a formula
                    // load the initializing flag keeps that from rebuilding RegexExp.
                    sammy.IsChecked = true;
                    rgx = ReplaceFirst(rgx, sammy.SpecChar, string.Empty);
                }
            }
            StringBuilder calculatingGeneric = new StringBuilder();
            foreach (char c in escapedSpecChar)
            {
                string cstr = c.ToString();
                cstr = @"\" + c.ToString();
                if (rgx.Contains(cstr))
                {
                    calculatingGeneric.Append(c);
                    rgx = ReplaceFirst(rgx, cstr, string.Empty);
                }
            }
            foreach (char c in rgx)
            {
                if(FilterTree.IsRegexLiteral(new string(c,1)))
                {
                    calculatingGeneric.Append(c);
                }
                else
                {
                    bIsYes = false;
                    break;
                }
            }

            // On success, the unescaped and literal characters become GenericString. On failure,
            // every box ticked above is cleared again and GenericString is not touched.
            if(bIsYes)
            {
                this.GenericString = calculatingGeneric.ToString();
                return true;
            }
            foreach (SpecCharProps sammy in this.BasixSpecialChars)
            {
                sammy.IsChecked = false;
            }

            return false;

        }

        /// <summary>
        /// The exact fixed patterns are tried first, so bracket patterns such as "[^\d]" are
        /// claimed by their preset before IsSpecCharRegex examines them. In Find mode rgx is
        /// unescaped so the find box shows plain text: "a\.b" becomes "a.b", and UpdateRegex
        /// escapes it back. Anything else falls to Regex Replace.
        /// </summary>
        public DisplayString GetSettingFromRegex(ref string rgx)
        {
            string val = null;
            if (RegexReplaceContext.OnlyNumbersExp == rgx)
            {
                val = RegexReplaceContext.OnlyNumbers;
            }
            else if (RegexReplaceContext.RemoveExcessSpaceExp == rgx)
            {
                val = RegexReplaceContext.RemoveExcessSpace;
            }
            else if (RegexReplaceContext.TrimExp == rgx)
            {
                val = RegexReplaceContext.Trim;
            }
            else if (RegexReplaceContext.OnlyLettersExp == rgx)
            {
                val = RegexReplaceContext.OnlyLetters;
            }
            else if (RegexReplaceContext.OnlyAlphaNumericExp == rgx)
            {
                val = RegexReplaceContext.OnlyAlphaNumeric;
            }
            else if (RegexReplaceContext.OnlyAlphabetExp == rgx)
            {
                val = RegexReplaceContext.OnlyAlphabet;
            }
            else if (RegexReplaceContext.ReplaceNumbersExp == rgx)
            {
                val = RegexReplaceContext.ReplaceNumbers;
            }
            else if (this.IsSpecCharRegex(rgx))
            {
                val = RegexReplaceContext.ReplaceSpecChar;
            }
            else if (FilterTree.IsRegexLiteral(rgx))
            {
                val = RegexReplaceContext.ReplaceLiteral;
                rgx = Regex.Unescape(rgx);
            }
            else
            {
                val = RegexReplaceContext.ReplaceGeneric;
            }
            // Every branch above sets val to one of the ten keys in the list, so FirstOrDefault
            // finds an entry.
            return this.AllReplacementSetting.FirstOrDefault(a => a.Value == val);
        }

       


        public bool ShowGeneric
        {
            get
            {
                // The find box is shown for the Regex, Find and Other (special-character) modes.
                return  (ReplacementSetting.Value == ReplaceGeneric) ||
                        (ReplacementSetting.Value == ReplaceLiteral) ||
                        (ReplacementSetting.Value == ReplaceSpecChar);
            }
        }
        public bool ShowReplace
        {
            get
            {
                // The replacement box is hidden for the six modes whose replacement the mode
                // setter fixes to empty or a single space. It is shown for ReplaceNumbers,
                // ReplaceSpecChar, ReplaceLiteral and ReplaceGeneric.
                return !((ReplacementSetting.Value == OnlyNumbers) ||
                        (ReplacementSetting.Value == OnlyAlphaNumeric) ||
                        (ReplacementSetting.Value == OnlyAlphabet) ||
                        (ReplacementSetting.Value == OnlyLetters) ||
                        (ReplacementSetting.Value == RemoveExcessSpace) ||
                        (ReplacementSetting.Value == Trim));
            }
        }

        public string GenericStringPurpose
        {
            get
            {
                // Labels the find box. The label is empty for every mode where ShowGeneric is
                // false.
                if(ReplacementSetting.Value == ReplaceGeneric)  
                return "Regex";
                if(ReplacementSetting.Value == ReplaceSpecChar)
                    return "Other";
                if(ReplacementSetting.Value == ReplaceLiteral)
                    return "Find";
                return string.Empty;
            }
        }

        public DelegateCommand ExtractRegexCommand { get; private set; }
        private void OnExtractRegexCommandExecuted(DelegateCommand command)
        {
            this.UpdateRegex();
            UpdateTextItemOutputs();
        }

        /// <summary>
        /// Sets RegexExp from the mode. Seven modes use a fixed pattern, ReplaceSpecChar uses
        /// MakeSpecCharRegex, ReplaceGeneric uses GenericString as it is, and ReplaceLiteral uses
        /// Regex.Escape of GenericString.
        /// </summary>
        private void UpdateRegex()
        {
            if (initializing)
                return;

            switch (ReplacementSetting.Value)
            {
                case RegexReplaceContext.OnlyNumbers:
                    {
                        this.RegexExp = RegexReplaceContext.OnlyNumbersExp;
                    }
                    break;
                case RegexReplaceContext.OnlyAlphabet:
                    {
                        this.RegexExp = RegexReplaceContext.OnlyAlphabetExp;
                    }
                    break;
                case RegexReplaceContext.OnlyAlphaNumeric:
                    {
                        this.RegexExp = RegexReplaceContext.OnlyAlphaNumericExp;
                    }
                    break;
                case RegexReplaceContext.OnlyLetters:
                    {
                        this.RegexExp = RegexReplaceContext.OnlyLettersExp;
                    }
                    break;
                case RegexReplaceContext.ReplaceNumbers:
                    {
                        this.RegexExp = RegexReplaceContext.ReplaceNumbersExp;
                    }
                    break;
                case RegexReplaceContext.RemoveExcessSpace:
                    {
                        this.RegexExp = RegexReplaceContext.RemoveExcessSpaceExp;
                    }
                    break;

                case RegexReplaceContext.Trim:
                    {
                        this.RegexExp = RegexReplaceContext.TrimExp;
                    }
                    break;
                case RegexReplaceContext.ReplaceSpecChar:
                    {
                        this.RegexExp = this.MakeSpecCharRegex();
                    }
                    break;

                case RegexReplaceContext.ReplaceGeneric:
                    {
                        this.RegexExp = this.GenericString;
                    }
                    break;
                case RegexReplaceContext.ReplaceLiteral:
                    {
                        // With an empty find string, RegexExp keeps its previous value.
                        if (!string.IsNullOrEmpty(this.GenericString))
                        {
                            this.RegexExp = Regex.Escape(this.GenericString);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Builds "[", then the checked SpecChar values in list order, then the distinct characters
        /// of GenericString with ^ - ] \ escaped, then "]". Example: Tab and Comma checked with
        /// GenericString "a-a" gives "[\t,a\-]". When nothing is checked and GenericString is empty
        /// it returns empty, so no "[]" is produced.
        /// </summary>
        private string MakeSpecCharRegex()
        {
            if (this.BasixSpecialChars.Any(a => a.IsChecked)|| !string.IsNullOrEmpty(this.GenericString))
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("[");
                
                foreach (SpecCharProps SCP in this.BasixSpecialChars.Where(a => a.IsChecked))
                {
                    sb.Append(SCP.SpecChar);
                }



                // Distinct keeps first-occurrence order, so a character typed twice in the find
                // box appears once.
                foreach (char c in this.GenericString.Distinct())
                {
                    string cstr = c.ToString();
                    if (this.escapedSpecChar.Contains(c))
                    {
                        sb.Append(@"\" + c.ToString()) ;
                    }
                    else
                    {
                        sb.Append(cstr);
                    }
                }
                sb.Append("]");

                return sb.ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// Applies RegexExp with the current Replacement to each preview row. When RegexExp is
        /// empty, the previous outputs stay.
        /// </summary>
        private void UpdateTextItemOutputs()
        {
            if (!string.IsNullOrEmpty(this.RegexExp))
            {
                // Replacement can be null after loading a formula, because of the as-string cast.
                // Regex.Replace rejects a null replacement, so it is turned into empty.
                string userReplace = string.IsNullOrEmpty(this.Replacement) ? string.Empty : this.Replacement;
                foreach (RegexReplaceContext.ReplacementInfoItem item in TextItems)
                {
                    // An invalid pattern makes Regex.Replace throw. The row then shows its text
                    // unchanged and the loop goes on to the next row.
                    try
                    {
                        item.ReplacementOutput = Regex.Replace(item.Text, this.RegexExp, userReplace);
                    }
                    catch
                    {
                        item.ReplacementOutput = item.Text;
                    }
                }
            }
        }

        protected override List<Microsoft.Office.Interop.Excel.Range> GetInputDataRangeOverride()
        {
            // The list holds the text range alone, or is empty when the text input is not a Range.
            List<Microsoft.Office.Interop.Excel.Range> list = new List<Microsoft.Office.Interop.Excel.Range>();

            Microsoft.Office.Interop.Excel.Range DataRange = TextRange.EvaluatedValue as Microsoft.Office.Interop.Excel.Range;

            if (DataRange != null)
            {
                list.Add(DataRange);
            }

            return list;
        }
        /// <summary>
        /// One special-character checkbox. It keeps its owner so a tick can rebuild the owner's
        /// regex.
        /// </summary>
        public class SpecCharProps : PropertyChangedNotifier
        {
            RegexReplaceContext context = null;
            public SpecCharProps(RegexReplaceContext context, string val, string description)
            {
                this.context = context;
                this.SpecChar = val;
                this.Description = description;
            }
            private bool _IsChecked;
            public bool IsChecked
            {
                get { return this._IsChecked; }
                set
                {
                    this._IsChecked = value;
                    this.RaisePropertyChanged("IsChecked");
                    // The checked state changes RegexExp only in ReplaceSpecChar mode, and not at
                    // all while the owner is initializing.
                    context.RefreshRegex();
                }
            }

            private string _SpecChar;
            public string SpecChar
            {
                get { return this._SpecChar; }
                set
                {
                    this._SpecChar = value;
                    this.RaisePropertyChanged("SpecChar");
                }
            }

            private string _Description;
            public string Description
            {
                get { return this._Description; }
                set
                {
                    this._Description = value;
                    this.RaisePropertyChanged("Description");
                }
            }
        }

        /// <summary>
        /// One preview row, holding a cell's text and the result of the current regex on it.
        /// </summary>
        public class ReplacementInfoItem : PropertyChangedNotifier
        {
            private string _Text;
            public string Text
            {
                get { return _Text; }
                set
                {
                    _Text = value;
                    RaisePropertyChanged("Text");
                }
            }

            private string _ReplacementOutput;
            public string ReplacementOutput
            {
                get { return _ReplacementOutput; }
                set
                {
                    _ReplacementOutput = value;
                    RaisePropertyChanged("ReplacementOutput");
                }
            }
        }
    }
}
