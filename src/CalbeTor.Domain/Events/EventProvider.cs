/*
 * Publishes events to observers through its Provider base: Publish passes each event to
 * ProvideNext, and Dispose signals completion with ProvideComplete.
 */
using System;
using CalbeTor.Package.Observables;

namespace CalbeTor.Domain.Events
{
    public class EventProvider : Provider<IServiceEvent>, IEventPublisher, IDisposable
    {
        public void Publish(IServiceEvent evt)
        {
            this.ProvideNext(evt);
        }

        public void Dispose()
        {
            this.ProvideComplete();
        }
    }
}
