/*
 * Describes one column of a table-typed procedure input, built by reflection from one property of
 * the table's row class. The constructor maps the property's CLR type and attributes to a
 * ProcedureInputInfo subtype and a column type, and logs and records an InvalidInputInfo when the
 * type is unsupported. DotNetProcInputInfo creates one of these for each read/write property of
 * the row type. It then calls SetValue to fill row objects from JSON cells, and GetValue to read
 * cells back out. Logging goes through Input.Procedure.Module, so Input has to be set before any
 * branch can log.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Linq;
using System.Reflection;

namespace PrilaNex.Plugins
{
    public class DotNetProcInputColumnInfo
    {
        /// <summary>
        /// Metadata sent to the integration layer; the parent table gathers these objects into its
        /// columns array, so any change here shows up in the table description.
        /// </summary>
        [JsonIgnore]
        internal ProcedureInputInfo _info;
        PropertyInfo prop;
        PropertyInfo dynamicOptionsProp;
        ProcValueFormatter formatter;

        public DotNetProcInputColumnInfo(DotNetProcInputInfo input, PropertyInfo info)
        {
            // Set first because the logger property reads Input.Procedure.Module, and the
            // unsupported-type branch below logs through it.
            this.Input = input;
            this.prop = info;
            var propType = info.PropertyType;
            var fileTypeAttr = ReflectionUtils.Attribute<FileTypeAttribute>(info);

            // Types are compared exactly, so a non-nullable bool, double or DateTime, or an int,
            // falls through to the error branch and becomes an InvalidInputInfo.
            if (propType == typeof(bool?))
            {
                this.ColumnType = DotNetProcInputType.Boolean;
                this._info = new BooleanInputInfo();
            }
            else if (propType == typeof(double?))
            {
                this.ColumnType = DotNetProcInputType.Number;
                this._info = new NumberInputInfo();
            }
            else if (propType == typeof(DateTime?))
            {
                this.ColumnType = DotNetProcInputType.Date;
                this._info = new DateInputInfo();
            }
            else if (propType == typeof(string))
            {
                if (fileTypeAttr != null)
                {
                    this.ColumnType = DotNetProcInputType.FilePath;
                    var integrationInfo = new FilePathInputInfo();
                    // Split keeps empty entries, so "csv, txt" gives ["csv", "", "txt"], because
                    // the comma and the space are adjacent separators.
                    integrationInfo.file_types = fileTypeAttr.Extensions.Split(' ', ',').ToArray();
                    this._info = integrationInfo;
                }
                else
                {
                    this.ColumnType = DotNetProcInputType.Text;
                    var dbInfo = new TextInputInfo();
                    var staticOptionsAttr = ReflectionUtils.Attribute<StaticTextOptionsAttribute>(info);
                    var dbOptionsAttr = ReflectionUtils.Attribute<DbOptionsAttribute>(info);
                    // Static options win over DbOptions when a property has both; unlike top-level
                    // inputs, columns have no dynamic-options source.
                    if (staticOptionsAttr != null)
                    {
                        dbInfo.must_match_options = staticOptionsAttr.Validate;
                        dbInfo.static_options = staticOptionsAttr.Options;
                    }
                    else if (dbOptionsAttr != null)
                    {
                        dbInfo.must_match_options = dbOptionsAttr.Validate;
                        dbInfo.db_options = DotNetProcInputInfo.ToIntegrationInfo(dbOptionsAttr);
                    }

                    this._info = dbInfo;
                }
            }
            else
            {
                logger.LogMessage(LogSeverity.Error, "The type of " + info.DeclaringType.Name + "." + info.Name + " is not supported. Supported types are bool?, double?, DateTime?, string. Non-nullable types are not supported. Add a Required attribute if you do not want to allow null / blank / empty values");
                this._info = new InvalidInputInfo();
            }

            // These shared fields are set after the type branches so that they also land on an
            // InvalidInputInfo.
            this._info.name = info.Name;
            this._info.required = ReflectionUtils.Attribute<RequiredAttribute>(info) != null;
            this._info.@readonly = ReflectionUtils.Attribute<ReadonlyAttribute>(info) != null;
            this._info.trigger_update = ReflectionUtils.Attribute<TriggerUpdateAttribute>(info) != null;

            var displayFormat = ReflectionUtils.Attribute<DisplayFormatAttribute>(info)?.Format;
            if (displayFormat != null)
            {
                // A display format is only stored on info types that implement
                // I_info_display_format; on the others it is silently dropped.
                var formatInfo = this._info as I_info_display_format;
                if (formatInfo != null)
                {
                    formatInfo.display_format = displayFormat;
                }
            }

            // Built last because Format reads the display format that was just stored on _info.
            this.formatter = new ProcValueFormatter(this.Format, info.PropertyType);
        }

        ILogger logger => this.Input.Procedure.Module.logger;
        [JsonIgnore]
        public DotNetProcInputInfo Input { get; }

        public string Name => _info.name;
        /// <summary>
        /// Converts one JSON cell to the property's type. A JSON null stores null, and any token
        /// kind that does not match the column type throws FormatException. Dates accept integer or
        /// float OLE Automation day numbers, so 45000 gives midnight of that day and 45000.25 gives
        /// 6 AM.
        /// </summary>
        public void SetValue(object row, JToken token)
        {
            object value = null;
            if (token.Type != JTokenType.Null)
            {
                switch (this.ColumnType)
                {
                    case DotNetProcInputType.Date:
                        if(token.Type == JTokenType.Integer)
                        {
                            value = DateTime.FromOADate(token.Value<long>());
                        }
                        else if (token.Type == JTokenType.Float)
                        {
                            value = DateTime.FromOADate(token.Value<double>());
                        }
                        else
                        {
                            throw new FormatException(string.Format("Input value cannot be converted to {0}", ColumnType));
                        }
                        break;
                    case DotNetProcInputType.Boolean:
                        if (token.Type == JTokenType.Boolean)
                        {
                            value = token.Value<bool>();
                        }
                        else
                        {
                            throw new FormatException(string.Format("Input value cannot be converted to {0}", ColumnType));
                        }
                        break;
                    case DotNetProcInputType.Number:
                        if (token.Type == JTokenType.Integer)
                        {
                            // The cast to double is needed because the property is double?, and
                            // reflection cannot assign a boxed long to it.
                            value = (double) token.Value<long>();
                        }
                        else if (token.Type == JTokenType.Float)
                        {
                            value = token.Value<double>();
                        }
                        else
                        {
                            throw new FormatException(string.Format("Input value cannot be converted to {0}", ColumnType));
                        }
                        break;
                    case DotNetProcInputType.Text:
                    case DotNetProcInputType.FilePath:
                        if (token.Type == JTokenType.String)
                        {
                            value = token.Value<string>();
                        }
                        else
                        {
                            throw new FormatException(string.Format("Input value cannot be converted to {0}", ColumnType));
                        }
                        break;
                }
            }
            // Runs even for a null token, so the property ends up null rather than keeping
            // whatever value the row had before.
            prop.SetValue(row, value);
        }

        public object GetValue(object row)
        {
            return prop.GetValue(row);
        }

        public DotNetProcInputType ColumnType { get; }
        public string DynamicOptionsProperty => dynamicOptionsProp?.Name;
        /// <summary>
        /// Returns the file extensions only for file-path columns, because other info types do not
        /// implement I_info_sample_file.
        /// </summary>
        public string[] FileTypes => (_info as I_info_sample_file)?.file_types;

        /// <summary>
        /// A column accepts nulls unless it has the Required attribute.
        /// </summary>
        public bool IsNullable => !_info.required;

        public bool IsReadonly => _info.@readonly;

        public bool TriggerUpdate => _info.trigger_update;

        public string Format { get => (_info as I_info_display_format)?.display_format; }
        public string FormatValue(object value) => formatter.Format(value);
        [JsonIgnore]
        public bool Invalid => _info.invalid;

    }
}
