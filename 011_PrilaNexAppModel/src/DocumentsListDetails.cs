/*
 * Pairs a list of document paths with the DocumentsConfig they belong to.
 */
namespace PrilaNex.AppModel
{
    public class DocumentsListDetails
    {
        public string[] Paths;
        public DocumentsConfig Config { get; set; }
    }
}
