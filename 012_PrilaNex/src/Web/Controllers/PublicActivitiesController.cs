/*
 * Exposes activity endpoints under api/public/activities that need no signed-in user, plus a
 * runner for scheduled activities. Every endpoint except the scheduled runner looks up the
 * anonymous user and hands its id, with the injected configuration objects, to the matching static
 * method on ActivitiesController, so whatever access checks those methods make are made against
 * the anonymous user. The scheduled runner instead reads a user id and activity id from a JSON
 * file named by a GUID and runs the activity as that user. It reports its outcome as a short text
 * rather than by throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

using Microsoft.Owin.Security.OAuth;

using Newtonsoft.Json;

using PrilaNex.Database;
using PrilaNex.AppModel;
using Activity = PrilaNex.AppModel.Activity;
using PrilaNex.AppModel.Api;
using PrilaNex.Integration;
using PrilaNex.net;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/public/activities")]
    public class PublicActivitiesController: DbController
    {
        /// <summary>
        /// Injected configuration and runner objects. This controller only passes them through to
        /// the shared ActivitiesController methods.
        /// </summary>
        RunnersCollection runners;
        InputValidationConfig inputValidation;
        AuthProvidersConfig authProvidersConfig;
        ProcConfigSettings configSettings;
        ExtAppsConfig extAppsConfig;
        DotNetPluginsInfo dotNetPluginsInfo;

        public PublicActivitiesController(DbContext db, RunnersCollection runners, InputValidationConfig inputValidation, AuthProvidersConfig authProvidersConfig, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig, DotNetPluginsInfo dotNetPluginsInfo):
            base(db)
        {
            this.runners = runners;
            this.inputValidation = inputValidation;
            this.authProvidersConfig = authProvidersConfig;
            this.configSettings = configSettings;
            this.dotNetPluginsInfo = dotNetPluginsInfo;
            this.extAppsConfig = extAppsConfig;
        }

        [Route("details/{id}")]
        [HttpGet]
        public async Task<Activity> Details(long id)
        {
            // Each request resolves the anonymous user again; no user id is cached on the
            // controller.
            User anon = await db.GetAnonymousUserAsync();

            Activity result = await ActivitiesController.DetailsActual(this, anon.Id, id, null, false);

            // A null result from the shared method means the anonymous user may not see this
            // activity, so it is reported as 403. MessageIsInternal marks the text as internal.
            if (result == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to get activity details failed") { MessageIsInternal = true };
            }

            return result;
        }

        [Route("updateui")]
        [HttpPost]
        public async Task<InternalActivityRunResult> Run(RunActivityInfo runInfo)
        {
            User anon = await db.GetAnonymousUserAsync();

            return await ActivitiesController.UpdateUIActual(this, db, runners, inputValidation, configSettings, extAppsConfig, dotNetPluginsInfo, anon.Id, runInfo);
        }

        [Route("start")]
        [HttpPost]
        public async Task<ActivityRun> Start(RunActivityInfo runInfo)
        {
            User anon = await db.GetAnonymousUserAsync();

            // waitUntilComplete: true makes the call return only after the run has finished, not
            // when it is queued.
            return await ActivitiesController.StartActual(this, runners, inputValidation, configSettings, extAppsConfig, dotNetPluginsInfo, anon.Id, 
                runInfo, waitUntilComplete: true);
        }

        [Route("runscheduled/{id}")]
        [HttpPost]
        public async Task<string> RunScheduledActivities(Guid id)
        {
            // The "N" format gives 32 hex digits without hyphens, so the file name has no
            // separators or extension.
            string fileName = id.ToString("N");
            // The input file is expected at <content root>/App_Data/scheduled/<32 hex digits>.
            string inputPath = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "scheduled", fileName);

            // These two ids are all the file supplies. Everything else comes from the database.
            long userId;
            long activityId;

            try
            {
                // A missing file, unreadable JSON or a JSON null all end in the catch. For a file
                // containing just null, DeserializeObject returns null and reading runInfo.UserId
                // throws.
                ScheduledRunInfo runInfo = JsonConvert.DeserializeObject<ScheduledRunInfo>(File.ReadAllText(inputPath));

                userId = runInfo.UserId;
                activityId = runInfo.ActivityId;
            }
            catch (Exception exc)
            {
                Logger.LogException(LogSeverity.Major, exc, "ScheduledRun " + fileName + ": Failed to load input file " + fileName + " from directory 'scheduled'");
                return fileName + " failed";
            }

            // Checks that the user in the file holds the "sk.RunActivity" permission for this
            // activity. A null result stops the run before any details are loaded.
            Activity activity = await db.GetActivityByIdWithAccessCheckAsync(userId, false, "sk.RunActivity", activityId);

            if (activity == null)
            {
                Logger.LogMessage(LogSeverity.Major, FormattableString.Invariant($"ScheduledRun {fileName}: User {userId} does not have access to run activity {activityId}"));
                return fileName + " failed";
            }

            // The activity is reloaded through GetActivityDetailsAsync, and it is this copy whose
            // Inputs drive the loop below. A null here is logged as a missing activity even though
            // the access check passed.
            activity = await db.GetActivityDetailsAsync(activityId, false);

            if (activity == null)
            {
                Logger.LogMessage(LogSeverity.Major, FormattableString.Invariant($"ScheduledRun {fileName}: Activity with id {activityId} does not exist"));
                return fileName + " failed";
            }

            List<ActivityRunInput> runInputList = new List<ActivityRunInput>();

            foreach (var aip in activity.Inputs)
            {
                // Each input's Info column holds JSON describing its range type, specification,
                // blank flag and cell usage.
                ActivityInputInfo info = JsonConvert.DeserializeObject<ActivityInputInfo>(aip.Info);

                // One non-Cell input rejects the whole run; no inputs are collected partially.
                if (info.RangeType != RangeType.Cell)
                {
                    Logger.LogMessage(LogSeverity.Major, FormattableString.Invariant($"ScheduledRun {fileName}: Activity with id {activityId} has an input {aip.Name} which is not a single cell. All inputs of a scheduled activity (if any) must be single cell. If they are Required inputs, Blank should be true. OldStyle is no longer supported"));
                    return fileName + " failed";
                }

                ActivityRunInput runInput = new ActivityRunInput()
                {
                    ActivityId = activityId,
                    ActivityParameterId = aip.Id,
                    ParameterInfo = aip.Info
                };

                // PresetValue can somehow become Empty (EPPlus issue or some such thing), but if we end up here the activity has been validated and the preset value cannot be really empty
                if (string.IsNullOrEmpty(aip.PresetValue))
                {
                    // Index 0 is the only entry that matters, because the input has already been
                    // confirmed to be a single cell.
                    if (info.Specifications[0] == ActivityInputSpecification.Required)
                    {
                        // A required input may be left empty only if blanks are allowed for it.
                        // Otherwise the run is refused.
                        if (!info.Blanks[0])
                        {
                            Logger.LogMessage(LogSeverity.Major, FormattableString.Invariant($"ScheduledRun {fileName}: Activity with id {activityId} has a required input {aip.Name} with blank set to false."));
                            return fileName + " failed";
                        }

                        // The cell usage chooses how "no value" is written. String and VFile
                        // usages get a quoted empty string, and every other usage gets the text
                        // null.
                        switch (info.CellUsages[0])
                        {
                            case CellValueUsage.StringCvu:
                            case CellValueUsage.VFileBlobCvu:
                            case CellValueUsage.VFileIdCvu:
                                // The verbatim literal holds two double-quote characters, the
                                // quoted form of an empty string, not an empty C# string.
                                runInput.Value = @""""""; // we're passing empty string
                                break;

                            default:
                                runInput.Value = "null";
                                break;
                        }
                    }
                    else if (info.Specifications[0] == ActivityInputSpecification.OldStyle)
                    {
                        Logger.LogMessage(LogSeverity.Major, FormattableString.Invariant($"ScheduledRun {fileName}: Activity with id {activityId} has an OldStyle input {aip.Name}. All inputs of a scheduled activity (if any) must be single cell. If they are Required inputs, Blank should be true. OldStyle is no longer supported"));
                        return fileName + " failed";
                    }
                }

                runInputList.Add(runInput);
            }

            try
            {
                // no need for versionId since the activity is not an anonymous run triggered
                ActivityRun run = await ActivitiesController.QueueOrRunActivity(this, configSettings, extAppsConfig, dotNetPluginsInfo, activity, runInputList.ToArray(), userId, null, ActivityRunType.SyncRunScheduled, null, runners, null);

                // Blocks until the queued run completes. The finished run is not inspected, so
                // only an exception turns into a failure.
                run = await ActivitiesController.WaitUntilRunIsCompleteAsync(db, run);
            }
            catch (Exception fail)
            {
                Logger.LogException(LogSeverity.Major, fail, "ScheduledRun " + fileName + ": ");
                return fileName + " failed";
            }

            return fileName + " succeeded";

        }

        [Route("downloadsample/input/{id}")]
        [HttpGet]
        public async Task<string> DownloadSampleFile(long id)
        {
            User anon = await db.GetAnonymousUserAsync();

            // The final 0 argument is passed as is to the shared download method.
            return await ActivitiesController.DownloadSampleFileActual(this, db, authProvidersConfig.ValidateRequestIP, anon.Id, id, 0);
        }

        [Route("input/download/{runId}/{inputId}/{row?}/{col?}")]
        [HttpGet]
        public async Task<string> DownloadInputFile(string runId, long inputId, int row = -1, int col = -1)
        {
            User anon = await db.GetAnonymousUserAsync();

            return await ActivitiesController.DownloadInputFileActualAsync(this, db, authProvidersConfig.ValidateRequestIP, anon.Id, runId, inputId, row, col);
        }

        [Route("output/download/{runId}/{outputId}/{row?}/{col?}")]
        [HttpGet]
        public async Task<string> DownloadOutputFile(string runId, long outputId, int row = -1, int col = -1)
        {
            User anon = await db.GetAnonymousUserAsync();

            return await ActivitiesController.DownloadOutputFileActualAsync(this, db, authProvidersConfig.ValidateRequestIP, anon.Id, runId, outputId, row, col);
        }

        [Route("picker/{activityId}/{inputId}/{pickerIndex}")]
        [HttpPost]
        public async Task<ListItems<DbCellPickerValue>> PickerValues(long activityId, long inputId, CellPickerInput input, int pickerIndex)
        {
            User anon = await db.GetAnonymousUserAsync();

            return await ActivitiesController.PickerValuesActual(this, db, extAppsConfig, anon.Id, activityId, inputId, input, pickerIndex);
        }

        /// <summary>
        /// The shape of the JSON stored in each scheduled file: {"ActivityId": ..., "UserId": ...}.
        /// </summary>
        public class ScheduledRunInfo
        {
            public long ActivityId { get; set; }
            public long UserId { get; set; }
        }
    }
}
