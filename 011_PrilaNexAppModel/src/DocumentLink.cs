using System;
using Newtonsoft.Json;
using PrilaNex.AppModel;


namespace PrilaNex.AppModel
{
    /// <summary>
    /// A link offers an alternative way to navigate to specific details in PrilaNex. 
    /// These can be links offered in PDFs or just plain URLs.
    /// </summary>
    public class DocumentLink
    {
        public string SourceName { get; set; }
        public Guid UniqueId { get; set; }
        public string RelativePath { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// Optional, so a link need not refer to an activity run.
        /// </summary>
        public long? ActivityRunId { get; set; }
        public double CreationTime { get; set; }
        public string Description { get; set; }

        public bool? DefinedAccess_ { get; set; }
    }
}
