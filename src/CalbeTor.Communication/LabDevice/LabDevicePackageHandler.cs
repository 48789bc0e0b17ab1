using System;
using CalbeTor.Communication.IPC.IO;
using CalbeTor.Communication.IPC.Pipes;
using CalbeTor.Package.Observables;

namespace CalbeTor.Communication.LabDevice
{
    /// <summary>
    /// A package's end of the service's package pipe (CalbeTor.LabDevicePipe for device packages,
    /// CalbeTor.LabProviderPipe for provider packages). Connect names the instance and reports
    /// Package.Connected; messages from the service reach the subscribers.
    /// </summary>
    public class LabDevicePackageHandler : Provider<object>
    {
        public const string LabDevicePipe = "CalbeTor.LabDevicePipe";
        public const string LabProviderPipe = "CalbeTor.LabProviderPipe";

        private readonly string _instanceName;
        private readonly string _pipeName;
        private PipeConnection<object, object> _connection;

        public LabDevicePackageHandler(string instanceName, string pipeName = LabDevicePipe)
        {
            _instanceName = instanceName;
            _pipeName = pipeName;
        }

        public void Connect(int timeoutMs = 5000)
        {
            // On success, the returned connection is configured below before reading starts.
            var connection = PipeClient.Connect<object, object>(_pipeName, timeoutMs);
            connection.Name = _instanceName;
            // Messages from the service reach the subscribers on the reading thread.
            connection.ReceiveMessage += (c, message) => ProvideNext(message);
            connection.Error += (c, ex) => ProvideError(ex);
            connection.Open();
            // The instance name is the first message written on the pipe, before anything Send
            // writes.
            connection.PushMessage(_instanceName);
            // Set only after the name is written, so Send cannot write ahead of it.
            _connection = connection;
            Send(new EventMessage { EventID = "Package.Connected" });
        }

        public void Send(object message)
        {
            // Throws before Connect and after Disconnect.
            if (_connection == null)
                throw new InvalidOperationException("Not connected");
            _connection.PushMessage(message);
        }

        public void Disconnect()
        {
            _connection?.Close();
            _connection = null;
        }
    }
}
