/*
 * Lets callers start a task without awaiting it while still observing any fault, so it never goes
 * unobserved.
 */
namespace PrilaNex.Utils
{
    using System;
    using System.Threading.Tasks;

    public static class FireAndForgetTaskHelpers
    {
        /// <summary>
        /// Waiting rethrows the fault, which marks it observed; the empty catch discards it.
        /// </summary>
        private static readonly Action<Task> DefaultErrorContination = t => 
        { 
            try { t.Wait(); } catch { }
        };

        public static void FireAndForget(this Task task, Action<Exception> handler = null)
        {
            if (task == null) throw new ArgumentNullException("task");

            if (handler == null)
                task.ContinueWith(
                    DefaultErrorContination,
                    TaskContinuationOptions.ExecuteSynchronously
                    | TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    );
            else
                task.ContinueWith(
                    t => handler(t.Exception.GetBaseException()),
                    TaskContinuationOptions.ExecuteSynchronously
                    | TaskContinuationOptions.NotOnRanToCompletion
                    | TaskContinuationOptions.NotOnCanceled
                    );
        }
    }
}
