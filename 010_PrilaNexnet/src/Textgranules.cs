/*
 * Models the pieces of text around a selection as granules, learns from successive examples which
 * features stay constant, and turns what remains into regular-expression fragments. UpdatePrpInfo
 * compares a granule with a new segment. It drops exact text, fixed lengths and case restrictions
 * that disagree, and adds character kinds newly seen. IsUseful says whether enough survives to be
 * worth writing, and GetPropString emits the fragment. AlphaNumericBlock covers letters and digits
 * and can keep a run-by-run shape as AlphaNumericPatternBlock lists; SpecialCharBlock covers
 * separators. SpeCharSequenceInfo records, per selection serial, how many separators lie before
 * and after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace PrilaNex.net
{
    /// <summary>
    /// Base granule: it accepts any segment, counts as useful and emits no fragment; the subclasses
    /// override all three.
    /// </summary>
    public class Textgranules
    {
        public Textgranules(bool isSelection)
        {
            IsSlectionPart = isSelection;
        }

        public bool IsSlectionPart
        {
            get;
            set;
        }

        /// <summary>
        /// UpdatePrpInfo only ever clears Length and ExactString, so a null value means the
        /// examples disagreed.
        /// </summary>
        public bool HasFixedLength
        {
            get { return Length.HasValue; }
        }

        public int? Length
        {
            get;
            set;
        }

        public bool HasExactString
        {
            get { return !string.IsNullOrEmpty(ExactString); }
        }

        public string ExactString
        {
            get;
            set;
        }

        public virtual bool IsUseful
        {
            get
            {
                return true;
            }
        }

        public virtual bool UpdatePrpInfo(string mainString, StringSegmentWithProps segmentBlock)
        {
            return true;
        }

        public virtual string GetPropString()
        {
            return null;
        }

    }

    public class AlphaNumericBlock : Textgranules
    {
        public AlphaNumericBlock(bool isSelction): base(isSelction)
        {

        }

        /// <summary>
        /// These checks use ASCII ranges only, so accented letters count as neither letters nor a
        /// case. CheckAllUpper and CheckAllLower return true for strings with no ASCII letters at
        /// all, such as '123' or an empty string.
        /// </summary>
        public static bool HasDigit(string str)
        {
            Regex reg = new Regex(@"[0-9]");
            return reg.IsMatch(str);
        }

        public static bool HasLetters(string str)
        {
            Regex reg = new Regex(@"[a-zA-Z]");
            return reg.IsMatch(str);
        }

        public static bool CheckAllUpper(string str)
        {
            Regex reg = new Regex(@"[a-z]");
            return !reg.IsMatch(str);
        }

        /// <summary>
        /// Underscore is a word character here, so it is not counted as special; whitespace is
        /// checked separately by HasSpace.
        /// </summary>
        public static bool HasSpecChar(string str)
        {
            Regex reg = new Regex(@"[^\s\w]");
            return reg.IsMatch(str);
        }

        public static bool HasSpace(string str)
        {
            Regex reg = new Regex(@"[\s]");
            return reg.IsMatch(str);
        }

        public static bool CheckAllLower(string str)
        {
            Regex reg = new Regex(@"[A-Z]");
            return !reg.IsMatch(str);
        }

        /// <summary>
        /// Uses the Unicode digit and letter tests. Any other character, such as a space,
        /// punctuation or an underscore, throws, so MakeAlphaNumericPattern requires input made
        /// only of letters and digits.
        /// </summary>
        public static PatternBlockType GetPatternType(char c)
        {
            if(char.IsDigit(c))
            {
                return PatternBlockType.Number;
            }
            else if (char.IsLetter(c))
            {
                return PatternBlockType.Alphabet;
            }

            throw new InvalidOperationException();
        }

        /// <summary>
        /// Splits the string into runs of the same kind. Example: 'AB12C' gives Alphabet 2, Number
        /// 2, Alphabet 1. An empty string gives an empty list.
        /// </summary>
        public static List<AlphaNumericPatternBlock> MakeAlphaNumericPattern(string str)
        {
            List<AlphaNumericPatternBlock> listOfPattern = new List<AlphaNumericPatternBlock>();            

            foreach (var c in str)
            {
                var lastBlock = listOfPattern.Any() ? listOfPattern.Last() : null;
                PatternBlockType currentType = AlphaNumericBlock.GetPatternType(c);
                if (lastBlock == null || currentType != lastBlock.PatternType)
                {
                    listOfPattern.Add(new AlphaNumericPatternBlock(currentType) { Length = 1 });
                }
                else
                {
                    lastBlock.Length += 1;
                }
            }
            return listOfPattern;
        }

        /// <summary>
        /// A single-run shape such as '1234' adds nothing over the class form, so Pattern is set
        /// only for two or more runs and is otherwise left unchanged.
        /// </summary>
        public void SetPattern(string example)
        {
            var lstOfPatternBlock = MakeAlphaNumericPattern(example);
            if (lstOfPatternBlock.Count > 1)
            {
                Pattern = lstOfPatternBlock;
            }
        }

        /// <summary>
        /// The learned shape is kept only while every example has the same sequence of run types. A
        /// run whose length differs becomes variable length. If the run count differs, the shape is
        /// dropped.
        /// </summary>
        public void ConfirmPattern(string str)
        {
            // Without a learned shape there is nothing to confirm, and this method never rebuilds
            // a dropped shape.
            if (Pattern == null)
            {
                return;
            }
            var newPtrn= MakeAlphaNumericPattern(str);

            if (newPtrn.Count == Pattern.Count)
            {
                bool bchange = false;
                for (int i = 0; i < Pattern.Count; i++)
                {
                    var old = Pattern[i];
                    var newP = newPtrn[i];
                    if (old.PatternType != newP.PatternType)
                    {
                        bchange = true;
                        break;
                    }

                    // Once a run length becomes null it stays null. Example: a shape from 'AB12',
                    // then 'ABC12', makes the first run variable, giving '[a-zA-Z]+[0-9]{2}' with
                    // no case restriction.
                    if (old.Length.HasValue)
                    {
                        if (newP.Length != old.Length)
                        {
                            old.Length = null;
                        }
                    }
                }

                if (bchange)
                {
                    Pattern = null;
                }
            }
            else
            {
                Pattern = null;
            }
        }

        /// <summary>
        /// UpdatePrpInfo never sets these flags from scratch: IsNumeric and IsWords only turn on,
        /// and OnlyUpper and OnlyLower only turn off.
        /// </summary>
        public bool IsNumeric
        {
            get;
            set;
        }

        public bool IsWords
        {
            get;
            set;
        }

        public bool OnlyUpper
        {
            get;
            set;
        }

        public bool OnlyLower
        {
            get;
            set;
        }

        public  List<AlphaNumericPatternBlock> Pattern
        {
            get;
            set;
        }

        /// <summary>
        /// A granule is worth writing while it still pins down the text: exact text, a run shape,
        /// uppercase only, a fixed length, or digits with no letters. Lowercase-only alone is not
        /// enough.
        /// </summary>
        public override bool IsUseful
        {
            get
            {
                return  HasExactString || Pattern != null ||  OnlyUpper || HasFixedLength || ( IsNumeric && !IsWords) ;
            }
        }

       /// <summary>
       /// Returns false for a separator segment, so the caller can see that the kinds no longer
       /// line up. Otherwise it narrows every property against the segment and returns true. Index
       /// and Count must lie inside mainString, or Substring throws.
       /// </summary>
       public override bool UpdatePrpInfo(string mainString, StringSegmentWithProps segmentBlock)
        {
            if (!segmentBlock.IsAlphaNumeric)
            {
                return false;
            }

            string curSegment = mainString.Substring(segmentBlock.Index, segmentBlock.Count);
            if (HasExactString)
            {
                if (ExactString  != curSegment)
                {
                    ExactString = null;
                }
            }

            if (HasFixedLength)
            {
                if (Length != curSegment.Length)
                {
                    Length = null;
                }
            }

            if (!IsNumeric)
            {
                IsNumeric = HasDigit(curSegment);
            }

            if (!IsWords)
            {
                IsWords = HasLetters(curSegment);
            }

            if (OnlyUpper)
            {
                OnlyUpper = CheckAllUpper(curSegment);
            }
            if (OnlyLower)
            {
                OnlyLower = CheckAllLower(curSegment);
            }

            ConfirmPattern(curSegment);
                    

            return true;
        }

        /// <summary>
        /// Chooses the most specific form available: escaped exact text first, then the run shape,
        /// then a single class. Example of the class form: letters with OnlyUpper, digits and
        /// Length 5 give '[A-Z0-9]{5}'; without a fixed length the quantifier is '{0,}'.
        /// </summary>
        public override string GetPropString()
        {
            if (HasExactString)
            {
                return Regex.Escape(ExactString);
            }
            else if (Pattern != null)
            {

                StringBuilder sb = new StringBuilder();

                foreach (var pt in Pattern)
                {
                    sb.Append(pt.GetPatternString(OnlyUpper, OnlyLower));
                }

                return sb.ToString();
            }
            else
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"[");
            
                if (IsWords)
                {
                    // Lowercase wins if both case flags are set.
                    if (OnlyLower)
                    {
                        sb.Append("a-z");
                    }
                    else if (OnlyUpper)
                    {
                        sb.Append("A-Z");
                    }
                    else
                    {
                        sb.Append("a-zA-Z");
                    }
                }

                if (IsNumeric )
                {
                    sb.Append("0-9");
                }
                sb.Append("]");
                if (HasFixedLength)
                {
                    sb.Append("{" + Length.Value.ToString() + "}");
                }
                else
                {
                    sb.Append("{0,}");
                }

                return sb.ToString();
            }
        }

    }

    /// <summary>
    /// Separator granule. It is useful only while both the exact text and its whitespace-free form
    /// stay constant, so a separator made only of whitespace is never useful. Example: ' - ' then
    /// '-' clears ExactString but keeps '-' as the whitespace-free form, so the granule becomes the
    /// loose '[^\w]*'.
    /// </summary>
    public class SpecialCharBlock : Textgranules
    {
        public SpecialCharBlock(bool isSelction)
            : base(isSelction)
        {

        }
        public bool HasExactStringWithoutSpace
        {
            get { return !string.IsNullOrEmpty(ExactStringWithoutSpace); }
        }

        public string ExactStringWithoutSpace
        {
            get;
            set;
        }

        /// <summary>
        /// True when the whitespace-free form is empty or has been cleared by a mismatch.
        /// </summary>
        public bool IsSpace
        {
            get
            {
                return !HasExactStringWithoutSpace;
            }
        }

        public override bool IsUseful
        {
            get
            {
                return HasExactString && HasExactStringWithoutSpace;
            }
        }

        public override bool UpdatePrpInfo(string mainString, StringSegmentWithProps segmentBlock)
        {
            // Rejects letter-and-digit segments, mirroring the check in AlphaNumericBlock.
            if (segmentBlock.IsAlphaNumeric)
            {
                return false;
            }
            
            string curSegment = mainString.Substring(segmentBlock.Index, segmentBlock.Count);
            
            if (HasExactString)
            {
                if (ExactString != curSegment)
                {
                    ExactString = null;
                }
            }

            if (HasFixedLength)
            {
                if (Length != curSegment.Length)
                {
                    Length = null;
                }
            }

            // Whitespace is stripped before comparing, so ', ' and ',' agree on this form while
            // still differing as exact text.
            string withoutSpaceString=Regex.Replace(curSegment, @"\s", "");
            if (HasExactStringWithoutSpace)
            {
                if (ExactStringWithoutSpace != withoutSpaceString)
                {
                    ExactStringWithoutSpace = null;
                }
            }

            return base.UpdatePrpInfo(mainString, segmentBlock);
        }

        public override string GetPropString()
        {
            if (HasExactString && HasExactStringWithoutSpace)
            {
                return Regex.Escape(ExactString);
            }
            else
            {
                return @"[^\w]*";
            }
        }
    }

    /// <summary>
    /// One run of a learned shape: its kind and, while all examples agree, its length.
    /// </summary>
    public class AlphaNumericPatternBlock
    {
        public AlphaNumericPatternBlock(PatternBlockType patternType)
        {
            PatternType = patternType;
        }

        public PatternBlockType PatternType
        {
            get;
            set;
        }

        public bool HasFixedLength
        {
            get { return Length.HasValue; }
        }

        public int? Length
        {
            get;
            set;
        }

        /// <summary>
        /// Example: an Alphabet run of length 2 with onlyUpper gives '[A-Z]{2}', and a Number run
        /// whose length varies gives '[0-9]+'.
        /// </summary>
        public string GetPatternString(bool onlyUpper=false , bool onlyLower = false)
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("[");
            switch (PatternType)
            {
                case PatternBlockType.Alphabet:
                    if (onlyLower)
                    {
                        sb.Append("a-z");
                    }
                    else if (onlyUpper)
                    {
                        sb.Append("A-Z");
                    }
                    else
                    {
                        sb.Append("a-zA-Z");
                    }
                    break;
                case PatternBlockType.Number:
                    sb.Append("0-9");
                    break;
                default:
                    break;
            }
            sb.Append("]");
            if (HasFixedLength)
            {
                sb.Append("{" + Length.Value.ToString() + "}");
            }
            else
            {
                sb.Append("+");
            }

            return sb.ToString();

        }
    }

    /// <summary>
    /// Holds one separator and, keyed by selection serial number, how many separators lie before
    /// and after that selection; a null count is treated as unknown.
    /// </summary>
    public class SpeCharSequenceInfo
    {
        public SpeCharSequenceInfo(string c)
        {
            WholeTextSepartor = c;
            SelectionSequenceInfo = new Dictionary<int, SelectionStructure>();
        }

        public int? FixedCount
        {
            get;
            set;
        }

        public string WholeTextSepartor
        {
            get;
            set;
        }

        public Dictionary<int, SelectionStructure> SelectionSequenceInfo
        {
            get;
            set;
        }

        /// <summary>
        /// Turns an ordered list of serials into an alternating stream of (false, gap) entries
        /// around (true, serial) entries, using -1 for any gap that cannot be worked out. Every
        /// serial must be a key in SelectionSequenceInfo, or the lookup throws; an empty list gives
        /// an empty stream.
        /// </summary>
        public List<Tuple<bool, int>> GetSeqStream(List<int> seqOrder)
        {
            List<Tuple<bool, int>> lstStream = new List<Tuple<bool, int>>();

            int prevAfterCharCount = 0;
            int bCharCount = 0;
            bool IsFirst = true;
            int position = 1;
            foreach (var s in seqOrder)
            {
                bool isLast = seqOrder.Count == position;
                var masterStruct = SelectionSequenceInfo[s];
                if (IsFirst)
                {
                    int charsBefore = masterStruct.CountBeforeSelction.HasValue ? (int)masterStruct.CountBeforeSelction : -1 ;
                    lstStream.Add(Tuple.Create(false, charsBefore));
                }
                else if(prevAfterCharCount!= -1)
                {
                    // The gap is the previous after-count minus this after-count, or else this
                    // before-count minus the previous before-count. Example: serial 1 with before
                    // 0 and after 4, then serial 3 with before 3 and after 1, gives (false,0),
                    // (true,1), (false,3), (true,3), (false,1).
                    int gap =  masterStruct.CountAfterSelection.HasValue ? prevAfterCharCount - (int)masterStruct.CountAfterSelection
                        : masterStruct.CountBeforeSelction.HasValue && bCharCount!=-1 ? (int)masterStruct.CountBeforeSelction - bCharCount : -1;
                    
                    lstStream.Add(Tuple.Create(false, gap));
                }
                else
                {
                    lstStream.Add(Tuple.Create(false, -1));
                }

                lstStream.Add(Tuple.Create(true, s)); 
                if (isLast)
                {
                    int charsAfter = masterStruct.CountAfterSelection.HasValue ? (int)masterStruct.CountAfterSelection : -1;
                    lstStream.Add(Tuple.Create(false, charsAfter));
                }
                // Carried into the next iteration; -1 marks an unknown count, so the next gap also
                // becomes -1.
                prevAfterCharCount = masterStruct.CountAfterSelection.HasValue ? (int)masterStruct.CountAfterSelection : -1;
                bCharCount = masterStruct.CountBeforeSelction.HasValue ? (int)masterStruct.CountBeforeSelction : -1;
                IsFirst =false;
                position++;
            }

            return lstStream;
        }

        public class SelectionStructure
        {
            public int? CountBeforeSelction
            {
                get;
                set;
            }

            public int? CountAfterSelection
            {
                get;
                set;
            }

            public int serialID
            {
                get;
                set;
            }

            /// <summary>
            /// True when neither count is known, so the entry gives no positional information.
            /// </summary>
            public bool IsRedundant
            {
                get
                {
                    return !CountAfterSelection.HasValue && !CountBeforeSelction.HasValue;
                }
            }
        }
    }
}
