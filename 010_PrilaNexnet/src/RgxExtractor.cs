/*
 * Learns regular expressions from sample texts in which parts are marked as numbered selections.
 * MakePattern cuts each text into runs that are either all letters-or-digits or all other
 * characters, and it also cuts at every selection edge. MakeExtractor folds those runs over all
 * samples, keeping separators common to every sample, the selection order, fixed neighbour text
 * and per-run descriptions (Textgranules). The first sample seeds every property, and later
 * samples can only clear or update them, so sample order affects the result. ExtractRegex then
 * returns one combined pattern when a selection order survived, or one pattern per selection
 * otherwise.
 */
using Newtonsoft.Json;
using PrilaNex.net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace PrilaNex.net
{
    /// <summary>
    /// A run of characters cut by MakePattern, with its position in the whole text and the ID of
    /// the selection it belongs to.
    /// </summary>
    public class StringSegmentWithProps
    {
        public StringSegmentWithProps(int index, int count, bool isAlphaNumeric, int selectionSerial)
        {
            this.SelectionSerialNo = selectionSerial;
            this.IsAlphaNumeric = isAlphaNumeric;
            this.Index = index;
            this.Count = count;
        }

        public int SelectionSerialNo { get; set; }

        public bool IsAlphaNumeric { get; set; }

        /// <summary>
        /// A run counts as selected only for a positive ID, so ID 0 marks text outside every
        /// selection, and a selection whose ID is 0 or negative is never treated as one.
        /// </summary>
        public bool IsSelectionPart
        {
            get
            {
                return SelectionSerialNo > 0;
            }
        }
        public int Index;
        public int Count;

        /// <summary>
        /// Non-alphanumeric runs return their text with surrounding white space trimmed, and
        /// alphanumeric runs return null. A run of only spaces yields an empty string, which
        /// callers filter out together with null.
        /// </summary>
        public string GetSeparator(string wholeText)
        {
            string separator = null;
            if (!this.IsAlphaNumeric)
            {
                separator = wholeText.Substring(Index, Count).Trim();
            }
            return separator;

        }

        public string SegmentRep
        {
            get
            {
                if (this.IsAlphaNumeric)
                {
                    return "W";
                }
                else
                {
                    return "O";
                }
            }
        }

        /// <summary>
        /// Describes the run for pattern building. Letters-or-digits runs become an
        /// AlphaNumericBlock flagged for digits and letters. Other runs become a SpecialCharBlock
        /// that also stores the text with every white-space character removed, so " , " is kept as
        /// ",".
        /// </summary>
        public Textgranules GetPrpInfo(string mainString)
        {
            string text = mainString.Substring(Index, Count);
            if (IsAlphaNumeric)
            {
                AlphaNumericBlock block = new AlphaNumericBlock(IsSelectionPart);

                block.ExactString = text;
                block.Length = text.Length;
                block.IsNumeric = AlphaNumericBlock.HasDigit(text);
                block.IsWords = AlphaNumericBlock.HasLetters(text);
                // Case flags are only set when letters occur, so a digits-only run leaves them at
                // their defaults.
                if (block.IsWords)
                {
                    block.OnlyUpper = AlphaNumericBlock.CheckAllUpper(text);
                    block.OnlyLower = AlphaNumericBlock.CheckAllLower(text);
                }
                block.SetPattern(text);

                return block;

            }
            else
            {
                SpecialCharBlock block = new SpecialCharBlock(IsSelectionPart);
                block.Length = text.Length;
                block.ExactString = text;
                block.ExactStringWithoutSpace = System.Text.RegularExpressions.Regex.Replace(text, @"\s", "");

                return block;
            }
        }

    }

    /// <summary>
    /// Holds what was learned across all samples; MakeExtractor fills it and ExtractRegex reads it.
    /// </summary>
    public class RgxExtractor
    {
        public RgxExtractor()
        {
            // SelectionProps starts empty; SelectionOrder and both separator members stay null
            // until MakeExtractor sets them.
            SelectionProps = new Dictionary<int, SelectionPropsInfo>();
        }

        /// <summary>
        /// Each read builds a new array of the five characters, so changing one returned array does
        /// not affect another.
        /// </summary>
        public static char[] LegitimateSeparator
        {
            get
            {
                return @"|:/;,".ToArray();
            }
        }

        public int SelectionCount { get; set; }

        public Dictionary<int, SelectionPropsInfo> SelectionProps { get; set; }

        /// <summary>
        /// Selection IDs in the order their runs appear in the text. The value is null when the
        /// first sample had fewer than two selections or a later sample ordered them differently.
        /// </summary>
        public List<int> SelectionOrder { get; set; }

        public bool HasSelectionOrder
        {
            get { return SelectionOrder != null; }
        }

        /// <summary>
        /// Trimmed separator strings found outside selections in every sample so far, and never
        /// inside a selection run of the same sample.
        /// </summary>
        public List<string> SpecCharSeparatorList { get; set; }

        /// <summary>
        /// Per separator, how often it occurs in a whole text and around each selection, as checked
        /// by ConfirmWholeTextSeq. The value is null when nothing survives.
        /// </summary>
        public Dictionary<string, SpeCharSequenceInfo> SpecCharSequences { get; set; }


        /// <summary>
        /// Only the first sample can set the order, and only when it has two or more selections.
        /// Afterwards the order can only be cleared, when a sample's order differs, and it is never
        /// set again. The stored list is the caller's own list object, not a copy.
        /// </summary>
        public void SetOrUpdateSelectionOrder(bool isFirst, List<int> currentOrder)
        {
            if (isFirst && currentOrder.Count > 1)
            {
                SelectionOrder = currentOrder;
                return;
            }
            if (HasSelectionOrder)
            {
                if (!currentOrder.SequenceEqual(SelectionOrder))
                {
                    SelectionOrder = null;
                }
            }
        }

        /// <summary>
        /// A new run starts at position 0, at every selection start or end, and wherever a
        /// character switches between letter-or-digit and other. For "ab, cd" with one segment at
        /// index 4 and count 2, the cut points are 4 and 6, giving the runs "ab", ", " and "cd".
        /// Position 6 equals the text length, so it adds no cut. An empty text gives an empty list.
        /// </summary>
        public static List<StringSegmentWithProps> MakePattern(TextItem input)
        {
            string wholeText = input.Text;
            var inputSegments = input.InputSegments.ToList();
            List<int> indexes = new List<int>();
            foreach (var a in inputSegments)
            {
                indexes.Add(a.Index);
                indexes.Add(a.Index + a.Count);
            }

            indexes = indexes.Distinct().ToList();

            List<StringSegmentWithProps> rs = new List<StringSegmentWithProps>();
            for (int i = 0; i < wholeText.Length; i++)
            {
                char ch = wholeText[i];
                StringSegmentWithProps current = rs.Any() ? rs.Last() : null;
                bool isAlphaNumeric = Char.IsLetterOrDigit(ch);

                // A new run begins at the first character, at a segment edge or on a change of
                // character class; otherwise the current run grows by one.
                if (current == null || (indexes.Contains(i)) || isAlphaNumeric != current.IsAlphaNumeric)
                {
                    //boundary
                    if (current != null)
                    {
                        // Before a new run opens, the finished run's ID is taken from the segment
                        // whose IsPart accepts its last character (i - 1). The new run's ID comes
                        // from position i. The final run never passes through this step, so it
                        // keeps the ID found for its first character.
                        var selection = inputSegments.FirstOrDefault(a => a.IsPart(i - 1));
                        int selId = 0;
                        if (selection != null)
                        {
                            selId = selection.SelectionID;
                        }
                        current.SelectionSerialNo = selId;
                    }

                    var selectionPart = inputSegments.FirstOrDefault(a => a.IsPart(i));
                    int selectionPartId = 0;
                    if (selectionPart != null)
                    {
                        selectionPartId = selectionPart.SelectionID;
                    }
                    rs.Add(new StringSegmentWithProps(i, 1, isAlphaNumeric, selectionPartId));

                }
                else
                {
                    current.Count += 1;
                }
            }

            return rs;
        }
        /// <summary>
        /// For each sample it updates the common separators and their counts and the selection
        /// order. For each selection it also updates its right neighbour, whether it starts or ends
        /// the text, and the run descriptions before, inside and after it. Only the first sample
        /// creates SelectionPropsInfo entries. Later samples must therefore use selection IDs the
        /// first one had, or the dictionary lookup throws, and a repeated ID in the first sample
        /// makes Dictionary.Add throw.
        /// </summary>
        public static RgxExtractor MakeExtractor(IEnumerable<TextItem> items)
        {
            RgxExtractor extractor = new RgxExtractor();
            bool isFirst = true;
            foreach (var item in items)
            {
                List<StringSegmentWithProps> patternRes = MakePattern(item);
                // Separators from runs outside selections are kept, minus any also found in runs
                // inside a selection of the same text. For "a|b|c" with "b" selected, the runs are
                // "a", "|", "b", "|", "c", and the list is just "|".
                List<string> wholeTextSeps = patternRes.Where(a => !a.IsSelectionPart).Select(a => a.GetSeparator(item.Text)).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();

                List<string> notPossibelSeparatore = patternRes.Where(a => a.IsSelectionPart).Select(a => a.GetSeparator(item.Text)).Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();

                wholeTextSeps = wholeTextSeps.Where(a => !notPossibelSeparatore.Contains(a)).ToList();
                if (isFirst)
                {
                    extractor.SpecCharSeparatorList = wholeTextSeps;
                }
                else
                {
                    // Later samples keep only separators found in every sample and drop sequence
                    // records whose separator fell out. An emptied dictionary becomes null, which
                    // ConfirmWholeTextSeq then treats as a fresh start seeded from the current
                    // sample.
                    extractor.SpecCharSeparatorList = extractor.SpecCharSeparatorList.Intersect(wholeTextSeps).ToList();

                    if (extractor.SpecCharSequences != null)
                    {
                        foreach (var sequence in extractor.SpecCharSequences.Keys.ToList())
                        {
                            if (!extractor.SpecCharSeparatorList.Contains(sequence))
                            {
                                extractor.SpecCharSequences.Remove(sequence);
                            }
                        }
                        if (extractor.SpecCharSequences.Count == 0)
                        {
                            extractor.SpecCharSequences = null;
                        }
                    }
                }
                // This runs after the separator list is narrowed, so counts are only checked for
                // separators common to all samples so far.
                extractor.ConfirmWholeTextSeq(item);


                // Selection IDs in order of first appearance among the runs; this sample's order,
                // compared with the stored one.
                var selectionOrder = patternRes.Where(a => a.IsSelectionPart).Select(a => a.SelectionSerialNo).Distinct().ToList();

                extractor.SetOrUpdateSelectionOrder(isFirst, selectionOrder);


                foreach (var selection in item.InputSegments)
                {
                    int serialNo = selection.SelectionID;
                    string selectedText = item.Text.Substring(selection.Index, selection.Count);

                    if (isFirst)
                    {
                        extractor.SelectionProps.Add(serialNo, new SelectionPropsInfo());
                    }

                    SelectionPropsInfo prp = extractor.SelectionProps[serialNo];

                    // The right neighbour is the exact text between this selection's end and the
                    // next selection's start in the order. It is only recorded or compared when
                    // that gap is non-empty, and a later sample with a different gap clears it. A
                    // sample where the two selections touch leaves it unchanged. The copy without
                    // white space is compared separately, so " | " and "|" still agree there.
                    if (extractor.HasSelectionOrder)
                    {
                        // The local list can be indexed because a stored order only survives when
                        // it equals this sample's order.
                        int orderIndex = selectionOrder.IndexOf(serialNo);
                        if (orderIndex != selectionOrder.Count - 1)
                        {
                            int wholeTextpart1end = selection.Index + selection.Count;
                            int nextSelectionID = selectionOrder[orderIndex + 1];
                            int wholeTextPart2Start = item.InputSegments.First(a => a.SelectionID == nextSelectionID).Index;
                            if (wholeTextPart2Start > wholeTextpart1end)
                            {
                                string neighbourPart = item.Text.Substring(wholeTextpart1end, wholeTextPart2Start - wholeTextpart1end);
                                string neighbourPartNoSpaces = System.Text.RegularExpressions.Regex.Replace(neighbourPart, @"\s", "");
                                if (isFirst)
                                {
                                    prp.RightNeighbour = neighbourPart;
                                    prp.RightNeighbourWithoutSpace = neighbourPartNoSpaces;
                                }
                                else
                                {
                                    if (prp.HasRightNeighbour)
                                    {
                                        if (prp.RightNeighbour != neighbourPart)
                                        {
                                            prp.RightNeighbour = null;
                                        }
                                    }
                                    if (prp.HasRightNeighbourWithoutSpace)
                                    {
                                        if (prp.RightNeighbourWithoutSpace != neighbourPartNoSpaces)
                                        {
                                            prp.RightNeighbourWithoutSpace = null;
                                        }

                                    }
                                }
                            }
                        }
                    }
                    prp.SetOrVerifyProps(isFirst, selectedText);

                    // These flags tell whether the text's first or last run belongs to this
                    // selection. The first sample sets both, and later ones can only turn them
                    // off, so a flag ends true only if it held in every sample.
                    bool isFirstPart = patternRes.First().SelectionSerialNo == serialNo;
                    bool isLastPart = patternRes.Last().SelectionSerialNo == serialNo;
                    if (isFirst)
                    {
                        prp.IsFirst = isFirstPart;
                        prp.IsLast = isLastPart;
                    }
                    else
                    {
                        if (prp.IsFirst)
                        {
                            prp.IsFirst = isFirstPart;
                        }
                        if (prp.IsLast)
                        {
                            prp.IsLast = isLastPart;
                        }

                    }

                    // The first sample records three run lists. The prefix holds the runs between
                    // the previous selection in order (or the text start) and this one, nearest
                    // first. The suffix holds the runs up to the next selection (or the text end)
                    // in text order, and the selection pattern holds this selection's own runs.
                    // For the runs "ab", ", ", "cd" with "cd" selected, the prefix is ", " then
                    // "ab", and there is no suffix. The continue skips the merging steps below.
                    if (isFirst)
                    {
                        if (!isFirstPart)
                        {
                            int startBoundaryOfSel = patternRes.FindIndex(a => a.SelectionSerialNo == serialNo) - 1;
                            int prevSelctionInx = selectionOrder.IndexOf(serialNo) - 1;
                            int endBoundaryOfNeighbour = prevSelctionInx < 0 ? 0 : (patternRes.IndexOf(patternRes.Last(a => a.SelectionSerialNo == selectionOrder[prevSelctionInx])) + 1);

                            prp.PrefixPattern = new List<Textgranules>();
                            for (int i = startBoundaryOfSel; i >= endBoundaryOfNeighbour; i--)
                            {
                                var nghbr = patternRes[i];
                                prp.PrefixPattern.Add(nghbr.GetPrpInfo(item.Text));
                            }

                        }
                        if (!isLastPart)
                        {
                            int startBoundaryOfNeighbour = patternRes.IndexOf(patternRes.Last(a => a.SelectionSerialNo == serialNo)) + 1;
                            int nextSelctionInx = selectionOrder.IndexOf(serialNo) + 1;
                            int endBoundaryOfNeighbour = nextSelctionInx >= selectionOrder.Count ? patternRes.Count : (patternRes.FindIndex(a => a.SelectionSerialNo == selectionOrder[nextSelctionInx]));

                            prp.SuffixPattern = new List<Textgranules>();
                            for (int i = startBoundaryOfNeighbour; i < endBoundaryOfNeighbour; i++)
                            {
                                var nghbr = patternRes[i];
                                prp.SuffixPattern.Add(nghbr.GetPrpInfo(item.Text));
                            }

                        }
                        prp.SelctionPattern = new List<Textgranules>();

                        foreach (StringSegmentWithProps selEntity in patternRes.Where(a => a.SelectionSerialNo == serialNo))
                        {
                            Textgranules selEntPrp = selEntity.GetPrpInfo(item.Text);

                            prp.SelctionPattern.Add(selEntPrp);

                        }

                        continue;
                    }
                    // In later samples, a recorded prefix is dropped once the selection starts a
                    // text. Otherwise it is merged with this sample's runs in the same
                    // nearest-first order. GetRange takes the runs from the boundary up to, but
                    // not including, the selection's first run.
                    if (prp.PrefixPattern != null)
                    {
                        if (isFirstPart)
                        {
                            prp.PrefixPattern = null;
                        }
                        else
                        {
                            int startBoundaryOfSel = patternRes.FindIndex(a => a.SelectionSerialNo == serialNo);

                            int prevSelctionInx = selectionOrder.IndexOf(serialNo) - 1;
                            int endBoundaryOfNeighbour = prevSelctionInx < 0 ? 0 : (patternRes.IndexOf(patternRes.Last(a => a.SelectionSerialNo == selectionOrder[prevSelctionInx])) + 1);
                            var nghbrsSeg = patternRes.GetRange(endBoundaryOfNeighbour, startBoundaryOfSel - endBoundaryOfNeighbour);
                            nghbrsSeg.Reverse();
                            prp.PrefixPattern = SelectionPropsInfo.UpdateNeighbourPrps(prp.PrefixPattern, nghbrsSeg, item.Text);
                        }
                    }
                    // The suffix is merged the same way, without reversing, and dropped once the
                    // selection ends a text.
                    if (prp.SuffixPattern != null)
                    {
                        if (isLastPart)
                        {
                            prp.SuffixPattern = null;
                        }
                        else
                        {
                            int startBoundaryOfNeighbour = patternRes.IndexOf(patternRes.Last(a => a.SelectionSerialNo == serialNo)) + 1;
                            int nextSelctionInx = selectionOrder.IndexOf(serialNo) + 1;
                            int endBoundaryOfNeighbour = nextSelctionInx >= selectionOrder.Count ? patternRes.Count : (patternRes.FindIndex(a => a.SelectionSerialNo == selectionOrder[nextSelctionInx]));

                            var nghbrs = patternRes.GetRange(startBoundaryOfNeighbour, endBoundaryOfNeighbour - startBoundaryOfNeighbour);
                            prp.SuffixPattern = SelectionPropsInfo.UpdateNeighbourPrps(prp.SuffixPattern, nghbrs, item.Text);

                        }
                    }

                    // The selection pattern survives only if this sample splits the selection into
                    // the same number of runs and each stored description accepts its matching
                    // run. Any mismatch drops the whole pattern.
                    if (prp.SelctionPattern != null)
                    {
                        var selectionParts = patternRes.Where(a => a.SelectionSerialNo == serialNo).ToList();
                        if (selectionParts.Count != prp.SelctionPattern.Count)
                        {
                            prp.SelctionPattern = null;
                        }
                        else
                        {
                            int i = 0;
                            foreach (Textgranules selectionPrp in prp.SelctionPattern)
                            {
                                var selectionPrt = selectionParts[i];
                                if (!selectionPrp.UpdatePrpInfo(item.Text, selectionPrt))
                                {
                                    prp.SelctionPattern = null;
                                    break;
                                };
                                i++;
                            }
                        }

                    }

                }
                isFirst = false;

            }
            // Sequences whose whole-text count stayed fixed at exactly 1 are removed before the
            // extractor is returned.
            if (extractor.SpecCharSequences != null)
            {
                foreach (var seqName in extractor.SpecCharSequences.Keys.ToList())
                {
                    var curSeq = extractor.SpecCharSequences[seqName];
                    if (curSeq.FixedCount.HasValue)
                    {
                        if (curSeq.FixedCount.Value == 1)
                        {
                            extractor.SpecCharSequences.Remove(seqName);
                        }
                    }
                }

            }


            return extractor;
        }



        /// <summary>
        /// With a selection order, allowMultiple becomes true and one combined pattern is returned,
        /// and more than one remaining separator sequence throws NotImplementedException. Without
        /// an order, allowMultiple stays false and one independent pattern per selection is
        /// returned, in the dictionary's enumeration order.
        /// </summary>
        public List<string> ExtractRegex(out bool allowMultiple)
        {
            allowMultiple = false;

            if (HasSelectionOrder)
            {
                allowMultiple = true;
                if (SpecCharSequences != null)
                {
                    if (SpecCharSequences.Count > 1)
                    {
                        throw new NotImplementedException();
                    }
                }
                if (SpecCharSequences != null && SpecCharSequences.Any())
                {
                    System.Text.StringBuilder pattern = new System.Text.StringBuilder();
                    var specCharSeq = SpecCharSequences.First().Value;

                    // The gap filler is lazy. For a one-character separator it may not cross that
                    // character, so with "|" it becomes [^\|]*?. A longer separator gets a plain
                    // .*?, because a character class excludes single characters, not a whole
                    // string.
                    string exactSep = System.Text.RegularExpressions.Regex.Escape(specCharSeq.WholeTextSepartor);
                    string anyCharSeq = specCharSeq.WholeTextSepartor.Length > 1 ? ".*?" : "[^" + exactSep + "]*?";
                    // A right neighbour is the whole text up to the next selection, separators
                    // included, so the gap after it is not written again.
                    bool neighbourWritten = false;
                    // GetSeqStream yields pairs: true with a selection ID, or false with the
                    // separator count used for the gap below.
                    foreach (var item in specCharSeq.GetSeqStream(SelectionOrder))
                    {
                        if (item.Item1)
                        {
                            var propInfo = SelectionProps[item.Item2];
                            pattern.Append(propInfo.MakeSelectionString(specCharSeq.WholeTextSepartor));
                            if (propInfo.HasRightNeighbour)
                            {
                                pattern.Append(System.Text.RegularExpressions.Regex.Escape(propInfo.RightNeighbour));
                            }
                            neighbourWritten = propInfo.HasRightNeighbour;


                        }
                        else
                        {

                            // A stream count of zero, or a gap written as a right neighbour, adds
                            // nothing. A positive count repeats "gap, separator, gap" exactly that
                            // many times, and a negative count lets it repeat any number of times.
                            if (item.Item2 == 0 || neighbourWritten)
                            {
                            }
                            else
                            {
                                pattern.Append("(?:");
                                pattern.Append(anyCharSeq);
                                pattern.Append(exactSep);
                                pattern.Append(anyCharSeq);
                                pattern.Append(")");

                                if (item.Item2 > 0)
                                {
                                    pattern.Append("{" + item.Item2 + "}");
                                }
                                else
                                {
                                    pattern.Append("*");
                                }
                            }

                        }
                    }
                    return new List<string>() { pattern.ToString() };
                }
                else
                {


                    // Without separator sequences, the selections' own patterns are joined in
                    // order, each followed by its right neighbour text unless it ends the text.
                    System.Text.StringBuilder pattern = new System.Text.StringBuilder();
                    // isfirst starts false and, after each selection, takes that selection's
                    // HasRightNeighbour, so the call sees whether the previous selection had a
                    // right neighbour. prevHasRghtBound is assigned from the current selection
                    // just before the call, so it carries this selection's own flag.
                    bool isfirst = false;
                    bool prevHasRghtBound = false;
                    foreach (var selItem in SelectionOrder)
                    {
                        int selectionID = selItem;
                        var prp = SelectionProps[selItem];
                        prevHasRghtBound = prp.HasRightNeighbour;

                        pattern.Append(prp.ExtractIndependentRegex(null, selectionID, isfirst, prevHasRghtBound));
                        if (!prp.IsLast)
                        {
                            string isl = prp.GetRightNeighbour();
                            pattern.Append(isl);
                        }
                        isfirst = prp.HasRightNeighbour;
                    }
                    return new List<string>() { pattern.ToString() };
                }

            }
            else
            {
                // Each selection is described on its own, and the separator sequences, possibly
                // null, are passed to each.
                List<string> rs = new List<string>();
                foreach (var kv in SelectionProps)
                {
                    int selectionID = kv.Key;
                    var sel = kv.Value;
                    rs.Add(sel.ExtractIndependentRegex(SpecCharSequences, selectionID, false, false));
                }
                return rs;
            }

        }

        /// <summary>
        /// For every common separator found in the text but in no selected text, this records per
        /// selection how often it occurs in the whole text, before the selection and after it. For
        /// "a|b|c" with "b" at index 2, the counts for "|" are 2, 1 and 1. A null dictionary means
        /// a first pass that creates records. Otherwise records are only compared, and any count
        /// that differs is set to null.
        /// </summary>
        public void ConfirmWholeTextSeq(TextItem item)
        {
            string wholeText = item.Text;
            bool isFirst = false;
            if (SpecCharSequences == null)
            {
                isFirst = true;
                SpecCharSequences = new Dictionary<string, SpeCharSequenceInfo>();

            }

            foreach (string ch in SpecCharSeparatorList)
            {
                if (wholeText.Contains(ch))
                {

                    // Separators occurring inside any selection of this text are skipped, which
                    // leaves their records untouched for this sample.
                    if (!item.InputSegments.Any(a => wholeText.Substring(a.Index, a.Count).Contains(ch)))
                    {

                        foreach (var selection in item.InputSegments)
                        {
                            int serialNo = selection.SelectionID;
                            // The separator is escaped, so characters such as "|" are counted as
                            // literal characters.
                            string ptn = System.Text.RegularExpressions.Regex.Escape(ch);
                            string sel = wholeText.Substring(selection.Index, selection.Count);

                            int countInWhole = System.Text.RegularExpressions.Regex.Matches(wholeText, ptn).Count;
                            int countBeforeSelection = System.Text.RegularExpressions.Regex.Matches(wholeText.Substring(0, selection.Index), ptn).Count;
                            int countAfterSelection = System.Text.RegularExpressions.Regex.Matches(wholeText.Substring(selection.Index + selection.Count), ptn).Count;


                            // On a first pass, the whole-text count becomes FixedCount when the
                            // record is created, and later selections for the same separator add
                            // to that record.
                            if (isFirst)
                            {
                                if (SpecCharSequences.ContainsKey(ch))
                                {
                                    SpecCharSequences[ch].SelectionSequenceInfo.Add(serialNo, new SpeCharSequenceInfo.SelectionStructure { CountBeforeSelction = countBeforeSelection, CountAfterSelection = countAfterSelection });
                                }
                                else
                                {
                                    var specCharSeq = new SpeCharSequenceInfo(ch) { FixedCount = countInWhole };
                                    specCharSeq.SelectionSequenceInfo.Add(serialNo, new SpeCharSequenceInfo.SelectionStructure { CountBeforeSelction = countBeforeSelection, CountAfterSelection = countAfterSelection });

                                    SpecCharSequences.Add(ch, specCharSeq);
                                }
                            }
                            else
                            {
                                // Later passes only touch records that already exist for both the
                                // separator and the selection; new separators or selections are
                                // not added.
                                if (SpecCharSequences.ContainsKey(ch) && SpecCharSequences[ch].SelectionSequenceInfo.ContainsKey(serialNo))
                                {
                                    var specCharSeq = SpecCharSequences[ch];
                                    var selStruct = SpecCharSequences[ch].SelectionSequenceInfo[serialNo];

                                    if (specCharSeq.FixedCount != null)
                                    {
                                        if (specCharSeq.FixedCount != countInWhole)
                                        {
                                            specCharSeq.FixedCount = null;
                                        }
                                    }
                                    if (selStruct.CountBeforeSelction != null)
                                    {
                                        if (selStruct.CountBeforeSelction != countBeforeSelection)
                                        {
                                            selStruct.CountBeforeSelction = null;
                                        }

                                    }
                                    if (selStruct.CountAfterSelection != null)
                                    {
                                        if (selStruct.CountAfterSelection != countAfterSelection)
                                        {
                                            selStruct.CountAfterSelection = null;
                                        }
                                    }
                                    // A selection record judged redundant is removed, and the
                                    // separator's record goes with it once none remain.
                                    if (selStruct.IsRedundant)
                                    {
                                        specCharSeq.SelectionSequenceInfo.Remove(serialNo);
                                        if (!specCharSeq.SelectionSequenceInfo.Any())
                                        {
                                            SpecCharSequences.Remove(ch);
                                        }
                                    }



                                }
                            }

                        }

                    }

                }
            }

        }

    }
}
