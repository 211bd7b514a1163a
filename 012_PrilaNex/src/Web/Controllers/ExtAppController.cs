/*
 * Serves the api/extapp endpoints through which a configured external application gets a
 * short-lived token and then reports its procedures, runs, log entries, outputs, files and
 * outgoing emails. GetToken stores a temporary token under the key "session_key.token", with the
 * app name as its type, and posts the token back to the app. Every other endpoint first calls
 * AuthorizeAsync, which looks that key up from the ValroRixKey header and returns the app name,
 * then checks that name against ExtAppsConfig. Runs are queued with the app's UniqueId, and
 * NotifyStartupAsync uses that id to cancel runs left unfinished when the app starts again.
 */
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;
using Microsoft.Owin.StaticFiles.ContentTypes;
using MimeKit;
using MimeKit.Utils;
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.Database;
using PrilaNex.Integration;
using PrilaNex.net;
using PrilaNex.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System.Web.Http;

namespace PrilaNex.Web.Controllers
{
	[RoutePrefix("api")]
	[AllowAnonymous]
	public class ExtAppController : DbController
	{
		IContentTypeProvider extensionMapper;
		ProcConfigSettings configSettings;
		SendEmailConfig sendEmailConfig;
		ExtAppsConfig extAppsConfig;
		/// <summary>
		/// Holds EmailSender instances kept alive between sendemail calls when keep_alive is true.
		/// </summary>
		MemoryCache memoryCache;

		public ExtAppController(DbContext db, ProcConfigSettings configSettings, SendEmailConfig sendEmailConfig, ExtAppsConfig extAppsConfig, IContentTypeProvider extensionMapper) : base(db)
		{
			this.extensionMapper = extensionMapper;
			this.configSettings = configSettings;
			this.sendEmailConfig = sendEmailConfig;
			this.extAppsConfig = extAppsConfig;
			// MemoryCache.Default is shared by the whole process, so a cached sender outlives this
			// controller instance and is seen by later requests.
			memoryCache = MemoryCache.Default;
		}
		public class TokenRequest
		{
			public string app_name { get; set; }  // This is the app name as configured withthe app
			public string random_session_key { get; set; }  // This one is always random
			public string state { get; set; }				// This is added to the POSTed body of the call to the external App
		}

		[HttpPost]
		[Route("extapp/token")]
		public async Task GetToken(TokenRequest request)
		{
			// Unknown app names are rejected before any token is created or stored.
			if (!extAppsConfig.ExtApps.TryGetValue(request.app_name, out var extAppInfo))
				throw new ApiException(HttpStatusCode.NotFound,
					$"External application with name {request.app_name} has not been configured") { MessageIsInternal = true };

			// Generate token
			var key = new byte[16];
			// 16 random bytes Base64-encode to a 24-character token ending in "==".
			secureRandom.GetBytes(key);
			string token = Convert.ToBase64String(key);

			// Token is valid for 5 mins
			await db.CreateTemporaryTokenAsync(0, $"{request.random_session_key}.{token}", request.app_name, Guid.Empty, DateTime.UtcNow.ToOADate());

			// Make callback
			var client = ApiRunController.GetHttpClient(request.app_name, extAppInfo);

			// Relative route, resolved against the base address of the client that GetHttpClient
			// returns for this app.
			var route = "valrorix/token";
			// The caller's state is passed through unchanged so it reaches the external app
			// together with the token.
			var tokenInfo = new TokenInfo()
			{
				state = request.state,
				token = token,
				token_expiry = DateTime.UtcNow.AddMinutes(0.5).ToString("O")
			};

			var response = await client.PostAsJsonAsync(route, tokenInfo);
			// A failed callback is reported with the app's own status code, but the token already
			// stored in the database is not removed.
			if (!response.IsSuccessStatusCode)
				throw new ApiException(response.StatusCode,
									$"The token callback failed");
		}

		/// <summary>
		/// JSON body posted to the app's token callback; token_expiry uses the round-trip "O"
		/// format, for example 2024-01-01T10:00:30.0000000Z.
		/// </summary>
		public class TokenInfo
		{
			public string token { get; set; }
			public string token_expiry { get; set; }
			public string state { get; set; }
		}

		/// <summary>
		/// Returns the app name that an incoming call is authorised for, or throws. The header
		/// parameter must be the full "session_key.token" string that GetToken stored, and the
		/// stored token type is the app name given to GetToken.
		/// </summary>
		async Task<string> AuthorizeAsync()
		{
            if (Request.RequestUri.Port != extAppsConfig.ApiPort)
                throw new ApiException(HttpStatusCode.NotFound,			// Pretend this API doesn't exist
                    $"This API is only exposed on the port configured as ExtAppsApiPort") { MessageIsInternal = true };

            var basicAuth = this.Request.Headers.Authorization;
            if (basicAuth != null && basicAuth.Scheme.EqualsI("ValroRixKey"))
			{
				var tempToken = await db.GetTemporaryTokenAsync(basicAuth.Parameter);
				// Created is an OLE Automation date in UTC days. A token created at 10:00 is
				// accepted until 10:05; a missing or older token gives 401.
				if (tempToken == null || tempToken.Created < DateTime.UtcNow.AddMinutes(-5).ToOADate()) // Token is valid for 5 mins
					throw new ApiException(HttpStatusCode.Unauthorized, "The token provided was not accepted");

				return tempToken.Type;	// This allows us to identify the external app
			}
			throw new ApiException(HttpStatusCode.Unauthorized, "Authorization header must be 'ValroRixKey session_key.token'");
		}

		/// <summary>
		/// Sent by the app on startup, listing every module together with its procedures.
		/// </summary>
		public class StartInfo
		{
			public ModuleInfo[] modules { get; set; }
		}

		public class ProcedureIdVersion
		{
			public long id { get; set; }
			public long version { get; set; }
		}

		[HttpPost]
		[Route("extapp/start")]
		public async Task<Dictionary<Guid, ProcedureIdVersion>> NotifyStartupAsync(StartInfo info)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			// Check for any abandoned runs from this app and bring them to a finished state.
			var abandonedRuns = await db.IdentifyAbandonedRunsAsync(appInfo.UniqueId);
			// Each abandoned run is cancelled along with its workflow parents, so runs left open
			// by a previous app process end up in a finished state.
			foreach (var run in abandonedRuns)
			{
				await ProcedureInfo.CancelWorkflowsOnFailureRecursiveAsync(db, run.Id, run.RunType, run.ParentRunId);
			}
			ModuleInfo.SaveMetadataInDatabase(db, info.modules, ActivityType.ExternalApp, appName);

			// Maps each procedure's unique_id to its registered id and version, read after
			// SaveMetadataInDatabase has run. .Value throws if either is still null, and
			// ToDictionary throws if two procedures share a unique_id.
			return info.modules.SelectMany(m => m.procedures)
				.ToDictionary(p => p.unique_id, p =>
				new ProcedureIdVersion()
				{
					id = p.reg_id.Value,
					version = p.reg_version.Value
				});
		}

		/// <summary>
		/// id and version are the procedure id and version under which the run is queued; inputs
		/// are keyed by input name.
		/// </summary>
		public class ProcedureStartedInfo
		{
			public long id { get; set; }
			public long version { get; set; }
			public long user_id { get; set; }
			public Dictionary<string, object> inputs { get; set; }
			public ExtAppProcRunContext run_context { get; set; }
		}

		[HttpPost]
		[Route("extapp/procstarted")]
		public async Task<long> SetProcedureStartedAsync(ProcedureStartedInfo info)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			// An id of 0 is rejected, because it would be used to look up activity inputs and to
			// queue the run.
			if (info.id == 0)
				throw new ApiException(HttpStatusCode.BadRequest, "procedure id must be specified");

			// The run type name is matched case-insensitively, so "workflow" and "Workflow" parse
			// alike; an unknown name makes Enum.Parse throw.
			var runType = (ActivityRunType)Enum.Parse(typeof(ActivityRunType), info.run_context.run_type, true);
			var activityInputs = await db.GetActivityInputsAsync(info.id);
			// Each input's stored Info JSON is deserialised once, so the mapping below can check
			// the supplied values against it.
			var inputInfos = activityInputs.ToDictionary(ai => ai.Name, ai => JsonConvert.DeserializeObject<ActivityInputInfo>(ai.Info));
			// Converts the JSON inputs into run input records; the file resolver always returns
			// null here.
			var runInputs = ProcedureInfo.MapJsonInputsToRunInputs(info.id, activityInputs, inputInfos, info.inputs, _ => null, null, null);

			// The run is recorded as already Running and tagged with the app's UniqueId, which is
			// how IdentifyAbandonedRunsAsync later finds it. The returned run id is what later
			// procended, storelogentry and storeoutputs calls send back.
			var queuedRun = await db.QueueActivityRunAsync(info.id, info.version, runInputs, info.user_id, DateTime.UtcNow.ToOADate(),
				info.run_context.parent_run_id, runType, info.run_context.link_id, ActivityRunStatus.Running, null, info.run_context.run_info, appInfo.UniqueId);
			return queuedRun.Id;
		}

		public class ProcedureEndedInfo
		{
			public long run_id { get; set; }
			public long procedure_id { get; set; }
			public string status { get; set; }
			public ExtAppProcRunContext run_context { get; set; }
		}

		[HttpPost]
		[Route("extapp/procended")]
		public async Task SetProcedureEndedAsync(ProcedureEndedInfo info)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			// Both the run type and the status are parsed case-insensitively; an unknown status
			// name throws before any database change is made.
			var runType = (ActivityRunType)Enum.Parse(typeof(ActivityRunType), info.run_context.run_type, true);
			var status = (OverallRunStatus)Enum.Parse(typeof(OverallRunStatus), info.status, true);
			// Sets the end status on this run and its parents, sending errors to
			// Logger.LogException.
			ProcedureInfo.SetActivityEndStatusRecursive(db, info.run_id, info.procedure_id, runType, info.run_context.run_info, info.run_context.parent_run_id, status, Logger.LogException, true);
		}

		/// <summary>
		/// entry_id is the caller's own sequence number for the log line within the run.
		/// </summary>
		public class ProcedureLogEntry
		{
			public long run_id { get; set; }
			public long entry_id { get; set; }
			public ExtAppProcValidation entry { get; set; }
		}

		[HttpPost]
		[Route("extapp/storelogentry")]
		public async Task StoreLogEntryAsync(ProcedureLogEntry info)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			var entry = info.entry;
			// Messages longer than 4000 characters are cut to their first 4000, so a
			// 5000-character message loses its last 1000. The category is narrowed to a byte.
			await db.InsertActivityRunLogEntryAsync(info.run_id, info.entry_id, "", 0, 0, entry.status_code, (byte)entry.category,
				entry.message.Substring(0, Math.Min(entry.message.Length, 4000)), 1);
		}

		[Route("extapp/uploadfile")]
		[HttpPost]
		public async Task<HttpResponseMessage> Upload()
		{
			// The body is read and saved before the response starts, but the database insert runs
			// inside the deferred function handed to StreamSlowResult.
			return FilesController.StreamSlowResult(await UploadActual(Request), "id");
		}

		/// <summary>
		/// Authorises the call and buffers the multipart body into temporary files under
		/// App_Data/uploads, then returns a function that stores the upload and yields its file id.
		/// </summary>
		async Task<Func<long>> UploadActual(HttpRequestMessage request)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			FilesController.ValidateMultipartContent(request);
			string uploadRoot = Path.Combine(ContentRootPath, "App_Data", "uploads");
			var form = await request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(uploadRoot));
			var files = form.FileData;

			return () =>
			{
				long fileId = 0;
				// The break stops after the first file, so only one file is stored per request and
				// any further parts are ignored.
				foreach (var file in files)
				{
					string fileName = FileHandlingExtensions.GetFileName(file);
					using (var stream = FileHandlingExtensions.OpenReadStream(file))
					{
						fileId = db.UploadFileEntry(fileName, stream, DateTime.UtcNow.ToOADate()).Id;
						break;
					}
				}
				// The temporary multipart files are deleted only when a file entry was created;
				// with no file parts the function returns 0.
				if (fileId != 0)
					Extensions.DeleteFiles(form);
				return fileId;
			};
		}

		[HttpGet]
		[Route("extapp/downloadfile/{id}")]
		public async Task<HttpResponseMessage> DownloadFileAsync(long id)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			// The content type comes only from the stored file name's extension, so "report.pdf"
			// maps to application/pdf and an unknown extension falls back to octet-stream.
			var (stream, fileName, _, length) = await db.DownloadFileEntryAsync(id, null);
			if (!extensionMapper.TryGetContentType(fileName, out var contentType))
				contentType = "application/octet-stream";

			return FilesController.CreateFileResponse(fileName, length, stream, contentType);
		}

		public class ProcedureOutputsInfo
		{
			public long procedure_id { get; set; }
			public long run_id { get; set; }
			public Dictionary<string, object> outputs { get; set; }
			/// <summary>
			/// Maps file ids that appear in outputs to their file names.
			/// </summary>
			public Dictionary<long, string> file_names { get; set; }
		}

		[HttpPost]
		[Route("extapp/storeoutputs")]
		public async Task StoreOutputsAsync(ProcedureOutputsInfo info)
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			var activityOutputs = await db.GetActivityOutputsAsync(info.procedure_id);
			// The file-name callback indexes file_names directly, so an output that references a
			// file id missing from that map throws KeyNotFoundException.
			foreach (var runOutput in ProcedureInfo.MapJsonOutputsToRunOutputs(info.procedure_id, activityOutputs, info.outputs, fileId => info.file_names[fileId]))
			{
				// Each mapped output is linked to the run before it is inserted.
				runOutput.ActivityRunId = info.run_id;
				db.InsertActivityRunOutput(runOutput, null);
			}
		}

		public class SendEmailResult
		{
			public string status { get; set; }
			public string message_id { get; set; }
		}

		[HttpPost]
		[Route("extapp/sendemail")]
		public async Task<SendEmailResult> SendEmailAsync()
		{
			string appName = await AuthorizeAsync();
			if (!extAppsConfig.ExtApps.TryGetValue(appName, out var appInfo))
				throw new ApiException(HttpStatusCode.InternalServerError,
					$"External application with name { appName } has not been configured") { MessageIsInternal = true };

			FilesController.ValidateMultipartContent(Request);
			string uploadRoot = Path.Combine(ContentRootPath, "App_Data", "uploads");
			// The whole multipart body is written to temporary files first; the outer finally
			// deletes them whether the request succeeds or throws.
			var form = await Request.Content.ReadAsMultipartAsync(new MultipartFormDataStreamProvider(uploadRoot));
			try
			{
			var formData = form.FormData;
			var files = form.FileData;

			// Each form field is checked in turn, and the first invalid one rejects the request
			// before any email work starts.
			if (!long.TryParse(formData["run_id"], out long runId))
				throw new ApiException(HttpStatusCode.BadRequest, "run_id must be an integer");
			string configKey = formData["config_key"];
			if (string.IsNullOrEmpty(configKey))
				configKey = "default";
			if (!long.TryParse(formData["id"], out long emailId))
				throw new ApiException(HttpStatusCode.BadRequest, "id must be an integer");
			string bcc = formData["bcc"];
			if (!bool.TryParse(formData["retain"], out bool retain))
				throw new ApiException(HttpStatusCode.BadRequest, "retain must be true or false");
			// retry_hours is parsed with the invariant culture, so "1.5" always means one and a
			// half hours; negative values are clamped to 0.
			if (!double.TryParse(formData["retry_hours"], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double retryHours))
				throw new ApiException(HttpStatusCode.BadRequest, "retry_hours must be a number");
			if (retryHours < 0)
				retryHours = 0;
			if (!bool.TryParse(formData["immediate"], out bool immediate))
				throw new ApiException(HttpStatusCode.BadRequest, "immediate must be true or false");
			if (!bool.TryParse(formData["keep_alive"], out bool keepAlive))
				throw new ApiException(HttpStatusCode.BadRequest, "keep_alive must be true or false");
			// Exactly one file part is required, and it must hold the whole message in .eml form.
			if (files.Count != 1)
				throw new ApiException(HttpStatusCode.BadRequest, "Exactly 1 eml file must be provided");

			Stream emlStream = FileHandlingExtensions.OpenReadStream(files[0]);
			string messageId = "";
			var status = SentEmailStatus.Queued;
			try
			{
				// A seekable stream is needed because the same bytes are read once by MimeKit and
				// then again from position 0 when the .eml is stored.
				emlStream = await FilesController.GetSeekableStream(emlStream, false);
				double created = DateTime.UtcNow.ToOADate();
				var msg = await MimeMessage.LoadAsync(emlStream, true);

				string subject = msg.Subject ?? "";
				string recipients = EmailSender.FormatRecipients(msg.To.ToString(), msg.Cc.ToString(), bcc);
				string replyTo = msg.ReplyTo.ToString();
				string to = msg.To.ToString();
				// A missing Message-Id is generated and written into the message, so the sent
				// email and the database record carry the same id.
				messageId = msg.MessageId;
				if (string.IsNullOrEmpty(messageId))
					messageId = msg.MessageId = MimeUtils.GenerateMessageId();

				if (immediate)
				{
					// A sender cached for this run id is reused if present; otherwise a new one is
					// built from the config key.
					var sender = EmailSender.GetCached(memoryCache, configKey, runId) ?? new EmailSender(configKey, sendEmailConfig, null);
					try
					{
						var sendResult = await sender.TrySendEmailAsync(() => Task.FromResult(msg));
						if (sendResult.Exception != null)
							Logger.LogException(LogSeverity.Error, sendResult.Exception,
								$"Failed to send email with Id {emailId}, subject '{subject}' to '{to}' for ActivityRunId {runId}");

						FileEntry fileEntry = null;
						status = SentEmailStatus.Sent;
						string errorMessage = "";
						// The .eml is stored when sending did not succeed or when retain is true.
						// A null status means retry if retry_hours is above 0 and otherwise fail;
						// false always means fail; true stays Sent.
						if (sendResult.Status != true || retain)
						{
							emlStream.Seek(0, SeekOrigin.Begin);
							fileEntry = db.UploadFileEntry($"{runId}-{emailId}.eml", emlStream, created);
							if (sendResult.Status == null)
							{
								if (retryHours > 0)
									status = SentEmailStatus.Retry;
								else
								{
									status = SentEmailStatus.Failed;
									errorMessage = Utilities.FullMessage(sendResult.Exception, sendResult.Message);
								}
							}
							else if (sendResult.Status == false)
							{
								status = SentEmailStatus.Failed;
								errorMessage = Utilities.FullMessage(sendResult.Exception, sendResult.Message);
							}
						}

						double? sentTime = null;
						if (status == SentEmailStatus.Sent)
							sentTime = DateTime.UtcNow.ToOADate();
						// The retry deadline is created plus retryHours / 24 in OLE date days, so
						// retry_hours 6 adds 0.25 days.
						await db.InsertSentEmailAsync(runId, emailId, configKey, subject, recipients, replyTo, retain, created + retryHours / 24,
							messageId, fileEntry?.Id, status.ToString(), sentTime, errorMessage);
					}
					finally
					{
						// With keep_alive the sender is cached under the run id for 5 seconds, so
						// the next email of the same run can reuse it; otherwise it is closed.
						if (keepAlive)
							sender.StoreInCache(memoryCache, runId, TimeSpan.FromSeconds(5));
						else
							await sender.CloseAsync();
					}
				}
				else
				{
					// Queued emails always have their .eml stored with status Queued and no sent
					// time, leaving the actual sending to whatever later reads these records.
					emlStream.Seek(0, SeekOrigin.Begin);
					var fileEntry = db.UploadFileEntry($"{runId}-{emailId}.eml", emlStream, created);
					await db.InsertSentEmailAsync(runId, emailId, configKey, subject, recipients, replyTo, retain, created + retryHours / 24,
						messageId, fileEntry.Id, status.ToString(), null, "");
				}
			}
			finally
			{
				// Closes whichever stream ended up in emlStream, including the seekable copy made
				// above.
				emlStream.Close();
			}

			// The returned status is Sent, Retry or Failed for immediate sends and Queued
			// otherwise, along with the message id that was used.
			return new SendEmailResult()
			{
				message_id = messageId,
				status = status.ToString()
			};
			}
			finally
			{
				Extensions.DeleteFiles(form);
			}
		}
	}
}
