/*
 * Runs a delegate through a SynchronizationContext's Send and hands its result back to the calling
 * thread, so code on another thread can use objects owned by the context's thread. Both methods
 * wait on an event set in a finally block, then rethrow any captured exception on the caller.
 */
using System;
using System.Threading;

namespace CalbeTor.Connections.Lorberex
{
    public static class Extensions
    {
        public static T ExecuteSync<T>(this SynchronizationContext self, Func<T> func)
        {
            var waiter = new ManualResetEvent(false);
            var result = default(T);
            // Exceptions are caught inside the delegate instead of escaping on the context's
            // thread, and are thrown here after the wait.
            Exception exception = null;
            self.Send(s =>
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    waiter.Set();
                }
            }, null);
            waiter.WaitOne();
            waiter.Dispose();
            if (exception != null)
            {
                throw exception;
            }
            return result;
        }

        public static T SendAndWait<T, T1>(this SynchronizationContext self, Func<T1, T> func, T1 data)
        {
            var waiter = new ManualResetEvent(false);
            var result = default(T);
            Exception exception = null;
            self.Send(s =>
            {
                try
                {
                    // data travels as Send's state argument and is cast back to T1 here.
                    result = func((T1)s);
                }
                catch (Exception e)
                {
                    exception = e;
                }
                finally
                {
                    waiter.Set();
                }
            }, data);
            waiter.WaitOne();
            waiter.Dispose();
            if (exception != null)
            {
                throw exception;
            }
            return result;
        }
    }
}
