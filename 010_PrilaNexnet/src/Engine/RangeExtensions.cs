using System;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal static class RangeExtensions
    {
        /// <summary>The block (startRow, endRow, startCol, endCol), 1-based and inclusive, of a worksheet.</summary>
        public static Range ConvertToTargetRange(this Tuple<int, int, int, int> area, Worksheet worksheet)
        {
            return worksheet.Range[worksheet.Cells[area.Item1, area.Item3], worksheet.Cells[area.Item2, area.Item4]];
        }
    }
}
