/*
 * Describes the inputs of an external procedure as a JSON union of typed input classes and turns
 * each input into an ActivityInput whose Info is the serialized JSON of an ActivityInputInfo.
 * ToActivityInput builds parallel per-cell arrays, with one entry for a scalar or one per column
 * for a table. It uses ToCellUsage for value kinds and ToPicker for option lists, then adjusts row
 * handling for tables. Optional features are found by casting to interfaces such as
 * I_info_display_format, I_info_placeholder and I_info_sample_file, so a property is carried over
 * only for classes that implement the matching interface.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using PrilaNex.AppModel;

namespace PrilaNex.Integration
{
    /// <summary>
    /// Same converter as the widget classes, given the "type" field and the Create factory.
    /// </summary>
    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcedureInputInfo, string>), "type", "Create")]
    public abstract class ProcedureInputInfo
    {
        /// <summary>
        /// Readonly and set only by the constructor, so each subclass fixes its own key. Order
        /// int.MinValue writes it first.
        /// </summary>
        [JsonProperty(Order = int.MinValue)]
        public readonly string type;

        protected ProcedureInputInfo(string type)
        {
            this.type = type;
        }

        /// <summary>
        /// Keys are the lowercase strings that each subclass passes to the base constructor, such
        /// as "textlist" for TextListInputInfo. "invalid" has no case, so InvalidInputInfo is only
        /// created in code. An unknown key throws NotImplementedException with no message.
        /// </summary>
        public static ProcedureInputInfo Create(string type)
        {
            switch (type)
            {
                case "number": return new NumberInputInfo();
                case "integer": return new IntegerInputInfo();
                case "date": return new DateInputInfo();
                case "time": return new TimeInputInfo();
                case "boolean": return new BooleanInputInfo();
                case "text": return new TextInputInfo();
                case "textlist": return new TextListInputInfo();
                case "filepath": return new FilePathInputInfo();
                case "filepaths": return new FilePathsInputInfo();
                case "table": return new TableInputInfo();
                default:
                    throw new NotImplementedException();
            }
        }

        public string name { get; set; }
        public bool required { get; set; }
        public bool @readonly { get; set; }
        public bool trigger_update { get; set; }
        public string label { get; set; }
        public string tooltip { get; set; }
        public bool invalid { get; set; }


        /// <summary>
        /// Builds every array with the same length, one entry per cell column: a table with three
        /// columns yields three usages, three Blanks flags, three specifications, three pickers and
        /// three display formats, while any other input yields one of each. Table columns are
        /// converted through their own ToCellUsage and ToPicker, so a column that is itself a table
        /// or filepaths input throws.
        /// </summary>
        internal ActivityInput ToActivityInput(bool requiresInitialization)
        {
            TableInputInfo table = this as TableInputInfo;
            bool isTable = table != null;
            bool isFileList = this is FilePathsInputInfo;
            bool isTextList = this is TextListInputInfo;

            // Only tables get a header row built from column names. For columns named "Qty" and
            // "Price", the result is a 1×2 array {"Qty", "Price"}.
            object[,] columnHeaderValues = null;
            if (isTable)
            {
                var cols = ((TableInputInfo)this).columns;
                columnHeaderValues = new object[1, cols.Length];
                for (int c = 0; c < cols.Length; c++)
                {
                    columnHeaderValues[0, c] = cols[c].name;
                }
            }

            // FilePathsInputInfo is mapped straight to FilePath here because its own ToCellUsage
            // throws. A table with a text column and an integer column gives [Text, Number].
            CellValueUsage[] cellUsages = isTable
                            ? ((TableInputInfo)this).columns.Select(c => c.ToCellUsage()).ToArray() 
                            : new[] { isFileList? CellValueUsage.FilePath : ToCellUsage() };
            // Inverts required, so a required column gives false and an optional column gives
            // true.
            bool[] nonMandatory = isTable ? ((TableInputInfo)this).columns.Select(c => !c.required).ToArray() : new[] { !this.required };
            // For a column, readonly wins over trigger_update. A scalar input never gets
            // TriggersUpdate here; its trigger_update goes into ValSheetName instead.
            ActivityInputSpecification[] specs = isTable
                ? ((TableInputInfo)this).columns.Select(c => c.@readonly ? ActivityInputSpecification.Readonly : c.trigger_update ? ActivityInputSpecification.TriggersUpdate : ActivityInputSpecification.None).ToArray()
                : new[] { this.@readonly ? ActivityInputSpecification.Readonly : ActivityInputSpecification.None };
            // Table columns always pass false for isCheckboxList, while a text list passes true,
            // so a text list's static options never get the wildcard entry.
            var pickers = isTable
                ? ((TableInputInfo)this).columns.Select(c => ToPicker(c as I_info_text_options, false)).ToArray()
                : new[] { ToPicker(this as I_info_text_options, isTextList) };
            // A text list gets a 1×1 header holding its own name, although HeaderRows is still set
            // to 0 for it below.
            if (isTextList)
            {
                columnHeaderValues = new object[1, 1];
                columnHeaderValues[0, 0] = name;
            }
            string[] displayFormats = isTable 
                ? ((TableInputInfo)this).columns.Select(c => (c as I_info_display_format)?.display_format).ToArray()
                : new[] { (this as I_info_display_format)?.display_format };
            // Joins the sample names and the file types with "|". For samples {"a.csv", "b.csv"}
            // and types {".csv"}, the result is "a.csv|b.csv|.csv". An empty sample array counts
            // as no samples. An empty file_types array joins to "", not null, so it gives "" alone
            // or the samples followed by a trailing "|".
            string sampleFilePath = null;
            if (this is I_info_sample_file)
            {
                var sample = (I_info_sample_file)this;
                string samples = sample.sample_file_names?.Length > 0 ? string.Join("|", sample.sample_file_names) : null;
                string types = sample.file_types != null ? string.Join("|", sample.file_types) : null;
                if (types == null)
                    sampleFilePath = samples;
                else
                {
                    if (samples == null)
                        sampleFilePath = types;
                    else
                        sampleFilePath = samples + "|" + types;
                }
            }

            // RangeType is ColumnList for filepaths, Grid for tables and text lists, and Scalar
            // for all other inputs. ValSheetName keeps only the non-empty flags: both set gives
            // "TriggerUpdate,RequiresInitialization", one set gives just that flag, and neither
            // gives "".
            var inputInfo = new ActivityInputInfo
            {
                Name = this.name,
                Description = "",
                RangeType = isFileList ? RangeType.ColumnList : isTable||isTextList ? RangeType.Grid : RangeType.Scalar,
                RowsVariable = isFileList || isTextList,
                ColsVariable = false,
                HeaderRows = isTable ? 1 : 0,
                HeaderCols = 0,
                RowHeaderValues = null,
                ColumnHeaderValues = columnHeaderValues,
                CellUsages = cellUsages,
                SqlNames = new string[cellUsages.Length],
                SampleFilePath = sampleFilePath,
                DisplayFormats = displayFormats,
                Pickers = pickers,
                Blanks = nonMandatory,
                ValSheetName = string.Join(",", new List<string>()
                {
                    trigger_update ? "TriggerUpdate" : "",
                    requiresInitialization ? "RequiresInitialization" : ""
                }.Where(s=>!string.IsNullOrEmpty(s))),

                AllowDefaultValue = false,
                Specifications = specs,
                Display = isTextList ? ActivityInputDisplayMode.Table : ActivityInputDisplayMode.Default,
                Label = this.label,
                Tooltip = this.tooltip,
                // Extended activity input
                Placeholder = (this as I_info_placeholder)?.placeholder,
                Multiline = (this as I_info_multiline)?.multiline
            };
            // Overrides the RowsVariable value from the initializer for tables: rows are variable
            // only when adding or deleting is allowed.
            if (isTable)
            {
                if (table.can_add_rows || table.can_delete_rows)
                {
                    // Dynamic rows
                    inputInfo.RowsVariable = true;

                    // Add-only sets CanDeleteRows to false and delete-only sets it to true. When
                    // both are allowed, CanDeleteRows is left at its default.
                    if (table.can_add_rows && (!table.can_delete_rows))
                        inputInfo.CanDeleteRows = false;
                    else if ((!table.can_add_rows) && table.can_delete_rows)
                        inputInfo.CanDeleteRows = true;
                }
                else
                {
                    inputInfo.RowsVariable = false;
                }
            }
            // The whole description travels as a JSON string in Info, so changing a property of
            // ActivityInputInfo changes that JSON.
            var input = new ActivityInput()
            {
                Name = name,
                Info = Newtonsoft.Json.JsonConvert.SerializeObject(inputInfo),
            };
            return input;
        }

        /// <summary>
        /// Integer inputs are numbers too. A table column of the table or filepaths kind throws.
        /// </summary>
        private CellValueUsage ToCellUsage()
        {
            // Tests the concrete type. Number and integer both give Number, and text and textlist
            // both give Text. Any subclass not listed, such as InvalidInputInfo, reaches
            // NotImplementedException.
            if (this is DateInputInfo)
                return CellValueUsage.Date;
            else if (this is TimeInputInfo)
                return CellValueUsage.Time;
            else if (this is BooleanInputInfo)
                return CellValueUsage.Bool;
            else if (this is NumberInputInfo || this is IntegerInputInfo)
                return CellValueUsage.Number;
            else if (this is TextInputInfo)
                return CellValueUsage.Text;
            else if (this is TextListInputInfo)
                return CellValueUsage.Text;
            else if (this is FilePathInputInfo)
                return CellValueUsage.FilePath;
            else if (this is FilePathsInputInfo || this is TableInputInfo)
                throw new InvalidOperationException();
            else throw new NotImplementedException();
        }

        /// <summary>
        /// Uses the first option source that is set, in this order: static options, database
        /// options, options provider name, then dynamic options name. It returns null when options
        /// is null or no source is set. Returns a string array, a DbCellPickerInfo or a
        /// WbCellPickerInfo.
        /// </summary>
        private static object ToPicker(I_info_text_options options, bool isCheckboxList)
        {
            if (options == null)
                return null;
            if (options.static_options != null)
            {
                if (options.must_match_options || isCheckboxList)
                    return options.static_options;
                else
                {
                    // When options need not match and the input is not a checkbox list, prepends
                    // "*": {"A", "B"} becomes {"*", "A", "B"}.
                    var withWildcard = new string[options.static_options.Length+1];
                    withWildcard[0] = "*";
                    options.static_options.CopyTo(withWildcard, 1);
                    return withWildcard;
                }
            }
            // PreventOtherValues takes its value from must_match_options, and live_filter is
            // converted to a match type.
            if (options.db_options != null)
            {
                var dbOptions = options.db_options;
                return new DbCellPickerInfo()
                {
                    ConnectionName = dbOptions.connection_name,
                    Schema = dbOptions.schema,
                    Table = dbOptions.table,
                    Column = dbOptions.column,
                    GroupColumn = dbOptions.group_column,
                    MatchType = LiveFilterTextToMatchType(dbOptions.live_filter),
                    PreventOtherValues = options.must_match_options,
                };
            }
            if (!string.IsNullOrEmpty(options.options_provider_name))
            {
                // We'll use the Table field to embed the options_provider_name, prefixed by Schema===extapp:
                return new DbCellPickerInfo()
                {
                    ConnectionName = "",
                    Schema = "extapp:",
                    Table = options.options_provider_name,
                    Column = "",
                    PreventOtherValues = options.must_match_options,
                };

            }
            // Only the sheet name carries information; Row, Col and Height are all 0.
            if (!string.IsNullOrEmpty(options.dynamic_options_name))
            {
                return new WbCellPickerInfo()
                {
                    SheetName = options.dynamic_options_name,
                    Row = 0,
                    Col = 0,
                    Height = 0,
                };
            }
            return null;
        }

        /// <summary>
        /// Null or empty gives StartsWith. Otherwise underscores are removed and the text is parsed
        /// as an enum name, ignoring case, so "starts_with" becomes "startswith", which parses as
        /// StartsWith. A text that names no member makes Enum.Parse throw ArgumentException.
        /// </summary>
        internal static DbCellPickerMatchType LiveFilterTextToMatchType(string live_filter)
        {
            if (String.IsNullOrEmpty(live_filter))
                return DbCellPickerMatchType.StartsWith;
            return (DbCellPickerMatchType)Enum.Parse(typeof(DbCellPickerMatchType), live_filter.Replace("_",""), true);
        }
    }

    public class NumberInputInfo : ProcedureInputInfo, I_info_display_format, I_info_placeholder
    {
        public NumberInputInfo() : base("number") { }
        public string placeholder { get; set; }
        public string display_format { get; set; }
    }

    public class IntegerInputInfo : ProcedureInputInfo, I_info_display_format, I_info_placeholder
    {
        public IntegerInputInfo() : base("integer") { }
        public string placeholder { get; set; }
        public string display_format { get; set; }
    }

    public class DateInputInfo : ProcedureInputInfo
    {
        public DateInputInfo() : base("date") { }
    }

    public class TimeInputInfo : ProcedureInputInfo
    {
        public TimeInputInfo() : base("time") { }
    }

    public class BooleanInputInfo : ProcedureInputInfo
    {
        public BooleanInputInfo() : base("boolean") { }
    }

    public class FilePathInputInfo : ProcedureInputInfo, I_info_sample_file
    {
        public FilePathInputInfo() : base("filepath") { }
        public string[] file_types { get; set; }
        public string[] sample_file_names { get; set; }
    }

    public class FilePathsInputInfo : ProcedureInputInfo, I_info_sample_file
    {
        public FilePathsInputInfo() : base("filepaths") { }
        public string[] file_types { get; set; }
        public string[] sample_file_names { get; set; }
    }

    /// <summary>
    /// columns is itself a list of ProcedureInputInfo, and ToActivityInput turns each entry into
    /// one cell column.
    /// </summary>
    public class TableInputInfo : ProcedureInputInfo
    {
        public TableInputInfo() : base("table") { }
        public bool can_add_rows { get; set; }
        public bool can_delete_rows { get; set; }
        public ProcedureInputInfo[] columns { get; set; }
    }

    public class DbOptions
    {
        public string connection_name { get; set; }
        public string schema { get; set; }
        public string table { get; set; }
        public string column { get; set; }
        public string group_column { get; set; }
        public string live_filter { get; set; }
    }

    /// <summary>
    /// The only input class that implements I_info_multiline, so it alone supplies Multiline. Every
    /// other input gives null.
    /// </summary>
    public class TextInputInfo : ProcedureInputInfo, I_info_text_options, I_info_placeholder, I_info_multiline
    {
        public TextInputInfo() : base("text") { }
        public string placeholder { get; set; }
        public bool multiline { get; set; }
        public bool must_match_options { get; set; }
        public string[] static_options { get; set; }
        public DbOptions db_options { get; set; }
        public string options_provider_name { get; set; }
        public Dictionary<string, string> options_provider_mappings { get; set; }
        public string dynamic_options_name { get; set; }
    }

    public class TextListInputInfo : ProcedureInputInfo, I_info_text_options
    {
        public TextListInputInfo() : base("textlist") { }
        public bool must_match_options { get; set; }
        public string[] static_options { get; set; }
        public DbOptions db_options { get; set; }
        public string options_provider_name { get; set; }
        public Dictionary<string, string> options_provider_mappings { get; set; }
        public string dynamic_options_name { get; set; }
    }

    /// <summary>
    /// Flags itself invalid in the constructor. Its type "invalid" has no case in Create, and
    /// ToCellUsage throws NotImplementedException for it.
    /// </summary>
    internal class InvalidInputInfo : ProcedureInputInfo
    {
        public InvalidInputInfo() : base("invalid") { invalid = true; }
    }
}
