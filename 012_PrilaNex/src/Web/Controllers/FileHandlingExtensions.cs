/*
 * Extension helpers for a multipart part already saved to a local file: size and read stream come
 * from that saved file, and the name comes from the part's Content-Disposition header.
 */
using System;
using System.Net.Http;
using System.IO;

namespace PrilaNex.Web.Controllers
{
    public static class FileHandlingExtensions
    {
        public static long Length(this MultipartFileData fileData)
        {
            return new FileInfo(fileData.LocalFileName).Length;
        }

        public static Stream OpenReadStream(this MultipartFileData fileData)
        {
            return File.OpenRead(fileData.LocalFileName);
        }

        public static string GetFileName(this MultipartFileData fileData)
        {
            // Quotes are stripped and Path.GetFileName keeps only the last segment, so "dir/a.txt"
            // yields a.txt.
            return Path.GetFileName(fileData.Headers.ContentDisposition.FileName.Replace("\"", ""));
        }
    }
}
