/*
 * Describes the typed outputs a procedure declares and turns each one into an ActivityOutput whose
 * Info is a serialized ActivityOutputInfo. Instances come from JSON through the
 * discriminated-union converter, which reads the "type" property and hands it to Create to pick
 * the subclass. ToActivityOutput shapes a single value, a variable-length row of file paths, or a
 * table with one header row. It takes each cell usage from ToCellUsage and optional display,
 * multiline and preformatted settings from the marker interfaces.
 */
using System.Linq;
using System.Web;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.Integration
{
    [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcedureOutputInfo, string>), "type", nameof(Create))]
    public abstract class ProcedureOutputInfo
    {
        /// <summary>
        /// Order int.MinValue writes the type discriminator before every other property.
        /// </summary>
        [JsonProperty(Order = int.MinValue)]
        public readonly string type;

        protected ProcedureOutputInfo(string type)
        {
            this.type = type;
        }

        public static ProcedureOutputInfo Create(string type)
        {
            // Unknown type names, including "invalid", throw NotImplementedException; Create never
            // produces an InvalidOutputInfo.
            switch (type)
            {
                case "number":
                    return new NumberOutputInfo();
                case "integer":
                    return new IntegerOutputInfo();
                case "date":
                    return new DateOutputInfo();
                case "time":
                    return new TimeOutputInfo();
                case "boolean":
                    return new BooleanOutputInfo();
                case "text":
                    return new TextOutputInfo();
                case "filepath":
                    return new FilePathOutputInfo();
                case "filepaths":
                    return new FilePathsOutputInfo();
                case "table":
                    return new TableOutputInfo();
                default:
                    throw new System.NotImplementedException();
            }
        }

        public string name { get; set; }

        public string label { get; set; }

        public string tooltip { get; set; }

        /// <summary>
        /// Set true by InvalidOutputInfo; ToActivityOutput does not read it.
        /// </summary>
        public bool invalid{ get; set; }

        internal ActivityOutput ToActivityOutput()
        {
            var isTable = this is TableOutputInfo;
            // File-path lists bypass ToCellUsage, which throws for them, and are shaped as a
            // variable-length row.
            var isFilePaths = this is FilePathsOutputInfo;
            object[,] colHeaders = null;
            ProcedureOutputInfo[] columns = null;
            // columns must be set for a table because its Length is read; the single header row
            // holds each column's name.
            if (isTable)
            {
                columns = ((TableOutputInfo)this).columns;
                colHeaders = new object[1, columns.Length];
                for (int i = 0; i < columns.Length; i++)
                {
                    colHeaders[0, i] = columns[i].name;
                }
            }

            // Example: a table with a date column "d" and a number column "n" formatted "0.00"
            // gives usages [dateAtMidnight, number], formats [null, "0.00"] and headers [["d",
            // "n"]]. A nested table or file-path-list column throws in ToCellUsage.
            var usages = isTable ? columns.Select(c => c.ToCellUsage()).ToArray() : new[] {isFilePaths ? CellValueUsage.filepath : ToCellUsage()};
            var formats = isTable ? columns.Select(c => (c as I_info_display_format)?.display_format).ToArray() : new[] {(this as I_info_display_format)?.display_format};
            // Multiline and Preformatted stay null for types without those interfaces. SqlNames is
            // an array of nulls, one per usage.
            return new ActivityOutput
            {
                Name = this.name,
                Info = JsonConvert.SerializeObject(new ActivityOutputInfo
                {
                    Name = this.name,
                    Description = "",
                    RangeType = isFilePaths ? RangeType.row : isTable ? RangeType.table : RangeType.single,
                    RowsVariable = isFilePaths || isTable,
                    ColsVariable = false,
                    HeaderRows = isTable ? 1 : 0,
                    HeaderCols = 0,
                    RowHeaderValues = null,
                    ColumnHeaderValues = colHeaders,
                    CellUsages = usages,
                    SqlNames = new string[usages.Length],
                    SampleFilePath = null,
                    DisplayFormats = formats,
                    Label = label,
                    Tooltip = tooltip,
                    Multiline = (this as I_info_multiline)?.multiline,
                    Preformatted = (this as I_info_preformatted)?.preformatted,
                })
            };
        }

        /// <summary>
        /// Integer shares the number usage. Number is tested after Date and Boolean, but none of these
        /// types inherit from one another, so the order does not change the result.
        /// </summary>
        private CellValueUsage ToCellUsage()
        {
            if (this is DateOutputInfo) return CellValueUsage.dateAtMidnight;
            if (this is BooleanOutputInfo) return CellValueUsage.boolean;
            if (this is NumberOutputInfo) return CellValueUsage.number;
            if (this is IntegerOutputInfo) return CellValueUsage.number;
            if (this is TextOutputInfo) return CellValueUsage.text;
            if (this is FilePathOutputInfo) return CellValueUsage.filepath;
            if (this is TimeOutputInfo) return CellValueUsage.hhmmss;
            // Reached only for a table or file-path-list column inside a table. A lone
            // FilePathsOutputInfo never calls this, and InvalidOutputInfo falls through to
            // NotImplementedException.
            if (this is FilePathsOutputInfo || this is TableOutputInfo) throw new System.InvalidOperationException();
            throw new System.NotImplementedException();
        }
    }

    public class NumberOutputInfo : ProcedureOutputInfo, I_info_display_format
    {
        public NumberOutputInfo() : base("number")
        {
        }

        /// <summary>
        /// ToActivityOutput reads this through I_info_display_format and copies it into
        /// DisplayFormats.
        /// </summary>
        public string display_format { get; set; }
    }

    public class IntegerOutputInfo : ProcedureOutputInfo, I_info_display_format
    {
        public IntegerOutputInfo() : base("integer")
        {
        }

        public string display_format { get; set; }
    }

    public class BooleanOutputInfo : ProcedureOutputInfo
    {
        public BooleanOutputInfo() : base("boolean")
        {
        }
    }

    public class DateOutputInfo : ProcedureOutputInfo
    {
        public DateOutputInfo() : base("date")
        {
        }
    }

    public class TimeOutputInfo : ProcedureOutputInfo
    {
        public TimeOutputInfo() : base("time")
        {
        }
    }

    public class TextOutputInfo : ProcedureOutputInfo, I_info_multiline, I_info_preformatted
    {
        public TextOutputInfo() : base("text")
        {
        }

        public bool multiline { get; set; }
        public bool preformatted { get; set; }
    }

    public class FilePathOutputInfo : ProcedureOutputInfo
    {
        public FilePathOutputInfo() : base("filepath")
        {
        }

        public string[] file_types { get; set; }
    }

    public class FilePathsOutputInfo : ProcedureOutputInfo
    {
        public FilePathsOutputInfo() : base("filepaths")
        {
        }

        public string[] file_types { get; set; }
    }

    public class TableOutputInfo : ProcedureOutputInfo
    {
        public TableOutputInfo() : base("table")
        {
        }

        /// <summary>
        /// Each column is itself an output info; ToActivityOutput accepts only scalar kinds here,
        /// and nested tables or file-path lists throw.
        /// </summary>
        public ProcedureOutputInfo[] columns { get; set; }
    }

    class InvalidOutputInfo : ProcedureOutputInfo
    {
        public InvalidOutputInfo() : base("invalid")
        {
            // Calling ToActivityOutput on this instance throws NotImplementedException from
            // ToCellUsage.
            this.invalid = true;
        }
    }
}
