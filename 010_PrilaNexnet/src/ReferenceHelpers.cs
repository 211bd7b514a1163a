/*
 * Finds, parses and rebuilds cell and range references in formula text. GetValidRefs runs refRegex
 * over the text and keeps the matches that are not inside a quoted string. ReferenceMatch then
 * turns one match into a RangeReference, walking back over a "Sheet!" prefix with
 * SheetNameLengthFromEnd, or falling back to an implicit sheet. CellReference and RangeReference
 * compare by position and sheet, and ToString writes them back through RowColToAddress,
 * ColumnString and EscapeString. Column letters and numbers convert both ways in base 26 with no
 * zero digit.
 */
namespace PrilaNex.net
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    static class ReferenceHelpers
    {
        /// <summary>
        /// Holds the numbers read from an address: "$B3" gives Col 2, ColAbs true, Row 3, RowAbs
        /// false.
        /// </summary>
        public class CellReference : IEquatable<CellReference>
        {
            public int Row;
            public int Col;
            public bool RowAbs;
            public bool ColAbs;

            /// <summary>
            /// Casts to object so the null checks compare references instead of recursing into this
            /// operator.
            /// </summary>
            public static bool operator ==(CellReference a, CellReference b)
            {
                if ((object)a == null)
                {
                    return (object)b == null;
                }

                return a.Equals(b);
            }

            public static bool operator !=(CellReference a, CellReference b)
            {
                return !(a == b);
            }

            /// <summary>
            /// Converts a column made of letters only (as in xlsx addresses) to its number.
            /// </summary>
            public static int StringToColumn(string str)
            {
                // Reads the letters as base-26 digits where A is 1: "AB" gives 1, then 26*1+2 =
                // 28. Only uppercase A-Z give meaningful results; an empty string gives 0.
                int total = 0;
                foreach (char c in str)
                {
                    total = (26 * total) + (c - 'A' + 1);
                }

                return total;
            }

            /// <summary>
            /// Equality ignores the absolute flags, so "$A$1" equals "A1".
            /// </summary>
            public bool Equals(CellReference other)
            {
                if ((object)other == null)
                {
                    return false;
                }

                return this.Row == other.Row && this.Col == other.Col;
            }

            public override bool Equals(object obj)
            {
                // Any object that is not a CellReference becomes null here, so the result is
                // false.
                return this.Equals(obj as CellReference);
            }

            /// <summary>
            /// Also ignores the absolute flags, which keeps it consistent with Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return this.Row.GetHashCode() ^ this.Col.GetHashCode();
            }

            public override string ToString()
            {
                return RowColToAddress(this.Row, this.Col, this.RowAbs, this.ColAbs);
            }
        }

        public class RangeReference : IEquatable<RangeReference>
        {
            public string SheetName;
            public CellReference Start;
            public CellReference End;

            public static bool operator ==(RangeReference a, RangeReference b)
            {
                if ((object)a == null)
                {
                    return (object)b == null;
                }

                return a.Equals(b);
            }

            public static bool operator !=(RangeReference a, RangeReference b)
            {
                return !(a == b);
            }

            public override bool Equals(object obj)
            {
                return this.Equals(obj as RangeReference);
            }

            /// <summary>
            /// Sheet names compare with ordinal, case-sensitive ==; a missing End stands for Start,
            /// so "A1" equals "A1:A1".
            /// </summary>
            public bool Equals(RangeReference other)
            {
                if ((object)other == null)
                {
                    return false;
                }

                return this.SheetName == other.SheetName &&
                    this.Start == other.Start &&
                    (this.End ?? this.Start) == (other.End ?? other.Start);
            }

            /// <summary>
            /// Because + binds tighter than ^, this is the sheet hash XOR the sum of the start and
            /// end hashes, with End falling back to Start as in Equals. Names equal under == also
            /// get equal case-insensitive hashes.
            /// </summary>
            public override int GetHashCode()
            {
                return StringComparer.InvariantCultureIgnoreCase.GetHashCode(this.SheetName) ^
                    EqualityComparer<CellReference>.Default.GetHashCode(this.Start) +
                    EqualityComparer<CellReference>.Default.GetHashCode(this.End ?? this.Start);
            }

            /// <summary>
            /// The sheet name is always quoted, e.g. "'Sheet1'!$A$1:B2"; ":End" is written only
            /// when End is set.
            /// </summary>
            public override string ToString()
            {
                return EscapeString(this.SheetName) + "!" + this.Start.ToString() + (this.End == null ? "" : (":" + this.End.ToString()));
            }
        }

        public class ReferenceMatch
        {
            public int Index;
            public int Length;
            public RangeReference Range;

            /// <summary>
            /// Parses a regex match to get information about the matched cell/range
            /// reference.
            /// </summary>
            /// <param name="formula">The text being searched.</param>
            /// <param name="match">The match result within formula.</param>
            /// <param name="implicitSheetName">The sheet name used if the reference is not found to be qualified.</param>
            public ReferenceMatch(string formula, Match match, string implicitSheetName)
            {
                int start = match.Index;
                int length = match.Length;

                string sheetName;

                // The regex lookbehind checks the "!" without consuming it, so a qualified
                // reference shows up as a "!" just before the match. For "=Sheet1!A1" the match
                // starts at 8, "!" is at 7, the name is 6 long, so sheetNameStart is 1, the name
                // is "Sheet1", Index is 1 and Length is 9.
                if (start > 0 && formula[start - 1] == '!')
                {
                    // we found a qualified reference with a sheet name

                    int sheetNameStart = start - 1;
                    sheetNameStart -= SheetNameLengthFromEnd(formula, sheetNameStart);

                    sheetName = formula.Substring(sheetNameStart, start - sheetNameStart - 1);

                    // Drops the surrounding quotes, then undoes doubled quotes: "'It''s'" becomes
                    // "It's".
                    if (sheetName.StartsWith("'"))
                    {
                        sheetName = sheetName.Substring(1, sheetName.Length - 2);
                    }

                    sheetName = sheetName.Replace("''", "'");

                    // Index and Length also span the sheet prefix and "!", so replacing that span
                    // replaces the whole qualified reference.
                    this.Length = (start + length) - sheetNameStart;
                    this.Index = sheetNameStart;
                }
                else
                {
                    // if not qualified, use the implicit sheet
                    sheetName = implicitSheetName;
                    this.Length = length;
                    this.Index = start;
                }

                bool rowAbs, colAbs;
                int row, col;

                // start
                colAbs = match.Groups[1].Value == "$";
                col = CellReference.StringToColumn(match.Groups[2].Value);
                rowAbs = match.Groups[3].Value == "$";
                // int.Parse throws OverflowException for a row number too long for int.
                row = int.Parse(match.Groups[4].Value);

                var start_cell = new CellReference
                {
                    Row = row,
                    Col = col,
                    RowAbs = rowAbs,
                    ColAbs = colAbs,
                };

                CellReference end_cell = null;

                // end
                if (match.Groups[5].Success)
                {
                    colAbs = match.Groups[6].Value == "$";
                    col = CellReference.StringToColumn(match.Groups[7].Value);
                    rowAbs = match.Groups[8].Value == "$";
                    row = int.Parse(match.Groups[9].Value);

                    end_cell = new CellReference
                    {
                        Row = row,
                        Col = col,
                        RowAbs = rowAbs,
                        ColAbs = colAbs,
                    };
                }

                this.Range = new RangeReference
                {
                    SheetName = sheetName,
                    Start = start_cell,
                    End = end_cell,
                };
            }
        }

        /// <summary>
        /// Example: (28, 3, true, true) builds "C", then "$C", then "$C$", then "$C$28".
        /// </summary>
        public static string RowColToAddress(int row, int col, bool rowAbsolute = false, bool colAbsolute = false)
        {
            string result = ColumnString(col);

            if (colAbsolute)
            {
                result = "$" + result;
            }

            if (rowAbsolute)
            {
                result += "$";
            }

            result += row.ToString(CultureInfo.InvariantCulture);

            return result;
        }

        /// <summary>
        /// Base 26 with digits 1 to 26: a remainder of 0 stands for Z and borrows one from the next
        /// place. 28 gives remainder 2 ("B"), then 1 ("A"), so "AB"; 26 gives "Z"; zero or a
        /// negative number gives an empty string.
        /// </summary>
        public static string ColumnString(int col)
        {
            string columnString = string.Empty;

            int dividend = col;

            while (dividend > 0)
            {
                int remainder = dividend % 26;

                if (remainder == 0)
                {
                    remainder = 26;
                }

                columnString = Convert.ToChar('A' + remainder - 1).ToString() + columnString;
                dividend = (dividend - remainder) / 26;
            }

            return columnString;
        }

        /// <summary>
        /// Extension method that doubles each single quote and always wraps the result in quotes,
        /// so "It's" becomes "'It''s'".
        /// </summary>
        public static string EscapeString(this string str)
        {
            var builder = new StringBuilder();

            foreach (var c in str)
            {
                builder.Append(c);

                if (c == '\'')
                {
                    builder.Append(c);
                }
            }

            return "'" + builder.ToString() + "'";
        }

        /// <summary>
        /// length is the index of the "!"; the result is how many characters before it form the
        /// sheet name, quotes included. For "='My Sheet'!A1" and length 11, index 10 is a quote so
        /// quoted is true. Every character then continues while quoted. The opening quote at 1
        /// toggles inCompareQuote, "=" at 0 breaks, and the result is 11 - 1 = 10. Unquoted names
        /// stop at the first character that is not a letter, digit or underscore.
        /// </summary>
        public static int SheetNameLengthFromEnd(string text, int length)
        {
            int index = length - 1;

            bool quoted = index >= 0 && text[index] == '\'';

            if (quoted)
            {
                index--;
            }

            bool inCompareQuote = false;

            for (; index >= 0; index--)
            {
                // A doubled quote inside a quoted name toggles twice, so the scan carries on
                // unchanged.
                if (text[index] == '\'')
                {
                    inCompareQuote = !inCompareQuote;
                    continue;
                }

                if (!inCompareQuote && (char.IsLetterOrDigit(text[index]) || text[index] == '_' || quoted))
                {
                    continue;
                }

                break;
            }

            return length - (index + 1);
        }

        /// <summary>
        /// Keeps the matches preceded by an even count of single quotes and an even count of double
        /// quotes. In "='My Sheet'!A1" two single quotes precede A1, so it is kept. In "=\"see A1
        /// \"" one double quote precedes A1, so it is dropped.
        /// </summary>
        public static List<Match> GetValidRefs(string text)
        {
            var matchList = new List<Match>();

            foreach (Match match in refRegex.Matches(text))
            {
                var prev = text.Substring(0, match.Index);

                // if an uneven amount of quotes does not precede the match, then the
                // cell reference exists inside of a string literal and should be ignored
                // also perform the same check for double quotes

                int squoteCount = prev.Count(c => c == '\'');
                int dquoteCount = prev.Count(c => c == '"');

                if (squoteCount % 2 == 0 && dquoteCount % 2 == 0)
                {
                    matchList.Add(match);
                }
            }

            return matchList;
        }

        //this will match !A1, A1, !A1:A2, A1:A2
        public static Regex refRegex = new Regex(@"(?<=[+\-^*/%=><&(:,!\s]|^)(\$?)([A-Z]+)(\$?)(\d+)(:(\$?)([A-Z]+)(\$?)(\d+))?(?=[+\-^*/%=><&):,\s]|$)");
    }
}
