/*
 * Runs an async delegate to completion on the calling thread. The delegate is started on the
 * default thread-pool scheduler, its inner task is unwrapped, and the caller blocks on the
 * awaiter, so the delegate's own exception is rethrown rather than wrapped in an
 * AggregateException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalbeTor.Domain.Infrastructure
{
    public static class AsyncHelper
    {
        /// <summary>
        /// The default scheduler runs the delegate on a pool thread, where no caller
        /// synchronization context is captured.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new
      TaskFactory(CancellationToken.None,
                  TaskCreationOptions.None,
                  TaskContinuationOptions.None,
                  TaskScheduler.Default);

        public static TResult RunSync<TResult>
          (Func<Task<TResult>> func) =>
             _taskFactory
            .StartNew(func)
           .Unwrap()
           .GetAwaiter()
           .GetResult();

        public static void RunSync(Func<Task> func) =>
            _taskFactory
            .StartNew(func)
           .Unwrap()
           .GetAwaiter()
           .GetResult();
    }
}
