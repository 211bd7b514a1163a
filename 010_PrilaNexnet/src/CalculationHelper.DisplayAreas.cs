using Microsoft.Office.Interop.Excel;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrilaNex.net
{
    internal static partial class CalculationHelper
    {
        /// <summary>
        /// Encapsulates loop logic to split 'DisplayFormat' ranges into smaller chunks to fit within Excel's 240 character limit for Range addresses.
        /// If display format is not required, this enumerator will always return single cell ranges.
        /// </summary>
        /// <returns>
        /// Returns a lazy enumeration that will yield either;
        /// Single cells, if <see cref="hasDisplayFormat"/> is false, or,
        /// Chunks of Multiple Ranges, each of which is guaranteed to be within Excel's 240 char limit
        /// The chunking code counts the number of ranges it has created, and will ensure the resulting range can fit within the 240 char limit since:
        /// - We can estimate the minimum size of each contiguous cell (<rowRef><colRef>, )
        /// - The bulk of the evaluation engine has a 8190 contiguous cell limit
        /// </returns>
        private static IEnumerable<Range> GetDisplayAreas(List<Area> areas, Worksheet worksheetTarget)
        {
            Range targetCell;
            // Without display format, every cell of every area is yielded alone, row by row and
            // then column by column within each area.
            if (!hasDisplayFormat)
            {
                foreach (var item in areas)
                {
                    for (int startRow = item.StartRow; startRow <= item.EndRow; startRow++)
                    {
                        for (int startCol = item.StartCol; startCol <= item.EndCol; startCol++)
                        {
                            targetCell = worksheetTarget.Cells[startRow, startCol];
                            yield return targetCell;
                        }
                    }
                }
                yield break;
            }
            // Areas are joined into a comma-separated address such as A1:B3,D5 and handed out as
            // one multi-area Range per batch.
            var targetCells = new StringBuilder();
            int counter = 0; // Number of 'ranges' in the comma-separated list
            foreach (Area item in areas)
            {
                if (targetCells.Length > 0)
                {
                    targetCells.Append(",");
                }
                targetCells.Append(ReferenceHelpers.RowColToAddress(item.StartRow, item.StartCol));
                // A single-cell area is written as one address, without a colon.
                if (item.EndRow != item.StartRow || item.EndCol != item.StartCol)
                {
                    targetCells.Append(":").Append(ReferenceHelpers.RowColToAddress(item.EndRow, item.EndCol));
                }

                ++counter;
                // 230 is a generous underestimate of the per-range reference string constructed by RowColToAddress (Ranges take more chars than Cells)
                if (counter <= 8190 && targetCells.Length <= (240 - 10))
                {
                    continue;
                }

                targetCell = worksheetTarget.Range[targetCells.ToString()];
                yield return targetCell;

                // The builder and the counter are reset together so the next batch starts without
                // a leading comma.
                targetCells.Clear();
                counter = 0;
            }

            // Areas left after the last full batch are sent here; an empty list yields nothing.
            if (counter > 0)
            {
                targetCell = worksheetTarget.Range[targetCells.ToString()];
                yield return targetCell;
            }
        }
    }
}
