using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Workflows: an activity of type Workflow whose versions hold their activities, connections
    /// and parameter mappings (sk.Workflows, sk.WorkflowActivities, sk.WorkflowConnections,
    /// sk.WorkflowParameterMappings), and the runs under a workflow run.
    /// </summary>
    public partial class DbContext
    {
        /// <summary>The workflow run (first) and the runs under it, with their log entries.</summary>
        public Tuple<List<ActivityRun>, List<ActivityRunLogEntry>> GetActivityRunsByWorkflowRunId(long workflowRunId)
        {
            using (var multi = Connection.QueryMultiple(_QueryStore["GetActivityRunsByWorkflowRunIdQuery"], new { workflowRunId }, Transaction))
                return Tuple.Create(multi.Read<ActivityRun>().ToList(), multi.Read<ActivityRunLogEntry>().ToList());
        }

        public async Task<Tuple<List<ActivityRun>, List<ActivityRunLogEntry>>> GetActivityRunsByWorkflowRunIdAsync(long workflowRunId)
        {
            using (var multi = await Connection.QueryMultipleAsync(_QueryStore["GetActivityRunsByWorkflowRunIdQuery"], new { workflowRunId }, Transaction).ConfigureAwait(false))
                return Tuple.Create((await multi.ReadAsync<ActivityRun>().ConfigureAwait(false)).ToList(), (await multi.ReadAsync<ActivityRunLogEntry>().ConfigureAwait(false)).ToList());
        }

        /// <summary>Locks the workflow run (for this transaction) and returns it with the runs under it.</summary>
        public Tuple<ActivityRun, List<ActivityRun>> LockWorkflowAndGetRunsById(long workflowRunId)
        {
            using (var multi = Connection.QueryMultiple(_QueryStore["LockWorkflowAndGetRunsQuery"], new { workflowRunId }, Transaction))
                return Tuple.Create(multi.ReadSingleOrDefault<ActivityRun>(), multi.Read<ActivityRun>().ToList());
        }

        /// <summary>
        /// A workflow version (null: the current one): the workflow, the outputs, activities,
        /// connections and parameter mappings of the version, the activities it runs (their
        /// current versions) and their inputs.
        /// </summary>
        public Tuple<Workflow, List<ActivityOutput>, List<WorkflowActivity>, List<WorkflowConnection>, List<WorkflowParameterMapping>, List<Activity>, List<ActivityInput>> GetWorkflowDetailsById(long id, long? version = null)
        {
            using (var multi = Connection.QueryMultiple(_QueryStore["GetWorkflowDetailsQuery"], new { id, version }, Transaction))
                return Tuple.Create(multi.ReadSingleOrDefault<Workflow>(), multi.Read<ActivityOutput>().ToList(), multi.Read<WorkflowActivity>().ToList(), multi.Read<WorkflowConnection>().ToList(),
                    multi.Read<WorkflowParameterMapping>().ToList(), multi.Read<Activity>().ToList(), multi.Read<ActivityInput>().ToList());
        }

        public Task<Tuple<Workflow, List<ActivityOutput>, List<WorkflowActivity>, List<WorkflowConnection>, List<WorkflowParameterMapping>, List<Activity>, List<ActivityInput>>> GetWorkflowDetailsByIdAsync(long id, long? version = null)
        {
            return Task.Run(() => GetWorkflowDetailsById(id, version));
        }

        /// <summary>
        /// A workflow version with its parts, when the user may view it; a workflow with Id -1
        /// when it does not exist or the user may not.
        /// </summary>
        public async Task<Workflow> GetWorkflowAsync(long id, long? version = null, long userId = 0)
        {
            if (await GetActivityByIdWithAccessCheckAsync(userId, false, Right.ViewActivity, id).ConfigureAwait(false) == null)
                return new Workflow { Id = -1 };
            var details = await GetWorkflowDetailsByIdAsync(id, version).ConfigureAwait(false);
            var workflow = details.Item1;
            if (workflow == null)
                return new Workflow { Id = -1 };
            workflow.Outputs = details.Item2.Where(o => o.ActivityId == id).ToList();
            workflow.Activities = details.Item3;
            workflow.Connections = details.Item4;
            workflow.ParameterMappings = details.Item5;
            workflow.ActivitiesDetails = details.Item6;
            workflow.Inputs = await GetActivityInputsAsync(id).ConfigureAwait(false);
            workflow.ChecklistId = (await GetChecklistByWorkflowIdAsync(id).ConfigureAwait(false))?.Id;
            return workflow;
        }

        /// <summary>
        /// Writes the workflow's package to the folder: PrilaNexConfig.json (its activity info)
        /// and WorkflowDefinition.json, zipped. hash is the package's combined file hash.
        /// </summary>
        public static void CreateWorkflowZipFile(CreateWorkflowRequest request, string folder, out string zipFile, out string hash)
        {
            var wf = request.Workflow;
            var packageFolder = Path.Combine(folder, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(packageFolder);
            try
            {
                File.WriteAllText(Path.Combine(packageFolder, "WorkflowDefinition.json"), JsonConvert.SerializeObject(request.WorkflowDefinition));
                var info = new ActivityInfo
                {
                    Description = wf.Description,
                    SingleRun = wf.SingleRun,
                    IsActive = wf.IsActive,
                    Group = wf.Group,
                    Function = wf.Function,
                    Order = wf.Order,
                    UniqueId = wf.UniqueId,
                    Schema = wf.Schema,
                    Type = ActivityType.Workflow,
                    DisplayInfo = wf.DisplayInfo,
                    EmailTriggerInfo = wf.EmailTriggerInfo,
                    InputInfos = wf.Inputs?.Select(i => JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info)).ToArray(),
                    OutputInfos = wf.Outputs?.Select(o => JsonConvert.DeserializeObject<ActivityOutputInfo>(o.Info)).ToArray(),
                };
                info.FileHashes = ActivityInfo.GetFileHashesFromFolder(packageFolder);
                hash = info.CalculateSavedHash();
                File.WriteAllText(Path.Combine(packageFolder, "PrilaNexConfig.json"), JsonConvert.SerializeObject(info));
                zipFile = packageFolder + ".zip";
                ZipFile.CreateFromDirectory(packageFolder, zipFile);
            }
            finally
            {
                Directory.Delete(packageFolder, true);
            }
        }

        /// <summary>
        /// Saves a workflow: a new one (Id 0) or the next version of one, with its package and its
        /// definition, whose activities are named by unique id. Returns the saved version.
        /// </summary>
        public async Task<Workflow> WriteWorkflowAsync(CreateWorkflowRequest request, long userId, Stream stream, string hash)
        {
            var wf = request.Workflow;
            var modified = DateTime.UtcNow.ToOADate();
            Activity saved = wf.Id == 0
                ? await CreateActivityAsync(wf.Name, wf.Description, wf.SingleRun, wf.Group, wf.Function, wf.Order, ActivityType.Workflow, hash, stream, request.ChangeDescription,
                    wf.Inputs, wf.Outputs, wf.UniqueId, wf.Schema, wf.DisplayInfo, wf.EmailTriggerInfo, modified, userId).ConfigureAwait(false)
                : await CreateActivityVersionAsync(wf.Name, wf.Description, wf.SingleRun, wf.IsActive, wf.Group, wf.Function, wf.Order, ActivityType.Workflow, hash, stream, request.ChangeDescription,
                    wf.Inputs, wf.Outputs, wf.UniqueId, wf.DisplayInfo, wf.EmailTriggerInfo, modified, userId).ConfigureAwait(false);
            var ids = new Dictionary<Guid, long> { [saved.UniqueId] = saved.Id };
            long IdOf(Guid uniqueId)
            {
                if (!ids.TryGetValue(uniqueId, out var activityId))
                    ids[uniqueId] = activityId = GetActivityIdByUniqueId(uniqueId)?.Id
                        ?? throw new DbContextException(DbErrorCode.EntityNotFound, $"The workflow names an activity {uniqueId} that does not exist");
                return activityId;
            }
            var p = new { id = saved.Id, version = saved.Version };
            await Connection.ExecuteAsync(_QueryStore["InsertWorkflowQuery"], new { p.id, p.version, info = wf.Info }, Transaction).ConfigureAwait(false);
            var definition = request.WorkflowDefinition ?? new WorkflowDefinition();
            foreach (var a in definition.Activities ?? new List<WorkflowActivityDefinition>())
                await Connection.ExecuteAsync(_QueryStore["InsertWorkflowActivityQuery"], new { p.id, p.version, activityId = IdOf(a.ActivityUniqueId), a.Index, a.Info }, Transaction).ConfigureAwait(false);
            int index = 0;
            foreach (var c in definition.Connections ?? new List<WorkflowConnectionDefinition>())
                await Connection.ExecuteAsync(_QueryStore["InsertWorkflowConnectionQuery"], new { p.id, p.version, index = index++, fromId = IdOf(c.FromActivityUniqueId), c.FromActivityIndex, toId = IdOf(c.ToActivityUniqueId), c.ToActivityIndex, c.Info }, Transaction).ConfigureAwait(false);
            index = 0;
            foreach (var m in definition.ParameterMappings ?? new List<WorkflowParameterMappingDefinition>())
                await Connection.ExecuteAsync(_QueryStore["InsertWorkflowParameterMappingQuery"], new { p.id, p.version, index = index++, fromId = IdOf(m.FromActivityUniqueId), m.FromActivityIndex, toId = IdOf(m.ToActivityUniqueId), m.ToActivityIndex,
                    m.FromParameterType, m.FromParameterName, m.ToParameterType, m.ToParameterName, m.Info }, Transaction).ConfigureAwait(false);
            var details = await GetWorkflowDetailsByIdAsync(saved.Id, saved.Version).ConfigureAwait(false);
            var workflow = details.Item1;
            workflow.Activities = details.Item3;
            workflow.Connections = details.Item4;
            workflow.ParameterMappings = details.Item5;
            workflow.ActivitiesDetails = details.Item6;
            return workflow;
        }

        /// <summary>The workflow run's name and the outputs of the runs under it.</summary>
        public async Task<(string Name, List<ActivityRunOutput> Outputs)> GetWorkflowRunOutputsAsync(long workflowRunId)
        {
            var name = await Connection.QuerySingleOrDefaultAsync<string>(_QueryStore["GetRunActivityNameQuery"], new { runId = workflowRunId }, Transaction).ConfigureAwait(false);
            var runIds = (await Connection.QueryAsync<long>(_QueryStore["GetChildRunIdsQuery"], new { runId = workflowRunId }, Transaction).ConfigureAwait(false)).ToArray();
            var outputs = (await Connection.QueryAsync<ActivityRunOutput>(_QueryStore["GetActivityRunOutputsQuery"], new { runIds }, Transaction).ConfigureAwait(false)).ToList();
            return (name, outputs);
        }

        /// <summary>The inputs of the run of one workflow activity (by activity and index) under a workflow run.</summary>
        public async Task<List<ActivityRunInput>> GetMappedRunInputsAsync(long workflowRunId, long activityId, long activityIndex)
        {
            var runIds = (await Connection.QueryAsync<long>(_QueryStore["GetWorkflowActivityRunIdQuery"], new { workflowRunId, activityId, activityIndex }, Transaction).ConfigureAwait(false)).ToArray();
            return (await Connection.QueryAsync<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"], new { runIds }, Transaction).ConfigureAwait(false)).ToList();
        }
    }

    public partial class QueryStore
    {
        void InitWorkflows()
        {
            const string runCols = @"r.""Id"", r.""ActivityId"", r.""ActivityVersion"", r.""UserId"", r.""Status"", r.""Server"", r.""QueueTime"", r.""PickupTime"", r.""StartTime"", r.""EndTime"", r.""ParentRunId"", r.""ActivityLinkId"", r.""RunType"", r.""ChecklistRunId"", r.""Info"", r.""DraftId"", r.""MemoryCost"",
a.""Name"", a.""Type"", a.""ProcedureName"", a.""UniqueId"", a.""Description"", a.""SingleRun"", a.""IsActive"", a.""Schema"",
(select l.""LatestId"" from sk.""RetriedActivityRuns"" l where l.""Id"" = r.""Id"") as ""LatestId"",
(select coalesce(l.""Status"", lr.""Status"") from sk.""RetriedActivityRuns"" l left join sk.""ActivityRuns"" lr on lr.""Id"" = l.""LatestId"" where l.""Id"" = r.""Id"") as ""LatestStatus""";
            Add("GetActivityRunsByWorkflowRunIdQuery", $@"
select {runCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""Id"" = @workflowRunId or r.""ParentRunId"" = @workflowRunId order by (r.""Id"" <> @workflowRunId), r.""Id"";
select e.""ActivityRunId"", e.""Id"", e.""SheetName"", e.""Row"", e.""Col"", e.""Category"", e.""StatusCode"", e.""Message"", e.""Occurrences"" from sk.""ActivityRunLogEntries"" e
where e.""ActivityRunId"" = @workflowRunId or e.""ActivityRunId"" in (select ""Id"" from sk.""ActivityRuns"" where ""ParentRunId"" = @workflowRunId) order by e.""ActivityRunId"", e.""Id"";");
            Add("LockWorkflowAndGetRunsQuery", $@"
select {runCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""Id"" = @workflowRunId for update of r;
select {runCols} from sk.""ActivityRuns"" r left join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""ParentRunId"" = @workflowRunId order by r.""Id"";");
            const string mappingCols = @"""WorkflowId"", ""WorkflowVersion"", ""Index"", ""FromActivityId"", ""FromActivityIndex"", ""ToActivityId"", ""ToActivityIndex""";
            Add("GetWorkflowDetailsQuery", $@"
select a.*, w.""Info"" from sk.""Activities"" a join sk.""Workflows"" w on w.""Id"" = a.""Id"" and w.""Version"" = coalesce(@version, a.""Version"") where a.""Id"" = @id;
select o.""Id"", o.""ActivityId"", o.""ActivityVersion"", o.""Name"", o.""Info"" from sk.""ActivityOutputs"" o join sk.""Activities"" a on a.""Id"" = o.""ActivityId"" and a.""Version"" = o.""ActivityVersion""
where o.""ActivityId"" in (select ""ActivityId"" from sk.""WorkflowActivities"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id))) or o.""ActivityId"" = @id order by o.""Id"";
select ""WorkflowId"", ""WorkflowVersion"", ""ActivityId"", ""Index"", ""Info"" from sk.""WorkflowActivities"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id)) order by ""ActivityId"", ""Index"";
select {mappingCols}, ""Info"" from sk.""WorkflowConnections"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id)) order by ""Index"";
select {mappingCols}, ""FromParameterType"", ""FromParameterName"", ""ToParameterType"", ""ToParameterName"", ""Info"" from sk.""WorkflowParameterMappings"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id)) order by ""Index"";
select a.* from sk.""Activities"" a where a.""Id"" in (select ""ActivityId"" from sk.""WorkflowActivities"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id)));
select i.""Id"", i.""ActivityId"", i.""ActivityVersion"", i.""Name"", i.""Info"", i.""PresetValue"" from sk.""ActivityInputs"" i join sk.""Activities"" a on a.""Id"" = i.""ActivityId"" and a.""Version"" = i.""ActivityVersion""
where i.""ActivityId"" in (select ""ActivityId"" from sk.""WorkflowActivities"" where ""WorkflowId"" = @id and ""WorkflowVersion"" = coalesce(@version, (select ""Version"" from sk.""Activities"" where ""Id"" = @id))) order by i.""Id"";");
            Add("InsertWorkflowQuery", @"insert into sk.""Workflows"" (""Id"", ""Version"", ""Info"") values (@id, @version, @info);");
            Add("InsertWorkflowActivityQuery", @"insert into sk.""WorkflowActivities"" (""WorkflowId"", ""WorkflowVersion"", ""ActivityId"", ""Index"", ""Info"") values (@id, @version, @activityId, @Index, @Info);");
            Add("InsertWorkflowConnectionQuery", @"insert into sk.""WorkflowConnections"" (""WorkflowId"", ""WorkflowVersion"", ""Index"", ""FromActivityId"", ""FromActivityIndex"", ""ToActivityId"", ""ToActivityIndex"", ""Info"") values (@id, @version, @index, @fromId, @FromActivityIndex, @toId, @ToActivityIndex, @Info);");
            Add("InsertWorkflowParameterMappingQuery", @"insert into sk.""WorkflowParameterMappings"" (""WorkflowId"", ""WorkflowVersion"", ""Index"", ""FromActivityId"", ""FromActivityIndex"", ""ToActivityId"", ""ToActivityIndex"", ""FromParameterType"", ""FromParameterName"", ""ToParameterType"", ""ToParameterName"", ""Info"")
values (@id, @version, @index, @fromId, @FromActivityIndex, @toId, @ToActivityIndex, @FromParameterType, @FromParameterName, @ToParameterType, @ToParameterName, @Info);");
            Add("GetRunActivityNameQuery", @"select a.""Name"" from sk.""ActivityRuns"" r join sk.""Activities"" a on a.""Id"" = r.""ActivityId"" where r.""Id"" = @runId;");
            Add("GetChildRunIdsQuery", @"select ""Id"" from sk.""ActivityRuns"" where ""ParentRunId"" = @runId order by ""Id"";");
            Add("GetWorkflowActivityRunIdQuery", @"select ""Id"" from sk.""ActivityRuns"" where ""ParentRunId"" = @workflowRunId and ""ActivityId"" = @activityId
and coalesce((""Info""::json->>'WorkflowActivityIndex')::int, 0) = @activityIndex order by ""Id"" desc limit 1;");
        }
    }
}
