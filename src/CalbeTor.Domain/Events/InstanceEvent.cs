/*
 * Base for events about one package instance, identified by its name.
 */
namespace CalbeTor.Domain.Events
{
    public class InstanceEvent : IServiceEvent
    {
        public InstanceEvent(string instanceName)
        {
            InstanceName = instanceName;
        }

        public string InstanceName {get;}
    }
}
