/*
 * Stores a key under a string id, with its creation time and an address.
 */
namespace PrilaNex.AppModel
{
    //DBNOTE: Lives in MasterDB.
    public class TemporaryKey
    {
        public string Id { get; set;}
        public double Created { get; set; }
        public string Key { get; set; }
        public string Address { get; set; }
    }
}
