/*
 * Per-activity retention values for runs, run data and run inputs; each one is nullable, so any of
 * them can be left unset.
 */
namespace PrilaNex.AppModel
{
    public class ActivityRunRetention
    {
        public long ActivityId { get; set; }
        public double? RunRetention { get; set; }
        public double? RunDataRetention { get; set; }
        public double? RunInputsRetention { get; set; }
    }
}
