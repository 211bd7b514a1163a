/*
 * Keeps a static, case-insensitive map of folder keys to values, which is replaced from a config
 * file only when that file exists.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrilaNex.AppModel
{
    public class StaticFolder
    {
        public string FolderKey { get; set; }

        public static Dictionary<string, string> Folders { get; set; } = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

        public static void LoadFoldersFromConfig(string path)
        {
            if (File.Exists(path))
            {
                // Keys are compared ignoring case, so two keys that become equal after
                // RemovePrefix with "Folder:" make ToDictionary throw.
                Folders = ConfigParsingHelpers.ReadConfigFile(path)
                    .ToDictionary(p => Comparisons.RemovePrefix(p.Key, "Folder:"), p => p.Value, StringComparer.InvariantCultureIgnoreCase);
            }
        }
    }
}
