/*
 * Starts an activity run in one of four ways, chosen by activity type. API-flagged .NET plugin
 * procedures and pivot/query analyses run inline, and external-app procedures are posted over
 * HTTP. Every other type is only queued for background runners. The inline paths write a run row
 * with Started status, execute, record the end status, and return the run as stored.
 * UpdateDotNetProcedureAsync runs a procedure without writing a run row, to collect input options,
 * suggestions and outputs. External-app runs send the inputs as JSON built by
 * MapRunInputsToJsonAsync and take the new run id from the app's response.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using Activity = PrilaNex.AppModel.Activity;
using PrilaNex.AppModel.Api;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.CompilerServices;
using System.Text;
using System.Web.Http;
using PrilaNex.Plugins;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Entry point that picks the execution path by activity type and returns the resulting
        /// run. Inline paths return after the run has finished. The queued path returns a run that
        /// is still in Queued status.
        /// </summary>
        internal static async Task<ActivityRun> QueueOrRunActivity(DbController controller, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig, DotNetPluginsInfo dotNetPluginsInfo, Activity activity, ActivityRunInput[] inputs, long userId, long? parentRunId, 
            ActivityRunType runType, ActivityRunInfo info, RunnersCollection runners, long? linkId = null)
        {
            var wakeup = false;
            ActivityRun run;
            // Only .NET procedures found in the loaded plugins and flagged IsApi run inline. A
            // .NET procedure that is missing from the plugin table, or not flagged, falls through
            // to the queued branch.
            if (activity.Type == ActivityType.DotNetProcedure && dotNetPluginsInfo.Procedures.TryGetValue(activity.UniqueId, out var dotNetProc) && dotNetProc.IsApi)
            {
                run = await RunDotNetProcedureAsync(controller, configSettings, dotNetPluginsInfo, activity, dotNetProc, activity.Version, inputs, userId, parentRunId, runType, info, runners.ServerId);
            }
            else if (activity.Type == ActivityType.ExternalApp)
            {
                var appName = activity.ProcedureName;
                // The external app is looked up by the activity's ProcedureName. If it is not
                // configured, the request fails with a 500 before any run row is written.
                if (!extAppsConfig.ExtApps.TryGetValue(appName, out var extAppInfo))
                {
                    throw new ApiException(HttpStatusCode.InternalServerError, $"The application implementing {activity.Schema}.{activity.Name} with id {activity.UniqueId} is not configured");
                }

                run = await RunExtAppProcedureAsync(controller, appName, extAppInfo, activity, activity.Version, inputs, userId, parentRunId, runType, info, linkId);
            }
            else if (activity.Type == ActivityType.PivotTableQuery || activity.Type == ActivityType.Query)
            {
                run = await RunAnalysisAsync(controller, configSettings, activity, activity.Version, inputs, userId, parentRunId, runType, info, runners.ServerId);
            }
            else
            {
                // Only the queued path needs the runners woken, because nothing else will pick up
                // the new Queued row. The inline paths have already finished their work.
                wakeup = true;
                run = await controller.db.QueueActivityRunAsync(activity.Id, activity.Version, inputs, userId, DateTime.UtcNow.ToOADate(), parentRunId, runType, linkId, ActivityRunStatus.Queued, null, info);
            }

            if (wakeup)
            {
                // Runners are woken after the queued row exists, so a runner that polls on wakeup
                // can find it.
                await runners.WakeupAsync(controller.db);
            }

            return run;
        }

        /// <summary>
        /// Runs a pivot-table or query analysis synchronously. The run row, its end status and the
        /// commit all happen inside one transaction.
        /// </summary>
        internal static async Task<ActivityRun> RunAnalysisAsync(DbController controller, ProcConfigSettings configSettings, Activity activity, long activityVersion, ActivityRunInput[] inputs, long userId,
            long? parentRunId, ActivityRunType runType, ActivityRunInfo info, Guid serverId, long? linkId = null)
        {
            var db = controller.db;
            var tempDir = Path.Combine(ControllerBase.ContentRootPath, "App_Data");
            // Downloads the activity's definition file into App_Data and derives the table view
            // and default table definition that the calculation uses.
            var definitionFile = ProcRunner.DownloadActivityFile(configSettings, tempDir, activity.Id, activityVersion);
            (ActivityType type, ProcInfo calcProcInfo, TableViewInfo tableView, TableDefinition tableDefinition) = ProcRunner.GetActivityDetails(configSettings, tempDir, definitionFile, activity.Type);

            TableDefinition inputTableDefinition;
            var variables = new Dictionary<string, string>();
            // Recording the Started row, computing the result and setting the end status share
            // this transaction. The commit is only reached after the end status is written.
            using (db.BeginTransaction(false))
            {
                // for an analysis run, start the activity run first
                var run = await db.QueueActivityRunAsync(activity.Id, activityVersion, inputs, userId, DateTime.UtcNow.ToOADate(), parentRunId, runType, linkId, ActivityRunStatus.Started, null, info, serverId);

                // One run output is built per declared activity output, linked to the new run id.
                // Values stay empty until a result is available.
                var outputs = await db.GetActivityOutputsAsync(activity.Id);
                run.Outputs = outputs.Select(ao => new ActivityRunOutput
                {
                    ActivityRunId = run.Id,
                    ActivityParameterId = ao.Id,
                    ParameterInfo = ao.Info
                }).ToArray();

                // For a pivot query, the first input's value is itself a JSON table definition.
                // Plain queries use the definition from the file, and their inputs become named
                // variables instead.
                if (activity.Type == ActivityType.PivotTableQuery)
                {
                    // we've been passed in a table definition for the input
                    inputTableDefinition = JsonConvert.DeserializeObject<TableDefinition>(inputs[0].Value);
                }
                else
                {
                    // find out what the definition of the input table should be
                    inputTableDefinition = tableDefinition;

                    // Each input's name is read from its ParameterInfo JSON. If two inputs share a
                    // name, the later one overwrites the earlier.
                    for (var i = 0; i < inputs.Length; i++)
                    {
                        var input = inputs[i];
                        var inputName = JsonConvert.DeserializeObject<ActivityInputInfo>(input.ParameterInfo).Name;
                        variables[inputName] = input.Value;
                    }
                }

                // Success is assumed unless the calculation throws.
                var status = OverallRunStatus.Success;
                AnalysisResult result = null;
                try
                {
                        // The calculation runs on the controller's database connection, so it
                        // takes place within the open transaction.
                        result = await PivotCalculator.CalculateAsync(tableView, inputTableDefinition, variables, db.DbConnection);
                }
                catch 
                {
                    // Any exception from the calculation is reported as a validation error rather
                    // than propagated. The result then stays null and no output value is written.
                    status = OverallRunStatus.ValidationError;
                }

                if (result != null)
                {
                    // The whole serialized analysis result is stored in the first output only.
                    run.Outputs[0].Value = JsonConvert.SerializeObject(result);
                }

                // The run status is set on the returned object too, so the caller sees the end
                // status without reloading.
                run.Status = ProcedureInfo.MapStatus(status);

                // now update the status of the analysis run
                ProcedureInfo.SetActivityEndStatusRecursive(db, run.Id, activity.Id, runType, info, parentRunId, status,
                    Logger.LogException, false);

                // The committed run is returned directly instead of being re-read as the .NET path
                // does.
                db.Transaction.Commit();
                return run;
            }
        }

        /// <summary>
        /// Runs an API .NET plugin procedure synchronously in a per-call temporary directory, then
        /// returns the run as re-read from the database.
        /// </summary>
        internal static async Task<ActivityRun> RunDotNetProcedureAsync(DbController controller, ProcConfigSettings configSettings, DotNetPluginsInfo dotNetPluginsInfo, Activity activity, 
            DotNetProcedureInfo dotNetProc, long activityVersion, ActivityRunInput[] inputs, long userId, long? parentRunId, ActivityRunType runType, ActivityRunInfo info, Guid serverId, long? linkId = null)
        {
            // Procedures with invalid metadata are rejected with a 500 before any run row is
            // recorded.
            if (dotNetProc.Invalid)
            {
                Logger.LogMessage(LogSeverity.Error,
                    $"The procedure with name {activity.Schema}.{activity.Name} and UniqueId {activity.UniqueId} cannot be run because its metadata is invalid.");
                throw new ApiException(HttpStatusCode.InternalServerError, "Procedure metadata is invalid");
            }

            var db = controller.db;
            // The Started row is written with no transaction, so it exists before the procedure
            // executes.
            var run = await db.QueueActivityRunAsync(activity.Id, activityVersion, inputs, userId, DateTime.UtcNow.ToOADate(), parentRunId, runType, linkId, ActivityRunStatus.Started, null, info, serverId);

            // A GUID formatted with "N" (32 hex digits, no hyphens) gives each call its own folder
            // under App_Data/temp, so concurrent runs don't share files.
            var tempDir = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            var activityOutputs = await db.GetActivityOutputsAsync(activity.Id);
            var outputs = activityOutputs.Select(ao => new ActivityRunOutput
            {
                ActivityRunId = run.Id,
                ActivityParameterId = ao.Id,
                ParameterInfo = ao.Info
            }).ToArray();

            // CancellationToken.None means an inline run cannot be cancelled through this runner.
            var runner = new ProcRunner(configSettings, dotNetPluginsInfo.Procedures, activity.UniqueId, activity.Id, run.UserId, run.Id, runType,
                parentRunId, info, inputs, outputs, CancellationToken.None, tempDir);
            // ProcessingError is the default, so an exception thrown before any status is assigned
            // ends the run as a processing error.
            var status = OverallRunStatus.ProcessingError;
            try
            {
                // With an expired server license, the procedure is not executed, but the finally
                // block still records the end status.
                if (ServerLicense.Instance.Status == ServerLicenseStatus.Expired)
                {
                    status = OverallRunStatus.ServerLicenseExpired;
                }
                else
                {
                    runner.DownloadInputFiles(false);

                    var inputNames = new List<string>();
                    var inputValues = new List<string>();
                    // If the inputs cannot be turned into names and values, the run ends with a
                    // validation error and the procedure is not called.
                    if (!runner.GetInputNamesAndValues(inputNames, inputValues))
                    {
                        status = OverallRunStatus.ValidationError;
                    }
                    else
                    {
                        status = await runner.RunDotNetProcedureAsync(inputValues, new RunActionContext());
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and not rethrown. The caller still gets the run, with
                // the end status written in finally.
                Logger.LogException(LogSeverity.Error, ex,
                    FormattableString.Invariant($"Error running procedure {dotNetProc.Module.Name}.{dotNetProc.Name} for run id {run.Id}"));
            }
            finally
            {
                try
                {
                    // A failed cleanup is ignored, so it cannot stop SetEndedStatus from running.
                    Directory.Delete(tempDir, true);
                }
                catch
                {
                }

                // The ended status is recorded on every exit path: success, license expiry,
                // validation failure or exception.
                runner.SetEndedStatus(status);
            }

            // The run is reloaded so the result reflects the status and outputs that were written
            // to the database.
            return await StatusActualAsync(controller, userId, run.Id, null, false);
        }

        /// <summary>
        /// Runs a procedure in update mode in response to an input change. No run row is created.
        /// It returns input options, suggestions and outputs so the caller can refresh the inputs.
        /// </summary>
        internal static async Task<InternalActivityRunResult> UpdateDotNetProcedureAsync(DbController controller, ProcConfigSettings configSettings, DotNetPluginsInfo dotNetPluginsInfo, Activity activity,
            DotNetProcedureInfo proc, RunActivityInfo runInfo, long userId)
        {
            if (proc.Invalid)
            {
                Logger.LogMessage(LogSeverity.Error,
                    $"The procedure with name {activity.Schema}.{activity.Name} and UniqueId {activity.UniqueId} cannot be run because its metadata is invalid.");
                throw new ApiException(HttpStatusCode.InternalServerError, "Procedure metadata is invalid");
            }

            var db = controller.db;
            var tempDir = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tempDir);
            // The runner gets no run id, no parent, no outputs array and a fresh run info, because
            // this call records nothing as a run.
            var runner = new ProcRunner(configSettings, dotNetPluginsInfo.Procedures, activity.UniqueId, activity.Id, userId, null, ActivityRunType.Run, 
                null, new ActivityRunInfo(), runInfo.Inputs, null, CancellationToken.None, tempDir);

            var result = new InternalActivityRunResult();
            try
            {
                // The early returns still go through finally, so the temporary directory is
                // removed.
                if (ServerLicense.Instance.Status == ServerLicenseStatus.Expired)
                {
                    result.Status = OverallRunStatus.ServerLicenseExpired;
                    return result;
                }

                runner.DownloadInputFiles(false);

                var inputNames = new List<string>();
                var inputValues = new List<string>();
                if (!runner.GetInputNamesAndValues(inputNames, inputValues))
                {
                    result.Status = OverallRunStatus.ValidationError;
                    return result;
                }

                // ChangedInputIndex is nullable, and a null index makes the comparison false, so
                // Input is null. For example, an index of 2 selects inputNames[2].
                var context = new UpdateInputActionContext
                {
                    Input = runInfo.ChangedInputIndex >= 0 ? inputNames[runInfo.ChangedInputIndex.Value] : null
                };
                // A changed row adds a ColumnsByRow map. If no column is given, the map stays
                // empty, which tells the procedure a row changed without naming a column.
                if (!string.IsNullOrEmpty(context.Input) && runInfo.ChangedInputRow >= 0)
                {
                    context.ColumnsByRow = new Dictionary<int, string[]>();
                    if (runInfo.ChangedInputColumn >= 0)
                    {
                        // The column name comes from the procedure's declared inputs, using the
                        // same index as inputNames. For example, input 1, row 4, column 0 maps row
                        // 4 to the first table column of input 1.
                        context.ColumnsByRow[runInfo.ChangedInputRow.Value] =
                            new[] { proc.Inputs[runInfo.ChangedInputIndex.Value].TableColumns[runInfo.ChangedInputColumn.Value].Name};
                    }
                }

                result.Status = await runner.RunDotNetProcedureAsync(inputValues, context);

                // Input options are passed back only when the update passed validation.
                // Suggestions and outputs are returned in either case.
                if (result.Status != OverallRunStatus.ValidationError)
                {
                    result.InputOptions = runner.InputOptions;
                }

                result.Inputs = runner.Suggestions;
                result.Outputs = runner.RunOutputs.ToArray();
                return result;
            }
            catch (Exception ex)
            {
                // Any failure, including one inside the runner, becomes a 400 whose message is
                // marked internal.
                throw new ApiException(HttpStatusCode.BadRequest, $"Error running update for procedure {proc.Module.Name}.{proc.Name}", ex) { MessageIsInternal = true };
            }
            finally
            {
                try
                {
                    Directory.Delete(tempDir, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Converts stored run inputs into a name-to-value dictionary for the external-app request.
        /// As side effects, it loads the activity's inputs and outputs and fills the file-name and
        /// input-info maps the caller passes in.
        /// </summary>
        private static async Task<Dictionary<string, object>> MapRunInputsToJsonAsync(DbContext db, Activity activity, ActivityRunInput[] runInputs, Dictionary<long, string> fileIdToName, Dictionary<string, ActivityInputInfo> inputInfos)
        {
            activity.Inputs = await db.GetActivityInputsAsync(activity.Id);
            activity.Outputs = await db.GetActivityOutputsAsync(activity.Id);
            // One parameter can have several run inputs: the first carries the value, and any
            // further ones carry files.
            var inputsGroupByActivityParameterId = runInputs.GroupBy(ri => ri.ActivityParameterId);
            foreach (var ri in runInputs)
            {
                // Each file id is mapped to its file name. A repeated file id keeps the last name
                // seen.
                if (ri.FileId != null)
                {
                    fileIdToName[ri.FileId.Value] = ri.FileName;
                }
            }

            var inputs = new Dictionary<string, object>();
            foreach (var g in inputsGroupByActivityParameterId)
            {
                var first = g.First();
                var info = JsonConvert.DeserializeObject<ActivityInputInfo>(first.ParameterInfo);
                inputInfos[info.Name] = info;
                // A single-column file input becomes the list of file ids across all its run
                // inputs, with entries lacking a file id dropped.
                if (info.RangeType == RangeType.SingleColumn && info.CellUsages[0] == CellValueUsage.File)
                {
                    inputs.Add(info.Name, g.Select(ri => ri.FileId).Where(id => id.HasValue).ToList());
                }
                else if (info.RangeType == RangeType.Table)
                {
                    // A table value is stored as a JSON array of rows, each row an array of cell
                    // values.
                    var val = JsonConvert.DeserializeObject<object[][]>(first.Value);
                    // If we have explicit column header values for the input, 'flatten' the table. ie. go from list of rows to a dictionary per row
                    if (info.HeaderRows == 0)
                    {
                        // With no header rows, only the first cell of each row is sent, so
                        // [[1,"a"],[2,"b"]] becomes [1,2].
                        inputs.Add(info.Name, val.Select(a => a[0]).ToList());
                    }
                    else
                    {
                        // The file run inputs for table columns come after the first run input,
                        // which holds the table value.
                        var fileInputs = g.Skip(1).ToList();
                        var rows = val.Select((r, i) =>
                        {
                            var props = new Dictionary<string, object>();
                            // The column count comes from the header array's second dimension, and
                            // header names are read from its first row.
                            var ncols = info.ColumnHeaderValues.GetLength(1);
                            for (int c = 0, f = 0; c < ncols; c++)
                            {
                                var v = r[c];
                                var usage = info.CellUsages[c];
                                // File cells are taken from fileInputs by file-column ordinal f
                                // and row i. With 3 rows, the second file column (f=1) at row i=2
                                // reads fileInputs[1*3+2], which is fileInputs[5].
                                if (usage == CellValueUsage.File)
                                {
                                    // DatasourceRunInputs are organized by column so all the files for a column are contiguous. The i (row index) indicates where in the files for the column to look
                                    v = fileInputs[f * val.Length + i].FileId;
                                    f++;
                                }
                                else if (usage == CellValueUsage.Raw && v != null)
                                {
                                    // convert to JSON value with yyyy-MM-dd
                                    v = DateTime.FromOADate(Convert.ToDouble(v)).ToString("yyyy-MM-dd");
                                }

                                // Each row becomes a dictionary keyed by header text. If two
                                // columns have the same header text, the later column's value
                                // wins.
                                props[info.ColumnHeaderValues[0, c].ToString()] = v;
                            }
                            return props;
                        }).ToList();
                        inputs.Add(info.Name, rows);
                    }
                }
                else
                {
                    // A scalar file input sends its FileId, and any other scalar is parsed from
                    // its JSON value. A null stored value stays null.
                    var val = info.CellUsages[0] == CellValueUsage.File ? (object)first.FileId : first.Value == null ? null : JsonConvert.DeserializeObject(first.Value);
                    if (val != null && info.CellUsages[0] == CellValueUsage.Raw)
                    {
                        // convert to JSON value with yyyy-MM-dd
                        val = DateTime.FromOADate(Convert.ToDouble(val)).ToString("yyyy-MM-dd");
                    }
                    // Parameters are grouped by id but keyed here by name, so two parameters with
                    // the same name make Add throw.
                    inputs.Add(info.Name, val);
                }
            }

            return inputs;
        }

        /// <summary>
        /// Starts an external-app procedure run by posting inputs and context to the app. It then
        /// returns the run that the app reports by id.
        /// </summary>
        internal static async Task<ActivityRun> RunExtAppProcedureAsync(DbController controller, string appName, ExtAppInfo extAppInfo, Activity activity, long activityVersion, ActivityRunInput[] runInputs, long userId, long? parentRunId, ActivityRunType runType, ActivityRunInfo info, long? linkId = null)
        {
            var db = controller.db;
            long id;
            // With an expired license, no request is sent. A run row is written and immediately
            // ended as ServerLicenseExpired within one transaction.
            if (ServerLicense.Instance.Status == ServerLicenseStatus.Expired)
            {
                using (db.BeginTransaction(false))
                {
                    var run = await db.QueueActivityRunAsync(activity.Id, activityVersion, runInputs, userId, DateTime.UtcNow.ToOADate(), parentRunId, runType, linkId, ActivityRunStatus.Started, null, info, extAppInfo.UniqueId);
                    ProcedureInfo.SetActivityEndStatusRecursive(db, run.Id, activity.Id, runType, info, parentRunId, OverallRunStatus.ServerLicenseExpired, Logger.LogException, false);
                    db.Transaction.Commit();
                    id = run.Id;
                }
            }
            else
            {
                var fileIdToName = new Dictionary<long, string>();
                var inputInfos = new Dictionary<string, ActivityInputInfo>(); // the activity input info for each input parameter name
                var inputs = await MapRunInputsToJsonAsync(db, activity, runInputs, fileIdToName, inputInfos);
                // The snake_case property names shape the JSON "context" object. The run type is
                // lowercased, so Run is sent as "run".
                var ctx = new ExtAppProcRunContext
                {
                    run_type = runType.ToString().ToLower(),
                    parent_run_id = parentRunId,
                    run_info = info,
                    link_id = linkId
                };
                var postObj = new Dictionary<string, object>();
                postObj["inputs"] = inputs;
                postObj["context"] = ctx;

                var client = ApiRunController.GetHttpClient(appName, extAppInfo);

                // The relative URI is resolved against the base address of the client returned for
                // this app.
                var message = new HttpRequestMessage
                {
                    RequestUri = new Uri($"procedures/run/{activity.UniqueId}", UriKind.Relative),
                    Method = new HttpMethod("POST")
                };

                // User headers are added before the body is attached.
                ApiRunController.SetUserHeaders(message, db);

                message.Content = new StringContent(JsonConvert.SerializeObject(postObj), Encoding.UTF8,
                    "application/json");

                var response = await client.SendAsync(message);
                if (response.IsSuccessStatusCode)
                {
                    var resp = JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
                    // The app creates the run itself and returns its id. The cast to long works
                    // because Json.NET reads whole-number JSON values into object slots as Int64.
                    id = (long)resp["id"];
                }
                else
                {
                    // An unreadable error body is ignored. The response body is used as the
                    // message when it is present, and the reason phrase otherwise.
                    string respBody = "";
                    try { respBody = await response.Content.ReadAsStringAsync(); } catch { }
                    throw new ApiException(response.StatusCode, string.IsNullOrEmpty(respBody) ? response.ReasonPhrase : respBody) { MessageIsInternal = true };
                }
            }

            // Both branches end here, looking the run up by id so the caller gets its stored
            // status.
            return await StatusActualAsync(controller, userId, id, null, false);
        }
    }
}
