/*
 * Lists and discards drafts for the current user. Approval drafts are shown when SetNextStage
 * finds the user may act on the draft's approval flow. The other drafts are shown only to their
 * owner, with an empty name replaced by "Autosaved". GetModuleDrafts and GetDraftsByActivity both
 * apply this filter, which also rewrites NextStage and Name on the drafts it keeps, and both sort
 * by newest modification first. The discard endpoints require run permission on the activity.
 */
using PrilaNex.AppModel;
using Activity = PrilaNex.AppModel.Activity;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using System.IO.Compression;
using System.Diagnostics;
using PrilaNex.Integration;
using System.Data;
using Owin;

namespace PrilaNex.Web.Controllers
{
    [Authorize]
    [RoutePrefix("api/drafts")]
    public class DraftsController : DbController
    {
        private RunnersCollection runners;
        private InputValidationConfig inputValidation;

        public DraftsController(DbContext db, RunnersCollection runners, InputValidationConfig inputValidation) : base(db)
        {
            this.runners = runners;
            this.inputValidation = inputValidation;
        }

        /// <summary>
        /// An empty module name returns an empty list without touching the database.
        /// </summary>
        [Route("{moduleName}"), HttpGet]
        public async Task<ListItems<Draft>> GetModuleDrafts(string moduleName = "")
        {
            if (string.IsNullOrEmpty(moduleName))
            {
                return WrapInList(new List<Draft>());
            }

            long userId = GetUserId();
            // Roles, the admin flag and the parsed approval flows are loaded once and reused for
            // every draft in the filter.
            var activeRoles = (await GetActiveRoles(userId));
            bool isUserAdmin = await this.db.HasAccessAsync(userId, IsInternetRequest, "sk.Admin");
            var drafts = await this.db.GetModuleDraftsAsync(moduleName, userId);
            var approvalFlows = (await this.db.GetApprovalFlowsAsync()).ToDictionary(f => f.Id, f => JsonConvert.DeserializeObject<ApprovalFlowInfo>(f.Info));

            drafts = drafts
                            .Where(draft =>
                            {
                                bool accessGranted = false;
                                // An approval draft whose flow id is null or not among the loaded
                                // flows is dropped.
                                if (draft.Type == DraftType.Approval)
                                {
                                    ApprovalFlowInfo approvalFlowInfo = null;
                                    if (draft.ApprovalFlowId != null && approvalFlows.TryGetValue(draft.ApprovalFlowId.Value, out approvalFlowInfo))
                                    {
                                        accessGranted = SetNextStage(draft, approvalFlowInfo, userId, activeRoles, isUserAdmin);
                                    }
                                }
                                else
                                {
                                    // In this endpoint any non-approval draft the user owns is
                                    // kept. GetDraftsByActivity instead keeps only Autosave
                                    // drafts.
                                    if (draft.UserId == userId)
                                    {
                                        if (string.IsNullOrEmpty(draft.Name))
                                        {
                                            draft.Name = "Autosaved";
                                        }

                                        accessGranted = true;
                                    }
                                }
                                return accessGranted;
                            })
                            .OrderByDescending(t => t.ModificationTime)
                            .ToList();
            return WrapInList(drafts);
        }

        /// <summary>
        /// Parses draft.Status and grants access when CanApprove returns true for that status, when
        /// the user owns the draft, or when CanApprove returns true with a null status. Only a
        /// result equal to true counts.
        /// </summary>
        public static bool SetNextStage(Draft draft, ApprovalFlowInfo approvalFlowInfo, long userId, HashSet<string> activeRoles, bool isUserAdmin)
        {
            var approvalFlowStatus = JsonConvert.DeserializeObject<ApprovalFlowStatus>(draft.Status);
            var accessCheck = approvalFlowInfo.CanApprove(approvalFlowStatus, userId, activeRoles, isUserAdmin);

            if ((accessCheck == true) || (userId == draft.UserId) || (approvalFlowInfo.CanApprove(null, userId, activeRoles, isUserAdmin) == true))
            {
                draft.NextStage = approvalFlowStatus.NextStageName;
                // Name becomes the non-empty stage comments joined by newlines. For example,
                // comments "ok", "" and "fix totals" give "ok\nfix totals".
                draft.Name = String.Join("\n",approvalFlowStatus.Items.Select(i => !String.IsNullOrEmpty( i.Comment) ? i.Comment:null).Where(c => c != null));
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Shared by DiscardDrafts with a flow it has already parsed. When approvalFlow is null,
        /// approval drafts fall to the else branch and are dropped, because they are not Autosave.
        /// </summary>
        internal static async Task<List<Draft>> GetDraftsByActivity(DbContext db, long userId, HashSet<string> activeRoles, bool isUserAdmin, long activityId, ApprovalFlowInfo approvalFlow)
        {
            var drafts = (await db.GetDraftsByActivityAsync(false, userId, activityId, null))
                            .Where(draft =>
                            {
                                bool accessGranted = false;
                                if (draft.Type == DraftType.Approval && approvalFlow != null)
                                {
                                    accessGranted = SetNextStage(draft, approvalFlow, userId, activeRoles, isUserAdmin);
                                }
                                else
                                {
                                    if ((draft.UserId == userId) && (draft.Type == DraftType.Autosave))
                                    {
                                        if (string.IsNullOrEmpty(draft.Name))
                                        {
                                            draft.Name = "Autosaved";
                                        }

                                        accessGranted = true;
                                    }
                                }
                                return accessGranted;
                            })
                            .OrderByDescending(t => t.ModificationTime);
                            
            // The filter, and the Name and NextStage changes it makes, run only here, when the
            // sorted query is materialised.
            return drafts.ToList();
        }


        /// <summary>
        /// Deletes a single draft. An unknown id gives BadRequest. Otherwise the user needs run
        /// permission on the draft's activity, and must also own the draft or hold sk.Admin.
        /// </summary>
        [Route("discard/id/{draftId}"), HttpPost]
        public async Task DiscardDraft(long draftId)
        {
            long userId = GetUserId();
            var draft = await this.db.GetDraftByIdAsync(draftId);
            if (draft == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid draft id") { MessageIsInternal = true };
            }
            if (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", draft.ActivityId) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to discard draft failed") { MessageIsInternal = true };
            }
            if (draft.UserId != userId
                && !await this.db.HasAccessAsync(userId, IsInternetRequest, "sk.Admin"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to discard draft failed") { MessageIsInternal = true };
            }
            await this.db.DeleteDraftByIdAsync(draftId);
        }

        /// <summary>
        /// Deletes drafts through DeleteDraftsByActivityAsync for this user and activity, then
        /// returns the drafts still visible for that activity.
        /// </summary>
        [Route("discard/activity/{activityId}"), HttpPost]
        public async Task<ListItems<Draft>> DiscardDrafts(long activityId)
        {
            long userId = GetUserId();
            Activity activity = (await this.db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", activityId));
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for deleting drafts failed") { MessageIsInternal = true };
            }

            await this.db.DeleteDraftsByActivityAsync(userId, activityId);
            var activeRoles = (await GetActiveRoles(userId));
            var isUserAdmin = await this.db.HasAccessAsync(userId, IsInternetRequest, "sk.Admin");
            ApprovalFlowInfo approvalFlowInfo = null;

            // Flow info is loaded only when the activity has an approval flow. Without one,
            // GetDraftsByActivity drops every approval draft.
            if (activity.ApprovalFlowId != null)
            {
                var approvalFlow = await db.GetApprovalFlowByIdAsync(activity.ApprovalFlowId.Value);
                approvalFlowInfo = JsonConvert.DeserializeObject<ApprovalFlowInfo>(approvalFlow.Info);
            }

            var drafts = await GetDraftsByActivity(this.db, userId, activeRoles, isUserAdmin, activityId, approvalFlowInfo);
            return WrapInList(drafts);
        }
    }
}
