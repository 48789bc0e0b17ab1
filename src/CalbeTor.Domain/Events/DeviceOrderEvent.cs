/*
 * Device event carrying a LabDeviceOrder for the named instance; the order is stored as given,
 * null included.
 */
using CalbeTor.Package;

namespace CalbeTor.Domain.Events
{
    public class DeviceOrderEvent : DeviceEvent
    {
        public DeviceOrderEvent(string instanceName, LabDeviceOrder order)
             :base(instanceName)
        {
            this.Order = order;
        }

        public LabDeviceOrder Order {get;}
    }
}
