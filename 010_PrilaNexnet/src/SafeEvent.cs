/*
 * Event storage that runs each handler on the dispatcher of the thread that subscribed it.
 * Handlers are combined into one delegate per dispatcher, and each dispatcher is held weakly.
 * Entries whose dispatcher is gone or whose thread has exited are dropped during any Subscribe,
 * Unsubscribe or Raise. Raise calls handlers for its own dispatcher directly and hands the rest to
 * DispatchContext.QueueOrInvoke, which either invokes them synchronously or defers them to the end
 * of a MakeSafeChanges block.
 */
using System;
using System.Data.SqlTypes;
using System.Windows.Threading;

namespace PrilaNex.net
{
    public class SafeEvent<THandler, TArgs> where THandler : class
    {
        object source;

        class Entry
        {
            /// <summary>
            /// Dispatcher.CurrentDispatcher is captured at construction, so an entry belongs to the
            /// thread that calls Subscribe. That property creates a dispatcher for a thread that
            /// has none.
            /// </summary>
            public Entry()
            {
                dispRef = new WeakReference(Dispatcher.CurrentDispatcher);
            }

            public Dispatcher Dispatcher { get { return dispRef.Target as Dispatcher; } }

            public THandler Handler { get; set; }

            WeakReference dispRef;
        }

        System.Collections.Generic.List<Entry> _syncHandlers = new System.Collections.Generic.List<Entry>();

        public SafeEvent(object source)
        {
            this.source = source;
        }

        public void Subscribe(THandler handler)
        {
            lock (this)
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                for (int i = _syncHandlers.Count - 1; i >= 0; i--)
                {
                    Dispatcher disp = _syncHandlers[i].Dispatcher;

                    // remove dead dispatchers as we go
                    if (disp == null || !disp.Thread.IsAlive)
                    {
                        _syncHandlers.RemoveAt(i);
                        continue;
                    }

                    if (disp == dispatcher)
                    {
                        // Adding the same handler twice keeps two copies in the combined delegate,
                        // so it is then raised twice.
                        _syncHandlers[i].Handler = Delegate.Combine(_syncHandlers[i].Handler as Delegate, handler as Delegate) as THandler;
                        return;
                    }
                }
                _syncHandlers.Add(new Entry() { Handler = handler });
            }
        }
        /// <summary>
        /// Only the calling thread's entry is changed, so a handler must be removed on the thread
        /// that added it. An emptied entry stays, with a null handler, until its dispatcher dies.
        /// </summary>
        public void Unsubscribe(THandler handler)
        {
            lock (this)
            {
                Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
                for (int i = _syncHandlers.Count - 1; i >= 0; i--)
                {
                    Dispatcher disp = _syncHandlers[i].Dispatcher;

                    // remove dead dispatchers as we go
                    if (disp == null || !disp.Thread.IsAlive)
                    {
                        _syncHandlers.RemoveAt(i);
                        continue;
                    }
                    if (disp == dispatcher)
                    {
                        _syncHandlers[i].Handler = Delegate.Remove(_syncHandlers[i].Handler as Delegate, handler as Delegate) as THandler;
                    }
                }
            }
        }

        /// <summary>
        /// Entries are visited from last to first, so handlers of later-added dispatchers are
        /// reached first. Same-dispatcher handlers run inside lock(this). The others are collected
        /// and dispatched after the lock is released, so a blocking Invoke on another thread does
        /// not hold it.
        /// </summary>
        public void Raise(TArgs args)
        {
            var scratch = new System.Collections.Generic.List<Entry>();
            lock (this)
            {
                Dispatcher current = Dispatcher.CurrentDispatcher;

                for (int i = _syncHandlers.Count - 1; i >= 0; i--)
                {
                    var entry = _syncHandlers[i];
                    Dispatcher dispatcher = entry.Dispatcher;

                    // remove dead dispatchers as we go
                    if (dispatcher == null || !dispatcher.Thread.IsAlive)
                    {
                        _syncHandlers.RemoveAt(i);
                        continue;
                    }
                    if (dispatcher == current)
                    {
                        var handler = entry.Handler as Delegate;
                        if (handler != null)
                        {
                            handler.DynamicInvoke(new[] { source, args });
                        }
                    }
                    else
                    {
                        scratch.Add(entry);
                    }
                }
            }
            foreach (var entry in scratch)
            {
                var handler = entry.Handler as Delegate;
                var dispatcher = entry.Dispatcher;
                // Checked again because the target thread may have exited after the lock was
                // released.
                if (dispatcher != null && dispatcher.Thread.IsAlive)
                {
                    if (handler != null)
                    {
                        DispatchContext.QueueOrInvoke(dispatcher, () =>
                        {
                            handler.DynamicInvoke(new[] { source, args });
                        });
                    }
                }
            }
            scratch.Clear();
        }
    }
}
