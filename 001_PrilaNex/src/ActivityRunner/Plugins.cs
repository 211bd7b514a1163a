/*
 * Finds IDotNetModule implementations with MEF in the *-plugin.dll files of the bin folder beside
 * the base directory, and returns them as a list.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Security.Policy;
using PrilaNex.AppModel;

namespace PrilaNex.ActivityRunner
{
    public class Plugins
    {

        #region Properties

        [
        ImportMany
        ]
        public IEnumerable<IDotNetModule> DotNetModules { get; set; }

        #endregion

        #region Methods
        public static List<IDotNetModule> Load()
        {
            var programPlugins = new Plugins();

            string pluginFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "bin");

            List<IDotNetModule> modules;
            using (SimpleAssemblyResolver.UseBaseDirectory(pluginFilePath))
            {
                using (var container = new CompositionContainer(new DirectoryCatalog(pluginFilePath, "*-plugin.dll")))
                {

                    container.ComposeParts(programPlugins);
                }
                // Listed inside the resolver scope so the imports are materialized while that
                // scope is active.
                modules = programPlugins.DotNetModules.ToList();
            }

            return modules;
        }
        #endregion
    }
}
