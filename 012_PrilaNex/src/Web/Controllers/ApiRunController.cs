/*
 * Runs configured activities through an HTTP API, handles file upload and download for those runs,
 * and relays requests to configured external applications. Start checks access and either polls an
 * existing run or looks up the activity by API name. For a new run it turns the JSON inputs into
 * run inputs with MapInputs, screens their combined text, and queues the run through
 * ActivitiesController. It then returns the run id at once, or waits for completion and shapes the
 * outputs with MapResult into ScalarValue and Table objects. The relay endpoints share a static
 * per-application HttpClient cache. SendProxyResponse streams the upstream body back and hands
 * disposal of the upstream response to its streaming callback.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Web.Identity;
using PrilaNex.Utils;
using System.Linq;
using Microsoft.Owin.Security.OAuth;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using PrilaNex.Integration;
using System.Net.Http;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api")]
    [AllowAnonymous]
    public class ApiRunController : ApiKeyAuthController
    {
        /// <summary>
        /// Exact patterns tried in order by _ConvertJsonValueToDate, read with the invariant
        /// culture, so "5/Mar/2024" and "2024-03-05" are both accepted, but "05.03.2024" is not.
        /// </summary>
        private static readonly string[] formats = new string[] { "d/MMM/yyyy", "yyyy-MM-dd" };

        /// <summary>
        /// Dependencies are assigned once in the constructor and only read afterwards; manager
        /// receives the same user manager that is also passed to the base class.
        /// </summary>
        private Identity.UserManager manager;
        private FileNameValidationConfig fileNameValidation;
        private Microsoft.Owin.StaticFiles.ContentTypes.IContentTypeProvider extensionMapper;
        private RunnersCollection runners;
        private InputValidationConfig inputValidation;
        private ProcConfigSettings configSettings;
        private ExtAppsConfig extAppsConfig;
        private DotNetPluginsInfo dotNetPluginsInfo;

        /// <summary>
        /// Request body for Start. Keys of inputs are matched against the activity's input names;
        /// keys that match no input are ignored, because MapInputs walks the activity's inputs
        /// rather than this dictionary. When id is set, the request only polls that run and inputs
        /// and async are not used.
        /// </summary>
        public class RunInfo
        {
            public Dictionary<string, object> inputs { get; set; }
            public bool async { get; set; }
            public long? id { get; set; }
        }

        /// <summary>
        /// Response body of Start. Each entry in outputs is keyed by the output's name and holds a
        /// ScalarValue or a Table. status is the name of the run's status enum value.
        /// </summary>
        public class RunResult
        {
            public long id { get; set; }
            public string status { get; set; }
            public Dictionary<string, object> outputs { get; set; }
            public List<string> errors { get; set; }
            public List<string> warnings { get; set; }
            public List<string> messages { get; set; }
        }

        /// <summary>
        /// Describes one column of a TableSchema; format is filled only for date columns, where it
        /// gives the day/month/year layout of the text that Table writes.
        /// </summary>
        public class FieldDescriptor
        {
            public string name { get; set; }
            public string type { get; set; }
            public string format { get; set; }
        }

        /// <summary>
        /// Column list for a Table output, with one field per entry of the output's CellUsages.
        /// </summary>
        public class TableSchema
        {
            public FieldDescriptor[] fields;

            /// <summary>
            /// When firstRow is given it must have at least as many cells as there are usages,
            /// because it is indexed by column position. A null firstRow gives every column an
            /// empty name.
            /// </summary>
            public TableSchema(ActivityOutputInfo info, object[] firstRow)
            {
                fields = new FieldDescriptor[info.CellUsages.Length];
                for (var i = 0; i < info.CellUsages.Length; i++)
                {
                    fields[i] = new FieldDescriptor()
                    {
                        name = Convert.ToString((firstRow != null ? firstRow[i] : null) ?? "", CultureInfo.InvariantCulture)
                    };
                    // Maps each usage to a type label. File and any unlisted usage reach the
                    // default case and throw; MapResult sends outputs whose first usage is File to
                    // ScalarValue and never builds a Table for them.
                    switch (info.CellUsages[i])
                    {
                        case CellValueUsage.Date:
                            fields[i].type = "date";
                            fields[i].format = "%d/%m/%Y";
                            break;
                        case CellValueUsage.Bool:
                            fields[i].type = "boolean";
                            break;
                        case CellValueUsage.Number:
                            fields[i].type = "number";
                            break;
                        case CellValueUsage.String:
                        // Timestamp and Hyperlink columns are labelled as plain strings; Table
                        // leaves their cell values as they are.
                        case CellValueUsage.Timestamp:
                        case CellValueUsage.Hyperlink:
                            fields[i].type = "string";
                            break;
                        case CellValueUsage.RichString:
                            fields[i].type = "html";
                            break;
                        case CellValueUsage.Time:
                            fields[i].type = "time";
                            break;
                        default:
                            throw new NotImplementedException();
                    }
                }
            }
        }

        /// <summary>
        /// Pairs a schema with data rows for RowList and Table outputs. Only zero or one header row
        /// is supported.
        /// </summary>
        public class Table
        {
            public Table(object[][] value, ActivityOutputInfo info)
            {
                // The exception escapes through MapResult, so Start fails for a run that has such
                // an output.
                if (info.HeaderRows > 1)
                {
                    throw new NotImplementedException();
                }
                // The first row supplies column names only when there is exactly one header row
                // and at least one row; with no header row every column is unnamed.
                schema = new TableSchema(info, info.HeaderRows == 1 && value.Length > 0 ? value[0] : null);
                // Skip drops the header row. ToArray copies only the outer array, so the date
                // rewriting below changes the same row arrays that the caller passed in.
                data = value.Skip(info.HeaderRows).ToArray();
                // Date columns hold OLE Automation day numbers and are rewritten as text. For
                // example 45356.75 becomes "5/3/2024"; .Date drops the time of day. Values that
                // are neither long nor double, such as null or strings, are left unchanged.
                for (var j = 0; j < info.CellUsages.Length; j++)
                {
                    if (info.CellUsages[j] == CellValueUsage.Date)
                    {
                        for (var i = 0; i < data.Length; i++)
                        {
                            var val = data[i][j];
                            // Integer day numbers are widened first so that they get the same
                            // conversion as doubles.
                            if (val is long)
                            {
                                val = (double)(long)val;
                            }
                            if (val is double)
                            {
                                var dt = (double)val;
                                data[i][j] = DateTime.FromOADate(dt).Date.ToString("d/M/yyyy", CultureInfo.InvariantCulture);
                            }
                        }
                    }
                }
            }

            public TableSchema schema { get; set; }
            public object[][] data { get; set; }
        }

        /// <summary>
        /// One output value together with a JSON type label. id carries the output's
        /// ActivityParameterId.
        /// </summary>
        public class ScalarValue
        {
            public ScalarValue(object value, CellValueUsage usage, long paramId)
            {
                id = paramId;
                this.value = value;
                switch (usage)
                {
                    case CellValueUsage.Date:
                    case CellValueUsage.Number:
                    case CellValueUsage.Time:
                        // A missing value keeps the usage's name in lower case as its type
                        // ("date", "number" or "time"), and value stays null.
                        if (value == null)
                        {
                            type = usage.ToString().ToLower();
                        }
                        else if (value is double || value is long)
                        {
                            // Both numeric types are brought to double only to compute the date
                            // text; for Number and Time the original numeric value is kept as it
                            // is.
                            var dbl = 0.0;
                            if (value is long)
                            {
                                dbl = (long)value;
                            }
                            else
                            {
                                dbl = (double)value;
                            }
                            if (usage == CellValueUsage.Date)
                            {
                                // Same conversion as in Table: 45356 gives "5/3/2024", with the
                                // matching format label.
                                this.value = DateTime.FromOADate(dbl).Date.ToString("d/M/yyyy", CultureInfo.InvariantCulture);
                                type = "date";
                                format = "%d/%m/%Y";
                            }
                            else if (usage == CellValueUsage.Time)
                            {
                                type = "time";
                            }
                            else
                            {
                                type = "number";
                            }
                        }
                        else
                        {
                            // A non-numeric value in a date, number or time output is reported as
                            // its invariant text with type "string" instead of failing.
                            type = "string";
                            this.value = Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                        break;
                    case CellValueUsage.Bool:
                        // Null and real booleans keep the "boolean" label; anything else is passed
                        // on as text.
                        if (value == null || value is bool)
                        {
                            type = "boolean";
                        }
                        else
                        {
                            type = "string";
                            this.value = Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                        break;
                    case CellValueUsage.String:
                    case CellValueUsage.Hyperlink:
                    case CellValueUsage.Timestamp:
                        type = "string";
                        // A null value stays null, but the type is still "string".
                        if (value != null)
                        {
                            this.value = Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                        break;
                    case CellValueUsage.File:
                        // The value is kept as it is. MapResult passes a file count here rather
                        // than file content, and the files themselves are fetched through
                        // runoutput/download.
                        type = "file";
                        break;
                    case CellValueUsage.RichString:
                        type = "html";
                        if (value != null)
                        {
                            this.value = Convert.ToString(value, CultureInfo.InvariantCulture);
                        }
                        break;
                    default:
                        // Any other usage throws, and the exception escapes through MapResult.
                        throw new NotImplementedException();
                }
            }

            public long id { get; set; }
            public string type { get; set; }
            public object value { get; set; }
            public string format { get; set; }
        }

        /// <summary>
        /// Id and name of one stored file, as listed in the response of Upload.
        /// </summary>
        public class UploadedFileItem
        {
            public long id { get; set; }
            public string name { get; set; }
        }
        public class UploadedFiles
        {
            public UploadedFileItem[] files { get; set; }
        }

        /// <summary>
        /// Shape of a {"fileId": n} input, and the result of FileContent.Upload. A fileId of 0,
        /// which a missing key also produces, sends MapInputs down the plain-value path.
        /// </summary>
        public class FileIdentifier
        {
            public long fileId { get; set; }
        }

        /// <summary>
        /// Inline file input of the form {"name": ..., "fileContentBase64": ...}; Upload stores it
        /// and returns its new id.
        /// </summary>
        public class FileContent
        {
            public string name { get; set; }
            public string fileContentBase64 { get; set; }

            public FileIdentifier Upload(DbContext db, ActivityInputInfo info)
            {
                // Quotes are removed, then only the last path segment is kept, so "dir/../a.txt"
                // is stored as "a.txt".
                var fileName = name.Replace("\"", "");
                fileName = System.IO.Path.GetFileName(fileName);

                // Sanity check
                if (info.MaxSize > 0 && fileContentBase64.Length * 3d / 4d > info.MaxSize)
                {
                    // The decoded size is estimated as three quarters of the Base64 length: 4000
                    // characters count as 3000 bytes, and padding can overstate it by up to 2. A
                    // MaxSize of zero or less turns the check off.
                    throw new ArgumentException($"The size of the input file provided for {info.Name} exceeds the limit of {info.MaxSize}");
                }

                // The whole content is decoded in memory and stamped with the current UTC time as
                // an OLE Automation date. Malformed Base64 throws FormatException; in the array
                // branch of MapInputs this is rewrapped as an ArgumentException.
                var fileEntry = db.UploadFileEntry(fileName, new MemoryStream(Convert.FromBase64String(fileContentBase64)), DateTime.UtcNow.ToOADate());

                return new FileIdentifier() { fileId = fileEntry.Id };
            }
        }

        /// <summary>
        /// Shape of the {"json": ...} input form. MapInputs detects it by key and stores the nested
        /// JSON as text for a single string input.
        /// </summary>
        public class JsonObject
        {
            public object json { get; set; }
        }

        /// <summary>
        /// Turns a JSON date into an OLE Automation day number. An empty string becomes null.
        /// "5/Mar/2024" or "2024-03-05" is parsed as a local date. A numeric string is taken as the
        /// day number, parsed with the invariant culture. A long is widened to double. Any other
        /// value is left as it is, so callers must check for double themselves.
        /// </summary>
        private static void _ConvertJsonValueToDate(ref object value)
        {
            DateTime dt;
            if (value is string str)
            {
                // An empty string means no date, and callers accept null for a single date input.
                if (str == "")
                {
                    value = null;
                }
                else if (DateTime.TryParseExact(str, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
                {
                    // "2024-03-05" parses to local midnight, which gives 45356.0; AssumeLocal only
                    // sets the DateTime's kind.
                    value = dt.ToOADate();
                }
                else if (double.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out var dbl))
                {
                    value = dbl;
                }
            }
            if (value is long num)
            {
                value = (double)num;
            }
        }

        /// <summary>
        /// Builds the run inputs in the order of activity.Inputs. A file input yields one entry per
        /// file, each with its ArrayIndex; any other input yields a single entry whose Value is
        /// JSON text, or null. Shape errors are thrown as ArgumentException, which Start turns into
        /// a 400 response. Inline file contents are stored as they are reached, before later inputs
        /// have been checked.
        /// </summary>
        private static ActivityRunInput[] MapInputs(DbContext db, Activity activity, RunInfo runInfo)
        {
            var runInputs = new List<ActivityRunInput>();
            foreach (var input in activity.Inputs)
            {
                // Each input's Info JSON is deserialized again on every call.
                var inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);
                // A name missing from the request leaves value null, and the input still gets a
                // run input with a null Value further down.
                runInfo.inputs.TryGetValue(input.Name, out var value);
                // Only single date inputs are normalized here. Date columns of table inputs are
                // converted cell by cell below, and list inputs are not converted.
                if (inputInfo.RangeType == RangeType.Single && inputInfo.CellUsages[0] == CellValueUsage.Date)
                {
                    _ConvertJsonValueToDate(ref value);
                    if (value != null && !(value is double))
                    {
                        throw new ArgumentException($"{input.Name} must be a date");
                    }
                }
                var fileIds = new List<FileIdentifier>();
                // Three object forms are accepted, chosen by key in this order: fileId,
                // fileContentBase64, json. An object that has both fileId and fileContentBase64 is
                // therefore treated as a file reference.
                if (value is JObject jobj)
                {
                    if (jobj.ContainsKey("fileId"))
                    {
                        // A single file object is accepted for Single and RowList inputs alike;
                        // for a RowList it becomes a list with one file at ArrayIndex 0.
                        if (inputInfo.CellUsages[0] == CellValueUsage.File && (inputInfo.RangeType == RangeType.Single || inputInfo.RangeType == RangeType.RowList))
                        {
                            fileIds.Add(jobj.ToObject<FileIdentifier>());
                        }
                        else
                        {
                            throw new ArgumentException($"Unexpected object in {input.Name}");
                        }
                    }
                    else if (jobj.ContainsKey("fileContentBase64"))
                    {
                        if (inputInfo.CellUsages[0] == CellValueUsage.File && (inputInfo.RangeType == RangeType.Single || inputInfo.RangeType == RangeType.RowList))
                        {
                            var fileContent = jobj.ToObject<FileContent>();
                            fileIds.Add(fileContent.Upload(db, inputInfo));
                        }
                        else
                        {
                            throw new ArgumentException($"Unexpected object in {input.Name}");
                        }
                    }
                    else if (jobj.ContainsKey("json"))
                    {
                        if (inputInfo.CellUsages[0] == CellValueUsage.String && inputInfo.RangeType == RangeType.Single)
                        {
                            // JToken.ToString produces indented JSON text, which is serialized
                            // once more as a JSON string when the run input is built.
                            value = jobj.GetValue("json").ToString();
                        }
                        else
                        {
                            throw new ArgumentException($"Unexpected object in {input.Name}");
                        }
                    }
                    else
                    {
                        throw new ArgumentException($"Unexpected object in {input.Name}");
                    }
                }
                else if (value is JArray jarr && jarr.Count > 0)
                {
                    try
                    {
                        // The first element decides how the whole array is read. Later elements
                        // that do not fit fail during conversion and are rewrapped by the catch
                        // below.
                        if (jarr[0] is JObject firstObject)
                        {
                            if (firstObject.ContainsKey("fileId") && inputInfo.CellUsages[0] == CellValueUsage.File && inputInfo.RangeType != RangeType.Table)
                            {
                                // A Single file input accepts an array only if it holds exactly
                                // one element.
                                if (inputInfo.RangeType == RangeType.RowList || (inputInfo.RangeType == RangeType.Single && jarr.Count == 1))
                                {
                                    fileIds = jarr.ToObject<FileIdentifier[]>().ToList();
                                }
                                else
                                {
                                    throw new ArgumentException($"Unexpected object in {input.Name}");
                                }
                            }
                            else if (firstObject.ContainsKey("fileContentBase64") && inputInfo.CellUsages[0] == CellValueUsage.File && inputInfo.RangeType != RangeType.Table)
                            {
                                if (inputInfo.RangeType == RangeType.RowList || (inputInfo.RangeType == RangeType.Single && jarr.Count == 1))
                                {
                                    fileIds = jarr.ToObject<FileContent[]>().Select(f => f.Upload(db, inputInfo)).ToList();
                                }
                                else
                                {
                                    throw new ArgumentException($"Unexpected object in {input.Name}");
                                }
                            }
                            else if (inputInfo.RangeType == RangeType.Table)
                            {
                                var colCount = inputInfo.ColumnHeaderValues.GetLength(1);
                                var keys = new string[colCount];
                                for (var j = 0; j < colCount; j++)
                                {
                                    keys[j] = inputInfo.ColumnHeaderValues[0, j].ToString();
                                }
                                var rJArr = new JArray();
                                // An element that is not an object fails this cast, and the catch
                                // below reports it as an unexpected value.
                                foreach (JObject row in jarr)
                                {
                                    var rRow = new JArray();
                                    var k = 0;
                                    foreach (var key in keys)
                                    {
                                        var val = row[key];
                                        // Date cells must end up as a double, so a missing, empty
                                        // or unparseable date cell is rejected. This differs from
                                        // a single date input, which may be null.
                                        if (inputInfo.CellUsages[k] == CellValueUsage.Date)
                                        {
                                            var dtval = (val as JValue)?.Value;
                                            _ConvertJsonValueToDate(ref dtval);
                                            if (!(dtval is double))
                                            {
                                                throw new ArgumentException($"{key} value in {input.Name} must be a date");
                                            }
                                            val = new JValue(dtval);
                                        }
                                        // Cells must be scalars; nested objects or arrays in a
                                        // cell are rejected.
                                        if (val is JObject || val is JArray)
                                        {
                                            throw new ArgumentException($"Unexepected object in {key} value in {input.Name}");
                                        }
                                        rRow.Add(val);
                                        k++;
                                    }
                                    rJArr.Add(rRow);
                                }
                                value = rJArr;
                            }
                            else
                            {
                                throw new ArgumentException($"Unexpected array in {input.Name}");
                            }
                        }
                        else
                        {
                            // Validate rows
                            var arr = new JArray();
                            // When the first element is not an object, every element must be a
                            // scalar and becomes a one-cell row, so [1,"a"] is stored as
                            // [[1],["a"]].
                            foreach (var row in jarr)
                            {
                                if (row is JObject || row is JArray)
                                {
                                    throw new ArgumentException($"Unexpected object in {input.Name}");
                                }
                                var rowArr = new JArray(row);
                                arr.Add(rowArr);
                            }
                            value = arr;
                        }
                    }
                    catch (Exception ex)
                    {
                        // ArgumentExceptions pass through unchanged. Any other failure, such as a
                        // bad cast or conversion, becomes an ArgumentException that names the
                        // input and keeps the original as its inner exception.
                        if (ex is ArgumentException)
                        {
                            throw;
                        }
                        throw new ArgumentException($"Unexpected value in {input.Name}", ex);
                    }
                }
                else if (value != null)
                {
                    // Scalars reach this point, and so do empty arrays. File inputs need a file
                    // object, and Table inputs need an array.
                    if (inputInfo.CellUsages[0] == CellValueUsage.File && (inputInfo.RangeType == RangeType.Single || inputInfo.RangeType == RangeType.RowList))
                    {
                        throw new ArgumentException($"{input.Name} must be a file");
                    }
                    else if (inputInfo.RangeType == RangeType.Table && !(value is JArray))
                    {
                        throw new ArgumentException($"{input.Name} must be an array of objects");
                    }
                }

                // File entries are used only if every id is non-zero. If any fileId is 0, the
                // input falls back to a single entry whose Value is the original object or array
                // serialized as JSON.
                var fileCount = fileIds.Count;
                if (fileCount > 0 && fileIds.Find(f => f.fileId == 0) == null)
                {
                    for (var j = 0; j < fileCount; j++)
                    {
                        // ArrayIndex is the file's position in the request, and every entry
                        // carries the same ParameterInfo.
                        runInputs.Add(new ActivityRunInput()
                        {
                            ActivityParameterId = input.Id,
                            FileId = fileIds[j].fileId,
                            ArrayIndex = j,
                            ParameterInfo = input.Info
                        });
                    }
                }
                else
                {
                    runInputs.Add(new ActivityRunInput()
                    {
                        ActivityParameterId = input.Id,
                        Value = value == null ? null : JsonConvert.SerializeObject(value),
                        ParameterInfo = input.Info
                    });
                }
            }
            return runInputs.ToArray();
        }

        /// <summary>
        /// Builds the API response from a loaded run: outputs keyed by name, and log messages split
        /// into errors, warnings and informational messages by category.
        /// </summary>
        private static RunResult MapResult(ActivityRun run)
        {
            var result = new RunResult()
            {
                id = run.Id,
                status = run.Status.ToString(),
                outputs = new Dictionary<string, object>()
            };
            foreach (var output in run.Outputs)
            {
                var info = JsonConvert.DeserializeObject<ActivityOutputInfo>(output.ParameterInfo);
                // Several stored rows can share one output, as file outputs do. Only the first row
                // builds the value, so a later entry never overwrites it.
                if (result.outputs.ContainsKey(info.Name))
                {
                    continue;
                }
                // Raw is the stored cell grid, given as rows of cells. A null Value gives a null
                // raw, which only file outputs can handle because they never read it.
                var raw = JsonConvert.DeserializeObject<ActivityOutputValueAA>(output.Value ?? string.Empty)?.Raw;
                object value;
                var isFile = info.CellUsages[0] == CellValueUsage.File;
                switch (info.RangeType)
                {
                    case RangeType.Single:
                        // A single file output reports the value 1; any other single output
                        // reports its top-left cell.
                        value = new ScalarValue(isFile ? (object)1 : raw[0][0], info.CellUsages[0], output.ActivityParameterId);
                        break;
                    case RangeType.RowList:
                    case RangeType.Table:
                        if (isFile)
                        {
                            // The value is the number of stored rows for this parameter, so an
                            // output with three files reports 3. Clients fetch each file by its
                            // index through runoutput/download.
                            value = new ScalarValue(run.Outputs.Count(o => o.ActivityParameterId == output.ActivityParameterId), info.CellUsages[0], output.ActivityParameterId);
                        }
                        else
                        {
                            value = new Table(raw, info);
                        }
                        break;
                    default:
                        throw new NotImplementedException();
                }
                result.outputs[info.Name] = value;
            }
            // Entries in other categories are not returned.
            result.errors = run.LogEntries.Where(e => e.Category == (int)StatusCategory.Error).Select(e => e.Message).ToList();
            result.warnings = run.LogEntries.Where(e => e.Category == (int)StatusCategory.Warning).Select(e => e.Message).ToList();
            result.messages = run.LogEntries.Where(e => e.Category == (int)StatusCategory.Info).Select(e => e.Message).ToList();
            return result;
        }

        /// <summary>
        /// The shared authentication dependencies go to the base class, and the rest are kept for
        /// the endpoints below.
        /// </summary>
        public ApiRunController(DbContext db, Identity.UserManager userManager, RunnersCollection runners,
            Microsoft.Owin.StaticFiles.ContentTypes.IContentTypeProvider extensionMapper,
            FileNameValidationConfig fileNameValidation,
            InputValidationConfig inputValidation, ProcConfigSettings configSettings, ExtAppsConfig extAppsConfig,
            DotNetPluginsInfo dotNetPluginsInfo, 
            ClientFeaturesConfig clientFeatures, JwtHelper jwtHelper, OAuthAuthorizationServerOptions options)
                : base(db, userManager, clientFeatures, jwtHelper, options)
        {
            manager = userManager;
            this.runners = runners;
            this.extensionMapper = extensionMapper;
            this.fileNameValidation = fileNameValidation;
            this.inputValidation = inputValidation;
            this.configSettings = configSettings;
            this.extAppsConfig = extAppsConfig;
            this.dotNetPluginsInfo = dotNetPluginsInfo;
        }

        [Route("run/{apiname}")]
        [HttpPost()]
        public async Task<RunResult> Start(string apiname, RunInfo runInfo)
        {
            var userId = await AuthorizeAsync(true);

            // Polling ignores apiname. Access is checked against the activity that the run belongs
            // to, using the "sk.ViewActivity" permission string instead of the one for running.
            if (runInfo.id != null)
            {
                var polledRun = await db.GetActivityRunAsync(runInfo.id.Value, null, false);
                if (polledRun == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "Not found");
                }
                if (await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", polledRun.ActivityId) == null)
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to view activity run via API failed")
                    {
                        MessageIsInternal = true
                    };
                }
                return MapResult(polledRun);
            }

            var activity = await db.GetActivityByApiNameAsync(apiname);
            if (activity == null)
            {
                throw new ApiException(HttpStatusCode.NotFound, "apiname not found");
            }
            if (await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.RunActivity", activity.Id) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to run activity via API failed")
                {
                    MessageIsInternal = true
                };
            }
            // MapInputs walks activity.Inputs, so the inputs must be loaded before mapping.
            activity.Inputs = await db.GetActivityInputsAsync(activity.Id);

            ActivityRunInput[] inputs;
            try
            {
                // Only ArgumentException becomes a 400 with its message; other exceptions
                // propagate unchanged.
                inputs = MapInputs(db, activity, runInfo);
            }
            catch (ArgumentException ex)
            {
                throw new ApiException(HttpStatusCode.BadRequest, ex.Message);
            }

            // The screening runs on the already mapped inputs, so inline files have already been
            // stored when a request is rejected here.
            var inputTextCombined = ActivitiesController.ExtractText(inputs);
            if (inputValidation.DetectMaliciousInputs(new string[] { inputTextCombined }))
            {
                throw new ApiException(HttpStatusCode.BadRequest, "The inputs provided are disallowed by security policy");
            }

            var run = await ActivitiesController.QueueOrRunActivity(this, configSettings, extAppsConfig, dotNetPluginsInfo, activity, inputs, userId, null, ActivityRunType.Api, null,
                runners: runners);

            // The new run's id is carried in the exception's Content with status OK instead of as
            // a RunResult. A later call with that id in RunInfo.id returns the mapped result.
            if (runInfo.async)
            {
                throw new ApiException(HttpStatusCode.OK, "")
                {
                    Content = run.Id
                };
            }

            // In synchronous mode the request waits for the run to finish and returns its outputs
            // and log messages.
            run = await ActivitiesController.WaitUntilRunIsCompleteAsync(db, run);
            return MapResult(run);
        }

        [Route("runinput/upload")]
        [HttpPost()]
        public async Task<HttpResponseMessage> Upload()
        {
            var userId = await AuthorizeAsync(true);
            // UploadActual returns a function that StreamSlowResult calls to produce the items;
            // each stored file is reduced to its id and name under the key "files".
            var getFiles = await FilesController.UploadActual(this, db, Request, userId, fileNameValidation);
            return FilesController.StreamSlowResult(() => getFiles().Select(f => new UploadedFileItem() { id = f.Id, name = f.Name }).ToArray(), "files");
        }

        [Route("runoutput/download/{runId}/{outputId}/{index?}")]
        [HttpGet()]
        public async Task<HttpResponseMessage> Download(long runId, long outputId, int index = 0)
        {
            var userId = await AuthorizeAsync(true);

            var output = await db.GetActivityRunOutputAtIndexAsync(runId, outputId, index);
            if (output == null || !output.FileId.HasValue)
            {
                // The same 404 is returned when the output exists but holds no file. Access is
                // checked only after the lookup, against the activity that owns the output.
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
            }
            if (await db.GetActivityByIdWithAccessCheckAsync(userId, IsInternetRequest, "sk.ViewActivity", output.ActivityId) == null)
            {
                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download output of activity run failed")
                {
                    MessageIsInternal = true
                };
            }
            var fileId = output.FileId.Value;
            var fileIdStr = fileId.ToString(CultureInfo.InvariantCulture);

            var result = await FilesController.DownloadActual(Request, db, fileIdStr, extensionMapper);
            // DownloadActual has three outcomes: a ready response, the name of a missing file
            // (reported as 400), or neither (reported as 404).
            if (result.Result != null)
            {
                return result.Result;
            }
            else if (result.BadRequestName != null)
            {
                throw new ApiException(HttpStatusCode.BadRequest, $"The file {result.BadRequestName} does not exist.");
            }
            else
            {
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
            }
        }

        /// <summary>
        /// There is one shared client per application name, created on first use under a lock.
        /// Later changes to that application's URL are not picked up while the process runs.
        /// </summary>
        private static Dictionary<string, HttpClient> clients = new Dictionary<string, HttpClient>();

        /// <summary>
        /// The cache is read and filled under a lock because Dictionary is not safe for concurrent
        /// writes. appInfo is only read the first time an application name is seen.
        /// </summary>
        public static HttpClient GetHttpClient(string app, ExtAppInfo appInfo)
        {
            HttpClient client;
            lock (clients)
            {
                if (!clients.TryGetValue(app, out client))
                {
                    var baseAddress = appInfo.Url;
                    if (!baseAddress.EndsWith("/"))
                    {
                        baseAddress += "/";
                    }
                    clients[app] = client = new HttpClient()
                    {
                        BaseAddress = new Uri(baseAddress)
                    };
                }
            }
            return client;
        }

        public static void SetUserHeaders(HttpRequestMessage request, DbContext db)
        {
            // The headers are added only for a logged-in user (id not 0); anonymous requests are
            // forwarded without them. The "0" format writes the id as plain digits.
            if (db.LoggedInUserId != 0)
            {
                request.Headers.TryAddWithoutValidation("x-valrorix-user-id", db.LoggedInUserId.ToString("0"));
                request.Headers.TryAddWithoutValidation("x-valrorix-session-id", db.LoggedInSessionId.ToString());
            }
        }

        /// <summary>
        /// No AuthorizeAsync call is made here; the user and session come from the token. The token
        /// is the one that Proxy issues in download-token mode.
        /// </summary>
        [HttpGet]
        [Route("pdownload/{app}/{token}")]
        public async Task<HttpResponseMessage> Download(string app, string token)
        {
            ExtAppInfo appInfo;
            if (!extAppsConfig.ExtApps.TryGetValue(app, out appInfo))
            {
                throw new ApiException(HttpStatusCode.NotFound, $"External application with name {app} has not been configured")
                {
                    MessageIsInternal = true
                };
            }
            // ValidateToken returns the URL-safe Base64 path that was stored with the token, along
            // with the user and session the token was issued for.
            var (path, tokenInfo) = await FilesController.ValidateToken(db, token, RemoteIpAddress, ts.ValidateRequestIP);

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(path.ParseUrlSafeBase64(), UriKind.Relative),
                Method = new HttpMethod("GET")
            };
            request.Headers.TryAddWithoutValidation("x-valrorix-user-id", tokenInfo.UserId.ToString("0"));
            request.Headers.TryAddWithoutValidation("x-valrorix-session-id", tokenInfo.SessionUniqueId.ToString());

            var response = await GetHttpClient(app, appInfo).SendAsync(request);

            return await SendProxyResponse(response);
        }

        [HttpGet]
        [HttpPost]
        [Route("p/{app}/{*path}")]
        public async Task<HttpResponseMessage> Proxy(string app, string path)
        {
            ExtAppInfo appInfo;
            if (!extAppsConfig.ExtApps.TryGetValue(app, out appInfo))
            {
                throw new ApiException(HttpStatusCode.NotFound, $"External application with name {app} has not been configured")
                {
                    MessageIsInternal = true
                };
            }

            // Authentication is loaded here so that SetUserHeaders below can read the logged-in
            // user and session from db.
            await LoadAuthAsync(this, db, userManager, options, ts, clientFeatures, false);

            bool forDownloadToken = false;
            // The header is read as a boolean; a missing header or text that does not parse leaves
            // the flag false.
            if (Request.Headers.TryGetValues("x-for-download-token", out var values))
            {
                if (bool.TryParse(values.FirstOrDefault() ?? "", out var forDownloadTokenVal))
                {
                    forDownloadToken = forDownloadTokenVal;
                }
            }

            // The catch-all segment is null when nothing follows the application name, so the
            // request goes to the base address itself.
            if (path == null)
            {
                path = "";
            }

            var request = new HttpRequestMessage()
            {
                RequestUri = new Uri(path, UriKind.Relative),
                Method = new HttpMethod(Request.Method.ToString())
            };
            SetUserHeaders(request, db);
            if (forDownloadToken)
            {
                request.Headers.TryAddWithoutValidation("x-for-download-token", "true");
            }

            // For non-GET requests the body is streamed through. Only Content-Type and Allow are
            // copied onto the new content; other content headers are not forwarded.
            if (request.Method != HttpMethod.Get)
            {
                var reqContentHeaders = Request.Content.Headers;
                var content = new StreamContent(await Request.Content.ReadAsStreamAsync());
                content.Headers.ContentType = reqContentHeaders.ContentType;
                foreach (var allow in reqContentHeaders.Allow)
                {
                    content.Headers.Allow.Add(allow);
                }
                request.Content = content;
            }

            var response = await GetHttpClient(app, appInfo).SendAsync(request);

            // In download-token mode the upstream body is a path. Instead of returning it, the
            // server stores a token for the encoded path tied to the current user and session,
            // returns that token as JSON with the upstream status code, and disposes the upstream
            // response here.
            if (forDownloadToken)
            {
                try
                {
                    var partnerPath = await response.Content.ReadAsStringAsync();
                    // A leading slash would make the path resolve from the host root instead of
                    // the application's base address when pdownload uses it.
                    if (partnerPath.StartsWith("/"))
                    {
                        partnerPath = partnerPath.Substring(1);
                    }
                    return new HttpResponseMessage(response.StatusCode)
                    {
                        Content = new StringContent(JsonConvert.SerializeObject(await FilesController.GenerateAndStoreToken(db, partnerPath.ToUrlSafeBase64(), db.LoggedInUserId, db.LoggedInSessionId, RemoteIpAddress, ts.ValidateRequestIP)), Encoding.UTF8, "application/json")
                    };
                }
                finally
                {
                    response.Dispose();
                }
            }

            return await SendProxyResponse(response);
        }

        /// <summary>
        /// Copies the status and headers of the upstream response into a new response whose body is
        /// streamed from the upstream content. Ownership of the upstream response moves to the
        /// streaming callback, which disposes it after copying.
        /// </summary>
        private async Task<HttpResponseMessage> SendProxyResponse(HttpResponseMessage response)
        {
            var ownsResponse = true;
            try
            {
                var proxyResponse = new HttpResponseMessage(response.StatusCode);
                foreach (var header in response.Headers)
                {
                    proxyResponse.Headers.TryAddWithoutValidation(header.Key, header.Value.ToArray());
                }
                // Content-Disposition values are kept so they can also be set on the new content's
                // headers, where content headers belong.
                string[] contentDispositionPassThrough = null;
                foreach (var header in response.Content.Headers)
                {
                    var contentDispositionValues = header.Value.ToArray();
                    if (header.Key.Equals("Content-Disposition", StringComparison.OrdinalIgnoreCase))
                    {
                        contentDispositionPassThrough = contentDispositionValues;
                    }
                    proxyResponse.Headers.TryAddWithoutValidation(header.Key, contentDispositionValues);
                }
                // The upstream transfer-encoding is dropped because this server re-streams the
                // body with its own framing.
                proxyResponse.Headers.Remove("transfer-encoding");
                // From this point the push callback owns the upstream response; before it, the
                // finally block disposes the response if setup throws.
                ownsResponse = false;
                proxyResponse.StatusCode = response.StatusCode;
                // The callback runs when the body is written. It copies the upstream stream, then
                // closes the output stream, which ends the response body, and disposes the
                // upstream response.
                proxyResponse.Content = new PushStreamContent(async (stream, content, context) =>
                {
                    try
                    {
                        using (var src = await response.Content.ReadAsStreamAsync())
                        {
                            await src.CopyToAsync(stream);
                        }
                    }
                    finally
                    {
                        stream.Close();
                        response.Dispose();
                    }
                }, response.Content.Headers.ContentType);
                if (contentDispositionPassThrough != null)
                {
                    proxyResponse.Content.Headers.TryAddWithoutValidation("Content-Disposition", contentDispositionPassThrough);
                }
                return proxyResponse;
            }
            finally
            {
                if (ownsResponse)
                {
                    response.Dispose();
                }
            }
        }
    }
}
