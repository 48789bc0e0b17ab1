using System;

namespace CalbeTor.Connections
{
    /// <summary>
    /// Without this attribute the exception cannot be serialized across app-domain or process
    /// boundaries.
    /// </summary>
    [Serializable]
    public class ConnectionUriException : Exception
    {
        /// <summary>
        /// Gets the connection URI associated with the exception
        /// </summary>
        public string ConnectionUri { get; private set; }

        /// <summary>
        /// Constructs a new instance of <see cref="ConnectionUriException"/>
        /// </summary>
        /// <param name="message">The message associated with the exception</param>
        /// <param name="connectionUri">The URI of the connection that the exception is for</param>
        public ConnectionUriException(string message, string connectionUri) :
            base(message)
        {
            ConnectionUri = connectionUri;
        }

        /// <summary>
        /// Constructs a new instance of <see cref="ConnectionUriException"/>
        /// </summary>
        /// <param name="message">The message associated with the exception</param>
        /// <param name="inner">The inner exception</param>
        public ConnectionUriException(string message, Exception inner) :
            base(message, inner)
        {
        }

        /// <summary>
        /// Constructs a new instance of <see cref="ConnectionUriException"/>
        /// </summary>
        /// <param name="info">The serialization info</param>
        /// <param name="context">The stream context</param>
        protected ConnectionUriException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            // The key must match the one written in GetObjectData; if only one side is renamed,
            // deserialization throws because the entry is missing.
            ConnectionUri = info.GetString("ConnectionUri");
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // ConnectionUri is null when the inner-exception constructor was used; the null is
            // stored and restored as null.
            info.AddValue("ConnectionUri", ConnectionUri);

            base.GetObjectData(info, context);
        }
    }
}
