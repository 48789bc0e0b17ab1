/*
 * Abstract base for instance events that carry a connection flag: Connected is fixed at
 * construction, while HasConnected starts equal to it and stays settable inside the assembly.
 */
using System;

namespace CalbeTor.Domain.Events
{
    public abstract class ConnectionEvent : InstanceEvent
    {
        public bool HasConnected { get; internal set; }

        protected ConnectionEvent(string instanceName, bool connected)
            :base(instanceName)
        {
            if(instanceName == null) { throw new ArgumentNullException("instanceName"); }

            this.Connected = connected;
            this.HasConnected = connected;
        }

        public bool Connected {get;}
    }
}
