// Stand-in for Excel-DNA's AssemblyManager.hModule and ResourceHelper.LoadResourceBytes: the
// resources packed into the .xll. The stand-in .xll is a folder: a resource of type T named N is
// the file T/N beside the add-in (ExcelDnaUtil.XllPath); hModule is the handle the host gives.
using System;
using System.IO;

namespace ExcelDna.Integration
{
    public static class AssemblyManager
    {
        /// <summary>The module handle of the loaded .xll.</summary>
        public static IntPtr hModule;
    }

    public static class ResourceHelper
    {
        public static byte[] LoadResourceBytes(IntPtr hModule, string typeName, string resourceName)
        {
            string folder = Path.GetDirectoryName(ExcelDnaUtil.XllPath ?? typeof(ResourceHelper).Assembly.Location);
            string path = Path.Combine(folder, typeName, resourceName);
            if (!File.Exists(path))
                throw new FileNotFoundException("The add-in holds no " + typeName + " resource " + resourceName, path);
            return File.ReadAllBytes(path);
        }
    }
}
