using System;
using System.IO;
using System.Linq;
using OfficeOpenXml;

namespace PrilaNex.net
{
    /// <summary>
    /// Opens an Excel file outside Excel: .xls through NPOI's HSSF reader, other formats (.xlsx,
    /// .xlsm) through EPPlus; a password opens an encrypted file.
    /// </summary>
    internal class ExcelHelper : IDisposable
    {
        private ExcelPackage package;
        private NPOI.HSSF.UserModel.HSSFWorkbook hssfWorkbook;

        public static ExcelHelper Build(string fileName, string password, bool forWriting)
        {
            if (!File.Exists(fileName))
                throw new FileNotFoundException("The file does not exist", fileName);
            var helper = new ExcelHelper();
            if (string.Equals(Path.GetExtension(fileName), ".xls", StringComparison.OrdinalIgnoreCase))
            {
                NPOI.HSSF.Record.Crypto.Biff8EncryptionKey.CurrentUserPassword = string.IsNullOrEmpty(password) ? null : password;
                try
                {
                    using (var stream = new FileStream(fileName, FileMode.Open, forWriting ? FileAccess.ReadWrite : FileAccess.Read, FileShare.ReadWrite))
                        helper.hssfWorkbook = new NPOI.HSSF.UserModel.HSSFWorkbook(stream);
                }
                finally
                {
                    NPOI.HSSF.Record.Crypto.Biff8EncryptionKey.CurrentUserPassword = null;
                }
            }
            else
            {
                helper.package = string.IsNullOrEmpty(password) ? new ExcelPackage(new FileInfo(fileName)) : new ExcelPackage(new FileInfo(fileName), password, PrilaNexNative._getTempDataPath());
            }
            return helper;
        }

        public string[] GetSheetNames()
        {
            if (hssfWorkbook != null)
                return Enumerable.Range(0, hssfWorkbook.NumberOfSheets).Select(i => hssfWorkbook.GetSheetName(i)).ToArray();
            return package.Workbook.Worksheets.Select(w => w.Name).ToArray();
        }

        public void Dispose()
        {
            package?.Dispose();
            hssfWorkbook?.Close();
        }
    }
}
