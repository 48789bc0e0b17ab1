using System.Reactive.Concurrency;
using System.Windows.Threading;
using CalbeTor.Client.App.Domain;

namespace CalbeTor.Client.App.Infrastructure
{
    /// <summary>
    /// The main thread is the UI Dispatcher the Bootstrapper registers; background work runs on the
    /// task pool.
    /// </summary>
    public class SchedulerProvider : ISchedulerProvider
    {
        public SchedulerProvider(Dispatcher dispatcher)
        {
            MainThread = new DispatcherScheduler(dispatcher);
        }

        public IScheduler MainThread { get; }

        public IScheduler Background => TaskPoolScheduler.Default;
    }
}
