/*
 * Holds an activity's local config, loaded from the JSON file in its folder, together with the
 * folder path. It checks whether the files on disk still match the hashes recorded for them.
 * FromWorkbookPath accepts a workbook only when it is the main file named by its folder's config,
 * and both loaders return null on failure. WriteToFile saves the config and leaves the file
 * hidden.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.IO;
using System.Security.Cryptography;

namespace PrilaNex.net
{
    public class LocalActivityInfo : ActivityInfo
    {
        [JsonIgnore]
        public string DirectoryPath { get; set; }

        /// <summary>
        /// Returns null on any failure, including a missing or invalid PrilaNexConfig.json.
        /// DirectoryPath is not serialized, so it is set here.
        /// </summary>
        public static LocalActivityInfo FromDirectory(string directory)
        {
            try
            {
                var info = JsonConvert.DeserializeObject<LocalActivityInfo>(File.ReadAllText(Path.Combine(directory, "PrilaNexConfig.json")));
                info.DirectoryPath = directory;
                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns null unless the file exists, its folder has a readable config, and the path
        /// equals the folder joined with the config's main file name, compared with EqualsI.
        /// </summary>
        public static LocalActivityInfo FromWorkbookPath(string workbookPath)
        {
            try
            {
                var directory = Path.GetDirectoryName(workbookPath);

                if (!File.Exists(workbookPath))
                    return null;

                var info = LocalActivityInfo.FromDirectory(directory);

                if (info == null)
                    return null;

                if (!workbookPath.EqualsI(Path.Combine(directory, info.MainFileName)))
                    return null;

                return info;
            }
            catch
            {
                return null;
            }
        }

        public string ChangeDescription { get; set; }
        public FileHash[] PublishedFileHashes { get; set; }

        public string CalculatePublishedHash()
        {
            return CalculateCombinedHash(this.PublishedFileHashes);
        }

        /// <summary>
        /// Returns true when every recorded entry matches, false when any differs or is missing,
        /// and null as soon as an IOException occurs, such as a file that cannot be opened. Entries
        /// with an empty hash stand for directories and only need to exist.
        /// </summary>
        public bool? AreSavedHashesCurrent(bool forceHashCheck)
        {
            bool value = true;

            foreach (var hash in FileHashes)
            {
                var path = Path.Combine(DirectoryPath, hash.RelativeName);

                if (String.IsNullOrEmpty(hash.Hash))
                {
                    if (!Directory.Exists(path))
                        value = false;
                }
                else if (!File.Exists(path))
                {
                    value = false;
                }
                else
                {
                    FileStream fs = null;

                    try
                    {
                        fs = File.OpenRead(path);

                        // A forced check compares content hashes. On a match, the recorded
                        // timestamp is written back so the cheaper timestamp check passes next
                        // time. On a mismatch with an unchanged timestamp, the timestamp is moved
                        // so later timestamp-only checks also see the file as changed.
                        if (forceHashCheck)
                        {
                            var hashValue = CalculateFileHash(fs);
                            fs.Dispose();
                            fs = null;

                            if (hash.Hash != hashValue)
                            {
                                if (hash.LastModifiedUtc == File.GetLastWriteTimeUtc(path).ToOADate())
                                    File.SetLastWriteTime(path, DateTime.Now);

                                value = false;
                            }
                            else
                            {
                                File.SetLastWriteTimeUtc(path, DateTime.FromOADate(hash.LastModifiedUtc));
                            }
                        }
                        else
                        {
                            // Without forcing, only the last-write time is compared, stored as an
                            // OLE Automation date.
                            if (hash.LastModifiedUtc != File.GetLastWriteTimeUtc(path).ToOADate())
                                value = false;
                        }
                    }
                    catch (IOException)
                    {
                        return null;
                    }
                    finally
                    {
                        if (fs != null)
                            fs.Dispose();
                    }
                }
            }

            return value;
         }

        /// <summary>
        /// The hidden attribute is cleared first because overwriting a hidden file fails; a missing
        /// file makes that step throw, which is ignored. The file is hidden again after writing.
        /// </summary>
        public void WriteToFile()
        {
            var file = Path.Combine(DirectoryPath, "PrilaNexConfig.json");

            try
            {
                File.SetAttributes(file, File.GetAttributes(file) & ~FileAttributes.Hidden);
            }
            catch { }

            File.WriteAllText(file, JsonConvert.SerializeObject(this));
            File.SetAttributes(file, File.GetAttributes(file) | FileAttributes.Hidden);
        }
    }
}
