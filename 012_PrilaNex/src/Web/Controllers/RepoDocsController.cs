/*
 * Serves files and directory listings out of the docs and guides Git working trees for the web
 * API. Both endpoints resolve the request to a full path, keep it inside the named repository
 * directory and refuse any path with a dot-prefixed segment, answering 404 in each case. Get
 * streams one file with a content type taken from its extension. GetDirInfo builds a table of
 * contents from AsciiDoc headers: GetDirInfoAsync gathers index.adoc and linked pages, and
 * GetAsciiDocInfoAsync parses each header and pads :order: values so plain string sorting follows
 * numeric order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Security.Claims;
using System.Net;
using Microsoft.AspNet.Identity;
using Database = PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using System.IO;
using System.Runtime.Caching;
using System.Net.Http;
using System.Net.Http.Headers;
using Microsoft.Owin.StaticFiles.ContentTypes;
using PrilaNex.Utils;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/repodocs")]
    public class RepoDocsController : DbController
    {
        private GitHostingConfig gitHostingConfig;
        /// <summary>
        /// Maps file names to MIME types for files other than AsciiDoc.
        /// </summary>
        private IContentTypeProvider extensionMapper;

        public RepoDocsController(Database.DbContext db, GitHostingConfig gitHostingConfig, 
            IContentTypeProvider extensionMapper) : base(db)
        {
            this.gitHostingConfig = gitHostingConfig;
            this.extensionMapper = extensionMapper;
        }

        [HttpGet]
        [Route("files/{repoType}/{repoName}/{*path}")]
        public async Task<HttpResponseMessage> Get(string repoType, string repoName, string path)
        {
            // Any repoType other than docs or guides is answered like a missing file.
            if (!StringUtils.EqualsI(repoType, "docs") && !StringUtils.EqualsI(repoType, "guides"))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            // The repository directory must lie strictly below the collection directory. Because
            // of the trailing separator in the prefix, a repoName that resolves to the collection
            // itself, to a sibling such as docs2, or upward via ".." is rejected.
            string parentDirectory = Path.GetFullPath(Path.Combine(gitHostingConfig.GitReposDirectory, repoType.ToLowerInvariant(), repoName));
            if (!parentDirectory.StartsWith(Path.GetFullPath(Path.Combine(gitHostingConfig.GitReposDirectory, repoType.ToLowerInvariant())) + Path.DirectorySeparatorChar))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");
            string fullFilePath = Path.GetFullPath(Path.Combine(parentDirectory, path));
            // Example: path "../other/a.adoc" resolves outside the repository and fails the prefix
            // test.
            if (!fullFilePath.StartsWith(parentDirectory + Path.DirectorySeparatorChar) || !File.Exists(fullFilePath))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            // A segment starting with '.' rejects the request, which keeps .git contents and
            // hidden files from being served; the split covers the whole full path, including the
            // configured root.
            if (fullFilePath.Split(new char[] { '/', '\\' }).Any(s => s.StartsWith(".")))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            string extension = Path.GetExtension(path);
            string contentType = "";

            // .adoc files are served as text/asciidoc; any other extension must be known to the
            // mapper or the request ends with 404.
            if (StringUtils.EqualsI(extension, ".adoc"))
            {
                contentType = "text/asciidoc";
            }
            else
            {
                if (!extensionMapper.TryGetContentType(fullFilePath, out contentType) || string.IsNullOrEmpty(contentType))
                    throw new ApiException(HttpStatusCode.NotFound, "File type not mapped")
                    {
                        MessageIsInternal = true,
                    };
            }

            var response = new HttpResponseMessage();
            // The StreamContent owns the file stream and closes it with the response;
            // FileShare.Read lets other readers open the file meanwhile.
            response.Content = new StreamContent(File.Open(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read));
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);

            return response;
        }

        [HttpGet]
        [Route("dirinfo/{repoType}/{repoName}/{*path}")]
        public async Task<DocDirInfo> GetDirInfo(string repoType, string repoName, string path)
        {
            if (!StringUtils.EqualsI(repoType, "docs") && !StringUtils.EqualsI(repoType, "guides"))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            string parentDirectory = Path.GetFullPath(Path.Combine(gitHostingConfig.GitReposDirectory, repoType.ToLowerInvariant(), repoName));
            if (!parentDirectory.StartsWith(Path.GetFullPath(Path.Combine(gitHostingConfig.GitReposDirectory, repoType.ToLowerInvariant())) + Path.DirectorySeparatorChar))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");
            // A null path means the repository directory itself, which is why equality with
            // parentDirectory is allowed here.
            string fullDirPath = Path.GetFullPath(Path.Combine(parentDirectory, path ?? ""));
            if ((fullDirPath != parentDirectory && !fullDirPath.StartsWith(parentDirectory + Path.DirectorySeparatorChar)) || !Directory.Exists(fullDirPath))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            if (fullDirPath.Split(new char[] { '/', '\\' }).Any(s => s.StartsWith(".")))
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            // A null result means the directory has no usable index.adoc.
            var dirInfo = await GetDirInfoAsync(fullDirPath);

            if (dirInfo == null)
                throw new ApiException(HttpStatusCode.NotFound, "File not found");

            return dirInfo;
        }

        /// <summary>
        /// Builds the listing for one directory, or returns null when index.adoc is missing or has
        /// no title line. The links are the sibling .adoc files that declare an :order: plus each
        /// subdirectory whose index.adoc has a title. They are sorted by the padded order string.
        /// </summary>
        private static async Task<DocDirInfo> GetDirInfoAsync(string dirPath)
        {
            string idxPath = Path.Combine(dirPath, "index.adoc");
            if (!File.Exists(idxPath))
                return null;

            var dirInfo = new DocDirInfo();
            dirInfo.Index = await GetAsciiDocInfoAsync(idxPath);
            if (dirInfo.Index == null)
                return null;
            dirInfo.Index.RelFileName = "index.adoc";
            dirInfo.Links = new List<DocFileInfo>();
            
            foreach (string filePath in Directory.EnumerateFiles(dirPath, "*.adoc"))
            {
                string fileName = Path.GetFileName(filePath);

                if (StringUtils.EqualsI(fileName, "index.adoc"))
                    continue;

                var info = await GetAsciiDocInfoAsync(filePath);

                // Pages without a title line or without :order: are left out of the links.
                if (info == null || string.IsNullOrEmpty(info.Order)) 
                    continue;

                info.RelFileName = fileName;

                dirInfo.Links.Add(info);
            }

            foreach (var subdir in Directory.EnumerateDirectories(dirPath))
            {
                string subIdxPath = Path.Combine(subdir, "index.adoc");
                
                if (!File.Exists(subIdxPath))
                    continue;

                var info = await GetAsciiDocInfoAsync(subIdxPath);
                if (info == null)
                    continue;
                // Subdirectory links point at their index with forward slashes, e.g.
                // "setup/index.adoc". They are kept even with an empty Order, which sorts before
                // any non-empty one.
                info.RelFileName = Path.Combine(Path.GetFileName(subdir), "index.adoc").Replace('\\', '/');

                dirInfo.Links.Add(info);
            }

            dirInfo.Links.Sort((DocFileInfo a, DocFileInfo b) => a.Order.CompareTo(b.Order));
            
            return dirInfo;
        }

        /// <summary>
        /// Reads the AsciiDoc header: the first line must be "= Title", otherwise the result is
        /// null. Reading stops at the first blank line. The :access-right: and :order: attributes
        /// seen before that line are trimmed and kept, and a later duplicate replaces an earlier
        /// one.
        /// </summary>
        public static async Task<DocFileInfo> GetAsciiDocInfoAsync(string path)
        {
            bool first = true;
            string title = "";
            string accessRight = "";
            string order = "";

            await foreach (var line in Utilities.ReadLinesAsync(path))
            {
                if (first)
                {
                    if (string.IsNullOrWhiteSpace(line) || !line.StartsWith("= "))
                        return null;

                    title = line.Substring("= ".Length);
                    first = false;
                }

                if (string.IsNullOrWhiteSpace(line))
                    break;

                if (line.StartsWith(":access-right: "))
                {
                    accessRight = line.Substring(":access-right: ".Length).Trim();
                }

                if (line.StartsWith(":order: "))
                {
                    order = line.Substring(":order: ".Length).Trim();
                }
            }

            return new DocFileInfo
            {
                Title = title,
                AccessRight = accessRight,
                Order = String.Join(".",
                            order.Split(new char[] { '.' }, StringSplitOptions.RemoveEmptyEntries).Select(s => 
                            {
                                // Each numeric order segment is padded to five digits so string
                                // comparison matches numeric order: "2.10" becomes "00002.00010"
                                // and sorts after "2.9", which becomes "00002.00009". Non-numeric
                                // segments stay as written, and empty segments are dropped.
                                if(!int.TryParse(s, out int num)) 
                                    return s;
                                return num.ToString("00000");
                            })),
            };
        }
    }
}
