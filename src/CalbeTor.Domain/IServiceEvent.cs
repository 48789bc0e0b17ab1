namespace CalbeTor.Domain
{
    /// <summary>
    /// An event of the running service, broadcast to management clients.
    /// </summary>
    public interface IServiceEvent
    {
    }
}
