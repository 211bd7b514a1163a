/*
 * Reads email files, either Outlook storage messages or MIME, into a result table of header, body
 * and attachment fields. It also lists the merged cell ranges of an Excel worksheet that touch an
 * area, and loads Excel data through native-facing entry points. GetDataFromEmail maps the tag
 * rows of Details to result columns and calls GetEmailDetails for each file. GetEmailDetails tries
 * the Outlook format first, falls back to MIME, and calls the two GetAllAttachments overloads,
 * which call each other to walk embedded messages and save ordinary attachments to disk. The two
 * Execute overloads turn exceptions from a lambda into status codes and messages for the native
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ude;
using System.IO.Compression;
using CsQuery;
using System.Security.Cryptography.X509Certificates;
using MsgReader.Outlook;
using Newtonsoft.Json.Linq;
using MsgReader.Mime.Header;
using PrilaNex.AppModel;
using System.Runtime.InteropServices;
using System.IO;
using ErrorWrapper = System.Runtime.InteropServices.ErrorWrapper;
using OfficeOpenXml;

namespace PrilaNex.net
{
    static partial class DataFunctions
    {
        /// <summary>
        /// Walks an Outlook message's attachments and appends one (name, saved path, content type)
        /// tuple to attachments for each ordinary file, descending into embedded messages instead
        /// of saving them. Outlook attachments always record an empty content type. Each saved file
        /// gets its own new GUID subfolder under directory, so two attachments with the same name
        /// never overwrite each other.
        /// </summary>
        public static void GetAllAttachments(MsgReader.Outlook.Storage.Message msg, string directory, List<Tuple<string, string, string>> attachments)
        {
            foreach (var attachment in msg.Attachments)
            {
                // An exact type match sends an embedded Outlook message straight into recursion;
                // no bytes are parsed for it.
                if (attachment.GetType() == typeof(MsgReader.Outlook.Storage.Message))
                {
                    DataFunctions.GetAllAttachments(attachment as MsgReader.Outlook.Storage.Message, directory, attachments);
                }
                else if (attachment is MsgReader.Outlook.Storage.Attachment)
                {
                    var at = attachment as MsgReader.Outlook.Storage.Attachment;
                    // success is set only once the bytes have parsed as an Outlook message with
                    // headers. The catch filter reads it, so an exception thrown later inside the
                    // recursive walk propagates instead of dropping into the MIME and save-to-disk
                    // path.
                    bool success = false;
                    try {
                        using (var ms2 = new MemoryStream(at.Data))
                        using (var e2 = new MsgReader.Outlook.Storage.Message(ms2, FileAccess.Read, false)) {
                            // A parse with no headers is treated as not an Outlook message, and
                            // the throw routes control to the catch branch.
                            if (e2.Headers == null)
                                throw new ArgumentException();
                            success = true;
                            DataFunctions.GetAllAttachments(e2, directory, attachments);
                        }
                    } catch when (!success) {
                        // Second attempt: the bytes are parsed as MIME, and only a result with
                        // both headers and an Id is walked as an embedded message. Anything else
                        // is saved as a file.
                        var e2 = new MsgReader.Mime.Message(at.Data);
                        // Attachment is embedded messaged from Mime.
                        if (e2.Headers != null && e2.Id != null)
                            DataFunctions.GetAllAttachments(e2, directory, attachments);
                        else {
                            var subdir = Path.Combine(directory, Guid.NewGuid().ToString());
                            Directory.CreateDirectory(subdir);
                            // The original name is kept only if it is non-empty and has no invalid
                            // filename character; otherwise a GUID plus the original extension is
                            // used. For example, "a/b.pdf" becomes "<guid>.pdf", and a null name
                            // gives just the GUID.
                            var outputFile = Path.Combine(subdir, IsValidFileName(at.FileName) ? at.FileName : (Guid.NewGuid().ToString() + Path.GetExtension(at.FileName)));
                            using (var stream = new MemoryStream(at.Data))
                            using (var fileStream = new FileStream(outputFile, FileMode.Create, FileAccess.Write))
                                stream.CopyTo(fileStream);
                            // The tuple keeps the original name, even when it was replaced on
                            // disk, together with the path actually written.
                            attachments.Add(Tuple.Create(at.FileName, outputFile, ""));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// MIME counterpart of the walk above, with the same recursion and fallback. Each
        /// attachment's Body bytes are tried first as an Outlook message and then as MIME. Saved
        /// files record the attachment's ContentType as text.
        /// </summary>
        public static void GetAllAttachments(MsgReader.Mime.Message msg, string directory, List<Tuple<string, string, string>> attachments)
        {
            foreach (var attachment in msg.Attachments) {
                // Reset for each attachment; as in the Outlook overload, it keeps failures inside
                // the recursive walk from falling through to the save path.
                bool success = false;
                try {
                    using (var ms2 = new MemoryStream(attachment.Body))
                    using (var e2 = new MsgReader.Outlook.Storage.Message(ms2, FileAccess.Read, false)) {
                        if (e2.Headers == null)
                            throw new ArgumentException();
                        success = true;
                        DataFunctions.GetAllAttachments(e2, directory, attachments);
                    }
                } catch when (!success) {
                    var e2 = new MsgReader.Mime.Message(attachment.Body);
                    // Attachment is embedded messaged from Mime.
                    if (e2.Headers != null && e2.Id != null)
                        DataFunctions.GetAllAttachments(e2, directory, attachments);
                    else {
                        var subdir = Path.Combine(directory, Guid.NewGuid().ToString());
                        Directory.CreateDirectory(subdir);
                        var outputFile = Path.Combine(subdir, IsValidFileName(attachment.FileName) ? attachment.FileName : (Guid.NewGuid().ToString() + Path.GetExtension(attachment.FileName)));
                        // Save writes the attachment body to the chosen path; the directory was
                        // created just before.
                        attachment.Save(new FileInfo(outputFile));
                        attachments.Add(Tuple.Create(attachment.FileName, outputFile, attachment.ContentType.ToString()));
                    }
                }
            }
        }

        /// <summary>
        /// A name counts as usable when it is non-empty and contains no character from
        /// Path.GetInvalidFileNameChars.
        /// </summary>
        private static bool IsValidFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;
            if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            return true;
        }

        /// <summary>
        /// Native entry point. Details holds one field tag per row in column 0, and the tag at row
        /// i decides what result column i holds; FilePaths holds one email file per row. The result
        /// gets one row per attachment of each file, with at least one row per file. A failing file
        /// does not stop the others: only the first failure's message and code are kept and
        /// reported after Execute returns.
        /// </summary>
        public static ErrorCode GetDataFromEmail(IntPtr argsPtr, IntPtr filePathsPtr, IntPtr DetailsPtr, IntPtr resultPtr, out int errorCode, out IntPtr errorMsgPtr, out int errorMsgLength)
        {
            // These record only the first file that fails; later failures leave them unchanged.
            int localErrorCode = 0;
            string firstError = null;

            var result = new ExpressionValue(resultPtr);
            errorCode = 0;
            // Execute catches exceptions thrown by the lambda and fills errorMsgPtr and errorCode.
            // Per-file read errors are caught inside the lambda and never reach it.
            var status = DataFunctions.Execute(out errorMsgPtr, out errorMsgLength, out errorCode, () => {
                var FilePaths = new ExpressionValue(filePathsPtr);
                var Details = new ExpressionValue(DetailsPtr);
                int i = 0;
                // Each index is the Details row, and so the result column, of one field; -1 means
                // the field was not asked for. An unknown tag matches nothing, so no code writes
                // its column. With a duplicate tag the last row wins and the earlier column is
                // left unwritten.
                int fromIndex = -1, toIndex = -1, subjectIndex = -1, bodyIndex = -1, textBodyIndex = -1, htmlBodyIndex = -1, attNameIndex = -1, attPathIndex = -1, attContentTypeIndex = -1, sentOnIndex = -1, ccIndex = -1 , bccIndex = -1, contentTypeIndex = -1, messageIdIndex = -1;
                for ( ; i < Details.Rows; i++) {
                    // The cast throws InvalidCastException for a non-string tag cell, which
                    // Execute reports as an unknown exception.
                    var tag = (string)Details.GetArrayCellValue(i, 0);
                         if (tag.EqualsI("from")) fromIndex = i;
                    else if (tag.EqualsI("to")) toIndex = i;
                    else if (tag.EqualsI("subject")) subjectIndex = i;
                    else if (tag.EqualsI("body")) bodyIndex = i;
                    else if (tag.EqualsI("textbody")) textBodyIndex = i;
                    else if (tag.EqualsI("htmlbody")) htmlBodyIndex = i;
                    else if (tag.EqualsI("attachmentname")) attNameIndex = i;
                    else if (tag.EqualsI("attachmentpath")) attPathIndex = i;
                    else if (tag.EqualsI("attachmenttype")) attContentTypeIndex = i;
                    else if (tag.EqualsI("senton")) sentOnIndex = i;
                    else if (tag.EqualsI("cc")) ccIndex = i;
                    else if (tag.EqualsI("bcc")) bccIndex = i;
                    else if (tag.EqualsI("contenttype")) contentTypeIndex = i;
                    else if (tag.EqualsI("messageid")) messageIdIndex = i;
                }

                string bodyDirectory = null;
                // Body files go into a new GUID folder per call, with a subfolder per message, since
                // every message writes to the fixed names body.txt and body.html.
                if (textBodyIndex >= 0 || htmlBodyIndex >= 0) {
                    // bodyDirectory is created only when text or HTML bodies are requested.
                    // Otherwise GetEmailDetails receives null and returns the body text itself
                    // instead of a file path.
                    bodyDirectory = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString());
                    if (!Directory.Exists(bodyDirectory))
                        Directory.CreateDirectory(bodyDirectory);
                }

                string directory = null;
                if (attNameIndex >= 0 || attPathIndex >= 0) {
                    // Attachments are saved under the temp data path itself; GetAllAttachments
                    // adds a GUID subfolder for each file. A non-null directory is also what tells
                    // GetEmailDetails to collect attachments at all.
                    directory = PrilaNexNative._getTempDataPath();
                    if (!Directory.Exists(directory))
                        Directory.CreateDirectory(directory);
                }

                var emailDetailsArray = new List<EmailDetails>();
                for (int j = 0; j < FilePaths.Rows; j++) {
                    // For row 0 a non-null ScalarValue takes precedence over the array cell, so a
                    // single path passed as a scalar is read.
                    var filePathValue = j == 0 && FilePaths.ScalarValue != null ? FilePaths.ScalarValue : FilePaths.GetArrayCellValue(j, 0);
                    EmailDetails emailDetails = null;

                    // A non-string or empty entry leaves emailDetails null. That gives a row of
                    // missing values, but no error is recorded for it.
                    if (filePathValue is string filePath && filePath.Length > 0) {
                        // Only the resolved path is opened; error messages below quote the path as
                        // the caller gave it.
                        var resolvedFilePath = PrilaNexNative._resolveFilePath(argsPtr, filePath, FileAccessPurpose.Read, 0);
                        try {
                            if (File.Exists(resolvedFilePath)) {
                                // The per-message subfolder is created inline only when
                                // bodyDirectory exists; otherwise null is passed.
                                emailDetails = GetEmailDetails(resolvedFilePath, textBodyIndex >= 0, htmlBodyIndex >= 0, bodyDirectory == null ? null : Directory.CreateDirectory(Path.Combine(bodyDirectory, Guid.NewGuid().ToString())).FullName, directory);
                            } else {
                                if (firstError is null) {
                                    // -104004 marks a missing file and -104005 a file that threw
                                    // while being read.
                                    firstError = "The " + StructuredMessage.FilePath(filePath) + " does not exist";
                                    localErrorCode = -104004;
                                }
                            }
                        } catch (Exception e) {
                            if (firstError is null) {
                                firstError = "The " + StructuredMessage.FilePath(filePath) + " could not be read. " + e.Message;
                                localErrorCode = -104005;
                            }
                        }
                    }
                    // Null entries are added as well, so emailDetailsArray stays aligned
                    // one-to-one with the rows of FilePaths.
                    emailDetailsArray.Add(emailDetails);
                }

                // Each file takes max(1, attachment count) rows. For example, files with 3
                // attachments, with none, and one that failed give 3 + 1 + 1 = 5 rows, with one
                // column per Details row.
                result.ConvertToArray(emailDetailsArray.Sum(d => Math.Max(1, d?.Attachments?.Count ?? 0)), Details.Rows);
                int row = 0;
                // missing marks every field of a file that produced no details; blank marks an
                // absent value from a file that was read.
                var blank = ErrorType.Blank.ToErrorWrapper();
                var missing = ErrorType.ValueNotAvailableError.ToErrorWrapper();
                foreach (var details in emailDetailsArray) {
                    // A message with no attachments, or read without attachment extraction, still
                    // takes one row. Message fields repeat on every attachment row of the same
                    // file.
                    var count = Math.Max(1, details?.Attachments?.Count ?? 0);
                    for (int index = 0; index < count; index++) {
                        // ElementAtOrDefault gives null past the end, for example index 0 of an
                        // empty or null list, which sends the row to the blank or missing branch.
                        var tup = details?.Attachments?.ElementAtOrDefault(index);
                        if (tup != null) {
                            if (attNameIndex >= 0)
                                result.SetArrayCellValue(row, attNameIndex, tup.Item1);
                            if (attPathIndex >= 0)
                                result.SetArrayCellValue(row, attPathIndex, tup.Item2);
                            if (attContentTypeIndex >= 0)
                                result.SetArrayCellValue(row, attContentTypeIndex, tup.Item3);
                        } else {
                            if (attNameIndex >= 0)
                                result.SetArrayCellValue(row, attNameIndex, details is null ? missing : blank);
                            if (attPathIndex >= 0)
                                result.SetArrayCellValue(row, attPathIndex, details is null ? missing : blank);
                            if (attContentTypeIndex >= 0)
                                result.SetArrayCellValue(row, attContentTypeIndex, details is null ? missing : blank);
                        }

                        // String fields become an empty string when the value is null, and missing
                        // only when the file failed.
                        if (fromIndex >= 0)
                            result.SetArrayCellValue(row, fromIndex, details is null ? (object)missing : details.From ?? string.Empty);
                        if (toIndex >= 0)
                            result.SetArrayCellValue(row, toIndex, details is null ? (object)missing : details.To ?? string.Empty);
                        if (subjectIndex >= 0)
                            result.SetArrayCellValue(row, subjectIndex, details is null ? (object)missing : details.Subject ?? string.Empty);
                        if (bodyIndex >= 0)
                            result.SetArrayCellValue(row, bodyIndex, details is null ? (object)missing : details.Body ?? string.Empty);
                        // The cast to object lets ?? fall back to blank, so TextBody, HtmlBody and
                        // SentOn show blank rather than an empty string when absent.
                        if (textBodyIndex >= 0)
                            result.SetArrayCellValue(row, textBodyIndex, details is null ? missing : (object)details.TextBody ?? (object)blank);
                        if (htmlBodyIndex >= 0)
                            result.SetArrayCellValue(row, htmlBodyIndex, details is null ? missing : (object)details.HtmlBody ?? (object)blank);
                        // SentOn is a UTC OLE Automation date held as a double.
                        if (sentOnIndex >= 0)
                            result.SetArrayCellValue(row, sentOnIndex, details is null ? missing : (object)details.SentOn ?? (object)blank);
                        if (ccIndex >= 0)
                            result.SetArrayCellValue(row, ccIndex, details is null ? (object)missing : details.CC ?? string.Empty);
                        if (bccIndex >= 0)
                            result.SetArrayCellValue(row, bccIndex, details is null ? (object)missing : details.BCC ?? string.Empty);
                        if (contentTypeIndex >= 0)
                            result.SetArrayCellValue(row, contentTypeIndex, details is null ? (object)missing : details.ContentType ?? string.Empty);
                        if (messageIdIndex >= 0)
                            result.SetArrayCellValue(row, messageIdIndex, details is null ? (object)missing : details.MessageId ?? string.Empty);
                        // row runs across all files, so each file's rows follow those of the file
                        // before it.
                        row++;
                    }
                }
            });

            // Whenever status is Success, including after Execute mapped a
            // FunctionStatusException, IOException or OutOfMemoryException, a recorded per-file
            // message replaces whatever errorMsgPtr held.
            if (status == ErrorCode.Success && firstError != null) {
                StringMarshaler.SendToNative(firstError, out errorMsgPtr, out errorMsgLength);
            }
            // If the lambda threw before ConvertToArray, the result is still not an array and gets
            // a missing scalar.
            if (!result.IsArray)
                result.SetScalarValue(ErrorType.ValueNotAvailableError.ToErrorWrapper());
            // The per-file code is used only when Execute set no status code of its own; it is 0
            // when no file failed.
            if (errorCode == 0)
                errorCode = localErrorCode;
            return status;
        }

        /// <summary>
        /// Opens the file as an Outlook storage message and, if that constructor throws, reopens it
        /// as MIME. The flags textBody and htmlBody choose which bodies are kept. With
        /// bodyDirectory set, those bodies are written to body.txt and body.html and their paths
        /// are returned; otherwise the text itself is returned. A non-empty directory turns on
        /// attachment extraction. The return value is never null; failures propagate as exceptions.
        /// </summary>
        public static EmailDetails GetEmailDetails(string resolvedFilePath, bool textBody, bool htmlBody, string bodyDirectory, string directory)
        {
            bool success = false;
            EmailDetails emailDetails;

            try {
                using (var msg = new MsgReader.Outlook.Storage.Message(resolvedFilePath, System.IO.FileAccess.Read)) {
                    // success is set right after opening, so errors while reading fields or
                    // extracting attachments propagate instead of retrying the file as MIME.
                    success = true;

                    string textBodyFile = null;
                    string bodyHtmlFile = null;
                    // A body is kept only when it exists and was requested; otherwise the field
                    // stays null.
                    if (msg.BodyText != null && textBody) {
                        if (string.IsNullOrEmpty(bodyDirectory))
                            textBodyFile = msg.BodyText;
                        else {
                            textBodyFile = Path.Combine(bodyDirectory, "body.txt");
                            File.WriteAllText(textBodyFile, msg.BodyText);
                        }
                    }
                    if (msg.BodyHtml != null && htmlBody) {
                        if (string.IsNullOrEmpty(bodyDirectory))
                            bodyHtmlFile = msg.BodyHtml;
                        else {
                            bodyHtmlFile = Path.Combine(bodyDirectory, "body.html");
                            File.WriteAllText(bodyHtmlFile, msg.BodyHtml);
                        }
                    }
                    // ContentType is "html" or empty, and Body prefers HTML over plain text.
                    // SentOn is converted to UTC and then to an OLE date, or stays null when there
                    // is no sent time.
                    emailDetails = new EmailDetails {
                        From = msg.GetEmailSender(false, false),
                        To = msg.GetEmailRecipients(MsgReader.Outlook.RecipientType.To, false, false),
                        CC = msg.GetEmailRecipients(MsgReader.Outlook.RecipientType.Cc, false, false),
                        BCC = msg.GetEmailRecipients(MsgReader.Outlook.RecipientType.Bcc, false, false),
                        Subject = msg.Subject,
                        ContentType = msg.BodyHtml != null ? "html" : "",
                        Body = msg.BodyHtml ?? msg.BodyText ?? "",
                        TextBody = textBodyFile,
                        HtmlBody = bodyHtmlFile,
                        SentOn = msg.SentOn?.ToUniversalTime().DateTime.ToOADate(),
                        MessageId = msg.Id,
                        References = msg.Headers?.References
                    };
                    // Attachments stays null unless a directory is given; the output loop then
                    // writes one row with blank attachment cells.
                    if (!string.IsNullOrEmpty(directory)) {
                        emailDetails.Attachments = new List<Tuple<string, string, string>>();
                        DataFunctions.GetAllAttachments(msg, directory, emailDetails.Attachments);
                    }
                }
            } catch when (!success) {
                //try Mime format
                using (var fs = new FileStream(resolvedFilePath, FileMode.Open, System.IO.FileAccess.Read)) {
                    // Load reads the whole message from the stream while it is still open.
                    MsgReader.Mime.Message msg = MsgReader.Mime.Message.Load(fs);
                    string textBodyFile = null;
                    string bodyHtmlFile = null;
                    if (msg.TextBody != null && textBody) {
                        if (string.IsNullOrEmpty(bodyDirectory))
                            textBodyFile = msg.TextBody.GetBodyAsText();
                        else {
                            textBodyFile = Path.Combine(bodyDirectory, "body.txt");
                            File.WriteAllText(textBodyFile, msg.TextBody.GetBodyAsText());
                        }
                    }
                    if (msg.HtmlBody != null && htmlBody) {
                        if (string.IsNullOrEmpty(bodyDirectory))
                            bodyHtmlFile = msg.HtmlBody.GetBodyAsText();
                        else {
                            bodyHtmlFile = Path.Combine(bodyDirectory, "body.html");
                            File.WriteAllText(bodyHtmlFile, msg.HtmlBody.GetBodyAsText());
                        }
                    }
                    // From is null when the header has no From address. To, CC and BCC below join
                    // bare addresses with commas and drop display names.
                    emailDetails = new EmailDetails { From = msg.Headers.From?.Address };
                    emailDetails.To = string.Join(",", msg.Headers.To.Select(m => m.Address));
                    emailDetails.CC = string.Join(",", msg.Headers.Cc.Select(m => m.Address));
                    emailDetails.BCC = string.Join(",", msg.Headers.Bcc.Select(m => m.Address));
                    emailDetails.Subject = msg.Headers.Subject;
                    // Content type and Body come from the HTML part if present, else from the text
                    // part, else empty.
                    emailDetails.ContentType = msg.HtmlBody?.ContentType.ToString() ?? msg.TextBody?.ContentType.ToString() ?? "";
                    emailDetails.Body = msg.HtmlBody?.GetBodyAsText() ?? msg.TextBody?.GetBodyAsText() ?? "";
                    emailDetails.TextBody = textBodyFile;
                    emailDetails.HtmlBody = bodyHtmlFile;
                    // A DateSent equal to default means the header had no date, and SentOn becomes
                    // null.
                    emailDetails.SentOn = msg.Headers.DateSent != default ? msg.Headers.DateSent.ToUniversalTime().DateTime.ToOADate() : (double?)null;
                    emailDetails.MessageId = msg.Id;
                    emailDetails.References = msg.Headers.References;
                    if (!string.IsNullOrEmpty(directory)) {
                        emailDetails.Attachments = new List<Tuple<string, string, string>>();
                        DataFunctions.GetAllAttachments(msg, directory, emailDetails.Attachments);
                    }
                }
            }

            // restore angle brackets on ID's.
            if (!String.IsNullOrEmpty(emailDetails.MessageId) && !emailDetails.MessageId.StartsWith("<"))
                emailDetails.MessageId = "<" + emailDetails.MessageId + ">";
            // References are changed in place the same way; for example "abc@host" becomes
            // "<abc@host>".
            if (emailDetails.References != null) {
                for (int j = 0; j < emailDetails.References.Count; j++)
                    if (!emailDetails.References[j].StartsWith("<"))
                        emailDetails.References[j] = "<" + emailDetails.References[j] + ">";
            }
            return emailDetails;
        }

        /// <summary>
        /// Appends one row [startRow, endRow, startCol, endCol] as zero-based doubles for each
        /// merged range of the sheet that intersects formatArea. For example, "B2:C4" gives 1, 3,
        /// 1, 2. packagePtr must be a GCHandle pointer whose target is an ExcelPackage.
        /// </summary>
        public static ErrorCode GetMergedCellsActual(Area formatArea, IntPtr packagePtr, string sheetName, IntPtr mergedCellsPtr)
        {
            GCHandle package_handle = GCHandle.FromIntPtr(packagePtr);
            var ws = ((ExcelPackage)package_handle.Target).Workbook.Worksheets[sheetName];
            var mergedCells = new ExpressionValue(mergedCellsPtr);
            foreach (var r in ws.MergedCells)
            {
                var addr = new ExcelAddress(r);
                // Worksheet addresses are 1-based, so each bound is reduced by one to match
                // formatArea before the intersection test.
                var dataArea = new Area(addr.Start.Row - 1, addr.End.Row - 1, addr.Start.Column - 1, addr.End.Column - 1);
                if (dataArea.Intersects(formatArea))
                {
                    // AppendRow grows the result, so Rows - 1 is the index of the new row.
                    mergedCells.AppendRow();
                    mergedCells.SetArrayCellValue(mergedCells.Rows - 1, 0, (double)(addr.Start.Row - 1));
                    mergedCells.SetArrayCellValue(mergedCells.Rows - 1, 1, (double)(addr.End.Row - 1));
                    mergedCells.SetArrayCellValue(mergedCells.Rows - 1, 2, (double)(addr.Start.Column - 1));
                    mergedCells.SetArrayCellValue(mergedCells.Rows - 1, 3, (double)(addr.End.Column - 1));
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Runs exec and turns its exceptions into out values. FunctionStatusException keeps its
        /// own code, while IOException and OutOfMemoryException get -999999; all three still return
        /// Success, so callers must check statusCode. NativeException returns NativeException with
        /// no message. Any other exception is logged and returns UnknownException with statusCode
        /// 0.
        /// </summary>
        private static ErrorCode Execute(out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode, Action exec)
        {
            // The out parameters are set first, so every return path leaves them defined.
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            statusCode = 0;
            try
            {
                exec();
                return ErrorCode.Success;
            }
            catch (FunctionStatusException fse)
            {
                statusCode = fse.StatusCode;
                StringMarshaler.SendToNative(fse.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (System.IO.IOException ioe)
            {
                statusCode = -999999;
                StringMarshaler.SendToNative(ioe.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (OutOfMemoryException oom)
            {
                Logger.LogException(LogSeverity.Error, oom);
                statusCode = -999999;
                StringMarshaler.SendToNative(oom.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Error, e);
                StringMarshaler.SendToNative(e.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Asks the native side to record statusCode for argsPtr, and attaches the message only
        /// when that call returns a non-zero handle.
        /// </summary>
        public static void ReportStatus(IntPtr argsPtr, int statusCode, string message)
        {
            IntPtr statusPtr = PrilaNexNative._reportStatus(argsPtr, statusCode);
            IntPtr result = statusPtr;
            if (statusPtr != IntPtr.Zero)
                PrilaNexNative._setStatusMessage(result, message);
        }

        /// <summary>
        /// Same mapping as the other Execute, but status is reported through ReportStatus instead
        /// of out parameters. IOException, InvalidOperationException and OutOfMemoryException are
        /// logged and reported with -999999. NativeException reports nothing.
        /// </summary>
        private static ErrorCode Execute(Action exec, IntPtr argsPtr)
        {
            try {
                exec();
                return ErrorCode.Success;
            } catch (FunctionStatusException fse) {
                DataFunctions.ReportStatus(argsPtr, fse.StatusCode, fse.Message);
                return ErrorCode.Success;
            } catch (System.IO.IOException ioe) {
                Logger.LogException(LogSeverity.Error, ioe);
                DataFunctions.ReportStatus(argsPtr, -999999, ioe.Message);
                return ErrorCode.Success;
            } catch (System.InvalidOperationException ioe) {
                Logger.LogException(LogSeverity.Error, ioe);
                DataFunctions.ReportStatus(argsPtr, -999999, ioe.Message);
                return ErrorCode.Success;
            } catch (OutOfMemoryException oom) {
                Logger.LogException(LogSeverity.Error, oom);
                DataFunctions.ReportStatus(argsPtr, -999999, oom.Message);
                return ErrorCode.Success;
            } catch (NativeException) {
                return ErrorCode.NativeException;
            } catch (Exception e) {
                Logger.LogException(LogSeverity.Error, e);
                DataFunctions.ReportStatus(argsPtr, -999999, e.Message);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Returns whether the file exists. When it does not and alternatives are allowed, .xlsx
        /// and .xls are swapped, and if that file exists fileName is rewritten through ref. For
        /// example, a missing "book.xlsx" beside an existing "book.xls" returns true with fileName
        /// set to "book.xls".
        /// </summary>
        private static bool CheckFilenameWithAlternativeExtension( ref string fileName, bool lookForAlternatives)
        {
            bool r = File.Exists(fileName);
            if (!r && lookForAlternatives) {
                var ext = Path.GetExtension(fileName);
                // Extensions other than these two have no alternative, so the result stays false.
                var alternative = ext.EqualsI(".xlsx") ? ".xls" : ext.EqualsI(".xls") ?  ".xlsx" : null;
                if (alternative != null) {
                    var filename2 = Path.ChangeExtension(fileName, alternative);
                    r = File.Exists(filename2);
                    if (r)
                        fileName = filename2;
                }
            }
            return r;
        }

        /// <summary>
        /// Native entry point that loads Excel data into valuePtr through DataFromExcelImpl. Int32
        /// flags count as true when non-zero, except isFirstFile, which must be positive. Status
        /// and message come back through Execute's out parameters.
        /// </summary>
        public static ErrorCode GetDataFromExcel(IntPtr argsPtr, string fileName, string password, IntPtr sheetIndexOrNamePtr, Int32 hasRegion, Int32 isRegionAcross, Area area, IntPtr valuePtr, IntPtr optionsPtr, Int32 headerType, Int32 maxDataRows, Int32 discardBlankRows, Int32 isFirstFile, Int32 guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () => {
                // A missing file sets the result to a GetError scalar and throws -21005, which
                // Execute returns as statusCode with Success.
                if (!CheckFilenameWithAlternativeExtension(ref fileName, guessFileType != 0)) { 
                    new ExpressionValue(valuePtr).SetScalarValue(ErrorType.GetError.ToErrorWrapper());
                    throw new FunctionStatusException(-21005, "The " + StructuredMessage.FilePath(fileName) + " does not exist");
                }

                // The file type is detected on the name that exists, which may be the swapped
                // extension.
                var fileType = DataFunctions.GetExcelFileType(fileName);

                var args = new DataFromExcelArgs() {
                    NativeArgsPtr = argsPtr,
                    FilePath = fileName,
                    Password = password,
                    ValuePtr = valuePtr,
                    OptionsPtr = optionsPtr,
                    HeaderType = headerType,
                    MaxDataRows = maxDataRows,
                    DiscardBlankRows = discardBlankRows != 0,
                    FileType = fileType,
                    SheetIndexOrNamePtr = sheetIndexOrNamePtr,
                    HasRegion = hasRegion != 0,
                    IsRegionAcross = isRegionAcross != 0,
                    Area = area,
                    IsFirstFile = isFirstFile > 0
                };

                // impl is declared outside the try so finally can dispose it; if the constructor
                // throws it stays null and ?. skips disposal.
                DataFromExcelImpl impl = null;
                try {
                    impl = new DataFromExcelImpl(args);
                    impl.Process();
                } catch (FunctionStatusException e) {
                    // When the exception carries an error value, every cell of the last result row
                    // is filled with it, appending a row if the array is empty; a scalar result
                    // takes the value directly. The exception is then rethrown so Execute reports
                    // its code.
                    if (e.ErrorValue.HasValue) {
                        var v = new ExpressionValue(valuePtr);
                        var wrapper = e.ErrorValue.Value.ToErrorWrapper();
                        if (v.IsArray) {
                            if (v.Rows == 0)
                                v.AppendRow();
                            for (int i = 0; i < v.Cols; i++)
                                v.SetArrayCellValue(v.Rows - 1, i, wrapper);
                        } else {
                            v.SetScalarValue(wrapper);
                        }
                    }
                    throw;
                } finally {
                    impl?.Dispose();
                }
            });
        }
    }
}
