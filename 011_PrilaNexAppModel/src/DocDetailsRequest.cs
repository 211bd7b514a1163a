/*
 * Asks for a page of document details: the config, a maximum entry count, a marker to continue
 * from and search text.
 */
namespace PrilaNex.AppModel
{
    public class DocDetailsRequest
    {
        public DocumentsConfig Config { get; set; }
        public int MaxEntries { get; set; }
        public string Marker { get; set; }
        public string SearchText { get; set; }
    }
}
