using System.Collections.Generic;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// This class holds information about an activity parameter, a range in a sheet.
    /// </summary>
    public class ActivityParameterInfo
    {
        /// <summary>
        /// The name of the parameter.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The description of the parameter.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The short name of the sheet.
        /// </summary>
        public string SheetName { get; set; }

        /// <summary>
        /// The row of the parameter range's upper left hand corner.
        /// </summary>
        public int Row { get; set; }

        /// <summary>
        /// The col of the parameter range's upper left hand corner.
        /// </summary>
        public int Col { get; set; }

        /// <summary>
        /// The height of the parameter range.
        /// </summary>
        public int Height { get; set; }

        /// <summary>
        /// The width of the parameter range.
        /// </summary>
        public int Width { get; set; }

        /// <summary>
        /// The kind of range.
        /// </summary>
        public RangeType RangeType { get; set; }

        /// <summary>
        /// A convenience method.
        /// </summary>
        public RangeType GetFixedRangeType()
        {
            // CellUsages must be non-null and non-empty whenever the range is a single column of
            // similar values; otherwise this throws. Such a column is promoted to a headed range
            // unless its first usage is FilePath.
            if (RangeType != RangeType.SingleColumnOfSimilarValues || CellUsages[0] == CellValueUsage.FilePath)
                return RangeType;
            //When we encounter a single column of similar values (many rows of the same type)
            //we assume its a collection of input or output files that we are iterating over
            return RangeType.RangeWithColumnHeaders;
        }

        /// <summary>
        /// Whether the user can change the number of rows.
        /// </summary>
        public bool RowsVariable { get; set; }

        /// <summary>
        /// Whether the user can delete rows.
        /// </summary>
        public bool? CanDeleteRows { get; set; }

        /// <summary>
        /// Whether the user can change the number of columns.
        /// </summary>
        public bool ColsVariable { get; set; }

        /// <summary>
        /// The number of rows in the table header. If zero, there is no header.
        /// </summary>
        public int HeaderRows { get; set; }

        /// <summary>
        /// The number of columns in the table header. If zero, there is no header.
        /// </summary>
        public int HeaderCols { get; set; }

        /// <summary>
        /// Row Headers if any, else null
        /// </summary>
        public object[,] RowHeaderValues { get; set; }


        /// <summary>
        /// Column Headers if any, else null
        /// </summary>
        public object[,] ColumnHeaderValues { get; set; }

        /// <summary>
        /// Per-cell usage; index 0 decides how GetFixedRangeType treats the range.
        /// </summary>
        public CellValueUsage[] CellUsages { get; set;}

        public string[] SqlNames { get; set; }

        public string SampleFilePath { get; set; }

        public string[] DisplayFormats { get; set; }

        public string Label { get; set; }
        public string Tooltip { get; set; }
        public bool? Multiline { get; set; }
    }

    public class ListCellPickerInfo
    {
        public DbCellPickerValue[] List { get; set; }
        /// <summary>
        /// Always List for this shape.
        /// </summary>
        public PickerDefinitionType PickerType => PickerDefinitionType.List;
    }
}
