/*
 * Collects static helpers that native code calls: reading an email file into an EmailDetails,
 * listing a sheet's merged ranges that touch an area, and loading workbook data through
 * DataFromExcelImpl. The two Excel entry points run their work inside Execute, which turns
 * exceptions into a status code, an error message handed to native memory and an ErrorCode result.
 * Before loading, they resolve the file name, optionally swapping .xlsx and .xls. If the file is
 * missing or DataFromExcelImpl reports an error value, they write an Excel-style error into the
 * native result before the status is raised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MsgReader;
using MsgReader.Outlook;
using OfficeOpenXml;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        /// <summary>
        /// Returns an EmailDetails for the file, read as an Outlook message or, if that cannot be
        /// opened, as a MIME message. When textBody or htmlBody is set, a non-empty bodyDirectory
        /// gets body.txt or body.html and the field holds that path. With bodyDirectory empty, the
        /// field holds the body text itself. Attachments are collected only when directory is
        /// non-empty. MessageId and References are then normalised to angle-bracket form.
        /// </summary>
        public static EmailDetails GetEmailDetails(string resolvedFilePath, bool textBody, bool htmlBody, string bodyDirectory, string directory)
        {
            EmailDetails returnEmail;

            // Tells the catch below whether the Outlook load got past opening, so errors after
            // that are not retried as MIME.
            bool messageCorrupted = false;

            //Load as Outlook message
            try
            {
                using (Storage.Message outlookMessage = new Storage.Message(resolvedFilePath, FileAccess.Read))
                {
                    // Set right after the constructor succeeds: only a failure to open the file as
                    // Outlook storage falls through to the MIME branch. Any later exception, such
                    // as a failed body write, propagates to the caller.
                    messageCorrupted = true;

                    //Write text and html to file if necessary
                    string textFilePath = null;
                    string htmlFilePath = null;
                    if (outlookMessage.BodyText != null && textBody)
                    {
                        if (string.IsNullOrEmpty(bodyDirectory))
                        {
                            // No body directory: TextBody carries the text content rather than a
                            // file path.
                            textFilePath = outlookMessage.BodyText;
                        }
                        else
                        {
                            // The name is fixed, so repeated calls with the same bodyDirectory
                            // overwrite the previous body.txt.
                            textFilePath = Path.Combine(bodyDirectory, "body.txt");
                            File.WriteAllText(textFilePath, outlookMessage.BodyText);
                        }
                    }
                    if (outlookMessage.BodyHtml != null && htmlBody)
                    {
                        if (string.IsNullOrEmpty(bodyDirectory))
                        {
                            // As with the text body, HtmlBody carries the HTML content when there
                            // is no directory.
                            htmlFilePath = outlookMessage.BodyHtml;
                        }
                        else
                        {
                            htmlFilePath = Path.Combine(bodyDirectory, "body.html");
                            File.WriteAllText(htmlFilePath, outlookMessage.BodyHtml);
                        }
                    }

                    // ContentType is only "html" or empty on this path, and Body prefers HTML,
                    // then plain text, then an empty string.
                    returnEmail = new EmailDetails()
                    {
                        From = outlookMessage.GetEmailSender(false, false),
                        To = outlookMessage.GetEmailRecipients(RecipientType.To, false, false),
                        CC = outlookMessage.GetEmailRecipients(RecipientType.Cc, false, false),
                        BCC = outlookMessage.GetEmailRecipients(RecipientType.Bcc, false, false),
                        Subject = outlookMessage.Subject,
                        ContentType = outlookMessage.BodyHtml != null ? "html" : "",
                        Body = outlookMessage.BodyHtml ?? outlookMessage.BodyText ?? "",
                        TextBody = textFilePath,
                        HtmlBody = htmlFilePath,
                        SentOn = outlookMessage.SentOn == null ? (double?)null : outlookMessage.SentOn.Value.ToUniversalTime().DateTime.ToOADate(),
                        MessageId = outlookMessage.Id,
                        References = outlookMessage.Headers?.References
                    };

                    // Attachments is assigned only here. Without a directory this method leaves
                    // the property untouched.
                    if (!string.IsNullOrEmpty(directory))
                    {
                        returnEmail.Attachments = new List<Tuple<string, string, string>>();
                        GetAllAttachments(outlookMessage, directory, returnEmail.Attachments);
                    }
                }
            }
            //Load as MIME message
            catch when (!messageCorrupted)
            {
                // MIME fallback. Reaching here means the Storage.Message constructor threw, so the
                // file is reopened as a plain stream.
                using (FileStream fileStream = new FileStream(resolvedFilePath, FileMode.Open, FileAccess.Read))
                {
                    MsgReader.Mime.Message mimeMessage = MsgReader.Mime.Message.Load(fileStream);

                    //Write text and html to file if necessary
                    string textFilePath = null;
                    string htmlFilePath = null;
                    if (mimeMessage.TextBody != null && textBody)
                    {
                        if (string.IsNullOrEmpty(bodyDirectory))
                        {
                            textFilePath = mimeMessage.TextBody.GetBodyAsText();
                        }
                        else
                        {
                            textFilePath = Path.Combine(bodyDirectory, "body.txt");
                            File.WriteAllText(textFilePath, mimeMessage.TextBody.GetBodyAsText());
                        }
                    }
                    if (mimeMessage.HtmlBody != null && htmlBody)
                    {
                        if (string.IsNullOrEmpty(bodyDirectory))
                        {
                            htmlFilePath = mimeMessage.HtmlBody.GetBodyAsText();
                        }
                        else
                        {
                            htmlFilePath = Path.Combine(bodyDirectory, "body.html");
                            File.WriteAllText(htmlFilePath, mimeMessage.HtmlBody.GetBodyAsText());
                        }
                    }

                    returnEmail = new EmailDetails()
                    {
                        From = mimeMessage.Headers.From?.Address,
                        To = string.Join(",", mimeMessage.Headers.To.Select(m => m.Address)),
                        CC = string.Join(",", mimeMessage.Headers.Cc.Select(m => m.Address)),
                        BCC = string.Join(",", mimeMessage.Headers.Bcc.Select(m => m.Address)),
                        Subject = mimeMessage.Headers.Subject,
                        ContentType = mimeMessage.HtmlBody?.ContentType.ToString() ?? mimeMessage.TextBody?.ContentType.ToString() ?? "",
                        Body = mimeMessage.HtmlBody?.GetBodyAsText() ?? mimeMessage.TextBody?.GetBodyAsText() ?? "",
                        TextBody = textFilePath,
                        HtmlBody = htmlFilePath,
                        SentOn = mimeMessage.Headers.DateSent == default(DateTimeOffset) ? (double?)null : mimeMessage.Headers.DateSent.ToUniversalTime().DateTime.ToOADate(),
                        MessageId = mimeMessage.Id,
                        References = mimeMessage.Headers.References
                    };

                    // Same attachment rule as the Outlook branch, with the MIME overload of
                    // GetAllAttachments.
                    if (!string.IsNullOrEmpty(directory))
                    {
                        returnEmail.Attachments = new List<Tuple<string, string, string>>();
                        GetAllAttachments(mimeMessage, directory, returnEmail.Attachments);
                    }
                }
            }

            //Sort out message format
            if (!string.IsNullOrEmpty(returnEmail.MessageId) && !returnEmail.MessageId.StartsWith("<"))
            {
                // Bare ids get brackets, e.g. "abc@host" becomes "<abc@host>", so both branches
                // produce the same form.
                returnEmail.MessageId = "<" + returnEmail.MessageId + ">";
            }
            if (returnEmail.References != null)
            {
                // References are rewritten in place in the list the message supplied, using the
                // same bracket rule as MessageId.
                for (int i = 0; i < returnEmail.References.Count; i++)
                {
                    if (!returnEmail.References[i].StartsWith("<"))
                    {
                        returnEmail.References[i] = "<" + returnEmail.References[i] + ">";
                    }
                }
            }

            return returnEmail;
        }

        /// <summary>
        /// Appends one row per merged range in the named sheet that intersects formatArea, with
        /// four zero-based values: first row, last row, first column, last column. packagePtr must
        /// be a GCHandle pointer whose target is an ExcelPackage. Rows are added to what
        /// mergedCellsPtr already holds and nothing is cleared. The result is always Success, and
        /// exceptions are not caught here.
        /// </summary>
        public static ErrorCode GetMergedCellsActual(Area formatArea, IntPtr packagePtr, string sheetName, IntPtr mergedCellsPtr)
        {
            GCHandle packageHandle = GCHandle.FromIntPtr(packagePtr);
            ExcelPackage package = (ExcelPackage)packageHandle.Target;
            ExcelWorksheet worksheet = package.Workbook.Worksheets[sheetName];
            ExpressionValue mergedCellsValue = new ExpressionValue(mergedCellsPtr);

            foreach (string mergedCell in worksheet.MergedCells)
            {
                ExcelAddress mergedCellAddress = new ExcelAddress(mergedCell);
                // ExcelAddress is one-based. For example "B2:C4" becomes rows 1 to 3 and columns 1
                // to 2, matching Area's zero-based form.
                Area mergedCellArea = new Area(mergedCellAddress.Start.Row - 1, mergedCellAddress.End.Row - 1, mergedCellAddress.Start.Column - 1, mergedCellAddress.End.Column - 1);

                if (mergedCellArea.Intersects(formatArea))
                {
                    mergedCellsValue.AppendRow();
                    // AppendRow has just grown the array, so Rows - 1 is the new row. The values
                    // are stored as doubles because the target holds numeric cells.
                    mergedCellsValue.SetArrayCellValue(mergedCellsValue.Rows - 1, 0, (double)(mergedCellAddress.Start.Row - 1));
                    mergedCellsValue.SetArrayCellValue(mergedCellsValue.Rows - 1, 1, (double)(mergedCellAddress.End.Row - 1));
                    mergedCellsValue.SetArrayCellValue(mergedCellsValue.Rows - 1, 2, (double)(mergedCellAddress.Start.Column - 1));
                    mergedCellsValue.SetArrayCellValue(mergedCellsValue.Rows - 1, 3, (double)(mergedCellAddress.End.Column - 1));
                }
            }

            return ErrorCode.Success;
        }

        /// <summary>
        /// Runs exec and reports failure through the out parameters, which start at zero. A
        /// FunctionStatusException, IOException or OutOfMemoryException still returns Success, with
        /// the failure carried in statusCode and the message. A NativeException returns
        /// NativeException with no message. Any other exception is logged, its message is sent,
        /// statusCode stays 0, and the result is UnknownException.
        /// </summary>
        private static ErrorCode Execute(out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode, Action exec)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            statusCode = 0;
                
            try
            {
                exec();
                return ErrorCode.Success;
            }
            catch (FunctionStatusException ex)
            {
                statusCode = ex.StatusCode;
                StringMarshaler.SendToNative(ex.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (IOException ex)
            {
                // IOException is not logged on this path, unlike OutOfMemoryException below and
                // the IOException handler in the other Execute.
                statusCode = -999999;
                StringMarshaler.SendToNative(ex.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (OutOfMemoryException ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                statusCode = -999999;
                StringMarshaler.SendToNative(ex.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                StringMarshaler.SendToNative(ex.Message, out errorMsgPtr, out errorMsgLength);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// The native _reportStatus call returns a message pointer. The message is attached only
        /// when that pointer is non-zero.
        /// </summary>
        public static void ReportStatus(IntPtr argsPtr, int statusCode, string message)
        {
            IntPtr msgPtr = PrilaNexNative._reportStatus(argsPtr, statusCode);
            if (msgPtr != IntPtr.Zero)
            {
                PrilaNexNative._setStatusMessage(msgPtr, message);
            }
        }

        /// <summary>
        /// Variant of Execute that reports failures through ReportStatus on argsPtr instead of out
        /// parameters. It also catches InvalidOperationException. Unknown exceptions get status
        /// -999999 and the UnknownException result, while NativeException is returned without a
        /// report.
        /// </summary>
        private static ErrorCode Execute(Action exec, IntPtr argsPtr)
        {
            try
            {
                exec();
                return ErrorCode.Success;
            }
            catch (FunctionStatusException ex)
            {
                ReportStatus(argsPtr, ex.StatusCode, ex.Message);
                return ErrorCode.Success;
            }
            catch (IOException ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                ReportStatus(argsPtr, -999999, ex.Message);
                return ErrorCode.Success;
            }
            catch (InvalidOperationException ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                ReportStatus(argsPtr, -999999, ex.Message);
                return ErrorCode.Success;
            }
            catch (OutOfMemoryException ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                ReportStatus(argsPtr, -999999, ex.Message);
                return ErrorCode.Success;
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
            catch (Exception ex)
            {
                Logger.LogException(LogSeverity.Error, ex);
                ReportStatus(argsPtr, -999999, ex.Message);
                return ErrorCode.UnknownException;
            }
        }

        /// <summary>
        /// Returns whether fileName exists. When it does not and lookForAlternatives is set, .xlsx
        /// and .xls (compared with EqualsI) are swapped. For example, if "data.xlsx" is missing but
        /// "data.xls" exists, fileName becomes "data.xls" and the result is true. Other extensions
        /// get no alternative, and fileName changes only when the alternative is found.
        /// </summary>
        private static bool CheckFilenameWithAlternativeExtension(ref string fileName, bool lookForAlternatives)
        {
            bool fileExists = File.Exists(fileName);
            if (!fileExists && lookForAlternatives)
            {
                string extension = Path.GetExtension(fileName);
                string alternativeExtension = extension.EqualsI(".xlsx") ? ".xls" : extension.EqualsI(".xls") ? ".xlsx" : null;
                if (alternativeExtension != null)
                {
                    string alternativeFileName = Path.ChangeExtension(fileName, alternativeExtension);
                    fileExists = File.Exists(alternativeFileName);
                    if (fileExists)
                    {
                        fileName = alternativeFileName;
                    }
                }
            }
            return fileExists;
        }

        /// <summary>
        /// Reads data from a workbook into the native value at valuePtr through
        /// DataFromExcelImpl.Process. Integer flags count as true when non-zero, except
        /// isFirstFile, which must be greater than zero. Failures surface through statusCode and
        /// the error message out parameters.
        /// </summary>
        public static ErrorCode GetDataFromExcel(IntPtr argsPtr, string fileName, string password, IntPtr sheetIndexOrNamePtr, int hasRegion, int isRegionAcross, Area area, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int maxDataRows, int discardBlankRows, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, delegate
            {

                if (!CheckFilenameWithAlternativeExtension(ref fileName, guessFileType != 0))
                {
                    // The output is set to #N/A before throwing, so the caller sees an error value
                    // as well as status -21005.
                    ExpressionValue value = new ExpressionValue(valuePtr);
                    value.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Na));
                    throw new FunctionStatusException(-21005, "The " + StructuredMessage.FilePath(fileName) + " does not exist");
                }

                FileType fileType = GetExcelFileType(fileName);

                DataFromExcelArgs dataFromExcelArgs = new DataFromExcelArgs
                {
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

                DataFromExcelImpl impl = null;
                try
                {
                    impl = new DataFromExcelImpl(dataFromExcelArgs);
                    impl.Process();
                }
                catch (FunctionStatusException ex)
                {
                    // An error value from the loader replaces the visible result. An array gets at
                    // least one row and every column of its last row is set to the error, while a
                    // scalar is overwritten.
                    if (ex.ErrorValue != null)
                    {
                        ExpressionValue value = new ExpressionValue(valuePtr);
                        System.Runtime.InteropServices.ErrorWrapper errorWrapper = ErrorTypeMethods.ToErrorWrapper(ex.ErrorValue.Value);
                        if (value.IsArray)
                        {
                            if (value.Rows == 0)
                            {
                                value.AppendRow();
                            }
                            for (int col = 0; col < value.Cols; col++)
                            {
                                value.SetArrayCellValue(value.Rows - 1, col, errorWrapper);
                            }
                        }
                        else
                        {
                            value.SetScalarValue(errorWrapper);
                        }
                    }

                    // Rethrown so Execute still sets statusCode and the message after the output
                    // has been marked.
                    throw;
                }
                finally
                {
                    // impl stays null if the constructor threw, hence the null-conditional
                    // Dispose.
                    impl?.Dispose();
                }
            });
        }


        /// <summary>
        /// Block variant: passes block and anchor pointers and runs ProcessPattern instead of
        /// Process. It takes no password or region arguments. The missing-file handling matches
        /// GetDataFromExcel, but loader error values are not written into the output here.
        /// </summary>
        public static ErrorCode GetDataFromExcelBlock(IntPtr argsPtr, string fileName, IntPtr sheetIndexOrNamePtr, IntPtr blockValuePtr, IntPtr anchorValuePtr, IntPtr valuePtr, IntPtr optionsPtr, int headerType, int isFirstFile, int guessFileType, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, delegate
            {

                if (!CheckFilenameWithAlternativeExtension(ref fileName, guessFileType != 0))
                {
                    ExpressionValue value = new ExpressionValue(valuePtr);
                    value.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Na));
                    throw new FunctionStatusException(-21005, "The " + StructuredMessage.FilePath(fileName) + " does not exist");
                }

                FileType fileType = GetExcelFileType(fileName);

                DataFromExcelArgs dataFromExcelArgs = new DataFromExcelArgs
                {
                    NativeArgsPtr = argsPtr,
                    FilePath = fileName,
                    ValuePtr = valuePtr,
                    OptionsPtr = optionsPtr,
                    HeaderType = headerType,
                    BlockPtr = blockValuePtr,
                    AnchorPtr = anchorValuePtr,
                    FileType = fileType,
                    SheetIndexOrNamePtr = sheetIndexOrNamePtr,
                    IsFirstFile = isFirstFile > 0
                };

                // Created outside the try, so a constructor failure skips the finally and there is
                // nothing to dispose.
                DataFromExcelImpl impl = new DataFromExcelImpl(dataFromExcelArgs);

                try
                {
                    impl.ProcessPattern();
                }
                finally
                {
                    impl?.Dispose();
                }
            });
        }

        /// <summary>
        /// Lower-cased extension including the dot, e.g. "Book.XLSX" gives ".xlsx"; a name with no
        /// extension gives an empty string.
        /// </summary>
        public static string GetFileExtension(string filePath)
        {
            return Path.GetExtension(filePath).ToLower();
        }

        /// <summary>
        /// Packs row into the high 32 bits and col into the low 32 bits, e.g. row 3, column 5 gives
        /// 12884901893. Negative values keep their two's-complement bits, so -1 fills its half with
        /// 0xFFFFFFFF.
        /// </summary>
        private static ulong RowColToUInt64(int row, int col)
        {
            return (((ulong)(uint)row) << 32) | (uint)col;
        }
    }
}
