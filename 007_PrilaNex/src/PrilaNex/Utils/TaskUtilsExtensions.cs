/*
 * Supplies an awaitable whose await resumes the rest of the async method on a thread-pool thread.
 */
namespace PrilaNex.Utils
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Threading;

    public static class TaskUtils
    {
        public static SwitchToThreadPoolAwaitable SwitchToThreadPool()
        {
            return new SwitchToThreadPoolAwaitable();
        }
    }

    public readonly struct SwitchToThreadPoolAwaitable
    {
        public SwitchToThreadPoolAwaiter GetAwaiter() => new SwitchToThreadPoolAwaiter();
    }

    public readonly struct SwitchToThreadPoolAwaiter : INotifyCompletion
    {
        /// <summary>
        /// Returning false makes every await call OnCompleted instead of continuing inline, so the
        /// continuation is always queued to the thread pool.
        /// </summary>
        public bool IsCompleted => false;

        public void OnCompleted(Action continuation)
        {
            ThreadPool.QueueUserWorkItem(_ => continuation());
        }

        public void GetResult() { }
    }
}
