using System;

namespace CalbeTor.Communication
{
    /// <summary>
    /// The logging the communication classes need; the host hands in its own.
    /// </summary>
    public interface IComLogger
    {
        void Error(string message, params object[] values);
        void Error(Exception ex, string message, params object[] values);
        void Info(string message, params object[] values);
        void Warn(string message, params object[] values);
    }
}
