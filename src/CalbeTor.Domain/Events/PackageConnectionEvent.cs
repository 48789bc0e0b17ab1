/*
 * Tags a package's connection change; the constructor only forwards both arguments to
 * ConnectionEvent.
 */
namespace CalbeTor.Domain.Events
{
    public class PackageConnectionEvent : ConnectionEvent
    {
        public PackageConnectionEvent(string instanceName, bool connected)
            : base(instanceName, connected)
        {
            // Do nothing
        }
    }
}
