/*
 * Relays a signed-in user's requests to other configured environments and keeps that user's token
 * for each environment on this server. Login takes two calls: PrepareForLogin gets a
 * cross-environment login state from the remote environment and stores it in the user setting
 * "Temp.EnvAuthTokens" under the environment key, then CompleteLogin sends that state back and
 * replaces it with the returned token. Later calls go through MakeEnvRequestAsync, which reads the
 * stored token, sends it as a bearer header on a per-environment HttpClient and turns error
 * replies into ApiExceptions through HandleNonSuccessResponse. On top of this, a schema's
 * activities can be compared with the remote ones and imported from there.
 */
using Newtonsoft.Json;
using PrilaNex.AppModel;
using PrilaNex.AppModel.Api;
using PrilaNex.Database;
using PrilaNex.Web.Controllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;

namespace PrilaNex.Web.Controllers
{
    [RoutePrefix("api/envs")]
    [Authorize]
    public class EnvironmentsController : DbController
    {
        DbConnectionsConfig dbConnections;
        RunnersCollection runners;
        ConnectedEnvironmentsConfig connEnvsConfig;
        /// <summary>
        /// Static, so the cached clients outlive each controller instance and are shared by all
        /// users and requests.
        /// </summary>
        static Dictionary<string, HttpClient> clients = new Dictionary<string, HttpClient>();

        public EnvironmentsController(DbContext db, DbConnectionsConfig dbConnectionsConfig, RunnersCollection runners, ConnectedEnvironmentsConfig connEnvsConfig)
            : base(db)
        {
            this.dbConnections = dbConnectionsConfig;
            this.runners = runners;
            this.connEnvsConfig = connEnvsConfig;
        }

        [Route("")]
        [HttpGet]
        public List<ConnectedEnvironmentItem> Get()
        {
            // Exposes only each configured key and its URL, projected into
            // ConnectedEnvironmentItem.
            return connEnvsConfig.ConnectedEnvironments.Select(p => new ConnectedEnvironmentItem { Key = p.Key, Url = p.Value.Url }).ToList();
        }

        [Route("preparelogin/{envKey}")]
        [HttpPost]
        public async Task<string> PrepareForLogin(string envKey)
        {
            ConnectedEnvironmentInfo connEnv;

            if (!connEnvsConfig.ConnectedEnvironments.TryGetValue(envKey, out connEnv))
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid environment " + envKey);

            // No auth token is passed, so no Authorization header is sent; this call works before
            // the user has a session in the remote environment.
            var (client, request) = GetHttpClient(envKey, connEnv, "api/users/crossenv/preparelogin/" + envKey, "POST", null, "application/json");
            HttpResponseMessage response = await client.SendAsync(request);
            await HandleNonSuccessResponse(response, envKey);

            var loginState = JsonConvert.DeserializeObject<UsersController.CrossEnvLogin>(await response.Content.ReadAsStringAsync());
            // Stores the whole login state, not just its Id, so CompleteLogin can send it back.
            // The last argument is the current UTC time as an OLE Automation date.
            await db.UpsertUserSettingAsync(GetUserId(), "Temp.EnvAuthTokens", envKey, JsonConvert.SerializeObject(loginState), DateTime.UtcNow.ToOADate());
            // Only the state's Id goes back to the browser.
            return loginState.Id;
        }

        [Route("completelogin/{envKey}")]
        [HttpPost]
        public async Task<ClientLoginToken> CompleteLogin(string envKey)
        {
            long userId = GetUserId();

            ConnectedEnvironmentInfo env;

            if (!connEnvsConfig.ConnectedEnvironments.TryGetValue(envKey, out env))
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid environment " + envKey);

            // The setting exists only after PrepareForLogin has run for the same user and
            // environment key, so this check enforces the call order.
            var envAuthSetting = await db.GetUserSettingsByKeyAsync(userId, "Temp.EnvAuthTokens", envKey);
            if (envAuthSetting == null)
            {
                Log(LogSeverity.Warn, null, "CompleteLoging called without a previous PrepareForLogin call");
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid request");
            }

            var loginState = JsonConvert.DeserializeObject<UsersController.CrossEnvLogin>(envAuthSetting.Value);

            var (client, request) = GetHttpClient(envKey, env, "api/users/crossenv/completelogin", "POST", null, "application/json");
            request.Content = new StringContent(JsonConvert.SerializeObject(loginState), Encoding.UTF8, "application/json");

            var response = await client.SendAsync(request);

            // Unlike the other calls, this one uses EnsureSuccessStatusCode, so a failure comes
            // out as an HttpRequestException and not as an ApiException with the remote message.
            var loginToken = JsonConvert.DeserializeObject<ClientLoginToken>(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync());
            // Overwrites the stored login state with the token, so from here on
            // MakeEnvRequestAsync reads a ClientLoginToken from the same setting.
            await db.UpsertUserSettingAsync(userId, "Temp.EnvAuthTokens", envKey, JsonConvert.SerializeObject(loginToken), DateTime.UtcNow.ToOADate());

            // The caller gets the token's expiry fields, but its access_token is blanked; the
            // usable token stays only in the stored setting.
            loginToken.access_token = "";
            return loginToken;
        }

        [Route("renewtoken/{envKey}")]
        [HttpPost]
        public async Task<UsersController.RenewTokenResponse> RenewToken(string envKey)
        {
            long userId = GetUserId();

            // MakeEnvRequestAsync fills this box with the stored token it used, so this method can
            // update that token and save it again.
            StrongBox<ClientLoginToken> loginTokenRef = new StrongBox<ClientLoginToken>();

            var renewResp = JsonConvert.DeserializeObject<UsersController.RenewTokenResponse>(
                await (await MakeEnvRequestAsync(userId, envKey, "api/renewtoken", "POST", loginTokenRef, "application/json")).Content.ReadAsStringAsync());

            // Copies the new token and both expiries into the stored token and leaves its other
            // fields as they were.
            loginTokenRef.Value.access_token = renewResp.access_token;
            loginTokenRef.Value.expiry = renewResp.expiry;
            loginTokenRef.Value.ssoExpiry = renewResp.ssoExpiry;

            await db.UpsertUserSettingAsync(userId, "Temp.EnvAuthTokens", envKey, JsonConvert.SerializeObject(loginTokenRef.Value), DateTime.UtcNow.ToOADate());

            // Like CompleteLogin, the new access token stays on the server and is blanked in the
            // reply.
            renewResp.access_token = "";

            return renewResp;
        }

        [Route("sso/refresh/{envKey}/{protocol}/{key}")]
        [HttpPost]
        public async Task<HttpResponseMessage> RefreshSsoToken(string envKey, string protocol, string key)
        {
            long userId = GetUserId();

            StrongBox<ClientLoginToken> loginTokenRef = new StrongBox<ClientLoginToken>();

            // The protocol and key segments are put into the remote path unescaped.
            string responseText = await (await MakeEnvRequestAsync(userId, envKey, $"api/sso/refresh/{protocol}/{key}", "POST", loginTokenRef, "application/json")).Content.ReadAsStringAsync();

            // The remote body is passed back unchanged as JSON, whatever happens to the stored
            // token below.
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(responseText, Encoding.UTF8, "application/json") };

            try
            {
                // The body is expected to be a bare number; any other body throws here, and the
                // catch returns the reply without touching the stored token.
                double ssoExpiry = JsonConvert.DeserializeObject<double>(responseText);
                loginTokenRef.Value.ssoExpiry = ssoExpiry;
            }
            catch
            {
                return response;
            }
            // A positive expiry saves the token again with the new ssoExpiry. Zero or a negative
            // value deletes the setting, so later calls for this environment fail with "No active
            // session".
            if (loginTokenRef.Value.ssoExpiry > 0)
            {
                await db.UpsertUserSettingAsync(userId, "Temp.EnvAuthTokens", envKey, JsonConvert.SerializeObject(loginTokenRef.Value), DateTime.UtcNow.ToOADate());
            }
            else
            {
                await db.DeleteUserSettingByKeyAsync(userId, "Temp.EnvAuthTokens", envKey);
            }

            return response;
        }

        [Route("logout/{envKey}")]
        [HttpPost]
        public async Task Logout(string envKey)
        {
            long userId = GetUserId();
            // The remote logout runs first. If it throws through HandleNonSuccessResponse, the
            // stored token is not deleted.
            await MakeEnvRequestAsync(userId, envKey, "api/logout", "POST", null, "application/json");
            await db.DeleteUserSettingByKeyAsync(userId, "Temp.EnvAuthTokens", envKey);
        }

        [Route("viewactivities/{envKey}/{schema}")]
        [HttpPost]
        public async Task<List<ActivityPublishImpact>> ViewActivities(string envKey, string schema)
        {
            long userId = GetUserId();

            ActivitiesInfo localActivitiesInfo = new ActivitiesInfo();
            // Loads this server's activities of the schema with versions but without runs,
            // including inactive ones. They are filtered by the named view right.
            await ActivitiesController.FillActivitiesAsync(this, localActivitiesInfo, schema, new ActivitiesController.FetchActivitiesQuery
            {
                Versions = true,
                Runs = false,
                UserSpecific = false,
                InactiveAlso = true,
                RightName = "sk.ViewActivityFile"
            });
            var actSchema = localActivitiesInfo.Schemas.FirstOrDefault(s => s.Name.EqualsI(schema));
            // If the schema isn't visible locally, an empty list is returned and the remote
            // environment is never asked.
            if (actSchema == null)
                return new List<ActivityPublishImpact>();

            // fetch runnable but not apply activities from env
            ActivitiesInfo actInfo = JsonConvert.DeserializeObject<ActivitiesInfo>(
                await (await MakeEnvRequestAsync(userId, envKey, $"api/activities/{Uri.EscapeDataString(schema)}?versions=true&runs=false", "GET", null, "application/json")).Content.ReadAsStringAsync());

            // Apply and SystemConfig activities are left out on both sides. ToDictionary throws if
            // two remaining activities share a UniqueId.
            Dictionary<Guid, Activity> envActivities = actInfo.Activities.Where(a => a.Type != ActivityType.Apply && a.Type != ActivityType.SystemConfig).ToDictionary(a => a.UniqueId);
            Dictionary<Guid, Activity> localActivities = localActivitiesInfo.Activities.Where(a => a.Type != ActivityType.Apply && a.Type != ActivityType.SystemConfig).ToDictionary(a => a.UniqueId);

            bool allowedToCreate = actSchema.CanCreateActivity == true;

            // The union of both key sets, so each activity present on either side gets exactly one
            // impact entry.
            HashSet<Guid> guids = new HashSet<Guid>(envActivities.Keys.Concat(localActivities.Keys));

            Dictionary<Guid, ActivityPublishImpact> impactMap = new Dictionary<Guid, ActivityPublishImpact>();

            foreach (var guid in guids)
            {
                var impact = new ActivityPublishImpact();

                envActivities.TryGetValue(guid, out Activity envAct);
                localActivities.TryGetValue(guid, out Activity localAct);

                if (envAct != null)
                {
                    impact.EnvActivityName = envAct.Name;
                    impact.EnvActivityId = envAct.Id;
                    impact.EnvActivityVersion = envAct.Version;
                }

                if (localAct != null)
                {
                    impact.Name = localAct.Name;
                    impact.LocalActivityVersion = localAct.Version;
                }

                // The guid came from one of the two maps, so when localAct is null envAct is set.
                // Example: a guid only in the remote map becomes NewActivity, and publishing it
                // depends on the schema's CanCreateActivity.
                if (localAct == null)
                {
                    impact.Name = envAct.Name;
                    impact.ImpactType = ActivityPublishImpactType.NewActivity;
                    impact.AllowedToPublish = allowedToCreate;
                    impact.EnvPublishTime = envAct.Versions.Last().Modified;
                }
                else if (envAct == null)
                {
                    // AllowedToPublish is left at its default here, since there is no remote
                    // version to take.
                    impact.ImpactType = ActivityPublishImpactType.NotAvailable;
                    impact.LocalPublishTime = localAct.Versions.Last().Modified;
                }
                else
                {
                    ActivitiesController.EvaluateActivityPublishImpact(impact, localAct.Versions, envAct.Versions);
                    // A null HasAccessToEdit counts as false.
                    impact.AllowedToPublish = localAct.HasAccessToEdit.GetValueOrDefault();
                }

                impactMap.Add(guid, impact);
            }

            return impactMap.Values.ToList();
        }

        [Route("importactivity/{envKey}")]
        [HttpPost]
        public async Task ImportActivity(string envKey, PublishActivityInput input)
        {
            long userId = GetUserId();

            // First call: the remote environment answers with a JSON string naming the file for
            // that activity id and version.
            string fileName = JsonConvert.DeserializeObject<string>(
                await (await MakeEnvRequestAsync(userId, envKey, $"api/activities/download/{input.EnvActId}/{input.EnvActVersion}", "GET", null, "application/json")).Content.ReadAsStringAsync());

            // Second call downloads that file. A null accept means no Accept header is added.
            Stream resStream = await (await MakeEnvRequestAsync(userId, envKey, $"api/files/download/" + fileName, "GET", null, null)).Content.ReadAsStreamAsync();
            try
            {
                // Whatever GetSeekableStream returns is disposed by the using block, and the
                // original response stream is disposed in the finally block.
                using (Stream s = await FilesController.GetSeekableStream(resStream, true))
                {
                    // The configuration value "Environment" is passed to PublishActivityAsync as
                    // the database configuration name.
                    string dbCfgName = await db.GetConfigurationAsync("Environment");
                    // Publishes under the given local name. The local and remote version numbers
                    // go in as a tuple, and the local one may be null.
                    await ActivitiesController.PublishActivityAsync(this, dbConnections, dbCfgName, runners, s, userId, input.ActName, true, (input.LocalActVersion, input.EnvActVersion));
                }
            }
            finally
            {
                resStream.Dispose();
            }
        }

        /// <summary>
        /// One HttpClient is cached per environment key and reused across requests. The cache is a
        /// plain static Dictionary guarded by a lock, and a URL change in the configuration is not
        /// picked up once a client exists for that key.
        /// </summary>
        static (HttpClient client, HttpRequestMessage request) GetHttpClient(string app, ConnectedEnvironmentInfo info, string path, string method, string authToken = null, string accept = "application/json")
        {
            HttpClient client;
            lock (clients)
            {
                if (!clients.TryGetValue(app, out client))
                {
                    var url = info.Url;
                    if (!url.EndsWith("/"))
                        url = url + "/";
                    clients[app] = client = new HttpClient() { BaseAddress = new Uri(url) };
                }
            }

            var request = new HttpRequestMessage
            {
                RequestUri = new Uri(path, UriKind.Relative),
                Method = new HttpMethod(method)
            };

            if (!string.IsNullOrEmpty(accept))
                request.Headers.TryAddWithoutValidation("Accept", "application/json");

            if (!string.IsNullOrEmpty(authToken))
                request.Headers.TryAddWithoutValidation("Authorization", "bearer " + authToken);

            return (client, request);
        }

        /// <summary>
        /// Shared by every call made after login. It checks the environment key, loads the user's
        /// stored token, sends the request and returns only replies that passed
        /// HandleNonSuccessResponse.
        /// </summary>
        async Task<HttpResponseMessage> MakeEnvRequestAsync(long userId, string envKey, string path, string method, StrongBox<ClientLoginToken> loginTokenRef = null, string accept = "application/json")
        {
            ConnectedEnvironmentInfo env;

            if (!connEnvsConfig.ConnectedEnvironments.TryGetValue(envKey, out env))
                throw new ApiException(HttpStatusCode.BadRequest, "Invalid environment " + envKey);

            var envAuthSetting = await db.GetUserSettingsByKeyAsync(userId, "Temp.EnvAuthTokens", envKey);
            if (envAuthSetting == null)
                throw new ApiException(HttpStatusCode.BadRequest, "No active session");

            // Assumes the setting already holds a ClientLoginToken. After only PrepareForLogin it
            // still holds the login state.
            var loginToken = JsonConvert.DeserializeObject<ClientLoginToken>(envAuthSetting.Value);
            if (loginTokenRef != null)
                loginTokenRef.Value = loginToken;

            var (client, request) = GetHttpClient(envKey, env, path, method, loginToken.access_token, accept);

            HttpResponseMessage response = await client.SendAsync(request);
            await HandleNonSuccessResponse(response, envKey);
            return response;
        }

        /// <summary>
        /// Maps remote failures to ApiExceptions: 400 keeps the remote message when it can, 401
        /// becomes a 400 telling the user to log in, and any other non-2xx status throws from
        /// EnsureSuccessStatusCode.
        /// </summary>
        static async Task HandleNonSuccessResponse(HttpResponseMessage response, string env)
        {
            if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                string errorStr = "";
                try
                {
                    errorStr = await response.Content.ReadAsStringAsync();
                    Dictionary<string, object> err = JsonConvert.DeserializeObject<Dictionary<string, object>>(errorStr);
                    // Example: a body {"Message":"Name taken"} produces a 400 with "Name taken". A
                    // body of "null" deserializes to null, and the resulting exception falls to
                    // the catch below.
                    if (err.TryGetValue("Message", out object errmsg))
                    {
                        if (errmsg is string errStr)
                        {
                            throw new ApiException(HttpStatusCode.BadRequest, errStr);
                        }
                    }
                    // A JSON object without a string Message is passed on raw, marked
                    // MessageIsInternal.
                    throw new ApiException(HttpStatusCode.BadRequest, errorStr) { MessageIsInternal = true }; // response is not json as expected
                }
                catch (Exception ex) when (!(ex is ApiException))
                {
                    throw new ApiException(HttpStatusCode.BadRequest, errorStr) { MessageIsInternal = true }; // unknown
                }
            }

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Reported as 400 and not 401, so the caller's session on this server is not
                // treated as unauthorized.
                throw new ApiException(HttpStatusCode.BadRequest, $"You are not logged in to environment {env}.");
            }

            response.EnsureSuccessStatusCode();
        }

        public class ConnectedEnvironmentItem
        {
            public string Key { get; set; }
            public string Url { get; set; }
        }

        public class PublishActivityInput
        {
            public long EnvActId { get; set; }
            public long EnvActVersion { get; set; }
            public string ActName { get; set; }
            /// <summary>
            /// Null when no local version is given; it is passed to PublishActivityAsync together
            /// with EnvActVersion.
            /// </summary>
            public long? LocalActVersion { get; set; }
        }
    }
}
