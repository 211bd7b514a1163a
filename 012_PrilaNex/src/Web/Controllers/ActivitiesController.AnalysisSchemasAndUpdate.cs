/*
 * Provides HTTP endpoints that create and save analysis activities, list and create activity
 * schemas, and update an activity's metadata or design. CreateAnalysis and SaveAnalysis follow the
 * same path. Each screens the text fields and checks edit access for an existing id, or create
 * access on the schema for a new one. Each then writes JSON files into a per-request temp folder,
 * zips it, and stores the zip as a new activity or as a new version of the existing one. The temp
 * files are deleted in a finally block. CreateAnalysis also builds a condition picker from the
 * data source and saves table, picker, activity and table view in one transaction, while
 * SaveAnalysis resolves dependencies among computed columns before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web.Http;

using MailKit.Net.Smtp;

using MimeKit;

using Newtonsoft.Json;

using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;

namespace PrilaNex.Web.Controllers
{
    public partial class ActivitiesController : DbController
    {
        /// <summary>
        /// Builds the condition picker JSON from base columns first, then linked columns in table
        /// order, keeping only columns whose PickerType is not None; with no such column the result
        /// has an empty Columns array.
        /// </summary>
        private static string MakeConditionPickerForAnalysis(TableViewInfo tableViewInfo)
        {
            List<TableColumnInfo> allColumns = new List<TableColumnInfo>();
            allColumns.AddRange(tableViewInfo.BaseColumns.Where(c => c.PickerType != PickerDefinitionType.None));
            allColumns.AddRange(from t in tableViewInfo.LinkedTables
                                from c in t.LinkedColumns
                                where c.PickerType != PickerDefinitionType.None
                                select c);

            // clone
            var strConditionColumns = JsonConvert.SerializeObject(allColumns);
            // The JSON round trip yields new column objects, so the renaming below leaves the
            // columns in tableViewInfo untouched for the later AnalysisSourceRearrangement call.
            allColumns = JsonConvert.DeserializeObject<List<TableColumnInfo>>(strConditionColumns);

            // Only the copies get Name replaced by UniqueName, so the stored picker definition
            // refers to columns by their unique names.
            foreach (var c in allColumns)
            {
                // unique name can be used only in linking , not in picker columns definition...
                // picker also name cannot be unique as they do not use validated fields (which ends with number), and do not use unique name...
                c.Name = c.UniqueName;
            }
            var conditionPickerDefinition = new ConditionPickerInfo() { Columns = allColumns.ToArray() };
            return JsonConvert.SerializeObject(conditionPickerDefinition);
        }

        /// <summary>
        /// Creates an analysis when Id is 0, or a new version of the existing analysis otherwise,
        /// and returns it as an AnalysisActivity carrying the rearranged data source and the
        /// caller's edit flag.
        /// </summary>
        [Route("create/analysis"), HttpPost]
        public async Task<AnalysisActivity> CreateAnalysis(AnalysisActivity analysis)
        {
            long userId = GetUserId();

            // Name, description, group and function are screened before any access lookup; a hit
            // is answered with 400.
            if (inputValidation.DetectMaliciousInputs(analysis.Name, analysis.Description,
                analysis.Group, analysis.Function))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            Activity existingActivity = null;
            if (analysis.Id != 0)
            {
                // An existing id must be reachable with the sk.EditActivity permission for this
                // user and request origin; a null result becomes 403 with an internal message.
                existingActivity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", analysis.Id);
                if (existingActivity == null)
                {
                    throw
                        new ApiException(System.Net.HttpStatusCode.Forbidden,
                            "Access check to modify activity failed")
                        { MessageIsInternal = true };
                }
                // For an update the schema comes from the stored record, so a schema sent by the
                // client is ignored and the create-access check below is skipped.
                analysis.Schema = existingActivity.Schema;
            }

            if (analysis.Id == 0)
            {
                // A new activity needs a schema and create-activity access on it: a null or empty
                // schema gives 400, no access gives 403.
                if (string.IsNullOrEmpty(analysis.Schema))
                {
                    throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Schema must be provided");
                }

                // validate only for schema if its new activity
                if ((await db.GetSchemaWithCreateActivityAccessAsync(userId, IsInternetRequest, analysis.Schema)) == null)
                {
                    throw new ApiException(System.Net.HttpStatusCode.Forbidden,
                    "Access check to create activity failed")
                    { MessageIsInternal = true };
                }
            }

            TableViewInfo tableViewInfo = analysis.DataSource;
            TableViewInfo fullTableInfo;
            try
            {
                // The validated full table info is kept for CreateTableAsync. Argument and
                // not-implemented errors carry client-facing messages and become 400; any other
                // exception becomes 500 with the original attached and an internal message.
                fullTableInfo = await ValidateTableInfo(db, dbConnections, tableViewInfo);
            }
            catch (ArgumentException e)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, e.Message);
            }
            catch (NotImplementedException e)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, e.Message);
            }
            catch (Exception e)
            {
                throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Error during validation of TableViewInfo", e)
                { MessageIsInternal = true };
            }

            // The picker is built from the data source as sent, before it is rearranged.
            string pickerDefn = MakeConditionPickerForAnalysis(tableViewInfo);

            string newDataSourceJSon = null;
            TableViewInfo fixedTableViewInfo = new TableViewInfo();
            // AnalysisSourceRearrangement fills fixedTableViewInfo and returns an error text; only
            // an empty string means success, any other text is returned as 400. The JSON is
            // serialized first but used only once this check passes.
            string message = TableViewInfo.AnalysisSourceRearrangement(tableViewInfo, fixedTableViewInfo);
            newDataSourceJSon = JsonConvert.SerializeObject(fixedTableViewInfo);
            if (message != "")
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, message);
            }


            // Save Files related to activity
            string tempActivityDir = Path.Combine(Path.Combine(ContentRootPath, "App_Data", "temp"),
                Guid.NewGuid().ToString("N"));

            // Each request gets its own folder under App_Data/temp named by a GUID in "N" format
            // (32 hex digits, no dashes), with the zip beside it under the same name plus ".zip",
            // so concurrent requests do not share files.
            string zipPath = tempActivityDir + ".zip";
            Directory.CreateDirectory(tempActivityDir);
            // Once the folder exists, the finally block removes folder and zip however this block
            // ends, including through the ApiExceptions thrown inside it.
            try
            {
            using (var dataSourceFile =
                new StreamWriter(Path.Combine(tempActivityDir, "AnalysisDataSource.json")))
            {
                // The zip carries the rearranged data source, the same JSON later stored by
                // UpsertTableViewAsync.
                dataSourceFile.Write(newDataSourceJSon);
            }

            var activityInfo = new ActivityInfo();
            // SetActivityInfo fills the shared fields from the analysis and the temp folder;
            // inputs and output are assigned afterwards.
            SetActivityInfo(activityInfo, analysis, tempActivityDir);
            // A single fixed 1x1 input named "Input" whose picker refers by name to the condition
            // picker saved under analysis.Name below. The per-cell arrays have length 1 to match
            // Width times Height, with specification, SQL name and display format left null.
            activityInfo.InputInfos = new[]
            {
                new ActivityInputInfo
                {
                    Blanks = new[] { false },
                    CellUsages = new[] { CellValueUsage.ValueType },
                    Height = 1,
                    Width = 1,
                    Pickers = new object[] { new PickerDefinitionRef() { DefinitionName = analysis.Name } },
                    Name = "Input",
                    RangeType = RangeType.Fixed,
                    Specifications = new ActivityInputSpecification[1],
                    SqlNames = new string[1],
                    DisplayFormats = new string[1]
                }
            };
            // Output info must be set before hashing and serializing, since both include it and
            // the outputs list below reads OutputInfos[0].
            SetAnalysisActivityInfoOutput(activityInfo);
            // The hash is taken from the finished ActivityInfo and stored with the zip.
            var hash = activityInfo.CalculateSavedHash();

            using (var configFile = new StreamWriter(Path.Combine(tempActivityDir, "PrilaNexConfig.json")))
            {
                var json = JsonConvert.SerializeObject(activityInfo);
                configFile.Write(json);
            }

            // With includeBaseDirectory false the two JSON files sit at the zip root rather than
            // in a folder named by the GUID.
            System.IO.Compression.ZipFile.CreateFromDirectory(tempActivityDir, zipPath,
                System.IO.Compression.CompressionLevel.Optimal, false);

            // The input and output rows stored in the database carry the same info JSON as the
            // config file inside the zip.
            var inputs = new List<ActivityInput>();
            inputs.Add(new ActivityInput
            {
                Name = "Input",
                Info = JsonConvert.SerializeObject(activityInfo.InputInfos[0])
            });
            var outputs = new List<ActivityOutput>();
            outputs.Add(new ActivityOutput
            {
                Name = "Output",
                Info = JsonConvert.SerializeObject(activityInfo.OutputInfos[0])
            });
            var changeDescription = CreateNewChangeDescription();
            Activity savedActivity;
            try
            {
                // Table creation, picker update, activity row and table view share one
                // transaction; Commit is the last statement, so it is reached only when all four
                // calls succeed.
                using (db.BeginTransaction(false))
                {
                    await db.CreateTableAsync(fixedTableViewInfo, fullTableInfo);
                    // The picker is stored in the analysis schema under the analysis name, the
                    // name the input's PickerDefinitionRef points to.
                    await db.UpdatePickerDefinitionAsync(analysis.Schema, analysis.Name, PickerDefinitionType.Condition.ToString(),
                        pickerDefn);

                    // The zip is opened only after ZipFile has finished writing it, and the stream
                    // is closed before the finally block deletes the file.
                    using (var newActivityStream = File.OpenRead(zipPath))
                    {
                        // Id 0 creates a fresh activity with a new GUID as its unique id;
                        // otherwise a version is added under the existing activity's UniqueId, and
                        // only this path passes IsActive.
                        if (analysis.Id == 0)
                        {
                            savedActivity =
                            await db.CreateActivityAsync(analysis.Name, analysis.Description,
                            analysis.SingleRun, analysis.Group, analysis.Function,
                            analysis.Order, analysis.Type, hash, newActivityStream,
                            changeDescription, inputs, outputs, Guid.NewGuid(),
                            analysis.Schema, analysis.DisplayInfo, null,
                            DateTime.UtcNow.ToOADate(), userId);
                        }
                        else
                        {
                            savedActivity =
                            await db.CreateActivityVersionAsync(analysis.Name, analysis.Description,
                            analysis.SingleRun, analysis.IsActive, analysis.Group, analysis.Function,
                            analysis.Order, analysis.Type, hash, newActivityStream,
                            changeDescription, inputs, outputs, existingActivity.UniqueId,
                            analysis.DisplayInfo, null,
                            DateTime.UtcNow.ToOADate(), userId);
                        }
                    }

                    // The table view is keyed by the saved record's id; a null connection name is
                    // stored as an empty string.
                    await db.UpsertTableViewAsync(savedActivity.Id, fixedTableViewInfo.DbConnectionName ?? "", fixedTableViewInfo.Schema,
                        fixedTableViewInfo.Table, fixedTableViewInfo.OwnsTable, newDataSourceJSon);

                    db.Transaction.Commit();
                }
            }
            catch (DbContextException e)
            {
                // A unique constraint violation is reported as a duplicate name; any other
                // DbContextException is logged and reported as a generic 400. Exceptions of other
                // types pass through unchanged.
                if (e.ErrorCode == DbErrorCode.UniqueConstraintViolation)
                {
                    throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "An analysis with the specified name already exists");
                }
                PrilaNex.net.Logger.LogException(LogSeverity.Error, e, "Failed to save analysis");
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "Analysis could not be saved");
            }

            // The JSON round trip turns the saved Activity into an AnalysisActivity, carrying over
            // properties whose names match; DataSource is then set to the rearranged info.
            var saved = JsonConvert.DeserializeObject<AnalysisActivity>(
                JsonConvert.SerializeObject(savedActivity));

            saved.DataSource = fixedTableViewInfo;
            // Edit access is checked again on the stored id so HasAccessToEdit reflects
            // permissions after the save; the lookup result is used only for that flag.
            savedActivity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", saved.Id);
            saved.HasAccessToEdit = savedActivity != null;

            return saved;
            }
            finally
            {
                // The recursive delete removes the folder and both JSON files; the zip is a
                // sibling and needs its own delete.
                Directory.Delete(tempActivityDir, true);
                File.Delete(zipPath);
            }
        }

        /// <summary>
        /// Saves an analysis whose table definition comes from the client. The only database write
        /// is the activity itself, with no table creation, picker update or table view.
        /// </summary>
        [Route("save/analysis"), HttpPost]
        public async Task<SavedAnalysisActivity> SaveAnalysis(SavedAnalysisActivity analysis)
        {
            long userId = GetUserId();

            if (inputValidation.DetectMaliciousInputs(analysis.Name, analysis.Description,
                analysis.Group, analysis.Function))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            Activity existingActivity = null;
            if (analysis.Id != 0)
            {
                // Same access rule as in CreateAnalysis; the schema is used only for a new
                // activity, because the version call takes none.
                existingActivity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", analysis.Id);
                if (existingActivity == null)
                {
                    throw
                        new ApiException(System.Net.HttpStatusCode.Forbidden,
                            "Access check to modify activity failed")
                        { MessageIsInternal = true };
                }
            }

            if (analysis.Id == 0)
            {
                if (string.IsNullOrEmpty(analysis.Schema))
                {
                    throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Schema must be provided");
                }

                // validate only for schema if its new activity
                if ((await db.GetSchemaWithCreateActivityAccessAsync(userId, IsInternetRequest, analysis.Schema)) == null)
                {
                    throw new ApiException(System.Net.HttpStatusCode.Forbidden,
                    "Access check to create activity failed")
                    { MessageIsInternal = true };
                }
            }

            // Save Files related to activity
            var tempActivityPath = (Path.Combine(Path.Combine(ContentRootPath, "App_Data", "temp"),
                Guid.NewGuid().ToString("N")));
            var tempZipPath = tempActivityPath + ".zip";
            System.IO.Directory.CreateDirectory(tempActivityPath);
            try
            {

            // The table records the id of the activity it derives from.
            analysis.Table.SourceActivityId = analysis.SourceId;
            // check post save computed table columns- forcefully add used and required columns
            var updatedColumnList = new List<ComputedColumnInfo>();
            ComputedColumnInfo[] savedComputedColumns = analysis.Table.ComputedColumns;
            // With zero or one computed column the array is kept as sent; with two or more it is
            // rebuilt from the dependency check.
            if (savedComputedColumns.Length > 1)
            {
                // goodNames keys ColumnMeta by unique name and goodDisplays keys the same objects
                // by display name, so a dependency can be found by either; good receives columns
                // in the order CheckDependencies appends them.
                var goodNames = new Dictionary<string, ColumnMeta>();
                var goodDisplays = new Dictionary<string, ColumnMeta>();
                var good = new List<ColumnMeta>();
                string diagnostics = "";
                foreach (var c in savedComputedColumns)
                {
                    // A later column with an equal unique name or display name replaces the
                    // earlier entry in that dictionary.
                    var cm = goodNames[c.UniqueName] = new ColumnMeta(c.DisplayName, false);
                    cm.computedCol = c;
                    goodDisplays[c.DisplayName] = cm;
                }

                foreach (var c in savedComputedColumns)
                {
                    var cm = goodNames[c.UniqueName];
                    // A ColumnMeta marked done is skipped here, so a column already handled while
                    // resolving an earlier column's dependencies is not checked a second time.
                    if (cm != null && !cm.done)
                    {
                        // Diagnostic text is appended and the loop stops at the first non-empty
                        // result, which is then returned as 400.
                        diagnostics += cm.CheckDependencies(goodNames, goodDisplays, good);
                        if (diagnostics != "") break;
                    }
                }
                if (diagnostics != "")
                    throw new ApiException(System.Net.HttpStatusCode.BadRequest, diagnostics);

                // Entries in good without a computed column are skipped; the rest, in good's
                // order, become the table's computed columns.
                foreach (var cc in good)
                {
                    if (cc.computedCol == null) continue;
                    updatedColumnList.Add(cc.computedCol);
                }

                analysis.Table.ComputedColumns = updatedColumnList.ToArray();
            }
            using (var dataSourceFile =
                new StreamWriter(Path.Combine(tempActivityPath, "TableDefinition.json")))
            {
                // TableDefinition.json holds the table with its SourceActivityId and any rebuilt
                // computed column list.
                dataSourceFile.Write(JsonConvert.SerializeObject(analysis.Table));
            }

            var activityInfo = new ActivityInfo();
            SetActivityInfo(activityInfo, analysis, tempActivityPath);
            SetAnalysisActivityInfoOutput(activityInfo);
            // Inputs come from the client's input rows, each Info parsed as ActivityInputInfo;
            // inputs and output are both in place before hashing and writing the config.
            activityInfo.InputInfos = analysis.Inputs.Select(
                i => JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info)).ToArray();
            var hash = activityInfo.CalculateSavedHash();

            using (var configFile = new StreamWriter(Path.Combine(tempActivityPath, "PrilaNexConfig.json")))
            {
                var json = JsonConvert.SerializeObject(activityInfo);
                configFile.Write(json);
            }

            System.IO.Compression.ZipFile.CreateFromDirectory(tempActivityPath, tempZipPath,
                System.IO.Compression.CompressionLevel.Optimal, false);

            // Only the output row is built here; the input rows are passed to the database as
            // received.
            var outputs = new List<ActivityOutput>();
            outputs.Add(new ActivityOutput
            {
                Name = "Output",
                Info = JsonConvert.SerializeObject(activityInfo.OutputInfos[0])
            });
            var changeDescription = CreateNewChangeDescription();

            Activity savedActivity;
            try
            {
                using (var newActivityStream = File.OpenRead(tempZipPath))
                {
                    if (analysis.Id == 0)
                    {
                        savedActivity = await db.CreateActivityAsync(analysis.Name, analysis.Description,
                        analysis.SingleRun, analysis.Group, analysis.Function,
                        analysis.Order, analysis.Type, hash, newActivityStream,
                        changeDescription, analysis.Inputs, outputs, Guid.NewGuid(),
                        analysis.Schema, analysis.DisplayInfo, null,
                        DateTime.UtcNow.ToOADate(), userId);
                    }
                    else
                    {
                        savedActivity =
                        await db.CreateActivityVersionAsync(analysis.Name, analysis.Description,
                        analysis.SingleRun, analysis.IsActive, analysis.Group, analysis.Function,
                        analysis.Order, analysis.Type, hash, newActivityStream,
                        changeDescription, analysis.Inputs, outputs, existingActivity.UniqueId,
                        analysis.DisplayInfo, null,
                        DateTime.UtcNow.ToOADate(), userId);
                    }
                }
            }
            catch (DbContextException e)
            {
                // Same error mapping as in CreateAnalysis: duplicate name gives a specific 400,
                // other database errors are logged and give a generic 400.
                if (e.ErrorCode == DbErrorCode.UniqueConstraintViolation)
                {
                    throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "An analysis with the specified name already exists");
                }
                PrilaNex.net.Logger.LogException(LogSeverity.Error, e, "Failed to save analysis");
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "Analysis could not be saved");
            }

            // Table and SourceId are taken from the request, so the returned table includes any
            // rebuilt computed columns.
            var saved = JsonConvert.DeserializeObject<SavedAnalysisActivity>(
                JsonConvert.SerializeObject(savedActivity));

            saved.Table = analysis.Table;
            saved.SourceId = analysis.SourceId;
            // As in CreateAnalysis, edit access is rechecked after the save to set
            // HasAccessToEdit.
            savedActivity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", saved.Id);
            saved.HasAccessToEdit = savedActivity != null;

            return saved;
            }
            finally
            {
                Directory.Delete(tempActivityPath, true);
                File.Delete(tempZipPath);
            }
        }
        /// <summary>
        /// Lists the schemas in which the current user may create activities, wrapped as ListItems.
        /// </summary>
        [Route("create/allowedSchemas"), HttpGet]
        public async Task<ListItems<ActivitySchema>> AllowedSchemasForActivity()
        {
            var schemas = await db.GetSchemasWithCreateActivityAccessAsync(GetUserId(), IsInternetRequest);
            return WrapInList(schemas);
        }

        [Route("create/newSchema"), HttpPost]
        public async Task<ActivitySchema> NewSchemaForActivity(ActivitySchema sch)
        {
            // The sk.CreateActivitySchema permission is checked before the inputs are screened.
            if (!(await db.HasAccessAsync(GetUserId(), IsInternetRequest, "sk.CreateActivitySchema")))
                throw
                    new ApiException(System.Net.HttpStatusCode.Forbidden,
                        "Access check for creation of new schema failed")
                    { MessageIsInternal = true };

            if (inputValidation.DetectMaliciousInputs(sch.Name, sch.DisplayName))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            ActivitySchema newschema = await db.CreateActivitySchemaAsync(sch.Name, sch.DisplayName);
            // A null result from CreateActivitySchemaAsync is treated as a name clash and returned
            // as 400.
            if (newschema == null)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Schema already exists.");
            }

            return newschema;
        }

        /// <summary>
        /// Changes an activity's metadata in place rather than adding a version, after screening
        /// and length and character checks.
        /// </summary>
        [Route("update"), HttpPost]
        public async Task<Activity> Update(Activity activity)
        {
            // The four fields are joined with newlines and screened as one text.
            if (inputValidation.DetectMaliciousInputs(string.Join("\n", new[] {
                activity.Name, activity.Description, activity.Group, activity.Function})))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            // Limits are 200 characters for description and 30 for name, group and function; these
            // three must also not contain characters invalid in file names, so a name such as
            // "Q1/Q2" is rejected.
            if (activity.Description.Length > 200)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Description must be at most 200 characters");
            }
            if (activity.Name.Length > 30)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Name must be at most 30 characters");
            }

            if (activity.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Name must not contain special characters");
            }
            if (activity.Group.Length > 30)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Group must be at most 30 characters");
            }

            if (activity.Group.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Group must not contain special characters");
            }

            if (activity.Function.Length > 30)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Function must be at most 30 characters");
            }

            if (activity.Function.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest, "Function must not contain special characters");
            }

            // Access is checked after the field checks; a failure gives 403 with an internal
            // message.
            var existingActivity = await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.EditActivity", activity.Id);
            if (existingActivity == null)
                throw
                    new ApiException(System.Net.HttpStatusCode.Forbidden,
                        "Access check for modifying activity failed")
                    { MessageIsInternal = true };

            // The update is keyed by the stored activity's UniqueId rather than the id sent, and
            // Type is passed as its string form.
            return await db.UpdateActivityAsync(activity.Name, activity.Description, activity.SingleRun,
                activity.IsActive, activity.Group,
                activity.Function, activity.Order, activity.MemoryCost, activity.Type.ToString(),
                activity.ProcedureName, existingActivity.UniqueId, activity.DisplayInfo);
        }

        /// <summary>
        /// Replaces an activity's design with a display info string read from the request body,
        /// after checking edit access and then screening the string.
        /// </summary>
        [Route("design/{id}"), HttpPost]
        public async Task UpdateDesign(long id, [FromBody] string displayInfo)
        {
            if ((await db.GetActivityByIdWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.EditActivity", id)) == null)
                throw
                    new ApiException(System.Net.HttpStatusCode.Forbidden,
                        "Access check for modifying activity design failed")
                    { MessageIsInternal = true };

            if (inputValidation.DetectMaliciousInputs(displayInfo))
            {
                throw new ApiException(System.Net.HttpStatusCode.BadRequest,
                    "The values provided are disallowed by security policy");
            }

            await db.UpdateActivityDesignAsync(id, displayInfo);
        }
    }
}
