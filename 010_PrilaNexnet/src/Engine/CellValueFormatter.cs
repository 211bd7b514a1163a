using System;
using System.Globalization;
using System.Runtime.InteropServices;
using PrilaNex.net;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Text of a cell value as a worksheet shows it: numbers in the invariant culture, TRUE and
    /// FALSE, errors by their worksheet name (#N/A), blank as the empty string. An instance
    /// formats the values of one activity output by its display format and cell usage.
    /// </summary>
    public class CellValueFormatter
    {
        private readonly string displayFormat;
        private readonly CellValueUsage usage;

        /// <summary>displayFormat is an Excel number format ("0.00", "yyyy-mm-dd"); empty or General formats nothing.</summary>
        public CellValueFormatter(string displayFormat, CellValueUsage usage)
        {
            this.displayFormat = displayFormat;
            this.usage = usage;
        }

        /// <summary>
        /// A number shown as the usage says: a date, time or date-time serial in the display
        /// format (or the culture's short form), another number in the display format; other
        /// values as CellValueToStr gives them.
        /// </summary>
        public string Format(object value)
        {
            if (!(value is double d))
                return CellValueToStr(value);
            bool general = string.IsNullOrEmpty(displayFormat) || displayFormat.Equals("General", StringComparison.OrdinalIgnoreCase);
            switch (usage)
            {
                case CellValueUsage.Date:
                case CellValueUsage.Time:
                case CellValueUsage.DateTime:
                    if (d < -657434 || d > 2958465)
                        return CellValueToStr(value);
                    var date = DateTime.FromOADate(d);
                    if (general)
                        return date.ToString(usage == CellValueUsage.Date ? "d" : usage == CellValueUsage.Time ? "T" : "G", CultureInfo.CurrentCulture);
                    return date.ToString(DotNetDateFormat(displayFormat), CultureInfo.CurrentCulture);
                case CellValueUsage.Boolean:
                    return d != 0 ? "TRUE" : "FALSE";
                default:
                    return general ? CellValueToStr(value) : d.ToString(displayFormat, CultureInfo.CurrentCulture);
            }
        }

        /// <summary>Excel's date format letters in .NET's: m is the month unless it follows h or precedes s (minutes).</summary>
        private static string DotNetDateFormat(string excelFormat)
        {
            var result = new System.Text.StringBuilder();
            string lower = excelFormat.Replace("AM/PM", "tt");
            for (int i = 0; i < lower.Length; i++)
            {
                char ch = lower[i];
                if (ch == 'm' || ch == 'M')
                {
                    int j = i;
                    while (j < lower.Length && (lower[j] == 'm' || lower[j] == 'M'))
                        j++;
                    string before = lower.Substring(0, i).TrimEnd(':', ' ');
                    string after = lower.Substring(j).TrimStart(':', ' ');
                    bool minutes = before.EndsWith("h") || before.EndsWith("H") || after.StartsWith("s") || after.StartsWith("S");
                    result.Append(minutes ? 'm' : 'M', j - i);
                    i = j - 1;
                }
                else if (ch == 'h' && lower.Contains("tt"))
                    result.Append('h');
                else if (ch == 'h')
                    result.Append('H');
                else
                    result.Append(ch);
            }
            return result.ToString();
        }

        public static string CellValueToStr(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case string s:
                    return s;
                case bool b:
                    return b ? "TRUE" : "FALSE";
                case ErrorWrapper ew:
                    return ErrorToString(ew.ToErrorType());
                case ErrorType et:
                    return ErrorToString(et);
                case int i when i.ToErrorType() != ErrorType.None:
                    return ErrorToString(i.ToErrorType());
                case double d:
                    return d.ToString("R", CultureInfo.InvariantCulture);
                case DateTime dt:
                    return dt.ToOADate().ToString("R", CultureInfo.InvariantCulture);
                case IConvertible c:
                    return c.ToString(CultureInfo.InvariantCulture);
                default:
                    return value == Type.Missing ? "" : value.ToString();
            }
        }

        public static string ErrorToString(ErrorType errorType)
        {
            switch (errorType)
            {
                case ErrorType.None: return "";
                case ErrorType.Null: return "#NULL!";
                case ErrorType.Div0: return "#DIV/0!";
                case ErrorType.Value: return "#VALUE!";
                case ErrorType.Ref: return "#REF!";
                case ErrorType.Name: return "#NAME?";
                case ErrorType.Num: return "#NUM!";
                case ErrorType.NA: return "#N/A";
                case ErrorType.GettingData: return "#GETTING_DATA";
                default: return "#" + errorType.ToString().ToUpperInvariant() + "!";
            }
        }
    }
}
