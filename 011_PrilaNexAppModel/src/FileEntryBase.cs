/*
 * Shares one file entry shape, with name, compression, creation time and content, across two id
 * types: FileEntry is keyed by a long and StoredFile by a string.
 */
using System;
using System.IO.Compression;

namespace PrilaNex.AppModel
{
    public class FileEntryBase<TId>
    {
        public TId Id { get; set; }
        public string Name { get; set; }
        public string Compression { get; set; }
        public double Created { get; set; }
        public object Content { get; set; }
    }

    public class FileEntry : FileEntryBase<long>
    {
        /// <summary>
        /// The 0:0 format writes the id as a whole number, so id 42 gives sk.FileEntries/42.
        /// </summary>
        public static string ExternalKey(long id) => String.Format("sk.FileEntries/{0:0}", id);
    }

    public class StoredFile : FileEntryBase<string>
    {
    }
}
