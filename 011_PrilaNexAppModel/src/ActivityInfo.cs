/*
 * Describes an activity: its metadata, its input and output parameter descriptors, its child
 * activities and a list of file hashes, plus SHA-256 helpers that fingerprint an activity folder.
 * GetFileHashesFromFolder walks the folder recursively, each subfolder before the files, with both
 * sorted by path. It records directories with an empty hash and files with a lowercase hex SHA-256
 * and their OLE Automation last-write time. CalculateCombinedHash then hashes the joined
 * "name:hash" entries, so CalculateSavedHash fingerprints the stored list; both the order and the
 * names of the entries change the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;

namespace PrilaNex.AppModel
{ 
    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    public class ActivityInfo
    {
        public string MainFileName { get; set; }
        public string Description { get; set; }
        public bool SingleRun { get; set; }
        public bool IsActive { get; set; }
        public string Group { get; set; }
        public string Function { get; set; }
        public int Order { get; set; }

        // must be a guid - for example the activity can be given a new name or moved to other group and the link to it from the user's Workbook (in the form of Activity Unique ID) will remain valid because of Unique ID's permanence.
        public Guid UniqueId { get; set; }

        public string Schema { get; set; } //CS2JSConverter: Optional

        public ActivityType Type { get; set; }

        [JsonConverter(typeof(RawJsonConverter))]
        public string DisplayInfo { get; set; }
        [JsonConverter(typeof(RawJsonConverter))]
        public string EmailTriggerInfo { get; set; }

        public ActivityInputInfo[] InputInfos { get; set; }
        public ActivityOutputInfo[] OutputInfos { get; set; }
        public FileHash[] FileHashes { get; set; }
        public ActivityInfo[] Children { get; set; }

        /// <summary>
        /// Null gives an empty string, but an empty array still hashes the empty string. Entries
        /// {a.txt, ab} and {sub, ""} become "a.txt:ab,sub:" before hashing. LastModifiedUtc is not
        /// part of the input, so a timestamp change alone leaves the combined hash unchanged.
        /// </summary>
        public static string CalculateCombinedHash(FileHash[] hashes)
        {
            if (hashes == null)
            {
                return string.Empty;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(string.Join(",", hashes.Select(h => h.RelativeName + ":" + h.Hash)));
            using (SHA256 sha = SHA256.Create())
            {
                // Produces 64 lowercase hex characters with the dashes that BitConverter inserts
                // removed.
                return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLower();
            }
        }

        public string CalculateSavedHash()
        {
            return CalculateCombinedHash(FileHashes);
        }

        /// <summary>
        /// Hashes the stream from its current position to the end; the caller keeps ownership of
        /// the stream.
        /// </summary>
        public static string CalculateFileHash(FileStream stream)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLower();
            }
        }

        public static string CalculateFileHash(string path)
        {
            using (FileStream fileStream = File.OpenRead(path))
            {
                return CalculateFileHash(fileStream);
            }
        }

        public static FileHash[] GetFileHashesFromFolder(string folder)
        {
            List<FileHash> hashArray = new List<FileHash>();
            PushToHashArray(folder, hashArray);
            return hashArray.ToArray();
        }

        /// <summary>
        /// A null sourcePath marks the top-level call. The root folder becomes the base for
        /// relative names and gets no entry itself, while every nested folder is added before its
        /// contents.
        /// </summary>
        private static void PushToHashArray(string fullName, List<FileHash> fileHashes, string sourcePath = null)
        {
            if (sourcePath != null)
            {
                // directory
                fileHashes.Add(new FileHash() { RelativeName = RelativeName(fullName, sourcePath), Hash = "" });
            }
            else
            {
                sourcePath = fullName;
            }
            
            // Sorting makes the list order, and so the combined hash, repeatable for the same
            // folder contents.
            foreach (string subFolder in Directory.EnumerateDirectories(fullName).OrderBy(f => f))
            {
                PushToHashArray(subFolder, fileHashes, sourcePath);
            }

            foreach (string file in Directory.EnumerateFiles(fullName).OrderBy(f => f))
            {
                // prilanexconfig not included in the checksum
                if (!RelativeName(file, sourcePath).ToLower().Equals("prilanexconfig.json"))
                {
                    string hash = CalculateFileHash(file);
                    fileHashes.Add(new FileHash() { RelativeName = RelativeName(file, sourcePath), Hash = hash, LastModifiedUtc = File.GetLastWriteTimeUtc(file).ToOADate() });
                }
            }
        }

        /// <summary>
        /// Requires that folderPath starts with sourcePath followed by one separator. For example,
        /// "C:\a\b\c.txt" with source "C:\a" gives "b\c.txt".
        /// </summary>
        private static string RelativeName(string folderPath, string sourcePath)
        {
            return folderPath.Substring(sourcePath.Length + 1);
        }
    }

    public class ActivityOutputValue
    {
        public object[,] Raw { get; set; }
        public string[,] Display { get; set; }
    }

    /// <summary>
    /// Holds the same content as ActivityOutputValue, but as jagged arrays instead of rectangular
    /// ones.
    /// </summary>
    public class ActivityOutputValueAA
    {
        public object[][] Raw { get; set; }
        public string[][] Display { get; set; }
    }

    /// <summary>
    /// Directory entries carry an empty Hash and a LastModifiedUtc of zero.
    /// </summary>
    public class FileHash{
        public string RelativeName { get; set; }
        public string Hash { get; set; }
        public double LastModifiedUtc { get; set; }
    }
}
