/*
 * Describes formatting steps aimed at a target sheet and area, where each concrete format turns
 * itself into an IFormatPattern when given the export handler. Table and merge formats pass
 * themselves to their pattern. Cell and border formats first look up their source worksheet by
 * name through the handler and cut the source area out of it, so those lookups happen at the
 * moment FormatPattern is called.
 */
namespace PrilaNex.net
{
  using fmt = System.String;

  abstract class ExportFormat
  {
    public fmt TargetSheetName { get; set; }

    public Area TargetArea { get; set; }

    /// <summary>
    /// Subclasses that do not override this fall back to an EmptyPattern, and the handler goes
    /// unused.
    /// </summary>
    public virtual IFormatPattern FormatPattern(ExportSheetsImpl handler)
    {
      return new EmptyPattern();
    }
  }

  class TableFormat : ExportFormat
  {
    public fmt TableStyle { get; set; }

    public bool ShowHeader { get; set; }

    public bool ShowTotal { get; set; }

    public bool ShowFirstColumn { get; set; }

    public bool ShowLastColumn { get; set; }

    public bool ShowBandedRows { get; set; }

    public bool ShowBandedColumns { get; set; }

    public bool ShowFilter { get; set; }

    public override IFormatPattern FormatPattern(ExportSheetsImpl handler)
    {
      return new TableFormatPattern(this);
    }
  }

  class CellsFormat : ExportFormat
  {
    public fmt SourceSheetName { get; set; }

    public Area SourceArea { get; set; }

    public ExpressionValue ConditionValue { get; set; }

    public override IFormatPattern FormatPattern(ExportSheetsImpl handler)
    {
      var range = ExportSheetsImpl.FromArea(handler.GetWorksheet(SourceSheetName), SourceArea);
      return new CellsFormatPattern(handler, range, ConditionValue);
    }
  }

  class BordersFormat : ExportFormat
  {
    public fmt SourceSheetName { get; set; }

    public Area SourceArea { get; set; }

    public override IFormatPattern FormatPattern(ExportSheetsImpl handler)
    {
	    // Same source lookup as CellsFormat, but the third argument is null where CellsFormat
	    // passes its ConditionValue.
	    return new BordersFormatPattern( handler, ExportSheetsImpl.FromArea( handler.GetWorksheet( SourceSheetName ), SourceArea ), null );
    }
  }

  class MergeFormat : ExportFormat
  {
    public ExpressionValue RowsToMerge { get; set; }

    public ExpressionValue ColsToMerge { get; set; }

    public override IFormatPattern FormatPattern(ExportSheetsImpl handler)
    {
      return new MergeFormatPattern(this);
    }
  }
}
