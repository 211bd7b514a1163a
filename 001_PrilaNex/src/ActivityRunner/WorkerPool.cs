// The runner's work pool, used by ActivityRunnerService.cs, ActivityRunner.cs and the runner's Web
// API controllers: a handler supplies work (IWorkHandler), the pool runs each item
// on its own thread within a thread count and a memory budget, and routes messages to running items.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PrilaNex.Contracts;

namespace PrilaNex.Contracts
{
    /// <summary>Takes a message meant for a running work item; false when it is not for this item.</summary>
    public interface IReceiveMessage
    {
        bool ReceiveMessage(object message);
    }

    /// <summary>What the pool asks of the code that finds and does the work.</summary>
    public interface IWorkHandler<TWork, TId>
    {
        /// <summary>Memory the pool may spend on the costs of the items running at once; 0 sets no limit.</summary>
        double MemoryCapacity { get; }

        /// <summary>Runs once before any work is asked for; false means try again later.</summary>
        bool Initialize();

        /// <summary>Up to maxUnits items costing at most maxMemoryCost (0: no limit); null when the poll failed. retryLater asks for a poll again soon.</summary>
        IEnumerable<TWork> GetWork(int maxUnits, double maxMemoryCost, out bool retryLater);

        void DoWork(TWork work, CancellationToken token, Action<IReceiveMessage> registerReceiver);

        TId GetId(TWork work);

        double GetMemoryCost(TWork work);
    }
}

namespace PrilaNex
{
    public class WorkerPool<TWork, TId>
    {
        /// <summary>How long the pool waits between polls when nobody calls Check.</summary>
        public static TimeSpan PollInterval = TimeSpan.FromSeconds(30);
        /// <summary>How long the pool waits after a failed poll or initialization, or when asked to retry later.</summary>
        public static TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

        class Job
        {
            public TWork Work;
            public double MemoryCost;
            public CancellationTokenSource Cancellation = new CancellationTokenSource();
            public readonly List<IReceiveMessage> Receivers = new List<IReceiveMessage>();
            public Task Task;
        }

        readonly int threads;
        readonly IWorkHandler<TWork, TId> handler;
        readonly object sync = new object();
        readonly Dictionary<TId, Job> running = new Dictionary<TId, Job>();
        readonly AutoResetEvent checkRequested = new AutoResetEvent(false);
        volatile bool stopping;
        Thread dispatcher;

        public WorkerPool(int threads, IWorkHandler<TWork, TId> handler)
        {
            this.threads = Math.Max(1, threads);
            this.handler = handler ?? throw new ArgumentNullException(nameof(handler));
        }

        /// <summary>Starts the dispatcher thread, which initializes the handler and then polls for work.</summary>
        public void Start()
        {
            lock (sync)
            {
                if (dispatcher != null)
                    return;
                stopping = false;
                dispatcher = new Thread(Dispatch) { IsBackground = true, Name = "WorkerPool" };
                dispatcher.Start();
            }
        }

        /// <summary>Asks the pool to look for work now.</summary>
        public void Check()
        {
            checkRequested.Set();
        }

        /// <summary>Cancels the running item with this id; false when no such item runs here.</summary>
        public bool Cancel(TId id)
        {
            lock (sync)
            {
                if (!running.TryGetValue(id, out var job))
                    return false;
                job.Cancellation.Cancel();
                return true;
            }
        }

        /// <summary>Hands the message to the receivers of the running item with this id; false when none took it.</summary>
        public bool SendMessage(TId id, object message)
        {
            IReceiveMessage[] receivers;
            lock (sync)
            {
                if (!running.TryGetValue(id, out var job))
                    return false;
                receivers = job.Receivers.ToArray();
            }
            return receivers.Any(r => r.ReceiveMessage(message));
        }

        /// <summary>
        /// Stops taking work and completes, with true, once the running items have ended. When the
        /// system is shutting down the running items are cancelled first so they end sooner.
        /// </summary>
        public Task<bool> Stop(bool isShuttingDown)
        {
            Thread thread;
            lock (sync)
            {
                stopping = true;
                thread = dispatcher;
                dispatcher = null;
            }
            checkRequested.Set();
            return Task.Run(() =>
            {
                // Once the dispatcher has ended no item starts any more.
                thread?.Join();
                Task[] tasks;
                lock (sync)
                {
                    if (isShuttingDown)
                        foreach (var job in running.Values)
                            job.Cancellation.Cancel();
                    tasks = running.Values.Select(j => j.Task).ToArray();
                }
                Task.WaitAll(tasks);
                return true;
            });
        }

        void Dispatch()
        {
            while (!stopping && !handler.Initialize())
                checkRequested.WaitOne(RetryInterval);
            while (!stopping)
            {
                int freeUnits;
                double freeMemory;
                lock (sync)
                {
                    freeUnits = threads - running.Count;
                    // A capacity of 0 sets no memory limit, and 0 is passed on as "no limit".
                    freeMemory = handler.MemoryCapacity > 0 ? handler.MemoryCapacity - running.Values.Sum(j => j.MemoryCost) : 0;
                }
                var wait = PollInterval;
                if (freeUnits > 0 && (handler.MemoryCapacity <= 0 || freeMemory > 0))
                {
                    IEnumerable<TWork> work = null;
                    bool retryLater = false;
                    try
                    {
                        work = handler.GetWork(freeUnits, freeMemory, out retryLater);
                    }
                    catch (Exception)
                    {
                        // The handler logs its own failures; a throw counts as a failed poll.
                    }
                    if (work == null || retryLater)
                        wait = RetryInterval;
                    if (work != null)
                        foreach (var item in work.ToList())
                            Run(item);
                }
                checkRequested.WaitOne(wait);
            }
        }

        void Run(TWork work)
        {
            var id = handler.GetId(work);
            var job = new Job { Work = work, MemoryCost = handler.GetMemoryCost(work) };
            lock (sync)
            {
                running[id] = job;
                // Each item gets a thread of its own, since items block for as long as they run.
                job.Task = Task.Factory.StartNew(() =>
                {
                    try
                    {
                        handler.DoWork(work, job.Cancellation.Token, receiver =>
                        {
                            lock (sync)
                                job.Receivers.Add(receiver);
                        });
                    }
                    catch (Exception)
                    {
                        // DoWork records its own failures on the item; the pool only frees the slot.
                    }
                    finally
                    {
                        lock (sync)
                            running.Remove(id);
                        job.Cancellation.Dispose();
                        // A freed slot may take the next queued item at once.
                        Check();
                    }
                }, CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
        }
    }
}
