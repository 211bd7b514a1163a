/*
 * Deletes cached blob files that haven't been written to for a day, running one pass every 60
 * minutes on the thread pool for each storage provider that has a cache folder. Start begins the
 * loop and Stop cancels it, then waits on the canceled task. Every path that ends the loop
 * completes that task.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PrilaNex.AppModel;
using PrilaNex.net;

namespace PrilaNex.ActivityRunner
{
    public class FileCleanup
    {
        private BlobStorageProvidersConfig blobStorageProvidersConfig;
        private CancellationTokenSource tokenSource = new CancellationTokenSource();
        /// <summary>
        /// Completed by whichever path ends the loop, or by Start when no cache folder is
        /// configured, so Stop has something to finish waiting on.
        /// </summary>
        private TaskCompletionSource<bool> canceled = new TaskCompletionSource<bool>();

        public FileCleanup(BlobStorageProvidersConfig blobStorageProvidersConfig)
        {
            this.blobStorageProvidersConfig = blobStorageProvidersConfig;
        }

        public void Start()
        {
            if (!String.IsNullOrEmpty(blobStorageProvidersConfig.AmazonS3?.CacheFolder) ||
                !String.IsNullOrEmpty(blobStorageProvidersConfig.AzureBlob?.CacheFolder))
            {
                Repeat(tokenSource.Token);
            }
            else
            {
                canceled.SetResult(true);
            }
        }

        private void Repeat(CancellationToken token)
        {
            // The continuation runs whether the delay finishes or is canceled. Each finished pass
            // schedules the next one through Repeat, which returns right after scheduling, so the
            // loop doesn't grow the stack.
            Task.Delay(TimeSpan.FromMinutes(60), token).ContinueWith(t =>
            {
                if (t.IsCanceled)
                {
                    canceled.SetResult(true);
                    return;
                }
                try
                {
                    // Each provider with a cache folder is cleaned in every pass.
                    if (!String.IsNullOrEmpty(blobStorageProvidersConfig.AmazonS3?.CacheFolder))
                    {
                        using (var blobStorageClient = new AmazonS3BlobStorage(blobStorageProvidersConfig.AmazonS3).CreateClient(Logger.LogException, "PrilaNex"))
                        {
                            ProcessDirectory(blobStorageClient, blobStorageProvidersConfig.AmazonS3.CacheFolder, token);
                        }
                    }
                    if (!String.IsNullOrEmpty(blobStorageProvidersConfig.AzureBlob?.CacheFolder))
                    {
                        using (var blobStorageClient = new AzureBlobStorage(blobStorageProvidersConfig.AzureBlob).CreateClient(Logger.LogException, "PrilaNex"))
                        {
                            ProcessDirectory(blobStorageClient, blobStorageProvidersConfig.AzureBlob.CacheFolder, token);
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Thrown from ProcessDirectory when Stop cancels mid-pass; other errors are
                    // logged and the loop goes on.
                    canceled.SetResult(true);
                    return;
                }
                catch (Exception ex)
                {
                    Logger.LogException(LogSeverity.Warning, ex, "Error encountered during file cleanup.");
                }
                Repeat(token);
            });
        }

        /// <summary>
        /// Recurses through subfolders, deleting files whose last write was at least a day ago; for
        /// example, a file written at 09:00 yesterday goes once it is 09:00 today. Folders
        /// themselves are kept, and cancellation is checked only after a deletion.
        /// </summary>
        private void ProcessDirectory(IBlobStorageClient client, string targetDirectory, CancellationToken token)
        {
            // Check if any files or folders inside directory is older than 1 day
            // Do not use create time as Azure does not record it
            var files = Directory.GetFiles(targetDirectory);
            foreach (var file in files)
            {
                if (File.GetLastWriteTime(file).AddDays(1) <= DateTime.Now)
                {
                    ProcessFile(client, file);
                    token.ThrowIfCancellationRequested();
                }
            }
            var directories = Directory.GetDirectories(targetDirectory);
            foreach (var dir in directories)
            {
                ProcessDirectory(client, dir, token);
            }
        }

        private void ProcessFile(IBlobStorageClient client, string path)
        {
            try
            {
                // Failures are ignored, so a locked file is retried on a later pass instead of
                // ending this one.
                File.Delete(path);
            }
            catch
            {
            }
        }

        public void Stop()
        {
            // Blocks until the pending delay is canceled or the current pass reaches a
            // cancellation check.
            tokenSource.Cancel();
            canceled.Task.Wait();
        }
    }
}
