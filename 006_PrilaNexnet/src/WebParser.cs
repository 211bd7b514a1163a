/*
 * Turns parsed HTML, held in CsQuery objects, into lists of tables made of rows of text cells. The
 * constructor parses a jQuery-style root expression with JQueryCall and runs each call through
 * GetSelector. A root ending in a plain value, such as a count or an attribute, yields one
 * single-cell table. Otherwise each selected element is converted by kind: tables become grids
 * with row and column spans expanded by ReadTable, ReadTableGroup and ProcessCell, then cropped to
 * where prefix patterns match; pre elements become one-cell rows; other elements become rows whose
 * columns come from selector chains in the first pattern. The grid being built and its row and
 * column cursors are fields shared by the table methods and reset for each table, and callers read
 * results only after construction through parserResult, GetTablesCount and GetTable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CsQuery;
using System.Globalization;

namespace PrilaNex.net
{
    /// <summary>
    /// All parsing happens in the constructor; afterwards parserResult reports the outcome and
    /// GetTablesCount and GetTable expose Tables, which is cleared when an element-kind or selector
    /// error is found.
    /// </summary>
    internal class WebParser
    {
        /// <summary>
        /// Outcome of the constructor: RootIsInvalid when the root chain fails to parse or one of
        /// its calls fails, SelectorIsInvalid when a column chain from a pattern fails to parse,
        /// DifferentTypeElementsError when tables, pre elements and other elements are mixed or a
        /// pattern's shape does not suit the element kind.
        /// </summary>
        public enum WebParserResult
        {
            RootIsInvalid = 0,
            SelectorIsInvalid,
            DifferentTypeElementsError,
            Success
        }

        /// <summary>
        /// Column cursor within the current row: reset to -1 for each row in ReadTableGroup and
        /// passed by ref to ProcessCell, which leaves it on the last column the placed cell covers.
        /// </summary>
        private int startCol;

        /// <summary>
        /// Grid row being read; starts at -1 for each table, goes up by one per child of a table
        /// section, and is stepped back for children that are neither rows nor cells.
        /// </summary>
        private int rowIndex;
        /// <summary>
        /// Grid for the table currently being read, indexed [row][column]; replaced for each TABLE
        /// element, cropped by TruncateTable and then stored in Tables when kept.
        /// </summary>
        private List<List<TableCell>> tableCells;

        /// <summary>
        /// Output: one entry per kept table, each a list of rows of cells. Pre elements, general
        /// elements and a scalar root all write into Tables[0] instead.
        /// </summary>
        private List<List<List<TableCell>>> Tables;
        private WebParserResult result = WebParserResult.Success;

        /// <summary>
        /// Patterns play a different role per element kind: for tables each array is a grid of cell
        /// prefixes used to find where the data starts; for pre elements each must have one row
        /// with an empty first cell; for other elements the first pattern's single row lists one
        /// selector chain per output column.
        /// </summary>
        public WebParser(CQ cq, string selector, IEnumerable<string[,]> patterns)
        {
            Tables = new List<List<List<TableCell>>>();

            // Parse root

            // Something like "$('#my-muon-div').children('div').find('table')"
            List<JQueryCall> calls = new List<JQueryCall>();

            // ParseChain reports here the position where parsing of the root stopped.
            pos = 0;

            bool scalar = false;

            // A null or empty selector selects every table, as if "$('table')" had been given.
            var sel = string.IsNullOrEmpty(selector) ? "$('table')" : selector;

            // The root chain must start with $ or jQuery; each call then works on the CQ returned
            // by the call before it.
            if (JQueryCall.ParseChain(calls, sel, true, out pos))
            {
                // Each call works on the CQ from the call before it: for "$('div').find('table')",
                // $ yields the div elements through the CQ indexer and find then searches inside
                // them.
                for (var i = 0; i < calls.Count; i++)
                {
                    bool defaultResults;
                    object selectedElement = GetSelector(cq, calls[i].Function, calls[i].Arguments, out defaultResults);

                    // An unknown name, a wrong argument count or a null CQ ends the root with
                    // RootIsInvalid, before any table is added.
                    if (!defaultResults)
                    {
                        result = WebParserResult.RootIsInvalid;
                        break;
                    }

                    // A non-CQ return, such as a string from attr or text, a number from length or
                    // a bool from is, makes the root scalar.
                    var newCq = selectedElement as CQ;
                    if (newCq != null)
                    {
                        cq = newCq;

                    }
                    else
                    {
                        scalar = true;

                        // A scalar can't be chained further, so it must come from the last call:
                        // "$('a').attr('href')" is accepted, "$('a').attr('href').length" is not.
                        if (i != calls.Count - 1)
                        {
                            result = WebParserResult.RootIsInvalid;
                            break;
                        }

                        // A scalar root gives one table with one row and one cell; the cell stays
                        // empty when the value is null.
                        Tables.Add(new List<List<TableCell>>());
                        Tables[0].Add(new List<TableCell>());
                        Tables[0][0].Add(new TableCell());
                        if (selectedElement != null)
                        {
                            // The invariant culture is used, so a length of 3 becomes "3" and true
                            // becomes "True".
                            Tables[0][0][0].Value = Convert.ToString(selectedElement, CultureInfo.InvariantCulture);
                        }
                    }
                }
            }
            else
            {
                result = WebParserResult.RootIsInvalid;
            }
            // Parse element selections

            if (result == WebParserResult.Success && !scalar)
            {

                // Selector chains for general elements, one per output column, parsed once from
                // the first pattern and reused for every general element.
                List<List<JQueryCall>> columnCalls = new List<List<JQueryCall>>();

                // These flags record which element kinds have been seen, since tables, pre
                // elements and other elements can't be mixed in one selection.
                bool tableFound = false;
                bool preFound = false;
                bool generalElementsFound = false;

                // Elements are visited in the order the root selection holds them, and their
                // output is added to Tables in that order.
                foreach (IDomElement element in cq.Elements)
                {
                    if (element.NodeName == "TABLE")
                    {
                        // A table after pre or other elements ends the constructor at once,
                        // leaving Tables empty.
                        if (generalElementsFound || preFound)
                        {
                            result = WebParserResult.DifferentTypeElementsError;
                            Tables.Clear();
                            return;
                        }

                        tableFound = true;
                        // Each table starts from scratch: both cursors back to -1 and a new grid,
                        // which ReadTable fills with spans expanded.
                        rowIndex = -1;
                        startCol = -1;
                        tableCells = new List<List<TableCell>>();
                        ReadTable(element);

                        int row, col;
                        int minRow = 0;
                        int minColumn = 0;
                        int tablesFound = 0;
                        bool foundTable = false;
                        int patternId = 0;
                        // Each pattern is searched for independently; the crop point takes the
                        // smallest matching row and, separately, the smallest matching column, so
                        // matches at (2,3) and (4,1) crop 2 rows and 1 column.
                        foreach (var pattern in patterns)
                        {
                            patternId++;

                            if (TableMatchesPattern(pattern, out row, out col))
                            {
                                foundTable = true;
                                if (tablesFound == 0)
                                {
                                    minRow = row;
                                    minColumn = col;
                                }
                                else
                                {
                                    if (row < minRow)
                                    {
                                        minRow = row;
                                    }
                                    if (col < minColumn)
                                    {
                                        minColumn = col;
                                    }
                                }
                                tablesFound++;
                            }

                        }

                        // patternId counts the patterns; when none were given the table is kept
                        // whole, because minRow and minColumn stay 0.
                        if (patternId == 0)
                        {
                            foundTable = true;
                        }

                        // When patterns were given but none matched, the table is left out of
                        // Tables.
                        if (foundTable)
                        {
                            // Removes the rows above and the columns left of the crop point, so a
                            // matched pattern's top-left cell moves toward [0][0].
                            TruncateTable(minRow, minColumn);
                            Tables.Add(tableCells);
                        }
                    }
                    else if (element.NodeName == "PRE")
                    {
                        foreach (var pattern in patterns)
                        {
                            // A pre element accepts only patterns of exactly one row whose first
                            // cell is empty, and only when no table or general element came before
                            // it.
                            if (generalElementsFound || tableFound || pattern[0, 0] != string.Empty || pattern.GetLength(0) > 1)
                            {
                                result = WebParserResult.DifferentTypeElementsError;

                                Tables.Clear();
                                break;
                            }
                        }

                        preFound = true;
                        // Each pre element becomes a one-cell row in Tables[0] holding its inner
                        // text.
                        ReadPreElementRow(element);
                    }
                    else
                    {
                        foreach (var pattern in patterns)
                        {
                            // General elements need every pattern to have exactly one row, because
                            // that row holds the column chains.
                            if (tableFound || preFound || pattern != null && pattern.GetLength(0) != 1)
                            {
                                result = WebParserResult.DifferentTypeElementsError;
                                Tables.Clear();
                                generalElementsFound = false;
                                break;
                            }
                            bool validSelectors = true;
                            // Chains are parsed only before generalElementsFound is set, that is
                            // from the first pattern while handling the first general element;
                            // when that pattern's first cell is empty no chains are made and each
                            // element becomes one cell of outer HTML.
                            if (!generalElementsFound && (pattern[0, 0] != string.Empty || pattern.GetLength(0) > 1))
                            {
                                // Iterating a one-row 2D array visits its columns left to right,
                                // so column order in the pattern is column order in the output.
                                foreach (string s in pattern)
                                {
                                    List<JQueryCall> chain = new List<JQueryCall>();
                                    int end = 0;
                                    // A null or empty pattern cell leaves the chain empty, and
                                    // ReadGeneralElement then gives the element's own outer HTML
                                    // for that column.
                                    if (s != null && s.Length > 0)
                                    {
                                        // With root false the chain begins with a method name
                                        // rather than $, for example "find('a').attr('href')".
                                        validSelectors = JQueryCall.ParseChain(chain, s, false, out end);
                                    }

                                    if (validSelectors)
                                    {
                                        columnCalls.Add(chain);
                                    }
                                    else
                                    {
                                        // One unparsable column chain fails the whole parse with
                                        // SelectorIsInvalid.
                                        result = WebParserResult.SelectorIsInvalid;
                                        Tables.Clear();
                                        break;
                                    }
                                }

                            }


                            if (!validSelectors)
                            {
                                break;
                            }

                            generalElementsFound = true;

                        }

                        // Errors above have already set result and cleared Tables, so a row is
                        // appended only while parsing is still successful.
                        if (result == WebParserResult.Success)
                        {
                            // Set even when there are no patterns, so a later table or pre element
                            // is reported as a mix of kinds.
                            generalElementsFound = true;

                            if (Tables.Count == 0)
                            {
                                Tables.Add(new List<List<TableCell>>());
                            }
                            // All general elements share Tables[0], one row per element.
                            Tables[0].Add(ReadGeneralElement(element, columnCalls));
                        }
                    }
                }

            }

        }

        /// <summary>
        /// Builds one row for a general element: each column chain is applied call by call to a CQ
        /// wrapping the element, and the final value is turned into that column's cell text.
        /// </summary>
        private List<TableCell> ReadGeneralElement(IDomObject item,
         List<List<JQueryCall>> columnCalls)
        {
            List<TableCell> ret = new List<TableCell>();

            CQ elem = new CQ(item);

            if (columnCalls.Count() != 0)
            {
                for (int i = 0; i < columnCalls.Count; i++)
                {
                    bool defaultResults = true;
                    object selectedElement = elem;

                    // If a call returns a non-CQ value in the middle of a chain, the next call
                    // receives a null CQ, which GetSelector rejects, so that column comes out
                    // empty.
                    for (int j = 0; j < columnCalls[i].Count; j++)
                    {
                        selectedElement = GetSelector(selectedElement as CQ, columnCalls[i][j].Function,
                            columnCalls[i][j].Arguments, out defaultResults);

                        if (!defaultResults)
                        {
                            break;
                        }
                    }

                    if (defaultResults)
                    {
                        TableCell cell = new TableCell();

                        // An element gives its outer HTML, a CQ gives the outer HTML of its first
                        // element or empty when it selects nothing, and any other value gives its
                        // invariant-culture string; "find('a').attr('href')" thus gives the href
                        // text.
                        cell.Value = selectedElement == null ? string.Empty
                            : selectedElement is IDomElement ? ((IDomElement)selectedElement).OuterHTML
                            : selectedElement is CQ ? ((CQ)selectedElement).FirstElement()?.OuterHTML ?? string.Empty
                            : Convert.ToString(selectedElement, CultureInfo.InvariantCulture);

                        ret.Add(cell);
                    }
                    else
                    {
                        // A failed chain still adds an empty cell, keeping every row's columns
                        // aligned with the chains.
                        ret.Add(new TableCell());
                    }
                }
            }
            else
            {
                // Without column chains the element's whole outer HTML becomes the row's only
                // cell.
                ret.Add(new TableCell());
                ret[0].Value = item.OuterHTML;
            }
            return ret;
        }
        /// <summary>
        /// Appends one row holding the element's inner text to Tables[0], creating that table first
        /// when this is the first row.
        /// </summary>
        private void ReadPreElementRow(IDomObject item)
        {
            TableCell cell = new TableCell();
            cell.Value = item.InnerText;
            var rows = new List<TableCell>();
            rows.Add(cell);
            if (Tables.Count == 0)
            {
                Tables.Add(new List<List<TableCell>>());
            }
            Tables[0].Add(rows);
        }

        /// <summary>
        /// Written only by the constructor's root parse.
        /// </summary>
        private int pos;

        /// <summary>
        /// Maps one parsed call onto the CsQuery method of the same name, picking the overload by
        /// argument count; an unknown name, an unsupported count or a null cq sets success false
        /// and returns null. Traversal methods return a new CQ, while methods such as attr, text or
        /// length return plain values that end a chain.
        /// </summary>
        private object GetSelector(CQ cq, string funcName, List<string> args, out bool success)
        {
            if (cq == null)
            {
                success = false;
                return null;
            }

            success = true;
            switch (funcName)
            {
                // With one argument $ and jQuery run the selector through the CQ indexer; with no
                // argument or no parentheses they return cq as it is.
                case "$":
                case "jQuery":
                    if (args != null && args.Count == 1)
                    {
                        return cq[args[0]];
                    }
                    return cq;
                case "andSelf":
                    if (args != null && args.Count == 0)
                    {
                        return cq.AndSelf();
                    }
                    break;
                case "attr":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Attr(args[0]);
                    }
                    break;
                case "children":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Children(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Children();
                    }
                    break;
                case "closest":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Closest(args[0]);
                    }
                    break;
                case "contents":
                    if (args != null && args.Count == 0)
                    {
                        return cq.Contents();
                    }
                    break;
                case "css":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Css(args[0]);
                    }
                    break;
                case "data":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Data(args[0]);
                    }
                    break;
                case "eq":
                    {
                        // Arguments are always parsed strings, so numeric ones such as eq('2') are
                        // converted here; a non-numeric argument falls through to failure.
                        if (args != null && args.Count == 1)
                        {
                            int index = -1;
                            if (int.TryParse(args[0], out index))
                            {
                                return cq.Eq(index);
                            }
                        }
                    }
                    break;
                case "filter":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Filter(args[0]);
                    }
                    break;
                case "find":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Find(args[0]);
                    }
                    break;
                case "first":
                    if (args != null && args.Count == 0)
                    {
                        return cq.First();
                    }
                    break;
                case "get":
                    {
                        if (args != null && args.Count == 1)
                        {
                            int index = -1;
                            if (int.TryParse(args[0], out index))
                            {
                                return cq.Get(index);
                            }
                        }
                    }
                    break;
                case "has":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Has(args[0]);
                    }
                    break;
                case "hasClass":
                    if (args != null && args.Count == 1)
                    {
                        return cq.HasClass(args[0]);
                    }
                    break;
                case "html":
                    if (args != null && args.Count == 0)
                    {
                        return cq.Html();
                    }
                    break;
                case "index":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Index(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Index();
                    }
                    break;
                case "is":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Is(args[0]);
                    }
                    break;
                case "last":
                    if (args != null && args.Count == 0)
                    {
                        return cq.Last();
                    }
                    break;
                case "length":
                    // length is accepted only without parentheses, where args is null; "length()"
                    // fails.
                    if (args == null)
                    {
                        return cq.Length;
                    }
                    break;
                case "next":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Next(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Next();
                    }
                    break;
                case "nextAll":
                    if (args != null && args.Count == 1)
                    {
                        return cq.NextAll(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.NextAll();
                    }
                    break;
                case "nextUntil":
                    if (args != null && args.Count == 2)
                    {
                        return cq.NextUntil(args[0], args[1]);
                    }
                    else if (args != null && args.Count == 1)
                    {
                        return cq.NextUntil(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.NextUntil();
                    }
                    break;
                case "not":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Not(args[0]);
                    }
                    break;
                case "parent":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Parent(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Parent();
                    }
                    break;
                case "parents":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Parents(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Parents();
                    }
                    break;
                case "parentsUntil":
                    if (args != null && args.Count == 2)
                    {
                        return cq.ParentsUntil(args[0], args[1]);
                    }
                    else if (args != null && args.Count == 1)
                    {
                        return cq.ParentsUntil(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.ParentsUntil();
                    }
                    break;
                case "prev":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Prev(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Prev();
                    }
                    break;
                case "prevAll":
                    if (args != null && args.Count == 1)
                    {
                        return cq.PrevAll(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.PrevAll();
                    }
                    break;
                case "prevUntil":
                    if (args != null && args.Count == 2)
                    {
                        return cq.PrevUntil(args[0], args[1]);
                    }
                    else if (args != null && args.Count == 1)
                    {
                        return cq.PrevUntil(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.PrevUntil();
                    }
                    break;
                case "prop":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Prop(args[0]);
                    }
                    break;
                case "siblings":
                    if (args != null && args.Count == 1)
                    {
                        return cq.Siblings(args[0]);
                    }
                    else if (args != null && args.Count == 0)
                    {
                        return cq.Siblings();
                    }
                    break;
                case "slice":
                    // slice takes one or two integer arguments; an argument that is not an integer
                    // leaves success false.
                    if (args != null && args.Count == 1)
                    {
                        int start;
                        if (int.TryParse(args[0], out start))
                        {
                            return cq.Slice(start);
                        }
                    }
                    if (args != null && args.Count == 2)
                    {
                        int start, end;
                        if (int.TryParse(args[0], out start) && int.TryParse(args[1], out end))
                        {
                            return cq.Slice(start, end);
                        }
                    }
                    break;
                case "text":
                    if (args != null && args.Count == 0)
                    {
                        return cq.Text();
                    }
                    break;
                case "val":
                    if (args != null && args.Count == 0)
                    {
                        return cq.Val();
                    }
                    break;
            }

            // Reached after a break: either the name matched but its argument count or format did
            // not, or the name is not handled.
            success = false;
            return null;
        }

        /// <summary>
        /// One call in a jQuery-style chain: a function name and its quoted string arguments, with
        /// Arguments null when the name had no parentheses and an empty list for "()".
        /// </summary>
        private class JQueryCall
        {
            /// <summary>
            /// Both patterns also consume trailing whitespace, so the match length moves start onto
            /// the '(' in "$ ('table')".
            /// </summary>
            private static Regex rootFnRegex = new Regex(@"(\$|jQuery)\s*");
            private static Regex fnRegex = new Regex(@"([A-Za-z_][A-Za-z_0-9]*)\s*");

            public string Function;
            public List<string> Arguments;

            /// <summary>
            /// Parses "name(args).name(args)..." into calls and returns true only when the whole
            /// trimmed expression is consumed. For "$('table').find('td')" the $ match sets start
            /// to 1, the arguments end at 10 just past ')', the '.' moves it to 11 and find is read
            /// from there.
            /// </summary>
            public static bool ParseChain(List<JQueryCall> calls, string expression, bool root, out int start)
            {
                start = 0;

                if (expression == null)
                {
                    return false;
                }

                // Trimming lets the end-of-chain checks below see the true end of the text even
                // when the input has trailing spaces.
                expression = expression.Trim();

                for (; ; )
                {
                    var r = fnRegex;
                    if (root)
                    {
                        r = rootFnRegex;
                    }

                    // Only the first name may be $ or jQuery; every later name must be an
                    // identifier.
                    root = false;

                    // Regex.Match with a start index searches from that position onward, and start
                    // then advances by the match length.
                    Match m = r.Match(expression, start);

                    if (!m.Success)
                    {
                        return false;
                    }

                    JQueryCall call = new JQueryCall();
                    // The call is added before its arguments are checked, so a failed parse can
                    // leave partial calls in the list.
                    calls.Add(call);
                    call.Function = m.Groups[1].Value;
                    start += m.Length;

                    // If no '(', then we're at the end of the chain

                    if (start >= expression.Length)
                    {
                        return true;
                    }

                    // A name without '(' is allowed only at the very end, as in "$('a').length";
                    // anything else after it fails.
                    if (expression[start] != '(')
                    {
                        return false;
                    }

                    call.Arguments = new List<string>();

                    // ParseArguments leaves start just past ')' and any whitespace after it.
                    var res = ParseArguments(call, expression, ref start);
                    if (!res)
                    {
                        return false;
                    }

                    if (start >= expression.Length)
                    {
                        return true;
                    }

                    // Calls must be joined by '.'; whitespace before the '.' has already been
                    // skipped.
                    if (expression[start] != '.')
                    {
                        return false;
                    }

                    ++start;

                    // A '.' with nothing after it breaks out of the loop and returns false.
                    if (!SkipWhitespace(expression, ref start))
                    {
                        break;
                    }
                }

                return false;
            }

            /// <summary>
            /// Reads "( 'a' , 'b' )", starting on the '(', into call.Arguments; each argument must
            /// be a quoted string, arguments are separated by commas, and running out of input
            /// before ')' returns false.
            /// </summary>
            private static bool ParseArguments(JQueryCall call, string expression, ref int start)
            {
                ++start;

                for (; ; )
                {
                    if (!SkipWhitespace(expression, ref start))
                    {
                        return false;
                    }

                    // "()" also ends here, leaving Arguments empty rather than null.
                    if (expression[start] == ')')
                    {
                        ++start;
                        SkipWhitespace(expression, ref start);
                        return true;
                    }

                    // Every argument after the first must follow a comma, so "('a' 'b')" fails
                    // here, and "('a',)" fails in ParseString because ')' is not a quote.
                    if (call.Arguments.Count > 0)
                    {
                        if (expression[start] != ',')
                        {
                            return false;
                        }

                        ++start;

                        if (!SkipWhitespace(expression, ref start))
                        {
                            return false;
                        }
                    }

                    string arg;
                    if (!ParseString(expression, ref start, out arg))
                    {
                        return false;
                    }

                    call.Arguments.Add(arg);
                }
            }

            /// <summary>
            /// Advances past whitespace and returns whether a character remains, so callers use the
            /// result as an end-of-input check.
            /// </summary>
            private static bool SkipWhitespace(string s, ref int start)
            {
                while (start < s.Length && Char.IsWhiteSpace(s[start]))
                {
                    ++start;
                }

                return start < s.Length;
            }

            /// <summary>
            /// Reads one single- or double-quoted literal starting at start, with backslash escapes
            /// for n, r, t, b, f, x plus two hex digits and u plus four; on success start points
            /// just past the closing quote.
            /// </summary>
            private static bool ParseString(string expression, ref int start, out string arg)
            {
                arg = null;
                if (start >= expression.Length)
                {
                    return false;
                }

                char quote = expression[start];
                switch (quote)
                {
                    case '"':
                    case '\'':
                        {
                            ++start;

                            if (start >= expression.Length)
                            {
                                return false;
                            }

                            StringBuilder str = new StringBuilder();

                            // needChars counts characters still owed to an escape: 1 right after a
                            // backslash, then 2 or 4 hex digits once x or u is seen; scanUnicode
                            // tells which of the two is being read.
                            int needChars = 0;
                            bool scanUnicode = false;
                            uint code = 0;

                            while (start < expression.Length)
                            {
                                char ch = expression[start++];

                                // This is a little tricky because we can't calc the char when we read a '\x..' or '\u....' string
                                if (needChars > 0)
                                {
                                    --needChars;

                                    if (scanUnicode)
                                    {
                                        // Read a hex digit
                                        if (ch >= '0' && ch <= '9')
                                        {
                                            // Each hex digit shifts the code left by four bits, so
                                            // '\x41' builds 4 and then 0x41 = 65, which is 'A'.
                                            code = (code << 4) + (uint)(ch - '0');
                                        }
                                        else if (ch >= 'a' && ch <= 'f')
                                        {
                                            code = (code << 4) + (uint)(ch - 'a' + 10);
                                        }
                                        else if (ch >= 'A' && ch <= 'F')
                                        {
                                            code = (code << 4) + (uint)(ch - 'A' + 10);
                                        }
                                        else
                                        {
                                            // start is moved back onto the bad digit before
                                            // failing.
                                            --start;
                                            return false;
                                        }

                                        if (needChars != 0)
                                        {
                                            continue;
                                        }

                                        // The char is produced only after the last digit; four
                                        // digits give at most 0xFFFF, which fits in one char.
                                        ch = (char)code;
                                    }
                                    else
                                    {
                                        // parse special escapes
                                        switch (ch)
                                        {
                                            // An escaped character not listed keeps its own value,
                                            // so \' adds a quote without ending the literal and \\
                                            // adds one backslash.
                                            case 'n': ch = '\n'; break;
                                            case 'r': ch = '\r'; break;
                                            case 't': ch = '\t'; break;
                                            case 'b': ch = '\b'; break;
                                            case 'f': ch = '\f'; break;
                                            // After x or u the loop continues to collect digits
                                            // instead of appending the letter.
                                            case 'x': scanUnicode = true; needChars = 2; code = 0; continue;
                                            case 'u': scanUnicode = true; needChars = 4; code = 0; continue;
                                        }
                                    }
                                }
                                else if (quote == ch)
                                {
                                    // Only the same quote that opened the literal ends it; the
                                    // other quote kind inside is an ordinary character.
                                    break;
                                }
                                else if (ch == '\\')
                                {
                                    needChars = 1;
                                    scanUnicode = false;
                                    continue;
                                }

                                str.Append(ch);
                            }

                            // A literal must be followed by more input, since ')' or ',' always
                            // comes next; a missing closing quote and a quote at the very end both
                            // fail here.
                            if (start >= expression.Length)
                            {
                                return false;
                            }

                            arg = str.ToString();
                            return true;
                        }
                }

                return false;
            }

            /// <summary>
            /// Rebuilds the call without quotes, for example find(a), or just the name when there
            /// were no parentheses.
            /// </summary>
            public override string ToString()
            {
                return Function + (Arguments == null ? "" : "(" + String.Join(",", Arguments) + ")");
            }
        }

        /// <summary>
        /// Returns the table at index, or a new empty table when index is at or beyond the count.
        /// </summary>
        public List<List<TableCell>> GetTable(int index)
        {
            if (index < Tables.Count)
            {
                return Tables[index];
            }

            return new List<List<TableCell>>();
        }

        public int GetTablesCount()
        {
            return Tables.Count;
        }

        /// <summary>
        /// Depth-first search through child elements, returning true at the first element named
        /// table at any depth below element; element itself is not tested.
        /// </summary>
        private static bool ContainsTables(IDomObject element)
        {
            var eleDom = new CQ(element);
            var children = eleDom.Children();
            foreach (var child in children)
            {
                if (child.NodeName.ToLower() == "table")
                {
                    return true;
                }
                else
                {
                    if (ContainsTables(child))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        public WebParserResult parserResult()
        {
            return result;
        }

        /// <summary>
        /// Adds the rows of one table section to tableCells. Each child that is a tr or a bare td
        /// or th takes the next grid row, and its cells go through ProcessCell, which places them
        /// after columns already taken by row spans from above.
        /// </summary>
        private void ReadTableGroup(IDomObject element)
        {
            var eleDom = new CQ(element);
            var children = eleDom.Children();
            foreach (var child in children)
            {
                int rowSpan, colSpan;

                // startCol goes back to -1 so the first cell of the new row starts its search at
                // column 0.
                startCol = -1;
                rowIndex++;
                if (child.NodeName.ToLower() == "tr")
                {
                    var j = -1;
                    var subChildren = new CQ(child).Children();
                    foreach (var subChild in subChildren)
                    {
                        // Spans are read leniently and capped, rowspan at 65534 and colspan at
                        // 1000; a missing attribute gives 1.
                        rowSpan = Math.Min(ConvertToInt(subChild.GetAttribute("rowspan", "1"), 1), 65534);
                        colSpan = Math.Min(ConvertToInt(subChild.GetAttribute("colspan", "1"), 1), 1000);
                        j++;
                        if (subChild.NodeName.ToLower() == "td" || subChild.NodeName.ToLower() == "th")
                        {

                            // A cell that contains a nested table keeps its inner HTML so the
                            // nested markup survives; any other cell keeps only its text.
                            ProcessCell(rowIndex, j, rowSpan, colSpan, subChild.GetDescendentElements().Any(e => e.NodeName == "TABLE") ? subChild.InnerHTML : subChild.InnerText, ref startCol);
                        }
                        else
                        {
                            j--; // To reset the counter
                        }
                    }
                }
                else if (child.NodeName.ToLower() == "td" || child.NodeName.ToLower() == "th")
                {
                    // A td or th directly inside the section counts as a row of its own holding
                    // that single cell.
                    rowSpan = Math.Min(ConvertToInt(child.GetAttribute("rowspan", "1"), 1), 65534);
                    colSpan = Math.Min(ConvertToInt(child.GetAttribute("colspan", "1"), 1), 1000);
                    ProcessCell(rowIndex, 0, rowSpan, colSpan, child.InnerText, ref startCol);
                }
                else
                {
                    rowIndex--; // To reset the counter
                    continue;
                }
            }
        }

        /// <summary>
        /// Takes the first run of digits anywhere in s, so "2px" gives 2 and "-3" gives 3; no
        /// digits, or a run too large for an int, gives def.
        /// </summary>
        private static int ConvertToInt(string s, int def)
        {
            var m = Regex.Match(s, @"\s*(\d+)");
            if (!m.Success)
            {
                return def;
            }

            int val;
            if (Int32.TryParse(m.Groups[1].Value, out val))
            {
                return val;
            }

            return def;
        }

        /// <summary>
        /// Places one cell in grid row row: the cursor moves right past occupied positions, the
        /// text goes into the first column the cell covers, and every position it spans is marked
        /// occupied. For a first row "&lt;td rowspan=2&gt;A&lt;/td&gt;&lt;td&gt;B&lt;/td&gt;" and a
        /// second row "&lt;td&gt;C&lt;/td&gt;", A lands at [0][0] and marks [1][0], B lands at
        /// [0][1], and C skips [1][0] and lands at [1][1].
        /// </summary>
        private void ProcessCell(int row, int index, int rowSpan, int colSpan, string value, ref int startCol)
        {
            value = value.Trim();

            // Rows are added until the index exists, so a row reached for the first time is always
            // available.
            var rows = tableCells.ElementAtOrDefault(row);

            while (rows == null)
            {
                tableCells.Add(new List<TableCell>());
                rows = tableCells.ElementAtOrDefault(row);
            }

            // Starts one column past the previous cell's last column.
            startCol = startCol + 1;

            // Positions taken by a row span from above are skipped.
            while (startCol < rows.Count && rows[startCol].IsOccupied)
            {
                startCol = startCol + 1;
            }

            var oldStartCol = startCol;

            // Pads the row with blank, unoccupied cells until it has at least startCol - 1 entries
            // before cells are appended.
            EnsureSize(rows, startCol - 1);

            for (var j = 0; j < colSpan; j++)
            {
                var colCell = rows.ElementAtOrDefault(startCol + j);

                if (colCell == null)
                {
                    rows.Add(colCell = new TableCell());
                }

                // Only the first column of a span holds the text; the others stay empty but
                // occupied.
                if (j == 0)
                {
                    colCell.Value = value;
                }

                colCell.IsOccupied = true;
            }

            // The cursor ends on the last column this cell covers, so the next cell starts after
            // it.
            startCol = startCol + colSpan - 1;

            // Each later row the span reaches gets the same columns marked occupied with empty
            // text, which ProcessCell skips when those rows are read.
            for (var j = 1; j < rowSpan; j++)
            {
                rows = tableCells.ElementAtOrDefault(row + j);

                if (rows == null)
                {
                    tableCells.Add(rows = new List<TableCell>());
                }

                // Padding to oldStartCol entries makes the next appended cell land at column
                // oldStartCol when the row is shorter.
                EnsureSize(rows, oldStartCol);

                for (var i = 0; i < colSpan; i++)
                {
                    var colCell = rows.ElementAtOrDefault(oldStartCol + i);

                    if (colCell == null)
                    {
                        rows.Add(colCell = new TableCell());
                    }

                    colCell.IsOccupied = true;
                }
            }
        }

        /// <summary>
        /// Appends blank cells until list has size entries; a size at or below the current count,
        /// including a negative one, adds nothing.
        /// </summary>
        private void EnsureSize(List<TableCell> list, int size)
        {
            while (list.Count < size)
            {
                list.Add(new TableCell());
            }
        }

        /// <summary>
        /// Reads a table's section children: every thead is read as it is met, then all tbody
        /// sections in document order, then the tfoot last even if it comes earlier in the markup.
        /// If several tfoot elements exist only the last is read, and other children of the table
        /// are not read here.
        /// </summary>
        private void ReadTable(IDomObject element)
        {

            List<IDomObject> bodys = new List<IDomObject>();
            IDomObject footerObj = null;
            var eleDom = new CQ(element);
            var children = eleDom.Children();
            foreach (var child in children)
            {
                if (child.NodeName.ToLower() == "thead")
                {
                    ReadTableGroup(child);
                }
                if (child.NodeName.ToLower() == "tfoot")
                {
                    footerObj = child;
                }
                if (child.NodeName.ToLower() == "tbody")
                {
                    bodys.Add(child);
                }
            }

            if (footerObj != null)
            {
                bodys.Add(footerObj);
            }

            foreach (var body in bodys)
            {
                ReadTableGroup(body);
            }
        }

        /// <summary>
        /// One grid position: IsOccupied marks positions taken by a cell or its span, and Value
        /// holds text only at a cell's first position.
        /// </summary>
        public class TableCell
        {
            public bool IsOccupied;
            private string value = string.Empty;
            public string Value
            {
                get { return value; }
                set
                {
                    // CRLF line breaks become LF, and values longer than 268435455 characters are
                    // cut to that length.
                    value = value.Replace("\r\n", "\n");
                    var MaxLength = 268435455;
                    if (value.Length > MaxLength)
                    {
                        this.value = value.Substring(0, MaxLength);
                    }
                    else
                    {
                        this.value = value;
                    }
                }
            }

            public override string ToString()
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Scans tableCells row by row, left to right, and returns true at the first position where
        /// the pattern's top-left can sit, with row and col giving that position; on false the
        /// outputs are not meaningful.
        /// </summary>
        private bool TableMatchesPattern(object[,] pattern, out int row, out int col)
        {
            row = col = 0;
            for (; row < tableCells.Count; row++)
            {
                for (col = 0; col < tableCells[row].Count; col++)
                {
                    if (MatchPattern(pattern, row, col))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Lays pattern over the grid with its [0,0] at (row, col): every non-empty pattern cell
        /// must lie on an existing grid cell whose value starts with that text, while empty or null
        /// pattern cells match anything, even off the grid. For example {{"Name", ""}, {"",
        /// "Total"}} needs a cell starting with "Name" and, one row down and one column right, a
        /// cell starting with "Total".
        /// </summary>
        private bool MatchPattern(object[,] pattern, int row, int col)
        {
            for (int y = 0; y < pattern.GetLength(0); y++)
            {
                for (int x = 0; x < pattern.GetLength(1); x++)
                {
                    var prefix = pattern[y, x] as string ?? string.Empty;

                    if (prefix.Length == 0)
                    {
                        // Matches any


                    }
                    else
                    {
                        var tableRow = tableCells.ElementAtOrDefault(row + y);
                        var cell = tableRow?.ElementAtOrDefault(col + x);
                        if (cell == null)
                        {
                            return false;
                        }

                        // StartsWith with a string argument compares using the current culture's
                        // rules.
                        if (!cell.Value.StartsWith(prefix))
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Drops the first row rows, then the first col cells of each remaining row; rows shorter
        /// than col are emptied rather than throwing.
        /// </summary>
        private void TruncateTable(int row, int col)
        {
            // row comes from a match position, so it never exceeds the row count.
            tableCells.RemoveRange(0, row);

            foreach (var tableRow in tableCells)
            {
                tableRow.RemoveRange(0, Math.Min(tableRow.Count, col));
            }
        }
    }
}
