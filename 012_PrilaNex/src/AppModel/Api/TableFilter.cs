/*
 * Holds filter criteria for a table as a map from string to string.
 */
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class TableFilter
    {
        public Dictionary<string, string> FilterCriteria { get; set; }
    }
}
