/*
 * Publishes an uploaded zipped activity package to the database, either as a new activity or as
 * the next version of the activity with the same unique id. PublishActivityAsync reads the
 * package's config and publish history. It checks the name, access rights, expected versions and
 * schema, then compares the package history with the stored history through
 * EvaluateActivityPublishImpact to decide whether the upload may proceed and to build the
 * serialized change description. It carries input preset values and, optionally, sheet
 * customizations over from the stored version. It then writes a workflow, an analysis (with its
 * table and picker inside a transaction) or another activity type, and refreshes email checkers.
 * ReducePublishChanges collapses history spans that return to an earlier hash, so only net changes
 * are reported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using Newtonsoft.Json;
using PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.net;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
	{
		/// <summary>
		/// Takes over the stream: it is read as a zip archive, rewound, stored whole and disposed
		/// on success. checkVersions, when given, pins the expected local version (an Id of null
		/// means the activity must not exist yet) and the expected package version. allowDivergent
		/// rejects old, unrelated or divergent packages only when it is explicitly false. Returns
		/// the activity written by the database layer.
		/// </summary>
		public static async Task<Activity> PublishActivityAsync(DbController controller, DbConnectionsConfig dbConnections, string environment, RunnersCollection runners, Stream stream, long userId,
            string name, bool usePageTemplate, (long? Id, long Version)? checkVersions = null, bool? allowDivergent = null)
        {
            if (string.IsNullOrWhiteSpace(name))
                throw new ApiException(HttpStatusCode.BadRequest, "Name must be provided");
            // Names of 31 or more characters are rejected, and all name checks run before the
            // archive is opened.
            if (30 < name.Length)
                throw new ApiException(HttpStatusCode.BadRequest, "Name must be at most 30 characters");
            // Rejects any character the file system forbids in file names, such as '/'.
            if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ApiException(HttpStatusCode.BadRequest, "Name must not contain special characters");

            var db = controller.db;

            ActivityInfo info;
            using ZipArchive archive = new ZipArchive(stream);
            // Any failure here becomes the same 400 response, including a missing entry (GetEntry
            // yields null, so Open throws) and invalid JSON.
            try
            {
                using (var s = archive.GetEntry("PrilaNexConfig.json").Open())
                    info = JsonConvert.DeserializeObject<ActivityInfo>(new StreamReader(s).ReadToEnd());
            }
            catch
            {
                throw new ApiException(HttpStatusCode.BadRequest,
                    "Could not read PrilaNexConfig.json from uploaded activity file.");
            }

            // The hash is taken from the config as uploaded, before DisplayInfo may be rewritten
            // further down, so the stored hash matches the package rather than the merged display
            // settings.
            var hash = info.CalculateSavedHash();
            List<ActivityFile> pkgPublishHistory;
            try
            {
                var zipEntry = archive.GetEntry(@"PrilaNexPublishHistory.json");
                if (null == zipEntry)
                    throw new ApiException(HttpStatusCode.BadRequest,
                        "Activity package must contain PrilaNexPublishHistory.json");
                using (var s = zipEntry.Open())
                    pkgPublishHistory = JsonConvert.DeserializeObject<List<ActivityFile>>(new StreamReader(s).ReadToEnd());
            }
            catch
            {
                throw new ApiException(HttpStatusCode.BadRequest,
                    "Could not read PrilaNexPublishHistory.json from uploaded activity file.");
            }
            // A trailing entry with Version 0 is treated as the upload's own unpublished change.
            // It gets the computed hash so hash comparisons in EvaluateActivityPublishImpact match
            // this upload. Its plain-text description is wrapped in the JSON change format,
            // stamped with environment, time and user.
            if (pkgPublishHistory.Last().Version == 0)
            {
                // The last package entry may not carry the hash of the modified config.
                // Therefore we fix the hash here.
                var lastPkgItem = pkgPublishHistory.Last();
                lastPkgItem.Hash = hash;
                if (!string.IsNullOrEmpty(lastPkgItem.ChangeDescription))
                    lastPkgItem.ChangeDescription = CreateChangeDescription(controller, environment, lastPkgItem.ChangeDescription);
            }
            // The activity is matched by the package's UniqueId, not by name, so a package with a
            // new name still updates the same activity.
            var existing = db.GetActivityIdByUniqueId(info.UniqueId);
            string changeDescription = "";
            if (null != existing)
            {
                // The result only serves as a gate: null means the user may not edit the existing
                // activity.
                if (null == await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.EditActivity", existing.Id))
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to modify activity failed") { MessageIsInternal = true };

                // compare publications
                var localPublishHistory = (await db.GetVersionHistoryForActivityAsync(existing.Id, long.MaxValue)).ToList();
                // cv.Id is compared with existing.Version, so it holds the expected local version
                // number. Example: checkVersions (3, 5) passes only when the stored activity is at
                // version 3 and the package's last history entry has Version 5.
                if (checkVersions is { } cv)
                {
                    if (cv.Id is null)
                        throw new ApiException(HttpStatusCode.BadRequest, "The activity already exists locally");
                    if (cv.Id != existing.Version)
                        throw new ApiException(HttpStatusCode.BadRequest,
                            $"The local version was expected to be {cv.Id} but it is {existing.Version}");
                    if (cv.Version != pkgPublishHistory.Last().Version)
                        throw new ApiException(HttpStatusCode.BadRequest,
                            $"The package version was expected to be {cv.Version} but it is {pkgPublishHistory.Last().Version}");
                }
                var impact = new ActivityPublishImpact();
                EvaluateActivityPublishImpact(impact, localPublishHistory, pkgPublishHistory);
                // SameVersion always fails. OldVersion, UnrelatedVersion and DivergentVersion fail
                // only when allowDivergent is false; null lets them through. NewVersion falls
                // through with no check.
                switch (impact.ImpactType)
                {
                    case ActivityPublishImpactType.SameVersion:
                        throw new ApiException(HttpStatusCode.BadRequest,
                            "The version you are trying to publish is already the current version.");
                    case ActivityPublishImpactType.OldVersion:
                    case ActivityPublishImpactType.UnrelatedVersion:
                    case ActivityPublishImpactType.DivergentVersion:
                        if (null != allowDivergent && !allowDivergent.Value)
                            throw new ApiException(HttpStatusCode.BadRequest,
                                "The version you are trying to publish is not based on the latest version.");
                        break;
                }
                // Empty when nothing changed; otherwise JSON holding the package's forward changes
                // followed by reverted local ones.
                changeDescription = impact.Changes.Count == 0 ? "" : 
                    JsonConvert.SerializeObject(new ActivityChangeDescription {  Changes = impact.Changes });
            }
            else
            {
                if (checkVersions is { } cv)
                {
                    if (null != cv.Id)
                        throw new ApiException(HttpStatusCode.BadRequest, "The activity does not exist locally.");
                }
                // ReducePublishChanges removes entries from the list it receives, so a copy is
                // passed and pkgPublishHistory stays intact.
                var packageChanges = ReducePublishChanges(new List<ActivityFile>(pkgPublishHistory));
                changeDescription = 0 == packageChanges.Count
                    ? ""
                    : JsonConvert.SerializeObject(new ActivityChangeDescription { Changes = packageChanges });
            }

            var procedureName = "";

            var schema = info.Schema;

            // The package's schema must match one of the registered activity schemas, whether the
            // activity is new or existing.
            if (null == (await db.GetActivitySchemasAsync()).Find(s => StringUtils.EqualsI(s.Name, schema)))
            {
                throw new ApiException(HttpStatusCode.BadRequest, $"The schema {schema} does not exist");
            }
            // Creating needs create permission on the target schema; updating was already gated by
            // the edit check above.
            if (null == existing)
            {
                // we are creating an activity
                if (null == await db.GetSchemaWithCreateActivityAccessAsync(userId, controller.IsInternetRequest, schema))
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to create activity failed") { MessageIsInternal = true };
            }

            // Presets are keyed by input name, so a preset survives only for an input whose name
            // is unchanged in the new version.
            var oldInputPresetValues = new Dictionary<string, string>();
            Activity oldActivity = null;

            if (null != existing)
            {
                // Get previous preset values.
                oldActivity = await db.GetActivityDetailsAndLastRunAsync(existing.Id, false);
                if (null == oldActivity)
                    throw new ApiException(HttpStatusCode.BadRequest, "Id provided is invalid.");

                foreach (var input in oldActivity.Inputs)
                {
                    if (null != input.PresetValue)
                        oldInputPresetValues[input.Name] = input.PresetValue;
                }

                // restore sheet presentation on page from old version if 'usePageTemplate' is false.
                if (!usePageTemplate)
                {
                    // Only SheetCustomizations is kept from the old display info; all other
                    // display settings come from the package. If the package has no display info
                    // but the old version has customizations, a new display info holding just
                    // those customizations is created.
                    var newDI = string.IsNullOrEmpty(info.DisplayInfo)
                        ? null
                        : JsonConvert.DeserializeObject<ActivityDisplayInfo>(info.DisplayInfo);
                    var oldDI = string.IsNullOrEmpty(oldActivity.DisplayInfo)
                        ? null
                        : JsonConvert.DeserializeObject<ActivityDisplayInfo>(oldActivity.DisplayInfo);
                    if (null != oldDI?.SheetCustomizations)
                    {
                        newDI ??= new ActivityDisplayInfo();
                        newDI.SheetCustomizations = oldDI.SheetCustomizations;
                        info.DisplayInfo = JsonConvert.SerializeObject(newDI);
                    }
                }
            }

            var inputs = new List<ActivityInput>();
            var outputs = new List<ActivityOutput>();
            // Each input and output stores its full info as JSON next to its name; a missing list
            // yields no inputs or outputs.
            if (null != info.InputInfos)
                foreach (var i in info.InputInfos)
                {
                    inputs.Add(new ActivityInput { Info = JsonConvert.SerializeObject(i), Name = i.Name });
                    if (oldInputPresetValues.TryGetValue(i.Name, out var c))
                        inputs.Last().PresetValue = c;
                }
            if (null != info.OutputInfos)
                foreach (var i in info.OutputInfos)
                    outputs.Add(new ActivityOutput { Info = JsonConvert.SerializeObject(i), Name = i.Name });

            // An empty hash aborts here, before anything is written to the database.
            if (string.IsNullOrEmpty(hash))
                throw new ApiException(HttpStatusCode.BadRequest, "Deprecated activity file format or corrupted config file");

            Activity activity;
            if (info.Type == ActivityType.Workflow)
            {
                WorkflowDefinition definition = null;
                try
                {
                    // A missing entry or bad JSON is logged as a warning and reported as a 400.
                    using (var s = archive.GetEntry("WorkflowDefinition.json").Open())
                        definition = JsonConvert.DeserializeObject<WorkflowDefinition>(new StreamReader(s).ReadToEnd());
                }
                catch (Exception x)
                {
                    Logger.LogException(LogSeverity.Warning, x, "Could not read uploaded workflow activity file.");
                    info = null;
                    throw new ApiException(HttpStatusCode.BadRequest, "Could not read uploaded activity file.");
                }

                // Load all activities to cache them
                await db.GetActivitiesWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.ViewActivity");


                // Id 0 and Version 1 mark a new workflow; otherwise the existing id is kept and
                // the version goes up by one, e.g. stored version 4 becomes 5. ProcedureName is
                // always empty here.
                var activityRequest = new Workflow
                {
                    Description = info.Description,
                    Function = info.Function,
                    Group = info.Group,
                    Id = existing?.Id ?? 0,
                    Inputs = inputs,
                    IsActive = info.IsActive,
                    Name = name,
                    Order = info.Order,
                    Outputs = outputs,
                    ProcedureName = procedureName,
                    Schema = schema,
                    SingleRun = info.SingleRun,
                    Type = info.Type,
                    UniqueId = info.UniqueId,
                    Version = (existing?.Version ?? 0) + 1,
                    DisplayInfo = info.DisplayInfo,
                    EmailTriggerInfo = info.EmailTriggerInfo
                };

                var request = new CreateWorkflowRequest { Workflow = activityRequest, ChangeDescription = changeDescription, WorkflowDefinition = definition };

                // Reading the archive moved the stream position, so it is rewound and the complete
                // package bytes are stored.
                stream.Seek(0, SeekOrigin.Begin);
                activity = await db.WriteWorkflowAsync(request, userId, stream, hash);
            }
            else
            {

                // Get analysis table definition
                IDisposable conn = null;
                TableViewInfo tableViewInfo = null;
                try
                {
                    // A transaction is opened only for analyses, so their table, picker, activity
                    // record and table view are committed together.
                    if (info.Type == ActivityType.Analysis)
                    {
                        try
                        {
                            using (var s = archive.GetEntry("AnalysisDataSource.json").Open())
                                tableViewInfo = JsonConvert.DeserializeObject<TableViewInfo>(new StreamReader(s).ReadToEnd());
                        }
                        catch (Exception x)
                        {
                            Logger.LogException(LogSeverity.Warning, x, "Could not read uploaded activity file.");
                            throw new ApiException(HttpStatusCode.BadRequest, "Could not read uploaded activity file.");
                        }


                        // Validate TableViewInfo before attempting to register the analysis as activity.
                        TableViewInfo tableSchema;
                        try
                        {
                            // ArgumentException and NotImplementedException from validation become
                            // 400 responses carrying their message. Any other exception becomes a
                            // 500 whose message is marked internal.
                            tableSchema = await ValidateTableInfo(db, dbConnections, tableViewInfo);
                        }
                        catch (ArgumentException x)
                        {
                            throw new ApiException(HttpStatusCode.BadRequest, x.Message);
                        }
                        catch (NotImplementedException x)
                        {
                            throw new ApiException(HttpStatusCode.BadRequest, x.Message);
                        }
                        catch (Exception x)
                        {
                            throw new ApiException(HttpStatusCode.InternalServerError, "Error during validation of TableViewInfo", x) { MessageIsInternal = true };
                        }

                        // The picker definition is built before the transaction begins, so a
                        // failure here leaves no transaction open.
                        string pickerDefn = MakeConditionPickerForAnalysis(tableViewInfo);

                        conn = db.BeginTransaction(false);

                        await db.CreateTableAsync(tableViewInfo, tableSchema);
                        // The picker is registered under the activity's schema and name.
                        await db.UpdatePickerDefinitionAsync(schema, name, PickerDefinitionType.Condition.ToString(), pickerDefn);

                    }

                    // Rewound again because the archive reads from the same stream; the whole
                    // package is stored with the activity.
                    stream.Seek(0, SeekOrigin.Begin);
                    // A new activity is given its schema but no IsActive flag; a new version is
                    // given IsActive and keeps its schema. The publish time is the current UTC
                    // time as an OLE Automation date.
                    if (null == existing)
                        activity = await db.CreateActivityAsync(name, info.Description, info.SingleRun, info.Group, info.Function, info.Order,
                            info.Type, hash, stream, changeDescription, inputs, outputs, info.UniqueId, schema, info.DisplayInfo, info.EmailTriggerInfo,
                            DateTime.UtcNow.ToOADate(), userId);
                    else
                    {
                        activity = await db.CreateActivityVersionAsync(name, info.Description, info.SingleRun, info.IsActive, info.Group, info.Function, info.Order, info.Type, hash,
                            stream, changeDescription, inputs, outputs, info.UniqueId, info.DisplayInfo, info.EmailTriggerInfo, DateTime.UtcNow.ToOADate(), userId);
                    }

                    if (info.Type == ActivityType.Analysis)
                    {
                        // Runs after the activity is written because it needs activity.Id.
                        await db.UpsertTableViewAsync(activity.Id, tableViewInfo.DbConnectionName, tableViewInfo.Schema, tableViewInfo.Table, tableViewInfo.OwnsTable, JsonConvert.SerializeObject(tableViewInfo));
                    }

                    // Commits only when a transaction was opened. If anything above throws, the
                    // commit is skipped and the finally block still disposes the transaction
                    // scope.
                    if (null != conn)
                        db.Transaction.Commit();
                }
                finally
                {
                    conn?.Dispose();
                }
            }
            // Releases the upload once the activity is written.
            archive.Dispose();
            stream.Dispose();

            // refresh email checkers if there was a change
            if (!string.IsNullOrEmpty(oldActivity?.EmailTriggerInfo) || !string.IsNullOrEmpty(activity.EmailTriggerInfo))
                await runners.RefreshEmailCheckers(db);

            return activity;
		}

        /// <summary>
        /// Builds a one-item change description in the ActivityChangeDescription JSON shape. The
        /// time is the current UTC time in round-trip ISO 8601 form, and the user name comes from
        /// the controller.
        /// </summary>
        static string CreateChangeDescription(DbController controller, string environment, string description)
        {
            return JsonConvert.SerializeObject(new ActivityChangeDescription
            {
                Changes = new List<ActivityChangeItem>
                {
                    new ActivityChangeItem
                    {
                        Desc = description,
                        Env = environment,
                        Time = System.DateTime.UtcNow.ToString("O"),
                        User = controller.GetUserName()
                    }
                }
            });
        }

        /// <summary>
        /// The environment tag comes from the "Environment" configuration entry.
        /// </summary>
        string GetEnvironment() => db.GetConfiguration("Environment");

        /// <summary>
        /// A change description with empty text, stamped with the current user and environment.
        /// </summary>
        string CreateNewChangeDescription() => CreateChangeDescription(this, GetEnvironment(), "");

        /// <summary>
        /// Classifies the package against the local history by finding the newest package entry
        /// whose hash also exists locally. It sets the impact type from where that entry sits in
        /// each list and collects the package's forward changes plus reverted local changes. Both
        /// lists are read but not modified.
        /// </summary>
        public static void EvaluateActivityPublishImpact(ActivityPublishImpact impact, IList<ActivityFile> localHistory,
            IList<ActivityFile> pkgPublishHistory)
        {
            impact.LocalPublishTime = localHistory.Last().Modified;
            impact.EnvPublishTime = pkgPublishHistory.Last().Modified;
            impact.Changes = new List<ActivityChangeItem>();

            // Equal last hashes mean the package's state is already stored, so the change list
            // stays empty.
            if (localHistory.Last().Hash == pkgPublishHistory.Last().Hash)
            {
                impact.ImpactType = ActivityPublishImpactType.SameVersion;
                return;
            }

            // Later duplicates overwrite earlier ones, so each hash maps to its last position in
            // the local history.
            var localHashToIndex = new Dictionary<string, int>();
            int i = -1;
            foreach(var f in localHistory)
            {
                i++;
                localHashToIndex[f.Hash] = i;
            }

            i = pkgPublishHistory.Count - 1;
            // A trailing Version 0 entry is the upload's own change and cannot match local
            // history, so the search starts one entry earlier. ppIndexEnd remembers where it
            // started.
            if (pkgPublishHistory[i].Version == 0)
                i--;
            var ppIndexEnd = i;

            int localIndex = 0;
            bool foundMatch = false;
            // Walks backwards so the first hit is the newest shared state. Example: local A,B,C
            // and package A,B,D: D has no local match and B matches local index 1. That is neither
            // the local end nor ppIndexEnd, so the result is DivergentVersion.
            for (; i >= 0; i--)
            {
                var hash = pkgPublishHistory[i].Hash;
                if (localHashToIndex.TryGetValue(hash, out localIndex))
                {
                    // A match before the local end means the local history has moved past the
                    // shared state.
                    if (localIndex < localHistory.Count - 1)
                    {
                        if (i == ppIndexEnd)
                        {
                            if (ppIndexEnd == pkgPublishHistory.Count - 1)
                                // hash of the local version appears in the middle of the publish history
                                impact.ImpactType = ActivityPublishImpactType.OldVersion;
                            else
                                // hash of the local version appears in the middle of the publish history, but not only
                                // as the last record of that list id "old version"
                                // but is also exists between then end of the local and then end of the imported one
                                impact.ImpactType = ActivityPublishImpactType.DivergentVersion;
                        }
                        else
                        {
                            // hash of the local version appears in the middle of the publish history and also appears
                            // at the end of the imported version
                            impact.ImpactType = ActivityPublishImpactType.DivergentVersion;
                        }
                    }
                    else
                    {
                        // the current version is the last one in our history
                        impact.ImpactType = ActivityPublishImpactType.NewVersion;
                    }
                    foundMatch = true;
                    break;
                }
            }

            // With no shared hash, i ends at -1 and localIndex is 0, because the failed
            // TryGetValue set it to its default. So all package changes and every local entry
            // after the first are included.
            if (!foundMatch)
            {
                impact.ImpactType = ActivityPublishImpactType.UnrelatedVersion;
            }

            // Calculate changes
            impact.Changes = ReducePublishChanges(pkgPublishHistory.Skip(i + 1).ToList());
            impact.Changes.AddRange(localHistory.Skip(localIndex + 1).SelectMany(f => f.GetChangeItems()
                .Select(ci => ci.Reverted())));
        }

        /// <summary>
        /// Removes every span that ends on a hash seen earlier, as a round trip back to that state,
        /// then returns the remaining entries' change items newest first. Example: for hashes
        /// A,B,C,B,D, the B at index 3 first appeared at 1, so C and the second B are removed. That
        /// leaves A,B,D and yields D's, B's, then A's items. The list argument is modified.
        /// </summary>
        private static List<ActivityChangeItem> ReducePublishChanges(List<ActivityFile> pkgPublishChanges)
        {
            // This code reduces changes only if history contains a duplication of another
            // version of the activity (with the same hash)
            var hash2Index = new Dictionary<string, int>();
            for (int i = 0; i < pkgPublishChanges.Count; i++)
            {
                var hash = pkgPublishChanges[i].Hash;
                // Only the first position of each hash is recorded.
                if (!hash2Index.ContainsKey(hash)) 
                    hash2Index[hash] = i;
            }

            for (int i = pkgPublishChanges.Count - 1; i >= 0; i--)
            {
                var hash = pkgPublishChanges[i].Hash;
                int j = hash2Index[hash];
                if (j < i)
                {
                    // Only positions above j are removed and the walk continues downward from j,
                    // so the recorded first positions of all unvisited entries stay valid.
                    pkgPublishChanges.RemoveRange(j + 1, i - j);
                    i = j;
                }
            }
            // Reversing puts the newest entry's change items first.
            return pkgPublishChanges.Reverse<ActivityFile>().SelectMany(f => f.GetChangeItems()).ToList();
        }

		void ValidateProcedureInfo(ProcInfo info)
		{
		}
    }
}
