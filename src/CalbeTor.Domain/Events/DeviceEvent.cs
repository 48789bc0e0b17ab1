/*
 * Base for device events of one instance, adding nothing to InstanceEvent.
 */
namespace CalbeTor.Domain.Events
{
    public class DeviceEvent : InstanceEvent
    {
        public DeviceEvent(string instanceName)
           :base(instanceName)
        {
        }
    }
}
