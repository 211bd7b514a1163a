/*
 * Builds the output-column metadata for one property of a .NET plugin procedure's output row. The
 * property type chooses both the column type and the matching ProcedureOutputInfo subtype, and a
 * string property carrying FileTypeAttribute becomes a file-path column. A DisplayFormatAttribute
 * is copied onto the info when that info supports a display format. The name, format and file
 * types are then read back from the info. ReflectionUtils supplies the attribute lookups the
 * constructor uses.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Linq;
using System.Reflection;

namespace PrilaNex.Plugins
{
    public class DotNetProcOutputColumnInfo
    {
        /// <summary>
        /// Kept out of JSON; the public members read their values from it.
        /// </summary>
        [JsonIgnore]
        internal ProcedureOutputInfo _info;
        PropertyInfo prop;
        ProcValueFormatter formatter;

        public DotNetProcOutputColumnInfo(DotNetProcOutputInfo output, PropertyInfo info)
        {
            // Output is set first because the logger used in the unsupported-type branch is
            // reached through Output.Procedure.Module.
            Output = output;
            prop = info;
            var type = info.PropertyType;
            var filetype = info.Attribute<FileTypeAttribute>();
            // Nullable and non-nullable forms share a column type; other numeric types such as int
            // fall to the unsupported branch.
            if (type == typeof(bool) || type == typeof(bool?))
            {
                ColumnType = DotNetProcOutputType.Boolean;
                _info = new BooleanOutputInfo();
            }
            else if (type == typeof(double) || type == typeof(double?))
            {
                ColumnType = DotNetProcOutputType.Number;
                _info = new NumberOutputInfo();
            }
            else if (type == typeof(DateTime) || type == typeof(DateTime?))
            {
                ColumnType = DotNetProcOutputType.Date;
                _info = new DateOutputInfo();
            }
            else if (type == typeof(string))
            {
                if (filetype != null)
                {
                    ColumnType = DotNetProcOutputType.FilePath;
                    _info = new FilePathOutputInfo
                    {
                        file_types = filetype.Extensions.Split(new[] { ' ', ',' }).ToArray()
                    };
                }
                else
                {
                    ColumnType = DotNetProcOutputType.Text;
                    _info = new TextOutputInfo();
                }
            }
            else
            {
                // ColumnType keeps its default value here, and the InvalidOutputInfo marks the
                // column through Invalid.
                logger.LogMessage(LogSeverity.ERROR, $"The type of {info.DeclaringType.Name}.{info.Name} is not supported. Supported types are bool, bool?, double, double?, DateTime, DateTime?, string.");
                _info = new InvalidOutputInfo();
            }
            // Set after the branches, so invalid columns also carry the property name.
            _info.name = info.Name;
            var format = info.Attribute<DisplayFormatAttribute>()?.Format;
            if (format != null)
            {
                // Info types that do not implement I_info_display_format ignore the format, and
                // Format then returns null.
                if(_info is I_info_display_format fmt)   
                    fmt.display_format = format;
            }
            // Built after the display format is assigned, since Format reads it from _info.
            formatter = new ProcValueFormatter(Format, type);
        }

        ILogger logger => Output.Procedure.Module.logger;

        [JsonIgnore]
        public DotNetProcOutputInfo Output { get; }
        public string Name => _info.name;
        /// <summary>
        /// The row must be an instance of the type that declares the property.
        /// </summary>
        public object GetValue(object row) => prop.GetValue(row);
        public DotNetProcOutputType ColumnType { get; }

        public string Format => (_info as I_info_display_format)?.display_format;
        public string FormatValue(object value) => formatter.Format(value);

        public string[] FileTypes => (_info as I_info_file)?.file_types;

        [JsonIgnore]
        public bool Invalid => _info.invalid;
    }

    static class ReflectionUtils
    {
        /// <summary>
        /// Returns null for a missing reference-type attribute, which the constructor checks before
        /// use; inherited attributes are included by default.
        /// </summary>
        public static T Attribute<T>(this ICustomAttributeProvider t, bool inherit = true) => (t.GetCustomAttributes(typeof(T), inherit) as T[]).FirstOrDefault();
        public static T[] Attributes<T>(this ICustomAttributeProvider t, bool inherit = true) => t.GetCustomAttributes(typeof(T), inherit) as T[];
    }
}
