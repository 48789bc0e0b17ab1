/*
 * Started with the CalbeTorService it serves and stopped with Stop.
 */
namespace CalbeTor.Domain
{
    public interface IManagementServer
    {
        void Start(CalbeTorService service);
        void Stop();

    }
}
