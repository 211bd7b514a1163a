using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Checklists: a list of activities run one after the other, kept as a workflow of the same
    /// unique id (sk.Checklists names it). Checklist inputs feed activity inputs
    /// (sk.ChecklistInputs, sk.ChecklistInputMappings); a checklist run is its workflow's run.
    /// </summary>
    public partial class DbContext
    {
        const string ChecklistInputType = "Input";

        public async Task<Checklist> GetChecklistByWorkflowIdAsync(long workflowId)
        {
            return await Connection.QueryFirstOrDefaultAsync<Checklist>(_QueryStore["GetChecklistByWorkflowIdQuery"], new { workflowId }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// A checklist with its activities (in run order); with inputs, its inputs and the
        /// activity inputs each feeds, and the activity inputs no checklist input feeds.
        /// </summary>
        public async Task<Checklist> GetChecklistDetailsByIdAsync(long id, bool withInputs, bool withActivityDetails = false, bool isForDownload = false)
        {
            var checklist = await Connection.QuerySingleOrDefaultAsync<Checklist>(_QueryStore["GetChecklistQuery"], new { id }, Transaction).ConfigureAwait(false);
            if (checklist == null)
                throw new DbContextException(DbErrorCode.EntityNotFound, $"No checklist has the id {id}");
            checklist.Activities = (await Connection.QueryAsync<Activity>(_QueryStore["GetChecklistActivitiesQuery"], new { workflowId = checklist.WorkflowId }, Transaction).ConfigureAwait(false)).ToList();
            if (withActivityDetails || isForDownload)
                foreach (var activity in checklist.Activities)
                    activity.Inputs = await GetActivityInputsAsync(activity.Id).ConfigureAwait(false);
            if (withInputs)
            {
                checklist.Inputs = (await Connection.QueryAsync<ChecklistInput>(_QueryStore["GetChecklistInputsQuery"], new { id }, Transaction).ConfigureAwait(false)).ToList();
                var mappings = (await Connection.QueryAsync<ChecklistInputMapping>(_QueryStore["GetChecklistInputMappingsQuery"], new { id }, Transaction).ConfigureAwait(false)).ToList();
                var activityInputs = new List<ActivityInput>();
                foreach (var activity in checklist.Activities)
                    activityInputs.AddRange(activity.Inputs ?? await GetActivityInputsAsync(activity.Id).ConfigureAwait(false));
                foreach (var input in checklist.Inputs)
                    input.ActivityInputs = activityInputs.Where(ai => mappings.Any(m => m.InputId == input.InputId && m.ActivityId == ai.ActivityId && string.Equals(m.ActivityInputName, ai.Name, StringComparison.OrdinalIgnoreCase))).ToList();
                checklist.UnmappedInputs = activityInputs.Where(ai => !mappings.Any(m => m.ActivityId == ai.ActivityId && string.Equals(m.ActivityInputName, ai.Name, StringComparison.OrdinalIgnoreCase))).ToList();
            }
            return checklist;
        }

        /// <summary>
        /// A checklist run (its workflow run) with the runs under it; null when one of them is of
        /// an activity outside accessibleActivityIds or the run is not a checklist's.
        /// </summary>
        public async Task<ChecklistRun> GetChecklistRunAsync(long runId, IEnumerable<long> accessibleActivityIds, bool withDetails, bool isWorkflow)
        {
            var (runs, _) = await GetActivityRunsByWorkflowRunIdAsync(runId).ConfigureAwait(false);
            var root = runs.FirstOrDefault(r => r.Id == runId);
            if (root == null)
                return null;
            var accessible = new HashSet<long>(accessibleActivityIds);
            if (runs.Any(r => r.Id != runId && !accessible.Contains(r.ActivityId)))
                return null;
            var checklist = await GetChecklistByWorkflowIdAsync(root.ActivityId).ConfigureAwait(false);
            if (checklist == null)
                return null;
            if (withDetails)
                checklist = await GetChecklistDetailsByIdAsync(checklist.Id, true).ConfigureAwait(false);
            return new ChecklistRun { Id = runId, IsWorkflow = isWorkflow, ChecklistId = checklist.Id, Checklist = checklist, ActivityRuns = runs.Where(r => r.Id != runId).ToList() };
        }

        /// <summary>
        /// One page of a checklist's runs (its workflow's runs), newest first, with their inputs;
        /// null or empty UserIds or Statuses filter nothing.
        /// </summary>
        public async Task<List<ChecklistRunDetails>> GetChecklistRunHistoryAsync(ChecklistRunHistoryQuery query, long userId, long workflowId)
        {
            var runs = (await Connection.QueryAsync<ChecklistRunDetails>(_QueryStore["GetChecklistRunHistoryQuery"], new
            {
                workflowId,
                userIds = query.UserIds == null || query.UserIds.Length == 0 ? null : query.UserIds,
                queueTimeMin = query.QueueTimeMin,
                queueTimeMax = query.QueueTimeMax,
                statuses = query.Statuses == null || query.Statuses.Length == 0 ? null : query.Statuses.Select(s => s.ToString()).ToArray(),
                prevRunId = query.PrevRunId,
                nextRunId = query.NextRunId,
                rows = query.ApproxRows <= 0 ? 50 : query.ApproxRows
            }, Transaction).ConfigureAwait(false)).OrderByDescending(r => r.Id).ToList();
            if (runs.Count > 0)
            {
                var inputs = (await Connection.QueryAsync<ActivityRunInput>(_QueryStore["GetActivityRunInputsQuery"], new { runIds = runs.Select(r => r.Id).ToArray() }, Transaction).ConfigureAwait(false)).ToLookup(i => i.ActivityRunId);
                foreach (var run in runs)
                {
                    run.IsWorkflow = true;
                    run.Inputs = inputs[run.Id].ToList();
                }
            }
            return runs;
        }

        /// <summary>The checklist run's name and the outputs with a file of the runs under it.</summary>
        public async Task<(string Name, List<ActivityRunOutput> Outputs)> GetChecklistRunOutputsAsync(long runId)
        {
            var (name, outputs) = await GetWorkflowRunOutputsAsync(runId).ConfigureAwait(false);
            return (name, outputs.Where(o => o.FileId.HasValue).ToList());
        }

        /// <summary>The checklists of the given activities (their workflows), with their last runs when asked.</summary>
        public async Task<List<Checklist>> GetChecklistsAsync(IEnumerable<Activity> activities, bool withLastRuns)
        {
            var ids = activities.Select(a => a.Id).ToArray();
            var checklists = (await Connection.QueryAsync<Checklist>(_QueryStore["GetChecklistsOfWorkflowsQuery"], new { ids }, Transaction).ConfigureAwait(false)).ToList();
            if (withLastRuns)
            {
                foreach (var checklist in checklists)
                {
                    var last = await Connection.QueryFirstOrDefaultAsync<ActivityRun>(_QueryStore["GetActivityLastRunQuery"], new { id = checklist.WorkflowId, userId = (long?)null }, Transaction).ConfigureAwait(false);
                    if (last == null)
                        continue;
                    checklist.LastRunId = last.Id;
                    checklist.IsLastRunWorkflow = true;
                    checklist.LastRunQueueTime = last.QueueTime;
                    checklist.LastRunPickupTime = last.PickupTime;
                    checklist.LastRunStartTime = last.StartTime;
                    checklist.LastRunEndTime = last.EndTime;
                    checklist.LastRunStatus = last.Status;
                    checklist.LastRunUserId = last.UserId;
                }
            }
            return checklists;
        }

        /// <summary>
        /// Saves a checklist as the next version of its workflow (a new workflow for a new
        /// checklist): the workflow starts each activity after the one before, and passes each
        /// checklist input to the activity inputs it feeds. Returns the checklist as saved.
        /// </summary>
        public async Task<Checklist> WriteChecklistAsync(Checklist checklist, long userId, string tempDir)
        {
            var activities = new List<Activity>();
            foreach (var a in checklist.Activities)
                activities.Add(await GetActivityDetailsAsync(a.Id, true).ConfigureAwait(false) ?? throw new DbContextException(DbErrorCode.EntityNotFound, $"No activity has the id {a.Id}"));
            var inputs = checklist.Inputs ?? new List<ChecklistInput>();
            var workflowInputs = inputs.Select(ci =>
            {
                var fed = ci.ActivityInputs?.FirstOrDefault();
                var info = fed == null ? new ActivityInputInfo() : JsonConvert.DeserializeObject<ActivityInputInfo>(fed.Info);
                info.Name = ci.InputName;
                return new ActivityInput { Name = ci.InputName, Info = JsonConvert.SerializeObject(info) };
            }).ToList();
            var autoStart = JsonConvert.SerializeObject(new WorkflowConnectionInfo { AutoStart = true });
            var definition = new WorkflowDefinition
            {
                Activities = new[] { new WorkflowActivityDefinition { ActivityUniqueId = checklist.UniqueId, Index = 0 } }
                    .Concat(activities.Select(a => new WorkflowActivityDefinition { ActivityUniqueId = a.UniqueId, Index = 0 })).ToList(),
                Connections = activities.Select((a, i) => new WorkflowConnectionDefinition
                {
                    FromActivityUniqueId = i == 0 ? checklist.UniqueId : activities[i - 1].UniqueId,
                    ToActivityUniqueId = a.UniqueId,
                    Info = autoStart
                }).ToList(),
                ParameterMappings = inputs.SelectMany(ci => (ci.ActivityInputs ?? new List<ActivityInput>()).Select(ai => new WorkflowParameterMappingDefinition
                {
                    FromActivityUniqueId = checklist.UniqueId,
                    ToActivityUniqueId = activities.First(a => a.Id == ai.ActivityId).UniqueId,
                    FromParameterType = ChecklistInputType,
                    FromParameterName = ci.InputName,
                    ToParameterType = ChecklistInputType,
                    ToParameterName = ai.Name
                })).ToList()
            };
            var existing = GetActivityIdByUniqueId(checklist.UniqueId);
            var request = new CreateWorkflowRequest
            {
                Workflow = new Workflow
                {
                    Id = existing?.Id ?? 0, Name = checklist.Name, Schema = checklist.Schema, Group = checklist.Group, Order = checklist.Order, Description = checklist.Description,
                    UniqueId = checklist.UniqueId, IsActive = true, Type = ActivityType.Workflow, Inputs = workflowInputs, Outputs = new List<ActivityOutput>()
                },
                WorkflowDefinition = definition
            };
            Directory.CreateDirectory(tempDir);
            CreateWorkflowZipFile(request, tempDir, out var zipFile, out var hash);
            Workflow workflow;
            try
            {
                using (var stream = File.OpenRead(zipFile))
                    workflow = await WriteWorkflowAsync(request, userId, stream, hash).ConfigureAwait(false);
            }
            finally
            {
                File.Delete(zipFile);
            }
            var id = await Connection.QuerySingleAsync<long>(_QueryStore["UpsertChecklistQuery"], new { checklist.Name, checklist.Schema, checklist.Group, checklist.Order, checklist.Description, workflowId = workflow.Id, checklist.UniqueId }, Transaction).ConfigureAwait(false);
            await Connection.ExecuteAsync(_QueryStore["ClearChecklistInputsQuery"], new { id }, Transaction).ConfigureAwait(false);
            long inputId = 0;
            foreach (var ci in inputs)
            {
                ++inputId;
                await Connection.ExecuteAsync(_QueryStore["InsertChecklistInputQuery"], new { id, inputId, ci.InputName, order = ci.Order }, Transaction).ConfigureAwait(false);
                foreach (var ai in ci.ActivityInputs ?? new List<ActivityInput>())
                    await Connection.ExecuteAsync(_QueryStore["InsertChecklistInputMappingQuery"], new { id, inputId, ai.ActivityId, activityInputName = ai.Name }, Transaction).ConfigureAwait(false);
            }
            return await GetChecklistDetailsByIdAsync(id, true).ConfigureAwait(false);
        }
    }

    public partial class QueryStore
    {
        void InitChecklists()
        {
            const string checklistCols = @"c.""Id"", c.""Name"", c.""Schema"", c.""Group"", c.""Order"", c.""Description"", c.""WorkflowId"", c.""UniqueId"", a.""Version"" as ""WorkflowVersion""";
            Add("GetChecklistByWorkflowIdQuery", $@"select {checklistCols} from sk.""Checklists"" c left join sk.""Activities"" a on a.""Id"" = c.""WorkflowId"" where c.""WorkflowId"" = @workflowId;");
            Add("GetChecklistQuery", $@"select {checklistCols} from sk.""Checklists"" c left join sk.""Activities"" a on a.""Id"" = c.""WorkflowId"" where c.""Id"" = @id;");
            Add("GetChecklistsOfWorkflowsQuery", $@"select {checklistCols} from sk.""Checklists"" c join sk.""Activities"" a on a.""Id"" = c.""WorkflowId"" where c.""WorkflowId"" = any(@ids) order by c.""Order"", c.""Name"";");
            Add("GetChecklistActivitiesQuery", @"select a.* from sk.""WorkflowActivities"" wa join sk.""Activities"" w on w.""Id"" = wa.""WorkflowId"" and w.""Version"" = wa.""WorkflowVersion""
join sk.""Activities"" a on a.""Id"" = wa.""ActivityId"" where wa.""WorkflowId"" = @workflowId and wa.""ActivityId"" <> @workflowId
order by (select c.""Index"" from sk.""WorkflowConnections"" c where c.""WorkflowId"" = wa.""WorkflowId"" and c.""WorkflowVersion"" = wa.""WorkflowVersion"" and c.""ToActivityId"" = wa.""ActivityId"" limit 1);");
            Add("GetChecklistInputsQuery", @"select ""ChecklistId"", ""InputId"", ""InputName"", ""Order"" from sk.""ChecklistInputs"" where ""ChecklistId"" = @id order by ""Order"", ""InputId"";");
            Add("GetChecklistInputMappingsQuery", @"select ""ChecklistId"", ""InputId"", ""ActivityId"", ""ActivityInputName"" from sk.""ChecklistInputMappings"" where ""ChecklistId"" = @id;");
            Add("GetChecklistRunHistoryQuery", @"select r.""Id"", r.""QueueTime"", r.""EndTime"", r.""Status"", r.""UserId"", trim(coalesce(u.""FirstName"", '') || ' ' || coalesce(u.""LastName"", '')) as ""UserFullName""
from sk.""ActivityRuns"" r left join sk.""Users"" u on u.""Id"" = r.""UserId""
where r.""ActivityId"" = @workflowId and r.""ParentRunId"" is null
and (@userIds::bigint[] is null or r.""UserId"" = any(@userIds)) and (@queueTimeMin::float8 is null or r.""QueueTime"" >= @queueTimeMin) and (@queueTimeMax::float8 is null or r.""QueueTime"" <= @queueTimeMax)
and (@statuses::text[] is null or r.""Status"" = any(@statuses)) and (@prevRunId::bigint is null or r.""Id"" < @prevRunId) and (@nextRunId::bigint is null or r.""Id"" > @nextRunId)
order by case when @nextRunId::bigint is null then -r.""Id"" else r.""Id"" end limit @rows;");
            Add("UpsertChecklistQuery", @"insert into sk.""Checklists"" (""Name"", ""Schema"", ""Group"", ""Order"", ""Description"", ""WorkflowId"", ""UniqueId"") values (@Name, @Schema, @Group, @Order, @Description, @workflowId, @UniqueId)
on conflict (""UniqueId"") do update set ""Name"" = excluded.""Name"", ""Schema"" = excluded.""Schema"", ""Group"" = excluded.""Group"", ""Order"" = excluded.""Order"", ""Description"" = excluded.""Description"", ""WorkflowId"" = excluded.""WorkflowId"" returning ""Id"";");
            Add("ClearChecklistInputsQuery", @"delete from sk.""ChecklistInputMappings"" where ""ChecklistId"" = @id; delete from sk.""ChecklistInputs"" where ""ChecklistId"" = @id;");
            Add("InsertChecklistInputQuery", @"insert into sk.""ChecklistInputs"" (""ChecklistId"", ""InputId"", ""InputName"", ""Order"") values (@id, @inputId, @InputName, @order);");
            Add("InsertChecklistInputMappingQuery", @"insert into sk.""ChecklistInputMappings"" (""ChecklistId"", ""InputId"", ""ActivityId"", ""ActivityInputName"") values (@id, @inputId, @ActivityId, @activityInputName);");
        }
    }
}
