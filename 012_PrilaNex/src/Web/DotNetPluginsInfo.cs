/*
 * Bundles the loaded plugin objects with .NET procedure details looked up by GUID.
 */
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Plugins;
using System;
using System.Collections.Generic;

namespace PrilaNex.Web
{
    public class DotNetPluginsInfo
    {
        public IPlugin[] Plugins { get; set; }
        public Dictionary<Guid, DotNetProcedureInfo> Procedures { get; set; }
    }
}
