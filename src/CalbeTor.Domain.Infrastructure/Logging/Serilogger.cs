/*
 * Adapts the application's logger interface onto a Serilog logger, mapping Error, Info and Warn
 * onto Serilog's Error, Information and Warning.
 */
using Serilog;

namespace CalbeTor.Domain.Infrastructure.Logging
{
    using System;

    public class Serilogger : ILogger
    {
        Serilog.ILogger _logger;

        public Serilogger(Serilog.ILogger logger)
        {
            _logger = logger;
        }

        public void Error(string message, params object[] values)
        {
            // Values bind to message-template placeholders by position, so in the service's "error
            // code: {code}" message the error value becomes the Serilog property code.
            _logger.Error(message, values);
        }

        public void Error(Exception ex, string message, params object[] values)
        {
            _logger.Error(ex, message, values);
        }

        public void Info(string message, params object[] values)
        {
            _logger.Information(message, values);
        }

        public void Warn(string message, params object[] values)
        {
            _logger.Warning(message, values);
        }
    }
}
