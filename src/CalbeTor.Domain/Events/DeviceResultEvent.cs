/*
 * Device event carrying a LabDeviceResult for the named instance; the result is stored as given,
 * null included.
 */
using CalbeTor.Package;

namespace CalbeTor.Domain.Events
{
    public class DeviceResultEvent : DeviceEvent
    {
        public DeviceResultEvent(string instanceName, LabDeviceResult result)
             :base(instanceName)
        {
            this.Result = result;
        }

        public LabDeviceResult Result {get;}
    }
}
