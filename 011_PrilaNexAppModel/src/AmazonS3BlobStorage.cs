using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Amazon;
using Amazon.S3.IO;
using Amazon.Runtime;

namespace PrilaNex.AppModel
{
    /// <summary>
    /// Factory for S3 clients; every client it creates shares this instance's AmazonS3BucketInfo
    /// object.
    /// </summary>
    public class AmazonS3BlobStorage : IBlobStorageFactory
    {
        private AmazonS3BucketInfo amazonS3BucketInfo;
        public AmazonS3BlobStorage(AmazonS3BucketInfo amazonS3BucketInfo)
        {
            this.amazonS3BucketInfo = amazonS3BucketInfo;
        }
        public IBlobStorageClient CreateClient(LogExceptionDelegate log, string key = "PrilaNex")
        {
            var s3Config = new AmazonS3Config();
            if (!string.IsNullOrEmpty(this.amazonS3BucketInfo.Region))
            {
                s3Config.RegionEndpoint = RegionEndpoint.GetBySystemName(this.amazonS3BucketInfo.Region);
            }
            if (!string.IsNullOrEmpty(this.amazonS3BucketInfo.ServiceURL))
            {
                s3Config.ServiceURL = this.amazonS3BucketInfo.ServiceURL;
            }

            AmazonS3Client s3Client;
            // A non-empty AccessKeyId selects explicit credentials, paired with SecretAccessKey.
            if (!string.IsNullOrEmpty(this.amazonS3BucketInfo.AccessKeyId))
            {
                s3Client = new AmazonS3Client(this.amazonS3BucketInfo.AccessKeyId, this.amazonS3BucketInfo.SecretAccessKey, s3Config);
            }
            else
            {
                // If the key is emptystring then you can use the default SDK behavor of using the instance IAM role
                // or the current user profile if AWS CLI is already installed on the machine
                // When using SDK default behaviour all we need to do is to create a new instance of the aws client
                s3Client = new AmazonS3Client(s3Config);
            }
            return new Client(s3Client, this.amazonS3BucketInfo, log, key);
        }

        public string ShortName => "s3";

        /// <summary>
        /// Per-caller S3 session bound to one bucket, prefix, config key and log callback; Dispose
        /// releases the AmazonS3Client it was given.
        /// </summary>
        private class Client : IBlobStorageClient, IDisposable
        {
            private AmazonS3BucketInfo info;
            private AmazonS3Client s3;
            private string ConfigKey;
            public readonly LogExceptionDelegate Log;
            /// <summary>
            /// Number of failed existence checks ReadBlob tolerates before giving up; a one-second
            /// sleep follows each failed check.
            /// </summary>
            public int MaxReadRetries { get; set; } = 50;
            public Client(AmazonS3Client s3, AmazonS3BucketInfo info, LogExceptionDelegate log, string key)
            {
                this.s3 = s3;
                this.info = info;
                // A null log is replaced by a no-op, so the Log calls below need no null check.
                this.Log = log ?? ((x, e, y) => { });
                this.ConfigKey = key;
            }

            /// <summary>
            /// When true, ReadBlob and WriteBlob ignore CacheFolder entirely.
            /// </summary>
            public bool DisableCache { get; set; } = false;
            /// <summary>
            /// Returns the cached local file when one exists. Otherwise it waits for the object to
            /// appear in S3 and streams it, or returns null if the object never appears. A cache
            /// hit skips the existence polling, and a read from S3 does not write the cache.
            /// </summary>
            public Stream ReadBlob(string key)
            {
                if (!this.DisableCache && !string.IsNullOrEmpty(this.info.CacheFolder))
                {
                    var filePath = this.CacheFilePath(key);
                    if (filePath != null && File.Exists(filePath))
                    {
                        try
                        {
                            return File.OpenRead(filePath);
                        }
                        catch { }//incase of any kind of exception, get the file again from server
                    }
                }

                var attempt = 0;
                var maxAttempts = 1000;
                // Polls Exists until the object is visible. With MaxReadRetries at 50, the loop
                // makes up to 51 checks with 50 sleeps of maxAttempts (1000) milliseconds, then
                // logs "in 51 attempts" and returns null.
                while (!this.Exists(key))
                {
                    attempt += 1;
                    if (attempt > this.MaxReadRetries)
                    {
                        this.Log(LogSeverity.Error, null, $"Failed to find object with key {this.FullKey(key)} in S3 bucket {this.info.BucketName} in {attempt} attempts");
                        return null;
                    }
                    Thread.Sleep(maxAttempts);
                }

                // attempt counts only the failed checks, so attempt + 1 includes the successful
                // one; two misses followed by a hit logs 3 attempts.
                if (attempt > 0)
                {
                    this.Log(LogSeverity.Warn, null, $"Needed {attempt + 1} attempts to find object with key {this.FullKey(key)} in S3 bucket {this.info.BucketName}");
                }

                var request = new GetObjectRequest
                {
                    BucketName = this.info.BucketName,
                    Key = FullKey(key)
                };

                GetObjectResponse response = this.s3.GetObject(request);
                // The wrapper receives the response stream, the response itself and ContentLength
                // together.
                return new StreamWrapper(response.ResponseStream, response, response.ContentLength);
            }

            /// <summary>
            /// Uploads the stream under FullKey(key), then copies the same stream into the cache
            /// file. AutoCloseStream = false keeps the stream open for that copy, and the Seek back
            /// to 0 requires a seekable stream. The stream is not closed here.
            /// </summary>
            public void WriteBlob(string key, Stream fileStream)
            {
                using (var fileTransferUtility = new TransferUtility(this.s3))
                {
                    var fullkey = this.FullKey(key);
                    this.Log(LogSeverity.Debug, null, "Started uploading to " + fullkey);
                    fileTransferUtility.Upload(new TransferUtilityUploadRequest { InputStream = fileStream, BucketName = this.info.BucketName, Key = this.FullKey(key), AutoCloseStream = false });
                    this.Log(LogSeverity.Debug, null, "Completed uploading to " + fullkey);
                }
                if (!this.DisableCache && !string.IsNullOrEmpty(this.info.CacheFolder))
                {
                    var filePath = this.CacheFilePath(key);
                    if (filePath != null)
                    {
                        // Creates any missing folders implied by slashes in the key; File.Create
                        // throws if the directory does not exist.
                        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                        fileStream.Seek(0, SeekOrigin.Begin);
                        using (var streamToReadFrom = File.Create(filePath))
                        {
                            fileStream.CopyTo(streamToReadFrom);
                        }
                    }
                }
            }

            /// <summary>
            /// Maps a blob key to a file under CacheFolder, or returns null when the resolved path
            /// falls outside it. For CacheFolder /c, key a/b.txt gives /c/a/b.txt, while ../x.txt
            /// resolves to /x.txt, which lacks the /c/ prefix and yields null. The trailing
            /// separator keeps /c2/x.txt from counting as inside /c, and the comparison ignores
            /// case. Cache paths use the bare key, not FullKey.
            /// </summary>
            private string CacheFilePath(string key)
            {
                var baseFolder = Path.GetFullPath(this.info.CacheFolder);
                var filePath = Path.GetFullPath(Path.Combine(baseFolder, key));
                var basePrefix = baseFolder.EndsWith(Path.DirectorySeparatorChar.ToString()) ? baseFolder : baseFolder + Path.DirectorySeparatorChar;
                return filePath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase) ? filePath : null;
            }
            /// <summary>
            /// Disposes the S3 client and clears the field, so a second call does nothing.
            /// </summary>
            public void Dispose()
            {
                this.s3?.Dispose();
                this.s3 = null;
            }

            /// <summary>
            /// Lists the objects whose keys start with the prefixed directoryPath, following
            /// NextMarker from page to page while IsTruncated is set.
            /// </summary>
            public List<FileDetails> GetAllFiles(string directoryPath, bool recursion)
            {
                var result = new List<FileDetails>();
                directoryPath = string.IsNullOrEmpty(info.Prefix) ? directoryPath : info.Prefix + "/" + directoryPath;
                // Depth is measured in slashes. With directoryPath p/docs/ (two slashes),
                // p/docs/a.txt also has two and is kept when recursion is false, while
                // p/docs/sub/b.txt has three and is skipped.
                var baseCount = directoryPath.Count(c => c == '/');
                var listRequest = new ListObjectsRequest
                {
                    BucketName = this.info.BucketName,
                    Prefix = directoryPath
                };
                ListObjectsResponse listResponse;
                do
                {
                    // Blocks on the async call; ConfigureAwait(false) keeps the continuation off
                    // the caller's synchronization context.
                    listResponse = this.s3.ListObjectsAsync(listRequest).ConfigureAwait(false).GetAwaiter().GetResult();

                    //iterate over the received list
                    foreach (var obj in listResponse.S3Objects)
                    {
                        //we donot want to include the files in subfolder if the recursion is set to false
                        if (!recursion)
                        {
                            if (obj.Key.Count(c => c == '/') != baseCount)
                                continue;
                        }
                        var file = new FileDetails()
                        {
                            FullPath = obj.Key,
                            Name = Path.GetFileName(obj.Key),
                            Size = obj.Size ?? 0
                        };
                        // The listing carries no creation time, so CreationDate reuses
                        // LastModified; a missing LastModified becomes the default DateTime.
                        var modifiedDate = obj.LastModified ?? default;
                        file.LastModified = file.CreationDate = modifiedDate;

                        result.Add(file);
                    }
                    listRequest.Marker = listResponse.NextMarker;
                } while (listResponse.IsTruncated ?? false);

                return result;
            }

            //maxKeys is maximum keys read in one s3 request. null is same as spcifying default for s3
            //marker is accepted in the client side format. <configyKey>/path/from/config
            //directory path is also accepted in the same format
            public async System.Threading.Tasks.Task<(DocDetailsResponse, string)> GetDocList(string directoryPath, DocHelper helper, string marker, string searchText, int maxEntries = 0, int maxKeysPerReq = 100)
            {
                // Builds one page of a folder view: direct files and first-level subfolders under
                // directoryPath, filtered by searchText and ViewDocument access. maxEntries 0
                // means no limit. Otherwise maxEntries + 1 entries are gathered: with maxEntries
                // 10, collecting an 11th entry shows that more remain. Errors return a null
                // response with a message; success returns an empty message.
                var maxEntriesForReq = maxEntries == 0 ? 0 : maxEntries + 1; // +1 to know if the list is complete
                var files = new List<DocumentDetails>();
                DocDetailsResponse result = null;
                var prefix = this.FullKey(directoryPath);
                // The trailing slash limits the prefix to the folder's contents and sets
                // baseCount. For Prefix pre and directory docs, the prefix becomes pre/docs/ with
                // baseCount 2. With no Prefix and an empty directory, the prefix stays empty and
                // baseCount is 0.
                if (prefix.Length > 0 && prefix.Last() != '/')
                {
                    prefix += @"/";
                }

                var baseCount = prefix.Count(c => c == '/');
                var folders = new HashSet<string>();
                ListObjectsRequest listRequest;
                // Without a marker, listing starts at the folder's first key. Otherwise the
                // client-side marker is validated and mapped to a full key, and S3 lists only the
                // keys after it.
                if (string.IsNullOrEmpty(marker))
                {
                    listRequest = new ListObjectsRequest
                    {
                        BucketName = this.info.BucketName,
                        Prefix = prefix,
                        MaxKeys = maxKeysPerReq
                    };
                }
                else
                {
                    var serverSidePath = this.GetServerSidePath(marker, out var errorMsg);
                    if (!string.IsNullOrEmpty(errorMsg))
                    {
                        this.Log(LogSeverity.Error, null, @"Incorrect Marker (starting path) send from client side for getting Amazon s3 document list. the marker should start with 's3://<keyName>'");
                        return (result, "Unexpected error");
                    }

                    serverSidePath = this.FullKey(serverSidePath);
                    listRequest = new ListObjectsRequest
                    {
                        BucketName = this.info.BucketName,
                        Prefix = prefix,
                        Marker = serverSidePath,
                        MaxKeys = maxKeysPerReq
                    };
                }

                ListObjectsResponse listResponse;
                try
                {

                    do
                    {
                        listResponse = this.s3.ListObjects(listRequest);

                        //iterate over the received list
                        foreach (var obj in listResponse.S3Objects)
                        {
                            // Stops reading this page once the limit plus one is reached; the
                            // check after the loop then ends paging as well.
                            if (maxEntriesForReq != 0)
                            {
                                if (files.Count >= maxEntriesForReq)
                                    break;
                            }
                            //if it is a file
                            if (obj.Key.Count(c => c == '/') == baseCount)
                            {
                                var filename = this.GetCleanFileName(obj.Key);
                                if (string.IsNullOrEmpty(filename))
                                    continue;
                                if (string.IsNullOrEmpty(searchText) || filename.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                {
                                    var accessDenied = await helper.AccessDeniedCheck(this.GetServerSidePath(this.GetClientSidePath(obj.Key), out _), Right.ViewDocument);
                                    if (accessDenied)
                                        continue;
                                    var file = new DocumentDetails()
                                    {
                                        FullPath = this.GetClientSidePath(obj.Key),
                                        Name = filename,
                                        Size = obj.Size ?? 0,
                                        Type = "file"
                                    };
                                    var modifiedDate = obj.LastModified ?? default;
                                    file.LastModified = file.CreationDate = modifiedDate.ToOADate();

                                    files.Add(file);
                                }
                            }
                            else
                            {
                                // Deeper keys reveal a subfolder: keeping baseCount + 1 segments
                                // of pre/docs/sub/x.txt gives pre/docs/sub. The HashSet emits each
                                // subfolder once, however many keys lie under it, and the entry
                                // takes the first key's LastModified.
                                var filename = string.Join("/", obj.Key.Split('/').Take(baseCount + 1));
                                if (!folders.Contains(filename))
                                {
                                    folders.Add(filename);
                                    var cleanFileName = this.GetCleanFileName(filename);
                                    if (string.IsNullOrEmpty(searchText) || cleanFileName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) >= 0)
                                    {
                                        var accessDenied = await helper.AccessDeniedCheck(this.GetServerSidePath(this.GetClientSidePath(filename), out _), Right.ViewDocument);
                                        // The folder is already in the set, so a denied folder is
                                        // not checked again for later keys under it.
                                        if (accessDenied)
                                            continue;
                                        //then it is a part of the subfolder. extract the folder and add it as a folder type
                                        var file = new DocumentDetails()
                                        {
                                            FullPath = this.GetClientSidePath(filename),
                                            Name = cleanFileName,
                                            Size = 0,
                                            Type = "folder"
                                        };
                                        var modifiedDate = obj.LastModified ?? default;
                                        file.LastModified = file.CreationDate = modifiedDate.ToOADate();

                                        files.Add(file);
                                    }
                                }
                            }
                        }

                        // Also leaves the paging loop, so no further page is requested once the
                        // limit is met.
                        if (maxEntriesForReq != 0)
                        {
                            if (files.Count >= maxEntriesForReq)
                                break;
                        }
                        listRequest.Marker = listResponse.NextMarker;
                    } while (listResponse.IsTruncated ?? false);
                }
                catch (Exception ex)
                {
                    var errorMsg = "Error occured while fetching files from Amazon s3.";
                    this.Log(LogSeverity.Error, ex, errorMsg);
                    return (result, errorMsg + " There may be a connectivity issue with Amazon s3");
                }

                // Only a result with more than maxEntries gets a marker. With maxEntries 10 and 11
                // collected, the 11th entry is removed and the 10th entry's client path becomes
                // NextMarker. Ten or fewer means the listing is complete, and NextMarker stays
                // empty.
                var newMarker = "";
                if (maxEntriesForReq != 0)
                {
                    if (files.Count > maxEntries)
                    {
                        files.RemoveAt(files.Count - 1);
                        newMarker = files.Last().FullPath;
                    }
                }
                result = new DocDetailsResponse()
                {
                    Documents = files.ToArray(),
                    NextMarker = newMarker
                };
                return (result, "");
            }
            /// <summary>
            /// Deletes the prefixed key and returns true; exceptions from the call are not caught
            /// here.
            /// </summary>
            public bool Delete(string key)
            {
                var request = new DeleteObjectRequest
                {
                    BucketName = info.BucketName,
                    Key = FullKey(key)
                };
                s3.DeleteObject(request);
                return true;
            }

            /// <summary>
            /// Checks the prefixed key through S3FileInfo; ReadBlob, CreateNewFolder, RenameFiles
            /// and UploadFiles all rely on this check.
            /// </summary>
            public bool Exists(string key)
            {
                var s3FileInfo = new S3FileInfo(this.s3, info.BucketName, FullKey(key));
                return s3FileInfo.Exists;
            }

            /// <summary>
            /// Prepends Prefix and a slash, e.g. Prefix pre and key docs/a.txt give pre/docs/a.txt;
            /// an empty Prefix leaves the key unchanged.
            /// </summary>
            private string FullKey(string key)
            {
                if (!string.IsNullOrEmpty(info.Prefix))
                {
                    return $"{this.info.Prefix}/{key}";
                }
                return key;
            }

            /// <summary>
            /// Drops the last slash-separated segment: a/b/c.txt gives a/b, and a name without
            /// slashes gives an empty string.
            /// </summary>
            private string GetDirectoryName(string filePath)
            {
                var folders = filePath.Split('/').ToList();
                folders.RemoveAt(folders.Count - 1);
                return string.Join("/", folders);
            }

            /// <summary>
            /// Returns the last segment, so a/b/c.txt gives c.txt and a key ending in / gives an
            /// empty string.
            /// </summary>
            private string GetCleanFileName(string filePath)
            {
                var folders = filePath.Split('/').ToList();
                return folders[folders.Count - 1];
            }

            /// <summary>
            /// Joins the parts with exactly one slash, e.g. docs/ and /a.txt give docs/a.txt; if
            /// either side is empty, the other is returned unchanged.
            /// </summary>
            private string PathCombine(string path1, string path2)
            {
                if (string.IsNullOrEmpty(path1))
                    return path2;
                if (string.IsNullOrEmpty(path2))
                    return path1;

                path1 = path1.TrimEnd('/');
                path2 = path2.TrimStart('/');
                return path1 + "/" + path2;
            }

            //returns empty string and sets error message if there is any issue with the path
            //this function converts the path sent by the client to the actual path in the amazon s3
            //that means tehe path sent state should start with the configKey and the path in the config folder only
            //returns the path and empty message if there is no issue
            //the server side key should not start wiht the leading /
            //the marker should start with opening folder leaving the hidden folders we add by default
            public string GetServerSidePath(string path, out string errorMsg)
            {
                if (!path.StartsWith("s3://"))
                {
                    errorMsg = "Invalid path. Path should start with s3 scheme";
                    return "";
                }
                var key = path.RemovePrefix("s3://");
                var keyInPath = key.Split('/').First();
                if (keyInPath != ConfigKey)
                {
                    //config key does not match with the one sent in the path
                    errorMsg = "Invalid path. Config key in the path is invalid";
                    return "";
                }
                key = key.RemovePrefix(keyInPath);
                key = key.TrimStart('/');
                errorMsg = "";
                return key;
            }
            public string GetClientSidePath(string path)
            {
                var clientPath = "";
                if (!string.IsNullOrEmpty(this.info.Prefix) && path.StartsWith(this.info.Prefix))
                {
                    clientPath = path.Substring(this.info.Prefix.Length);
                }
                else
                {
                    clientPath = path;
                }
                clientPath = this.PathCombine("s3://" + ConfigKey, clientPath);
                return clientPath;
            }

            /// <summary>
            /// A folder is an object whose key ends in /. An existing plain object with the same
            /// name blocks creation and returns false. An existing folder returns true with a
            /// message, so true does not always mean a new object was written.
            /// </summary>
            public bool CreateNewFolder(string path, out string errorMsg)
            {
                //check if a file in the folder exists
                if (this.Exists(path))
                {
                    errorMsg = "Folder name conflicts with the file already existing in the same directory";
                    return false;
                }
                path += "/";
                if (this.Exists(path))
                {
                    errorMsg = "Folder with the name already exists";
                    return true;
                }

                var request = new PutObjectRequest
                {
                    BucketName = info.BucketName,
                    Key = FullKey(path)
                };

                try
                {
                    this.s3.PutObject(request);
                }
                catch (Exception ex)
                {
                    errorMsg = "There may be a connectivity issue with Amazon s3";
                    this.Log(LogSeverity.Error, ex, "Error occured while trying to create new folder on Amazon s3");
                    return false;
                }

                errorMsg = "Success";
                return true;
            }
            /// <summary>
            /// Checks EditDocument for every file before deleting any; a single denied file cancels
            /// the whole batch, and the message lists the denied names. Only the last segment of
            /// each name is used, placed under folderPath. All keys go to S3 in one DeleteObjects
            /// call, and any per-key errors from it are reported back.
            /// </summary>
            public async System.Threading.Tasks.Task<string> DeleteFiles(string folderPath, string[] fileNames, DocHelper helper)
            {
                var errorMsg = "";
                var request = new DeleteObjectsRequest
                {
                    BucketName = this.info.BucketName,
                };
                for (var i = 0; i < fileNames.Length; i++)
                {
                    var fileName = this.GetCleanFileName(fileNames[i]);
                    var path = this.PathCombine(folderPath, fileName);

                    request.AddKey(this.FullKey(path));
                    var accessDenied = await helper.AccessDeniedCheck(path, Right.EditDocument);
                    if (accessDenied)
                        errorMsg += " " + fileName + ",";
                }
                if (!string.IsNullOrEmpty(errorMsg))
                {
                    return "you donot have edit permission on some files:" + errorMsg.RemoveSuffix(",");
                }

                try
                {
                    DeleteObjectsResponse response = this.s3.DeleteObjects(request);
                    if (response.DeleteErrors.Count > 0)
                    {
                        return "s3 server threw errors while deleting the files -> " + string.Join(", ", response.DeleteErrors.Select(v => v.Key + ": " + v.Message));
                    }
                }
                catch (Exception ex)
                {
                    var errMsg = "Exception thrown while deleting files from Amazon s3.";
                    this.Log(LogSeverity.Error, ex, errMsg);
                    return errMsg + " There may be a connection issue with s3";
                }
                return "";
            }
            /// <summary>
            /// Validates every rename first, collecting the names that lack EditDocument and the
            /// targets that already exist. Any problem returns both lists joined by "| " and
            /// renames nothing. Each rename is then a copy to the new key followed by a delete of
            /// the old one.
            /// </summary>
            public async System.Threading.Tasks.Task<string> RenameFiles(string folderPath, DocChangeNameInfo[] changeNameInfo, DocHelper helper)
            {
                var permissionError = "";
                var fileExistsError = "";
                for (var i = 0; i < changeNameInfo.Length; i++)
                {
                    var fileName = this.GetCleanFileName(changeNameInfo[i].OldName);
                    var newFileName = this.GetCleanFileName(changeNameInfo[i].NewName);
                    var path = this.PathCombine(folderPath, fileName);
                    var newPath = this.PathCombine(folderPath, newFileName);

                    var accessDenied = await helper.AccessDeniedCheck(path, Right.EditDocument);

                    if (accessDenied)
                        permissionError += " " + fileName + ",";
                    if (this.Exists(newPath))
                    {
                        fileExistsError += "file with the new name " + newFileName + " already exists,";
                    }
                }

                if (!string.IsNullOrEmpty(permissionError))
                {
                    permissionError = "you donot have edit permission on some files:" + permissionError.RemoveSuffix(",");
                }
                if (!string.IsNullOrEmpty(fileExistsError))
                {
                    fileExistsError = fileExistsError.RemoveSuffix(",");
                }
                if (!string.IsNullOrEmpty(permissionError + fileExistsError))
                {
                    return string.Join("| ", permissionError, fileExistsError);
                }
                try
                {
                    // Renames run one at a time, so an exception stops the loop with the earlier
                    // renames already done.
                    for (var i = 0; i < changeNameInfo.Length; i++)
                    {
                        var oldPath = this.PathCombine(folderPath, this.GetCleanFileName(changeNameInfo[i].OldName));
                        var newPath = this.PathCombine(folderPath, this.GetCleanFileName(changeNameInfo[i].NewName));

                        var request = new CopyObjectRequest
                        {
                            SourceBucket = info.BucketName,
                            SourceKey = this.FullKey(oldPath),
                            DestinationBucket = info.BucketName,
                            DestinationKey = this.FullKey(newPath),
                        };

                        this.s3.CopyObject(request);
                        this.Delete(oldPath);
                    }
                }
                catch (Exception ex)
                {
                    var errMsg = "Error occured while renaming";
                    this.Log(LogSeverity.Error, ex, errMsg);
                    return errMsg + " .There may be a connection issue with Amazon s3";
                }

                return "";
            }
            /// <summary>
            /// Uploads each stream under directoryPath, using the name at the same index in
            /// fileNames. An existing object is backed up first and then overwritten. Returns false
            /// with a message on the first failure; files handled before that stay uploaded.
            /// </summary>
            public bool UploadFiles(string directoryPath, Stream[] fileStreams, out List<DocChangeNameInfo> duplicates, string[] fileNames, out string errorMsg)
            {
                errorMsg = "";
                duplicates = new List<DocChangeNameInfo>();
                var i = 0;
                foreach (var fileStream in fileStreams)
                {
                    var filename = fileNames[i];

                    var filenameWithoutExtention = Path.GetFileNameWithoutExtension(filename);
                    var extention = Path.GetExtension(filename);
                    var path = this.PathCombine(directoryPath, filename);
                    // A backup is named name-backupN.ext with the first free N: if report.pdf
                    // exists and report-backup1.pdf is taken, the copy goes to report-backup2.pdf.
                    var baseName = filenameWithoutExtention + "-backup";

                    //the path already exists
                    if (this.Exists(path))
                    {
                        //rename the old file
                        string backupName;
                        int j = 1;
                        while (true)
                        {
                            backupName = this.PathCombine(directoryPath, baseName + j.ToString() + extention);
                            if (!this.Exists(backupName))
                            {
                                break;
                            }
                            j += 1;
                        }

                        // Each duplicates entry pairs the backup's file name, without its
                        // directory, as OldName with the uploaded name as NewName.
                        duplicates.Add(new DocChangeNameInfo() { OldName = baseName + j.ToString() + extention, NewName = filename });

                        var request = new CopyObjectRequest
                        {
                            SourceBucket = info.BucketName,
                            SourceKey = this.FullKey(path),
                            DestinationBucket = info.BucketName,
                            DestinationKey = this.FullKey(backupName)
                        };

                        try
                        {
                            this.s3.CopyObject(request);
                        }
                        catch (Exception ex)
                        {
                            this.Log(LogSeverity.Error, ex, "Error occured while taking a backup of a file on Amazons3");
                            errorMsg = "Unable to complete the upload. There may be an issue with Amazon s3 connection";
                            return false;
                        }
                    }
                    try
                    {
                        using (var fileTransferUtility = new TransferUtility(this.s3))
                        {
                            // Uploads to the original key, replacing any object that was just
                            // backed up.
                            fileTransferUtility.Upload(fileStream, this.info.BucketName, this.FullKey(path));
                        }
                    }
                    catch (Exception ex)
                    {
                        this.Log(LogSeverity.Error, ex, "Error occured while uploading a file on Amazons3");
                        errorMsg = "Unable to complete the upload. There may be an issue with Amazon s3 connection";
                        return false;
                    }
                    // i advances only after a successful upload, keeping fileNames aligned with
                    // fileStreams.
                    i++;
                }

                return true;
            }

        }
        /// <summary>
        /// Turns a file wildcard into an anchored regex: a dot is escaped, * becomes .* and ?
        /// becomes .? (zero or one character). *.txt gives ^.*\.txt$, and *.* gives the unanchored
        /// .*.
        /// </summary>
        public static string GetRegex(string pattern)
        {
            string regex;
            var all = ".*";

            if (pattern.Equals("*.*"))
            {
                return all;
            }

            regex = pattern.Replace(".", @"\.").Replace("*", ".*").Replace("?", ".?");

            // A trailing dot selects names without an extension: *. gives ^[^\.]*[\.]?$, and ab.
            // gives ^[^\.]*ab[\.]?$, which matches ab and xab but not ab.txt.
            if (pattern.EndsWith("."))
            {
                if (pattern.EndsWith("*."))
                {
                    regex = @"[^\.]*[\.]?";
                }
                else
                {
                    regex = @"[^\.]*" + regex.RemoveSuffix(@"\.") + @"[\.]?";
                }
            }
            return "^" + regex + "$";
        }
    }
}
