/*
 * Serves activity details to clients and builds starter project downloads. Detail requests first
 * pass an access check. They then gain per-right flags, approval and draft state, per-input access
 * and static-folder checks, and finally a type-specific shape read from entries in the activity's
 * stored zip file. Project downloads take two calls: a POST validates the names, saves them as a
 * temporary user setting and returns a token, and an anonymous GET redeems that token, copies a
 * template folder with $name placeholders filled in, zips it and streams the zip back.
 * ConvertToActivityDetails turns procedure info into an unsaved Activity, reusing stored fields
 * when the unique id already exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using PrilaNex.AppModel.Api;
using PrilaNex.Integration;
using PrilaNex.Database;
using System.Runtime.Caching;
using Microsoft.Owin;
using PrilaNex.net;
using System.Xml;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Builds an Activity from procedure info without saving it. When an activity with the same
        /// unique id exists, its id is kept and the version rises by one: stored version 3 gives 4,
        /// and a new activity gives 1. Its type, description, order and flags also carry over.
        /// Otherwise defaults apply, such as the Report type and SingleRun true.
        /// </summary>
        [Route("convert")]
        [HttpPost]
        public async Task<PrilaNex.AppModel.Activity> ConvertToActivityDetails(ConvertToActivityInfo convInfo)
        {
            // Both the schema and the text taken from the procedure info go through the input
            // check before anything is read from the database, and a positive result rejects the
            // whole request.
            if (inputValidation.DetectMaliciousInputs(new string[] { convInfo.Schema, ExtractProcedureText(convInfo.ProcedureInfo) }))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The values provided are disallowed by security policy");
            }
            var procInfo = convInfo.ProcedureInfo;
            var previous = this.db.GetActivityIdByUniqueId(procInfo.unique_id);
            // Stored details are needed only for an existing activity; for a new one
            // previousDetails stays null and each ?? below supplies the default.
            var previousDetails = previous == null ? null : await this.db.GetActivityDetailsAsync(previous.Id, true);
            long userId = this.GetUserId();
            // All three access flags are true for a new activity, since there is nothing stored to
            // check. For an existing one each flag is a separate right lookup against its id,
            // awaited one after another inside the initializer. Function falls back to the group
            // when nothing is stored.
            var activity = new PrilaNex.AppModel.Activity
            {
                Id = previous?.Id ?? 0,
                Version = (previous?.Version ?? 0) + 1,
                Name = procInfo.name,
                Type = previousDetails?.Type ?? ActivityType.Report,
                ProcedureName = previousDetails?.ProcedureName,
                Description = previousDetails?.Description,
                SingleRun = previousDetails?.SingleRun ?? true,
                IsActive = previousDetails?.IsActive ?? true,
                Group = procInfo.group,
                Function = previousDetails?.Function ?? procInfo.group,
                Order = previousDetails?.Order ?? 0,
                UniqueId = procInfo.unique_id,
                Schema = convInfo.Schema,
                EnableDrafts = previousDetails?.EnableDrafts ?? false,
                Inputs = procInfo.inputs.Select(inp => inp.ToActivityInput(procInfo.inputs_require_initialization)).ToList(),
                Outputs = procInfo.outputs.Select(outp => outp.ToActivityOutput()).ToList(),
                HasAccessToRun = previous == null || await this.db.GetActivityByIdWithAccessCheckAsync(userId, this.IsInternetRequest, "sk.RunActivity", previous.Id) != null,
                HasAccessToEdit = previous == null || await this.db.GetActivityByIdWithAccessCheckAsync(userId, this.IsInternetRequest, "sk.EditActivity", previous.Id) != null,
                HasAccessToFile = previous == null || await this.db.GetActivityByIdWithAccessCheckAsync(userId, this.IsInternetRequest, "sk.ViewActivityFile", previous.Id) != null
            };
            // The incoming procedure info is serialized back to JSON as received, so the returned
            // activity carries the same structure the client sent.
            activity.ProcedureInfo = JsonConvert.SerializeObject(procInfo);
            return activity;
        }

        /// <summary>
        /// First step of the project download. Validates the names and checks the schema-creation
        /// right. It then stores the whole request as JSON in a temporary user setting under a
        /// fresh identifier and returns a token for DownloadProjectWithToken to redeem.
        /// </summary>
        [Route("downloadproject/info")]
        [HttpPost]
        public async Task<string> DownloadProject(ValroRixProjectInfo info)
        {
            // All five fields are joined with spaces into a single string, so the input check sees
            // them as one value.
            if (inputValidation.DetectMaliciousInputs(new string[] { info.Language + " " + info.DisplayName + " " + info.ProjectName + " " + info.ModuleName + " " + info.AppKey }))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            // python is compared with EqualsI, while C# uses plain string Equals, which is ordinal
            // and case-sensitive, so only the exact spelling "C#" passes. Any other language is
            // rejected.
            if (!info.Language.EqualsI("python") && !info.Language.Equals("C#"))
                throw new ApiException(HttpStatusCode.BadRequest, "Language must be python or C#");
            if (string.IsNullOrWhiteSpace(info.DisplayName))
                throw new ApiException(HttpStatusCode.BadRequest, "DisplayName must be provided");
            // The project name becomes the zip file name and a folder name, so any character
            // reported by Path.GetInvalidFileNameChars is refused.
            if (string.IsNullOrWhiteSpace(info.ProjectName))
                throw new ApiException(HttpStatusCode.BadRequest, "ProjectName must be provided");
            else if (info.ProjectName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
                throw new ApiException(HttpStatusCode.BadRequest, "ProjectName must not have special characters");
            // The pattern uses character class subtraction: the first character must be a word
            // character that is not a digit, followed by any word characters. So "my_mod" and
            // "_x1" pass, while "1mod" and "my-mod" fail. These names are substituted into
            // template file names and contents.
            if (string.IsNullOrWhiteSpace(info.ModuleName))
                throw new ApiException(HttpStatusCode.BadRequest, "ModuleName must be provided");
            else if (!Regex.IsMatch(info.ModuleName, @"^[\w-[\d]]\w*$"))
                throw new ApiException(HttpStatusCode.BadRequest, "ModuleName must not have special characters and must begin with a letter or underscore");
            // AppKey follows the same rule as ModuleName.
            if (string.IsNullOrWhiteSpace(info.AppKey))
                throw new ApiException(HttpStatusCode.BadRequest, "AppKey must be provided");
            else if (!Regex.IsMatch(info.AppKey, @"^[\w-[\d]]\w*$"))
                throw new ApiException(HttpStatusCode.BadRequest, "AppKey must not have special characters and must begin with a letter or underscore");

            long userId = this.GetUserId();
            if (!await this.db.HasAccessAsync(userId, this.IsInternetRequest, "sk.CreateActivitySchema"))
                throw new ApiException(HttpStatusCode.Forbidden, "You do not have permissions for this operation");

            // The "N" format gives 32 hex digits with no dashes, used both as the setting key and
            // later as the temp folder name. The stored timestamp is the current UTC time as an
            // OLE Automation date.
            var identifier = Guid.NewGuid().ToString("N");
            await db.UpsertUserSettingAsync(userId, "Temp.CK_Project", identifier, JsonConvert.SerializeObject(info), DateTime.UtcNow.ToOADate());

            // The token is generated from the identifier together with the user, session, remote
            // IP and the ValidateRequestIP setting. The GET call must present it to get the
            // identifier back.
            return await FilesController.GenerateAndStoreToken(db, identifier, userId, db.LoggedInSessionId, this.RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }

        /// <summary>
        /// Second step of the project download, reachable anonymously. The token ties the call to a
        /// user, and it yields the identifier and the owning user whose stored setting holds the
        /// project info saved by DownloadProject.
        /// </summary>
        [Route("downloadproject/token/{token}")]
        [HttpGet()]
        [AllowAnonymous()]
        public async Task<HttpResponseMessage> DownloadProjectWithToken(string token)
        {
            // A null identifier means the token did not validate. Both this case and a missing
            // setting answer NotFound with the same message.
            var (identifier, tokenInfo) = await FilesController.ValidateToken(this.db, token, this.RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            if (identifier == null)
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");

            var projectInfoSetting = await db.GetUserSettingsByKeyAsync(tokenInfo.UserId, "Temp.CK_Project", identifier);
            if (projectInfoSetting == null)
                throw new ApiException(HttpStatusCode.NotFound, "Invalid token");

            var info = JsonConvert.DeserializeObject<ValroRixProjectInfo>(projectInfoSetting.Value);

            var outputDir = Path.Combine(ContentRootPath, "App_Data", "temp", identifier);
            Directory.CreateDirectory(outputDir);
            // The zip is written beside the output folder, which is removed once the zip is made;
            // the zip is deleted when the response closes it.
            var projectFileName = outputDir + ".zip";
            // The finally block removes the working folder whether templating and zipping succeed
            // or throw; only the zip outlives this block.
            try
            {

            var templatesDir = ContentRootPath;
            // The csproj sits in the content root only in a development layout, where the
            // templates live in the sibling TordeLia folder.
            if (File.Exists(Path.Combine(templatesDir, "TordeLiaV3.csproj"))) // Running in debug mode?
                templatesDir = Path.Combine(templatesDir, "..", "TordeLia");
            // The template root is the folder literally named $project_name under
            // valrorix/templates/python or valrorix/templates/csharp. Its own name is also a
            // placeholder and becomes the project name in the output.
            var templateProjDir = Path.Combine(templatesDir, "valrorix", "templates",  info.Language.EqualsI("python") ? "python" : "csharp", "$project_name");

            var projectDir = FillValroRixTemplateProject(info, templateProjDir, outputDir);

            // includeBaseDirectory true puts the filled project folder itself at the top of the
            // zip, so a project named Demo unpacks to Demo/ and its contents.
            ZipFile.CreateFromDirectory(projectDir, projectFileName, CompressionLevel.Optimal, true);
            }
            finally
            {
                Directory.Delete(outputDir, true);
            }

            // DeleteOnClose removes the zip once the response has sent and closed the stream;
            // Length is read before the stream is handed over.
            var stream = new FileStream(projectFileName, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
            return FilesController.CreateFileResponse(info.ProjectName + ".zip", stream.Length, stream, "application/zip");
        }

        /// <summary>
        /// Maps the four placeholder names used by templates to the request's values. Any other
        /// $name found in a template has no entry, so ReplaceVariable throws KeyNotFoundException
        /// on it.
        /// </summary>
        static string FillValroRixTemplateProject(ValroRixProjectInfo info, string templateDir, string outputDir)
        {
            var variableValues = new Dictionary<string, string>()
            {
                { "project_name", info.ProjectName },
                { "module_name", info.ModuleName },
                { "app_display_name", info.DisplayName },
                { "app_key", info.AppKey },
            };

            return CopyTemplateFilesRecursive(templateDir, outputDir, variableValues);
        }

        /// <summary>
        /// Recreates srcDir under outputDir depth-first, passing the folder name, each file name
        /// and each file's text through ReplaceVariable. Returns the path of the new folder for
        /// srcDir; for the top call that is the project folder that gets zipped.
        /// </summary>
        static string CopyTemplateFilesRecursive(string srcDir, string outputDir, Dictionary<string, string> variableValues)
        {
            var newProjDir = Path.Combine(outputDir, ReplaceVariable(Path.GetFileName(srcDir), variableValues));
            Directory.CreateDirectory(newProjDir);

            foreach (var file in Directory.GetFiles(srcDir))
            {
                var fileName = Path.GetFileName(file);
                var outFileName = ReplaceVariable(fileName, variableValues);
                var fileData = ReplaceVariable(File.ReadAllText(file), variableValues);
                File.WriteAllText(Path.Combine(newProjDir, outFileName), fileData);
            }

            // Subfolders are handled after the files, each nested under the newly named folder, so
            // placeholders in folder names at any depth are replaced.
            foreach (var dir in Directory.GetDirectories(srcDir))
                CopyTemplateFilesRecursive(dir, newProjDir, variableValues);

            return newProjDir;
        }

        /// <summary>
        /// Replaces each $name whose name starts with a letter or underscore. A $ directly preceded
        /// by another $ is left alone. In "$$user_key" the scan finds no name after the first $,
        /// then matches $user_key at index 1, sees '$' before it and returns the match unchanged,
        /// so both dollars survive. With ModuleName calc, "$module_name.py" becomes "calc.py".
        /// </summary>
        static string ReplaceVariable(string input, Dictionary<string, string> variableValues)
        {
            var regex = new Regex(@"\$([\w-[\d]]\w*)");
            return
                regex.Replace(input, (m) =>
                {
                    if (m.Index == 0 || input[m.Index - 1] != '$') // Don't replace $$user_key
                        return variableValues[m.Groups[1].Value];
                    else
                        return m.Value;
                });
        }

        /// <summary>
        /// Returns the full detail view of one activity. A draftId of 0 asks for the draft list, a
        /// non-zero value loads that draft, and design adds the last run. A null from DetailsActual
        /// means the view right was missing, which becomes Forbidden.
        /// </summary>
        [Route("details/{id}/{draftId?}")]
        [HttpGet()]
        public async Task<PrilaNex.AppModel.Activity> Details(long id, long? draftId = null, bool design = false)
        {
            var result = await DetailsActual(this, this.GetUserId(), id, draftId, design);
            if (result == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for activity failed") { MessageIsInternal = true };
            return result;
        }

        /// <summary>
        /// Shared detail builder; it is internal static and takes the controller as a parameter, so
        /// it needs no instance of this class. Returns null only when the view right check fails;
        /// every later step fills fields on the loaded activity or throws. Access flags are set
        /// before the approval and draft steps that can clear or replace HasAccessToRun, and the
        /// type-specific conversion comes last so it copies all earlier fields.
        /// </summary>
        internal static async Task<PrilaNex.AppModel.Activity> DetailsActual(DbController controller, long userId, long id, long? draftId, bool design)
        {
            DbContext db = controller.db;
            if (await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.ViewActivity", id) == null)
                return null;

            var activity = await db.GetActivityDetailsAndLastRunAsync(id, true);
            // Roles and admin state are loaded by whichever of the approval, draft-list or
            // draft-status steps needs them first, and reused while activeRoles is non-null.
            // isUserAdmin is assigned at the same point each time.
            HashSet<string> activeRoles = null;
            bool? isUserAdmin = null;

            // In design mode, a non-single-run activity with no shared last run falls back to this
            // user's last run. A run from a different version is dropped: a version 2 run on an
            // activity at version 3 is discarded. A surviving run is reloaded in full by its id.
            if (design)
            {
                if (activity.LastRun == null && !activity.SingleRun)
                    activity.LastRun = await db.GetActivityLastRunByUserIdAsync(id, userId);
                if (activity.LastRun != null && activity.LastRun.ActivityVersion != activity.Version)
                    activity.LastRun = null;
                if (activity.LastRun != null)
                    activity.LastRun = await db.GetActivityRunAsync(activity.LastRun.Id);
            }

            // Each flag is a separate right lookup. HasAccessToRun may still be cleared or
            // replaced by the approval steps below.
            activity.HasAccessToEdit = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.EditActivity", id) != null;
            activity.HasAccessToRun = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", id) != null;
            activity.HasAccessToFile = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.ViewActivityFile", id) != null;

            ApprovalFlowInfo approvalFlow = null;
            // With an approval flow, running counts as approving. The user keeps run access only
            // if CanApprove with no status returns true, and a null answer counts as false through
            // GetValueOrDefault.
            if (activity.ApprovalFlowId != null)
            {
                activity.RequiresApproval = true;
                var flow = await db.GetApprovalFlowByIdAsync(activity.ApprovalFlowId.Value);
                approvalFlow = JsonConvert.DeserializeObject<ApprovalFlowInfo>(flow.Info);
                if (activeRoles == null)
                {
                    activeRoles = await controller.GetActiveRoles(userId);
                    isUserAdmin = await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin");
                }

                if (!approvalFlow.CanApprove(null, userId, activeRoles, isUserAdmin.Value).GetValueOrDefault())
                    activity.HasAccessToRun = false;
            }

            // Sets HasAccess only on inputs that name a right; the others keep their loaded value.
            if (activity.Inputs != null)
            {
                await FetchPerInputAccess(controller, db, userId, activity.Inputs);
            }

            // A draftId of 0 lists drafts only when drafts are enabled. With drafts disabled, or
            // with draftId null, neither branch runs and Drafts stays as loaded. The flow info is
            // passed along, and it is null when the activity has no approval flow.
            if (draftId == 0 && activity.EnableDrafts) // Fetch all drafts (tasks) related to this activity
            {
                if (activeRoles == null)
                {
                    activeRoles = await controller.GetActiveRoles(userId);
                    isUserAdmin = await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin");
                }
                activity.Drafts = await DraftsController.GetDraftsByActivity(db, userId, activeRoles, isUserAdmin.Value, id, approvalFlow);
            }
            else if (draftId != null && draftId != 0)
            {
                // A draft must exist and belong to this activity; otherwise the request fails with
                // BadRequest.
                var draft = await db.GetDraftByIdAsync(draftId.Value);
                if (draft == null || draft.ActivityId != id)
                    throw new ApiException(HttpStatusCode.BadRequest, $"InvalidDraft: The draft {draftId.Value} is not valid.");

                // The raw draft JSON is returned as stored unless two things hold: it parses as
                // RunActivityInfo with inputs, and GetStoredFileNames gives a non-empty result. In
                // that case the enriched object is serialized in its place. A parse failure is
                // logged and the raw text is kept.
                activity.DraftRunInfo = draft.Value;
                RunActivityInfo runActivityInfo = null;
                try 
                {
                    runActivityInfo = JsonConvert.DeserializeObject<RunActivityInfo>(draft.Value);
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Failed to deserialize draft as RunActivityInfo");
                }
                if (runActivityInfo?.Inputs != null && runActivityInfo.Inputs.Length > 0)
                {
                    runActivityInfo.StoredFileNames = GetStoredFileNames(db, runActivityInfo.Inputs);
                    if (runActivityInfo.StoredFileNames != null && runActivityInfo.StoredFileNames.Count > 0)
                        activity.DraftRunInfo = JsonConvert.SerializeObject(runActivityInfo);
                }

                // A non-empty status string is passed through raw and also parsed to set the
                // approval rights and find the approvers.
                if (!string.IsNullOrEmpty(draft.Status))
                {
                    activity.ApprovalFlowStatus = draft.Status;

                    if (activeRoles == null)
                    {
                        activeRoles = await controller.GetActiveRoles(userId);
                        isUserAdmin = await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin");
                    }

                    var status = JsonConvert.DeserializeObject<ApprovalFlowStatus>(draft.Status);
                    // When a draft carries an approval status, the run and reject rights come from
                    // that status and replace the earlier value. This happens only when the
                    // activity has an approval flow id, since approvalFlow is set only then.
                    if (approvalFlow != null)
                    {
                        activity.HasAccessToRun = approvalFlow.CanApprove(status, userId, activeRoles, isUserAdmin.Value).GetValueOrDefault();
                        activity.HasAccessToReject = approvalFlow.CanReject(status, userId, activeRoles, isUserAdmin.Value).GetValueOrDefault();
                    }
                    // Each user id in the status items is looked up once, because duplicates are
                    // removed before the query.
                    activity.ApprovalUsers = await db.FindUsersByIdsAsync(status.Items.Select(i => i.UserId).Distinct().ToList());
                }
            }

            // Runs after all access steps. It sets PresetValueError on each input and may rewrite
            // static folder paths without trailing slashes.
            if (activity.Inputs != null)
                ValidateStaticFolders(activity.Inputs);

            // Conversion to a subtype goes through a JSON round trip of the current activity.
            // Every serialized property set so far carries over into the new object before the
            // type-specific fields are added.
            if (activity.Type == ActivityType.SavedAnalysisReport)
            {
                TableDefinition tableDef = null;
                // Here analysisactivity has to be downloaded from file because client expects it that way for take action results view
                var (stream, _, _, _) = await db.DownloadActivityFileAsync(activity.Id, activity.Version);
                using (stream)
                {
                    // The table definition comes from the TableDefinition.json entry at the root
                    // of the activity's stored zip.
                    tableDef = JsonConvert.DeserializeObject<TableDefinition>(ReadFileAsString(stream, "TableDefinition.json"));
                }

                var report = JsonConvert.DeserializeObject<SavedAnalysisActivity>(JsonConvert.SerializeObject(activity));

                // SourceId is moved from the table definition onto the report and cleared in the
                // table, so it appears once in the response.
                report.SourceId = tableDef.SourceActivityId;
                tableDef.SourceActivityId = null;
                report.Table = tableDef;

                long dataSourceId = 0;
                // A GUID source id is a unique id and is resolved to the numeric id. Any other
                // value is parsed as a number, so "42" gives 42 and "0" gives 0, which skips the
                // source lookup. A found source is expanded as an analysis, and its UniqueId
                // replaces SourceId, so a numeric id is returned in GUID form.
                if (Guid.TryParse(report.SourceId, out var guid))
                {
                    dataSourceId = db.GetActivityIdByUniqueId(guid).Id;
                }
                else
                {
                    dataSourceId = long.Parse(report.SourceId);  // for views the uniqueid is 0
                }

                if (dataSourceId != 0)
                {
                    report.Source = await GetAnalysisActivityDetails(db, await db.GetActivityDetailsAsync(dataSourceId, false));
                    report.SourceId = report.Source.UniqueId.ToString();
                }

                activity = report;
            }
            else if (activity.Type == ActivityType.Analysis)
            {
                activity = await GetAnalysisActivityDetails(db, activity);
            }
            else if (activity.Type == ActivityType.Procedure)
            {
                activity = await GetProcedureActivityDetails(db, activity);
            }
            else if (activity.Type == ActivityType.Report || activity.Type == ActivityType.FlowchartReport)
            {
                // Report and flowchart report activities get the stored file's whole text as
                // ProcedureInfo; other types are returned as loaded.
                activity.ProcedureInfo = await GetProcedureInfo(db, activity.Id, activity.Version);
            }

            return activity;
        }

        /// <summary>
        /// Changes the inputs in place, parsing each input's Info JSON to find its optional right
        /// name.
        /// </summary>
        private static async Task FetchPerInputAccess(ControllerBase controller, DbContext db, long userId, List<ActivityInput> inputs)
        {
            foreach (var input in inputs)
            {
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                if (!String.IsNullOrEmpty(info.RightName))
                {
                    input.HasAccess = await db.HasAccessAsync(userId, controller.IsInternetRequest, info.RightName);
                }
            }
        }

        /// <summary>
        /// Analysis activities keep their data source in one of two places: a table view row keyed
        /// by the activity id, or the AnalysisDataSource.json entry of the stored zip when no row
        /// exists. Either way the result is attached to an AnalysisActivity made by JSON round
        /// trip.
        /// </summary>
        private static async Task<AnalysisActivity> GetAnalysisActivityDetails(DbContext db, Activity activity)
        {
            TableViewInfo dataSource = null;
            var tableView = await db.GetTableViewByIdAsync(activity.Id);
            if (tableView == null)  // For analysis options 1
            {
                var (stream, _, _, _) = await db.DownloadActivityFileAsync(activity.Id, activity.Version);
                using (stream)
                {
                    dataSource = JsonConvert.DeserializeObject<TableViewInfo>(ReadFileAsString(stream, "AnalysisDataSource.json"));
                }
            }
            else                    // For analysis options 2
            {
                dataSource = JsonConvert.DeserializeObject<TableViewInfo>(tableView.Info);
            }

            var analysis = JsonConvert.DeserializeObject<AnalysisActivity>(JsonConvert.SerializeObject(activity));
            analysis.DataSource = dataSource;
            return analysis;
        }

        /// <summary>
        /// Returns the whole stored file as text without treating it as a zip; a zero-length file
        /// yields null. The using block disposes the stream, and the reader is not disposed.
        /// </summary>
        private static async Task<string> GetProcedureInfo(DbContext db, long activityId, long activityVersion)
        {
            var (stream, _, _, length) = await db.DownloadActivityFileAsync(activityId, activityVersion);
            using (stream)
            {
                if (length == 0)    // When using for tests
                    return null;
                var reader = new StreamReader(stream);      // Not using using to prevent closing of wrapped stream
                return await reader.ReadToEndAsync();
            }
        }

        /// <summary>
        /// Reads ProcedureInfo.json from the stored zip and attaches it, parsed, to a
        /// ProcedureActivity copied from the activity by JSON round trip.
        /// </summary>
        private static async Task<ProcedureActivity> GetProcedureActivityDetails(DbContext db, Activity activity)
        {
            ProcInfo procDescription = null;
            var (stream, _, _, _) = await db.DownloadActivityFileAsync(activity.Id, activity.Version);
            using (stream)
            {
                procDescription = JsonConvert.DeserializeObject<ProcInfo>(ReadFileAsString(stream, "ProcedureInfo.json"));
            }

            var procedure = JsonConvert.DeserializeObject<ProcedureActivity>(JsonConvert.SerializeObject(activity));
            procedure.ProcedureInfo = procDescription;
            return procedure;
        }

        /// <summary>
        /// Looks up a zip entry by full name, ignoring case and treating backslashes as slashes, so
        /// "TableDefinition.json" matches only an entry at the archive root. Returns the first
        /// match's text, or null when nothing matches. leaveOpen keeps the caller's stream open, so
        /// the caller's using block is the one that disposes it.
        /// </summary>
        private static string ReadFileAsString(Stream stream, string fileName)
        {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true))
            {
                foreach (var entry in archive.Entries)
                {
                    var fullName = entry.FullName.Replace("\\", "/");
                    if (string.Equals(fileName, fullName, StringComparison.OrdinalIgnoreCase))
                    {
                        using (var entryReader = new StreamReader(entry.Open()))
                        {
                            return entryReader.ReadToEnd();
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Details for the target of an activity link. The caller needs the link right on the link
        /// and the run right on the link's ActivityId. The returned activity is LinkedActivityId,
        /// loaded with its last run and passed only through static-folder validation.
        /// </summary>
        [Route("linkedActivityDetails/{id}")]
        [HttpGet()]
        public async Task<PrilaNex.AppModel.Activity> LinkedActivityDetails(long id)
        {
            long userId = this.GetUserId();
            var link = await this.db.GetActivityLinkWithAccessCheckAsync(userId, this.IsInternetRequest, "sk.RunActivityLink", id);
            if (link == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for linked activity details failed") { MessageIsInternal = true };

            if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, this.IsInternetRequest, "sk.RunActivity", link.ActivityId) == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for running activity failed") { MessageIsInternal = true };

            var activity = await db.GetActivityDetailsAndLastRunAsync(link.LinkedActivityId, true);
            ValidateStaticFolders(activity.Inputs);
            return activity;
        }

        /// <summary>
        /// Strips every trailing backslash or slash, so C:\data\\ becomes C:\data, and a string of
        /// only slashes, such as "/", becomes empty. Null and empty strings come back unchanged.
        /// </summary>
        static string RemoveTrailingSlashes(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
                return folderPath;

            var i = folderPath.Length - 1;
            for (; i >= 0; i--)
            {
                var ch = folderPath[i];
                if (ch != '\\' && ch != '/')
                    break;
            }

            return folderPath.Substring(0, i + 1);
        }

        /// <summary>
        /// Checks inputs whose first cell usage is StaticFolder and records the result in
        /// PresetValueError. The error is cleared to null for every other input and every valid
        /// one. PresetValue holds JSON: a JSON string is a literal path, and an object with a
        /// string FolderKey names an entry in StaticFolder.Folders. Returns false if any input got
        /// an error.
        /// </summary>
        private static bool ValidateStaticFolders(List<ActivityInput> inputs)
        {
            bool valid = true;
            foreach (var input in inputs)
            {
                string currentFolderValueIssue = null;
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                if (info.CellUsages[0] == CellValueUsage.StaticFolder)
                {
                    object presetValue = null;
                    // Invalid JSON is swallowed here. presetValue then stays null and, because
                    // PresetValue itself is not null, the input falls through to the
                    // unsupported-format message.
                    try
                    {
                        if (input.PresetValue != null)
                            presetValue = JsonConvert.DeserializeObject(input.PresetValue);
                    }
                    catch
                    {
                    }

                    if (input.PresetValue == null)
                    {
                        currentFolderValueIssue = "Folder must be specified";
                    }
                    else if (presetValue is string folderPath)
                    {
                        // Remove endslash
                        folderPath = RemoveTrailingSlashes(folderPath);
                        // A path made only of slashes is empty at this point and is reported as
                        // missing; otherwise it must be rooted and exist on this machine.
                        if (string.IsNullOrEmpty(folderPath))
                        {
                            currentFolderValueIssue = "A folder path must be specified";
                        }
                        else if (!Path.IsPathRooted(folderPath))
                        {
                            currentFolderValueIssue = $"Folder path must be absolute";
                        }
                        else if (!Directory.Exists(folderPath))
                        {
                            currentFolderValueIssue = $"The specified folder path does not exist or could not be accessed";
                        }
                        else
                        {
                            // Only a valid literal path is rewritten, serialized again without its
                            // trailing slashes, so D:\logs\ is stored back as D:\logs. Invalid
                            // ones keep their original value.
                            input.PresetValue = JsonConvert.SerializeObject(folderPath);
                        }
                    }
                    else if (presetValue is JObject folderObj)
                    {
                        // Key-based presets are never rewritten. The key must be a non-empty
                        // string, and its configured path must be set, rooted and existing. A
                        // FolderKey of another JSON type, or a missing key, counts as unsupported.
                        if (folderObj.TryGetValue("FolderKey", out var folderKeyToken) && folderKeyToken.Type == JTokenType.String)
                        {
                            var folderKey = folderKeyToken.Value<string>();
                            if (string.IsNullOrEmpty(folderKey))
                            {
                                currentFolderValueIssue = "A folder key must be specified";
                            }
                            else
                            {
                                if (!StaticFolder.Folders.TryGetValue(folderKey, out var configuredPath) || string.IsNullOrEmpty(configuredPath))
                                {
                                    currentFolderValueIssue = $"The static folder '{folderKey}' has not been configured";
                                }
                                else if (!Path.IsPathRooted(configuredPath))
                                {
                                    currentFolderValueIssue = $"The configured path for '{folderKey}' must be absolute";
                                }
                                else if (!Directory.Exists(configuredPath))
                                {
                                    currentFolderValueIssue = $"The configured path for '{folderKey}' does not exist or could not be accessed";
                                }
                            }
                        }
                        else
                        {
                            currentFolderValueIssue = "Unsupported format for static folder preset value";
                        }
                    }
                    else
                    {
                        // Any other parsed shape, such as a number, an array or a boolean, is
                        // unsupported.
                        currentFolderValueIssue = "Unsupported format for static folder preset value";
                    }
                }

                input.PresetValueError = currentFolderValueIssue;
                if (!string.IsNullOrEmpty(currentFolderValueIssue))
                    valid = false;
            }

            return valid;
        }
    }
}
