// Stand-in for two names 006 Workbook.Initialize uses from IKVM's runtime and Apache POI's
// CryptoAPI encryption (not served here): ikvm.runtime.Startup.addBootClassPathAssembly, which
// makes an assembly's Java classes visible to IKVM's boot class loader, and the POI class whose
// assembly it names. The POI calls here are handed on to NPOI, which loads no Java classes: the
// stand-in keeps the assemblies it is given.
using System.Collections.Generic;
using System.Reflection;

namespace ikvm.runtime
{
    public static class Startup
    {
        static readonly List<Assembly> bootClassPath = new List<Assembly>();

        /// <summary>The assemblies added to the boot class path.</summary>
        public static IReadOnlyList<Assembly> BootClassPath => bootClassPath;

        public static void addBootClassPathAssembly(Assembly assembly)
        {
            lock (bootClassPath)
                if (!bootClassPath.Contains(assembly))
                    bootClassPath.Add(assembly);
        }
    }
}

namespace org.apache.poi.poifs.crypt.cryptoapi
{
    /// <summary>POI's builder of CryptoAPI (.xls RC4) encryption info; with NPOI, .xls passwords go through Biff8EncryptionKey.</summary>
    public class CryptoAPIEncryptionInfoBuilder
    {
    }
}
