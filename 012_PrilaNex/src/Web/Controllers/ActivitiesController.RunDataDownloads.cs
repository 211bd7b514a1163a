/*
 * Hands out download tokens for files and spreadsheets tied to activities. It covers stored runs,
 * drafts and temporary UI runs, plus the output-data, analysis, error-report and diagnostics
 * workbooks. Each path first checks access, then resolves a file id or a file name, and ends in
 * FilesController.GenerateAndStoreToken, whose returned string is what the client receives. Input
 * and output files from stored runs share DownloadInputOrOutputFile, which works out where a
 * cell's file sits in the parameter's ordered entry list. Generated zip and xlsx files are written
 * under App_Data/temp, and the token is made for the bare file name there.
 */
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using OfficeOpenXml;
using CompressionLevel = System.IO.Compression.CompressionLevel;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// The runId takes one of three forms: a number for a stored run, "draft_" plus a number
        /// for a saved draft, or a GUID for a temporary run kept in user settings. Any other text
        /// falls through to the BadRequest at the end. A row of -1 means no row was chosen; for
        /// stored runs it asks for all files zipped together.
        /// </summary>
        internal static async Task<string> DownloadInputFileActualAsync(ControllerBase controller, DbContext db, bool validateRequestIP, long userId, string runId, long inputId, int row = -1, int col = -1)
        {
            if (long.TryParse(runId, out long activityRunId))
            {
                return await DownloadInputOrOutputFile<ActivityInputInfo>(controller, db, validateRequestIP, userId, activityRunId, inputId, row, col);
            }
            else if (runId.StartsWith("draft_", StringComparison.OrdinalIgnoreCase) && long.TryParse(runId.Substring("draft_".Length), out long draftId))
            {
                // In the draft branch, access is checked on the draft's activity rather than on a
                // run, since a draft has no run.
                var draft = await db.GetDraftByIdAsync(draftId);
                var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.ViewActivity", draft.ActivityId);
                if (activity == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to download input file") { MessageIsInternal = true };
                }
                var input = await db.GetActivityInputByIdAsync(inputId);
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                var runInfo = JsonConvert.DeserializeObject<RunActivityInfo>(draft.Value);
                // Every draft entry for this parameter is kept in its stored order, so list
                // positions carry meaning: a vector's rows, or the worksheet value followed by its
                // file entries.
                var draftInputs = runInfo.Inputs.Where(ri => ri.ActivityParameterId == inputId).ToList();

                if (info.RangeType == RangeType.Scalar || info.RangeType == RangeType.Vector)
                {
                    if (info.CellUsages[0] == CellValueUsage.FileId)
                    {
                        // For scalar and vector FileId inputs, the row indexes the entries
                        // directly. An entry with a null or zero FileId does not match here and
                        // ends in the BadRequest below.
                        if (row >= 0 && row < draftInputs.Count && (draftInputs[row].FileId ?? 0) != 0)
                        {
                            return await FilesController.GenerateAndStoreToken(db, draftInputs[row].FileId.Value.ToString(CultureInfo.InvariantCulture), userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                        }
                    }
                }
                // This worksheet case is taken only when the chosen column holds file ids. Other
                // worksheet columns fall to the FilePath handling in the else branch.
                if (info.RangeType == RangeType.WorkSheet && col >= 0 && col < info.CellUsages.Length && info.CellUsages[col] == CellValueUsage.FileId)
                {
                    int rows = JsonConvert.DeserializeObject<object[][]>(draftInputs[0].Value).Length;
                    // Draft inputs hold the sheet value at index 0, and file entries follow column
                    // by column over the FileId columns only. Example: 5 rows, col 2 with one
                    // earlier FileId column, row 3 gives 1*5 + 3 + 1 = 9.
                    int entryIndex = row >= 0 ? info.CellUsages.Take(col).Count(u => u == CellValueUsage.FileId) * rows + row + 1 : -1;
                    // A negative row gives -1 and, like an index past the list, skips to the
                    // BadRequest.
                    if (entryIndex >= 0 && entryIndex < draftInputs.Count && (draftInputs[entryIndex].FileId ?? 0) != 0)
                    {
                        return await FilesController.GenerateAndStoreToken(db, draftInputs[entryIndex].FileId.Value.ToString(CultureInfo.InvariantCulture), userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                    }
                }
                else if (info.RangeType == RangeType.Scalar || info.RangeType == RangeType.WorkSheet)
                {
                    // File paths are stored inline in the value JSON: a scalar holds a plain JSON
                    // string, and a worksheet holds a jagged array read as val[row][col].
                    if (info.RangeType == RangeType.Scalar)
                    {
                        if (info.CellUsages[0] == CellValueUsage.FilePath)
                        {
                            var filePath = JsonConvert.DeserializeObject<string>(draftInputs[0].Value);
                            return await FilesController.GenerateAndStoreToken(db, filePath, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                        }
                    }
                    else
                    {
                        if (col >= 0 && col < info.CellUsages.Length)
                        {
                            if (info.CellUsages[col] == CellValueUsage.FilePath)
                            {
                                var val = JsonConvert.DeserializeObject<object[][]>(draftInputs[0].Value);
                                if (row >= 0 && row < val.Length)
                                {
                                    var filePath = val[row][col] as string;
                                    return await FilesController.GenerateAndStoreToken(db, filePath, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                                }
                            }
                        }
                    }
                }

                // Reached for every draft case that matched no file, such as a Vector with
                // FilePath usage or an out-of-range row or column.
                throw new ApiException(HttpStatusCode.BadRequest, $"Could not map draftId: {draftId}, inputId: {inputId}, row: {row}, col: {col} to a file path or file id") { MessageIsInternal = true };
            }
            else if (Guid.TryParse(runId, out Guid trackingId))
            {
                // Temporary runs are looked up under the "Temp.ActivityRun" settings key, with the
                // GUID in "N" form: 32 hex digits and no hyphens.
                var runData = await db.GetUserSettingsByKeyAsync(userId, "Temp.ActivityRun", trackingId.ToString("N"));
                if (runData == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                }

                var run = JsonConvert.DeserializeObject<TempActivityUiRunResult>(runData.Value);
                // First throws if the temporary run has no input with this id.
                var input = run.Inputs.First(o => o.ActivityParameterId == inputId);
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.ParameterInfo);
                string filePath;
                if (info.RangeType == RangeType.Scalar)
                {
                    filePath = JsonConvert.DeserializeObject<string>(input.Value);
                }
                else
                {
                    // Non-scalar values are read as a rectangular JSON array, and a cell that is
                    // not a string gives a null path.
                    filePath = JsonConvert.DeserializeObject<object[,]>(input.Value)[row, col] as string;
                }
                // A null or empty path falls through to the "Bad format for runId" BadRequest
                // below.
                if (!string.IsNullOrEmpty(filePath))
                {
                    return await FilesController.GenerateAndStoreToken(db, filePath, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                }
            }

            throw new ApiException(HttpStatusCode.BadRequest, "Bad format for runId") { MessageIsInternal = true };
        }

        /// <summary>
        /// row and col are optional route segments and default to -1 when omitted.
        /// </summary>
        [Route("output/download/{runId}/{outputId}/{row?}/{col?}")]
        [HttpGet]
        public Task<string> DownloadOutputFile(string runId, long outputId, int row = -1, int col = -1)
        {
            return DownloadOutputFileActualAsync(this, db, authProvidersConfig.ValidateRequestIP, GetUserId(), runId, outputId, row, col);
        }

        /// <summary>
        /// Mirrors the input version but has no draft form. A numeric runId uses the shared
        /// stored-run path, and a GUID reads the temporary run's outputs.
        /// </summary>
        internal static async Task<string> DownloadOutputFileActualAsync(ControllerBase controller, DbContext db, bool validateRequestIP, long userId, string runId, long outputId, int row, int col)
        {
            if (long.TryParse(runId, out long activityRunId))
            {
                return await DownloadInputOrOutputFile<ActivityOutputInfo>(controller, db, validateRequestIP, userId, activityRunId, outputId, row, col);
            }
            else if (Guid.TryParse(runId, out Guid trackingId))
            {
                var runData = await db.GetUserSettingsByKeyAsync(userId, "Temp.ActivityRun", trackingId.ToString("N"));
                if (runData == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                }

                var run = JsonConvert.DeserializeObject<TempActivityUiRunResult>(runData.Value);
                var output = run.Outputs.First(o => o.ActivityParameterId == outputId);
                // Output values wrap their cells in ActivityOutputValue, so the path is read from
                // Raw at the given row and column.
                var filePath = JsonConvert.DeserializeObject<ActivityOutputValue>(output.Value).Raw[row, col] as string;
                if (!string.IsNullOrEmpty(filePath))
                {
                    return await FilesController.GenerateAndStoreToken(db, filePath, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                }
            }

            throw new ApiException(HttpStatusCode.BadRequest, "Bad format for runId") { MessageIsInternal = true };
        }

        /// <summary>
        /// T is ActivityInputInfo or ActivityOutputInfo. The typeof checks below choose the input
        /// or output queries, and T is also the type ParameterInfo is deserialized into.
        /// </summary>
        private static async Task<string> DownloadInputOrOutputFile<T>(ControllerBase controller, DbContext db, bool validateRequestIP, long userId, long runId, long parId, int row, int col) where T : ActivityParameterInfo
        {
            var run = await db.GetActivityRunOnlyAsync(runId);
            // Access is checked against the run itself through HasAccessToActivityRunAsync, either
            // via the activity or via the activity link the run came from.
            if (run == null || !await HasAccessToActivityRunAsync(controller, db, userId, run, "sk.ViewActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to view activity run") { MessageIsInternal = true };
            }

            if (row == -1) // zip all the files
            {
                // A fresh GUID names the scratch folder, so concurrent requests never share one.
                // It also becomes part of the zip name.
                var folderName = Guid.NewGuid().ToString("N");
                var folder = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", folderName);
                string parName = null;
                long netContentLength = 0;
                var tokenPrefix = string.Empty;

                Directory.CreateDirectory(folder);
                try
                {
                List<ActivityRunParameter> entries = null;
                if (typeof(T) == typeof(ActivityOutputInfo))
                {
                    // ToList<ActivityRunParameter> widens the input or output entries to their
                    // shared type, so one loop handles both.
                    entries = (await db.GetActivityRunOutputAsync(runId, parId)).ToList<ActivityRunParameter>();
                }
                else
                {
                    entries = (await db.GetActivityRunInputAsync(runId, parId)).ToList<ActivityRunParameter>();
                }
                foreach (var entry in entries)
                {
                    // The parameter name is read from the first entry only and later names the
                    // zip.
                    if (parName == null)
                    {
                        var activityParam = JsonConvert.DeserializeObject<T>(entry.ParameterInfo);
                        parName = activityParam.Name;
                    }
                    // Entries without a file, or with an empty one, are skipped but mark the token
                    // with a "<PARTIAL>" prefix. That tells the caller the archive lacks some
                    // files.
                    if (entry.FileId == null)
                    {
                        tokenPrefix = "<PARTIAL>";
                    }
                    else
                    {
                        // The stream is disposed after copying, whether or not anything was
                        // written.
                        var (stream, fileName, _, length) = await db.DownloadFileEntryAsync(entry.FileId.Value, null);
                        using (stream)
                        {
                            netContentLength += length;
                            if (length > 0)
                            {
                                // Files are written flat into the scratch folder under their own
                                // names. A later entry with the same name replaces an earlier one
                                // because of FileMode.Create.
                                using (var outStream = new FileStream(GetPathInFolder(folder, fileName), FileMode.Create))
                                {
                                    stream.CopyTo(outStream);
                                }
                            }
                            else
                            {
                                tokenPrefix = "<PARTIAL>";
                            }
                        }
                    }
                }
                // A total of zero bytes, including the case of no entries at all, means there is
                // nothing to zip.
                if (netContentLength == 0)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Nothing to download");
                }
                if (parName == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                }
                // Example: a parameter named "Sales Data-2" gives "SalesData2.<folder guid>.zip".
                // The zip goes in the temp folder's parent, not in the scratch folder, so the
                // finally block's delete leaves it in place.
                var zipFileName = CleanName(parName) + '.' + folderName + ".zip";
                var zipFile = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", zipFileName);
                // includeBaseDirectory false puts the files at the zip's root.
                ZipFile.CreateFromDirectory(folder, zipFile, CompressionLevel.Fastest, false);
                return tokenPrefix + await FilesController.GenerateAndStoreToken(db, zipFileName, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                }
                finally
                {
                    // The scratch folder is removed on success and on every exception after its
                    // creation, including the "Nothing to download" case.
                    Directory.Delete(folder, true);
                }
            }
            ActivityRunParameter runParameter = null;
            if (typeof(T) == typeof(ActivityOutputInfo))
            {
                // For a single file with col -1, the row picks the entry, as in a vector. With a
                // column given, entry 0 holds the whole value and file entries follow it.
                runParameter = await db.GetActivityRunOutputAtIndexAsync(runId, parId, col == -1 ? row : 0);
            }
            else
            {
                runParameter = await db.GetActivityRunInputAtIndexAsync(runId, parId, col == -1 ? row : 0);
            }
            if (runParameter == null)
            {
                throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
            }
            var info = JsonConvert.DeserializeObject<T>(runParameter.ParameterInfo);

            // For Scalar or Vector parameters whose cells are file ids, the fetched entry carries
            // the file itself.
            if (info.RangeType == RangeType.Scalar || info.RangeType == RangeType.Vector)
            {
                if (info.CellUsages[0] == CellValueUsage.FileId)
                {
                    if (runParameter.FileId == null)
                    {
                        throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                    }
                    else
                    {
                        return await FilesController.GenerateAndStoreToken(db, runParameter.FileId.Value.ToString(CultureInfo.InvariantCulture), userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
                    }
                }
            }

            // filePath ends up as either a stored path string or a file id as invariant-culture
            // text. Both are passed to the same token call.
            string filePath = null;
            if (typeof(T) == typeof(ActivityOutputInfo))
            {
                var val = JsonConvert.DeserializeObject<ActivityOutputValue>(runParameter.Value);
                // Output cell usages cover data columns only, so the column is shifted by
                // HeaderCols. Raw still includes the header rows and columns.
                var cellUsage = info.CellUsages[col - info.HeaderCols];
                if (cellUsage == CellValueUsage.FilePath)
                {
                    filePath = val.Raw[row, col] as string;
                }
                else if (cellUsage == CellValueUsage.FileId)
                {
                    // Example: HeaderRows 1, HeaderCols 1, 6 Raw rows (5 data rows), col 3 is data
                    // column 2; if one of data columns 0 and 1 is FileId, row 4 gives 1 + 1*5 + 3
                    // = 9.
                    var fileEntryIndex = 1 + info.CellUsages.Take(col - info.HeaderCols).Count(u => u == CellValueUsage.FileId) * (val.Raw.GetLength(0) - info.HeaderRows) + (row - info.HeaderRows);
                    runParameter = await db.GetActivityRunOutputAtIndexAsync(runId, parId, fileEntryIndex);
                    if (runParameter.FileId == null)
                    {
                        throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                    }
                    filePath = runParameter.FileId.Value.ToString(CultureInfo.InvariantCulture);
                }
            }
            else
            {
                // Inputs have no header offsets. A scalar FilePath input is a plain JSON string,
                // and a worksheet is a rectangular array indexed directly by row and column.
                if (info.RangeType == RangeType.Scalar && info.CellUsages[0] == CellValueUsage.FilePath)
                {
                    filePath = JsonConvert.DeserializeObject<string>(runParameter.Value);
                }
                else if (info.RangeType == RangeType.WorkSheet)
                {
                    var val = JsonConvert.DeserializeObject<object[,]>(runParameter.Value);
                    var cellUsage = info.CellUsages[col];
                    if (cellUsage == CellValueUsage.FilePath)
                    {
                        filePath = val[row, col] as string;
                    }
                    else if (cellUsage == CellValueUsage.FileId)
                    {
                        // Same layout as the draft case: entry 0 is the sheet, and file ids follow
                        // column by column over the FileId columns. Example: 4 rows, one earlier
                        // FileId column, row 2 gives 1 + 4 + 2 = 7.
                        var fileEntryIndex = 1 + info.CellUsages.Take(col).Count(u => u == CellValueUsage.FileId) * val.GetLength(0) + row;
                        runParameter = await db.GetActivityRunInputAtIndexAsync(runId, parId, fileEntryIndex);
                        if (runParameter.FileId == null)
                        {
                            throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
                        }
                        filePath = runParameter.FileId.Value.ToString(CultureInfo.InvariantCulture);
                    }
                }
            }
            // An empty path, or a usage that is neither FilePath nor FileId, ends in NotFound.
            if (!string.IsNullOrEmpty(filePath))
            {
                return await FilesController.GenerateAndStoreToken(db, filePath, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
            }

            throw new ApiException(HttpStatusCode.NotFound, "The requested data was not found");
        }
        /// <summary>
        /// Keeps only ASCII letters, digits and underscore. Example: "Q1 Results (v2)" becomes
        /// "Q1Resultsv2". The result can be empty, which leaves the generated name starting with
        /// the dot.
        /// </summary>
        private static string CleanName(string name)
        {
            return Regex.Replace(name, "[^a-zA-Z0-9_]", "");
        }

        /// <summary>
        /// Resolves a downloaded file's name to a path directly inside the folder, or throws
        /// BadRequest.
        /// </summary>
        private static string GetPathInFolder(string folder, string fileName)
        {
            // Trailing separators are trimmed so the comparison below matches
            // Path.GetDirectoryName, which returns no trailing separator.
            var baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(baseFolder, Path.GetFileName(fileName)));
            // Path.GetFileName already drops directory parts, for example "sub/x.csv" becomes
            // "x.csv". This check also rejects names such as "..", whose resolved directory is not
            // the folder itself.
            if (!string.Equals(Path.GetDirectoryName(fullPath), baseFolder, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid file name");
            }
            return fullPath;
        }

        /// <summary>
        /// Exports one non-file output value as an xlsx workbook, limited to the rows the client's
        /// transform keeps.
        /// </summary>
        [Route("outputdata/download/{runId}/{outputId}")]
        [HttpPost]
        public async Task<string> DownloadOutputData(long runId, long outputId, ActivityOutputTransform transform)
        {
            var userId = GetUserId();

            var run = await db.GetActivityRunOnlyAsync(runId);
            if (run == null || !await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download output data for activity failed") { MessageIsInternal = true };
            }
            // Entry 0 holds the output's value. An entry carrying a FileId is a file output, so it
            // is answered with NotFound.
            var output = await db.GetActivityRunOutputAtIndexAsync(runId, outputId, 0);
            if (
                output == null
                || output.FileId != null)
            {
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
            }
            var value = JsonConvert.DeserializeObject<ActivityOutputValue>(output.Value);
            var info = JsonConvert.DeserializeObject<ActivityOutputInfo>(output.ParameterInfo);

            // FilteredRowIndices counts data rows only; ProcessWorkbook adds the header rows back.
            var workBookName = ProcessWorkbook(value, info, transform.FilteredRowIndices);

            return await FilesController.GenerateAndStoreToken(db, workBookName, GetUserId(), db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        /// <summary>
        /// Builds a workbook from grid data sent by the client. Only view access to the activity is
        /// required, because no run is involved.
        /// </summary>
        [Route("analysis/download/{activityId}/")]
        [HttpPost]
        public async Task<string> DownloadAnalysisReport(long activityId, GridData gridData)
        {
            var userId = GetUserId();
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", activityId);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download analysis failed") { MessageIsInternal = true };
            }

            var workBookName = ProcessAnalysisBook(gridData, activity.Name);

            return await FilesController.GenerateAndStoreToken(db, workBookName, GetUserId(), db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        /// <summary>
        /// Gives a workbook of the run's log entries, after the same two-step check: an unknown run
        /// is BadRequest, and a known run without access is Forbidden.
        /// </summary>
        [Route("download/errorreport/{runId}")]
        [HttpGet]
        public async Task<string> DownloadErrorReport(long runId)
        {
            var userId = GetUserId();
            var run = await db.GetActivityRunAsync(runId, null, true);
            if (run == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }
            if (!await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download errors of activity run failed") { MessageIsInternal = true };
            }

            var workBookName = ProcessErrorsBook(run.Id.ToString(), run.LogEntries);

            return await FilesController.GenerateAndStoreToken(db, workBookName, GetUserId(), db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        [Route("download/diagnostics/{runId}")]
        [HttpGet]
        public async Task<string> DownloadDiagnostics(long runId)
        {
            var userId = GetUserId();
            var run = await db.GetActivityRunAsync(runId, null, true);
            if (run == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }
            // Diagnostics need the "sk.ViewActivityFile" right, not the "sk.ViewActivity" right
            // the other downloads check.
            if (!await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivityFile"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download diagnostics for activity run failed") { MessageIsInternal = true };
            }

            // Json.NET returns null for empty text, so a run with no Info yields a blank
            // ActivityRunInfo and then the "No diagnostics found" error.
            var info = JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info ?? "") ?? new ActivityRunInfo();
            if (!info.DiagnosticsFileId.HasValue)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "No diagnostics found");
            }

            return await FilesController.GenerateAndStoreToken(db, info.DiagnosticsFileId.Value.ToString(CultureInfo.InvariantCulture), GetUserId(), db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        private async Task<bool> HasAccessToActivityRunAsync(long userId, ActivityRun run, string right)
        {
            return await HasAccessToActivityRunAsync(this, db, userId, run, right);
        }

        /// <summary>
        /// Access holds if the user has the given right on the run's activity, or if the run came
        /// through an activity link the user holds "sk.RunActivityLink" on. The link query runs
        /// only when the activity check fails.
        /// </summary>
        internal static async Task<bool> HasAccessToActivityRunAsync(ControllerBase controller, DbContext db, long userId, ActivityRun run, string right)
        {
            return await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, right, run.ActivityId) != null
                        || (run.ActivityLinkId.HasValue && await db.GetActivityLinkWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivityLink", run.ActivityLinkId.Value) != null);
        }

        /// <summary>
        /// Turns a cell from a JSON value into what EPPlus should store. Excel error texts become
        /// ExcelErrorValue constants so the cell shows as an error, not text.
        /// </summary>
        public object EPPlusValue(object val)
        {
            if (val is string)
            {
                switch ((string)val)
                {
                    // "#N/A" is written as an empty cell rather than an error value.
                    case "#N/A":
                        val = null;
                        break;
                    case "#DIV/0!":
                        val = ExcelErrorValue.Div0;
                        break;
                    case "#VALUE!":
                        val = ExcelErrorValue.Value;
                        break;
                    case "#REF!":
                        val = ExcelErrorValue.Ref;
                        break;
                    case "#NAME?":
                        val = ExcelErrorValue.Name;
                        break;
                    case "#NUM!":
                        val = ExcelErrorValue.Num;
                        break;
                    case "#NULL!":
                        val = ExcelErrorValue.Null;
                        break;
                    case "#GETTING_DATA":
                        val = ExcelErrorValue.GettingData;
                        break;
                }
            }
            else if (val is long)
            {
                // Json.NET yields whole numbers as long when reading into object. They are written
                // as double, the numeric type Excel cells hold.
                return (double)(long)val;
            }

            return val;
        }

        /// <summary>
        /// Writes Raw into a single "Sheet1" under App_Data/temp and returns only the file name,
        /// which is what the token is made for. filteredRowInds are data-row indices; null means
        /// export all rows.
        /// </summary>
        public string ProcessWorkbook(ActivityOutputValue values, ActivityParameterInfo info, int[] filteredRowInds)
        {
            var folder = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp");
            Directory.CreateDirectory(folder);

            // Names follow the zip pattern: cleaned parameter name, a GUID for uniqueness, and
            // ".xlsx".
            var name = CleanName(info.Name) + '.' + Guid.NewGuid().ToString("N") + ".xlsx";
            var newFile = new FileInfo(Path.Combine(folder, name));
            using (var package = new ExcelPackage(newFile, folder))
            {
                var raw = values.Raw;
                if (filteredRowInds == null)
                {
                    // With no filter, every row is exported.
                    filteredRowInds = Enumerable.Range(0, raw.GetLength(0)).ToArray();
                }
                else
                {
                    // Header rows are always kept, and filter indices are shifted past them.
                    // Example: HeaderRows 2 and filter [0, 3] give rows [0, 1, 2, 5].
                    filteredRowInds = Enumerable.Range(0, info.HeaderRows).Concat(filteredRowInds.Select(r => r + info.HeaderRows)).ToArray();
                }
                // Rows are written one after another from sheet row 1, so filtered-out rows leave
                // no gaps. Columns keep their positions.
                var sheet = package.Workbook.Worksheets.Add("Sheet1");
                var newR = -1;
                foreach (var r in filteredRowInds)
                {
                    newR++;
                    for (int c = 0; c < raw.GetLength(1); c++)
                    {
                        // EPPlus cells are 1-based, hence the +1 on both indices.
                        var cell = sheet.Cells[newR + 1, c + 1];
                        object val = EPPlusValue(raw[r, c]);
                        cell.Value = val;
                        if (r >= info.HeaderRows && c >= info.HeaderCols)
                        {
                            // A worksheet range takes usage per data column, a record range per
                            // data row, and any other range uses its single usage.
                            var cellUsage = info.RangeType == RangeType.WorkSheet ? info.CellUsages[c - info.HeaderCols] : info.RangeType == RangeType.Record ? info.CellUsages[r - info.HeaderRows] : info.CellUsages[0];
                            if (cellUsage == CellValueUsage.DateTime)
                            {
                                cell.Style.Numberformat.Format = "dd/mmm/yyyy";
                            }
                        }
                    }
                }
                package.Save();
            }
            // Only the name is returned; the caller resolves it against App_Data/temp when
            // generating the token.
            return name;
        }
    }
}
