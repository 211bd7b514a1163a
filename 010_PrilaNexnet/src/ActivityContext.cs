/*
 * Tracks one activity by pairing its server record with its local folder info, and derives a local
 * status and a server status from file hashes. Update first refreshes a per-activity JSON history
 * of server versions in a hidden folder under the shared base path. It then classifies the local
 * files and compares the published hash with this server's versions and with histories recorded
 * for other server URLs. Finally it raises change notifications for the bound properties. Opening
 * a workbook runs on Excel's macro queue and posts the IsOpen change back to the parent's
 * synchronization context, which triggers Update. Discarding changes re-extracts the last
 * published package over the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    internal class ActivityContext : PropertyChangedNotifier
    {
        /// <summary>
        /// Owning collection; supplies the error message used to detect offline state, the window
        /// for message boxes and the synchronization context for UI updates.
        /// </summary>
        private readonly ActivitiesContext parent;

        public ActivityContext(ActivitiesContext context, Guid uniqueId)
        {
            this.UniqueId = uniqueId;
            this.parent = context;
        }

        public Guid UniqueId { get; }
        public Activity Activity { get; set; }
        public LocalActivityInfo ActivityInfo { get; set; }

        /// <summary>
        /// Null unless local info exists and the activity is an Excel workbook.
        /// </summary>
        public string WorkbookPath
        {
            get
            {
                if (ActivityInfo != null && ActivityInfo.Type == ActivityType.ExcelWorkbook)
                    return Path.Combine(ActivityInfo.DirectoryPath, ActivityInfo.MainFileName);

                return null;
            }
        }

        /// <summary>
        /// forceHashCheck makes the saved-hash check rehash file contents instead of comparing only
        /// last-write times.
        /// </summary>
        public void Update(bool forceHashCheck = false)
        {
            // Runs first so HashHistories holds this server's current versions before the
            // server-status comparisons below read it.
            this.UpdateHashHistory();

            string publishedHash = null;

            if (ActivityInfo == null)
            {
                this.LocalStatus = ActivityLocalStatus.Missing;
            }
            else
            {
                publishedHash = this.ActivityInfo.CalculatePublishedHash();

                var savedHash = this.ActivityInfo.CalculateSavedHash();

                // Checks run in priority order: an open workbook wins, then a missing saved hash,
                // then an IO failure while checking files (null result), then files that no longer
                // match their saved hashes. Only when every file matches is the saved hash
                // compared with the published one.
                if (IsOpen)
                {
                    LocalStatus = ActivityLocalStatus.FilesInUse;
                }
                else if (String.IsNullOrEmpty(savedHash))
                {
                    LocalStatus = ActivityLocalStatus.NeedsReview;
                }
                else if(this.ActivityInfo.AreSavedHashesCurrent(forceHashCheck) == null)
                {
                    LocalStatus = ActivityLocalStatus.FilesInUse;
                }
                else if (this.ActivityInfo.AreSavedHashesCurrent(forceHashCheck) == false)
                {
                    // For workbooks, files that no longer match their saved hashes give
                    // NeedsReview; every other activity type gives Changed.
                    if(this.ActivityType != ActivityType.ExcelWorkbook)
                        LocalStatus = ActivityLocalStatus.Changed;
                    else
                        LocalStatus = ActivityLocalStatus.NeedsReview;
                }
                else
                {
                    // A saved hash equal to the published hash means the folder still holds
                    // exactly what was last published.
                    LocalStatus = (savedHash == publishedHash) ? ActivityLocalStatus.Unchanged : ActivityLocalStatus.Changed;
                }
            }

            // Hash of the newest server version, or null when there is no server record or no
            // versions.
            var latestServerHash = this.Activity?.Versions.LastOrDefault()?.Hash;

            if (ActivityInfo == null)
            {
                this.ServerStatus = ActivityServerStatus.MissingLocal;
            }
            else if (this.ActivityInfo.PublishedFileHashes == null)
            {
                this.ServerStatus = ActivityServerStatus.MissingOnServer;
            }
            else if (!WebApiClient.IsLoggedIn || !String.IsNullOrEmpty(this.parent.ErrorMessage))
            {
                this.ServerStatus = ActivityServerStatus.Offline;
            }
            else if (this.Activity == null)
            {
                this.ServerStatus = ActivityServerStatus.MissingOnServer;
            }
            else if (publishedHash == latestServerHash)
            {
                this.ServerStatus = ActivityServerStatus.Current;
            }
            else if (this.Activity.Versions.IndexOf(f => f.Hash == publishedHash) >= 0)
            {
                this.ServerStatus = ActivityServerStatus.BehindServer;
            }
            else if (this.HashHistories != null)
            {
                var value = ActivityServerStatus.Unknown;

                // Each other server whose history contains both hashes votes: the latest hash at a
                // later position means behind, otherwise ahead. Disagreeing votes give
                // Conflicting, and no votes leave Unknown. E.g. one history with the latest hash
                // at index 4 and the published hash at 2 votes BehindServer; a second with indices
                // 1 and 3 votes AheadOfServer, so the result becomes Conflicting.
                foreach (var pair in this.HashHistories)
                {
                    // Skips the current server's own entry, which the checks above already
                    // covered.
                    if (!pair.Key.EqualsI(WebApiClient.BaseUrl))
                    {
                        int serverIndex = pair.Value.LastIndexOf(f => f.Hash == latestServerHash);
                        int publishedIndex = pair.Value.LastIndexOf(f => f.Hash == publishedHash);

                        if (serverIndex >= 0 && publishedIndex >= 0)
                        {
                            var cell = serverIndex > publishedIndex ? ActivityServerStatus.BehindServer : ActivityServerStatus.AheadOfServer;

                            if (value == ActivityServerStatus.Unknown)
                                value = cell;
                            else if (value != cell)
                                value = ActivityServerStatus.Conflicting;
                        }
                    }
                }

                this.ServerStatus = value;
            }
            else
            {
                this.ServerStatus = ActivityServerStatus.Unknown;
            }

            // All of these derive from Activity or ActivityInfo, so bindings are told to reread
            // them after every update.
            this.RaisePropertyChanged("Name");
            this.RaisePropertyChanged("Schema");
            this.RaisePropertyChanged("Group");
            this.RaisePropertyChanged("Function");
            this.RaisePropertyChanged("LocalStatus");
            this.RaisePropertyChanged("ServerStatus");
            this.RaisePropertyChanged("StatusDisplay");
            this.RaisePropertyChanged("NeedsAttention");
        }

        /// <summary>
        /// Keeps a per-activity JSON map from server base URL to that server's version list, so
        /// later comparisons can use versions seen on other servers.
        /// </summary>
        private void UpdateHashHistory()
        {
            var historyPath = Path.Combine(ActivitiesContext.BasePath, ".HashHistories");

            if (!Directory.Exists(historyPath))
            {
                Directory.CreateDirectory(historyPath);
                var dirInfo = new DirectoryInfo(historyPath);
                dirInfo.Attributes = dirInfo.Attributes | FileAttributes.Hidden;
            }

            string historyFile = Path.Combine(historyPath, this.UniqueId.ToString("D") + ".json");

            Dictionary<string, ActivityFile[]> value = null;

            // A missing or unreadable history file is ignored and a fresh empty map is used.
            try { value = JsonConvert.DeserializeObject<Dictionary<string, ActivityFile[]>>(File.ReadAllText(historyFile)); }
            catch { }

            if (value == null)
                value = new Dictionary<string, ActivityFile[]>();

            // Records the current server's versions when known. When logged in but the activity is
            // absent on this server, its entry is dropped. When logged out, the old entry is kept.
            if (this.Activity != null)
                value[WebApiClient.BaseUrl] = this.Activity.Versions;
            else if (WebApiClient.IsLoggedIn)
                value.Remove(WebApiClient.BaseUrl);

            // The history file is rewritten on every Update, whether or not the map changed.
            File.WriteAllText(historyFile, JsonConvert.SerializeObject(value));

            this.HashHistories = value;
        }

        bool _IsSelected;

        public bool IsSelected
        {
            get { return _IsSelected; }
            set
            {
                _IsSelected = value;
                this.RaisePropertyChanged("IsSelected");
            }
        }

        public ActivityServerStatus ServerStatus { get; private set; }

        public ActivityLocalStatus LocalStatus { get; private set; }

        /// <summary>
        /// Joins local and server texts with "; ", dropping whichever is empty. E.g. Changed plus
        /// BehindServer gives "Local changes completed; Behind server", while Unchanged plus
        /// Current gives only "Up to date".
        /// </summary>
        public string StatusDisplay
        {
            get
            {
                string localStatus = "";

                switch (this.LocalStatus)
                {
                    case ActivityLocalStatus.FilesInUse: localStatus = "Files are open"; break;
                    case ActivityLocalStatus.Unchanged: localStatus = this.ServerStatus == ActivityServerStatus.Offline ? "No local changes" : ""; break;
                    case ActivityLocalStatus.NeedsReview: localStatus = "Local changes are incomplete"; break;
                    case ActivityLocalStatus.Changed: localStatus = "Local changes completed"; break;
                }

                string serverStatus = "";

                switch (this.ServerStatus)
                {
                    case ActivityServerStatus.Offline: serverStatus = "Login for server status"; break;
                    case ActivityServerStatus.MissingLocal: serverStatus = "Download"; break;
                    case ActivityServerStatus.MissingOnServer: serverStatus = "Created locally"; break;
                    case ActivityServerStatus.Current: serverStatus = this.LocalStatus == ActivityLocalStatus.Unchanged ? "Up to date" : ""; break;
                    case ActivityServerStatus.BehindServer: serverStatus = "Behind server"; break;
                    case ActivityServerStatus.AheadOfServer: serverStatus = "Ahead of server"; break;
                    case ActivityServerStatus.Unknown: serverStatus = "Unknown version on server"; break;
                    case ActivityServerStatus.Conflicting: serverStatus = "Conflicting version on server"; break;
                }

                if (localStatus == string.Empty)
                    return serverStatus;
                else if (serverStatus == string.Empty)
                    return localStatus;
                else
                    return localStatus + "; " + serverStatus;
            }
        }

        public string Status { get; private set; }
        /// <summary>
        /// Server values take precedence and local config values are the fallback; these properties
        /// need Activity or ActivityInfo to be non-null.
        /// </summary>
        public string Name { get { return this.Activity?.Name ?? Path.GetFileName(this.ActivityInfo.DirectoryPath); } }
        public string Description { get { return this.Activity?.Description ?? this.ActivityInfo.Description ?? string.Empty; } }
        public string Group { get { return this.Activity?.Group ?? this.ActivityInfo.Group; } }
        public string Function { get { return this.Activity?.Function ?? this.ActivityInfo.Function; } }
        public string Schema { get { return this.Activity?.Schema ?? this.ActivityInfo.Schema; } }
        public ActivityType ActivityType { get { return Activity?.Type ?? this.ActivityInfo.Type; } }
        public string Type { get { return this.ActivityType.ToString() ?? "Unknown"; } }

        bool _IsOpen;

        /// <summary>
        /// Setting a different value reruns Update, so LocalStatus becomes FilesInUse while open;
        /// setting the same value again does nothing.
        /// </summary>
        public bool IsOpen
        {
            get { return _IsOpen; }
            internal set
            {
                if (_IsOpen != value)
                {
                    _IsOpen = value;
                    this.Update(false);

                    this.RaisePropertyChanged("IsOpen");
                }
            }
        }

        public bool NeedsAttention
        {
            // && binds tighter than ||, so this is true for any local change, or for a server
            // status other than Current or Offline.
            get { return this.LocalStatus != ActivityLocalStatus.Unchanged || this.ServerStatus != ActivityServerStatus.Current && this.ServerStatus != ActivityServerStatus.Offline; }
        }

        public Dictionary<string, ActivityFile[]> HashHistories { get; internal set; }

        /// <summary>
        /// Runs on Excel's thread as queued by OpenWorkbook. Returns true when the workbook ends up
        /// active, either already open at the same full path or newly opened; otherwise it shows an
        /// error and returns false.
        /// </summary>
        private bool OpenWorkbookActual()
        {
            Microsoft.Office.Interop.Excel.Application app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;

            if (this.ActivityInfo == null) // can't happen
                return false;

            if (this.ActivityInfo.Type != ActivityType.ExcelWorkbook) // can't happen
            {
                PrilaNexRibbon.ShowErrorMessage(string.Format("Activities of type '{0}' cannot be opened in Excel.", this.ActivityInfo.Type));
                return false;
            }

            var fileName = Path.Combine(this.ActivityInfo.DirectoryPath, this.ActivityInfo.MainFileName);
            var localFileName = Path.GetFileName(fileName);

            if (!File.Exists(fileName))
            {
                PrilaNexRibbon.ShowErrorMessage("The file " + fileName + " does not exist. It might have been renamed or moved. You can try re-downloading it.");
                return false;
            }

            foreach (Microsoft.Office.Interop.Excel.Workbook wb in app.Workbooks)
            {
                if (wb.FullName.EqualsI(fileName))
                {
                    wb.Activate();
                    return true;
                }
                else if (wb.Name.EqualsI(localFileName))
                {
                    PrilaNexRibbon.ShowErrorMessage("Excel cannot open two workbooks with the same name. Close " + wb.Name + " and try again.");
                    return false;
                }
            }

            try
            {
                app.Workbooks.Open(fileName).Activate();
                return true;
            }
            catch
            {
                PrilaNexRibbon.ShowErrorMessage("Failed to open " + fileName + ". Try opening it manually. If it is corrupted, you can try re-downloading it.");
                return false;
            }
        }

        /// <summary>
        /// Queues the open as an Excel macro. On success, IsOpen is set on the parent's
        /// synchronization context, which also reruns Update there; on failure the activities
        /// window is shown again.
        /// </summary>
        public void OpenWorkbook()
        {
            if (this.ActivityInfo == null) // can't happen
                throw new InvalidOperationException();

            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                if (this.OpenWorkbookActual())
                    this.parent.SynchronizationContext.Post(_ => { this.IsOpen = true; }, null);
                else
                    ActivitiesWindow.ShowInOwnThread();
            });
        }

        public void DiscardChanges()
        {
            // A forced hash check runs first so open or unreadable files are detected before
            // anything is overwritten.
            this.Update(true);

            if (this.LocalStatus == ActivityLocalStatus.FilesInUse)
            {
                MessageBox.Show(this.parent.GetWindow(), "Please close all files and retry.", 
                    "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Zip archive of the last published version, extracted over the folder below.
            var path = Path.Combine(this.ActivityInfo.DirectoryPath, "downloaded.skapp");

            if (!File.Exists(path))
            {
                MessageBox.Show(this.parent.GetWindow(), "The last published version does not exist locally. If the activity has been published previously, please download it again.",
                    "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (MessageBox.Show(this.parent.GetWindow(), "The current files will be overwritten with the last published version. Are you sure you want to continue?",
                    "Confirm...", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                return;
            }

            FastZip zip = new FastZip();
            zip.CreateEmptyDirectories = true;
            // Known files in the folder are unhidden before extraction overwrites them.
            ActivitiesContext.UnhideKnownFiles(this.ActivityInfo.DirectoryPath, this.ActivityInfo.MainFileName);
            // Overwrites every file contained in the archive and creates its empty directories;
            // files not in the archive stay in place.
            zip.ExtractZip(path, this.ActivityInfo.DirectoryPath, FastZip.Overwrite.Always, null, string.Empty, string.Empty, true);
            ActivitiesContext.UpdateDownloadedActivity(this.ActivityInfo.DirectoryPath);

            // Refreshes the parent's entry for this activity, then recomputes the statuses with a
            // full rehash.
            ActivitiesContext.UpdateSpecificActivity(this.UniqueId, true);
            this.Update(true);
        }
    }
}
