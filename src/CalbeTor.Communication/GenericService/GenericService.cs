using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using CalbeTor.Communication.IPC.IO;
using CalbeTor.Communication.IPC.Objects;
using CalbeTor.Communication.IPC.Pipes;
using CalbeTor.Communication.Serialization;

namespace CalbeTor.Communication.GenericService
{
    /// <summary>
    /// Serves the [PipeRoute] methods of TService on a named pipe: a request names a route, the
    /// method is called with the request's argument and its return value is the reply.
    /// </summary>
    public class GenericService<TService>
    {
        private readonly PipeServer<GenericMessage, GenericMessage> _server;
        private readonly NewtonSerializer _serializer;
        private readonly IComLogger _logger;
        private readonly Dictionary<string, MethodInfo> _routes;

        public GenericService(string pipeName, PipeSecurity pipeSecurity, NewtonSerializer serializer, IComLogger logger)
        {
            _serializer = serializer;
            _logger = logger;
            // The key is the attribute's name, or else the method's name. Two methods with the
            // same key make ToDictionary throw here, at construction.
            _routes = typeof(TService).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Select(m => new { Method = m, Route = m.GetCustomAttribute<PipeRouteAttribute>() })
                .Where(x => x.Route != null)
                .ToDictionary(x => x.Route.Name ?? x.Method.Name, x => x.Method);
            // Security may be null, and the server then creates pipes without it.
            _server = new PipeServer<GenericMessage, GenericMessage>(pipeName, pipeSecurity);
            _server.ClientMessage += OnRequest;
            _server.Error += ex => _logger?.Error(ex, "Pipe server error");
        }

        public void Start()
        {
            _server.Start();
        }

        public virtual void Stop()
        {
            _server.Stop();
        }

        /// <summary>
        /// Sends data to every connected client as a broadcast under the signature.
        /// </summary>
        public void SendAsGenericMessage(string signature, object data)
        {
            // Null data gives a null MessageType. The RequestId stays null, which is what marks
            // the message as a broadcast.
            var message = new GenericMessage
            {
                Signature = signature,
                MessageType = data?.GetType().AssemblyQualifiedName,
                SerializedData = _serializer.Serialize(data),
            };
            // Iterates over a snapshot of the connections; a client that fails to receive is
            // logged and skipped.
            foreach (var connection in _server.Connections)
            {
                try
                {
                    connection.PushMessage(message);
                }
                catch (Exception ex)
                {
                    _logger?.Warn("Broadcast {signature} failed: {message}", signature, ex.Message);
                }
            }
        }

        private void OnRequest(PipeConnection<GenericMessage, GenericMessage> connection, GenericMessage request)
        {
            // The reply carries the request's ID so the client can match it. A reply is always
            // sent, with null data for an unknown route or a failure.
            var reply = new GenericMessage { RequestId = request.RequestId, Signature = request.Signature };
            if (_routes.TryGetValue(request.Signature ?? "", out var method))
            {
                try
                {
                    var parameters = method.GetParameters();
                    // A route takes no parameter or one; a request with no data passes null to
                    // that parameter.
                    var args = parameters.Length == 0
                        ? new object[0]
                        : new[] { request.SerializedData == null ? null : _serializer.Deserialize(request.SerializedData, parameters[0].ParameterType) };
                    // The method is invoked on this object, so TService has to be this class or
                    // one it derives from.
                    var result = method.Invoke(this, args);
                    // Names the declared return type, not the runtime type of the result.
                    reply.MessageType = method.ReturnType.AssemblyQualifiedName;
                    reply.SerializedData = _serializer.Serialize(result);
                }
                catch (Exception ex)
                {
                    // Reflection wraps the method's own exception, so the inner exception is the
                    // one logged.
                    _logger?.Error(ex is TargetInvocationException ? ex.InnerException : ex, "Route {route} failed", request.Signature);
                }
            }
            else
            {
                _logger?.Warn("Unknown route {route}", request.Signature);
            }
            connection.PushMessage(reply);
        }
    }
}
