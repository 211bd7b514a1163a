/*
 * Locates a sample template inside a processed PDF page, moves files to and from Amazon S3 or
 * Azure Blob storage, and runs SQL through the application's connection provider.
 * GetAccurateTemplateLocation reads the sample words and Config.json from the config folder and
 * the page words from the temp folder. It matches the line baselines of the template against a
 * padded box around a candidate point, then records a start or end point or hands off to GetTable.
 * The cloud entry points pass a scheme prefix to shared routines, which pick a storage client by
 * the key after the scheme. The SQL helpers check cancellation first, run commands with no timeout
 * and tie each command's release to its command or reader.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

using Npgsql;

using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using System.Dynamic;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.net
{
    internal static partial class DataFunctions
    {
        public static Matches GetAccurateTemplateLocation(PdfImagePoint point, string configFilePath, int pageNo, string tempFolder, bool isStartTemplate = true)
        {
            // Every exception is swallowed and ends in the final return null. A missing JSON file,
            // a template page number past the sample pages or a pageNo outside the temp pages all
            // look the same to the caller as finding no match.
            try
            {
                PDFData wordsJson;
                using (StreamReader r = new StreamReader(Path.Combine(configFilePath, "Words.json")))
                {
                    string json = r.ReadToEnd();
                    wordsJson = JsonConvert.DeserializeObject<PDFData>(json);
                }

                Config configJson;
                using (StreamReader r = new StreamReader(Path.Combine(configFilePath, "Config.json")))
                {
                    string json = r.ReadToEnd();
                    configJson = JsonConvert.DeserializeObject<Config>(json);
                }

                PDFData tempWordsJson;
                using (StreamReader r = new StreamReader(Path.Combine(tempFolder, "Words.json")))
                {
                    string json = r.ReadToEnd();
                    tempWordsJson = JsonConvert.DeserializeObject<PDFData>(json);
                }

                var detectedTables = new Matches();
                // One slot per page of the processed document, indexed by pageNo - 1. Slots stay
                // null except the one for the page where a match is accepted.
                detectedTables.Pages = new MatchesInPage[tempWordsJson.Pages.Length];

                // The start template is Template1 and the end template is Template2. Both
                // locations come from the same sample words and config.
                Template template = isStartTemplate ? configJson.Template1 : configJson.Template2;

                // Only the template's Area is copied into the Template passed here, and its
                // top-left corner is passed as the reference point. The call at 113 passes the
                // full Template1 instead.
                List<WordDetails> templateWords = GetDataInTemplateArea(wordsJson.Pages[template.PageNumber - 1], new Template()
                {
                    Area = template.Area
                }, configJson.Width, configJson.Height, new PdfImagePoint() { X = template.Area.X, Y = template.Area.Y });
                //get unique baseline values
                List<double> baselinesInSampleTemplate = templateWords.Select(x => x.Baseline).Distinct().OrderBy(x => x).ToList();


                // The search box is the template rectangle padded by 5 units on every side around
                // the candidate point. Example: point (100, 200) with a 50×20 template gives X 95,
                // Y 195, Width 60, Height 30.
                Template maskedAreaTemplateTemplate = new Template()
                {
                    Area = new PdfImageRect() { X = point.X - 5, Y = point.Y - 5, Width = template.Area.Width + 10, Height = template.Area.Height + 10 }
                };
                //get unique baseline values
                var matchTemplateWords = GetDataInTemplateArea(tempWordsJson.Pages[pageNo - 1], maskedAreaTemplateTemplate, configJson.Width, configJson.Height, new PdfImagePoint() { X = maskedAreaTemplateTemplate.Area.X, Y = maskedAreaTemplateTemplate.Area.Y });
                // These are the distinct baselines of the words found in the padded box, sorted in
                // ascending order.
                List<double> baselinesInMatchingTemplate = matchTemplateWords.Select(x => x.Baseline).Distinct().OrderBy(x => x).ToList();

                // A template area with no words has no baselines, so nothing is matched and the
                // method returns null.
                if (baselinesInSampleTemplate.Count() > 0)
                {
                    // Each candidate baseline is tried as the partner of the lowest sample
                    // baseline, and diff is the vertical offset that implies. Example: sample
                    // baselines 10, 22, 34 against candidate 15, 27, 39 give diff 5, and 10+5,
                    // 22+5 and 34+5 all find a candidate within 2. If 39 were missing, the loop
                    // would break at 34 and try the next candidate.
                    foreach (var baseline in baselinesInMatchingTemplate)
                    {
                        var diff = baseline - baselinesInSampleTemplate.First();
                        for (int i = 0; i < baselinesInSampleTemplate.Count(); i++)
                        {
                            // A sample baseline counts as present when some candidate baseline
                            // lies within 2 units of it after the shift. One missing line rejects
                            // this offset.
                            if (baselinesInMatchingTemplate.FindIndex(b => Math.Abs(baselinesInSampleTemplate[i] + diff - b) < 2) == -1)
                                break;
                            // Reaching the last index means every sample baseline found a partner.
                            if (i == baselinesInSampleTemplate.Count() - 1)
                            {
                                // Both finds succeed, because each baseline came from its own word
                                // list. Find returns the first word in list order on that line, so
                                // the horizontal alignment depends on the order
                                // GetDataInTemplateArea returns words in.
                                var firstMatchedWordInSample = templateWords.Find(w => Math.Abs(w.Baseline - baselinesInSampleTemplate.First()) < 2);
                                var firstMatchedWordInMatching = matchTemplateWords.Find(w => Math.Abs(w.Baseline - baseline) < 2);
                                // The padded origin is shifted by the horizontal and vertical
                                // distance between the two matched words. Example: point.X 100,
                                // matching Left 12 and sample Left 8 give 100 - 5 + 4 = 99.
                                int newMaskStartX = (int)(point.X - 5 + firstMatchedWordInMatching.Left - firstMatchedWordInSample.Left);
                                int newMaskStartY = (int)(point.Y - 5 + firstMatchedWordInMatching.Baseline - firstMatchedWordInSample.Baseline);

                                // Only the X correction is limited to 5 units. Y is not checked.
                                // When the check fails, the outer loop moves on to the next
                                // candidate baseline.
                                if (Math.Abs(newMaskStartX - point.X) <= 5)
                                {
                                    var p = new PdfImagePoint() { X = newMaskStartX, Y = newMaskStartY };

                                    if (isStartTemplate)
                                    {
                                        // In Fixed mode only the start point is recorded. Any
                                        // other mode builds the table from the start point through
                                        // GetTable.
                                        if (configJson.Mode == "Fixed")
                                        {
                                            if (detectedTables.Pages[pageNo - 1] == null)
                                                detectedTables.Pages[pageNo - 1] = new MatchesInPage();
                                            detectedTables.Pages[pageNo - 1].StartPoints.Add(p);
                                        }
                                        else
                                        {
                                            // These are the rectangles of the start template's
                                            // variables. End template variables are collected only
                                            // when the table ends on the end template; otherwise
                                            // they stay an empty list.
                                            var existingPdfRectf =
                                                    configJson.Template1.Variables.Select(a => a.Area).ToList();
                                            List<PdfImageRect> existingPdfRectfEnd = new List<PdfImageRect>();
                                            if (configJson.EndsOnEndTemplate.IsEnd)
                                            {
                                                existingPdfRectfEnd =
                                                    configJson.Template2.Variables.Select(a => a.Area).ToList();
                                            }


                                            var startTemplateWords = GetDataInTemplateArea(wordsJson.Pages[configJson.Template1.PageNumber - 1], configJson.Template1, configJson.Width, configJson.Height, new PdfImagePoint() { X = configJson.Template1.Area.X, Y = configJson.Template1.Area.Y });
                                            var endTemplateWords = new List<WordDetails>();
                                            if (configJson.EndsOnEndTemplate.IsEnd)
                                                endTemplateWords = GetDataInTemplateArea(wordsJson.Pages[configJson.Template2.PageNumber - 1], configJson.Template2, configJson.Width, configJson.Height, new PdfImagePoint() { X = configJson.Template2.Area.X, Y = configJson.Template2.Area.Y });

                                            // Separator line data is loaded from the temp folder's
                                            // lines.json only when the config asks for horizontal
                                            // separator lines. Otherwise GetTable receives null.
                                            PDFData linesWordsJson = null;
                                            if (configJson.UseHorizontalSeparatorLines)
                                            {
                                                using (StreamReader r = new StreamReader(Path.Combine(tempFolder, "lines.json")))
                                                {
                                                    string json = r.ReadToEnd();
                                                    linesWordsJson = JsonConvert.DeserializeObject<PDFData>(json);
                                                }
                                            }

                                            // GetTable fills detectedTables through the ref
                                            // parameter. It is given the total page count of the
                                            // processed document along with the current page.
                                            GetTable(
                                                p,
                                                configFilePath,
                                                tempFolder,
                                                configJson,
                                                tempWordsJson,
                                                startTemplateWords,
                                                endTemplateWords,
                                                existingPdfRectf,
                                                existingPdfRectfEnd,
                                                linesWordsJson,
                                                pageNo,
                                                tempWordsJson.Pages.Count(),
                                                ref detectedTables);
                                            // If GetTable recorded nothing for this page, the slot
                                            // is replaced by a fresh entry holding only the start
                                            // point, so a start match is still reported.
                                            if (detectedTables.Pages[pageNo - 1] == null || detectedTables.Pages[pageNo - 1].StartPoints.Count == 0)
                                            {
                                                detectedTables.Pages[pageNo - 1] = new MatchesInPage();
                                                detectedTables.Pages[pageNo - 1].StartPoints.Add(p);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // An end template match is stored as an end point instead
                                        // of a start point.
                                        if (detectedTables.Pages[pageNo - 1] == null)
                                            detectedTables.Pages[pageNo - 1] = new MatchesInPage();
                                        detectedTables.Pages[pageNo - 1].EndPoints.Add(p);
                                    }
                                    // The first accepted alignment wins, and any later baselines
                                    // are not examined.
                                    return detectedTables;
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Null is returned both when no alignment passes and when anything above threw.
            return null;
        }

        /// <summary>
        /// Any message containing "cancel" in any letter case counts, so "Operation was canceled"
        /// and "Cancelled by user" both return true.
        /// </summary>
        private static bool IsCanceled(Exception exception)
        {
            return exception.Message.IndexOf("Cancel", StringComparison.InvariantCultureIgnoreCase) >= 0;
        }

        /// <summary>
        /// amazon s3 file upload/download
        /// call from IntegrationLayer
        /// </summary>
        /// <param name="s3Path"></param>
        /// <param name="filePath"></param>
        /// <param name="upload"></param>
        /// <returns></returns>
        public static ErrorCode AmazonS3FileTransfer(
            string s3Path,
            string filePath,
            int upload,
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            // Any nonzero upload flag means upload, and zero means download. The error text and
            // status go back through Execute's out parameters.
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () => CloudFileTransferActual("s3://", s3Path, filePath, upload != 0));
        }

        public static ErrorCode AzureBlobTransfer(
            string azurePath,
            string filePath,
            int upload,
            out IntPtr errorMsgPtr,
            out int errorMsgLength,
            out int statusCode)
        {
            return Execute(out errorMsgPtr, out errorMsgLength, out statusCode, () => CloudFileTransferActual("azureblob://", azurePath, filePath, upload != 0));
        }

        public static void CloudFileTransferActual(string scheme, string cloudPath, string filePath, bool upload)
        {
            string key, cloudFilePath;
            // The scheme prefix is removed, and the rest is split into the config key naming the
            // storage connection and the object path inside it.
            cloudPath.Substring(scheme.Length).SplitByFirst('/', out key, out cloudFilePath);
            IBlobStorageClient client = null;
            // Only the two known schemes select a client. Any other scheme, like an unknown key,
            // leaves client null and ends in error -16001.
            if (scheme == "s3://")
                client = ConnectionProvider.GetAmazonS3Client(key);
            else
            if (scheme == "azureblob://")
                client = ConnectionProvider.GetAzureBlobStorageClient(key);

            if (client == null)
                throw new FunctionStatusException(
                        -16001,
                        $"The key {key} was not found in the {scheme} config file",
                        ErrorType.NA);

            if (upload)
            {
                // On upload the local file is streamed into the blob at the object path.
                using (var fileStream = File.OpenRead(filePath))
                    client.WriteBlob(cloudFilePath, fileStream);
            }
            else
            {
                using (var stream = client.ReadBlob(cloudFilePath))
                {
                    // When the store returns no stream, the download ends quietly. No local file
                    // is created or changed.
                    if (stream == null)
                    {
                        return;
                    }
                    // FileMode.Create truncates an existing local file before the blob content is
                    // copied in.
                    using (var file = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                    {
                        stream.CopyTo(file);
                    }
                }
            }
        }

        /// <summary>
        /// Get all the files in an S3 directory
        /// call from IntegrationLayer
        /// </summary>
        /// <param name="directoryPath"></param>
        /// <param name="pattern"></param>
        /// <param name="recursive"></param>
        /// <returns></returns>
        public static ErrorCode AmazonS3GetAllFiles(IntPtr argsPtr, IntPtr details, string directoryPath, string pattern, int recursive)
        {
            // The native array handle is wrapped so matching files can be appended to it as rows.
            ExpressionValue fileDetails = new ExpressionValue(details);
            return Execute(() => CloudStorageGetAllFilesActual("s3://", fileDetails, directoryPath, pattern, recursive), argsPtr);

        }

        public static ErrorCode AzureStorageGetAllFiles(IntPtr argsPtr, IntPtr details, string directoryPath, string pattern, int recursive)
        {
            ExpressionValue fileDetails = new ExpressionValue(details);
            return Execute(() => CloudStorageGetAllFilesActual("azureblob://", fileDetails, directoryPath, pattern, recursive), argsPtr);

        }

        public static void CloudStorageGetAllFilesActual(string scheme, ExpressionValue fileDetails, string directoryPath, string pattern, int recursive)
        {
            string key, directory;
            // As in the transfer routine, the first path segment after the scheme is the config
            // key and the remainder is the directory to list.
            directoryPath.Substring(scheme.Length).SplitByFirst('/', out key, out directory);
            IBlobStorageClient client = null;
            if (scheme == "s3://")
                client = ConnectionProvider.GetAmazonS3Client(key);
            else
            if (scheme == "azureblob://")
                client = ConnectionProvider.GetAzureBlobStorageClient(key);

            if (client == null)
                throw new FunctionStatusException(
                        -16001, 
                        $"The key {key} was not found in {scheme} config",
                        ErrorType.NA);

            // A non-empty directory gets a trailing slash, so "data" becomes "data/" and is listed
            // as a folder prefix. An empty directory stays empty.
            if (directory.Length > 0 && !directory.EndsWith("/"))
            {
                directory += "/";
            }

            var files = client.GetAllFiles(directory, recursive != 0);

            // The caller's pattern is turned into a regular expression by the storage-specific
            // GetRegex. An unknown scheme never reaches this point, because the null client check
            // has already thrown.
            string amazonPattern = string.Empty;

            if(scheme == "s3://")
                amazonPattern = AmazonS3BlobStorage.GetRegex(pattern);
            else
            if (scheme == "azureblob://")
                amazonPattern = AzureBlobStorage.GetRegex(pattern);

            // matchCount is the row being written. It advances only on matches, so skipped files
            // leave no gaps; AppendRow adds one row per match.
            int matchCount = 0;
            for (var i = 0; i < files.Count; i++)
            {
                // The regex is tested against the file name only, not its full path.
                if (Regex.IsMatch(files[i].Name, amazonPattern))
                {
                    fileDetails.AppendRow();
                    //name is in first column
                    fileDetails.SetArrayCellValue(matchCount, 0, files[i].Name);
                    //fullpath in second column
                    fileDetails.SetArrayCellValue(matchCount, 1, scheme + string.Join("/", key, files[i].FullPath));
                    //creation date in third column
                    fileDetails.SetArrayCellValue(matchCount, 2, files[i].CreationDate.ToOADate());
                    //size in fourth column
                    fileDetails.SetArrayCellValue(matchCount, 3, files[i].Size);
                    // last modified in fifth column
                    fileDetails.SetArrayCellValue(matchCount, 4, files[i].LastModified.ToOADate());
                    matchCount++;
                }
            }
        }


        internal static void ExecuteSqlCommand(
            string sql,
            IntPtr argsPtr,
            ScopedDbConnection connection)
        {
            // Cancellation is checked, and progress reported, before any SQL is sent.
            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
            var cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            // A timeout of 0 lets the command run with no time limit.
            cmd.CommandTimeout = 0;
            // The scope from UseCommand is released as soon as the statement finishes or throws.
            using (ConnectionProvider.UseCommand(cmd))
            {
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs a query and returns the reader together with the command's release scope. The
        /// caller must dispose the returned wrapper to release both.
        /// </summary>
        private static DataReaderWrapper ExecuteSqlQuery(
            string sql,
            IntPtr argsPtr,
            IDbConnection connection,
            IDbTransaction transaction,
            CommandBehavior behavior = CommandBehavior.Default)
        {
            PrilaNexNative._checkCancellationAndReportProgress(argsPtr);
            var cmd = connection.CreateCommand();
            cmd.Transaction = transaction;
            cmd.CommandText = sql;
            cmd.CommandTimeout = 0;
            var releaser = ConnectionProvider.UseCommand(cmd);
            // released stays true only if ExecuteReader throws. In that case the finally block
            // disposes the release scope here, because no wrapper will own it.
            bool released = true;
            IDataReader reader;
            try
            {
                reader = cmd.ExecuteReader(behavior);
                released = false;
            }
            finally
            {
                if (released)
                {
                    releaser.Dispose();
                }
            }
            return new DataFunctions.DataReaderWrapper(reader, releaser);
        }

        /// <summary>
        /// The details array lists the requested field names in its first column. The result
        /// becomes a single row whose columns follow that order. Example: details "email", "id" put
        /// the Email value in column 0 and the id in column 1. Unrecognised names leave their
        /// column unset, and for a repeated name only the last row receives the value.
        /// </summary>
        public static ErrorCode GetCurrentUser(
            IntPtr argsPtr,
            IntPtr DetailsPtr,
            IntPtr resultPtr,
            out int errorCode,
            out IntPtr errorMsgPtr,
            out int errorMsgLength)
        {
            int localErrorCode = 0;
            string error = null;
            ExpressionValue result = new ExpressionValue(resultPtr);
            errorCode = 0;
            var rc = Execute(out errorMsgPtr, out errorMsgLength, out errorCode, () =>
            {
                ExpressionValue details = new ExpressionValue(DetailsPtr);

                int idRow = -1;
                int usernameRow = -1;
                int first_name = -1;
                int middle_name = -1;
                int last_name = -1;
                int Email = -1;

                for (var i = 0; i < details.Rows; ++i)
                {
                    string key = (string)details.GetArrayCellValue(i, 0);
                    if (key.EqualsI("id"))
                        idRow = i;
                    else if (key.EqualsI("username"))
                        usernameRow = i;
                    else if (key.EqualsI("firstname"))
                        first_name = i;
                    else if (key.EqualsI("middlename"))
                        middle_name = i;
                    else if (key.EqualsI("lastname"))
                        last_name = i;
                    else if (key.EqualsI("email"))
                        Email = i;
                }

                try
                {
                    var connection = ConnectionProvider.GetConnection("Application", "", true);
                    // The query always reads the user with Id 1, not a user derived from any
                    // argument.
                    using (var reader = ExecuteSqlQuery(
                        "select * from \"sk\".\"Users\" where \"Id\" = 1",
                        argsPtr,
                        connection.Connection,
                        connection.Transaction,
                        System.Data.CommandBehavior.SingleRow))
                    {
                        var r = reader.Reader;

                        // With SingleRow at most one row is read. The result is turned into a 1×N
                        // array only when a row exists; otherwise it stays scalar and is set to NA
                        // after Execute.
                        while (r.Read())
                        {
                            result.ConvertToArray(1, details.Rows, false, false);

                            if (idRow >= 0)
                                result.SetArrayCellValue(0, idRow, Convert.ToDouble(r["id"], CultureInfo.InvariantCulture));

                            if (usernameRow >= 0)
                                result.SetArrayCellValue(0, usernameRow, Convert.ToString(r["UserName"], CultureInfo.InvariantCulture));

                            if (first_name >= 0)
                                result.SetArrayCellValue(0, first_name, Convert.ToString(r["FirstName"], CultureInfo.InvariantCulture));

                            if (middle_name >= 0)
                                result.SetArrayCellValue(0, middle_name, Convert.ToString(r["MiddleName"], CultureInfo.InvariantCulture));

                            if (last_name >= 0)
                                result.SetArrayCellValue(0, last_name, Convert.ToString(r["LastName"], CultureInfo.InvariantCulture));

                            if (Email >= 0)
                                result.SetArrayCellValue(0, Email, Convert.ToString(r["Email"], CultureInfo.InvariantCulture));
                        }
                    }

                }
                catch (Exception exc) when (!(exc is NativeException))
                {
                    // A cancellation message lets the native side act on the cancellation before
                    // the failure is recorded.
                    if (IsCanceled(exc))
                        PrilaNexNative._checkCancellationAndReportProgress(argsPtr);

                    error = "The user details could not be fetched.\r\n" + exc.Message;
                    localErrorCode = -113005;
                }

                ErrorType.Blank.ToErrorWrapper();
                ErrorType.NA.ToErrorWrapper();
            });

            // The local failure text replaces the error outputs only when Execute reported
            // success.
            if (rc == ErrorCode.Success && error != null)
                error.SendToNative(out errorMsgPtr, out errorMsgLength);

            if (result.IsArray == false)
                result.SetScalarValue(ErrorType.NA.ToErrorWrapper());

            // The status written by Execute is always replaced by the local code, which is 0 on
            // success or -113005 when the query failed.
            errorCode = localErrorCode;
            return rc;
        }

        public static ErrorCode GetConnectionType(
            string name,
            string connectionString,
            out int type)
        {
            // Changes that GetConnectionType makes to name or connectionString through ref are
            // dropped, because they are local copies. An unresolved connection gives type -1, and
            // the call still reports success.
            var result = ConnectionProvider.GetConnectionType(ref name, ref connectionString, out var dbType);
            type = result ? (int)dbType : -1;
            return ErrorCode.Success;
        }

        public static ErrorCode QueryDatabase(
            IntPtr argsPtr,
            string connectionType,
            string connectionStr,
            string queryType,
            string query,
            string source,
            IntPtr parameterValues,
            IntPtr parameterNames,
            IntPtr tableColMapping,
            IntPtr chosenHeadersPtr,
            IntPtr resultPtr,
            out IntPtr errorMsgPtr,
            out int errorMsgLength)
        {
            errorMsgPtr = IntPtr.Zero;
            errorMsgLength = 0;
            try
            {
                // Each native handle is wrapped as an ExpressionValue, except the column mapping
                // and chosen headers, which are passed through as raw pointers.
                if (QueryDatabaseActual(
                        argsPtr,
                        connectionType, 
                        connectionStr, 
                        queryType, 
                        query,
                        new ExpressionValue(parameterValues),
                        new ExpressionValue(parameterNames),
                        tableColMapping,
                        chosenHeadersPtr,
                        false,
                        new ExpressionValue(resultPtr),
                        out string error,
                        true,
                        source))
                {
                    return ErrorCode.Success;
                }
                else
                {
                    // The message is copied to COM task memory as UTF-16, and its length counts
                    // characters. The receiver is responsible for freeing it with CoTaskMemFree.
                    errorMsgPtr = Marshal.StringToCoTaskMemUni(error);
                    errorMsgLength = error.Length;
                    return ErrorCode.QueryDatabaseException;
                }
            }
            catch (NativeException)
            {
                return ErrorCode.NativeException;
            }
        }

        /// <summary>
        /// The DbType follows the runtime type of the value: double, bool, string or ErrorWrapper.
        /// Any other type keeps whatever DbType the parameter already had. The value must be
        /// non-null, because GetType is called on it.
        /// </summary>
        static void SetParameterValue(IDbDataParameter param, object value)
        {
            param.Value = value;
            Type valueType = param.Value.GetType();
            if (valueType == typeof(double))
                param.DbType = DbType.Double;
            else if (valueType == typeof(bool))
                param.DbType = DbType.Boolean;
            else if (valueType == typeof(string))
            {
                // A string that exactly matches one of DateFormats is sent as a local DateTime.
                // Every other string is sent as text.
                if (DateTime.TryParseExact((string)param.Value, DateFormats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var parsedDate))
                {
                    param.DbType = DbType.DateTime;
                    param.Value = parsedDate;
                }
                else
                    param.DbType = DbType.String;
            }
            else if (valueType == typeof(ErrorWrapper))
            {
                var errorType = (param.Value as ErrorWrapper).ToErrorType();
                // A blank cell becomes a database NULL typed as string. Any other error value,
                // such as NA, makes the call throw with the error's display text.
                if (errorType == ErrorType.Blank)
                {
                    param.DbType = DbType.String;
                    param.Value = DBNull.Value;
                }
                else
                    throw new InvalidOperationException($"Value for {param.ParameterName} should not be {CellValueFormatter.ErrorToString(errorType)}");
            }
        }

        /// <summary>
        /// Only the first column of each row is read. For the "number" type, non-double cells are
        /// skipped; for any other type, non-string cells are skipped. The returned array can
        /// therefore be shorter than the row count. Example: cells 1, "x", 3 give [1, 3] for
        /// "number" and ["x"] otherwise.
        /// </summary>
        static Array CreateListParameterArray(DbColumnInfo inputCol, ExpressionValue array)
        {
            if (inputCol.Type.EqualsI("number"))
            {
                var valueList = new List<double>();
                for (var i = 0; i < array.Rows; i++)
                {
                    var value = array.GetArrayCellValue(i, 0);
                    if (value is double)
                    {
                        var number = (double)value;
                        valueList.Add(number);
                    }
                }
                return valueList.ToArray();
            }
            else
            {
                var valueList = new List<string>();
                for (var i = 0; i < array.Rows; i++)
                {
                    if (!(array.GetArrayCellValue(i, 0) is string str))
                        continue;
                    valueList.Add(str);
                }
                return valueList.ToArray();
            }
        }
    }
}
