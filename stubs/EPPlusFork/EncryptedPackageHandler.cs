// Stand-in for the public EncryptedPackageHandler of the customised EPPlus build (not served
// here; EPPlus 4.5.3.3 keeps its own internal): decrypts a password-protected workbook through
// EPPlus's public API.
using System;
using System.IO;

namespace OfficeOpenXml.Encryption
{
    public class EncryptedPackageHandler
    {
        public EncryptedPackageHandler(string tempFolder)
        {
        }

        /// <summary>
        /// The decrypted package as a stream. A file that is no encrypted package (no OLE
        /// compound file) throws, with a message ending " is not an encrypted package".
        /// </summary>
        public Stream DecryptPackage(string fileName, string password)
        {
            var signature = new byte[] { 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1 };
            var head = new byte[signature.Length];
            using (var file = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                if (file.Read(head, 0, head.Length) != head.Length || !((System.Collections.IStructuralEquatable)head).Equals(signature, System.Collections.StructuralComparisons.StructuralEqualityComparer))
                    throw new SystemException(fileName + " is not an encrypted package");
            }
            using (var package = new ExcelPackage(new FileInfo(fileName), password))
            {
                package.Encryption.IsEncrypted = false;
                var decrypted = new MemoryStream();
                package.SaveAs(decrypted);
                decrypted.Position = 0;
                return decrypted;
            }
        }
    }
}
