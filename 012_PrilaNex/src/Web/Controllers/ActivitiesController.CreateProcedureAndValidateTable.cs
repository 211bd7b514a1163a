/*
 * Creates or versions a stored-procedure activity, and validates table definitions.
 * CreateProcedure checks edit access for an existing id or create access in the schema for a new
 * one, then screens the text fields and validates the procedure info. It writes that info and a
 * generated config as JSON into a per-request temp folder, zips the folder and stores the zip as a
 * new activity or a new version, deleting the temp files afterwards. ValidateTableInfo checks
 * schema, table, column and picker references, assigns each column a dialect-specific database
 * type, and enforces primary-key and per-dialect index byte limits. SetActivityInfo copies
 * activity metadata and hashes the temp folder's files.
 */
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.Database;
using PrilaNex.net;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;

namespace PrilaNex.Web.Controllers
{

	/// <summary>
	/// Activities controller class.
	/// </summary>
	public partial class ActivitiesController : DbController
	{
		/// <summary>
		/// Create procedure.
		/// </summary>
		/// <param name="procedure">Procedure.</param>
		[Route("create/procedure")]
		[HttpPost]
		public async Task<ProcedureActivity> CreateProcedure(ProcedureActivity procedure)
		{


			// Get the userId from the auth token
			long userId = GetUserId();


			// A non-zero Id means a new version of an existing activity, so the caller must pass
			// the edit access check on that id.
			if(procedure.Id != 0)
			{
				var modifyActivityCheck = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", procedure.Id);
				if (modifyActivityCheck == null)
				{
					throw new ApiException(HttpStatusCode.Forbidden, "Access check to modify activity failed")
					{
						MessageIsInternal = true
					};
				}
				// The UniqueId is taken from the stored activity, overwriting whatever the request
				// supplied, so the version is attached to the activity the access check approved.
				procedure.UniqueId = modifyActivityCheck.UniqueId;
			}

			// Id 0 means a brand-new activity, which requires a schema and create rights in that
			// schema instead of edit rights.
			if(procedure.Id == 0)
			{
				if (string.IsNullOrEmpty(procedure.Schema))
				{
					throw new ApiException(HttpStatusCode.BadRequest, "Schema must be provided");
				}

				var accessToCreateInSchema = await db.GetSchemaWithCreateActivityAccessAsync(userId, IsInternetRequest, procedure.Schema);

				if (accessToCreateInSchema == null)
				{
					throw new ApiException(HttpStatusCode.Forbidden, "Access check to create activity failed")
					{
						MessageIsInternal = true
					};
				}

			}

			ProcInfo procedureInfo = procedure.ProcedureInfo;

			// Only Name, Description, Group and Function are screened here; the procedure info
			// itself is checked by ValidateProcedureInfo below.
			if (this.inputValidation.DetectMaliciousInputs(procedure.Name, procedure.Description, procedure.Group, procedure.Function))
			{
				throw new ApiException(HttpStatusCode.BadRequest, "The values provided are disallowed by security policy");

			}

			// Argument and not-implemented failures become 400 responses that carry their message
			// to the caller; any other exception becomes a 500 whose message is marked internal.
			try
			{
				ValidateProcedureInfo(procedureInfo);
			}
			catch (ArgumentException exn)
			{
				throw new ApiException(HttpStatusCode.BadRequest, exn.Message);
			}
			catch (NotImplementedException exn)
			{
				throw new ApiException(HttpStatusCode.BadRequest, exn.Message);
			}
			catch (Exception exn)
			{
				throw new ApiException(System.Net.HttpStatusCode.InternalServerError, "Error during validation of ProcInfo", exn)
				{
					MessageIsInternal = true
				};
			}

			// Each request gets its own folder named by a GUID in "N" format (32 hex digits, no
			// hyphens). The zip is placed beside the folder rather than inside it, so
			// CreateFromDirectory does not try to pack its own output.
			var tempRoot = Path.Combine(ControllerBase.ContentRootPath, "App_Data", "temp");
			var tempPath = Path.Combine(tempRoot, Guid.NewGuid().ToString("N"));
			var tempZipFile = tempPath + ".zip";
			// The folder is created before the try, so the finally block only runs once there is
			// something to delete.
			Directory.CreateDirectory(tempPath);
			try
			{

			// Save the procedure info to file
			using (StreamWriter sw = new StreamWriter(Path.Combine(tempPath, "ProcedureInfo.json")))
			{
				// Convert the procedure info to json
				sw.Write(Newtonsoft.Json.JsonConvert.SerializeObject(procedureInfo));
			}

			// Save the configuration settings to file
			var info = new ActivityInfo();
			// At this point only ProcedureInfo.json exists in the folder, so the file hashes cover
			// that file and not the config written afterwards.
			SetActivityInfo(info, procedure, tempPath);

			// Create an Activity Info for each input
			var objectsById = procedureInfo.Objects.ToDictionary(o => o.Id);
			// Each procedure input becomes a 1x1 single-range input over one cell, with every
			// per-cell array holding exactly one element. The cast fails unless ObjectRef is a
			// cell reference, and the lookup throws if the id is not among the objects.
			// ToDictionary above also throws on duplicate object ids.
			info.InputInfos = procedureInfo.Inputs.Select((ProcInput pi) => {
				var cell = (ProcCell)objectsById[((ProcCellRefExpr)pi.ObjectRef).ObjectId];
				return new ActivityInputInfo()
				{
					Blanks = new bool[] { false },
					CellUsages = new CellValueUsage[] { cell.ValueType.ToUsage() },
					Height = 1,
					Width = 1,
					Pickers = new object[] { null },
					Name = cell.Name,
					RangeType = RangeType.SingleRange,
					Specifications = new ActivityInputSpecification[] { default },
					SqlNames = new string[] { null },
					DisplayFormats = new string[] { null }
				};
			}).ToArray();

			// Create an Activity Info for each output
			info.OutputInfos = new ActivityOutputInfo[0];

			// Calculate the hash of the procedure
			var hash = info.CalculateSavedHash();

			// Save config info to file
			using (StreamWriter sw = new StreamWriter(Path.Combine(tempPath, "PrilaNexConfig.json")))
			{
				// Convert the config info to json
				sw.Write(Newtonsoft.Json.JsonConvert.SerializeObject(info));
			}

			// Zip the folder
			ZipFile.CreateFromDirectory(tempPath, tempZipFile, System.IO.Compression.CompressionLevel.Optimal, false);

			// Database input rows keep the name plus the full input info serialized as JSON.
			var inputs = new List<ActivityInput>();
			inputs.AddRange(info.InputInfos.Select(ii => new ActivityInput
			{
				Name = ii.Name,
				Info = JsonConvert.SerializeObject(ii)
			}));

			// Stays empty, matching the empty OutputInfos written into the config.
			var outputs = new List<ActivityOutput>();

			Activity dbActivity;

			var changeDescription = CreateNewChangeDescription();

			// Save the procedure
			try
			{
				// The zip stream is disposed when this using block ends, before the finally block
				// deletes the file.
				using (FileStream zipFileStream = File.OpenRead(tempZipFile))
				{
					if (procedure.Id == 0)
					{
						// A new activity gets a fresh Guid as its unique id and is created in the
						// requested schema. The timestamp is the current UTC time as an OLE
						// Automation date.
						dbActivity = await db.CreateActivityAsync(procedure.Name, procedure.Description, procedure.SingleRun, procedure.Group, procedure.Function, procedure.Order, procedure.Type, hash, zipFileStream, changeDescription, inputs, outputs, Guid.NewGuid(), procedure.Schema, procedure.DisplayInfo, null, DateTime.UtcNow.ToOADate(), userId);
					}
					else
					{
						// A version is keyed by the UniqueId copied from the access check and also
						// carries IsActive. No schema is passed, so the stored activity keeps its
						// own.
						dbActivity = await db.CreateActivityVersionAsync(procedure.Name, procedure.Description, procedure.SingleRun, procedure.IsActive, procedure.Group, procedure.Function, procedure.Order, procedure.Type, hash, zipFileStream, changeDescription, inputs, outputs, procedure.UniqueId, procedure.DisplayInfo, null, DateTime.UtcNow.ToOADate(), userId);
					}
				}
			}
			catch (DbContextException exn)
			{
				// A name clash is reported as a 400 with a specific message. Any other database
				// error is logged as major and reported with a generic message.
				if (exn.ErrorCode == DbErrorCode.EntityExists)
				{
					throw new ApiException(HttpStatusCode.BadRequest, "An activity with the specified name already exists");
				}
				else
				{
					Logger.LogException(LogSeverity.Major, exn, "Failed to save procedure");
					throw new ApiException(HttpStatusCode.BadRequest, "Procedure could not be saved");
				}
			}


			// Convert to json and back to ensure that the returned result does not contain this datastructure.
			ProcedureActivity result = JsonConvert.DeserializeObject<ProcedureActivity>(JsonConvert.SerializeObject(dbActivity));
			// The serialize/deserialize round trip yields a ProcedureActivity without procedure
			// info, so the validated info is attached here.
			result.ProcedureInfo = procedureInfo;

			// A second access check on the saved id decides HasAccessToEdit; a null result means
			// false.
			var fullActivity = await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.EditActivity", result.Id);
			result.HasAccessToEdit = fullActivity != null;


			return result;
			}
			finally
			{
				// Runs on success and on every exception after the folder was created. File.Delete
				// does not throw if the zip was never written.
				Directory.Delete(tempPath, true);
				File.Delete(tempZipFile);
			}
		}

		/// <summary>
		/// Returns the existing table's info, or null when the table is still to be created. Sets
		/// DbType on each column of info as a side effect. Failures surface as ArgumentException,
		/// or NotImplementedException for unsupported usages and defaults.
		/// </summary>
		private static async Task<TableViewInfo> ValidateTableInfo(DbContext db, DbConnectionsConfig dbConnections, TableViewInfo info)
		{
				

			// Validate the schema
			var schemas = await db.GetDatabaseSchemasAsync();
			// The schema must already exist; tables are never created in a new schema.
			if (!schemas.Contains(info.Schema))
			{
				throw new ArgumentException("Schema does not exist");
			}

			TableViewInfo existing = null;

			// Validate the table
			var tables = db.GetTables(info.Schema);
			if (tables.Contains(info.Table))
			{
				// For an existing table, the current definition is loaded so new and changed
				// columns can be told apart below.
				existing = await TableViewsController.GetTableViewInfo(db, info.Schema, info.Table, info.DbConnectionName, dbConnections.DbConnections);
			}
			else
			{
				// A missing table is acceptable only when the definition owns the table, and then
				// its name and columns must pass the checks that follow.
				if (!info.OwnsTable) throw new ArgumentException("Table does not exist");

				if (!identifierRegex.IsMatch(info.Table))
				{
					throw new ArgumentException("Table name must not have any special characters");
				}

				// For example, "Sales" (5 characters) passes and "Sale" (4) is rejected.
				if (info.Table.Length < 5)
				{
					throw new ArgumentException("Table name must be atleast 5 characters long");
				}

				if (info.BaseColumns == null)
				{
					throw new ArgumentException("Columns must be specified");
				}

				if (info.BaseColumns.Any(c => string.IsNullOrEmpty(c.Name)))
				{
					throw new ArgumentException("Every columns must have a name");
				}
			}

			// Validate uniqueness of columns
			var tableColumnComparer = new DelegateEqualityComparer<TableColumnInfo, string>(c => c.Name);
			// Duplicates are found by name through the comparer. For columns A, B, A, Distinct
			// yields 2 against a length of 3, so this throws.
			if (info.BaseColumns.Distinct(tableColumnComparer).Count() != info.BaseColumns.Length)
			{
				throw new ArgumentException("Column names must be unique");
			}

			

			// get existing columns in a dictionary, so we can match column info
			var existingColsMap = existing == null
				? new Dictionary<string, TableColumnInfo>()
				: existing.BaseColumns.ToDictionary(c => c.Name);

			// The cached columns that we will load below. KVC = Schema.Table -> ColumnName[]
			var cachedCols = new Dictionary<(string, string), string[]>();
			// The cache is seeded with the columns being defined, so a picker that refers to this
			// same table resolves without a database query, even when the table does not exist
			// yet.
			cachedCols[(info.Schema, info.Table)] = info.BaseColumns.Select(c => c.Name).ToArray();

			// Validate column names, check for autoinc
			var dialect = db.Dialect;
			int autoIncColumns = 0;
			//track column sizes so we can assure we're not over the byte length limit
			//for that reason we'll track columns sizes on a per-index basis
			var columnSizeTracker = new Dictionary<string, int>();
			// Only columns that are not already in the existing table are checked against the
			// identifier pattern; columns already present are left as they are.
			foreach (var col in info.BaseColumns.Except(existing?.BaseColumns ?? new TableColumnInfo[0], tableColumnComparer))
			{
				if (!identifierRegex.IsMatch(col.Name))
				{
					throw new ArgumentException("Column name " + col.Name + " must not have special characters");
				}
			}

			foreach (var col in info.BaseColumns)
			{
				if (col.PickerType == PickerDefinitionType.DbCellPicker)
				{
					// The picker definition is stored as JSON in the column's Picker field.
					var pickerInfo = JsonConvert.DeserializeObject<DbCellPickerInfo>(col.Picker);
					if (!schemas.Contains(pickerInfo.Schema))
					{
						throw new ArgumentException($"Column {col.Name} has a database picker with a schema that does not exist");
					}

					// A picker may name the table being defined even when it does not exist yet;
					// any other table must already be in its schema.
					var pickerTables = pickerInfo.Schema == info.Schema ? tables : db.GetTables(pickerInfo.Schema);
					if (!(pickerInfo.Schema == info.Schema && pickerInfo.Table == info.Table) && !pickerTables.Contains(pickerInfo.Table))
					{
						throw new ArgumentException($"Column {col.Name} has a database picker with a table that does not exist");
					}

					// Column lists are fetched once per schema/table pair and reused by later
					// pickers.
					if (!cachedCols.TryGetValue((pickerInfo.Schema, pickerInfo.Table), out var cols))
					{
						cachedCols[(pickerInfo.Schema, pickerInfo.Table)] = cols = db.GetColumns(pickerInfo.Schema, pickerInfo.Table).Select(ci => ci.column_name).ToArray();
					}
					if (!cols.Contains(pickerInfo.Column))
					{
						throw new ArgumentException($"Column {col.Name} has a database picker with a column that does not exist");
					}
				}

				existingColsMap.TryGetValue(col.Name, out var existingCol);
				// True only when a default is given and it differs from the stored column's
				// default. For a new column existingCol is null, so any non-null default counts.
				// Unchanged defaults skip the parse checks below.
				var updatesDefaultVal = col.DefaultValue != null && existingCol?.DefaultValue != col.DefaultValue;
				switch (col.Usage)
				{
					// Dates are stored as doubles, counted as 8 bytes toward index size.
					case TableColumnType.Date:
						col.DbType = dialect.ColumnType<double>();
						columnSizeTracker[col.Name] = 8;
						if (updatesDefaultVal)
						{
							throw new NotImplementedException("Default value for dates is not yet implemented");
						}
						break;
					case TableColumnType.Boolean:
						col.DbType = dialect.ColumnType<bool>();
						columnSizeTracker[col.Name] = 1;
						// A changed boolean default must match "true" or "false" through EqualsI.
						if (updatesDefaultVal && !col.DefaultValue.EqualsI("true") && !col.DefaultValue.EqualsI("false"))
						{
							throw new ArgumentException("Default value for booleans must be true or false");
						}
						break;
					case TableColumnType.Double:
						col.DbType = dialect.ColumnType<double>();
						columnSizeTracker[col.Name] = 8;
						if (updatesDefaultVal && !double.TryParse(col.DefaultValue, out _))
						{
							throw new ArgumentException($"Default value {col.DefaultValue} could not be parsed as a number");
						}
						break;
					case TableColumnType.String:
						// A string's byte size starts at its declared length, or 0 when no length
						// is given.
						columnSizeTracker[col.Name] = col.Length ?? 0;
						if (col.IsAscii == true)
						{
							col.DbType = col.CaseSensitive != true ? dialect.ColumnType<AStringCI>(col.Length ?? 0) : dialect.ColumnType<AStringCS>(col.Length ?? 0);
						}
						else
						{
							col.DbType = col.CaseSensitive != true ? dialect.ColumnType<UStringCI>(col.Length ?? 0) : dialect.ColumnType<UStringCS>(col.Length ?? 0);
							//since we don't have access to the length of the string in characters, use the max number of bytes per encoding...
							if (dialect == SqlServerDialect.Instance)
							{
								// For SQL Server Unicode columns the length is doubled. For
								// example, Length 300 counts as 600 bytes.
								columnSizeTracker[col.Name] *= 2;
							}
						}

						break;
					case TableColumnType.Int:
						col.DbType = dialect.ColumnType<int>();
						columnSizeTracker[col.Name] = 4;
						if (updatesDefaultVal && !int.TryParse(col.DefaultValue, out _))
						{
							throw new ArgumentException($"Default value {col.DefaultValue} could not be parsed as an integer");
						}
						break;
					case TableColumnType.Int64:
						col.DbType = dialect.ColumnType<Int64>();
						columnSizeTracker[col.Name] = 8;
						if (updatesDefaultVal && !Int64.TryParse(col.DefaultValue, out _))
						{
							throw new ArgumentException($"Default value {col.DefaultValue} could not be parsed as a 64 bit integer");
						}
						break;


					case TableColumnType.AutoIncrement:
						// The counter spans the whole loop, so a second AutoIncrement column
						// throws.
						if (++autoIncColumns > 1)
						{
							throw new ArgumentException("There can be at most one AutoIncrement column in a table");
						}
						col.DbType = dialect.ColumnTypeAutoIncrement();
						columnSizeTracker[col.Name] = 8;
						if (updatesDefaultVal && !double.TryParse(col.DefaultValue, out _))
						{
							throw new ArgumentException($"AutoIncrement columns cannot have default values");
						}
						if (col.Nullable)
						{
							throw new ArgumentException($"AutoIncrement columns cannot be nullable");
						}
						break;
					case TableColumnType.Time:
						col.DbType = dialect.ColumnType<double>();
						columnSizeTracker[col.Name] = 8;
						if (updatesDefaultVal)
						{
							throw new NotImplementedException("Default value for time is not yet implemented");
						}
						break;

					// DateTime columns get no default-value check.
					case TableColumnType.DateTime:
						col.DbType = dialect.ColumnType<DateTime>();
						columnSizeTracker[col.Name] = 8;
						break;

					// Any usage not listed here throws, so every column that survives the loop has
					// an entry in columnSizeTracker.
					default:
						throw new NotImplementedException($"Unsupported type: {col.Usage}");
				}

				// A non-nullable column cannot be added to an existing table without a default value for the existing rows.
				if (existingCol == null && existing != null && !col.Nullable && col.DefaultValue == null)
				{
					// existing != null with no existingCol means the column is being added to a
					// table that already holds rows.
					throw new ArgumentException($"Column {col.Name} cannot be added because it is neither nullable nor has a default value");
				}
			}

			// Validate columns in index
			if ((info.Indexes == null || info.Indexes.Length == 0) && existing == null)
			{
				// A new table needs at least one index. An existing table may omit Indexes
				// entirely, which skips all index checks.
				throw new ArgumentException("A table must have a primary key defined");
			}

			if (info.Indexes != null)
			{
				// When indexes are given, exactly one of them must be the primary key.
				var pkCount = info.Indexes.Count(ind => ind.Type == TableIndexType.PrimaryKey);
				if (pkCount == 0)
				{
					throw new ArgumentException("A table must have a primary key defined");
				}
				if (pkCount > 1)
				{
					throw new ArgumentException("A table cannot have more than one primary key");
				}

				// Safe to build because duplicate column names were already rejected above.
				var colsMap = info.BaseColumns.ToDictionary(c => c.Name);
				foreach (var index in info.Indexes)
				{
					if (index.Columns.Any(n => !colsMap.ContainsKey(n.Name)))
					{
						throw new ArgumentException("Table index cannot have columns not in the table");
					}
					if (index.Columns.Select(n => n.Name).Distinct().Count() != index.Columns.Length)
					{
						throw new ArgumentException("Table index columns must be unique");
					}
					// The byte sizes of the index's columns are summed. For example, on SQL Server
					// a Unicode string of length 300 (600 bytes) plus an Int (4) gives 604, which
					// passes, while length 450 gives 904 and throws.
					int indexSize = 0;
					foreach (var colInIndex in index.Columns)
					{
						var col = colsMap[colInIndex.Name];
						if (col.Nullable)
						{
							if (index.Type == TableIndexType.PrimaryKey || index.Type == TableIndexType.Unique)
							{
								throw new ArgumentException($"Nullable column {colInIndex.Name} cannot be part of a primary key or unique index");
							}
						}
						// A string without a length would count as 0 bytes toward the index size,
						// so it is rejected outright.
						if (col.Usage == TableColumnType.String && (col.Length ?? 0) == 0)
						{
							throw new ArgumentException($"Column {colInIndex.Name} cannot be part of an index unless it has a length specified");
						}
						indexSize += columnSizeTracker[colInIndex.Name];
					}

					// Only SQL Server (900 bytes) and PostgreSQL (2600 bytes) have a size limit
					// checked; other dialects accept any size.
					if (dialect is SqlServerDialect && indexSize > 900)
					{
						throw new ArgumentException("The length of an index cannot be greater than 900 bytes");
					}
					if (dialect is PostgreSqlDialect && indexSize > 2600)
					{
						throw new ArgumentException("The length of an index cannot be greater than 2600 bytes");
					}

				}

			}


			return existing;
		}


		/// <summary>
		/// Copies the metadata fields from the source activity onto the config. FileHashes covers
		/// only the files present in tempPath at the time of the call, so the call order relative
		/// to file writes matters.
		/// </summary>
		private void SetActivityInfo(ActivityInfo info, Activity source, string tempPath)
		{
			info.Type = source.Type;
			info.UniqueId = source.UniqueId;
			info.DisplayInfo = source.DisplayInfo;
			info.Description = source.Description;
			info.SingleRun = source.SingleRun;
			info.IsActive = source.IsActive;
			info.Group = source.Group;
			info.Schema = source.Schema;
			info.Order = source.Order;
			info.Function = source.Function;
			info.DisplayInfo = source.DisplayInfo;
			info.EmailTriggerInfo = source.EmailTriggerInfo;
			// Calculate the hashes of the files in the folder
			info.FileHashes = ActivityInfo.GetFileHashesFromFolder(tempPath);
		}

		/// <summary>
		/// Replaces the outputs with one 1x1 single-range HTML output named "Output".
		/// </summary>
		private void SetAnalysisActivityInfoOutput(ActivityInfo info)
		{
			// Create an Activity Info for each output
			info.OutputInfos = new ActivityOutputInfo[] { new ActivityOutputInfo()
			{
				CellUsages = new CellValueUsage[] { CellValueUsage.Html},
				Height = 1,
				Width = 1,
				Name = "Output",
				RangeType = RangeType.SingleRange,
				SqlNames = new string[] { null },
				DisplayFormats = new string[] { null }
			} };
		}
	}
}
