/*
 * Returns a list of schema strings alongside a ListItems of activity files.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class VersionsAllResult
    {
        public List<string> Schemas { get; set; }
        public ListItems<ActivityFile> ListItems { get; set; }
    }
}
