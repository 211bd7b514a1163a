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
        private static IntPtr dllPtr;

        private static string _tempDir;

        /// <summary>
        /// This must run once before any workbook is set up. It loads the engine DLL that matches
        /// the process bitness and registers the interop callback before the temp path and tool
        /// path are passed to the engine.
        /// </summary>
        public static void Initialize(string tempDir, string toolsParentDir)
        {
            if (string.IsNullOrEmpty(tempDir))
            {
                throw new ArgumentException("A temporary directory path must be provided");
            }
            string directoryName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The DLL is looked for next to this assembly first, and then in the bin folder under
            // the application base directory, as used by web-style hosting layouts.
            directoryName = Path.Combine(directoryName, Environment.Is64BitProcess ? "CalmeTor64.dll" : "CalmeTor32.dll");
            if (!File.Exists(directoryName))
            {
                directoryName = AppDomain.CurrentDomain.BaseDirectory;
                directoryName = Path.Combine(directoryName, "bin", Environment.Is64BitProcess ? "CalmeTor64.dll" : "CalmeTor32.dll");
            }
            dllPtr = NativeMethods.LoadLibrary(directoryName);
            IntPtr procAddress = NativeMethods.GetProcAddress(dllPtr, "InitializeInterop");
            InitializeInterop initializeInterop = (InitializeInterop)Marshal.GetDelegateForFunctionPointer(procAddress, typeof(InitializeInterop));
            initializeInterop(InteropHelper.Initialize);
            _tempDir = tempDir;
            PrilaNexNative._setTempDataPath(tempDir, 0);
            SpreadsheetCoreHost._setToolParentPath(toolsParentDir);
            // Makes the Apache POI crypto classes visible to IKVM's boot class loader, so that POI
            // code loaded through IKVM can find them.
            ikvm.runtime.Startup.addBootClassPathAssembly(typeof(CryptoAPIEncryptionInfoBuilder).Assembly);
        }

        /// <summary>
        /// Wraps the progress listener as native callbacks for one workbook run. One instance is
        /// created per run and must be kept alive until that run returns.
        /// </summary>
        private class ExternalMethods
        {
            public class Method<T> where T : Delegate
            {
                /// <summary>
                /// This holds the delegate so it stays reachable as long as this Method is. The
                /// pointer in ptr is only valid while the delegate it came from has not been
                /// collected.
                /// </summary>
                private T d;

                private IntPtr ptr;

                public Method(T d)
                {
                    this.d = d;
                    ptr = Marshal.GetFunctionPointerForDelegate(d);
                }

                /// <summary>
                /// Lets a Method be passed straight to a native parameter that expects a function
                /// pointer. The owning Method must outlive every native use of the pointer.
                /// </summary>
                public static implicit operator IntPtr(Method<T> m)
                {
                    return m.ptr;
                }
            }

            public delegate void ReportStatusDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int statusCode, StatusCategory category, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string firstMsg, int numOccurrences);

            public delegate void ReportProgressDelegate([MarshalAs(UnmanagedType.LPWStr)] string sheetName, int row, int col, int active, int complete);

            public delegate int ShouldCancelDelegate();

            public delegate long StartActivityDelegate([MarshalAs(UnmanagedType.LPWStr)] string activityUniqueId, IntPtr inputsAddress, [MarshalAs(UnmanagedType.LPWStr)] string condition, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int WaitForActivityDelegate(IntPtr activityRunId, out IntPtr statusPtr, out int statusLength, IntPtr outputNamesPtr, IntPtr outputsPtr, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int SendEmailDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string from, IntPtr to, [MarshalAs(UnmanagedType.LPWStr)] string subject, [MarshalAs(UnmanagedType.LPWStr)] string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, [MarshalAs(UnmanagedType.LPWStr)] string configName, int retain, double retryPeriod, [MarshalAs(UnmanagedType.LPWStr)] string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation);

            public delegate int StoreFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string filePath, [MarshalAs(UnmanagedType.LPWStr)] string schemaName, [MarshalAs(UnmanagedType.LPWStr)] string tableName, out IntPtr fileIdPtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int LoadFileDelegate([MarshalAs(UnmanagedType.LPWStr)] string fileId, out IntPtr filePtr, out int fileLength, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate int GetCurrentUserDelegate(IntPtr details, IntPtr result, out IntPtr errorMessagePtr, out int errorMessageLength);

            public delegate void WaitForInputDelegate([MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string message, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string key, int timeout, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string inputType, IntPtr resultPtr);

            public delegate void CreateDocumentLinkDelegate(IntPtr argsPtr, [MarshalAs(UnmanagedType.LPWStr)] string type, [MarshalAs(UnmanagedType.LPWStr)] string sourceName, [MarshalAs(UnmanagedType.LPWStr)] string relativePath, [MarshalAs(UnmanagedType.LPWStr)] string description, IntPtr resultPtr);

            public delegate void GrantRightDelegate(IntPtr argsPtr, IntPtr rightNamePtr, IntPtr userIdsPtr, IntPtr roleNamesPtr, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string keyColumnName, [MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "PrilaNex.net.StringMarshaler")] string keyColumnValue);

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
            /// All the listener members are wrapped at once, so the delegates are built before any
            /// pointer is handed to the engine.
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
            /// When a condition is given, a failing start counts as a queued activity. Negative
            /// results are then translated into the queue-activity code range; positive run ids
            /// pass through unchanged.
            /// </summary>
            private long StartActivity(string activityUniqueId, IntPtr inputsAddress, string condition, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                long num = StartActivityOriginal(activityUniqueId, inputsAddress, condition, out errorMessagePtr, out errorMessageLength);
                if (!string.IsNullOrEmpty(condition) && num < 0)
                {
                    num = StatusCodes.MapStartActivityCodeToQueueActivityCode((int)num);
                }
                return num;
            }

            /// <summary>
            /// Returns a run id when it succeeds and a negative status code when it fails. An error
            /// text is always sent back to native code, and it may be empty.
            /// </summary>
            private long StartActivityOriginal(string activityUniqueId, IntPtr inputsAddress, string condition, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                string errorMessage;
                object queueHandle;
                // A malformed activityUniqueId matches no activity.
                if (!Guid.TryParse(activityUniqueId, out Guid guid))
                {
                    StringMarshaler.SendToNative("There is no activity with the specified unique id", out errorMessagePtr, out errorMessageLength);
                    return -97005L;
                }
                ActivityInput[] activityInputInfos;
                try
                {
                    activityInputInfos = listener.GetActivityInputInfos(guid, out queueHandle);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Warning, e, $"Failed to queue activity details for {activityUniqueId}");
                    StringMarshaler.SendToNative("Activity info could not be obtained", out errorMessagePtr, out errorMessageLength);
                    return -97014L;
                }
                // A null result from the listener means no activity matches the id, which is a
                // different case from a lookup that throws.
                if (activityInputInfos == null)
                {
                    StringMarshaler.SendToNative("There is no activity with the specified unique id", out errorMessagePtr, out errorMessageLength);
                    return -97005L;
                }
                string[] array = InputsFromExpressionValue(new ExpressionValue(inputsAddress), activityInputInfos, out int errorCode, out errorMessage);
                if (array == null)
                {
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    // A null array with errorCode 0 still counts as an input failure, so the
                    // generic input-conversion code is returned instead of 0.
                    return (errorCode == 0) ? (-97006) : errorCode;
                }
                long result = listener.StartActivity(queueHandle, array, condition, out errorMessage);
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                return result;
            }

            /// <summary>
            /// Returns 1 once the message has been handed to the listener and 0 after reporting a
            /// status. Validation steps run in order, and the first one that fails ends the call
            /// with its own -980xx code.
            /// </summary>
            private int SendEmail(IntPtr argsPtr, string from, IntPtr to, string subject, string emailBody, int isHtml, IntPtr emailAttachments, IntPtr cc, IntPtr bcc, string configName, int retain, double retryPeriod, string inReplyToPath, int appendTrail, IntPtr msgHeaders, int relaxedValidation)
            {
                ExpressionValue expressionValue = new ExpressionValue(msgHeaders);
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
                    // The from value is added to Reply-To, not to the From header. A string
                    // holding several addresses adds all of them.
                    message.ReplyTo.AddRange(MimeKit.InternetAddressList.Parse(from));
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98002, $"The from address {from} is not valid");
                    return 0;
                }
                List<string> item = new List<string>();
                List<string> item2 = new List<string>();
                List<string> item3 = new List<string>();
                // This is shared with the local function so the catch blocks below can name the
                // last address that was tried when the exception escaped.
                string addressValueStr = null;
                // Reads row 0 across every column of the engine value. Empty cells are skipped.
                // One cell may hold several addresses, because the whole cell text is parsed as a
                // list.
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
                    // The To value is read without an IsArray check, unlike CC and BCC below.
                    AddAddresses(new ExpressionValue(to), message.To, item);
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98003, $"The To address {addressValueStr} is not valid");
                    return 0;
                }
                DataFunctions.EmailDetails emailDetails = null;
                // When replying, the earlier message is read through the engine's path resolution
                // for read access. Its trail is appended only when appendTrail is nonzero, and the
                // append may change both the body and isHtml.
                if (!string.IsNullOrEmpty(inReplyToPath))
                {
                    try
                    {
                        emailDetails = DataFunctions.GetEmailDetails(PrilaNexNative._resolveFilePath(argsPtr, inReplyToPath, FileAccessPurpose.Read, 0), true, true, string.Empty, string.Empty);
                        if (appendTrail != 0)
                        {
                            DataFunctions.AppendTrailToEmailBody(ref emailBody, ref isHtml, emailDetails);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(LogSeverity.Warning, e, "Error reading the email to reply to at " + inReplyToPath);
                        DataFunctions.ReportStatus(argsPtr, -999999, e.Message);
                        return 0;
                    }
                }
                MimeKit.BodyBuilder bodyBuilder = new MimeKit.BodyBuilder();
                try
                {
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
                    ExpressionValue expressionValue2 = new ExpressionValue(cc);
                    // A CC or BCC that is not an array, for example a blank argument, adds no
                    // recipients and is not an error.
                    if (expressionValue2.IsArray)
                    {
                        AddAddresses(expressionValue2, message.Cc, item2);
                    }
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98005, $"The CC address {addressValueStr} is not valid");
                    return 0;
                }
                try
                {
                    ExpressionValue expressionValue3 = new ExpressionValue(bcc);
                    if (expressionValue3.IsArray)
                    {
                        AddAddresses(expressionValue3, message.Bcc, item3);
                    }
                }
                catch
                {
                    DataFunctions.ReportStatus(argsPtr, -98006, $"The BCC address {addressValueStr} is not valid");
                    return 0;
                }
                string text4 = "";
                ExpressionValue expressionValue4 = new ExpressionValue(emailAttachments);
                try
                {
                    if (expressionValue4.IsArray)
                    {
                        // Each attachment row is laid out as path, MIME type, display name. An
                        // unparsable or missing type falls back to MimeKit's guess from the file. A
                        // nonempty name replaces both the Content-Type name and the disposition file
                        // name.
                        for (int i = 0; i < expressionValue4.Rows; i++)
                        {
                            text4 = (expressionValue4.GetArrayCellValue(i, 0) as string);
                            string text5 = expressionValue4.GetArrayCellValue(i, 1) as string;
                            string text6 = expressionValue4.GetArrayCellValue(i, 2) as string;
                            MimeKit.MimeEntity mimeEntity;
                            if ((text5 != null) && MimeKit.ContentType.TryParse(text5, out MimeKit.ContentType contentType))
                            {
                                mimeEntity = bodyBuilder.Attachments.Add(text4, contentType);
                            }
                            else
                            {
                                mimeEntity = bodyBuilder.Attachments.Add(text4);
                            }
                            if (!string.IsNullOrEmpty(text6))
                            {
                                mimeEntity.ContentType.Name = text6;
                                mimeEntity.ContentDisposition.FileName = text6;
                            }
                        }
                    }
                    message.Body = bodyBuilder.ToMessageBody();
                }
                catch (Exception e)
                {
                    // An attachment that cannot be read fails while it is added, so text4 holds
                    // its path.
                    Logger.LogException(LogSeverity.Warning, e, "Error creating attachment for file at " + text4);
                    DataFunctions.ReportStatus(argsPtr, -98007, "The Attachments are not valid");
                    return 0;
                }
                if (expressionValue.IsArray)
                {
                    for (int j = 0; j < expressionValue.Rows; j++)
                    {
                        string field = expressionValue.GetArrayCellValue(j, 0) as string;
                        string value = expressionValue.GetArrayCellValue(j, 1) as string;
                        // A header that cannot be added is only logged. The message is still sent
                        // without it.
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
                // Threading: the earlier References come first, then the earlier Message-Id is
                // appended and also set as In-Reply-To. This only happens when that message had a
                // Message-Id.
                if (!string.IsNullOrEmpty(emailDetails?.MessageId))
                {
                    if (emailDetails?.References != null)
                    {
                        message.References.AddRange(emailDetails.References);
                    }
                    message.References.Add(emailDetails.MessageId);
                    message.InReplyTo = emailDetails.MessageId;
                }
                // retain is passed as true only for the value 1. The three lists hold the rejected
                // To, CC and BCC addresses, in that order.
                listener.SendEmail(message, configName, retain == 1, retryPeriod, new ValueTuple<List<string>, List<string>, List<string>>(item, item2, item3));
                return 1;
            }

            /// <summary>
            /// Returns -99011 whenever the listener gives a nonempty error. The file id is still
            /// sent back to native code in that case.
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
            /// Mirrors StoreFile. The loaded contents are returned as a string, and a nonempty
            /// error gives -100011.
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
            /// The run id arrives as an engine value. Its scalar is converted to long, so a numeric
            /// cell such as 42.0 becomes run 42.
            /// </summary>
            private int WaitForActivity(IntPtr activityRunId, out IntPtr statusPtr, out int statusLength, IntPtr outputNamesPtr, IntPtr outputsPtr, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                string errorMessage;
                ActivityRunOutput[] outputs = new ActivityRunOutput[0];
                ExpressionValue expressionValue = new ExpressionValue(activityRunId);
                string text = listener.GetActivityRunStatus(Convert.ToInt64(expressionValue.ScalarValue), out outputs, out errorMessage);
                StringMarshaler.SendToNative(text, out statusPtr, out statusLength);
                // An empty status string means the run could not be looked up. Only this case
                // returns -1. Every other status returns 0, with or without outputs.
                if (text == "")
                {
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    return -1;
                }
                // Outputs are written back only for successful runs. Other statuses send back just
                // the status text and the error message.
                if (text == "Succeeded" || text == "SucceededWarn")
                {
                    ExpressionValue expressionValue2 = new ExpressionValue(outputsPtr);
                    if (outputs.Length != 0)
                    {
                        // The outputs value becomes a one-row array of nested values with one slot
                        // per raw output row. The names value gets one row per output with two
                        // columns, name and width.
                        expressionValue2.ConvertToArray(1, outputs.Length, false, true);
                        ExpressionValue expressionValue3 = new ExpressionValue(outputNamesPtr);
                        expressionValue3.ConvertToArray(outputs.Length, 2);
                        int num = 0;
                        // Rows sharing an ActivityParameterId belong to one parameter, such as a
                        // column of files, so each group fills one slot. Parameter metadata is
                        // read from the group's first row.
                        IEnumerable<IGrouping<long, ActivityRunOutput>> enumerable = outputs.GroupBy(o => o.ActivityParameterId);
                        foreach (IGrouping<long, ActivityRunOutput> item in enumerable)
                        {
                            ActivityRunOutput activityRunOutput = item.First();
                            ActivityParameterInfo activityParameterInfo = JsonConvert.DeserializeObject<ActivityParameterInfo>(activityRunOutput.ParameterInfo);
                            string value = activityParameterInfo.Name;
                            expressionValue3.SetArrayCellValue(num, 0, value);
                            expressionValue3.SetArrayCellValue(num, 1, activityParameterInfo.Width);
                            ExpressionValue expressionValue4 = new ExpressionValue(expressionValue2.Sequence[num].Address);
                            // A group with several rows becomes a one-column array of file
                            // references, and rows without a file become #N/A. For example, three
                            // rows where only two have file ids give two references and one #N/A.
                            if (item.Count() > 1)
                            {
                                int num2 = 0;
                                expressionValue4.ConvertToArray(item.Count(), 1);
                                foreach (ActivityRunOutput item2 in item)
                                {
                                    if (item2.FileId.HasValue)
                                    {
                                        // File outputs are exposed as the text
                                        // "sk.FileEntries.<id>" rather than as file contents.
                                        // Invariant formatting keeps the id free of
                                        // culture-specific digits.
                                        expressionValue4.SetArrayCellValue(num2, 0, FormattableString.Invariant($"sk.FileEntries.{item2.FileId}"));
                                    }
                                    else
                                    {
                                        expressionValue4.SetArrayCellValue(num2, 0, ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                                    }
                                    num2++;
                                }
                            }
                            else if (activityRunOutput.FileId.HasValue)
                            {
                                expressionValue4.SetScalarValue(FormattableString.Invariant($"sk.FileEntries.{activityRunOutput.FileId}"));
                            }
                            else if (activityRunOutput.Value != null)
                            {
                                ActivityOutputValue activityOutputValue = JsonConvert.DeserializeObject<ActivityOutputValue>(activityRunOutput.Value);
                                // A stored value is a 2-D Raw array copied cell by cell, so the
                                // engine value takes that array's exact shape.
                                expressionValue4.ConvertToArray(((Array)activityOutputValue.Raw).GetLength(0), ((Array)activityOutputValue.Raw).GetLength(1));
                                for (int i = 0; i < ((Array)activityOutputValue.Raw).GetLength(0); i++)
                                {
                                    for (int j = 0; j < ((Array)activityOutputValue.Raw).GetLength(1); j++)
                                    {
                                        expressionValue4.SetArrayCellValue(i, j, ((Array)activityOutputValue.Raw).GetValue(i, j));
                                    }
                                }
                            }
                            else
                            {
                                expressionValue4.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                            }
                            expressionValue2.Sequence[num] = expressionValue4;
                            num++;
                        }
                    }
                    else
                    {
                        // A successful run with no outputs returns #NULL! rather than an empty
                        // array.
                        expressionValue2.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                    }
                    StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                    return 0;
                }
                StringMarshaler.SendToNative(errorMessage, out errorMessagePtr, out errorMessageLength);
                return 0;
            }

            /// <summary>
            /// The details value is a column of field names. The result is one row with a matching
            /// column for each name, in the same order. Names are matched without regard to case,
            /// and unrecognised names leave their cell unset.
            /// </summary>
            private int GetCurrentUser(IntPtr detailsPtr, IntPtr resultPtr, out IntPtr errorMessagePtr, out int errorMessageLength)
            {
                errorMessagePtr = IntPtr.Zero;
                errorMessageLength = 0;
                User currentUser = listener.GetCurrentUser();
                ExpressionValue expressionValue = new ExpressionValue(resultPtr);
                // With no current user the result is set to #NULL! and -113005 is returned
                // together with a message.
                if (currentUser == null)
                {
                    expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                    StringMarshaler.SendToNative("User details are not fetched", out errorMessagePtr, out errorMessageLength);
                    return -113005;
                }
                ExpressionValue expressionValue2 = new ExpressionValue(detailsPtr);
                int num = 0;
                int result = -1;
                int result2 = -1;
                int result3 = -1;
                int result4 = -1;
                int result5 = -1;
                int result6 = -1;
                // If a name appears more than once, only its last row is filled.
                while (num < expressionValue2.Rows)
                {
                    string text = (string)expressionValue2.GetArrayCellValue(num, 0);
                    if (StringUtils.EqualsI(text, "id"))
                    {
                        result = num;
                    }
                    else if (StringUtils.EqualsI(text, "username"))
                    {
                        result2 = num;
                    }
                    else if (StringUtils.EqualsI(text, "firstname"))
                    {
                        result3 = num;
                    }
                    else if (StringUtils.EqualsI(text, "middlename"))
                    {
                        result4 = num;
                    }
                    else if (StringUtils.EqualsI(text, "lastname"))
                    {
                        result5 = num;
                    }
                    else if (StringUtils.EqualsI(text, "email"))
                    {
                        result6 = num;
                    }
                    num++;
                }
                expressionValue.ConvertToArray(1, expressionValue2.Rows);
                if (result >= 0)
                {
                    // The id is passed as a double because engine numbers are doubles.
                    expressionValue.SetArrayCellValue(0, result, (double)currentUser.Id);
                }
                if (result2 >= 0)
                {
                    expressionValue.SetArrayCellValue(0, result2, currentUser.UserName);
                }
                if (result3 >= 0)
                {
                    expressionValue.SetArrayCellValue(0, result3, currentUser.FirstName);
                }
                if (result4 >= 0)
                {
                    expressionValue.SetArrayCellValue(0, result4, currentUser.MiddleName);
                }
                if (result5 >= 0)
                {
                    expressionValue.SetArrayCellValue(0, result5, currentUser.LastName);
                }
                if (result6 >= 0)
                {
                    expressionValue.SetArrayCellValue(0, result6, currentUser.Email);
                }
                return 0;
            }

            /// <summary>
            /// A null reply from the listener, for example after a timeout, becomes #N/A in the
            /// result cell.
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
                ExpressionValue expressionValue = new ExpressionValue(resultPtr);
                // The result is set to #VALUE! first, so every early return below leaves an error
                // in the cell instead of a stale value.
                expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Value));
                if (sourceName.StartsWith("s3://"))
                {
                    string name = Comparisons.RemovePrefix(sourceName, "s3://");
                    if (!DataFunctions.ConnectionProvider.CheckAmazonS3BucketKey(name))
                    {
                        DataFunctions.ReportStatus(argsPtr, -147002, "Amazon s3 connection with key '" + name + "' must be configured in amazonS3Buckets.config");
                        return;
                    }
                }
                else
                {
                    if (sourceName.StartsWith("azureblob://"))
                    {
                        string name2 = Comparisons.RemovePrefix(sourceName, "azureblob://");
                        if (!DataFunctions.ConnectionProvider.CheckAzureBlobStorageKey(name2))
                        {
                            DataFunctions.ReportStatus(argsPtr, -147002, "Azure Blob Storage connection with key '" + name2 + "' must be configured in azureBlobStorage.config");
                            return;
                        }
                    }
                    else if (!StaticFolder.Folders.ContainsKey(sourceName))
                    {
                        DataFunctions.ReportStatus(argsPtr, -147002, "A static folder with name '" + sourceName + "' must be configured in staticFolders.config");
                        return;
                    }
                }
                try
                {
                    expressionValue.SetScalarValue(listener.CreateDocumentLink(type, sourceName, relativePath, description));
                }
                catch (Exception e)
                {
                    DataFunctions.ReportStatus(argsPtr, -147003, "Failed to create document link\r\n" + e.Message);
                    Logger.LogException(LogSeverity.Warning, e, "Failed to create document link");
                }
            }

            /// <summary>
            /// User ids and role names are read from the first column of each argument. A non-array
            /// argument gives an empty list.
            /// </summary>
            private void GrantRight(IntPtr argsPtr, IntPtr rightNamePtr, IntPtr userIdsPtr, IntPtr roleNamesPtr, string keyColumnName, string keyColumnValue)
            {
                ExpressionValue expressionValue = new ExpressionValue(rightNamePtr);
                string rightName = expressionValue.ScalarValue.ToString();
                ExpressionValue expressionValue2 = new ExpressionValue(userIdsPtr);
                List<long> list = new List<long>();
                if (expressionValue2.IsArray)
                {
                    for (int i = 0; i < expressionValue2.Rows; i++)
                    {
                        object arrayCellValue = expressionValue2.GetArrayCellValue(i, 0);
                        // Ids arrive as engine doubles and are truncated to long, so 17.0 becomes
                        // 17.
                        list.Add((long)(double)arrayCellValue);
                    }
                }
                ExpressionValue expressionValue3 = new ExpressionValue(roleNamesPtr);
                List<string> list2 = new List<string>();
                if (expressionValue3.IsArray)
                {
                    for (int j = 0; j < expressionValue3.Rows; j++)
                    {
                        object arrayCellValue2 = expressionValue3.GetArrayCellValue(j, 0);
                        list2.Add((string)arrayCellValue2);
                    }
                }
                try
                {
                    listener.GrantRight(rightName, list, list2, keyColumnName, keyColumnValue);
                }
                catch (Exception e)
                {
                    // A failure is reported to the engine and logged. The exception does not
                    // propagate back into native code.
                    DataFunctions.ReportStatus(argsPtr, -148001, "Failed to grant right + " + rightName + "\r\n" + e.Message);
                    Logger.LogException(LogSeverity.Warning, e, "Failed to grant right");
                }
            }
        }

        private delegate void InitializeInterop(InitializeInteropCallback callback);

        private delegate void InitializeInteropCallback(ref CallbackInfo callbackInfo);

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
        /// A cursor over (input index, column) positions. Non-RowCol inputs have exactly one
        /// column, and RowCol inputs have one column per cell usage. Index -1 means the cursor is
        /// before the first input.
        /// </summary>
        private class ChangedInput
        {
            public int Index { get; private set; }

            public int Column { get; private set; }

            public ActivityInputInfo[] Infos { get; }

            public List<string> Inputs { get; }

            /// <summary>
            /// True when the cursor is on the last column of the last input, or when there are no
            /// inputs. The caller uses this to decide that the whole sheet has been recalculated.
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
            /// If no position is given, the cursor defaults to the very end, which makes a run a
            /// full run. With no inputs the column becomes -1.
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
            /// Moves forward over explicit (initial or mandatory) positions until it reaches an
            /// implicit one or the end. It returns false when it passes a non-RowCol explicit input
            /// whose value is null, because that input is required but missing.
            /// </summary>
            public bool MoveToLastExplicit()
            {
                if (Infos.Length == 0)
                {
                    return true;
                }
                while (true)
                {
                    int num = Index;
                    int num2 = Column + 1;
                    // At Index -1 or after an input's last column, the move wraps to column 0 of
                    // the next input.
                    if (Index < 0 || num2 >= Columns(Index))
                    {
                        num2 = 0;
                        num = Index + 1;
                    }
                    if (num >= Infos.Length)
                    {
                        break;
                    }
                    ActivityInputInfo activityInputInfo = Infos[num];
                    if (!IsExplicit(num, num2))
                    {
                        break;
                    }
                    if (activityInputInfo.RangeType != RangeType.RowCol && Inputs[num] == null)
                    {
                        return false;
                    }
                    Index = num;
                    Column = num2;
                }
                return true;
            }

            /// <summary>
            /// Moves one column, wrapping to the next input after the last column. It returns false
            /// at the end and leaves the cursor where it was.
            /// </summary>
            public bool MoveNext()
            {
                int num = Index;
                int num2 = Column + 1;
                int num3 = Columns(num);
                if (num2 >= num3)
                {
                    num++;
                    num2 = 0;
                }
                if (num >= Infos.Length)
                {
                    return false;
                }
                Index = num;
                Column = num2;
                return true;
            }

            /// <summary>
            /// Advances the column across the run of implicit specs that starts at the current
            /// column, and stops before the first explicit one.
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
            /// Returns -1 for a negative index, so a following Column + 1 comparison always wraps.
            /// For example, with Index -1 and Column -1, the next column 0 is not below -1, so the
            /// move goes to input 0.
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

            private bool IsExplicit(int index, int column)
            {
                return Infos[index].Specifications[column] <= ActivityInputSpecification.InitialOrMandatory;
            }
        }

        /// <summary>
        /// Engine numbers are doubles, so JSON integers are widened. JSON null or undefined becomes
        /// #N/A, and any other token kind throws.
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
        /// Builds an engine value from an input's JSON text. width and height start from the
        /// declared size and are only changed for RowCol and RowColTable. It returns null when
        /// there is no column to set, and the caller skips it. If building fails partway, the
        /// partly built value is disposed.
        /// </summary>
        private static ExpressionValue ExpressionValueFromString(ActivityInputInfo info, string value, int columns, out int width, out int height)
        {
            width = info.Width;
            height = info.Height;
            ExpressionValue expressionValue = null;
            bool flag = false;
            try
            {
                if (info.RangeType == RangeType.Scalar)
                {
                    expressionValue = new ExpressionValue();
                    // A missing scalar becomes "" for text-like usages and null, giving #N/A, for
                    // the others. A blank text input therefore reaches the sheet as an empty
                    // string, not as an error.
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
                    object obj = JsonConvert.DeserializeObject(value);
                    if (obj is long)
                    {
                        obj = (double)(long)obj;
                    }
                    expressionValue.SetScalarValue(obj ?? ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                }
                else if (info.RangeType == RangeType.Column)
                {
                    object obj2 = JsonConvert.DeserializeObject(value);
                    if (obj2 is long)
                    {
                        obj2 = (double)(long)obj2;
                        expressionValue = new ExpressionValue();
                        expressionValue.SetScalarValue(obj2);
                    }
                    else if (obj2 is JArray jArray)
                    {
                        if (jArray.Count > 0)
                        {
                            expressionValue = new ExpressionValue(jArray.Count, 1);
                            for (int i = 0; i < jArray.Count; i++)
                            {
                                // LongString columns store each element as a plain string. Other
                                // columns store each element as a one-item array, so the value is
                                // taken from [i][0].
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
                            expressionValue = new ExpressionValue();
                            expressionValue.SetScalarValue(ErrorTypeMethods.ToErrorWrapper(ErrorType.Null));
                        }
                    }
                    else
                    {
                        expressionValue = new ExpressionValue();
                        expressionValue.SetScalarValue(obj2 ?? ErrorTypeMethods.ToErrorWrapper(ErrorType.NA));
                    }
                }
                else if (info.RangeType == RangeType.Row)
                {
                    object obj3 = JsonConvert.DeserializeObject(value);
                    if (obj3 is long)
                    {
                        obj3 = (double)(long)obj3;
                        expressionValue = new ExpressionValue();
                        expressionValue.SetScalarValue(obj3);
                    }
                    else if (obj3 is JArray jArray2)
                    {
                        if (jArray2.Count > 0)
                        {
                            // Only the first inner array is read. A row input is stored as a
                            // single nested row.
                            int num = jArray2.First.Count();
                            expressionValue = new ExpressionValue(1, num);
                            for (int j = 0; j < num; j++)
                            {
                                expressionValue.SetArrayCellValue(0, j, JArrayElementValue(jArray2[0][j]));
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
                        expressionValue.SetScalarValue(obj3);
                    }
                }
                else if (info.RangeType == RangeType.RowCol || info.RangeType == RangeType.RowColTable)
                {
                    if (JsonConvert.DeserializeObject(value) is JArray jArray3)
                    {
                        if (jArray3.Count > 0)
                        {
                            List<JToken> list = null;
                            // When a RowCol value has LongString columns, the JSON can be the data
                            // array followed by a flat list of the long strings. Those strings are
                            // stored column by column, with one entry per data row for each
                            // LongString column.
                            if (info.CellUsages.Contains(CellValueUsage.LongString) && jArray3.Count > 1 && !(jArray3[1] is JArray))
                            {
                                list = jArray3.Skip(1).ToList();
                                jArray3 = jArray3.First as JArray;
                            }
                            // The full size includes header rows and columns. For RowCol the width
                            // comes from the requested column count instead of the JSON. For
                            // example, 4 data rows with 2 header rows, 1 header column and columns
                            // 3 give height 6 and width 4.
                            int num2 = jArray3.Count + info.HeaderRows;
                            int num3 = jArray3.First.Count() + info.HeaderCols;
                            if (info.RangeType == RangeType.RowCol)
                            {
                                width = (num3 = columns + info.HeaderCols);
                            }
                            height = num2;
                            if (num3 == 0)
                            {
                                return null;
                            }
                            expressionValue = new ExpressionValue(num2, num3);
                            int k = 0;
                            int num4 = 0;
                            for (; k < info.HeaderRows; k++)
                            {
                                for (int l = 0; l < num3; l++)
                                {
                                    // Header cells come from the values configured for the input,
                                    // not from the JSON.
                                    expressionValue.SetArrayCellValue(k, l, ((object[,])info.ColumnHeaderValues)[k, l]);
                                }
                            }
                            while (k < num2)
                            {
                                int m = 0;
                                int num5 = 0;
                                int num6 = 0;
                                for (; m < info.HeaderCols; m++)
                                {
                                    expressionValue.SetArrayCellValue(k, m, ((object[,])info.RowHeaderValues)[k, m]);
                                }
                                while (m < num3)
                                {
                                    // num5 counts data columns and num6 counts the LongString
                                    // columns met so far in this row.
                                    JToken dataToken = jArray3[num4][num5];
                                    if (info.CellUsages[num5] == CellValueUsage.LongString && list != null)
                                    {
                                        // The flat index is k * rows + row. For example, with 3
                                        // data rows, the second LongString column in data row 1
                                        // reads entry 1 * 3 + 1 = 4.
                                        dataToken = list[num6 * jArray3.Count + num4];
                                        num6++;
                                    }
                                    expressionValue.SetArrayCellValue(k, m, JArrayElementValue(dataToken));
                                    m++;
                                    num5++;
                                }
                                k++;
                                num4++;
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
                    throw new NotImplementedException();
                }
                flag = true;
            }
            finally
            {
                // flag is only set after every branch has finished, so any exception disposes the
                // partly built native value before it propagates.
                if (!flag && expressionValue != null)
                {
                    expressionValue.Dispose();
                    expressionValue = null;
                }
            }
            return expressionValue;
        }

        /// <summary>
        /// Reads one cell and treats a scalar as a 1x1 array. Out-of-range cells give #N/A, as text
        /// or as an error depending on errorToString. Missing gives null. Doubles and booleans pass
        /// through, and everything else becomes display text.
        /// </summary>
        private static object IndexExpressionValue(ExpressionValue value, int i, int j, bool errorToString = true)
        {
            object obj = null;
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
                obj = value.ScalarValue;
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
                obj = value.GetArrayCellValue(i, j);
            }
            if (obj == Type.Missing)
            {
                return null;
            }
            if (obj is double)
            {
                return obj;
            }
            if (obj is bool)
            {
                return obj;
            }
            if (!errorToString && obj is ErrorWrapper)
            {
                return obj;
            }
            return CellValueFormatter.CellValueToStr(obj);
        }

        /// <summary>
        /// Converts a calculated output range into raw and display arrays. LongString cells are
        /// file paths. They are resolved through the redirection map or used directly if the file
        /// exists. The raw value keeps only the file name, and the full path goes into filePaths.
        /// </summary>
        private static ActivityOutputValue OutputFromExpressionValue(IProgressListener listener, ActivityOutputInfo output, ExpressionValue value, Dictionary<string, string> redirections, out string[] filePaths)
        {
            filePaths = null;
            if (output.RangeType == RangeType.Scalar)
            {
                CellValueFormatter cellValueFormatter = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
                object o = IndexExpressionValue(value, 0, 0);
                ActivityOutputValue activityOutputValue;
                if (output.CellUsages[0] == CellValueUsage.LongString)
                {
                    // A redirection entry takes precedence over a file that exists at the path
                    // itself. If neither applies, the raw value becomes null.
                    if (o is string text && (redirections.TryGetValue(text, out string value2) || File.Exists(value2 = (o as string))))
                    {
                        filePaths = new string[1] { value2 };
                        activityOutputValue = new ActivityOutputValue
                        {
                            Raw = new object[1, 1] { { Path.GetFileName((string)o) } }
                        };
                    }
                    else
                    {
                        activityOutputValue = new ActivityOutputValue
                        {
                            Raw = new object[1, 1]
                        };
                    }
                }
                else if (output.CellUsages[0] == CellValueUsage.Password)
                {
                    string display = null;
                    if (o is string text2 && !string.IsNullOrEmpty(text2))
                    {
                        display = listener.GetStoredFileDetails(new List<string> { text2 }).ElementAtOrDefault(0)?.Name;
                    }
                    activityOutputValue = new ActivityOutputValue
                    {
                        Raw = new object[1, 1] { { o } },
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
                        Raw = new object[1, 1] { { o } }
                    };
                }
                if (activityOutputValue.Display == null)
                {
                    activityOutputValue.Display = new string[1, 1]
                    {
                        { cellValueFormatter.Format(((object[,])activityOutputValue.Raw)[0, 0]) }
                    };
                }
                return activityOutputValue;
            }
            ActivityOutputValue activityOutputValue2 = new ActivityOutputValue();
            // A #NULL! range, meaning no rows, is reported as empty 0x0 arrays.
            if (value.IsError(ErrorType.Null))
            {
                activityOutputValue2.Raw = new object[0, 0];
                activityOutputValue2.Display = new string[0, 0];
                return activityOutputValue2;
            }
            activityOutputValue2.Raw = new object[value.Rows, value.Cols];
            activityOutputValue2.Display = new string[value.Rows, value.Cols];
            for (int num = 0; num < ((Array)activityOutputValue2.Raw).GetLength(0); num++)
            {
                for (int num2 = 0; num2 < ((Array)activityOutputValue2.Raw).GetLength(1); num2++)
                {
                    ((Array)activityOutputValue2.Raw).SetValue(IndexExpressionValue(value, num, num2), num, num2);
                }
            }
            int num3 = 0;
            switch (output.RangeType)
            {
                case RangeType.Column:
                case RangeType.Row:
                    {
                        CellValueFormatter cellValueFormatter2 = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
                        if (output.CellUsages[0] == CellValueUsage.LongString)
                        {
                            // A Row or Column output is one-dimensional, so the longer side gives
                            // the path count and the larger index gives the slot. For example, a
                            // 1x5 row writes cell (0,3) to slot 3.
                            filePaths = new string[Math.Max(((Array)activityOutputValue2.Raw).GetLength(0), ((Array)activityOutputValue2.Raw).GetLength(1))];
                            for (int num4 = 0; num4 < ((Array)activityOutputValue2.Raw).GetLength(0); num4++)
                            {
                                for (int num5 = 0; num5 < ((Array)activityOutputValue2.Raw).GetLength(1); num5++)
                                {
                                    if (((Array)activityOutputValue2.Raw).GetValue(num4, num5) is string text3 && (redirections.TryGetValue(text3, out string value3) || File.Exists(value3 = text3)))
                                    {
                                        filePaths[Math.Max(num4, num5)] = value3;
                                        ((Array)activityOutputValue2.Raw).SetValue(Path.GetFileName(text3), num4, num5);
                                    }
                                    else
                                    {
                                        ((Array)activityOutputValue2.Raw).SetValue(null, num4, num5);
                                    }
                                }
                            }
                        }
                        for (int num6 = 0; num6 < ((Array)activityOutputValue2.Raw).GetLength(0); num6++)
                        {
                            for (int num7 = 0; num7 < ((Array)activityOutputValue2.Raw).GetLength(1); num7++)
                            {
                                activityOutputValue2.Display[num6, num7] = cellValueFormatter2.Format(((Array)activityOutputValue2.Raw).GetValue(num6, num7));
                            }
                        }
                        return activityOutputValue2;
                    }
                case RangeType.RowCol:
                    
                    // filePaths has one slot per data row for each LongString column. num9
                    // advances for every data cell of those columns, so slots are filled column by
                    // column.
                    int num8 = output.CellUsages.Count((CellValueUsage u) => u == CellValueUsage.LongString);
                    if (num8 > 0)
                    {
                        filePaths = new string[num8 * (((Array)activityOutputValue2.Raw).GetLength(0) - output.HeaderRows)];
                    }
                    int num9 = 0;
                    for (int num10 = 0; num10 < ((Array)activityOutputValue2.Raw).GetLength(1); num10++)
                    {
                        for (int num11 = 0; num11 < output.HeaderRows; num11++)
                        {
                            activityOutputValue2.Display[num11, num10] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(num11, num10));
                        }
                        if (num10 < output.HeaderCols)
                        {
                            for (int num12 = output.HeaderRows; num12 < ((Array)activityOutputValue2.Raw).GetLength(0); num12++)
                            {
                                activityOutputValue2.Display[num12, num10] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(num12, num10));
                            }
                            continue;
                        }
                        // CellUsages and DisplayFormats are indexed by data column, with the
                        // header columns subtracted.
                        CellValueUsage cellValueUsage = output.CellUsages[num10 - output.HeaderCols];
                        if (cellValueUsage == CellValueUsage.Password)
                        {
                            List<string> list = new List<string>();
                            for (int num13 = output.HeaderRows; num13 < ((Array)activityOutputValue2.Raw).GetLength(0); num13++)
                            {
                                if (!string.IsNullOrEmpty(((Array)activityOutputValue2.Raw).GetValue(num13, num10) as string ?? ""))
                                {
                                    list.Add(((Array)activityOutputValue2.Raw).GetValue(num13, num10) as string);
                                }
                            }
                            Dictionary<string, StoredFile> dictionary = listener.GetStoredFileDetails(list).ToDictionary((StoredFile s) => s.Id);
                            for (int num14 = output.HeaderRows; num14 < ((Array)activityOutputValue2.Raw).GetLength(0); num14++)
                            {
                                dictionary.TryGetValue(((Array)activityOutputValue2.Raw).GetValue(num14, num10) as string ?? "", out StoredFile value4);
                                activityOutputValue2.Display[num14, num10] = value4?.Name ?? "";
                            }
                        }
                        else if (cellValueUsage == CellValueUsage.LongString)
                        {
                            for (int num15 = output.HeaderRows; num15 < ((Array)activityOutputValue2.Raw).GetLength(0); num15++)
                            {
                                if (((Array)activityOutputValue2.Raw).GetValue(num15, num10) is string text4)
                                {
                                    if (redirections.TryGetValue(text4, out string value5) || File.Exists(value5 = text4))
                                    {
                                        filePaths[num9] = value5;
                                        ((Array)activityOutputValue2.Raw).SetValue(Path.GetFileName(text4), num15, num10);
                                    }
                                    else
                                    {
                                        ((Array)activityOutputValue2.Raw).SetValue(null, num15, num10);
                                    }
                                }
                                else
                                {
                                    ((Array)activityOutputValue2.Raw).SetValue(null, num15, num10);
                                }
                                activityOutputValue2.Display[num15, num10] = ((Array)activityOutputValue2.Raw).GetValue(num15, num10) as string;
                                num9++;
                            }
                        }
                        else
                        {
                            CellValueFormatter cellValueFormatter3 = new CellValueFormatter(output.DisplayFormats[num10 - output.HeaderCols], cellValueUsage);
                            for (int num16 = output.HeaderRows; num16 < ((Array)activityOutputValue2.Raw).GetLength(0); num16++)
                            {
                                activityOutputValue2.Display[num16, num10] = cellValueFormatter3.Format(((Array)activityOutputValue2.Raw).GetValue(num16, num10));
                            }
                        }
                    }
                    return activityOutputValue2;
                case RangeType.RowColTable:
                    {
                        // In RowColTable the usages and formats apply per data row, not per
                        // column. Header rows have no formatter and are shown as plain text.
                        for (int num17 = 0; num17 < ((Array)activityOutputValue2.Raw).GetLength(0); num17++)
                        {
                            CellValueFormatter cellValueFormatter5;
                            if (num17 >= output.HeaderRows)
                            {
                                CellValueFormatter cellValueFormatter4 = new CellValueFormatter(output.DisplayFormats[num17 - output.HeaderRows], output.CellUsages[num17 - output.HeaderRows]);
                                cellValueFormatter5 = cellValueFormatter4;
                            }
                            else
                            {
                                cellValueFormatter5 = null;
                            }
                            CellValueFormatter cellValueFormatter6 = cellValueFormatter5;
                            for (int num18 = 0; num18 < output.HeaderCols; num18++)
                            {
                                activityOutputValue2.Display[num17, num18] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(num17, num18));
                            }
                            for (int num19 = output.HeaderCols; num19 < ((Array)activityOutputValue2.Raw).GetLength(1); num19++)
                            {
                                if (num17 < output.HeaderRows)
                                {
                                    activityOutputValue2.Display[num17, num19] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(num17, num19));
                                }
                                else
                                {
                                    activityOutputValue2.Display[num17, num19] = cellValueFormatter6.Format(((Array)activityOutputValue2.Raw).GetValue(num17, num19));
                                }
                            }
                        }
                        return activityOutputValue2;
                    }
                // ColRow treats the first row and the first column as headers, then falls through
                // to format the remaining cells from index 1 onward with the first format.
                case RangeType.ColRow:
                    {
                        for (int num20 = 0; num20 < ((Array)activityOutputValue2.Raw).GetLength(0); num20++)
                        {
                            activityOutputValue2.Display[num20, 0] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(num20, 0));
                        }
                        for (int num21 = 0; num21 < ((Array)activityOutputValue2.Raw).GetLength(1); num21++)
                        {
                            activityOutputValue2.Display[0, num21] = CellValueFormatter.CellValueToStr(((Array)activityOutputValue2.Raw).GetValue(0, num21));
                        }
                        num3 = 1;
                        break;
                    }
            }
            CellValueFormatter cellValueFormatter7 = new CellValueFormatter(output.DisplayFormats[0], output.CellUsages[0]);
            for (int num22 = num3; num22 < ((Array)activityOutputValue2.Raw).GetLength(0); num22++)
            {
                for (int num23 = num3; num23 < ((Array)activityOutputValue2.Raw).GetLength(1); num23++)
                {
                    activityOutputValue2.Display[num22, num23] = cellValueFormatter7.Format(((Array)activityOutputValue2.Raw).GetValue(num22, num23));
                }
            }
            return activityOutputValue2;
        }

        /// <summary>
        /// Rejects error values that cannot be turned into JSON input. For the UI every error
        /// becomes null. Otherwise #N/A becomes null, #NULL! gives -97008 and any other error gives
        /// -97009. Values that are not errors are left unchanged.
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
        /// A Missing scalar means no values were passed, so every input uses its preset. Fewer
        /// values than inputs is allowed, because the missing ones read as null. More values than
        /// inputs gives -97007.
        /// </summary>
        private static string[] InputsFromExpressionValue(ExpressionValue value, ActivityInput[] inputs, out int errorCode, out string error)
        {
            errorCode = 0;
            error = string.Empty;
            ExpressionValue[] array = null;
            if (!value.IsArray && value.ScalarValue == Type.Missing)
            {
                array = new ExpressionValue[0];
            }
            else
            {
                array = value.Sequence;
            }
            if (array == null)
            {
                errorCode = -999999;
                error = "Expected an ExpressionValue sequence.";
                return null;
            }
            if (inputs.Length < array.Length)
            {
                errorCode = -97007;
                error = FormattableString.Invariant($"Expected {inputs.Length} inputs but {array.Length} inputs were provided");
                return null;
            }
            string[] array2 = new string[inputs.Length];
            for (int i = 0; i < inputs.Length; i++)
            {
                ActivityInput input = inputs[i];
                ActivityInputInfo info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                array2[i] = InputFromExpressionValue(input.Name, info, input.PresetValue, array.ElementAtOrDefault(i), out errorCode, out error, forUI: false);
                // The first input that fails stops the conversion. The error code and text are
                // those of that input.
                if (error != string.Empty)
                {
                    return null;
                }
            }
            return array2;
        }

        /// <summary>
        /// Gives each managed thread its own temp subfolder named by the thread id, and points the
        /// engine's per-thread temp path at it. Delete uses the same name, so both must run on the
        /// same thread.
        /// </summary>
        public static string SetThreadLocalTempDirectory()
        {
            string text = Path.Combine(_tempDir, Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
            Directory.CreateDirectory(text);
            PrilaNexNative._setTempDataPath(text, 1);
            return text;
        }

        public static void DeleteThreadLocalTempDirectory()
        {
            string path = Path.Combine(_tempDir, Thread.CurrentThread.ManagedThreadId.ToString(CultureInfo.InvariantCulture));
            try
            {
                // Cleanup errors are ignored, so a folder still in use is left in place.
                Directory.Delete(path, recursive: true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Writes inputs into the workbook only up to the cursor position. That input receives
        /// Column + 1 columns, while earlier inputs get all their columns. It returns false if too
        /// many inputs are given, if a required explicit input is missing, or if any value fails to
        /// parse or set.
        /// </summary>
        private static bool TrySetInputs(SpreadsheetCoreHost host, ActivityInfo activityInfo, List<string> inputs, ChangedInput changedInput)
        {
            ActivityInputInfo[] array = activityInfo.InputInfos ?? new ActivityInputInfo[0];
            if (inputs.Count > 0 && array == null)
            {
                Logger.LogMessage(LogSeverity.Warning, "Activity config file has no inputs");
                return false;
            }
            if (inputs.Count > array.Length)
            {
                Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"Activity config file has only {array.Length} inputs but {inputs.Count()} inputs were provided"));
                return false;
            }
            if (!changedInput.MoveToLastExplicit())
            {
                return false;
            }
            int num = -1;
            foreach (string item in inputs.Take(changedInput.Index + 1))
            {
                num++;
                ActivityInputInfo activityInputInfo = array[num];
                // A null input is skipped unless it is a mandatory scalar that allows blanks. That
                // case is still written, as "" or #N/A, so the cell is cleared.
                if (item != null || (activityInputInfo.RangeType == RangeType.Scalar && activityInputInfo.Specifications[0] == ActivityInputSpecification.InitialOrMandatory && activityInputInfo.Blanks[0]))
                {
                    ExpressionValue expressionValue = null;
                    try
                    {
                        expressionValue = ExpressionValueFromString(activityInputInfo, item, (num < changedInput.Index) ? changedInput.Columns(num) : (changedInput.Column + 1), out int width, out int height);
                        try
                        {
                            if (expressionValue != null)
                            {
                                // The height is at least the declared height, so a shorter value
                                // overwrites leftover rows from the template.
                                host._setRangeValues(activityInputInfo.SheetName, activityInputInfo.Row, activityInputInfo.Col, Math.Max(height, activityInputInfo.Height), width, expressionValue.Address);
                            }
                        }
                        catch (Exception e)
                        {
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
                        expressionValue?.Dispose();
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// The engine returns one row per generated file: target path, temp source, create-folder
        /// flag and copy flag. Every target is recorded in redirections even when it is not copied,
        /// so outputs can find the temp file later.
        /// </summary>
        private static bool TryCopyFiles(Dictionary<string, string> redirections, ExpressionValue redirectionsArray, List<string> staticFolders, IProgressListener listener, ref OverallRunStatus status)
        {
            if (redirectionsArray.IsArray)
            {
                int num = 0;
                int num2 = 0;
                HashSet<ValueTuple<int, string>> hashSet = new HashSet<ValueTuple<int, string>>();
                for (int i = 0; i < redirectionsArray.Rows; i++)
                {
                    string text = (string)redirectionsArray.GetArrayCellValue(i, 0);
                    string text2 = (string)redirectionsArray.GetArrayCellValue(i, 1);
                    redirections[text] = text2;
                    bool flag = (bool)redirectionsArray.GetArrayCellValue(i, 2);
                    if (!(bool)redirectionsArray.GetArrayCellValue(i, 3))
                    {
                        continue;
                    }
                    try
                    {
                        if (text.StartsWith("s3://", StringComparison.OrdinalIgnoreCase))
                        {
                            DataFunctions.CloudFileTransferActual("s3://", text, text2, true);
                            continue;
                        }
                        if (text.StartsWith("azureblob://", StringComparison.OrdinalIgnoreCase))
                        {
                            DataFunctions.CloudFileTransferActual("azureblob://", text, text2, true);
                            continue;
                        }
                        foreach (string item in staticFolders)
                        {
                            // A local target is only copied when it lies under a configured static
                            // folder. The prefix is compared without regard to case and must
                            // include the backslash. A target outside every folder is silently not
                            // copied.
                            if (text.Length > item.Length + 1 && StringUtils.EqualsI(text.Substring(0, item.Length + 1), item + "\\"))
                            {
                                if (flag)
                                {
                                    Directory.CreateDirectory(Path.GetDirectoryName(text));
                                }
                                File.Copy(text2, text, overwrite: true);
                                break;
                            }
                        }
                    }
                    catch (FunctionStatusException ex)
                    {
                        num++;
                        status = OverallRunStatus.FailedWarn;
                        // Identical status and message pairs are reported only once.
                        hashSet.Add(new ValueTuple<int, string>(ex.StatusCode, ex.Message));
                    }
                    catch (FileNotFoundException e)
                    {
                        num2++;
                        if (status == OverallRunStatus.Success)
                        {
                            // A missing temp file only lowers Success to SucceededWarn. A status
                            // that is already worse stays as it is.
                            status = OverallRunStatus.SucceededWarn;
                        }
                        Logger.LogException(LogSeverity.Warning, e, "The file " + text + " could not be copied from the temporary file " + text2 + " because it does not exist");
                    }
                    catch (Exception e2)
                    {
                        num++;
                        status = OverallRunStatus.FailedWarn;
                        Logger.LogException(LogSeverity.Warning, e2, "The file " + text + " could not be copied from the temporary file " + text2);
                    }
                }
                if (num > 0)
                {
                    foreach (ValueTuple<int, string> item2 in hashSet)
                    {
                        listener.ReportStatus("", 0, 0, item2.Item1, StatusCategory.Error, item2.Item2, 1);
                    }
                    listener.ReportStatus("", 0, 0, -999999, StatusCategory.Error, "Failed to copy generated file(s) to the target location", 1);
                    return false;
                }
                if (num2 > 0)
                {
                    listener.ReportStatus("", 0, 0, 999999, StatusCategory.Warning, "Some output file(s) were not generated", 1);
                }
            }
            return true;
        }

        private static bool TryReportOutputs(SpreadsheetCoreHost host, ActivityInfo activityInfo, bool fullRun, Dictionary<string, string> redirections, IProgressListener listener, ref OverallRunStatus status)
        {
            // A partial (UI) run also reports the current picker lists. Each picker reads one
            // column of its configured range. An empty result or a picker without a sheet gives a
            // null list.
            if (!fullRun)
            {
                int num = -1;
                ActivityInputInfo[] inputInfos = activityInfo.InputInfos;
                foreach (ActivityInputInfo activityInputInfo in inputInfos)
                {
                    num++;
                    int num2 = -1;
                    DbCellPickerValue[][] array = new DbCellPickerValue[((Array)activityInputInfo.Pickers).Length][];
                    foreach (object picker in (Array)activityInputInfo.Pickers)
                    {
                        num2++;
                        DbCellPickerValue[] array2 = null;
                        if (picker is JObject source && source.ToObject<WbCellPickerInfo>() is WbCellPickerInfo { SheetName: not null, SheetName: not "" } wbCellPickerInfo)
                        {
                            using ExpressionValue expressionValue = new ExpressionValue();
                            host._getCalculatedValues(wbCellPickerInfo.SheetName, wbCellPickerInfo.Row, wbCellPickerInfo.Col, wbCellPickerInfo.Height, 1, expressionValue.Address);
                            expressionValue.Update();
                            if (!expressionValue.IsError(ErrorType.Null))
                            {
                                array2 = new DbCellPickerValue[expressionValue.Rows];
                                for (int j = 0; j < expressionValue.Rows; j++)
                                {
                                    string text = CellValueFormatter.CellValueToStr(IndexExpressionValue(expressionValue, j, 0));
                                    array2[j] = new DbCellPickerValue
                                    {
                                        Value = text
                                    };
                                }
                            }
                        }
                        array[num2] = array2;
                    }
                    listener.SetPickerValues(num, array);
                }
            }
            int num3 = -1;
            ActivityOutputInfo[] outputInfos = activityInfo.OutputInfos;
            foreach (ActivityOutputInfo activityOutputInfo in outputInfos)
            {
                num3++;
                // On a partial run, outputs not marked CalculateImmediately are reported as null
                // so their previous values are cleared.
                if (!fullRun && !activityOutputInfo.CalculateImmediately)
                {
                    listener.ProcessOutput(num3, null, null);
                    continue;
                }
                using ExpressionValue expressionValue2 = new ExpressionValue();
                // A size of 0 asks the engine for the range's actual extent in that direction.
                host._getCalculatedValues(activityOutputInfo.SheetName, activityOutputInfo.Row, activityOutputInfo.Col, activityOutputInfo.RowsVariable ? 0 : activityOutputInfo.Height, activityOutputInfo.ColsVariable ? 0 : activityOutputInfo.Width, expressionValue2.Address);
                expressionValue2.Update();
                ActivityOutputValue value;
                string[] filePaths;
                try
                {
                    value = OutputFromExpressionValue(listener, activityOutputInfo, expressionValue2, redirections, out filePaths);
                }
                catch (Exception e)
                {
                    status = OverallRunStatus.FailedError;
                    Logger.LogException(LogSeverity.Warning, e, $"The output {activityOutputInfo.Name} could not be constructed from the values in the activity workbook");
                    return false;
                }
                try
                {
                    listener.ProcessOutput(num3, value, filePaths);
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
        /// After a partial recalculation, walks forward over the implicit positions. It copies
        /// calculated values into the suggestions and into the inputs where the user has not fixed
        /// them. It stops at the next explicit position or when a value has changed, so the caller
        /// recalculates from there.
        /// </summary>
        private static List<string> GetNewInputsAndUpdateSuggestions(SpreadsheetCoreHost host, ActivityInfo activityInfo, List<string> inputs, string[] suggestions, ChangedInput changedInput, IProgressListener listener)
        {
            List<string> list = new List<string>(inputs);
            while (changedInput.MoveNext())
            {
                ActivityInputInfo activityInputInfo = changedInput.Infos[changedInput.Index];
                if (activityInputInfo.Specifications[changedInput.Column] <= ActivityInputSpecification.InitialOrMandatory)
                {
                    break;
                }
                string text = suggestions[changedInput.Index];
                string text2 = list[changedInput.Index];
                bool flag = false;
                using (ExpressionValue expressionValue = new ExpressionValue())
                {
                    bool num = activityInputInfo.RowsVariable || (activityInputInfo.RangeType == RangeType.RowCol && activityInputInfo.AllowDefaultValue);
                    // Only the data area is read. The header rows and columns are skipped in both
                    // the origin and the size.
                    host._getCalculatedValues(activityInputInfo.SheetName, activityInputInfo.Row + activityInputInfo.HeaderRows, activityInputInfo.Col + activityInputInfo.HeaderCols, num ? 0 : (activityInputInfo.Height - activityInputInfo.HeaderRows), activityInputInfo.ColsVariable ? 0 : (activityInputInfo.Width - activityInputInfo.HeaderCols), expressionValue.Address);
                    expressionValue.Update();
                    if (activityInputInfo.RangeType == RangeType.RowCol)
                    {
                        int num2 = changedInput.Column;
                        // A RowCol range with no rows skips over the remaining implicit columns of
                        // this input.
                        if (expressionValue.IsError(ErrorType.Null))
                        {
                            changedInput.MoveColumnToLastImplicit();
                            continue;
                        }
                        object[,] array = null;
                        if (text == null)
                        {
                            array = new object[expressionValue.Rows, expressionValue.Cols];
                        }
                        else
                        {
                            array = JsonConvert.DeserializeObject<object[,]>(text);
                        }
                        using ExpressionValue expressionValue2 = ExpressionValueFromString(activityInputInfo, list[changedInput.Index], changedInput.Columns(changedInput.Index), out int _, out int _);
                        for (int i = num2; i < expressionValue.Cols; i++)
                        {
                            ActivityInputSpecification activityInputSpecification = activityInputInfo.Specifications[i];
                            if (activityInputSpecification <= ActivityInputSpecification.InitialOrMandatory)
                            {
                                flag = true;
                            }
                            // While no explicit column or change has been seen, the cursor moves
                            // along with each implicit column processed.
                            if (!flag && activityInputSpecification > ActivityInputSpecification.InitialOrMandatory && i > num2)
                            {
                                changedInput.MoveNext();
                            }
                            for (int j = 0; j < expressionValue.Rows; j++)
                            {
                                int errorCode;
                                string error;
                                object value = IndexExpressionValue(expressionValue, j, i, errorToString: false);
                                ValidateValueForJsonConversion(ref value, activityInputInfo.Name, out errorCode, out error, forUI: true);
                                if (value is ErrorWrapper o)
                                {
                                    value = CellValueFormatter.ErrorToString(ErrorTypeMethods.ToErrorType(o));
                                }
                                ((Array)array).SetValue(value, j, i);
                                // User-provided cells of mandatory-like columns keep the user's
                                // value over the calculated one. A change between the two marks
                                // the walk to stop.
                                if (activityInputSpecification != ActivityInputSpecification.Optional && activityInputSpecification != ActivityInputSpecification.Calculated && (activityInputSpecification != ActivityInputSpecification.InitialOrOptional || !activityInputInfo.AllowDefaultValue))
                                {
                                    object value2 = IndexExpressionValue(expressionValue2, j + activityInputInfo.HeaderRows, i + activityInputInfo.HeaderCols, errorToString: false);
                                    if (!(value2 is ErrorWrapper))
                                    {
                                        expressionValue.SetArrayCellValue(j, i, value2);
                                        if (!flag && !object.Equals(value2, value))
                                        {
                                            flag = true;
                                        }
                                    }
                                }
                            }
                        }
                        try
                        {
                            text2 = InputFromExpressionValue(activityInputInfo.Name, activityInputInfo, null, expressionValue, out int errorCode2, out string error2, forUI: true);
                        }
                        catch
                        {
                        }
                        if (array != null)
                        {
                            text = JsonConvert.SerializeObject(array);
                        }
                    }
                    else
                    {
                        ActivityInputSpecification activityInputSpecification2 = activityInputInfo.Specifications[0];
                        try
                        {
                            text = InputFromExpressionValue(activityInputInfo.Name, activityInputInfo, null, expressionValue, out int errorCode3, out string error3, forUI: true);
                        }
                        catch
                        {
                        }
                        // Optional and calculated scalars always take the calculated value, and so
                        // does any input the user left null. InitialOrOptional keeps the user's
                        // value but stops the walk if it differs.
                        if (activityInputSpecification2 == ActivityInputSpecification.Optional || activityInputSpecification2 == ActivityInputSpecification.Calculated || text2 == null)
                        {
                            text2 = text;
                        }
                        else if (activityInputSpecification2 == ActivityInputSpecification.InitialOrOptional && text2 != text)
                        {
                            flag = true;
                        }
                    }
                }
                suggestions[changedInput.Index] = text;
                list[changedInput.Index] = text2;
                if (flag)
                {
                    break;
                }
            }
            return list;
        }

        /// <summary>
        /// Runs a workbook. With childName empty it is a full top-level run. Otherwise it is a
        /// partial UI run that loops from the changed input until the cursor reaches the end. It
        /// returns the overall status, starting from FailedError.
        /// </summary>
        public static OverallRunStatus Run(bool generateDiagnostics, long runId, string configPath, string childName, int? changedInputIndex, int? changedInputColumn, ConnectionProvider connectionProvider, List<string> inputs, List<string> staticFolders, IProgressListener listener)
        {
            DataFunctions.ConnectionProvider = connectionProvider;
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
                if (activityInfo == null)
                {
                    Logger.LogMessage(LogSeverity.Warning, "Child activity " + childName + " does not exist");
                    return overallRunStatus;
                }
                string text = activityInfo.MainFileName;
                // flag is true for a top-level run with no child name.
                bool flag = string.IsNullOrEmpty(childName);
                if (!flag)
                {
                    text = childName;
                }
                string directoryName = Path.GetDirectoryName(configPath);
                string filePath = Path.Combine(directoryName, text);
                IntPtr num = SpreadsheetCoreHost._setupWorkbook(filePath);
                if (num == IntPtr.Zero)
                {
                    Logger.LogMessage(LogSeverity.Warning, "Failed to load workbook from " + filePath);
                    return overallRunStatus;
                }
                spreadsheetCoreHost = new SpreadsheetCoreHost(num);
                string[] array = new string[activityInfo.InputInfos?.Length ?? 0];
                ChangedInput changedInput = new ChangedInput(activityInfo.InputInfos ?? new ActivityInputInfo[0], inputs, changedInputIndex, changedInputColumn);
                while (inputs != null)
                {
                    if (!TrySetInputs(spreadsheetCoreHost, activityInfo, inputs, changedInput))
                    {
                        // On a partial run a failed input step still reports the suggestions
                        // gathered so far.
                        if (!flag)
                        {
                            break;
                        }
                        return overallRunStatus;
                    }
                    Dictionary<string, string> dictionary = new Dictionary<string, string>();
                    // The diagnostics copy is named from the workbook name with the ".xlsx" ending
                    // stripped. For example, "Main.xlsx" with run 42 gives "Main_42.xlsx".
                    string text2 = generateDiagnostics ? ((text.Substring(0, text.Length - ".xlsx".Length) + "_" + runId.ToString() + ".xlsx")) : null;
                    bool recalculateEntireSheet;
                    using (ExpressionValue expressionValue = new ExpressionValue())
                    {
                        ExternalMethods externalMethods = new ExternalMethods(listener);
                        overallRunStatus = spreadsheetCoreHost._runWorkbook(text2, expressionValue.Address, externalMethods.ReportStatusMethod, externalMethods.ReportProgressMethod, externalMethods.ShouldCancelMethod, externalMethods.StartActivityMethod, externalMethods.WaitForActivityMethod, externalMethods.SendEmailMethod, externalMethods.StoreFileMethod, externalMethods.LoadFileMethod, externalMethods.GetCurrentUserMethod, externalMethods.WaitForInputMethod, externalMethods.CreateDocumentLinkMethod, externalMethods.GrantRightMethod);
                        // The engine calls back through raw function pointers for the whole of
                        // _runWorkbook. GetFunctionPointerForDelegate does not keep a delegate
                        // alive by itself, so this keeps externalMethods, and with it every
                        // delegate it holds, reachable until the native run returns. Removing it
                        // lets the GC collect the delegates while native code can still call them.
                        GC.KeepAlive(externalMethods);
                        expressionValue.Update();
                        if (!TryCopyFiles(dictionary, expressionValue, staticFolders, listener, ref overallRunStatus))
                        {
                            return overallRunStatus;
                        }
                    }
                    if (activityInfo.OutputInfos == null)
                    {
                        Logger.LogMessage(LogSeverity.Warning, "Activity config file has no outputs");
                        return overallRunStatus;
                    }
                    recalculateEntireSheet = changedInput.IsAtEnd;
                    if (!flag)
                    {
                        if (!recalculateEntireSheet)
                        {
                            listener.ClearPreviousStatus();
                        }
                        inputs = GetNewInputsAndUpdateSuggestions(spreadsheetCoreHost, activityInfo, inputs, array, changedInput, listener);
                    }
                    // This comparison relies on the enum order, so a top-level run reports outputs
                    // for every status up to FailedWarn. A partial run reports only once it has
                    // reached the end.
                    if ((flag && overallRunStatus <= OverallRunStatus.FailedWarn) || (!flag && recalculateEntireSheet))
                    {
                        if (!TryReportOutputs(spreadsheetCoreHost, activityInfo, flag, dictionary, listener, ref overallRunStatus))
                        {
                            return overallRunStatus;
                        }
                    }
                    if (text2 != null)
                    {
                        string key = Path.Combine(directoryName, "Outputs", text2);
                        // A diagnostics entry is only created when the engine redirected that
                        // file.
                        if (dictionary.ContainsKey(key))
                        {
                            listener.CreateDiagnosticsFileEntry(dictionary[key]);
                        }
                    }
                    if (recalculateEntireSheet)
                    {
                        break;
                    }
                }
                listener.SetSuggestedInputs(activityInfo.InputInfos ?? new ActivityInputInfo[0], array);
            }
            finally
            {
                // E-mails queued during the run are only sent for successful runs, and sending may
                // change the status.
                if (overallRunStatus == OverallRunStatus.Success || overallRunStatus == OverallRunStatus.SucceededWarn)
                {
                    listener.SendEmails(ref overallRunStatus);
                }
                try
                {
                    if (!string.IsNullOrEmpty(childName))
                    {
                        // Child runs always complete the connection with FailedWarn, whatever the
                        // actual status.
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
                    // A commit failure downgrades a successful status to FailedWarn and reports
                    // it. Failed statuses are left unchanged.
                    if (overallRunStatus == OverallRunStatus.Success || overallRunStatus == OverallRunStatus.SucceededWarn)
                    {
                        overallRunStatus = OverallRunStatus.FailedWarn;
                        listener.ReportStatus("", 0, 0, 999999, StatusCategory.Error, "Failed to commit database transaction", 1);
                    }
                }
                spreadsheetCoreHost?._destroy();
            }
            return overallRunStatus;
        }

        /// <summary>
        /// Lists the workbook's data-related formulas. The result array starts with 0 rows and has
        /// 6 columns: function, connection name, connection value, object type, schema and name. It
        /// returns null when the config or the workbook cannot be loaded.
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
            IntPtr num = SpreadsheetCoreHost._setupWorkbook(Path.Combine(Path.GetDirectoryName(configPath), activityInfo.MainFileName));
            if (num == IntPtr.Zero)
            {
                return null;
            }
            SpreadsheetCoreHost spreadsheetCoreHost = new SpreadsheetCoreHost(num);
            ExpressionValue expressionValue = new ExpressionValue();
            expressionValue.ConvertToArray(0, 6, true, false);
            try
            {
                spreadsheetCoreHost._analyze(expressionValue.Address);
                expressionValue.Update();
                List<WorkbookFormulaInfo> list = new List<WorkbookFormulaInfo>();
                for (int i = 0; i < expressionValue.Rows; i++)
                {
                    list.Add(new WorkbookFormulaInfo
                    {
                        Function = (expressionValue.GetArrayCellValue(i, 0) as string),
                        DbConnectionName = (expressionValue.GetArrayCellValue(i, 1) as string),
                        DbConnectionValue = (expressionValue.GetArrayCellValue(i, 2) as string),
                        DbObjType = (expressionValue.GetArrayCellValue(i, 3) as string),
                        DbObjSchema = (expressionValue.GetArrayCellValue(i, 4) as string),
                        DbObjName = (expressionValue.GetArrayCellValue(i, 5) as string)
                    });
                }
                return list;
            }
            finally
            {
                spreadsheetCoreHost._destroy();
            }
        }
    }
}
