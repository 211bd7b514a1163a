/*
 * Waits until no process named EXCEL is running, then replaces the add-in's top-level .dll and
 * .xll files in the parent of this program's directory with the files the update manifest names. A
 * 200 ms timer polls for that process. When it is gone, DoUpdate runs through the stages gather,
 * back up, copy and delete, each on a worker thread, and the UI updates between them. The closing
 * handler lets the user cancel until the backup is done and blocks closing after that. If a stage
 * fails after files have started changing, the backed-up files are copied back.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace UpdateAddin
{
    public partial class UpdateAddinForm : Form
    {
        /// <summary>
        /// Polls every 200 ms for the EXCEL process, and is stopped once the update starts.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Cleared before the first await in TimerElapsed, so a tick that is already queued cannot
        /// start a second update.
        /// </summary>
        private bool waitingForExcelClose = true;
        private bool updateSuccessful;
        private bool updateFailed;
        private bool aborted;
        /// <summary>
        /// Becomes false once the backup is complete; from then on, closing is refused until the
        /// update succeeds or fails.
        /// </summary>
        private bool allowAbort = true;

        public UpdateAddinForm()
        {
            InitializeComponent();
            Load += UpdateAddinForm_Load;
            FormClosing += UpdateAddinForm_FormClosing;
        }

        private void UpdateAddinForm_FormClosing(object sender, FormClosingEventArgs e)
        {

            // Once the update has succeeded or failed, closing needs no confirmation.
            if (updateSuccessful || updateFailed)
                return;

            // If the user confirms, aborted is set and the close goes ahead; DoUpdate sees the
            // flag after its current stage and returns. If abort is not allowed or the user
            // declines, the close is cancelled.
            if (allowAbort && MessageBox.Show(this, "The update is not yet complete. Are you sure you want to cancel the update?", "Confirm cancellation...", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                aborted = true;
                return;
            }
            else
                e.Cancel = true;
        }

        private void UpdateAddinForm_Load(object sender, EventArgs e)
        {
            timer = new Timer();
            timer.Interval = 200;
            timer.Tick += TimerElapsed;
            timer.Start();
        }

        /// <summary>
        /// Async void tick handler: DoUpdate catches its own failures, so on failure only the
        /// message and link stay visible and the form stays open.
        /// </summary>
        private async void TimerElapsed(object sender, EventArgs e)
        {
            if (!waitingForExcelClose)
                return;
            if (IsRunning("EXCEL"))
                return;

            waitingForExcelClose = false;
            timer.Stop();
            await DoUpdate();
            // A failed or aborted update leaves the form open, with no restart.
            if (updateSuccessful)
            {
                msg.Text = "The update was successful. Excel will now restart.";
                await Task.Delay(TimeSpan.FromSeconds(2.0));
                try
                {
                    // A failure to start the program is ignored, so the form still closes with OK.
                    Process.Start("Excel.exe");
                }
                catch
                { }
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private bool IsRunning(string processName)
        {
            Process[] processlist = Process.GetProcesses();
            foreach (Process theProcess in processlist)
            {
                // ProcessName has no extension, and both sides are upper-cased, so "excel" and
                // "EXCEL" both match.
                if (theProcess.ProcessName.ToUpper() == processName.ToUpper())
                    return true;
            }
            return false;
        }

        private async Task DoUpdate()
        {
            // The base directory usually ends with a separator. Trimming it lets GetDirectoryName
            // return the parent: for X\U\ the trimmed X\U gives xllDir X. Without the trim, it
            // would return X\U itself.
            string updatesDir = AppDomain.CurrentDomain.BaseDirectory;
                if (updatesDir.Last() == Path.DirectorySeparatorChar)
                updatesDir = updatesDir.Substring(0, updatesDir.Length - 1);
            string xllDir = Path.GetDirectoryName(updatesDir);
            string backupDir = Path.Combine(updatesDir, "Backup");

            // Holds the message for the stage that is running now. It is shown only when the
            // failure happens before any installed file was changed.
            string errorMessage = string.Empty;
            bool restoreOnFailure = false;

            // Runs from the finally block on every path, including success, failure and abort. It
            // removes the backup and the downloaded update files, and ignores any errors.
            Action finish = () =>
            {
                try
                {
                    UpdateInfo.DeleteBackup(backupDir);
                }
                catch { }
                try
                {
                    UpdateInfo.DeleteUpdates(updatesDir);
                }
                catch { }
            };

            try
            {
                msg.Text = "Gathering information...";
                errorMessage = "Failed to initialize the update. The existing installation has not been disturbed.";
                // Work runs with Task.Run, and the awaits return to the UI thread, so setting
                // msg.Text between stages is done on that thread.
                UpdateInfo updateInfo = await Task.Run(() => new UpdateInfo(backupDir, xllDir, updatesDir));
                // Abort is checked only between stages, never during one.
                if (aborted)
                    return;

                msg.Text = "Backing up files...";
                errorMessage = "Failed to backup files. The existing installation has not been disturbed.";
                await Task.Run(() => CopyFiles(updateInfo.FilesToBackup, backupDir));
                if (aborted)
                    return;
                // After this point, installed files begin to change, so cancelling is no longer
                // offered.
                allowAbort = false;

                msg.Text = "Replacing out-of-date files...";
                restoreOnFailure = true;
                await Task.Run(() => CopyFiles(updateInfo.NewFilesToCopy, xllDir));

                msg.Text = "Deleting unnecessary files...";
                await Task.Run(() => DeleteFiles(updateInfo.FilesToDelete));

                updateSuccessful = true;
            }
            catch
            {
                updateFailed = true;
                if (restoreOnFailure)
                {
                    msg.Text = "Attempting to restore the existing installation from a backup";
                    try
                    {
                        // Copies every top-level backup file back over xllDir.
                        await Task.Run(() => RestoreFiles(backupDir, xllDir));

                        msg.Text = "The update failed. The existing installation has been restored. Please click the link below to download and run the full installer.";
                        fullLink.Visible = true;
                        return;
                    }
                    catch
                    {
                        msg.Text = "The update failed and the existing installation too could not be restored. Please click the link below to download and run the full installer.";
                        fullLink.Visible = true;
                        return;
                    }
                }
                // Reached only when no installed file had been changed, so errorMessage tells the
                // user the installation is untouched.
                msg.Text = errorMessage;
            }
            finally
            {
                finish();
            }
        }

        /// <summary>
        /// Works out, from the manifest and the current install directory, which files to back up,
        /// copy and delete. The constructor also resets the backup directory.
        /// </summary>
        private class UpdateInfo
        {
            public List<string> FilesToBackup;
            public List<string> FilesToDelete;
            public List<string> NewFilesToCopy;

            public UpdateInfo(string backupDir, string xllDir, string updatesDir)
            {
                // Removes any backup left over from an earlier run, so a restore copies back only
                // files from this run.
                DeleteBackup(backupDir);
                Directory.CreateDirectory(backupDir);

                List<string> dlls = Directory.GetFiles(xllDir, "*.dll", SearchOption.TopDirectoryOnly).ToList();
                dlls.AddRange(Directory.GetFiles(xllDir, "*.xll", SearchOption.TopDirectoryOnly));

                List<string> intendedFiles = GetIntendedFiles(updatesDir, Path.Combine(updatesDir, "addin_version.txt"));
                // Compared by file name only. Example: if xllDir holds a.dll and b.xll and the
                // manifest lists a.dll and c.dll, then b.xll is to be deleted.
                FilesToDelete = dlls.Except(intendedFiles, FileComparer.Default).ToList();
                // Continuing the example, if only a.dll was downloaded, then only the a.dll in
                // updatesDir is copied.
                NewFilesToCopy = intendedFiles.Where(f => File.Exists(f)).ToList();
                IEnumerable<string> copyDestinations = NewFilesToCopy.Select(f => Path.Combine(xllDir, Path.GetFileName(f)));
                // The backup list covers the files to delete plus every copy target in xllDir,
                // here b.xll and xllDir\a.dll. Targets that don't exist yet are skipped later by
                // CopyFiles.
                FilesToBackup = FilesToDelete.Union(copyDestinations).ToList();
            }

            public static void DeleteBackup(string backupDir)
            {
                try
                {
                    if (!Directory.Exists(backupDir))
                        return;
                    foreach (string f in Directory.GetFiles(backupDir, "*", SearchOption.AllDirectories))
                    {
                        try
                        {
                            // Clearing attributes such as read-only lets the recursive delete
                            // remove every file. Each error is swallowed.
                            File.SetAttributes(f, FileAttributes.Normal);
                        }
                        catch
                        { }
                    }
                    Directory.Delete(backupDir, true);
                }
                catch
                { }
            }

            /// <summary>
            /// Deletes only the top-level files in updatesDir, one at a time, so a file that fails
            /// to delete does not stop the others.
            /// </summary>
            public static void DeleteUpdates(string updatesDir)
            {
                foreach (string f in Directory.GetFiles(updatesDir))
                {
                    try
                    {
                        File.Delete(f);
                    }
                    catch
                    { }
                }
            }

            private class FileComparer : IEqualityComparer<string>
            {
                public static readonly FileComparer Default = new FileComparer();

                /// <summary>
                /// Directories are ignored, and names are compared case-insensitively. The hash
                /// uses the same rule, so Except treats files of the same name in different folders
                /// as equal.
                /// </summary>
                public bool Equals(string x, string y)
                {
                    return string.Equals(Path.GetFileName(x), Path.GetFileName(y), StringComparison.InvariantCultureIgnoreCase);
                }

                public int GetHashCode(string obj)
                {
                    return StringComparer.InvariantCultureIgnoreCase.GetHashCode(Path.GetFileName(obj));
                }
            }

            private List<string> GetIntendedFiles(string updatesDir, string versionFilePath)
            {
                List<string> intendedFiles = new List<string>();

                string[] lines;
                try
                {
                    lines = File.ReadAllLines(versionFilePath);
                }
                catch
                {
                    // If the manifest can't be read, null is returned.
                    return null;
                }

                // Reads only the even-numbered lines from index 2 on: for a six-line file,
                // lines[2] and lines[4] are taken as file names.
                for (int i = 2; i < lines.Length; i += 2)
                {
                    string name = lines[i];
                    // This updater's own executable is never on the intended list, so it is not
                    // copied into the install directory.
                    if (string.Equals(name, "UpdateAddin.exe", StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    intendedFiles.Add(Path.Combine(updatesDir, name));
                }
                return intendedFiles;
            }
        }

        /// <summary>
        /// Files are overwritten by name in dstDir. Missing sources are skipped, and any other copy
        /// error propagates to DoUpdate.
        /// </summary>
        private void CopyFiles(List<string> filesToCopy, string dstDir)
        {
            foreach (string f in filesToCopy)
            {
                string dstPath = Path.Combine(dstDir, Path.GetFileName(f));
                if (!File.Exists(f))
                    continue;
                File.Copy(f, dstPath, true);
            }
        }

        private void RestoreFiles(string backupDir, string xllDir)
        {
            List<string> backupFilePaths = Directory.GetFiles(backupDir).ToList();
            CopyFiles(backupFilePaths, xllDir);
        }

        /// <summary>
        /// Stops at the first file that cannot be deleted and passes the exception on; DoUpdate
        /// then restores from the backup.
        /// </summary>
        private static void DeleteFiles(List<string> files)
        {
            foreach (string f in files)
            {
                File.Delete(f);
            }
        }

        private void fullLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Process.Start("http://www.prilanex.com/download");
        }
    }
}
