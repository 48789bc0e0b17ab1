/*
 * Pairs an instance name, fixed at construction, with an arbitrary payload that stays settable
 * afterward.
 */
using System;

namespace CalbeTor.Domain
{
    public class PackageQueueItem
    {
        public string InstanceName { get; private set; }
        public Object Data { get; set; }
        public PackageQueueItem(string instanceName, object data)
        {
            InstanceName = instanceName;
            Data = data;
        }
    }
}
