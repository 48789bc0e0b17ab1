/*
 * Implements the logger interface with every Error, Info and Warn overload discarding its message
 * and values, for code that needs a logger but should produce no output.
 */
namespace CalbeTor.Domain.Infrastructure.Logging
{
    using System;

    internal class NoOpLogger : ILogger
    {
        public void Error(string message, params object[] values)
        {
            // Do nothing
        }

        public void Error(Exception ex, string message, params object[] values)
        {
            // Do nothing
        }

        public void Info(string message, params object[] values)
        {
            // Do nothing
        }

        public void Warn(string message, params object[] values)
        {
            // Do nothing
        }
    }
}
