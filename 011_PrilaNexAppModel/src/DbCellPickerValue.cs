/*
 * One picker result row: value, optional group, and direction.
 */
namespace PrilaNex.AppModel
{
    public class DbCellPickerValue
    {
        public string Value { get; set; }
        public string Group { get; set; }
        public int Direction { get; set; }
    }
}
