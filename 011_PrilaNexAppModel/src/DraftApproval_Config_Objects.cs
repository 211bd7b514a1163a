using System;
using System.Collections.Generic;
using Npgsql;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// ReadOnly is a bool array rather than a single flag.
    /// </summary>
    public class LinkInfoItem
    {
        public string Source { get; set; }
        public string Target { get; set; }
        public bool[] ReadOnly { get; set; }
    }

    /// <summary>
    /// Entry type for ActivityLinkInputMapping.columns.
    /// </summary>
    public class ActivityLinkInputColumnMapping
    {
        public string sourceName { get; set; } // Default source column is same as target
        public bool readOnly { get; set; } // Default not read-only
    }

    public class ActivityLinkInputMapping
    {
        public string source { get; set; } // Default source is same as target
        public string sourceName { get; set; } // Default source column is same as target
        // Ignored if not a table
        public Dictionary<string, ActivityLinkInputColumnMapping> columns { get; set; }
        public bool readOnly { get; set; } // Default not read-only
        public bool deleteRows { get; set; } // Only for tables
    }

    // Generic, non typed panel item
    public class PanelItem
    {
        public string type { get; set; } // Type of the panel "Link" or "Page" etc.
        public PanelItemLinkContent content { get; set; }
    }

    public class PanelItemLinkContent
    {
        /// <summary>
        /// Defaults to "Link" when absent.
        /// </summary>
        public string type { get; set; } = "Link";
        public string text { get; set; } // If not set, target activity's name is used as text
        public string targetUniqueId { get; set; }
        /// <summary>
        /// Each entry's source defaults to its target, per ActivityLinkInputMapping.
        /// </summary>
        public Dictionary<string, ActivityLinkInputMapping> inputMappings { get; set; }
    }
}
