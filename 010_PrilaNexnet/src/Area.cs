/*
 * Represents a rectangle of zero-based sheet rows and columns with inclusive bounds, where -1 in
 * all four fields means empty and a negative end means unbounded in that direction. It tests
 * containment and overlap, builds bounding boxes, and formats itself through
 * ReferenceHelpers.RowColToAddress after shifting to 1-based numbers.
 */
using System;
using System.Linq;

namespace PrilaNex.net
{
    public struct Area
    {
        public int StartRow { get; set; }
        public int StartCol { get; set; }
        public int EndRow { get; set; }
        public int EndCol { get; set; }

        /// <summary>
        /// All four bounds at -1 is the sentinel that IsEmpty checks.
        /// </summary>
        public static Area Empty()
        {
            return new Area(-1, -1);
        }

        public Area(int row, int col)
        {
            StartRow = EndRow = row;
            StartCol = EndCol = col;
        }

        public Area(int startRow, int endRow, int startCol, int endCol)
        {
            this.StartRow = startRow;
            this.EndRow = endRow;
            this.StartCol = startCol;
            this.EndCol = endCol;
        }

        public bool Contains(int row, int col)
        {
            return row >= StartRow && row <= EndRow && col >= StartCol && col <= EndCol;
        }

        /// <summary>
        /// Two areas are disjoint only if one lies wholly past the other on some axis. Because
        /// bounds are inclusive, areas that share an edge row or column count as intersecting.
        /// </summary>
        public bool Intersects(Area area)
        {
            return !(StartRow > area.EndRow || area.StartRow > EndRow ||
                StartCol > area.EndCol || area.StartCol > EndCol);
        }

        public Area Merge(Area area)
        {
            return new Area(Math.Min(StartRow, area.StartRow), Math.Max(EndRow, area.EndRow),
                Math.Min(StartCol, area.StartCol), Math.Max(EndCol, area.EndCol));
        }

        /// <summary>
        /// Gives an inclusive count, so rows 2..4 give 3. An empty area gives 0, and a negative
        /// EndRow gives -1 to mark an unbounded range.
        /// </summary>
        public int Rows { get { return IsEmpty ? 0 : IsRowBounded ? EndRow - StartRow + 1 : -1; } }

        public int Cols { get { return IsEmpty ? 0 : IsColBounded ? EndCol - StartCol + 1 : -1; } }

        public bool IsEmpty { get { return StartCol == -1 && EndCol == -1 && StartRow == -1 && EndRow == -1; } }

        public bool IsRowBounded { get { return !IsEmpty && EndRow >= 0; } }

        public bool IsColBounded { get { return !IsEmpty && EndCol >= 0; } }

        public override string ToString()
        {
            return ToString(false, false);
        }

        /// <summary>
        /// Formats only the top row of the area, because the end address keeps StartRow but uses
        /// EndCol. Rows 0..2 with columns 0..3 pass row 1, column 1 and then row 1, column 4.
        /// </summary>
        public string FirstRowString(bool rowAbs = false, bool colAbs = false)
        {
            string result = ReferenceHelpers.RowColToAddress(StartRow + 1, StartCol + 1, rowAbs, colAbs);
            if (Rows > 1 || Cols > 1)
            {
                result += ":" + ReferenceHelpers.RowColToAddress(StartRow + 1, EndCol + 1, rowAbs, colAbs);
            }
            return result;
        }

        /// <summary>
        /// A single cell gives one address. A larger area appends ':' and its bottom-right corner,
        /// with both corners shifted by one.
        /// </summary>
        public string ToString(bool rowAbs, bool colAbs)
        {
            string result = ReferenceHelpers.RowColToAddress(StartRow + 1, StartCol + 1, rowAbs, colAbs);
            if (Rows > 1 || Cols > 1)
            {
                result += ":" + ReferenceHelpers.RowColToAddress(EndRow + 1, EndCol + 1, rowAbs, colAbs);
            }
            return result;
        }
    }
}
