/*
 * Implements native-callable data functions for HTTP downloads to files, FTP transfers and
 * listings, hashing, Base64 and URL encoding, Markdown rendering and GUID generation, returning
 * values through ExpressionValue result pointers. Most entry points wrap their body in Execute and
 * signal failure either by throwing FunctionStatusException or by calling ReportStatus with a
 * numeric code. HttpRequest decides where the response body goes and builds the request content,
 * then runs HttpRequestAsync and blocks until it finishes. The FTP functions get a client from the
 * shared ConnectionProvider by connection name and pre-fill their results with Na error wrappers,
 * so any cell that is never reached stays an error.
 */
namespace PrilaNex.net
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using System.Text;
    using System.DirectoryServices.AccountManagement;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;
    using AppModel;
    using PrilaNex.Utils;
    using ICSharpCode.SharpZipLib.Zip;
    using Markdig;
    using System.Security.Cryptography;


    internal static partial class DataFunctions
    {
        /// <summary>
        /// Sends one request through the session's HttpClient and can copy chosen response headers
        /// into result columns 1 onward. It streams the body into a file and puts that file's path
        /// in the path cell, which is cell (0,0) when the result is an array. The result is set to
        /// Na before anything else, so an exception at any later step leaves an error value instead
        /// of stale data.
        /// </summary>
        private static async Task HttpRequestAsync(IntPtr argsPtr, ConnectionProvider connectionProvider, int sessionId, string method, string url, HttpContent content, IntPtr headerNamesPtr, IntPtr headerValuesPtr, string filePath, string resolvedFilePath, string tempDataPath, IntPtr respHeaderNamesPtr, IntPtr resultPtr)
        {
            // The token is read before the try block so the OperationCanceledException handler can
            // tell a user cancellation apart from a timeout.
            var cancellationToken = connectionProvider.CancellationToken;
            try
            {
                var result = new ExpressionValue(resultPtr);
                result.SetScalarValue(ErrorType.Na.ToErrorWrapper());
                // A null client means the sessionId does not map to a session, so no request is
                // built or sent.
                var httpClient = connectionProvider.GetHttpClient(sessionId);
                if (httpClient == null) { throw new FunctionStatusException(-115002, "SessionId must be valid"); }

                // Disposing the request at the end of this block also disposes the content
                // attached to it.
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                {
                    if (content != null)
                    {
                        request.Content = content;
                    }

                    var headerNames = new ExpressionValue(headerNamesPtr);
                    // Type.Missing marks an omitted header-names argument, and in that case no
                    // custom headers are added.
                    if (headerNames.ScalarValue != Type.Missing)
                    {
                        var headerValues = new ExpressionValue(headerValuesPtr);
                        // Each name cell is paired with the value cell at the same row and column.
                        // A scalar argument on either side is reused for every position.
                        for (int row = 0; row < headerNames.Rows; row++)
                        {
                            for (int col = 0; col < headerNames.Cols; col++)
                            {
                                object name = headerNames.IsArray ? headerNames.GetArrayCellValue(row, col) : headerNames.ScalarValue;
                                object value = headerValues.IsArray ? headerValues.GetArrayCellValue(row, col) : headerValues.ScalarValue;
                                // A pair is skipped without any error when either the name or the
                                // value is not a non-empty string, for example a blank or numeric
                                // cell.
                                if (!string.IsNullOrEmpty(name as string) && !string.IsNullOrEmpty(value as string))
                                {
                                    // Header format validation is skipped here. The boolean return
                                    // value is ignored, so a header the collection refuses is
                                    // simply not sent.
                                    request.Headers.TryAddWithoutValidation((string)name, (string)value);
                                }
                            }
                        }
                    }

                    if (httpClient == null) 
                    {
                        string message = $"The {method} request to url {url} failed.\r\nSession is either terminated or not started.";
                        throw new FunctionStatusException(-115008, message);
                    }
                    var sentOn = DateTime.Now;
                    // ResponseHeadersRead makes SendAsync return as soon as the headers arrive.
                    // The body is then streamed straight into the file instead of being buffered
                    // in memory first.
                    using (HttpResponseMessage responseMessage = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
                    {
                        // The elapsed time covers only the wait for the response headers, not the
                        // body download that follows.
                        Logger.LogMessage(LogSeverity.Information, string.Format("The {0} request to url {1} completed in {2} seconds.", method, url, (DateTime.Now - sentOn).TotalSeconds));
                        var respHeaderNames = new ExpressionValue(respHeaderNamesPtr);
                        if (respHeaderNames.ScalarValue != Type.Missing)
                        {
                            // The result becomes one row with Cols + 1 columns: column 0 holds the
                            // file path and column c + 1 holds requested header c. For example,
                            // names {"statuscode","Content-Type"} give a 1x3 result.
                            result.ConvertToArray(1, respHeaderNames.Cols + 1, false, false);
                            // This counts how many times each header name has been requested,
                            // ignoring case. Repeating a name therefore returns successive values
                            // of a multi-valued header, for example the first and then the second
                            // Set-Cookie value.
                            var countOfHeadersRetrieved = new Dictionary<string, int>(StringComparer.InvariantCultureIgnoreCase);
                            for (int col = 0; col < respHeaderNames.Cols; col++)
                            {
                                var name = (respHeaderNames.IsArray ? respHeaderNames.GetArrayCellValue(0, col) : respHeaderNames.ScalarValue) as string;
                                // "statuscode" and "reasonphrase" are pseudo-names answered from
                                // the response itself rather than from its headers. The status
                                // code is stored as a number, for example 404.
                                if (StringUtils.EqualsI(name, "statuscode"))
                                {
                                    result.SetArrayCellValue(0, col + 1, (double)responseMessage.StatusCode);
                                }
                                else if (StringUtils.EqualsI(name, "reasonphrase"))
                                {
                                    result.SetArrayCellValue(0, col + 1, responseMessage.ReasonPhrase ?? string.Empty);
                                }
                                else
                                {

                                    if (!string.IsNullOrEmpty(name))
                                    {
                                        IEnumerable<string> values;
                                        // The response headers are searched first and then the
                                        // content headers, because headers such as Content-Type
                                        // and Content-Length belong to the content.
                                        if (responseMessage.Headers.TryGetValues(name, out values) || responseMessage.Content.Headers.TryGetValues(name, out values))
                                        {
                                            int skip;
                                            if (countOfHeadersRetrieved.TryGetValue(name, out skip))
                                            {
                                                countOfHeadersRetrieved[name] = skip + 1;
                                            }
                                            else
                                            {
                                                // On the first request for a name, skip is 0 and the
                                                // stored count becomes 1. The next request for the
                                                // same name therefore reads index 1.
                                                countOfHeadersRetrieved[name] = (skip = 0) + 1;
                                            }

                                            // ElementAtOrDefault returns null once the occurrences
                                            // run out. For example, a third request for a header
                                            // that has two values falls through to NotAvailable.
                                            var value = values.ElementAtOrDefault(skip);
                                            if (value != null)
                                            {
                                                result.SetArrayCellValue(0, col + 1, value);
                                                continue;
                                            }
                                        }
                                    }
                                    // This is reached for empty or non-string names, for headers
                                    // the response lacks, and for occurrences past the last value.
                                    result.SetArrayCellValue(0, col + 1, ErrorType.NotAvailable.ToErrorWrapper());
                                }
                            }
                        }
                        string finalPath;
                        // An empty resolved path means the caller gave no file path at all, so the
                        // file name is taken from the response.
                        if (string.IsNullOrEmpty(resolvedFilePath))
                        {
                            // Emulate WebClient.DownloadFile API:
                            // - HttpClient will return the server provided filename as content-disposition header
                            // - In the absence of content-disposition, it will be assumed by filename from the url
                            // - If don't have a file name by the prior methods, uses a GUID as file name within the result directory
                            var tempDirectory = Path.Combine(tempDataPath, Guid.NewGuid().ToString("N"));
                            string fileName = null;
                            // Each request gets its own GUID-named directory, so two downloads
                            // with the same file name do not overwrite each other.
                            Directory.CreateDirectory(tempDirectory);
                            var contentDisposition = responseMessage.Content?.Headers.ContentDisposition;
                            // The extended filename* value is preferred over the plain filename
                            // value, because it can carry characters the plain form cannot.
                            if (!string.IsNullOrEmpty(contentDisposition?.FileNameStar))
                            {
                                fileName = contentDisposition.FileNameStar;
                            }
                            else if (!string.IsNullOrEmpty(contentDisposition?.FileName))
                            {
                                fileName = contentDisposition.FileName.Trim('"');
                            }
                            else if (Uri.TryCreate(url, UriKind.Absolute, out var requestUri))
                            {
                                fileName = requestUri.Segments.LastOrDefault() ?? "";
                                fileName = fileName.RemovePrefix("/").RemoveSuffix("/");
                            }

                            // Splitting on invalid file-name characters and joining with "_"
                            // replaces each invalid character with an underscore. For example,
                            // "a:b?.txt" becomes "a_b_.txt".
                            fileName = string.Join("_", (fileName ?? "").Split(Path.GetInvalidFileNameChars()));

                            // If neither the headers nor the URL produced a usable name, a GUID is
                            // used as the file name.
                            if (string.IsNullOrEmpty(fileName))
                            {
                                fileName = Guid.NewGuid().ToString("N");
                            }
                            finalPath = Path.Combine(tempDirectory, fileName);
                        }
                        else
                        {
                            finalPath = resolvedFilePath;
                        }

                        // The path cell is reset to Na just before the body is written, so it
                        // stays an error if reading or copying throws.
                        if (result.IsArray)
                        {
                            result.SetArrayCellValue(0, 0, ErrorType.Na.ToErrorWrapper());
                        }
                        else
                        {
                            result.SetScalarValue(ErrorType.Na.ToErrorWrapper());
                        }
                        // A response without content is an error only for success and redirect
                        // statuses. Any other status falls through to the status check below,
                        // which reports it as a failed request.
                        if (responseMessage.Content == null)
                        {
                            if (result.IsArray)
                            {
                                result.SetArrayCellValue(0, 0, ErrorType.NotAvailable.ToErrorWrapper());
                            }
                            else
                            {
                                result.SetScalarValue(ErrorType.NotAvailable.ToErrorWrapper());
                            }
                            if (responseMessage.IsSuccessStatusCode || IsRedirected(responseMessage.StatusCode))
                            {
                                throw new FunctionStatusException(115007, FormattableString.Invariant($"The {method} request to url {url} succeeded with status code {(int)responseMessage.StatusCode} but did not return any content"), ErrorType.NotAvailable);
                            }
                        }
                        else
                        {
#pragma warning disable ConfigureAwaitChekedAnalyzer // Asynchronous methods must be awaited consistently with ConfigureWait call.
                            // FileMode.Create overwrites an existing file at this path, and
                            // FileShare.None blocks other access while the body is being written.
                            using (Stream contentStream = await responseMessage.Content.ReadAsStreamAsync().ConfigureAwait(false),
                                    stream = new FileStream(finalPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 4096, useAsync: true))
#pragma warning restore ConfigureAwaitChekedAnalyzer // Asynchronous methods must be awaited consistently with ConfigureWait call.
                            {
#pragma warning disable ConfigureAwaitChekedAnalyzer // Asynchronous methods must be awaited consistently with ConfigureWait call.
                                // The cancellation token is passed on so a long body copy can be
                                // stopped part way through.
                                await contentStream.CopyToAsync(stream, bufferSize: 81920, cancellationToken: cancellationToken).ConfigureAwait(false);
#pragma warning restore ConfigureAwaitChekedAnalyzer // Asynchronous methods must be awaited consistently with ConfigureWait call.
                            }

                            if (result.IsArray)
                            {
                                // filePath is non-null only when the caller passed a path
                                // containing a directory separator. In that case the caller's own
                                // text is returned rather than the resolved path, for example
                                // "out/data.json". Otherwise the generated path is returned.
                                result.SetArrayCellValue(0, 0, filePath ?? finalPath);
                            }
                            else
                            {
                                result.SetScalarValue(filePath ?? finalPath);
                            }
                        }
                        // The status is checked only after the body has been saved. An error
                        // response's body is therefore written to disk and its path stored before
                        // the exception is thrown.
                        if (!responseMessage.IsSuccessStatusCode && !IsRedirected(responseMessage.StatusCode))
                        {
                            string message = FormattableString.Invariant($"The {method} request to url {url} failed.\r\nStatus Code {(int)responseMessage.StatusCode}: {(string.IsNullOrEmpty(responseMessage.ReasonPhrase) ? responseMessage.StatusCode.ToString() : responseMessage.ReasonPhrase)}");
                            throw new FunctionStatusException(-115006, message);
                        }
                    }
                }
            }
            catch (OperationCanceledException oe)
            {
                // HttpClient reports its own timeout as an OperationCanceledException even though
                // this token was never cancelled. That case is turned into the -115009 timed-out
                // error.
                if (!cancellationToken.IsCancellationRequested)
                {
                    string message = $"The {method} request to url {url} timed out.\r\n" + oe.Message;
                    throw new FunctionStatusException(-115009, message);
                }
                else
                {
                    // On a real cancellation the exception is not rethrown; control passes to the
                    // native cancellation and progress check instead.
                    PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                }
            }
            catch (Exception ex) when (!(ex is FunctionStatusException))
            {
                Logger.LogException(LogSeverity.Error, ex, $"The {method} request to url {url} failed");
                string message = $"The {method} request to url {url} failed.\r\n" + ex.Message;
                throw new FunctionStatusException(-115006, message);
            }
        }

        /// <summary>
        /// Synchronous native entry point for HttpRequestAsync. Errors reach the caller through the
        /// out parameters that Execute fills.
        /// </summary>
        public static ErrorCode HttpRequest(IntPtr argsPtr, int sessionId, string method, string url, int contentType, IntPtr contentValPtr, IntPtr headerNamesPtr, IntPtr headerValuesPtr, string filePath, IntPtr respHeaderNamesPtr, IntPtr resultPtr, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                string resolvedFilePath = null;
                var tempFilePath = PrilaNexNative._getTempDataPath();
                // filePath has three cases. An empty path gets a generated temp file named from
                // the response. A bare name without a separator goes into a new temp directory. A
                // path with a separator is resolved for writing.
                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = null;
                }
                else if (filePath.IndexOfAny(new[] { '\\', '/' }) < 0)
                {
                    var tempDirectory = Path.Combine(tempFilePath, Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(tempDirectory);
                    // Invalid file-name characters become underscores. For example, "re?port.csv"
                    // becomes "re_port.csv".
                    var fileName = string.Join("_", filePath?.Split(Path.GetInvalidFileNameChars()) ?? new string[0]);
                    resolvedFilePath = Path.Combine(tempDirectory, fileName);
                    // filePath is cleared so that the result reports the full temp path, not the
                    // bare name the caller typed.
                    filePath = null;
                }
                else
                {
                    resolvedFilePath = PrilaNexNative._resolveFilePath(argsPtr, filePath, FileAccessPurpose.Write, 0);
                }

                var connectionProvider = ConnectionProvider;
                // url is passed by ref, so the request below uses whatever URL
                // MakeHttpRequestContent leaves in it.
                var content = MakeHttpRequestContent(argsPtr, method, ref url, contentType, contentValPtr);
                Task task;
                // When a SynchronizationContext is present, Task.Run starts the async method on
                // the thread pool. Blocking on GetResult below then does not wait for
                // continuations that need the captured context.
                if (SynchronizationContext.Current == null)
                {
                    task = HttpRequestAsync(argsPtr, connectionProvider, sessionId, method, url, content, headerNamesPtr, headerValuesPtr, filePath, resolvedFilePath, tempFilePath, respHeaderNamesPtr, resultPtr);
                }
                else
                {
                    task =
                        Task.Run(() => HttpRequestAsync(argsPtr, connectionProvider, sessionId, method, url, content, headerNamesPtr, headerValuesPtr, filePath, resolvedFilePath, tempFilePath, respHeaderNamesPtr, resultPtr));
                }
                
                // GetResult rethrows the original exception rather than an AggregateException, so
                // FunctionStatusException reaches Execute unwrapped.
                task.GetAwaiter().GetResult();
            });
        }

        /// <summary>
        /// Looks up a configured static folder by name and sends its path to native memory. It
        /// fills its own error out-parameters instead of using Execute, and a statusCode of 0 with
        /// no message means success.
        /// </summary>
        public static void GetStaticPath(string folderName, out IntPtr folderPath, out int length, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            statusCode = 0;
            string folderPathString = string.Empty;
            if (!StaticFolder.Folders.TryGetValue(folderName, out folderPathString))
            {
                StringMarshaler.SendToNative($"A static folder with name '{folderName}' must be configured in staticFolders.config", out errorMsgPtr, out errorMsgLength);
                // On a missing name, the message and -120005 are set, but the path output below is
                // still produced from whatever TryGetValue left in folderPathString.
                statusCode = -120005;
            }
            StringMarshaler.SendToNative(folderPathString, out folderPath, out length);
        }

        /// <summary>
        /// Copies each row of the source column between local disk and a named FTP connection. Each
        /// row gets one result cell: the destination path on success, Na on failure, or the echoed
        /// input for rows that are skipped. Per-row errors go through ReportStatus and the loop
        /// moves on, so one bad row does not stop the others.
        /// </summary>
        public static ErrorCode FtpTransferFiles(IntPtr argsPtr, string name, int uploadInt, IntPtr sourcePathsPtr, IntPtr destinationPathsPtr, string destinationFolder, string sourceFolder, int overwrite, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                // When download is true, the destination is a local path, resolved for write or
                // placed in a temp folder, and the source goes to the client as given. When it is
                // false, the source is resolved locally for read and the destination goes as
                // given.
                var download = uploadInt == 0; // Else upload
                if (destinationFolder != null)
                {
                    // The trailing separator is trimmed so the join below does not double it. For
                    // example "out\" plus "a.csv" gives "out\a.csv".
                    destinationFolder = destinationFolder.RemoveSuffix("/").RemoveSuffix("\\");
                }
                // Only column 0 of the source range is read, and the result gets one row per
                // source row.
                var sourcePaths = new ExpressionValue(sourcePathsPtr).GetArray();
                var rowsCount = sourcePaths.GetLength(0);
                var destinationInput = new ExpressionValue(destinationPathsPtr).GetArray();
                // A Missing first cell means the destination argument was omitted altogether, not
                // just left blank in some rows.
                var hasDestinationInput = destinationInput[0, 0] != Type.Missing;
                var tempFilePath = PrilaNexNative._getTempDataPath();
                var result = new ExpressionValue(resultPtr);
                result.ConvertToArray(rowsCount, 1, false, false);
                // Every row starts as Na, so rows that return early or fail part way keep an error
                // value.
                for (int i = 0; i < rowsCount; i++)
                {
                    result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                }
                IFtpClient client = null;
                try
                {
                    // A throw while getting the client is treated as a connection failure,
                    // reported as -123016 or -122016. A null client means no configuration exists
                    // for that name.
                    client = ConnectionProvider.GetFtpClient(name);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to connect to ftp: " + name);
                    ReportStatus(argsPtr, download ? -123016 : -122016, "Connection to the FTP server '" + name + "' failed");
                    // Returning here leaves every result row as Na.
                    return;
                }

                if (client == null)
                {
                    ReportStatus(argsPtr, download ? -123015 : -122015, "Connection " + name + " config not found in ftpConnections.config");
                    return;
                }

                for (int i = 0; i < sourcePaths.GetLength(0); i++)
                {
                    object source = sourcePaths[i, 0];
                    // Cells that are not strings, such as blanks, numbers or errors, are written
                    // back unchanged in the else branch.
                    if (source is string sourcePath)
                    {
                        // No output path needed for files with meaningful names
                        string destination;
                        if (string.IsNullOrEmpty(destinationFolder))
                        {
                            // When no destination folder is given, the row's own destination cell
                            // is used. A non-string cell gives null.
                            destination = hasDestinationInput ? destinationInput[i, 0] as string : null;
                        }
                        else
                        {
                            // A local download path is joined with "\" and a remote upload path
                            // with "/". For example, folder "out" and source "/data/a.csv" give
                            // "out\a.csv".
                            destination = destinationFolder + (download ? "\\" : "/") + Path.GetFileName(sourcePath);
                        }

                        // An empty source string fails only this row, with -123009 or -122009.
                        if (sourcePath == string.Empty)
                        {
                            result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                            ReportStatus(argsPtr, download ? -123009 : -122009, "Source path should not be empty");
                            continue;
                        }

                        // This row has no destination from the folder or the destination range. If
                        // it is not a download, or a destination range was given, its destination
                        // cell is echoed back as the result, for example a blank or an error. A
                        // download with no destination range at all falls through to a temp file.
                        if (destination == null && (!download || hasDestinationInput))
                        {
                            // When no destination range was given, cell (0,0) holds the Missing
                            // marker, and that marker is what gets echoed.
                            result.SetArrayCellValue(i, 0, destinationInput[hasDestinationInput ? i : 0, 0]);
                            continue;
                        }

                        // The flag marks a destination that is already an absolute temp path, so
                        // it is not passed through the native path resolver below.
                        bool generateUniqueFileNameForDownload = false;
                        if (string.IsNullOrEmpty(destination) && download)
                        {
                            var tempDirectory = Path.Combine(tempFilePath, Guid.NewGuid().ToString("N"));
                            Directory.CreateDirectory(tempDirectory);
                            // The temp file keeps the source's file name, with invalid characters
                            // replaced by underscores. For example, "/x/a:b.csv" becomes
                            // "a_b.csv".
                            var fileName = string.Join("_", Path.GetFileName(sourcePath).Split(Path.GetInvalidFileNameChars()));
                            destination = Path.Combine(tempDirectory, fileName);
                            generateUniqueFileNameForDownload = true;
                        }
                        // This is only reachable when download is false, because the download case was
                        // filled in just above. That is why only the -122010 code is used.
                        if (destination == string.Empty)
                        {
                            result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                            ReportStatus(argsPtr, -122010, "Destination path should not be empty");
                            continue;
                        }

                        // For a download the source is a remote path and is passed as given. For
                        // an upload it is a local file, resolved for reading.
                        string resolvedSourcePath = download ? sourcePath : PrilaNexNative._resolveFilePath(argsPtr, sourcePath, FileAccessPurpose.Read, 0);
                        string resolvedDestinationPath = download && !generateUniqueFileNameForDownload ? PrilaNexNative._resolveFilePath(argsPtr, destination, FileAccessPurpose.Write, 0) : destination;
                        // These outputs are nullable so the catch block can tell how far
                        // TransferFile got before it threw. A value that was never assigned stays
                        // null.
                        bool? sourceExists = null;
                        bool? destinationCreated = null;
                        var isDestinationExists = false;
                        try
                        {
                            client.TransferFile(resolvedSourcePath, resolvedDestinationPath, download, overwrite, ConnectionProvider.CancellationToken, out sourceExists, out destinationCreated, out isDestinationExists);
                        }
                        catch (Exception e)
                        {
                            // The checks run in order: the source could not be opened, then the
                            // destination already exists or could not be created. Anything else
                            // counts as a transfer that started but did not finish.
                            if (sourceExists == false)
                            {
                                ReportStatus(argsPtr, download ? -123011 : - 122011, $"Source {StructuredMessage.FilePath(sourcePath)} could not be opened.\r\n{e.Message}");
                                result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                                continue;
                            }
                            if (destinationCreated == false)
                            {
                                if (isDestinationExists)
                                {
                                    ReportStatus(argsPtr, download ? -123013 : 122013, $"Destination {StructuredMessage.FilePath(destination)} already exists");
                                    // For an existing destination, the row shows the destination
                                    // path because a file is already there.
                                    result.SetArrayCellValue(i, 0, destination);
                                }
                                else
                                {
                                    ReportStatus(argsPtr, download ? -123012 : - 122012, $"Destination {StructuredMessage.FilePath(destination)} could not be created\r\n{e.Message}");
                                    result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                                }
                                continue;
                            }

                            ReportStatus(argsPtr, download ? -123014 : -122014, $"File upload for source {StructuredMessage.FilePath(sourcePath)} to {StructuredMessage.FilePath(destination)} was initiated but could not complete");
                            result.SetArrayCellValue(i, 0, ErrorType.Na.ToErrorWrapper());
                            continue;
                        }
                        // On success the row gets the destination as written before resolution, or
                        // the generated temp path for a download into a temp folder.
                        result.SetArrayCellValue(i, 0, destination);
                    }
                    else
                    {
                        result.SetArrayCellValue(i, 0, source);
                    }
                }
            }, argsPtr);
        }

        /// <summary>
        /// Lists files on an FTP connection whose names match a wildcard pattern, optionally
        /// walking subdirectories. It writes one row per match, with the columns the caller chose
        /// through the field names.
        /// </summary>
        public static ErrorCode FtpListDirectory(IntPtr argsPtr, string name, string directory, string pattern, int recursive, IntPtr fieldsPtr, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                // Wildcards become a regex: "*" becomes ".*", "?" becomes ".", and every other run
                // is escaped. For example, "*.csv" becomes ".*\.csv". An empty pattern matches
                // every name.
                string escapedPattern = string.IsNullOrEmpty(pattern) ? ".*" : Regex.Replace(pattern, @"\*|\?|[^*?]*", m => m.Value == "*" ? ".*" : m.Value == "?" ? "." : Regex.Escape(m.Value));
                // The anchors make the pattern match the whole name. For example, "a*.txt" does
                // not match "xa1.txt".
                escapedPattern = '^' + escapedPattern + '$';
                var result = new ExpressionValue(resultPtr);
                result.SetScalarValue(ErrorType.Na.ToErrorWrapper());
                var fields = new ExpressionValue(fieldsPtr).GetArray();
                var indexOfFileName = -1;
                var indexOfFullPath = -1;
                var indexOfModificationTime = -1;
                var indexOfFileSize = -1;

                // Quite literally every other output column.
                var indexOfOtherColumns = -1;
                var indexOfInvalidFields = new List<int>();

                // A foreach over a 2-D array walks it row by row. The running index therefore
                // equals a result column only when fields is a single row: the result below is
                // fields.GetLength(1) columns wide.
                foreach (object item in fields)
                {
                    indexOfOtherColumns++;
                    // Non-string field cells, and names that are not recognized, produce
                    // NotAvailable columns.
                    if (!(item is string field))
                    {
                        indexOfInvalidFields.Add(indexOfOtherColumns);
                        continue;
                    }
                    // Field names are compared without regard to case. If a name appears twice,
                    // only its last column is filled, and none of the loops below writes the
                    // earlier column.
                    switch (field.ToLowerInvariant())
                    {
                        case "file name":
                            indexOfFileName = indexOfOtherColumns;
                            break;
                        case "full path":
                            indexOfFullPath = indexOfOtherColumns;
                            break;
                        case "modification time":
                            indexOfModificationTime = indexOfOtherColumns;
                            break;
                        case "file size":
                            indexOfFileSize = indexOfOtherColumns;
                            break;
                        default:
                            indexOfInvalidFields.Add(indexOfOtherColumns);
                            break;
                    }
                }

                var matchedListEntries = new List<FtpFileInfo>();
                IFtpClient client = null;
                try
                {                   
                    client = ConnectionProvider.GetFtpClient(name);
                }
                catch (Exception e)
                {
                    Logger.LogException(LogSeverity.Error, e, "Failed to connect to ftp: " + name);
                    ReportStatus(argsPtr, -124007, "Connection to the FTP server '" + name + "' failed");
                    return;
                }

                if (client == null)
                {
                    ReportStatus(argsPtr, -124002, "Connection " + name + " config not found in ftpConnections.config");
                    return;
                }
                // A queue gives breadth-first order: each directory's files are listed before any
                // of its subdirectories.
                var directoriesToList = new Queue<string>();
                directoriesToList.Enqueue(directory);
                while(directoriesToList.Count > 0)
                {
                    var currentDirectory = directoriesToList.Dequeue();
                    try
                    {
                        foreach (var fileEntry in client.ListDirectory(currentDirectory))
                        {
                            // When recursion is off, directory entries fall to the else branch,
                            // and they are matched only if they are also regular files.
                            if (fileEntry.IsDirectory && recursive != 0)
                            {
                                // "." and ".." are skipped so the walk does not revisit the
                                // current or parent directory over and over.
                                if (fileEntry.Name == "." || fileEntry.Name == "..")
                                {
                                    continue;
                                }

                                directoriesToList.Enqueue(fileEntry.FullName);
                            }
                            else if (fileEntry.IsRegularFile && Regex.IsMatch(fileEntry.Name, escapedPattern, RegexOptions.IgnoreCase))
                            {
                                matchedListEntries.Add(fileEntry);
                            }

                            // The check runs whenever the match count is a multiple of 100. This
                            // includes every entry until the first match, because 0 % 100 is 0.
                            if (matchedListEntries.Count % 100 == 0)
                            {
                                PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A directory that cannot be listed is reported as -124005, and the walk
                        // goes on with the next queued directory. The message names only the last
                        // segment of the path.
                        ReportStatus(argsPtr, -124005, "Failed to enumerate contents of directory " + Path.GetFileName(currentDirectory) + "\n" +  e.Message);
                    }

                }
                // With no matches the result is a single row of Null error values across all the
                // requested columns.
                if (matchedListEntries.Count == 0)
                {
                    result.ConvertToArray(1, fields.GetLength(1), false, false);
                    for (int col = 0; col < result.Cols; col++)
                    {
                        result.SetArrayCellValue(0, col, ErrorType.Null.ToErrorWrapper());
                    }
                    return;
                }

                result.ConvertToArray(matchedListEntries.Count, fields.GetLength(1), false, false);
                var invalidFieldValue = ErrorType.NotAvailable.ToErrorWrapper();
                for (int i = 0; i < matchedListEntries.Count; i++)
                {
                    var fileEntry = matchedListEntries[i];
                    // Invalid field columns get NotAvailable in every row, while the known columns
                    // are filled from the entry.
                    foreach(var cellToSetNA in indexOfInvalidFields)
                    {
                        result.SetArrayCellValue(i, cellToSetNA, invalidFieldValue);
                    }
                    if (indexOfFileName >= 0)
                    {
                        result.SetArrayCellValue(i, indexOfFileName, fileEntry.Name);
                    }
                    if (indexOfFullPath >= 0)
                    {
                        result.SetArrayCellValue(i, indexOfFullPath, fileEntry.FullName);
                    }
                    if (indexOfModificationTime >= 0)
                    {
                        // ToOADate turns the time into a day count from 1899-12-30, which a
                        // spreadsheet can format as a date.
                        result.SetArrayCellValue(i, indexOfModificationTime, fileEntry.LastWriteTime.ToOADate());
                    }
                    if (indexOfFileSize >= 0)
                    {
                        result.SetArrayCellValue(i, indexOfFileSize, (double)fileEntry.Length);
                    }
                }
                
            }, argsPtr);
        }

        /// <summary>
        /// Hashes inputText with a named algorithm after decoding it as Text (UTF-8), Base64 or
        /// Hex. It returns the digest as lowercase hex or Base64 in a CoTaskMem Unicode string.
        /// </summary>
        public static ErrorCode HashText(string inputText, string algorithm, string inputType, string outputType, out IntPtr outTextPtr, out int outTextLength, out IntPtr errorMsgPtr, out int errorMsgLength, out int statusCode)
        {
            outTextPtr = IntPtr.Zero;
            outTextLength = 0;
            string outText = string.Empty;
            byte[] input;
            ErrorCode error = Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () =>
            {
                // HashAlgorithm.Create takes crypto configuration names such as "SHA256" or "MD5"
                // and returns null for a name it does not know. That null leads to -136001.
                using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create(algorithm))
                    {
                        if (hashAlgorithm == null)
                            throw new FunctionStatusException(-136001, FormattableString.Invariant($"The algorithm provided is not a valid hash algorithm"), ErrorType.Value);

                        //Convert to Byte Array
                        if (StringUtils.EqualsI(inputType, "Text"))
                        {
                            input = Encoding.UTF8.GetBytes(inputText);
                        }
                        else if (StringUtils.EqualsI(inputType, "Base64"))
                        {
                            try
                            {
                                input = Convert.FromBase64String(inputText);
                            }
                            catch (FormatException)
                            {
                                throw new FunctionStatusException(-136004, "Input is not Base64", ErrorType.Value);
                            }
                        }
                        else if (StringUtils.EqualsI(inputType, "Hex"))
                        {
                            // Even length and hex digits are checked before parsing, so
                            // ParseHexString only ever sees complete valid pairs. For example,
                            // "ABC" fails the length check with -136005.
                            string hexText = inputText.ToUpperInvariant();
                            if (hexText.Length % 2 == 1)
                            {
                                throw new FunctionStatusException(-136005, "Input is not Hex", ErrorType.Value);
                            }
                            foreach (char c in hexText)
                            {
                                if (!Uri.IsHexDigit(c))
                                {
                                    throw new FunctionStatusException(-136005, "Input is not Hex", ErrorType.Value);
                                }
                            }
                            input = Utilities.ParseHexString(hexText);
                        }
                        else
                        {
                            throw new FunctionStatusException(-136002, FormattableString.Invariant($"The InputType specified is not valid.Input types supported are Text, Base64, Hex"), ErrorType.Value);
                        }

                        //Compute Checksum
                        byte[] byteHash = hashAlgorithm.ComputeHash(input);

                        //Convery byte to output Type
                        if (StringUtils.EqualsI(outputType, "Hex"))
                        {
                            // BitConverter.ToString gives a form like "AB-CD"; removing the dashes
                            // and lowercasing turns that into "abcd".
                            outText = BitConverter.ToString(byteHash).Replace("-", "").ToLower();                        
                        }
                        else if (StringUtils.EqualsI(outputType, "Base64"))
                        {
                            outText = Convert.ToBase64String(byteHash);
                        }
                        else
                        {
                            throw new FunctionStatusException(-136003, FormattableString.Invariant($"The OutputType specified is not valid.Output types supported are Base64, Hex"), ErrorType.Value);
                        }

                    }

            });
            // This runs whether or not Execute succeeded, so a failed call still returns an
            // allocated empty string. The memory comes from CoTaskMem, and the length is counted
            // in UTF-16 characters.
            outTextPtr = Marshal.StringToCoTaskMemUni(outText);
            outTextLength = outText.Length;

            return error;
        }

        /// <summary>
        /// When encode is 0, the input is decoded from Base64 and the bytes are read as UTF-8. Any
        /// other value encodes the input's UTF-8 bytes as Base64.
        /// </summary>
        public static ErrorCode Base64Convert(IntPtr argsPtr, string inputText, int encode, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                var result = new ExpressionValue(resultPtr);
                if (encode == 0)
                {
                    try
                    {
                        result.SetScalarValue(Encoding.UTF8.GetString(Convert.FromBase64String(inputText)));
                    }
                    catch (FormatException)
                    {
                        // Malformed Base64 yields a Value error in the result along with status
                        // 139001, instead of throwing.
                        result.SetScalarValue(ErrorTypeMethods.Value);
                        ReportStatus(argsPtr, 139001, "The input is not encoded in base 64");
                    }
                }
                else
                {
                    result.SetScalarValue(Convert.ToBase64String(Encoding.UTF8.GetBytes(inputText)));
                }
            }, argsPtr);
        }

        public static ErrorCode UrlEncode(string inputText, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                var result = new ExpressionValue(resultPtr);
                // WebUtility.UrlEncode writes spaces as "+". For example, "a b&c" becomes
                // "a+b%26c".
                result.SetScalarValue(WebUtility.UrlEncode(inputText));

            }, IntPtr.Zero);
        }

        /// <summary>
        /// Renders Markdown to HTML with the shared mdPipeline. Name/value pairs are passed into
        /// the parser context's Properties, where pipeline extensions can read them.
        /// </summary>
        public static ErrorCode MarkdownToHtml(IntPtr argsPtr, string inputText, IntPtr namesPtr, IntPtr valuesPtr, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                var result = new ExpressionValue(resultPtr);
                MarkdownParserContext context = new MarkdownParserContext();

                var names = new ExpressionValue(namesPtr);
                var values = new ExpressionValue(valuesPtr);
                // Names and values are paired cell by cell, as for HTTP headers. Cells whose name
                // is empty or not a string are skipped.
                for (int row = 0; row < names.Rows; row++)
                {
                    for (int col = 0; col < names.Cols; col++)
                    {
                        string name = (names.IsArray ? names.GetArrayCellValue(row, col) : names.ScalarValue) as string;
                        string value = (values.IsArray ? values.GetArrayCellValue(row, col) : values.ScalarValue) as string;
                        if (!string.IsNullOrEmpty(name))
                        {
                            // A missing or non-string value is stored as "". A repeated name makes
                            // Add throw on the duplicate key.
                            context.Properties.Add(name, value ?? "");
                        }
                    }
                }

                string htmlResult;
                using (var htmlWriter = new StringWriter())
                {
                    // The HTML is written into the StringWriter and read back once the render is
                    // complete.
                    Markdown.ToHtml(inputText, htmlWriter, mdPipeline, context);
                    htmlWriter.Flush();
                    htmlResult = htmlWriter.ToString();
                }

                result.SetScalarValue(htmlResult);
            }, argsPtr);
        }

        /// <summary>
        /// Fills the result with new GUIDs formatted by Guid.ToString(format). An unrecognized
        /// format makes ToString throw a FormatException.
        /// </summary>
        public static ErrorCode UniqueIdentifier(IntPtr argsPtr, string format, IntPtr resultPtr)
        {
            return Execute(() =>
            {
                var result = new ExpressionValue(resultPtr);
                if (result.IsArray)
                {
                    // For an array result only column 0 is filled, with one fresh GUID per row.
                    for (int i = 0; i < result.Rows; i++)
                    {
                        result.SetArrayCellValue(i, 0, Guid.NewGuid().ToString(format));
                    }                    
                }
                else
                {
                    result.SetScalarValue(Guid.NewGuid().ToString(format));
                }
            }, argsPtr);
        }

    }

}
