/*
 * Serves the activity run history API: after an access check and loading the activity, it builds
 * one page of up to about query.ApproxRows entries. The page mixes saved runs from GetFilteredRuns
 * with drafts from GetFilteredDrafts, which DraftsToActivityRuns converts. The query's NextRunId
 * and PrevRunId act as cursors. Equal non-null cursors centre the page on one entry, both null
 * means a first load that starts with drafts, and a single cursor pages in that direction.
 * RunIdType says whether the cursor names a draft or an activity run. The method rewrites the
 * caller's query object as it goes, using ApproxRows as a shrinking row budget and changing
 * cursors and RunIdType between loads.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using System.Threading.Tasks;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Provides a REST API methods for manipulating Activity objects.
    /// </summary>
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Returns all runs inside the specified range if the user has permissions for that.
        /// </summary>
        /// <exception cref="ApiException">Viewing history is thrown when the access check fails.</exception>
        public async Task<ActivityRunHistoryResult> GetActivityRunHistory(ActivityRunHistoryQuery query)
        {
            // The same user id goes to the rights check and to every draft and run load below.
            long userId = GetUserId();
            // Runs starts empty so every branch can append or insert without null checks, and an
            // early return still yields a list.
            ActivityRunHistoryResult result = new ActivityRunHistoryResult { Runs = new List<ActivityRun>() };

            // Check access to viewing run history.
            if (!(await CheckRunRights(userId, query)))
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for viewing activity runs failed") { MessageIsInternal = true };

            // Load the activity by ID.
            result.Activity = await db.GetActivityDetailsAsync(query.ActivityId!.Value, true);

            // Equal non-null cursors ask for a page around one entry, and id below is that entry's
            // id.
            if (query.NextRunId == query.PrevRunId && null != query.NextRunId)
            {
                long id = query.NextRunId!.Value;
                // Keeps the requested page size, because query.ApproxRows is reduced as a
                // remaining budget and later reset from this copy.
                int approxRows = query.ApproxRows;

                if (query.RunIdType == "Draft")
                {
                    List<Draft> drafts = await GetFilteredDrafts(userId, query);
                    // A draft without an Excel file is matched by its own Id, and any other draft
                    // by the id GetIdNoExt parses from its file name. FindIndex gives -1 when
                    // nothing matches.
                    int index = drafts.FindIndex(new Predicate<Draft>((d) => { return d.ExcelFileName == null ? id == d.Id : query.NextRunId == d.ExcelFileName!.GetIdNoExt(); }));

                    // The page takes up to ApproxRows drafts ending at the match, inclusive. With
                    // index 7 and ApproxRows 5, Skip(3).Take(5) gives drafts 3 to 7. With index 2
                    // it takes drafts 0 to 2.
                    if (index >= 0)
                    {
                        // Calculate the run range for our drafts.
                        if (index >= query.ApproxRows)
                            result.Runs.AddRange(DraftsToActivityRuns(drafts.Skip(1 + index - query.ApproxRows).Take(query.ApproxRows)));
                        else
                            result.Runs.AddRange(DraftsToActivityRuns(drafts.Take(1 + index)));

                        // Remove the drafts we already know about.
                        drafts.RemoveRange(0, index + 1);

                        // Restore the original value of query.ApproxRows.
                        query.ApproxRows = approxRows;

                        // Remove extra drafts loaded.
                        if (query.ApproxRows < drafts.Count)
                            drafts.RemoveRange(query.ApproxRows, drafts.Count - query.ApproxRows);

                        // Add all remaining drafts to our result.
                        result.Runs.AddRange(DraftsToActivityRuns(drafts));

                        // Decrease query.ApproxRows to reflect the number of rows we loaded from our drafts.
                        query.ApproxRows -= drafts.Count;

                        // If the drafts after the match left room, activity runs follow. A null
                        // NextRunId with PrevRunId long.MaxValue puts the run cursor above any
                        // real id.
                        if (query.ApproxRows > 0)
                        {
                            query.RunIdType = "Activity";
                            query.NextRunId = null;
                            query.PrevRunId = long.MaxValue;

                            // Load as many rows as we need to fill the list up to query.ApproxRows.
                            List<ActivityRun> runs = await GetFilteredRuns(
                                query,
                                userId,
                                result.Activity != null ? !result.Activity.SingleRun : false,
                                result.Activity == null ? false : result.Activity.Type == ActivityType.LinkActivity);

                            result.Runs.AddRange(runs);
                        }
                    }
                    else
                    {
                        // Remove extra drafts loaded.
                        if (drafts.Count > query.ApproxRows)
                            drafts.RemoveRange(0, drafts.Count - query.ApproxRows);

                        // Add all remaining drafts to our result.
                        result.Runs.AddRange(DraftsToActivityRuns(drafts));

                        // Restore the original value of query.ApproxRows.
                        query.ApproxRows = approxRows;

                        // When the target draft is not in the filtered list, only the last
                        // ApproxRows drafts in list order are kept. Runs are then loaded from the
                        // top with the full original budget.
                        query.RunIdType = "Activity";

                        query.NextRunId = null;
                        query.PrevRunId = long.MaxValue;

                        // Load as many rows as we need to fill the list up to query.ApproxRows.
                        List<ActivityRun> runs = await GetFilteredRuns(
                            query,
                            userId,
                            result.Activity != null ? !result.Activity.SingleRun : false,
                            result.Activity == null ? false : result.Activity.Type == ActivityType.LinkActivity);

                        result.Runs.AddRange(runs);
                    }
                }
                else
                {
                    // For a run id, runs come from two separate loads: first with NextRunId = id -
                    // 1 and no PrevRunId, then with PrevRunId = id and no NextRunId. For id 500
                    // the first load uses NextRunId 499.
                    query.PrevRunId = null;
                    query.NextRunId = id - 1;

                    // The third argument is true only for a loaded activity that is not SingleRun,
                    // and the fourth only for a LinkActivity. Every GetFilteredRuns call in this
                    // method passes this same pair.
                    result.Runs.AddRange(await GetFilteredRuns(
                        query,
                        userId,
                        result.Activity != null ? !result.Activity.SingleRun : false,
                        result.Activity != null ? result.Activity.Type == ActivityType.LinkActivity : false));

                    // If we loaded fewer runs than we wanted, continue the list with unsaved drafts.
                    if (result.Runs.Count < query.ApproxRows)
                    {
                        // Drafts get what the first load left over. With ApproxRows 20 and 12 runs
                        // loaded, up to 8 drafts (the last 8 in list order) are inserted before
                        // the runs.
                        query.ApproxRows -= result.Runs.Count;

                        List<Draft> drafts = await GetFilteredDrafts(userId, query);
                        if (drafts.Count > query.ApproxRows)
                            drafts.RemoveRange(0, drafts.Count - query.ApproxRows);

                        result.Runs.InsertRange(0, DraftsToActivityRuns(drafts));
                    }

                    // Restore original query.ApproxRows.
                    query.ApproxRows = approxRows;

                    // Set the new query.PrevRunId.
                    query.NextRunId = null;
                    // The second load starts again from the full original budget.
                    query.PrevRunId = id;

                    // Load as many rows as we need to fill the list up to query.ApproxRows.
                    result.Runs.AddRange(await GetFilteredRuns(
                        query,
                        userId,
                        result.Activity != null ? !result.Activity.SingleRun : false,
                        result.Activity != null ? result.Activity.Type == ActivityType.LinkActivity : false));
                }
            }
            else
            {
                // Both cursors null means a first load, so up to ApproxRows drafts from the start
                // of the list come first. If they use the whole budget, no runs are loaded.
                if (query.NextRunId == query.PrevRunId && null == query.NextRunId)
                {
                    List<Draft> drafts = await GetFilteredDrafts(userId, query);

                    if (drafts.Count > query.ApproxRows)
                        drafts.RemoveRange(query.ApproxRows, drafts.Count - query.ApproxRows);

                    query.ApproxRows -= drafts.Count;
                    result.Runs.AddRange(DraftsToActivityRuns(drafts));

                    if (query.ApproxRows == 0)
                        return result;
                }

                if (query.RunIdType == "Draft")
                {
                    List<Draft> drafts = await GetFilteredDrafts(userId, query);

                    if (query.PrevRunId != null)
                    {
                        // Finds the cursor draft by the same file-name-or-Id rule used above.
                        int draftIndex = drafts.IndexOf(d => d.ExcelFileName == null ? query.PrevRunId == d.Id : query.PrevRunId == d.ExcelFileName.GetIdNoExt());

                        // Takes drafts from the cursor draft onward, up to the budget, and charges
                        // them against it.
                        List<ActivityRun> draftRuns = DraftsToActivityRuns(drafts.Skip(draftIndex).Take(query.ApproxRows));
                        query.ApproxRows -= draftRuns.Count;
                        result.Runs.AddRange(draftRuns);

                        if (query.ApproxRows > 0)
                        {
                            // Clearing PrevRunId and RunIdType makes this run load start without a
                            // draft cursor.
                            query.PrevRunId = null;
                            query.RunIdType = null;

                            List<ActivityRun> activityRuns = await GetFilteredRuns(
                                query,
                                userId,
                                result.Activity != null ? !result.Activity.SingleRun : false,
                                result.Activity != null ? result.Activity.Type == ActivityType.LinkActivity : false);

                            query.ApproxRows -= activityRuns.Count;
                            result.Runs.AddRange(activityRuns);
                        }

                        if (query.ApproxRows > 0 && query.AllowFallback)
                        {
                            // With AllowFallback, leftover budget is filled with drafts from
                            // before draftIndex, inserted at the front. With draftIndex 6 and 2
                            // rows left, Skip(4).Take(2) gives drafts 4 and 5, the ones nearest
                            // the cursor.
                            if (query.ApproxRows >= draftIndex)
                            {
                                query.ApproxRows -= draftIndex;
                                result.Runs.InsertRange(0, DraftsToActivityRuns(drafts.Take(draftIndex)));
                            }
                            else
                            {
                                int remaining = query.ApproxRows;
                                query.ApproxRows = 0;
                                result.Runs.InsertRange(0, DraftsToActivityRuns(drafts.Skip(draftIndex - remaining).Take(remaining)));
                            }
                        }

                        // A draft request with PrevRunId always ends here, whether or not the page
                        // is full.
                        return result;
                    }

                    if (query.NextRunId != null)
                    {
                        // This keeps only drafts whose file-name ID is below the NextRunId cursor.
                        // Drafts without an Excel file are compared by their own Id, as
                        // elsewhere in this method.
                        drafts.RemoveWhere(d => query.NextRunId!.Value <= (d.ExcelFileName == null ? d.Id : d.ExcelFileName.GetIdNoExt()));

                        // After the cursor filter, only the last ApproxRows drafts in list order
                        // are kept.
                        if (drafts.Count > query.ApproxRows)
                            drafts.RemoveRange(0, drafts.Count - query.ApproxRows);

                        query.ApproxRows -= drafts.Count;
                        result.Runs.AddRange(DraftsToActivityRuns(drafts));

                        return result;
                    }
                }

                // Reached for run cursors, or for a Draft type with neither cursor set. A zero
                // budget here means the first-load drafts already filled the page.
                if (query.ApproxRows == 0)
                    return result;

                // Loads runs using the cursors exactly as they stand in the query.
                List<ActivityRun> runs = await GetFilteredRuns(
                    query,
                    userId,
                    result.Activity != null ? !result.Activity.SingleRun : false,
                    result.Activity != null ? result.Activity.Type == ActivityType.LinkActivity : false);

                query.ApproxRows -= runs.Count;
                result.Runs.AddRange(runs);

                if (query.ApproxRows > 0)
                {
                    bool loadDrafts = false;

                    // When paging by PrevRunId leaves room, runs just below the cursor are loaded
                    // and put in front. PrevRunId 300 becomes NextRunId 299 for that load.
                    if (query.PrevRunId != null && query.AllowFallback)
                    {
                        query.NextRunId = query.PrevRunId!.Value - 1;
                        query.PrevRunId = null;

                        List<ActivityRun> earlierRuns = await GetFilteredRuns(
                            query,
                            userId,
                            result.Activity != null ? !result.Activity.SingleRun : false,
                            result.Activity != null ? result.Activity.Type == ActivityType.LinkActivity : false);

                        query.ApproxRows -= earlierRuns.Count;
                        result.Runs.InsertRange(0, earlierRuns);
                        loadDrafts = true;
                    }

                    // After the fallback above, PrevRunId is null and NextRunId is set, so this
                    // also holds then. Plain NextRunId paging also continues into drafts.
                    if (query.PrevRunId == null && query.NextRunId != null)
                        loadDrafts = true;

                    if (loadDrafts && query.ApproxRows > 0)
                    {
                        // Drafts go in front of the runs, trimmed to the last ones that fit the
                        // remaining budget.
                        List<Draft> drafts = await GetFilteredDrafts(userId, query);
                        if (drafts.Count > query.ApproxRows)
                            drafts.RemoveRange(0, drafts.Count - query.ApproxRows);

                        query.ApproxRows -= drafts.Count;
                        result.Runs.InsertRange(0, DraftsToActivityRuns(drafts));
                    }
                }
            }

            // Both main branches end here with whatever was collected, which can be fewer than the
            // requested rows.
            return result;
        }
    }
}
