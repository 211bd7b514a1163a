/*
 * Sends HTTP commands to the activity runners whose URLs come from the database. Wakeup, input,
 * cancel and email-checker refresh messages go to every runner URL as fire-and-forget posts. Any
 * failure is logged as a warning, so the returned task completes once each post has started, not
 * when it is delivered. RunAsync instead posts to the single UI runner, awaits the reply and
 * returns it. One HttpClient per instance is shared by all calls.
 */
using PrilaNex.Database;
using PrilaNex.AppModel;
using PrilaNex.net;
using PrilaNex.Utils;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace PrilaNex.Web
{
    public class RunnersCollection
    {
        private static void LogException(Exception ex, string message)
        {
            Logger.LogException(LogSeverity.Warning, ex, message);
        }

        private static HttpClient CreateClient()
        {
            var client = new HttpClient();
            // While a debugger is attached the timeout is removed, so pausing at a breakpoint in a
            // runner does not make the call fail.
            if (Debugger.IsAttached)
                client.Timeout = Timeout.InfiniteTimeSpan;
            return client;
        }

        public RunnersCollection(Guid serverId)
        {
            this.ServerId = serverId;
        }

        public Guid ServerId { get; }

        /// <summary>
        /// Created once per instance and reused by every request method here.
        /// </summary>
        HttpClient client = CreateClient();

        public async Task WakeupAsync(DbContext db)
        {
            var urls = await db.GetActivityRunnerUrlsAsync();
            foreach (var url in urls)
            {
                Logger.LogMessage(LogSeverity.Info, "Sending wakeup to " + url);
                // The message is built before the post so the failure callback logs the URL of
                // this iteration.
                string message = "Wakup request to " + url + " failed";
                client.PostAsync(url + (url.EndsWith("/") ? "" : "/") + "wakeup", new StringContent(string.Empty)).FireAndForget(ex => LogException(ex, message));
            }
        }

        public async Task ProvideInputAsync(DbContext db, PromptInput input)
        {
            var urls = await db.GetActivityRunnerUrlsAsync();
            foreach (var url in urls)
            {
                Logger.LogMessage(LogSeverity.Info, "Making ProvideInput request to " + url);
                string message = "ProvideInput request to " + url + " failed";
                // The PromptInput is serialized to JSON as the request body and sent to each
                // runner.
                var content = client.PostAsJsonAsync(url + (url.EndsWith("/") ? "" : "/") + "provideinput", input);
                content.FireAndForget(ex => LogException(ex, message));
            }
        }

        public async Task Cancel(DbContext db, long[] ids)
        {
            // The URL list is materialized before posting the id array to each runner.
            var urls = (await db.GetActivityRunnerUrlsAsync()).ToList();
            foreach (var url in urls)
            {
                string message = "Cancel request to " + url + " failed";
                var content = client.PostAsJsonAsync(url + (url.EndsWith("/") ? "" : "/") + "cancel", ids);
                content.FireAndForget(ex => LogException(ex, message));
            }
        }

        public async Task<InternalActivityRunResult> RunAsync(DbContext db, InternalActivityRunInfo runInfo)
        {
            var url = await db.GetUIActivityRunnerUrlAsync();
            // Returns null when no UI runner URL is configured, without making a request.
            if (string.IsNullOrEmpty(url))
                return null;
            var response = await client.PostAsJsonAsync(url + (url.EndsWith("/") ? "" : "/") + "run", runInfo);
            if (response.IsSuccessStatusCode)
            {
                // A success response body is read as JSON into the run result.
                return JsonConvert.DeserializeObject<InternalActivityRunResult>(await response.Content.ReadAsStringAsync());
            }
            // Any non-success status throws, with the response's reason phrase as the message.
            throw new Exception(response.ReasonPhrase);
        }

        public async Task RefreshEmailCheckers(DbContext db)
        {
            var urls = await db.GetActivityRunnerUrlsAsync();
            foreach (var url in urls)
            {
                Logger.LogMessage(LogSeverity.Info, "Refreshing EmailChecker for " + url);
                string message = "EmailChecker refresh for " + url + " failed";
                // Posts an empty body to each runner's refreshemailcheckers endpoint, the same way
                // wakeup does.
                client.PostAsync(url + (url.EndsWith("/") ? "" : "/") + "refreshemailcheckers", new StringContent(string.Empty)).FireAndForget(ex => LogException(ex, message));
            }
        }
    }
}
