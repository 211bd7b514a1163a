namespace PrilaNex.net
{
    /// <summary>
    /// Both flags start true, so a new instance means unchanged orientation.
    /// </summary>
    class RowColNormal
    {
        public bool Row = true;
        public bool Col = true;
    }
}
