using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Azure;
using Azure.Core;
using Azure.Storage;
using Newtonsoft.Json;

namespace PrilaNex.AppModel
{
	public class AzureBlobStorage : IBlobStorageFactory
	{
		AzureBlobStorageInfo azureBlobStorageInfo;

		public AzureBlobStorage(AzureBlobStorageInfo azureBlobStorageInfo)
		{
			this.azureBlobStorageInfo = azureBlobStorageInfo;
		}
		public IBlobStorageClient CreateClient(LogExceptionDelegate log, string key = "PrilaNex")
		{
			#region ExplicitlyDefineContainerClient
			//Azure BlobContainerClient looks for properties in the Environment.Variables section of the app.config.
			//We can duplicate files for each cloudconfig. It has to define as many environment variables as there are cloudconfigs. It is complex to manage and maintain.
			//Instead, Explicitly defining a BlobContainerClient - does not require additional entries in app.config.

			BlobContainerClient bc;

			Uri endpointUri = new Uri(this.azureBlobStorageInfo.BlobContainerUri);

			if (StringUtils.EqualsI(this.azureBlobStorageInfo.AuthType, "StorageKey"))
			{
				// Create a BlobContainerClient object using shared key authorization
				var credential = new StorageSharedKeyCredential(this.azureBlobStorageInfo.AccountName, this.azureBlobStorageInfo.AccountKey);
				bc = new BlobContainerClient(endpointUri, credential);
			}
			else if (StringUtils.EqualsI(this.azureBlobStorageInfo.AuthType, "SAS"))
			{
				// Create a BlobContainerClient object using SAS authorization
				// Use the account SAS token to access Blob Storage
				var credential = new AzureSasCredential(this.azureBlobStorageInfo.BlobSasToken);
				bc = new BlobContainerClient(endpointUri, credential);
			}
			else
			{
				bc = new BlobContainerClient(endpointUri);
			}
			#endregion ExplicitlyDefineContainerClient

			return new Client(bc, this.azureBlobStorageInfo, log, key);
		}
		
		public string ShortName => "azureblob";

		public static string GetRegex(string pattern)
		{
			string regex = ".*";
			if (pattern.Equals("*.*"))
				return regex;

			// The following regex supports 'Glob' pattern matching.
			// Note that it does not support other patterns like Character classes, Ranges, etc. 
			// First convert 'Glob' to a simple Regex.
			regex = pattern.Replace(".", "\\.").Replace("*", ".*").Replace("?", ".?");


			// CASE .txt -> matches only text files, not directories. 
			// CASE * or *.* -> matches everything. - Also matches names with '.' character - BUT this is handled as a special case earlier.
			// CASE *.
			// CASE *.txt


			// pattern.EndsWith(".") will be true ONLY if the pattern has a '.' character at the last index.
			if (pattern.EndsWith("."))
			{
				if (pattern.EndsWith("*."))
				{
					regex = "[^\\.]*[\\.]?"; // means any text excluding '.' which can be followed by a '.' OR
				}
				else
				{
					regex = "[^\\.]*" + regex.RemoveSuffix("\\.") + "[\\.]?"; //Same as above followed by the text as per pattern.
				}
			}

			return "^" + regex + "$";
		}
		private class Client : IBlobStorageClient
		{
			private AzureBlobStorageInfo info;
			private BlobContainerClient bc;
			private string ConfigKey;
			public readonly LogExceptionDelegate Log;
			public Client(BlobContainerClient bc, AzureBlobStorageInfo info, LogExceptionDelegate log, string key)
			{
				this.bc = bc;
				this.info = info;
				Log = log ?? ((LogSeverity s, Exception e, string message) => { });
				ConfigKey = key;
			}
			public int MaxReadRetries { get; set; } = 50;
			public bool DisableCache { get; set; } = false;
			public Stream ReadBlob(string key)
			{
				var blobClient = bc.GetBlobClient(key);

				BlobOpenReadOptions options = new BlobOpenReadOptions(false);
				var blobStream = blobClient.OpenRead(options);
				return new StreamWrapper(blobStream, blobStream, blobStream.Length);
			}

			public void WriteBlob(string key, Stream fileStream)
			{
				bc.UploadBlob(key, fileStream);
			}

			public void Dispose()
			{

			}

			public List<FileDetails> GetAllFiles(string directoryPath, bool recursion)
			{
				var files = new List<FileDetails>();
				int baseCount = (!string.IsNullOrEmpty(info.Prefix) ? info.Prefix + "/" + directoryPath : directoryPath).Count(c => c == '/');
				var list = bc.GetBlobs(prefix: FullKey(directoryPath));

				foreach (var obj in list)
				{
					if (!recursion && obj.Name.Count(c => c == '/') != baseCount)
						continue;
					var file = new FileDetails()
					{
						FullPath = obj.Name,
						Name = Path.GetFileName(obj.Name),
						Size = obj.Properties.ContentLength ?? 0,
						CreationDate = obj.Properties.CreatedOn?.DateTime ?? DateTime.MinValue,
						LastModified = obj.Properties.LastModified?.DateTime ?? DateTime.MinValue
					};
					files.Add(file);
				}
				return files;
			}

			public async Task<(DocDetailsResponse, string)> GetDocList(string directoryPath, DocHelper helper, string marker, string searchText, int maxEntries = 0, int maxKeysPerReq = 100)
			{
				int maxEntriesForReq = (maxEntries == 0) ? 0 : maxEntries + 1; // this +1 is intentional -> this +1 extra document is used to get the starting marker of next element

				List<DocumentDetails> files = new List<DocumentDetails>();
				DocDetailsResponse response = null;


				// Write a directory name to the directoryPath
				// So all Azure calls downstream can assume that the directoryPath is in the right format.
				directoryPath = FullKey(directoryPath);
				if (directoryPath.Length > 0 && directoryPath.Last() != '/')
					directoryPath += "/";

				int baseCount = directoryPath.Count(c => c == '/');
				HashSet<string> folders = new HashSet<string>();
				Azure.Pageable<BlobItem> list;
				if (!string.IsNullOrEmpty(marker))
				{
					marker = GetServerSidePath(marker, out var markerError); // This will convert an azureblob://keyname/name path to a name path.
					if (!string.IsNullOrEmpty(markerError))
					{
						Log(LogSeverity.Error, null, "Incorrect Marker (starting path) send from client side for getting Azure Blob Storage document list. the marker should start with '<unknown>://<keyName>'");
						return (response, "Unexpected error");
					}
					marker = FullKey(marker);
				}
				try
				{
					list = bc.GetBlobs(prefix: directoryPath);
					foreach (var obj in list)
					{
						if (!string.IsNullOrEmpty(marker) && string.CompareOrdinal(obj.Name, marker) <= 0) //blobs are listed in name order; the page starts after the marker
							continue;
						if (maxEntriesForReq != 0)
						{
							if (files.Count >= maxEntriesForReq)//just need 1 more document
								break;
						}
						if (obj.Name.Count(c => c == '/') == baseCount) //files (which do not have a directory structure - they only have a prefix_name like path)
						{
							string fName = GetCleanFileName(obj.Name);
							if (string.IsNullOrEmpty(fName) || (!string.IsNullOrEmpty(searchText) && fName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) < 0)) //filtering files if searchText is provided by the user
								continue;
							if (await helper.AccessDeniedCheck(GetServerSidePath(GetClientSidePath(obj.Name), out _), Right.ViewDocument))
								continue;
							DocumentDetails file = new DocumentDetails()
							{
								FullPath = GetClientSidePath(obj.Name),
								Name = fName,
								Size = obj.Properties.ContentLength ?? 0,
								Type = "file",
								CreationDate = (obj.Properties.CreatedOn?.DateTime ?? DateTime.MinValue).ToOADate(),
								LastModified = (obj.Properties.LastModified?.DateTime ?? DateTime.MinValue).ToOADate()
							};
							files.Add(file);
						}
						else //folders
						{
							string folder = string.Join("/", obj.Name.Split('/').Take(baseCount + 1)); //this is the local folder. nested folders could be there
							if (!folders.Contains(folder))
							{
								folders.Add(folder);
								string fName = GetCleanFileName(folder);
								if (!string.IsNullOrEmpty(searchText) && fName.IndexOf(searchText, StringComparison.InvariantCultureIgnoreCase) < 0) //filtering folders if searchText is provided by the user
									continue;
								if (await helper.AccessDeniedCheck(GetServerSidePath(GetClientSidePath(folder), out _), Right.ViewDocument))
									continue;
								files.Add(new DocumentDetails()
								{
									FullPath = GetClientSidePath(folder),
									Name = fName,
									Size = 0,
									Type = "folder",
									CreationDate = (obj.Properties.CreatedOn?.DateTime ?? DateTime.MinValue).ToOADate(),
									LastModified = (obj.Properties.LastModified?.DateTime ?? DateTime.MinValue).ToOADate()
								});
							}
						}
						if (maxEntriesForReq != 0)
						{
							if (files.Count >= maxEntriesForReq)//just need 1 more document
								break;
						}
					}
				}
				catch (Exception e)
				{
					string msg = "Error occured while fetching files from Azure Blob Storage.";
					Log(LogSeverity.Error, e, msg);
					return (response, msg + " There may be a connectivity issue with Azure Blob Storage");
				}

				var nextMarker = "";
				if (maxEntriesForReq != 0)
				{
					if (files.Count > maxEntries) //we need marker only if total available files is more than page size for pagination
					{
						files.RemoveAt(files.Count - 1);
						nextMarker = files.Last().FullPath; //setting up with client side format path - sent to client side
					}
				}
				response = new DocDetailsResponse()
				{
					Documents = files.ToArray(),
					NextMarker = nextMarker
				};
				return (response, "");
			}

			public bool Delete(string key)
			{
				return bc.DeleteBlobIfExists(key).Value;
			}

			public bool Exists(string key)
			{
				return key.EndsWith("/") ? bc.GetBlobs(prefix: key).Any() : bc.GetBlobClient(key).Exists().Value;
			}

			private string FullKey(string key)
			{
				if (!string.IsNullOrEmpty(info.Prefix))
				{
					return info.Prefix + "/" + key;
				}
				return key;
			}
			private string GetDirectoryName(string filePath)
			{
				var arr = filePath.Split('/').ToList();
				arr.RemoveAt(arr.Count - 1);
				return string.Join("/", arr);
			}
			private string GetCleanFileName(string filePath)
			{
				var arr = filePath.Split('/').ToList();
				return arr[arr.Count - 1];
			}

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
			public string GetServerSidePath(string path, out string errorMsg)
			{
				if (!path.StartsWith("azureblob://"))
				{
					errorMsg = "Invalid path. Path should start with azure scheme";
					return "";
				}
				path = path.RemovePrefix("azureblob://");
				var arr = path.Split('/');
				string key = arr.First();
				if (key != ConfigKey)
				{
					errorMsg = "Invalid path. Config key in the path is invalid";
					return "";
				}
				path = path.RemovePrefix(key);
				path = path.TrimStart('/');
				errorMsg = "";
				return path;
			}

			public string GetClientSidePath(string path)
			{
				string clientPath;
				if (!string.IsNullOrEmpty(info.Prefix) && path.StartsWith(info.Prefix))
				{
					clientPath = path.Substring(info.Prefix.Length);
				}
				else
				{
					clientPath = path;
				}

				clientPath = PathCombine("azureblob://" + ConfigKey, clientPath); // full client path is configkey://<prefix>/<directory relative to prefix addressing we did with the user - no traces of full path>
				return clientPath;
			}

			public bool CreateNewFolder(string path, out string errorMsg)
			{
				path += "/";
				if (path.Contains("./"))
				{
					errorMsg = "Creation of folder having the specified path is not allowed";
					return false;
				}
				if (Regex.Match(path, "^[/]|[/]{2,}").Success) //path can't start with a '/', need to check if two or more consecutive (more than one) occurance of '/' is there or not
				{
					errorMsg = "There is an extra slash \"/\" character in the folder name";
					return false;
				}
				if (Exists(FullKey(path)))
				{
					errorMsg = "Folder with the name already exists";
					return false;
				}
				path = path + ".";
				try
				{
					bc.UploadBlob(FullKey(path), new BinaryData(""));
				}
				catch (Exception e)
				{
					errorMsg = "There may be a connectivity issue with Azure Blob Storage";
					Log(LogSeverity.Error, e, "Error occured while trying to create new folder on Azure Blob Storage");
					return false;
				}
				errorMsg = "Success";
				return true;
			}

			public async Task<string> DeleteFiles(string folderPath, string[] fileNames, DocHelper helper)
			{
				string errorMsg = "";
				List<string> blobsToDelete = new List<string>();

				for (int i = 0; i < fileNames.Length; i++)
				{
					//setting up path to be sent to client
					string fileName = GetCleanFileName(fileNames[i]);
					string path = PathCombine(folderPath, fileName);

					blobsToDelete.Add(FullKey(path));
					if (await helper.AccessDeniedCheck(path, Right.EditDocument))
						errorMsg += " " + fileName + ",";
				}
				if (!string.IsNullOrEmpty(errorMsg))
				{
					return "You do not have edit permission on some files:" + errorMsg.RemoveSuffix(",");
				}

				var serverErrors = new List<string>();

				try
				{
					foreach (var key in blobsToDelete)
					{
						if (!Delete(key))
						{
							serverErrors.Add(key);
						}
					}

					if (serverErrors.Count > 0)
						return "Azure server threw errors while deleting the files -> " + string.Join(", ", serverErrors);
				}
				catch (Exception e)
				{
					string msg = "Exception thrown while deleting files from Azure Blob Storage.";
					Log(LogSeverity.Error, e, msg);
					return msg + " There may be a connection issue with Azure Blob Storage";
				}
				return "";
			}
			public async Task<string> RenameFiles(string folderPath, DocChangeNameInfo[] changeNameInfo, DocHelper helper)
			{
				string permissionError = "";
				string fileExistsError = "";
				for (int i = 0; i < changeNameInfo.Length; i++)
				{
					//setting up path to be sent to client
					string fileName = GetCleanFileName(changeNameInfo[i].OldName);
					string path = PathCombine(folderPath, fileName);
					string newFileName = GetCleanFileName(changeNameInfo[i].NewName);
					string newPath = PathCombine(folderPath, newFileName);
					if (await helper.AccessDeniedCheck(path, Right.EditDocument))
						permissionError += " " + fileName + ",";
					if (Exists(FullKey(newPath)))
						fileExistsError += "file with the new name " + newFileName + " already exists,";
				}
				if (!string.IsNullOrEmpty(permissionError))
				{
					permissionError = "you do not have edit permission on some files:" + permissionError.RemoveSuffix(",");
				}
				if (!string.IsNullOrEmpty(fileExistsError))
				{
					fileExistsError = fileExistsError.RemoveSuffix(",");
				}
				if (!string.IsNullOrEmpty(permissionError + fileExistsError))
				{
					return permissionError + "| " + fileExistsError;
				}

				try
				{
					for (int i = 0; i < changeNameInfo.Length; i++)
					{
						//Sadly there is no direct renameTo method available - copying file to new name and deleting old file
						string oldPath = PathCombine(folderPath, GetCleanFileName(changeNameInfo[i].OldName));
						string newPath = PathCombine(folderPath, GetCleanFileName(changeNameInfo[i].NewName));

						BlobClient clientDest = bc.GetBlobClient(FullKey(newPath));
						BlobClient clientSrc = bc.GetBlobClient(FullKey(oldPath));
						var copyOperation = await clientDest.StartCopyFromUriAsync(clientSrc.Uri);
						await copyOperation.WaitForCompletionAsync();
						await clientSrc.DeleteAsync(DeleteSnapshotsOption.IncludeSnapshots);
					}
				}
				catch (Exception e)
				{
					string msg = "Error occured while renaming";
					Log(LogSeverity.Error, e, msg);
					return msg + "There may be a connection issue with Azure Blob Storage.";
				}
				return "";
			}
			public bool UploadFiles(string directoryPath, Stream[] fileStreams, out List<DocChangeNameInfo> duplicates, string[] fileNames, out string errorMsg)
			{
				errorMsg = "";
				duplicates = new List<DocChangeNameInfo>();
				int i = 0;
				foreach (var stream in fileStreams)
				{
					string fileName = fileNames[i];
					string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);
					string extension = Path.GetExtension(fileName);
					string path = PathCombine(directoryPath, fileName);
					string changedName = nameWithoutExtension + "-backup";
					bool replaceExisting = false;
					//handling duplicates
					if (Exists(FullKey(path)))
					{
						replaceExisting = true;
						int backupNumber = 1;
						string backupPath;
						while (true)
						{
							backupPath = PathCombine(directoryPath, changedName + backupNumber + extension);
							if (!Exists(FullKey(backupPath)))
								break;
							backupNumber++;
						}
						duplicates.Add(new DocChangeNameInfo()
						{
							OldName = changedName + backupNumber + extension,
							NewName = fileName
						});
						try
						{
							bc.GetBlobClient(FullKey(backupPath)).SyncCopyFromUri(bc.GetBlobClient(FullKey(path)).Uri);
						}
						catch (Exception e)
						{
							Log(LogSeverity.Error, e, "Error occured while taking a backup of a file on Azure Blob Storage");
							errorMsg = "Unable to complete the upload. There may be an issue with Azure connection";
							return false;
						}
					}
					try
					{
						if (replaceExisting)
							bc.GetBlobClient(FullKey(path)).Upload(stream, true);
						else
							WriteBlob(FullKey(path), stream);
					}
					catch (Exception e)
					{
						Log(LogSeverity.Error, e, "Error occured while uploading a file on Azure Blob Storage");
						errorMsg = "Unable to complete the upload. There may be an issue with Azure connection";
						return false;
					}
					i++;
				}
				return true;
			}
		}
	}
}
