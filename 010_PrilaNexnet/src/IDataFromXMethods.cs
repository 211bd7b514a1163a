/*
 * Opens spreadsheet files for reading and builds a sheet reader for them. CreateStream returns a
 * plain file stream when no password is given; otherwise it decrypts the package, and falls back
 * to the raw file when the decryptor reports that the file is not encrypted. CreateHandler picks a
 * reader by file type and by whether a sheet is named. On a format mismatch it retries once with
 * another type, then wraps the failure in a FunctionStatusException whose code depends on the
 * caller. GetSheetNames runs this path with no instance and no sheet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OfficeOpenXml.Encryption;
using DocumentFormat.OpenXml.Packaging;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    public static class IDataFromXMethods
    {
        public static Stream CreateStream(string fileName, string password, CreateHandlerSource source)
        {
            if (string.IsNullOrEmpty(password))
            {
                return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            try
            {
                return new EncryptedPackageHandler(PrilaNexNative._getTempDataPath()).DecryptPackage(fileName, password);
            }
            catch (SystemException ex)
            {
                // A password given for an unencrypted file is not treated as an error. This check
                // relies on the exact ending of the exception message.
                if (ex.Message.EndsWith(" is not an encrypted package"))
                {
                    return new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                }
                // The code is -85003 for sheet-name requests and -21014 otherwise. The decryptor's
                // message is appended.
                throw new FunctionStatusException(
                        source == CreateHandlerSource.SheetNames ?
                            -85003 :
                            -21014,
                        $"{StructuredMessage.FilePath(fileName)} could not be opened with the specified password.\n" + ex.Message,
                        ErrorType.EnterPassword);
            }
        }
        public static java.io.FileInputStream CreateJavaStream(string fileName)
        {
            return new java.io.FileInputStream(fileName);
        }

        /// <summary>
        /// The enum default maps to XLSX, and every other value maps to XLS.
        /// </summary>
        private static FileType GetAltFileType(FileType fileType)
        {
            return fileType != default(FileType) ? FileType.XLS : FileType.XLSX;
        }

        /// <summary>
        /// These exceptions mean the file did not match the reader chosen for it, so trying another
        /// file type may succeed.
        /// </summary>
        private static bool IsRetryable(System.Exception ex)
        {
            if (ex is org.apache.poi.poifs.filesystem.OfficeXmlFileException) return true;
            if (ex is OpenXmlPackageException || ex is System.IO.FileFormatException) return true;
            if (ex is org.apache.poi.EncryptedDocumentException) return true;
            return false;
        }

        /// <summary>
        /// A sheetNameOrIndex of any type other than null, string or int throws
        /// NotImplementedException. The catch below turns that into a FunctionStatusException,
        /// because it is not retryable.
        /// </summary>
        public static IDataFromX CreateHandler(IDataFromExcelImpl instance, string fileName, string password, dynamic sheetNameOrIndex, FileType fileType, bool retry = true, CreateHandlerSource source = CreateHandlerSource.DataFromExcel)
        {
            try
            {
                if (sheetNameOrIndex == null)
                {
                    switch (fileType)
                    {
                        case FileType.XLS:
                            return new DataFromPOI(instance, fileName, password);
                        case FileType.XLSX:
                            return new DataFromOOXML(instance, fileName, password, source);
                        case FileType.XML:
                            return new DataFromXML(instance, fileName);
                        default:
                            throw new NotImplementedException();
                    }
                }
                else if (sheetNameOrIndex is string || sheetNameOrIndex is int)
                {
                    switch (fileType)
                    {
                        case FileType.XLS:
                            return new DataFromPOI(instance, fileName, password, sheetNameOrIndex);
                        case FileType.XLSX:
                            return new DataFromOOXML(instance, fileName, password, sheetNameOrIndex);
                        case FileType.XML:
                            return new DataFromXML(instance, fileName, sheetNameOrIndex);
                        default:
                            throw new NotImplementedException();
                    }
                }
                else throw new NotImplementedException();
            }
            catch (Exception ex) when (ex as FunctionStatusException == null)
            {
                if (ex is org.apache.poi.poifs.filesystem.NotOLE2FileException)
                {
                    // A non-OLE2 file is reopened as XML, with retries off. Because source is not
                    // forwarded, a failure here is reported with the DataFromExcel codes.
                    return CreateHandler(instance, fileName, password, sheetNameOrIndex, FileType.XML, retry: false);
                }
                else if (retry && IsRetryable(ex))
                {
                    // retry: false allows only one switch. For example, an XLSX request that
                    // throws OpenXmlPackageException is tried once as GetAltFileType(XLSX), and a
                    // second failure is thrown.
                    return CreateHandler(instance, fileName, password, sheetNameOrIndex, GetAltFileType(fileType), retry: false, source: source);
                }
                else
                {
                    // Sheet-name callers get -85002 and other callers get -21006, each with the
                    // original message appended.
                    throw source == CreateHandlerSource.SheetNames
                        ? new FunctionStatusException(-85002, $"The {StructuredMessage.FilePath(fileName)} could not be opened. File corrupted or password protected.\n" + ex.Message, ErrorType.ErrorIcon)
                        : new FunctionStatusException(-21006, $"The {StructuredMessage.FilePath(fileName)} could not be opened.\n" + ex.Message, ErrorType.ErrorIcon);
                }
            }
        }

        public static List<string> GetSheetNames(string fileName, string password, FileType fileType)
        {
            // The using block disposes the reader as soon as the names have been read.
            using (var dataReader = CreateHandler(null, fileName, password, null, fileType, source: CreateHandlerSource.SheetNames))
            {
                return dataReader.GetSheetNames();
            }
        }
    }
}
