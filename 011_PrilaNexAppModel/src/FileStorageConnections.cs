using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using System.IO.Compression;
using Newtonsoft;
using FluentFTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Diagnostics.Tracing;
using System.Data.Common;
using Amazon.S3.Transfer;
using System.Net.WebSockets;

namespace PrilaNex.AppModel
{
    public class FileStorageConnections
    {
        /// <summary>
        /// Passed to every blob client made here, and used for the lookup-failure messages in the
        /// stream helpers.
        /// </summary>
        LogExceptionDelegate Log;
        Dictionary<string, FtpConnectionInfo> ftpConnections;
        Dictionary<string, AmazonS3BucketInfo> amazonS3Buckets;
        Dictionary<string, AzureBlobStorageInfo> azureBlobStorage;

        public FileStorageConnections(Dictionary<string, FtpConnectionInfo> ftpConnections,
            Dictionary<string, AmazonS3BucketInfo> amazonS3Buckets,
            Dictionary<string, AzureBlobStorageInfo> azureBlobStorage,
            LogExceptionDelegate log)
        {
            this.Log = log;
            // The copy constructor uses the default string comparer, so key lookups here are
            // case-sensitive whatever comparer the caller's dictionaries had. Later changes to the
            // caller's dictionaries are not seen here.
            this.ftpConnections = new Dictionary<string, FtpConnectionInfo>(ftpConnections);
            this.amazonS3Buckets = new Dictionary<string, AmazonS3BucketInfo>(amazonS3Buckets);
            this.azureBlobStorage = new Dictionary<string, AzureBlobStorageInfo>(azureBlobStorage);
        }

        public IFtpClient GetFtpClient(string name)
        {
            if (!this.ftpConnections.TryGetValue(name, out var info))
                return null;
            // Each call builds and connects a new client through the FtpConnectionInfo extension;
            // the caller owns it and must dispose it.
            return info.GetFtpClient();
        }

        private IBlobStorageClient GetAmazonS3Client(string key)
        {
            if (!this.amazonS3Buckets.TryGetValue(key, out var info))
                return null;
            // A new client is made for every request, with caching turned off.
            var client = new AmazonS3BlobStorage(info).CreateClient(Log, key);
            client.DisableCache = true;
            return client;
        }

        private IBlobStorageClient GetAzureBlobStorageClient(string key)
        {
            if (!this.azureBlobStorage.TryGetValue(key, out var info))
                return null;
            var client = new AzureBlobStorage(info).CreateClient(Log, key);
            client.DisableCache = true;
            return client;
        }

        private IBlobStorageClient GetFileSysStorageClient(string key)
        {
            // File-system keys are not part of this instance's settings: they are looked up in the
            // shared StaticFolder.Folders table, and the value found becomes the storage root.
            if (!StaticFolder.Folders.TryGetValue(key, out var folder))
                return null;
            var client = new FileSystemBlobStorage(folder).CreateClient(Log, key);
            client.DisableCache = true;
            return client;
        }
        
        public IBlobStorageClient GetClient(string scheme, string key, out string error)
        {
            error = "";
            IBlobStorageClient client = null;

            if(scheme == "s3://")
            {
                client = GetAmazonS3Client(key);
                if(client == null)
                {
                    error = "Invalid key";
                }
            }
            else if(scheme == "azureblob://")
            {
                client = GetAzureBlobStorageClient(key);
                if (client == null)
                {
                    error = "Invalid key";
                }
            }
            else if(scheme == "file://")
            {
                client = GetFileSysStorageClient(key);
                if (client == null)
                {
                    error = "Invalid key";
                }
            }
            else
            {
                error = "Invalid Scheme";
            }

            return client;
        }

        public bool CheckAmazonS3ClientKey(string key)
        {
            return this.amazonS3Buckets.ContainsKey(key);
        }

        public bool CheckAzureBlobStorageClientKey(string key)
        {
            return this.azureBlobStorage.ContainsKey(key);
        }

        public bool CheckFtpClientKey(string key)
        {
            return this.ftpConnections.ContainsKey(key);
        }

        public Stream GetAmazonS3FileStream(string s3Path)
        {
            var s3 = "s3://";
            StringUtils.SplitByFirst(s3Path.Substring(s3.Length), '/', out var key, out var fullKey);
            var client = GetAmazonS3Client(key);
            if (client == null)
            {
                Log(LogSeverity.Error, null, "The s3 bucket key " + key + " was not found in amazonS3Buckets.config");
                return null;
            }
            // A missing blob returns null without logging, unlike an unknown bucket key.
            var stream = client.ReadBlob(fullKey);
            if (stream == null)
                return null;
            // The client goes to the wrapper together with the stream, so it is not disposed here.
            return new StreamWrapper(stream, client, null);
        }

        public Stream GetAzureStorageFileStream(string azurePath)
        {
            var prefix = "azureblob://";
            StringUtils.SplitByFirst(azurePath.Substring(prefix.Length), '/', out var key, out var fullKey);
            var client = GetAzureBlobStorageClient(key);
            if(client == null)
            {
                Log(LogSeverity.Error, null, "The azure container key " + key + " was not found in azureBlobStorage.config");
                return null;
            }
            var stream = client.ReadBlob(fullKey);
            if (stream == null)
                return null;
            return new StreamWrapper(stream, client, null);
        }

        /// <summary>
        /// Trims only space characters and strips every forward and back slash, so " a/b\c "
        /// becomes "abc"; the result can never name a subfolder.
        /// </summary>
        public static string CleanName(string name)
        {
            name = name.Trim(' ');
            name = name.Replace("\\", "");
            name = name.Replace("/", "");
            return name;
        }
    }
}
