/*
 * Serves and accepts files over the web API. Downloads go through a short-lived token.
 * GenerateAndStoreToken builds a token that carries an expiry time and a file identifier, and
 * stores it. Download checks the token with ValidateToken, and DownloadActual then resolves the
 * identifier to a temp file, a stored file or a numbered file entry and wraps it in an attachment
 * response. Uploads run in two stages: UploadActual saves the multipart parts to disk and checks
 * them against the target activity input's limits before any response is sent, and
 * StreamSlowResult then runs the returned database work while keeping the response alive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.Owin.StaticFiles.ContentTypes;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/files")]
    [Authorize]
    public class FilesController : ControllerBase
    {
        /// <summary>
        /// Set by the constructor: db backs the token and file lookups, fileNameValidation drives
        /// the upload checks, authProvidersConfig decides whether download tokens are tied to the
        /// caller's address, and extensionMapper maps file names to content types.
        /// </summary>
        private DbContext db;
        private FileNameValidationConfig fileNameValidation;
        private AuthProvidersConfig authProvidersConfig;
        private IContentTypeProvider extensionMapper;

        public FilesController(DbContext db, FileNameValidationConfig fileNameValidation, AuthProvidersConfig authProvidersConfig, IContentTypeProvider extensionMapper)
        {
            this.db = db;
            this.fileNameValidation = fileNameValidation;
            this.authProvidersConfig = authProvidersConfig;
            this.extensionMapper = extensionMapper;
        }

        /// <summary>
        /// Generate and store temporary download token.
        /// </summary>
        public static async Task<string> GenerateAndStoreToken(DbContext db, string identifier, long userId, Guid sessionUniqueId, string address, bool validateAddress)
        {
            // The token has the form "expiry-identifier-random". Expiry is UtcNow plus the
            // configured timeout in DateTime.ToBinary form, and '/' and '+' are stripped from the
            // Base64 random part, so the random part never contains '-'.
            var randBytes = new byte[16];
            ControllerBase.secureRandom.GetNonZeroBytes(randBytes);

            // Generate download token that is guaranteed to be unique (in order to being used as the primary key in the database)
            string token = FormattableString.Invariant($"{(DateTime.UtcNow.AddMinutes(FileDownloadValidationConfig.DownloadTokenTimeout)).ToBinary()}-{identifier}-{Convert.ToBase64String(randBytes).Replace("/", "").Replace("+", "")}");

            // When validateAddress is set, the stored key is the token with the address appended,
            // so ValidateToken finds it only when called with the same address. The caller still
            // receives the bare token, and the last argument records the creation time as an OLE
            // automation date.
            await db.CreateTemporaryTokenAsync(userId, token + (validateAddress ? address : ""), "Download", sessionUniqueId, DateTime.UtcNow.ToOADate());
            return token;
        }

        /// <summary>
        /// Verifies that the download token entitles the bearer to download the given file and it has not expired.
        /// </summary>
        /// <param name="token">Download token.</param>
        /// <param name="address">Requester's IP address stored with the token.</param>
        /// <returns>
        /// The identifier of the file to be downloaded and the stored token.
        /// </returns>
        public static async Task<(string, TemporaryToken)> ValidateToken(DbContext db, string token, string address, bool validateAddress)
        {
            // The first '-' ends the expiry and the last '-' starts the random part, so an
            // identifier that contains '-' survives. For example, "E-a-b-R" yields expiry "E" and
            // identifier "a-b". Any malformed piece returns (null, null).
            if (!token.SplitByFirst('-', out string timestampStr, out string name))
                return (null, null);

            if (!long.TryParse(timestampStr, out long timestamp))
                return (null, null);

            // Expired tokens are rejected here, before any database lookup.
            if (DateTime.FromBinary(timestamp) < DateTime.UtcNow)
                return (null, null);

            int tsep = name.LastIndexOf('-');
            if (tsep < 0)
                return (null, null);
            var identifier = name.Substring(0, tsep);
            if (string.IsNullOrEmpty(identifier))
                return (null, null);

            // Rebuilds the same key that GenerateAndStoreToken stored, including the address when
            // validateAddress is set, so a token used from another address is not found.
            var tempToken = await db.GetTemporaryTokenAsync(token + (validateAddress ? address : ""));
            if (tempToken == null)
                return (null, null);

            return (identifier, tempToken);
        }

        [Route("download/{token}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> Download(string token)
        {
            // A failed validation gives a null identifier, which DownloadActual turns into the
            // empty status and so into a 404 below.
            var identifier = (await ValidateToken(db, token, RemoteIpAddress, authProvidersConfig.ValidateRequestIP)).Item1;
            var status = await DownloadActual(Request, db, identifier, extensionMapper);

            if (status.Result != null)
                return status.Result;

            // BadRequestName is set only when the resolved file has zero length, so an empty file
            // is reported as a 400 that names it.
            if (status.BadRequestName != null)
                throw new ApiException(HttpStatusCode.BadRequest, "The file " + status.BadRequestName + " does not exist.");
            else
                throw new ApiException(HttpStatusCode.NotFound, "Not found");
        }

        /// <summary>
        /// Outcome of DownloadActual. Result holds the response on success. When Result is null, a
        /// non-null BadRequestName means the file was found but empty, and both null means nothing
        /// was found.
        /// </summary>
        internal class DownloadStatus
        {
            public DownloadStatus(HttpResponseMessage result)
            {
                this.Result = result;
            }
            public DownloadStatus(string badRequestName)
            {
                this.BadRequestName = badRequestName;
            }
            public System.Net.Http.HttpResponseMessage Result { get; set; }
            public string BadRequestName { get; set; }
        }

        internal static async Task<DownloadStatus> DownloadActual(HttpRequestMessage request, DbContext db, string identifier, IContentTypeProvider extensionMapper)
        {
            // Starts as the "not found" outcome, which every early exit returns unchanged.
            var downloadStatus = new DownloadStatus((HttpResponseMessage)null);
            var userAgent = request.Headers.UserAgent.ToString();
            // "Trident" in the User-Agent identifies Internet Explorer, whose attachment name gets
            // escaped below.
            var isBrowserIE = userAgent.Contains("Trident");
            if (identifier == null)
                return downloadStatus;

            // Parse identifier to determine how the download should be performed
            string name;
            Stream stream = null;
            long length;

            // Three identifier forms are checked in this order. "name.guid.ext" is a file under
            // App_Data/temp served as "name.ext". Any other three-part dotted value is a stored
            // file fetched from the database. Anything else must parse as a numeric file entry id.
            if (ParseRandomFileName(identifier, out name))
            {
                string path = System.IO.Path.Combine(ContentRootPath, "App_Data", "temp", identifier);
                if (!File.Exists(path))
                    return downloadStatus;
                stream = File.OpenRead(path);
                length = (stream as FileStream).Length;
            }
            else if (identifier.Split('.').Length == 3)   // identifier of a stored file
            {
                (stream, name, _, length) = await db.DownloadStoredFileAsync(identifier);
            }
            else    // identifier without extension is a file entry id (e.g. 1234)
            {
                // A non-numeric identifier ends as not found.
                if (!long.TryParse(identifier, out var fileEntryId))
                    return downloadStatus;

                (stream, name, _, length) = await db.DownloadFileEntryAsync(fileEntryId);
            }

            // A zero length is treated as a missing file and reported by name rather than sent
            // empty.
            if (length == 0)
                return new DownloadStatus(name);

            var attachment = isBrowserIE ? Uri.EscapeDataString(name) : name; // escape name of file when requested from Internet Explorer
            // The content type comes from the extension of the name sent to the client, with
            // application/octet-stream for unknown extensions.
            if (!extensionMapper.TryGetContentType(attachment, out var contentType))
                contentType = "application/octet-stream";

            return new DownloadStatus(CreateFileResponse(attachment, length, stream, contentType));
        }

        /// <summary>
        /// Splits on '.' and requires exactly three parts with a GUID in the middle. For example,
        /// "report.&lt;guid&gt;.pdf" gives name "report.pdf", while "report.pdf" or "a.b.c.d"
        /// return false with an empty name.
        /// </summary>
        internal static bool ParseRandomFileName(string identifier, out string name)
        {
            name = string.Empty;
            var parts = identifier.Split('.');
            if (parts.Length != 3)
                return false;
            if (!Guid.TryParse(parts[1], out var _))
                return false;
            name = $"{parts[0]}.{parts[2]}";
            return true;
        }

        /// <summary>
        /// Streams that cannot seek, or cannot write when writable is requested, are copied to a
        /// uniquely named file under App_Data/uploads and reopened from there, to be deleted when
        /// the returned stream is closed; the original stream is disposed, so callers must use only
        /// the returned stream.
        /// </summary>
        internal static async Task<Stream> GetSeekableStream(Stream stream, bool writable = false)
        {
            // Non-seekable streams take the copy path, and so do read-only ones when writable is
            // requested; every other stream is returned unchanged.
            if (!stream.CanSeek || (writable && !stream.CanWrite))
            {
                var path = System.IO.Path.Combine(ContentRootPath, "App_Data", "uploads");
                Directory.CreateDirectory(path);

                // A fresh GUID name combined with FileMode.CreateNew means no existing file is
                // overwritten; a name clash would throw instead.
                string tempFilePath = System.IO.Path.Combine(path, Guid.NewGuid().ToString("N"));

                using (var tempFile = new FileStream(tempFilePath, FileMode.CreateNew))
                    await stream.CopyToAsync(tempFile);

                stream.Dispose();
                stream = new FileStream(tempFilePath, FileMode.Open, writable ? FileAccess.ReadWrite : FileAccess.Read, FileShare.None, 4096, FileOptions.DeleteOnClose);
            }

            return stream;
        }

        public static HttpResponseMessage CreateFileResponse(string filePath, string contentType)
        {
            // The opened stream is handed to the response as its content, and the file-name part
            // of the path becomes the attachment name.
            var stream = File.OpenRead(filePath);
            return CreateFileResponse(System.IO.Path.GetFileName(filePath), stream.Length, stream, contentType);
        }

        public static HttpResponseMessage CreateFileResponse(string name, long contentLength, Stream stream, string contentType)
        {
            // The disposition is always attachment, so browsers save the file rather than display
            // it. contentLength is used as given and not compared with the stream.
            var result = new HttpResponseMessage();
            result.Content = new StreamContent(stream);
            result.Content.Headers.ContentLength = contentLength;
            result.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
            result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            result.Content.Headers.ContentDisposition.FileName = name;

            return result;
        }

        [Route("upload")]
        [HttpPost]
        public async Task<HttpResponseMessage> Upload()
        {
            // UploadActual finishes its checks before this returns. The deferred database work it
            // returns runs inside the streamed response, and its result appears under "Items".
            return StreamSlowResult(await UploadActual(this, db, Request, GetUserId(), fileNameValidation), "Items");
        }

        internal static HttpResponseMessage StreamSlowResult<T>(Func<T> resultFunc, string property)
        {
            // The work starts at once on the thread pool, before the response is sent, so it runs
            // while the headers go out.
            var task = Task.Run(resultFunc);

            return new HttpResponseMessage
            {
                Content = new PushStreamContent(async (stream, content, context) =>
                {
                    using (var writer = new StreamWriter(stream))
                    {
                        // The body has the form {"$Ignore":"00","Items":[...]}. While waiting, a
                        // "0" is written and flushed inside the $Ignore string every 10 seconds,
                        // so the connection keeps receiving data; a 25-second task, for example,
                        // writes two zeros.
                        writer.Write("{\"$Ignore\":\"");

                        while (await Task.WhenAny(Task.Delay(10000), task) != task)
                        {
                            writer.Write("0");
                            writer.Flush();
                        }

                        // property names the JSON field that holds the result, which is serialized
                        // only after the task finishes; task.Result rethrows a failure of the task
                        // here.
                        writer.Write("\",\"" + property + "\":");
                        writer.Write(JsonConvert.SerializeObject(task.Result));
                        writer.Write("}");
                    }
                }, "application/json")
            };
        }

        public static bool IsDllOrExe(Stream stream)
        {
            // leaveOpen is true, so disposing the reader leaves the caller's stream open.
            using (BinaryReader b = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                // Under 64 bytes there is no room for the DOS header that holds the PE offset.
                if (stream.Length < 64)
                    return false;

                byte[] bytes = b.ReadBytes(2);
                if (bytes[0] != 'M' || bytes[1] != 'Z')
                    return false;

                // https://en.wikibooks.org/wiki/X86_Disassembly/Windows_Executable_Files#MS_DOS_header
                stream.Seek(60, SeekOrigin.Begin);
                // Offset 60 of the DOS header holds the 32-bit position of the PE header.
                int netHeader = b.ReadInt32();
                // Makes sure the 4-byte signature, the 18 bytes skipped below and the 2-byte field
                // read after them all lie within the stream.
                if (stream.Length < netHeader + 4 + 18 + 2)
                    return false;

                // https://en.wikibooks.org/wiki/X86_Disassembly/Windows_Executable_Files#PE_header
                stream.Seek(netHeader, SeekOrigin.Begin);
                bytes = b.ReadBytes(4);
                if (bytes[0] != 'P' || bytes[1] != 'E' || bytes[2] != 0 || bytes[3] != 0)
                    return false;

                // Skips the COFF header fields that come before Characteristics. Bit 2 there is
                // IMAGE_FILE_EXECUTABLE_IMAGE, so true means a runnable executable or DLL image.
                stream.Seek(18, SeekOrigin.Current);
                if ((b.ReadInt16() & 2) == 2)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// Rejects a non-multipart request with 415 before any part is read.
        /// </summary>
        public static void ValidateMultipartContent(HttpRequestMessage request)
        {
            // Check if the request contains multipart/form-data.
            if (!request.Content.IsMimeMultipartContent())
                throw new System.Web.Http.HttpResponseException(HttpStatusCode.UnsupportedMediaType);
        }

        /// <summary>
        /// The provider writes every part to App_Data/uploads before any check runs, so each
        /// failure in the try block deletes those files. The target input is named either by
        /// ActivityInputId or by Activity plus InputName. Either way the sk.RunActivity access
        /// check must pass, and the input's Info JSON supplies the size limit and the allowed
        /// types.
        /// </summary>
        internal static async Task<Func<List<FileEntry>>> UploadActual(ControllerBase controller, DbContext db, HttpRequestMessage request, long userId, FileNameValidationConfig fileNameValidation)
        {
            ValidateMultipartContent(request);

            var path = System.IO.Path.Combine(ContentRootPath, "App_Data", "uploads");
            var provider = await request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(path));
            var formData = provider.FormData;
            var files = provider.FileData;

            double maxSize;
            var activityInputId = 0L;
            HashSet<string> extensionsAllowed;
            
            try
            {
            // A missing or non-numeric ActivityInputId falls through to the name-based lookup.
            if (long.TryParse(formData["ActivityInputId"] ?? "", out activityInputId))
            {
                var input = await db.GetActivityInputByIdAsync(activityInputId);
                if (input == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "ActivityInputId is not valid");

                var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", input.ActivityId);

                ActivityLink link;
                long linkId;
                // Without direct access, a LinkId that passes the sk.RunActivityLink check and
                // points at this input's activity still grants access, and that activity's details
                // are loaded directly.
                if (activity == null && long.TryParse(formData["LinkId"] ?? "", out linkId) && (link = await db.GetActivityLinkWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivityLink", linkId)) != null && link.LinkedActivityId == input.ActivityId)
                {
                    activity = await db.GetActivityDetailsAsync(link.LinkedActivityId, false);
                }

                if (activity == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "You do not have permissions for this operation");

                var inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);

                // Check the supplied file against the limitations if there are any.
                maxSize = inputInfo.MaxSize;
                // A maxSize of zero or less means no size limit. A null SampleFilePath leaves
                // extensionsAllowed null, which skips the type check.
                extensionsAllowed = GetFileTypes(inputInfo.SampleFilePath);
            }
            else
            {
                string activityName = formData["Activity"];     // name or id (same for same user) of activity
                string inputName = formData["InputName"];
                if (activityName == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "Activity field must be provided");
                if (inputName == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "InputName field must be provided");

                // The activity is found by its API name, and its inputs are loaded so the input
                // can be matched by name. Access is then checked on that input's activity, as in
                // the id path.
                var activityFromApiName = await db.GetActivityByApiNameAsync(activityName);
                activityFromApiName.Inputs = await db.GetActivityInputsAsync(activityFromApiName.Id);

                var input = activityFromApiName.Inputs.Find(i => i.Name == inputName);
                if (input == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "InputName is not valid");

                var activity = await db.GetActivityByIdWithAccessCheckAsync(userId, controller.IsInternetRequest, "sk.RunActivity", input.ActivityId);
                if (activity == null)
                    throw new ApiException(HttpStatusCode.BadRequest, "You do not have permissions for this operation");

                var inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(input.Info);

                // Check the supplied file against the limitations if there are any.
                maxSize = inputInfo.MaxSize;
                extensionsAllowed = GetFileTypes(inputInfo.SampleFilePath);
            }

            foreach (var file in files)
            {
                // Check file size.
                if (maxSize > 0 && file.Length() > maxSize)
                    throw new ApiException(HttpStatusCode.BadRequest, $"The size of the input file exceeds the limit of {maxSize}");

                // Check whether uploaded file is disallowed.
                using (var stream = file.OpenReadStream())
                {
                    // A part whose header marks an executable image is refused whatever its name.
                    if (IsDllOrExe(stream))
                        throw new ApiException(HttpStatusCode.BadRequest, "The file provided is disallowed by security policy");
                }

                // Check whether file extension matches
                var fileExtension = file.GetFileName();
                // Types are compared rather than raw extensions, so a sample .xls allows an
                // uploaded .xlsx.
                if (fileNameValidation.ValidateFileExtensions && extensionsAllowed != null)
                {
                    var fileType = GetFileType(fileExtension);
                    if (!extensionsAllowed.Contains(fileType))
                    {
                        // An empty type stands for no extension. For example, allowed {"EXCEL",
                        // ""} gives "EXCEL file or file without extension was expected".
                        var expectedTypes = string.Join(" or ", extensionsAllowed.Select(t => t.Length > 0 ? t + " file" : "file without extension"));
                        throw new ApiException(HttpStatusCode.BadRequest, expectedTypes + " was expected");
                    }
                }

                // Check whether file name is allowed.
                if (!fileNameValidation.AllowedFileNameRegex.IsMatch(System.IO.Path.GetFileNameWithoutExtension(fileExtension)))
                    throw new ApiException(HttpStatusCode.BadRequest, "The name of the file provided is disallowed by security policy");
            }

            // Checked after the loop but inside the try, so an upload with no files still cleans
            // up.
            if (files.Count == 0)
                throw new ApiException(HttpStatusCode.BadRequest, "File must be provided");
            }
            catch
            {
                // Uploaded files are removed when the request is rejected.
                provider.DeleteFiles();
                // Rethrowing keeps the original exception's status and message.
                throw;
            }

            // Read files and save them in the database after uploading is complete (this could be a long operation).
            return () =>
            {
                // Each part is read from its saved file and stored; Content is cleared so the file
                // bytes are not serialized back into the response.
                var results = new List<FileEntry>();

                foreach (var file in files)
                {
                    var filePath = file.GetFileName();

                    using (var stream = file.OpenReadStream())
                    {
                        var entry = db.UploadFileEntry(filePath, stream, DateTime.UtcNow.ToOADate());
                        entry.Content = null;
                        results.Add(entry);
                    }
                }

                // Remove successfully processed files
                if (results.Count > 0)
                    provider.DeleteFiles();
                return results;
            };
        }

        /// <summary>
        /// Turns a '|'-separated list of sample paths into their types; for example, "a.xlsx|b.csv"
        /// gives {"EXCEL", "TEXT"}. A null path returns null, which means any type is allowed.
        /// </summary>
        private static HashSet<string> GetFileTypes(string pathStr)
        {
            if (pathStr == null)
                return null;

            return new HashSet<string>(pathStr.Split('|').Select(path =>
            {
                return GetFileType(path);
            }));
        }

        private static string GetFileType(string path)
        {
            // Upper-cased so matching ignores case; a path without an extension yields "".
            var ext = System.IO.Path.GetExtension(path).ToUpperInvariant();
            switch (ext)
            {
                case ".XLS":
                case ".XLSX": return "EXCEL";
                case ".DOC":
                case ".DOCX": return "WORD";
                case ".PPT":
                case ".PPTX": return "POWERPOINT";
                case ".EML":
                case ".MSG": return "EMAIL";
                case ".HTM":
                case ".HTML": return "HTML";
                case ".PNG":
                case ".TIF":
                case ".JPG":
                case ".BMP":
                case ".GIF":
                case ".ICO":
                case ".TIFF":
                case ".JPEG": return "IMAGE";
                case ".TXT":
                case ".CSV": return "TEXT";
                case ".ZIP":
                case ".RAR":
                case ".7Z":
                case ".GZ": return "ZIP";
                // An unknown extension stands for itself, dot included; for example, "x.pdf" gives
                // ".PDF", so only the same extension matches.
                default: return ext; // no type was detected
            }
        }

        [Route("staticFolders")]
        [HttpGet]
        public ListItems<string> StaticFolders()
        {
            // Returns the keys of StaticFolder.Folders, wrapped for the API's list response.
            return WrapInList(StaticFolder.Folders.Keys.ToList());
        }
    }
}
