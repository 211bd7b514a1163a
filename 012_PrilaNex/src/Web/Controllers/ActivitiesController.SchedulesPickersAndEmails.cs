/*
 * Extends the activities API controller with Excel export of run-log entries and analysis grids
 * into temporary workbook files. It adds endpoints that read, set and delete an activity's
 * schedule and run retention, and endpoints that list candidate values for an input's picker.
 * Further endpoints requeue or abort a run's emails. Each routed endpoint runs an access check on
 * the activity, link or run and throws a Forbidden ApiException when the check fails. Picker
 * requests are turned into a filter, a mode and an anchor value, then dispatched to an external
 * application over HTTP, to a database query or to a named picker definition. The email endpoints
 * repeat a transactional step with a random pause until it commits without a concurrent state
 * change.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Http;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using FileInfo = System.IO.FileInfo;
using System.ComponentModel;
using System.Xml.Serialization;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        public partial class FetchActivitiesQuery
        {
            public Boolean Versions { get; set; }
            public Boolean Runs { get; set; }
            public Boolean UserSpecific { get; set; }
            public Boolean InactiveAlso { get; set; }
        }

        /**
         * Creates a temporary Excel file and returns name of the file.
         * The caller should delete the given file when done.
         */
        public string ProcessErrorsBook(string runName, ActivityRunLogEntry[] logEntries)
        {
            // Temporary workbooks live under App_Data/temp in the content root; CreateDirectory
            // does nothing when the folder already exists, so each call can run it.
            string tempDir = Path.Combine(ContentRootPath, "App_Data", "temp");
            Directory.CreateDirectory(tempDir);

            // The GUID in "N" format (32 hex digits, no hyphens) keeps two exports of the same run
            // apart; run "Daily" gives RunLog_Daily.<32 hex digits>.xlsx.
            string name = "RunLog_" + runName + "." + Guid.NewGuid().ToString("N") + ".xlsx";
            FileInfo file = new FileInfo(Path.Combine(tempDir, name));
            // The package is bound to the new file path and uses tempDir as its temporary folder;
            // the workbook reaches disk at Save below.
            using (var excelPackage = new ExcelPackage(file, tempDir))
            {
                var worksheet = excelPackage.Workbook.Worksheets.Add("Sheet1");

                // Data rows start at 2 because row 1 holds the headings.
                int r = 2;
                worksheet.Column(1).Width = 19; // Status Code
                worksheet.Column(2).Width = 19; // Category
                worksheet.Column(3).Width = 102; // Message
                worksheet.Column(4).Width = 19; // Occurrences

                // Centering the whole first column also centers the heading cell and every status
                // code written below.
                worksheet.Column(1).Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;

                worksheet.Cells[1, 1].Value = EPPlusValue("Status code");
                worksheet.Cells[1, 2].Value = EPPlusValue("Category");
                worksheet.Cells[1, 3].Value = EPPlusValue("Message");
                worksheet.Cells[1, 4].Value = EPPlusValue("Occurrences");
                // The range (1,1)-(1,4) covers the four heading cells, so bold text and the solid
                // fill are set in one step.
                var headings = worksheet.Cells[1, 1, 1, 4];
                headings.Style.Font.Bold = true;
                headings.Style.Fill.PatternType = ExcelFillStyle.Solid;
                System.Drawing.Color headingColor = System.Drawing.ColorTranslator.FromHtml("#F8CBAD");
                headings.Style.Fill.BackgroundColor.SetColor(headingColor);
                // Each heading cell gets its own thin outline; a single BorderAround on the range
                // would outline only the outer edge of the block.
                worksheet.Cells[1, 1].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                worksheet.Cells[1, 2].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                worksheet.Cells[1, 3].Style.Border.BorderAround(ExcelBorderStyle.Thin);
                worksheet.Cells[1, 4].Style.Border.BorderAround(ExcelBorderStyle.Thin);

                foreach (var entry in logEntries)
                {
                    worksheet.Cells[r, 1].Value = EPPlusValue(entry.StatusCode);
                    // Category holds the number of a StatusCategory member and is cast so the
                    // sheet shows the member name; a number with no named member prints as the
                    // number itself.
                    worksheet.Cells[r, 2].Value = EPPlusValue(((StatusCategory)entry.Category).ToString());
                    worksheet.Cells[r, 3].Value = EPPlusValue(entry.Message);
                    worksheet.Cells[r, 4].Value = EPPlusValue((double)entry.Occurrences);
                    r++;
                }

                excelPackage.Save();
            }

            // Only the file name is returned, not the full path, so the caller must combine it
            // with App_Data/temp to open or delete the file.
            return name;
        }

        /**
         * Creates a temporary Excel file and returns name of the file.
         * The caller should delete the given file when done.
         */
        public string ProcessAnalysisBook(GridData data, string activityName)
        {
            string tempDir = Path.Combine(ContentRootPath, "App_Data", "temp");
            Directory.CreateDirectory(tempDir);

            // The activity name goes through CleanName before it becomes part of a file name, and
            // the GUID suffix keeps repeated exports of one activity apart.
            string fileName = CleanName(activityName) + "." + Guid.NewGuid().ToString("N") + ".xlsx";
            FileInfo file = new FileInfo(Path.Combine(tempDir, fileName));

            GridTrackProps[] gridRows = data.gridRows;
            GridTrackProps[] gridColumns = data.gridColumns;
            CellProps[] gridCells = data.gridCells;

            // Track names map to 1-based worksheet indexes, which EPPlus uses; columns ["A","B"]
            // give A→1 and B→2. If a name occurs twice, the later index wins because the indexer
            // overwrites.
            var dictRows = new Dictionary<string, int>(gridRows.Length);
            var dictCols = new Dictionary<string, int>(gridColumns.Length);

            for (int i = 0; i < gridRows.Length; i++)
            {
                dictRows[gridRows[i].name] = i + 1;
            }
            for (int i = 0; i < gridColumns.Length; i++)
            {
                dictCols[gridColumns[i].name] = i + 1;
            }

            using (var excelPackage = new ExcelPackage(file, tempDir))
            {
                var worksheet = excelPackage.Workbook.Worksheets.Add("Sheet1");

                foreach (CellProps gridCell in gridCells)
                {
                    // Cells are placed by row and column name, so a name missing from gridRows or
                    // gridColumns throws KeyNotFoundException.
                    var cell = worksheet.Cells[dictRows[gridCell.row], dictCols[gridCell.col]];
                    var cellValue = EPPlusValue(gridCell.value);
                    cell.Value = cellValue;

                    // A .NET format such as "{0:#,##0.00}" (length 12) is cut to Substring(3, 8) =
                    // "#,##0.00", which Excel accepts as a number format; the length check keeps
                    // Substring from getting a negative length on the bare "{0:".
                    string format = gridCell.formatString ?? "";
                    if (format.StartsWith("{0:") && format.Length >= 4)
                    {
                        format = format.Substring(3, format.Length - 4);
                    }

                    // A null or empty format leaves the cell with its default number format.
                    if (!string.IsNullOrEmpty(format))
                    {
                        cell.Style.Numberformat.Format = format;
                    }

                    // A cell with row2 or col2 spans up to that track; a missing end falls back to
                    // the start, so setting only row2 merges rows within one column.
                    if (gridCell.row2 != null || gridCell.col2 != null)
                    {
                        string lastRow = gridCell.row2 != null ? gridCell.row2 : gridCell.row;
                        string lastCol = gridCell.col2 != null ? gridCell.col2 : gridCell.col;
                        // The merged range runs from the start cell to the end track, and its
                        // content is centered both ways.
                        var range = worksheet.Cells[dictRows[gridCell.row], dictCols[gridCell.col], dictRows[lastRow], dictCols[lastCol]];
                        range.Merge = true;
                        range.Style.HorizontalAlignment = ExcelHorizontalAlignment.Center;
                        range.Style.VerticalAlignment = ExcelVerticalAlignment.Center;
                    }
                }

                excelPackage.Save();
            }

            return fileName;
        }

        /// <summary>
        /// Matches an ASCII letter followed by letters, digits or underscores in any case; "Run_2"
        /// matches, while "2run" and "a-b" do not. CultureInvariant keeps the case folding
        /// independent of the server culture.
        /// </summary>
        static readonly Regex identifierRegex = new Regex(@"^[a-z][_0-9a-z]*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        #region Schedules and retention
        [Route("schedule/{activityId}")]
        [HttpGet]
        public async Task<ActivitySchedule> GetSchedule(long activityId)
        {
            // The check uses the current user, whether the request came from the internet, and the
            // view permission key; a null result ends in Forbidden.
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.ViewActivity", activityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden,
                    "Access check to view schedule information of activity failed")
                { MessageIsInternal = true };
            }

            return await db.GetActivityScheduleAsync(activityId);
        }

        [Route("schedule")]
        [HttpPost]
        public async Task SetupSchedule(ActivitySchedule schedule)
        {
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.EditActivity",
                schedule.ActivityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden,
                    "Access check to modify schedule of activity failed")
                { MessageIsInternal = true };
            }

            // The stored user id comes from the session, replacing any UserId the client put in
            // the posted body.
            schedule.UserId = GetUserId();
            await db.SetActivityScheduleAsync(schedule.ActivityId, schedule.UserId, schedule.Schedule);
        }

        [Route("schedule/delete/{activityId}")]
        [HttpPost]
        public async Task DeleteSchedule(long activityId)
        {
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.EditActivity",
                activityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden,
                    "Access check to delete schedule of activity failed")
                { MessageIsInternal = true };
            }

            await db.DeleteActivityScheduleAsync(activityId);
        }

        [Route("runRetention/{activityId}")]
        [HttpGet]
        public async Task<ActivityRunRetention> GetRunRetention(long activityId)
        {
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.ViewActivity", activityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to get run retention for activity failed")
                { MessageIsInternal = true };
            }

            return await db.GetActivityRunRetentionAsync(activityId);
        }

        [Route("runRetention")]
        [HttpPost]
        public async Task SetRunRetention(ActivityRunRetention runRetention)
        {
            // Changing retention needs the purge-runs permission rather than the edit permission
            // that schedules use.
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.PurgeActivityRuns",
                runRetention.ActivityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden,
                    "Access check to modify run retention of activity failed")
                { MessageIsInternal = true };
            }

            // The three retention values are stored as posted, with no range check here.
            await db.SetActivityRunRetentionAsync(
                runRetention.ActivityId, runRetention.RunRetention, runRetention.RunDataRetention, runRetention.RunInputsRetention);
        }

        [Route("runRetention/delete/{activityId}")]
        [HttpPost]
        public async Task DeleteRunRetention(long activityId)
        {
            var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                GetUserId(), IsInternetRequest, "sk.PurgeActivityRuns",
                activityId);

            if (accessibleActivity == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden,
                    "Access check to delete run retention of activity failed")
                { MessageIsInternal = true };
            }

            await db.DeleteActivityRunRetentionAsync(activityId);
        }
        #endregion Schedules and retention

        [Route("options/{activityId}/{inputId}/{pickerIndex}")]
        [HttpPost]
        public async Task<ListItems<DbCellPickerValue>> OptionValues(
            long activityId, long inputId, CellPickerInput input, int pickerIndex)
        {
            long userId = GetUserId();
            // The input goes to PickerValuesActual unchanged, so the client must have set Filter,
            // Mode and Value itself; PickerValues below derives them instead.
            return await PickerValuesActual(
                this, db, extAppsConfig, userId, activityId, inputId, input, pickerIndex);
        }

        [Route("picker/{activityId}/{inputId}/{pickerIndex}")]
        [HttpPost]
        public async Task<ListItems<DbCellPickerValue>> PickerValues(
            long activityId, long inputId, CellPickerInput input, int pickerIndex)
        {
            long userId = GetUserId();

            // Convert to a form that can be dealt with in a uniform manner
            if (input.All)
            {
                input.Filter = "";
                input.Mode = "all";
                input.Value = "";
            }
            else if (!string.IsNullOrEmpty(input.First))
            {
                // A single inclusive selection is centered on that value; First = Last = "m" with
                // IncludeLast gives Filter "", Mode "both", Value "m".
                if (input.First == input.Last && input.IncludeLast)
                {
                    input.Filter = "";
                    input.Mode = "both";
                    input.Value = input.First ?? "";
                }
                else
                {
                    // With only First set, the typed text becomes the filter and First becomes the
                    // anchor for paging toward earlier values.
                    input.Filter = input.Value;
                    input.Mode = "prev";
                    input.Value = input.First;
                }
            }
            else if (!string.IsNullOrEmpty(input.Last))
            {
                // With only Last set, the typed text becomes the filter and Last becomes the
                // anchor for paging toward later values.
                input.Filter = input.Value;
                input.Mode = "next";
                input.Value = input.Last;
            }
            else
            {
                // With no anchor, the typed text is used both as the filter and, since Value is
                // kept, as the anchor for both directions.
                input.Filter = input.Value;
                input.Mode = "both";
            }

            return await PickerValuesActual(
                this, db, extAppsConfig, userId, activityId, inputId, input, pickerIndex);
        }

        internal static async Task<ListItems<DbCellPickerValue>> PickerValuesActual(
            ControllerBase controller, DbContext db, ExtAppsConfig extAppsConfig,
            long userId, long activityId, long inputId, CellPickerInput input, int pickerIndex)
        {
            // Check for access based on link id or activity id
            if (input.LinkId != null)
            {
                var link = await db.GetActivityLinkWithAccessCheckAsync(
                    userId, controller.IsInternetRequest,
                    "sk.RunActivityLink", input.LinkId.Value);

                // A link grants access only to the activity it points to; a link to a different
                // activity fails like a missing link.
                if (link == null || link.LinkedActivityId != activityId)
                {
                    throw new ApiException(HttpStatusCode.Forbidden,
                        "Access check failed to run activity from link")
                    { MessageIsInternal = true };
                }
            }
            else
            {
                var accessibleActivity = await db.GetActivityByIdWithAccessCheckAsync(
                    userId, controller.IsInternetRequest, "sk.RunActivity", activityId);

                if (accessibleActivity == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check failed to run activity")
                    { MessageIsInternal = true };
                }
            }

            var activityInfo = await db.GetActivityDetailsAsync(activityId);
            if (activityInfo == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Activity Id is not valid");
            }

            // inputId must name one of the activity's own inputs, so ids from another activity are
            // rejected.
            var activityInput = activityInfo.Inputs.FirstOrDefault(i => i.Id == inputId);
            if (activityInput == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Activity Id is not valid");
            }

            // The input's Info JSON lists its pickers, and pickerIndex selects one; an entry that
            // is not a JSON object becomes null through the as cast.
            var inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(activityInput.Info);
            JObject pickerJson = inputInfo.Pickers[pickerIndex] as JObject;

            var dbPicker = pickerJson.ToObject<DbCellPickerInfo>();

            // A picker with a Table is a database picker, or an external-application picker when
            // the activity is an external program and Schema is "extapp:".
            if (!string.IsNullOrEmpty(dbPicker.Table))
            {
                if (activityInfo.Type == ActivityType.ExternalProgram && dbPicker.Schema == "extapp:")
                {
                    // This is really an external application reference.
                    string appName = activityInfo.ProcedureName;
                    // The application is looked up by the activity's ProcedureName in the
                    // configured external apps.
                    if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
                    {
                        throw new ApiException(HttpStatusCode.InternalServerError,
                            $"The application implementing {activityInfo.Schema}.{activityInfo.Name} with id {activityInfo.UniqueId} is not configured");
                    }

                    HttpClient httpClient = ApiRunController.GetHttpClient(appName, appInfo);

                    // Dots in Table become path segments: Table "sales.regions" posts to
                    // options/sales/regions, relative to the client's base address.
                    var request = new HttpRequestMessage
                    {
                        RequestUri = new Uri("options/" + dbPicker.Table.Replace(".", "/"), UriKind.Relative),
                        Method = new HttpMethod("POST"),
                    };
                    ApiRunController.SetUserHeaders(request, db);

                    var requestInput = new Dictionary<string, object>();
                    if (!string.IsNullOrEmpty(input.Filter))
                    {
                        requestInput["filter"] = input.Filter;
                    }
                    requestInput["mode"] = input.Mode;
                    // Each other input value arrives as JSON text and is parsed so the application
                    // receives structured values; empty strings are sent as null.
                    requestInput["inputs"] = input.OtherInputValues.ToDictionary(p => p.Key, p =>
                        string.IsNullOrEmpty(p.Value) ? null : JsonConvert.DeserializeObject(p.Value));

                    // Outside "all" mode at most 20 values are requested; "all" sends no count.
                    bool all = input.Mode == "all";
                    if (!all)
                    {
                        requestInput["count"] = 20;
                    }

                    request.Content = new StringContent(
                        JsonConvert.SerializeObject(requestInput), Encoding.UTF8, "application/json");

                    var response = await httpClient.SendAsync(request);
                    if (response.IsSuccessStatusCode)
                    {
                        var values = JsonConvert.DeserializeObject<string[]>(await response.Content.ReadAsStringAsync()) ?? Array.Empty<string>();
                        // In "all" mode both flags are false. With no anchor, hasNext is true when
                        // a full 20 values came back. With an anchor, a direction is full when at
                        // least 20 values sort ordinally on that side of it, the anchor included;
                        // anchor "m" in "next" mode with 20 values ≥ "m" sets hasNext, while
                        // hasPrev keeps its initial true.
                        bool hasPrev = true, hasNext = true;
                        if (all)
                            hasPrev = hasNext = false;
                        else if (string.IsNullOrEmpty(input.Value))
                        {
                            hasPrev = false;
                            hasNext = values.Length >= 20;
                        }
                        else
                        {
                            if (input.Mode == "both" || input.Mode == "next")
                            {
                                hasNext = values.Count(o =>
                                    StringComparer.Ordinal.Compare(o, input.Value) >= 0) >= 20;
                            }
                            if (input.Mode == "both" || input.Mode == "prev")
                            {
                                hasPrev = values.Count(o =>
                                    StringComparer.Ordinal.Compare(o, input.Value) <= 0) >= 20;
                            }
                        }
                        return WrapInList(values.Select(o => new DbCellPickerValue { Value = o }), hasNext, hasPrev);
                    }
                    var error = $"Error encountered in making a request to {request.RequestUri}";
                    // Reading the error body is best effort; if that fails, the
                    // InternalServerError below carries only the request URI.
                    try
                    {
                        error += "\n" + await response.Content.ReadAsStringAsync();
                    }
                    catch
                    {
                    }

                    throw new ApiException(HttpStatusCode.InternalServerError, error)
                    { MessageIsInternal = true };
                }

                // A picker with a Table and no external-application marker is served from a
                // database query.
                return await DbPickerValues(controller, db, dbPicker, userId, input);
            }

            // A picker without a Table must name a picker definition.
            var pickerDefinitionRef = pickerJson.ToObject<PickerDefinitionRef>();
            string definitionName = pickerDefinitionRef.DefinitionName;
            if (!string.IsNullOrEmpty(definitionName))
            {
                // A name starting with "@" is indirect: it is a key into OtherInputValues, whose
                // JSON string value becomes the definition name; "@kind" mapped to "\"regions\""
                // gives regions.
                if (definitionName.StartsWith("@"))
                {
                    string v = null;
                    if (input.OtherInputValues?.TryGetValue(definitionName, out v) == true)
                    {
                        definitionName = JsonConvert.DeserializeObject<string>(v);
                    }
                    else
                    {
                        throw new ApiException(HttpStatusCode.BadRequest,
                            "definitionName not found in OtherInputValues") { MessageIsInternal = true };
                    }
                }

                // Definitions are looked up within the schema of the activity itself.
                var pickerDefinition = await db.GetPickerDefinitionAsync(activityInfo.Schema, definitionName);
                if (pickerDefinition == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest,
                        "Picker definition not found for " + definitionName) { MessageIsInternal = true };
                }

                // Without a column name, the definition itself is handed back by throwing an
                // ApiException with status OK and the definition as Content, which ends the method
                // here.
                if (string.IsNullOrEmpty(input.ColumnName))
                {
                    throw new ApiException(HttpStatusCode.OK, "")
                    {
                        Content = pickerDefinition
                    };
                }

                // Only condition definitions are resolved further; any other type reaches the
                // "DefinitionName is blank" exception at the end.
                if (pickerDefinition.Type == PickerDefinitionType.Condition)
                {
                    var pickerInfo = JsonConvert.DeserializeObject<ConditionPickerInfo>(pickerDefinition.Definition);
                    var columnInfo = pickerInfo.Columns.FirstOrDefault(c => c.Name == input.ColumnName);
                    if (columnInfo == null)
                    {
                        throw new ApiException(HttpStatusCode.BadRequest,
                            "ConditionPickerInfo does not have column for " + input.ColumnName)
                        { MessageIsInternal = true };
                    }

                    // Each column of a condition definition has its own picker, which decides
                    // where the values come from.
                    switch (columnInfo.PickerType)
                    {
                        case PickerDefinitionType.None:
                            // User typed-in values
                            return WrapInList(new DbCellPickerValue[0], false, false);

                        case PickerDefinitionType.List:
                            // Predefined list
                            return WrapInList(
                                JsonConvert.DeserializeObject<ListCellPickerInfo>(columnInfo.Picker).List,
                                false, false);

                        // The column's database picker replaces the one read from the input, then
                        // the same query path is used.
                        case PickerDefinitionType.Database:
                            dbPicker = JsonConvert.DeserializeObject<DbCellPickerInfo>(columnInfo.Picker);
                            return await DbPickerValues(controller, db, dbPicker, userId, input);

                        // A condition column cannot nest another condition picker, and unknown
                        // types are rejected too.
                        case PickerDefinitionType.Condition:
                        default:
                            throw new ApiException(HttpStatusCode.BadRequest, "Invalid picker type")
                            { MessageIsInternal = true };
                    }
                }
            }

            throw new ApiException(HttpStatusCode.BadRequest, "DefinitionName is blank")
            { MessageIsInternal = true };
        }

        static async Task<ListItems<DbCellPickerValue>> DbPickerValues(
            ControllerBase controller, DbContext db, DbCellPickerInfo dbPicker, long userId, CellPickerInput input)
        {
            // Each direction asks for 21 values, one more than a page of 20; getting all 21 in a
            // direction shows that more values lie beyond it.
            int count = 21; // get one more than required
            string value = input?.Value;
            ScopedDbConnection dbc = null;
            var dialect = db.Dialect;
            var connection = db.Connection;

            // A named connection other than "Application" (compared with StringUtils.EqualsI)
            // replaces the application's own dialect and connection; an empty name keeps them.
            if (!String.IsNullOrEmpty(dbPicker.ConnectionName) &&
                !StringUtils.EqualsI(dbPicker.ConnectionName, "Application"))
            {
                var cs = ConfigurationManager.ConnectionStrings[dbPicker.ConnectionName];
                if (cs == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest,
                        "Specified connection name " + dbPicker.ConnectionName + " has not been configured")
                    { MessageIsInternal = true };
                }

                // The scoped connection made from the configured entry brings its own dialect, so
                // the query is built for that database.
                dbc = cs.Create();
                dialect = dbc.Dialect;
                connection = dbc.Connection;
            }

            List<DbCellPickerValue> values;
            try
            {
                values = await DbContext.GetPickerValuesAsync(
                    dialect, connection, dbPicker, count,
                    value ?? "", input?.Filter ?? "", input?.Mode ?? "both",
                    userId, input?.OtherInputValues);
            }
            finally
            {
                // Only a connection opened here is disposed, even when the query throws; the
                // application connection stays with db.
                dbc?.Dispose();
            }

            // Direction -1 marks values before the anchor and 1 marks values after it.
            int prevCount = values.Count(v => v.Direction == -1);
            int nextCount = values.Count(v => v.Direction == 1);
            bool hasPrev = prevCount == count; // Was able to get count number of less than value
            bool hasNext = nextCount == count; // Was able to get count number of greater than value

            // Remove extra value retrieved
            if (hasNext)
            {
                // The extra later value is taken to be last and the extra earlier value first;
                // with prevCount 21 and nextCount 5, only index 0 is removed, leaving 20 earlier
                // and 5 later values.
                values.RemoveAt(values.Count - 1);
            }
            if (hasPrev)
            {
                values.RemoveAt(0);
            }

            return WrapInList(values, hasNext, hasPrev);
        }

        [Route("provideinput")]
        [HttpPost]
        public async Task ProvideInput(PromptInput input)
        {
            long userId = GetUserId();

            // The run is loaded first because the access check below works on the run, not on an
            // activity id.
            var activityRun = await db.GetActivityRunAsync(input.ActivityRunId.Value);
            if (activityRun == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }

            if (!await HasAccessToActivityRunAsync(
                userId, activityRun, "sk.RunActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to provide input to activity run failed")
                { MessageIsInternal = true };
            }

            // The prompt answer goes to the runners, which pass it to the waiting run.
            await runners.ProvideInputAsync(this.db, input);
        }

        [Route("retryemails/{runId}")]
        [HttpPost]
        public async Task RetryEmails(long runId)
        {
            var activityRun = await db.GetActivityRunAsync(runId);
            if (activityRun == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }

            if (!await HasAccessToActivityRunAsync(
                GetUserId(), activityRun, "sk.RunActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to retry emails of activity run failed")
                { MessageIsInternal = true };
            }

            // The transactional step is repeated until it commits; each failed attempt waits
            // between 500 and 2000 ms at random, so concurrent callers spread out.
            Random rnd = new Random();
            while (!await TryResetEmailRetryRecordsAsync(runId))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500 + rnd.NextDouble() * 1500));
            }
        }

        private async Task<bool> TryResetEmailRetryRecordsAsync(long runId)
        {
            // All reads and writes share one transaction that is committed only at the end;
            // returning false skips the commit.
            using (db.BeginTransaction())
            {
                // now is an OLE Automation date, counted in days as a double, and is passed to
                // each queue and record call below.
                double now = DateTime.UtcNow.ToOADate();

                // The latest pending retry record for the run, if any, is fetched here.
                var latestRetryRecord = await db.AcquireEmailRetryRecordByActivityRunIdAsync(runId);
                if (latestRetryRecord != null)
                {
                    // Clear queued and error emails in all other pending retry records
                    try
                    {
                        // Other records are matched against this one's run id, failed-attempt
                        // count and next attempt time. When the dialect classifies the error as
                        // PriorStateChanged, another writer changed the records, and false makes
                        // the caller retry.
                        await db.DeleteAllOtherEmailRetryRecordsAsync(latestRetryRecord.ActivityRunId,
                            latestRetryRecord.FailedAttempts, latestRetryRecord.NextAttemptTime);
                    }
                    catch (Exception e)
                        when (db.Dialect.ClassifyException(e) == SqlErrorType.PriorStateChanged)
                    {
                        return false;
                    }

                    // The run's failed emails are queued again, and the count of requeued emails
                    // decides what happens to the retry record.
                    int retriedCount = await db.QueueFailedEmailsAsync(runId, now);
                    if (retriedCount > 0)
                    {
                        // When emails were requeued, the record is updated, keyed by its old
                        // attempt count and next attempt time, with now passed in; when none were,
                        // the record is deleted.
                        await db.UpdateEmailRetryRecordAsync(latestRetryRecord.ActivityRunId,
                            latestRetryRecord.FailedAttempts, 1, latestRetryRecord.NextAttemptTime, now, 1);
                    }
                    else
                    {
                        await db.DeleteEmailRetryRecordAsync(latestRetryRecord.ActivityRunId,
                            latestRetryRecord.FailedAttempts, latestRetryRecord.NextAttemptTime);
                    }
                }
                else
                {
                    // With no retry record, a new one is inserted only if at least one email was
                    // requeued.
                    int retriedCount = await db.QueueFailedEmailsAsync(runId, now);
                    if (retriedCount > 0)
                    {
                        await db.InsertEmailRetryRecordAsync(runId, 1, now, 1);
                    }
                }

                db.Transaction.Commit();
                return true;
            }
        }

        [Route("abortemails/{runId}")]
        [HttpPost]
        public async Task AbortEmails(long runId)
        {
            var activityRun = await db.GetActivityRunAsync(runId);
            if (activityRun == null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid id");
            }

            if (!await HasAccessToActivityRunAsync(
                GetUserId(), activityRun, "sk.RunActivity"))
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to abort emails of activity run failed")
                { MessageIsInternal = true };
            }

            // Aborting uses the same retry loop and random 500 to 2000 ms pause as RetryEmails.
            Random rnd = new Random();
            while (!await TryAbortEmailsAsync(runId))
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500 + rnd.NextDouble() * 1500));
            }
        }

        private async Task<bool> TryAbortEmailsAsync(long runId)
        {
            using (db.BeginTransaction())
            {
                var latestRetryRecord = await db.AcquireEmailRetryRecordByActivityRunIdAsync(runId);
                if (latestRetryRecord != null)
                {
                    // Clear queued and error emails in all other pending retry records
                    try
                    {
                        // Unlike the retry path, this call passes 0 and 0 instead of the record's
                        // attempt count and next attempt time.
                        await db.DeleteAllOtherEmailRetryRecordsAsync(latestRetryRecord.ActivityRunId, 0, 0);
                    }
                    catch (Exception e)
                        when (db.Dialect.ClassifyException(e) == SqlErrorType.PriorStateChanged)
                    {
                        return false;
                    }
                }

                // We anyway clear the queued emails now, even if it did not have a retry record
                await db.UpdateSentEmailsStatusAndErrorMessageAsync(
                    runId, SentEmailStatus.Error.ToString(), "Aborted by user");

                db.Transaction.Commit();
                return true;
            }
        }

        /// <summary>
        /// Update mode needs a stream that can be read, written and sought; any failure opening the
        /// archive becomes a BadRequest, and the original exception is not passed on.
        /// </summary>
        internal static ZipArchive OpenExisting(Stream stream)
        {
            try
            {
                return new ZipArchive(stream, ZipArchiveMode.Update);
            }
            catch
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Could not read uploaded activity file.");
            }
        }
    }
}
