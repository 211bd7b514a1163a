/*
 * Describes one output property of a procedure's outputs class so the integration layer knows its
 * kind and display format. The constructor classifies the property type. Unlike inputs, it also
 * accepts non-nullable bool, double and DateTime, and only readable properties are needed for
 * table columns. Table rows are turned into DotNetProcOutputColumnInfo entries, and any invalid
 * column marks the whole table as invalid. GetValue returns the raw property value, and
 * FormatValue renders it using the display format.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;


namespace PrilaNex.Plugins
{
    public class DotNetProcOutputInfo
    {
        [JsonIgnore]
        internal ProcedureOutputInfo _info;
        PropertyInfo prop;
        Type tableRowType;
        private ProcValueFormatter formatter;

        public DotNetProcOutputInfo(DotNetProcedureInfo procedure, PropertyInfo info)
        {
            this.Procedure = procedure;
            this.prop = info;

            var propType = info.PropertyType;
            var fileTypeAttr = ReflectionUtils.Attribute<FileTypeAttribute>(info);

            // Both nullable and non-nullable types are accepted here because output values are
            // only read, never assigned from parsed input.
            if (propType == typeof(bool) || propType == typeof(bool?))
            {
                this.OutputType = DotNetProcOutputType.Boolean;
                this._info = new BooleanOutputInfo();
            }
            else if (propType == typeof(double) || propType == typeof(double?))
            {
                this.OutputType = DotNetProcOutputType.Number;
                this._info = new NumberOutputInfo();
            }
            else if (propType == typeof(DateTime) || propType == typeof(DateTime?))
            {
                this.OutputType = DotNetProcOutputType.Date;
                this._info = new DateOutputInfo();
            }
            else if (propType == typeof(string))
            {
                if (fileTypeAttr == null)
                {
                    this.OutputType = DotNetProcOutputType.Text;
                    this._info = new TextOutputInfo();
                }
                else
                {
                    this.OutputType = DotNetProcOutputType.FilePath;
                    var integrationInfo = new FilePathOutputInfo();
                    integrationInfo.file_types = fileTypeAttr.Extensions.Split(' ', ',').ToArray();
                    this._info = integrationInfo;
                }
            }
            else if (propType == typeof(List<string>))
            {
                // A List<string> output is only supported as a list of file paths; there is no
                // text-list output.
                if (fileTypeAttr != null)
                {
                    this.OutputType = DotNetProcOutputType.FilePathList;
                    var integrationInfo = new FilePathsOutputInfo();
                    integrationInfo.file_types = fileTypeAttr.Extensions.Split(' ', ',').ToArray();
                    this._info = integrationInfo;
                }
                else
                {
                    logger.LogMessage(LogSeverity.Error, info.DeclaringType.Name + "." + info.Name + " should have a FileType attribute because it has a List<string> type");
                    this._info = new InvalidOutputInfo();
                }

            }
            else if (propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(List<>))
            {
                this.OutputType = DotNetProcOutputType.Table;
                this.tableRowType = propType.GenericTypeArguments[0];
                var integrationInfo = new TableOutputInfo();

                // Only class and non-abstract are checked, since output rows are only read and
                // never created by this code.
                if (tableRowType.IsClass && !tableRowType.IsAbstract && !tableRowType.IsPrimitive)
                {
                    this.TableColumns = new List<DotNetProcOutputColumnInfo>();
                    foreach (PropertyInfo p in tableRowType.GetProperties())
                    {
                        // A readable property is enough to become an output column, and columns
                        // follow the order returned by GetProperties.
                        if (p.CanRead)
                        {
                            this.TableColumns.Add(new DotNetProcOutputColumnInfo(this, p));
                        }
                    }

                    integrationInfo.columns = TableColumns.Select(c => c._info).ToArray();

                    if (TableColumns.Any(c => c.Invalid))
                    {
                        integrationInfo.invalid = true;
                    }

                    this._info = integrationInfo;
                }
                else
                {
                    logger.LogMessage(LogSeverity.Error, "The list item type of " + info.DeclaringType.Name + "." + info.Name + " be a concrete class (reference type) with a public parameterless constructor");
                    this._info = new InvalidOutputInfo();
                }
            }
            else
            {
                logger.LogMessage(LogSeverity.Error, "The type of " + info.DeclaringType.Name + "." + info.Name + " is not supported. Supported types are bool, double, DateTime, string, List<string>, List<concrete_class>");
                this._info = new InvalidOutputInfo();
            }

            // The name is set on every branch, including invalid ones. Outputs have no required,
            // readonly or trigger-update flags.
            this._info.name = info.Name;
            var displayFormat = ReflectionUtils.Attribute<DisplayFormatAttribute>(info)?.Format;
            if (displayFormat != null)
            {
                var formatInfo = this._info as I_info_display_format;
                if (formatInfo != null)
                {
                    formatInfo.display_format = displayFormat;
                }
            }

            this.formatter = new ProcValueFormatter(Format, info.PropertyType);
        }

        ILogger logger => this.Procedure.Module.logger;

        [JsonIgnore]
        public DotNetProcedureInfo Procedure { get; }
        public string Name => _info.name;
        /// <summary>
        /// Returns the raw property value with no conversion, unlike GetInputValue on inputs;
        /// callers use FormatValue for display text.
        /// </summary>
        public object GetValue(object outputs)
        {
            return prop.GetValue(outputs);
        }

        public DotNetProcOutputType OutputType { get; }

        /// <summary>
        /// Reads file types through I_info_file, while the input classes read them through
        /// I_info_sample_file.
        /// </summary>
        public string[] FileTypes => (_info as I_info_file)?.file_types;

        /// <summary>
        /// Returns null when no display format applies, whereas the input-side Format returns an
        /// empty string instead.
        /// </summary>
        public string Format { get => (_info as I_info_display_format)?.display_format; }
        public string FormatValue(object value) => this.formatter.Format(value);
        public List<DotNetProcOutputColumnInfo> TableColumns { get; }
        [JsonIgnore]
        public bool Invalid => _info.invalid;
    }
}
