/*
 * Wraps one shared Serilog logger and derives a contextual child per request. Create(name)
 * attaches a Source property holding the name, and Create<T> uses ForContext<T>, which sets
 * SourceContext to T's full name.
 */
using Serilog;

namespace CalbeTor.Domain.Infrastructure.Logging
{

    public class SerilogFactory : ILogFactory
    {
        Serilog.ILogger _logger;

        public SerilogFactory(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public ILogger Create(string name)
        {
            return new Serilogger(_logger.ForContext("Source", name));
        }

        public ILogger Create<T>()
        {
            return new Serilogger(_logger.ForContext<T>());
        }
    }
}
