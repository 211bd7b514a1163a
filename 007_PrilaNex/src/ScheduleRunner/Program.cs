/*
 * Runs one scheduled activity from the command line and returns an exit code. It reads an activity
 * id and a user id from the arguments, opens the configured database, checks that the user may run
 * the activity, and builds a run input for each activity input. It then queues the run, sends a
 * wakeup to each registered runner URL, and polls the run status until it leaves the in-progress
 * states. It exits with 0 for Completed or CompletedWithErrors and -1 for anything else, including
 * any exception.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using PrilaNex;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.Utils;
using PrilaNex.net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ScheduleRunner
{
    class Program
    {
        static int Main(string[] args)
        {
            // The resolver is attached before any other work so it is in place for the rest of
            // Main.
            PrilaNex.SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());

            // Declared outside the try so the catch message can name the activity; it stays 0 when
            // parsing fails.
            long activityId = 0;

            try
            {
                // ElementAtOrDefault yields null when the argument is absent, so a missing id is
                // caught by the same check as an unparsable one.
                string sActivityId = args.ElementAtOrDefault(0);
                if (string.IsNullOrEmpty(sActivityId) || !long.TryParse(sActivityId, out activityId))
                {
                    Logger.LogMessage(LogSeverity.Fatal, "Activity Id must be provided as the first argument");
                    return -1;
                }

                string sUserId = args.ElementAtOrDefault(1);
                if (string.IsNullOrEmpty(sUserId) || !long.TryParse(sUserId, out var userId))
                {
                    Logger.LogMessage(LogSeverity.Fatal, "User Id must be provided as the second argument");
                    return -1;
                }

                Logger.LogMessage(LogSeverity.Info, $"Attemting to run activity {activityId}");

                var connectionString = ConfigurationManager.ConnectionStrings["PrilaNex"];
                // The timeout falls back to 90 when the setting is absent; a non-numeric value
                // makes int.Parse throw, which the catch logs before returning -1.
                DbContext.SetDefaults(int.Parse(ConfigurationManager.AppSettings["defaultDatabaseTimeout"] ?? "90"));

                using (var connection = connectionString.Create(true))
                {
                    // Result blocks until Run finishes, so exceptions from Run reach the catch
                    // wrapped in an AggregateException.
                    var result = Run(new DbContext(connection, new BlobStorageProvidersConfig()), activityId, userId).Result;

                    // Any other final status falls through to the -1 return.
                    if (result == ActivityRunStatus.Completed || result == ActivityRunStatus.CompletedWithErrors)
                    {
                        Logger.LogMessage(LogSeverity.Info, $"Activity {activityId} ran successfully");
                        return 0;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogException(LogSeverity.Fatal, e, $"Activity {activityId} did not run successfully");
            }

            return -1;
        }

        private static async Task<ActivityRunStatus> Run(DbContext db, long activityId, long userId)
        {
            // A null result is treated as the user lacking the RunActivity right.
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, isEditorRequired: false, functionCode: Right.RunActivity, activityId: activityId);
            if (activity == null)
            {
                throw new UnauthorizedAccessException($"User {userId} does not have access to run activity {activityId}");
            }

            var activityFromDb = await db.GetActivityDetailsAsync(activityId, false);
            if (activityFromDb == null)
            {
                throw new ArgumentException($"Activity with id {activityId} does not exist");
            }

            var runInputs = new System.Collections.Generic.List<ActivityRunInput>();
            foreach (var input in activityFromDb.Inputs)
            {
                // Each input's Info is JSON, and anything other than a single cell is rejected.
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                if (info.RangeType != RangeType.SingleCell)
                {
                    throw new ArgumentException($"Activity with id {activityId} has an input {input.Name} which is not a single cell. All inputs of a scheduled activity (if any) must be single cell. If they are Required inputs, Blank should be true. OldStyle is no longer supported");
                }

                ActivityRunInput runInput = new ActivityRunInput()
                {
                    ActivityId = activityId,
                    ActivityParameterId = input.Id
                };

                // When a preset value exists, the run input is queued with no Value.
                if (string.IsNullOrEmpty(input.PresetValue))
                {
                    // Only index 0 of Specifications, Blanks and CellUsages is read, matching the
                    // single-cell check above.
                    if (info.Specifications[0] == ActivityInputSpecification.Required)
                    {
                        if (!info.Blanks[0])
                        {
                            throw new ArgumentException($"Activity with id {activityId} has a required input {input.Name} with blank set to false.");
                        }

                        // The Value is JSON text: the text-like usages get an empty string literal
                        // (two quote characters), and any other usage gets null.
                        switch (info.CellUsages[0])
                        {
                            case CellValueUsage.Text:
                            case CellValueUsage.Html:
                            case CellValueUsage.GridData:
                                runInput.Value = "\"\"";
                                break;
                            default:
                                runInput.Value = "null";
                                break;
                        }
                    }
                    else if (info.Specifications[0] == ActivityInputSpecification.OldStyle)
                    {
                        throw new ArgumentException($"Activity with id {activityId} has an OldStyle input {input.Name}. All inputs of a scheduled activity (if any) must be single cell. If they are Required inputs, Blank should be true. OldStyle is no longer supported");
                    }
                }

                runInputs.Add(runInput);
            }

            // The requested date is the current UTC time as an OLE Automation date.
            var run = await db.QueueActivityRunAsync(
                activityId,
                additionalRunId: 0,
                inputs: runInputs,
                executionUserId: userId,
                requestedDate: DateTime.UtcNow.ToOADate(),
                runType: ActivityRunType.Scheduled);

            // Notify all activity runners that are defined in the system that there is a run request in the queue.
            // Currently, this is done by sending a POST request to specific end points. If one of them is unreachable, ignore and keep going to the next end point.
            HttpClient client = new HttpClient();
            foreach (var runnerUrl in await db.GetActivityRunnerUrlsAsync())
            {
                // A slash is added only when missing, so a base of a/b becomes a/b/wakeup. Posts
                // are not awaited, so an unreachable runner does not stop the loop.
                FireAndForgetTaskHelpers.FireAndForget(client.PostAsync(runnerUrl + (runnerUrl.EndsWith("/") ? "" : "/") + "wakeup", new StringContent(string.Empty)), null);
            }

            var runStatus = run.Status;
            // Polls once per second with no time limit while the run is Queued, Reading, Parsing
            // or Writing; Enum.Parse throws if the stored status is not an ActivityRunStatus name.
            while (runStatus == ActivityRunStatus.Reading || runStatus == ActivityRunStatus.Parsing || runStatus == ActivityRunStatus.Queued || runStatus == ActivityRunStatus.Writing)
            {
                await Task.Delay(1000);
                var status = await db.GetActivityRunStatusAsync(run.Id);
                runStatus = (ActivityRunStatus)Enum.Parse(typeof(ActivityRunStatus), status);
            }

            return runStatus;
        }
    }
}
