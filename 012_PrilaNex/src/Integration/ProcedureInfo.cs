/*
 * Turns the JSON inputs and outputs of a procedure run into database run-input and run-output
 * rows, and moves workflows forward when a run ends. SetActivityEndStatusRecursive is the entry
 * point for ending a run. It records the end status. On success it calls
 * QueueNextActivitiesInWorkflow, which finds the dependent activities that are now ready, builds
 * their inputs from parameter mappings and queues them inside a transaction. When every activity
 * is complete, it ends the parent workflow by recursing. On failure,
 * CancelWorkflowsOnFailureRecursiveAsync walks up the workflow chain and cancels each workflow
 * that asks for it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PrilaNex.AppModel;
using PrilaNex.Database;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;

namespace PrilaNex.Integration
{
    /// <summary>
    /// Describes a procedure in serialized form. The lowercase property names are what Newtonsoft
    /// writes as JSON keys by default. The static helpers below never read these instance
    /// properties.
    /// </summary>
    public class ProcedureInfo
    {
        public Guid unique_id { get; set; }
        public string name { get; set; }
        public string group { get; set; }
        public long version { get; set; }
        public bool immediate { get; set; }
        public bool inputs_require_initialization { get; set; }
        /// <summary>
        /// DefaultValueHandling.Ignore leaves this key out of the serialized JSON when the value is
        /// false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool inactive { get; set; }
        public ProcedureInputInfo[] inputs { get; set; }
        public ProcedureOutputInfo[] outputs { get; set; }
        public RootWidget page_template { get; set; }
        public bool invalid { get; set; }
        public long? reg_id { get; set; }
        public long? reg_version { get; set; }

        /// <summary>
        /// Produces rows in the same order as activityInputs. Each input gives one row, several
        /// rows for a multi-row range, or a table row followed by its file rows for a multi-column
        /// range. Every input's validation status from respBody is attached to its main row or
        /// rows.
        /// </summary>
        internal static List<ActivityRunInput> MapJsonInputsToRunInputs(
            long activityId, List<ActivityInput> activityInputs,
            Dictionary<string, ActivityInputInfo> inputInfos, Dictionary<string, object> jsonInputs,
            Func<long, string> getFileName, ExtAppProcUpdateBody respBody, DbCellPickerValue[][][] inputPickerValues)
        {
            // A null respBody gives an empty sequence, so every input then falls back to the Info
            // category with no message. Entries without an input_name are dropped because they
            // cannot be matched to a parameter.
            var enqueueRequestValidations = respBody?.status_entries
                .Where(v => !string.IsNullOrEmpty(v.input_name)) ?? Enumerable.Empty<ExtAppProcValidation>();
            var validationsMap = enqueueRequestValidations.ToLookup(v => v.input_name);

            var activityRunInputs = new List<ActivityRunInput>();
            foreach (ActivityInput ai in activityInputs)
            {
                // Both dictionaries must hold an entry for every activity input name, or the
                // indexer throws KeyNotFoundException.
                ActivityInputInfo info = inputInfos[ai.Name];
                object input = jsonInputs[ai.Name];
                // If several validations name the same input, only the first one is used.
                var status = validationsMap[ai.Name].FirstOrDefault();

                // A multi-row input is a JSON array of file ids, and each element becomes its own
                // row with a zero-based ArrayIndex.
                if (info.RangeType == RangeType.MultiRow)
                {
                    int i = 0;
                    if (input != null)
                    {
                        foreach (long? fileId in (JArray)input)
                        {
                            // A null id keeps its position in the array but gets no file name. For
                            // example, [5, null, 7] gives rows 0, 1 and 2, and row 1 has no file.
                            var fileName = (fileId != null) ? getFileName(fileId.Value) : null;
                            activityRunInputs.Add(new ActivityRunInput()
                            {
                                ActivityId = activityId,
                                ActivityParameterId = ai.Id,
                                ParameterInfo = ai.Info,
                                FileId = fileId,
                                FileName = fileName,
                                ArrayIndex = i,
                                ValidationCategory = status?.category ?? StatusCategory.Info,
                                ValidationMessage = status?.message,
                            });
                            ++i;
                        }
                    }
                    // A null or empty array still gets one placeholder row at index 0, so the
                    // parameter and its validation status are recorded anyway.
                    if (i == 0)
                    {
                        activityRunInputs.Add(new ActivityRunInput()
                        {
                            ActivityId = activityId,
                            ActivityParameterId = ai.Id,
                            ParameterInfo = ai.Info,
                            ArrayIndex = i,
                            ValidationCategory = status?.category ?? StatusCategory.Info,
                            ValidationMessage = status?.message,
                        });
                    }
                }
                else if (info.RangeType == RangeType.MultiColumn)
                {
                    // A null multi-column input is treated as an empty table.
                    if (input == null) input = new JArray();

                    var colHeaders = info.ColumnHeaderValues;
                    // Without column headers, or in List display mode, the array is stored as
                    // one-cell rows. For example, ["a","b"] is stored as [["a"],["b"]] in a single
                    // row.
                    if (colHeaders == null || info.Display == ActivityInputDisplayMode.List)
                    {
                        activityRunInputs.Add(new ActivityRunInput()
                        {
                            ActivityId = activityId,
                            ActivityParameterId = ai.Id,
                            ParameterInfo = ai.Info,
                            Value = JsonConvert.SerializeObject(((JArray)input).Select(jt => new object[] { (string)jt }).ToList()),
                            ValidationCategory = status?.category ?? StatusCategory.Info,
                            ValidationMessage = status?.message,
                        });
                    }
                    else
                    {
                        // Row 0 of ColumnHeaderValues holds the column names used as JSON keys,
                        // and its second dimension gives the column count.
                        var cols = colHeaders.GetLength(1);
                        var rows = ((JArray)input).Count;

                        var rowValues = new List<object[]>();
                        var arInputs = new List<ActivityRunInput>();

                        // Each array element must be a JObject whose properties are named after
                        // the headers. Its values are copied into a positional object array per
                        // row.
                        foreach (JObject row in (JArray)input)
                        {
                            var values = new object[cols];
                            int fileCol = 0;
                            for (int c = 0; c < cols; c++)
                            {
                                object name = colHeaders[0, c];
                                values[c] = row[name].ToObject<object>();

                                var usage = info.CellUsages[c];
                                // An Id column holds a file id. The id is moved out of the table,
                                // its cell is set to null, and it gets its own run-input row.
                                if (usage == CellValueUsage.Id)
                                {
                                    long? fileId = (long?)values[c];
                                    var fileName = (fileId != null) ? getFileName(fileId.Value) : null;
                                    values[c] = null;
                                    // ArrayIndex numbers file cells column by column, starting at
                                    // 1. With 3 rows and two Id columns, row 0 gives indexes 1 and
                                    // 4, and row 2 gives 3 and 6.
                                    arInputs.Add(new ActivityRunInput()
                                    {
                                        ActivityId = activityId,
                                        ActivityParameterId = ai.Id,
                                        FileId = fileId,
                                        FileName = fileName,
                                        ArrayIndex = fileCol * rows + rowValues.Count + 1
                                    });
                                    ++fileCol;
                                }
                                else if (usage == CellValueUsage.DateTime && values[c] != null)
                                {
                                    // The XML-format text is parsed with an unspecified kind and
                                    // stored as an OLE Automation date number. A null cell is left
                                    // as it is.
                                    values[c] = XmlConvert.ToDateTime((string)values[c], XmlDateTimeSerializationMode.Unspecified).ToOADate();
                                }
                            }
                            rowValues.Add(values);
                        }

                        // Sorting by ArrayIndex groups the file rows by column, then by row, in
                        // place of the row-by-row order in which they were collected.
                        arInputs.Sort((a, b) => a.ArrayIndex.CompareTo(b.ArrayIndex));

                        var arInput = new ActivityRunInput()
                        {
                            ActivityId = activityId,
                            ActivityParameterId = ai.Id,
                            Value = JsonConvert.SerializeObject(rowValues),
                            ValidationCategory = status?.category ?? StatusCategory.Info,
                            ValidationMessage = status?.message,
                        };
                        // The table row is added first, then the file rows. Unlike the table row,
                        // the file rows carry no ParameterInfo and no validation fields.
                        activityRunInputs.Add(arInput);
                        activityRunInputs.AddRange(arInputs);
                    }
                }
                else
                {
                    var arInput = new ActivityRunInput()
                    {
                        ActivityId = activityId,
                        ActivityParameterId = ai.Id,
                        ParameterInfo = ai.Info,
                        ValidationCategory = status?.category ?? StatusCategory.Info,
                        ValidationMessage = status?.message,
                    };

                    // A single cell takes its usage from the first entry of CellUsages.
                    var usage = info.CellUsages[0];
                    if (usage == CellValueUsage.Id)
                    {
                        // For an Id cell, the JSON value must be an integer or null. No Value is
                        // written, only the file id and name.
                        arInput.FileId = (long?)input;
                        arInput.FileName = (arInput.FileId != null) ? getFileName(arInput.FileId.Value) : null;
                    }
                    else
                    {
                        // A null or empty date string is not converted and is serialized as it is.
                        if (usage == CellValueUsage.DateTime && string.IsNullOrEmpty((string)input) == false)
                            input = XmlConvert.ToDateTime((string)input, XmlDateTimeSerializationMode.Unspecified).ToOADate();
                        arInput.Value = JsonConvert.SerializeObject(input);
                    }
                    activityRunInputs.Add(arInput);
                }
            }

            return activityRunInputs;
        }

        /// <summary>
        /// Works like the input mapper but builds run-output rows. Non-file values are stored as an
        /// ActivityOutputValue holding a raw grid and a formatted display grid.
        /// </summary>
        internal static List<ActivityRunOutput> MapJsonOutputsToRunOutputs(
            long activityId, List<ActivityOutput> activityOutputs,
            Dictionary<string, object> jsonOutputs, Func<long, string> getFileName)
        {
            var activityRunOutputs = new List<ActivityRunOutput>();
            foreach (ActivityOutput ao in activityOutputs)
            {
                // Each output's range type, usages and display formats come from its own
                // serialized Info.
                var info = JsonConvert.DeserializeObject<ActivityOutputInfo>(ao.Info);

                // An output name missing from the dictionary produces no rows at all. A name that
                // is present with a null value is still processed.
                if (jsonOutputs.TryGetValue(ao.Name, out var output) == false)
                {
                    continue;
                }

                // Holds parallel Raw and Display grids of the same shape. Only the multi-column
                // and non-file single-cell branches fill it.
                var rawDequeuedValue = new ActivityOutputValue();

                if (info.RangeType == RangeType.MultiRow)
                {
                    // A null multi-row output is treated as empty, so it gets the single
                    // placeholder row added below.
                    if (output == null) output = new JArray();

                    int i = 0;
                    foreach (long? fileId in (JArray)output)
                    {
                        var fileName = (fileId != null) ? getFileName(fileId.Value) : null;
                        activityRunOutputs.Add(new ActivityRunOutput()
                        {
                            ActivityId = activityId,
                            ActivityParameterId = ao.Id,
                            ParameterInfo = ao.Info,
                            FileId = fileId,
                            FileName = fileName,
                            ArrayIndex = i
                        });
                        ++i;
                    }
                    // With no file ids, one row without file or index still records the parameter.
                    if (i == 0)
                    {
                        activityRunOutputs.Add(new ActivityRunOutput()
                        {
                            ActivityId = activityId,
                            ActivityParameterId = ao.Id,
                            ParameterInfo = ao.Info
                        });
                    }

                    continue;
                }

                if (info.RangeType == RangeType.MultiColumn)
                {
                    if (output == null) output = new JArray();

                    var cols = info.ColumnHeaderValues.GetLength(1);
                    var rows = ((JArray)output).Count;

                    // Both grids get one extra row for the headers. For example, 2 data rows and 3
                    // columns give 3x3 grids.
                    rawDequeuedValue.Raw = new object[rows + 1, cols];
                    rawDequeuedValue.Display = new string[rows + 1, cols];

                    var arOutputs = new List<ActivityRunOutput>();

                    int displayIndex = 0;
                    ProcValueFormatter[] formatters = new ProcValueFormatter[cols];
                    for (int c = 0; c < cols; ++c)
                    {
                        // Header names fill row 0 of both Raw and Display.
                        rawDequeuedValue.Raw[0, c] = rawDequeuedValue.Display[0, c] = (string)info.ColumnHeaderValues[0, c];
                    }
                    foreach (JObject outputRow in (JArray)output)
                    {
                        // displayIndex is incremented before use, so data row n sits at grid row
                        // n, starting at 1.
                        ++displayIndex;
                        int fileCol = 0;
                        for (int c = 0; c < cols; c++)
                        {
                            string name = (string)info.ColumnHeaderValues[0, c];
                            object rawValue = outputRow[name].ToObject<object>();
                            rawDequeuedValue.Raw[displayIndex, c] = rawValue;

                            var usage = info.CellUsages[c];
                            if (usage == CellValueUsage.Id)
                            {
                                long? fileId = (long?)rawValue;
                                var fileName = (fileId != null) ? getFileName(fileId.Value) : null;
                                // The file name replaces the id in both grids. A file row is only
                                // created for a non-null id, but fileCol still advances so the
                                // indexes of later columns stay aligned.
                                rawDequeuedValue.Raw[displayIndex, c] = rawDequeuedValue.Display[displayIndex, c] = fileName;
                                if (fileId != null)
                                {
                                    // ArrayIndex is fileCol * rows + displayIndex, the same
                                    // column-major numbering starting at 1 that the input mapper
                                    // uses.
                                    arOutputs.Add(new ActivityRunOutput()
                                    {
                                        ActivityId = activityId,
                                        ActivityParameterId = ao.Id,
                                        FileId = fileId,
                                        FileName = fileName,
                                        ArrayIndex = fileCol * rows + displayIndex
                                    });
                                }
                                ++fileCol;
                            }
                            else
                            {
                                // A null cell keeps a null raw value, shows an empty string, and
                                // skips the formatter.
                                if (rawValue == null)
                                {
                                    rawDequeuedValue.Display[displayIndex, c] = "";
                                    continue;
                                }

                                if (usage == CellValueUsage.DateTime)
                                {
                                    // Raw keeps the OLE Automation number, while Display is
                                    // formatted from the parsed DateTime value.
                                    rawValue = XmlConvert.ToDateTime((string)rawValue, XmlDateTimeSerializationMode.Unspecified);
                                    rawDequeuedValue.Raw[displayIndex, c] = ((DateTime)rawValue).ToOADate();
                                }
                                // Formatters are cached per column. Each one is created from the
                                // column's display format and the runtime type of the first
                                // non-null value seen in that column.
                                ProcValueFormatter formatter = formatters[c];
                                if (formatter == null)
                                    formatters[c] = formatter = new ProcValueFormatter(info.DisplayFormats[c], rawValue.GetType());
                                rawDequeuedValue.Display[displayIndex, c] = formatter.Format(rawValue);
                            }
                        }
                    }

                    // Sorting orders the file rows by column, then by row, before they follow the
                    // grid row.
                    arOutputs.Sort((a, b) => a.ArrayIndex.CompareTo(b.ArrayIndex));

                    var arOutput = new ActivityRunOutput()
                    {
                        ActivityId = activityId,
                        ActivityParameterId = ao.Id,
                        ParameterInfo = ao.Info,
                        Value = JsonConvert.SerializeObject(rawDequeuedValue)
                    };
                    // The serialized grid row is added first, then its file rows.
                    activityRunOutputs.Add(arOutput);
                    activityRunOutputs.AddRange(arOutputs);
                    continue;
                }

                var singleOutput = new ActivityRunOutput()
                {
                    ActivityId = activityId,
                    ActivityParameterId = ao.Id,
                    ParameterInfo = ao.Info,
                };

                // A single file output stores only the id and its file name, with no Value grid.
                if (info.CellUsages[0] == CellValueUsage.Id)
                {
                    singleOutput.FileId = (long?)output;
                    if (singleOutput.FileId != null) singleOutput.FileName = getFileName(singleOutput.FileId.Value);
                }
                else
                {
                    var usage = info.CellUsages[0];

                    // A single value uses 1x1 grids so it has the same shape as the table form.
                    rawDequeuedValue.Raw = new object[1, 1];
                    rawDequeuedValue.Display = new string[1, 1];

                    // A null value leaves Raw null and displays as an empty string.
                    if (output == null)
                    {
                        rawDequeuedValue.Display[0, 0] = "";
                    }
                    else
                    {
                        rawDequeuedValue.Raw[0, 0] = output;

                        if (usage == CellValueUsage.DateTime)
                        {
                            output = XmlConvert.ToDateTime((string)output, XmlDateTimeSerializationMode.Unspecified);
                            rawDequeuedValue.Raw[0, 0] = ((DateTime)output).ToOADate();
                        }
                        ProcValueFormatter formatter = new ProcValueFormatter(info.DisplayFormats[0], output.GetType());
                        rawDequeuedValue.Display[0, 0] = formatter.Format(output);
                    }
                    singleOutput.Value = JsonConvert.SerializeObject(rawDequeuedValue);
                }

                activityRunOutputs.Add(singleOutput);
            }

            return activityRunOutputs;
        }

        /// <summary>
        /// Decides whether an input can only be filled from a workflow mapping. Ranges that are not
        /// single-cell always need one. A single cell with a preset never does. Otherwise it needs
        /// one only for OneValue, or for ZeroOrOneValue when blanks are not allowed.
        /// </summary>
        private static bool RequiresMappedValue(ActivityInputInfo info, string presetValue)
        {
            var spec = info.Specifications[0];

            if (info.RangeType == RangeType.SingleCell)
            {
                if (presetValue != null)
                    return false;

                if (spec == ActivityInputSpecification.OneValue || (spec == ActivityInputSpecification.ZeroOrOneValue && info.Blanks[0] == false))
                    return true;
                else
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Queues the activities that depend on the run that just finished and are now ready. It
        /// reads the workflow runs and definition, narrows the candidate targets, builds their
        /// inputs from mapped inputs and outputs of earlier runs, then locks the workflow and
        /// queues them in one transaction. isWorkflowComplete is set, and the method returns early,
        /// when all activities have completed.
        /// </summary>
        internal static void QueueNextActivitiesInWorkflow(DbContext statusDb,
            long workflowRunId, long activityId, int workflowActivityIndex,
            out bool isWorkflowComplete, LogExceptionDelegate log)
        {
            isWorkflowComplete = false;

            // Get all runs inside the workflow again. This is needed because we need to
            // check for activities that just finished (not going through EndStatus) that
            // might be used as inputs for a dependent activity.
            // Also, another run might have changed the queue so this should be accurate.
            var wfRuns = statusDb.GetActivityRunsByWorkflowRunId(workflowRunId);
            // The first returned run is treated as the workflow run itself. A cancelled workflow
            // queues nothing and is not reported as complete.
            var workflowRun = wfRuns.Item1[0];
            if (workflowRun.Status == ActivityRunStatus.Cancelled)
                return;
            // Runs are keyed by activity id and workflow activity index, with a missing index
            // counted as 0. A duplicate key makes ToDictionary throw.
            var runsMap = wfRuns.Item1.ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));
            // A run counts as completed when its latest status, or its status if there is no
            // latest one, is Finished or Warning.
            var complRunsMap = wfRuns.Item1
                .Where(r => (r.LatestStatus ?? r.Status) == ActivityRunStatus.Finished
                || (r.LatestStatus ?? r.Status) == ActivityRunStatus.Warning)
                .ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));

            long effectiveWorkflowActivityId = workflowRun.ActivityId;

            var wfInfo = statusDb.GetWorkflowDetailsById(effectiveWorkflowActivityId);

            // The workflow is complete when the completed runs number one less than Item3. For
            // example, 5 entries in Item3 and 4 completed runs mean complete.
            isWorkflowComplete = (wfInfo.Item3.Count - 1) == complRunsMap.Count;
            if (isWorkflowComplete)
                return; // everything is done

            // Find all connections that go from the activity that just completed
            // and see if any dependent activity is ready to queue.
            // Keep a set of all activities that are ready to queue.
            var targetSet = new HashSet<(long, int)>(
                wfInfo.Item4.Where(c => c.SourceActivity.Item1 == activityId && c.SourceActivity.Item2 == workflowActivityIndex &&
                      c.AutoStart && !runsMap.ContainsKey(c.TargetActivity))
                      .Select(c => c.TargetActivity));

            // Remove any activities in target set that have other connections coming
            // into them that are not autostart or whose source is not complete.
            foreach (var targetConnections in wfInfo.Item4.Where(c => targetSet.Contains(c.TargetActivity)).ToLookup(c => c.TargetActivity))
            {
                // A target is dropped if any incoming connection is not autostart or comes from an
                // incomplete source. The exception is a source equal to the workflow itself at
                // index 0, which counts as ready.
                if (targetConnections.Any(c => !c.AutoStart || (complRunsMap.ContainsKey(c.SourceActivity) == false && c.SourceActivity != (workflowRun.ActivityId, 0))))
                    targetSet.Remove(targetConnections.Key);
            }

            var targetActivityIds = new HashSet<long>(targetSet.Select(c => c.Item1));
            // For each target, mappings are indexed by the name of the target parameter. Two
            // mappings into the same parameter make the inner ToDictionary throw.
            var parameterMappingsMap = wfInfo.Item5.Where(m => targetSet.Contains(m.TargetActivity)).ToLookup(m => m.TargetActivity).
                ToDictionary(p => p.Key, p => p.ToDictionary(m => m.ToParameterName));

            var activityInputsMap = wfInfo.Item7.Where(i => targetActivityIds.Contains(i.ActivityId)).ToLookup(i => i.ActivityId);

            foreach (var target in targetSet.ToList()) // copy is needed because we might modify targetSet
            {
                var activityInputs = activityInputsMap[target.Item1];

                parameterMappingsMap.TryGetValue(target, out var mappings);

                // A target with a required input that has no mapping cannot be filled, so it is
                // not queued.
                if (activityInputs.Any(i =>
                {
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info);
                    var spec = info.Specifications[0];
                    return RequiresMappedValue(info, i.PresetValue) && (mappings == null || mappings.ContainsKey(i.Name) == false);
                }))
                {
                    targetSet.Remove(target);

                    // remove unused mappings because queueing code further on uses it and expects no stray ones
                    parameterMappingsMap.Remove(target);
                }
            }

            // Activity definitions are kept for the version used when queueing and for the names
            // used in warnings.
            var activitiesMap = wfInfo.Item6.Where(a => targetActivityIds.Contains(a.Id)).ToDictionary(a => a.Id);

            var allMappings = parameterMappingsMap.SelectMany(p => p.Value.Values).ToList();
            // Input mappings may read from the workflow run's own inputs as well as from completed
            // runs. That is why the workflow run is added under (its activity id, 0).
            var inputRunsMap = complRunsMap.ToDictionary(m => m.Key, m => m.Value);

            inputRunsMap.Add((workflowRun.ActivityId, 0), workflowRun);

            // Input-type mappings resolve their source through inputRunsMap, while output-type
            // mappings need a completed run in complRunsMap.
            var inputRunIds = allMappings.Where(m => m.FromParameterType == "Input").
                Select(m => m.SourceActivity).Distinct().Select(s => inputRunsMap[s].Id).ToList();
            var outputRunIds = allMappings.Where(m => m.FromParameterType == "Output").
                Select(m => m.SourceActivity).Distinct().Select(s => complRunsMap[s].Id).ToList();

            // Values are grouped by run id and parameter name. When no ids are needed, an empty
            // lookup avoids the database call.
            var activityRunInputs = inputRunIds.Count > 0 ?
                statusDb.GetMultipleActivityRunInputs(inputRunIds).ToLookup(p =>
                (p.ActivityRunId, JsonConvert.DeserializeObject<ActivityInputInfo>(p.ParameterInfo).Name)) :
                Enumerable.Empty<ActivityRunInput>().ToLookup(p => (p.ActivityRunId, p.ParameterInfo));
            var activityRunOutputs = outputRunIds.Count > 0 ?
                statusDb.GetMultipleActivityRunOutputs(outputRunIds).ToLookup(p =>
                (p.ActivityRunId, JsonConvert.DeserializeObject<ActivityOutputInfo>(p.ParameterInfo).Name)) :
                Enumerable.Empty<ActivityRunOutput>().ToLookup(p => (p.ActivityRunId, p.ParameterInfo));

            // The per-target input sequences are deferred LINQ. The lambdas below, including their
            // warnings, run when the sequences are enumerated inside the transaction.
            var activityInputsAllMap = targetSet.ToDictionary(target => target, target =>
            {
                var activityInputs = activityInputsMap[target.Item1];

                parameterMappingsMap.TryGetValue(target, out var mappings);

                return activityInputs.SelectMany(i =>
                {
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info);
                    var spec = info.Specifications[0];

                    // Inputs that may be empty, are optional or have a preset get a row holding
                    // only the parameter id, with no mapped value.
                    if (info.RangeType == RangeType.SingleCell && (spec == ActivityInputSpecification.ZeroOrManyValues ||
                        spec == ActivityInputSpecification.Optional || i.PresetValue != null))
                        return new ActivityRunInput[] { new ActivityRunInput() { ActivityParameterId = i.Id } };

                    WorkflowParameterMapping m = null;
                    if (mappings == null || mappings.TryGetValue(i.Name, out m) == false)
                    {
                        if (RequiresMappedValue(info, i.PresetValue) == false)
                            return new ActivityRunInput[] { new ActivityRunInput() { ActivityParameterId = i.Id } };
                    }
                    // m is set here, because targets with an unmapped required input were already
                    // removed from targetSet.
                    var arSrc = inputRunsMap[m.SourceActivity];

                    if (m.FromParameterType == "Input")
                    {
                        var srcInputs = activityRunInputs[(arSrc.Id, m.FromParameterName)];
                        var srcInputFirst = srcInputs.ElementAtOrDefault(0);
                        if (srcInputFirst == null || m.IsCompatible(srcInputFirst.ParameterInfo, i.Info) == false)
                        {
                            log(LogSeverity.Warning, null, $"Parameter mapping for input {i.Name} of activity {activitiesMap[target.Item1].Name} with id {target.Item1} from input {m.FromParameterName} of activity with id {m.FromActivityId} " +
                                (srcInputFirst == null ? $"could not be used because there were no inputs in run {arSrc.Id}" : "was incompatible"));
                            // A single null element makes the Contains(null) check below skip
                            // queueing this target.
                            return new ActivityRunInput[1];
                        }

                        // Source input rows are copied one by one, keeping their array positions,
                        // file ids and values.
                        return srcInputs.Select(srcInput => new ActivityRunInput() { ActivityParameterId = i.Id, ArrayIndex = srcInput.ArrayIndex,
                            FileId = srcInput.FileId, Value = srcInput.Value });
                    }
                    else
                    {
                        var srcOutputs = activityRunOutputs[(arSrc.Id, m.FromParameterName)];
                        var srcOutputFirst = srcOutputs.ElementAtOrDefault(0);
                        if (srcOutputFirst == null || m.IsCompatible(srcOutputFirst.ParameterInfo, i.Info) == false)
                        {
                            log(LogSeverity.Warning, null, $"Parameter mapping for input {i.Name} of activity {activitiesMap[target.Item1].Name} with id {target.Item1} from output {m.FromParameterName} of activity with id {m.FromActivityId} " +
                                (srcOutputFirst == null ? $"could not be used because there were no outputs in run {arSrc.Id}" : "was incompatible"));
                            return new ActivityRunInput[1];
                        }

                        return srcOutputs.Select(srcOutput =>
                        {
                            var mapped = new ActivityRunInput()
                            {
                                ActivityParameterId = i.Id,
                                ArrayIndex = srcOutput.ArrayIndex
                            };
                            // Each source output row is converted against the first source row's
                            // parameter info and the target input's info.
                            m.MapOutputIntoToInput(srcOutputFirst.ParameterInfo, i.Info, srcOutput.FileId, srcOutput.Value, mapped);
                            return mapped;
                        });
                    }
                });
            });

            // Queueing runs under a transaction so that completions happening at the same time see
            // a consistent set of runs.
            using (statusDb.BeginTransaction())
            {
                // Lock the workflow and get all children runs. We do it again so that we're sure
                // there's no concurrency problem for queueing activities.
                var statusWfAndRuns = statusDb.LockWorkflowAndGetRunsById(workflowRun.Id);

                // Leaving here disposes the transaction without committing it.
                if (statusWfAndRuns.Item1.Status == ActivityRunStatus.Cancelled)
                    return;

                // The map is rebuilt from every run returned by the lock, whatever its status, so
                // a target that already has a run is not queued a second time.
                complRunsMap = statusWfAndRuns.Item2.ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));

                foreach (var targetInputs in activityInputsAllMap)
                {
                    long targetActivityId = targetInputs.Key.Item1;
                    int index = targetInputs.Key.Item2;

                    long revision = activitiesMap[targetActivityId].Version;

                    // A target is queued only when all its inputs were resolved and no run exists
                    // for its activity and index.
                    if (targetInputs.Value.Contains(null) == false && complRunsMap.ContainsKey((targetActivityId, index)) == false)
                    {
                        // The asynchronous queue call is blocked on with Result, so this method
                        // stays synchronous.
                        var taskRes = statusDb.QueueActivityRunAsync(targetActivityId, revision, targetInputs.Value,
                            workflowRun.UserId, DateTime.UtcNow.ToOADate(), workflowRun.Id,
                            ActivityRunType.WorkflowActivity, null, ActivityRunStatus.Queued, null, new ActivityRunInfo()
                            {
                                WorkflowActivityIndex = index
                            }, null).Result;

                        // NOTE: We ignore whether queued run was in an 'Inactive' state or not, this means
                        // ignoring the dispatch delay mechanism.
                    }
                }

                // The first queueing, from the workflow run the runner has just picked up, moves it to started.
                if (statusWfAndRuns.Item1.Status == ActivityRunStatus.PickedUp)
                {
                    // Mark the workflow as started
                    statusDb.SetActivityStartedStatus(workflowRun.Id, DateTime.UtcNow.ToOADate());
                }

                // Queued runs and the started status become visible together on commit.
                statusDb.Transaction.Commit();
            }
        }

        /// <summary>
        /// Translates the overall status reported by a run into the stored run status. For example,
        /// Info becomes InProgress and WaitingForChildren becomes Processing.
        /// </summary>
        internal static ActivityRunStatus MapStatus(OverallRunStatus status)
        {
            switch (status)
            {
                case OverallRunStatus.Success: return ActivityRunStatus.Finished;
                case OverallRunStatus.Warning: return ActivityRunStatus.Warning;
                case OverallRunStatus.Error: return ActivityRunStatus.Failed;
                case OverallRunStatus.Cancelled: return ActivityRunStatus.Cancelled;
                case OverallRunStatus.MissingConfiguration: return ActivityRunStatus.MissingConfiguration;
                case OverallRunStatus.AccountLimitExceeded: return ActivityRunStatus.AccountLimitExceeded;
                case OverallRunStatus.ServerLicenseExpired: return ActivityRunStatus.NotLicensed;
                case OverallRunStatus.Info: return ActivityRunStatus.InProgress;
                case OverallRunStatus.WaitingForChildren: return ActivityRunStatus.Processing;
                // Any status not listed above throws NotImplementedException.
                default: throw new NotImplementedException();
            }
        }

        /// <summary>
        /// After a failed run, cancels the enclosing workflow if that workflow is Processing and
        /// its Info sets CancelOnAnyFailure. It then repeats the check for that workflow's own
        /// parent.
        /// </summary>
        internal static async Task CancelWorkflowsOnFailureRecursiveAsync(DbContext statusDb,
            long runId, ActivityRunType activityRunType, long? parentRunId)
        {
            // A success-or-failure emails run belongs to another run, so that run's parent and
            // type are used to find the workflow.
            if (activityRunType == ActivityRunType.SuccessOrFailureEmails)
            {
                var parentRun = await statusDb.GetActivityRunOnlyAsync(parentRunId.Value).ConfigureAwait(false);
                parentRunId = parentRun.ParentRunId;
                activityRunType = parentRun.RunType;
            }

            if (activityRunType == ActivityRunType.WorkflowActivity)
            {
                var workflowRun = await statusDb.GetActivityRunOnlyAsync(parentRunId.Value).ConfigureAwait(false);
                // Only a workflow that is still Processing is cancelled. Any other status stops
                // the upward walk.
                if (workflowRun.Status == ActivityRunStatus.Processing)
                {
                    var wfInfo = await statusDb.GetWorkflowDetailsByIdAsync(
                        workflowRun.ActivityId, workflowRun.ActivityVersion).ConfigureAwait(false);
                    // The workflow's Info is read from the version the run was started with.
                    if (string.IsNullOrEmpty(wfInfo.Item1.Info) == false)
                    {
                        var workflowInfo = JsonConvert.DeserializeObject<WorkflowInfo>(wfInfo.Item1.Info);
                        // A null or false CancelOnAnyFailure leaves the workflow running.
                        if (workflowInfo?.CancelOnAnyFailure == true)
                        {
                            var deletedQueuedRuns = new List<ActivityRun>();
                            await statusDb.CancelActivityAsync(workflowRun,
                                ActivityType.WorkflowActivity, deletedQueuedRuns).ConfigureAwait(false);
                            // Cancel parent workflows recursively too
                            await CancelWorkflowsOnFailureRecursiveAsync(statusDb,
                                workflowRun.Id, workflowRun.RunType, workflowRun.ParentRunId).ConfigureAwait(false);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stores a run's end status and then continues or stops its workflow. On Success or
        /// Warning it queues the next activities and, once all are complete, ends the parent
        /// workflow by recursing with Success. Any other status goes to the cancellation cascade.
        /// </summary>
        internal static void SetActivityEndStatusRecursive(DbContext statusDb, long runId,
            long activityId, ActivityRunType activityRunType, ActivityRunInfo runInfo, long? parentRunId, OverallRunStatus status,
            LogExceptionDelegate log, bool processSentEmails)
        {
            // WaitingForChildren is not an end state, so nothing is written.
            if (status == OverallRunStatus.WaitingForChildren)
                return;

            // Success and Warning go through the succeeded path. Every other status, including
            // Cancelled and the license and limit states, goes through the failed path.
            if (status == OverallRunStatus.Success || status == OverallRunStatus.Warning)
            {
                statusDb.SetActivitySucceededStatus(runId, DateTime.UtcNow.ToOADate(), MapStatus(status).ToString(), processSentEmails);
            }
            else
            {
                statusDb.SetActivityFailedStatus(runId, DateTime.UtcNow.ToOADate(), MapStatus(status).ToString(), processSentEmails);
            }

            if (status == OverallRunStatus.Success || status == OverallRunStatus.Warning)
            {
                // For an emails run, the workflow context comes from the run it belongs to,
                // including that run's stored Info.
                if (activityRunType == ActivityRunType.SuccessOrFailureEmails)
                {
                    var parentRun = statusDb.GetActivityRunOnly(parentRunId.Value);
                    parentRunId = parentRun.ParentRunId;
                    activityRunType = parentRun.RunType;
                    runInfo = string.IsNullOrEmpty(parentRun.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(parentRun.Info);
                }

                // runInfo must hold a WorkflowActivityIndex here, because Value is read without a
                // null check.
                if (activityRunType == ActivityRunType.WorkflowActivity)
                {
                    // continue the workflow by queuing further runs we need
                    QueueNextActivitiesInWorkflow(statusDb, parentRunId.Value, activityId, runInfo.WorkflowActivityIndex.Value,
                          out var isWorkflowComplete, log);

                    if (isWorkflowComplete)
                    {
                        // All runs in the workflow are finished, successfully end the parent workflow
                        var parentRun = statusDb.GetActivityRunOnly(parentRunId.Value);
                        ActivityRunInfo parentRunInfo = string.IsNullOrEmpty(parentRun.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(parentRun.Info);
                        // processSentEmails is false when the parent workflow is ended through
                        // this recursive call.
                        SetActivityEndStatusRecursive(statusDb, parentRun.Id, parentRun.ActivityId, parentRun.RunType,
                            parentRunInfo, parentRun.ParentRunId, OverallRunStatus.Success, log, false);
                    }
                }
            }
            else
            {
                // The asynchronous cancellation is waited on synchronously, so it has finished
                // before this method returns.
                CancelWorkflowsOnFailureRecursiveAsync(statusDb,
                    runId, activityRunType, parentRunId).ConfigureAwait(false).GetAwaiter().GetResult();
            }
        }
    }
}
