/*
 * Helpers for case-insensitive invariant string matching and for detecting blank cells and rows,
 * plus a plain holder for one cell's data.
 */
using System.Linq;
using System.Collections.Generic;

using ExcelDna.Integration;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    static class Aux
    {
        // Just to have it all encapsulated
        public static System.StringComparison Comparison { get { return System.StringComparison.InvariantCultureIgnoreCase; } }

        public static System.StringComparer Comparer { get { return System.StringComparer.InvariantCultureIgnoreCase; } }

        public static bool IsStrBlank(string str)
        {
            return string.IsNullOrEmpty(str);
        }

        public static bool IsCellBlank(object value)
        {
            // Blank means null or an int equal to the #N/A error code; other errors and empty
            // strings are not blank.
            return (value == null || ((value is int) && ((int)value == ErrorType.Na.ToErrorCode())));
        }

        public static bool IsRowBlank(object[] rowVals)
        {
            // An empty array counts as blank, since All is true when there are no elements.
            return rowVals.All(v => IsCellBlank(v));
        }
    }

    public class XCellInfo
    {
        public int Row;
        public int Col;
        public object Value;
        public string Text;
        public bool SkipRow;
    }
}
