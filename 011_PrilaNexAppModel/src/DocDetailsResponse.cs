/*
 * Returns one page of document details and the marker for fetching the next page.
 */
namespace PrilaNex.AppModel
{
    public class DocDetailsResponse
    {
        public DocumentDetails[] Documents;
        public string NextMarker;
    }
}
