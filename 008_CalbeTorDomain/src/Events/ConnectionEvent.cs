namespace CalbeTor.Domain.Events
{
    public class ConnectionEvent : InstanceEvent
    {
        public ConnectionEvent(string instanceName, bool connected)
            :base(instanceName)
        {
            this.Connected = connected;
        }

        public bool Connected {get;}
    }
}
