using System;
using System.Collections.Generic;
using System.Threading;

namespace CalbeTor.Communication
{
    /// <summary>
    /// Hands items to a handler in the order they were added, on the queue's own thread. An item
    /// whose handler returns false or throws is offered again every RetryInterval through the retry
    /// handler until that returns true; once it has been queued longer than MaxQueueTime it is
    /// handed to the max-time handler and dropped.
    /// </summary>
    public class AsyncQueue<T>
    {
        public string Name { get; }
        public TimeSpan RetryInterval { get; set; } = TimeSpan.FromSeconds(5);
        public TimeSpan MaxQueueTime { get; set; } = TimeSpan.FromMinutes(2);

        private readonly IComLogger _logger;
        private readonly Queue<T> _incoming = new Queue<T>();
        /// <summary>
        /// Each failed item together with the time it first failed; MaxQueueTime counts from that
        /// failure, not from Add.
        /// </summary>
        private readonly List<Tuple<T, DateTime>> _retries = new List<Tuple<T, DateTime>>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private Thread _thread;
        /// <summary>
        /// Volatile because Stop clears it from another thread while Run reads it.
        /// </summary>
        private volatile bool _running;
        private Func<T, bool> _onItem;
        private Func<T, bool> _onRetry;
        private Action<string, T> _onMaxQueueTimeExceeded;

        public AsyncQueue(string name, IComLogger logger)
        {
            Name = name;
            _logger = logger;
        }

        public void Add(T item)
        {
            // Add may be called from any thread while the queue thread dequeues.
            lock (_incoming)
            {
                _incoming.Enqueue(item);
            }
            _signal.Set();
        }

        /// <summary>
        /// The handlers are set before the thread starts, so Run never sees them unset.
        /// </summary>
        public void Start(Func<T, bool> onItem, Func<T, bool> onRetry, Action<string, T> onMaxQueueTimeExceeded)
        {
            _onItem = onItem;
            _onRetry = onRetry;
            _onMaxQueueTimeExceeded = onMaxQueueTimeExceeded;
            _running = true;
            _thread = new Thread(Run) { IsBackground = true, Name = "AsyncQueue " + Name };
            _thread.Start();
        }

        public void Stop()
        {
            _running = false;
            _signal.Set();
            // When Stop is called from a handler on the queue thread, the join is skipped, since
            // the thread would wait on itself.
            if (_thread != null && _thread != Thread.CurrentThread)
                _thread.Join();
            _thread = null;
        }

        private void Run()
        {
            var nextRetry = DateTime.UtcNow;
            while (_running)
            {
                // With retries pending it wakes every RetryInterval; otherwise it waits until Add
                // or Stop (-1 ms means no timeout).
                _signal.WaitOne(_retries.Count > 0 ? RetryInterval : TimeSpan.FromMilliseconds(-1));

                T item;
                // New items are handled before any retry round. An item that fails goes to the end
                // of the retries.
                while (_running && TryDequeue(out item))
                {
                    if (!Offer(_onItem, item))
                    {
                        // The retry clock starts only when the list was empty. A later failure
                        // joins the current schedule and may be retried sooner than one
                        // RetryInterval.
                        if (_retries.Count == 0)
                            nextRetry = DateTime.UtcNow + RetryInterval;
                        _retries.Add(Tuple.Create(item, DateTime.UtcNow));
                    }
                }

                // A wake from Add before nextRetry runs no retry round.
                if (_running && _retries.Count > 0 && DateTime.UtcNow >= nextRetry)
                {
                    // Iterates over a copy because items are removed during the loop.
                    foreach (var retry in _retries.ToArray())
                    {
                        // With the defaults of 2 min and 5 s, an item gets about 24 retries before
                        // it is dropped.
                        if (DateTime.UtcNow - retry.Item2 > MaxQueueTime)
                        {
                            _retries.Remove(retry);
                            try
                            {
                                _onMaxQueueTimeExceeded?.Invoke(Name, retry.Item1);
                            }
                            catch (Exception ex)
                            {
                                _logger?.Error(ex, "Queue {name}: max queue time handler failed", Name);
                            }
                        }
                        else if (Offer(_onRetry, retry.Item1))
                        {
                            _retries.Remove(retry);
                        }
                    }
                    // The next round is counted from the end of this one, so a slow round pushes
                    // it back.
                    nextRetry = DateTime.UtcNow + RetryInterval;
                }
            }
        }

        private bool TryDequeue(out T item)
        {
            lock (_incoming)
            {
                if (_incoming.Count > 0)
                {
                    item = _incoming.Dequeue();
                    return true;
                }
            }
            item = default(T);
            return false;
        }

        private bool Offer(Func<T, bool> handler, T item)
        {
            try
            {
                // An exception counts the same as false: the item stays queued.
                return handler(item);
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, "Queue {name}: handler failed", Name);
                return false;
            }
        }
    }
}
