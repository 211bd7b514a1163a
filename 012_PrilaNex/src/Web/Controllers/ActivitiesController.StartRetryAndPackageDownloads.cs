/*
 * Handles activity endpoints for dismissing notifications, downloading packages and sample inputs,
 * retrying runs and starting runs. Package and sample downloads work in two steps: the first
 * request checks access and stores a token through FilesController.GenerateAndStoreToken, and the
 * client then redeems that token. A sample token's identifier is "sample." followed by the input
 * id, and the anonymous token endpoint parses the id back from it. A sample file comes from an
 * external app, an embedded plugin resource or the stored package, depending on the activity.
 * Start and RetryActivityRun both end in QueueOrRunActivity, and StartActual can instead park the
 * run as a draft while an approval flow still has stages left.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using Microsoft.IdentityModel.Tokens;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Owin;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using Newtonsoft.Json;
using System.Web.Http.Controllers;
using System.Security.Cryptography;
using System.Net.Mail;
using MimeKit;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Records that the current user dismissed entry id of run runId. The action returns no
        /// body.
        /// </summary>
        [Route("notifications/dismiss/{runId}/{id}")]
        [HttpGet]
        public async Task DismissNotification(long runId, long id)
        {
            await db.RecordDismissedActivityLogEntryAsync(runId, id, GetUserId());
        }

        [Route("download/{id}/{version}")]
        [HttpGet]
        public async Task<string> Download(long id, long version)
        {
            var userId = GetUserId();
            // A null result covers both a missing activity and a user without the view-file right,
            // so the 403 does not reveal which one applies.
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivityFile", id);
            if (activity == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for downloading activity version failed") { MessageIsInternal = true };
            // Activities of these two types are implemented in code and have no stored package to
            // hand out.
            if (activity.Type == ActivityType.Antelope || activity.Type == ActivityType.Java)
                throw new ApiException(HttpStatusCode.BadRequest, "Activities implemented in code cannot be downloaded");

            // The history is materialized before the package is touched, because it is written
            // into the archive as the PublishHistory entry further down.
            var versionHistory = (await db.GetVersionHistoryForActivityAsync(activity.Id, version)).ToList();

            Stream stream;
            string name;
            long size;
            (stream, name, _, size) = await db.DownloadActivityFileAsync(id, version);
            // Gives "<cleaned name>.<32 hex digits>.zip". The GUID keeps concurrent downloads of
            // the same activity from sharing a temp file, and this same name is later the token's
            // identifier.
            var fileName = CleanName(name) + "." + Guid.NewGuid().ToString("N") + ".zip";
            var zipPath = Path.Combine(ContentRootPath, "App_Data", "temp", fileName);
            
            try
            {
                // The check sits inside the try so that the finally block still disposes the
                // downloaded stream when the 404 is thrown.
                if (size == 0)
                    throw new ApiException(HttpStatusCode.NotFound, "The file may have been purged");

                // The package is copied to disk first because ZipArchiveMode.Update needs a stream
                // that can read, write and seek. Closing this handle before the file is reopened
                // avoids a sharing conflict.
                using(var fs = File.OpenWrite(zipPath))
                    await stream.CopyToAsync(fs);

                // Disposing the archive at the end of this block writes the rewritten central
                // directory. The zip on disk is complete only after that, and before the token is
                // issued.
                using(var fileStream = new FileStream(zipPath, FileMode.Open))
                using(var updatedArchive = new ZipArchive(fileStream, ZipArchiveMode.Update))
                {
                    // Patch PrilaNexconfig.json
                    var entry = updatedArchive.GetEntry("PrilaNexConfig.json");
                    string existingInfo;
                    using (var entryStream = entry.Open())
                    {
                        existingInfo = new StreamReader(entryStream).ReadToEnd();
                    }
                    // The config is round-tripped through ActivityInfo. Any JSON members that
                    // ActivityInfo does not declare are lost when it is serialized again.
                    var info = JsonConvert.DeserializeObject<ActivityInfo>(existingInfo);

                    // Replace current properties with those from the activity's
                    info.Description = activity.Description;
                    info.SingleRun = activity.SingleRun;
                    info.IsActive = activity.IsActive;
                    info.Group = activity.Group;
                    info.Function = activity.Function;
                    info.Order = activity.Order;
                    info.Schema = activity.Schema;
                    info.DisplayInfo = activity.DisplayInfo;
                    info.EmailTriggerInfo = activity.EmailTriggerInfo;

                    // A zip entry cannot be overwritten in place, so the old entry is deleted and
                    // a new one with the same name is created.
                    entry.Delete();

                    using (Stream updatedEntryStream = updatedArchive.CreateEntry("PrilaNexConfig.json").Open())
                    using (StreamWriter writer = new StreamWriter(updatedEntryStream))
                    {
                        writer.Write(JsonConvert.SerializeObject(info));
                    }

                    // Add or replace PublishHistory.json
                    var history = updatedArchive.GetEntry("PrilaNexPublishHistory.json");
                    // ZipArchive allows duplicate entry names. Deleting an existing history entry
                    // first keeps the archive from holding two copies, and the null check covers
                    // packages that have none.
                    history?.Delete();

                    using (Stream updatedEntryStream = updatedArchive.CreateEntry("PrilaNexPublishHistory.json").Open())
                    using (StreamWriter writer = new StreamWriter(updatedEntryStream))
                    {
                        writer.Write(JsonConvert.SerializeObject(versionHistory));
                    }                    
                }                
            }
            finally
            {
                // Close the stream returned from DownloadActivityFileAsync, we're done with it
                stream?.Dispose();
            }
            
            // The client gets a token, not the bytes. It is bound to the user and the logged-in
            // session, and also to the caller's IP when ValidateRequestIP is on.
            return await FilesController.GenerateAndStoreToken(db, fileName, userId, db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        [Route("downloadsample/input/{id}/{linkId?}")]
        [HttpGet]
        public async Task<string> DownloadSampleFile(long id, long linkId = 0)
        {
            var userId = GetUserId();
            // The shared static body lets other controllers issue the same sample token.
            return await DownloadSampleFileActual(this, db, authProvidersConfig.ValidateRequestIP, userId, id, linkId);
        }


        /// <summary>
        /// The controller argument supplies IsInternetRequest and RemoteIpAddress, so the checks
        /// here behave the same for whichever controller calls it.
        /// </summary>
        internal static async Task<string> DownloadSampleFileActual(ControllerBase controller, DbContext db, bool validateRequestIP, long userId, long id, long linkId)
        {
            // Input is validated for upload for standard activity
            // Also validated against activity link for input being accessed through a link
            var input = await db.GetActivityInputByIdAsync(id);
            // Access is granted either by run rights on the input's activity, or through an
            // activity link the user may run whose LinkedActivityId is the input's activity.
            if (await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", input.ActivityId) == null)
            {
                ActivityLink inputLink;
                // A linkId of 0 means no link was supplied and fails at once. Otherwise the link
                // must pass its own run-right check and point at the input's activity. For
                // example, a link to activity 9 cannot unlock an input of activity 7.
                if (linkId == 0 || (inputLink = await db.GetActivityLinkWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivityLink", linkId)) == null
                    || inputLink.LinkedActivityId != input.ActivityId)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for sample file download") { MessageIsInternal = true };
                }
            }
            var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
            // Without a configured sample path no token is issued, so the token endpoint never has
            // to handle that case.
            if (string.IsNullOrEmpty(info.SampleFilePath))
                throw new ApiException(HttpStatusCode.BadRequest, "Sample input file is not available");

            // Create a token for the id. The prefix keeps it apart from file entry tokens, which
            // carry a bare number.
            var identifier = "sample." + id.ToString(CultureInfo.InvariantCulture);
            return await FilesController.GenerateAndStoreToken(db, identifier, userId, db.LoggedInSessionId, controller.RemoteIpAddress, validateRequestIP);
        }

        /// <summary>
        /// AllowAnonymous is set because the token itself carries the authorization. ValidateToken
        /// checks it against the stored entry and, when configured, the requesting IP.
        /// </summary>
        [Route("downloadsample/token/{token}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> DownloadSampleFile(string token)
        {
            var (identifier, _) = await FilesController.ValidateToken(db, token, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);

            // A null identifier means the token did not validate. It gets the same 404 as a
            // malformed payload.
            if (identifier == null)
            {
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");
            }
            long id;
            // The token payload is "sample." and the input id written with the invariant culture
            // when the token was created. Anything else is rejected like an unknown token.
            if (!identifier.StartsWith("sample.") || !long.TryParse(identifier.Substring("sample.".Length), out id))
            {
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");
            }

            var input = await db.GetActivityInputByIdAsync(id);
            var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
            // Backslashes become slashes, and only the part before the first '|' is kept. For
            // example, "a\\b.csv|x" becomes "a/b.csv", which is the form the zip entry names are
            // compared in below.
            var filepath = info.SampleFilePath.Replace("\\", "/").Split('|').ElementAtOrDefault(0);

            var activity = await db.GetActivityDetailsAsync(input.ActivityId, false);
            
            // The source is chosen in a fixed order: an Antelope activity asks its external app, a
            // registered .NET plugin serves an embedded resource, and anything else reads the
            // stored package.
            if(activity.Type == ActivityType.Antelope)
            {                
                // External apps are keyed by the activity's ProcedureName. A missing entry is a
                // server configuration problem, so the error is a 500 rather than a 404.
                if(!extAppsConfig.ExtApps.TryGetValue(activity.ProcedureName, out var appInfo))
                {
                    throw new ApiException(HttpStatusCode.InternalServerError, $"The application implementing {activity.Schema}.{activity.Name} with id {activity.UniqueId} is not configured");
                }
                
                var payload = new Dictionary<string, object>();
                payload["path"] = filepath;
                // The relative URI assumes the client returned for this app carries a base
                // address. The request is a POST whose JSON body has the single member "path".
                var client = ApiRunController.GetHttpClient(activity.ProcedureName, appInfo);
                HttpRequestMessage request = new HttpRequestMessage() {
                    RequestUri = new Uri("procedures/downloadsample", UriKind.Relative),
                    Method = new HttpMethod("POST")
                };
                // Forwards the current user's identity headers so the external app can apply its
                // own checks.
                ApiRunController.SetUserHeaders(request, db);
                request.Content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
                var response = await client.SendAsync(request);

                if (response.IsSuccessStatusCode)
                {
                    var stream = await response.Content.ReadAsStreamAsync();
                    // Uses the app's content type when one is present and falls back to
                    // octet-stream.
                    return FilesController.CreateFileResponse(Path.GetFileName(filepath), stream.Length, stream, response.Content.Headers.ContentType.MediaType ?? "application/octet-stream");
                }
                // The external app's status code and reason phrase are passed straight back to the
                // caller.
                throw new ApiException(response.StatusCode, response.ReasonPhrase);
            }
            else if (dotNetPluginsInfo.Procedures.TryGetValue(activity.UniqueId, out DotNetProcedureInfo procInfo))
            {
                string mimeType;
                // The MIME type is guessed from the file extension, with octet-stream for unknown
                // extensions.
                if (!extensionMapper.TryGetContentType(filepath, out mimeType))
                {
                    mimeType = "application/octet-stream";
                }
                var stream = procInfo.Module.GetEmbeddedResource(filepath);
                if (stream == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "File does not exist");
                }
                return FilesController.CreateFileResponse(Path.GetFileName(filepath), stream.Length, stream, mimeType);
            }
            else
            {
                // Reads the package of the exact version the input belongs to, so the sample
                // matches that version's definition.
                var (package, _, _, _) = await db.DownloadActivityFileAsync(input.ActivityId, input.ActivityVersion);

                // The archive is opened with leaveOpen true and the package is disposed by its own
                // using. Both are closed when the method leaves this block.
                using (package)
                using (var archive = new ZipArchive(package, ZipArchiveMode.Read, true))
                {
                    foreach (var entry in archive.Entries)
                    {
                        var entryName = entry.FullName.Replace("\\", "/");
                        // Entry names are normalized to forward slashes and compared without
                        // regard to case. This means "A/B.csv" in the archive matches a configured
                        // "a\\b.csv".
                        if (string.Equals(filepath, entryName, StringComparison.OrdinalIgnoreCase))
                        {
                            string mimeType;
                            if (!extensionMapper.TryGetContentType(filepath, out mimeType))
                            {
                                mimeType = "application/octet-stream";
                            }

                            var tempFolder = Path.Combine(ContentRootPath, "App_Data", "temp");
                            Directory.CreateDirectory(tempFolder);
                            // The entry is extracted to its own temp file because the archive and
                            // package stream are disposed when this method returns, while the
                            // response body is read later. The random name avoids collisions
                            // between concurrent downloads; the file is deleted when the response
                            // closes it.
                            var file = Path.Combine(tempFolder, Guid.NewGuid().ToString("N"));
                            
                            entry.ExtractToFile(file);

                            // DeleteOnClose removes the temp copy once the response has finished
                            // reading it.
                            return FilesController.CreateFileResponse(Path.GetFileName(filepath), entry.Length, new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose), mimeType);
                        }
                    }
                }

                // If no archive entry matches the path, the request ends with the same 404 text
                // used for a bad token.
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");
            }            
        }
        
        [Route("retry/{id}")]
        [HttpPost]
        public async Task<ActivityRun> RetryActivityRun(long id)
        {
            var userId = GetUserId();
            var run = await db.GetActivityRunAsync(id, null, true);
            // A missing run is reported as 400, not 404, and the message is marked internal.
            if (run == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid run id") { MessageIsInternal = true };
            }
            if (!await HasAccessToActivityRunAsync(userId, run, "sk.RunActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for running activity failed") { MessageIsInternal = true };
            }
            var activity = await db.GetActivityDetailsAsync(run.ActivityId, true);
            ActivityRun retryRun = null;
            
            // An empty Info means the run has no stored metadata yet, so a fresh object is used.
            var runInfo = string.IsNullOrEmpty(run.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info);
            // OriginalRunType is set only on the first retry. A retry of a retry, which is itself
            // a Checklist run, keeps the type of the run that started the chain.
            if (!runInfo.OriginalRunType.HasValue)
            {
                runInfo.OriginalRunType = run.RunType;
            }

            // A Checklist origin is replaced by its parent's run type. This assumes such a run
            // always has a ParentRunId.
            if (runInfo.OriginalRunType == ActivityRunType.Checklist)
            {
                var parentRun = await db.GetActivityRunAsync(run.ParentRunId.Value, null, false);
                runInfo.OriginalRunType = parentRun.RunType;
            }
            // When the activity has not been republished since the run, the stored inputs are
            // reused unchanged.
            if (run.ActivityVersion == activity.Version)
            {
                // The retry is filed as a Checklist run under the original run. If the original
                // was already a Checklist run, it goes under that run's parent so that every retry
                // hangs off one parent.
                retryRun = await QueueOrRunActivity(this, configSettings, extAppsConfig, dotNetPluginsInfo, activity, run.Inputs,
                userId, run.RunType == ActivityRunType.Checklist ? run.ParentRunId.Value : run.Id, ActivityRunType.Checklist, runInfo, runners);
            }
            else
            {
                // Old inputs are matched to the current definition by name, because parameter ids
                // change between versions.
                var inputs = activity.Inputs.ToDictionary(ai => ai.Name);
                List<ActivityRunInput> retryInputs = new List<ActivityRunInput>();

                // Array inputs produce several run inputs with the same parameter id. The set
                // makes the compatibility check run once per parameter, while every element is
                // still copied.
                var addedParameters = new HashSet<long>();
                foreach (ActivityRunInput runInput in run.Inputs)
                {
                    var runInputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(runInput.ParameterInfo);
                    // A run input whose name no longer exists in the current version is dropped
                    // without error.
                    if (inputs.TryGetValue(runInputInfo.Name, out ActivityInput currentInput))
                    {
                        if (addedParameters.Add(runInput.ActivityParameterId))
                        {
                            var currentInputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(currentInput.Info);
                            // A parameter is compatible only if its range type, cell usages,
                            // variable-rows flag and header row and column counts are all
                            // unchanged.
                            if(currentInputInfo.RangeType != runInputInfo.RangeType || 
                                !currentInputInfo.CellUsages.SequenceEqual(runInputInfo.CellUsages) ||
                                currentInputInfo.RowsVariable != runInputInfo.RowsVariable ||
                                currentInputInfo.HeaderRows != runInputInfo.HeaderRows ||
                                currentInputInfo.HeaderCols != runInputInfo.HeaderCols)
                            {
                                throw new ApiException(HttpStatusCode.BadRequest, "Activity cannot be retried because input types are not compatible with the current version");
                            }
                        }
                        // Each value is re-pointed at the current version's parameter id, and its
                        // file, value, array index and checklist name are kept.
                        var retryInput = new ActivityRunInput
                        {
                            ActivityId = activity.Id,
                            ActivityParameterId = currentInput.Id,
                            ChecklistInputName = runInput.ChecklistInputName,
                            ArrayIndex = runInput.ArrayIndex,
                            FileId = runInput.FileId,
                            Value = runInput.Value
                        };
                        retryInputs.Add(retryInput);
                    }    
                }

                // A new input has been added to this activity after this run
                if (activity.Inputs.Select(i => i.Id).Except(retryInputs.Select(ri => ri.ActivityParameterId)).Any())
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Activity cannot be retried because current version has new inputs");
                }
                
                retryRun = await QueueOrRunActivity(this, configSettings, extAppsConfig, dotNetPluginsInfo, activity, retryInputs.ToArray(),
                userId, run.RunType == ActivityRunType.Checklist ? run.ParentRunId.Value : run.Id, ActivityRunType.Checklist, runInfo, runners);
            }
            
            return retryRun;   
        }
        
        [Route("start")]
        [HttpPost]
        public async Task<ActivityRun> Start(RunActivityInfo runInfo)
        {
            long userId = GetUserId();
            // WaitForCompletion comes from the request body, so a client can choose to block until
            // the run finishes.
            return await StartActual(this, runners, inputValidation, configSettings, extAppsConfig, dotNetPluginsInfo, userId, runInfo, runInfo.WaitForCompletion);
        }

        /// <summary>
        /// skipAccessCheck skips both the run-right check and the active check, and loads the
        /// activity details directly.
        /// </summary>
        internal static async Task<ActivityRun> StartActual(DbController controller, RunnersCollection runners, InputValidationConfig inputValidation, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig, DotNetPluginsInfo dotNetPluginsInfo, long userId, RunActivityInfo runInfo, bool waitUntilComplete, bool skipAccessCheck = false
            )
        {
            var db = controller.db;
            Activity activity;
            if (!skipAccessCheck)
            {
                activity = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", runInfo.ActivityId);
                if (activity == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to run activity") { MessageIsInternal = true };
                }
                if (!activity.IsActive)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, "Activity is not active");
                }
            }
            else
            {
                activity = await db.GetActivityDetailsAsync(runInfo.ActivityId, false);
            }
            // The flattened input text and the new draft name are checked together against the
            // configured input-validation policy.
            var strInput = ExtractText(runInfo.Inputs);
            if (inputValidation.DetectMaliciousInputs(new string[]{ strInput, runInfo.NewDraftName }))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }
            
            // Per-input rights are enforced even when skipAccessCheck is set.
            await (await RunActivityHelper.Create(controller, db, activity, userId, runInfo, true)).EnforcePerInputRights(controller);

            // Check to see if this is an approval flow
            Draft draft = null;
            ApprovalFlowInfo approvalFlow = null;
            ApprovalFlowStatus approvalStatus = null;

            if (activity.ApprovalFlowId != null)
            {
                var approvalFlowDb = await db.GetApprovalFlowByIdAsync(activity.ApprovalFlowId.Value);
                approvalFlow = JsonConvert.DeserializeObject<ApprovalFlowInfo>(approvalFlowDb.Info);
            }

            var draftId = runInfo.DraftId;
            if (draftId != null)
            {
                draft = await db.GetDraftByIdAsync(draftId.Value);
                if (draft == null || draft.ActivityId != runInfo.ActivityId)
                {
                    // Draft problems are reported as 400 and marked internal. The message says
                    // whether the draft was missing or belongs to another activity.
                    throw new ApiException(HttpStatusCode.BadRequest, "Draft " + (draft == null ? "not found" : " activity does not match current activity")) { MessageIsInternal = true };
                }
                // Only approval-flow drafts carry an approval status. Other drafts leave
                // approvalStatus null, so approval starts from the first stage.
                if (draft.Type == DraftType.ApprovalFlow && !string.IsNullOrEmpty(draft.Status))
                {
                    approvalStatus = JsonConvert.DeserializeObject<ApprovalFlowStatus>(draft.Status);
                }
            }

            if (approvalFlow != null)
            {
                // CanApprove returns a nullable result, and null is treated as a refusal. Holders
                // of the admin right are passed to it separately.
                if(!approvalFlow.CanApprove(approvalStatus, userId, await controller.GetActiveRoles(userId), await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin")).GetValueOrDefault())
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed for approval flow") { MessageIsInternal = true };

                if (approvalStatus == null)
                {
                    approvalStatus = new ApprovalFlowStatus();
                }
                // Records this approval for the current stage, with the time as a UTC OLE
                // Automation date. This moves NextStageName forward or clears it when no stages
                // remain.
                approvalFlow.Approve(approvalStatus, userId,  runInfo.Comment, DateTime.UtcNow.ToOADate());

                // Ready to execute, get retrieve values from draft
                if(approvalStatus.NextStageName == null && draft != null)
                {
                    // The stored draft value replaces the request, so the run uses the inputs
                    // saved with the draft rather than anything the final approver sent. draftId
                    // keeps the value it had before this replacement.
                    runInfo = JsonConvert.DeserializeObject<RunActivityInfo>(draft.Value);
                }
            }

            ActivityRun run;

            // No approval flow, or the flow is complete. Run the activity
            if (approvalFlow == null || approvalStatus.NextStageName == null)
            {                
                var newRunInfo = new ActivityRunInfo() { ApprovalFlowStatus = approvalStatus };

                // A WorkflowRunId makes this a workflow step, and that also requires the step's
                // index.
                var type = runInfo.WorkflowRunId != null ? ActivityRunType.Workflow : ActivityRunType.Activity;
                if (runInfo.WorkflowRunId != null)
                {
                    if (runInfo.WorkflowActivityIndex == null)
                        throw new ApiException(HttpStatusCode.BadRequest, "WorkflowActivityIndex must be provided if WorkflowRunId is set");
                    newRunInfo.WorkflowActivityIndex = runInfo.WorkflowActivityIndex.Value;
                }

                // Diagnostics are turned on only when the caller both asks for them and holds the
                // view-file right. Otherwise the request flag is ignored.
                if(runInfo.GenerateDiagnostics && await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.ViewActivityFile"))
                {
                    newRunInfo.GenerateDiagnostics = true;
                }

                // For draft submitted after approval flow complete, the original user is needed for access checks
                // so use the userId from the draft rather than the one of the user currently submitting the draft
                var runAs = (approvalFlow != null ? draft?.UserId : null) ?? userId;
                // Outside a workflow, the parent id passed on is null because WorkflowRunId is
                // null.
                run = await QueueOrRunActivity(controller, configSettings, extAppsConfig, dotNetPluginsInfo, activity, runInfo.Inputs,
                runAs, runInfo.WorkflowRunId, type, newRunInfo, runners);

                if (draftId != null && draft.UserId == runAs)
                {
                    // The draft is removed only after the run has been queued, so a failure while
                    // queuing leaves the draft in place. Another user's draft is left to its owner.
                    await db.DeleteDraftByIdAsync(draftId.Value);
                }
                if (waitUntilComplete)
                {
                    // Replaces the queued run with its state once execution completes.
                    run = await WaitUntilRunIsCompleteAsync(db, run);
                }
            }
            else
            {
                // The flow still has stages left, so the request is stored as a draft instead of
                // being run.
                double now = DateTime.UtcNow.ToOADate();
                string statusString = JsonConvert.SerializeObject(approvalStatus);
                if (draft == null)
                {
                    // A new draft stores the request as its value. An existing draft keeps its
                    // original value and only gets the new status, so the first submitter's inputs
                    // are the ones eventually run.
                    draft = await db.CreateNewDraftAsync(userId, runInfo.ActivityId, DraftType.ApprovalFlow.ToString(), "", now, now, JsonConvert.SerializeObject(runInfo), statusString);
                }
                else
                {
                    await db.UpdateDraftAsync(draft.Id, "", DraftType.ApprovalFlow.ToString(), draft.Value, now, statusString);
                }

                var roles = await controller.GetActiveRoles(userId);
                var hasAdmin = await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin");
                // These flags tell the client whether the current user can approve or reject at
                // the next stage. A null answer counts as no.
                activity.HasAccessToRun = approvalFlow.CanApprove(approvalStatus, userId, roles, hasAdmin).GetValueOrDefault();
                activity.HasAccessToReject = approvalFlow.CanReject(approvalStatus, userId, roles, hasAdmin).GetValueOrDefault();
                // This run exists only in memory and carries the draft id and approval status back
                // to the client.
                run = new ActivityRun
                {
                    DraftId = draft.Id,
                    Activity = activity,
                    Info = JsonConvert.SerializeObject(new ActivityRunInfo
                    {
                        ApprovalFlowStatus = approvalStatus,
                    })                    
                };
            }
            if (approvalStatus != null)
            {
                // Loads the users who have acted on the flow so far, with each user id looked up
                // once.
                run.ApprovalUsers = await db.FindUsersByIdsAsync(approvalStatus.Items.Select(i => i.UserId).Distinct().ToList());
            }
            return run;
        }
    }
}
