namespace CalbeTor.Communication.IPC.Objects
{
    /// <summary>
    /// A request, reply or broadcast on a GenericService pipe. A reply carries its request's
    /// RequestId; a broadcast has none.
    /// </summary>
    public class GenericMessage
    {
        public string RequestId { get; set; }
        public string Signature { get; set; }
        /// <summary>
        /// The assembly-qualified name of the serialized value's type (as Type.GetType reads it).
        /// </summary>
        public string MessageType { get; set; }
        public string SerializedData { get; set; }
    }
}
