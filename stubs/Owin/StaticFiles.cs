// Stand-in for Microsoft.Owin.StaticFiles (UseStaticFiles, IContentTypeProvider,
// FileExtensionContentTypeProvider) and Microsoft.Owin.FileSystems (PhysicalFileSystem):
// GET and HEAD requests for files under the application folder whose extension has a known
// content type are answered with the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles.ContentTypes;

namespace Microsoft.Owin.StaticFiles.ContentTypes
{
    public interface IContentTypeProvider
    {
        bool TryGetContentType(string subpath, out string contentType);
    }

    public class FileExtensionContentTypeProvider : IContentTypeProvider
    {
        public FileExtensionContentTypeProvider()
        {
            Mappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { ".htm", "text/html" }, { ".html", "text/html" }, { ".css", "text/css" },
                { ".js", "application/javascript" }, { ".mjs", "application/javascript" }, { ".map", "application/json" },
                { ".json", "application/json" }, { ".xml", "text/xml" }, { ".txt", "text/plain" }, { ".csv", "text/csv" },
                { ".md", "text/markdown" }, { ".pdf", "application/pdf" }, { ".rtf", "application/rtf" },
                { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
                { ".bmp", "image/bmp" }, { ".ico", "image/x-icon" }, { ".svg", "image/svg+xml" }, { ".webp", "image/webp" },
                { ".tif", "image/tiff" }, { ".tiff", "image/tiff" },
                { ".woff", "application/font-woff" }, { ".woff2", "font/woff2" }, { ".ttf", "application/octet-stream" },
                { ".eot", "application/vnd.ms-fontobject" }, { ".otf", "font/otf" },
                { ".zip", "application/zip" }, { ".gz", "application/x-gzip" }, { ".7z", "application/x-7z-compressed" },
                { ".mp3", "audio/mpeg" }, { ".wav", "audio/wav" }, { ".mp4", "video/mp4" }, { ".webm", "video/webm" },
                { ".doc", "application/msword" }, { ".dot", "application/msword" },
                { ".docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document" },
                { ".xls", "application/vnd.ms-excel" }, { ".xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" },
                { ".xlsm", "application/vnd.ms-excel.sheet.macroEnabled.12" }, { ".xlsb", "application/vnd.ms-excel.sheet.binary.macroEnabled.12" },
                { ".ppt", "application/vnd.ms-powerpoint" }, { ".pptx", "application/vnd.openxmlformats-officedocument.presentationml.presentation" },
                { ".msg", "application/vnd.ms-outlook" }, { ".eml", "message/rfc822" },
                { ".wasm", "application/wasm" }, { ".manifest", "text/cache-manifest" }, { ".appcache", "text/cache-manifest" },
            };
        }

        public IDictionary<string, string> Mappings { get; }

        public bool TryGetContentType(string subpath, out string contentType)
        {
            contentType = null;
            var ext = Path.GetExtension(subpath ?? "");
            return !string.IsNullOrEmpty(ext) && Mappings.TryGetValue(ext, out contentType);
        }
    }
}

namespace Microsoft.Owin.FileSystems
{
    /// <summary>Files under one root folder; paths outside it are not found.</summary>
    public class PhysicalFileSystem
    {
        readonly string root;

        public PhysicalFileSystem(string root)
        {
            this.root = Path.GetFullPath(root);
        }

        public bool TryGetFileInfo(string subpath, out FileInfo fileInfo)
        {
            fileInfo = null;
            try
            {
                var full = Path.GetFullPath(Path.Combine(root, (subpath ?? "").TrimStart('/', '\\')));
                if (!full.StartsWith(root, StringComparison.Ordinal))
                    return false;
                var fi = new FileInfo(full);
                if (!fi.Exists || (fi.Attributes & FileAttributes.Hidden) != 0 || fi.Name.StartsWith("."))
                    return false;
                fileInfo = fi;
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

namespace Owin
{
    using Microsoft.Owin;

    public static class StaticFileExtensions
    {
        /// <summary>Serves files of the application base folder.</summary>
        public static IAppBuilder UseStaticFiles(this IAppBuilder app)
        {
            var files = new PhysicalFileSystem(AppDomain.CurrentDomain.BaseDirectory);
            var types = new FileExtensionContentTypeProvider();
            return app.Use(async (ctx, next) =>
            {
                var method = ctx.Request.Method;
                if ((method == "GET" || method == "HEAD")
                    && files.TryGetFileInfo(ctx.Request.Path.Value, out var file)
                    && types.TryGetContentType(file.Name, out var contentType))
                {
                    ctx.Response.StatusCode = 200;
                    ctx.Response.ContentType = contentType;
                    ctx.Response.Headers.Set("Last-Modified", file.LastWriteTimeUtc.ToString("r"));
                    if (method == "GET")
                    {
                        using (var fs = file.OpenRead())
                            await fs.CopyToAsync(ctx.Response.Body);
                    }
                    return;
                }
                await next();
            });
        }
    }
}
