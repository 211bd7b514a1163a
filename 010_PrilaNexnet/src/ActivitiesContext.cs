/*
 * Drives a window that lists activities found on the server and in the local apps folder, and
 * publishes or downloads them as zip packages. A refresh merges the server list with folders under
 * BasePath into one ActivityContext per UniqueId, then asks Excel which workbooks are open. Excel
 * work is queued as a macro, and its results are posted back through the captured
 * SynchronizationContext. Publishing zips the local files together with a rewritten config and a
 * publish history, then uploads them. Downloading extracts a package to a temp folder, rewrites
 * its config, repacks it and copies it into the activity folder, while schema, group, function,
 * search and status flags filter the view.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using Activity = PrilaNex.AppModel.Activity;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Forms;
using System.Windows.Input;
using Microsoft.Office.Interop.Excel;

namespace PrilaNex.net
{
    /// <summary>
    /// Static helpers reach the live instance through the first open ActivitiesWindow's Context, so
    /// they do nothing when that window is closed.
    /// </summary>
    class ActivitiesContext : WindowContext
    {
        /// <summary>
        /// After each refresh this holds at most one context per UniqueId. ActivitiesView wraps it,
        /// so commands that iterate the view see only entries that pass FilterActivity.
        /// </summary>
        public ObservableCollection<ActivityContext> Activities { get; } = new ObservableCollection<ActivityContext>();
        public SynchronizationContext SynchronizationContext { get; }

        public ActivitiesContext()
        {
            // FilterActivity is re-evaluated whenever a filter setter calls
            // ActivitiesView.Refresh; the underlying Activities collection itself is never
            // filtered.
            ActivitiesView = new ListCollectionView(Activities);
            ActivitiesView.Filter = FilterActivity;
            RefreshCommand = new DelegateCommand(OnRefreshCommandExecuted);
            AddCommand = new DelegateCommand(OnAddCommandExecuted);
            // Captured from the constructing thread. Every Post in this class relies on the
            // instance being built on the UI thread, so that callbacks coming from Excel macros
            // land back there.
            SynchronizationContext = System.Threading.SynchronizationContext.Current;
            PublishCommand = new DelegateCommand<ActivityContext>(OnPublishCommandExecuted);
            DownloadCommand = new DelegateCommand<ActivityContext>(OnDownloadCommandExecuted);
            SelectCommand = new DelegateCommand<string>(OnSelectCommandExecuted);
            SearchCommand = new DelegateCommand(OnSearchCommandExecuted);
        }

        /// <summary>
        /// Bound busy flag, set around the server call in a logged-in refresh and around a single
        /// older-version download.
        /// </summary>
        bool _InProgress;
        public bool InProgress { get { return _InProgress; } set { _InProgress = value; RaisePropertyChanged(nameof(InProgress)); } }

        /// <summary>
        /// Cleared at the start of a logged-in refresh and set when the server list cannot be
        /// loaded.
        /// </summary>
        string _ErrorMessage;
        public string ErrorMessage { get { return _ErrorMessage; } set { _ErrorMessage = value; RaisePropertyChanged(nameof(ErrorMessage)); } }

        /// <summary>
        /// Computed on each read; OnRefreshActual raises its change notification explicitly,
        /// because nothing else in this class announces login changes.
        /// </summary>
        public string ConnectionStatusText { get { return WebApiClient.IsLoggedIn ? "Logged in to " + WebApiClient.BaseUrlDisplay : "Offline"; } }
        public string Version { get { return WebApiClient.IsLoggedIn ? WebApiClient.Version : string.Empty; } }

        public DelegateCommand AddCommand { get; }
        /// <summary>
        /// Ignores a second Add while the queued dialog is still pending; it is cleared inside the
        /// macro once the dialog closes.
        /// </summary>
        bool adding;
        void OnAddCommandExecuted(DelegateCommand command)
        {
            if (adding)
                return;

            adding = true;
            // The list window stays hidden while the new-activity dialog runs inside Excel's macro
            // context.
            var window = GetWindow();
            window.Hide();
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                // A created activity is detected by comparing the workbook count before and after
                // the dialog. A changed count triggers a full refresh, which also reactivates the
                // window; otherwise the window is only shown again. Both follow-ups are posted
                // back to the UI thread.
                int count = Application.Workbooks.Count;
                new NewActivityWindow().ShowDialog();
                adding = false;

                if (Application.Workbooks.Count != count)
                {
                    SynchronizationContext.Post(_ => OnRefreshActual(Guid.Empty), null);
                }
                else
                {
                    SynchronizationContext.Post(_ => ActivateWindow(), null);
                }
            });
        }

        /// <summary>
        /// Excel-DNA's application object cast to the Excel interop type. Every use in this class
        /// runs inside a QueueAsMacro delegate, on Excel's thread.
        /// </summary>
        internal static Microsoft.Office.Interop.Excel.Application Application { get { return (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application; } }

        /// <summary>
        /// Builds the name choices for one schema. It takes server groups whose schema matches,
        /// every server function regardless of schema, and the groups and functions stored in local
        /// folders under BasePath/schema. When logged out, or when the server returns no result,
        /// only the local entries and the three built-in functions remain.
        /// </summary>
        public static async Task<Tuple<List<string>, List<string>>> GetGroupsAndFunctions(string schema)
        {
            var groups = new List<string>();
            var functions = new List<string>();

            if (WebApiClient.IsLoggedIn)
            {
                var result = await WebApiClient.GetActivitiesAsync();

                var activitiesInfo = result.Result;
                if (activitiesInfo != null)
                {
                    groups.AddRange(activitiesInfo.Groups.Where(g => g.Schema.EqualsI(schema)).Select(g => g.Name));
                    functions.AddRange(activitiesInfo.Functions.Select(f => f.Name));
                }
            }

            string schemaPath = Path.Combine(BasePath, schema);
            if (Directory.Exists(schemaPath))
            {
                foreach (var folder in Directory.GetDirectories(schemaPath))
                {
                    var localActivityInfo = LocalActivityInfo.FromDirectory(folder);
                    if (localActivityInfo == null) continue;

                    if (!string.IsNullOrEmpty(localActivityInfo.Group))
                        groups.Add(localActivityInfo.Group);

                    if (!string.IsNullOrEmpty(localActivityInfo.Function))
                        functions.Add(localActivityInfo.Function);
                }
            }

            // The built-in function names are always offered, even when there are no activities at
            // all.
            functions.Add("Import");
            functions.Add("Calculate");
            functions.Add("Report");

            // Distinct uses ordinal, case-sensitive comparison, so "Report" and "report" would
            // both be kept. The order is first appearance, with server entries before local ones.
            groups = groups.Distinct().ToList();
            functions = functions.Distinct().ToList();

            return Tuple.Create(groups, functions);
        }

        public DelegateCommand RefreshCommand { get; }
        void OnRefreshCommandExecuted(DelegateCommand command)
        {
            // When logged out the window is hidden before LoginPromptReqired runs.
            // OnRefreshActual, passed as the callback, shows and activates it again when it runs.
            if (!WebApiClient.IsLoggedIn)
            {
                GetWindow().Hide();
            }
            
            WebApiClient.LoginPromptReqired(() => OnRefreshActual(Guid.Empty));
        }

        /// <summary>
        /// Rebuilds Activities from the server list and the local folders. It is async void, so
        /// callers cannot await it. A non-empty uniqueId makes UpdateIsOpenActual publish that
        /// activity once its open state is known.
        /// </summary>
        internal async void OnRefreshActual(Guid uniqueId, bool activate = true)
        {
            if (activate)
                ActivateWindow();

            // Stays empty when logged out or when the server call fails, so in those cases every
            // entry loses its server-side Activity further down.
            Dictionary<Guid, Activity> remoteActivities = new Dictionary<Guid, Activity>();
            if (WebApiClient.IsLoggedIn)
            {
                ErrorMessage = "";
                InProgress = true;

                var response = await WebApiClient.GetActivitiesAsync();

                InProgress = false;
                if (response.Result == null)
                {
                    // A failed call still lets the local listing load below; only the error text
                    // is shown.
                    ErrorMessage = response.Message ?? "Failed to refresh";
                }
                else
                {
                    // Only the five listed types are kept, and ToDictionary requires their
                    // UniqueIds to be distinct.
                    remoteActivities = response.Result.Activities.Where(a => a.Type == ActivityType.ExcelActivity || a.Type == ActivityType.Report || a.Type == ActivityType.Dashboard || a.Type == ActivityType.APIIntegration || a.Type == ActivityType.AutomatedLook).ToDictionary(a => a.UniqueId);
                }
            }

            Dictionary<Guid, LocalActivityInfo> localActivities = new Dictionary<Guid, LocalActivityInfo>();
            // BasePath is created when absent, so the enumeration below does not fail on a missing
            // folder.
            if (!Directory.Exists(BasePath))
                Directory.CreateDirectory(BasePath);
            // The layout is BasePath/schema/activity, and the .HashHistories folder at schema
            // level is skipped. Folders for which LocalActivityInfo.FromDirectory returns null are
            // ignored. When two folders share a UniqueId, the one enumerated first wins.
            foreach (var schemaPath in Directory.GetDirectories(BasePath))
            {
                if (Path.GetFileName(schemaPath).EqualsI(".HashHistories"))
                    continue;
                    
                foreach (var activityPath in Directory.GetDirectories(schemaPath))
                {
                    var activityInfo = LocalActivityInfo.FromDirectory(activityPath);
                    if (activityInfo != null && !localActivities.ContainsKey(activityInfo.UniqueId))
                        localActivities.Add(activityInfo.UniqueId, activityInfo);
                }
            }

            // Contexts backed by neither side are dropped first. The dictionary built next then
            // indexes only the survivors, and existing contexts, with their selection state, are
            // reused rather than replaced.
            Activities.RemoveWhere(a => !remoteActivities.ContainsKey(a.UniqueId) && !localActivities.ContainsKey(a.UniqueId));
            var activityDict = Activities.ToDictionary(a => a.UniqueId);
            // The remote pass and then the local pass create a context for any new UniqueId. An id
            // present on both sides gets Activity from the first pass and ActivityInfo from the
            // second, on the same context.
            foreach (var kv in remoteActivities)
            {
                var activity = kv.Value;
                ActivityContext context;
                if (!activityDict.TryGetValue(kv.Key, out context))
                {
                    activityDict.Add(kv.Key, context = new ActivityContext(this, kv.Key));
                    context.Activity = activity;
                    Activities.Add(context);
                }
                else
                {
                    context.Activity = activity;
                }
            }
            foreach (var kv in localActivities)
            {
                var activityInfo = kv.Value;
                ActivityContext context;
                if (!activityDict.TryGetValue(kv.Key, out context))
                {
                    activityDict.Add(kv.Key, context = new ActivityContext(this, kv.Key));
                    context.ActivityInfo = activityInfo;
                    Activities.Add(context);
                }
                else
                {
                    context.ActivityInfo = activityInfo;
                }
            }

            // Clears whichever side is gone since the last refresh, then recomputes status with
            // Update(false) for every context, including those created above.
            foreach (var kv in activityDict)
            {
                if (!remoteActivities.ContainsKey(kv.Key))
                    kv.Value.Activity = null;

                if (!localActivities.ContainsKey(kv.Key))
                    kv.Value.ActivityInfo = null;

                kv.Value.Update(false);
            }

            // Only local Excel activities take part in open-file tracking, and ToDictionary needs
            // their WorkbookPath values to be distinct. The check runs later as an Excel macro, so
            // IsOpen settles after this method returns.
            var activitiesByPath = activityDict.Values.Where(a => a.ActivityInfo != null && a.ActivityInfo.Type == ActivityType.ExcelActivity).ToDictionary(a => a.WorkbookPath);
            ExcelAsyncUtil.QueueAsMacro(() => UpdateIsOpenActual(activitiesByPath, uniqueId));

            RaisePropertyChanged(nameof(ConnectionStatusText));
            RaisePropertyChanged(nameof(Version));
            
            // A reset that changes a selection does so through its property setter. The
            // SelectedSchema setter calls ResetSelectedGroup, and the SelectedGroup setter calls
            // ResetSelectedFunction. The lower levels are called directly here only when the level
            // above returned false.
            if (!ResetSelectedSchema() && !ResetSelectedGroup())
                ResetSelectedFunction();
        }

        /// <summary>
        /// Drops the cached schema list and rebuilds it from Activities. It returns true and
        /// switches to All when the selected string is no longer in the list, compared
        /// case-insensitively. All is a DisplayString rather than a string, so it never triggers a
        /// reset. Otherwise only the list change is announced.
        /// </summary>
        bool ResetSelectedSchema()
        {
            _Schemas = null;
            if (SelectedSchema is string && !Schemas.OfType<string>().Contains(SelectedSchema as string, StringComparer.InvariantCultureIgnoreCase))
            {
                SelectedSchema = All;
                return true;
            }
            else
            {
                RaisePropertyChanged(nameof(Schemas));
                return false;
            }
        }

        /// <summary>
        /// Follows the same pattern for groups. The rebuilt list is already narrowed by the current
        /// SelectedSchema, so a schema change can invalidate the group selection.
        /// </summary>
        bool ResetSelectedGroup()
        {
            _Groups = null;
            if (SelectedGroup is string && !Groups.OfType<string>().Contains(SelectedGroup as string, StringComparer.InvariantCultureIgnoreCase))
            {
                SelectedGroup = All;
                return true;
            }
            else
            {
                RaisePropertyChanged(nameof(Groups));
                return false;
            }
        }

        /// <summary>
        /// Last level of the chain: functions are narrowed by both schema and group, and setting
        /// SelectedFunction cascades no further.
        /// </summary>
        bool ResetSelectedFunction()
        {
            _Functions = null;
            if (SelectedFunction is string && !Functions.OfType<string>().Contains(SelectedFunction as string, StringComparer.InvariantCultureIgnoreCase))
            {
                SelectedFunction = All;
                return true;
            }
            else
            {
                RaisePropertyChanged(nameof(Functions));
                return false;
            }
        }

        /// <summary>
        /// Refreshes on the window's own thread without activating it. If WebApiClient.IsLoggedIn
        /// is false by then, the server side comes back empty and only local entries remain.
        /// </summary>
        public static void OnLogout()
        {
            var context = PrilaNexWindow.GetOpenWindows<ActivitiesWindow>().FirstOrDefault()?.Context as ActivitiesContext;
            if (context == null)
                return;

            context.SynchronizationContext.Post(_ => context.OnRefreshActual(Guid.Empty, false), null);
        }

        /// <summary>
        /// Works in two hops: the Post reads Activities on the UI thread, then the workbook scan is
        /// queued to Excel's thread, which posts its results back again in UpdateIsOpenActual.
        /// </summary>
        public static void UpdateIsOpen()
        {
            var context = PrilaNexWindow.GetOpenWindows<ActivitiesWindow>().FirstOrDefault()?.Context as ActivitiesContext;
            if (context == null)
                return;

            context.SynchronizationContext.Post(_ =>
            {
                var activitiesByPath = context.Activities.Where(b => b.ActivityInfo != null && b.ActivityInfo.Type == ActivityType.ExcelActivity).ToDictionary(c => c.WorkbookPath);
                ExcelAsyncUtil.QueueAsMacro(() => context.UpdateIsOpenActual(activitiesByPath, Guid.Empty));
            }, null);
        }

        void UpdateIsOpenActual(Dictionary<string, ActivityContext> activitiesByPath, Guid uniqueId)
        {
            // Every tracked path starts as false, and every open workbook's FullName is set to
            // true. A path therefore counts as open only if it equals FullName under the
            // dictionary's default ordinal, case-sensitive comparison. Paths of open workbooks
            // that are not activities are stored too, but never looked up.
            var open = new Dictionary<string, bool>();

            foreach (var swp in activitiesByPath)
                open[swp.Key] = false;
                
            foreach (Microsoft.Office.Interop.Excel.Workbook wb in Application.Workbooks)
                open[wb.FullName] = true;

            // IsOpen is written on the UI thread against the current Activities rather than the
            // snapshot, so contexts whose path is not in the map keep their previous IsOpen.
            SynchronizationContext.Post(_ =>
            {
                foreach (var activity in Activities)
                {
                    bool swp;
                    if (activity.ActivityInfo != null && activity.ActivityInfo.Type == ActivityType.ExcelActivity && open.TryGetValue(activity.WorkbookPath, out swp))
                    {
                        activity.IsOpen = swp;
                    }
                }

                // Publishing runs here, after IsOpen is updated, so that PublishCommand classifies
                // the activity with its current open state.
                if (uniqueId != Guid.Empty)
                {
                    var activity = Activities.FirstOrDefault(act => act.UniqueId.Equals(uniqueId));
                    if (activity != null)
                        PublishCommand.Execute(activity);
                }
            }, null);
        }

        /// <summary>
        /// Rereads one activity's local folder and, by default, recomputes its status. It does
        /// nothing when the window is closed, the id is unknown or the activity has no local
        /// folder.
        /// </summary>
        public static void UpdateSpecificActivity(Guid guid, bool updateStatus = true)
        {
            var context = PrilaNexWindow.GetOpenWindows<ActivitiesWindow>().FirstOrDefault()?.Context as ActivitiesContext;
            if (context == null)
                return;

            var activity = context.Activities.FirstOrDefault(a => a.UniqueId == guid);
            if (activity == null || activity.ActivityInfo == null)
                return;

            activity.ActivityInfo = LocalActivityInfo.FromDirectory(activity.ActivityInfo.DirectoryPath);
            if (updateStatus)
                activity.Update(false);
        }

        /// <summary>
        /// Shows the window if it is hidden, then brings it to the front.
        /// </summary>
        void ActivateWindow()
        {
            var window = GetWindow();

            if (!window.IsVisible)
                window.Show();

            window.Activate();
        }

        void HideWindow()
        {
            var window = GetWindow();
            if (window.IsVisible)
                window.Hide();
        }

        public DelegateCommand<ActivityContext> PublishCommand { get; }
        /// <summary>
        /// Sorts the chosen activities into the dialog's buckets, and ActivityActionsWindow then
        /// runs PublishActivityActual on them. With no specificActivity it walks ActivitiesView, so
        /// only selected activities that pass the current filters are considered. Publishing while
        /// logged out is allowed after confirmation, and the package is then only written beside
        /// the activity folder.
        /// </summary>
        async void OnPublishCommandExecuted(DelegateCommand<ActivityContext> command, ActivityContext specificActivity)
        {
            if (!WebApiClient.IsLoggedIn)
            {
                var result = System.Windows.MessageBox.Show(GetWindow(), "You are not logged in. If you choose to continue, you will have to upload the published files manually.", "Confirm...", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                if (result != MessageBoxResult.OK)
                    return;
            }

            var actions = new ActivityActionsContext
            {
                CommandName = "Publish",
                OpenMessage = "Some files are open. These activities will not be published.",
                UnsavedMessage = "These activities have not been saved from the Define Activity window and will not be published.",
                SkipMessage = "These activities are already up to date and will not be published.",
                Warn1Message = "These activities will be published but the server has a newer or divergent version that will be superseded.",
                ActMessage = "These activities will be published.",
            };

            foreach (var activity in specificActivity == null ? ActivitiesView.Cast<ActivityContext>() : Enumerable.Repeat(specificActivity, 1))
            {
                if (specificActivity == null && !activity.IsSelected)
                    continue;

                // Activities with no local folder have nothing to publish and are not listed in
                // the dialog at all.
                if (activity.LocalStatus == ActivityLocalStatus.Missing)
                    continue;

                // Status is recomputed just before classification, so files opened or edited since
                // the last refresh are taken into account.
                activity.Update();


                // The order decides the bucket: open files and unreviewed changes are held back
                // first, an up-to-date pair is skipped next, and conflicting or newer server
                // versions only warn. For example, Changed with BehindServer lands in Warn1, while
                // Changed with AheadOfServer lands in Act.
                if (activity.LocalStatus == ActivityLocalStatus.FilesInUse)
                    actions.Open.Add(activity);
                else if (activity.LocalStatus == ActivityLocalStatus.NeedsReview)
                    actions.Unsaved.Add(activity);
                else if (activity.ServerStatus == ActivityServerStatus.Current && activity.LocalStatus == ActivityLocalStatus.Unchanged)
                    actions.Skip.Add(activity);
                else if (activity.ServerStatus == ActivityServerStatus.Conflicting || activity.ServerStatus == ActivityServerStatus.BehindServer)
                    actions.Warn1.Add(activity);
                else
                    actions.Act.Add(activity);
            }

            // actions.IncludeMetadata is read when the action runs for each activity, not when the
            // lambda is created, so any later change to it takes effect.
            actions.Action = async activity => await PublishActivityActual(activity, actions.IncludeMetadata);

            HideWindow();
            await PrilaNexWindow.ShowDialogAsync<ActivityActionsWindow>(() => new ActivityActionsWindow(actions));
            
            // A full refresh runs after the dialog closes, whatever the dialog did.
            OnRefreshActual(Guid.Empty);
        }

        /// <summary>
        /// A relative path ending in a backslash becomes an empty directory entry, and filePath is
        /// not opened. Otherwise the file's bytes are streamed into the entry through a 4096-byte
        /// buffer. Each entry is closed before the next PutNextEntry.
        /// </summary>
        void AddZipEntry(ZipOutputStream zip, string relativePath, string filePath)
        {
            var entry = new ZipEntry(relativePath);
            zip.PutNextEntry(entry);

            if (!relativePath.EndsWith("\\"))
            {
                using (var fs = File.OpenRead(filePath))
                {
                    StreamUtils.Copy(fs, zip, new byte[4096]);
                }
            }

            zip.CloseEntry();
        }

        public DelegateCommand<ActivityContext> DownloadCommand { get; }
        /// <summary>
        /// Mirrors publishing: it builds buckets, then the dialog runs DownloadActivityActual for
        /// each chosen activity. Login is required because the package is fetched from the server.
        /// </summary>
        async void OnDownloadCommandExecuted(DelegateCommand<ActivityContext> command, ActivityContext specificActivity)
        {
            if (!WebApiClient.IsLoggedIn)
            {
                System.Windows.MessageBox.Show(GetWindow(), "Please login and retry.", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var actions = new ActivityActionsContext
            {
                CommandName = "Download",
                OpenMessage = "Some files are open. These activities will not be downloaded.",
                SkipMessage = "These activities are already up to date and will not be downloaded.",
                Warn1Message = "These activities will be downloaded but local changes will be lost.",
                Warn2Message = "These activities will be downloaded but the server has an older or divergent version that will replace the local version.",
                Warn3Message = "These activities will be downloaded but the server has an older or divergent version that will replace the local version. Also local changes will be lost.",
                ActMessage = "These activities will be downloaded.",
            };

            foreach (var activity in specificActivity == null ? ActivitiesView.Cast<ActivityContext>() : Enumerable.Repeat(specificActivity, 1))
            {
                if (specificActivity == null && !activity.IsSelected)
                    continue;

                // Activities that exist only locally have nothing to download.
                if (activity.ServerStatus == ActivityServerStatus.MissingOnServer)
                    continue;
                activity.Update();


                // Open files are held back, an identical pair is skipped, and a missing local copy
                // downloads without a warning. An unchanged copy warns (Warn2) only when the
                // server is neither Current nor BehindServer. A changed copy always warns: Warn1
                // for Current or BehindServer, otherwise Warn3. For example, Changed with
                // Conflicting gives Warn3.
                if (activity.LocalStatus == ActivityLocalStatus.FilesInUse)
                    actions.Open.Add(activity);
                else if (activity.ServerStatus == ActivityServerStatus.Current && activity.LocalStatus == ActivityLocalStatus.Unchanged)
                    actions.Skip.Add(activity);
                else if (activity.LocalStatus == ActivityLocalStatus.Missing)
                    actions.Act.Add(activity);
                else if (activity.LocalStatus == ActivityLocalStatus.Unchanged)
                {
                    if (activity.ServerStatus == ActivityServerStatus.Current || activity.ServerStatus == ActivityServerStatus.BehindServer)
                        actions.Act.Add(activity);
                    else
                        actions.Warn2.Add(activity);
                }
                else
                {
                    if (activity.ServerStatus == ActivityServerStatus.Current || activity.ServerStatus == ActivityServerStatus.BehindServer)
                        actions.Warn1.Add(activity);
                    else
                        actions.Warn3.Add(activity);
                }
            }

            // Fetches the Id and Version held on the server-side Activity. A specific older file
            // goes through DownloadOlderVersion instead.
            actions.Action = async activity => await DownloadActivityActual(activity.Activity.Id, activity.Activity.Version, activity.Activity);

            HideWindow();
            await PrilaNexWindow.ShowDialogAsync<ActivityActionsWindow>(() => new ActivityActionsWindow(actions));

            // A single download only rereads that activity; a batch triggers a full refresh.
            if (specificActivity != null)
                UpdateSpecificActivity(specificActivity.UniqueId);
            else
                OnRefreshActual(Guid.Empty);
        }

        /// <summary>
        /// Imports a package file picked by the user instead of fetching one, using the activity's
        /// server metadata to rewrite its config. It refuses while the activity's files are open,
        /// and cancelling the file dialog does nothing.
        /// </summary>
        public void OnDownloadManually(ActivityContext specificActivity)
        {
            specificActivity.Update();
            if (specificActivity.LocalStatus == ActivityLocalStatus.FilesInUse)
            {
                System.Windows.MessageBox.Show(GetWindow(), "File is open. Please close the file and retry.", "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            var fileDialog = new OpenFileDialog();
            fileDialog.Filter = "All Files (*.*)|*.*";
            fileDialog.FilterIndex = 1;

            string downloadPath = null;
            if (fileDialog.ShowDialog() == DialogResult.OK)
                downloadPath = fileDialog.FileName;

            if (string.IsNullOrEmpty(downloadPath))
                return;

            var result = ProcessDownloadedFile(downloadPath, specificActivity.Activity);
            if (string.IsNullOrEmpty(result))
            {
                System.Windows.MessageBox.Show(GetWindow(), "Activity downloaded successfully.", "Information...", MessageBoxButton.OK, MessageBoxImage.Information);
                // The folder path is rebuilt from Schema and Name because the activity may have
                // had no local folder before this import. UpdateSpecificActivity skips activities
                // without ActivityInfo, so this assignment must come before that call.
                specificActivity.ActivityInfo = LocalActivityInfo.FromDirectory(Path.Combine(BasePath, specificActivity.Schema, specificActivity.Name));
            }
            else
            {
                System.Windows.MessageBox.Show(GetWindow(), result, "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateSpecificActivity(specificActivity.UniqueId);
        }

        /// <summary>
        /// Downloads one historical file version while keeping the activity's current metadata;
        /// InProgress brackets the server call.
        /// </summary>
        public async void DownloadOlderVersion(ActivityContext activity, ActivityFile file)
        {
            InProgress = true;
            var result = await DownloadActivityActual(file.Id, file.Version, activity.Activity);
            InProgress = false;

            if (string.IsNullOrEmpty(result))
            {
                System.Windows.MessageBox.Show(GetWindow(), "Activity downloaded successfully.", "Information...", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                System.Windows.MessageBox.Show(GetWindow(), result, "Error...", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            UpdateSpecificActivity(activity.UniqueId);
        }

        /// <summary>
        /// Returns null on success, or an error message. It extracts the package into a fresh
        /// GUID-named temp folder, and VerifyAndFixupDownloadedPackage then rewrites the config and
        /// repacks over downloadPath. Each listed file is copied into BasePath/Schema/Name, the
        /// repacked package is stored as downloaded.skapp, and the result is marked as published. A
        /// failure during extraction skips all copying.
        /// </summary>
        string ProcessDownloadedFile(string downloadPath, Activity activity)
        {
            var extractPath = Path.Combine(PrilaNexNative._getTempDataPath(), Guid.NewGuid().ToString());
            string result = null;
            try
            {
                // Uses Overwrite.Always with no confirm delegate and empty filter arguments.
                // restoreDateTime is true, so entry timestamps survive for
                // VerifyAndFixupDownloadedPackage to read, and parent-relative paths are not
                // allowed.
                new FastZip { CreateEmptyDirectories = true }.ExtractZip(downloadPath, extractPath, FastZip.Overwrite.Always, null, string.Empty, string.Empty, true, false);
            }
            catch (Exception ex)
            {
                result = "The activity package could not be extracted successfully: " + ex.Message;
                Logger.LogException(LogSeverity.Critical, ex, "Activity package could not be extracted successfully");
            }

            if (string.IsNullOrEmpty(result))
            {
                try
                {
                    ActivityInfo downloadInfo;
                    if (!VerifyAndFixupDownloadedPackage(activity, downloadPath, extractPath, out downloadInfo))
                    {
                        result = "The downloaded activity package is corrupt. File hashes do not match.";
                        Logger.LogMessage(LogSeverity.Critical, "The downloaded activity package is corrupt. File hashes do not match.");
                    }

                    var activityPath = Path.Combine(BasePath, activity.Schema, activity.Name);
                    Directory.CreateDirectory(activityPath);
                    // File.Copy refuses to overwrite a hidden destination. Files hidden by an
                    // earlier download or publish are therefore unhidden before the copies below.
                    UnhideKnownFiles(activityPath, downloadInfo.MainFileName);

                    // Entries without a hash are folders and are only created. File entries are
                    // resolved through CombineWithinFolder on both sides, so a name that resolves
                    // outside either folder throws InvalidDataException and ends up in the error
                    // message below. Files in the package that are not listed in FileHashes are
                    // not copied.
                    foreach (var hashInfo in downloadInfo.FileHashes)
                    {
                        if (string.IsNullOrEmpty(hashInfo.Hash))
                        {
                            Directory.CreateDirectory(CombineWithinFolder(activityPath, hashInfo.RelativeName));
                            continue;
                        }

                        File.Copy(CombineWithinFolder(extractPath, hashInfo.RelativeName), CombineWithinFolder(activityPath, hashInfo.RelativeName), true);
                    }

                    // downloadPath now holds the repacked package with the rewritten config, not
                    // the bytes originally downloaded.
                    File.Copy(downloadPath, Path.Combine(activityPath, "downloaded.skapp"), true);
                    File.Copy(Path.Combine(extractPath, "PrilaNexConfig.json"), Path.Combine(activityPath, "PrilaNexConfig.json"), true);

                    // Must come after the copies: it reads the folder back, records its hashes as
                    // the published baseline and hides files again.
                    UpdateDownloadedActivity(activityPath);
                }
                catch (Exception ex)
                {
                    result = "The downloaded activity package could not be copied into the activity directory: " + ex.Message;
                    Logger.LogException(LogSeverity.Critical, ex, "The downloaded activity package could not be copied into the activity directory");
                }
            }

            return result;
        }

        /// <summary>
        /// Resolves relativePath under folderPath and throws unless the result is the folder itself
        /// or lies inside it, ignoring case. The separator appended before the prefix test stops
        /// C:\Apps2\x from matching C:\Apps. A name like ..\other\x.txt under C:\Apps resolves to
        /// C:\other\x.txt and throws.
        /// </summary>
        private static string CombineWithinFolder(string folderPath, string relativePath)
        {
            var folderFull = Path.GetFullPath(folderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fullPath = Path.GetFullPath(Path.Combine(folderPath, relativePath));
            if (!fullPath.Equals(folderFull, StringComparison.OrdinalIgnoreCase) && !fullPath.StartsWith(folderFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The package contains an entry outside the activity folder: " + relativePath);
            return fullPath;
        }

        /// <summary>
        /// Downloads to a GUID-named temp file, and processes it only when DownloadActivityAsync
        /// returns a null or empty string. The returned string keeps the same convention: empty
        /// means success.
        /// </summary>
        async Task<string> DownloadActivityActual(long id, long version, Activity activity)
        {
            var tempPath = PrilaNexNative._getTempDataPath();
            var downloadPath = Path.Combine(tempPath, Guid.NewGuid().ToString() + ".skapp");
            var result = await WebApiClient.DownloadActivityAsync(id, version, downloadPath);
            if (string.IsNullOrEmpty(result))
                result = ProcessDownloadedFile(downloadPath, activity);

            return result;
        }

        /// <summary>
        /// Clears the Hidden attribute on four known files so that later File.Copy overwrites can
        /// succeed. Each file is tried separately, and any exception, including one for a missing
        /// file, is ignored.
        /// </summary>
        internal static void UnhideKnownFiles(string directoryPath, string mainFileName)
        {
            string configPath = Path.Combine(directoryPath, "PrilaNexConfig.json");
            string excelPath = Path.Combine(directoryPath, mainFileName + ".bin");
            string skappPath = Path.Combine(directoryPath, "downloaded.skapp");
            string updateUiPath = Path.Combine(directoryPath, "UpdateUI.xlsx.bin");
            try
            {
                var info = new FileInfo(configPath);
                info.Attributes &= ~FileAttributes.Hidden;
            }
            catch { }
            try
            {
                var info = new FileInfo(excelPath);
                info.Attributes &= ~FileAttributes.Hidden;
            }
            catch { }
            try
            {
                var info = new FileInfo(skappPath);
                info.Attributes &= ~FileAttributes.Hidden;
            }
            catch { }
            try
            {
                var info = new FileInfo(updateUiPath);
                info.Attributes &= ~FileAttributes.Hidden;
            }
            catch { }
        }

        /// <summary>
        /// Used when a package has no config. It builds one whose input and output infos are parsed
        /// from each server Info JSON string; a null Inputs or Outputs leaves the matching array
        /// null.
        /// </summary>
        static void CreateMissingConfig(Activity activity, string extractPath)
        {
            var artificialInfo = new ActivityInfo();
            artificialInfo.InputInfos = activity.Inputs?.Select(i => JsonConvert.DeserializeObject<ActivityInputInfo>(i.Info)).ToArray();
            artificialInfo.OutputInfos = activity.Outputs?.Select(i => JsonConvert.DeserializeObject<ActivityOutputInfo>(i.Info)).ToArray();
            // Written unhidden: the caller rewrites the file in place.
            File.WriteAllText(Path.Combine(extractPath, "PrilaNexConfig.json"), JsonConvert.SerializeObject(artificialInfo));
        }
        
        /// <summary>
        /// Prepares an extracted package for installation. It ensures a config exists, then fills
        /// FileHashes from the folder when they are absent, or otherwise refreshes each file's
        /// LastModifiedUtc. It overwrites the descriptive fields with the server Activity's values,
        /// deletes the publish history and re-zips the whole folder over packagePath.
        /// </summary>
        internal static bool VerifyAndFixupDownloadedPackage(Activity activity, string packagePath, string extractPath, out ActivityInfo info)
        {
            var configFile = Path.Combine(extractPath, "PrilaNexConfig.json");
            
            if (!File.Exists(configFile))
                CreateMissingConfig(activity, extractPath);

            info = JsonConvert.DeserializeObject<ActivityInfo>(File.ReadAllText(configFile));
            if (info.FileHashes == null)
            {
                info.FileHashes = ActivityInfo.GetFileHashesFromFolder(extractPath);
            }
            else
            {
                foreach (var hashInfo in info.FileHashes)
                {
                    if (string.IsNullOrEmpty(hashInfo.Hash))
                        continue;
                        
                    try
                    {
                        // ToOADate stores the extracted timestamp as an OLE Automation date. If
                        // reading fails, the stored value is left unchanged.
                        hashInfo.LastModifiedUtc = File.GetLastWriteTimeUtc(Path.Combine(extractPath, hashInfo.RelativeName)).ToOADate();
                    }
                    catch
                    {
                    }
                }
            }
            
            // Server metadata wins over whatever the package carried, so the installed config
            // matches the server entry even when an older file version is downloaded.
            info.Schema = activity.Schema;
            info.Group = activity.Group;
            info.Function = activity.Function;
            info.Order = activity.Order;
            info.IsActive = activity.IsActive;
            info.Description = activity.Description;
            info.SingleRun = activity.SingleRun;
            info.UniqueId = activity.UniqueId;
            info.Type = activity.Type;
            info.DisplayInfo = activity.DisplayInfo;
            info.EmailTriggerInfo = activity.EmailTriggerInfo;
            File.WriteAllText(Path.Combine(extractPath, "PrilaNexConfig.json"), JsonConvert.SerializeObject(info));
            try
            {
                // Removed so that the repacked package does not contain it; a missing file is not
                // an error.
                File.Delete(Path.Combine(extractPath, "PrilaNexPublishHistory.json"));
            }
            catch { }
            // Recursive, and replaces the file at packagePath, which ProcessDownloadedFile later
            // keeps as downloaded.skapp.
            new FastZip { CreateEmptyDirectories = true }.CreateZip(packagePath, extractPath, true, string.Empty);

            return true;
        }

        /// <summary>
        /// Marks a freshly installed folder as matching the server by copying FileHashes into
        /// PublishedFileHashes. It then hides the main workbook .bin for Excel activities, and
        /// downloaded.skapp for every activity. Both hidden files must exist, otherwise
        /// File.GetAttributes throws to the caller.
        /// </summary>
        internal static void UpdateDownloadedActivity(string directoryPath)
        {
            var localInfo = LocalActivityInfo.FromDirectory(directoryPath);

            localInfo.PublishedFileHashes = localInfo.FileHashes;
            localInfo.WriteToFile();
            
            if (localInfo.Type == ActivityType.ExcelActivity)
            {
                var excelPath = Path.Combine(directoryPath, localInfo.MainFileName + ".bin");
                File.SetAttributes(excelPath, File.GetAttributes(excelPath) | FileAttributes.Hidden);
            }

            var skappPath = Path.Combine(directoryPath, "downloaded.skapp");
            File.SetAttributes(skappPath, File.GetAttributes(skappPath) | FileAttributes.Hidden);
        }

        /// <summary>
        /// Zips the activity folder plus a rewritten config and a publish history. It uploads the
        /// zip when logged in, otherwise copies it beside the folder, then keeps it as the new
        /// downloaded.skapp. It returns an empty string on success or an error message, and a
        /// message from any step skips the later steps.
        /// </summary>
        async Task<string> PublishActivityActual(ActivityContext activity, bool includeMetaData)
        {
            var message = "";
            var tempPath = PrilaNexNative._getTempDataPath();
            // Each publish gets its own folder named with the "N" GUID format (32 hex digits, no
            // hyphens), so the zip can carry the activity's name without clashing with other runs.
            var packageFolder = Path.Combine(tempPath, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(packageFolder);
            var skappPath = Path.Combine(packageFolder, activity.Name + ".zip");
            var configPath = Path.Combine(tempPath, Guid.NewGuid() + ".json");
            var historyPath = Path.Combine(tempPath, Guid.NewGuid() + ".json");
            var localConfigInfoFilePath = Path.Combine(activity.ActivityInfo.DirectoryPath, "PrilaNexConfig.json");

            var activityInfo = JsonConvert.DeserializeObject<ActivityInfo>(File.ReadAllText(localConfigInfoFilePath));
            var localActivityInfo = LocalActivityInfo.FromDirectory(activity.ActivityInfo.DirectoryPath);
            // Captured before anything is rewritten; after a successful upload it is cleared in
            // the local info.
            var description = localActivityInfo.ChangeDescription;

            // Computed before the loop below changes any hash. The history and description steps
            // look this value up in the hash histories.
            var publishedHash = activity.ActivityInfo.CalculatePublishedHash();
            try
            {
                using (var outputStream = File.Create(skappPath))
                using (var zipStream = new ZipOutputStream(outputStream))
                {
                    var hashesChanged = false;
                    // Folders become directory entries with a trailing backslash. For non-Excel
                    // activities each file is rehashed, and its recorded hash and timestamp are
                    // updated when the content differs. Excel activities are zipped with their
                    // recorded hashes as they stand.
                    foreach (var h in activity.ActivityInfo.FileHashes)
                    {
                        var isFolder = string.IsNullOrEmpty(h.Hash);
                        var relativePath = h.RelativeName + (isFolder ? "\\" : string.Empty);
                        
                        if (!isFolder && activity.ActivityType != ActivityType.ExcelActivity)
                        {
                            var relativeFilePath = Path.Combine(activity.ActivityInfo.DirectoryPath, relativePath);
                            // AutomatedLook data sources are rearranged before packing, and a
                            // non-empty message from AnalysisSourceRearrangement later stops the
                            // upload. The rearranged JSON goes to a temp file only so it can be
                            // hashed. The real file is rewritten only when the hash differs, and
                            // it is zipped after that rewrite.
                            if (relativePath == "AnalysisDataSource.json" && activity.ActivityType == ActivityType.AutomatedLook)
                            {
                                var tempPath2 = Path.Combine(tempPath, Guid.NewGuid() + ".json");
                                
                                var oldFileContents = JsonConvert.DeserializeObject<TableViewInfo>(File.ReadAllText(relativeFilePath));
                                var newFileContents = new TableViewInfo();
                                message = TableViewInfo.AnalysisSourceRearrangement(oldFileContents, newFileContents);

                                if (message == "")
                                {
                                    File.WriteAllText(tempPath2,JsonConvert.SerializeObject(newFileContents));
                                    var newHash = ActivityInfo.CalculateFileHash(tempPath2);

                                    if (h.Hash != newHash)
                                    {
                                        File.WriteAllText(relativeFilePath, JsonConvert.SerializeObject(newFileContents));
                                        h.Hash = newHash;
                                        h.LastModifiedUtc = File.GetLastWriteTimeUtc(relativeFilePath).ToOADate();
                                        hashesChanged = true;
                                    }

                                    File.Delete(tempPath2);
                                }
                            }
                            else
                            {
                                var newHash = ActivityInfo.CalculateFileHash(relativeFilePath);
                                if (h.Hash != newHash)
                                {
                                    h.Hash = newHash;
                                    h.LastModifiedUtc = File.GetLastWriteTimeUtc(relativeFilePath).ToOADate();
                                    hashesChanged = true;
                                }
                            }

                            
                        }
                       
                        var filePath = Path.Combine(activity.ActivityInfo.DirectoryPath, relativePath);
                        AddZipEntry(zipStream, relativePath, filePath);
                    }
                    // The on-disk config receives the refreshed hashes only if some changed. It is
                    // then written to a temp file and zipped under the fixed name
                    // PrilaNexConfig.json.
                    if (hashesChanged)
                        activityInfo.FileHashes = activity.ActivityInfo.FileHashes;
                    File.WriteAllText(configPath, JsonConvert.SerializeObject(activityInfo));
                    AddZipEntry(zipStream, "PrilaNexConfig.json", configPath);

                    List<ActivityFile> publishHistory = null;
                    // The history comes from the first hash-history list containing the published
                    // hash, cut after the index LastIndexOf returns; an index of 2 keeps the first
                    // three entries. With no match, or no published hash, the history starts
                    // empty.
                    if (activity.HashHistories != null && !string.IsNullOrEmpty(publishedHash))
                    {
                        foreach (var kv in activity.HashHistories)
                        {
                            var index = kv.Value.LastIndexOf(f => f.Hash == publishedHash);
                            if (index >= 0)
                            {
                                publishHistory = kv.Value.Take(index + 1).ToList();
                                break;
                            }
                        }
                    }

                    if (publishHistory == null)
                        publishHistory = new List<ActivityFile>();
                     
                    // A locally changed activity adds one entry that carries only the pending
                    // change description.
                    if (activity.LocalStatus != ActivityLocalStatus.Unchanged)
                        publishHistory.Add(new ActivityFile { ChangeDescription = description });
                        
                    File.WriteAllText(historyPath, JsonConvert.SerializeObject(publishHistory));
                    AddZipEntry(zipStream, "PrilaNexPublishHistory.json", historyPath);

                }
            }
            catch (Exception exc)
            {
                message = "Failed to create package for publishing: " + exc.Message;
                Logger.LogException(LogSeverity.Critical, exc, "Failed to create package for publishing");
            }

            // The version sent is the server's version plus one. An activity not yet on the server
            // is sent as id 0, version 1, and the description depends on the server status.
            if (string.IsNullOrEmpty(message))
            {
                if (WebApiClient.IsLoggedIn)
                {
                    var versions = activity.Activity?.Versions;
                    // When ahead, another server's history may hold both the published hash
                    // (index1) and this server's latest hash (index2). The descriptions between
                    // them are then appended, newest first: index1 1 and index2 4 add entries 4, 3
                    // and 2 after the local description.
                    if (activity.ServerStatus == ActivityServerStatus.AheadOfServer)
                    {
                        if (activity.HashHistories != null)
                        {
                            foreach (var kv in activity.HashHistories)
                            {
                                if (!kv.Key.EqualsI(WebApiClient.BaseUrl))
                                {
                                    var index1 = kv.Value.LastIndexOf(f => f.Hash == publishedHash);
                                    var index2 = kv.Value.LastIndexOf(f => f.Hash == activity.Activity?.Versions.LastOrDefault()?.Hash);
                                    if (index1 >= 0 && index2 >= 0)
                                    {
                                        var descriptions = new List<string>();
                                        if (!string.IsNullOrEmpty(description))
                                            descriptions.Add(description);
                                        for (int i = index2; i > index1; i--)
                                            descriptions.Add(kv.Value[i].ChangeDescription);
                                        description = string.Join("\r\n", descriptions);
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    else if (activity.ServerStatus == ActivityServerStatus.BehindServer)
                    {
                        // When behind, every server version after the published hash is listed
                        // under "Reverted Changes:". With five versions and the hash at index 2,
                        // entries 3 and 4 are listed; an index of -1 would list all five.
                        if (versions != null)
                        {
                            var index1 = versions.LastIndexOf(f => f.Hash == publishedHash);
                            var descriptions = new List<string>();
                            if (!string.IsNullOrEmpty(description))
                                descriptions.Add(description);
                            descriptions.Add("Reverted Changes:");
                            for (int i = index1 + 1; i < versions.Length; i++)
                                descriptions.Add(versions[i].ChangeDescription);
                            description = string.Join("\r\n", descriptions);
                        }
                    }
                    else if (activity.ServerStatus == ActivityServerStatus.Unknown || activity.ServerStatus == ActivityServerStatus.Conflicting)
                    {
                        // When unknown or conflicting, an empty description becomes a note with
                        // the 1-based position of the published hash in another server's history,
                        // so index 0 reads version 1. A description that was typed gets a prefix
                        // instead.
                        if (string.IsNullOrEmpty(description))
                        {
                            if (activity.HashHistories != null)
                            foreach (var kv in activity.HashHistories)
                            {
                                if (!kv.Key.EqualsI(WebApiClient.BaseUrl))
                                {
                                    var index = kv.Value.LastIndexOf(f => f.Hash == publishedHash);
                                    if (index >= 0)
                                    {
                                        description = FormattableString.Invariant($"Forced publish using version {index + 1} from {kv.Key}");
                                        break;
                                    }
                                }
                            }
                        }
                        else
                        {
                            description = "Forced publish with message: " + description;
                        }
                    }
                    else if (activity.LocalStatus == ActivityLocalStatus.Changed && activityInfo.Type != ActivityType.ExcelActivity)
                    {
                        // A non-Excel activity with local changes in none of the statuses above
                        // gets this fixed text, replacing any typed description.
                        description = "Changed manually";
                    }

                    var result = await WebApiClient.CreateActivityAsync(activity.Activity?.Id ?? 0, (activity.Activity?.Version ?? 0) + 1, activity.Name, activityInfo, description, skappPath, includeMetaData);
                    if (result.Result == null)
                    {
                        message = result.Message;
                    }
                    else
                    {
                        // On success the local info records the uploaded hashes as both current
                        // and published, and drops the pending description. The temp config is
                        // deleted only on this path.
                        activity.Activity = result.Result;
                        localActivityInfo.ChangeDescription = null;
                        localActivityInfo.FileHashes = activityInfo.FileHashes;
                        localActivityInfo.PublishedFileHashes = activityInfo.FileHashes;
                        localActivityInfo.WriteToFile();
                        File.Delete(configPath);
                    }
                }
                else
                {
                    // Offline, the zip is copied next to the activity folder as a file named after
                    // the folder with .skapp appended.
                    File.Copy(skappPath, activity.ActivityInfo.DirectoryPath + ".skapp", true);
                }
            }

            // After success, the package replaces downloaded.skapp in the folder: unhide it,
            // delete it (a missing file is fine), move the new one in, hide it again. Attribute
            // changes are best effort; only a failed delete or move reaches the outer catch.
            if (string.IsNullOrEmpty(message))
            {
                var skappFilePath = Path.Combine(activity.ActivityInfo.DirectoryPath, "downloaded.skapp");
                try
                {
                    try
                    {
                        new FileInfo(skappFilePath).Attributes &= ~FileAttributes.Hidden;
                    }
                    catch { }
                    try
                    {
                        File.Delete(skappFilePath);
                    }
                    catch (FileNotFoundException) { }
                    File.Move(skappPath, skappFilePath);
                    try
                    {
                        new FileInfo(skappFilePath).Attributes |= FileAttributes.Hidden;
                    }
                    catch { }
                }
                catch (Exception ex)
                {
                    message = "The package published successfully but backup of the published package failed. Delete the activity folder and download it again to avoid unexpected behavior in future. Exception details: " + ex.Message;
                    Logger.LogException(LogSeverity.Critical, ex, "Failed to update downloaded.skapp after successful publish.");
                }
            }

            return message;
        }

        /// <summary>
        /// Copies only SheetCustomizations from the server's DisplayInfo into the local one,
        /// keeping the other local display settings. It is allowed only for Current activities, and
        /// a result that serialises like a default ActivityDisplayInfo is stored as null.
        /// </summary>
        public void OnDownloadUI(ActivityContext specificActivity)
        {
            if (specificActivity.ServerStatus != ActivityServerStatus.Current)
            {
                if (!WebApiClient.IsLoggedIn)
                {
                    PrilaNexRibbon.ShowErrorMessage("You need to be logged in.");
                    return;
                }
                else
                {
                    PrilaNexRibbon.ShowErrorMessage("This action can only be performed on activities that are up to date.");
                    return;
                }
            }

            var localInfo = LocalActivityInfo.FromDirectory(specificActivity.ActivityInfo.DirectoryPath);
            var info = string.IsNullOrEmpty(localInfo.DisplayInfo) ? new ActivityDisplayInfo() : JsonConvert.DeserializeObject<ActivityDisplayInfo>(localInfo.DisplayInfo);
            var newInfo = string.IsNullOrEmpty(specificActivity.Activity.DisplayInfo) ? new ActivityDisplayInfo() : JsonConvert.DeserializeObject<ActivityDisplayInfo>(specificActivity.Activity.DisplayInfo);
            
            info.SheetCustomizations = newInfo.SheetCustomizations;
            
            localInfo.DisplayInfo = JsonConvert.SerializeObject(info);
            if (localInfo.DisplayInfo == JsonConvert.SerializeObject(new ActivityDisplayInfo()))
                localInfo.DisplayInfo = null;

            localInfo.WriteToFile();
        }

        public ListCollectionView ActivitiesView { get; }
        object _SelectedSchema = All;
        /// <summary>
        /// Changing the schema revalidates the group selection, which may cascade to the function,
        /// and refilters the view.
        /// </summary>
        public object SelectedSchema { get { return _SelectedSchema; } set { _SelectedSchema = value; RaisePropertyChanged(nameof(SelectedSchema)); ResetSelectedGroup(); ActivitiesView.Refresh(); } }
        List<object> _Schemas;
        /// <summary>
        /// Cached until a Reset method clears it. All comes first, then the distinct schemas of all
        /// activities in OrderBy's default string order.
        /// </summary>
        public List<object> Schemas
        {
            get
            {
                if (_Schemas != null)
                    return _Schemas;

                var schemas = new List<object> { All };
                schemas.AddRange(Activities.Select(a => a.Schema).Distinct().OrderBy(n => n));
                return _Schemas = schemas;
            }
        }

        object _SelectedGroup = All;
        public object SelectedGroup { get { return _SelectedGroup; } set { _SelectedGroup = value; RaisePropertyChanged(nameof(SelectedGroup)); ResetSelectedFunction(); ActivitiesView.Refresh(); } }
        List<object> _Groups;
        public List<object> Groups
        {
            get
            {
                if (_Groups != null)
                    return _Groups;

                var groups = new List<object> { All };
                // Only groups of activities in the selected schema are listed, unless the schema
                // selection is All.
                groups.AddRange(Activities.Where(a => SelectedSchema == All || a.Schema.EqualsI(SelectedSchema as string)).Select(a => a.Group).Distinct().OrderBy(g => g));
                return _Groups = groups;
            }
        }

        object _SelectedFunction = All;
        public object SelectedFunction { get { return _SelectedFunction; } set { _SelectedFunction = value; RaisePropertyChanged(nameof(SelectedFunction)); ActivitiesView.Refresh(); } }
        List<object> _Functions;
        public List<object> Functions
        {
            get
            {
                if (_Functions != null)
                    return _Functions;

                var functions = new List<object> { All };
                // Narrowed by both the schema and group selections.
                functions.AddRange(Activities.Where(a => (SelectedSchema == All || a.Schema.EqualsI(SelectedSchema as string)) && (SelectedGroup == All || a.Group.EqualsI(SelectedGroup as string))).Select(a => a.Function).Distinct().OrderBy(f => f));
                return _Functions = functions;
            }
        }

       
        /// <summary>
        /// Tri-state summary of the four local flags: true when all are set, false when none, null
        /// when mixed. Setting true or false writes the backing fields directly, so the view is not
        /// refreshed once per flag. Setting null changes no flag but still raises every
        /// notification and refreshes.
        /// </summary>
        public bool? ShowLocalAll
        { 
            get { return ShowLocalOpen && ShowLocalUnchanged && ShowLocalComplete && ShowLocalIncomplete ? (bool?)true : (!ShowLocalOpen && !ShowLocalUnchanged && !ShowLocalComplete && !ShowLocalIncomplete ? false : (bool?)null); }
            set
            {
                if (value.HasValue)
                    _ShowLocalOpen = _ShowLocalUnchanged = _ShowLocalComplete = _ShowLocalIncomplete = value.GetValueOrDefault();
                
                RaisePropertyChanged(nameof(ShowLocalOpen));
                RaisePropertyChanged(nameof(ShowLocalUnchanged));
                RaisePropertyChanged(nameof(ShowLocalComplete));
                RaisePropertyChanged(nameof(ShowLocalIncomplete));
                RaisePropertyChanged(nameof(ShowLocalAll));
                ActivitiesView.Refresh();
            }
        }

        bool _ShowLocalOpen = true;
        /// <summary>
        /// Each flag setter also announces ShowLocalAll, because that summary is derived from the
        /// flags.
        /// </summary>
        public bool ShowLocalOpen { get { return _ShowLocalOpen; } set { _ShowLocalOpen = value; RaisePropertyChanged(nameof(ShowLocalOpen)); RaisePropertyChanged(nameof(ShowLocalAll)); ActivitiesView.Refresh(); } }

        bool _ShowLocalUnchanged = true;
        public bool ShowLocalUnchanged { get { return _ShowLocalUnchanged; } set { _ShowLocalUnchanged = value; RaisePropertyChanged(nameof(ShowLocalUnchanged)); RaisePropertyChanged(nameof(ShowLocalAll)); ActivitiesView.Refresh(); } }

        bool _ShowLocalComplete = true;
        public bool ShowLocalComplete { get { return _ShowLocalComplete; } set { _ShowLocalComplete = value; RaisePropertyChanged(nameof(ShowLocalComplete)); RaisePropertyChanged(nameof(ShowLocalAll)); ActivitiesView.Refresh(); } }

        bool _ShowLocalIncomplete = true;
        public bool ShowLocalIncomplete { get { return _ShowLocalIncomplete; } set { _ShowLocalIncomplete = value; RaisePropertyChanged(nameof(ShowLocalIncomplete)); RaisePropertyChanged(nameof(ShowLocalAll)); ActivitiesView.Refresh(); } }


        /// <summary>
        /// Same tri-state pattern, over the seven server-status flags.
        /// </summary>
        public bool? ShowServerAll
        {
            get { return ShowServerMissing && ShowServerDownload && ShowServerCurrent && ShowServerAhead && ShowServerBehind && ShowServerUnknown && ShowServerConflicting ? (bool?)true : (!ShowServerMissing && !ShowServerDownload && !ShowServerCurrent && !ShowServerAhead && !ShowServerBehind && !ShowServerUnknown && !ShowServerConflicting ? false : (bool?)null); }
            set
            {
                if (value.HasValue)
                    _ShowServerMissing = _ShowServerDownload = _ShowServerCurrent = _ShowServerAhead = _ShowServerBehind = _ShowServerUnknown = _ShowServerConflicting = value.GetValueOrDefault();

                RaisePropertyChanged(nameof(ShowServerMissing));
                RaisePropertyChanged(nameof(ShowServerDownload));
                RaisePropertyChanged(nameof(ShowServerCurrent));
                RaisePropertyChanged(nameof(ShowServerAhead));
                RaisePropertyChanged(nameof(ShowServerBehind));
                RaisePropertyChanged(nameof(ShowServerUnknown));
                RaisePropertyChanged(nameof(ShowServerConflicting));
                RaisePropertyChanged(nameof(ShowServerAll));
                ActivitiesView.Refresh();
            }
        }

        bool _ShowServerMissing = true;
        public bool ShowServerMissing { get { return _ShowServerMissing; } set { _ShowServerMissing = value; RaisePropertyChanged(nameof(ShowServerMissing)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerDownload = true;
        /// <summary>
        /// FilterActivity applies this flag to activities whose server status is MissingLocal.
        /// </summary>
        public bool ShowServerDownload { get { return _ShowServerDownload; } set { _ShowServerDownload = value; RaisePropertyChanged(nameof(ShowServerDownload)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerCurrent = true;
        public bool ShowServerCurrent { get { return _ShowServerCurrent; } set { _ShowServerCurrent = value; RaisePropertyChanged(nameof(ShowServerCurrent)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerAhead = true;
        public bool ShowServerAhead { get { return _ShowServerAhead; } set { _ShowServerAhead = value; RaisePropertyChanged(nameof(ShowServerAhead)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerBehind = true;
        public bool ShowServerBehind { get { return _ShowServerBehind; } set { _ShowServerBehind = value; RaisePropertyChanged(nameof(ShowServerBehind)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerUnknown = true;
        public bool ShowServerUnknown { get { return _ShowServerUnknown; } set { _ShowServerUnknown = value; RaisePropertyChanged(nameof(ShowServerUnknown)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        bool _ShowServerConflicting = true;
        public bool ShowServerConflicting { get { return _ShowServerConflicting; } set { _ShowServerConflicting = value; RaisePropertyChanged(nameof(ShowServerConflicting)); RaisePropertyChanged(nameof(ShowServerAll)); ActivitiesView.Refresh(); } }

        /// <summary>
        /// Shared sentinel for the "All" choice in the three lists. The Reset methods test for
        /// string and FilterActivity tests for DisplayString, so it is not treated as a real name.
        /// </summary>
        static object All = new DisplayString("All", "All");

        public DelegateCommand SearchCommand { get; }
        /// <summary>
        /// Moves keyboard focus to the window's Search control.
        /// </summary>
        void OnSearchCommandExecuted(DelegateCommand command)
        {
            ((GetWindow() as ActivitiesWindow).Search).Focus();
        }

        public DelegateCommand<string> SelectCommand { get; }
        /// <summary>
        /// A mode of "true" selects and "false" deselects every visible activity, compared with
        /// EqualsI; any other value toggles each one. Only items passing the current filter are
        /// touched.
        /// </summary>
        void OnSelectCommandExecuted(DelegateCommand<string> command, string mode)
        {
            foreach (ActivityContext activity in ActivitiesView)
            {
                activity.IsSelected = mode.EqualsI("true") || (!mode.EqualsI("false") && !activity.IsSelected);
            }
        }

        string _SearchText;
        /// <summary>
        /// FilterActivity matches it against Name and Description, ignoring case.
        /// </summary>
        public string SearchText { get { return _SearchText; } set { _SearchText = value; RaisePropertyChanged(nameof(SearchText)); ActivitiesView.Refresh(); } }

        /// <summary>
        /// Runs for each item on every ActivitiesView.Refresh. The schema, group and function
        /// selections are compared with ordinal string equality, and the search text must occur in
        /// Name or Description.
        /// </summary>
        bool FilterActivity(object o)
        {
            var activity = (ActivityContext)o;
            
            if (!(SelectedSchema is DisplayString) && activity.Schema != SelectedSchema as string)
                return false;

            if (!(SelectedGroup is DisplayString) && activity.Group != SelectedGroup as string)
                return false;

            if (!(SelectedFunction is DisplayString) && activity.Function != SelectedFunction as string)
                return false;

            if (!string.IsNullOrEmpty(SearchText) && activity.Name.IndexOf(SearchText, StringComparison.InvariantCultureIgnoreCase) < 0 && activity.Description.IndexOf(SearchText, StringComparison.InvariantCultureIgnoreCase) < 0)
                return false;

           
            // Status flags are consulted only when ShowLocalAll is not true, since a mixed (null)
            // or false summary both give GetValueOrDefault false. Missing and Unchanged share one
            // flag, NeedsReview uses ShowLocalIncomplete and Changed uses ShowLocalComplete. Any
            // other status passes.
            if (!ShowLocalAll.GetValueOrDefault())
            {
                switch (activity.LocalStatus)
                {
                    case ActivityLocalStatus.FilesInUse:
                        if (!ShowLocalOpen)
                            return false;
                        break;
                    case ActivityLocalStatus.Missing:
                    case ActivityLocalStatus.Unchanged:
                        if (!ShowLocalUnchanged)
                            return false;
                        break;
                    case ActivityLocalStatus.NeedsReview:
                        if (!ShowLocalIncomplete)
                            return false;
                        break;
                    case ActivityLocalStatus.Changed:
                        if (!ShowLocalComplete)
                            return false;
                        break;
                }
            }
            
            // Same scheme for server status: each of the seven listed statuses has its own flag,
            // and any unlisted status passes.
            if (!ShowServerAll.GetValueOrDefault())
            {
                switch (activity.ServerStatus)
                {
                    case ActivityServerStatus.MissingLocal:
                        if (!ShowServerDownload)
                            return false;
                        break;
                    case ActivityServerStatus.MissingOnServer:
                        if (!ShowServerMissing)
                            return false;
                        break;
                    case ActivityServerStatus.Current:
                        if (!ShowServerCurrent)
                            return false;
                        break;
                    case ActivityServerStatus.BehindServer:
                        if (!ShowServerBehind)
                            return false;
                        break;
                    case ActivityServerStatus.AheadOfServer:
                        if (!ShowServerAhead)
                            return false;
                        break;
                    case ActivityServerStatus.Unknown:
                        if (!ShowServerUnknown)
                            return false;
                        break;
                    case ActivityServerStatus.Conflicting:
                        if (!ShowServerConflicting)
                            return false;
                        break;
                }
            }

            return true;
        }

        /// <summary>
        /// Root of the local layout BasePath/schema/activity, read from SKSettings on each access.
        /// </summary>
        internal static string BasePath { get { return SKSettings.Instance.AppsFolder; } }
    }
}
