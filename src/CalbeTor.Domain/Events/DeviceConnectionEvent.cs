/*
 * Tags a device's connection change; both arguments pass unchanged to ConnectionEvent.
 */
namespace CalbeTor.Domain.Events
{
    public class DeviceConnectionEvent : ConnectionEvent
    {
        public DeviceConnectionEvent(string instanceName, bool connected)
            : base(instanceName, connected) { }
    }
}
