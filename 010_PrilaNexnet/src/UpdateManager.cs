/*
 * Downloads an add-in update into a per-user Updates folder and then starts the updater. It
 * fetches a version manifest, compares it with the running version, and gets each listed file by
 * reusing a matching local copy or downloading and hash-checking it. Progress and errors go
 * through the Failed, InProgress and Status properties, each of which raises a change
 * notification. Any exception that escapes the workflow is logged and ends as a failed status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Diagnostics;

namespace PrilaNex.net
{
    class UpdateManager : WindowContext
    {
        /// <summary>
        /// Parsed manifest: four version numbers plus (file name, hash) pairs, kept in the order
        /// the file lists them.
        /// </summary>
        class VersionInfo
        {
            public int Major;
            public int Minor;
            public int Build;
            public int Revsn;
            public readonly List<Tuple<string, string>> FileNamesAndHashes = new List<Tuple<string, string>>();
        }

        public UpdateManager()
        {
        }

        /// <summary>
        /// One shared SHA-1 instance, used by every VerifyHashAsync call to hash file contents.
        /// </summary>
        static System.Security.Cryptography.SHA1 sha = new SHA1Managed();
        bool _Failed;
        bool _InProgress;
        string _Status;

        /// <summary>
        /// Setting Failed to true also clears InProgress, so each failure path needs only this one
        /// assignment.
        /// </summary>
        public bool Failed
        {
            get => _Failed;
            set
            {
                _Failed = value;
                if (_Failed)
                {
                    InProgress = false;
                }
                RaisePropertyChanged(nameof(Failed));
            }
        }
        public bool InProgress
        {
            get => _InProgress;
            set
            {
                _InProgress = value;
                RaisePropertyChanged(nameof(InProgress));
            }
        }
        public string Status
        {
            get => _Status;
            set
            {
                _Status = value;
                RaisePropertyChanged(nameof(Status));
            }
        }

        /// <summary>
        /// Entry point: any exception from the workflow, such as an I/O error or a malformed
        /// current version string, is logged as a warning and reported as a failure instead of
        /// reaching the caller.
        /// </summary>
        public async Task CheckForUpdates(string baseUrl)
        {
            try
            {
                await CheckForUpdatesActual(baseUrl);
            }
            catch(Exception ex)
            {
                Logger.LogException(AppModel.LogSeverity.Warning, ex, "Update failed");
                Failed = true;
                Status = "Update failed";
            }
        }
        async Task CheckForUpdatesActual(string baseUrl)
        {
            var appdataDir = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var skDir = Path.Combine(appdataDir, "PrilaNex");
            var updatesDir = Path.Combine(skDir, "Updates");
            // Relative names are appended by plain string concatenation, so the base URL must end
            // with a slash.
            if (!baseUrl.EndsWith("/")) baseUrl += "/";
            Directory.CreateDirectory(updatesDir);
            var versionUrl = baseUrl + "addin_version.txt";
            var path = Path.Combine(updatesDir, "addin_version.txt");
            // Removes any copy left by an earlier run before the manifest is downloaded again.
            File.Delete(path);
            Status = $"Attempting to download {versionUrl}";
            InProgress = true;
            // Runs the blocking native download on a worker thread; it yields the saved path plus
            // an error message.
            var tuple = await Task.Run(async () =>
            {
                string errorMsg;
                var downloadedPath = PrilaNexNative._downloadUrlToFile(versionUrl, path, out errorMsg);
                return Tuple.Create(downloadedPath, errorMsg);
            });
            path = tuple.Item1;
            string error = tuple.Item2;
            // An empty or null path from the native call means the download failed, and the
            // message is shown to the user.
            if (string.IsNullOrEmpty(path))
            {
                Failed = true;
                Status = $"Failed to download {versionUrl}. Error: {error}";
                return;
            }
            var info = ReadVersionFile(path);
            if(info == null)
            {
                Failed = true;
                Status = $"Failed to read version file received from the server.";
                return;
            }
            // Expects the current version as four dotted integers; fewer parts or a non-number
            // throws, which CheckForUpdates catches.
            var current = LicenseManager._getVersionStr().Split('.').Select(v => int.Parse(v)).ToArray();
            var currentInfo = new VersionInfo
            {
                Major = current[0],
                Minor = current[1],
                Build = current[2],
                Revsn = current[3]
            };
            if (!NeedsUpdate(info, currentInfo))
            {
                InProgress = false;
                Status = $"The current version is up to date.";
                await Task.Delay(TimeSpan.FromSeconds(2));
                RaiseCanceled();
                return;
            }
            foreach(var fileInfo in info.FileNamesAndHashes)
            {
                var filename = fileInfo.Item1;
                var hash = fileInfo.Item2;
                var download = true;
                var finalPath = Path.Combine(updatesDir, filename);
                // Each name must resolve inside both the Updates folder and the install folder,
                // because it is used under both.
                if (!IsInsideFolder(updatesDir, finalPath) || !IsInsideFolder(skDir, Path.Combine(skDir, filename)))
                {
                    Failed = true;
                    Status = $"Version file received from the server lists an invalid file name {filename}";
                    return;
                }
                // A file already in Updates with the right hash is kept; on a hash mismatch it is
                // deleted and fetched again.
                if (File.Exists(finalPath))
                {
                    Status = $"Determining if file {filename} is upto date";
                    if(await VerifyHashAsync(finalPath, hash))
                    {
                        continue;
                    }
                    File.Delete(finalPath);
                }
                // Only for names without that substring, a matching installed copy in the parent
                // folder is copied instead of downloaded; a missing installed file leaves download
                // true.
                if (filename.IndexOf("PrilaNex", StringComparison.InvariantCultureIgnoreCase) < 0)
                {
                    try
                    {
                        Status = $"Determining if file {filename} is upto date";
                        if (await VerifyHashAsync(Path.Combine(skDir, filename), hash))
                            download = false;
                    }
                    catch (FileNotFoundException) { }
                }
                if (download)
                {
                    var fileUrl = baseUrl + filename;
                    Status = $"Downloading file {fileUrl}";
                    tuple = await Task.Run(async () =>
                    {
                        string errorMsg;
                        var downloadedPath = PrilaNexNative._downloadUrlToFile(fileUrl, finalPath, out errorMsg);
                        return Tuple.Create(downloadedPath, errorMsg);
                    });
                    finalPath = tuple.Item1;
                    error = tuple.Item2;
                    if (string.IsNullOrEmpty(finalPath))
                    {
                        Failed = true;
                        Status = $"Failed to download file {fileUrl}. Error: {error}";
                        return;
                    }
                    Status = $"Checking if downloaded file {filename} is valid";
                    if(await VerifyHashAsync(finalPath, hash))
                    {
                        continue;
                    }
                    Failed = true;
                    Status = $"Downloaded file {filename} was corrupt";
                    return;
                }
                else
                {
                    // Overwrites any copy at the destination.
                    File.Copy(Path.Combine(skDir, filename), Path.Combine(updatesDir, filename), true);
                }
            }
            Status = $"All files required for the update were downloaded successfully. The update will start shortly. You will need to close Excel for the update to continue.";
            InProgress = false;
            await Task.Delay(TimeSpan.FromSeconds(3));
            RaiseCanceled();
            // Starts the updater executable from the Updates folder once every listed file is in
            // place.
            Process.Start(Path.Combine(updatesDir, "UpdateAddin.exe"));
        }

        /// <summary>
        /// Appends one separator to the base, so a base of C:\A accepts C:\A\x but not C:\AB\x;
        /// comparison ignores case.
        /// </summary>
        static bool IsInsideFolder(string baseDir, string candidate)
        {
            var basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(candidate);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        Task<bool> VerifyHashAsync(string path, string expectedHash)
        {
            return Task.Run(() =>
            {
                using (var fs = File.OpenRead(path))
                {
                    // BitConverter output is uppercase hex pairs joined by hyphens, such as
                    // "0A-1B-...", so the manifest hash must use that form; case is ignored.
                    var computedHash = BitConverter.ToString(sha.ComputeHash(fs));
                    return String.Equals(computedHash, expectedHash, StringComparison.InvariantCultureIgnoreCase);
                }
            });
        }

        bool NeedsUpdate(VersionInfo info, VersionInfo currentInfo)
        {
            if (info.Major != currentInfo.Major)
                return false;
            if (info.Minor < currentInfo.Minor)
                return false;
            else if (info.Minor == currentInfo.Minor)
            {
                if (info.Build < currentInfo.Build)
                    return false;
                else if(info.Build == currentInfo.Build)
                {
                    if (info.Revsn <= currentInfo.Revsn)
                        return false;
                }
            }
            return true;
        }

        VersionInfo ReadVersionFile(string path)
        {
            string[] lines;
            try
            {
                lines = File.ReadAllLines(path);
            }
            catch
            {
                return null;
            }
            // Manifest format: line one is "Version", line two is four dotted integers (extra
            // parts are ignored), then pairs of lines holding a file name and its hash.
            if (!String.Equals(lines.ElementAtOrDefault(0), "Version", StringComparison.InvariantCultureIgnoreCase))
            {
                return null;
            }
            var info = new VersionInfo();

            var ver = lines.ElementAtOrDefault(1)?.Split('.');
            if (!int.TryParse(ver?.ElementAtOrDefault(0), out info.Major)) return null;
            if (!int.TryParse(ver?.ElementAtOrDefault(1), out info.Minor)) return null;
            if (!int.TryParse(ver?.ElementAtOrDefault(2), out info.Build)) return null;
            if (!int.TryParse(ver?.ElementAtOrDefault(3), out info.Revsn)) return null;
            // Reads the lines two at a time; an empty name, an empty hash or a trailing name with
            // no hash line rejects the whole manifest.
            for (int i = 2; i < lines.Length; i += 2)
            {
                var filename = lines[i];
                var hash = lines.ElementAtOrDefault(i + 1);
                if (string.IsNullOrEmpty(filename) || string.IsNullOrEmpty(hash))
                    return null;
                info.FileNamesAndHashes.Add(Tuple.Create(filename, hash));
            }
            return info;
        }
    }
}
