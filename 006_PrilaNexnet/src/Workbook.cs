/*
 * Runs activity workbooks on a native spreadsheet engine and reads the results back for an
 * IProgressListener. Initialize loads the native library by process bitness, hands it the interop
 * entry point and records the temp directory in static state, so it must be called before Run,
 * Analyze or the per-thread temp folder methods. Run reads an activity config JSON, opens the
 * workbook, writes inputs into cells, runs it with an ExternalMethods instance whose delegates the
 * engine calls for status, progress, cancellation, activities, email, files, users, input,
 * document links and rights, then copies redirected files and turns output ranges into
 * ActivityOutputValue objects. For a run with a child name it loops, using ChangedInput as a
 * cursor over input cells to recompute suggestions and implicit inputs after each pass. Analyze
 * lists the formula details the engine reports for the main workbook.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using org.apache.poi.poifs.crypt.cryptoapi;
using PrilaNex.AppModel;

namespace PrilaNex.net
{
    public partial class Workbook
    {
        /// <summary>
        /// Module handle returned by NativeMethods.LoadLibrary in Initialize; in this file it is
        /// used only to look up the InitializeInterop export right after loading.
        /// </summary>
        private static IntPtr dllPtr;

        /// <summary>
        /// Root temp folder recorded by Initialize; SetThreadLocalTempDirectory and
        /// DeleteThreadLocalTempDirectory build per-thread subfolders under it, so both need
        /// Initialize to have run first, or Path.Combine receives null.
        /// </summary>
        private static string _tempDir;

        /// <summary>
        /// Loads the native engine, registers the interop callback and sets the global temp and
        /// tool paths. The steps run in order: the library must be loaded before its export can be
        /// found, and the temp path is recorded after interop is set up. It is meant to run once
        /// per process, as it overwrites the static handle and temp path.
        /// </summary>
        public static void Initialize(string tempDir, string toolsParentDir)
        {
            // An empty or null temp directory is rejected before anything is loaded, so a failed
            // call leaves no native state behind.
            if (string.IsNullOrEmpty(tempDir))
            {
                throw new ArgumentException("A temporary directory path must be provided");
            }
            // The engine DLL is first looked for next to the executing assembly; a 64-bit process
            // picks CalmeTor64.dll and a 32-bit one CalmeTor32.dll, matching the bitness the
            // native code must have.
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            directoryName = Path.Combine(directoryName, Environment.Is64BitProcess ? "CalmeTor64.dll" : "CalmeTor32.dll");
            // When the DLL is not beside the assembly, the same file name is taken from a bin
            // subfolder of the application base directory, and that path is used without a second
            // existence check.
            if (!File.Exists(directoryName))
            {
                directoryName = AppDomain.CurrentDomain.BaseDirectory;
                directoryName = Path.Combine(directoryName, "bin", Environment.Is64BitProcess ? "CalmeTor64.dll" : "CalmeTor32.dll");
            }
            // The handle is kept in the static field so the export lookup on the next line uses
            // the module just loaded.
            dllPtr = NativeMethods.LoadLibrary(directoryName);
            // Looks up the InitializeInterop export, wraps it as a managed delegate of the
            // matching signature and calls it once, passing InteropHelper.Initialize as the
            // callback the engine receives.
            IntPtr procAddress = NativeMethods.GetProcAddress(dllPtr, "InitializeInterop");
            InitializeInterop initializeInterop = (InitializeInterop)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(InitializeInterop));
            initializeInterop(InteropHelper.Initialize);
            // The temp path is stored for the per-thread helpers and also handed to the engine
            // with flag 0; SetThreadLocalTempDirectory makes the same call with flag 1 for a
            // thread's own folder.
            _tempDir = tempDir;
            PrilaNexNative._setTempDataPath(tempDir, 0);
            // The tools parent path goes to SpreadsheetCoreHost as a static setting, so it applies
            // to every workbook opened afterwards.
            SpreadsheetCoreHost._setToolParentPath(toolsParentDir);
            // Registers the assembly that contains CryptoAPIEncryptionInfoBuilder on the IKVM boot
            // class path, so the IKVM runtime can resolve Java classes from that assembly.
            ikvm.runtime.Startup.addBootClassPathAssembly(typeof(CryptoAPIEncryptionInfoBuilder).Assembly);
        }

        /// <summary>
        /// Holds the managed callbacks for one _runWorkbook call as native function pointers. Three
        /// callbacks forward straight to the listener; the others are private methods that unpack
        /// ExpressionValue pointers and marshal strings back to native memory. Run keeps each
        /// instance alive with GC.KeepAlive until the native call returns, and because each
        /// Method&lt;T&gt; holds its delegate, the pointers stay valid for that long.
        /// </summary>
        private class ExternalMethods
        {
            /// <summary>
            /// Pairs a delegate with the function pointer made from it. The callback field is what
            /// keeps the delegate reachable: a pointer from Marshal.GetFunctionPointerForDelegate
            /// does not by itself stop the delegate from being collected.
            /// </summary>
            public class Method<T> where T : Delegate
            {
                private T callback;

                private IntPtr ptr;

                public Method(T callback)
                {
                    this.callback = callback;
                    ptr = Marshal.GetFunctionPointerForDelegate(callback);
                }

                /// <summary>
                /// Lets a Method&lt;T&gt; field be passed directly where an IntPtr is expected, as
                /// Run does for every callback given to _runWorkbook.
                /// </summary>
                public static implicit operator IntPtr(Method<T> m)
                {
                    return m.ptr;
                }
            }

            /// <summary>
            /// Delegate shapes the native engine calls through. Strings marked LPWStr arrive as
            /// UTF-16 pointers marshalled by the runtime, those marked with the custom marshaler go
            /// through StringMarshaler, and each out pointer and length pair carries a string back
            /// to native code through StringMarshaler.SendToNative.
            /// </summary>
            public delegate void ReportStatusDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int statusCode, StatusCategory category, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string firstMsg, int numOccurrences);

            public delegate void ReportProgressDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int active, int complete);

            public delegate int ShouldCancelDelegate();

            /// <summary>
            /// Returns a long: StartActivityCore returns negative status codes such as -97005 on
            /// failure and otherwise whatever listener.StartActivity gives.
            /// </summary>
            public delegate long StartActivityDelegate([MarshalAs(UnmanagedType.LPWStr)] string activityUniqueId, IntPtr inputsAddress, [MarshalAs(UnmanagedType.LPWStr)] string condition, out IntPtr errorMessagePtr, out int errorMessageLength);

            /// <summary>
            /// Returns -1 when no status is known and 0 otherwise; outputs are written into the
            /// native values behind outputNamesPtr and outputsPtr rather than returned.
            /// </summary>
            public delegate int WaitForActivityDelegate(IntPtr activityRunId, out IntPtr statusPtr, out int statusLength, IntPtr outputNamesPtr, IntPtr outputsPtr, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int SendEmailDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string from, IntPtr to, [MarshalAs(UnmanagedType.LPWStr)] string subject, [MarshalAs(UnmanagedType.LPWStr)] string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, [MarshalAs(UnmanagedType.LPWStr)] string configName, int retain, double retryPeriod, [MarshalAs(UnmanagedType.LPWStr)] string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation);

            public delegate int StoreFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string filePath, [MarshalAs(UnmanagedType.LPWStr)] string schemaName, [MarshalAs(UnmanagedType.LPWStr)] string tableName, out IntPtr fileIdPtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int LoadFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string fileId, out IntPtr filePtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int GetCurrentUserDelegate(IntPtr details, IntPtr result, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate void WaitForInputDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string message, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string key, int timeout, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string inputType, IntPtr resultPtr);

            public delegate void CreateDocumentLinkDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string type, [MarshalAs(UnmanagedType.LPWStr)] string sourceName, [MarshalAs(UnmanagedType.LPWStr)] string relativePath, [MarshalAs(UnmanagedType.LPWStr)] string description, IntPtr resultPtr);

            public delegate void GrantRightDelegate(IntPtr argsPtr, IntPtr rightNamePtr, IntPtr userIdsPtr, IntPtr roleNamesPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string keyColumnName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string keyColumnValue);

            /// <summary>
            /// The listener every callback forwards to; it is set once in the constructor and
            /// shared by all methods of this instance.
            /// </summary>
            private readonly IProgressListener listener;

            public readonly Method<ReportStatusDelegate> ReportStatusMethod;

            public readonly Method<ReportProgressDelegate> ReportProgressMethod;

            public readonly Method<ShouldCancelDelegate> ShouldCancelMethod;

            public readonly Method<StartActivityDelegate> StartActivityMethod;

            public readonly Method<WaitForActivityDelegate> WaitForActivityMethod;

            public readonly Method<SendEmailDelegate> SendEmailMethod;

            public readonly Method<StoreFileDelegate> StoreFileMethod;

            public readonly Method<LoadFileDelegate> LoadFileMethod;

            public readonly Method<GetCurrentUserDelegate> GetCurrentUserMethod;

            public readonly Method<WaitForInputDelegate> WaitForInputMethod;

            public readonly Method<CreateDocumentLinkDelegate> CreateDocumentLinkMethod;

            public readonly Method<GrantRightDelegate> GrantRightMethod;

            /// <summary>
            /// Builds one function pointer per callback. ReportStatus, ReportProgress and
            /// ShouldCancel are bound straight to the listener's methods, so their signatures must
            /// match the delegates exactly; the remaining nine go through the private wrappers
            /// below.
            /// </summary>
            public ExternalMethods(IProgressListener listener)
            {
                this.listener = listener;
                ReportStatusMethod = new Method<ReportStatusDelegate>(listener.ReportStatus);
                ReportProgressMethod = new Method<ReportProgressDelegate>(listener.ReportProgress);
                ShouldCancelMethod = new Method<ShouldCancelDelegate>(listener.ShouldCancel);
                StartActivityMethod = new Method<StartActivityDelegate>(StartActivity);
                WaitForActivityMethod = new Method<WaitForActivityDelegate>(WaitForActivity);
                SendEmailMethod = new Method<SendEmailDelegate>(SendEmail);
                StoreFileMethod = new Method<StoreFileDelegate>(StoreFile);
                LoadFileMethod = new Method<LoadFileDelegate>(LoadFile);
                GetCurrentUserMethod = new Method<GetCurrentUserDelegate>(GetCurrentUser);
                WaitForInputMethod = new Method<WaitForInputDelegate>(WaitForInput);
                CreateDocumentLinkMethod = new Method<CreateDocumentLinkDelegate>(CreateDocumentLink);
                GrantRightMethod = new Method<GrantRightDelegate>(GrantRight);
            }

            /// <summary>
            /// Runs the core start logic and, when a condition string is given and the result is
            /// negative, converts the code through
            /// StatusCodes.MapStartActivityCodeToQueueActivityCode, so a conditional start reports
            /// the queue-activity family of codes. Non-negative results and calls without a
            /// condition pass through unchanged.
            /// </summary>
            private long StartActivity(string activityUniqueId, IntPtr inputsAddress, string condition, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                long result = StartActivityCore(activityUniqueId, inputsAddress, condition, out errorMessagePtr, out errorMessageLength);
                if (!string.IsNullOrEmpty(condition) && result < 0)
                {
                    result = StatusCodes.MapStartActivityCodeToQueueActivityCode((int)result);
                }
                return result;
            }

            /// <summary>
            /// Resolves the activity by its GUID, converts the native inputs into one JSON string
            /// per declared input and asks the listener to start it. Each failure sends a message
            /// to native code and returns a negative code, so the caller can always read
            /// errorMessagePtr.
            /// </summary>
            private long StartActivityCore(string activityUniqueId, IntPtr inputsAddress, string condition, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                // The out values start as a null pointer and zero length; each path below then
                // overwrites them through SendToNative.
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                string errorMessage;
                object queueHandle;
                // A malformed activityUniqueId matches no activity.
                if (!Guid.TryParse(activityUniqueId, out Guid guid))
                {
                    // -97005 is used both for an unparseable id and, below, for an id the listener
                    // does not know, so the native side sees one code for "no such activity".
                    StringMarshaler.SendToNative("There is no activity with the specified unique id", out errorMessagePtr, out errorMessageLength);
                    return -97005L;
                }
                ActivityInput[] activityInputInfos;
                try
                {
                    // The listener also returns an opaque queueHandle, which is later passed back
                    // unchanged to listener.StartActivity.
                    activityInputInfos = listener.GetActivityInputInfos(guid, out queueHandle);
                }
                catch (Exception e)
                {
                    // Any exception from the lookup is logged and turned into -97014 rather than
                    // propagating into the native caller.
                    Logger.LogException(LogSeverity.Warning, e, $"Failed to queue activity details for {activityUniqueId}");
                    StringMarshaler.SendToNative("Activity info could not be obtained", out errorMessagePtr, out errorMessageLength);
                    return -97014L;
                }
                if (activityInputInfos == null)
                {
                    StringMarshaler.SendToNative("There is no activity with the specified unique id", out errorMessagePtr, out errorMessageLength);
                    return -97005L;
                }
                // inputsAddress wraps the native sequence of argument values;
                // InputsFromExpressionValue returns null on failure and sets errorCode and
                // errorMessage.
                string[] inputJson = InputsFromExpressionValue(new ExpressionValue(inputsAddress), activityInputInfos, out int errorCode, out errorMessage);
                if (inputJson == null)
                {
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    // A conversion failure without its own code maps to -97006; otherwise its code
                    // passes through, for example -97007 when more values than declared inputs
                    // were given.
                    return (errorCode == 0) ? (-97006) : errorCode;
                }
                // The listener's result is returned as is, and its error message is sent to native
                // code even when it is empty.
                long result = listener.StartActivity(queueHandle, inputJson, condition, out errorMessage);
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                return result;
            }

            /// <summary>
            /// Builds a MimeKit message from the native arguments and hands it to
            /// listener.SendEmail. Each validation failure is reported through
            /// DataFunctions.ReportStatus with its own code (-98000 to -98007, or -999999 for a
            /// reply-to read error) and the method returns 0; 1 is returned only after the listener
            /// has been given the message. Steps run in order: addresses, reply source, body, Cc
            /// and Bcc, attachments, headers, subject and threading.
            /// </summary>
            private int SendEmail(IntPtr argsPtr, string from, IntPtr to, string subject, string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, string configName, int retain, double retryPeriod, string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation)
            {
                // The header table is wrapped here but only read after the body and attachments
                // have been built.
                ExpressionValue headers = new ExpressionValue(msgHeaders);
                MimeKit.MimeMessage message = null;
                try
                {
                    message = new MimeKit.MimeMessage();
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98000, "Unable to initiate MimeMessage");
                    return 0;
                }
                try
                {
                    // The sender text is parsed as an address list and added to ReplyTo; a parse
                    // failure is reported as -98002 with the original text.
                    message.ReplyTo.AddRange(MimeKit.InternetAddressList.Parse(from));
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98002, $"The from address {from} is not valid");
                    return 0;
                }
                // Addresses skipped under relaxed validation are collected per field and passed to
                // the listener as a tuple of three lists.
                List<string> invalidTo = new List<string>();
                List<string> invalidCc = new List<string>();
                List<string> invalidBcc = new List<string>();
                // Declared outside the local function so that, after an address fails to parse,
                // the catch blocks below can name the exact address in their messages.
                string addressValueStr = null;
                // Reads row 0 of an address value column by column, skipping empty or non-string
                // cells. A MimeKit.ParseException is swallowed and the address recorded only when
                // relaxedValidation is exactly 1; any other failure propagates to the caller's
                // catch. For example, with cells "a@x", "" and "bad" under relaxed validation,
                // "a@x" is added and "bad" goes to the invalid list.
                void AddAddresses(ExpressionValue addressValue, MimeKit.InternetAddressList addressList, List<string> invalidAddresses)
                {
                    for (int j = 0; j < addressValue.Cols; j++)
                    {
                        addressValueStr = addressValue.GetArrayCellValue(0, j) as string;
                        if (!string.IsNullOrEmpty(addressValueStr))
                        {
                            try
                            {
                                addressList.AddRange(MimeKit.InternetAddressList.Parse(addressValueStr));
                            }
                            catch (MimeKit.ParseException) when (relaxedValidation == 1)
                            {
                                invalidAddresses.Add(addressValueStr);
                            }
                        }
                    }
                }
                try
                {
                    // The To value is read without checking IsArray, while Cc and Bcc below are
                    // read only when their value is an array.
                    AddAddresses(new ExpressionValue(to), message.To, invalidTo);
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98003, $"The To address {addressValueStr} is not valid");
                    return 0;
                }
                DataFunctions.EmailDetails emailDetails = null;
                // The reply-to email is read before the body is built because
                // AppendTrailToEmailBody may rewrite both emailBody and isHtml by reference when
                // appendTrail is nonzero.
                if (!string.IsNullOrEmpty(inReplyToPath))
                {
                    try
                    {
                        // The path is resolved through the native resolver for read access before
                        // the email details are loaded from it.
                        emailDetails = DataFunctions.GetEmailDetails(PrilaNexNative._resolveFilePath(argsPtr, inReplyToPath, FileAccessPurpose.Read, 0), true, true, string.Empty, string.Empty);
                        if (appendTrail != 0)
                        {
                            DataFunctions.AppendTrailToEmailBody(ref emailBody, ref isHtml, emailDetails);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure reading the original email is logged and reported with
                        // -999999 and the exception text.
                        Logger.LogException(LogSeverity.Warning, e, "Error reading the email to reply to at " + inReplyToPath);
                        DataFunctions.ReportStatus(argsPtr, -999999, e.Message);
                        return 0;
                    }
                }
                MimeKit.BodyBuilder bodyBuilder = new MimeKit.BodyBuilder();
                try
                {
                    // Any nonzero isHtml selects the HTML body; zero selects plain text.
                    if (isHtml != 0)
                    {
                        bodyBuilder.HtmlBody = emailBody;
                    }
                    else
                    {
                        bodyBuilder.TextBody = emailBody;
                    }
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98004, "The email body is not valid.");
                    return 0;
                }
                try
                {
                    ExpressionValue ccValue = new ExpressionValue(cc);
                    if (ccValue.IsArray)
                    {
                        AddAddresses(ccValue, message.Cc, invalidCc);
                    }
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98005, $"The CC address {addressValueStr} is not valid");
                    return 0;
                }
                try
                {
                    ExpressionValue bccValue = new ExpressionValue(bcc);
                    if (bccValue.IsArray)
                    {
                        AddAddresses(bccValue, message.Bcc, invalidBcc);
                    }
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98006, $"The BCC address {addressValueStr} is not valid");
                    return 0;
                }
                // Each attachment row holds a file path in column 0, an optional MIME type in
                // column 1 and an optional display name in column 2; non-string cells become null.
                string attachmentPath = "";
                ExpressionValue attachments = new ExpressionValue(emailAttachments);
                try
                {
                    if (attachments.IsArray)
                    {
                        for (int i = 0; i < attachments.Rows; i++)
                        {
                            attachmentPath = (attachments.GetArrayCellValue(i, 0) as string);
                            string mimeType = attachments.GetArrayCellValue(i, 1) as string;
                            string attachmentName = attachments.GetArrayCellValue(i, 2) as string;
                            MimeKit.MimeEntity mimeEntity;
                            // A missing or unparseable MIME type falls back to the single-argument
                            // Add overload, which chooses the content type itself.
                            if ((mimeType != null) && MimeKit.ContentType.TryParse(mimeType, out MimeKit.ContentType contentType))
                            {
                                mimeEntity = bodyBuilder.Attachments.Add(attachmentPath, contentType);
                            }
                            else
                            {
                                mimeEntity = bodyBuilder.Attachments.Add(attachmentPath);
                            }
                            // A non-empty display name replaces both the Content-Type name and the
                            // disposition file name, so mail clients show it instead of the file's
                            // own name.
                            if (!string.IsNullOrEmpty(attachmentName))
                            {
                                mimeEntity.ContentType.Name = attachmentName;
                                mimeEntity.ContentDisposition.FileName = attachmentName;
                            }
                        }
                    }
                    // ToMessageBody runs inside the same try block, so a failure while assembling
                    // the body is also reported as -98007.
                    message.Body = bodyBuilder.ToMessageBody();
                }
                catch (Exception e)
                {
                    // An attachment that cannot be read fails while it is added, so attachmentPath holds
                    // its path.
                    Logger.LogException(LogSeverity.Warning, e, "Error creating attachment for file at " + attachmentPath);
                    DataFunctions.ReportStatus(argsPtr, -98007, "The Attachments are not valid");
                    return 0;
                }
                // Each header row holds a field in column 0 and a value in column 1; a header that
                // cannot be added is only logged, so one bad header does not stop the email.
                if (headers.IsArray)
                {
                    for (int j = 0; j < headers.Rows; j++)
                    {
                        string field = headers.GetArrayCellValue(j, 0) as string;
                        string value = headers.GetArrayCellValue(j, 1) as string;
                        try
                        {
                            message.Headers.Add(field, value);
                        }
                        catch (Exception e)
                        {
                            Logger.LogException(LogSeverity.Warning, e, $"Failed to add header '{field}' with value '{value}'");
                        }
                    }
                }
                message.Subject = subject;
                // When the replied-to email has a message id, its References are copied and its id
                // is appended and set as InReplyTo. For example, an original with References A, B
                // and id C gives References A, B, C and InReplyTo C.
                if (!string.IsNullOrEmpty(emailDetails?.MessageId))
                {
                    if (emailDetails?.References != null)
                    {
                        message.References.AddRange(emailDetails.References);
                    }
                    message.References.Add(emailDetails.MessageId);
                    message.InReplyTo = emailDetails.MessageId;
                }
                // Only retain equal to 1 counts as true; any other nonzero value is treated as
                // false.
                listener.SendEmail(message, configName, retain == 1, retryPeriod, new ValueTuple<List<string>, List<string>, List<string>>(invalidTo, invalidCc, invalidBcc));
                return 1;
            }

            /// <summary>
            /// Forwards a file to the listener for storage and sends the returned file id and any
            /// error text to native code; both strings are sent even on failure. A non-empty error
            /// returns -99011, otherwise 0.
            /// </summary>
            private int StoreFile(string filePath, string schemaName, string tableName, out IntPtr fileIdPtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                fileIdPtr = IntPtr.Zero;
                fileLength = 0;
                string fileId = listener.StoreFile(filePath, schemaName, tableName, out string errorMessage);
                StringMarshaler.SendToNative(fileId, out fileIdPtr, out fileLength);
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return -99011;
                }
                return 0;
            }

            /// <summary>
            /// Asks the listener for a stored file's contents by id and sends them and any error
            /// text to native code. A non-empty error returns -100011, otherwise 0; the contents
            /// are sent in either case.
            /// </summary>
            private int LoadFile(string fileId, out IntPtr filePtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                filePtr = IntPtr.Zero;
                fileLength = 0;
                var fileContents = listener.LoadFile(fileId, out string errorMessage);
                StringMarshaler.SendToNative(fileContents, out filePtr, out fileLength);
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    return -100011;
                }
                return 0;
            }

            /// <summary>
            /// Queries the listener for a run's status and outputs and writes them into native
            /// values. An empty status returns -1 with the error text; Succeeded and SucceededWarn
            /// fill the outputs; every other status returns 0 with only the status and error text
            /// sent.
            /// </summary>
            private int WaitForActivity(IntPtr activityRunId, out IntPtr statusPtr, out int statusLength, IntPtr outputNamesPtr, IntPtr outputsPtr, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                string errorMessage;
                // This empty array is overwritten by the listener through the out parameter before
                // it is read.
                ActivityRunOutput[] outputs = new ActivityRunOutput[0];
                ExpressionValue runIdValue = new ExpressionValue(activityRunId);
                // The run id arrives as a spreadsheet number, so it is converted from its scalar
                // value to long; a cell holding 42.0 queries run 42.
                string status = listener.GetActivityRunStatus(Convert.ToInt64(runIdValue.ScalarValue), out outputs, out errorMessage);
                // The status is sent back before it is checked, so native code receives it on
                // every path, including the empty one.
                StringMarshaler.SendToNative(status, out statusPtr, out statusLength);
                if (status == "")
                {
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    return -1;
                }
                if (status == "Succeeded" || status == "SucceededWarn")
                {
                    // The outputs value is made an array with outputs.Length slots and the names
                    // value an outputs.Length by 2 grid of name and width. Slots are filled per
                    // parameter group, so when outputs share a parameter id fewer slots than
                    // allocated are written; with three outputs where two share an id, only slots
                    // 0 and 1 are filled.
                    ExpressionValue outputsValue = new ExpressionValue(outputsPtr);
                    if (outputs.Length != 0)
                    {
                        outputsValue.ConvertToArray(1, outputs.Length, false, true);
                        ExpressionValue outputNames = new ExpressionValue(outputNamesPtr);
                        outputNames.ConvertToArray(outputs.Length, 2);
                        int slot = 0;
                        // Outputs are grouped by parameter id; GroupBy keeps groups in the order
                        // their first element appears, so slot order follows the listener's output
                        // order.
                        IEnumerable<IGrouping<long, ActivityRunOutput>> outputGroups = outputs.GroupBy(o => o.ActivityParameterId);
                        foreach (IGrouping<long, ActivityRunOutput> group in outputGroups)
                        {
                            // Name and width come from the parameter info JSON of the group's
                            // first output and describe the whole group.
                            ActivityRunOutput activityRunOutput = group.First();
                            ActivityParameterInfo activityParameterInfo = JsonConvert.DeserializeObject<ActivityParameterInfo>(activityRunOutput.ParameterInfo);
                            string value = activityParameterInfo.Name;
                            outputNames.SetArrayCellValue(slot, 0, value);
                            outputNames.SetArrayCellValue(slot, 1, activityParameterInfo.Width);
                            ExpressionValue slotValue = new ExpressionValue(outputsValue.Sequence[slot].Address);
                            // A parameter with several outputs becomes a one-column array with one
                            // row per output, each holding a file reference string or #N/A.
                            if (group.Count() > 1)
                            {
                                int row = 0;
                                slotValue.ConvertToArray(group.Count(), 1);
                                foreach (ActivityRunOutput output in group)
                                {
                                    if (output.FileId.HasValue)
                                    {
                                        // FormattableString.Invariant formats the file id without
                                        // the current culture, so the reference text is the same
                                        // on every machine.
                                        slotValue.SetArrayCellValue(row, 0, FormattableString.Invariant($"sk.FileEntries.{output.FileId}"));
                                    }
                                    else
                                    {
                                        slotValue.SetArrayCellValue(row, 0, ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                                    }
                                    row++;
                                }
                            }
                            else if (activityRunOutput.FileId.HasValue)
                            {
                                // A single file output becomes a scalar reference of the form
                                // sk.FileEntries.<id>.
                                slotValue.SetScalarValue(FormattableString.Invariant($"sk.FileEntries.{activityRunOutput.FileId}"));
                            }
                            else if (activityRunOutput.Value != null)
                            {
                                // Otherwise the stored value JSON is deserialized and its Raw grid
                                // copied cell by cell into an array of the same shape.
                                ActivityOutputValue activityOutputValue = JsonConvert.DeserializeObject<ActivityOutputValue>(activityRunOutput.Value);
                                slotValue.ConvertToArray(activityOutputValue.Raw.GetLength(0), activityOutputValue.Raw.GetLength(1));
                                for (int i = 0; i < activityOutputValue.Raw.GetLength(0); i++)
                                {
                                    for (int j = 0; j < activityOutputValue.Raw.GetLength(1); j++)
                                    {
                                        slotValue.SetArrayCellValue(i, j, activityOutputValue.Raw.GetValue(i, j));
                                    }
                                }
                            }
                            else
                            {
                                // An output with neither a file nor a value is shown as #N/A.
                                slotValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                            }
                            // The rebuilt slot value is written back into the sequence, since
                            // slotValue is a separate wrapper over the slot's address.
                            outputsValue.Sequence[slot] = slotValue;
                            slot++;
                        }
                    }
                    else
                    {
                        // When the run produced no outputs at all, the whole outputs value becomes
                        // #NULL!.
                        outputsValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                    }
                    // Error text is sent even on success, so a warning from a SucceededWarn run
                    // reaches the native side.
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    return 0;
                }
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                return 0;
            }

            /// <summary>
            /// Returns details of the current user as one result row. Column 0 of each details row
            /// names a field; the result has one column per details row, in the same order, so each
            /// requested field lands under its position. For rows "email" and "id", cell (0,0) gets
            /// the email and (0,1) the id. Names that match no field leave their cell as
            /// ConvertToArray set it, and when a name repeats only its last row is filled.
            /// </summary>
            private int GetCurrentUser(IntPtr detailsPtr, IntPtr resultPtr, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                User currentUser = listener.GetCurrentUser();
                ExpressionValue resultValue = new ExpressionValue(resultPtr);
                // With no user, the result becomes #NULL! and -113005 is returned with a message.
                if (currentUser == null)
                {
                    resultValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                    StringMarshaler.SendToNative("User details are not fetched", out errorMessagePtr, out errorMessageLength);
                    return -113005;
                }
                ExpressionValue details = new ExpressionValue(detailsPtr);
                int row = 0;
                int idColumn = -1;
                int userNameColumn = -1;
                int firstNameColumn = -1;
                int middleNameColumn = -1;
                int lastNameColumn = -1;
                int emailColumn = -1;
                // Records, for each known field name compared with StringUtils.EqualsI, the row it
                // appears in; that row number becomes the result column.
                while (row < details.Rows)
                {
                    string field = (string)details.GetArrayCellValue(row, 0);
                    if (StringUtils.EqualsI(field, "id"))
                    {
                        idColumn = row;
                    }
                    else if (StringUtils.EqualsI(field, "username"))
                    {
                        userNameColumn = row;
                    }
                    else if (StringUtils.EqualsI(field, "firstname"))
                    {
                        firstNameColumn = row;
                    }
                    else if (StringUtils.EqualsI(field, "middlename"))
                    {
                        middleNameColumn = row;
                    }
                    else if (StringUtils.EqualsI(field, "lastname"))
                    {
                        lastNameColumn = row;
                    }
                    else if (StringUtils.EqualsI(field, "email"))
                    {
                        emailColumn = row;
                    }
                    row++;
                }
                resultValue.ConvertToArray(1, details.Rows);
                if (idColumn >= 0)
                {
                    // The id is written as a double, matching how numbers are held in cell values
                    // elsewhere in this file.
                    resultValue.SetArrayCellValue(0, idColumn, (double)currentUser.Id);
                }
                if (userNameColumn >= 0)
                {
                    resultValue.SetArrayCellValue(0, userNameColumn, currentUser.UserName);
                }
                if (firstNameColumn >= 0)
                {
                    resultValue.SetArrayCellValue(0, firstNameColumn, currentUser.FirstName);
                }
                if (middleNameColumn >= 0)
                {
                    resultValue.SetArrayCellValue(0, middleNameColumn, currentUser.MiddleName);
                }
                if (lastNameColumn >= 0)
                {
                    resultValue.SetArrayCellValue(0, lastNameColumn, currentUser.LastName);
                }
                if (emailColumn >= 0)
                {
                    resultValue.SetArrayCellValue(0, emailColumn, currentUser.Email);
                }
                return 0;
            }

            /// <summary>
            /// Blocks on listener.WaitForInput and writes the answer into the native result; a null
            /// answer becomes #N/A so the cell holds an error rather than being left empty.
            /// </summary>
            private void WaitForInput(string message, string key, int timeout, string inputType, IntPtr resultPtr)
            {
                string value = listener.WaitForInput(message, key, timeout, inputType);
                ExpressionValue expressionValue = new ExpressionValue(resultPtr);
                object scalarValue;
                if (value != null)
                {
                    scalarValue = value;
                }
                else
                {
                    scalarValue = ErrorTypeMethods.ToErrorWrapper(ErrorType.NA);
                }
                expressionValue.SetScalarValue(scalarValue);
            }

            private void CreateDocumentLink(IntPtr argsPtr, string type, string sourceName, string relativePath, string description, IntPtr resultPtr)
            {
                ExpressionValue result = new ExpressionValue(resultPtr);
                result.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Value));
                // StartsWith here uses the default culture-sensitive, case-sensitive comparison,
                // whereas TryCopyFiles matches the same prefixes ignoring case.
                if (sourceName.StartsWith("s3://"))
                {
                    string bucketKey = Comparisons.RemovePrefix(sourceName, "s3://");
                    if (!DataFunctions.ConnectionProvider.CheckAmazonS3BucketKey(bucketKey))
                    {
                        DataFunctions.ReportStatus(argsPtr, -147002, "Amazon s3 connection with key '" + bucketKey + "' must be configured in amazonS3Buckets.config");
                        return;
                    }
                }
                else
                {
                    if (sourceName.StartsWith("azureblob://"))
                    {
                        string storageKey = Comparisons.RemovePrefix(sourceName, "azureblob://");
                        if (!DataFunctions.ConnectionProvider.CheckAzureBlobStorageKey(storageKey))
                        {
                            DataFunctions.ReportStatus(argsPtr, -147002, "Azure Blob Storage connection with key '" + storageKey + "' must be configured in azureBlobStorage.config");
                            return;
                        }
                    }
                    else if (!StaticFolder.Folders.ContainsKey(sourceName))
                    {
                        DataFunctions.ReportStatus(argsPtr, -147002, "A static folder with name '" + sourceName + "' must be configured in staticFolders.config");
                        return;
                    }
                }
                // Only a successful call replaces the preset #VALUE! with the listener's return
                // value.
                try
                {
                    result.SetScalarValue(listener.CreateDocumentLink(type, sourceName, relativePath, description));
                }
                catch (Exception e)
                {
                    DataFunctions.ReportStatus(argsPtr, -147003, "Failed to create document link\r\n" + e.Message);
                    Logger.LogException(LogSeverity.Warning, e, "Failed to create document link");
                }
            }

            /// <summary>
            /// Collects a right name, a user id column and a role name column from native values
            /// and passes them to listener.GrantRight. A user or role value that is not an array
            /// contributes an empty list. A listener failure is reported as -148001 and logged
            /// rather than propagating.
            /// </summary>
            private void GrantRight(IntPtr argsPtr, IntPtr rightNamePtr, IntPtr userIdsPtr, IntPtr roleNamesPtr, string keyColumnName, string keyColumnValue)
            {
                ExpressionValue rightNameValue = new ExpressionValue(rightNamePtr);
                // The right name is the scalar value's ToString, so a numeric cell gives its
                // number text.
                string rightName = rightNameValue.ScalarValue.ToString();
                ExpressionValue userIdsValue = new ExpressionValue(userIdsPtr);
                List<long> userIds = new List<long>();
                if (userIdsValue.IsArray)
                {
                    for (int i = 0; i < userIdsValue.Rows; i++)
                    {
                        object userId = userIdsValue.GetArrayCellValue(i, 0);
                        // Ids arrive as boxed doubles and are truncated toward zero by the cast to
                        // long; 12.0 becomes 12.
                        userIds.Add((long)(double)userId);
                    }
                }
                ExpressionValue roleNamesValue = new ExpressionValue(roleNamesPtr);
                List<string> roleNames = new List<string>();
                if (roleNamesValue.IsArray)
                {
                    for (int j = 0; j < roleNamesValue.Rows; j++)
                    {
                        object roleName = roleNamesValue.GetArrayCellValue(j, 0);
                        roleNames.Add((string)roleName);
                    }
                }
                try
                {
                    listener.GrantRight(rightName, userIds, roleNames, keyColumnName, keyColumnValue);
                }
                catch (Exception e)
                {
                    DataFunctions.ReportStatus(argsPtr, -148001, "Failed to grant right + " + rightName + "\r\n" + e.Message);
                    Logger.LogException(LogSeverity.Warning, e, "Failed to grant right");
                }
            }
        }

        /// <summary>
        /// Signature of the native InitializeInterop export, called once in Initialize with the
        /// managed callback.
        /// </summary>
        private delegate void InitializeInterop(InitializeInteropCallback callback);

        /// <summary>
        /// Callback the engine invokes during interop setup, passing a CallbackInfo by reference.
        /// </summary>
        private delegate void InitializeInteropCallback(ref CallbackInfo callbackInfo);

        /// <summary>
        /// One row of Analyze output; the six properties map in order to columns 0 to 5 of the
        /// array the engine fills.
        /// </summary>
        public class WorkbookFormulaInfo
        {
            public string Function { get; set; }

            public string DbConnectionName { get; set; }

            public string DbConnectionValue { get; set; }

            public string DbObjType { get; set; }

            public string DbObjSchema { get; set; }

            public string DbObjName { get; set; }
        }

        /// <summary>
        /// Cursor over input cells: Index selects an input in Infos and Column a column within it.
        /// RowCol inputs have one column per cell usage, all others one. Run starts it at the last
        /// input the caller changed; TrySetInputs writes inputs up to it and
        /// GetNewInputsAndUpdateSuggestions advances it while recomputing later inputs.
        /// </summary>
        private class ChangedInput
        {
            public int Index { get; private set; }

            public int Column { get; private set; }

            public ActivityInputInfo[] Infos { get; }

            public List<string> Inputs { get; }

            /// <summary>
            /// True when there are no inputs or the cursor is on the last column of the last input.
            /// With two inputs where the second is RowCol with three cell usages, it is true only
            /// at Index 1, Column 2.
            /// </summary>
            public bool IsAtEnd
            {
                get
                {
                    if (Infos.Length != 0)
                    {
                        if (Index == Infos.Length - 1)
                        {
                            return Column == Columns(Index) - 1;
                        }
                        return false;
                    }
                    return true;
                }
            }

            /// <summary>
            /// A missing index defaults to the last input and a missing column to the last column
            /// of the last input, so no arguments means everything counts as changed. When only the
            /// column is missing, it is still taken from the last input, not from the given index.
            /// With no inputs both become -1.
            /// </summary>
            public ChangedInput(ActivityInputInfo[] infos, List<string> inputs, int? index, int? column)
            {
                Infos = infos;
                Inputs = inputs;
                if (!index.HasValue)
                {
                    index = infos.Length - 1;
                }
                if (!column.HasValue)
                {
                    if (infos.Length != 0)
                    {
                        column = Columns(infos.Length - 1) - 1;
                    }
                    else
                    {
                        column = -1;
                    }
                }
                Index = index.Value;
                Column = column.Value;
            }

            /// <summary>
            /// Advances over the explicit positions that follow the cursor and stops before the
            /// first implicit one or at the end. It returns false when an explicit non-RowCol input
            /// has a null value, which TrySetInputs treats as failure. For inputs whose
            /// specifications are [explicit] then [implicit], starting at (-1, -1) with input 0
            /// set, the cursor ends at (0, 0).
            /// </summary>
            public bool MoveToLastExplicit()
            {
                if (Infos.Length == 0)
                {
                    return true;
                }
                while (true)
                {
                    int nextIndex = Index;
                    int nextColumn = Column + 1;
                    // From Index -1, Columns returns -1, so the cursor wraps to column 0 of input
                    // 0; otherwise it wraps after the input's last column.
                    if (Index < 0 || nextColumn >= Columns(Index))
                    {
                        nextColumn = 0;
                        nextIndex = Index + 1;
                    }
                    if (nextIndex >= Infos.Length)
                    {
                        break;
                    }
                    ActivityInputInfo activityInputInfo = Infos[nextIndex];
                    if (!IsExplicit(nextIndex, nextColumn))
                    {
                        break;
                    }
                    // A RowCol input may be null at an explicit column; other explicit inputs must
                    // have a value.
                    if (activityInputInfo.RangeType != RangeType.RowCol && Inputs[nextIndex] == null)
                    {
                        return false;
                    }
                    Index = nextIndex;
                    Column = nextColumn;
                }
                return true;
            }

            /// <summary>
            /// Moves one position forward, wrapping to column 0 of the next input after the last
            /// column, and returns false without moving when it would pass the last input. From
            /// (-1, -1) it moves to (0, 0).
            /// </summary>
            public bool MoveNext()
            {
                int nextIndex = Index;
                int nextColumn = Column + 1;
                int columns = Columns(nextIndex);
                if (nextColumn >= columns)
                {
                    nextIndex++;
                    nextColumn = 0;
                }
                if (nextIndex >= Infos.Length)
                {
                    return false;
                }
                Index = nextIndex;
                Column = nextColumn;
                return true;
            }

            /// <summary>
            /// Moves Column forward over consecutive implicit specifications starting at the
            /// current column, stopping before the first explicit one. With specifications
            /// [explicit, implicit, implicit, explicit] and Column 1 it ends at Column 2; when the
            /// current column is explicit, Column is unchanged.
            /// </summary>
            public void MoveColumnToLastImplicit()
            {
                ActivityInputInfo activityInputInfo = Infos[Index];
                for (int i = Column; i < activityInputInfo.Specifications.Length; i++)
                {
                    if (activityInputInfo.Specifications[i] <= ActivityInputSpecification.InitialOrMandatory)
                    {
                        break;
                    }
                    Column = i;
                }
            }

            /// <summary>
            /// Number of cursor columns for an input: its CellUsages.Length for RowCol, 1 for any
            /// other range type, and -1 for a negative index so that MoveNext and
            /// MoveToLastExplicit wrap into input 0.
            /// </summary>
            public int Columns(int index)
            {
                if (index < 0)
                {
                    return -1;
                }
                ActivityInputInfo activityInputInfo = Infos[index];
                if (activityInputInfo.RangeType == RangeType.RowCol)
                {
                    return activityInputInfo.CellUsages.Length;
                }
                return 1;
            }

            /// <summary>
            /// Specifications ordered at or below InitialOrMandatory count as explicit throughout
            /// this file.
            /// </summary>
            private bool IsExplicit(int index, int column)
            {
                return Infos[index].Specifications[column] <= ActivityInputSpecification.InitialOrMandatory;
            }
        }

        /// <summary>
        /// Turns a JSON token into a cell value: integers become double (5 becomes 5.0), floats,
        /// strings and booleans pass through, null and undefined become #N/A, and any other token
        /// type throws NotImplementedException.
        /// </summary>
        private static object JArrayElementValue(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Integer:
                    return (double)token.Value<long>();
                case JTokenType.Float:
                    return token.Value<double>();
                case JTokenType.String:
                    return token.Value<string>();
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return ErrorTypeMethods.ToErrorWrapper(ErrorType.NA);
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds a native ExpressionValue from an input's JSON text, shaped by its RangeType.
        /// width and height start as the declared size and are replaced by the parsed size for
        /// RowCol and RowColTable. The caller owns the result and must dispose it. Null is returned
        /// for a RowCol grid with zero columns and for RowCol or RowColTable text that is not a
        /// JSON array.
        /// </summary>
        private static ExpressionValue ExpressionValueFromString(ActivityInputInfo info, string value, int columns, out int width, out int height)
        {
            width = info.Width;
            height = info.Height;
            ExpressionValue expressionValue = null;
            bool built = false;
            try
            {
                if (info.RangeType == RangeType.Scalar)
                {
                    expressionValue = new ExpressionValue();
                    // A missing scalar becomes an empty string for the None, Attributes, RichText
                    // and Sql usages and JSON null, which becomes #N/A, for every other usage.
                    if (value == null)
                    {
                        switch (info.CellUsages[0])
                        {
                            case CellValueUsage.None:
                            case CellValueUsage.Attributes:
                            case CellValueUsage.RichText:
                            case CellValueUsage.Sql:
                                value = "\"\"";
                                break;
                            default:
                                value = "null";
                                break;
                        }
                    }
                    // Untyped deserialization yields long for whole numbers; they are turned into
                    // double because numeric cells hold doubles, so "3" becomes 3.0.
                    object parsed = JsonConvert.DeserializeObject(value);
                    if (parsed is long)
                    {
                        parsed = (double)(long)parsed;
                    }
                    expressionValue.SetScalarValue(parsed ?? ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                }
                else if (info.RangeType == RangeType.Column)
                {
                    // A Column input is either one number, stored as a scalar, or an array with
                    // one entry per row.
                    object parsed = JsonConvert.DeserializeObject(value);
                    if (parsed is long)
                    {
                        parsed = (double)(long)parsed;
                        expressionValue = new ExpressionValue();
                        expressionValue.SetScalarValue(parsed);
                    }
                    else if (parsed is JArray jArray)
                    {
                        if (jArray.Count > 0)
                        {
                            expressionValue = new ExpressionValue(jArray.Count, 1);
                            for (int i = 0; i < jArray.Count; i++)
                            {
                                // LongString entries are plain strings; other entries are
                                // one-element arrays whose first item is the value, so [[1],[2]]
                                // becomes a column holding 1.0 and 2.0.
                                if (info.CellUsages[0] == CellValueUsage.LongString)
                                {
                                    expressionValue.SetArrayCellValue(i, 0, (string)jArray[i]);
                                }
                                else
                                {
                                    expressionValue.SetArrayCellValue(i, 0, JArrayElementValue(jArray[i][0]));
                                }
                            }
                        }
                        else
                        {
                            // An empty array becomes #NULL!, the same marker
                            // OutputFromExpressionValue reads as an empty range.
                            expressionValue = new ExpressionValue();
                            expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                        }
                    }
                    else
                    {
                        expressionValue = new ExpressionValue();
                        // Any other parsed value is stored as a scalar, with JSON null turned into
                        // #N/A.
                        expressionValue.SetScalarValue(parsed ?? ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                    }
                }
                else if (info.RangeType == RangeType.Row)
                {
                    object parsed = JsonConvert.DeserializeObject(value);
                    if (parsed is long)
                    {
                        parsed = (double)(long)parsed;
                        expressionValue = new ExpressionValue();
                        expressionValue.SetScalarValue(parsed);
                    }
                    else if (parsed is JArray jArray)
                    {
                        if (jArray.Count > 0)
                        {
                            // Only the first element of a Row array is read, and its length sets
                            // the width; [[1,2,3]] becomes a 1 by 3 row.
                            int rowWidth = jArray.First.Count();
                            expressionValue = new ExpressionValue(1, rowWidth);
                            for (int j = 0; j < rowWidth; j++)
                            {
                                expressionValue.SetArrayCellValue(0, j, JArrayElementValue(jArray[0][j]));
                            }
                        }
                        else
                        {
                            expressionValue = new ExpressionValue();
                            expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                        }
                    }
                    else
                    {
                        expressionValue = new ExpressionValue();
                        // Unlike the Column branch, a non-array value is stored as is, with no
                        // #N/A substitution for null.
                        expressionValue.SetScalarValue(parsed);
                    }
                }
                else if (info.RangeType == RangeType.RowCol || info.RangeType == RangeType.RowColTable)
                {
                    if (JsonConvert.DeserializeObject(value) is JArray dataRows)
                    {
                        if (dataRows.Count > 0)
                        {
                            List<JToken> longStrings = null;
                            // With LongString columns the JSON may be a rows array followed by
                            // flat string entries, as in [rows, "s0", "s1"]; that layout is
                            // recognised by a second element that is not an array, and the rows
                            // array is then taken from the first element.
                            if (info.CellUsages.Contains(CellValueUsage.LongString) && dataRows.Count > 1 && !(dataRows[1] is JArray))
                            {
                                longStrings = dataRows.Skip(1).ToList();
                                dataRows = dataRows.First as JArray;
                            }
                            // Totals include the declared header rows and columns, which are
                            // filled from info rather than from the JSON.
                            int totalRows = dataRows.Count + info.HeaderRows;
                            int totalCols = dataRows.First.Count() + info.HeaderCols;
                            // For RowCol the column count is the caller's columns plus header
                            // columns, and it is reported back as width; data columns beyond that
                            // are not written. With one header column and columns 2, three columns
                            // are built even when each row holds four values.
                            if (info.RangeType == RangeType.RowCol)
                            {
                                width = (totalCols = columns + info.HeaderCols);
                            }
                            height = totalRows;
                            // With zero columns nothing is built and null is returned.
                            if (totalCols == 0)
                            {
                                return null;
                            }
                            expressionValue = new ExpressionValue(totalRows, totalCols);
                            int k = 0;
                            int dataRow = 0;
                            for (; k < info.HeaderRows; k++)
                            {
                                for (int l = 0; l < totalCols; l++)
                                {
                                    // Header rows are copied from ColumnHeaderValues at the same
                                    // absolute row and column.
                                    expressionValue.SetArrayCellValue(k, l, info.ColumnHeaderValues[k, l]);
                                }
                            }
                            while (k < totalRows)
                            {
                                int m = 0;
                                int dataColumn = 0;
                                int longStringColumn = 0;
                                for (; m < info.HeaderCols; m++)
                                {
                                    // Row headers are read from RowHeaderValues by absolute row k,
                                    // which already includes the header-row offset.
                                    expressionValue.SetArrayCellValue(k, m, info.RowHeaderValues[k, m]);
                                }
                                while (m < totalCols)
                                {
                                    // dataColumn counts data columns and longStringColumn counts the LongString
                                    // columns met so far in this row.
                                    JToken dataToken = dataRows[dataRow][dataColumn];
                                    if (info.CellUsages[dataColumn] == CellValueUsage.LongString && longStrings != null)
                                    {
                                        // The flat index is longStringColumn * dataRows.Count + dataRow. For example, with 3
                                        // data rows, the second LongString column in data row 1
                                        // reads entry 1 * 3 + 1 = 4.
                                        dataToken = longStrings[longStringColumn * dataRows.Count + dataRow];
                                        longStringColumn++;
                                    }
                                    expressionValue.SetArrayCellValue(k, m, JArrayElementValue(dataToken));
                                    m++;
                                    dataColumn++;
                                }
                                k++;
                                dataRow++;
                            }
                        }
                        else
                        {
                            expressionValue = new ExpressionValue();
                            expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                        }
                    }
                }
                else
                {
                    // Range types not handled above, such as ColRow, are not accepted as inputs.
                    throw new NotImplementedException();
                }
                built = true;
            }
            finally
            {
                // built is only set after every branch has finished, so any exception disposes the
                // partly built native value before it propagates.
                if (!built && expressionValue != null)
                {
                    expressionValue.Dispose();
                    expressionValue = null;
                }
            }
            return expressionValue;
        }

        /// <summary>
        /// Reads cell (i, j) as a plain value, treating a scalar as a 1 by 1 grid. Out-of-range
        /// positions give "#N/A" text, or the #N/A error when errorToString is false; reading (0,
        /// 1) of a scalar gives "#N/A". Missing becomes null, doubles and booleans pass through,
        /// errors are kept only when errorToString is false, and everything else is turned into
        /// text by CellValueFormatter.CellValueToStr.
        /// </summary>
        private static object IndexExpressionValue(ExpressionValue value, int i, int j, bool errorToString = true)
        {
            object cellValue = null;
            if (!value.IsArray)
            {
                if (i > 0 || j > 0)
                {
                    if (!errorToString)
                    {
                        return ErrorTypeMethods.ToErrorWrapper(ErrorType.NA);
                    }
                    return "#N/A";
                }
                cellValue = value.ScalarValue;
            }
            else
            {
                if (i >= value.Rows || j >= value.Cols)
                {
                    if (!errorToString)
                    {
                        return ErrorTypeMethods.ToErrorWrapper(ErrorType.NA);
                    }
                    return "#N/A";
                }
                cellValue = value.GetArrayCellValue(i, j);
            }
            if (cellValue == Type.Missing)
            {
                return null;
            }
            if (cellValue is double)
            {
                return cellValue;
            }
            if (cellValue is bool)
            {
                return cellValue;
            }
            if (!errorToString && cellValue is ErrorWrapper)
            {
                return cellValue;
            }
            return CellValueFormatter.CellValueToStr(cellValue);
        }

        /// <summary>
        /// Converts a calculated output range into Raw and Display grids by range type. LongString
        /// cells are file paths: a path listed in redirections, or one that exists, is added to
        /// filePaths, and its Raw cell keeps only the file name; any other value becomes null.
        /// Password cells hold stored file ids and show the stored file's name. For RowCol outputs
        /// filePaths has one slot per data row for each LongString column.
        /// </summary>
        private static ActivityOutputValue OutputFromExpressionValue(IProgressListener listener, ActivityOutputInfo output, ExpressionValue value, Dictionary<string, string> redirections, out string[] filePaths)
        {
            filePaths = null;
            if (output.RangeType == RangeType.Scalar)
            {
                CellValueFormatter cellValueFormatter = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
                object cellValue = IndexExpressionValue(value, 0, 0);
                ActivityOutputValue activityOutputValue;
                if (output.CellUsages[0] == CellValueUsage.LongString)
                {
                    // redirections maps a target path to the temp file that holds it, so filePath
                    // is the temp path when redirected and the path itself when the file exists.
                    // "out\r.csv" redirected to a temp file gives filePaths with that temp path
                    // and Raw "r.csv".
                    if (cellValue is string path && (redirections.TryGetValue(path, out string filePath) || File.Exists(filePath = (cellValue as string))))
                    {
                        filePaths = new string[1] { filePath };
                        activityOutputValue = new ActivityOutputValue
                        {
                            Raw = new object[1, 1] { { Path.GetFileName((string)cellValue) } }
                        };
                    }
                    else
                    {
                        // An unusable path leaves a single null Raw cell and no file paths.
                        activityOutputValue = new ActivityOutputValue
                        {
                            Raw = new object[1, 1]
                        };
                    }
                }
                else if (output.CellUsages[0] == CellValueUsage.Password)
                {
                    string display = null;
                    // A non-empty id is looked up through the listener and the stored file's name
                    // shown; an unknown id or blank cell shows an empty string.
                    if (cellValue is string fileId && !string.IsNullOrEmpty(fileId))
                    {
                        display = listener.GetStoredFileDetails(new List<string> { fileId }).ElementAtOrDefault(0)?.Name;
                    }
                    activityOutputValue = new ActivityOutputValue
                    {
                        Raw = new object[1, 1] { { cellValue } },
                        Display = new string[1, 1]
                        {
                            { display ?? "" }
                        }
                    };
                }
                else
                {
                    activityOutputValue = new ActivityOutputValue
                    {
                        Raw = new object[1, 1] { { cellValue } }
                    };
                }
                // Any value without a display text yet is formatted with the output's first
                // display format and usage.
                if (activityOutputValue.Display == null)
                {
                    activityOutputValue.Display = new string[1, 1]
                    {
                        { cellValueFormatter.Format(activityOutputValue.Raw[0, 0]) }
                    };
                }
                return activityOutputValue;
            }
            ActivityOutputValue result = new ActivityOutputValue();
            // A #NULL! range means no data and yields 0 by 0 grids.
            if (value.IsError(ErrorType.Null))
            {
                result.Raw = new object[0, 0];
                result.Display = new string[0, 0];
                return result;
            }
            // Every cell is copied first with errors as text; the branches below only rewrite
            // cells and fill Display.
            result.Raw = new object[value.Rows, value.Cols];
            result.Display = new string[value.Rows, value.Cols];
            for (int row = 0; row < result.Raw.GetLength(0); row++)
            {
                for (int col = 0; col < result.Raw.GetLength(1); col++)
                {
                    result.Raw.SetValue(IndexExpressionValue(value, row, col), row, col);
                }
            }
            int formatFrom = 0;
            switch (output.RangeType)
            {
                case RangeType.Column:
                case RangeType.Row:
                    {
                        CellValueFormatter cellValueFormatter = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
                        if (output.CellUsages[0] == CellValueUsage.LongString)
                        {
                            // For a Row or Column output the vector's length is the larger
                            // dimension, and Math.Max(row, col) is the cell's position along it;
                            // in a 1 by 4 row, cell (0, 2) uses slot 2.
                            filePaths = new string[Math.Max(result.Raw.GetLength(0), result.Raw.GetLength(1))];
                            for (int row = 0; row < result.Raw.GetLength(0); row++)
                            {
                                for (int col = 0; col < result.Raw.GetLength(1); col++)
                                {
                                    if (result.Raw.GetValue(row, col) is string path && (redirections.TryGetValue(path, out string filePath) || File.Exists(filePath = path)))
                                    {
                                        filePaths[Math.Max(row, col)] = filePath;
                                        result.Raw.SetValue(Path.GetFileName(path), row, col);
                                    }
                                    else
                                    {
                                        result.Raw.SetValue(null, row, col);
                                    }
                                }
                            }
                        }
                        // Formatting runs after path replacement, so a LongString cell shows its
                        // file name and a missing file shows the formatted null.
                        for (int row = 0; row < result.Raw.GetLength(0); row++)
                        {
                            for (int col = 0; col < result.Raw.GetLength(1); col++)
                            {
                                result.Display[row, col] = cellValueFormatter.Format(result.Raw.GetValue(row, col));
                            }
                        }
                        return result;
                    }
                // RowCol outputs are handled column by column: header rows and header columns show
                // plain text, and each data column uses the usage and display format at col minus
                // HeaderCols.
                case RangeType.RowCol:
                    
                    // filePaths has one slot per data row for each LongString column. filePathIndex
                    // advances for every data cell of those columns, so slots are filled column by
                    // column.
                    int longStringColumns = output.CellUsages.Count((CellValueUsage u) => u == CellValueUsage.LongString);
                    if (longStringColumns > 0)
                    {
                        // With two LongString columns and five rows of which one is a header,
                        // filePaths has 8 slots; the first such column fills slots 0 to 3 and the
                        // second 4 to 7.
                        filePaths = new string[longStringColumns * (result.Raw.GetLength(0) - output.HeaderRows)];
                    }
                    int filePathIndex = 0;
                    for (int col = 0; col < result.Raw.GetLength(1); col++)
                    {
                        for (int row = 0; row < output.HeaderRows; row++)
                        {
                            result.Display[row, col] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(row, col));
                        }
                        if (col < output.HeaderCols)
                        {
                            for (int row = output.HeaderRows; row < result.Raw.GetLength(0); row++)
                            {
                                result.Display[row, col] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(row, col));
                            }
                            continue;
                        }
                        CellValueUsage cellValueUsage = output.CellUsages[col - output.HeaderCols];
                        if (cellValueUsage == CellValueUsage.Password)
                        {
                            // Ids of one Password column are gathered from non-empty string cells
                            // and looked up in a single listener call, then matched back by id.
                            List<string> fileIds = new List<string>();
                            for (int row = output.HeaderRows; row < result.Raw.GetLength(0); row++)
                            {
                                if (!string.IsNullOrEmpty(result.Raw.GetValue(row, col) as string ?? ""))
                                {
                                    fileIds.Add(result.Raw.GetValue(row, col) as string);
                                }
                            }
                            Dictionary<string, StoredFile> storedFiles = listener.GetStoredFileDetails(fileIds).ToDictionary((StoredFile s) => s.Id);
                            for (int row = output.HeaderRows; row < result.Raw.GetLength(0); row++)
                            {
                                storedFiles.TryGetValue(result.Raw.GetValue(row, col) as string ?? "", out StoredFile storedFile);
                                result.Display[row, col] = storedFile?.Name ?? "";
                            }
                        }
                        else if (cellValueUsage == CellValueUsage.LongString)
                        {
                            for (int row = output.HeaderRows; row < result.Raw.GetLength(0); row++)
                            {
                                if (result.Raw.GetValue(row, col) is string path)
                                {
                                    if (redirections.TryGetValue(path, out string filePath) || File.Exists(filePath = path))
                                    {
                                        filePaths[filePathIndex] = filePath;
                                        result.Raw.SetValue(Path.GetFileName(path), row, col);
                                    }
                                    else
                                    {
                                        result.Raw.SetValue(null, row, col);
                                    }
                                }
                                else
                                {
                                    result.Raw.SetValue(null, row, col);
                                }
                                // The display text is the file name, or null when no file was
                                // found.
                                result.Display[row, col] = result.Raw.GetValue(row, col) as string;
                                filePathIndex++;
                            }
                        }
                        else
                        {
                            CellValueFormatter cellValueFormatter = new CellValueFormatter(output.DisplayFormats[col - output.HeaderCols], cellValueUsage);
                            for (int row = output.HeaderRows; row < result.Raw.GetLength(0); row++)
                            {
                                result.Display[row, col] = cellValueFormatter.Format(result.Raw.GetValue(row, col));
                            }
                        }
                    }
                    return result;
                // RowColTable formats per data row: row r uses the display format and usage at r
                // minus HeaderRows, so with one header row, row 3 uses entry 2; header rows and
                // columns are plain text.
                case RangeType.RowColTable:
                    {
                        for (int row = 0; row < result.Raw.GetLength(0); row++)
                        {
                            CellValueFormatter rowFormatter;
                            if (row >= output.HeaderRows)
                            {
                                rowFormatter = new CellValueFormatter(output.DisplayFormats[row - output.HeaderRows], output.CellUsages[row - output.HeaderRows]);
                            }
                            else
                            {
                                rowFormatter = null;
                            }
                            for (int col = 0; col < output.HeaderCols; col++)
                            {
                                result.Display[row, col] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(row, col));
                            }
                            for (int col = output.HeaderCols; col < result.Raw.GetLength(1); col++)
                            {
                                if (row < output.HeaderRows)
                                {
                                    result.Display[row, col] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(row, col));
                                }
                                else
                                {
                                    result.Display[row, col] = rowFormatter.Format(result.Raw.GetValue(row, col));
                                }
                            }
                        }
                        return result;
                    }
                // ColRow shows row 0 and column 0 as plain text and sets formatFrom to 1, so the
                // shared formatting below starts at cell (1, 1).
                case RangeType.ColRow:
                    {
                        for (int row = 0; row < result.Raw.GetLength(0); row++)
                        {
                            result.Display[row, 0] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(row, 0));
                        }
                        for (int col = 0; col < result.Raw.GetLength(1); col++)
                        {
                            result.Display[0, col] = CellValueFormatter.CellValueToStr(result.Raw.GetValue(0, col));
                        }
                        formatFrom = 1;
                        break;
                    }
            }
            // ColRow and any range type not handled above end here, where every cell from
            // formatFrom on is formatted with the first display format and usage.
            CellValueFormatter formatter = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
            for (int row = formatFrom; row < result.Raw.GetLength(0); row++)
            {
                for (int col = formatFrom; col < result.Raw.GetLength(1); col++)
                {
                    result.Display[row, col] = formatter.Format(result.Raw.GetValue(row, col));
                }
            }
            return result;
        }

        /// <summary>
        /// Decides what an error value in an input becomes before JSON conversion. Non-error values
        /// are untouched, and #N/A always becomes null. For the UI (forUI true) every other error
        /// also becomes null; otherwise #NULL! returns -97008 and any other error -97009, with a
        /// message that names the input and the error's text.
        /// </summary>
        private static void ValidateValueForJsonConversion(ref object value, string inputName, out int errorCode, out string error, bool forUI)
        {
            errorCode = 0;
            error = string.Empty;
            if (value is ErrorWrapper errorWrapper)
            {
                ErrorType errorType = ErrorTypeMethods.ToErrorType(errorWrapper);
                if (errorType != ErrorType.Null)
                {
                    if (errorType != ErrorType.NA && !forUI)
                    {
                        errorCode = -97009;
                        error = CellValueFormatter.CellValueToStr(errorWrapper) + " value was provided for input " + inputName;
                    }
                    else
                    {
                        value = null;
                    }
                }
                else if (forUI)
                {
                    value = null;
                }
                else
                {
                    errorCode = -97008;
                    error = "#NULL! value was provided for input " + inputName;
                }
            }
        }

        /// <summary>
        /// Converts a native sequence of argument values into one JSON string per declared input. A
        /// missing scalar means no values were given, a value that is not a sequence returns
        /// -999999, and more values than inputs returns -97007. Fewer values are allowed: with
        /// three inputs and two values, the third is converted from null alongside its preset
        /// value. Conversion stops at the first input whose error text is not empty.
        /// </summary>
        private static string[] InputsFromExpressionValue(ExpressionValue value, ActivityInput[] inputs, out int errorCode, out string error)
        {
            errorCode = 0;
            error = string.Empty;
            ExpressionValue[] values = null;
            if (!value.IsArray && value.ScalarValue == Type.Missing)
            {
                values = new ExpressionValue[0];
            }
            else
            {
                values = value.Sequence;
            }
            if (values == null)
            {
                errorCode = -999999;
                error = "Expected an ExpressionValue sequence.";
                return null;
            }
            if (inputs.Length < values.Length)
            {
                errorCode = -97007;
                error = FormattableString.Invariant($"Expected {inputs.Length} inputs but {values.Length} inputs were provided");
                return null;
            }
            string[] inputJson = new string[inputs.Length];
            for (int i = 0; i < inputs.Length; i++)
            {
                ActivityInput input = inputs[i];
                // Each input's Info is itself a JSON document and is deserialized per call.
                ActivityInputInfo info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                inputJson[i] = InputFromExpressionValue(input.Name, info, input.PresetValue, values.ElementAtOrDefault(i), out errorCode, out error, forUI: false);
                if (error != string.Empty)
                {
                    return null;
                }
            }
            return inputJson;
        }

        /// <summary>
        /// Creates the current thread's temp folder, named by its managed thread id under the root
        /// (thread 12 uses "&lt;root&gt;\12"), and points the engine at it with flag 1.
        /// Directory.CreateDirectory does nothing when the folder already exists, so repeated calls
        /// are harmless.
        /// </summary>
        public static string SetThreadLocalTempDirectory()
        {
            string path = Path.Combine(_tempDir, Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(path);
            PrilaNexNative._setTempDataPath(path, 1);
            return path;
        }

        /// <summary>
        /// Deletes the current thread's temp folder with its contents and ignores every error,
        /// including a folder that does not exist. The engine's temp path is not changed here.
        /// </summary>
        public static void DeleteThreadLocalTempDirectory()
        {
            string path = Path.Combine(_tempDir, Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
            try
            {
                Directory.Delete(path, recursive: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes inputs into the workbook up to the changed position and returns false, after
        /// logging, on the first problem. The cursor is first extended over the explicit inputs
        /// that follow, so they are written in the same pass. Earlier inputs are written in full,
        /// while the changed input gets only Column + 1 columns; a RowCol input changed at column 1
        /// writes two data columns.
        /// </summary>
        private static bool TrySetInputs(SpreadsheetCoreHost host, ActivityInfo activityInfo, List<string> inputs, ChangedInput changedInput)
        {
            ActivityInputInfo[] inputInfos = activityInfo.InputInfos ?? new ActivityInputInfo[0];
            if (inputs.Count > 0 && inputInfos == null)
            {
                Logger.LogMessage(LogSeverity.Warning, "Activity config file has no inputs");
                return false;
            }
            // More values than declared inputs cannot be placed and fail the pass.
            if (inputs.Count > inputInfos.Length)
            {
                Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"Activity config file has only {inputInfos.Length} inputs but {inputs.Count()} inputs were provided"));
                return false;
            }
            // MoveToLastExplicit can move the cursor; the Take below relies on the updated Index.
            if (!changedInput.MoveToLastExplicit())
            {
                return false;
            }
            int index = -1;
            foreach (string input in inputs.Take(changedInput.Index + 1))
            {
                index++;
                ActivityInputInfo activityInputInfo = inputInfos[index];
                // A null input is skipped unless it is a scalar whose first specification is
                // InitialOrMandatory and whose Blanks flag is set; that one is written so the cell
                // receives the empty value ExpressionValueFromString builds.
                if (input != null || (activityInputInfo.RangeType == RangeType.Scalar && activityInputInfo.Specifications[0] == ActivityInputSpecification.InitialOrMandatory && activityInputInfo.Blanks[0]))
                {
                    ExpressionValue expressionValue = null;
                    try
                    {
                        expressionValue = ExpressionValueFromString(activityInputInfo, input, (index < changedInput.Index) ? changedInput.Columns(index) : (changedInput.Column + 1), out int width, out int height);
                        try
                        {
                            if (expressionValue != null)
                            {
                                // The height passed is the larger of the parsed and declared
                                // heights, so the range written never covers fewer rows than the
                                // input declares.
                                host._setRangeValues(activityInputInfo.SheetName, activityInputInfo.Row, activityInputInfo.Col, Math.Max(height, activityInputInfo.Height), width, expressionValue.Address);
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure while writing is logged as a set failure and returns
                            // before the outer catch, which only sees parse failures.
                            Logger.LogException(LogSeverity.Warning, e, $"The input {activityInputInfo.Name} could not be set into the activity workbook");
                            return false;
                        }
                    }
                    catch (Exception e2)
                    {
                        Logger.LogException(LogSeverity.Warning, e2, $"The input {activityInputInfo.Name} could not be parsed");
                        return false;
                    }
                    finally
                    {
                        // The native value is disposed on every path, including the early returns
                        // inside the try.
                        expressionValue?.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Processes the engine's redirection table and copies generated files to their targets.
        /// Each row holds a target path, a temp path, a create-folder flag and a copy flag. Every
        /// row is recorded in redirections, copied or not, because OutputFromExpressionValue later
        /// resolves output paths through it. Copy failures set FailedWarn and fail the call;
        /// missing temp files only downgrade Success to SucceededWarn and add a warning.
        /// </summary>
        private static bool TryCopyFiles(Dictionary<string, string> redirections, ExpressionValue redirectionsArray, List<string> staticFolders, IProgressListener listener, ref OverallRunStatus status)
        {
            if (redirectionsArray.IsArray)
            {
                int failedCount = 0;
                int missingCount = 0;
                HashSet<ValueTuple<int, string>> failures = new HashSet<ValueTuple<int, string>>();
                for (int i = 0; i < redirectionsArray.Rows; i++)
                {
                    string targetPath = (string)redirectionsArray.GetArrayCellValue(i, 0);
                    string tempPath = (string)redirectionsArray.GetArrayCellValue(i, 1);
                    redirections[targetPath] = tempPath;
                    bool createFolder = (bool)redirectionsArray.GetArrayCellValue(i, 2);
                    // Rows whose copy flag is false are only recorded and not copied.
                    if (!(bool)redirectionsArray.GetArrayCellValue(i, 3))
                    {
                        continue;
                    }
                    try
                    {
                        // Cloud targets are matched ignoring case and transferred with
                        // CloudFileTransferActual.
                        if (targetPath.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
                        {
                            DataFunctions.CloudFileTransferActual("s3://", targetPath, tempPath, true);
                            continue;
                        }
                        if (targetPath.StartsWith("azureblob://", StringComparison.OrdinalIgnoreCase))
                        {
                            DataFunctions.CloudFileTransferActual("azureblob://", targetPath, tempPath, true);
                            continue;
                        }
                        foreach (string staticFolder in staticFolders)
                        {
                            // A local target is copied only when it lies inside a configured
                            // static folder, checked by comparing the folder plus a backslash with
                            // the start of the path using StringUtils.EqualsI. Targets outside
                            // every static folder are skipped without any report.
                            if (targetPath.Length > staticFolder.Length + 1 && StringUtils.EqualsI(targetPath.Substring(0, staticFolder.Length + 1), staticFolder + "\\"))
                            {
                                if (createFolder)
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(targetPath));
                                }
                                File.Copy(tempPath, targetPath, overwrite: true);
                                break;
                            }
                        }
                    }
                    catch (FunctionStatusException ex)
                    {
                        failedCount++;
                        status = OverallRunStatus.FailedWarn;
                        // The HashSet keeps each distinct code and message pair once, so repeated
                        // identical failures are reported once.
                        failures.Add(new ValueTuple<int, string>(ex.StatusCode, ex.Message));
                    }
                    catch (FileNotFoundException e)
                    {
                        missingCount++;
                        // A missing temp file does not lower a status that is already FailedWarn;
                        // only Success becomes SucceededWarn.
                        if (status == OverallRunStatus.Success)
                        {
                            status = OverallRunStatus.SucceededWarn;
                        }
                        Logger.LogException(LogSeverity.Warning, e, "The file " + targetPath + " could not be copied from the temporary file " + tempPath + " because it does not exist");
                    }
                    catch (Exception e2)
                    {
                        failedCount++;
                        status = OverallRunStatus.FailedWarn;
                        Logger.LogException(LogSeverity.Warning, e2, "The file " + targetPath + " could not be copied from the temporary file " + tempPath);
                    }
                }
                // When any copy failed, each distinct status is reported, then a general -999999
                // error, and false stops the run.
                if (failedCount > 0)
                {
                    foreach (ValueTuple<int, string> failure in failures)
                    {
                        listener.ReportStatus("", 0, 0, failure.Item1, StatusCategory.Error, failure.Item2, 1);
                    }
                    listener.ReportStatus("", 0, 0, -999999, StatusCategory.Error, "Failed to copy generated file(s) to the target location", 1);
                    return false;
                }
                if (missingCount > 0)
                {
                    listener.ReportStatus("", 0, 0, 999999, StatusCategory.Warning, "Some output file(s) were not generated", 1);
                }
            }
            return true;
        }

        /// <summary>
        /// Reports computed picker values and outputs to the listener. A partial run (fullRun
        /// false) first reports picker values for every input and then computes only outputs marked
        /// CalculateImmediately, reporting null for the rest. Either kind of failure sets
        /// FailedError and returns false; an output that could not be stored also reports a status.
        /// </summary>
        private static bool TryReportOutputs(SpreadsheetCoreHost host, ActivityInfo activityInfo, bool fullRun, Dictionary<string, string> redirections, IProgressListener listener, ref OverallRunStatus status)
        {
            if (!fullRun)
            {
                int inputIndex = -1;
                ActivityInputInfo[] inputInfos = activityInfo.InputInfos;
                foreach (ActivityInputInfo activityInputInfo in inputInfos)
                {
                    inputIndex++;
                    int pickerIndex = -1;
                    DbCellPickerValue[][] pickerValues = new DbCellPickerValue[activityInputInfo.Pickers.Length][];
                    foreach (object picker in activityInputInfo.Pickers)
                    {
                        pickerIndex++;
                        DbCellPickerValue[] values = null;
                        // Only pickers that deserialize to WbCellPickerInfo with a non-empty
                        // SheetName are read; any other picker, or a #NULL! range, leaves its
                        // entry null.
                        if (picker is JObject pickerObject && pickerObject.ToObject<WbCellPickerInfo>() is WbCellPickerInfo { SheetName: not null, SheetName: not "" } wbCellPickerInfo)
                        {
                            using ExpressionValue pickerRange = new ExpressionValue();
                            // Reads Height rows of one column, and Update is called after the
                            // native call filled the value and before it is read.
                            host._getCalculatedValues(wbCellPickerInfo.SheetName, wbCellPickerInfo.Row, wbCellPickerInfo.Col, wbCellPickerInfo.Height, 1, pickerRange.Address);
                            pickerRange.Update();
                            if (!pickerRange.IsError(ErrorType.Null))
                            {
                                values = new DbCellPickerValue[pickerRange.Rows];
                                for (int j = 0; j < pickerRange.Rows; j++)
                                {
                                    // Picker values hold the display text of each cell, with
                                    // errors as text.
                                    string displayText = CellValueFormatter.CellValueToStr(IndexExpressionValue(pickerRange, j, 0));
                                    values[j] = new DbCellPickerValue
                                    {
                                        Value = displayText
                                    };
                                }
                            }
                        }
                        pickerValues[pickerIndex] = values;
                    }
                    listener.SetPickerValues(inputIndex, pickerValues);
                }
            }
            int outputIndex = -1;
            ActivityOutputInfo[] outputInfos = activityInfo.OutputInfos;
            foreach (ActivityOutputInfo activityOutputInfo in outputInfos)
            {
                outputIndex++;
                if (!fullRun && !activityOutputInfo.CalculateImmediately)
                {
                    // Outputs skipped in a partial run are still reported, with null value and
                    // files, so every output index reaches the listener.
                    listener.ProcessOutput(outputIndex, null, null);
                    continue;
                }
                using ExpressionValue outputRange = new ExpressionValue();
                // A variable dimension is passed as 0 instead of the declared size, the same
                // convention used when reading inputs back.
                host._getCalculatedValues(activityOutputInfo.SheetName, activityOutputInfo.Row, activityOutputInfo.Col, activityOutputInfo.RowsVariable ? 0 : activityOutputInfo.Height, activityOutputInfo.ColsVariable ? 0 : activityOutputInfo.Width, outputRange.Address);
                outputRange.Update();
                ActivityOutputValue value;
                string[] filePaths;
                try
                {
                    value = OutputFromExpressionValue(listener, activityOutputInfo, outputRange, redirections, out filePaths);
                }
                catch (Exception e)
                {
                    status = OverallRunStatus.FailedError;
                    Logger.LogException(LogSeverity.Warning, e, $"The output {activityOutputInfo.Name} could not be constructed from the values in the activity workbook");
                    return false;
                }
                try
                {
                    listener.ProcessOutput(outputIndex, value, filePaths);
                    continue;
                }
                catch (Exception e2)
                {
                    status = OverallRunStatus.FailedError;
                    Logger.LogException(LogSeverity.Warning, e2, $"The output {activityOutputInfo.Name} could not be stored in the database");
                    listener.ReportStatus("", 0, 0, -999999, StatusCategory.Error, "Failed to store output " + activityOutputInfo.Name + " in the database. This is probably an issue with the database or network connectivity.", 1);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// After a child-run pass, walks forward from the changed position over implicit positions,
        /// reading each input's calculated cells back from the workbook. Calculated values become
        /// suggestions and, where the specification lets the calculation drive the input, the new
        /// input value. The walk stops at the next explicit position or when a user value differs
        /// from the calculated one. The inputs list is copied, not changed, while suggestions and
        /// the cursor are updated in place.
        /// </summary>
        private static List<string> GetNewInputsAndUpdateSuggestions(SpreadsheetCoreHost host, ActivityInfo activityInfo, List<string> inputs, string[] suggestions, ChangedInput changedInput, IProgressListener listener)
        {
            List<string> newInputs = new List<string>(inputs);
            while (changedInput.MoveNext())
            {
                ActivityInputInfo activityInputInfo = changedInput.Infos[changedInput.Index];
                // An explicit position ends the walk; TrySetInputs handles it on the next pass.
                if (activityInputInfo.Specifications[changedInput.Column] <= ActivityInputSpecification.InitialOrMandatory)
                {
                    break;
                }
                string suggestion = suggestions[changedInput.Index];
                string input = newInputs[changedInput.Index];
                bool stop = false;
                using (ExpressionValue calculated = new ExpressionValue())
                {
                    // All rows are read when rows are variable or when a RowCol input allows
                    // default values; the read range starts after the header rows and columns.
                    bool allRows = activityInputInfo.RowsVariable || (activityInputInfo.RangeType == RangeType.RowCol && activityInputInfo.AllowDefaultValue);
                    host._getCalculatedValues(activityInputInfo.SheetName, activityInputInfo.Row + activityInputInfo.HeaderRows, activityInputInfo.Col + activityInputInfo.HeaderCols, allRows ? 0 : (activityInputInfo.Height - activityInputInfo.HeaderRows), activityInputInfo.ColsVariable ? 0 : (activityInputInfo.Width - activityInputInfo.HeaderCols), calculated.Address);
                    calculated.Update();
                    if (activityInputInfo.RangeType == RangeType.RowCol)
                    {
                        int firstColumn = changedInput.Column;
                        // A #NULL! RowCol range skips the rest of this input's implicit columns,
                        // and continue skips storing a suggestion or input for it.
                        if (calculated.IsError(ErrorType.Null))
                        {
                            changedInput.MoveColumnToLastImplicit();
                            continue;
                        }
                        object[,] suggestedCells = null;
                        // Suggestions for a RowCol input are a JSON grid: a new empty one sized to
                        // the calculated range, or the previous suggestion reused.
                        if (suggestion == null)
                        {
                            suggestedCells = new object[calculated.Rows, calculated.Cols];
                        }
                        else
                        {
                            suggestedCells = JsonConvert.DeserializeObject<object[,]>(suggestion);
                        }
                        using ExpressionValue userValue = ExpressionValueFromString(activityInputInfo, newInputs[changedInput.Index], changedInput.Columns(changedInput.Index), out int _, out int _);
                        // Every column from the cursor column on is visited. An explicit column
                        // sets stop, which only prevents the cursor from advancing; suggestions
                        // are still filled for the remaining columns.
                        for (int i = firstColumn; i < calculated.Cols; i++)
                        {
                            ActivityInputSpecification specification = activityInputInfo.Specifications[i];
                            if (specification <= ActivityInputSpecification.InitialOrMandatory)
                            {
                                stop = true;
                            }
                            // The cursor advances along with the columns until stop is set, so it
                            // ends on the last column processed before stopping.
                            if (!stop && specification > ActivityInputSpecification.InitialOrMandatory && i > firstColumn)
                            {
                                changedInput.MoveNext();
                            }
                            for (int j = 0; j < calculated.Rows; j++)
                            {
                                int errorCode;
                                string error;
                                object value = IndexExpressionValue(calculated, j, i, errorToString: false);
                                // For the UI every error value becomes null, so the suggestion
                                // grid holds null where the workbook computed an error.
                                ValidateValueForJsonConversion(ref value, activityInputInfo.Name, out errorCode, out error, forUI: true);
                                if (value is ErrorWrapper errorWrapper)
                                {
                                    value = CellValueFormatter.ErrorToString(ErrorTypeMethods.ToErrorType(errorWrapper));
                                }
                                suggestedCells.SetValue(value, j, i);
                                // For any specification other than Optional, Calculated, or
                                // InitialOrOptional with default values allowed, the user's own
                                // cell overrides the calculated one. userValue includes headers,
                                // hence the offset. A user cell that differs from the calculated
                                // value sets stop.
                                if (specification != ActivityInputSpecification.Optional && specification != ActivityInputSpecification.Calculated && (specification != ActivityInputSpecification.InitialOrOptional || !activityInputInfo.AllowDefaultValue))
                                {
                                    object userCell = IndexExpressionValue(userValue, j + activityInputInfo.HeaderRows, i + activityInputInfo.HeaderCols, errorToString: false);
                                    if (!(userCell is ErrorWrapper))
                                    {
                                        calculated.SetArrayCellValue(j, i, userCell);
                                        if (!stop && !object.Equals(userCell, value))
                                        {
                                            stop = true;
                                        }
                                    }
                                }
                            }
                        }
                        try
                        {
                            // The input is rebuilt from the calculated grid after the user
                            // overrides; a conversion failure is swallowed and keeps the previous
                            // input.
                            input = InputFromExpressionValue(activityInputInfo.Name, activityInputInfo, null, calculated, out int _, out string _, forUI: true);
                        }
                        catch
                        {
                        }
                        if (suggestedCells != null)
                        {
                            suggestion = JsonConvert.SerializeObject(suggestedCells);
                        }
                    }
                    else
                    {
                        // Non-RowCol inputs take the calculated value as their suggestion; a
                        // conversion failure keeps the previous suggestion.
                        ActivityInputSpecification specification = activityInputInfo.Specifications[0];
                        try
                        {
                            suggestion = InputFromExpressionValue(activityInputInfo.Name, activityInputInfo, null, calculated, out int _, out string _, forUI: true);
                        }
                        catch
                        {
                        }
                        // Optional and Calculated inputs, and any input with no value yet, take
                        // the suggestion; an InitialOrOptional input whose value differs from it,
                        // compared as JSON text, ends the walk.
                        if (specification == ActivityInputSpecification.Optional || specification == ActivityInputSpecification.Calculated || input == null)
                        {
                            input = suggestion;
                        }
                        else if (specification == ActivityInputSpecification.InitialOrOptional && input != suggestion)
                        {
                            stop = true;
                        }
                    }
                }
                // Suggestion and input are stored before the stop check, so the position that
                // stopped the walk keeps its updated values.
                suggestions[changedInput.Index] = suggestion;
                newInputs[changedInput.Index] = input;
                if (stop)
                {
                    break;
                }
            }
            return newInputs;
        }

        /// <summary>
        /// Runs an activity workbook and returns its overall status. A call without a child name
        /// runs the main workbook once and reports outputs; a call with one runs the named workbook
        /// and loops: set inputs, run, copy files, recompute later inputs and suggestions, until
        /// the cursor reaches the last input position, then reports suggestions. Emails, the
        /// database commit and host cleanup happen in finally on every path.
        /// </summary>
        public static OverallRunStatus Run(bool generateDiagnostics, long runId, string configPath, string childName, int? changedInputIndex, int? changedInputColumn, ConnectionProvider connectionProvider, List<string> inputs, List<string> staticFolders, IProgressListener listener)
        {
            // The connection provider is stored in a static property of DataFunctions, so
            // concurrent runs in one process share it.
            DataFunctions.ConnectionProvider = connectionProvider;
            // The status starts as FailedError, so every early return before the workbook runs
            // reports failure.
            OverallRunStatus overallRunStatus = OverallRunStatus.FailedError;
            SpreadsheetCoreHost spreadsheetCoreHost = null;
            try
            {
                ActivityInfo activityInfo;
                try
                {
                    activityInfo = JsonConvert.DeserializeObject<ActivityInfo>(File.ReadAllText(configPath));
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Warning, e, "Failed to read activity config file");
                    return overallRunStatus;
                }
                // Deserializing a config that holds JSON null gives null, reported as a missing
                // child activity.
                if (activityInfo == null)
                {
                    Logger.LogMessage(LogSeverity.Warning, "Child activity " + childName + " does not exist");
                    return overallRunStatus;
                }
                string workbookName = activityInfo.MainFileName;
                // topLevel is true for a run with no child name.
                bool topLevel = string.IsNullOrEmpty(childName);
                if (!topLevel)
                {
                    workbookName = childName;
                }
                string directoryName = Path.GetDirectoryName(configPath);
                string filePath = Path.Combine(directoryName, workbookName);
                // A zero handle means the workbook could not be loaded, and nothing needs cleanup
                // yet since the host is still null.
                IntPtr workbookHandle = SpreadsheetCoreHost._setupWorkbook(filePath);
                if (workbookHandle == IntPtr.Zero)
                {
                    Logger.LogMessage(LogSeverity.Warning, "Failed to load workbook from " + filePath);
                    return overallRunStatus;
                }
                spreadsheetCoreHost = new SpreadsheetCoreHost(workbookHandle);
                // One suggestion slot per declared input; the array is filled by
                // GetNewInputsAndUpdateSuggestions and passed to the listener at the end.
                string[] suggestions = new string[activityInfo.InputInfos?.Length ?? 0];
                ChangedInput changedInput = new ChangedInput(activityInfo.InputInfos ?? new ActivityInputInfo[0], inputs, changedInputIndex, changedInputColumn);
                // A null inputs list skips the loop entirely, so the workbook is not run and only
                // the empty suggestions are reported.
                while (inputs != null)
                {
                    if (!TrySetInputs(spreadsheetCoreHost, activityInfo, inputs, changedInput))
                    {
                        // A failed input pass ends a child run early but still reports
                        // suggestions; a top-level run returns immediately.
                        if (!topLevel)
                        {
                            break;
                        }
                        return overallRunStatus;
                    }
                    Dictionary<string, string> redirections = new Dictionary<string, string>();
                    // The diagnostics name drops the five characters of ".xlsx" and appends the
                    // run id: "Main.xlsx" with run 42 becomes "Main_42.xlsx".
                    string diagnosticsName = generateDiagnostics ? ((workbookName.Substring(0, workbookName.Length - ".xlsx".Length) + "_" + runId.ToString() + ".xlsx")) : null;
                    bool recalculateEntireSheet;
                    using (ExpressionValue redirectionsArray = new ExpressionValue())
                    {
                        // A fresh ExternalMethods is built for each pass; GC.KeepAlive after the
                        // call keeps its delegates, and so their function pointers, reachable
                        // until _runWorkbook returns.
                        ExternalMethods externalMethods = new ExternalMethods(listener);
                        overallRunStatus = spreadsheetCoreHost._runWorkbook(diagnosticsName, redirectionsArray.Address, externalMethods.ReportStatusMethod, externalMethods.ReportProgressMethod, externalMethods.ShouldCancelMethod, externalMethods.StartActivityMethod, externalMethods.WaitForActivityMethod, externalMethods.SendEmailMethod, externalMethods.StoreFileMethod, externalMethods.LoadFileMethod, externalMethods.GetCurrentUserMethod, externalMethods.WaitForInputMethod, externalMethods.CreateDocumentLinkMethod, externalMethods.GrantRightMethod);
                        GC.KeepAlive(externalMethods);
                        // Update reads back the redirection table the engine filled during the
                        // run, before TryCopyFiles uses it.
                        redirectionsArray.Update();
                        if (!TryCopyFiles(redirections, redirectionsArray, staticFolders, listener, ref overallRunStatus))
                        {
                            return overallRunStatus;
                        }
                    }
                    if (activityInfo.OutputInfos == null)
                    {
                        Logger.LogMessage(LogSeverity.Warning, "Activity config file has no outputs");
                        return overallRunStatus;
                    }
                    // IsAtEnd is taken before GetNewInputsAndUpdateSuggestions moves the cursor,
                    // so it reflects the position this pass covered.
                    recalculateEntireSheet = changedInput.IsAtEnd;
                    if (!topLevel)
                    {
                        if (!recalculateEntireSheet)
                        {
                            listener.ClearPreviousStatus();
                        }
                        inputs = GetNewInputsAndUpdateSuggestions(spreadsheetCoreHost, activityInfo, inputs, suggestions, changedInput, listener);
                    }
                    // Top-level runs report outputs when the status is at or below FailedWarn in
                    // the enum's order; child runs report them only on the pass that reached the
                    // end, as a partial report.
                    if ((topLevel && overallRunStatus <= OverallRunStatus.FailedWarn) || (!topLevel && recalculateEntireSheet))
                    {
                        if (!TryReportOutputs(spreadsheetCoreHost, activityInfo, topLevel, redirections, listener, ref overallRunStatus))
                        {
                            return overallRunStatus;
                        }
                    }
                    // When the diagnostics workbook was redirected to a temp file under the config
                    // folder's Outputs directory, the listener gets that temp path.
                    if (diagnosticsName != null)
                    {
                        string key = Path.Combine(directoryName, "Outputs", diagnosticsName);
                        if (redirections.ContainsKey(key))
                        {
                            listener.CreateDiagnosticsFileEntry(redirections[key]);
                        }
                    }
                    if (recalculateEntireSheet)
                    {
                        break;
                    }
                }
                listener.SetSuggestedInputs(activityInfo.InputInfos ?? new ActivityInputInfo[0], suggestions);
            }
            finally
            {
                // Emails are sent only after a successful run, and SendEmails may lower the status
                // by reference.
                if (overallRunStatus == OverallRunStatus.Success || overallRunStatus == OverallRunStatus.SucceededWarn)
                {
                    listener.SendEmails(ref overallRunStatus);
                }
                try
                {
                    // A child run always completes the provider with FailedWarn, whatever its own
                    // status; a top-level run passes its status.
                    if (!string.IsNullOrEmpty(childName))
                    {
                        connectionProvider.Complete(OverallRunStatus.FailedWarn);
                    }
                    else
                    {
                        connectionProvider.Complete(overallRunStatus);
                    }
                }
                catch (Exception e2)
                {
                    Logger.LogException(LogSeverity.Warning, e2, "Failed to commit database transaction");
                    // A commit failure downgrades only a successful status to FailedWarn and
                    // reports it; failed statuses are left as they are.
                    if (overallRunStatus == OverallRunStatus.Success || overallRunStatus == OverallRunStatus.SucceededWarn)
                    {
                        overallRunStatus = OverallRunStatus.FailedWarn;
                        listener.ReportStatus("", 0, 0, 999999, StatusCategory.Error, "Failed to commit database transaction", 1);
                    }
                }
                // The host is destroyed last, after emails and the commit, and only if the
                // workbook was opened.
                spreadsheetCoreHost?._destroy();
            }
            // Changes made in finally reach the caller only through this return; an early return
            // inside try has already fixed its value.
            return overallRunStatus;
        }

        /// <summary>
        /// Opens the main workbook named in the config and returns one WorkbookFormulaInfo per row
        /// the engine's analysis produces, or null when the config cannot be read or the workbook
        /// does not load.
        /// </summary>
        public static List<WorkbookFormulaInfo> Analyze(string configPath)
        {
            ActivityInfo activityInfo;
            try
            {
                activityInfo = JsonConvert.DeserializeObject<ActivityInfo>(File.ReadAllText(configPath));
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Warning, e, "Failed to read activity config file");
                return null;
            }
            IntPtr workbookHandle = SpreadsheetCoreHost._setupWorkbook(Path.Combine(Path.GetDirectoryName(configPath), activityInfo.MainFileName));
            if (workbookHandle == IntPtr.Zero)
            {
                return null;
            }
            SpreadsheetCoreHost spreadsheetCoreHost = new SpreadsheetCoreHost(workbookHandle);
            ExpressionValue expressionValue = new ExpressionValue();
            // The result starts as an empty array with six columns, matching the six properties
            // filled below; the engine adds rows.
            expressionValue.ConvertToArray(0, 6, true, false);
            try
            {
                spreadsheetCoreHost._analyze(expressionValue.Address);
                // Update reads back the rows written by _analyze before they are read.
                expressionValue.Update();
                List<WorkbookFormulaInfo> formulas = new List<WorkbookFormulaInfo>();
                for (int i = 0; i < expressionValue.Rows; i++)
                {
                    // Cells that are not strings become null through the as casts rather than
                    // failing.
                    formulas.Add(new WorkbookFormulaInfo
                    {
                        Function = (expressionValue.GetArrayCellValue(i, 0) as string),
                        DbConnectionName = (expressionValue.GetArrayCellValue(i, 1) as string),
                        DbConnectionValue = (expressionValue.GetArrayCellValue(i, 2) as string),
                        DbObjType = (expressionValue.GetArrayCellValue(i, 3) as string),
                        DbObjSchema = (expressionValue.GetArrayCellValue(i, 4) as string),
                        DbObjName = (expressionValue.GetArrayCellValue(i, 5) as string)
                    });
                }
                return formulas;
            }
            finally
            {
                // The host is destroyed whether or not the analysis succeeds.
                spreadsheetCoreHost._destroy();
            }
        }
    }
}
