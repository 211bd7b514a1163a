/*
 * Serves the authenticated activities API. A GET builds an ActivitiesInfo for the calling user,
 * and a POST publishes an uploaded activity file. The GET fills one ActivitiesInfo in sequence.
 * First the database step adds activities with edit and run flags, approval state, drafts, runs,
 * checklists, schemas and connections. Then guide titles and docs repositories come from the git
 * repos directory, and last standalone app navigation comes from the apps folder.
 * FillActivitiesAsync is static and takes the database, user and request origin from whatever
 * DbController it is given. Create stores the multipart parts on disk, checks the form fields and
 * hands the first file to PublishActivityAsync.
 */
using log4net.Util;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using Activity = PrilaNex.AppModel.Activity;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.net;
using PrilaNex.Web;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.UI;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/activities")]
    [Authorize]
    public partial class ActivitiesController
        : DbController
    {
        // Populated by the extension DI mechanism
        private IContentTypeProvider extensionMapper = null;
        /// <summary>
        /// Passed to PublishActivityAsync when an uploaded activity is published.
        /// </summary>
        private RunnersCollection runners = null;
        /// <summary>
        /// Screens the submitted activity name in Create before anything is published.
        /// </summary>
        private InputValidationConfig inputValidation = null;
        private AuthProvidersConfig authProvidersConfig;
        /// <summary>
        /// Database connection settings forwarded to PublishActivityAsync.
        /// </summary>
        private DbConnectionsConfig dbConnections;
        private ProcConfigSettings configSettings = null;
        private DotNetPluginsInfo dotNetPluginsInfo = null;
        private ExtAppsConfig extAppsConfig;
        /// <summary>
        /// Supplies GitReposDirectory, the root under which guides and docs repositories are looked
        /// up; an empty value turns that scan off.
        /// </summary>
        private GitHostingConfig gitHostingConfig = null;

        /// <summary>
        /// Each dependency is kept in a field for the request's lifetime, and the database context
        /// goes to the DbController base.
        /// </summary>
        public ActivitiesController(
            DbContext db,
            RunnersCollection runners,
            IContentTypeProvider extensionMapper,
            InputValidationConfig inputValidation,
            AuthProvidersConfig authProvidersConfig,
            DbConnectionsConfig dbConnectionsConfig,
            ProcConfigSettings configSettings,
            ExtAppsConfig extAppsConfig,
            DotNetPluginsInfo dotNetPluginsInfo,
            GitHostingConfig gitHostingConfig
        ) : base(db)
        {
            this.runners = runners;
            this.extensionMapper = extensionMapper;
            this.inputValidation = inputValidation;
            this.authProvidersConfig = authProvidersConfig;
            this.dbConnections = dbConnectionsConfig;
            this.configSettings = configSettings;
            this.dotNetPluginsInfo = dotNetPluginsInfo;
            this.extAppsConfig = extAppsConfig;
            this.gitHostingConfig = gitHostingConfig;
        }
        // GET: api/activities
        [Route("{moduleName?}")]
        [HttpGet]
        public async Task<ActivitiesInfo> Get(string moduleName = "", bool versions = false, bool runs = true, bool userSpecific = false)
        {
            var userId = GetUserId();
            var activitiesInfo = new ActivitiesInfo();

            // An empty moduleName lists activities across every schema the user can reach.
            // RightName and InactiveAlso keep their FetchActivitiesQuery defaults here.
            await FillActivitiesAsync(this, activitiesInfo, moduleName, new FetchActivitiesQuery()
            { 
                Versions = versions,
                Runs = runs,
                UserSpecific = userSpecific,
            } );

            await FillAvaModulesAsync(activitiesInfo, moduleName);
            // Must follow FillActivitiesAsync, because it walks activitiesInfo.Schemas, which that
            // step assigns.
            await FillFromDocsReposAsync(activitiesInfo);
            await FillStandaloneAppsAsync(activitiesInfo, userId);
            return activitiesInfo;
        }

        /// <summary>
        /// Loads the activities the user holds query.RightName for and then decorates each one in
        /// place. Later steps depend on activitiesInfo.Activities, so this assignment comes first.
        /// </summary>
        public static async Task FillActivitiesAsync(
            DbController controller,
            ActivitiesInfo activitiesInfo,
            string moduleName,
            FetchActivitiesQuery query)
        {
            var versions = query.Versions;
            var runs = query.Runs;
            var userSpecific = query.UserSpecific;
            var db = controller.db;
            var userId = controller.GetUserId();
            var roles = await controller.GetActiveRoles(userId);
            // The admin flag and the roles are handed to each approval flow's CanApprove check
            // further down.
            var isUserAdmin = await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin");

            IEnumerable<Activity> activities;
            HashSet<long> editActivities, runActivities;
            // Each branch runs three access-checked queries: one for the requested right, and one
            // each for edit and run rights. Only the edit and run Ids are kept, in sets for quick
            // membership tests.
            if (string.IsNullOrEmpty(moduleName))
            {
                activities = await db.GetActivitiesWithAccessCheckAsync(userId, controller.IsInternetRequest, query.RightName);
                editActivities = new HashSet<long>((await db.GetActivitiesWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.EditActivity")).Select(a => a.Id));
                runActivities = new HashSet<long>((await db.GetActivitiesWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity")).Select(a => a.Id));
            }
            else
            {
                activities = await db.GetActivitiesInSchemaWithAccessCheckAsync(userId, controller.IsInternetRequest, query.RightName, moduleName);
                editActivities = new HashSet<long>((await db.GetActivitiesInSchemaWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.EditActivity", moduleName)).Select(a => a.Id));
                runActivities = new HashSet<long>((await db.GetActivitiesInSchemaWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", moduleName)).Select(a => a.Id));
            }
            // Unless InactiveAlso is set, activities with IsActive false are dropped before the
            // list is built.
            if (!query.InactiveAlso)
            {
                activities = activities.Where(a => a.IsActive);
            }

            // Materialised once so the flags and drafts set below land on the same objects
            // returned to the caller.
            activitiesInfo.Activities = activities.ToList();

            // Mark which activities do require approval and if they contain
            // the user's approval or not.
            var allApprovalFlows = await db.GetApprovalFlowsAsync();
            // Keyed by flow Id. ToDictionary throws on duplicate Ids, and the indexer below throws
            // if an activity names a flow Id that is absent.
            var approvalFlows = allApprovalFlows.ToDictionary(af => af.Id);

            IEnumerable<Draft> moduleDrafts = Enumerable.Empty<Draft>();
            // Drafts are only fetched for user-specific requests. Otherwise the empty sequence
            // leaves every activity with an empty Drafts list and no draft counts.
            if (userSpecific)
            {
                moduleDrafts = await db.GetModuleDraftsAsync(moduleName, userId);
            }

            // A lookup returns an empty sequence for an activity with no drafts, so the indexing
            // below needs no existence check.
            var moduleDraftsByActivity = moduleDrafts.ToLookup(d => d.ActivityId);
            foreach (var activity in activitiesInfo.Activities)
            {
                activity.HasAccessToEdit = editActivities.Contains(activity.Id);
                activity.HasAccessToRun = runActivities.Contains(activity.Id);

                if (activity.ApprovalFlowId != null)
                {
                    activity.RequiresApproval = true;
                    var approvalFlowInfo =
                        JsonConvert.DeserializeObject<ApprovalFlowInfo>(approvalFlows[activity.ApprovalFlowId.Value].Info);
                    // CanApprove returns a nullable result, and anything other than true, null
                    // included, withdraws run access. This step can only remove the run right
                    // granted by runActivities, never add it.
                    if (approvalFlowInfo.CanApprove(null, userId, roles, isUserAdmin) != true)
                    {
                        activity.HasAccessToRun = false;
                    }
                }

                var drafts = moduleDraftsByActivity[activity.Id];

                activity.Drafts = new List<Draft>();
                // Drafts keeps at most the first autosaved draft and the first approval draft,
                // while the counts record the totals. For example, three autosaved drafts give
                // Drafts one autosaved entry and DraftsCount 3.
                var autosavedDraft = drafts.FirstOrDefault(d => d.Type == DraftType.Autosaved);
                if (autosavedDraft != null)
                {
                    activity.Drafts.Add(autosavedDraft);
                    activity.DraftsCount = drafts.Count(d => d.Type == DraftType.Autosaved);
                }

                var approvalDraft = drafts.FirstOrDefault(d => d.Type == DraftType.ApprovalFlow);
                if (approvalDraft != null)
                {
                    // The draft's Status holds approval-flow JSON, and its NextStageName is copied
                    // onto the draft so the next stage travels with it.
                    var status = JsonConvert.DeserializeObject<ApprovalFlowStatus>(approvalDraft.Status);
                    approvalDraft.NextStage = status.NextStageName;
                    activity.Drafts.Add(approvalDraft);
                    activity.ApprovalFlowsCount = drafts.Count(d => d.Type == DraftType.ApprovalFlow);
                }
            }

            if (versions)
            {
            // Fill activity version history.
                await db.FillActivityVersionHistoryAsync(activitiesInfo.Activities);
            }


            if (runs)
            {
                // When userSpecific is set, last runs are limited to this user; null asks for runs
                // by any user.
                await db.FillActivityLastRunsAsync(activitiesInfo.Activities, userSpecific ? userId : (long?)null);
            }

            // The runs flag is passed along, so checklist data follows the same choice as activity
            // runs.
            activitiesInfo.Checklists = await db.GetChecklistsAsync(activitiesInfo.Activities, runs);

            // Get necessary ActivitySchemes.
            var schemaNames = activitiesInfo.Activities.Select(a => a.Schema).Distinct().ToList();

            (activitiesInfo.Schemas, activitiesInfo.Groups, activitiesInfo.Functions) =
                await db.GetActivitySchemasGroupsFunctionsAsync(schemaNames);

            // Schemas where the user may create activities are flagged and placed first. Schemas
            // reached only through the listed activities follow, skipping names already present.
            // For example, create rights on {A, B} and activity schemas {B, C} give A, B (flagged)
            // and C.
            var createActivitySchemas = await db.GetSchemasWithCreateActivityAccessAsync(userId, controller.IsInternetRequest);
            createActivitySchemas.ForEach(sch => sch.CanCreateActivity = true);

            var createRightSchemasNames = new HashSet<string>(createActivitySchemas.Select(s => s.Name));
            createActivitySchemas.AddRange(activitiesInfo.Schemas.Where(s => !createRightSchemasNames.Contains(s.Name)));
            activitiesInfo.Schemas = createActivitySchemas;

            // Get External connections used in activities in this module.
            var connections = await db.GetAllExternalConnectionAsync();
            // The full list from GetAllExternalConnectionAsync is assigned without filtering by
            // module.
            activitiesInfo.ExternalConnections = connections;
        }

        private async Task FillAvaModulesAsync(ActivitiesInfo activitiesInfo, string moduleName)
        {
        }

        /// <summary>
        /// Reads AsciiDoc index files from the git repos directory. It sets a guide title on each
        /// listed schema and builds the ordered list of docs repositories.
        /// </summary>
        private async Task FillFromDocsReposAsync(ActivitiesInfo activitiesInfo)
        {
            var userId = GetUserId();

            bool isInternetRequest = IsInternetRequest;
            // Returning here skips both guides and docs repos, so DocsRepos is left unassigned.
            if (string.IsNullOrEmpty(gitHostingConfig.GitReposDirectory))
            {
                return; // No local repos to scan
            }

            // Add guide information
            foreach (var schema in activitiesInfo.Schemas)
            {
                // Each schema's guide lives at <GitReposDirectory>/guides/<schema
                // name>/index.adoc. Schemas without that file get no GuideTitle.
                var indexPath = Path.Combine(gitHostingConfig.GitReposDirectory, "guides", schema.Name, "index.adoc");
                if (File.Exists(indexPath))
                {
                    var docInfo = await RepoDocsController.GetAsciiDocInfoAsync(indexPath);
                    if (docInfo != null)
                    {
                        // An index with no AccessRight is visible to everyone; otherwise the user
                        // must hold that right for the title to be shown.
                        bool hasAccess = string.IsNullOrEmpty(docInfo.AccessRight);
                        if (!hasAccess)
                        {
                            hasAccess = 
                                await db.HasAccessAsync(userId, isInternetRequest, docInfo.AccessRight);
                        }

                        if (hasAccess)
                        {
                            schema.GuideTitle = docInfo.Title;
                        }
                    }
                }
            }

            // Every direct subfolder of docs that holds a parsable index.adoc becomes one
            // DocsRepoInfo, named by its folder.
            var reposDocsDirectory = Path.Combine(gitHostingConfig.GitReposDirectory, "docs");
            var docsRepos = new List<DocsRepoInfo>();

            if (Directory.Exists(reposDocsDirectory))
            {
                // Walk through subdirectories and collect index info
                foreach (var docsRepoDir in Directory.GetDirectories(reposDocsDirectory))
                {
                    var indexPath = Path.Combine(docsRepoDir, "index.adoc");
                    if (File.Exists(indexPath))
                    {
                        var docInfo = await RepoDocsController.GetAsciiDocInfoAsync(indexPath);
                        if (docInfo != null)
                        {
                            docsRepos.Add(new DocsRepoInfo
                            {
                                DirectoryName = Path.GetFileName(docsRepoDir),
                                Index = docInfo
                            });
                        }
                    }
                }
            }

            // Sort by order
            docsRepos.Sort((a, b) => a.Index.Order.CompareTo(b.Index.Order));
            // The list has already been sorted ascending by Index.Order. List.Sort is not stable,
            // so repos with equal Order values can appear in any order.
            activitiesInfo.DocsRepos = docsRepos;
        }

        /// <summary>
        /// Scans &lt;app base directory&gt;/apps. Each subfolder's index.json supplies the
        /// navigation entry for one standalone app, keyed by folder name.
        /// </summary>
        private async Task FillStandaloneAppsAsync(ActivitiesInfo activitiesInfo, long userId)
        {
            var appsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "apps");
            if (!Directory.Exists(appsDirectory))
            {
                return;
            }

            foreach (var appDir in Directory.GetDirectories(appsDirectory))
            {
                var indexPath = Path.Combine(appDir, "index.json");
                var dirName = Path.GetFileName(appDir);
                StandaloneAppIndex appIndex;
                // A missing or malformed index.json is logged and that folder skipped, so one bad
                // app does not stop the others from loading.
                try
                {
                    appIndex = JsonConvert.DeserializeObject<StandaloneAppIndex>(File.ReadAllText(indexPath));
                }
                catch (Exception ex)
                {
                    PrilaNex.net.Logger.LogException(LogSeverity.Error, ex, "Failed to read " + indexPath);
                    continue;
                }

                if (appIndex.HostNavigation == null)
                {
                    PrilaNex.net.Logger.LogMessage(LogSeverity.Error, "HostNavigation missing in " + indexPath);
                    continue;
                }

                // Apps with no Right in HostNavigation are listed for every user; otherwise the
                // user must hold that right.
                if (!string.IsNullOrEmpty(appIndex.HostNavigation.Right))
                {
                    var hasAccess = await db.HasAccessAsync(userId, IsInternetRequest, appIndex.HostNavigation.Right);
                    if (!hasAccess)
                        continue;
                }

                // Created lazily, so StandaloneApps stays null when no app passes the checks.
                if (activitiesInfo.StandaloneApps == null)
                    activitiesInfo.StandaloneApps = new Dictionary<string, StandaloneAppNav>();

                activitiesInfo.StandaloneApps[dirName] = appIndex.HostNavigation;
            }
        }

        // POST: api/activities/create
        [Route("create")]
        [HttpPost]
        public async Task<Activity> Create()
        {
            // Rejects the request before any part is read if it is not multipart content.
            FilesController.ValidateMultipartContent(Request);

            var parentPath = Path.Combine(ContentRootPath, "App_Data", "uploads");
            // Uploaded parts are written to disk under App_Data/uploads; they are removed in the
            // finally block below, also when the request is refused or publishing fails.
            var form = await Request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(parentPath));
            try
            {
            NameValueCollection formData = form.FormData;

            // Get modified data from Post
            var userId = GetUserId();
            var name = formData["Name"];
            // Only the Name field goes through the malicious-input check.
            if (inputValidation.DetectMaliciousInputs(new string[] { name }))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            var allowDivergentQuery = formData["AllowDivergent"];
            if (string.IsNullOrEmpty(allowDivergentQuery))
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "AllowDivergent must be provided. Use the new (beta) UI.");

            // bool.Parse accepts only "true" or "false", ignoring case. Any other value throws
            // FormatException, and the finally block still removes the uploaded parts.
            var allowDivergent = bool.Parse(allowDivergentQuery);

            // UseMetadata is optional and is treated as false when absent.
            var useMetadata = bool.Parse(formData["UseMetadata"] ?? "false");
            var files = form.FileData;
            // Only the first uploaded file is published; any further parts are ignored apart from
            // being deleted afterwards.
            var file = files.FirstOrDefault();
            if (file == null)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "File must be provided");
            }

            // These using declarations dispose both streams when the try block exits, which
            // happens before the finally block deletes the files.
            using var reqStream = file.OpenReadStream();
            // The upload is wrapped in a seekable stream before being handed on to
            // PublishActivityAsync.
            using var stream = await FilesController.GetSeekableStream(reqStream, true);
                return await PublishActivityAsync(
                    this, dbConnections, GetEnvironment(), runners, stream, userId, name, useMetadata, allowDivergent: allowDivergent);
            }
            finally
            {
                form.DeleteFiles();
            }
        }
    }
}
