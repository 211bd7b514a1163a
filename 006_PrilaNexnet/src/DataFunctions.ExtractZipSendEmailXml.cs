/*
 * Bridges calls from native code into managed helpers: entry points take raw pointers, wrap them
 * as ExpressionValue results and run their work inside Execute, which turns failures into an
 * ErrorCode or status for the caller. Archives are identified by their leading bytes and unpacked
 * by launching a 7-Zip executable from the Tools folder, and any text on its error stream is
 * reported as a failure status. Emails are written to disk as drafts rather than sent, either as
 * .msg through MsgKit or as .eml through the internal writer of System.Net.Mail, whose output is
 * then post-processed line by line. XML output is built from a template by cloning elements marked
 * with a Repeat attribute once per data row and swapping Replace placeholders for cell values.
 * Workbook export and sheet-name lookup hand off to ExportSheetsImpl and ExcelHelper.
 */
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Data.OleDb;
using System.Diagnostics;
using System.DirectoryServices.AccountManagement;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Lists the OLE DB providers registered on the machine and picks one for reading DBF
        /// files. The first name starting with the Jet prefix wins; otherwise the last listed name
        /// starting with the ACE prefix is used. For example, with Microsoft.ACE.OLEDB.12.0 listed
        /// before Microsoft.ACE.OLEDB.16.0 and no Jet provider, 16.0 is returned. With neither
        /// prefix present the result is null.
        /// </summary>
        static String GetProviderForDbf()
        {
            List<string> providers = new List<string>();
            using (OleDbDataReader enumerator = OleDbEnumerator.GetRootEnumerator())
            {
                while (enumerator.Read())
                {
                    // Each enumerator row is scanned column by column, and only the SOURCES_NAME
                    // value, the provider name, is kept.
                    for (int index = 0; index < enumerator.FieldCount; ++index)
                    {
                        if (enumerator.GetName(index) == "SOURCES_NAME")
                            providers.Add(Convert.ToString(enumerator.GetValue(index), System.Globalization.CultureInfo.InvariantCulture));
                    }
                }
            }
            string newProvider = "Microsoft.ACE.OLEDB";
            string oldProvider = "Microsoft.Jet.OLEDB";
            string provider;
            provider = providers.Where(s => s.StartsWith(oldProvider, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
            if (provider == null)
                provider = providers.Where(s => s.StartsWith(newProvider, StringComparison.InvariantCultureIgnoreCase)).LastOrDefault();
            return provider;
        }
        /// <summary>
        /// Copies the string into COM task memory as UTF-16 for native callers. length is the
        /// character count, not bytes, and whoever receives the block must free it with
        /// Marshal.FreeCoTaskMem. value must be non-null, since its Length is read.
        /// </summary>
        private static void MarshalManagedStringToNative(string value, out IntPtr ptr, out int length)
        {
            ptr = Marshal.StringToCoTaskMemUni(value);
            length = value.Length;
        }

        /// <summary>
        /// Runs a workbook export through ExportSheetsImpl inside Execute, which reports any
        /// failure through errorMsg, errorMsgLength and statusCode. A nonzero createNew becomes
        /// true, and the using block disposes the exporter even when ProcessBook throws.
        /// </summary>
        public static ErrorCode ExportSheets(IntPtr argsPtr, IntPtr bookPtr, IntPtr namesMapPtr, ExportWorkbookType exportType, IntPtr packagePtr, string dstPath, IntPtr formatOpsPtr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)] int[] themeColors, int createNew, IntPtr usedAreasPtr, IntPtr blankValuesPtr, string readPassword, string writePassword, string initialSelect, out IntPtr errorMsg, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsg, out errorMsgLength, out statusCode, () =>
            {
                using (var expSheet = new ExportSheetsImpl(argsPtr, bookPtr, namesMapPtr, exportType, packagePtr, dstPath, formatOpsPtr, themeColors, createNew != 0, usedAreasPtr, blankValuesPtr, readPassword, writePassword, initialSelect))
                {
                    expSheet.ProcessBook();
                }
            });
        }

        /// <summary>
        /// Takes the same path as ExportSheets, except that no passwords are accepted; both are
        /// passed to ExportSheetsImpl as empty strings.
        /// </summary>
        public static ErrorCode ExportDiagnostics(IntPtr argsPtr, IntPtr bookPtr, IntPtr namesMapPtr, ExportWorkbookType exportType, IntPtr packagePtr, string dstPath, IntPtr formatOpsPtr, [MarshalAs(UnmanagedType.LPArray, SizeConst = 10)] int[] themeColors, int createNew, IntPtr usedAreasPtr, IntPtr blankValuesPtr, string initialSelect, out IntPtr errorMsg, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsg, out errorMsgLength, out statusCode, () =>
            {
                using (var expSheet = new ExportSheetsImpl(argsPtr, bookPtr, namesMapPtr, exportType, packagePtr, dstPath, formatOpsPtr, themeColors, createNew != 0, usedAreasPtr, blankValuesPtr, "", "", initialSelect))
                {
                    expSheet.ProcessBook();
                }
            });
        }
        /// <summary>
        /// Detects the archive type from its first bytes, unpacks it with 7-Zip into directory and
        /// writes the outcome to resultPtr. Every failure is reported through ReportStatus on
        /// argsPtr and returns without setting a result value. A nonzero overwrite replaces
        /// existing files (-aoa); zero keeps them (-aos).
        /// </summary>
        public static ErrorCode ExtractZip(IntPtr argsPtr, string filePath, string password, string directory, int overwrite, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                ExpressionValue result = new ExpressionValue(resultPtr);
                ArchiveFormat format = GetArchiveFormatFromHeader(filePath);
                switch (format)
                {
                    case ArchiveFormat.Zip:
                    case ArchiveFormat.GZip:
                        // Zip uses x, which keeps the folder structure, while gzip uses e, which
                        // extracts without paths. Example: C:\in\a.zip into C:\out with overwrite
                        // set gives x -aoa -o"C:\out" "C:\in\a.zip"; the folder follows -o with no
                        // space, as 7-Zip expects.
                        string args = (format == ArchiveFormat.Zip ? "x" : "e") + (overwrite != 0 ? " -aoa" : " -aos") + " -o" + QuoteArgument(directory) + " " + QuoteArgument(filePath);
                        // The password is quoted like the paths, so spaces and quotes in it
                        // survive the command line; an empty password adds no -p switch.
                        if (!string.IsNullOrEmpty(password))
                            args += " " + "-p" + QuoteArgument(password);
                        // When RunSevenZip returns false it has already reported the status.
                        if (!RunSevenZip(argsPtr, args, filePath, password))
                            return;
                        if (format == ArchiveFormat.GZip)
                        {
                            string fileInGZipArchive;
                            using (var originalFileStream = File.OpenRead(filePath))
                            {
                                // Refer to https://datatracker.ietf.org/doc/html/rfc1952
                                fileInGZipArchive = ReadGZipFileName(argsPtr, originalFileStream, filePath);
                                // A null name means the file ended before the gzip flag byte; the
                                // status is already reported.
                                if (fileInGZipArchive == null)
                                    return;
                            }
                            // For gzip the result is the path of the extracted file, built from
                            // the file name stored in the header ("e" drops its folders). Zip and
                            // 7z return an empty string.
                            string fileExtractedOutsideArchive = Path.Combine(directory, Path.GetFileName(fileInGZipArchive));
                            // The path comes back as a one-by-one array, for example
                            // C:\out\data.csv for a member stored as logs/data.csv.
                            result.SetArrayValue(new string[] { fileExtractedOutsideArchive }, 1, 1);
                        }
                        else
                            result.SetScalarValue("");
                        break;
                    case ArchiveFormat.SevenZip:
                        // 7z archives always use x and add -y, which answers yes to 7-Zip's
                        // prompts so the hidden process is never left waiting for input.
                        string args7z = "x -seh -y " + (overwrite != 0 ? " -aoa" : " -aos") + " -o" + QuoteArgument(directory) + " " + QuoteArgument(filePath);
                        if (!string.IsNullOrEmpty(password))
                            args7z += " " + "-p" + QuoteArgument(password);
                        if (!RunSevenZip(argsPtr, args7z, filePath, password))
                            return;
                        result.SetScalarValue("");
                        break;
                    case ArchiveFormat.BZip2:
                        // bz2 is recognised only so it can get a specific message; it is never
                        // passed to 7-Zip.
                        ReportStatus(argsPtr, -103004, "The file format bz2 is not supported.");
                        return;
                    default:
                        // Anything without a recognised signature is reported as unsupported, and,
                        // as in the bz2 case, no result value is set.
                        ReportStatus(argsPtr, -103006, "The file " + PrilaNex.AppModel.StructuredMessage.FilePath(filePath) + " is not a supported archive.");
                        break;
                }
            }, argsPtr);
        }
        /// <summary>
        /// Wraps a value in double quotes for a Windows command line so the receiving program
        /// parses it back as one argument. Backslashes are copied as they are, except that they are
        /// doubled before a quote or before the closing quote, and each embedded quote gets one
        /// extra backslash. Null becomes an empty quoted argument.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            StringBuilder buf = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char ch in value ?? "")
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Example: a\"b (one backslash, then a quote) becomes a\\\"b: the backslash is
                // doubled and one more escapes the quote.
                if (ch == '"')
                    buf.Append('\\', backslashes * 2 + 1);
                else
                    buf.Append('\\', backslashes);
                backslashes = 0;
                buf.Append(ch);
            }
            // Trailing backslashes are doubled so they do not escape the closing quote; C:\dir\
            // becomes "C:\dir\\".
            buf.Append('\\', backslashes * 2);
            return buf.Append('"').ToString();
        }
        /// <summary>
        /// Identifies the archive type by comparing the file's first bytes with fixed signatures,
        /// ignoring the extension. The longest signature is checked first, so a shorter one cannot
        /// match by accident.
        /// </summary>
        private static ArchiveFormat GetArchiveFormatFromHeader(string actualPath)
        {
            byte[] formatHeaderSevenZip = { 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C, 0x00, 0x00 };
            byte[] formatHeaderZip = { 0x50, 0x4B, 0x03, 0x04 };
            byte[] formatHeaderGZip = { 0x1F, 0x8B };
            byte[] formatHeaderBZip2 = { 0x42, 0x5A, 0x68 };

            // The signatures go through the same BitConverter calls as the file bytes, so byte
            // order plays no part in the comparison.
            long sevenZipSignature = BitConverter.ToInt64(formatHeaderSevenZip, 0);
            int zipSignature = BitConverter.ToInt32(formatHeaderZip, 0);
            ushort gzipSignature = BitConverter.ToUInt16(formatHeaderGZip, 0);
            byte[] actualHeader = new byte[8];
            using (FileStream file = File.OpenRead(actualPath))
                file.Read(actualHeader, 0, 6);
            if (BitConverter.ToInt64(actualHeader, 0) == sevenZipSignature)
                return ArchiveFormat.SevenZip;
            else if (BitConverter.ToInt32(actualHeader, 0) == zipSignature)
                return ArchiveFormat.Zip;
            else if (BitConverter.ToUInt16(actualHeader, 0) == gzipSignature)
                return ArchiveFormat.GZip;
            else if (actualHeader[0] == formatHeaderBZip2[0] && actualHeader[1] == formatHeaderBZip2[1] && actualHeader[2] == formatHeaderBZip2[2])
                return ArchiveFormat.BZip2;
            else
                return ArchiveFormat.Other;
        }

        /// <summary>
        /// Locates 7-Zip under the Tools folder and runs it hidden with the given arguments.
        /// Returns true only when it wrote nothing to standard error; on any failure it reports a
        /// status through argsPtr and returns false, so callers simply return.
        /// </summary>
        private static bool RunSevenZip(IntPtr argsPtr, String args, string filePath, string password)
        {
            string toolPath = PrilaNexNative._getToolsParentPath();
            if (String.IsNullOrEmpty(toolPath))
            {
                ReportStatus(argsPtr, -103007, "The program 7-zip\\7za.exe must be placed in the Tools folder. Tools folder was not found.");
                return false;
            }
            // 7z.exe is preferred, with 7za.exe in the same folder as the fallback.
            string toolLocation = Path.Combine(toolPath, "Tools", "7-zip", "7z.exe");
            if (!File.Exists(toolLocation))
            {
                toolLocation  = Path.Combine(toolPath, "Tools", "7-zip", "7za.exe");
                if(!File.Exists(toolLocation))
                { 
                    ReportStatus(argsPtr, -103007, "The program 7z.exe or 7za.exe must be placed in the Tools\\7-zip folder.");
                    return false;
                }
            }
            using Process process = Process.Start(new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName = toolLocation,
                Arguments = args,
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            using StreamReader errorReader = process.StandardError;
            // The error stream is read to its end before WaitForExit, because waiting first could
            // block if the child fills the redirected pipe.
            string error = errorReader.ReadToEnd();
            process.WaitForExit();
            // Any error text counts as failure, whatever the exit code; standard output is neither
            // redirected nor examined.
            if (!string.IsNullOrEmpty(error))
            {
                int errorCode = -103004;
                string message = "The " + StructuredMessage.FilePath(filePath) + " could not be extracted successfully.\r\n" + error;
                // A wrong-password message with no password given gets its own code, -103005, and
                // a message without the tool output. When a password was supplied, the same text
                // stays under -103004 with the full output.
                if (error.Contains("Wrong password?") && string.IsNullOrEmpty(password))
                {
                    errorCode = -103005;
                    message = "The " + StructuredMessage.FilePath(filePath) + " could not be extracted successfully. No password provided for encrypted file.";
                }
                ReportStatus(argsPtr, errorCode, message);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns the name of the single member of a gzip file, taken from the header or, failing
        /// that, derived from the archive path. The stream is rewound to the start before a name is
        /// returned.
        /// </summary>
        private static string ReadGZipFileName(IntPtr argsPtr, FileStream originalFileStream, string filePath)
        {
            // Byte 3 is the flag byte. The name is read only when its 0x08 bit is set.
            originalFileStream.Seek(3, SeekOrigin.Begin);
            int flags = originalFileStream.ReadByte();
            if (flags >= 0 && (flags & 0x08) != 0)
            {
                // The fixed header is 10 bytes long. The name follows it, after the extra field
                // when the 0x04 bit is set.
                originalFileStream.Seek(10, SeekOrigin.Begin); // Contains filename
                if ((flags & 0x04) != 0)
                {
                    // The extra-field length is two bytes, low byte first; bytes 0x06 0x00, for
                    // example, skip six bytes.
                    int xlen = originalFileStream.ReadByte() | (originalFileStream.ReadByte() << 8);
                    originalFileStream.Seek(xlen, SeekOrigin.Current);
                }
                int readbyte;
                List<byte> filenameLetters = new List<byte>();
                // Reading stops at the terminating zero byte or at end of file, where ReadByte
                // returns -1.
                while ((readbyte = originalFileStream.ReadByte()) > 0x00)
                    filenameLetters.Add((byte)readbyte);
                // Bytes outside the ASCII range are decoded as question marks.
                string fileExtracted = Encoding.ASCII.GetString(filenameLetters.ToArray());
                originalFileStream.Seek(0, SeekOrigin.Begin);
                return fileExtracted;
            }
            else if (flags >= 0)
            {
                // With no stored name, the member is named as 7-Zip names it: the archive name
                // without its extension, ".tar" for a tgz, tpz or apk, and "~" added when the
                // archive name has no extension.
                originalFileStream.Seek(0, SeekOrigin.Begin);
                string extension = Path.GetExtension(filePath).ToLowerInvariant();
                if (extension == ".tgz" || extension == ".tpz" || extension == ".apk")
                    return Path.GetFileNameWithoutExtension(filePath) + ".tar";
                // For example, report.gz yields report, backup.tgz yields backup.tar, and a file
                // named archive yields archive~.
                return extension.Length > 0 ? Path.GetFileNameWithoutExtension(filePath) : Path.GetFileName(filePath) + "~";
            }
            else
            {
                ReportStatus(argsPtr, -103008, "The " + StructuredMessage.FilePath(filePath) + " may be corrupt as it does not contain a filename");
                return null;
            }
        }
        /// <summary>
        /// Quotes a plain-text reply by prefixing each line of the original with "&gt; ", ending
        /// every line with Environment.NewLine. An empty original gives an empty string.
        /// </summary>
        private static string IndentEmailReply(string original)
        {
            StringBuilder buf = new StringBuilder();
            using (StringReader reader = new StringReader(original))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    buf.Append("> ").AppendLine(line);
                }
            }
            return buf.ToString();
        }
        /// <summary>
        /// Writes an email to filepath instead of sending it: a .msg extension goes through MsgKit,
        /// and any other extension is written as MIME text via System.Net.Mail. Address values are
        /// read as a single row across columns, attachments as rows with path, MIME type and
        /// display name in columns one to three, and headers as rows of name and value. On success
        /// the result holds the output path.
        /// </summary>
        public static ErrorCode SendEmail(IntPtr argsPtr, string from, IntPtr to, string subject, string emailBody, int isHtml,
            IntPtr emailAttachments, IntPtr cc, IntPtr bcc, String filepath, String inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation, IntPtr resultPtr)
        {
            ExpressionValue result = new ExpressionValue(resultPtr);
            // The result starts as a CannotConnect error and is overwritten only after the file is
            // saved, so any failure inside Execute leaves that error in place.
            result.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.CannotConnect));

            return Execute(() =>
            {
                ExpressionValue valuesTo = new ExpressionValue(to);
                ExpressionValue valuesMsgHeaders = new ExpressionValue(msgHeaders);
                ExpressionValue valuesAttachments = null;
                if (emailAttachments != IntPtr.Zero)
                    valuesAttachments = new ExpressionValue(emailAttachments);
                // A pointer whose value is a single null scalar is treated like no pointer at all;
                // the same check follows for cc and bcc.
                if (valuesAttachments != null && !valuesAttachments.IsArray && valuesAttachments.ScalarValue == null)
                    valuesAttachments = null;
                ExpressionValue valuesCc = null;
                if (cc != IntPtr.Zero)
                    valuesCc = new ExpressionValue(cc);
                if (valuesCc != null && !valuesCc.IsArray && valuesCc.ScalarValue == null)
                    valuesCc = null;
                ExpressionValue valuesBcc = null;
                if (bcc != IntPtr.Zero)
                    valuesBcc = new ExpressionValue(bcc);
                if (valuesBcc != null && !valuesBcc.IsArray && valuesBcc.ScalarValue == null)
                    valuesBcc = null;
                string ext = Path.GetExtension(filepath);
                String newFilepath;
                EmailDetails inReplyTo = null;
                if (!String.IsNullOrEmpty(inReplyToPath))
                {
                    // The replied-to email supplies the In-Reply-To and References values. When
                    // appendTrail is nonzero its body is also quoted below the new text, which may
                    // switch isHtml to 1.
                    inReplyTo = GetEmailDetails(PrilaNexNative._resolveFilePath(argsPtr, inReplyToPath, FileAccessPurpose.Read, 0), true, true, String.Empty, String.Empty);
                    if (appendTrail != 0)
                        AppendTrailToEmailBody(ref emailBody, ref isHtml, inReplyTo);
                }
                if (ext.EqualsI(".msg"))
                {
                    // Streams opened for renamed attachments must stay open until msg.Save, so
                    // they are collected here and disposed in the finally block.
                    List<Stream> streams = new List<Stream>();
                    // The from value is used as both the display name and the address of the
                    // sender.
                    MsgKit.Email msg = new MsgKit.Email(new MsgKit.Sender(from, from, MsgKit.Enums.AddressType.Smtp, MsgKit.Enums.MessageFormat.TextAndHtml, false, true),
                        subject, true, false, false);
                    if (valuesMsgHeaders.IsArray)
                    {
                        for (int i = 0; i < valuesMsgHeaders.Rows; i++)
                            msg.TransportMessageHeaders.SetHeaderValue(valuesMsgHeaders.GetArrayCellValue(i, 0).ToString(), valuesMsgHeaders.GetArrayCellValue(i, 1).ToString());
                    }
                    try
                    {
                        // MsgKit keeps plain text and HTML in separate properties, so only the one
                        // matching isHtml is set.
                        if (isHtml == 0)
                            msg.BodyText = emailBody;
                        else
                            msg.BodyHtml = emailBody;
                        for (int i = 0; i < valuesTo.Cols; i++)
                        {
                            String toAddress = valuesTo.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(toAddress))
                                msg.Recipients.AddTo(toAddress, "", MsgKit.Enums.AddressType.Smtp);
                        }
                        for (int i = 0; valuesAttachments != null && i < valuesAttachments.Rows; i++)
                        {
                            String attachmentPath = (valuesAttachments.IsArray ? valuesAttachments.GetArrayCellValue(i, 0) : valuesAttachments.ScalarValue) as string;
                            if (!string.IsNullOrEmpty(attachmentPath))
                            {
                                string attachmentName = valuesAttachments.IsArray ? valuesAttachments.GetArrayCellValue(i, 2) as string : null;
                                // Without a display name the attachment is added by path; with
                                // one, the file is opened and added as a stream under that name.
                                if (String.IsNullOrEmpty(attachmentName))
                                    msg.Attachments.Add(attachmentPath, -1, false, "");
                                else
                                {
                                    FileStream stream = File.OpenRead(attachmentPath);
                                    streams.Add(stream);
                                    msg.Attachments.Add(stream, attachmentName, -1, false, "");
                                }
                            }
                        }
                        for (int i = 0; valuesCc != null && i < valuesCc.Cols; i++)
                        {
                            String ccAddress = valuesCc.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(ccAddress))
                                msg.Recipients.AddCc(ccAddress, "", MsgKit.Enums.AddressType.Smtp);
                        }
                        for (int i = 0; valuesBcc != null && i < valuesBcc.Cols; i++)
                        {
                            String bccAddress = valuesBcc.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(bccAddress))
                                msg.Recipients.AddBcc(bccAddress, "", MsgKit.Enums.AddressType.Smtp);
                        }
                        // References lists the replied-to email's own references followed by its
                        // message id; for example, references <a> and <b> with id <c> give "<a>
                        // <b> <c>".
                        if (!String.IsNullOrEmpty(inReplyTo?.MessageId))
                        {
                            msg.InReplyToId = inReplyTo.MessageId;
                            if (inReplyTo?.References != null)
                                msg.InternetReferences = String.Join(" ", inReplyTo.References) + " " + inReplyTo.MessageId;
                            else
                                msg.InternetReferences = inReplyTo.MessageId;
                        }
                        // filepath is passed by reference, so the result reports the value it
                        // holds after resolution, while the file is saved to the returned path.
                        newFilepath = ResolveOutputFileNameOrPath(argsPtr, ref filepath, ".msg");
                        msg.Save(newFilepath);
                        result.SetScalarValue(filepath);
                    }
                    finally
                    {
                        foreach (var stream in streams)
                            stream.Dispose();
                        msg?.Dispose();
                    }
                }
                else
                {
                    using (MailMessage msg = new MailMessage())
                    {
                        // A unique placeholder address fills in for a missing From or To, and
                        // FixupEmlFile later drops the header lines that carry it.
                        string dummyAddress = Guid.NewGuid().ToString("N") + "@unsent.example";

                        if (!String.IsNullOrEmpty(from))
                        {
                            try
                            {
                                // An invalid From raises FunctionStatusException -98002 with the
                                // parser's message; the To, attachment, CC and BCC steps below do
                                // the same with their own codes.
                                msg.From = new MailAddress(from);
                            }
                            catch (Exception ex)
                            {
                                throw new FunctionStatusException(-98002, "The 'From' address is not valid: " + ex.Message);
                            }
                        }
                        else
                            msg.From = new MailAddress(dummyAddress);
                        msg.Subject = subject;
                        msg.Body = emailBody;
                        msg.IsBodyHtml = isHtml != 0;
                        msg.Headers.Add("X-Unsent", "1"); // This adds a header which behaves as a trigger to make Outlook open the draft as an unsent email in the e-mail editor rather than as a draft in read-only mode
                        if (!String.IsNullOrEmpty(inReplyTo?.MessageId))
                        {
                            msg.Headers.Add("In-Reply-To", inReplyTo.MessageId);
                            if (inReplyTo?.References != null)
                                msg.Headers.Add("References", String.Join(" ", inReplyTo.References) + " " + inReplyTo.MessageId);
                            else
                                msg.Headers.Add("References", inReplyTo.MessageId);
                        }
                        if (valuesMsgHeaders.IsArray)
                        {
                            // Headers.Set replaces any header of the same name, so a
                            // caller-supplied header can override X-Unsent or the reply headers
                            // added above.
                            for (int i = 0; i < valuesMsgHeaders.Rows; i++)
                                msg.Headers.Set(valuesMsgHeaders.GetArrayCellValue(i, 0).ToString(), valuesMsgHeaders.GetArrayCellValue(i, 1).ToString());
                        }
                        for (int i = 0; i < valuesTo.Cols; i++)
                        {
                            String toAddress = valuesTo.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(toAddress))
                            {
                                try
                                {
                                    msg.To.Add(toAddress);
                                }
                                catch (Exception ex)
                                {
                                    throw new FunctionStatusException(-98003, "Error in reading To address: " + ex.Message);
                                }
                            }
                        }
                        // With no usable To address the placeholder is added, and FixupEmlFile
                        // removes its To line again.
                        if (msg.To.Count == 0)
                            msg.To.Add(dummyAddress);
                        for (int i = 0; valuesAttachments != null && i < valuesAttachments.Rows; i++)
                        {
                            String attachmentPath = (valuesAttachments.IsArray ? valuesAttachments.GetArrayCellValue(i, 0) : valuesAttachments.ScalarValue) as string;
                            if (!string.IsNullOrEmpty(attachmentPath))
                            {
                                // Column two holds an optional MIME type and column three an
                                // optional display name; a null type leaves the content type to
                                // the single-argument Attachment constructor.
                                string type = valuesAttachments.IsArray ? valuesAttachments.GetArrayCellValue(i, 1) as string : null;
                                Attachment att;
                                if (type != null)
                                    att = new Attachment(attachmentPath, type);
                                else
                                    att = new Attachment(attachmentPath);
                                string name = valuesAttachments.IsArray ? valuesAttachments.GetArrayCellValue(i, 2) as string : null;
                                if (!string.IsNullOrEmpty(name))
                                    att.Name = name;
                                try
                                {
                                    msg.Attachments.Add(att);
                                }
                                catch (Exception ex)
                                {
                                    throw new FunctionStatusException(-98007, "The email attachments are not valid: " + ex.Message);
                                }
                            }
                        }
                        for (int i = 0; valuesCc != null && i < valuesCc.Cols; i++)
                        {
                            String ccAddress = valuesCc.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(ccAddress))
                            {
                                try
                                {
                                    msg.CC.Add(ccAddress);
                                }
                                catch (Exception ex)
                                {
                                    throw new FunctionStatusException(-98005, "The 'CC' addresses are not valid: " + ex.Message);
                                }
                            }
                        }
                        for (int i = 0; valuesBcc != null && i < valuesBcc.Cols; i++)
                        {
                            String bccAddress = valuesBcc.GetArrayCellValue(0, i) as String;
                            if (!String.IsNullOrEmpty(bccAddress))
                            {
                                try
                                {
                                    msg.Bcc.Add(bccAddress);
                                }
                                catch (Exception ex)
                                {
                                    throw new FunctionStatusException(-98006, "The 'BCC' addresses are not valid: " + ex.Message);
                                }
                            }
                        }

                        // The message is first written to a uniquely named file in the temp data
                        // folder and then copied, filtered, to the final path.
                        string tempPath = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString("N"));

                        GenerateEmail(msg, tempPath);

                        String bccString;

                        // FixupEmlFile writes the Bcc addresses as their own header line, which is
                        // built here and wrapped to the header line length.
                        if (msg.Bcc.Count != 0)
                            bccString = BuildWrappedMailAddresses("Bcc: ", msg.Bcc);
                        else
                            bccString = String.Empty;

                        newFilepath = ResolveOutputFileNameOrPath(argsPtr, ref filepath, ext);
                        FixupEmlFile(tempPath, newFilepath, dummyAddress, bccString);
                        result.SetScalarValue(filepath);
                    }
                }
            }, argsPtr);
        }
        /// <summary>
        /// Adds the quoted earlier email below emailBody, switching the new body to HTML when the
        /// earlier one has an HTML part. Plain text replying to plain text gets a dashed separator
        /// and "&gt; " quoting. Plain text replying to HTML is HTML-encoded, with line breaks
        /// turned into &lt;br&gt;, and isHtml becomes 1. An HTML body gets the earlier HTML, or its
        /// encoded text, inside a blockquote.
        /// </summary>
        public static void AppendTrailToEmailBody(ref string emailBody, ref int isHtml, EmailDetails inReplyTo)
        {
            // SentOn holds an OLE Automation date; it is converted with DateTime.FromOADate and
            // labelled as UTC in the header line.
            var inReplyToDate = string.Format("On {0:MMM d, yyyy, HH:mm:ss tt} UTC, {1} wrote:", DateTime.FromOADate(inReplyTo.SentOn.Value), inReplyTo.From);
            if (isHtml == 0)
            {
                if (String.IsNullOrEmpty(inReplyTo.HtmlBody))
                {
                    emailBody = emailBody +
                    "\r\n\r\n---------------------------\r\n" +
                    inReplyToDate + "\r\n\r\n" +
                    IndentEmailReply(inReplyTo.TextBody);
                }
                else
                {
                    isHtml = 1;
                    emailBody = "<p>" + WebUtility.HtmlEncode(emailBody).Replace("\r\n", "<br>").Replace("\n", "<br>") + "</p>" + "\r\n" +
                    "<div><hr>" +
                    "<p>" + inReplyToDate + "</p>" +
                    "<blockquote>" + inReplyTo.HtmlBody + "</blockquote></div>";
                }
            }
            else
            {
                emailBody = emailBody +
                    "<div><hr>" +
                    "<p>" + inReplyToDate + "</p>" +
                    "<blockquote>" + (String.IsNullOrEmpty(inReplyTo.HtmlBody) ?
                    WebUtility.HtmlEncode(inReplyTo.TextBody).Replace("\r\n", "<br>").Replace("\n", "<br>") :
                    inReplyTo.HtmlBody) + "</blockquote></div>";
            }
        }
        /// <summary>
        /// Joins the addresses after prefix into one header value folded into lines of at most 78
        /// characters, each continuation line starting with a space. Each address stays whole with
        /// its trailing comma. One longer than 78 characters still gets a line to itself, since a
        /// line holding nothing yet accepts any piece.
        /// </summary>
        private static string BuildWrappedMailAddresses(string prefix, MailAddressCollection addresses)
        {
            var sb = new StringBuilder();
            int len = 0;
            for (int i = 0; i < addresses.Count; i++)
            {
                var s = prefix + addresses[i].ToString() + (i < addresses.Count - 1 ? "," : "");
                // Only the first address carries the prefix; every later one, including the first
                // on a new line, starts with a space.
                prefix = " ";
                if (len == 0 || len + s.Length <= 78)
                {
                    sb.Append(s);
                    len += s.Length;
                }
                else
                {
                    sb.AppendLine();
                    len = 0;
                    // Example: with len at 70 and a 15-character piece, 85 exceeds 78, so a line
                    // break is written and the same index is tried again on the new line.
                    i--; // Preserve the current address
                }
            }
            return sb.ToString();
        }
        /// <summary>
        /// Writes the message in MIME form to filepath without sending it. It builds
        /// System.Net.Mail's internal MailWriter over a file stream and calls MailMessage's
        /// internal Send method through reflection.
        /// </summary>
        public static void GenerateEmail(this MailMessage msg, string filepath)
        {
            Type mailWriterType = typeof(SmtpClient).Assembly.GetType("System.Net.Mail.MailWriter");
            using (FileStream fileStream = new FileStream(filepath, FileMode.Create))
            {
                object mailWriter = mailWriterType.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { typeof(Stream) }, null)
                                                .Invoke(new object[] { fileStream });
                MethodInfo sendMethod = typeof(MailMessage).GetMethod("Send", BindingFlags.NonPublic | BindingFlags.Instance);
                // The internal Send takes two or three parameters depending on the runtime; both
                // shapes are handled, with true passed for each argument after the writer.
                if (sendMethod.GetParameters().Length == 2)
                    sendMethod.Invoke(msg, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { mailWriter, (object)true }, null);
                else
                    sendMethod.Invoke(msg, BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { mailWriter, (object)true, (object)true }, null);
                // The writer's internal Close runs before the using block disposes the stream, so
                // its output is complete in the file.
                mailWriter.GetType().GetMethod("Close", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(mailWriter, BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { }, null);
            }
        }
        /// <summary>
        /// Copies the generated message from tempPath to filePath line by line, writing bccString
        /// above the first line. It leaves out every X-Sender line and the From, X-Receiver and To
        /// lines that begin with the placeholder address. If tempPath is empty nothing is written,
        /// the Bcc line included, and the temp file is left in place.
        /// </summary>
        public static void FixupEmlFile(String tempPath, String filePath, String dummyEmail, String bccString)
        {
            using (StreamReader reader = new StreamReader(tempPath))
            {
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    string line;
                    // firstLine turns true once the Bcc line has had its chance, so that line is
                    // written at most once.
                    bool firstLine = false;
                    while ((line = reader.ReadLine()) != null)
                    {
                        if (!firstLine)
                        {
                            if (!String.IsNullOrEmpty(bccString))
                                writer.WriteLine(bccString);
                            firstLine = true;
                        }

                        // A real From or To line is kept, since only lines beginning with the
                        // placeholder address are dropped.
                        if (line.StartsWith("X-Sender:") ||
                        line.StartsWith("From: " + dummyEmail) ||
                        line.StartsWith("X-Receiver: " + dummyEmail) ||
                        line.StartsWith("To: " + dummyEmail))
                            continue;

                        writer.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// Opens the workbook with ExcelHelper, using password, and returns its sheet names as an
        /// array in namesValPtr. Errors come back through the out parameters set by Execute.
        /// </summary>
        public static ErrorCode GetSheetNames(String fileName, String password, IntPtr namesValPtr, out IntPtr errorMsg, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsg, out errorMsgLength, out statusCode, () =>
            {
                ExpressionValue namesVal = new ExpressionValue(namesValPtr);
                using (ExcelHelper helper = ExcelHelper.Build(fileName, password, false))
                {
                    string[] sheetNames = helper.GetSheetNames();
                    namesVal.SetArrayValue(sheetNames);
                }
            });
        }

        /// <summary>
        /// Fills an XML template with rows of values. The first element carrying the skt Repeat
        /// attribute is cloned once per row, and each Replace element in a clone becomes the text
        /// of the cell named by its 1-based id. The result is saved to resultPath; the return codes
        /// report a missing Repeat element or a bad id.
        /// </summary>
        public static ErrorCode GenerateXml(string templatePath, string resultPath, IntPtr valuesPtr)
        {
            ExpressionValue values = new ExpressionValue(valuesPtr);
            XName repeatAttr = skt + "Repeat";
            XName replaceName = skt + "Replace";
            try
            {
                XElement template = XElement.Load(templatePath);
                // Descendants excludes the root, so the root itself cannot be the repeated
                // element, and only the first marked element is used.
                XElement repeatEle = template.Descendants().FirstOrDefault(e => e.Attribute(repeatAttr) != null);
                if (repeatEle == null)
                    return ErrorCode.ExportXmlNoRepeatElement;
                // A scalar NA error means there are no rows, so the marked element is dropped from
                // the output.
                if (!values.IsArray && values.ScalarValue is ErrorWrapper && ((ErrorWrapper)values.ScalarValue).ToErrorType() == ErrorType.NA)
                {
                    repeatEle.Remove();
                }
                else
                {
                    // The marker attribute is removed before cloning so no copy carries it. If
                    // values has zero rows, the element stays in place unfilled.
                    repeatEle.Attribute(repeatAttr).Remove();
                    XElement prevEle = null;
                    for (int i = 0; i < values.Rows; i++)
                    {
                        XElement element = new XElement(repeatEle);
                        // ToArray snapshots the placeholders, because ReplaceWith changes the tree
                        // during the loop.
                        foreach (XElement e in element.Descendants(replaceName).ToArray())
                        {
                            int id = (int?)e.Attribute("id") ?? 0;
                            // A missing id reads as 0 and fails this check, returning
                            // ExportXmlInvalidID before anything is saved.
                            if (id <= 0 || id > values.Cols)
                                return ErrorCode.ExportXmlInvalidID;
                            string fmt = (string)e.Attribute("format");
                            object value = values.GetArrayCellValue(i, id - 1);
                            // Example: id 2 with format {0:0.00} and a second cell of 3.14159
                            // gives 3.14; with no format the value is converted using the
                            // invariant culture.
                            string str = (string.IsNullOrEmpty(fmt)) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, value);
                            e.ReplaceWith(str);
                        }
                        // The first clone takes the template element's place and each later one
                        // goes after the previous clone, so rows keep their order.
                        if (i == 0)
                            repeatEle.ReplaceWith(element);
                        else
                            prevEle.AddAfterSelf(element);
                        prevEle = element;
                    }
                }
                template.Save(resultPath);
            }
            catch (Exception e)
            {
                throw;
            }
            return ErrorCode.Success;
        }

        /// <summary>
        /// Replaces Replace placeholders under element with values, in one of two modes. In static
        /// mode, row 0 of values holds tag names and row 1 their values, and each value goes to
        /// every placeholder whose tag attribute, or parent element name when it has none, matches.
        /// Otherwise placeholders are taken in document order and filled from the cells of row, one
        /// column each. In both modes Ignore and NA errors and null become empty text, other errors
        /// their display text, and an attribute setting puts the value on the parent instead.
        /// </summary>
        public static void ModifyReplaceAttribute(XElement element, XName replaceName, ExpressionValue values, int row, bool staticField = false)
        {
            if (staticField)
            {
                // The lookup is built once, before any replacement, so each placeholder's tag is
                // fixed before any placeholder is removed.
                var lookup = element.Descendants(replaceName).ToLookup(e =>
                {
                    string tag = (string)e.Attribute("tag");
                    if (tag == null)
                        tag = e.Parent.Name.LocalName;

                    return tag;
                });

                for (int i = 0; i < values.Cols; i++)
                {
                    string tagName = values.GetArrayCellValue(0, i).ToString();
                    // A tag with no matching placeholders is skipped, since the lookup returns an
                    // empty group.
                    foreach (XElement e in lookup[tagName])
                    {
                        string fmt = (string)e.Attribute("format");
                        string attr = (string)e.Attribute("attribute");
                        object value = values.GetArrayCellValue(1, i);
                        String val;
                        if (value is ErrorWrapper)
                        {
                            var err = ((ErrorWrapper)value).ToErrorType();
                            if (err == ErrorType.Ignore || err == ErrorType.NA)
                                val = "";
                            else
                                val = CellValueFormatter.ErrorToString(err);
                        }
                        else if (value != null)
                            val = (string.IsNullOrEmpty(fmt)) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, value);
                        else
                            val = "";
                        if (attr == null)
                            e.ReplaceWith(val);
                        else
                        {
                            // Example: a placeholder with attribute="href" sets href on its parent
                            // to the value, then removes itself.
                            e.Parent.SetAttributeValue(attr, val);
                            e.Remove();
                        }
                    }
                }
            }
            else
            {
                int i = 0;
                // ToArray fixes the placeholder list before the loop changes the tree.
                XElement[] elements = element.Descendants(replaceName).ToArray();
                foreach (XElement e in elements)
                {
                    string fmt = (string)e.Attribute("format");
                    string attr = (string)e.Attribute("attribute");
                    object value = values.GetArrayCellValue(row, i);
                    String val;
                    if (value is ErrorWrapper)
                    {
                        var err = ((ErrorWrapper)value).ToErrorType();
                        if (err == ErrorType.Ignore || err == ErrorType.NA)
                            val = "";
                        else
                            val = CellValueFormatter.ErrorToString(err);
                    }
                    else if (value != null)
                        val = (string.IsNullOrEmpty(fmt)) ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) : string.Format(System.Globalization.CultureInfo.InvariantCulture, fmt, value);
                    else
                        val = "";
                    if (attr == null)
                        e.ReplaceWith(val);
                    else
                    {
                        e.Parent.SetAttributeValue(attr, val);
                        e.Remove();
                    }
                    i++;
                    // Once every column is used the loop stops, leaving any further placeholders
                    // in place; with fewer placeholders than columns, the extra cells are ignored.
                    if (i >= values.Cols)
                        break;
                }
            }
        }
        /// <summary>
        /// Applies each range in sequenceValues to one repeating section, then applies staticValues
        /// to the whole template. Every pass searches for the first element still carrying the
        /// Repeat attribute. Processed sections lose the attribute or are removed, so range j pairs
        /// with the j-th marked element in document order.
        /// </summary>
        public static void ModifyTemplateXml(XElement template, ExpressionValue sequenceValues, ExpressionValue staticValues, XmlTemplateType templateType)
        {
            XName repeatAttr = skt + "Repeat";
            XName replaceName = skt + "Replace";
            if (sequenceValues.IsArray && sequenceValues.Sequence != null)
            {
                for (int j = 0; j < sequenceValues.Cols; j++)
                {
                    ExpressionValue values = sequenceValues.Sequence[j];
                    XElement repeatEle = template.Descendants().FirstOrDefault(e => e.Attribute(repeatAttr) != null);
                    if (repeatEle == null)
                        throw new FunctionStatusException(-repeatNotFoundCodes[(int)templateType], FormattableString.Invariant($"No repeat attribute found in xml template file corresponding to range {j + 1}."));
                    if (!values.IsArray && values.ScalarValue is ErrorWrapper && ((ErrorWrapper)values.ScalarValue).ToErrorType() == ErrorType.NA)
                        repeatEle.Remove();
                    else
                    {
                        repeatEle.Attribute(repeatAttr).Remove();
                        XElement prevEle = null;
                        for (int i = 0; i < values.Rows; i++)
                        {
                            XElement element = new XElement(repeatEle);
                            // Each clone is filled from its own row i, with columns matched to
                            // placeholders in document order.
                            ModifyReplaceAttribute(element, replaceName, values, i);
                            if (i == 0)
                                repeatEle.ReplaceWith(element);
                            else
                                prevEle.AddAfterSelf(element);
                            prevEle = element;
                        }
                    }
                }
            }
            // Static values are applied last, to all placeholders left anywhere in the template,
            // cloned sections included.
            if (staticValues.IsArray)
                ModifyReplaceAttribute(template, replaceName, staticValues, 0, true);
            // The root's declaration of the skt namespace is removed so the output does not
            // declare it; declarations on other elements are left alone.
            XAttribute attr = template.Attributes().FirstOrDefault(a => a.IsNamespaceDeclaration && a.Value == skt.NamespaceName);
            if (attr != null)
                attr.Remove();
        }
    }
}
