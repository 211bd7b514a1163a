/*
 * Adds an extension that deletes every file a multipart provider saved to disk; a failed delete is
 * swallowed so the remaining files are still tried.
 */
using PrilaNex.net;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;

namespace PrilaNex.Web
{ 
    public static class Extensions
    {
        public static void DeleteFiles(this MultipartFormDataStreamProvider provider)
        {
            foreach (var fileData in provider.FileData)
            {
                try
                {
                    File.Delete(fileData.LocalFileName);
                }
                catch { }
            }
        }
    }
}
