/*
 * ASP.NET Web API actions for editing activity input preset values, reading and changing activity
 * links, listing activity versions, purging version files and run data, and reading notifications,
 * plus private helpers for link edit rights and run-history queries. Most actions resolve the
 * caller with GetUserId, look up the target through a db access-check method that returns null
 * when a right such as "sk.EditActivity" is missing, throw a Forbidden ApiException on null, and
 * then delegate to a db call. GetFilteredRuns writes paging cursors into the query it receives
 * while it loops, and resets only ApproxRows before returning.
 */
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        [Route("updatepresetvals"), HttpPost]
        public async Task<List<ActivityInput>> UpdatePresetVals(List<ActivityInput> inputs)
        {
            var userId = GetUserId();
            // An empty list is returned unchanged before any access check or validation runs.
            if (inputs.Count == 0)
            {
                return inputs;
            }
            // Access is checked once, against the first input's activity, so every input must
            // share that activity id.
            if (inputs.Select(i => i.ActivityId).Distinct().Count() > 1)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Inputs for more than one activity are not supported");
            }
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", inputs[0].ActivityId);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for updating preset value failed") { MessageIsInternal = true };
            }
            // Inputs whose PresetValueError is non-empty become the ModelState entries, keyed by
            // input Name, with one error string each.
            if (!ValidateStaticFolders(inputs))
            {
                var modelState = new Dictionary<string, string[]>();
                inputs.Where(i => !string.IsNullOrEmpty(i.PresetValueError))
                    .ToList().ForEach(i => { modelState.Add(i.Name,new string[] { i.PresetValueError });  });
                throw new ApiException(HttpStatusCode.BadRequest, "Bad Request") { Content = new {Message=  "Bad Request", ModelState =  modelState} };
            }
            // All non-null preset values are joined with newlines and scanned in a single call, so
            // one disallowed value rejects the whole batch.
            if (inputValidation.DetectMaliciousInputs(
                String.Join("\n", inputs.Select(i => i.PresetValue).Where(v => v != null) )))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }
            return await db.UpdateActivityInputPresetValsAsync(inputs);
        }

        [Route("linkdetails/{id}"), HttpGet]
        public async Task<ActivityLink> LinkDetails(long id)
        {
            var link = await db.GetActivityLinkDetailsAsync(id, true);
            // Users who may view the link's activity, or run the link itself, read its details.
            if (link != null && await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivity", link.ActivityId) == null
                && await db.GetActivityLinkWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.RunActivityLink", id) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for viewing activity link failed") { MessageIsInternal = true };
            }
            return link;
        }

        [Route("writelink"), HttpPost]
        public async Task<ActivityLink> WriteLink(ActivityLink linkToWrite)
        {
            // Limits the name to 60 characters and to characters that are valid in a file name.
            if (linkToWrite.Name.Length > 60)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Name must be at most 60 characters");
            }
            if (linkToWrite.Name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Name must not contain special characters");
            }
            // Id 0 means a new link, so the client-supplied ActivityId is checked; for an existing
            // link the stored link's activity is checked instead.
            await CheckLinkEditRights(linkToWrite.Id == 0 ? (long?)null : linkToWrite.Id, linkToWrite.ActivityId);
            if(linkToWrite.Id == 0)
            {
                return await db.CreateActivityLinkAsync(linkToWrite.ActivityId,
                        linkToWrite.LinkedActivityId, linkToWrite.LinkInfo, linkToWrite.Name);
            }
            else
            {
                // An update changes only LinkInfo and Name; the ActivityId and LinkedActivityId
                // sent by the client are not used on this path.
                return await db.UpdateActivityLinkAsync(linkToWrite.Id, linkToWrite.LinkInfo, linkToWrite.Name);
            }
        }

        [Route("deletelink"), HttpPost]
        public async Task DeleteLink(ActivityLink linkToDelete)
        {
            // The 0 activity id is never used, because CheckLinkEditRights replaces it with the
            // stored link's activity.
            await CheckLinkEditRights(linkToDelete.Id, 0);
            await db.DeleteActivityLinkAsync(linkToDelete.Id);
        }

        /// <summary>
        /// Throws Forbidden unless the caller has "sk.EditActivity" on the owning activity; with a
        /// link id, that activity comes from the stored link, and an unknown link id is also
        /// Forbidden.
        /// </summary>
        private async Task CheckLinkEditRights(long? linkId, long activityId)
        {
            if (linkId != null)
            {
                var existing = await db.GetActivityLinkDetailsAsync(linkId.Value, true);
                if (existing == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check for editing activity link failed") { MessageIsInternal = true };
                }
                // Overriding the passed activity id means a request cannot name a different
                // activity to gain rights over a link it does not own.
                activityId = existing.ActivityId;
            }
            var activity = await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.EditActivity", activityId);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for editing activity link failed") { MessageIsInternal = true };
            }
        }

        /// <summary>
        /// Returns false rather than throwing; a query with neither LinkId nor ActivityId passes.
        /// </summary>
        private async Task<bool> CheckRunRights(long userId, ActivityRunHistoryQuery query)
        {
            if (query.LinkId != null)
            {
                var link = await db.GetActivityLinkWithAccessCheckAsync(userId, IsInternetRequest,
                        "sk.RunActivityLink", query.LinkId.Value);
                // Run rights on the link alone are not enough; the link must also point to the
                // queried activity.
                if (link == null || link.LinkedActivityId != query.ActivityId.Value)
                {
                    return false;
                }
            }
            else if (query.ActivityId != null)
            {
                var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", query.ActivityId.Value);
                if (activity == null)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Turns pending drafts into ActivityRun rows with Running status, so they can be listed
        /// alongside real runs.
        /// </summary>
        private List<ActivityRun> DraftsToActivityRuns(IEnumerable<Draft> drafts)
        {
            return drafts.Select(d =>
            {
                // The draft's Value holds RunActivityInfo JSON, which supplies the run's Inputs
                // and ActivityVersion.
                var info = JsonConvert.DeserializeObject<RunActivityInfo>(d.Value);
                var actRun = new ActivityRun()
                {
                    DraftId = d.Id,
                    ActivityId = d.ActivityId,
                    UserId = d.UserId,
                    Status = ActivityRunStatus.Running,
                    Schema = d.Schema,
                    UserFullName = d.UserFullName,
                    Name = d.Name,
                    Inputs = info.Inputs,
                    ActivityVersion = info.ActivityVersion,
                    QueueTime = d.CreationTime,
                };
                // A non-empty Status is ApprovalFlowStatus JSON; it is wrapped in ActivityRunInfo
                // and stored re-serialized in Info.
                if (!String.IsNullOrEmpty(d.Status))
                {
                    actRun.Info = JsonConvert.SerializeObject(
                            new ActivityRunInfo()
                            {
                                ApprovalFlowStatus = JsonConvert.DeserializeObject<ApprovalFlowStatus>(d.Status)
                            });
                }
                return actRun;
            }).ToList();
        }

        /// <summary>
        /// Works with GetFilteredRuns: statuses only gives runs and no drafts, a draft filter only
        /// gives drafts and no runs, and both or neither give both.
        /// </summary>
        private async Task<List<Draft>> GetFilteredDrafts(long userId, ActivityRunHistoryQuery query)
        {
            bool noStatuses = Utilities.IsNullOrEmpty(query.Statuses);
            bool noDraftFilter = Utilities.IsNullOrEmpty(query.DraftFilter);
            // With statuses set and no draft filter, drafts are excluded entirely.
            if (!noStatuses && noDraftFilter)
            {
                return new List<Draft>();
            }
            var draftTypes = query.DraftFilter?.Select(d => d.ToString()).ToList();
            // The first argument tells the db call whether draftTypes should restrict the result.
            return await db.GetDraftsByActivityAsync(!noDraftFilter, userId, query.ActivityId.Value, draftTypes);
        }

        /// <summary>
        /// Returns run history, applying input and output filter conditions in memory when any are
        /// given.
        /// </summary>
        private async Task<List<ActivityRun>> GetFilteredRuns(ActivityRunHistoryQuery query, long userId, bool singleRun, bool isWorkflow)
        {
            bool noStatuses = Utilities.IsNullOrEmpty(query.Statuses);
            bool noDraftFilter = Utilities.IsNullOrEmpty(query.DraftFilter);
            // With a draft filter and no statuses, only drafts are wanted, so no runs are
            // returned.
            if (noStatuses && !noDraftFilter)
            {
                return new List<ActivityRun>();
            }
            // Without filter conditions, the db paging is used directly in one call.
            if ((query.InputFilterConditions?.Length ?? 0) + (query.OutputFilterConditions?.Length ?? 0) <= 0)
            {
                return await db.GetActivityRunHistoryAsync(query, userId, singleRun, isWorkflow);
            }
            int maxApproxRows = query.ApproxRows;
            var runs = new List<ActivityRun>();
            // Fetches five times the requested page per round, because in-memory filtering may
            // discard most rows; e.g. ApproxRows 20 fetches 100 per round, and if 7 of each 100
            // match, three rounds collect 21 runs.
            query.ApproxRows = query.ApproxRows * 5;

            while (runs.Count < maxApproxRows)
            {
                var allRuns = await db.GetActivityRunHistoryAsync(query, userId, singleRun, isWorkflow);
                if (allRuns.Count == 0) break;

                // With no NextRunId the cursor moves through PrevRunId from the batch's last run;
                // otherwise NextRunId advances from the batch's first run. RunIdType records which
                // kind of run the cursor id belongs to.
                if (query.NextRunId == null)
                {
                    var lastRun = allRuns.Last();
                    query.PrevRunId = lastRun.Id;
                    query.RunIdType = lastRun.RunType == ActivityRunType.Checklist ? "Checklist" : "Activity";
                }
                else
                {
                    var firstRun = allRuns.First();
                    query.NextRunId = firstRun.Id;
                    query.RunIdType = firstRun.RunType == ActivityRunType.Checklist ? "Checklist" : "Activity";
                }

                var filters = new List<FilterExp>();
                try
                {
                    if (query.InputFilterConditions != null)
                    {
                        filters.AddRange(query.InputFilterConditions.Select(f =>
                            FilterExp.Deserialize((JObject)f))
                        );
                    }
                    if (query.OutputFilterConditions != null)
                    {
                        filters.AddRange(query.OutputFilterConditions.Select(f =>
                        FilterExp.Deserialize((JObject)f))
                        );
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Error, ex, "Error deserializing filter conditions");
                    throw;
                }

                var errorList = new ErrorList();

                // Runs of the same ActivityVersion share one column layout, so each group builds
                // its own name-to-column map.
                foreach (var runGroup in allRuns.GroupBy(run => run.ActivityVersion))
                {
                    var nameMap = new Dictionary<string, int>();
                    var inpIdMap = new Dictionary<long, int>();
                    var outpIdMap = new Dictionary<long, int>();
                    // Columns 0 to 3 are fixed, and each distinct "Input.<name>" or
                    // "Output.<name>" takes the next index; e.g. inputs A and B become columns 4
                    // and 5.
                    nameMap.Add("Status", 0);
                    nameMap.Add("Run On", 1);
                    nameMap.Add("Run By", 2);
                    nameMap.Add("Version", 3);

                    foreach (var inp in runGroup.SelectMany(run => run.Inputs))
                    {
                        var inpInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(inp.ParameterInfo);
                        if (!nameMap.ContainsKey("Input." + inpInfo.Name))
                        {
                            // The id map records the column of the first parameter seen with each
                            // name, so run values can be placed by ActivityParameterId.
                            inpIdMap.Add(inp.ActivityParameterId, nameMap.Count);
                            nameMap.Add("Input." + inpInfo.Name, nameMap.Count);
                        }
                    }
                    foreach (var outp in runGroup.SelectMany(run => run.Outputs))
                    {
                        var outpInfo = JsonConvert.DeserializeObject<ActivityOutputInfo>(outp.ParameterInfo);
                        if (!nameMap.ContainsKey("Output." + outpInfo.Name))
                        {
                            outpIdMap.Add(outp.ActivityParameterId, nameMap.Count);
                            nameMap.Add("Output." + outpInfo.Name, nameMap.Count);
                        }
                    }

                    runs.AddRange(runGroup.Where(run =>
                    {
                        // One row per run, laid out by nameMap; a run gets the row only if every
                        // filter accepts it.
                        var data = new object[nameMap.Count];

                        data[0] = run.Status;
                        data[1] = run.QueueTime;
                        data[2] = run.UserFullName;
                        data[3] = run.ActivityVersion;

                        foreach (var inp in run.Inputs)
                        {
                            data[inpIdMap[inp.ActivityParameterId]] = inp.Value;
                        }
                        foreach (var outp in run.Outputs)
                        {
                            data[outpIdMap[outp.ActivityParameterId]] = outp.Value;
                        }
                        try
                        {
                            return filters.All(f => f.FilterRow(nameMap, data, errorList));
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(LogSeverity.Error, ex, "Error evaluating filter conditions");
                            throw;
                        }
                    }));
                }
                // A batch shorter than the requested size means the history is exhausted. The loop
                // also stops on an empty batch or once enough runs are collected, and the last
                // batch can overshoot the page size.
                if (allRuns.Count < query.ApproxRows) break;
            }
            // Resets the page size changed above; the cursor fields keep their advanced values.
            query.ApproxRows = maxApproxRows;
            return runs;
        }

        /// <summary>
        /// Lists versions of every activity the caller may view, newest first, paged by Modified
        /// time with ModifiedMin as an exclusive upper bound.
        /// </summary>
        [Route("versions/all"), HttpPost]
        public async Task<VersionsAllResult> GetAllActivitiesVersions(ActivitiesVersionsQuery query)
        {
            var userId = GetUserId();
            var activities = await db.GetActivitiesWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivityFile");
            await db.FillActivityVersionHistoryAsync(activities);
            // An empty Schema keeps all activities; otherwise activities are matched with
            // StringUtils.EqualsI.
            var filteredActivities = activities.Where(a => string.IsNullOrEmpty(query.Schema) 
                        || StringUtils.EqualsI(query.Schema, a.Schema)).ToList();
            int totalCount = 0;
            foreach (var activity in filteredActivities)
            {
                foreach (var version in activity.Versions)
                {
                    version.Name = activity.Name;
                    version.Schema = activity.Schema;
                    version.Group = activity.Group;
                    version.Function = activity.Function;
                    totalCount++;
                }
            }

            // TakeWhile keeps the first ApproxRows versions, then any that follow with the same
            // Modified value as the one before, so equal timestamps are not split across pages.
            // count also counts the first rejected element.
            double prev = 0;
            int count = 0;
            var versions = filteredActivities.SelectMany(a => a.Versions)
                .OrderByDescending(v => v.Modified)
                .Where(v => v.Modified < query.ModifiedMin.GetValueOrDefault(double.MaxValue))
                .TakeWhile(f => { count++; var take = count <= query.ApproxRows || f.Modified == prev; prev = f.Modified; return take; })
                    .ToList();

            // Example with ApproxRows 2 and Modified values 9, 8, 8, 7: 9, 8 and the tied 8 are
            // taken, 7 is rejected at count 4, and 3 < 4 sets HasMore. When nothing is rejected,
            // count equals the list size and HasMore is false.
            var wasTruncated = versions.Count < count;

            ListItems<ActivityFile> items = new ListItems<ActivityFile>{
                Items = versions,
                HasMore = wasTruncated,
            };

            VersionsAllResult result = new VersionsAllResult() { ListItems = items };

            if (query.FetchSchemas)
            {
                // Schemas come from all accessible activities, not only the ones matching the
                // Schema filter.
                result.Schemas = new HashSet<string>(activities.Select(a => a.Schema)).ToList();
            }

            return result;
        }

        [Route("versions/{activityId}"), HttpGet]
        public async Task<ActivityVersionsResult> GetFiles(long activityId)
        {
            var activity = await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewActivityFile", activityId);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for viewing activity versions failed") { MessageIsInternal = true };
            }
            var versions = await db.GetVersionHistoryForActivityAsync(activity.Id, Int64.MaxValue);
            return new ActivityVersionsResult
            {
                Versions = versions.ToArray(),
                ActivityName = activity.Name,
                Type = activity.Type,
                Schema = activity.Schema,
            };
        }

        /// <summary>
        /// Needs "sk.EditActivity", and the activity's Type must be ActivityType.Activity; purges
        /// version files from 1 through toVersion and returns how many files were purged.
        /// </summary>
        [Route("purgeversionfiles/{activityId}/{toVersion}"), HttpPost]
        public async Task<int> PurgeVersionFiles(long activityId, long toVersion)
        {
            var access = await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest,
                                        "sk.EditActivity", activityId);
            if (access == null || (await db.GetActivityDetailsAsync(activityId, false)).Type != ActivityType.Activity)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for purging activity versions failed") { MessageIsInternal = true };
            }
            var files = await db.PurgeActivityVersionFilesAsync(activityId, 1, toVersion);
            return files.Count;
        }

        [Route("rundatasize/{date}"), HttpGet]
        public async Task<List<ActivityRunDataSize>> GetRunDataSize(double date)
        {
            GetUserId();
            var activities = await db.GetActivitiesWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.PurgeActivityRuns");
            var activityIds = activities.Select(a => a.Id).Distinct().ToList();
            return await db.GetActivityRunsDataSizeAsync(date, activityIds);
        }

        [Route("purgeRunData/{date}/{purgeType}"), HttpPost]
        public async Task<long> PurgeRunsOrContent(double date, ActivityRunPurgeType purgeType, long[] Ids)
        {
            GetUserId();
            var activities = await db.GetActivitiesWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.PurgeActivityRuns");
            // Requested ids without "sk.PurgeActivityRuns" are dropped silently rather than
            // rejected.
            var activityIds = Ids.Intersect(activities.Select(a => a.Id)).ToList();
            var purgeCount = 0L;
            switch (purgeType)
            {
                case ActivityRunPurgeType.Record:
                    purgeCount = await db.PurgeRunsForMultipleActivitiesAsync(activityIds, date);
                    break;
                default:
                    // Draft passes date as the first date and 0 as the second, Run does the
                    // reverse, and any other non-Record type passes 0 for both.
                    purgeCount = await db.PurgeRunFilesForMultipleActivitiesAsync(activityIds, (purgeType == ActivityRunPurgeType.Draft) ? date : 0, (purgeType == ActivityRunPurgeType.Run) ? date : 0);
                    break;
            }
            return purgeCount;
        }

        /// <summary>
        /// Purges one run's record or its files; a missing run, or one that is Failed, Running or
        /// ReadyToPurge, returns 0 before any access check.
        /// </summary>
        [Route("purgeSingleRunData/{runId}/{purgeType}"), HttpPost]
        public async Task<long> PurgeRunsOrContent(long runId, ActivityRunPurgeType purgeType)
        {
            var userId = GetUserId();
            var run = await db.GetActivityRunAsync(runId, null, false);
            if (run == null || run.Status == ActivityRunStatus.Failed || run.Status == ActivityRunStatus.Running
                    || run.Status == ActivityRunStatus.ReadyToPurge)
            {
                return 0;
            }
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest,
                                    "sk.PurgeActivityRuns", run.ActivityId);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for purging activity run failed") { MessageIsInternal = true };
            }
            long purgeCount = 0;
            switch (purgeType)
            {
                case ActivityRunPurgeType.Record:
                    purgeCount = await db.PurgeSingleActivityRunAsync(runId);
                    break;
                default:
                    purgeCount = await db.PurgeFilesForSingleActivityRunAsync(runId);
                    break;
            }
            return purgeCount;
        }

        [Route("notifications"), HttpGet]
        public async Task<List<Notification>> GetNotifications()
        {
            // ToOADate counts days, so this keeps notifications queued within the last three days.
            var queueTimeMin = DateTime.UtcNow.ToOADate() - 3.0;
            var activities = (await db.GetActivitiesWithAccessCheckAsync(GetUserId(), IsInternetRequest,
                    "sk.ViewActivity")).ToList();
            var notifications = await db.GetNotificationsAsync(GetUserId(),
                    activities.Select(a => a.Id).ToList(), queueTimeMin, IsInternetRequest);
            // Groups by activity and status code, and drops groups whose first notification is
            // dismissed. The first notification stands for the group, counting the undismissed
            // ones before the first dismissed one.
            return notifications.GroupBy(n => new Tuple<long, int>(n.ActivityId, n.StatusCode))
                        .Where(group => group.First().Dismissed == false)
                        .Select(group => {
                            var timeLine = group.TakeWhile(n => n.Dismissed == false);
                            var notification = timeLine.First();
                            var count = timeLine.Count();
                            // Example: a group of undismissed, undismissed, dismissed has count 2,
                            // so "(2)" is appended to the message; a count of 1 leaves the message
                            // unchanged.
                            notification.Message = notification.Message + (count > 1 ? "(" + count + ")" : "");
                            return notification;
                        })
                        .ToList();
        }

    }
}
