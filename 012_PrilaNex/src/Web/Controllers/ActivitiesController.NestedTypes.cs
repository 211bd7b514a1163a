/*
 * These nested request and result shapes belong to the activities controller, along with a private
 * helper that manages per-input rights for one activity run. Call the helper's Create first, then
 * EnforcePerInputRights on the incoming inputs before running, and StoreState with the run's
 * result afterwards. Each step shares the same activity input list. It also shares a dictionary
 * that maps each parameter id to its input and position. The temporary UI-run record is a user
 * setting under "Temp.ActivityRun", keyed by the run's unique id.
 */
using System;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Web.Http;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin.Security;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO.Compression;
using PrilaNex.Integration;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition.Registration;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.IdentityModel.Tokens;
using System.Data;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using System.Web.Http.Dependencies;
using MimeKit;
using MimeKit.Text;
using MimeKit.Utils;
using MailKit;
using MailKit.Net.Smtp;
using System.Xml.Serialization;
using PrilaNex.AppModel;
using Activity = PrilaNex.AppModel.Activity;
using PrilaNex.AppModel.Api;
using PrilaNex.AppModel.Sql;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using PrilaNex.Database;
using Microsoft.AspNet.Identity;
using OfficeOpenXml;
using System.Runtime.Caching;

namespace PrilaNex.Web.Controllers
{
	public partial class ActivitiesController : DbController
	{
		public partial class FetchActivitiesQuery
		{
			/// <summary>
			/// Defaults to "sk.ViewActivity" when the caller sets no other right.
			/// </summary>
			public string RightName { get; set; } = "sk.ViewActivity";
		}

		public class ConvertToActivityInfo
		{
			public string Schema { get; set; }
			public PrilaNex.Integration.ProcedureInfo ProcedureInfo { get; set; }
		}

		public class ValroRixProjectInfo
		{
			public string Language { get; set; }
			public string ProjectName { get; set; }
			public string DisplayName { get; set; }
			public string ModuleName { get; set; }
			public string AppKey { get; set; }
		}

		public class ActivityVersionsResult
		{
			public ActivityFile[] Versions { get; set; }
			public string ActivityName { get; set; }
			public ActivityType Type { get; set; }
			public string Schema { get; set; }
		}

		private class RunActivityHelper
		{
			private PrilaNex.Database.DbContext db;
			private Activity activity;
			private long userId;
			private RunActivityInfo runInfo;
			private bool fullRun;
			private List<ActivityInput> inputsList;
			/// <summary>
			/// Keyed by input Id, each entry pairs the input with its position in inputsList, which
			/// later steps compare against ChangedInputIndex.
			/// </summary>
			private Dictionary<long, (ActivityInput Input, int Index)> inputs;

			private RunActivityHelper()
			{ }

			public static async Task<RunActivityHelper> Create(ControllerBase controller, PrilaNex.Database.DbContext db, Activity activity, long userId, RunActivityInfo runInfo, bool fullRun)
			{
				var helper = new RunActivityHelper()
				{
					db = db,
					activity = activity,
					userId = userId,
					runInfo = runInfo,
					fullRun = fullRun,
					inputsList = await db.GetActivityInputsAsync(runInfo.ActivityId)
				};

				await FetchPerInputAccess(controller, db, userId, helper.inputsList);
				// ToDictionary throws if two inputs share an Id; the dictionary holds the same
				// input objects as inputsList.
				helper.inputs = helper.inputsList.Select((input, index) => (Input: input, Index: index)).ToDictionary(i => i.Input.Id, i => i);
				return helper;
			}

			public async Task EnforcePerInputRights(ControllerBase controller)
			{
				// If "run" was successful last time, redact parameter values if they were not
				// filled by the user last time.
				string tempUiRunStr = runInfo.UniqueId.HasValue
					&& inputsList.Any(i => i.HasAccess == false)
						? (await db.GetUserSettingsByKeyAsync(userId, "Temp.ActivityRun", runInfo.UniqueId.Value.ToString("N")))?.Value
						: null;
				// The stored record is read only when a unique id is given and some input lacks
				// access. A lookup returns an empty sequence for a missing id, so a restored value
				// then becomes null.
				var tempUiRun = string.IsNullOrEmpty(tempUiRunStr) ? null :
					JsonConvert.DeserializeObject<TempActivityUiRunResult>(tempUiRunStr).Inputs.ToLookup(i => i.ActivityParameterId);

				foreach (var input in runInfo.Inputs)
				{
					if (inputs.TryGetValue(input.ActivityParameterId, out var inputInfo))
					{
						input.PresetValue = inputInfo.Input.PresetValue;
						input.ParameterInfo = inputInfo.Input.Info;

						if (inputInfo.Input.HasAccess == false)
						{
							// With ChangedInputIndex 2 and no full run, an inaccessible input at
							// index 1 is restored from the last run and one at index 3 is cleared.
							// A null ChangedInputIndex counts as -1, so nothing is restored unless
							// fullRun is set.
							if (tempUiRun != null && (fullRun || inputInfo.Index <= (runInfo.ChangedInputIndex ?? -1)))
							{
								// This was last taken from result of last UI run
								input.Value = tempUiRun[input.ActivityParameterId].FirstOrDefault()?.Value;
							}
							else
							{
								input.Value = null;
							}
						}
					}
					else
					{
						// Any input id missing from the activity's current inputs rejects the
						// whole request.
						throw new ApiException(HttpStatusCode.BadRequest, "Version out of date");
					}
				}
			}

			public async Task StoreState(InternalActivityRunResult result)
			{
				// Store in UI run history
				var tempUiRun = new TempActivityUiRunResult
				{
					Inputs = result.Inputs.ToArray(),
					Outputs = result.Outputs,
				};

				// Stored procedures and analyses keep the result inputs exactly as returned.
				if (activity.Type != ActivityType.StoredProcedure && activity.Type != ActivityType.Analysis)
				{
					foreach (var input in runInfo.Inputs)
					{
						// Only the first element of an array input is handled here.
						if (input.ArrayIndex <= 0)
						{
							var indexedInput = inputs[input.ActivityParameterId];
							var param = indexedInput.Input;
							int index = indexedInput.Index;
							// When ChangedInputIndex is null, this lifted comparison is false, so
							// such inputs fall through to the final branch.
							if (index > runInfo.ChangedInputIndex)
							{
								break;
							}
							else if (index < (runInfo.ChangedInputIndex ?? -1))
							{
								tempUiRun.Inputs[index] = input;
							}
							else
							{
								ActivityInputInfo inputInfo = JsonConvert.DeserializeObject<ActivityInputInfo>(param.Info);
								// The changed input replaces the stored one outright unless it is
								// a whole-range input with an existing stored value.
								if (inputInfo.RangeType != RangeType.WholeRange || tempUiRun.Inputs[index].Value == null)
								{
									tempUiRun.Inputs[index] = input;
								}
								else
								{
									object[][] newValue;
									object[][] existing;
									try
									{
										newValue = JsonConvert.DeserializeObject<object[][]>(input.Value);
										existing = JsonConvert.DeserializeObject<object[][]>(tempUiRun.Inputs[index].Value);
									}
									catch
									{
										// Unparseable JSON stops merging the remaining inputs, but
										// the record is still saved below.
										break;
									}

									// Only columns 0 through ChangedInputColumn are copied, over
									// the rows both tables have. Example: column 1, new [[1,2,3]],
									// existing [[7,8,9]] gives [[1,2,9]].
									for (int r = 0; r < newValue.Length && r < existing.Length; r++)
										for (int c = 0; c <= (runInfo.ChangedInputColumn ?? -1) && c < existing[r].Length && c < newValue[r].Length; c++)
											existing[r][c] = newValue[r][c];

									input.Value = JsonConvert.SerializeObject(existing);
									tempUiRun.Inputs[index] = input;
								}
							}
						}
					}
				}

				// The "N" format writes the id as 32 hex digits without hyphens, matching the key
				// EnforcePerInputRights reads. The timestamp is stored as an OLE automation date.
				await db.UpsertUserSettingAsync(userId, "Temp.ActivityRun", result.UniqueId.ToString("N"), JsonConvert.SerializeObject(tempUiRun),
					DateTime.UtcNow.ToOADate());
			}
		}

		public class RejectDraftInfo
		{
			public string Comment { get; set; }
		}

		public class RejectDraftResult
		{
			public ApprovalFlowStatus Status { get; set; }
			public bool HasAccessToRun { get; set; }
		}

		public class StoreLinkInfo
		{
			public string LinkContent { get; set; }
			public string OutputName { get; set; }
			public int? OutputRow { get; set; }
		}

		public class StoreLinkResult
		{
			public long DraftId { get; set; }
		}

		public class CancelAllResult
		{
			public string Message { get; set; }
		}
	}
}
