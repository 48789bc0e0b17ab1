using System;

namespace CalbeTor.Connections.Lorberex
{
    /// <summary>
    /// A failure reported by the IVLS client, with the client's status code where it gave one.
    /// </summary>
    [Serializable]
    public class IVLSConnectionException : Exception
    {
        /// <summary>
        /// 0 when the exception was built from an inner exception, since only the code constructor
        /// sets it.
        /// </summary>
        public int ErrorCode { get; private set; }

        public IVLSConnectionException(string message, int errorCode) :
            base(message)
        {
            ErrorCode = errorCode;
        }

        public IVLSConnectionException(string message, Exception inner) :
            base(message, inner)
        {
        }

        protected IVLSConnectionException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) :
            base(info, context)
        {
            ErrorCode = info.GetInt32("ErrorCode");
        }

        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            // The key must match the one read back in the serialization constructor, or
            // deserializing throws because the value is missing.
            info.AddValue("ErrorCode", ErrorCode);
            base.GetObjectData(info, context);
        }
    }
}
