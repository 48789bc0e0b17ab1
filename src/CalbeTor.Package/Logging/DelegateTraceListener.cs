using System;
using System.Diagnostics;

namespace CalbeTor.Package.Logging
{
    /// <summary>
    /// Hands every trace message to a delegate.
    /// </summary>
    public class DelegateTraceListener : TraceListener
    {
        private readonly Action<string> _onMessage;

        public DelegateTraceListener(Action<string> onMessage)
        {
            _onMessage = onMessage;
        }

        /// <summary>
        /// Write and WriteLine both pass the message on unchanged. No newline is added, so the
        /// delegate cannot tell the two apart.
        /// </summary>
        public override void Write(string message)
        {
            _onMessage(message);
        }

        public override void WriteLine(string message)
        {
            _onMessage(message);
        }
    }
}
