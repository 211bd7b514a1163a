/*
 * Serves shared document links and a file explorer over three kinds of storage: static folders,
 * Amazon S3 and Azure Blob. A link is used in two steps. GetFileOrFolderInfo checks access and
 * issues a token, and Download redeems that token and streams the file. The explorer actions each
 * get a client from fileExplorer, convert the request path with it, build a source name and call
 * CheckAccess with a view or edit right before handing the work to the client. Multi-file download
 * also takes two steps: GetExplorerDownloadToken stores the request as a temporary user setting,
 * and DownloadFromToken reads it back and sends one file or a zip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Owin.StaticFiles.ContentTypes;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using System.IO.Compression;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using PrilaNex.net;

namespace PrilaNex.Web.Controllers
{
    /// <summary>
    /// Every route sits under api/documents and needs an authenticated caller, except the three
    /// actions marked AllowAnonymous, which do their own token or access checks.
    /// </summary>
    [RoutePrefix("api/documents")]
    [Authorize]
    public class DocumentController : ControllerBase
    {
        private readonly DbContext db;
        /// <summary>
        /// Maps a file name to a MIME type; Download uses it and falls back to
        /// application/octet-stream when the extension is unknown.
        /// </summary>
        private readonly IContentTypeProvider extensionMapper;
        /// <summary>
        /// Only its ValidateRequestIP flag is used here, passed on every token generation and
        /// validation so that tokens can be tied to the caller's IP address.
        /// </summary>
        private readonly AuthProvidersConfig authProvidersConfig;
        /// <summary>
        /// Supplies the storage clients used by the explorer actions and the direct S3 and Azure
        /// streams used by Download.
        /// </summary>
        private readonly FileStorageConnections fileExplorer;

        public DocumentController(DbContext db, IContentTypeProvider extensionMapper, AuthProvidersConfig authProvidersConfig, FileStorageConnections fileExplorer)
        {
            this.db = db;
            this.extensionMapper = extensionMapper;
            this.authProvidersConfig = authProvidersConfig;
            this.fileExplorer = fileExplorer;
        }

        /// <summary>
        /// Resolves a link id to its stored link and the base path its RelativePath is joined to. A
        /// non-GUID id gives 400, an unknown link 404, and a link whose Type is not "File" 400. A
        /// static folder name missing from configuration gives 500 with an internal-only message.
        /// </summary>
        private async Task<(DocumentLink documentLink, string basePath)> GetLinkInfo(string uniqueId)
        {
            Dictionary<string, string> staticFolderMap = StaticFolder.Folders;

            var uniqueGuid = Guid.TryParse(uniqueId, out Guid guid);
            if (!uniqueGuid)
                throw new ApiException(HttpStatusCode.BadRequest, "The link is invalid");
            var documentLink = await db.GetDocumentLinkAsync(guid);
            if (documentLink == null)
                throw new ApiException(HttpStatusCode.NotFound, "Not found");

            if (!(documentLink.Type).EqualsI("File"))
                throw new ApiException(HttpStatusCode.BadRequest, "This link does not refer to a file");

            var scheme = documentLink.SourceName;
            if (scheme.StartsWith("s3://") || scheme.StartsWith("azureblob://"))
                return (documentLink, scheme);

            // Any other SourceName is taken as a static folder name and must be a key of
            // StaticFolder.Folders, whose value is the folder on disk.
            if (!staticFolderMap.TryGetValue(scheme, out var basePath))
                throw new ApiException(HttpStatusCode.InternalServerError, $"static folder '{scheme}' not configured.") { MessageIsInternal = true };

            return (documentLink, basePath);
        }
        /// <summary>
        /// Needs no login, so a link can be opened by anyone when the anonymous account has the
        /// right. The logged-in user, if any, is tried first. The anonymous account is tried next,
        /// and this also covers a logged-in user who lacks access themselves.
        /// </summary>
        [Route("{uniqueId}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<DocumentLinkResult> GetFileOrFolderInfo(string uniqueId)
        {
            var (documentLink, _) = await GetLinkInfo(uniqueId);
            long userId = GetUserId();
            bool allowed = false;
            // GetUserId returns 0 when the request carries no logged-in user, which skips the
            // personal check.
            if (userId != 0)
            {
                if (await CheckAccess(userId, documentLink.SourceName, documentLink.RelativePath))
                {
                    allowed = true;
                }
            }
            long anonUserId = 0;
            if (!allowed)
            {
                var anonUser = await db.GetAnonymousUserAsync();
                // A missing anonymous account leaves anonUserId at 0, and no access check is run
                // for it.
                anonUserId = anonUser?.Id ?? 0;

                if (anonUserId != 0 && await CheckAccess(anonUserId, documentLink.SourceName, documentLink.RelativePath))
                {
                    allowed = true;
                }
            }

            if (allowed)
            {
                // The token is stored against the link's UniqueId in "N" form, 32 hex digits,
                // which Guid.TryParse in GetLinkInfo accepts again when Download redeems it. A
                // caller with no login gets a token bound to the anonymous account and an empty
                // session id.
                var token = await FilesController.GenerateAndStoreToken(db, documentLink.UniqueId.ToString("N"), userId == 0L ? anonUserId : userId,
                    userId == 0L ? Guid.Empty : db.LoggedInSessionId,
                    RemoteIpAddress, authProvidersConfig.ValidateRequestIP);

                return new DocumentLinkResult { Token = token, UniqueId = documentLink.UniqueId, FileName = Path.GetFileName(documentLink.RelativePath) };
            }

            // The two failures differ so a client can tell them apart: a logged-in user without
            // the right gets 403, and a caller with no login gets 401 so they can be asked to sign
            // in.
            if (userId != 0)
                throw new ApiException(HttpStatusCode.Forbidden, "Access check for accessing document failed") { MessageIsInternal = true };

            throw new ApiException(HttpStatusCode.Unauthorized, "Authorization required");
        }

        /// <summary>
        /// Walks from path up to the source root, asking the database at each level whether the
        /// right is explicitly granted or denied. The first explicit denial returns false at once,
        /// wherever it sits. Otherwise any explicit grant on the path or one of its ancestors
        /// yields true. Levels with no record, or with no defined access, change nothing. Example:
        /// for "a\b\c.txt" it checks "a\b\c.txt", "a\b", "a" and then "". A grant on "a" with
        /// nothing on the others gives true, while a denial on "" still gives false even after a
        /// grant lower down.
        /// </summary>
        public async Task<bool> CheckAccess(long userId, string sourceName, string path, string rightName = "sk.ViewDocument")
        {
            string currentPath = path;
            bool access = false;
            while (true)
            {
                var link = await db.GetDocumentLinkByPathWithAccessCheckAsync(userId, IsInternetRequest, rightName, sourceName, currentPath);
                if (link != null)
                {
                    if (link.DefinedAccess_ == false)
                        return false;
                    if (link.DefinedAccess_ == true)
                        access = true;
                }
                // The root, "", is checked before this test, so the loop always ends after the
                // root has been looked at.
                if (string.IsNullOrEmpty(currentPath))
                    break;
                // Path.GetDirectoryName yields "" for a single segment, null at a root, and the
                // path itself at a root it does not know as one ("\" under Mono). Each is mapped
                // to "", so the next pass checks the root and then the loop ends.
                var parent = Path.GetDirectoryName(currentPath);
                currentPath = parent == currentPath ? "" : parent ?? "";
            }

            return access;
        }

        private static string CombinePath(string basePath, string relative)
        {
            if (string.IsNullOrEmpty(relative))
                return basePath;
            if (basePath.Contains("/"))
                return basePath.RemoveSuffix("/") + "/" + relative.RemovePrefix("/");
            return Path.Combine(basePath, relative);
        }

        /// <summary>
        /// Redeems a token issued by GetFileOrFolderInfo. The token gives back the link id, and
        /// GetLinkInfo runs again, so a link deleted or changed after the token was issued gives
        /// 404 or 400.
        /// </summary>
        [Route("token/{token}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> Download(string token)
        {
            var (uniqueId, _) = await FilesController.ValidateToken(db, token, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            if (uniqueId == null)
                throw new ApiException(HttpStatusCode.NotFound, "Not found");

            var (documentLink, basePath) = await GetLinkInfo(uniqueId);
            var path = CombinePath(basePath, documentLink.RelativePath);

            var fileName = Path.GetFileName(path);
            // "Trident" in the user agent marks Internet Explorer, whose file name is
            // percent-escaped further down before it goes into the response.
            bool isIE = Request.Headers.UserAgent.ToString().Contains("Trident");

            Stream stream = null;
            // The storage is chosen by the same SourceName prefixes that GetLinkInfo tests. A null
            // stream from either cloud reader is reported as 404.
            if (documentLink.SourceName.StartsWith("s3://"))
            {
                stream = fileExplorer.GetAmazonS3FileStream(path);
                if (stream == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "Not found");
                }
            }
            else if (documentLink.SourceName.StartsWith("azureblob://"))
            {
                stream = fileExplorer.GetAzureStorageFileStream(path);
                if (stream == null)
                {
                    throw new ApiException(HttpStatusCode.NotFound, "Not found");
                }
            }
            else
            {
                if (!System.IO.File.Exists(path))
                    throw new ApiException(HttpStatusCode.NotFound, "Not found");
                stream = System.IO.File.OpenRead(path);
            }
            // The length is needed for the response and for the empty check, so every stream
            // chosen above must report a Length.
            long fileSize = stream.Length;

            if (fileSize == 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "the file is empty.");
            }

            if (isIE)
                fileName = Uri.EscapeDataString(fileName);

            if (!extensionMapper.TryGetContentType(fileName, out string mime))
            {
                mime = "application/octet-stream";
            }
            return FilesController.CreateFileResponse(fileName, fileSize, stream, mime);
        }

        /// <summary>
        /// Lists one folder. The caller needs the view right on the folder itself. DocHelper is
        /// given the same user, source and database lookup that CheckAccess uses, so the client can
        /// consult access for the entries it returns. Marker, SearchText and MaxEntries pass
        /// straight through for paging and filtering, and the client fetches at most 100 keys per
        /// request.
        /// </summary>
        [Route("list")]
        [HttpPost]
        public async Task<DocDetailsResponse> GetDocumentsList(DocDetailsRequest details)
        {
            var config = details.Config;
            // GetClient returns null with an error message for an unknown scheme or key. The using
            // block disposes the client when the request ends.
            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                var serverPath = client.GetServerSidePath(config.Path, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, error);
                }

                string sourceName;
                if (config.Scheme == "file://")
                {
                    sourceName = config.ConfigKey;
                }
                else
                {
                    sourceName = config.Scheme + config.ConfigKey;
                }

                if (!await CheckAccess(GetUserId(), sourceName, serverPath, "sk.ViewDocument"))
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to view document failed") { MessageIsInternal = true };
                }
                var docHelper = new DocHelper(this.GetUserId(), sourceName, IsInternetRequest, db.GetDocumentLinkByPathWithAccessCheckAsync);
                var (response, getErrors) = await client.GetDocList(serverPath, docHelper, details.Marker, details.SearchText, details.MaxEntries, maxKeysPerReq: 100);
                if (!string.IsNullOrEmpty(getErrors))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, getErrors);
                }
                return response;
            }
        }

        /// <summary>
        /// Builds the explorer's source list from the links the user may view, one entry per
        /// distinct SourceName. Sources whose key is not in the matching configuration are logged
        /// as warnings and left out. ToDictionary throws if two external connections share the same
        /// type and name.
        /// </summary>
        [Route("configs")]
        [HttpPost]
        public async Task<ListItems<DocumentsConfig>> GetDocConfigs()
        {
            var configs = new List<DocumentsConfig>();
            var links = await db.GetAllDocumentLinksWithAccessCheckAsync(GetUserId(), IsInternetRequest, "sk.ViewDocument");
            var sources = links.Select(d => d.SourceName).Distinct().ToList();

            var connections = (await db.GetAllExternalConnectionAsync()).ToDictionary(c => (c.Type, c.ConnectionName));
            foreach (var path in sources)
            {
                if (path.StartsWith("s3://"))
                {
                    var key = path.Substring("s3://".Length);
                    // When no external connection matches, conn stays null and the config is still
                    // listed, just without a Module.
                    connections.TryGetValue((ExternalConnectionType.AmazonS3StorageClient, key), out var conn);
                    if (fileExplorer.CheckAmazonS3ClientKey(key))
                    {
                        var docConfig = new DocumentsConfig
                        {
                            Module = conn?.Module,
                            Scheme = "s3://",
                            ConfigKey = key
                        };
                        configs.Add(docConfig);
                    }
                    else
                    {
                        Logger.LogMessage(LogSeverity.Warning, $"cannot find config key '{key}' in AmazonS3Config file");

                    }
                }
                else if (path.StartsWith("azureblob://"))
                {
                    var key = path.Substring("azureblob://".Length);
                    connections.TryGetValue((ExternalConnectionType.AzureBlobStorageClient, key), out var conn);
                    if (fileExplorer.CheckAzureBlobStorageClientKey(key))
                    {
                        var docConfig = new DocumentsConfig
                        {
                            Module = conn?.Module,
                            Scheme = "azureblob://",
                            ConfigKey = key
                        };
                        configs.Add(docConfig);
                    }
                    else
                    {
                        Logger.LogMessage(LogSeverity.Warning, $"cannot find config key '{key}' in azureBlobStorage.config file");

                    }
                }
                else
                {
                    var key = path;
                    if (StaticFolder.Folders.ContainsKey(key))
                    {
                        connections.TryGetValue((ExternalConnectionType.StaticFolder, key), out var conn);
                        var docConfig = new DocumentsConfig
                        {
                            Module = conn?.Module,
                            Scheme = "file://",
                            ConfigKey = key
                        };
                        configs.Add(docConfig);
                    }
                    else
                    {
                        Logger.LogMessage(LogSeverity.Warning, $"cannot find config key '{key}' in StaticFolders config file");
                    }
                }
            }

            return configs.WrapInList();
        }

        /// <summary>
        /// Requires the edit right on the converted target path. The client's message is returned
        /// on success and becomes the 400 text on failure.
        /// </summary>
        [Route("createnewfolder")]
        [HttpPost]
        public async Task<string> CreateNewFolder(DocumentsConfig config)
        {
            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                var path = client.GetServerSidePath(config.Path, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, error);
                }

                string sourceName;
                if (config.Scheme == "file://")
                {
                    sourceName = config.ConfigKey;
                }
                else
                {
                    sourceName = config.Scheme + config.ConfigKey;
                }

                // The check runs on the new folder's own path, so ancestor grants or denials
                // decide it, just as CheckAccess resolves any other path.
                if (!await CheckAccess(GetUserId(), sourceName, path, "sk.EditDocument"))
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to create a folder failed") { MessageIsInternal = true };
                }

                if (!client.CreateNewFolder(path, out string message))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, message);
                }
                return message;
            }
        }

        /// <summary>
        /// Deletes the entries named in details.Paths inside the folder given by Config.Path. The
        /// edit right is checked on that folder, and DocHelper lets the client look up access per
        /// entry. A non-empty string from DeleteFiles is an error and becomes 400.
        /// </summary>
        [Route("delete")]
        [HttpPost]
        public async Task Delete(DocumentsListDetails details)
        {
            var config = details.Config;
            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                var serverPath = client.GetServerSidePath(config.Path, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, error);
                }

                string sourceName;
                if (config.Scheme == "file://")
                {
                    sourceName = config.ConfigKey;
                }
                else
                {
                    sourceName = config.Scheme + config.ConfigKey;
                }

                if (!await CheckAccess(GetUserId(), sourceName, serverPath, "sk.EditDocument"))
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to delete document failed") { MessageIsInternal = true };
                }

                var docHelper = new DocHelper(this.GetUserId(), sourceName, IsInternetRequest, db.GetDocumentLinkByPathWithAccessCheckAsync);

                var result = await client.DeleteFiles(serverPath, details.Paths, docHelper);
                if (!string.IsNullOrEmpty(result))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, result);
                }
            }
        }

        /// <summary>
        /// Same flow as Delete, with the edit right checked on the folder and each ChangeNameInfos
        /// entry handed to the client. A non-empty result string is reported as 400.
        /// </summary>
        [Route("rename")]
        [HttpPost]
        public async Task Rename(DocChangeListDetails details)
        {
            var config = details.Config;
            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                var path = client.GetServerSidePath(config.Path, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, error);
                }

                string sourceName;
                if (config.Scheme == "file://")
                {
                    sourceName = config.ConfigKey;
                }
                else
                {
                    sourceName = config.Scheme + config.ConfigKey;
                }

                if (!await CheckAccess(GetUserId(), sourceName, path, "sk.EditDocument"))
                {
                    throw new ApiException(HttpStatusCode.Forbidden, "Access check to rename document failed") { MessageIsInternal = true };
                }

                var docHelper = new DocHelper(this.GetUserId(), sourceName, IsInternetRequest, db.GetDocumentLinkByPathWithAccessCheckAsync);

                var result = await client.RenameFiles(path, details.ChangeNameInfos, docHelper);

                if (!string.IsNullOrEmpty(result))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, result);
                }
            }
        }

        /// <summary>
        /// Receives a multipart upload. The parts are first written to App_Data/uploads, and form
        /// fields ConfigKey, Scheme and Path say where the files go, each defaulting to "". Every
        /// failure before the upload becomes 400 or 403 with an internal-only message.
        /// </summary>
        [Route("upload")]
        [HttpPost]
        public async Task<ListItems<DocChangeNameInfo>> ExplorerUpload()
        {
            FilesController.ValidateMultipartContent(Request);

            var dataDirPath = Path.Combine(ContentRootPath, "App_Data", "uploads");
            // MultipartFormDataStreamProvider writes every file part to disk before this returns,
            // so those files exist even if a later check rejects the request; the finally block
            // removes them.
            var provider = await Request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(dataDirPath));
            var formData = provider.FormData;
            var files = provider.FileData;

            var configKey = formData["ConfigKey"] ?? "";
            var scheme = formData["Scheme"] ?? "";
            string path = formData["Path"] ?? "";

            // Declared outside the try so the finally block can close whatever streams were opened
            // before a failure.
            List<Stream> streams = new List<Stream>();
            try
            {
                using (var client = fileExplorer.GetClient(scheme, configKey, out string errorMsg))
                {
                    if (client == null)
                    {
                        throw new ApiException(HttpStatusCode.BadRequest, errorMsg) { MessageIsInternal = true };
                    }

                    var serverPath = client.GetServerSidePath(path, out string error);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new ApiException(HttpStatusCode.BadRequest, error) { MessageIsInternal = true };
                    }

                    string sourceName;
                    if (scheme == "file://")
                    {
                        sourceName = configKey;
                    }
                    else
                    {
                        sourceName = scheme + configKey;
                    }

                    if (!await CheckAccess(GetUserId(), sourceName, serverPath, "sk.EditDocument"))
                    {
                        throw new ApiException(HttpStatusCode.Forbidden, "Access check for EditDocument failed") { MessageIsInternal = true };
                    }

                    List<string> fileNames = new List<string>();
                    // fileNames and streams are filled in step, so index i of one belongs to index
                    // i of the other when both go to UploadFiles.
                    foreach (var file in files)
                    {
                        var name = file.GetFileName();
                        fileNames.Add(name);
                        streams.Add(file.OpenReadStream());
                    }

                    // A false result with a message is a plain failure. A false result without one
                    // means name clashes, and finalNames is sent back as the error Content so the
                    // client can see which names clashed.
                    if (!client.UploadFiles(serverPath, streams.ToArray(), out List<DocChangeNameInfo> finalNames, fileNames.ToArray(), out string message))
                    {
                        if (!string.IsNullOrEmpty(message))
                        {
                            throw new ApiException(HttpStatusCode.BadRequest, message) { MessageIsInternal = true };
                        }
                        throw new ApiException(HttpStatusCode.BadRequest, "Upload failed due to duplicates") { Content = finalNames.ToArray() };
                    }
                    return finalNames.WrapInList();
                }
            }
            finally
            {
                // Streams are closed before DeleteFiles so the temporary files are no longer held
                // open when they are removed.
                foreach (var stream in streams)
                    stream.Dispose();
                provider.DeleteFiles();
            }
        }

        /// <summary>
        /// First step of an explorer download. It checks that the request names files and that the
        /// client and path resolve, then stores the whole request and returns a token for it.
        /// Access is checked when DownloadFromToken redeems the token, not here.
        /// </summary>
        [Route("getdownloadtoken")]
        [HttpPost]
        public async Task<string> GetExplorerDownloadToken(DocumentsListDetails details)
        {
            var config = details.Config;
            var userId = GetUserId();
            // An empty Paths array is rejected here, because DownloadFromToken would treat it as a
            // multi-file request.
            if (details.Paths.Length == 0)
            {
                throw new ApiException(HttpStatusCode.BadRequest, "Please provide the files to download");
            }

            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                var basePath = client.GetServerSidePath(config.Path, out string error);
                if (!string.IsNullOrEmpty(error))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, error);
                }

                var identifier = Guid.NewGuid();
                var serializedConfig = JsonConvert.SerializeObject(details);
                // The serialized request is kept under the setting name "Temp.sk.ViewDocument"
                // with the new GUID as key and the current UTC time as an OLE Automation date.
                // DownloadFromToken looks it up by the same user, name and key.
                await db.UpsertUserSettingAsync(userId, "Temp.sk.ViewDocument",
                    identifier.ToString(),
                    serializedConfig, DateTime.UtcNow.ToOADate());

                // The token is tied to the GUID string, the user and the current session, so
                // redeeming it leads back to this stored request.
                return await FilesController.GenerateAndStoreToken(db, identifier.ToString(), userId,
                    db.LoggedInSessionId,
                    RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            }
        }


        /// <summary>
        /// Second step of an explorer download. It needs no login because the token carries the
        /// user. The token gives the GUID key and the user id, which together find the stored
        /// request. A missing setting is reported as expired. One path is streamed directly, and
        /// several are zipped.
        /// </summary>
        [Route("download/{token}")]
        [HttpGet]
        [AllowAnonymous]
        public async Task<HttpResponseMessage> DownloadFromToken(string token)
            {
            const string settingName = "Temp.sk.ViewDocument";
            var (uniqueId, tokenObj) = await FilesController.ValidateToken(db, token, RemoteIpAddress, authProvidersConfig.ValidateRequestIP);
            if (uniqueId == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid token or Ip address");
            long userId = tokenObj.UserId;
            var userSetting = await db.GetUserSettingsByKeyAsync(userId, settingName, uniqueId);
            if (userSetting == null)
                throw new ApiException(HttpStatusCode.BadRequest, "Your download request has expired");
            var deserializedConfig = JsonConvert.DeserializeObject<DocumentsListDetails>(userSetting.Value);

            var config = deserializedConfig.Config;

            var allPaths = deserializedConfig.Paths;

            using (var client = fileExplorer.GetClient(config.Scheme, config.ConfigKey, out string errorMsg))
            {
                if (client == null)
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorMsg);
                }

                string sourceName;
                if (config.Scheme == "file://")
                {
                    sourceName = config.ConfigKey;
                }
                else
                {
                    sourceName = config.Scheme + config.ConfigKey;
                }

                // The single-file branch checks the view right with the converted path after
                // RemovePrefix(sourceName). The file always goes out as application/octet-stream
                // with no extension lookup.
                if (allPaths.Length == 1)
                {
                    var path = client.GetServerSidePath(allPaths[0], out string error);
                    var fileName = Path.GetFileName(path);
                    if (!string.IsNullOrEmpty(error))
                    {
                        throw new ApiException(HttpStatusCode.BadRequest, error);
                    }

                    var relativePath = path.RemovePrefix(sourceName);
                    if (!await CheckAccess(userId, sourceName, relativePath))
                    {
                        throw new ApiException(HttpStatusCode.Forbidden, "Access check to download document failed") { MessageIsInternal = true };
                    }

                    var stream = client.ReadBlob(path);

                    long fileSize = stream.Length;

                    if (fileSize == 0)
                    {
                        throw new ApiException(HttpStatusCode.BadRequest, "the file is empty.");
                    }

                    bool isIE = Request.Headers.UserAgent.ToString().Contains("Trident");

                    var mime = "application/octet-stream";
                    return FilesController.CreateFileResponse(fileName, fileSize, stream, mime);
                }
                else
                {
                    // Several files are copied into a new folder under App_Data/temp, named
                    // "documents" plus 32 hex digits, and zipped next to it. Each file keeps only
                    // its file name, so FileMode.CreateNew throws if two selected files share a
                    // name. Zero-length files are skipped and so are absent from the zip.
                    var folderName = "documents" + Guid.NewGuid().ToString("N");
                    var path = Path.Combine(ContentRootPath, "App_Data", "temp", folderName);
                    Directory.CreateDirectory(path);
                    var zipFileName = folderName + ".zip";
                    var zipPath = Path.Combine(ContentRootPath, "App_Data", "temp", zipFileName);
                    try
                    {
                        foreach (var documentsRelativePath in allPaths)
                        {
                            var convertedPath = client.GetServerSidePath(documentsRelativePath, out string error);
                            if (!string.IsNullOrEmpty(error))
                            {
                                throw new ApiException(HttpStatusCode.BadRequest, $"Error in filepath {documentsRelativePath}: {error}");
                            }
                            // Every path is checked before its content is read, so one denied file
                            // aborts the whole download and no zip is made.
                            if (!await CheckAccess(userId, sourceName, convertedPath))
                            {
                                throw new ApiException(HttpStatusCode.Forbidden, "Access check to download document failed") { MessageIsInternal = true };
                            }

                            using (Stream stream = client.ReadBlob(convertedPath))
                            {
                                if (stream.Length > 0)
                                {
                                    using (var dbFileStream = new FileStream(Path.Combine(path, Path.GetFileName(convertedPath)), FileMode.CreateNew))
                                    {
                                        stream.CopyTo(dbFileStream);
                                    }
                                }
                            }
                        }

                        // includeBaseDirectory false puts the files at the root of the archive
                        // rather than inside the temp folder name.
                        ZipFile.CreateFromDirectory(path, zipPath, CompressionLevel.Optimal, false);
                    }
                    catch
                    {
                        System.IO.File.Delete(zipPath);
                        throw;
                    }
                    finally
                    {
                        // The copied files are removed whether zipping worked or not; only the zip
                        // survives.
                        Directory.Delete(path, true);
                    }

                    // DeleteOnClose removes the zip from disk once the response stream is
                    // disposed, so the file lives only as long as the download.
                    var zipStream = new FileStream(zipPath, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.DeleteOnClose);
                    long fileSize = zipStream.Length;

                    if (fileSize == 0)
                    {
                        // Disposing the stream here also deletes the zip, through DeleteOnClose.
                        zipStream.Dispose();
                        throw new ApiException(HttpStatusCode.BadRequest, "the file is empty.");
                    }
                    var mime = "application/zip";
                    // The client always receives the archive as "documents.zip", whatever the temp
                    // name on disk.
                    return FilesController.CreateFileResponse("documents.zip", fileSize, zipStream, mime);
                }
            }
        }
    }
}
