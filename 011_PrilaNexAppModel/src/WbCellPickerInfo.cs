/*
 * Locates a workbook picker range by sheet, row, column and height.
 */
namespace PrilaNex.AppModel
{
    public class WbCellPickerInfo
    {
        public string SheetName { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public int Height { get; set; }
    }
}
