using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>Drafts of runs, approval flows and activity links.</summary>
    public partial class DbContext
    {
        /// <summary>The new draft, or null when the user has a draft of that (non-empty) name for the activity.</summary>
        public async Task<Draft> CreateNewDraftAsync(long userId, long activityId, string type, string name, double creationTime, double modificationTime, string value, string status)
        {
            return await Connection.QuerySingleOrDefaultAsync<Draft>(_QueryStore["CreateDraftQuery"], new { userId, activityId, type = Norm<DraftType>(type), name, creationTime, modificationTime, value, status }, Transaction).ConfigureAwait(false);
        }

        public Task UpdateDraftAsync(long id, string name, string type, string value, double modificationTime, string status)
            => Connection.ExecuteAsync(_QueryStore["UpdateDraftQuery"], new { id, name, type = Norm<DraftType>(type), value, modificationTime, status }, Transaction);

        public async Task<Draft> GetDraftByIdAsync(long id)
            => await Connection.QuerySingleOrDefaultAsync<Draft>(_QueryStore["GetDraftsQuery"] + @" where d.""Id"" = @id;", new { id }, Transaction).ConfigureAwait(false);

        /// <summary>The drafts of an activity, newest first; with filterByTypes only those of the given types.</summary>
        public async Task<List<Draft>> GetDraftsByActivityAsync(bool filterByTypes, long userId, long activityId, List<string> draftTypes)
        {
            var types = filterByTypes ? (draftTypes ?? new List<string>()).Select(Norm<DraftType>).ToArray() : null;
            return (await Connection.QueryAsync<Draft>(_QueryStore["GetDraftsQuery"] + @" where d.""ActivityId"" = @activityId and (@types::text[] is null or d.""Type"" = any(@types)) order by d.""ModificationTime"" desc;",
                new { activityId, types }, Transaction).ConfigureAwait(false)).ToList();
        }

        /// <summary>The user's own drafts and everyone's approval drafts of the activities of a schema (module), or of every module when moduleName is empty; newest first.</summary>
        public async Task<List<Draft>> GetModuleDraftsAsync(string moduleName, long userId)
        {
            return (await Connection.QueryAsync<Draft>(_QueryStore["GetDraftsQuery"] + @" where (coalesce(@moduleName, '') = '' or a.""Schema"" = @moduleName::citext) and (d.""UserId"" = @userId or d.""Type"" = @approval) order by d.""ModificationTime"" desc;",
                new { moduleName, userId, approval = DraftType.Approval.ToString() }, Transaction).ConfigureAwait(false)).ToList();
        }

        public Task DeleteDraftByIdAsync(long id) => Connection.ExecuteAsync(_QueryStore["DeleteDraftQuery"], new { id }, Transaction);

        /// <summary>Deletes the user's own drafts of the activity.</summary>
        public Task DeleteDraftsByActivityAsync(long userId, long activityId) => Connection.ExecuteAsync(_QueryStore["DeleteUserDraftsQuery"], new { userId, activityId }, Transaction);

        public async Task<List<ApprovalFlow>> GetApprovalFlowsAsync()
            => (await Connection.QueryAsync<ApprovalFlow>(_QueryStore["GetApprovalFlowsQuery"], null, Transaction).ConfigureAwait(false)).ToList();

        public async Task<ApprovalFlow> GetApprovalFlowByIdAsync(long id)
            => await Connection.QuerySingleOrDefaultAsync<ApprovalFlow>(_QueryStore["GetApprovalFlowsQuery"].Replace("order by", @"where ""Id"" = @id order by"), new { id }, Transaction).ConfigureAwait(false);

        #region activity links

        public async Task<ActivityLink> CreateActivityLinkAsync(long activityId, long linkedActivityId, string linkInfo, string name)
            => await Connection.QuerySingleAsync<ActivityLink>(_QueryStore["CreateActivityLinkQuery"], new { activityId, linkedActivityId, linkInfo, name }, Transaction).ConfigureAwait(false);

        public async Task<ActivityLink> UpdateActivityLinkAsync(long id, string linkInfo, string name)
            => await Connection.QuerySingleOrDefaultAsync<ActivityLink>(_QueryStore["UpdateActivityLinkQuery"], new { id, linkInfo, name }, Transaction).ConfigureAwait(false);

        public Task DeleteActivityLinkAsync(long id) => Connection.ExecuteAsync(_QueryStore["DeleteActivityLinkQuery"], new { id }, Transaction);

        /// <summary>The links from the activity to others, in the order they were made.</summary>
        async Task<ActivityLink[]> GetLinksOfActivityAsync(long activityId)
            => (await Connection.QueryAsync<ActivityLink>(_QueryStore["GetActivityLinksQuery"] + @" where l.""ActivityId"" = @activityId order by l.""Id"";", new { activityId }, Transaction).ConfigureAwait(false)).ToArray();

        /// <summary>A link with, when asked, both activities' details and the link's last run.</summary>
        public async Task<ActivityLink> GetActivityLinkDetailsAsync(long id, bool withDetails)
        {
            var link = await Connection.QuerySingleOrDefaultAsync<ActivityLink>(_QueryStore["GetActivityLinksQuery"] + @" where l.""Id"" = @id;", new { id }, Transaction).ConfigureAwait(false);
            if (link != null && withDetails)
            {
                link.Activity = await GetActivityDetailsAsync(link.ActivityId, true).ConfigureAwait(false);
                link.LinkedActivity = await GetActivityDetailsAsync(link.LinkedActivityId, true).ConfigureAwait(false);
                link.LastRun = await Connection.QueryFirstOrDefaultAsync<ActivityRun>(_QueryStore["GetLinkLastRunQuery"], new { id }, Transaction).ConfigureAwait(false);
            }
            return link;
        }

        /// <summary>The link, when the user's rules of the right reach it (by link Id or ActivityId); null otherwise.</summary>
        public async Task<ActivityLink> GetActivityLinkWithAccessCheckAsync(long userId, bool internet, string rightName, long id)
        {
            var rules = await _GetAccessRulesAsync(userId, rightName).ConfigureAwait(false);
            var sql = RightsHelper.ApplyAccessRules(Dialect, _QueryStore["GetActivityLinksQuery"] + @" where l.""Id"" = @id", rules.keyColumnNames, rules.roleId, false, "", "");
            IEnumerable<ActivityLink> links = await Connection.QueryAsync<ActivityLink>(sql, new { id }, Transaction).ConfigureAwait(false);
            if (internet)
                links = await FilterByInternetAccessAsync(rightName, links).ConfigureAwait(false);
            return links.FirstOrDefault();
        }

        #endregion
    }

    public partial class QueryStore
    {
        void InitDrafts()
        {
            Add("CreateDraftQuery", @"insert into sk.""Drafts"" (""UserId"", ""ActivityId"", ""Type"", ""Name"", ""CreationTime"", ""ModificationTime"", ""Value"", ""Status"") select @userId, @activityId, @type, coalesce(@name, ''), @creationTime, @modificationTime, @value, @status
where coalesce(@name, '') = '' or not exists (select 1 from sk.""Drafts"" where ""UserId"" = @userId and ""ActivityId"" = @activityId and ""Name"" = @name) returning *;");
            Add("UpdateDraftQuery", @"update sk.""Drafts"" set ""Name"" = coalesce(@name, ''), ""Type"" = @type, ""Value"" = @value, ""ModificationTime"" = @modificationTime, ""Status"" = @status where ""Id"" = @id;");
            Add("GetDraftsQuery", @"select d.""Id"", d.""UserId"", d.""Name"", d.""ActivityId"", d.""Type"", d.""CreationTime"", d.""ModificationTime"", d.""Value"", d.""Status"", a.""ApprovalFlowId"", a.""Schema"", a.""Name"" as ""ActivityName"",
trim(coalesce(u.""FirstName"", '') || ' ' || coalesce(u.""LastName"", '')) as ""UserFullName""
from sk.""Drafts"" d left join sk.""Activities"" a on a.""Id"" = d.""ActivityId"" left join sk.""Users"" u on u.""Id"" = d.""UserId""");
            Add("DeleteDraftQuery", @"delete from sk.""Drafts"" where ""Id"" = @id;");
            Add("DeleteUserDraftsQuery", @"delete from sk.""Drafts"" where ""UserId"" = @userId and ""ActivityId"" = @activityId;");
            Add("GetApprovalFlowsQuery", @"select ""Id"", ""UniqueId"", ""Name"", ""Info"" from sk.""ApprovalFlows"" order by ""Id"";");
            const string linkCols = @"l.""Id"", l.""ActivityId"", l.""LinkedActivityId"", l.""LinkInfo"", l.""Name"", la.""Name"" as ""LinkedActivityName"", la.""Version"" as ""LinkedActivityVersion""";
            Add("CreateActivityLinkQuery", @"insert into sk.""ActivityLinks"" (""ActivityId"", ""LinkedActivityId"", ""LinkInfo"", ""Name"") values (@activityId, @linkedActivityId, @linkInfo, @name) returning *;");
            Add("UpdateActivityLinkQuery", @"update sk.""ActivityLinks"" set ""LinkInfo"" = @linkInfo, ""Name"" = @name where ""Id"" = @id returning *;");
            Add("DeleteActivityLinkQuery", @"delete from sk.""ActivityLinks"" where ""Id"" = @id;");
            Add("GetActivityLinksQuery", $@"select {linkCols} from sk.""ActivityLinks"" l left join sk.""Activities"" la on la.""Id"" = l.""LinkedActivityId""");
            Add("GetLinkLastRunQuery", @"select r.* from sk.""ActivityRuns"" r where r.""ActivityLinkId"" = @id order by r.""Id"" desc limit 1;");
        }
    }
}
