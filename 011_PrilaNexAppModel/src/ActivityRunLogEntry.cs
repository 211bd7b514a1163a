/*
 * One log record for an activity run: it places a message at a sheet, row and column, gives it a
 * category and status code, and counts how often it occurred.
 */
namespace PrilaNex.AppModel
{
    public class ActivityRunLogEntry
    {
        public long ActivityRunId { get; set; }
        public long Id { get; set; }
        public string SheetName { get; set; }
        public int Row { get; set; }
        public int Col { get; set; }
        public int Category { get; set; }
        public int StatusCode { get; set; }
        public string Message { get; set; }
        public int Occurrences { get; set; }
    }
}
