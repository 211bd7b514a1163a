using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading.Tasks;

namespace PrilaNex.AppModel
{
    public class FileSystemBlobStorage : IBlobStorageFactory
    {
        private string rootPath;

        public FileSystemBlobStorage(string rootPath)
        {
            this.rootPath = rootPath;
        }

        public string ShortName => "fs";

        public IBlobStorageClient CreateClient(LogExceptionDelegate log, string key = "PrilaNex.FileStorage")
        {
            return new Client(this.rootPath, log, key);
        }

        private class Client : IBlobStorageClient
        {
            private string ConfigKey;
            private string rootPath;
            public readonly LogExceptionDelegate Log;

            public Client(string rootPath, LogExceptionDelegate log, string key)
            {
                this.rootPath = rootPath;
                // A null log is replaced by a no-op delegate so the client can call Log without
                // checks.
                Log = log ?? new LogExceptionDelegate((a, b, c) => { });
                this.ConfigKey = key;
            }
                
            public bool DisableCache { get; set; }
            public int MaxReadRetries { get; set; }

            public Stream ReadBlob(string key)
            {
                // A missing file gives null rather than an exception; the caller owns the returned
                // stream.
                string path = FullKey(key);
                if (File.Exists(path))
                    return File.OpenRead(path);
                return null;
            }

            public void WriteBlob(string key, Stream fileStream)
            {
                string path = FullKey(key);
                string dir = Path.GetDirectoryName(path);
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                // FileMode.Create truncates an existing file, so a write fully replaces the old
                // content; copying starts at the source stream's current position.
                using (var f = File.Open(path, FileMode.Create))
                    fileStream.CopyTo(f);
            }

            public void Dispose()
            {

            }

            public bool Delete(string key)
            {
                // File.Delete does not throw when the file is absent, so this returns true whether
                // or not anything was removed.
                File.Delete(FullKey(key));
                return true;
            }

            public bool Exists(string key)
            {
                return File.Exists(FullKey(key));
            }

            private string FullKey(string key)
            {
                // Leading backslashes are removed because Path.Combine returns its second argument
                // unchanged when that argument is rooted, which would drop rootPath.
                key = key.TrimStart('\\');
                return WithinRoot(Path.Combine(rootPath, key));
            }

            /// <summary>
            /// Both the root and the candidate are resolved to absolute paths, with "." used for an
            /// empty value. The candidate must equal the root or start with the root plus a
            /// separator, compared without regard to case. For root "C:\data", "C:\data\..\other"
            /// resolves to "C:\other" and throws, and "C:\data2\x" throws too because the separator
            /// is required. On success the unresolved path is returned.
            /// </summary>
            private string WithinRoot(string path)
            {
                string root = Path.GetFullPath(string.IsNullOrEmpty(rootPath) ? "." : rootPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path);
                if (!string.Equals(full, root, StringComparison.OrdinalIgnoreCase)
                    && !full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new UnauthorizedAccessException("The path is outside the storage folder");
                return path;
            }

            /// <summary>
            /// Turns forward slashes into backslashes and returns Path.GetFileName of the result;
            /// callers use it to cut caller-supplied names down to one segment before joining them
            /// to a folder.
            /// </summary>
            private string GetCleanFileName(string filePath)
            {
                return Path.GetFileName(filePath.Replace('/', '\\'));
            }

            public List<FileDetails> GetAllFiles(string directoryPath, bool recursive)
            {
                throw new NotImplementedException();
            }

            public string GetServerSidePath(string path,out string errorMsg)
            {
                if(!path.StartsWith("file://"))
                {
                    errorMsg = "Invalid path. Path should start with fileSystem scheme";
                    return "";
                }

                string serverPath = Comparisons.RemovePrefix(path, "file://");

                string configKey = serverPath.Split('/').First();
                if(configKey != this.ConfigKey)
                {
                    errorMsg = "Invalid path. Config key in the path is invalid";
                    return "";
                }

                serverPath = Comparisons.RemovePrefix(serverPath, configKey);
                serverPath = serverPath.Replace("/", "\\");
                errorMsg = "";
                return serverPath;
            }

            public string GetClientSidePath(string path)
            {
                if (!path.StartsWith("\\"))
                    path = "\\" + path;

                return String.Join("", new string[] { "file://", this.ConfigKey, path }).Replace('\\','/');
            }

            /// <summary>
            /// Returns one page of the entries directly inside directoryPath, optionally filtered
            /// by name, leaving out those the helper denies for viewing.
            /// </summary>
            public async Task<(DocDetailsResponse, string)> GetDocList(string directoryPath, DocHelper helper, string marker, string searchText, int maxEntries = 0, int maxKeysPerReq = 100)
            {
                // One entry beyond maxEntries is collected to learn whether another page exists;
                // zero means no limit.
                int maxEntriesForReq = maxEntries == 0 ? 0 : maxEntries + 1;
                var files = new List<DocumentDetails>();
                var path = FullKey(directoryPath);
                // Only the last segment of the search text is used, and it matches anywhere in an
                // entry name, ignoring case.
                var cleanPrefix = string.IsNullOrEmpty(searchText) ? "" : GetCleanFileName(searchText);

                var filepaths = Directory.EnumerateFileSystemEntries(path).ToList();

                if (!string.IsNullOrEmpty(cleanPrefix))
                {
                    filepaths = filepaths.Where(f => Path.GetFileName(f).IndexOf(cleanPrefix, StringComparison.InvariantCultureIgnoreCase) >= 0).ToList();
                }

                // The marker is the position to start from in this call's filtered listing; an
                // empty or non-numeric marker starts at 0. Paging stays consistent only while the
                // folder's contents and enumeration order are the same between calls.
                if(!Int32.TryParse(marker, out int i))
                {
                    i = 0;
                }
                int lastAdded = -1;
                for (; i < filepaths.Count; i++ )
                {
                    var filepath = filepaths[i];
                    // The path relative to the root; both the rights check and the client-side
                    // path are built from it.
                    var relPath = Comparisons.RemovePrefix(filepath, rootPath);

                    if(await helper.AccessDeniedCheck(relPath, Right.ViewDocument))
                        continue;

                    var fullpath = GetClientSidePath(relPath);

                    // The limit is tested after the rights check, so denied entries never count
                    // towards a page.
                    if (maxEntriesForReq != 0 && files.Count >= maxEntriesForReq)
                        break;

                    // Entries that are neither a folder nor a file at this point, such as one
                    // removed since enumeration, are skipped.
                    if (Directory.Exists(filepath))
                    {
                        var dir = new DirectoryInfo(filepath);
                        var fd = new DocumentDetails
                        {
                            Name = dir.Name,
                            FullPath = fullpath,
                            CreationDate = dir.CreationTimeUtc.ToOADate(),
                            LastModified = dir.LastWriteTimeUtc.ToOADate(),
                            Size = 0,
                            Type = "folder"
                        };
                        files.Add(fd);
                        lastAdded = i;
                    }
                    else if (File.Exists(filepath))
                    {
                        var fi = new FileInfo(filepath);
                        var fd = new DocumentDetails();
                        fd.Name = fi.Name;
                        fd.FullPath = fullpath;
                        fd.CreationDate = fi.CreationTimeUtc.ToOADate();
                        fd.LastModified = fi.LastWriteTimeUtc.ToOADate();
                        fd.Size = fi.Length;
                        fd.Type = "file";
                        files.Add(fd);
                        lastAdded = i;
                    }
                }

                string nextMarker = "";
                // Worked example with maxEntries 2 and five visible entries: indexes 0, 1 and 2
                // are collected and the loop stops at 3. The extra entry 2 is then dropped and "2"
                // becomes the next marker, so the next call starts with that entry. When no extra
                // entry was found, nextMarker stays empty to mark the last page.
                if (maxEntriesForReq != 0 && files.Count > maxEntries)
                {
                    nextMarker = lastAdded.ToString();
                    files.RemoveAt(files.Count - 1);
                }

                // The second element of the tuple is always empty here.
                return (new DocDetailsResponse { Documents = files.ToArray(), NextMarker = nextMarker }, "");
            }

            /// <summary>
            /// A file at the path makes this fail. An existing folder counts as success, with a
            /// message saying so. Otherwise the folder and any missing parents are created.
            /// </summary>
            public bool CreateNewFolder(string path, out string errorMsg)
            {
                if (this.Exists(path))
                {
                    errorMsg = "Folder name conflicts with the file already existing in the same directory";
                    return false;
                }

                if (Directory.Exists(this.FullKey(path)))
                {
                    errorMsg = "Folder with the name already exists";
                    return true;
                }

                errorMsg = "Success";
                Directory.CreateDirectory(this.FullKey(path));
                return true;
            }

            /// <summary>
            /// Works in two passes, so a rights failure on any name leaves every file in place.
            /// Returns "" on success, or a message listing the names involved.
            /// </summary>
            public async Task<string> DeleteFiles(string folderPath, string[] fileNames, DocHelper helper)
            {
                string errorMsg = "";
                for (int i = 0; i < fileNames.Length; i++)
                {
                    var fileName = GetCleanFileName(fileNames[i]);
                    var fileRelPath = Path.Combine(folderPath, fileName);

                    if (await helper.AccessDeniedCheck(fileRelPath, Right.EditDocument))
                    {
                        errorMsg += " " + fileName + ",";
                    }
                }

                if (!string.IsNullOrEmpty(errorMsg))
                {
                    return "you donot have edit permission on some files:" + Comparisons.RemoveSuffix(errorMsg, ",");
                }
                
                // Names that no longer exist are collected and reported, but the other files are
                // still deleted.
                foreach (var fileName in fileNames)
                {
                    var filePath = Path.Combine(folderPath, GetCleanFileName(fileName));
                    if (Exists(filePath))
                    {
                        Delete(filePath);
                    }
                    else
                    {
                        // This pass reports the name as given, while the rights message uses the
                        // cleaned name.
                        errorMsg += " " + fileName + ",";
                    }
                }

                if (!string.IsNullOrEmpty(errorMsg))
                {
                    return "some files doesnot exist:" + Comparisons.RemoveSuffix(errorMsg, ",");
                }

                return "";
            }

            /// <summary>
            /// Every rename is checked before any file moves: edit rights on the old name, and no
            /// existing file or folder with the new name. The three kinds of error are joined with
            /// "| ", empty parts included, so a lone folder clash gives "| | Folder with the new
            /// name ...".
            /// </summary>
            public async Task<string> RenameFiles(string folderPath, DocChangeNameInfo[] changeNameInfo, DocHelper helper)
            {
                string permissionError = "";
                string fileExistsError = "";
                string folderExistsError = "";

                for (int i = 0; i < changeNameInfo.Length; i++)
                {
                    var fileName = GetCleanFileName(changeNameInfo[i].OldName);
                    var newName = GetCleanFileName(changeNameInfo[i].NewName);
                    var fileRelPath = Path.Combine(folderPath, fileName);
                    var newPath = Path.Combine(folderPath, newName);

                    if (await helper.AccessDeniedCheck(fileRelPath, Right.EditDocument)) 
                    {
                        permissionError += " " + fileName + ",";
                    }

                    // Exists, the folder check and the moves all go through FullKey, so paths
                    // joined to folderPath are still held inside the root.
                    if (Exists(newPath))
                    {
                        fileExistsError += "file with the new name " + newName + " already exists,";
                    }

                    if (Directory.Exists(this.FullKey(newPath)))
                    {
                        folderExistsError += "Folder with the new name " + newName + " already exists,";
                    }
                }

                if (!string.IsNullOrEmpty(permissionError))
                {
                    permissionError = "you donot have edit permission on some files:" + Comparisons.RemoveSuffix(permissionError, ",");
                }

                if (!string.IsNullOrEmpty(fileExistsError))
                {
                    fileExistsError = Comparisons.RemoveSuffix(fileExistsError, ",");
                }

                if (!string.IsNullOrEmpty(folderExistsError))
                {
                    folderExistsError = Comparisons.RemoveSuffix(folderExistsError, ",");
                }

                if (!string.IsNullOrEmpty(permissionError + fileExistsError + folderExistsError))
                {
                    return string.Join("| ", new string[] { permissionError, fileExistsError, folderExistsError });
                }

                for (int i = 0; i < changeNameInfo.Length; i++)
                {
                    var fileRelPath = Path.Combine(folderPath, GetCleanFileName(changeNameInfo[i].OldName));
                    var newName = Path.Combine(folderPath, GetCleanFileName(changeNameInfo[i].NewName));
                    // File.Move throws if the source is missing; if one move fails, the renames
                    // before it stay done.
                    File.Move(FullKey(fileRelPath), FullKey(newName));
                }

                return "";
            }

            /// <summary>
            /// fileNames must line up with fileStreams by position. If any name matches an existing
            /// folder, it returns false without writing anything, listing those names in duplicates
            /// with an empty OldName.
            /// </summary>
            public bool UploadFiles(string directoryPath, Stream[] fileStreams, out List<DocChangeNameInfo> duplicates, string[] fileNames, out string errorMsg)
            {
                errorMsg = "";
                duplicates = new List<DocChangeNameInfo>();
                var fullDirectoryPath = FullKey(directoryPath);

                if (!Directory.Exists(fullDirectoryPath))
                {
                    Directory.CreateDirectory(fullDirectoryPath);
                }

                bool folderClash = false;
                int index = 0;
                foreach (var file in fileStreams)
                {
                    var fileName = fileNames[index];
                    // fullDirectoryPath already contains the root, so WithinRoot is applied to the
                    // joined path directly.
                    if (Directory.Exists(WithinRoot(Path.Combine(fullDirectoryPath, fileName))))
                    {
                        folderClash = true;
                        duplicates.Add(new DocChangeNameInfo() { OldName = "", NewName = fileName });
                    }
                    index++;
                }

                if (folderClash)
                {
                    return false;
                }

                index = 0;
                foreach (var file in fileStreams)
                {
                    var fileName = fileNames[index];
                    var filenameWithoutExtenstion = Path.GetFileNameWithoutExtension(fileName);
                    var fileExtension = Path.GetExtension(fileName);
                    var fileRelPath = WithinRoot(Path.Combine(fullDirectoryPath, fileName));
                    var changedBackupSaveName = filenameWithoutExtenstion + "-backup";

                    // An existing file is moved aside to the first free name of the form
                    // name-backupN.ext, with N counting from 1. With report.pdf and
                    // report-backup1.pdf present, the old file becomes report-backup2.pdf, and
                    // duplicates records that name against report.pdf.
                    if (File.Exists(fileRelPath))
                    {
                        string newPath;
                        int j = 1;

                        while (true)
                        {
                            newPath = Path.Combine(fullDirectoryPath, changedBackupSaveName + j.ToString() + fileExtension);
                            if(!File.Exists(newPath))
                                break;
                            j++;
                        }

                        duplicates.Add(new DocChangeNameInfo() { OldName =  changedBackupSaveName + j.ToString() +fileExtension ,NewName = fileName });

                        File.Move(fileRelPath, newPath);
                    }

                    // Any old file was moved away just above, so OpenWrite creates a new file
                    // here. OpenWrite alone does not truncate, so this order keeps stale bytes out
                    // of the result.
                    using(var fileStream = File.OpenWrite(fileRelPath))
                    {
                        file.CopyTo(fileStream);
                    }

                    index++;
                }

                return true;
            }
        }
    }
}
