// Stand-in for two names 006 Workbook.Initialize uses from IKVM's runtime and Apache POI's
// CryptoAPI encryption (not served here): ikvm.runtime.Startup.addBootClassPathAssembly, which
// makes an assembly's Java classes visible to IKVM's boot class loader, and the POI class whose
// assembly it names. The POI calls here are handed on to NPOI, which loads no Java classes, so
// there is no class path to add to.
using System.Reflection;

namespace ikvm.runtime
{
    public static class Startup
    {
        public static void addBootClassPathAssembly(Assembly assembly)
        {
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
