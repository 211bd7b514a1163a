/*
 * Converts the JSON parameter values of a procedure run into stored activity run input and output
 * rows, and moves a workflow forward when one of its activity runs ends.
 * SetActivityEndStatusRecursive records the final status. On success it calls
 * QueueNextActivitiesInWorkflow, which finds successor nodes whose incoming connections all come
 * from completed nodes and queues them with inputs copied or converted from earlier runs, and it
 * recurses upward once the whole workflow is done. On failure,
 * CancelWorkflowsOnFailureRecursiveAsync cancels enclosing workflows that are set to cancel on any
 * failure. Range values are stored as one serialized table row followed by separate file rows
 * ordered column by column.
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
    /// Serializable description of a procedure with its inputs, outputs and page template; the
    /// static members below work on activity and workflow run records rather than on an instance.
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
        /// With default value handling set to Ignore, the property is left out of serialized JSON
        /// while it is false, and JSON without it reads back as false.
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
        /// Builds the stored input rows for one activity run, walking activityInputs in order. Both
        /// inputInfos and jsonInputs are indexed by each input's Name and must contain every name,
        /// or the dictionary indexer throws. Array, range and cell inputs are stored in different
        /// shapes, as the branches below show. When respBody is given, its validation results are
        /// attached to the rows by input name.
        /// </summary>
        internal static List<ActivityRunInput> MapJsonInputsToRunInputs(
            long activityId, List<ActivityInput> activityInputs, Dictionary<string, ActivityInputInfo> inputInfos,
            Dictionary<string, object> jsonInputs, Func<long, string> getFileName, ExtAppProcUpdateBody respBody,
            DbCellPickerValue[][][] inputPickerValues)
        {
            // Groups validation entries by input name and drops entries without a name; a null
            // respBody gives an empty lookup. When several entries share a name, only the first is
            // used below.
            var validationsMap = (respBody?.status_entries.Where(v => !string.IsNullOrEmpty(v.input_name)) ?? Enumerable.Empty<ExtAppProcValidation>())
                .ToLookup(v => v.input_name);

            var runInputs = new List<ActivityRunInput>();
            var index = -1;
            foreach (var input in activityInputs)
            {
                index++;
                ActivityInputInfo inputInfo = inputInfos[input.Name];
                object jsonInput = jsonInputs[input.Name];
                // Indexing a lookup with a missing key gives an empty sequence, so validation is
                // null when the response had nothing for this input.
                ExtAppProcValidation validation = validationsMap[input.Name].FirstOrDefault();

                // An array input becomes one row per element. Each row holds a file id read from
                // the JSON array and the name resolved through getFileName, and ArrayIndex counts
                // from 0.
                if (inputInfo.RangeType == RangeType.Array)
                {
                    var i = 0;
                    if (jsonInput != null)
                    {
                        foreach (JToken jsonVal in (JArray)jsonInput)
                        {
                            long? fileId = (long?)jsonVal;
                            string fileName = fileId != null ? getFileName(fileId.Value) : null;
                            runInputs.Add(new ActivityRunInput
                            {
                                ActivityId = activityId,
                                ActivityParameterId = input.Id,
                                ParameterInfo = input.Info,
                                FileId = fileId,
                                FileName = fileName,
                                ArrayIndex = i,
                                ValidationCategory = validation?.category ?? StatusCategory.Unspecified,
                                ValidationMessage = validation?.message
                            });
                            i++;
                        }
                    }
                    // A null or empty array still produces one row at index 0 without a file, so
                    // the input keeps a row that carries its validation.
                    if (i == 0)
                    {
                        runInputs.Add(new ActivityRunInput
                        {
                            ActivityId = activityId,
                            ActivityParameterId = input.Id,
                            ParameterInfo = input.Info,
                            ArrayIndex = i,
                            ValidationCategory = validation?.category ?? StatusCategory.Unspecified,
                            ValidationMessage = validation?.message
                        });
                    }
                }
                else if (inputInfo.RangeType == RangeType.Range)
                {
                    // A missing range value is treated as an empty table.
                    if (jsonInput == null) jsonInput = new JArray();

                    // Without column headers, or when shown as a text box, each array element is
                    // cast to a string and wrapped as a one-column row; for example ["a","b"] is
                    // stored as [["a"],["b"]].
                    if (inputInfo.ColumnHeaderValues == null || inputInfo.Display == ActivityInputDisplayMode.TextBox)
                    {
                        var convertedInput = ((JArray)jsonInput).Select(jt => new object[] { (string)jt }).ToList();
                        runInputs.Add(new ActivityRunInput
                        {
                            ActivityId = activityId,
                            ActivityParameterId = input.Id,
                            ParameterInfo = input.Info,
                            Value = JsonConvert.SerializeObject(convertedInput),
                            ValidationCategory = validation?.category ?? StatusCategory.Unspecified,
                            ValidationMessage = validation?.message,
                        });
                    }
                    else
                    {
                        // Column names come from row 0 of ColumnHeaderValues, so its second
                        // dimension is the column count. Every JSON row must be an object with a
                        // property for each header name.
                        var columnCount = inputInfo.ColumnHeaderValues.GetLength(1);
                        var rowCount = ((JArray)jsonInput).Count;

                        var values = new List<object[]>();
                        var allRunInputs = new List<ActivityRunInput>();

                        foreach (JObject jsonRow in (JArray)jsonInput)
                        {
                            var row = new object[columnCount];

                            // k counts the file columns already seen in this row, so it is the
                            // position of the current file column among all file columns.
                            var k = 0;
                            for (int i = 0; i < columnCount; i++)
                            {
                                var name = inputInfo.ColumnHeaderValues[0, i];
                                var value = jsonRow[name].ToObject<object>();
                                row[i] = value;

                                var colUsage = inputInfo.CellUsages[i];
                                if (colUsage == CellValueUsage.Uri)
                                {
                                    long? fileId = (long?)value;
                                    string fileName = fileId != null ? getFileName(fileId.Value) : null;
                                    row[i] = null; // replaced by FileId
                                    // A file cell leaves null in the table and becomes a separate
                                    // row, numbered column by column from 1. values.Count is the
                                    // 0-based index of the current row, so with 3 rows and two
                                    // file columns the first column gets 1, 2, 3 and the second 4,
                                    // 5, 6. These rows carry no parameter info or validation.
                                    allRunInputs.Add(new ActivityRunInput
                                    {
                                        ActivityId = activityId,
                                        ActivityParameterId = input.Id,
                                        FileId = fileId,
                                        FileName = fileName,
                                        ArrayIndex = k * rowCount + values.Count + 1
                                    });
                                    k++;
                                }
                                else if (colUsage == CellValueUsage.Raw)
                                {
                                    // A raw cell holds an XML date-time string, which is parsed
                                    // without time zone adjustment and stored as an OLE Automation
                                    // date number; a string that is not a valid date makes
                                    // XmlConvert throw.
                                    if (row[i] != null) row[i] = XmlConvert.ToDateTime((string)row[i], XmlDateTimeSerializationMode.Unspecified).ToOADate(); // convert to Excel DateTime
                                }
                            }

                            values.Add(row);
                        }

                        // The rows were built row by row, so sorting by ArrayIndex regroups the
                        // file rows column by column.
                        allRunInputs.Sort((a, b) => a.ArrayIndex.CompareTo(b.ArrayIndex));

                        // The table row comes first, followed by the sorted file rows.
                        runInputs.Add(new ActivityRunInput
                        {
                            ActivityId = activityId,
                            ActivityParameterId = input.Id,
                            Value = JsonConvert.SerializeObject(values),
                            ValidationCategory = validation?.category ?? StatusCategory.Unspecified,
                            ValidationMessage = validation?.message,
                        });

                        runInputs.AddRange(allRunInputs);
                    }
                }
                else
                {
                    // A single-cell input yields exactly one row.
                    var runInput = new ActivityRunInput
                    {
                        ActivityId = activityId,
                        ActivityParameterId = input.Id,
                        ParameterInfo = input.Info,
                        ValidationCategory = validation?.category ?? StatusCategory.Unspecified,
                        ValidationMessage = validation?.message
                    };

                    var usage = inputInfo.CellUsages[0];
                    if (usage == CellValueUsage.Uri)
                    {
                        // The JSON value is unboxed as a nullable long file id; null leaves both
                        // file id and file name empty.
                        runInput.FileId = (long?)jsonInput;
                        runInput.FileName = runInput.FileId != null ? getFileName(runInput.FileId.Value) : null;
                    }
                    else
                    {
                        // Only non-empty strings are converted to OLE Automation dates; null or
                        // empty raw values are serialized as they are, so null is stored as the
                        // JSON text null.
                        if (usage == CellValueUsage.Raw && !String.IsNullOrEmpty((string)jsonInput))
                        {
                            jsonInput = XmlConvert.ToDateTime((string)jsonInput, XmlDateTimeSerializationMode.Unspecified).ToOADate();
                        }
                        runInput.Value = JsonConvert.SerializeObject(jsonInput);
                    }

                    runInputs.Add(runInput);
                }
            }

            return runInputs;
        }

        /// <summary>
        /// Builds the stored output rows for one activity run. An output whose name is absent from
        /// jsonOutputs gets no rows at all, while a key that is present with a null value still
        /// produces rows. Each output's metadata is deserialized from its Info JSON. Unlike inputs,
        /// range and cell outputs are stored as an ActivityOutputValue that holds both raw values
        /// and display strings.
        /// </summary>
        internal static List<ActivityRunOutput> MapJsonOutputsToRunOutputs(
            long activityId, List<ActivityOutput> activityOutputs, Dictionary<string, object> jsonOutputs, Func<long, string> getFileName)
        {
            var runOutputs = new List<ActivityRunOutput>();
            foreach (var output in activityOutputs)
            {
                var outputInfo = JsonConvert.DeserializeObject<ActivityOutputInfo>(output.Info);
                if (jsonOutputs.TryGetValue(output.Name, out object jsonOutput))
                {
                    var value = new ActivityOutputValue();

                    // Array outputs follow the input rule: one file row per element from index 0,
                    // and a single empty row when the array is null or empty.
                    if (outputInfo.RangeType == RangeType.Array)
                    {
                        if (jsonOutput == null) jsonOutput = new JArray();

                        var i = 0;
                        foreach (JToken jsonVal in (JArray)jsonOutput)
                        {
                            long? fileId = (long?)jsonVal;
                            string fileName = fileId != null ? getFileName(fileId.Value) : null;
                            runOutputs.Add(new ActivityRunOutput
                            {
                                ActivityId = activityId,
                                ActivityParameterId = output.Id,
                                ParameterInfo = output.Info,
                                FileId = fileId,
                                FileName = fileName,
                                ArrayIndex = i
                            });
                            i++;
                        }

                        if (i == 0)
                        {
                            runOutputs.Add(new ActivityRunOutput
                            {
                                ActivityId = activityId,
                                ActivityParameterId = output.Id,
                                ParameterInfo = output.Info
                            });
                        }
                    }
                    else if (outputInfo.RangeType == RangeType.Range)
                    {
                        if (jsonOutput == null) jsonOutput = new JArray();

                        var columnCount = outputInfo.ColumnHeaderValues.GetLength(1);
                        var rowCount = ((JArray)jsonOutput).Count;

                        // Both grids get an extra row 0 for the column headings, so the n-th JSON
                        // row (counting from 0) sits at grid row n + 1.
                        value.Raw = new object[rowCount + 1, columnCount]; // account for column headings
                        value.Display = new string[rowCount + 1, columnCount];
                        var allRunOutputs = new List<ActivityRunOutput>();

                        // i is the grid row of the current JSON row; it is incremented before use,
                        // so data starts at row 1.
                        var i = 0;

                        // first row column headings
                        for (int c = 0; c < columnCount; c++)
                        {
                            var header = (string)outputInfo.ColumnHeaderValues[0, c];
                            value.Raw[0, c] = value.Display[0, c] = header;
                        }

                        // There is one formatter per column, created lazily from the first
                        // non-null, non-file value in that column.
                        var valueFormatters = new ProcValueFormatter[columnCount];

                        foreach (JObject jsonRow in (JArray)jsonOutput)
                        {
                            i++;
                            var k = 0;
                            for (int j = 0; j < columnCount; j++)
                            {
                                var name = outputInfo.ColumnHeaderValues[0, j];
                                var objValue = jsonRow[name].ToObject<object>();
                                value.Raw[i, j] = objValue;

                                var colUsage = outputInfo.CellUsages[j];
                                if (colUsage == CellValueUsage.Uri)
                                {
                                    long? fileId = (long?)objValue;
                                    string fileName = fileId != null ? getFileName(fileId.Value) : null;
                                    // A file cell shows the file name in both grids, or null when
                                    // there is no file id; a file row is added only for a non-null
                                    // id.
                                    value.Raw[i, j] = value.Display[i, j] = fileName;
                                    if (fileId != null)
                                    {
                                        // File rows are numbered column by column as for range
                                        // inputs, but i is already 1-based here: with 2 rows the
                                        // first file column gets 1 and 2 and the second gets 3 and
                                        // 4. k advances even for a null id, so missing files leave
                                        // gaps in the numbering.
                                        allRunOutputs.Add(new ActivityRunOutput
                                        {
                                            ActivityId = activityId,
                                            ActivityParameterId = output.Id,
                                            FileId = fileId,
                                            FileName = fileName,
                                            ArrayIndex = k * rowCount + i
                                        });
                                    }
                                    k++;
                                }
                                else if (objValue == null)
                                {
                                    // A null value keeps null in Raw and shows as an empty string.
                                    value.Display[i, j] = "";
                                }
                                else
                                {
                                    if (colUsage == CellValueUsage.Raw)
                                    {
                                        // A raw value is a string parsed as an XML date-time. Raw
                                        // keeps the OLE Automation number, while the parsed
                                        // DateTime goes on to the formatter.
                                        objValue = XmlConvert.ToDateTime((string)objValue, XmlDateTimeSerializationMode.Unspecified);
                                        value.Raw[i, j] = ((DateTime)objValue).ToOADate(); // convert to Excel DateTime
                                    }

                                    var formatter = valueFormatters[j];
                                    if (formatter == null)
                                    {
                                        // The formatter is built from the runtime type of the
                                        // first value it sees, and later rows in the column reuse
                                        // it whatever their type; for a raw column that type is
                                        // DateTime.
                                        valueFormatters[j] = formatter = new ProcValueFormatter(outputInfo.DisplayFormats[j], objValue.GetType());
                                    }
                                    value.Display[i, j] = formatter.Format(objValue);
                                }
                            }
                        }

                        // Sorting regroups the file rows column by column, as for inputs.
                        allRunOutputs.Sort((a, b) => a.ArrayIndex.CompareTo(b.ArrayIndex));

                        // The serialized grid row comes first, followed by the file rows.
                        runOutputs.Add(new ActivityRunOutput
                        {
                            ActivityId = activityId,
                            ActivityParameterId = output.Id,
                            ParameterInfo = output.Info,
                            Value = JsonConvert.SerializeObject(value)
                        });

                        runOutputs.AddRange(allRunOutputs);
                    }
                    else
                    {
                        var runOutput = new ActivityRunOutput
                        {
                            ActivityId = activityId,
                            ActivityParameterId = output.Id,
                            ParameterInfo = output.Info
                        };

                        // A file output stores only the file id and file name and no Value; the id
                        // is unboxed from the JSON value.
                        if (outputInfo.CellUsages[0] == CellValueUsage.Uri)
                        {
                            runOutput.FileId = (long?)jsonOutput;
                            if (runOutput.FileId != null)
                                runOutput.FileName = getFileName(runOutput.FileId.Value);
                        }
                        else
                        {
                            var usage = outputInfo.CellUsages[0];
                            // Other single values use 1×1 grids, the same ActivityOutputValue
                            // shape as ranges but without a heading row.
                            value.Raw = new object[1, 1];
                            value.Display = new string[1, 1];

                            if (jsonOutput == null)
                            {
                                value.Display[0, 0] = "";
                            }
                            else
                            {
                                value.Raw[0, 0] = jsonOutput;
                                if (usage == CellValueUsage.Raw)
                                {
                                    jsonOutput = XmlConvert.ToDateTime((string)jsonOutput, XmlDateTimeSerializationMode.Unspecified);
                                    value.Raw[0, 0] = ((DateTime)jsonOutput).ToOADate(); // convert to Excel DateTime
                                }

                                // A formatter is made on each call from the display format and the
                                // value's runtime type, which is DateTime for raw values.
                                var formatter = new ProcValueFormatter(outputInfo.DisplayFormats[0], jsonOutput.GetType());
                                value.Display[0, 0] = formatter.Format(jsonOutput);
                            }

                            runOutput.Value = JsonConvert.SerializeObject(value);
                        }

                        runOutputs.Add(runOutput);
                    }
                }
            }
            return runOutputs;
        }

        /// <summary>
        /// Tells whether an input must receive its value through a workflow parameter mapping. A
        /// cell input with a preset value never does; otherwise a required cell does, and so does
        /// an optional cell whose first Blanks entry is false. Every array or range input counts as
        /// requiring a mapping. Specifications[0] is read first, so the list must be non-empty for
        /// every range type.
        /// </summary>
        private static bool RequiresMappedValue(ActivityInputInfo info, string presetValue)
        {
            var spec = info.Specifications[0];

            if (info.RangeType == RangeType.Cell)
            {
                if (presetValue != null) return false;
                if (spec == ActivityInputSpecification.Required || (spec == ActivityInputSpecification.Optional && !info.Blanks[0])) return true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called after an activity run inside a workflow completes, this queues the successor
        /// nodes that are ready. Workflow nodes are keyed by the pair of activity id and workflow
        /// activity index, and activityId with workflowActivityIndex names the finished node.
        /// isWorkflowComplete is set once enough runs have completed, and nothing is queued in that
        /// case.
        /// </summary>
        internal static void QueueNextActivitiesInWorkflow(DbContext statusDb, long workflowRunId, long activityId, int workflowActivityIndex,
            out bool isWorkflowComplete, LogExceptionDelegate log)
        {
            isWorkflowComplete = false;

            var runsAndLogEntries = statusDb.GetActivityRunsByWorkflowRunId(workflowRunId);
            // The first run returned is used as the workflow run itself; its activity id
            // identifies the workflow definition.
            var workflowRun = runsAndLogEntries.Item1[0];

            if (workflowRun.Status == ActivityRunStatus.Cancelled) return;

            // Runs are keyed by node, with a missing index counted as 0; ToDictionary throws if
            // two runs share a node.
            var runsMap = runsAndLogEntries.Item1.ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));
            // A run counts as completed when its latest status, or its status when there is no
            // latest, is Exited or ExitedWithWarning.
            var complRunsMap = runsAndLogEntries.Item1.Where(r => (r.LatestStatus ?? r.Status) == ActivityRunStatus.Exited || (r.LatestStatus ?? r.Status) == ActivityRunStatus.ExitedWithWarning)
                .ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));

            var details = statusDb.GetWorkflowDetailsById(workflowRun.ActivityId);
            // Completion is decided by a count: with 5 entries in details.Item3, 4 completed runs
            // mark the workflow complete.
            isWorkflowComplete = details.Item3.Count - 1 == complRunsMap.Count;
            if (isWorkflowComplete) return;
            var connections = details.Item4;

            // Candidates are the auto-start targets of connections leaving the finished node that
            // have no run yet in this workflow run; the hash set drops duplicates.
            var targetSet = connections.Where(c => c.SourceActivity.Item1 == activityId && c.SourceActivity.Item2 == workflowActivityIndex
                    && c.AutoStart && !runsMap.ContainsKey(c.TargetActivity)).Select(c => c.TargetActivity)
                .ToHashSet();

            foreach (var grp in connections.Where(c => targetSet.Contains(c.TargetActivity)).ToLookup(c => c.TargetActivity))
            {
                // A candidate is kept only when every connection into it auto-starts and comes
                // either from a completed node or from the workflow itself at index 0, so a join
                // waits for all of its predecessors.
                if (grp.Any(c => !c.AutoStart || (!complRunsMap.ContainsKey(c.SourceActivity) && !(c.SourceActivity.Item1 == workflowRun.ActivityId && c.SourceActivity.Item2 == 0)))) // source activity in currently running workflow
                {
                    targetSet.Remove(grp.Key);
                }
            }

            var targetActivityIds = targetSet.Select(t => t.Item1).ToHashSet();
            var activityInputsMap = details.Item7.Where(i => targetActivityIds.Contains(i.ActivityId)).ToLookup(i => i.ActivityId);
            // Mappings are grouped per target node and then keyed by target parameter name; two
            // mappings to the same parameter of one node make ToDictionary throw.
            var parameterMappingsMap = details.Item5.Where(m => targetSet.Contains(m.TargetActivity))
                .ToLookup(m => m.TargetActivity).ToDictionary(p => p.Key, p => p.ToDictionary(m => m.ToParameterName));

            foreach (var target in targetSet.ToList())
            {
                var activityInputs = activityInputsMap[target.Item1];
                parameterMappingsMap.TryGetValue(target, out var mappings);
                // A target is dropped when any of its inputs needs a mapped value and has no
                // mapping for it.
                if (activityInputs.Any(i =>
                {
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info);
                    var spec = info.Specifications[0];

                    return RequiresMappedValue(info, i.PresetValue) && (mappings == null || !mappings.ContainsKey(i.Name));
                }))
                {
                    targetSet.Remove(target);
                    // Removing the target's mappings as well keeps their source runs out of the
                    // bulk loads below.
                    parameterMappingsMap.Remove(target);
                }
            }

            var activitiesMap = details.Item6.Where(a => targetActivityIds.Contains(a.Id)).ToDictionary(a => a.Id);

            var allMappings = parameterMappingsMap.SelectMany(p => p.Value.Values).ToList();

            // Input sources can be completed runs or the workflow run itself. The workflow run is
            // added under the workflow's activity id at index 0, so the workflow's own inputs can
            // be mapped into activities.
            var inputRunsMap = complRunsMap.Select(m => new KeyValuePair<(long, int), ActivityRun>(m.Key, m.Value))
                .ToDictionary(m => m.Key, m => m.Value);
            inputRunsMap.Add(new ValueTuple<long, int>(workflowRun.ActivityId, 0), workflowRun);

            // Run ids are collected once per distinct source node, so run inputs and outputs load
            // in two bulk queries; output sources are resolved only among completed runs.
            var inputRunIds = allMappings.Where(m => m.FromParameterType == "Input")
                .Select(m => m.SourceActivity).Distinct().Select(s => inputRunsMap[s].Id).ToList();

            var outputRunIds = allMappings.Where(m => m.FromParameterType == "Output")
                .Select(m => m.SourceActivity).Distinct().Select(s => complRunsMap[s].Id).ToList();


            // Loaded rows are looked up by run id and by the parameter name read from each row's
            // ParameterInfo JSON; an unknown key gives an empty sequence.
            var activityRunInputs = (inputRunIds.Count <= 0 ? Enumerable.Empty<ActivityRunInput>() :
                        statusDb.GetMultipleActivityRunInputs(inputRunIds))
                     .ToLookup(p => (p.ActivityRunId, JsonConvert.DeserializeObject<ActivityInputInfo>(p.ParameterInfo).Name));

            var activityRunOutputs = (outputRunIds.Count <= 0 ? Enumerable.Empty<ActivityRunOutput>() :
                        statusDb.GetMultipleActivityRunOutputs(outputRunIds))
                        .ToLookup(p => (p.ActivityRunId, JsonConvert.DeserializeObject<ActivityOutputInfo>(p.ParameterInfo).Name));

            // Lazily builds the input rows for one target node. A row with only
            // ActivityParameterId set stands for an input that takes no mapped value. A null
            // element marks a mapping that could not be used, and it stops the node from being
            // queued.
            Func<ValueTuple<long, int>, IEnumerable<ActivityRunInput>> selectRunInputs = target =>
            {
                var activityInputs = activityInputsMap[target.Item1];
                parameterMappingsMap.TryGetValue(target, out var mappings);

                return activityInputs.SelectMany(i =>
                {
                    var info = JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info);
                    var spec = info.Specifications[0];

                    // Read-only, unspecified and preset cell inputs get no mapped value.
                    if (info.RangeType == RangeType.Cell
                        && (spec == ActivityInputSpecification.ReadOnly || spec == ActivityInputSpecification.Unspecified
                            || i.PresetValue != null))
                    {
                        return new ActivityRunInput[] { new ActivityRunInput { ActivityParameterId = i.Id } };
                    }

                    // Only a target that has mappings survives to here, unless none of its inputs
                    // require one. In that case mappings may be null and no mapping is found.
                    WorkflowParameterMapping mapping = null;
                    if (mappings != null) mappings.TryGetValue(i.Name, out mapping);
                    if (mapping == null && !ProcedureInfo.RequiresMappedValue(info, i.PresetValue))
                    {
                        return new ActivityRunInput[] { new ActivityRunInput { ActivityParameterId = i.Id } };
                    }

                    // Both kinds of mapping find the source run in inputRunsMap, which also holds
                    // every completed run.
                    var inputRun = inputRunsMap[mapping.SourceActivity];

                    if (mapping.FromParameterType == "Input")
                    {
                        var inputs = activityRunInputs[(inputRun.Id, mapping.FromParameterName)];
                        var firstInput = inputs.ElementAtOrDefault(0);
                        // A source with no rows, or one whose parameter the mapping reports as
                        // incompatible with this input, is logged as a warning.
                        if (firstInput == null || !mapping.IsCompatible(firstInput.ParameterInfo, i.Info))
                        {
                            log(LogSeverity.Warning, null, $"Parameter mapping for input {i.Name} of activity {activitiesMap[target.Item1].Name} with id {target.Item1} from input {mapping.FromParameterName} of activity with id {mapping.FromActivityId} " +
                                (firstInput == null ? $"could not be used because there were no inputs in run {inputRun.Id}" : $"was incompatible"));
                            // A one-element array holding null; the null makes the Contains check
                            // at queue time skip this node.
                            return new ActivityRunInput[1];
                        }

                        // Every source row is copied with its array index, file id and value, so
                        // array and range inputs keep all of their rows.
                        return inputs.Select(srcInput => new ActivityRunInput
                        {
                            ActivityParameterId = i.Id,
                            ArrayIndex = srcInput.ArrayIndex,
                            FileId = srcInput.FileId,
                            Value = srcInput.Value
                        });
                    }
                    else
                    {
                        var outputs = activityRunOutputs[(inputRun.Id, mapping.FromParameterName)];
                        var first = outputs.ElementAtOrDefault(0);
                        if (first == null || !mapping.IsCompatible(first.ParameterInfo, i.Info))
                        {
                            log(LogSeverity.Warning, null, $"Parameter mapping for input {i.Name} of activity {activitiesMap[target.Item1].Name} with id {target.Item1} from output {mapping.FromParameterName} of activity with id {mapping.FromActivityId} " +
                                (first == null ? $"could not be used because there were no outputs in run {inputRun.Id}" : $"was incompatible"));
                            return new ActivityRunInput[1];
                        }

                        return outputs.Select(srcOutput =>
                        {
                            var input = new ActivityRunInput
                            {
                                ActivityParameterId = i.Id,
                                ArrayIndex = srcOutput.ArrayIndex
                            };
                            // The mapping converts each source output row into this input row,
                            // using the first row's parameter info for all of them.
                            mapping.MapOutputIntoToInput(first.ParameterInfo, i.Info, srcOutput.FileId, srcOutput.Value, input);
                            return input;
                        });
                    }
                });
            };

            // Readiness was decided on data read without a lock, so the cancel check and the
            // existing-run check are repeated inside the transaction before anything is queued.
            using (statusDb.BeginTransaction(attachAppDb: false))
            {
                // lock the workflow run row and prevent everything (transitively) executed on it
                // that would both allow for more activities to run when finished
                // and block them in the meantime, because that would require another OS process.    
                var locked = statusDb.LockWorkflowAndGetRunsById(workflowRun.Id);

                // Returning here disposes the transaction without committing, so nothing is queued
                // for a workflow that was cancelled in the meantime.
                if (locked.Item1.Status == ActivityRunStatus.Cancelled) return;

                // The runs read under the lock replace the earlier map, so a node that already
                // appears among them, for example one queued by another activity that finished at
                // the same time, is skipped.
                complRunsMap = locked.Item2.ToDictionary(r => (r.ActivityId, r.WorkflowActivityIndex ?? 0));

                foreach (var target in targetSet)
                {
                    var targetActivityId = target.Item1;
                    var targetActivityIndex = target.Item2;
                    var version = activitiesMap[targetActivityId].Version;
                    // selectRunInputs is lazy and is enumerated twice: once here to find a null
                    // marker, then again to build the rows passed for queueing.
                    if (selectRunInputs(target).Contains(null) || complRunsMap.ContainsKey((targetActivityId, targetActivityIndex))) continue;
                    // The async queue call is waited on synchronously inside the transaction; each
                    // run is stamped with the current UTC time as an OLE Automation date and
                    // records its node index in its run info.
                    var run = statusDb.QueueActivityRunAsync(targetActivityId, version, selectRunInputs(target), workflowRun.UserId,
                        DateTime.UtcNow.ToOADate(), workflowRun.Id, ActivityRunType.WorkflowActivity,
                        info: new ActivityRunInfo { WorkflowActivityIndex = targetActivityIndex }).Result;
                }

                // A workflow run still in the Queued state is marked as started, whether or not a
                // target was queued above.
                if (locked.Item1.Status == ActivityRunStatus.Queued)
                {
                    statusDb.SetActivityStartedStatus(workflowRun.Id, DateTime.UtcNow.ToOADate());
                }

                statusDb.Transaction.Commit();
            }
        }

        /// <summary>
        /// Translates a procedure run outcome into a stored run status. A user cancel after
        /// completion counts as exited with a warning, a restart counts as cancelled, and the
        /// Cancelled outcome counts as cancelled on failure. Any other value throws
        /// NotImplementedException.
        /// </summary>
        internal static ActivityRunStatus MapStatus(OverallRunStatus status)
        {
            switch (status)
            {
                case OverallRunStatus.CompletedSave:
                    return ActivityRunStatus.Exited;
                case OverallRunStatus.CompletedCancel:
                    return ActivityRunStatus.ExitedWithWarning;
                case OverallRunStatus.DeadlineExceeded:
                    return ActivityRunStatus.TimedOut;
                case OverallRunStatus.Restarted:
                    return ActivityRunStatus.Cancelled;
                case OverallRunStatus.RuntimeError:
                    return ActivityRunStatus.LocalProgramFault;
                case OverallRunStatus.Report:
                    return ActivityRunStatus.ReportError;
                case OverallRunStatus.ProcessingError:
                    return ActivityRunStatus.ProcessingError;
                case OverallRunStatus.Cancelled:
                    return ActivityRunStatus.CancelledOnFailure;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Walks upward from a failed run, first replacing a connection test run with its parent
        /// run. For a run inside a workflow, the workflow run is cancelled only when its status is
        /// CancelledOnFailure and the Info JSON of its definition sets CancelOnAnyFailure. The same
        /// check then repeats one level up, so nested workflows cancel in a chain. parentRunId must
        /// have a value for these run types, or .Value throws.
        /// </summary>
        internal static async Task CancelWorkflowsOnFailureRecursiveAsync(DbContext statusDb, long runId,
            ActivityRunType activityRunType, long? parentRunId)
        {
            if (activityRunType == ActivityRunType.WorkflowConnectionTest)
            {
                var run = await statusDb.GetActivityRunOnlyAsync(parentRunId.Value).ConfigureAwait(false);
                parentRunId = run.ParentRunId;
                activityRunType = run.RunType;
            }

            if (activityRunType == ActivityRunType.WorkflowActivity)
            {
                var workflowRun = await statusDb.GetActivityRunOnlyAsync(parentRunId.Value).ConfigureAwait(false);
                if (workflowRun.Status == ActivityRunStatus.CancelledOnFailure)
                {
                    // Details are read for the workflow version that the run used.
                    var details = await statusDb.GetWorkflowDetailsByIdAsync(workflowRun.ActivityId, workflowRun.ActivityVersion).ConfigureAwait(false);

                    if (!String.IsNullOrEmpty(details.Item1.Info))
                    {
                        var info = JsonConvert.DeserializeObject<WorkflowInfo>(details.Item1.Info);
                        if (info != null && info.CancelOnAnyFailure)
                        {
                            var runIdsToCancel = new List<ActivityRun>();
                            await statusDb.CancelActivityAsync(workflowRun, ActivityType.Workflow, runIdsToCancel).ConfigureAwait(false);

                            // Recursing with the workflow run's own type and parent checks the
                            // enclosing workflow in turn.
                            await ProcedureInfo.CancelWorkflowsOnFailureRecursiveAsync(statusDb, workflowRun.Id,
                                workflowRun.RunType, workflowRun.ParentRunId).ConfigureAwait(false);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Records the end of an activity run and moves workflow progress along. A Cancelled
        /// outcome returns at once without writing a status. Completed outcomes, whether saved or
        /// cancelled by the user, are stored as succeeded and may queue the next workflow
        /// activities. Every other outcome is stored as failed and may cancel enclosing workflows.
        /// The stored status text is the name of the MapStatus result.
        /// </summary>
        internal static void SetActivityEndStatusRecursive(DbContext statusDb, long runId,
            long activityId, ActivityRunType activityRunType, ActivityRunInfo runInfo,
            long? parentRunId, OverallRunStatus status, LogExceptionDelegate log, bool processSentEmails)
        {
            if (status == OverallRunStatus.Cancelled) return;

            if (status == OverallRunStatus.CompletedSave || status == OverallRunStatus.CompletedCancel)
            {
                statusDb.SetActivitySucceededStatus(runId, DateTime.UtcNow.ToOADate(), ProcedureInfo.MapStatus(status).ToString(), processSentEmails);
            }
            else
            {
                statusDb.SetActivityFailedStatus(runId, DateTime.UtcNow.ToOADate(), ProcedureInfo.MapStatus(status).ToString(), processSentEmails);
            }

            if (status == OverallRunStatus.CompletedSave || status == OverallRunStatus.CompletedCancel)
            {
                // A connection test run stands in for its parent run: from here on its parent's
                // parent id, run type and run info are used, while activityId stays as it was
                // passed in.
                if (activityRunType == ActivityRunType.WorkflowConnectionTest)
                {
                    var run = statusDb.GetActivityRunOnly(parentRunId.Value);
                    parentRunId = run.ParentRunId;
                    activityRunType = run.RunType;
                    runInfo = String.IsNullOrEmpty(run.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info);
                }

                if (activityRunType == ActivityRunType.WorkflowActivity)
                {
                    // For a workflow activity, runInfo must carry the node index and parentRunId
                    // must name the workflow run, or .Value throws.
                    ProcedureInfo.QueueNextActivitiesInWorkflow(statusDb, parentRunId.Value, activityId,
                        runInfo.WorkflowActivityIndex.Value, out bool isWorkflowComplete, log);

                    // When the last node completes, the workflow run itself is ended as
                    // CompletedSave with processSentEmails false; that call can in turn queue
                    // successors in an enclosing workflow.
                    if (isWorkflowComplete)
                    {
                        var run = statusDb.GetActivityRunOnly(parentRunId.Value);
                        var info = String.IsNullOrEmpty(run.Info) ? new ActivityRunInfo() : JsonConvert.DeserializeObject<ActivityRunInfo>(run.Info);
                        ProcedureInfo.SetActivityEndStatusRecursive(statusDb, run.Id, run.ActivityId, run.RunType, info, run.ParentRunId, OverallRunStatus.CompletedSave, log, false);
                    }
                }
            }
            else
            {
                // The async cancel is waited on synchronously, because this method is synchronous.
                ProcedureInfo.CancelWorkflowsOnFailureRecursiveAsync(statusDb, runId, activityRunType,
                    parentRunId).GetAwaiter().GetResult();
            }

        }
    }
}
