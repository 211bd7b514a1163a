/*
 * Names where documents live through a module, scheme, config key and path; the document request
 * types in this model carry it.
 */
namespace PrilaNex.AppModel
{
    public class DocumentsConfig
    {
        public string Module { get; set; }
        public string Scheme { get; set; }
        public string ConfigKey { get; set; }
        public string Path { get; set; }
    }
}
