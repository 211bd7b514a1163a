using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;

namespace PrilaNex.Integration
{
    public class ExtAppProcValidation
    {
        public string input_name { get; set; }
        public int status_code { get; set; }
        public StatusCategory category { get; set; }
        public string message { get; set; }
    }

    public class ExtAppProcUpdateBody
    {
        public Dictionary<string, object> inputs { get; set; }
        public Dictionary<string, object> outputs { get; set; }
        public ExtAppProcValidation[] status_entries { get; set; }
        public Dictionary<long, string> file_names { get; set; }
    }

    public class ExtAppProcRunContext
    {
        public string run_type { get; set; }
        public long? parent_run_id { get; set; }
        public ActivityRunInfo run_info { get; set; }
        public long? link_id { get; set; }
    }

    /// <summary>
    /// Class used to generate string values with a particular format.
    /// The format conforms more or less to .net number or datetime format string.
    /// </summary>
    public class ProcValueFormatter
    {
        private Type type;
        private string format;
        private bool useStringFormat;
        private IFormatProvider fmtProvider;
        /// <summary>
        /// Shared by every instance; only used for doubles whose format groups thousands with
        /// commas.
        /// </summary>
        private static IFormatProvider enIN = System.Globalization.CultureInfo.GetCultureInfo("en-IN");

        public ProcValueFormatter(string format, Type type)
        {
            this.type = type;
            // Both the plain and nullable DateTime types get the date default.
            if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                // Default format for date values is standard date format
                if (String.IsNullOrEmpty(format))
                    format = "dd/MMM/yyyy";
            }

            // May still be null for types other than dates; Format then skips straight to the
            // plain conversions.
            this.format = format;

            // Let's determine if we will use '{0:' format or not (which we will use when formatting doubles, decimals, floats, ints and longs)
            if (format != null)
                useStringFormat = format.Contains("{0:");

            // To maintain backward compatibility, we use InvariantCulture unless we format a double with commas for the thousands separator.
            // In that case, we use the culture "en-IN" which uses commas as thousands separators.
            if (format != null && (type == typeof(double) || type == typeof(double?)) &&
                !string.IsNullOrEmpty(format) && System.Text.RegularExpressions.Regex.IsMatch(format, "(?:#,##|#,#0|#,00|0,00),"))
            {
                // We cannot use InvariantCulture as it's group separator is not comma
                // And we can't use CurrentCulture on the server as the current culture may change with each request
                // en-IN is an existing culture that uses commas as grouping separator
                fmtProvider = enIN;
            }
            else
            {
                fmtProvider = System.Globalization.CultureInfo.InvariantCulture;
            }
        }

        /// <summary>
        /// Throws ArgumentException for a value that is not double, string, bool, int or long when
        /// no format applies or formatting fails.
        /// </summary>
        public string Format(object o)
        {
            if (!string.IsNullOrEmpty(format))
            {
                if (type == typeof(DateTime) || type == typeof(DateTime?))
                {
                    DateTime? valueAsDate = null;
                    // A double is read as an OLE Automation date, e.g. 1.0 is 31 Dec 1899. A value
                    // out of range is swallowed and the raw value is printed instead.
                    if (o is double d)
                    {
                        try
                        {
                            valueAsDate = DateTime.FromOADate(d);
                        }
                        catch { }
                    } else if(o is DateTime t)
                    {
                        valueAsDate = t;
                    }
                    if (valueAsDate.HasValue)
                    {
                        if (useStringFormat)
                        { 
                            return string.Format(fmtProvider, format, valueAsDate.Value);
                        }
                        else
                        {
                            return (valueAsDate.Value).ToString(format, fmtProvider);
                        }
                    }
                    // Reached when the value is neither a valid OA date nor a DateTime.
                    return Convert.ToString(o ?? string.Empty, fmtProvider);
                }
                else
                {
                    try
                    {
                        if (useStringFormat)
                        {
                            return string.Format(fmtProvider, format, o);
                        }
                        else
                        {
                            IFormattable f = o as IFormattable;
                            if (f != null)
                                return f.ToString(format, fmtProvider);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            if (o == null)
                return string.Empty;
            if (o is double d1)
            {
                // "r" gives a round-trip string, so reading it back returns the same double.
                return d1.ToString("r", fmtProvider);
            }
            else if (o is string s)
            {
                return s;
            }
            else if (o is bool b)
            {
                // Written in upper case, so true becomes "TRUE".
                return b.ToString(fmtProvider).ToUpper();
            }
            else if (o is int i)
            {
                return i.ToString(fmtProvider);
            }
            else if (o is long lng)
            {
                return lng.ToString(fmtProvider);
            }
            else
            {
                throw new ArgumentException("Scalar value was expected");
            }
        }
    }
}
