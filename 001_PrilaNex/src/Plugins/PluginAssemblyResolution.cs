/*
 * Assembly-resolve handler that answers a request for an older version of the assembly containing
 * Activity or DbContext with the loaded one, and returns null for any other request.
 */
using PrilaNex.AppModel;
using PrilaNex.Database;
using System;
using System.Reflection;

namespace PrilaNex.Plugins
{
    public static class PluginAssemblyResolution
    {
        public static Assembly ResolveReferences(ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            var papi = typeof(Activity).Assembly.GetName();
            // A request for version 1.0 while 2.0 is loaded gets the loaded assembly; a request
            // for an equal or newer version falls through.
            if (StringUtils.EqualsI(name.Name, papi.Name) && name.Version < papi.Version)
            {
                return typeof(Activity).Assembly;
            }
            var prilanexCore = typeof(DbContext).Assembly.GetName();
            if (StringUtils.EqualsI(name.Name, prilanexCore.Name) && name.Version < prilanexCore.Version)
            {
                return typeof(DbContext).Assembly;
            }
            return null;
        }
    }
}
