using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Sql;

namespace PrilaNex.Database
{
    /// <summary>
    /// File contents: sk.FileEntries, the stored-file tables of user schemas and activity files.
    /// A content lives in the database (a large object, or bytea for activity files) or, when
    /// the file storage location is a blob storage, there under the file's external key; the
    /// Location column names where ("" for the database).
    /// </summary>
    public partial class DbContext
    {
        static byte[] ReadAll(Stream stream)
        {
            if (stream is MemoryStream ms)
                return ms.ToArray();
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }

        IBlobStorageClient CreateClient(string location, Func<string, IBlobStorageClient> getClient)
        {
            var client = getClient?.Invoke(location) ?? GetBlobStorageFactory(location)?.CreateClient(Log);
            return client ?? throw new DbContextException(DbErrorCode.NotSupported, $"No file storage '{location}' is configured.");
        }

        /// <summary>Stores a file in sk.FileEntries and returns the entry (without its content).</summary>
        public FileEntry UploadFileEntry(string name, Stream content, double created, string compression = "")
        {
            var location = FileStorageLocation.ToShortName();
            if (location == "")
                return Connection.QuerySingle<FileEntry>(_QueryStore["InsertFileEntryQuery"], new { name, compression, created, content = ReadAll(content) }, Transaction);
            var entry = Connection.QuerySingle<FileEntry>(_QueryStore["InsertFileEntryRefQuery"], new { name, compression, created, location }, Transaction);
            CreateClient(location, null).WriteBlob(FileEntry.ExternalKey(entry.Id), content);
            return entry;
        }

        /// <summary>A file entry's content, name, compression and length; a null stream when it has none.</summary>
        public (Stream Stream, string FileName, string Compression, long Length) DownloadFileEntry(long id, Func<string, IBlobStorageClient> getClient = null)
        {
            var row = Connection.QuerySingleOrDefault<StoredContent>(_QueryStore["GetFileEntryQuery"], new { id }, Transaction);
            if (row == null)
                return (null, null, null, 0);
            if (string.IsNullOrEmpty(row.Location))
                return (row.Content == null ? null : new MemoryStream(row.Content), row.Name, row.Compression, row.Content?.LongLength ?? 0);
            var stream = CreateClient(row.Location, getClient).ReadBlob(FileEntry.ExternalKey(id));
            return (stream, row.Name, row.Compression, BlobLength(stream));
        }

        /// <summary>A blob's length: 0 when missing; the stores' wrapped streams know it without seeking; -1 when unknown.</summary>
        static long BlobLength(Stream stream)
        {
            if (stream == null)
                return 0;
            if (stream.CanSeek || stream is StreamWrapper)
                return stream.Length;
            return -1;
        }

        public Task<(Stream Stream, string FileName, string Compression, long Length)> DownloadFileEntryAsync(long id, Func<string, IBlobStorageClient> getClient = null)
        {
            return Task.Run(() => DownloadFileEntry(id, getClient));
        }

        /// <summary>Drops a file entry's content but keeps the entry.</summary>
        public async Task ClearFileEntryAsync(long id)
        {
            await Connection.ExecuteAsync(_QueryStore["ClearFileEntryQuery"], new { id }, Transaction).ConfigureAwait(false);
        }

        /// <summary>Entries kept elsewhere than at location (the current one, where they move to), after minId, a page at a time.</summary>
        public List<FileEntry> GetFileEntriesToMigrate(string location, long minId)
        {
            return Connection.Query<FileEntry>(_QueryStore["GetFileEntriesToMigrateQuery"], new { location, minId }, Transaction).ToList();
        }

        /// <summary>Writes an entry's content to the current location and points the entry there.</summary>
        public void MigrateFileEntry(long id, string compression, Stream content, Func<string, IBlobStorageClient> getClient)
        {
            var location = FileStorageLocation.ToShortName();
            if (location == "")
            {
                Connection.Execute(_QueryStore["SetFileEntryContentQuery"], new { id, compression, content = ReadAll(content) }, Transaction);
                return;
            }
            CreateClient(location, getClient).WriteBlob(FileEntry.ExternalKey(id), content);
            Connection.Execute(_QueryStore["SetFileEntryLocationQuery"], new { id, compression, location }, Transaction);
        }

        /// <summary>Stores a diagnostics file of a run as a file entry and records it in the run's info.</summary>
        public void CreateDiagnosticsFileEntry(string filePath, long runId)
        {
            FileEntry entry;
            using (var stream = File.OpenRead(filePath))
                entry = UploadFileEntry(Path.GetFileName(filePath), stream, DateTime.UtcNow.ToOADate());
            var info = Connection.QuerySingleOrDefault<string>(_QueryStore["GetActivityRunInfoQuery"], new { runId }, Transaction);
            var runInfo = string.IsNullOrEmpty(info) ? new ActivityRunInfo() : Newtonsoft.Json.JsonConvert.DeserializeObject<ActivityRunInfo>(info);
            runInfo.DiagnosticsFileId = entry.Id;
            Connection.Execute(_QueryStore["SetActivityRunInfoQuery"], new { runId, info = Newtonsoft.Json.JsonConvert.SerializeObject(runInfo) }, Transaction);
        }

        #region stored files (tables of the FileEntries shape in user schemas)

        string StoredFileTable(string schemaName, string tableName) => Dialect.TableName(schemaName, tableName, TableType.Normal);

        /// <summary>Stores a file under a text id in a stored-file table of a user schema.</summary>
        public void UploadStoredFile(string schemaName, string tableName, string id, string name, Stream content, double created)
        {
            Connection.Execute($@"insert into {StoredFileTable(schemaName, tableName)} (""Id"", ""Name"", ""Compression"", ""Created"", ""Content"") values (@id, @name, '', @created, lo_from_bytea(0, @content))
on conflict (""Id"") do update set ""Name"" = excluded.""Name"", ""Created"" = excluded.""Created"", ""Content"" = excluded.""Content"";",
                new { id, name, created, content = ReadAll(content) }, Transaction);
        }

        /// <summary>The schema and table of a stored file id "schema.table.unique" (null when it has no such form).</summary>
        static (string Schema, string Table)? StoredFileTableOf(string fileId)
        {
            var parts = fileId?.Split(new[] { '.' }, 3);
            return parts == null || parts.Length < 3 || parts.Any(string.IsNullOrEmpty) ? null : ((string, string)?)(parts[0], parts[1]);
        }

        /// <summary>
        /// A stored file by its id "schema.table.unique", read from that table; a null stream
        /// when it does not exist. An id of another form is an ArgumentException.
        /// </summary>
        public (Stream Stream, string FileName, string Compression, long Length) DownloadStoredFile(string fileId)
        {
            var table = StoredFileTableOf(fileId) ?? throw new ArgumentException($"'{fileId}' is not a stored file id", nameof(fileId));
            var row = Connection.QuerySingleOrDefault<StoredContent>($@"select ""Name"", ""Compression"", '' as ""Location"", case when ""Content"" is null then null else lo_get(""Content"") end as ""Content"" from {StoredFileTable(table.Schema, table.Table)} where ""Id"" = @fileId::citext;", new { fileId }, Transaction);
            if (row == null)
                return (null, null, null, 0);
            return (row.Content == null ? null : new MemoryStream(row.Content), row.Name, row.Compression, row.Content?.LongLength ?? 0);
        }

        public Task<(Stream Stream, string FileName, string Compression, long Length)> DownloadStoredFileAsync(string identifier)
        {
            return Task.Run(() => DownloadStoredFile(identifier));
        }

        /// <summary>Ids, names and times of stored files (without content), from the tables their ids name.</summary>
        public List<StoredFile> GetStoredFileDetails(IEnumerable<string> fileIds)
        {
            var files = new List<StoredFile>();
            foreach (var group in fileIds.Where(id => StoredFileTableOf(id) != null).GroupBy(id => StoredFileTableOf(id).Value))
                files.AddRange(Connection.Query<StoredFile>($@"select ""Id"", ""Name"", ""Compression"", ""Created"" from {StoredFileTable(group.Key.Schema, group.Key.Table)} where ""Id"" = any(@ids::citext[]);", new { ids = group.ToArray() }, Transaction));
            return files;
        }

        #endregion

        #region activity files

        /// <summary>An activity file version's content, the activity name, the file name and the length.</summary>
        public (Stream Stream, string Name, string FileName, long Length) DownloadActivityFile(long id, long version, Func<string, IBlobStorageClient> getClient)
        {
            var row = Connection.QuerySingleOrDefault<StoredContent>(_QueryStore["GetActivityFileQuery"], new { id, version }, Transaction);
            if (row == null)
                return (null, null, null, 0);
            if (string.IsNullOrEmpty(row.Location))
                return (row.Content == null ? null : new MemoryStream(row.Content), row.ActivityName, row.Name, row.Content?.LongLength ?? 0);
            var stream = CreateClient(row.Location, getClient).ReadBlob(ActivityFile.ExternalKey(id, row.Version));
            return (stream, row.ActivityName, row.Name, BlobLength(stream));
        }

        public Task<(Stream Stream, string Name, string FileName, long Length)> DownloadActivityFileAsync(long id, long version)
        {
            return Task.Run(() => DownloadActivityFile(id, version, null));
        }

        public List<ActivityFile> GetActivityFilesToMigrate(string location, long minId, long minVersion)
        {
            return Connection.Query<ActivityFile>(_QueryStore["GetActivityFilesToMigrateQuery"], new { location, minId, minVersion }, Transaction).ToList();
        }

        public void MigrateActivityFile(long id, long version, string fileName, Stream content, Func<string, IBlobStorageClient> getClient)
        {
            var location = FileStorageLocation.ToShortName();
            if (location == "")
            {
                Connection.Execute(_QueryStore["SetActivityFileContentQuery"], new { id, version, fileName, content = ReadAll(content) }, Transaction);
                return;
            }
            CreateClient(location, getClient).WriteBlob(ActivityFile.ExternalKey(id, version), content);
            Connection.Execute(_QueryStore["SetActivityFileLocationQuery"], new { id, version, fileName, location }, Transaction);
        }

        #endregion

        class StoredContent
        {
            public string Name { get; set; }
            public string ActivityName { get; set; }
            public long Version { get; set; }
            public string Compression { get; set; }
            public string Location { get; set; }
            public byte[] Content { get; set; }
        }
    }

    public partial class QueryStore
    {
        void InitFiles()
        {
            Add("InsertFileEntryQuery", @"insert into sk.""FileEntries"" (""Name"", ""Compression"", ""Created"", ""Content"", ""Location"") values (@name, coalesce(@compression, ''), @created, lo_from_bytea(0, @content), '') returning ""Id"", ""Name"", ""Compression"", ""Created"";");
            Add("InsertFileEntryRefQuery", @"insert into sk.""FileEntries"" (""Name"", ""Compression"", ""Created"", ""Content"", ""Location"") values (@name, coalesce(@compression, ''), @created, null, @location) returning ""Id"", ""Name"", ""Compression"", ""Created"";");
            Add("GetFileEntryQuery", @"select ""Name"", ""Compression"", ""Location"", case when ""Content"" is null then null else lo_get(""Content"") end as ""Content"" from sk.""FileEntries"" where ""Id"" = @id;");
            Add("ClearFileEntryQuery", @"update sk.""FileEntries"" set ""Content"" = null where ""Id"" = @id;");
            Add("GetFileEntriesToMigrateQuery", @"select ""Id"", ""Name"", ""Compression"", ""Created"" from sk.""FileEntries"" where ""Location"" <> @location and ""Id"" > @minId order by ""Id"" limit 100;");
            Add("SetFileEntryContentQuery", @"update sk.""FileEntries"" set ""Compression"" = coalesce(@compression, ''), ""Content"" = lo_from_bytea(0, @content), ""Location"" = '' where ""Id"" = @id;");
            Add("SetFileEntryLocationQuery", @"update sk.""FileEntries"" set ""Compression"" = coalesce(@compression, ''), ""Content"" = null, ""Location"" = @location where ""Id"" = @id;");
            Add("GetActivityRunInfoQuery", @"select ""Info"" from sk.""ActivityRuns"" where ""Id"" = @runId;");
            Add("SetActivityRunInfoQuery", @"update sk.""ActivityRuns"" set ""Info"" = @info where ""Id"" = @runId;");
            Add("GetActivityFileQuery", @"select f.""Name"", a.""Name"" as ""ActivityName"", f.""Version"", f.""Compression"", f.""Location"", f.""Content"" from sk.""ActivityFiles"" f join sk.""Activities"" a on a.""Id"" = f.""Id"" where f.""Id"" = @id and (f.""Version"" = @version or (@version = 0 and f.""Version"" = a.""Version""));");
            Add("GetActivityFilesToMigrateQuery", @"select ""Id"", ""Version"", ""Modified"", ""ModifiedBy"", ""Hash"", ""Name"" from sk.""ActivityFiles"" where ""Location"" <> @location and (""Id"" > @minId or (""Id"" = @minId and ""Version"" > @minVersion)) order by ""Id"", ""Version"" limit 100;");
            Add("SetActivityFileContentQuery", @"update sk.""ActivityFiles"" set ""Name"" = coalesce(@fileName, ""Name""), ""Content"" = @content, ""Location"" = '' where ""Id"" = @id and ""Version"" = @version;");
            Add("SetActivityFileLocationQuery", @"update sk.""ActivityFiles"" set ""Name"" = coalesce(@fileName, ""Name""), ""Content"" = null, ""Location"" = @location where ""Id"" = @id and ""Version"" = @version;");
        }
    }
}
