/*
 * Implements ILogger by discarding every call; PackageInstance falls back to it when no log
 * factory is given, so its logging needs no null checks.
 */
using System;

namespace CalbeTor.Domain.Internal
{
    internal class NoOpLogger : ILogger
    {
        public void Error(string message, params object[] values)
        {
        }

        public void Error(Exception ex, string message, params object[] values)
        {
        }

        public void Info(string message, params object[] values)
        {
        }

        public void Warn(string message, params object[] values)
        {
        }
    }
}
