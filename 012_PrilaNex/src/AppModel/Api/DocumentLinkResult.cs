/*
 * Holds the token, unique id and file name for a document link.
 */
using System;

namespace PrilaNex.AppModel.Api
{
    public class DocumentLinkResult
    {
        public string Token { get; set; }
        public Guid UniqueId { get; set; }
        public string FileName { get; set; }
    }
}
