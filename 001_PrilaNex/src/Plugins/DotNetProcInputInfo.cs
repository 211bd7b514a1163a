/*
 * Describes one top-level input property of a procedure's inputs class and converts its value to
 * and from the string form used by the integration layer. The constructor classifies the property
 * type and its attributes into an InputType and a ProcedureInputInfo. For List<T> tables it also
 * builds a DotNetProcInputColumnInfo for each read/write property of T. SetInputValue parses a
 * JSON-style string into the property, and GetInputValue serializes it back; the table and
 * text-list shapes written by one are the shapes read by the other. Setups that are not supported
 * are logged and described by an InvalidInputInfo.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.Integration;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace PrilaNex.Plugins
{
    public class DotNetProcInputInfo
    {
        [JsonIgnore]
        internal ProcedureInputInfo _info;
        PropertyInfo prop;
        Type tableRowType;
        PropertyInfo dynamicOptionsProp;
        ProcValueFormatter formatter;

        public DotNetProcInputInfo(DotNetProcedureInfo procedure, PropertyInfo info, PropertyInfo dynOptPropInfo)
        {
            this.Procedure = procedure;
            this.prop = info;
            // Assigned before the type checks because the string and List<string> branches read
            // this field to fill in dynamic_options_name.
            this.dynamicOptionsProp = dynOptPropInfo;

            var propType = info.PropertyType;
            var fileTypeAttr = ReflectionUtils.Attribute<FileTypeAttribute>(info);
            var tableRowsAttr = ReflectionUtils.Attribute<TableRowsAttribute>(info);

            if (propType == typeof(bool?))
            {
                this.InputType = DotNetProcInputType.Boolean;
                this._info = new BooleanInputInfo();
            }
            else if (propType == typeof(double?))
            {
                this.InputType = DotNetProcInputType.Number;
                this._info = new NumberInputInfo();
            }
            else if (propType == typeof(DateTime?))
            {
                this.InputType = DotNetProcInputType.Date;
                this._info = new DateInputInfo();
            }
            else if (propType == typeof(string))
            {
                // A plain string becomes Text with at most one options source, chosen in this
                // priority: static options, then DbOptions, then a dynamic-options property.
                if (fileTypeAttr == null)
                {
                    this.InputType = DotNetProcInputType.Text;
                    var staticOptionsAttr = ReflectionUtils.Attribute<StaticTextOptionsAttribute>(info);
                    var dbOptionsAttr = ReflectionUtils.Attribute<DbOptionsAttribute>(info);
                    var dbInfo = new TextInputInfo();

                    if (staticOptionsAttr != null)
                    {
                        dbInfo.must_match_options = staticOptionsAttr.Validate;
                        dbInfo.static_options = staticOptionsAttr.Options;
                    }
                    else if (dbOptionsAttr != null)
                    {
                        dbInfo.must_match_options = dbOptionsAttr.Validate;
                        dbInfo.db_options = ToIntegrationInfo(dbOptionsAttr);
                    }
                    else if (dynamicOptionsProp != null)
                    {
                        dbInfo.dynamic_options_name = dynamicOptionsProp.Name;
                    }

                    this._info = dbInfo;
                }
                else
                {
                    this.InputType = DotNetProcInputType.FilePath;
                    var integrationInfo = new FilePathInputInfo();
                    integrationInfo.file_types = fileTypeAttr.Extensions.Split(' ', ',').ToArray();
                    this._info = integrationInfo;
                }
            }
            else if (propType == typeof(List<string>))
            {
                if (fileTypeAttr != null)
                {
                    this.InputType = DotNetProcInputType.FilePathList;
                    var integrationInfo = new FilePathsInputInfo();
                    integrationInfo.file_types = fileTypeAttr.Extensions.Split(' ', ',').ToArray();
                    this._info = integrationInfo;
                }
                else
                {
                    var staticOptionsAttr = ReflectionUtils.Attribute<StaticTextOptionsAttribute>(info);
                    var dbOptionsAttr = ReflectionUtils.Attribute<DbOptionsAttribute>(info);
                    // A List<string> without FileType needs some options source. Without one it is
                    // logged as invalid, and InputType keeps its default value.
                    if (staticOptionsAttr == null && dbOptionsAttr == null && dynamicOptionsProp == null)
                    {
                        logger.LogMessage(LogSeverity.Error, info.DeclaringType.Name + "." + info.Name + " should have a FileType, StaticTextOptions or DbOptions attribute or be targetted by a DynamicOptionsFor attribute because it has a List<string> type");
                        this._info = new InvalidInputInfo();
                    }
                    else
                    {
                        this.InputType = DotNetProcInputType.TextList;
                        var dbInfo = new TextListInputInfo();
                        this._info = dbInfo;

                        if (staticOptionsAttr != null)
                        {
                            dbInfo.must_match_options = staticOptionsAttr.Validate;
                            dbInfo.static_options = staticOptionsAttr.Options;
                        }
                        else if (dbOptionsAttr != null)
                        {
                            dbInfo.must_match_options = dbOptionsAttr.Validate;
                            dbInfo.db_options = ToIntegrationInfo(dbOptionsAttr);
                        }
                        else if (dynamicOptionsProp != null)
                        {
                            dbInfo.dynamic_options_name = dynamicOptionsProp.Name;
                        }
                    }
                }
            }
            else if(propType.IsGenericType && propType.GetGenericTypeDefinition() == typeof(List<>))
            {
                this.InputType = DotNetProcInputType.Table;
                this.tableRowType = propType.GenericTypeArguments[0];
                // DeserializeTable creates rows with Activator.CreateInstance, so the row type
                // needs a public parameterless constructor; GetConstructor(Type.EmptyTypes) only
                // finds public ones.
                if (tableRowType.IsClass && !tableRowType.IsAbstract && !tableRowType.IsPrimitive && tableRowType.GetConstructor(Type.EmptyTypes) != null)
                {
                    var integrationInfo = new TableInputInfo();
                    this.TableColumns = new List<DotNetProcInputColumnInfo>();
                    foreach (PropertyInfo p in tableRowType.GetProperties())
                    {
                        // Only properties that can be both read and written become columns. Column
                        // positions follow the order returned by GetProperties, and JSON cells are
                        // matched to columns by that position.
                        if (p.CanRead && p.CanWrite)
                        {
                            this.TableColumns.Add(new DotNetProcInputColumnInfo(this, p));
                        }
                    }

                    // Users can add and delete rows unless a TableRows attribute turns either one
                    // off.
                    integrationInfo.can_add_rows = tableRowsAttr != null ? tableRowsAttr.CanAdd : true;
                    integrationInfo.can_delete_rows = tableRowsAttr != null ? tableRowsAttr.CanDelete : true;


                    integrationInfo.columns = TableColumns.Select(c => c._info).ToArray();

                    // A single invalid column marks the whole table as invalid.
                    if (TableColumns.Any(c => c.Invalid))
                    {
                        integrationInfo.invalid = true;
                    }

                    this._info = integrationInfo;
                }
                else
                {
                    logger.LogMessage(LogSeverity.Error, "The list item type of " + info.DeclaringType.Name + "." + info.Name + " be a concrete class (reference type) with a public parameterless constructor");
                    this._info = new InvalidInputInfo();
                }
            }
            else
            {
                logger.LogMessage(LogSeverity.Error, "The type of " + info.DeclaringType.Name + "." + info.Name + " is not supported. Supported types are bool?, double?, DateTime?, string, List<string>, List<concrete_class>. Non-nullable types are not supported. Add a Required attribute if you do not want to allow null / blank / empty values");
                this._info = new InvalidInputInfo();
            }

            this._info.name = info.Name;
            this._info.required = ReflectionUtils.Attribute<RequiredAttribute>(info) != null;
            this._info.@readonly = ReflectionUtils.Attribute<ReadonlyAttribute>(info) != null;
            this._info.trigger_update = ReflectionUtils.Attribute<TriggerUpdateAttribute>(info) != null;

            var displayFormat = ReflectionUtils.Attribute<DisplayFormatAttribute>(info)?.Format;
            
            
            if (displayFormat != null)
            {
                var formatInfo = this._info as I_info_display_format;
                if (formatInfo != null)
                {
                    formatInfo.display_format = displayFormat;
                }
            }

            // A sample file name is only kept on info types that implement I_info_sample_file, and
            // it is stored as a one-element array.
            var sampleFileAttr =ReflectionUtils.Attribute<SampleFileAttribute>(info)?.SampleFileName;
          
            if(sampleFileAttr != null)
            {
                var sampleInfo = this._info as I_info_sample_file;
                if (sampleInfo != null)
                {
                    sampleInfo.sample_file_names = new string[] { sampleFileAttr};
                }
            }

            this.formatter = new ProcValueFormatter(this.Format, info.PropertyType);
        }

        ILogger logger => this.Procedure.Module.logger;

        [JsonIgnore]
        public DotNetProcedureInfo Procedure { get; }

        public string Name => _info.name;
        public DotNetProcInputType InputType { get; }
        /// <summary>
        /// An empty string, null or the literal "null" stores null. Numbers are parsed in the
        /// invariant culture, so "1.5" works and "1,5" throws. A Boolean must be exactly lowercase
        /// "true" or "false". Text and file paths arrive as JSON string literals, so "\"abc\""
        /// stores abc.
        /// </summary>
        public void SetInputValue(object inputs, string inputValue)
        {
            object value = null;
            if (!string.IsNullOrEmpty(inputValue) && inputValue != "null")
            {
                switch (this.InputType)
                {
                    case DotNetProcInputType.Date:
                        // Dates arrive as OLE Automation day numbers, e.g. "45000.5" is noon on
                        // that day, written as JSON numbers in the invariant culture.
                        value = DateTime.FromOADate(double.Parse(inputValue, CultureInfo.InvariantCulture));
                        break;
                    case DotNetProcInputType.Boolean:
                        value = inputValue == "true" ? true : (inputValue == "false" ? false : throw new FormatException("The value " + inputValue + " is not boolean"));
                        break;
                    case DotNetProcInputType.Number:
                        value = double.Parse(inputValue, CultureInfo.InvariantCulture);
                        break;
                    case DotNetProcInputType.Text:
                    case DotNetProcInputType.FilePath:
                        value = JsonConvert.DeserializeObject<string>(inputValue);
                        break;
                    case DotNetProcInputType.TextList:
                        // A text list arrives as a two-dimensional JSON array, and Cast<string>
                        // flattens it row by row, so [["a"],["b"]] becomes ["a","b"].
                        value = JsonConvert.DeserializeObject<string[,]>(inputValue).Cast<string>().ToList();
                        break;
                    case DotNetProcInputType.FilePathList:
                        // Accepts either a JSON array of paths or a single JSON string, which is
                        // wrapped in a one-element list.
                        if (inputValue.StartsWith("["))
                        {
                            value = JsonConvert.DeserializeObject<List<string>>(inputValue);
                        }
                        else
                        {
                            value = new List<string> { JsonConvert.DeserializeObject<string>(inputValue) };
                        }
                        break;
                    case DotNetProcInputType.Table:
                        value = DeserializeTable(inputValue);
                        break;
                        
                }
            }
            prop.SetValue(inputs, value);
        }

        /// <summary>
        /// Builds a List&lt;T&gt; of the property's type. The list stays empty when the value is
        /// not a non-empty JSON array. Each row's cells are assigned to columns by index.
        /// </summary>
        private object DeserializeTable(string value)
        {
            var rows = Activator.CreateInstance(prop.PropertyType) as System.Collections.IList;

            var array = JsonConvert.DeserializeObject(value) as JArray;
            if (array != null && array.Count > 0)
            {
                List<JToken> fileTableList = null;
                // Handles an alternate shape, [rowsArray, path, path, ...], used when the table
                // has a file-path column and the second element is not an array. The first element
                // holds the rows, and the paths after it are laid out one file column after
                // another.
                if (this.TableColumns.Any(c => c.ColumnType == DotNetProcInputType.FilePath) && array.Count > 1 && !(array[1] is JArray))
                {
                    //retrieve file list from outside the table
                    fileTableList = array.Skip(1).ToList();
                    array = array.First as JArray;
                }
                for (int i = 0; i < array.Count; i++)
                {
                    var row = Activator.CreateInstance(tableRowType);
                    int fileTableIndex = 0;
                    for (int col = 0; col < TableColumns.Count; col++)
                    {
                        // The positional cell is read even for file-path columns, so every row
                        // needs a cell for each column even when the file list replaces it.
                        var token = array[i][col];
                        if (TableColumns[col].ColumnType == DotNetProcInputType.FilePath && fileTableList != null)
                        {
                            //Column with file type will take values from the file list instead
                            token = fileTableList[fileTableIndex * array.Count + i];
                            fileTableIndex++;
                        }
                        TableColumns[col].SetValue(row, token);
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        /// <summary>
        /// Returns null for a null value and for every FilePathList. Other values become JSON that
        /// SetInputValue can read back: a string abc becomes "\"abc\"", and noon on a day becomes
        /// its day number plus .5.
        /// </summary>
        public string GetInputValue(object inputs)
        {
            var value = prop.GetValue(inputs);
            if (value == null || this.InputType == DotNetProcInputType.FilePathList) return null;
            switch (this.InputType)
            {
                case DotNetProcInputType.Date:
                    value = ((DateTime)value).ToOADate();
                    break;
                case DotNetProcInputType.TextList:
                    // Mirrors SetInputValue, which reads a two-dimensional array.
                    value = ((List<string>)value).Select(s => new[] { s }).ToArray();
                    break;
                case DotNetProcInputType.Table:
                    value = ListToArray(value);
                    break;
            }
            return JsonConvert.SerializeObject(value);
        }

        /// <summary>
        /// Each row becomes an object array whose positions match TableColumns, which is the same
        /// order DeserializeTable uses to read cells by index.
        /// </summary>
        private List<object[]> ListToArray(object value)
        {
            var list = value as System.Collections.IList;
            var rows = new List<object[]>();
            for (int i = 0; i < list.Count; i++)
            {
                var row = new object[TableColumns.Count];
                for (int col = 0; col < TableColumns.Count; col++)
                {
                    var columnInfo = TableColumns[col];
                    // File-path cells are left null in the output rows, matching the
                    // outside-the-table file list that DeserializeTable accepts. Dates are written
                    // as OLE Automation day numbers, which SetValue reads.
                    if (columnInfo.ColumnType != DotNetProcInputType.FilePath)
                    {
                        var cellValue = columnInfo.GetValue(list[i]);
                        row[col] = cellValue is DateTime d ? (object)d.ToOADate() : cellValue;
                    }
                }
                rows.Add(row);
            }
            return rows;
        }

        public bool IsNullable => !_info.required;

        public bool IsReadonly => _info.@readonly;

        public bool TriggerUpdate => _info.trigger_update;

        public string DynamicOptionsProperty => (_info as I_info_text_options)?.dynamic_options_name;

        /// <summary>
        /// Reads the options list from the same inputs object the procedure uses. Returns null when
        /// there is no options property or its value is not an IList&lt;string&gt;. An existing
        /// List&lt;string&gt; is returned as the same instance, and any other list is copied.
        /// </summary>
        public List<string> GetDynamicOptions(object inputs)
        {
            if (dynamicOptionsProp == null)
            {
                return null;
            }
            else
            {
                var value = dynamicOptionsProp.GetValue(inputs) as IList<string>;
                if (value == null)
                {
                    return null;
                }
                else
                {
                    return value as List<string> ?? value.ToList();
                }
            }
        }

        public string Format
        {
            get
            {
                // Falls back to an empty string rather than null, so the formatter built in the
                // constructor always receives a non-null format.
                return (_info as I_info_display_format)?.display_format ?? "";
            }
        }

        public string FormatValue(object value)
        {
            return this.formatter.Format(value);
        }

        public string[] FileTypes => (_info as I_info_sample_file)?.file_types;

        public string SampleFileName => (_info as I_info_sample_file)?.sample_file_names.FirstOrDefault();
        public List<DotNetProcInputColumnInfo> TableColumns { get; }
        [JsonIgnore]
        public bool Invalid => _info.invalid;

        /// <summary>
        /// Copies the DbOptions attribute fields into the integration form and maps the match type
        /// to a live_filter name. Any other match type throws NotImplementedException, which
        /// escapes from the constructor that called this.
        /// </summary>
        internal static DbOptions ToIntegrationInfo(DbOptionsAttribute attr)
        {
            var options = new DbOptions();
            options.connection_name = attr.ConnectionName;
            options.schema = attr.Schema;
            options.table = attr.Table;
            options.column = attr.Column;
            options.group_column = attr.GroupColumn;
            switch (attr.MatchType)
            {
                case DbCellPickerMatchType.Contains:
                    options.live_filter = "contains";
                    break;
                case DbCellPickerMatchType.Prefix:
                    options.live_filter = "prefix";
                    break;
                case DbCellPickerMatchType.WordPrefix:
                    options.live_filter = "word_prefix";
                    break;
                default:
                    throw new NotImplementedException();
            }

            return options;
        }

    }

}
