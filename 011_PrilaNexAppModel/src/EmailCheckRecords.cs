/*
 * Two plain records keyed by ActivityId: the last UidValidity, Uid and received time checked, and
 * one received message with its file id and queued flag.
 */
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
    public class EmailCheckRecord
    {
        public long ActivityId { get; set; }
        public double LastReceivedTime { get; set; }
        public long LastUidValidity { get; set; }
        public long LastUid { get; set; }
    }

    public class EmailTriggerRecord
    {
        public long ActivityId { get; set; }
        public string Id { get; set; }
        public long FileId { get; set; }
        public double ReceivedTime { get; set; }
        public bool Queued { get; set; }
    }
}
