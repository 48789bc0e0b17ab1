/*
 * Sink for IServiceEvent; EventProvider implements it for observers.
 */
using CalbeTor.Domain;

namespace CalbeTor.Domain
{
    public interface IEventPublisher
    {
        void Publish(IServiceEvent evt);
    }
}
