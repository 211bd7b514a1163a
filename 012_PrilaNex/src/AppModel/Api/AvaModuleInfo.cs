/*
 * Describes a module for the client: its short and display names, the server assembly, the
 * WasmHash and PdbHash strings, and its pages. Pages can sit directly on the module or inside
 * named groups, and both modules and groups carry optional order, access right and feature values.
 */
using System;
using System.Collections.Generic;

namespace PrilaNex.AppModel.Api
{
    public class AvaModuleInfo
    {
        /// <summary>
        /// Starts both lists empty so callers can add pages and groups at once without null checks;
        /// a setter can still replace either list with null.
        /// </summary>
        public AvaModuleInfo()
        {
            this.Pages = new List<AvaPageInfo>();
            this.Groups = new List<AvaGroupInfo>();
        }

        public string ShortName { get; set; }
        public string DisplayName { get; set; }
        public string ServerAssembly { get; set; }
        public string WasmHash { get; set; }
        public string PdbHash { get; set; }
        public List<AvaPageInfo> Pages { get; set; }
        public List<AvaGroupInfo> Groups { get; set; }
    }
    /// <summary>
    /// A single page entry; Order and Primary are nullable, so they are null when not given.
    /// </summary>
    public class AvaPageInfo
    {
        public string DisplayName { get; set; }
        public string ViewName { get; set; }
        public Guid UniqueId { get; set; }
        public int? Order { get; set; }
        public string AccessRight { get; set; }
        public string Feature { get; set; }
        public bool? Primary { get; set; }
        public string Parameter { get; set; }
    }
    /// <summary>
    /// A named group of pages with its own optional order, access right and feature.
    /// </summary>
    public class AvaGroupInfo
    {
        /// <summary>
        /// Starts Pages empty, so a new group can take pages at once without a null check.
        /// </summary>
        public AvaGroupInfo()
        {
            this.Pages = new List<AvaPageInfo>();
        }

        public string Name { get; set; }
        public int? Order { get; set; }
        public string AccessRight { get; set; }
        public string Feature { get; set; }
        public List<AvaPageInfo> Pages { get; set; }
    }

}
