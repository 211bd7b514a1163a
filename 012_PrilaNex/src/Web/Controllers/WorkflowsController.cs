/*
 * Serves workflow endpoints for authenticated users: reading a workflow, reading the activity runs
 * and log entries of a workflow run, storing a new workflow or workflow version, and packaging a
 * run's file outputs for download. Each endpoint takes the caller's id from the base controller
 * and checks access through the database context before returning or writing data. Creation packs
 * the request into a temporary zip that the context stores. Download copies output files into a
 * per-request temp folder, zips it and returns a token from FilesController, then deletes the
 * folder.
 */
using Microsoft.Owin.StaticFiles.ContentTypes;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/workflows")]
    [Authorize]
    public class WorkflowsController : ControllerBase
    {
        private DbContext db;
        private IContentTypeProvider extensionMapper;

        private RunnersCollection runners;

        private InputValidationConfig inputValidation;

        /// <summary>
        /// Supplies the ValidateRequestIP flag passed along with each download token.
        /// </summary>
        private AuthProvidersConfig authProvidersConfig;

        public WorkflowsController(DbContext db, RunnersCollection runners, IContentTypeProvider extensionMapper, InputValidationConfig inputValidation, AuthProvidersConfig authProvidersConfig)
        {
            this.db = db;
            this.runners = runners;
            this.extensionMapper = extensionMapper;
            this.inputValidation = inputValidation;
            this.authProvidersConfig = authProvidersConfig;
        }

        [Route("details/{id}")]
        [HttpGet]
        public async Task<Workflow> Details(long id)
        {
            var workflow = await db.GetWorkflowAsync(id, userId: GetUserId());
            // An Id of -1 is how the lookup reports a missing workflow, so it becomes a 400.
            if (workflow.Id == -1L)
                throw new ApiException(HttpStatusCode.BadRequest, $"Workflow of the id {id} does not exist");
            return workflow;
        }

        [Route("status/{id}")]
        [HttpGet]
        public async Task<WorkflowRunResult> RunStatus(long id, bool details = false)
        {
            var userId = GetUserId();

            // Item1 holds the activity runs and Item2 the log entries; only the run whose own Id
            // equals the requested id is checked for permission.
            var runs = await db.GetActivityRunsByWorkflowRunIdAsync(id);
            var root = runs.Item1.FirstOrDefault(r => r.Id == id);
            if (root == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");

            // Check permissions
            if (!await ActivitiesController.HasAccessToActivityRunAsync(this, this.db, userId, root, "sk.ViewActivity"))
                throw new ApiException(HttpStatusCode.Forbidden, "You do not have permissions for this operation");

            var result = new WorkflowRunResult { ActivityRuns = runs.Item1, LogEntries = runs.Item2 };
            if (details)
            {
                // A pending root run passes no version; otherwise the workflow is read at the
                // version the run recorded.
                result.Workflow = await db.GetWorkflowAsync(root.ActivityId, root.Status.IsPending() ? null : (long?)root.ActivityVersion, userId);
            }

            return result;
        }

        /// <summary>
        /// Fills each empty (Guid.Empty) activity, connection-source and mapping-source id with the
        /// workflow's unique id, leaving ids already set.
        /// </summary>
        private void AssignWorkflowUniqueIdToDefinition(WorkflowDefinition wfd, Guid uniqueId)
        {
            foreach (var item in wfd.Activities)
                if (item.ActivityUniqueId == Guid.Empty)
                    item.ActivityUniqueId = uniqueId;
            foreach (var item in wfd.Connections)
                if (item.FromActivityUniqueId == Guid.Empty)
                    item.FromActivityUniqueId = uniqueId;
            foreach (var item in wfd.ParameterMappings)
                if (item.FromActivityUniqueId == Guid.Empty)
                    item.FromActivityUniqueId = uniqueId;
        }

        [Route("create")]
        [HttpPost]
        public async Task<Workflow> Create(CreateWorkflowRequest createWorkflowRequest)
        {
            var userId = GetUserId();

            // Input validation
            if (createWorkflowRequest.Workflow != null &&
                inputValidation.DetectMaliciousInputs(createWorkflowRequest.Workflow.Name, createWorkflowRequest.Workflow.Description, createWorkflowRequest.Workflow.Group, createWorkflowRequest.Workflow.Function, createWorkflowRequest.ChangeDescription, createWorkflowRequest.Workflow.Info,
                    string.Concat(createWorkflowRequest.Workflow.Inputs.Select(x => x.Name))))
                throw new ApiException(HttpStatusCode.BadRequest, "The values provided are disallowed by security policy");

            // Always create a new UniqueId for a new workflow
            var wf = createWorkflowRequest.Workflow;
            var wfd = createWorkflowRequest.WorkflowDefinition;
            // A fresh id is generated first but kept only for a brand-new workflow (Id 0); a new
            // version takes the stored workflow's UniqueId instead.
            var uniqueId = wf.UniqueId = Guid.NewGuid();
            if (wf.Id != 0)
            {
                // Make sure the combination of id and unique id are correct
                // if the id is non zero, meaning we are creating a new version of the workflow
                var prevWorkflow = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", wf.Id);
                if (prevWorkflow == null)
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check for creating workflow failed") { MessageIsInternal = true };
                wf.UniqueId = prevWorkflow.UniqueId;

                // The new version carries over the checklist linked to the existing workflow, or
                // null if there is none.
                wf.ChecklistId = (await db.GetChecklistByWorkflowIdAsync(wf.Id))?.Id;
            }
            else
            {
                // Assign the new UniqueId to the layout file, whether in scaffolding or creation by users
                AssignWorkflowUniqueIdToDefinition(wfd, uniqueId);
            }
            wfd.IsChecklistActive = false;

            var folder = Path.Combine(ContentRootPath, "App_Data", "temp");
            string zipFile, layoutFile;
            // Writes the request into a zip under App_Data/temp and returns the zip path and
            // layout file value that WriteWorkflowAsync needs.
            DbContext.CreateWorkflowZipFile(createWorkflowRequest, folder, out zipFile, out layoutFile);
            // The zip is deleted when the stream is closed, once it is stored.
            using (var stream = new FileStream(zipFile, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose))
            {
                return await db.WriteWorkflowAsync(createWorkflowRequest, userId, stream, layoutFile);
            }
        }

        [Route("downloadFiles/{runId}")]
        [HttpGet]
        public async Task<string> Download(long runId)
        {
            var userId = GetUserId();
            // A GUID in N format (32 hex digits, no dashes) names the scratch folder, separating
            // concurrent downloads and making the zip name unique.
            var folderName = Guid.NewGuid().ToString("N");
            var folder = Path.Combine(ContentRootPath, "App_Data", "temp", folderName);
            long netContentLength = 0;
            string tokenPrefix = string.Empty;

            Directory.CreateDirectory(folder);
            try
            {
            var (name, pars) = await db.GetWorkflowRunOutputsAsync(runId);

            // Access is checked per distinct activity before any file is copied, so one denied
            // activity fails the whole download.
            foreach (var activityId in pars.Select(p => p.ActivityId).Distinct())
            {
                if (await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", activityId) == null)
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to download outputs for workflow failed") { MessageIsInternal = true };
            }

            foreach (var par in pars)
            {
                if (par.FileId.HasValue)
                {
                    var parameterInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<ActivityOutputInfo>(par.ParameterInfo);
                    var parName = parameterInfo.Name;

                    var (stream, visibleName, mimeType, length) = await db.DownloadFileEntryAsync(par.FileId.Value);
                    using (stream)
                    {
                        netContentLength += length;
                        // A zero-length file is not written but marks the result partial, so the
                        // token gets a <PARTIAL> prefix even when other files had content.
                        if (length > 0)
                        {
                            // Files land in folder/ActivityName/CleanedParameterName/FileName, and
                            // Path.GetFileName drops any directory part of the stored name.
                            var parFolder = Path.Combine(folder, par.ActivityName, CleanName(parName)); // folder per parameter
                            var filePath = Path.Combine(parFolder, Path.GetFileName(visibleName));
                            // ActivityName is not cleaned, so both paths are confirmed to stay
                            // under their parents before anything is written.
                            if (!IsInsideFolder(folder, parFolder) || !IsInsideFolder(parFolder, filePath))
                                throw new ApiException(HttpStatusCode.BadRequest, "Invalid output file name");
                            Directory.CreateDirectory(parFolder);
                            using (var writeStream = new FileStream(filePath, FileMode.Create))
                            {
                                stream.CopyTo(writeStream);
                            }
                        }
                        else tokenPrefix = "<PARTIAL>";
                    }
                }
            }
            // Reached with zero when there are no file outputs or all are empty.
            if (netContentLength == 0)
                throw new ApiException(HttpStatusCode.BadRequest, "Nothing to download");

            var zipFileName = CleanName(name) + "." + folderName + ".zip";
            var zipFile = Path.Combine(ContentRootPath, "App_Data", "temp", zipFileName);
            // The zip sits beside the scratch folder, not inside it, so it survives the deletion
            // below; false keeps the folder name out of entry paths.
            ZipFile.CreateFromDirectory(folder, zipFile, CompressionLevel.Fastest, false);

            var token = await FilesController.GenerateAndStoreToken(db, zipFileName, userId, db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            return tokenPrefix + token;
            }
            finally
            {
                // Runs on success and on every exception, removing the copied files.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits and underscores, e.g. "Out-1 (v2)" becomes "Out1v2".
        /// </summary>
        private static string CleanName(string name) => Regex.Replace(name, "[^a-zA-Z0-9_]", "");

        private static bool IsInsideFolder(string baseFolder, string path)
        {
            // The single trailing separator stops a sibling such as C:\t\abc from matching base
            // C:\t\ab; the comparison ignores case.
            var basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
    }
}
