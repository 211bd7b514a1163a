using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// Activities, their versions (files, inputs, outputs) and schemas. Access-checked lists keep
    /// the activities whose Id, Schema or SchemaGroup ("schema.group") the user's rules reach.
    /// </summary>
    public partial class DbContext
    {
        #region schemas

        public List<ActivitySchema> GetActivitySchemas()
        {
            return Connection.Query<ActivitySchema>(_QueryStore["GetActivitySchemasQuery"], null, Transaction).ToList();
        }

        public async Task<List<ActivitySchema>> GetActivitySchemasAsync()
        {
            return (await Connection.QueryAsync<ActivitySchema>(_QueryStore["GetActivitySchemasQuery"], null, Transaction).ConfigureAwait(false)).ToList();
        }

        public ActivitySchema CreateActivitySchema(string name, string displayName)
        {
            return Connection.QuerySingle<ActivitySchema>(_QueryStore["CreateActivitySchemaQuery"], new { name, displayName }, Transaction);
        }

        /// <summary>The new schema, or null when one of that name exists already.</summary>
        public async Task<ActivitySchema> CreateActivitySchemaAsync(string name, string displayName)
        {
            try
            {
                return await Connection.QuerySingleAsync<ActivitySchema>(_QueryStore["CreateActivitySchemaQuery"], new { name, displayName }, Transaction).ConfigureAwait(false);
            }
            catch (Exception ex) when (Dialect.ClassifyException(ex) == SqlErrorType.Duplicate)
            {
                return null;
            }
        }

        /// <summary>The schemas a user may create activities in (sk.CreateActivity, keyed by Schema).</summary>
        public async Task<List<ActivitySchema>> GetSchemasWithCreateActivityAccessAsync(long userId, bool internet)
        {
            var rules = await _GetAccessRulesAsync(userId, Right.CreateActivity).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetActivitySchemasAsSchemaQuery"], rules.keyColumnNames, rules.roleId, false, "", "");
            IEnumerable<ActivitySchema> results = await Connection.QueryAsync<ActivitySchema>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
                results = await FilterByInternetAccessAsync(Right.CreateActivity, results).ConfigureAwait(false);
            return results.ToList();
        }

        public async Task<ActivitySchema> GetSchemaWithCreateActivityAccessAsync(long userId, bool internet, string schema)
        {
            return (await GetSchemasWithCreateActivityAccessAsync(userId, internet).ConfigureAwait(false)).FirstOrDefault(s => string.Equals(s.Name, schema, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The schema, when the user's rules of the right reach it; null otherwise.</summary>
        public async Task<ActivitySchema> GetActivitySchemaWithAccessCheckAsync(long userId, bool internet, string rightName, string schema)
        {
            var rules = await _GetAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetActivitySchemasAsSchemaQuery"], rules.keyColumnNames, rules.roleId, false, "", "");
            IEnumerable<ActivitySchema> results = await Connection.QueryAsync<ActivitySchema>(sql, null, Transaction).ConfigureAwait(false);
            if (internet)
                results = await FilterByInternetAccessAsync(rightName, results).ConfigureAwait(false);
            return results.FirstOrDefault(s => string.Equals(s.Name, schema, StringComparison.OrdinalIgnoreCase));
        }

        #endregion

        #region activities

        async Task<IEnumerable<Activity>> ActivitiesWithAccessCheckAsync(long userId, bool internet, string rightName, string condition, object parameters)
        {
            var rules = await _GetAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetActivitiesQuery"] + condition, rules.keyColumnNames, rules.roleId, false, "", "");
            var results = await Connection.QueryAsync<Activity>(sql, parameters, Transaction).ConfigureAwait(false);
            if (internet)
                results = await FilterByInternetAccessAsync(rightName, results).ConfigureAwait(false);
            return results;
        }

        public async Task<List<Activity>> GetActivitiesWithAccessCheckAsync(long userId, bool internet, string rightName)
        {
            return (await ActivitiesWithAccessCheckAsync(userId, internet, rightName, "", null).ConfigureAwait(false)).ToList();
        }

        public async Task<List<Activity>> GetActivitiesInSchemaWithAccessCheckAsync(long userId, bool internet, string rightName, string schema)
        {
            return (await ActivitiesWithAccessCheckAsync(userId, internet, rightName, @" where a.""Schema"" = @schema::citext", new { schema }).ConfigureAwait(false)).ToList();
        }

        /// <summary>The activity, when the user may use it under the right; null otherwise.</summary>
        public async Task<Activity> GetActivityByIdWithAccessCheckAsync(long userId, bool isEditorRequired, string functionCode, long activityId)
        {
            return (await ActivitiesWithAccessCheckAsync(userId, isEditorRequired, functionCode, @" where a.""Id"" = @activityId", new { activityId }).ConfigureAwait(false)).FirstOrDefault();
        }

        public List<Activity> GetAllActivities()
        {
            return Connection.Query<Activity>(_QueryStore["GetActivitiesQuery"], null, Transaction).ToList();
        }

        public async Task<List<Activity>> GetActivitiesWithEmailTriggerAsync()
        {
            return (await Connection.QueryAsync<Activity>(_QueryStore["GetActivitiesQuery"] + @" where a.""IsActive"" and coalesce(a.""EmailTriggerInfo"", '') <> ''", null, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<Activity> GetActivityByApiNameAsync(string apiName)
        {
            return await Connection.QueryFirstOrDefaultAsync<Activity>(_QueryStore["GetActivitiesQuery"] + @" where coalesce(a.""ApiName"", a.""Name"") = @apiName::citext and a.""IsActive"" order by a.""Id""", new { apiName }, Transaction).ConfigureAwait(false);
        }

        /// <summary>
        /// The activity with its inputs and outputs (every caller, scheduled runs included, reads
        /// them); withDetails adds the links to other activities that the activity and run pages show.
        /// </summary>
        public async Task<Activity> GetActivityDetailsAsync(long id, bool withDetails = true)
        {
            var activity = await Connection.QuerySingleOrDefaultAsync<Activity>(_QueryStore["GetActivitiesQuery"] + @" where a.""Id"" = @id", new { id }, Transaction).ConfigureAwait(false);
            if (activity != null)
            {
                activity.Inputs = await GetActivityInputsAsync(id).ConfigureAwait(false);
                activity.Outputs = await GetActivityOutputsAsync(id).ConfigureAwait(false);
                if (withDetails)
                    activity.ActivityLinks = await GetLinksOfActivityAsync(id).ConfigureAwait(false);
            }
            return activity;
        }

        /// <summary>The activity by unique id, with its inputs and outputs.</summary>
        public Activity GetActivityDetails(Guid uniqueId)
        {
            var activity = Connection.QuerySingleOrDefault<Activity>(_QueryStore["GetActivitiesQuery"] + @" where a.""UniqueId"" = @uniqueId", new { uniqueId }, Transaction);
            if (activity != null)
            {
                activity.Inputs = Connection.Query<ActivityInput>(_QueryStore["GetActivityInputsQuery"], new { activityId = activity.Id }, Transaction).ToList();
                activity.Outputs = GetActivityOutputs(activity.Id);
            }
            return activity;
        }

        /// <summary>The activity (with details when asked) and, for a single-run activity, its latest run of any user.</summary>
        public async Task<Activity> GetActivityDetailsAndLastRunAsync(long id, bool withDetails = true)
        {
            var activity = await GetActivityDetailsAsync(id, withDetails).ConfigureAwait(false);
            if (activity != null && activity.SingleRun)
                activity.LastRun = await Connection.QueryFirstOrDefaultAsync<ActivityRun>(_QueryStore["GetActivityLastRunQuery"], new { id, userId = (long?)null }, Transaction).ConfigureAwait(false);
            return activity;
        }

        public async Task<ActivityRun> GetActivityLastRunByUserIdAsync(long id, long userId)
        {
            return await Connection.QueryFirstOrDefaultAsync<ActivityRun>(_QueryStore["GetActivityLastRunQuery"], new { id, userId = (long?)userId }, Transaction).ConfigureAwait(false);
        }

        /// <summary>The id and current version of the activity with this unique id.</summary>
        public VersionRecord GetActivityIdByUniqueId(Guid uniqueId)
        {
            return Connection.QuerySingleOrDefault<VersionRecord>(_QueryStore["GetActivityIdByUniqueIdQuery"], new { uniqueId }, Transaction);
        }

        public long GetActivityVersionById(long id)
        {
            return Connection.QuerySingle<long>(_QueryStore["GetActivityVersionByIdQuery"], new { id }, Transaction);
        }

        public async Task<List<ActivityInput>> GetActivityInputsAsync(long activityId)
        {
            return (await Connection.QueryAsync<ActivityInput>(_QueryStore["GetActivityInputsQuery"], new { activityId }, Transaction).ConfigureAwait(false)).ToList();
        }

        public async Task<ActivityInput> GetActivityInputByIdAsync(long id)
        {
            return await Connection.QuerySingleOrDefaultAsync<ActivityInput>(_QueryStore["GetActivityInputByIdQuery"], new { id }, Transaction).ConfigureAwait(false);
        }

        public List<ActivityOutput> GetActivityOutputs(long activityId)
        {
            return Connection.Query<ActivityOutput>(_QueryStore["GetActivityOutputsQuery"], new { activityId }, Transaction).ToList();
        }

        public async Task<List<ActivityOutput>> GetActivityOutputsAsync(long activityId)
        {
            return (await Connection.QueryAsync<ActivityOutput>(_QueryStore["GetActivityOutputsQuery"], new { activityId }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>The versions of an activity up to maxVersion, oldest first, without contents.</summary>
        public async Task<List<ActivityFile>> GetVersionHistoryForActivityAsync(long id, long maxVersion)
        {
            return (await Connection.QueryAsync<ActivityFile>(_QueryStore["GetVersionHistoryQuery"], new { id, maxVersion }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>
        /// Creates an activity at version 1 (InsertActivityQuery) with its file, inputs and
        /// outputs. A second activity of the same name in the schema is refused (EntityExists).
        /// </summary>
        public async Task<Activity> CreateActivityAsync(string name, string description, bool singleRun, string group, string function, int order, ActivityType type,
            string hash, Stream file, string changeDescription, IEnumerable<ActivityInput> inputs, IEnumerable<ActivityOutput> outputs, Guid uniqueId, string schema,
            string displayInfo, string emailTriggerInfo, double modified, long userId)
        {
            var sql = InsertActivityQuery.Sql(Dialect, P<string>("name"), P<string>("description"), P<bool>("singleRun"), P<string>("group"), P<string>("function"),
                P<int>("order"), P<string>("type"), P<string>("procedureName"), P<Guid>("uniqueId"), P<string>("schema"), P<bool>("active"), P<string>("displayInfo"), P<string>("emailTriggerInfo"));
            Activity activity;
            try
            {
                activity = await Connection.QuerySingleAsync<Activity>(sql, new { name, description, singleRun, group, function, order, type = type.ToString(), procedureName = (string)null, uniqueId, schema, active = true, displayInfo, emailTriggerInfo }, Transaction).ConfigureAwait(false);
            }
            catch (Exception ex) when (Dialect.ClassifyException(ex) == SqlErrorType.Duplicate)
            {
                throw new DbContextException(DbErrorCode.EntityExists, $"An activity named {name} exists already", ex);
            }
            await WriteActivityVersionAsync(activity.Id, activity.Version, hash, file, changeDescription, inputs, outputs, modified, userId).ConfigureAwait(false);
            return activity;
        }

        Parameter<T> P<T>(string name) => new Parameter<T>(name, Dialect);

        /// <summary>The next version of the activity with this unique id: its row updated, a new file, inputs and outputs.</summary>
        public async Task<Activity> CreateActivityVersionAsync(string name, string description, bool singleRun, bool isActive, string group, string function, int order, ActivityType type,
            string hash, Stream file, string changeDescription, IEnumerable<ActivityInput> inputs, IEnumerable<ActivityOutput> outputs, Guid uniqueId,
            string displayInfo, string emailTriggerInfo, double modified, long userId)
        {
            Activity activity;
            try
            {
                activity = await Connection.QuerySingleOrDefaultAsync<Activity>(_QueryStore["CreateActivityVersionQuery"], new { name, description, singleRun, isActive, group, function, order, type = type.ToString(), uniqueId, displayInfo, emailTriggerInfo }, Transaction).ConfigureAwait(false);
            }
            catch (Exception ex) when (Dialect.ClassifyException(ex) == SqlErrorType.Duplicate)
            {
                throw new DbContextException(DbErrorCode.EntityExists, $"An activity named {name} exists already", ex);
            }
            if (activity == null)
                throw new DbContextException(DbErrorCode.EntityNotFound, $"No activity has the unique id {uniqueId}");
            await WriteActivityVersionAsync(activity.Id, activity.Version, hash, file, changeDescription, inputs, outputs, modified, userId).ConfigureAwait(false);
            return activity;
        }

        async Task WriteActivityVersionAsync(long id, long version, string hash, Stream file, string changeDescription, IEnumerable<ActivityInput> inputs, IEnumerable<ActivityOutput> outputs, double modified, long userId)
        {
            await Connection.ExecuteAsync(_QueryStore["InsertActivityFileQuery"], new { id, version, modified, modifiedBy = userId, hash, changeDescription, content = file == null ? null : ReadAll(file) }, Transaction).ConfigureAwait(false);
            foreach (var input in inputs ?? Enumerable.Empty<ActivityInput>())
                input.Id = await Connection.QuerySingleAsync<long>(_QueryStore["InsertActivityInputQuery"], new { activityId = id, version, input.Name, input.Info, input.PresetValue }, Transaction).ConfigureAwait(false);
            foreach (var output in outputs ?? Enumerable.Empty<ActivityOutput>())
                output.Id = await Connection.QuerySingleAsync<long>(_QueryStore["InsertActivityOutputQuery"], new { activityId = id, version, output.Name, output.Info }, Transaction).ConfigureAwait(false);
        }

        public async Task<Activity> UpdateActivityAsync(string name, string description, bool singleRun, bool isActive, string group, string function, int order, double memoryCost,
            string type, string procedureName, Guid uniqueId, string displayInfo)
        {
            return await Connection.QuerySingleOrDefaultAsync<Activity>(_QueryStore["UpdateActivityQuery"], new { name, description, singleRun, isActive, group, function, order, memoryCost, type, procedureName, uniqueId, displayInfo }, Transaction).ConfigureAwait(false);
        }

        public Task UpdateActivityDesignAsync(long id, string displayInfo)
        {
            return Connection.ExecuteAsync(_QueryStore["UpdateActivityDesignQuery"], new { id, displayInfo }, Transaction);
        }

        public void MakeActivityInactive(long id)
        {
            Connection.Execute(_QueryStore["MakeActivityInactiveQuery"], new { id }, Transaction);
        }

        /// <summary>The procedures a plugin registered, as their current version with hash, unique id and app.</summary>
        public List<ActivityFile> GetPluginProcedures(string activityType)
        {
            return Connection.Query<ActivityFile>(_QueryStore["GetPluginProceduresQuery"], new { type = activityType }, Transaction).ToList();
        }

        /// <summary>
        /// Registers a plugin procedure: a new activity, or the next version of the one with this
        /// unique id; its ProcedureName is the app implementing it, initProcInput is kept as its
        /// file. A new procedure is active when activeByDefault; an existing one keeps its state
        /// and, unless doNotTransferAssociations, its place.
        /// </summary>
        public ActivityFile CreatePluginProcedureVersion(string appName, bool doNotTransferAssociations, string name, ActivityType activityType, string moduleName, string group,
            string hash, Guid uniqueId, bool activeByDefault, List<ActivityInput> inputs, List<ActivityOutput> outputs, byte[] initProcInput)
        {
            var modified = DateTime.UtcNow.ToOADate();
            var row = Connection.QuerySingle<VersionRecord>(_QueryStore["UpsertPluginProcedureQuery"], new { appName, name, type = activityType.ToString(), schema = moduleName, group, uniqueId, active = activeByDefault, keep = !doNotTransferAssociations }, Transaction);
            WriteActivityVersionAsync(row.Id, row.Version, hash, initProcInput == null ? null : new MemoryStream(initProcInput), null, inputs, outputs, modified, 0).GetAwaiter().GetResult();
            return new ActivityFile { Id = row.Id, Version = row.Version, Hash = hash, Modified = modified, UniqueId = uniqueId, AppName = appName, Name = name };
        }

        #endregion
    }

    public partial class QueryStore
    {
        void InitActivities()
        {
            Add("GetActivitySchemasQuery", @"select ""Name"", ""DisplayName"", ""Order"", ""GuideTitle"" from sk.""ActivitySchemas"" order by ""Order"", ""Name"";");
            Add("GetActivitySchemasAsSchemaQuery", @"select ""Name"", ""Name"" as ""Schema"", ""DisplayName"", ""Order"", ""GuideTitle"" from sk.""ActivitySchemas""");
            Add("CreateActivitySchemaQuery", @"insert into sk.""ActivitySchemas"" (""Name"", ""DisplayName"", ""Order"") values (@name, @displayName, (select coalesce(max(""Order""), 0) + 1 from sk.""ActivitySchemas"")) returning ""Name"", ""DisplayName"", ""Order"", ""GuideTitle"";");
            Add("GetActivitiesQuery", @"select a.""Id"", a.""Version"", a.""Name"", a.""Type"", a.""ProcedureName"", a.""Description"", a.""SingleRun"", a.""IsActive"", a.""Group"", a.""Function"", a.""Order"", a.""UniqueId"", a.""Schema"",
a.""DisplayInfo"", a.""EmailTriggerInfo"", a.""EnableDrafts"", a.""ApprovalFlowId"", a.""MemoryCost"", s.""DisplayName"" as ""SchemaDisplayName"",
a.""Schema"" || '.' || coalesce(a.""Group"", '') as ""SchemaGroup"", a.""Schema"" || '.' || coalesce(a.""Group"", '') || '.' || coalesce(a.""Function"", '') as ""SchemaGroupFunction""
from sk.""Activities"" a left join sk.""ActivitySchemas"" s on s.""Name"" = a.""Schema""");
            Add("GetActivityLastRunQuery", @"select r.* from sk.""ActivityRuns"" r where r.""ActivityId"" = @id and (@userId::bigint is null or r.""UserId"" = @userId) and r.""ParentRunId"" is null order by r.""Id"" desc limit 1;");
            Add("GetActivityIdByUniqueIdQuery", @"select ""Id"", ""Version"" from sk.""Activities"" where ""UniqueId"" = @uniqueId;");
            Add("GetActivityVersionByIdQuery", @"select ""Version"" from sk.""Activities"" where ""Id"" = @id;");
            Add("GetActivityInputsQuery", @"select i.""Id"", i.""ActivityId"", i.""ActivityVersion"", i.""Name"", i.""Info"", i.""PresetValue"" from sk.""ActivityInputs"" i join sk.""Activities"" a on a.""Id"" = i.""ActivityId"" and a.""Version"" = i.""ActivityVersion"" where i.""ActivityId"" = @activityId order by i.""Id"";");
            Add("GetActivityInputByIdQuery", @"select ""Id"", ""ActivityId"", ""ActivityVersion"", ""Name"", ""Info"", ""PresetValue"" from sk.""ActivityInputs"" where ""Id"" = @id;");
            Add("GetActivityOutputsQuery", @"select o.""Id"", o.""ActivityId"", o.""ActivityVersion"", o.""Name"", o.""Info"" from sk.""ActivityOutputs"" o join sk.""Activities"" a on a.""Id"" = o.""ActivityId"" and a.""Version"" = o.""ActivityVersion"" where o.""ActivityId"" = @activityId order by o.""Id"";");
            Add("GetVersionHistoryQuery", @"select f.""Id"", f.""Version"", f.""Modified"", f.""ModifiedBy"", f.""Hash"", f.""ChangeDescription"", f.""Name"", coalesce(length(f.""Content""), 0) as ""ContentLength"", a.""UniqueId"", a.""AppName"", a.""Schema"", a.""Group"", a.""Function"",
trim(coalesce(u.""FirstName"", '') || ' ' || coalesce(u.""LastName"", '')) as ""UserFullName""
from sk.""ActivityFiles"" f join sk.""Activities"" a on a.""Id"" = f.""Id"" left join sk.""Users"" u on u.""Id"" = f.""ModifiedBy"" where f.""Id"" = @id and f.""Version"" <= @maxVersion order by f.""Version"";");
            Add("CreateActivityVersionQuery", @"update sk.""Activities"" set ""Version"" = ""Version"" + 1, ""Name"" = @name, ""Description"" = @description, ""SingleRun"" = @singleRun, ""IsActive"" = @isActive, ""Group"" = @group, ""Function"" = @function, ""Order"" = @order, ""Type"" = @type, ""DisplayInfo"" = @displayInfo, ""EmailTriggerInfo"" = @emailTriggerInfo
where ""UniqueId"" = @uniqueId returning *;");
            Add("InsertActivityFileQuery", @"insert into sk.""ActivityFiles"" (""Id"", ""Version"", ""Modified"", ""ModifiedBy"", ""Hash"", ""ChangeDescription"", ""Content"", ""Location"") values (@id, @version, @modified, @modifiedBy, @hash, @changeDescription, @content, '');");
            Add("InsertActivityInputQuery", @"insert into sk.""ActivityInputs"" (""ActivityId"", ""ActivityVersion"", ""Name"", ""Info"", ""PresetValue"") values (@activityId, @version, @Name, @Info, @PresetValue) returning ""Id"";");
            Add("InsertActivityOutputQuery", @"insert into sk.""ActivityOutputs"" (""ActivityId"", ""ActivityVersion"", ""Name"", ""Info"") values (@activityId, @version, @Name, @Info) returning ""Id"";");
            Add("UpdateActivityQuery", @"update sk.""Activities"" set ""Name"" = @name, ""Description"" = @description, ""SingleRun"" = @singleRun, ""IsActive"" = @isActive, ""Group"" = @group, ""Function"" = @function, ""Order"" = @order, ""MemoryCost"" = @memoryCost, ""Type"" = @type, ""ProcedureName"" = @procedureName, ""DisplayInfo"" = @displayInfo
where ""UniqueId"" = @uniqueId returning *;");
            Add("UpdateActivityDesignQuery", @"update sk.""Activities"" set ""DisplayInfo"" = @displayInfo where ""Id"" = @id;");
            Add("MakeActivityInactiveQuery", @"update sk.""Activities"" set ""IsActive"" = false where ""Id"" = @id;");
            Add("GetPluginProceduresQuery", @"select a.""Id"", a.""Version"", f.""Modified"", f.""Hash"", a.""UniqueId"", a.""AppName"", a.""Name"", a.""Schema"", a.""Group"" from sk.""Activities"" a left join sk.""ActivityFiles"" f on f.""Id"" = a.""Id"" and f.""Version"" = a.""Version"" where a.""Type"" = @type;");
            Add("UpsertPluginProcedureQuery", @"insert into sk.""Activities"" (""Version"", ""Name"", ""Type"", ""ProcedureName"", ""Group"", ""UniqueId"", ""Schema"", ""IsActive"", ""AppName"") values (1, @name, @type, @appName, @group, @uniqueId, @schema, @active, @appName)
on conflict (""UniqueId"") do update set ""Version"" = sk.""Activities"".""Version"" + 1, ""ProcedureName"" = excluded.""ProcedureName"", ""AppName"" = excluded.""AppName"",
""Name"" = case when @keep then sk.""Activities"".""Name"" else excluded.""Name"" end, ""Schema"" = case when @keep then sk.""Activities"".""Schema"" else excluded.""Schema"" end, ""Group"" = case when @keep then sk.""Activities"".""Group"" else excluded.""Group"" end
returning ""Id"", ""Version"";");
        }
    }
}
