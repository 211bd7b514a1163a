/*
 * Builds and starts a new run of a linked activity from the outputs of an earlier run, and hands
 * out download tokens for emails that a run sent. RunActivityFromLink checks access to the link
 * and to the source run, then indexes the source run's outputs by parameter. It then walks the
 * linked activity's inputs and fills each one from the mapped output, from values the caller
 * supplied, or from a mix of both. The assembled inputs are screened by inputValidation before
 * QueueOrRunActivity starts the run, and the source run and link are passed along with them.
 * DownloadActivityEmail checks run access and then turns an email's file id into a token through
 * FilesController.GenerateAndStoreToken.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.net;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        private enum FolderStructure
        {
            ZipFolder,
            RunIdFolders,
            InputOutputFolders,
            ActivityParameterFolders,
            Files
        }

        public async Task<ActivityRun> RunActivityFromLink(ActivityLinkRunInfo linkRunInfo)
        {
            long userId = GetUserId();
            // A null result covers both a missing link and a failed access check, so both cases
            // answer Forbidden.
            var link = await db.GetActivityLinkWithAccessCheckAsync(userId, IsInternetRequest,
                    "sk.RunActivityLink", linkRunInfo.ActivityLinkId);
            if (link == null)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for activity link failed") { MessageIsInternal = true };

            var run = await db.GetActivityRunAsync(linkRunInfo.ActivityRunId);
            if (run == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid run id");

            // The caller must pass two separate checks, one on the link and one on the source run
            // whose outputs will be read.
            var hasRunAccess = await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity");
            if (!hasRunAccess)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to activity run failed") { MessageIsInternal = true };

            // A run can store several output rows for the same parameter, for example one per
            // array element. Only the first row's ParameterInfo is deserialized for each parameter
            // id.
            var outputsMap = new Dictionary<long, ActivityOutputInfo>();
            foreach (var output in run.Outputs)
            {
                if (!outputsMap.TryGetValue(output.ActivityParameterId, out var opInfo))
                {
                    opInfo = JsonConvert.DeserializeObject<ActivityOutputInfo>(output.ParameterInfo);
                    outputsMap[output.ActivityParameterId] = opInfo;
                }
            }
            // ToDictionary throws if two output parameters share a name.
            var outputsByName = outputsMap.ToDictionary(pair => pair.Value.Name, pair => pair.Key);
            // Maps each output parameter id to its rank in ascending id order. For example, ids
            // 42, 7 and 19 become 7→0, 19→1 and 42→2.
            var outputsIndex = outputsMap.Keys.OrderBy(k => k).Select((k, i) => Tuple.Create(k, i)).ToDictionary(t => t.Item1, t => t.Item2);

            // The link is looked up by id among the source run's own ActivityLinks.
            var runLink = run.ActivityLinks.FirstOrDefault(l => l.Id == linkRunInfo.ActivityLinkId);

            var linkedActivity = await db.GetActivityDetailsAndLastRunAsync(runLink.LinkedActivityId);
            var newRunInputs = new List<ActivityRunInput>();

            // Stays null when the link has no LinkInfo. In that case each input is fed from the
            // output with the same name.
            Dictionary<string, ActivityLinkParameterMapping> linksMappingsDict = null;
            if (!string.IsNullOrEmpty(runLink.LinkInfo))
            {
                var mappings = JsonConvert.DeserializeObject<ActivityLinkParameterMapping[]>(runLink.LinkInfo);
                // Keyed by the target input name, so duplicate targets throw.
                linksMappingsDict = mappings.ToDictionary(m => m.target);
            }

            foreach (var input in linkedActivity.Inputs)
            {
                var pInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);

                ActivityLinkParameterMapping linkMapping = null;
                linksMappingsDict?.TryGetValue(pInfo.Name, out linkMapping);
                // When mappings exist, an input with no mapping entry, or with an empty source,
                // gets no output and must be supplied by the caller.
                var outputName = linksMappingsDict == null ? pInfo.Name : linkMapping?.source;

                ActivityOutputInfo outputInfo = null;
                List<ActivityRunOutput> outputValues = null;
                int outputPosition = -1;

                if (!string.IsNullOrEmpty(outputName))
                {
                    if (!outputsByName.TryGetValue(outputName, out long outputParId))
                    {
                        Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"The link with id {runLink.Id} is not configured correctly. Activity with id {run.ActivityId} has no output with name {outputName}"));
                        throw new ApiException(HttpStatusCode.BadRequest, "This link cannot be run because it is not configured correctly");
                    }

                    outputInfo = outputsMap[outputParId];
                    outputValues = run.Outputs.Where(o => o.ActivityParameterId == outputParId).ToList();
                    // The position of this output among the run's output parameter ids sorted
                    // ascending selects the matching entry in linkRunInfo.OutputTransforms.
                    outputPosition = outputsIndex[outputParId];

                    // The output and the input must have the same range type and an identical
                    // sequence of per-column cell usages, or the link is rejected.
                    if (outputInfo.RangeType != pInfo.RangeType || !outputInfo.CellUsages.SequenceEqual(pInfo.CellUsages))
                    {
                        Logger.LogMessage(LogSeverity.Warning, FormattableString.Invariant($"The link with id {runLink.Id} is not configured correctly. The output {outputInfo.Name} is not compatible with {pInfo.Name}"));
                        throw new ApiException(HttpStatusCode.BadRequest, "This link cannot be run because it is not configured correctly");
                    }
                }

                // Holds the caller's values for this input. It is null when linkRunInfo.Inputs is
                // null.
                var addInputs = linkRunInfo.Inputs?.Where(i => i.ActivityParameterId == input.Id).ToList();

                if (string.IsNullOrEmpty(outputName))
                {
                    // Any input that is not fed from an output is required from the caller.
                    if (addInputs == null || addInputs.Count == 0)
                        throw new ApiException(HttpStatusCode.BadRequest, $"Input {input.Name} must be provided");
                }

                // Table-sheet parameters are carried as one ActivityRunInput per stored value
                // rather than as a single JSON cell.
                if (pInfo.CellUsages[0] == CellValueUsage.TableSheet)
                {
                    // Because && binds before ||, the caller's values are used as they are when
                    // the mapping marks the first column writable, or when there is no source
                    // output.
                    if (linkMapping != null && linkMapping.ReadOnly?[0] == false || string.IsNullOrEmpty(outputName))
                    {
                        newRunInputs.AddRange(addInputs);
                        continue;
                    }

                    if (pInfo.RangeType == RangeType.SingleCell)
                    {
                        // A single cell copies the first stored output value, including its file
                        // reference.
                        var oValue = outputValues[0];
                        newRunInputs.Add(new ActivityRunInput
                        {
                            ActivityId = linkedActivity.Id,
                            ActivityParameterId = input.Id,
                            FileId = oValue.FileId,
                            FileName = oValue.FileName,
                            Value = oValue.Value,
                            ParameterInfo = input.Info
                        });
                        continue;
                    }

                    // FilteredRowIndices chooses which stored output values move forward, and null
                    // means none are chosen. For example, [3,5] adds outputValues[3] as ArrayIndex
                    // 0 and outputValues[5] as ArrayIndex 1.
                    var outputIndices = linkRunInfo.OutputTransforms[outputPosition].FilteredRowIndices ?? new int[] { };

                    int j = 0;
                    foreach (var i in outputIndices)
                    {
                        var oValue = outputValues[i];

                        newRunInputs.Add(new ActivityRunInput
                        {
                            ActivityId = linkedActivity.Id,
                            ActivityParameterId = input.Id,
                            ArrayIndex = j,
                            FileId = oValue.FileId,
                            FileName = oValue.FileName,
                            Value = oValue.Value,
                            ParameterInfo = input.Info
                        });
                        j++;
                    }

                    // An empty selection still produces one input holding an empty JSON array, so
                    // the parameter is present in the new run.
                    if (outputIndices.Length == 0)
                    {
                        newRunInputs.Add(new ActivityRunInput
                        {
                            ActivityId = linkedActivity.Id,
                            ActivityParameterId = input.Id,
                            Value = "[]",
                            ParameterInfo = input.Info
                        });
                    }
                }
                else
                {
                    // Non-table parameters are carried as a single input whose Value is JSON.
                    var addInput = new ActivityRunInput
                    {
                        ActivityId = linkedActivity.Id,
                        ActivityParameterId = input.Id,
                        ParameterInfo = input.Info
                    };

                    if (string.IsNullOrEmpty(outputName))
                    {
                        addInput.Value = addInputs[0].Value;
                    }
                    else
                    {
                        var outputValue = outputValues[0];
                        if (pInfo.RangeType == RangeType.SingleCell)
                        {
                            if (linkMapping != null && linkMapping.ReadOnly?[0] == false)
                            {
                                addInput.Value = addInputs[0].Value;
                            }
                            else
                            {
                                // The output value is a JSON grid under Raw. A single cell takes
                                // Raw[0][0] and serializes it again on its own.
                                var oArray = JsonConvert.DeserializeObject<ActivityOutputValueAA>(outputValue.Value);
                                addInput.Value = JsonConvert.SerializeObject(oArray.Raw[0][0]);
                            }

                            newRunInputs.Add(addInput);
                            continue;
                        }

                        // Lists the column positions whose ReadOnly flag is false. For example,
                        // ReadOnly [true,false,true] gives [1]. It is null when there is no
                        // mapping or no ReadOnly array.
                        var writeMask = linkMapping?.ReadOnly?.Select((b, i) => Tuple.Create(b, i)).Where(t => !t.Item1).Select(t => t.Item2).ToArray();
                        // When every column is writable, the caller's whole value replaces the
                        // output.
                        if (writeMask?.Length == pInfo.CellUsages.Length)
                        {
                            addInput.Value = addInputs[0].Value;
                            newRunInputs.Add(addInput);
                            continue;
                        }

                        var outputIndices = linkRunInfo.OutputTransforms[outputPosition].FilteredRowIndices ?? new int[] { };

                        var oArrayAA = JsonConvert.DeserializeObject<ActivityOutputValueAA>(outputValue.Value);
                        // Header rows and header columns are skipped. For example, with HeaderRows
                        // 1, HeaderCols 2 and indices [0,4], this takes Raw[1] and Raw[5], each
                        // without its first two cells.
                        var extracted = outputIndices.Select(i => oArrayAA.Raw[outputInfo.HeaderRows + i]).Select(a => a.Skip(outputInfo.HeaderCols).ToArray()).ToArray();
                        if (linkMapping != null && writeMask != null && writeMask.Length > 0)
                        {
                            // Each writable column of each extracted row is overwritten from the
                            // same row and column of the caller's array. The caller's array
                            // therefore needs at least as many rows as were selected.
                            var iArray = JsonConvert.DeserializeObject<object[][]>(addInputs[0].Value);
                            for (int i = 0; i < extracted.Length; i++)
                                foreach (var j in writeMask)
                                    extracted[i][j] = iArray[i][j];
                        }

                        addInput.Value = JsonConvert.SerializeObject(extracted);
                    }

                    newRunInputs.Add(addInput);
                }
            }

            // All assembled input values are joined into one text and screened together.
            var activityText = ExtractText(newRunInputs);
            if (inputValidation.DetectMaliciousInputs(new[] { activityText }))
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");

            // run.Id and runLink.Id are passed so the new run is tied to the source run and to the
            // link that started it.
            return await QueueOrRunActivity(this, configSettings, extAppsConfig, dotNetPluginsInfo, linkedActivity, newRunInputs.ToArray(), userId,
                run.Id, ActivityRunType.Normal, null, runners, runLink.Id);
        }

        public async Task<string> DownloadActivityEmail(long emailId, long runId)
        {
            long userId = GetUserId();

            var run = await db.GetActivityRunAsync(runId);
            if (run == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid run id");

            var hasAccess = await HasAccessToActivityRunAsync(userId, run, "sk.ViewActivity");
            if (!hasAccess)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download email from activity run failed") { MessageIsInternal = true };

            // The email is matched by FileId only among this run's sent emails. A missing match or
            // a null FileId leads to BadRequest.
            var email = run.SentEmails.FirstOrDefault(e => e.FileId == emailId);
            var fileId = email?.FileId?.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(fileId))
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid email id");

            // Returns a token string rather than the file itself. The user, the logged-in session,
            // the remote IP and the ValidateRequestIP setting are all passed to the token
            // generator.
            return await FilesController.GenerateAndStoreToken(db, fileId, userId, db.LoggedInSessionId, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
        }
    }
}
