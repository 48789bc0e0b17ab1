using System;
using System.Collections.Concurrent;
using CalbeTor.Communication.IPC.IO;
using CalbeTor.Communication.IPC.Objects;
using CalbeTor.Communication.IPC.Pipes;
using CalbeTor.Communication.Serialization;
using CalbeTor.Package.Observables;

namespace CalbeTor.Communication.GenericService
{
    /// <summary>
    /// The client of a GenericService pipe: requests a route with an argument and gets the reply's
    /// JSON; broadcasts go to OnBroadcastMessage.
    /// </summary>
    public class GenericServiceClient<TEvent> : Provider<TEvent>
    {
        private readonly string _pipeName;
        /// <summary>
        /// Reply callbacks keyed by request ID; an entry is removed when its reply arrives, its
        /// write fails or the pipe closes.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action<string>> _pending = new ConcurrentDictionary<string, Action<string>>();
        private PipeConnection<GenericMessage, GenericMessage> _connection;

        public NewtonSerializer Serializer { get; } = new NewtonSerializer();

        public bool IsConnected => _connection?.IsConnected ?? false;

        public GenericServiceClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        /// <summary>
        /// False when the pipe could not be reached within the timeout.
        /// </summary>
        public bool Connect(int timeoutMs)
        {
            if (IsConnected)
                return true;
            try
            {
                var connection = PipeClient.Connect<GenericMessage, GenericMessage>(_pipeName, timeoutMs);
                // Handlers are attached before Open so that no message is read before they are in
                // place.
                connection.ReceiveMessage += OnMessage;
                connection.Disconnected += c =>
                {
                    // Pending replies are dropped on disconnect, and their callbacks never run.
                    _pending.Clear();
                    OnDisconnected(c);
                };
                // Set before Open so that IsConnected and SendData see the connection as soon as
                // reading starts.
                _connection = connection;
                connection.Open();
                return true;
            }
            catch (Exception)
            {
                // Any failure, a timeout included, is reported as false.
                return false;
            }
        }

        /// <summary>
        /// False when not connected or the request could not be written; onReply gets the reply's
        /// JSON on the reading thread.
        /// </summary>
        public bool SendData(string route, object arg, Action<string> onReply)
        {
            var connection = _connection;
            if (connection == null || !connection.IsConnected)
                return false;

            // A fresh ID per request lets replies be matched even when they arrive out of order.
            var id = Guid.NewGuid().ToString();
            // Registered before writing so that a fast reply already finds its callback.
            _pending[id] = onReply;
            try
            {
                connection.PushMessage(new GenericMessage
                {
                    RequestId = id,
                    Signature = route,
                    MessageType = arg?.GetType().AssemblyQualifiedName,
                    SerializedData = arg == null ? null : Serializer.Serialize(arg),
                });
                return true;
            }
            catch (Exception)
            {
                // A failed write leaves no callback waiting.
                _pending.TryRemove(id, out _);
                return false;
            }
        }

        public bool Get<T>(Action<T> onResult, string route)
        {
            // The reply's JSON is turned into T on the reading thread.
            return SendData(route, null, x => onResult(Serializer.Deserialize<T>(x)));
        }

        protected virtual void OnBroadcastMessage(string signature, GenericMessage data)
        {
        }

        protected virtual void OnDisconnected(PipeConnection<GenericMessage, GenericMessage> connection)
        {
        }

        private void OnMessage(PipeConnection<GenericMessage, GenericMessage> connection, GenericMessage message)
        {
            // A reply whose ID is not pending is ignored; only messages without an ID are
            // broadcasts.
            if (message.RequestId != null && _pending.TryRemove(message.RequestId, out var onReply))
                onReply(message.SerializedData);
            else if (message.RequestId == null)
                OnBroadcastMessage(message.Signature, message);
        }
    }
}
