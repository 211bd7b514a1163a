/*
 * String extension helpers for CSV-style quoting and splitting, for splitting at the first or last
 * separator, and for case-insensitive comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaNex.AppModel {
    public static partial class StringUtils {
        /// <summary>
        /// Wraps the text in double quotes and doubles any embedded quote, and null becomes two
        /// quotes. Example: a"b becomes "a""b".
        /// </summary>
        public static string AsQuoted(this string str) {
            return "\"" + (str ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Splits only at delimiters outside brackets and quotes. The stack holds the expected
        /// closer for each open (, [ or {, and a character pops only if it matches the top. Quotes
        /// and brackets stay in the trimmed fields. Example: a,"x,y",(b,c) gives a, "x,y" and
        /// (b,c). Empty input yields one empty field.
        /// </summary>
        public static List<string> SplitCSV(this string source, char delimiter = ',') {
            var result = new List<string>();
            var stack = new Stack<char>();
            var builder = new StringBuilder();
            char quoteChar = '\0';
            bool quoteClosed = false;

            for (var i = 0; i < source.Length; i++) {
                var c = source[i];

                if (quoteChar == '\0') {
                    if (c == delimiter) {
                        if (stack.Count == 0) {
                            result.Add(builder.ToString().Trim());
                            builder.Clear();
                        } else builder.Append(c);
                        continue;

                    } else if (stack.Count > 0 && stack.Peek() == c)
                        stack.Pop();
                    else switch (c) {
                            case '(': stack.Push(')'); break;
                            case '[': stack.Push(']'); break;
                            case '{': stack.Push('}'); break;
                            case '"':
                            case '\'':
                                quoteChar = c;
                                quoteClosed = false;
                                break;
                        }

                    builder.Append(c);
                    continue;
                }

                // Inside a quote each quote character toggles quoteClosed, so a doubled quote
                // leaves the quote open. The first other character after an odd count ends the
                // quote and, through i--, is processed again in unquoted mode, so a delimiter
                // right after the closing quote still splits.
                if (c == quoteChar) {
                    quoteClosed = !quoteClosed;
                } else if (quoteClosed) {
                    quoteChar = '\0';
                    i--;
                    continue;
                }
                builder.Append(c);
            }

            result.Add(builder.ToString().Trim());
            return result;
        }

        /// <summary>
        /// Splits around the first occurrence of c, leaving c out of both parts, and returns false
        /// with both outputs null when c is absent. Example: a.b.c on '.' gives a and b.c, while
        /// SplitByLast gives a.b and c.
        /// </summary>
        public static bool SplitByFirst(this string source, char c, out string left, out string right) {
            left = right = null;
            var i = source.IndexOf(c);
            if (i >= 0) {
                left = source.Substring(0, i);
                right = source.Substring(i + 1);
                return true;
            }
            return false;
        }

        public static bool SplitByLast(this string source, char c, out string left, out string right) {
            left = right = null;
            var i = source.LastIndexOf(c);
            if (i >= 0) {
                left = source.Substring(0, i);
                right = source.Substring(i + 1);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Invariant-culture and case-insensitive, and two nulls count as equal.
        /// </summary>
        public static bool EqualsI(this string source, string other) {
            return string.Equals(source, other, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
