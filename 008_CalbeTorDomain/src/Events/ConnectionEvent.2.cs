using System;

namespace CalbeTor.Domain.Events
{
    public abstract class ConnectionEvent
    {
        /// <summary>
        /// True for a connect, false for a disconnect.
        /// </summary>
        public bool HasConnected { get; internal set; }

        public string InstanceName { get; internal set; }

        protected ConnectionEvent(string instanceName, bool connected)
        {
            // A null name is rejected here, so every event carries a non-null name; an empty
            // string still passes.
            if(instanceName == null) { throw new ArgumentNullException("instanceName"); }

            this.InstanceName = instanceName;
            this.HasConnected = connected;
        }
    }
}
