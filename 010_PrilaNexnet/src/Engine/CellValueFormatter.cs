using System;
using System.Globalization;
using System.Runtime.InteropServices;
using PrilaNex.net;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Text of a cell value as a worksheet shows it: numbers in the invariant culture, TRUE and
    /// FALSE, errors by their worksheet name (#N/A), blank as the empty string.
    /// </summary>
    public static class CellValueFormatter
    {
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
