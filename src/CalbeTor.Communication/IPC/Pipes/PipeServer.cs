using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Threading;
using CalbeTor.Communication.IPC.IO;

namespace CalbeTor.Communication.IPC.Pipes
{
    /// <summary>
    /// Accepts any number of clients on a named pipe, each as its own PipeConnection. The pipe
    /// security is applied where the platform has pipe ACLs.
    /// </summary>
    public class PipeServer<TRead, TWrite>
    {
        private readonly string _pipeName;
        private readonly PipeSecurity _security;
        /// <summary>
        /// Guarded by a lock, because the accept thread adds entries and each connection's reading
        /// thread removes its own.
        /// </summary>
        private readonly List<PipeConnection<TRead, TWrite>> _connections = new List<PipeConnection<TRead, TWrite>>();
        private Thread _acceptThread;
        private volatile bool _running;

        public event Action<PipeConnection<TRead, TWrite>, TRead> ClientMessage;
        public event Action<Exception> Error;

        public PipeServer(string pipeName, PipeSecurity security = null)
        {
            _pipeName = pipeName;
            _security = security;
        }

        public PipeConnection<TRead, TWrite>[] Connections
        {
            get
            {
                lock (_connections)
                {
                    // Returns a copy so that callers can iterate without holding the lock.
                    return _connections.ToArray();
                }
            }
        }

        public void Start()
        {
            _running = true;
            _acceptThread = new Thread(AcceptLoop) { IsBackground = true, Name = "PipeServer " + _pipeName };
            _acceptThread.Start();
        }

        public void Stop()
        {
            // A second call does nothing.
            if (!_running)
                return;
            _running = false;
            try
            {
                // Unblocks the pending WaitForConnection.
                using (var wake = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut))
                {
                    // Waits up to 1 s; a failed wake connection is ignored.
                    wake.Connect(1000);
                }
            }
            catch (Exception)
            {
            }
            // Waits at most 5 s for the accept loop before closing clients.
            _acceptThread?.Join(5000);
            // Closes a snapshot; each Close removes its connection through Disconnected.
            foreach (var connection in Connections)
                connection.Close();
        }

        private NamedPipeServerStream CreateStream()
        {
            // Where the platform has no pipe ACLs, this falls back to a pipe without security.
            if (_security != null)
            {
                try
                {
                    // Allowing the maximum number of instances lets a new server stream wait for a
                    // client while others are connected.
                    return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                        PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, _security);
                }
                catch (PlatformNotSupportedException)
                {
                }
            }
            return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        }

        private void AcceptLoop()
        {
            while (_running)
            {
                NamedPipeServerStream stream = null;
                try
                {
                    // A new stream for each client, since each connected stream becomes one
                    // connection.
                    stream = CreateStream();
                    stream.WaitForConnection();
                }
                catch (Exception ex)
                {
                    stream?.Dispose();
                    if (!_running)
                        return;
                    Error?.Invoke(ex);
                    // The pause keeps repeated failures from spinning the thread.
                    Thread.Sleep(500);
                    continue;
                }

                // The wake connection from Stop arrives here and is disposed instead of being
                // served.
                if (!_running)
                {
                    stream.Dispose();
                    return;
                }

                var connection = new PipeConnection<TRead, TWrite>(stream);
                connection.ReceiveMessage += (c, m) => ClientMessage?.Invoke(c, m);
                connection.Error += (c, e) => Error?.Invoke(e);
                // Handlers are attached before the connection is listed and opened, so none of its
                // events are missed.
                connection.Disconnected += c =>
                {
                    lock (_connections)
                    {
                        _connections.Remove(c);
                    }
                };
                lock (_connections)
                {
                    _connections.Add(connection);
                }
                connection.Open();
            }
        }
    }
}
