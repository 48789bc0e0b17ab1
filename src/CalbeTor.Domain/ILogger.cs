/*
 * Logging contract with info, warn and error levels; callers pass message templates with named
 * placeholders plus values.
 */
using System;

namespace CalbeTor.Domain
{
    public interface ILogger
    {
        void Info(string message, params object[] values);
        void Warn(string message, params object[] values);
        void Error(string message, params object[] values);
        void Error(Exception ex, string message, params object[] values);
    }
}
