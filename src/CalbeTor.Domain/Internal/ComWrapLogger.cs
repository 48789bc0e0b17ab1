/*
 * Adapts the domain ILogger to the communication layer's IComLogger: the constructor creates one
 * logger named ComLogger from the factory, and each of the four methods hands its message, values
 * and exception on unchanged, so communication log lines appear under that name.
 */
using System;
using CalbeTor.Communication;

namespace CalbeTor.Domain.Internal
{
    public class ComWrapLogger : IComLogger
    {
        private ILogger _logger;

        public ComWrapLogger(ILogFactory factory)
        {
            _logger = factory.Create("ComLogger");
        }

        public void Error(string message, params object[] values)
        {
            _logger.Error(message, values);
        }

        public void Error(Exception ex, string message, params object[] values)
        {
            _logger.Error(ex, message, values);
        }

        public void Info(string message, params object[] values)
        {
            _logger.Info(message, values);
        }

        public void Warn(string message, params object[] values)
        {
            _logger.Warn(message, values);
        }
    }
}
