/*
 * Serves the checklist API: run status, checklist details, starting a checklist's workflow,
 * creating or updating checklists, run history, and downloading a run's output files as a zip.
 * Nearly every endpoint first asks the database for the current user's access to each activity
 * involved, using a permission string such as "sk.ViewActivity", and rejects the whole request
 * with Forbidden if any one check fails. Starting a run and loading workflow details are handed to
 * static helpers on ActivitiesController, and the download token comes from FilesController. Most
 * injected settings are only passed through to those helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Owin;
using Microsoft.Owin.StaticFiles.ContentTypes;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Integration;
using System.Text.RegularExpressions;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Every route below sits under api/checklists and needs an authenticated caller.
    /// </summary>
    [RoutePrefix("api/checklists"), Authorize]
    public class ChecklistsController : DbController
    {
        private IContentTypeProvider extensionMapper;
        /// <summary>
        /// runners, inputValidation, configSettings, extAppsConfig and dotNetPluginsInfo are passed
        /// to ActivitiesController.StartActual by Start. inputValidation is also used directly to
        /// screen inputs, and authProvidersConfig is used only when Download issues its token.
        /// </summary>
        private RunnersCollection runners;
        private InputValidationConfig inputValidation;
        private AuthProvidersConfig authProvidersConfig;
        private ProcConfigSettings configSettings;

        private ExtAppsConfig extAppsConfig;
        private DotNetPluginsInfo dotNetPluginsInfo;

        public ChecklistsController(DbContext db, RunnersCollection runners, IContentTypeProvider extensionMapper, InputValidationConfig inputValidation, AuthProvidersConfig authProvidersConfig, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig, DotNetPluginsInfo dotNetPluginsInfo) : base(db)
        {
            this.runners = runners;
            this.extensionMapper = extensionMapper;
            this.authProvidersConfig = authProvidersConfig;
            this.inputValidation = inputValidation;
            this.configSettings = configSettings;
            this.dotNetPluginsInfo = dotNetPluginsInfo;
            this.extAppsConfig = extAppsConfig;
        }

        /// <summary>
        /// Any type other than "workflow" looks the run up as a non-workflow run.
        /// </summary>
        [Route("status/{type}/{id}"), HttpGet]
        public async Task<ChecklistRun> RunStatus(string type, long id, bool details = false)
        {
            bool isWorkflow = type == "workflow";
            // The user's viewable activity ids go into the run query. A run the user may not see
            // therefore comes back null, the same as a missing run, and both cases are reported as
            // Forbidden.
            var accessibleActivityIds = (await this.db.GetActivitiesWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivity")).Select(a => a.Id);
            var run = await this.db.GetChecklistRunAsync(id, accessibleActivityIds, true, isWorkflow);
            if (run == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to get status of checklist failed") { MessageIsInternal = true };
            }
            if (details)
            {
                // This reads WorkflowId.Value, so a details request for a run whose checklist has
                // no workflow id throws here.
                run.Checklist.Workflow = await ActivitiesController.DetailsActual(this, GetUserId(), run.Checklist.WorkflowId.Value, null, false);
            }
            return run;
        }

        /// <summary>
        /// The user needs view permission on every activity of the checklist. A checklist with no
        /// activities is returned without any per-activity check.
        /// </summary>
        [Route("details/{id}"), HttpGet]
        public async Task<Checklist> Details(long id)
        {
            var checklist = await this.db.GetChecklistDetailsByIdAsync(id, true, true, isForDownload:false);
            foreach (var activity in checklist.Activities)
            {
                if (await this.db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivity", activity.Id) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to get activity for checklist failed") { MessageIsInternal = true };
                }
            }
            return checklist;
        }

        [Route("start"), HttpPost]
        public async Task<ActivityRun> Start(RunChecklistInfo runInfo)
        {
            var userId = GetUserId();
            var checklist = await this.db.GetChecklistDetailsByIdAsync(runInfo.ChecklistId, false);
            // Only the checklist's own workflow may be started here, since StartActual below skips
            // the access check.
            if (checklist.WorkflowId != runInfo.WorkflowId)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid workflow");
            }
            // These are the ids of activities that have a pending run. They are used only for the
            // SingleRun check below.
            var pendingRunActivityIds = (await this.db.GetPendingRunsAsync()).Select(r => r.ActivityId).ToHashSet();
            foreach (var activity in checklist.Activities)
            {
                if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", activity.Id) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to run activity failed") { MessageIsInternal = true };
                }
                // A SingleRun activity blocks the whole checklist while any run of that activity
                // is still pending.
                if (activity.SingleRun && pendingRunActivityIds.Contains(activity.Id))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Please wait for one or more activities in the checklist to complete.");
                }
            }
            // All inputs are flattened to text and screened before any parameter mapping or run is
            // created.
            string inputsData = ActivitiesController.ExtractText(runInfo.Inputs);
            if (this.inputValidation.DetectMaliciousInputs(inputsData))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }
            // The workflow's inputs are keyed by name. ToDictionary throws if two inputs share a
            // name, and the indexer below throws if an input names a checklist input that the
            // workflow lacks.
            var checklistInputs = (await this.db.GetActivityInputsAsync(runInfo.WorkflowId)).ToDictionary(i => i.Name);
            foreach(var i in runInfo.Inputs)
            {
                // Each submitted input is bound to the id of the workflow parameter that has the
                // same name.
                i.ActivityParameterId = checklistInputs[i.ChecklistInputName].Id;
            }

            // The checklist runs as its workflow activity, with the requested version and the
            // inputs mapped above.
            RunActivityInfo wfRunInfo = new RunActivityInfo() { ActivityId = runInfo.WorkflowId, ActivityVersion = runInfo.WorkflowVersion, Inputs = runInfo.Inputs };
            return await ActivitiesController.StartActual(this, runners, this.inputValidation, this.configSettings, this.extAppsConfig, this.dotNetPluginsInfo, userId, wfRunInfo, false, true);
        }

        /// <summary>
        /// Creates a checklist when Id is 0 and updates it otherwise. Checks run in this order:
        /// field format, security screening, edit access, update rules, then the write.
        /// </summary>
        [Route("create"), HttpPost]
        public async Task<Checklist> Create(Checklist checklist)
        {
            char[] invalidChars = Path.GetInvalidFileNameChars();


            var name = checklist.Name;
            if (string.IsNullOrWhiteSpace(name))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Name must be provided");
            }
            // Name and Schema must be 1 to 30 characters with no file-name-invalid characters. For
            // example, "Q3/Audit" is rejected because '/' is invalid on every platform.
            if (name.Length > 30)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Name must be at most 30 characters");
            }
            if (name.IndexOfAny(invalidChars) >= 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Name must not contain special characters");
            }

            if (string.IsNullOrWhiteSpace(checklist.Schema))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Schema must be provided");
            }
            if (checklist.Schema.Length > 30)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Schema must be at most 30 characters");
            }
            if (checklist.Schema.IndexOfAny(invalidChars) >= 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Schema must not contain special characters");
            }
            if (checklist.Inputs != null &&
                checklist.Inputs.Any(ci => ci.InputName?.IndexOfAny(invalidChars) >= 0))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Checklist input names must not contain special characters");
            }

            // Group is optional. A null group is treated as empty and passes both checks.
            string group = checklist.Group ?? String.Empty;
            if (group.Length > 30)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Group must be at most 30 characters");
            }
            if (group.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Group must not contain special characters");
            }

            // Screening covers name, schema, group, description and every input name. Null Inputs
            // are screened as an empty array.
            if (inputValidation.DetectMaliciousInputs(checklist.Name, checklist.Schema, checklist.Group, checklist.Description) ||
                inputValidation.DetectMaliciousInputs(checklist.Inputs?.Select(ci => ci.InputName).ToArray() ?? new string[0]))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            var userId = GetUserId();
            // The user must be allowed to edit every activity being put into the checklist.
            foreach (var activity in checklist.Activities)
            {
                if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", activity.Id) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to create checklist failed") { MessageIsInternal = true };
                }
            }
            // On update, activities being removed also need edit permission. For example, if the
            // stored set is {1,2,3} and the submitted set is {2,3,4}, only 1 is checked here,
            // because 2, 3 and 4 were checked above.
            if (checklist.Id != 0)
            {
                foreach (long activityId in (await this.db.GetChecklistDetailsByIdAsync(checklist.Id, false)).Activities.Select(a => a.Id).Except(checklist.Activities.Select(a => a.Id)))
                {
                    if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", activityId) == null)
                    {
                        throw new ApiException(HttpStatusCode.Forbidden, "Access check to create checklist failed") { MessageIsInternal = true };
                    }
                }
            }
            // An existing checklist submitted without a WorkflowId is refused as no longer
            // editable.
            if (checklist.Id != 0 && (checklist.WorkflowId == null))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "This checklist can no longer be modified because it has been edited as a workflow");
            }
            // A new unique id is assigned only when none was supplied, so an existing one is kept.
            if (checklist.UniqueId == Guid.Empty)
            {
                checklist.UniqueId = Guid.NewGuid();
            }

            // The temp folder under App_Data is handed to the database write, which returns the
            // stored checklist.
            string tempDir = Path.Combine(ContentRootPath, "App_Data", "temp");
            return await this.db.WriteChecklistAsync(checklist, userId, tempDir);
        }

        /// <summary>
        /// Every call fails with BadRequest; checklists cannot be deleted through this API.
        /// </summary>
        [Route("delete"), HttpPost]
        public void Delete(long id)
        {
            throw new ApiException(HttpStatusCode.BadRequest, "Checklist cannot be deleted.");
        }

        /// <summary>
        /// Uses the same per-activity view check as Details before any history is read.
        /// </summary>
        [Route("runhistory"), HttpPost]
        public async Task<ChecklistRunHistoryResult> RunHistory(ChecklistRunHistoryQuery query)
        {
            var userId = GetUserId();
            ChecklistRunHistoryResult historyResult = new ChecklistRunHistoryResult();
            var checklist = await this.db.GetChecklistDetailsByIdAsync(query.ChecklistId, true, true, isForDownload: false);
            foreach (var activity in checklist.Activities)
            {
                if (await this.db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivity", activity.Id) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to view checklist run history failed") { MessageIsInternal = true };
                }
            }
            historyResult.Checklist = checklist;
            // History is stored against the workflow activity that has the checklist's UniqueId,
            // so that activity's id is looked up first.
            var workflowId = this.db.GetActivityIdByUniqueId(checklist.UniqueId).Id;
            historyResult.Runs = await this.db.GetChecklistRunHistoryAsync(query, userId, workflowId);
            return historyResult;
        }

        /// <summary>
        /// Copies the run's file outputs into a fresh temp folder, zips it into App_Data/temp, and
        /// returns a download token for the zip. The folder is removed in finally whether this
        /// succeeds or throws, while the zip stays for the token to fetch.
        /// </summary>
        [Route("downloadFiles/{runId}"), HttpGet]
        public async Task<string> Download(string type, long runId)
        {
            var userId = GetUserId();

            // The "N" format gives 32 hex digits with no hyphens. This keeps both the folder name
            // and the zip name distinct on each call.
            string folderName = Guid.NewGuid().ToString("N");
            string folder = Path.Combine(ContentRootPath, "App_Data", "temp", folderName);
            long netContentLength = 0;
            string tokenPrefix = String.Empty;
            Directory.CreateDirectory(folder);
            try
            {

            (string name, var pars) = await this.db.GetChecklistRunOutputsAsync(runId);

            // View access is checked once per distinct activity, before any file is copied.
            foreach (var activityId in pars.Select(p => p.ActivityId).Distinct())
            {
                if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", activityId) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to download outputs for checklist failed") { MessageIsInternal = true };
                }
            }
            foreach (var par in pars)
            {
                var info = JsonConvert.DeserializeObject<ActivityOutputInfo>(par.ParameterInfo);
                string parName = info.Name;
                Stream input; string fileName; long length;

                (input, fileName, _, length) = await this.db.DownloadFileEntryAsync(par.FileId.Value);
                using (input)
                {
                    // Lengths are summed across all outputs to tell whether there is anything to
                    // zip.
                    netContentLength += length;
                    if (length > 0)
                    {
                        // Files land in folder/ActivityName/cleaned parameter name/original file
                        // name.
                        string activityOutputFolder = Path.Combine(folder, par.ActivityName, CleanName(parName));
                        Directory.CreateDirectory(activityOutputFolder);
                        using (var output = new FileStream(Path.Combine(activityOutputFolder, fileName), FileMode.Create))
                        {
                            input.CopyTo(output);
                        }
                    }
                    else
                    {
                        // A zero-length output is not written. It marks the result as partial, so
                        // the returned token is prefixed with "<PARTIAL>".
                        tokenPrefix = "<PARTIAL>";
                    }
                }
            }
            // This is reached when there are no outputs or every output is empty. The finally
            // block still removes the folder.
            if (netContentLength == 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Nothing to download");
            }
            // For example, a run named "Month End #2" gives "MonthEnd2.<folder guid>.zip".
            string zipFileName = CleanName(name) + "." + folderName + ".zip";
            string zipFile = Path.Combine(ContentRootPath, "App_Data", "temp", zipFileName);
            // With includeBaseDirectory false, the activity folders sit at the root of the zip.
            ZipFile.CreateFromDirectory(folder, zipFile, CompressionLevel.Fastest, false);

            // The token is tied to the user, the session, the caller's IP and the
            // ValidateRequestIP setting.
            return tokenPrefix + await FilesController.GenerateAndStoreToken(this.db, zipFileName, userId, this.db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// Removes every character that is not an ASCII letter, digit or underscore. For example,
        /// "Report-1 (final)" becomes "Report1final", and a name made only of other characters
        /// becomes empty.
        /// </summary>
        private static string CleanName(string name)
        {
            return Regex.Replace(name, @"[^a-zA-Z0-9_]", "");
        }
    }
}
