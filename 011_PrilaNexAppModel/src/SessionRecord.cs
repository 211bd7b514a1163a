/*
 * Links an SPID value to the user and the activity run it belongs to.
 */
namespace PrilaNex.AppModel
{
    //DBNOTE: Lives in MasterDB.
    public class SessionRecord
    {
        public short SPID { get; set; }
        public long UserId { get; set; }
        public long ActivityRunId { get; set; }
    }
}
