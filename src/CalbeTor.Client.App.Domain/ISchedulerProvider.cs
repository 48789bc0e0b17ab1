/*
 * Supplies two Rx schedulers, one for main-thread work and one for background work.
 */
using System.Reactive.Concurrency;

namespace CalbeTor.Client.App.Domain
{
    public interface ISchedulerProvider
    {
        IScheduler MainThread { get; }
        IScheduler Background { get; }
    }
}
