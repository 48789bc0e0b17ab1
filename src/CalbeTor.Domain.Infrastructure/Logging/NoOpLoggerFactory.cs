/*
 * Hands out a new discarding logger on each Create call, whether asked for by name or by type.
 */
namespace CalbeTor.Domain.Infrastructure.Logging
{
    public class NoOpLoggerFactory : ILogFactory
    {
        public ILogger Create(string name)
        {
            return new NoOpLogger();
        }

        public ILogger Create<T>()
        {
            return new NoOpLogger();
        }
    }
}
