// The runner's own Web API, which 012 src/Web/RunnersCollection.cs calls: POST wakeup, cancel,
// provideinput, run and refreshemailcheckers under the runner's Url. ActivityRunnerService.Configure
// maps the attribute routes and registers the objects these actions reach.
using System.Web.Http;
using PrilaNex.AppModel;

namespace PrilaNex.ActivityRunner.Controllers
{
    public class RunnerController : ApiController
    {
        private readonly WorkerPool<ActivityRun, long> workerPool;
        private readonly ActivityRunner runner;
        private readonly EmailChecker emailChecker;

        public RunnerController(WorkerPool<ActivityRun, long> workerPool, ActivityRunner runner, EmailChecker emailChecker)
        {
            this.workerPool = workerPool;
            this.runner = runner;
            this.emailChecker = emailChecker;
        }

        /// <summary>A run was queued: look for work now.</summary>
        [HttpPost, Route("wakeup")]
        public void Wakeup()
        {
            workerPool.Check();
        }

        /// <summary>Cancels those of the runs that run here; the web sends the ids to every runner.</summary>
        [HttpPost, Route("cancel")]
        public void Cancel([FromBody] long[] ids)
        {
            foreach (var id in ids ?? new long[0])
                workerPool.Cancel(id);
        }

        /// <summary>Answers a prompt of a run that waits here for input.</summary>
        [HttpPost, Route("provideinput")]
        public void ProvideInput([FromBody] PromptInput input)
        {
            if (input?.ActivityRunId != null)
                workerPool.SendMessage(input.ActivityRunId.Value, input);
        }

        /// <summary>Runs an activity for the web's user interface and answers with its result.</summary>
        [HttpPost, Route("run")]
        public InternalActivityRunResult Run([FromBody] InternalActivityRunInfo runInfo)
        {
            return runner.InternalRun(runInfo);
        }

        /// <summary>E-mail triggers changed: reload them and reconnect the mailboxes.</summary>
        [HttpPost, Route("refreshemailcheckers")]
        public void RefreshEmailCheckers()
        {
            emailChecker.Stop();
            emailChecker.Start();
        }
    }
}
