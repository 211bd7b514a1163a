/*
 * Holds one row of file input/output information: file path, sheet, cell, formula, error state and
 * message, line count, and direction.
 */
namespace PrilaNex.net
{
    internal class FileIOEntry
    {
        public string Path { get; set; }
        public string CellSheet { get; set; }
        public string CellAddress { get; set; }
        public string Formula { get; set; }
        public bool IsError { get; set; }
        public int NumberOfLines { get; set; }
        public string ErrorMessage { get; set; }
        public bool IsInput { get; set; }
    }
}
