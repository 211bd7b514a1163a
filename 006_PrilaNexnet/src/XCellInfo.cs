/*
 * Holds one cell's row, column, value, display text and a flag to skip its row.
 */
using PrilaNex.AppModel;


namespace PrilaNex.net
{
    public class XCellInfo
    {
        public int Row;
        public int Col;
        public object Value;
        public string Text;
        public bool SkipRow;
    }
}
