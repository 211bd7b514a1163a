/*
 * Serves HTTP endpoints for activity runs. They report a run's status along with the rights and
 * file names its viewer needs, list the pending runs the user can see, and cancel runs. Runs of
 * type ExternalApp are cancelled by an HTTP call to their configured application; all other runs
 * go through the runners. Two endpoints copy run files into a fresh folder under App_Data/temp,
 * zip that folder beside it, delete the folder, and return a token from FilesController for
 * fetching the zip. Every action works through the controller's shared db context and checks an
 * "sk.*" right on the activity before doing anything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using System.Net.Http.Formatting;
using OfficeOpenXml;
using CompressionLevel = System.IO.Compression.CompressionLevel;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Utils;
namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Builds a file-id-to-name map for inputs whose cells hold ExternalFile ids, using a
        /// single batched database lookup at the end. If an input's ParameterInfo can't be parsed,
        /// the error is logged and that input is skipped. A value that fails to parse is dropped
        /// silently, so one bad input never fails the status call. Ids the database doesn't find
        /// are simply absent from the map.
        /// </summary>
        static Dictionary<string, string> GetStoredFileNames(DbContext db, IList<ActivityRunInput> inputs)
        {
            var fileIds = new List<string>();
            foreach (var input in inputs)
            {
                ActivityInputInfo inputInfo = null;
                try
                {
                    inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(input.ParameterInfo);
                }
                catch (Exception ex)
                {
                    PrilaNex.net.Logger.LogException(LogSeverity.Error, ex,
                        string.Format("Failed to deserialize ParameterInfo for activity id {0}, input id {1}"
                        , input.ActivityId, input.ActivityParameterId));
                    continue;
                }
                // For a single-cell range, only the first cell usage counts, and the value is the
                // JSON-encoded file id string.
                if (inputInfo.RangeType == RangeType.Single && inputInfo.CellUsages[0] == CellValueUsage.ExternalFile
                    && !string.IsNullOrEmpty(input.Value))
                {
                    // the value is the file id
                    try
                    {
                        var v = JsonConvert.DeserializeObject<string>(input.Value);
                        fileIds.Add(v);
                    }
                    catch { }
                }
                else if (inputInfo.RangeType == RangeType.Row || inputInfo.RangeType == RangeType.Column)
                {
                    // the value is an array of arrays
                    try
                    {
                        // Row and column values parse as a rectangular array: the first index is
                        // the row, and the second lines up with CellUsages. For example, usages
                        // [Text, ExternalFile] and value [["a","f1"],["b",null]] add only "f1".
                        var v = JsonConvert.DeserializeObject<object[,]>(input.Value);
                        for (int ci = 0; ci < inputInfo.CellUsages.Length; ci++)
                        {
                            if (inputInfo.CellUsages[ci] == CellValueUsage.ExternalFile)
                            {
                                var loopMax = v.GetLength(0);
                                for (int j = 0; j < loopMax; j++)
                                {
                                    // The as-cast turns non-string cells such as numbers into
                                    // null, so they are skipped along with empty ids.
                                    var fileId = v[j, ci] as string;
                                    if (!string.IsNullOrEmpty(fileId))
                                    {
                                        fileIds.Add(fileId);
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
            return db.GetStoredFileDetails(fileIds).ToDictionary(f => f.Id, f => f.Name);
        }

        /// <summary>
        /// The GET form can also attach activity details, edit and file rights, stored file names
        /// and approval users when activity=true.
        /// </summary>
        [Route("status/{id}")]
        [HttpGet]
        public async Task<ActivityRun> Status(long id, bool activity = false)
        {
            long userId = base.GetUserId();
            return await StatusActualAsync(this, userId, id, null, activity);
        }

        /// <summary>
        /// The POST form sends the posted child run ids to the run lookup and never loads activity
        /// details.
        /// </summary>
        [Route("status/{id}")]
        [HttpPost]
        public async Task<ActivityRun> Status(long id, long[] childRunIds)
        {
            long userId = base.GetUserId();
            return await StatusActualAsync(this, userId, id, childRunIds, false);
        }

        /// <summary>
        /// This method is static and takes the controller, so any DbController can reuse it. It
        /// throws BadRequest when the run doesn't exist and Forbidden when the caller lacks view
        /// rights. CanPurge and the activity flags are each derived from a separate access-checked
        /// activity lookup, where a non-null result means the right is granted.
        /// </summary>
        static async Task<ActivityRun> StatusActualAsync(
            DbController controller, long userId, long id, long[] childRunIds,
            bool getActivity)
        {
            DbContext db = controller.db;
            bool isInternetRequest = controller.IsInternetRequest;
            var run = (await db.GetActivityRunAsync(id, childRunIds, true));
            if (run == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }
            if (await HasAccessToActivityRunAsync(controller, db, userId, run, "sk.ViewActivity"))
            {
                // A pending run is never purgeable, whatever the caller's rights, so the purge
                // right is only queried for finished runs.
                if (run.Status.IsPending())
                {
                    run.CanPurge = false;
                }
                else
                {
                    run.CanPurge = (await db.GetActivityByIdWithAccessCheckAsync(userId, isInternetRequest,
                        "sk.PurgeActivityRuns", run.ActivityId)) != null;
                }
                if (getActivity)
                {
                    run.Activity = await db.GetActivityDetailsAsync(run.ActivityId, true);
                    run.Activity.HasAccessToEdit = (await db.GetActivityByIdWithAccessCheckAsync(userId,
                        isInternetRequest, "sk.EditActivity", run.ActivityId)) != null;
                    run.Activity.HasAccessToFile = (await db.GetActivityByIdWithAccessCheckAsync(userId, isInternetRequest,
                        "sk.ViewActivityFile", run.ActivityId)) != null;
                    run.StoredFileNames = GetStoredFileNames(db, run.Inputs);
                    // Info is optional JSON. When it is empty, runInfo is null and the
                    // null-conditional check skips loading approval users.
                    var runInfo = string.IsNullOrEmpty(run.Info) ? null : JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info);
                    if (runInfo?.ApprovalFlowStatus != null)
                    {
                        // Distinct means a user who appears in several approval steps is fetched
                        // only once.
                        run.ApprovalUsers = await db.FindUsersByIdsAsync(runInfo.ApprovalFlowStatus.Items
                            .Select(i => i.UserId).Distinct().ToList());
                    }
                    if (run.Activity.Type == ActivityType.ExternalApp)
                    {
                        run.Activity.ProcedureInfo = await GetProcedureInfo(db, run.ActivityId, run.ActivityVersion);
                    }
                }
                // Workflow runs also carry their sub-runs. Only the first element of the returned
                // tuple is used.
                if (run.Type == ActivityType.Workflow)
                {
                    //get subruns to that workflow
                    run.WorkflowActivityRuns = (await db.GetActivityRunsByWorkflowRunIdAsync(id)).Item1;
                }
                return run;
            }
            else
            {
                throw new ApiException(HttpStatusCode.Forbidden, "You do not have permissions for this operation");
            }
        }

        /// <summary>
        /// The view right is checked against activityId alone before the inputs mapped into that
        /// workflow run step are returned.
        /// </summary>
        [Route("mappedruninputs/{workflowRunId}/{activityId}/{activityIndex}")]
        [HttpGet]
        public async Task<List<ActivityRunInput>> GetMappedRunInputs(long workflowRunId, long activityId, long activityIndex)
        {
            if ((await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), this.IsInternetRequest,
                "sk.ViewActivity", activityId)) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "You do not have permissions for this operation");
            }
            return await db.GetMappedRunInputsAsync(workflowRunId, activityId, activityIndex);
        }

        [Route("pendingruns")]
        [HttpGet]
        public async Task<List<ActivityRun>> PendingRuns()
        {
            return await PendingRunsActual();
        }

        /// <summary>
        /// Intersects all pending runs with the activities the user may view. The filter runs in
        /// memory against a hash set of activity ids. CancelAll reuses this so it only ever
        /// considers runs the user can see.
        /// </summary>
        async Task<List<ActivityRun>> PendingRunsActual()
        {
            var activities = await db.GetActivitiesWithAccessCheckAsync(GetUserId(), this.IsInternetRequest, "sk.ViewActivity");
            var allowedActIds = new HashSet<long>(activities.Select(a => a.Id));
            var pendingRuns = await db.GetPendingRunsAsync();
            return pendingRuns.Where(r => allowedActIds.Contains(r.ActivityId)).ToList();
        }

        [Route("wakeup")]
        [HttpPost]
        public async Task Wakeup()
        {
            // Passes the request's db context to the runners' wakeup.
            await runners.WakeupAsync(db);
        }

        [Route("cancel/{id}")]
        [HttpPost]
        public async Task Cancel(long id)
        {
            // An unknown id returns quietly instead of failing, so repeated cancel requests are
            // harmless.
            var actRun = await db.GetActivityRunOnlyAsync(id);

            if(actRun == null)
                return;

            // Cancelling requires the run right, not just the view right.
            if (!await HasAccessToActivityRunAsync(GetUserId(), actRun, "sk.RunActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to cancel activity run failed")
                {
                    MessageIsInternal = true
                };
            }

            await CancelActualAsync(actRun);
        }

        /// <summary>
        /// The database call cancels the run and fills the list with the runs it affected. Runs of
        /// any type other than ExternalApp go to the runners in one batch. ExternalApp runs are
        /// grouped by ProcedureName, which is used as the key into the external app configuration,
        /// and each configured app gets one POST to "cancel" with its run ids.
        /// </summary>
        async Task CancelActualAsync(ActivityRun actRun)
        {
            var runs = new List<ActivityRun>();
            await db.CancelActivityAsync(actRun, actRun.Type, runs);
            var runnerRunIds = runs.Where(r => r.Type != ActivityType.ExternalApp).Select(r => r.Id).ToList();
            // The runners are only called when there is at least one runner-managed run.
            if (runnerRunIds.Count > 0)
            {
                await runners.Cancel(db, runnerRunIds.ToArray());
            }
            var extAppRuns = runs.Where(r => r.Type == ActivityType.ExternalApp);
            var runsByProc = extAppRuns.GroupBy(r => r.ProcedureName);
            foreach (var group in runsByProc)
            {
                string extAppKey = group.Key;
                List<long> runIds = group.Select(r => r.Id).ToList();
                ExtAppInfo extAppImpl;
                // A run whose app key has no configuration is logged as a warning and left without
                // an external cancel request; the other groups are still processed.
                if (!(extAppsConfig.ExtApps.TryGetValue(extAppKey, out extAppImpl)))
                {
                    Logger.LogMessage(LogSeverity.Warn, "There is no external application configured with key " + extAppKey);
                    continue;
                }
                var client = ApiRunController.GetHttpClient(extAppKey, extAppImpl);
                // The POST isn't awaited. A slow or failing external app only produces a logged
                // warning and never delays or fails the cancel request.
                client.PostAsJsonAsync("cancel", runIds).FireAndForget(ex =>
                {
                    Logger.LogException(LogSeverity.Warn, ex, "Cancel request to " + extAppKey +
                        " at " + extAppImpl.Url + "/cancel failed");
                });
            }
        }

        /// <summary>
        /// Cancels, one after another, every visible pending run whose activity grants the run
        /// right. For example, if 5 runs are visible and 3 are runnable, those 3 are cancelled and
        /// a message is returned. When nothing was skipped the result is null. Runs the user can't
        /// see aren't counted at all.
        /// </summary>
        [Route("cancel/all")]
        [HttpPost]
        public async Task<CancelAllResult> CancelAll()
        {
            var visiblePendingRuns = await PendingRunsActual();
            var activities = await db.GetActivitiesWithAccessCheckAsync(GetUserId(), this.IsInternetRequest, "sk.RunActivity");
            var rightToRunIds = new HashSet<long>(activities.Select(a => a.Id));
            var runsToCancel = visiblePendingRuns.Where(r => rightToRunIds.Contains(r.ActivityId)).ToList();
            foreach (var run in runsToCancel)
            {
                await CancelActualAsync(run);
            }
            if (visiblePendingRuns.Count > runsToCancel.Count)
            {
                return new CancelAllResult
                {
                    Message = "Some runs cannot be cancelled due to inadequate rights."
                };
            }
            return null;
        }

        [Route("downloadRunHistoryFiles")]
        [HttpPost]
        public async Task<string> DownloadRunHistoryFiles(RunHistoryDownloadQuery downloadQuery)
        {

            var query = downloadQuery.RunQuery;
            long userId = base.GetUserId();
            // Rights are checked before anything is written to disk.
            if (!await CheckRunRights(userId, query))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download activity runs failed")
                {
                    MessageIsInternal = true
                };
            }
            var activity = await db.GetActivityDetailsAsync(query.ActivityId.Value, true);
            //writing activity runs to files on disk can be slow, hence
            //if the below download runs for a long time, the timer will clean the temp folder
            //and different errors take place erratically

            //create a different folder for every request under "temp" folder       
            var folderName = $"RunhistoryFiles.{Guid.NewGuid().ToString("N")}";
            // The zip is written beside this folder rather than inside it, so CreateFromDirectory
            // doesn't pick it up and it survives the folder's deletion in finally.
            var folder = Path.Combine(ContentRootPath, "App_Data", "temp", folderName);
            Directory.CreateDirectory(folder);
            try
            {
            // Clearing PrevRunId restarts paging from the first run, and Take then caps the result
            // at ApproxRows runs.
            query.PrevRunId = null; //iterate from begin:
                                    //get approximately the same number of rows
                                    //that would be shown on page in case
                                    //the run history is browsed online
            query.ApproxRows = 100;
            var runs = (await GetFilteredRuns(query, userId, activity?.SingleRun == false, activity.Type == ActivityType.Workflow))
                .Take(query.ApproxRows);

            await CreateFolderStructure(folder, runs, downloadQuery.FolderStr, downloadQuery.AllInputs, downloadQuery.AllOutputs
                , downloadQuery.InputParameters, downloadQuery.OutputParameters);

            var fileName = folderName + ".zip";
            var filePath = Path.Combine(ContentRootPath, "App_Data", "temp", fileName);
            // With includeBaseDirectory false, entries start at the levels chosen in FolderStr
            // rather than at the GUID folder name.
            ZipFile.CreateFromDirectory(folder, filePath, CompressionLevel.Optimal, false);

            // The caller gets a token instead of the file itself. It is tied to the logged-in
            // session and the request IP, subject to the ValidateRequestIP setting.
            return await FilesController.GenerateAndStoreToken(db, fileName, userId, db.LoggedInSessionId,
                RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            }
            finally
            {
                // The working folder is removed even when rights, querying or zipping fail. Only
                // the zip file remains.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Walks folderStr in order: each level kind is looked up to an index, and the matching
        /// entry of folderNames becomes the next directory, which is created on the way. For
        /// example, kinds ["InputOutputFolders","RunIdFolders"] with names ["42","Inputs","7"] give
        /// parent/Inputs/42. An empty folderStr returns the parent, and an unknown kind throws
        /// KeyNotFoundException.
        /// </summary>
        private static string CreateFolderStr(string parentFolder, Dictionary<string, int> foldersTypeMap, string[] folderNames, string[] folderStr)
        {
            var finalFolderPath = parentFolder;
            foreach (var typ in folderStr)
            {
                string dirName = folderNames[foldersTypeMap[typ]];
                finalFolderPath = Path.Combine(finalFolderPath, dirName);
                Directory.CreateDirectory(finalFolderPath);
            }
            return finalFolderPath;
        }

        private static  string CreateUniqueName(Dictionary<string, int> foldersTypeMap, string[] folderNames, string[] folderStr)
        {
            string uniqueName = "";
            foreach (var typ in folderStr)
            {
                string dirName = folderNames[foldersTypeMap[typ]];
                uniqueName = Path.Combine(uniqueName, dirName);
                Directory.CreateDirectory(uniqueName);
            }
            return uniqueName;
        }

        /// <summary>
        /// Writes the chosen input and output files of each run into the layout selected by
        /// folderStr. An empty parameter-id array selects all parameters of that side. The return
        /// value is always true.
        /// </summary>
        private async Task<bool> CreateFolderStructure(string parentFolder, IEnumerable<ActivityRun> runs, string[] folderStr, bool inputs, bool outputs,
            long[] inputParameters, long[] outputParameters)
        {
            var folderStrHash = folderStr.ToHashSet();

            //For All inputs: If nothing is there then choose all parameters else select only who ever is there in paramters.
            var inputparamsMap = inputParameters.ToHashSet();
            var outputparamsMap = outputParameters.ToHashSet();

            // The order of this array is significant: DownloadParameterFiles builds its per-file
            // names in the same positions (run id, Inputs/Outputs, parameter id).
            var folderNames = new string[] { "RunIdFolders", "InputOutputFolders", "ActivityParameterFolders" };

            var foldersTypeMap = new Dictionary<string, int>();//ex: ["RunIdFolders"]:0, ["InputOutputFolders"]:1, ["ActivityParameterFolders"]:2

            for (int i = 0; i < folderNames.Count(); i++)
            {
                foldersTypeMap.Add(folderNames[i], i);
            }

            // Collects the level kinds that were not chosen as folders. Their values become a
            // file-name prefix instead, so files from different runs or parameters that share a
            // folder don't overwrite one another.
            List<int> indexes = new List<int>();
            for(int i = 0; i < folderNames.Count(); i++)
            {
                if (!folderStrHash.Contains(folderNames[i]))
                {
                    indexes.Add(i);
                }
            }
            

            foreach (var run in runs)
            {
                if (inputs)
                {
                    IEnumerable<ActivityRunParameter> inputRunsList;
                    if (inputParameters.Length != 0)
                        inputRunsList = run.Inputs.Where(prm => inputparamsMap.Contains(prm.ActivityParameterId));
                    else
                        inputRunsList = run.Inputs;
                    
                    await DownloadParameterFiles(run, inputRunsList, parentFolder, foldersTypeMap, folderStr, indexes, "Inputs");
                }
                if (outputs)
                {
                    IEnumerable<ActivityRunParameter> outputRunsList;
                    if (outputParameters.Length != 0)
                        outputRunsList = run.Outputs.Where(prm => outputparamsMap.Contains(prm.ActivityParameterId));                       
                    else
                        outputRunsList = run.Outputs;                    
                    await DownloadParameterFiles(run, outputRunsList, parentFolder, foldersTypeMap, folderStr, indexes, "Outputs");
                }
            }
            return true;
        }
             
        /// <summary>
        /// Copies each parameter that has a stored file into the folder that CreateFolderStr builds
        /// for it. A file is written only when its content length is greater than zero.
        /// </summary>
        private async Task<bool> DownloadParameterFiles(ActivityRun run, IEnumerable<ActivityRunParameter> runParams,
            string parentFolder, Dictionary<string, int> foldersTypeMap, string[] folderStr, IEnumerable<int> indexes, string paramType)
        {
            foreach (var param in runParams)
            {
                if (param.FileId.HasValue)
                {
                    var folderNames = new string[] { run.Id.ToString(), paramType, param.ActivityParameterId.ToString() };                       
                    var finalFolderPath = CreateFolderStr(parentFolder, foldersTypeMap, folderNames, folderStr);
                    // Example: if folderStr is ["RunIdFolders"], indexes are [1,2], so a.txt for
                    // run 42, input parameter 7 is written as 42/Inputs_7_a.txt.
                    var uniqueName = String.Join("_", indexes.Select(i => folderNames[i]));                        

                    var (content, name, contentType, contentLength) = await db.DownloadFileEntryAsync(param.FileId.Value);
                    // GetFileName keeps only the final name segment, so a stored name containing
                    // directories can't place the file outside its target folder.
                    name = Path.GetFileName(name);
                    if (uniqueName.Length > 0)
                    {
                        uniqueName = uniqueName + "_" + name;
                    }
                    else
                    {
                        uniqueName = name;
                    }

                    // The using block disposes the content stream even when an empty file is
                    // skipped. For such a file the folder from CreateFolderStr has already been
                    // created, but no file is written.
                    using (Stream outFile = content)
                    {
                        if (contentLength > 0)
                        {
                            var fileName = Path.Combine(finalFolderPath, uniqueName);
                            using (FileStream localFile = new FileStream(fileName, FileMode.Create))
                            {
                                outFile.CopyTo(localFile);
                            }
                        }
                    }             
                }
            }
            return true;
        }

        /// <summary>
        /// Zips the DownloadableFile outputs of one run, each in a subfolder named after its
        /// cleaned parameter name, and returns a fetch token for the zip.
        /// </summary>
        [Route("downloadFiles/{runId}")]
        [HttpGet]
        public async Task<string> Download(long runId)
        {
            long userId = base.GetUserId();
            var folderName = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(ContentRootPath, "App_Data", "temp", folderName);
            long netContentLength = 0;
            var tokenPrefix = string.Empty;
            Directory.CreateDirectory(folder);            
            try
            {
            var run = await db.GetActivityRunAsync(runId, null, false);
            if (!await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access to download files for activity run failed")
                {
                    MessageIsInternal = true
                };
            }
            foreach (var param in run.Outputs)
            {
                var info = JsonConvert.DeserializeObject<ActivityOutputInfo>(param.ParameterInfo);
                // Only the first cell usage of an output decides whether it is a downloadable
                // file.
                if (info.CellUsages[0] == CellValueUsage.DownloadableFile)
                {
                    // value is file id                    
                    if (param.FileId.HasValue)
                    {
                        //use parameter name in 'folder' name to make it easier for 
                        //client program to use correct file for each parameter
                        var parName = info.Name;

                        var (content, name, contentType, contentLength) = await db.DownloadFileEntryAsync(param.FileId.Value);
                        using (Stream outFile = content)
                        {
                            // The running byte total decides below whether there is anything to
                            // zip. A zero-length file sets the partial marker but leaves the
                            // remaining files in the archive.
                            netContentLength += contentLength;
                            if (contentLength > 0)
                            {
                                var dir = Path.Combine(folder, CleanName(parName));
                                Directory.CreateDirectory(dir);
                                var fileName = Path.Combine(dir, Path.GetFileName(name));
                                using (FileStream localFile = new FileStream(fileName, FileMode.Create))
                                {
                                    outFile.CopyTo(localFile);
                                }
                            }
                            else
                            {
                                //this will be communicated to code running
                                //in the browser
                                tokenPrefix = "<PARTIAL>";
                            }
                        }
                    }
                }
            }
            // When no output has content, the request fails as BadRequest, and finally still
            // removes the empty folder.
            if (netContentLength == 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Nothing to download");
            }
            // Adding the GUID to the cleaned run name keeps concurrent downloads of the same run
            // from colliding.
            var zipFileName = CleanName(run.Name) + "." + folderName + ".zip";
            var filePath = Path.Combine(ContentRootPath, "App_Data", "temp", zipFileName);      
            ZipFile.CreateFromDirectory(folder, filePath, CompressionLevel.Fastest, false);
            // A token from a download where some files were empty begins with the partial marker.
            return $"{tokenPrefix}" + await FilesController.GenerateAndStoreToken(db, zipFileName, userId,
                db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// row and col default to -1 when omitted from the route. The run id arrives as a string
        /// and is passed on together with the IP validation setting and the current user id.
        /// </summary>
        [Route("input/download/{runId}/{inputId}/{row?}/{col?}")]
        [HttpGet]
        public Task<string> DownloadInputFile(string runId, long inputId, int row = -1, int col = -1)
        {
            return DownloadInputFileActualAsync(this, db, authProvidersConfig.ValidateRequestIP,
                base.GetUserId(), runId, inputId, row, col);
        }
    }
}
