namespace PrilaNex.net {
    internal static partial class CalculationHelper {
        /// <summary>
        /// This method applies the border formatting read from the source cell to the formatting rule.
        /// It copies all the border properties received from the source cell.
        /// </summary>
        /// <param name="sourceCell">Excel cell whose border needs to be captured.</param>
        /// <param name="targetFormat">Formatting rule that receives the border.</param>
        /// <param name="index">Specifies which border of the cell is being processed.</param>
        private static void ModifyBorderPropertyHelper(Microsoft.Office.Interop.Excel.Range sourceCell, Microsoft.Office.Interop.Excel.FormatCondition targetFormat, int index) {
            Microsoft.Office.Interop.Excel.XlBordersIndex edge;
            // Index 0 maps to left, 1 to top, and both 2 and 4 map to right. Every other value,
            // including 3, 5 and negatives, falls through to bottom.
            if (index == 0)
                edge = Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeLeft;
            else if (index == 1)
                edge = Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeTop;
            else if (index == 2 || index == 4)
                edge = Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeRight;
            else
                edge = Microsoft.Office.Interop.Excel.XlBordersIndex.xlEdgeBottom;
            Microsoft.Office.Interop.Excel.Border sourceBorder = Borders(sourceCell)[edge];
            Microsoft.Office.Interop.Excel.Border targetBorder = getBorderTarget(targetFormat.Borders, edge);
            CopyBorderProperties(sourceBorder, targetBorder);
        }

        /// <summary>
        /// This method will verify the incoming ranges and check the differences if any.
        /// </summary>
        /// <param name="range1">Specifies Range 1.</param>
        /// <param name="range2">Specifies Range 2.</param>
        /// <param name="edge">Specifies the border to be validated.</param>
        private static bool CheckBorder(Microsoft.Office.Interop.Excel.Range range1, Microsoft.Office.Interop.Excel.Range range2, Microsoft.Office.Interop.Excel.XlBordersIndex edge) {
            Microsoft.Office.Interop.Excel.Border border1;
            Microsoft.Office.Interop.Excel.Border border2;
            // If either range's border for this edge cannot be fetched, the ranges count as
            // different.
            try {
                border1 = range1.Borders[edge];
                border2 = range2.Borders[edge];
            } catch  {
                return false;
            }
            // Each property follows the same rule. If both reads succeed, the values must be
            // equal. If exactly one read throws, that is a mismatch. If both throw, the property
            // is treated as matching and the check moves on.
            try {
                object lineStyle = border1.LineStyle;
                try {
                    object otherLineStyle = border2.LineStyle;
                    // object.Equals on the boxed values also compares their runtime types, so the
                    // same number boxed as different types counts as different.
                    if (!object.Equals(lineStyle, otherLineStyle)) {
                        return false;
                    }
                } catch  {
                    return false;
                }
            } catch  {
                // The first range's read failed, so only a successful read on the second range
                // means a mismatch. A failure on both sides is swallowed.
                try {
                    _ = border2.LineStyle;
                    return false;
                } catch  {
                }
            }
            try {
                object colorIndex = border1.ColorIndex;
                try {
                    object otherColorIndex = border2.ColorIndex;
                    if (!object.Equals(colorIndex, otherColorIndex)) {
                        return false;
                    }
                } catch  {
                    return false;
                }
            } catch  {
                try {
                    _ = border2.ColorIndex;
                    return false;
                } catch  {
                }
            }
            try {
                object color = border1.Color;
                try {
                    object otherColor = border2.Color;
                    if (!object.Equals(color, otherColor)) {
                        return false;
                    }
                } catch  {
                    return false;
                }
            } catch  {
                try {
                    _ = border2.Color;
                    return false;
                } catch  {
                }
            }
            // This is reached only when line style, colour index and colour each matched or failed
            // on both ranges.
            return true;
        }
    }
}
