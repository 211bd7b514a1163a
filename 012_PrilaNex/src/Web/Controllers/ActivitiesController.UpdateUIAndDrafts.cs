/*
 * Serves the activities "update UI" endpoint, which recomputes an activity's inputs and outputs
 * after a click, an input change or the first load. It checks access, the version and the inputs,
 * optionally saves the request as a new or existing draft, then sends the request to a loaded .NET
 * plugin, an external application over HTTP, or the runners collection, and stores the result
 * through the run helper. The external-application path builds a JSON action request and turns the
 * reply into inputs, per-input and per-row dynamic options, and outputs. Other endpoints reject
 * approval drafts and save link-navigation drafts; helpers flatten text for security checks and
 * poll a run until it is no longer pending.
 */
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.Plugins;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Runs the external-application branch for UpdateUIActual. It reports NotLicensed without
        /// any HTTP call when the license status is EssentialExpired. On a success status it maps
        /// the reply into the result. On any other status it throws an ApiException that includes
        /// whatever body could be read.
        /// </summary>
        private static async Task<InternalActivityRunResult> UpdateExtAppProcedureAsync(DbController controller, string appName, ExtAppInfo extAppInfo, Activity activity, RunActivityInfo runInfo, long userId)
        {
            var result = new InternalActivityRunResult();
            if (ServerLicense.Instance.Status == ServerLicenseStatus.EssentialExpired)
            {
                result.Status = OverallRunStatus.NotLicensed;
                return result;
            }

            // call procedure
            var fileIdToName = new Dictionary<long, string>();
            var inputInfos = new Dictionary<string, ActivityInputInfo>();
            // fileIdToName and inputInfos are filled from the run inputs here and reused later to
            // map the reply: file ids are turned back into names, and the input metadata shapes
            // the mapped inputs.
            var inputsJson = await MapRunInputsToJsonAsync(controller.db, activity, runInfo.Inputs, fileIdToName, inputInfos);

            var actionJson = new Dictionary<string, object>();
            // The action type is chosen in a fixed order. A clicked widget takes precedence over
            // an input change.
            if (!string.IsNullOrEmpty(runInfo.ClickedWidgetName))
            {
                actionJson["type"] = "click";
                actionJson["widget_name"] = runInfo.ClickedWidgetName;
            }
            else if (!(runInfo.ChangedInputIndex >= 0))
            {
                actionJson["type"] = "init_inputs";
            }
            else
            {
                var input = activity.Inputs[runInfo.ChangedInputIndex.Value];
                // A null or negative ChangedInputRow means the whole input changed. A non-negative
                // row means one table cell changed.
                if (runInfo.ChangedInputRow >= 0)
                {
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                    actionJson["type"] = "update_input_cells";
                    actionJson["input_name"] = input.Name;
                    actionJson["rows"] = new int[] { runInfo.ChangedInputRow.Value };
                    // The column name is taken from row 0 of the header table at
                    // ChangedInputColumn, which defaults to column 0 when null. When the input has
                    // no headers, an empty column name is sent instead.
                    if (info.ColumnHeaderValues != null)
                        actionJson["columns"] = new string[] { info.ColumnHeaderValues[0, runInfo.ChangedInputColumn.GetValueOrDefault()] as string };
                    else
                        actionJson["columns"] = new string[] { "" };
                }
                else
                {
                    actionJson["type"] = "update_input";
                    actionJson["input_name"] = input.Name;
                }
            }

            var jsonBody = new Dictionary<string, object>
            {
                { "inputs", inputsJson },
                { "action", actionJson }
            };

            // The request URI is relative, so it resolves against the client returned for this app
            // and its settings. The route ends with the activity's UniqueId, not its database Id.
            var httpClient = ApiRunController.GetHttpClient(appName, extAppInfo);
            var httpRequest = new HttpRequestMessage
            {
                RequestUri = new Uri($"procedures/updateui/{activity.UniqueId}", UriKind.Relative),
                Method = HttpMethod.Post
            };

            ApiRunController.SetUserHeaders(httpRequest, controller.db);
            httpRequest.Content = new StringContent(JsonConvert.SerializeObject(jsonBody), System.Text.Encoding.UTF8,
                "application/json");

            var httpResponse = await httpClient.SendAsync(httpRequest);
            if (httpResponse.IsSuccessStatusCode)
            {
                var scriptResultText = await httpResponse.Content.ReadAsStringAsync();
                var resultJson = JsonConvert.DeserializeObject<ExtAppProcUpdateBody>(scriptResultText);

                result.Status = OverallRunStatus.Success;

                // The array gets one slot per activity input and is passed to
                // MapJsonInputsToRunInputs together with the parsed reply.
                result.InputPickerValues = new DbCellPickerValue[activity.Inputs.Count][][];
                List<ActivityRunInput> inputs = ProcedureInfo.MapJsonInputsToRunInputs(activity.Id, activity.Inputs,
                    inputInfos, resultJson.inputs,
                    fileId => fileIdToName[fileId], resultJson, result.InputPickerValues);

                // Now that we know which inputs will show, we can load tables and options for any I_info_text_options that have
                //    dynamic_options_name and table inputs
                foreach (var input in JsonConvert.DeserializeObject<ProcedureInfo>(activity.ProcedureInfo).inputs)
                {
                    // A text input's dynamic_options_name names a key in the reply's inputs. Its
                    // options are used only when that value is a JSON array.
                    if (input is I_info_text_options textInput && !string.IsNullOrEmpty(textInput.dynamic_options_name) &&
                        resultJson.inputs.TryGetValue(textInput.dynamic_options_name, out var dynamicOptions) &&
                        dynamicOptions is JArray dynamicOptionsArray)
                    {
                        // options
                        if (result.InputOptions == null)
                            result.InputOptions = new Dictionary<string, List<string>>();
                        // When several inputs share one options name, the first list stored is
                        // kept and later ones are ignored.
                        if (!result.InputOptions.ContainsKey(textInput.dynamic_options_name))
                        {
                            result.InputOptions[textInput.dynamic_options_name] = dynamicOptionsArray.ToObject<List<string>>();
                        }
                    }
                    else if (input is TableInputInfo tableInput)
                    {
                        // If the table is absent from the reply, tableValue is null and so is
                        // tableResult. In that case only the ".." column options below can still
                        // be collected.
                        resultJson.inputs.TryGetValue(input.name, out var tableValue);
                        var tableResult = tableValue as JArray;
                        // This list is created at most once per table input and is shared by all
                        // its option columns. Row i's dictionary therefore gathers the options of
                        // every column for that row.
                        List<Dictionary<string, List<string>>> tableInputOptions = null; // created when needed
                        foreach (var column in tableInput.columns)
                        {
                            if (column is I_info_text_options textColumn && !string.IsNullOrEmpty(textColumn.dynamic_options_name))
                            {
                                // A ".." prefix points the column at a top-level reply input
                                // shared by every row, rather than at a key inside each row. For
                                // example, "..regions" reads resultJson.inputs["regions"] and
                                // stores it under "regions".
                                if (textColumn.dynamic_options_name.StartsWith(".."))
                                {
                                    var optionsInput = textColumn.dynamic_options_name.Substring(2);
                                    if (resultJson.inputs.TryGetValue(optionsInput, out var optionsValue) &&
                                        optionsValue is JArray optionsResult)
                                    {
                                        if (result.InputOptions == null)
                                            result.InputOptions = new Dictionary<string, List<string>>();
                                        if (!result.InputOptions.ContainsKey(optionsInput))
                                        {
                                            result.InputOptions[optionsInput] = optionsResult.ToObject<List<string>>();
                                        }
                                    }
                                }
                                else if (tableResult != null && tableResult.Count > 0)
                                {
                                    // Any defaults that may depend on inputs have to be extracted from each row
                                    if (result.TableInputOptions == null)
                                        result.TableInputOptions =
                                            new Dictionary<string,
                                                List<Dictionary<string, List<string>>>>();
                                    // The list is registered in TableInputOptions under the
                                    // table's name when it is created. Rows added later are
                                    // visible through that dictionary.
                                    if (tableInputOptions == null)
                                        result.TableInputOptions[input.name] =
                                            tableInputOptions = new List<Dictionary<string, List<string>>>();
                                    // Row dictionaries are kept in step with the reply's rows by
                                    // index. A row beyond the current count gets a new dictionary,
                                    // and an existing row reuses its dictionary.
                                    for (int i = 0; i < tableResult.Count; ++i)
                                    {
                                        // The cast assumes each table row in the reply is a JSON
                                        // object. Any other token throws here.
                                        JObject row = (JObject)tableResult[i];
                                        Dictionary<string, List<string>> rowOptions;
                                        if (i >= tableInputOptions.Count)
                                        {
                                            tableInputOptions.Add(rowOptions = new Dictionary<string, List<string>>());
                                        }
                                        else
                                        {
                                            rowOptions = tableInputOptions[i];
                                        }

                                        // Options stored for a row are not replaced if another
                                        // column writes the same key again.
                                        if (
                                            row.TryGetValue(textColumn.dynamic_options_name, out var optionsResult) &&
                                            optionsResult is JArray &&
                                            !rowOptions.ContainsKey(textColumn.dynamic_options_name))
                                        {
                                            rowOptions[textColumn.dynamic_options_name] =
                                                optionsResult.ToObject<List<string>>();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                // File names are filled in again after mapping, from the ids collected when the
                // request was built.
                result.Inputs = inputs.ToArray();

                foreach (ActivityRunInput input in result.Inputs)
                {
                    if (input.FileId.HasValue)
                    {
                        input.FileName = fileIdToName[input.FileId.Value];
                    }
                }

                // Now that we know which inputs will show, we can load tables for sources
                List<ActivityRunOutput> outputs = ProcedureInfo.MapJsonOutputsToRunOutputs(activity.Id, activity.Outputs, resultJson.outputs,
                    fileId => resultJson.file_names.TryGetValue(fileId, out var s) ? s : null);
                result.Outputs = outputs.ToArray();
            }
            else
            {
                // Reading the error body is best effort. A failure while reading is swallowed so
                // that the ApiException below is still thrown with an empty body text.
                var respText = "";
                try
                {
                    respText = await httpResponse.Content.ReadAsStringAsync();
                }
                catch { }
                throw new ApiException(HttpStatusCode.InternalServerError,
                    FormattableString.Invariant($"Could not update ui for procedure {activity.Schema}.{activity.Name} with id {activity.Id} from ext app {appName} at {extAppInfo.Url}. Received {respText}. Check the {appName} logs for more details."));
            }

            return result;
        }

        /// <summary>
        /// Flattens run input values into newline-separated text for the security check in
        /// UpdateUIActual. Each value is parsed as JSON. A string, or the string elements of an
        /// array and of its nested arrays, each become one line. For example, [["a",1],"b"] yields
        /// "a" then "b". Values that are not JSON, and values of any other shape, add nothing.
        /// </summary>
        internal static string ExtractText(IEnumerable<ActivityRunInput> inputs)
        {
            var resultText = new StringBuilder();
            foreach (var input in inputs)
            {
                if (input.Value != null)
                {
                    try
                    {
                        // Only one level of nesting inside an array is read, and numbers and other
                        // non-string tokens are skipped.
                        var value = JsonConvert.DeserializeObject(input.Value);
                        if (value is string txt)
                        {
                            resultText.AppendLine(txt);
                        }
                        else if (value is JArray arr)
                        {
                            foreach (var row in arr)
                            {
                                if (row.Type == JTokenType.String)
                                {
                                    resultText.AppendLine(row.Value<string>());
                                }
                                else if (row.Type == JTokenType.Array)
                                {
                                    foreach (var cell in row.Value<JArray>())
                                    {
                                        if (cell.Type == JTokenType.String)
                                        { 
                                            resultText.AppendLine(cell.Value<string>());
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            return resultText.ToString();
        }

        /// <summary>
        /// Builds one line per name, group, label, tooltip, placeholder and static option of a
        /// procedure definition, including table input columns and table output columns. A null
        /// procedure yields an empty string, and a null property still adds an empty line.
        /// </summary>
        internal static string ExtractProcedureText(ProcedureInfo proc)
        {
            if (proc == null)
                return "";

            var resultText = new StringBuilder();

            resultText.AppendLine(proc.name);
            resultText.AppendLine(proc.group);

            if (proc.inputs != null)
            {
                foreach (ProcedureInputInfo input in proc.inputs)
                {
                    resultText.AppendLine(input.name);
                    resultText.AppendLine(input.label);
                    resultText.AppendLine(input.tooltip);
                    if (input is I_info_placeholder placeholderInput)
                        resultText.AppendLine(placeholderInput.placeholder);
                    if (input is I_info_text_options textInput && textInput.static_options != null)
                    {
                        foreach (string option in textInput.static_options)
                            resultText.AppendLine(option);
                    }
                    if (input is TableInputInfo tableInput && tableInput.columns != null)
                    {
                        foreach (ProcedureInputInfo column in tableInput.columns)
                        {
                            resultText.AppendLine(column.name);
                            resultText.AppendLine(column.label);
                            resultText.AppendLine(column.tooltip);
                            if (column is I_info_placeholder placeholderColumn)
                                resultText.AppendLine(placeholderColumn.placeholder);
                            if (column is I_info_text_options textColumn && textColumn.static_options != null)
                            {
                                foreach (string option in textColumn.static_options)
                                    resultText.AppendLine(option);
                            }
                        }
                    }
                }
            }

            if (proc.outputs != null)
            {
                foreach (ProcedureOutputInfo output in proc.outputs)
                {
                    resultText.AppendLine(output.name);
                    if (output is TableOutputInfo tableOutput && tableOutput.columns != null)
                    {
                        foreach (ProcedureOutputInfo column in tableOutput.columns)
                        {
                            resultText.AppendLine(column.name);
                        }
                    }
                }
            }

            return resultText.ToString();
        }


        /// <summary>
        /// Polls the database until the run's status is no longer pending and returns the latest
        /// copy of the run. The delay between polls doubles from 125 ms: 125, 250, 500, then 1000.
        /// Once it reaches 1000 ms, the doubling condition is false and it stays there.
        /// </summary>
        internal static async Task<ActivityRun> WaitUntilRunIsCompleteAsync(DbContext db, ActivityRun run)
        {
            int delay = 125;
            while (run.Status.IsPending())
            {
                await Task.Delay(delay);
                delay = delay < 1000 ? delay * 2 : delay;
                run = await db.GetActivityRunAsync(run.Id, null, false);
            }

            return run;
        }

        [Route("updateui")]
        [HttpPost()]
        public async Task<InternalActivityRunResult> UpdateUI(RunActivityInfo runInfo)
        {
            // The user id is resolved here so that UpdateUIActual can take every dependency as a
            // parameter, and so it can also be called with another controller.
            long userId = GetUserId();
            return await UpdateUIActual(this, db, runners, inputValidation, configSettings, extAppsConfig, dotNetPluginsInfo,
                userId, runInfo);
        }

        /// <summary>
        /// Checks proceed in this order: access, active status, version, input text, per-input
        /// rights, the draft write, and finally the run. A request that fails any check therefore
        /// never writes a draft or reaches a backend.
        /// </summary>
        internal static async Task<InternalActivityRunResult> UpdateUIActual(DbController controller, DbContext db, RunnersCollection runners,
            InputValidationConfig inputValidation, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig, DotNetPluginsInfo dotNetPluginsInfo,
            long userId, RunActivityInfo runInfo)
        {
            Activity activity;
            // When a link id is given, access is checked against the link itself. The activity is
            // then loaded without its own access check, so the link must point exactly at the
            // requested activity.
            if (runInfo.LinkId != null)
            {
                var link = await db.GetActivityLinkWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivityLink",
                    runInfo.LinkId.Value);
                if (link == null || link.LinkedActivityId != runInfo.ActivityId)
                    throw new ApiException(System.Net.HttpStatusCode.Forbidden, "Access check failed to run activity by link") { MessageIsInternal = true };
                activity = await db.GetActivityDetailsAsync(runInfo.ActivityId);
            }
            else
            {
                activity = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", runInfo.ActivityId);
                if (activity == null)
                    throw new ApiException(System.Net.HttpStatusCode.Forbidden, "Access check failed to run activity") { MessageIsInternal = true };
            }

            if (!activity.IsActive)
                throw new ApiException(HttpStatusCode.BadRequest, "Activity is not active");

            // The caller must send the same version it loaded. Any mismatch is rejected rather
            // than run against a newer definition.
            if (activity.Version != runInfo.ActivityVersion)
                throw new ApiException(HttpStatusCode.BadRequest, "Version out of date");

            var inputText = ExtractText(runInfo.Inputs);
            // Both the flattened input text and the proposed draft name are screened before
            // anything is stored or run.
            if (inputValidation.DetectMaliciousInputs(inputText, runInfo.NewDraftName))
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");

            if (activity.Type == ActivityType.ExtApp)
            {
                // External apps read their procedure definition per version here.
                // UpdateExtAppProcedureAsync later reads it back from activity.ProcedureInfo.
                activity.ProcedureInfo = await GetProcedureInfo(db, activity.Id, activity.Version);
            }

            var helper = await RunActivityHelper.Create(controller, db, activity, userId, runInfo, false);
            // Per-input rights are enforced before the draft is saved, so a draft is never stored
            // for a request that fails those rights.
            await helper.EnforcePerInputRights(controller);

            // Create a new draft if the checkbox is selected
            long? newDraftId = null;
            // DraftId selects the draft behavior. Null means no draft, 0 means create a new user
            // draft from this request, and any other value updates that existing draft.
            if (runInfo.DraftId != null)
            {
                if (runInfo.DraftId == 0)
                {
                    var draftJsonStr = JsonConvert.SerializeObject(runInfo);
                    var time = DateTime.UtcNow.ToOADate();
                    var draft = await db.CreateNewDraftAsync(userId, activity.Id, DraftType.User.ToString(), runInfo.NewDraftName ?? "", time, time, draftJsonStr, "");
                    // A null result from creating the draft is reported as a duplicate name.
                    if (draft == null)
                        throw new ApiException(HttpStatusCode.BadRequest, "Draft Name already exists");
                    newDraftId = draft.Id;
                }
                else if (runInfo.DraftId != null)
                {
                    var draftJsonStr = JsonConvert.SerializeObject(runInfo);
                    var time = DateTime.UtcNow.ToOADate();

                    var draft = await db.GetDraftByIdAsync(runInfo.DraftId.Value);

                    // The draft must belong to the activity being updated. This stops one
                    // activity's request from overwriting another activity's draft.
                    if (draft == null || draft.ActivityId != activity.Id)
                        throw new ApiException(HttpStatusCode.BadRequest, $"Draft {(draft == null ? "not found" : " activity does not match current activity")}")
                        { MessageIsInternal = true };

                    if (draft.Type == DraftType.Approval)
                    {
                        if (activity.ApprovalFlowId == null)
                            throw new ApiException(HttpStatusCode.BadRequest, "Activity approval flow id is null") { MessageIsInternal = true };
                        if (string.IsNullOrEmpty(draft.Status))
                            throw new ApiException(HttpStatusCode.BadRequest, "Draft status is empty") { MessageIsInternal = true };

                        var flowInfo = JsonConvert.DeserializeObject<ApprovalFlowInfo>((await db.GetApprovalFlowByIdAsync(activity.ApprovalFlowId.Value)).Info);
                        var flowStatus = JsonConvert.DeserializeObject<ApprovalFlowStatus>(draft.Status);

                        // Only an exact true from CanEdit allows the update. A denied edit returns
                        // null with no error, and nothing is saved or run.
                        bool isUserAllowedToUpdate = flowInfo.CanEdit(flowStatus, userId, await controller.GetActiveRoles(userId),
                            await db.HasAccessAsync(userId, controller.IsInternetRequest, "sk.Admin")) == true;

                        if (!isUserAllowedToUpdate)
                            return null;
                    }

                    // The whole request is serialized as the draft value. The draft's type and
                    // approval status are kept, while the name is replaced and an empty string is
                    // used when none is given.
                    await db.UpdateDraftAsync(draft.Id, runInfo.NewDraftName ?? "", draft.Type.ToString(), draftJsonStr, time, draft.Status);
                }
            }

            if (runInfo.SkipRun)
            {
                // With SkipRun, only a newly created draft id is returned. Saving an existing
                // draft or saving no draft returns null.
                return newDraftId == null ? null : new InternalActivityRunResult { DraftId = newDraftId };
            }

            try
            {
                InternalActivityRunResult result;
                if (activity.Type == ActivityType.DotNetPlugin)
                {
                    // A plugin activity is routed by its UniqueId to a plugin loaded at startup. A
                    // missing plugin is reported as a server error.
                    if (!dotNetPluginsInfo.Procedures.TryGetValue(activity.UniqueId, out var plugin))
                        throw new ApiException(HttpStatusCode.InternalServerError,
                            $"The plugin for {activity.Schema}.{activity.Name} with id {activity.UniqueId} is not loaded");
                    result = await UpdateDotNetProcedureAsync(controller, configSettings, dotNetPluginsInfo, activity, plugin, runInfo, userId);
                }
                else if (activity.Type == ActivityType.ExtApp)
                {
                    var appName = activity.ProcedureName;
                    // For external apps, ProcedureName holds the configured application name used
                    // as the key into ExtApps.
                    if (!extAppsConfig.ExtApps.TryGetValue(appName, out var extAppInfo))
                        throw new ApiException(HttpStatusCode.InternalServerError,
                            $"The application implementing {activity.Schema}.{activity.Name} with id {activity.UniqueId} is not configured");

                    result = await UpdateExtAppProcedureAsync(controller, appName, extAppInfo, activity, runInfo, userId);
                }
                else
                {
                    // All other activity types go to the runners. They receive the changed input
                    // index and column, but not the changed row or clicked widget that the
                    // external-app branch uses.
                    result = await runners.RunAsync(db,
                        new InternalActivityRunInfo
                        {
                            ActivityId = runInfo.ActivityId,
                            ActivityVersion = runInfo.ActivityVersion,
                            Inputs = runInfo.Inputs,
                            UserId = userId,
                            FileName = "UpdateUI.xlsx",
                            ChangedInputIndex = runInfo.ChangedInputIndex,
                            ChangedInputColumn = runInfo.ChangedInputColumn
                        }
                    );
                }

                // A failed run is turned into an error here, so only runs that did not fail are
                // stamped and stored.
                if (result.Status == OverallRunStatus.Failed)
                {
                    throw new ApiException(HttpStatusCode.InternalServerError,
                        FormattableString.Invariant($"Could not update ui for activity {activity.Schema}.{activity.Name} with id {activity.Id}. Check the ActivityRunner log for more details."));
                }

                // A caller-supplied UniqueId is kept. Otherwise a new Guid is assigned before the
                // state is stored.
                result.UniqueId = runInfo.UniqueId ?? Guid.NewGuid();
                if (newDraftId != null) result.DraftId = newDraftId;

                // Store result in activity draft
                await helper.StoreState(result);

                return result;
            }
            catch (Exception ex) when (!(ex is ApiException))
            {
                // ApiExceptions raised above pass through unchanged because the filter excludes
                // them. Any other exception is wrapped as a server error naming the activity.
                throw new ApiException(HttpStatusCode.InternalServerError,
                    FormattableString.Invariant($"Exception encountered trying to update ui for activity {activity.Schema}.{activity.Name} with id {activity.Id}"), ex);
            }
        }

        [Route("rejectDraft/{draftId}")]
        [HttpPost()]
        public async Task<RejectDraftResult> RejectDraft(long draftId, RejectDraftInfo info)
        {
            // The comment is screened before any database lookup.
            if (inputValidation.DetectMaliciousInputs(info.Comment))
                throw new ApiException(HttpStatusCode.BadRequest, "The values provided are disallowed by security policy");

            var draft = await db.GetDraftByIdAsync(draftId);
            if (draft == null)
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Invalid draft id") { MessageIsInternal = true };

            long userId = GetUserId();

            // The caller needs run rights on the draft's activity; rejecting also requires
            // CanReject below.
            var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", draft.ActivityId);
            if (activity == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for deleting draft failed") { MessageIsInternal = true };

            if (activity.ApprovalFlowId == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Activity for draft does not have an ApprovalFlowId")
                { MessageIsInternal = true };

            var flow = await db.GetApprovalFlowByIdAsync(activity.ApprovalFlowId.Value);

            var approvalFlow = JsonConvert.DeserializeObject<ApprovalFlowInfo>(flow.Info);
            var approvalStatus = JsonConvert.DeserializeObject<ApprovalFlowStatus>(draft.Status);
            var roles = await GetActiveRoles(userId);
            var isUserAdmin = await db.HasAccessAsync(userId, IsInternetRequest, "sk.Admin");

            // Only an exact true from CanReject permits the rejection.
            if (approvalFlow.CanReject(approvalStatus, userId, roles, isUserAdmin) != true)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for rejecting failed") { MessageIsInternal = true };

            var time = DateTime.UtcNow.ToOADate();
            // Reject changes approvalStatus in place. The serialized status saved below therefore
            // includes the rejection, while the draft's name, type and value are kept.
            approvalFlow.Reject(approvalStatus, userId, info.Comment, DateTime.UtcNow.ToOADate());

            await db.UpdateDraftAsync(draft.Id, draft.Name, draft.Type.ToString(), draft.Value, time,
                JsonConvert.SerializeObject(approvalStatus));

            // After the rejection, the result reports whether the same user may now approve, and
            // therefore run, the draft.
            var hasAccessToRun = approvalFlow.CanApprove(approvalStatus, userId, roles, isUserAdmin) == true;
            return new RejectDraftResult { Status = approvalStatus, HasAccessToRun = hasAccessToRun };
        }

        [Route("storelink/{runId}")]
        [HttpPost()]
        public async Task<StoreLinkResult> StoreActivityLinkDraft(long runId, StoreLinkInfo linkInfo)
        {
            // The link content and output name are joined and screened as one string.
            if (inputValidation.DetectMaliciousInputs(linkInfo.LinkContent + linkInfo.OutputName))
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");

            long userId = GetUserId();

            // The run is loaded with its final argument set to true, unlike the polling loop
            // above. The caller needs view rights on it.
            var run = await db.GetActivityRunAsync(runId, null, true);
            if (run == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid runId");

            if (!await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity"))
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for storing activity link information failed")
                { MessageIsInternal = true };

            var activity = await db.GetActivityDetailsAsync(run.ActivityId);
            // The link content must occur as a substring of the source activity's sheet
            // customizations. An activity with no display info, or no customizations, rejects
            // every non-empty link.
            if (string.IsNullOrEmpty(activity.DisplayInfo) || !(JsonConvert.DeserializeObject<ActivityDisplayInfo>(activity.DisplayInfo).SheetCustomizations ?? "")
                .Contains(linkInfo.LinkContent))
                throw new ApiException(HttpStatusCode.Forbidden, "Attempted to store activity link information for non-existent link")
                { MessageIsInternal = true };

            // The link is expected to be a JSON object with a targetUniqueId. The draft is created
            // on that target activity, and the user needs run rights on it.
            var linkObj = JsonConvert.DeserializeObject(linkInfo.LinkContent) as JObject;
            var targetUID = linkObj.Value<string>("targetUniqueId");
            long targetId = db.GetActivityIdByUniqueId(Guid.Parse(targetUID)).Id;
            if (await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", targetId) == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for running activity via link failed")
                { MessageIsInternal = true };

            // The serialized draft carries the whole source run along with the chosen output name
            // and row.
            var value = JsonConvert.SerializeObject(new ActivityLinkDraft {
                SourceRun = run,
                LinkContent = linkInfo.LinkContent,
                OutputName = linkInfo.OutputName,
                OutputRow = linkInfo.OutputRow
            });

            var time = DateTime.UtcNow.ToOADate();
            // The link draft is an unnamed user draft of the target activity, and its id is
            // returned to the caller.
            var draft = await db.CreateNewDraftAsync(userId, targetId, DraftType.User.ToString(), "", time, time, value, "");

            return new StoreLinkResult { DraftId = draft.Id };
        }
    }
}
