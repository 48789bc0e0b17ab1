using System;
using System.Linq;
using CalbeTor.Communication.IPC.IO;
using CalbeTor.Communication.IPC.Pipes;

namespace CalbeTor.Communication
{
    /// <summary>
    /// The service's end of a package pipe. A package connects and first sends its instance name
    /// (LabDevicePackageHandler does); every later message reaches onData with that name.
    /// </summary>
    public class PackageServer
    {
        private readonly PipeServer<object, object> _server;
        private readonly Action<string, object> _onData;
        private readonly Action<Exception> _onError;

        public PackageServer(string pipeName, Action<string, object> onData, Action<Exception> onError)
        {
            _onData = onData;
            _onError = onError;
            _server = new PipeServer<object, object>(pipeName);
            _server.ClientMessage += OnClientMessage;
            _server.Error += ex => _onError?.Invoke(ex);
        }

        public void Start()
        {
            _server.Start();
        }

        public void Stop()
        {
            _server.Stop();
        }

        /// <summary>
        /// True when the connected instance of that name got the message.
        /// </summary>
        public bool Send(string instanceName, object message)
        {
            return SendTo(_server.Connections.Where(x => x.Name == instanceName), message);
        }

        /// <summary>
        /// Sends to every connected package; true when at least one got the message.
        /// </summary>
        public bool Send(object message)
        {
            return SendTo(_server.Connections.Where(x => x.Name != null), message);
        }

        private bool SendTo(System.Collections.Generic.IEnumerable<PipeConnection<object, object>> connections, object message)
        {
            var sent = false;
            foreach (var connection in connections)
            {
                try
                {
                    connection.PushMessage(message);
                    sent = true;
                }
                catch (Exception ex)
                {
                    _onError?.Invoke(ex);
                }
            }
            return sent;
        }

        private void OnClientMessage(PipeConnection<object, object> connection, object message)
        {
            if (connection.Name == null)
            {
                connection.Name = message as string;
                return;
            }
            _onData(connection.Name, message);
        }
    }
}
