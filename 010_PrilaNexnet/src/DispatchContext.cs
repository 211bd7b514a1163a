/*
 * Coordinates notifications sent to UI threads with one block of model changes. A static list
 * keeps one context per dispatcher, and each context holds its dispatcher weakly along with the
 * actions queued for it. While MakeSafeChanges runs, QueueOrInvoke queues work instead of invoking
 * it. Afterwards each queue is posted as one asynchronous batch. One static lock object guards the
 * change, those batches and, through EnableThreadSafeCollection, WPF reads of bound collections.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;

namespace PrilaNex.net
{
    public class DispatchContext
    {
        private WeakReference dispatcherRef;

        static List<DispatchContext> contexts = new List<PrilaNex.net.DispatchContext>();

        /// <summary>
        /// Set by EnqueueCombinedAction and cleared by the posted operation itself. MakeSafeChanges
        /// waits on it so that earlier queued notifications finish before new changes start.
        /// </summary>
        private volatile DispatcherOperation pendingOperation;

        private List<Action> queuedActions = new List<Action>();

        static bool inChangeBlock = false;

        private DispatchContext(Dispatcher dispatcher)
        {
            this.dispatcherRef = new WeakReference(dispatcher);
        }

        public static void CacheMainDispatcher()
        {
            MainThreadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            MainDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
        }

        public static int MainThreadId { get; private set; }
        public static Dispatcher MainDispatcher { get; private set; }

        public static void AssertOnMainThread()
        {
        }

        Dispatcher Dispatcher
        {
            get
            {
                if (this.dispatcherRef != null)
                {
                    return this.dispatcherRef.Target as Dispatcher;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the context whose dispatcher equals current, adding a new one if none matches.
        /// It is called only under lock(contexts) from QueueOrInvoke. Scanning backwards lets dead
        /// entries be removed by index without skipping any.
        /// </summary>
        static DispatchContext FromDispatcher(Dispatcher current)
        {
            DispatchContext context = null;
            for (int i = contexts.Count - 1; i >= 0; i--)
            {
                context = contexts[i];
                Dispatcher threadDispatcher = context.Dispatcher;

                // remove dead contexts as we go
                if (threadDispatcher == null)
                {
                    contexts.RemoveAt(i);
                }
                else
                {
                    if (threadDispatcher == current)
                    {
                        return context;
                    }                    
                }
            }
            contexts.Add(context = new DispatchContext(current));
            return context;
        }

        public static void MakeSafeChanges(Action changeAction)
        {
            inChangeBlock = true;
            Dispatcher main = MainDispatcher;

            List<DispatchContext> list;
            // The snapshot is taken under the lock so that waiting on pending operations does not
            // hold lock(contexts) and block QueueOrInvoke callers on other threads.
            lock (contexts)
            {
                list = new List<DispatchContext>(contexts);
            }
            for (int i = list.Count - 1; i >= 0; i--)
            {
                var ctx = list[i];
                Dispatcher dispatcher = ctx.Dispatcher;
                // remove dead contexts as we go
                if (dispatcher == null || !dispatcher.Thread.IsAlive)
                {
                    lock (contexts)
                    {
                        contexts.Remove(ctx);
                    }
                    continue;
                }

                DispatcherOperation pending = ctx.pendingOperation;
                if (pending != null)
                {
                    // wait for all changes from other threads to complete before making changes that may conflict with those changes
                    pending.Wait();
                }
            }


            try
            {
                // The change runs under the same lock as posted notification batches and
                // synchronized collections, so no binding reads a collection mid-change.
                lock (lockObj)
                {
                    changeAction();
                }
            }
            finally
            {
                // Every live context gets one posted operation, even with no queued actions, and
                // in that case the operation only clears pendingOperation. Doing this in finally
                // resets inChangeBlock and still sends queued notifications if changeAction
                // throws.
                lock (contexts)
                {
                    for (int i = contexts.Count - 1; i >= 0; i--)
                    {
                        var ctx = contexts[i];
                        var dispatcher = ctx.Dispatcher;
                        var actions = ctx.queuedActions.ToArray();
                        ctx.queuedActions.Clear();
                        EnqueueCombinedAction(ctx, actions);
                    }
                    inChangeBlock = false;
                }
            }
        }
        static void EnqueueCombinedAction(DispatchContext context, Action[] actions)
        {
            var dispatcher = context.Dispatcher;
            if (dispatcher != null)
            { 
                context.pendingOperation =
                    dispatcher.BeginInvoke((Action) delegate ()
                        {
                            lock (lockObj)
                            {
                                foreach (Action a in actions)
                                {
                                    a();
                                }
                                context.pendingOperation = null;
                            }
                        });
            }
        }

        /// <summary>
        /// Outside a change block the action runs synchronously on the target dispatcher and the
        /// caller waits. Inside one it is queued for that dispatcher's combined batch.
        /// </summary>
        public static void QueueOrInvoke(Dispatcher dispatcher, Action action)
        {
            lock (contexts)
            {
                if (inChangeBlock)
                {
                    var ctx = DispatchContext.FromDispatcher(dispatcher);
                    ctx.queuedActions.Add(action);
                    return;
                }
            }
            dispatcher.Invoke(action);
        }

        static readonly System.Object lockObj = new System.Object();

        /// <summary>
        /// Looks the method up by reflection and does nothing if it is absent. Otherwise it hands
        /// WPF lockObj, so views take that lock when reading the collection.
        /// </summary>
        public static void EnableThreadSafeCollection(IEnumerable collection)
        {
            var method = typeof(BindingOperations).GetMethod("EnableCollectionSynchronization", new Type[] { typeof(IEnumerable), typeof(object) });
            if (method != null)
            {
                method.Invoke(null, new object[] { collection, lockObj });
            }
        }
    }
}
