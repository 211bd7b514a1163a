/*
 * Writes a formula into an Excel array range even when its R1C1 text is longer than AllowedLength,
 * and can spread a large result over several stacked blocks filled with ContinueArray.SK formulas.
 * SetArrayFormula writes short formulas directly. For long ones it either points the cells at a
 * workbook name that holds the formula, or calls ReplaceFormula. ReplaceFormula walks the parsed
 * formula tree through Replace and GetMaxValidString, pushes sub-expressions onto a stack and
 * leaves numbered placeholder tokens in their place. SetArrayFormula then writes the shortened
 * formula and uses Excel's Replace to put the stacked text back, highest token first. All tree
 * access goes through the static Handler, which exists only during one ReplaceFormula call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Core;
using System.Diagnostics;


namespace PrilaNex.net
{
    public static class ArrayHelpers
    {
        /// <summary>
        /// Longest text written in one step; the R1C1 check in SetArrayFormula and every measured
        /// piece in Replace are compared against it.
        /// </summary>
        public const int AllowedLength = 255;

        /// <summary>
        /// Joins the children's formula texts with commas from startChildIndex, stopping before the
        /// first child that would push the measured length past AllowedLength, or taking all
        /// remaining children when complete is set. Outside complete mode the index moves to the
        /// first child not taken, so repeated calls walk the children in groups. Returns null when
        /// the index is past the end or the first child alone is too long, leaving the index
        /// unchanged. Example: three children measuring 100 each from index 0 give 201 for two, 302
        /// for three, so two are joined and the index becomes 2.
        /// </summary>
        private static string GetMaxValidString(IntPtr formulaPtr,ref int startChildIndex,Func<string,int> RC, bool complete = false)
        {
            string child = null;
            var tempAppend = string.Empty;
            var appendSeparator = string.Format(",");
            var childrenCount = Handler._formulaNodeChildrenCount(formulaPtr);
            var children = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(formulaPtr, children);
            if (startChildIndex < childrenCount)
            {
                var i = startChildIndex;
                for (; i < childrenCount; i++)
                {
                    // Measured without a trailing separator; the comma is added only once the
                    // child is accepted.
                    tempAppend = child + Handler._formulaNodeFormula(children[i]);
                    if (RC(tempAppend) > AllowedLength && !complete)                    
                        break;
                    else
                        child = tempAppend + appendSeparator;
                }
                // In complete mode the caller's index is left as it was.
                if(!complete)
                {
                    startChildIndex = i;
                }
                if (!string.IsNullOrEmpty(child))
                {
                    // Drops the separator appended after the last accepted child.
                    child = child.Substring(0, child.Length - 1);
                }
                
            }

            return child;
        }

        /// <summary>
        /// Returns text for this node, with a leading equals sign when appendEquals is set, that
        /// measures at most AllowedLength, by pushing sub-expressions onto stack and writing SR
        /// plus the counter i in their place. i is incremented on every push, so the n-th pushed
        /// entry is labelled SR+n, which SetArrayFormula relies on when popping. modified is only
        /// ever set to true here, so once any rebuilt text has been re-parsed it stays true for the
        /// rest of the walk.
        /// </summary>
        private static string Replace(IntPtr formulaPtr,ref int i, string SR, Stack<string> stack,int row,int col,ref bool modified, bool appendEquals = false)
        {
            bool rebuilt = false;
            var nodeFormula = Handler._formulaNodeFormula(formulaPtr);
            var nodeFormulaTemp = appendEquals ? '=' + nodeFormula : nodeFormula;
            var childrenCount = Handler._formulaNodeChildrenCount(formulaPtr);
            // Measures text as the larger of its A1 length and its converted R1C1 length at row
            // and col. Text without an equals sign is wrapped as a call so the converter can parse
            // it, and the 4 wrapper characters are subtracted: "B1+C1" becomes "=a(B1+C1)", 9
            // long, counted as 5 if its R1C1 form is no longer. Null or empty text measures 0.
            Func<string, int> getCharLength = s =>
            {
                if (string.IsNullOrEmpty(s))
                    return 0;
                int length = 0;
                if (!s.StartsWith("="))
                {
                    s = "=a(" + s + ")";
                    length = -4;
                }
                length += Math.Max(s.Length, PrilaNexNative._convertFormulaToRC(s, row, col).Length);
                return length;
            };
            
            var formulaLength = getCharLength(nodeFormulaTemp);
            // Nothing to split: the node fits, or it has no children to move out, in which case
            // its text is returned even when too long.
            if (formulaLength <= AllowedLength || childrenCount == 0)
                return nodeFormulaTemp;

            var nodeType = Handler._formulaNodeType(formulaPtr);
            var nodeHeader = Handler._formulaNodeHeader(formulaPtr);
            var brackets = Handler._formulaNodeBracket(formulaPtr) != 0;

            var children = new IntPtr[childrenCount];
            Handler._formulaNodeChildren(formulaPtr, children);
            string child = null;
            string appendPrefix = null;
            string appendSuffix = null;
            string surroundPrefix = null;
            string surroundSuffix = null;
            string formula = appendEquals ? "=" : string.Empty;
            // The first pass rebuilds the node child by child; if the result is still too long,
            // each later pass re-parses the rebuilt text and runs it through Replace again, so
            // groups that already contain tokens can be moved out in turn.
            while (formulaLength > AllowedLength)
            {
                if(rebuilt)
                {
                    // The parser needs a leading equals sign, so one is added when missing; the
                    // recursive call keeps it only if the rebuilt text already had one.
                    formula = Replace(Handler._parseFormula(formula.ElementAt(0) == '=' ? formula : "=" + formula, 0, 0, 0, null, Area.Empty()),
                        ref i, SR,stack,row,col,ref modified, formula.ElementAt(0) == '=');
                    modified = true;
                    formulaLength = getCharLength(formula);
                }
                else
                {
                    bool tailReplaced = false;
                    for (int index = 0; index < childrenCount; index++)
                    {

                        //appending header
                        if (nodeType == FormulaNodeType.LeafNode)
                        {
                            // For this node type the header is written right after the first child
                            // and nothing follows the others.
                            if (index == 0)
                                appendSuffix = nodeHeader;
                            else
                                appendSuffix = null;
                        }
                        else if (nodeType == FormulaNodeType.FunctionCall || nodeType == FormulaNodeType.Sequence)
                        {
                            // Calls and sequences are written as header, opening parenthesis,
                            // comma-separated children, closing parenthesis.
                            appendPrefix = nodeHeader;
                            if (index != childrenCount - 1)
                                appendSuffix = string.Format(",");
                            else
                                appendSuffix = null;

                            surroundPrefix = "(";
                            surroundSuffix = ")";
                        }
                        else if (nodeType == FormulaNodeType.UnaryOperator)
                        {
                            if (index == 0)
                            {
                                // A header starting with a percent sign goes after the operand,
                                // any other before it.
                                if (nodeHeader.ElementAt(0) != '%')
                                    appendPrefix = nodeHeader;
                                else
                                    appendSuffix = nodeHeader;
                            }
                            else
                            {
                                appendSuffix = null;
                            }
                        }

                        //append header
                        if (index == 0)
                        {
                            // The node's own bracket, its prefix and the opening parenthesis are
                            // written once, before the first child.
                            formula = formula + (brackets ? "(" : string.Empty) + appendPrefix + surroundPrefix;
                        }
                        child = Handler._formulaNodeFormula(children[index]);
                        var childLenth = getCharLength(child);

                        // From the ninth argument of a function call on, the remaining arguments
                        // are treated as one tail. If the tail with its closing brackets fits,
                        // nothing special happens; otherwise it is moved out in groups below.
                        if (index == 8 && nodeType == FormulaNodeType.FunctionCall)
                        {
                            var currentValidString = GetMaxValidString(formulaPtr, ref index, getCharLength, true);
                            var incompleteFormula = (formula + currentValidString) + surroundSuffix + (brackets ? ")" : string.Empty);
                            
                            //if complete is incomplete size then reduce size.
                            var RequiredAPRFormulaSize = getCharLength(incompleteFormula);
                            var formulaStartIndex = formula.Length;
                            if (RequiredAPRFormulaSize > AllowedLength)
                            {
                                // Repeats until the tail is handled: the whole remaining text
                                // becomes one token if it fits, else the largest run of whole
                                // arguments from index, or a single oversized argument rebuilt
                                // recursively.
                                while(true)
                                {
                                    // Takes everything from the current write position up to the
                                    // closing bracket of the call, which is excluded.
                                    int replaceLength = incompleteFormula.LastIndexOf(')') - (brackets ? 1 : 0) - formulaStartIndex;

                                    
                                    // The remaining argument text, without anything already
                                    // written into formula.
                                    child = incompleteFormula.Substring(formulaStartIndex, replaceLength);
                                    var childLength = getCharLength(child);
                                    if(childLength <= AllowedLength)
                                    {
                                        // One token can stand for several comma-separated
                                        // arguments, since substitution later puts their text back
                                        // verbatim.
                                        stack.Push(child);
                                        child = SR + (i++);
                                        formula += child;
                                        tailReplaced = true;
                                        break;
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(child))
                                        {
                                            if (childLength > AllowedLength)
                                            {
                                                child = GetMaxValidString(formulaPtr, ref index, getCharLength);
                                                if (string.IsNullOrEmpty(child))
                                                {
                                                    // No whole argument fits, so the argument at index
                                                    // is rebuilt by recursion and index moved past it
                                                    // here, because GetMaxValidString did not advance
                                                    // it.
                                                    child = Replace(children[index], ref i, SR, stack, row, col, ref modified, false);
                                                    ++index;
                                                    if (modified)
                                                    {
                                                        // After a nested rebuild the node is parsed again
                                                        // from its original text, so later reads use child
                                                        // pointers from that fresh parse.
                                                        formulaPtr = Handler._parseFormula('=' + nodeFormula, 0, 0, 0, null, Area.Empty());
                                                        children = new IntPtr[childrenCount];
                                                        Handler._formulaNodeChildren(formulaPtr, children);
                                                    }
                                                }
                                                else
                                                {
                                                    stack.Push(child);
                                                    child = SR + (i++);

                                                }
                                                // Remaining arguments after the group just handled;
                                                // formulaStartIndex moves past the text written so
                                                // the next substring starts at them.
                                                currentValidString = GetMaxValidString(formulaPtr, ref index, getCharLength, true);
                                                var separator = string.IsNullOrEmpty(currentValidString) ? string.Empty : ",";
                                                incompleteFormula = formula + child + separator + currentValidString + surroundSuffix + (brackets ? ")" : string.Empty);
                                                formulaStartIndex += child.Length + separator.Length;
                                                formula += child + separator;
                                                // Nothing left, so the per-child step is skipped and
                                                // only the closing brackets are added.
                                                if (string.IsNullOrEmpty(currentValidString))
                                                {
                                                    tailReplaced = true;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (tailReplaced)
                            break;
                        // Children that fit and are longer than 5 characters become tokens;
                        // shorter ones stay inline, since a token would barely shorten them.
                        if (childLenth <= AllowedLength && child.Length > 5)
                        {
                            stack.Push(child);
                            child = SR + (i++);
                        }
                        else if (!string.IsNullOrEmpty(child) && childLenth > AllowedLength)
                        {
                            // A child too long on its own is rebuilt recursively and its returned
                            // text, carrying its own tokens, goes inline.
                            child = Replace(children[index], ref i, SR, stack, row, col, ref modified, false);
                            if (modified)
                            {
                                formulaPtr = Handler._parseFormula('=' + nodeFormula, 0, 0, 0, null, Area.Empty());
                                children = new IntPtr[childrenCount];
                                Handler._formulaNodeChildren(formulaPtr, children);
                            }
                        }
                        //append child.
                        formula += child + appendSuffix;
                    }
                    //append tail.
                    formula += surroundSuffix + (brackets ? ")" : string.Empty);
                    formulaLength = getCharLength(formula);
                    rebuilt = true;
                }
            }
            return formula;
        }

        /// <summary>
        /// Creates the shared Handler, parses S and returns its shortened form from Replace,
        /// leaving the moved-out pieces in stack and the token prefix in SR. The handler is
        /// destroyed before returning, so Replace and GetMaxValidString only work inside this call.
        /// </summary>
        internal static string ReplaceFormula(string S, Stack<string> stack, out string SR, int row, int col)
        {
            Handler = new CalculationHandler(CalculationHandler._create());
            var formulaPtr = Handler._parseFormula(S, 0, 0, 0, null, Area.Empty());
            // Token numbers start at 1, so the n-th push matches a stack count of n when popping.
            int i = 1;
            int c = 97;
            // The prefix starts as the character with code 175 and gets letters from 'a' upward
            // appended until S no longer contains it, so no token text can already occur in S.
            SR = ((char)175).ToString();
            while (S.IndexOf(SR) != -1)
            {
                SR += (char)c;
                c++;
            }
            bool modified = false;
            S = Replace(formulaPtr, ref i, SR, stack, row, col, ref modified, true);
            if (Handler != null)
            {
                Handler._destroy();
                Handler = null;
            }
            return S;
        }

        /// <summary>
        /// Shared by Replace and GetMaxValidString; set only inside ReplaceFormula and cleared at
        /// its end.
        /// </summary>
        static CalculationHandler Handler { get; set; }

        /// <summary>
        /// Returns the whole array the cell belongs to; reading CurrentArray throws for a cell
        /// outside an array formula, and then the cell itself is used.
        /// </summary>
        [DebuggerNonUserCode]
        static Microsoft.Office.Interop.Excel.Range ExpandToCurrentArray(Microsoft.Office.Interop.Excel.Range cell)
        {
            try
            {
                return cell.CurrentArray;
            }
            catch
            {
                return cell;
            }
        }

        /// <summary>
        /// Replaces the formula in <para>cell</para> with the given formula given in <para>formula</para> which can be longer than 255 characters.
        /// </summary>
        /// <param name="cell"></param>
        /// <param name="formula"></param>
        public static void SetArrayFormula(Microsoft.Office.Interop.Excel.Range cell, string formula, bool useContinueArray = false, bool indicative = false)
        {
            // The formula is converted relative to the top-left of the expanded range, since that
            // is where it is written.
            var result = ExpandToCurrentArray(cell);
            var RC = PrilaNexNative._convertFormulaToRC(formula, result.Row -1 ,result.Column -1);
            int valuesCount = 0;
            int valuesPerRow = 0;
            int noOfRows = 1;
            //reference to first cell of the result array
            string refToFirstCell = String.Empty;
            // With useContinueArray and more cells than ValuesPerChunk, the first block gets
            // valuesPerRow rows and the loop at the end fills the rest. noOfRows rounds up: 250
            // rows at 100 per block give 2, raised to 3.
            if (useContinueArray && result.Count > ExpressionValue.ValuesPerChunk)
            {
                valuesCount = result.Rows.Count;
                valuesPerRow = ExpressionValue.ValuesPerChunk / result.Columns.Count;
                noOfRows = valuesCount / valuesPerRow;
                if ((noOfRows * valuesPerRow) < valuesCount)
                    noOfRows++;

                result = result.Resize[valuesPerRow, Type.Missing];
                // Relative A1 address of the first cell, passed to every ContinueArray.SK formula.
                refToFirstCell = (cell._Default[1, 1] as Microsoft.Office.Interop.Excel.Range).get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }

            // An indicative call needs that address for the extra cell written below the result.
            if (indicative && refToFirstCell == string.Empty)
                refToFirstCell = (cell._Default[1, 1] as Microsoft.Office.Interop.Excel.Range).get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            

            bool calculating = ExcelEventHandlers.IsCalculating;
            if (RC.Length <= AllowedLength)
            {
                Microsoft.Office.Interop.Excel.Range cell00 = result._Default[1, 1] as Microsoft.Office.Interop.Excel.Range;
                if (cell00.NumberFormat == "@")//probably occurs when user explicitly sets text format to a cell(recalculation issue).
                {
                    // IsCalculating is set around the format change and then restored to the value
                    // it had before.
                    ExcelEventHandlers.IsCalculating = true;
                    cell00.NumberFormat = "General";
                    ExcelEventHandlers.IsCalculating = calculating;
                }
                // Merged cells are split before FormulaArray is set.
                result.UnMerge();
                result.FormulaArray = RC;
            }
            else
            {
                // Long formulas go into a workbook name when the setting asks for it or the helper
                // reports Excel 2007; otherwise they are split into tokens.
                if (SKSettings.Instance.UseNamesForLongFormulas || CalculationHelper.IsExcel2007(result))
                {
                    Microsoft.Office.Interop.Excel.Range cell00 = result._Default[1, 1] as Microsoft.Office.Interop.Excel.Range;
                    var cellFormula = CalculationHelper.GetSingleCellFormula(result);
                    Microsoft.Office.Interop.Excel.Name aDefinedName = null;
                    var workbook = result.Worksheet.Parent as Microsoft.Office.Interop.Excel.Workbook;
                    // If the first cell holds just =name and that name refers to this formula, the
                    // name is reused and nothing is rewritten.
                    if (cellFormula != null && cellFormula.StartsWith("="))
                    {
                        try
                        {
                            aDefinedName = workbook.Names.Item(cellFormula.Substring(1));
                        }
                        catch
                        {
                            aDefinedName = null;
                        }
                    }
                    if (aDefinedName != null && aDefinedName.RefersTo != formula)
                    {
                        aDefinedName = null;
                    }
                    if (aDefinedName == null)
                    {
                        // Probes PrilaNex.LongFormula followed by Names.Count+1, +2 and so on
                        // until a lookup throws, meaning the name is free.
                        int NameSuffix = workbook.Names.Count;
                        string aNameToUse = null;
                        do
                        {
                            NameSuffix++;
                            aNameToUse = "PrilaNex.LongFormula" + NameSuffix;
                            try
                            {
                                aDefinedName = workbook.Names.Item(aNameToUse);
                            }
                            catch
                            {
                                aDefinedName = null;
                            }
                        }
                        while (aDefinedName != null);


                        // Excel reads relative references in RefersToR1C1 against the active cell,
                        // so the sheet's first cell is made active while the name is added and the
                        // target cell is reselected afterwards.
                        result.Worksheet.Activate();
                        result.Worksheet.Cells._Default[1, 1].Select();

                        aDefinedName = workbook.Names.Add(aNameToUse, RefersToR1C1: RC);
                        cell00.Select();
                        if (cell00.NumberFormat == "@")//probably occurs when user explicitly sets text format to a cell(recalculation issue).
                        {
                            ExcelEventHandlers.IsCalculating = true;
                            cell00.NumberFormat = "General";
                            ExcelEventHandlers.IsCalculating = calculating;
                        }

                        result.UnMerge();
                        result.FormulaArray = '=' + aNameToUse;
                        
                    }

                }
                else
                {
                    var stack = new Stack<string>();
                    string SR;/*for excel 2003*/
                    var RCS = ReplaceFormula(formula, stack, out SR, result.Row - 1, result.Column - 1); 
                    // IsCalculating stays set through every substitution but the last, which runs
                    // with the earlier value once the formula is complete.
                    if (stack.Count > 0)
                        ExcelEventHandlers.IsCalculating = true;
                    try
                    {
                        result.UnMerge();
                        result.FormulaArray = PrilaNexNative._convertFormulaToRC(RCS, result.Row - 1, result.Column - 1);
                        // Entries are popped from the highest token down. The top of a stack of n
                        // entries is labelled SR+n, and its text may hold lower tokens that later
                        // passes expand. Going downward also keeps a partial-match search for SR1
                        // from hitting inside SR12.
                        while (stack.Count != 0)
                        {
                            var token = SR + stack.Count;
                            var pop = stack.Peek();
                            if (stack.Count == 1)
                                ExcelEventHandlers.IsCalculating = calculating;

                            cell.CurrentArray.Replace(token, pop, XlLookAt.xlPart);
                            stack.Pop();
                        }
                    }
                    finally
                    {
                        ExcelEventHandlers.IsCalculating = calculating;
                    }
                }
            }


            // Each further block goes directly under the previous one, valuesPerRow rows high
            // except the last. With 250 rows at 100 per block, blocks 1 and 2 get 100 and 50 rows,
            // each with its block number as the second argument.
            int ColumnCount = result.Columns.Count;
            for (int nColCount = 1; nColCount < noOfRows; nColCount++)
            {
                CalculationHandler._onCalculationComplete();
                result = result.Cells[valuesPerRow + 1, 1].Resize[
                        Math.Min((valuesCount - (nColCount * valuesPerRow)), valuesPerRow), ColumnCount];
                result.UnMerge();
                result.FormulaArray = FormattableString.Invariant($"=ContinueArray.SK({refToFirstCell},{nColCount})");
            }
            // An indicative result gets one more cell just below the last block, with a
            // one-argument ContinueArray.SK formula.
            if(indicative)
            {
                CalculationHandler._onCalculationComplete();
                result = result.Cells[result.Rows.Count + 1, 1];
                result.UnMerge();
                result.FormulaArray = "=ContinueArray.SK("+refToFirstCell+")";
            }
        }
    }
}
