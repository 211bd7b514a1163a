/*
 * Bundles pairs of old and new document names with the DocumentsConfig they belong to.
 */
namespace PrilaNex.AppModel
{
    public class DocChangeListDetails
    {
        public DocChangeNameInfo[] ChangeNameInfos;
        public DocumentsConfig Config { get; set; }
    }

    public class DocChangeNameInfo
    {
        public string OldName;
        public string NewName;
    }
}
