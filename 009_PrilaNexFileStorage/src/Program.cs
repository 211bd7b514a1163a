/*
 * Moves stored file data out of the database's current file storage location in two passes, first
 * over the FileEntries rows and then over the ActivityFiles rows. Paging queries run on a
 * read-only context and its own connection. Each item is downloaded through a second context,
 * spooled to a temporary file, and handed to a migrate call inside a transaction on that second
 * connection. Blob storage clients are created on demand, cached by name in a dictionary shared by
 * the lambda and the finally block, and disposed at the end. The process returns 0 on success and
 * -1 if connecting, the version check or any migration step fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;
using PrilaNex.ActivityRunner;
using PrilaNex.Database;
using PrilaNex.net;
using PrilaNex.Utils;
using System.Configuration;
using PrilaNex.Integration;

namespace PrilaNex.FileStorage
{
    class Program
    {
        /// <summary>
        /// Returns the process exit code: -1 from any of the three failure paths below, 0 only when
        /// both passes finish.
        /// </summary>
        public static int Main()
        {
            SimpleAssemblyResolver.Attach(Assembly.GetExecutingAssembly());

            // Initialize static database context parameters.
            DbContext.SetDefaults(0);

            // Log is set on the type, so it applies to both contexts created below.
            DbContext.Log = Logger.LogException;

            Logger.LogMessage(LogSeverity.Information, "Starting MigrateFileStorage");

            // Settings come from ActivityRunner.exe.config in the base directory, not from this
            // executable's own config file.
            var configuration = ConfigurationManager.OpenMappedExeConfiguration(
                new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ActivityRunner.exe.config")},
                ConfigurationUserLevel.None);
            var config = new ConfigSettings(configuration);
            // Reused for every status line, so the catch block can fall back to the last
            // "Finished" text.
            string message = string.Empty;
            // Two connections are opened: readConnection keeps the paging queries, and
            // writeConnection carries the downloads, migrations and transactions.
            using (var readConnection = config.PrilaNexDbConnectionString.Create(false))
            using (var writeConnection = config.PrilaNexDbConnectionString.Create(false))
            {
                // A failure on either connection returns -1, and the using statements still
                // dispose both connections.
                try
                {
                    readConnection.Open();
                    writeConnection.Open();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("Failed to connect to the database");
                    Logger.LogException(LogSeverity.Error, ex, "Failed to connect to the database");
                    return -1;
                }

                // This context on the read connection serves the version check, the storage
                // location and the paging queries only.
                var db = new DbContext(readConnection, config.BlobStorageProvidersConfig);

                var programVersion = typeof(ConfigSettings).Assembly.GetName().Version;

                try
                {
                    // The ConfigSettings assembly version is passed in, and any failure returns
                    // before a single file is touched.
                    db.Init(programVersion);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine($@"Database version check failed. {e.Message}");
                    Logger.LogException(LogSeverity.Error, e, "Database configuration failed");
                    return -1;
                }

                var writeDb = new DbContext(writeConnection, config.BlobStorageProvidersConfig);

                // Read once, so every page query in both passes filters on the same location.
                var oldLocation = db.FileStorageLocation;
                var clients = new Dictionary<string, IBlobStorageClient>();

                // Returns the cached client for a name, or builds one from writeDb's factory with
                // caching off and no read retries. Null is returned, and nothing is cached, when
                // no factory exists for the name.
                var getCachingClient = new Func<string, IBlobStorageClient>(name =>
                {
                    if (clients.TryGetValue(name, out var client))
                    {
                        return client;
                    }
                    var factory = writeDb.GetBlobStorageFactory(name);
                    if (factory == null)
                    {
                        return null;
                    }
                    client = factory.CreateClient(Logger.LogException, name);
                    client.DisableCache = true;
                    client.MaxReadRetries = 0;
                    // Each name is stored once, so the finally block disposes each created client
                    // exactly once.
                    clients[name] = client;

                    return client;
                });

                var fileEntriesDone = false;
                var activityFilesDone = false;
                int nTransfered = 0;
                try
                {
                    var oldLocationShortName = oldLocation.ToShortName();
                    nTransfered = 0;
                    // Keyset cursor: each processed Id is written back to minId, so the next page
                    // query starts from the last Id seen. The loop ends on the first empty page.
                    long minId = 0;
                    List<FileEntry> entries;
                    // Progress is printed only when more than 2 minutes have passed since the last
                    // print, so at 2.5 minutes the running count is printed and the timer resets.
                    const int handledEveryMinutes = 2;
                    var previousDisplay = DateTime.Now;
                    Console.WriteLine("Started migrating sk.FileEntries");
                    while ((entries = db.GetFileEntriesToMigrate(oldLocationShortName, minId)).Count > 0)
                    {
                        foreach (var entry in entries)
                        {
                            long id = minId = entry.Id;
                            string compression = entry.Compression;
                            Console.WriteLine($"Downloading entry {id}");
                            // Downloads go through the write connection. A length of 0 skips the
                            // entry without migrating or counting it.
                            var (stream, _, _, length) = writeDb.DownloadFileEntry(id, getCachingClient);
                            if (length > 0)
                            {
                                // The temp file consumes the whole download before the transaction
                                // begins. It is read back as a plain file stream, which gives the
                                // migrate call a known length.
                                using (var tmpFile = new TempFile(stream))
                                using (writeDb.BeginTransaction(false))
                                {
                                    using (var fs = File.OpenRead(tmpFile.FilePath))
                                    {
                                        writeDb.MigrateFileEntry(id, compression, fs, getCachingClient);
                                    }
                                    // If the migrate call throws, Commit is skipped, the
                                    // transaction is disposed uncommitted, and the exception
                                    // reaches the outer catch.
                                    writeDb.Transaction.Commit();
                                }
                                ++nTransfered;
                            }

                            if ((DateTime.Now - previousDisplay).TotalMinutes > handledEveryMinutes)
                            {
                                Console.WriteLine($"{nTransfered}");
                                previousDisplay = DateTime.Now;
                            }
                        }
                    }

                    fileEntriesDone = true;
                    message = $"Finished migrating {nTransfered} entries from sk.FileEntries";
                    Console.WriteLine(message);
                    Console.WriteLine();
                    Logger.LogMessage(LogSeverity.Information, message);
                    // The count restarts, so the ActivityFiles messages report only that pass.
                    nTransfered = 0;

                    minId = 0;
                    // Activity files are keyed by Id and Version together, so both values form the
                    // cursor for the next page.
                    long minVersion = 0;
                    Console.WriteLine("Started migrating sk.ActivityFiles");
                    previousDisplay = DateTime.Now;
                    List<ActivityFile> activityFiles;
                    while ((activityFiles = db.GetActivityFilesToMigrate(oldLocationShortName, minId, minVersion)).Count > 0)
                    {
                        foreach (var activityFile in activityFiles)
                        {
                            var id = minId = activityFile.Id;
                            var version = minVersion = activityFile.Version;
                            // The data may already be migrated if migrate was run on a single file before a full migration
                            if (oldLocation == FileStorageLocation.Database ||
                                !getCachingClient(oldLocationShortName).Exists(ActivityFile.ExternalKey(id, version)))
                            {
                                var (stream, _, filename, length) =
                                    writeDb.DownloadActivityFile(id, version, getCachingClient);
                                // Zero-length downloads are skipped without a transaction and are
                                // not counted.
                                if (length > 0)
                                {
                                    using (var tmpFile = new TempFile(stream))
                                    using (writeDb.BeginTransaction(false))
                                    {
                                        using (var fs = File.OpenRead(tmpFile.FilePath))
                                        {
                                            writeDb.MigrateActivityFile(id, version, filename, fs, getCachingClient);
                                        }
                                        // The order matches the first pass: commit last, then the
                                        // transaction is disposed, then the temp file is deleted.
                                        writeDb.Transaction.Commit();
                                    }
                                    ++nTransfered;
                                }
                            }

                            if ((DateTime.Now - previousDisplay).TotalMinutes > handledEveryMinutes)
                            {
                                Console.WriteLine($"{nTransfered}");
                                previousDisplay = DateTime.Now;
                            }
                        }
                    }

                    // Set only after the second loop drains, so the catch block can tell which
                    // pass failed.
                    activityFilesDone = true;
                    message = $"Finished migrating {nTransfered} entries from sk.ActivityFiles";
                    Console.WriteLine(message);
                    Logger.LogMessage(LogSeverity.Information, message);
                }
                catch (Exception ex)
                {
                    // If both flags are still false, the failure happened in the FileEntries pass.
                    // If only fileEntriesDone is set, it happened in the ActivityFiles pass. If both
                    // are set, the earlier "Finished" text is kept.
                    if (!fileEntriesDone)
                    {
                        message = $"Error encountered after migrating {nTransfered} entries from sk.FileEntries";
                    }
                    else if (!activityFilesDone)
                    {
                        message = $"Error encountered after migrating {nTransfered} entries from sk.ActivityFiles";
                    }
                    Console.Error.WriteLine(ex.FullMessage(message));
                    Logger.LogException(LogSeverity.Error, ex, message);
                    // The finally block below still runs before this return.
                    return -1;
                }
                finally
                {
                    // Runs on success and on the error return. Each dispose failure is swallowed
                    // so the rest of the clients are still disposed.
                    foreach (var client in clients.Values)
                    {
                        try
                        {
                            // BlobClients within the factory aren't disposed here, since they are left to the factory to pool and reuse.
                            client.Dispose();
                        }
                        catch
                        {
                            // nothing to do
                        }
                    }
                }
            }
            // Reached only after both connections are disposed and no earlier return happened.
            message = "Migration completed successfully";
            Console.WriteLine(message);
            Logger.LogMessage(LogSeverity.Information, message);

            return 0;
        }

        // Copy all to disk, to avoid running out of memory, to provide
        // accurate length (required by S3ClientBase.Write() and AzureBlobClient.Write()),
        // and finally be able to read the stream into the database.
        class TempFile : IDisposable
        {
            /// <summary>
            /// Path of the spooled copy, which Main reopens for reading.
            /// </summary>
            public readonly string FilePath;
            public TempFile(Stream stream)
            {
                // Creates a uniquely named, empty file on disk before the copy starts.
                FilePath = Path.GetTempFileName();
                // The caller's stream is disposed here after the copy, so it cannot be read again.
                using (stream)
                using (var writeStream = File.OpenWrite(FilePath))
                {
                    stream.CopyTo(writeStream);
                }
            }

            public void Dispose()
            {
                // Runs after Main's read stream is closed, because of the nesting order of the
                // using blocks.
                File.Delete(FilePath);
            }
        }
    }
}
