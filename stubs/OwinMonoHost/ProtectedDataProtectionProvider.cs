// Stand-in for Katana's DpapiDataProtectionProvider, whose protector is .NET's DpapiDataProtector
// (not in Mono): data is protected with ProtectedData for the current user (Mono keeps that user's
// key pair under ~/.config/.mono/keypairs), so, as with DPAPI, it can be read back only on this
// machine and account. The application name and the purposes are hashed into the entropy, so data
// protected for one purpose does not unprotect for another.
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Owin.Security.DataProtection;

namespace OwinMonoHost
{
    public class ProtectedDataProtectionProvider : IDataProtectionProvider
    {
        readonly string appName;

        public ProtectedDataProtectionProvider(string appName)
        {
            this.appName = appName;
        }

        public IDataProtector Create(params string[] purposes)
        {
            return new ProtectedDataProtector(HashPurposes(appName, purposes));
        }

        /// <summary>SHA-256 of the application name, the protector's purpose and the given purposes, each length-prefixed.</summary>
        static byte[] HashPurposes(string appName, string[] purposes)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream, new UTF8Encoding(false, true), true))
                {
                    writer.Write(appName);
                    writer.Write("Microsoft.Owin.Security.IDataProtector");
                    foreach (var purpose in purposes)
                        writer.Write(purpose);
                }
                using (var sha = SHA256.Create())
                    return sha.ComputeHash(stream.ToArray());
            }
        }
    }

    class ProtectedDataProtector : IDataProtector
    {
        readonly byte[] entropy;

        public ProtectedDataProtector(byte[] entropy)
        {
            this.entropy = entropy;
        }

        public byte[] Protect(byte[] userData)
        {
            return ProtectedData.Protect(userData, entropy, DataProtectionScope.CurrentUser);
        }

        public byte[] Unprotect(byte[] protectedData)
        {
            return ProtectedData.Unprotect(protectedData, entropy, DataProtectionScope.CurrentUser);
        }
    }
}
