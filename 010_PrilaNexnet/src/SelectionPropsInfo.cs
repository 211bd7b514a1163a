/*
 * Learns from example selections what a chosen piece of text and its surroundings look like, and
 * turns that into a regular-expression string. SetOrVerifyProps folds each example into the flags,
 * and UpdateNeighbourPrps narrows a granule list against a new example. ExtractIndependentRegex
 * builds the final expression. It either positions the selection by counting separators from a
 * SpeCharSequenceInfo, or surrounds it with fragments from PrefixPattern and SuffixPattern. Both
 * routes call MakeSelectionString for the capture group itself, so the expression reflects only
 * the examples folded in before it is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
namespace PrilaNex.net
{
    /// <summary>
    /// The flags describe the character kinds seen across the examples. The three granule lists
    /// describe the selection and the text just before and after it.
    /// </summary>
    public class SelectionPropsInfo
    {
        public SelectionPropsInfo()
        {
        }

        /// <summary>
        /// Regex text used to the right of the selection; when it is empty, GetRightNeighbour falls
        /// back to a lazy wildcard.
        /// </summary>
        public string RightNeighbour
        {
            get;
            set;
        }

        public bool HasRightNeighbour
        {
            get { return !string.IsNullOrEmpty(RightNeighbour); }
        }

        public string RightNeighbourWithoutSpace
        {
            get;
            set;
        }

        public bool HasRightNeighbourWithoutSpace
        {
            get { return !string.IsNullOrEmpty(RightNeighbourWithoutSpace); }
        }


        /// <summary>
        /// When non-empty, MakeSelectionString builds the capture group from these granules instead
        /// of from the flags below.
        /// </summary>
        public  List<Textgranules> SelctionPattern
        {
            get;
            set;
        }

        /// <summary>
        /// ExtractIndependentRegex reads this list from the last entry back to the first.
        /// </summary>
        public List<Textgranules> PrefixPattern
        {
            get;
            set;
        }

        public List<Textgranules> SuffixPattern
        {
            get;
            set;
        }

        /// <summary>
        /// Adds a trailing $ in MakeSelectionString and suppresses the separator-skipping group
        /// after the selection in ExtractIndependentRegex.
        /// </summary>
        public bool IsLast
        {
            get;
            set;
        }

        /// <summary>
        /// Adds a leading ^ in MakeSelectionString and suppresses the separator-skipping group
        /// before the selection in ExtractIndependentRegex.
        /// </summary>
        public bool IsFirst
        {
            get;
            set;
        }

        public bool HasSpecialChar
        {
            get;
            set;
        }

        public bool HasSpace
        {
            get;
            set;
        }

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

        /// <summary>
        /// Compares granules with the new example's segments position by position and returns the
        /// list that survives. The loop in effect runs to the shorter of the two lists, because it
        /// stops as soon as prpsSrc runs out. Granules are changed in place, while any shortening
        /// produces a new list through GetRange. Returns null when the very first granule rejects
        /// its segment.
        /// </summary>
        public static List<Textgranules> UpdateNeighbourPrps(List<Textgranules> prpsSrc, List<StringSegmentWithProps> newSegs,string currStr)
        {
            for (int i = 0; i < Math.Max(prpsSrc.Count, newSegs.Count); i++)
            {
                if (i >= prpsSrc.Count)
                {
                    break;
                }
                else if (i >= newSegs.Count)
                {
                    // Example: three granules but two new segments. Granules 0 and 1 are updated,
                    // then at i = 2 the list is cut to its first two entries.
                    prpsSrc = prpsSrc.GetRange(0, i);
                    break;
                }
                else
                {
                  Textgranules bl=   prpsSrc[i];
                  // UpdatePrpInfo returns false when the segment kind does not match the granule
                  // kind. Only a mismatch at position 0 discards the whole list; a later mismatch
                  // leaves the list as it is.
                  if (!bl.UpdatePrpInfo(currStr, newSegs[i]))
                  {
                      if (i == 0)
                      {
                          prpsSrc = null;
                          break;
                      }
                  }
                  // A word-or-number granule that no longer pins anything down ends the list at
                  // its position, dropping it and everything beyond; at position 0 it is kept.
                  if (bl is AlphaNumericBlock && !bl.IsUseful)
                  {
                      if (i > 0)
                      {
                          prpsSrc = prpsSrc.GetRange(0, i);
                          break;
                      }
                  }
                }
            }
            return prpsSrc;
        }

        /// <summary>
        /// On the first example every flag is taken from it. Afterwards the presence flags are
        /// recomputed only while false, so once seen they stay true. OnlyUpper and OnlyLower are
        /// recomputed only while true, so one counter-example turns them off for good. Example:
        /// 'AB1' then 'Ab2' leaves IsNumeric and IsWords true and OnlyUpper false.
        /// </summary>
        public void SetOrVerifyProps(bool isFirst, string selection)
        {
            if (isFirst || !IsNumeric)
            {
                IsNumeric = AlphaNumericBlock.HasDigit(selection);
            }
            if (isFirst || !IsWords)
            {
                IsWords = AlphaNumericBlock.HasLetters(selection);
            }
            if (isFirst || !HasSpecialChar)
            {
                HasSpecialChar = AlphaNumericBlock.HasSpecChar(selection);
            }
            if (isFirst || !HasSpace)
            {
                HasSpace = AlphaNumericBlock.HasSpace(selection);
            }
            // Without letters the case flags are left at their current values.
            if (IsWords)
            {
                if (isFirst || OnlyUpper)
                {
                    OnlyUpper = AlphaNumericBlock.CheckAllUpper(selection);
                }
            }
            if (IsWords)
            {
                if (isFirst || OnlyLower)
                {
                    OnlyLower = AlphaNumericBlock.CheckAllLower(selection);
                }
            }
        }

        public string MakeSelectionString(string specChar)
        {
            bool isOneBlock = SelctionPattern != null &&
                        SelctionPattern.Count == 1 &&
                        SelctionPattern.First() is AlphaNumericBlock;

            // Example: specChar ',' gives '[^,]*'. Without it, a selection made of one
            // AlphaNumericBlock uses '[\w]*' and anything else uses '.*'.
            string anyString = !string.IsNullOrEmpty(specChar) ? "[^" + specChar + "]*" :
                                isOneBlock ? @"[\w]*" : ".*";

            StringBuilder sb = new StringBuilder();
            if (SelctionPattern != null && SelctionPattern.Any())
            {
                string prevStr = null;
                int count = 1;
                // Non-useful granules become the wildcard. A run of them collapses into one
                // wildcard, written only when a concrete fragment follows or the list ends.
                // Example: fragments 'AB', wildcard, wildcard, 'X' produce 'AB' + anyString + 'X'.
                foreach (var s in SelctionPattern)
                {
                    bool isLastSeight = (count == SelctionPattern.Count);
                    string selStr = anyString;
                    if (s.IsUseful)
                    {
                        selStr = s.GetPropString();
                    }

                    // A useful granule whose fragment happens to equal the wildcard text is
                    // treated like a wildcard here.
                    if (selStr != anyString)
                    {
                        if (!string.IsNullOrEmpty(prevStr) && prevStr == anyString)
                        {
                            sb.Append(prevStr);
                        }
                        sb.Append(selStr);
                        prevStr = selStr;
                    }
                    else
                    {
                        prevStr = selStr;
                    }
                    if (isLastSeight)
                    {
                        // Flushes a trailing wildcard run that the branch above held back; without
                        // this, a selection ending in non-useful granules would lose its final
                        // wildcard.
                        if (string.IsNullOrEmpty(prevStr) || prevStr == anyString)
                        {
                            if (selStr == anyString)
                            {
                                sb.Append(selStr);
                            }
                        }
                    }
                    count++;
                }
            }
            else
            {
                // Without granules the class is built from the flags. Example: OnlyUpper, no
                // special characters, IsNumeric and no space give '[A-Z0-9]+'. With special
                // characters present and neither spaces nor digits seen, the negated form
                // '[^a-z\s0-9]+' is used instead.
                if (OnlyUpper)
                {
                    if (HasSpecialChar)
                    {
                    sb.Append(@"[^a-z");
                    
                    if (!HasSpace)
                    {
                        sb.Append(@"\s");
                    }
                    if (!IsNumeric)
                    {
                        sb.Append("0-9");
                    }
                    sb.Append("]+");
                    }
                    else
                    {
                        sb.Append(@"[A-Z");

                        if (HasSpace)
                        {
                            sb.Append(@"\s");
                        }
                        if (IsNumeric)
                        {
                            sb.Append("0-9");
                        }
                        sb.Append("]+");
                    }
                }
                else if (IsNumeric && !IsWords)
                {
                
                    // Digits without letters: special characters widen the class to anything but
                    // ASCII letters, and whitespace is excluded unless spaces were seen.
                    if (HasSpecialChar)
                    {
                        if (HasSpace)
                        {
                            sb.Append(@"[^a-zA-Z]+");
                        }
                        else
                        {
                            sb.Append(@"[^\sa-zA-Z]+");
                        }
                    }
                    else
                    {
                        if (HasSpace)
                        {
                            sb.Append(@"[\s0-9]+");
                        }
                        else
                        {
                            sb.Append(@"[0-9]+");
                        }
                    }
                   
                }
                else
                {
                    // Any other combination of flags falls back to the wildcard.
                    sb.Append(anyString);
                }
            }

            // The group is always wrapped in parentheses, so callers get one capture per selection
            // before anchors are added.
            string selct = "(" + sb.ToString() + ")";

            if (IsFirst)
            {
                selct = "^" + selct;
            }

            if (IsLast)
            {
                selct += "$";
            }
            
            return selct;
        }

        public string GetRightNeighbour()
        {
            if (HasRightNeighbour)
            {
                return RightNeighbour; 
            }
            // Lazy, so that with no known neighbour it consumes as little as possible.
            return  ".*?";
        }

        /// <summary>
        /// Works in two modes. When the first value of specCharSeqInfo holds an entry for serialNo,
        /// the selection is located by counting separators and the result returns at once, ignoring
        /// prefix, suffix and both ignore flags. Otherwise the prefix granules, the selection group
        /// and the suffix granules are concatenated.
        /// </summary>
        public string ExtractIndependentRegex
            (Dictionary<string, SpeCharSequenceInfo> specCharSeqInfo,
            int serialNo, bool ignorePrefix, bool ignoreSuffix)
        {
            StringBuilder sb = new StringBuilder();

            if (specCharSeqInfo != null && specCharSeqInfo.Any())
            {
                if (specCharSeqInfo.First().Value.SelectionSequenceInfo.ContainsKey(serialNo))
                {
                    var seq = specCharSeqInfo.First().Value;
                    var stru = seq.SelectionSequenceInfo[serialNo];

                    // Only the first dictionary entry is used. Example: separator ',',
                    // CountBeforeSelction 2, CountAfterSelection unknown, neither first nor last,
                    // gives '(?:[^,]*?,[^,]*?){2}(…)(?:[^,]*,[^,]*)*'.
                    string anyChar = "[^" + seq.WholeTextSepartor + "]*";

                    if (!IsFirst)
                    {
                        // A known count of zero means nothing is skipped, so no group is written;
                        // an unknown count lets the group repeat any number of times.
                        if (stru.CountBeforeSelction.HasValue && stru.CountBeforeSelction == 0)
                        {
                        }
                        else
                        {
                            sb.Append("(?:");
                            sb.Append(anyChar + "?");
                            sb.Append(seq.WholeTextSepartor);
                            sb.Append(anyChar + "?");
                            sb.Append(")");

                            if (!stru.CountBeforeSelction.HasValue)
                            {
                                sb.Append("*");

                            }
                            else
                            {
                                sb.Append("{" + stru.CountBeforeSelction + "}");
                            }
                        }
                    }

                    string seqSelction = MakeSelectionString(seq.WholeTextSepartor);

                    sb.Append(seqSelction);

                    if (!IsLast)
                    {
                        // Same rule on the right side, but the fillers here are greedy rather than
                        // lazy.
                        if (stru.CountAfterSelection.HasValue && stru.CountAfterSelection == 0)
                        {
                        }
                        else
                        {
                            sb.Append("(?:");
                            sb.Append(anyChar);
                            sb.Append(seq.WholeTextSepartor);
                            sb.Append(anyChar);
                            sb.Append(")");

                            if (!stru.CountAfterSelection.HasValue)
                            {
                                sb.Append("*");
                            }
                            else
                            {
                                sb.Append("{" + stru.CountAfterSelection + "}");
                            }
                        }
                    }

                    return sb.ToString();
                } 
            }

            if (!ignorePrefix && PrefixPattern != null && PrefixPattern.Any())
            {
                // Prefix granules are written from the last index back to index 0, and non-useful
                // word-or-number granules are skipped.
                for (int i = PrefixPattern.Count - 1; i >= 0; i--)
                {
                    var p = PrefixPattern[i];
                    if (p is AlphaNumericBlock)
                    {
                        if (p.IsUseful)
                        {
                            sb.Append(p.GetPropString());
                        }
                    }
                    else if (p is SpecialCharBlock)
                    {
                        //here, logic is to ignore all after useless
                        if (p.IsUseful || sb.Length > 0)
                        {
                            sb.Append(p.GetPropString());
                        }
                    }
                }
            }

            // No separator limit is passed here, so the wildcard inside the group is '[\w]*' or
            // '.*'.
            string selction = MakeSelectionString(null);

            sb.Append(selction);

            if (!ignoreSuffix && SuffixPattern != null && SuffixPattern.Any())
            {
                // A non-useful separator is held back and written only if a useful granule
                // follows it. This keeps a trailing loose "[^\w]*" out of the result.
                string prevChar = null;
                // A non-useful word-or-number granule stops the suffix altogether. A second
                // non-useful separator replaces any held one rather than adding to it.
                for (int i = 0; i < SuffixPattern.Count; i++)
                {
                    var p = SuffixPattern[i];
                    if (p is AlphaNumericBlock)
                    {
                        if (!p.IsUseful)
                        {
                            break;
                        }

                        if (!string.IsNullOrEmpty(prevChar))
                        {
                            sb.Append(prevChar);
                            prevChar = null;
                        }

                        sb.Append(p.GetPropString());

                    }
                    else if (p is SpecialCharBlock)
                    {
                        var val = p.GetPropString();
                        if (p.IsUseful)
                        {
                            if (!string.IsNullOrEmpty(prevChar))
                            {
                                sb.Append(prevChar);
                                prevChar = null;
                            }
                            sb.Append(val);
                        }
                        else
                        {
                            prevChar = val;
                        }

                    }
                }
            }

            return sb.ToString();
        }
    }
}
