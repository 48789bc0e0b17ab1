using System.Diagnostics;
using CalbeTor.Package.Logging;
using System.Linq;
using System.Reflection;
using System;

namespace CalbeTor.Package.Runtime
{
    //gets trace info from a sandbox
    public class TraceMarshaller : MarshalByRefObject, IDisposable
    {
        TraceMarshaller _proxy;
        DelegateTraceListener _listener;

        private Action<string> _onMessage;
        /// <summary>
        /// The parameterless constructor is what CreateInstanceAndUnwrap uses to build the
        /// sandbox-side instance.
        /// </summary>
        public TraceMarshaller()
        {
        }
        public TraceMarshaller(Action<string> onMessage)
        {
            _onMessage = onMessage;
        }

        public void StartListening(AppDomain domain)
        {
            var type = typeof(TraceMarshaller);
            var proxyTrace = (TraceMarshaller)domain.CreateInstanceAndUnwrap(
                type.Assembly.FullName,
                type.FullName);
            // Register runs on the sandbox instance, so the listener joins the sandbox's
            // Trace.Listeners and _proxy there refers back to this host instance. Here _proxy is
            // the sandbox instance, so Dispose removes that listener.
            proxyTrace.Register(this);
            _proxy = proxyTrace;
        }

        private void Register(TraceMarshaller proxyTrace)
        {
            _proxy = proxyTrace;
            _listener = new DelegateTraceListener(Write);
            Trace.Listeners.Add(_listener);
        }

        //executed on the proxy not the original.
        private void Write(string message)
        {
            // Crosses back to the host domain, where RemoteWrite calls the host's callback.
            _proxy.RemoteWrite(message);
        }

        private void RemoteWrite(string message)
        {
            if (_onMessage != null)
            {
                _onMessage(message);
            }
        }

        /// <summary>
        /// No lease, like the sandbox proxy: both ends live as long as the sandbox. With the default
        /// lease an instance that traces nothing for a few minutes loses its link to the host, and
        /// the lease timer runs inside the sandbox while it is unloaded.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                Trace.Listeners.Remove(_listener);
                _listener.Dispose();
                _listener = null;
            }
            if (_proxy != null)
            {
                // Cleared before the call, since the other end disposes this one in turn.
                var proxy = _proxy;
                _proxy = null;
                proxy.Dispose();
            }
        }
    }
}
