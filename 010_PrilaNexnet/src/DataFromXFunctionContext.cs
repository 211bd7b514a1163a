/*
 * Holds per-column import settings for a function context built on FunctionContextBase: header
 * text, whether the column is imported, its original and display position, a number format, and
 * match options. The fallback for a missing value and the fallback for an error are kept as text.
 * Each time they are read, that text is turned into a double, a bool, an error value or left as a
 * string. Setting Format to "Percentage" is the one input that changes two properties at once.
 */
using System;
using System.Collections.Generic;
using PrilaNex.AppModel;
using Excel = Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    abstract class DataFromXFunctionContext : FunctionContextBase
    {
        public bool _IncludeHeaders;

        public DataFromXFunctionContext(Excel.Range selection, IntPtr formulaNodePtr, bool minimalContext) : base(selection, formulaNodePtr, minimalContext, null)
        {
        }

        /// <summary>
        /// No initializer, so this stays null until a caller assigns a list.
        /// </summary>
        public List<ColumnInfo> ColumnInfos { get; set; } 

        public class ColumnInfo : PropertyChangedNotifier
        {
            public string Header { get; set; }
            public bool Import { get; set; }
            /// <summary>
            /// Both indexes start at -1 and keep that value until a caller sets them.
            /// </summary>
            public int OriginalIndex { get; set; } = -1;
            public int DisplayIndex { get; set; } = -1;
            private string format = "General";
            /// <summary>
            /// Example: setting "Percentage" reads back as "Number" with IsPercent true; setting
            /// "Text" afterwards reads back as "Text" with IsPercent false.
            /// </summary>
            public string Format 
            { 
                get { return this.format; }
                set
                {
                    // "Percentage" is kept as Number format plus IsPercent. IsPercent is
                    // cleared when another format is set later.
                    if (value == "Percentage")
                    {
                        IsPercent = true;
                        format = "Number";
                    }
                    else
                    {
                        IsPercent = false;
                        format = value;
                    }
                }
            }
            public string DefaultValue { get; set; } = "#N/A";
            /// <summary>
            /// Converted again on every read, so a change to DefaultValue shows up at once.
            /// </summary>
            public object DefaultAsObject
            {
                get { return AsObject(DefaultValue); }
            }
            public string IfErrorValue { get; set; } = "#VALUE!";
            public object IfErrorAsObject
            {
                get { return AsObject(IfErrorValue); }
            }

            /// <summary>
            /// The checks run in a fixed order and the first match wins. Text that parses as a
            /// double becomes a double, e.g. "0" gives 0.0, so numbers never reach the bool or
            /// error checks. "true" becomes a bool. The seven error spellings map to
            /// ErrorTypeMethods values, e.g. "#N/A" gives NA. Any other text, such as "n/a", is
            /// returned unchanged as a string. double.TryParse uses the current culture here, so
            /// the decimal separator follows that culture.
            /// </summary>
            private object AsObject(string val)
            {
                if (double.TryParse(val, out double d))
                    return d;
                if (bool.TryParse(val, out bool b))
                    return b;
                if (StringUtils.EqualsI(val, "#DIV/0!"))
                    return ErrorTypeMethods.Div0;
                if (StringUtils.EqualsI(val, "#N/A"))
                    return ErrorTypeMethods.NA;
                if (StringUtils.EqualsI(val, "#NAME?"))
                    return ErrorTypeMethods.Name;
                if (StringUtils.EqualsI(val, "#NULL!"))
                    return ErrorTypeMethods.Null;
                if (StringUtils.EqualsI(val, "#NUM!"))
                    return ErrorTypeMethods.Num;
                if (StringUtils.EqualsI(val, "#REF!"))
                    return ErrorTypeMethods.Ref;
                if (StringUtils.EqualsI(val, "#VALUE!"))
                    return ErrorTypeMethods.Value;
                return val;
            }

            /// <summary>
            /// Only the Format setter changes this flag.
            /// </summary>
            public bool IsPercent { get; private set; }

            /// <summary>
            /// Match settings are kept as plain strings with these defaults.
            /// </summary>
            public string MatchType { get; set; } = "Full";
            public string MatchIndex { get; set; } = "Required";
            public string MatchText { get; set; }
        }

    }
}
