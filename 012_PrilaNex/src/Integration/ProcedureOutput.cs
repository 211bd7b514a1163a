/*
 * Describes a procedure's declared outputs as a JSON family whose subclass is chosen by the type
 * string through Create. ToActivityOutput converts each into an ActivityOutput whose Info holds a
 * serialized ActivityOutputInfo. It derives range type, header row, cell usages and display
 * formats from the concrete subclass and the optional display-format, multiline and preformatted
 * interfaces. A table yields one cell usage per column, a file path list a variable-row file
 * range, and any other type a single cell.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using PrilaNex.AppModel;

namespace PrilaNex.Integration
{
  [JsonConverter(typeof(CSharpDiscUnionJsonConverter<ProcedureOutputInfo, string>), "type", "Create")]
  public abstract class ProcedureOutputInfo
  {
    /// <summary>
    /// Order int.MinValue puts type first when serialized; being readonly, it is set only through
    /// each subclass's constructor.
    /// </summary>
    [JsonProperty(Order = int.MinValue)] public readonly string type;

    protected ProcedureOutputInfo(string type) => this.type = type;

    public static ProcedureOutputInfo Create(string type)
    {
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
          // Unknown names, "invalid" among them, throw instead of producing InvalidOutputInfo.
          throw new NotImplementedException();
      }
    }

    public string name { set; get; }
    public string label { set; get; }
    public string tooltip { set; get; }
    public bool invalid { set; get; }

    internal ActivityOutput ToActivityOutput()
    {
      object[,] columnHeaderValues = null;
      bool isTable = this is TableOutputInfo;
      bool isFilePaths = this is FilePathsOutputInfo;
      if (isTable)
      {
        var tListInfo = (TableOutputInfo) this;
        var columns = tListInfo.columns;
        // Example: columns named a and b give a 1×2 header array {a, b}, HeaderRows 1, and one
        // cell usage and display format per column.
        columnHeaderValues = new object[1, columns.Length];
        for (int i = 0; i < columns.Length; i++)
          columnHeaderValues[0, i] = columns[i].name;
      }

      // A table column that is itself a table or a filepaths output makes ToCellUsage throw.
      var actualOutputs = isTable
        ? ((TableOutputInfo) this).columns.Select(c => c.ToCellUsage()).ToArray()
        : new[] {isFilePaths ? CellValueUsage.filepath : ToCellUsage()};

      // Outputs without a display format contribute null entries.
      var actualOutputFormats = isTable
        ? ((TableOutputInfo) this).columns.Select(c => (c as I_info_display_format)?.display_format).ToArray()
        : new[] {(this as I_info_display_format)?.display_format};

      var ao = new ActivityOutput {Name = name};
      // Rows vary for tables and file path lists while columns never do; SqlNames gets one null
      // entry per cell usage.
      ao.Info = JsonConvert.SerializeObject(new ActivityOutputInfo
      {
        Name = name,
        Description = "",
        RangeType = isFilePaths ? RangeType.File : isTable ? RangeType.Table : RangeType.Cell,
        RowsVariable = isFilePaths || isTable,
        ColsVariable = false,
        HeaderRows = isTable ? 1 : 0,
        HeaderCols = 0,
        RowHeaderValues = null,
        ColumnHeaderValues = columnHeaderValues,
        CellUsages = actualOutputs,
        SqlNames = new string[actualOutputs.Length],
        SampleFilePath = null,
        DisplayFormats = actualOutputFormats,
        Label = label,
        Tooltip = tooltip,
        Multiline = (this as I_info_multiline)?.multiline,
        Preformatted = (this as I_info_preformatted)?.preformatted
      });

      return ao;
    }

    private CellValueUsage ToCellUsage()
    {
      if (this is DateOutputInfo)
        return CellValueUsage.date;
      if (this is BooleanOutputInfo)
        return CellValueUsage.boolean;
      if (this is NumberOutputInfo || this is IntegerOutputInfo)
        return CellValueUsage.number;
      if (this is TextOutputInfo)
        return CellValueUsage.text;
      if (this is FilePathOutputInfo)
        return CellValueUsage.filepath;
      // Time values have no dedicated usage and are mapped to a custom expression.
      if (this is TimeOutputInfo)
        return CellValueUsage.customexpression;
      // Multi-value types have no single cell usage; ToActivityOutput handles them before it would
      // call this.
      if (this is FilePathsOutputInfo || this is TableOutputInfo)
        throw new InvalidOperationException();
      throw new NotImplementedException();
    }
  }

  
  public class NumberOutputInfo : ProcedureOutputInfo, I_info_display_format
  {
    public NumberOutputInfo() : base("number")
    {
    }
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
    public bool multiline { set; get; }
    public bool preformatted { set; get; }
  }

  public class FilePathOutputInfo : ProcedureOutputInfo
  {
    public FilePathOutputInfo() : base("filepath")
    {
    }
    public string[] file_types { set; get; }
  }

  public class FilePathsOutputInfo : ProcedureOutputInfo
  {
    public FilePathsOutputInfo() : base("filepaths")
    {
    }
    public string[] file_types { set; get; }
  }

  public class TableOutputInfo : ProcedureOutputInfo
  {
    public TableOutputInfo() : base("table")
    {
    }
    /// <summary>
    /// Each column is itself an output description; ToActivityOutput reads Length directly, so
    /// columns must not be null.
    /// </summary>
    public ProcedureOutputInfo[] columns { set; get; }
  }

  /// <summary>
  /// Sets invalid on construction; Create never produces it, so it is built directly by code within
  /// this assembly.
  /// </summary>
  class InvalidOutputInfo : ProcedureOutputInfo
  {
    public InvalidOutputInfo() : base("invalid")
    {
      invalid = true;
    }
  }
}
