using System.IO.Pipes;
using CalbeTor.Communication.IPC.IO;

namespace CalbeTor.Communication.IPC.Pipes
{
    public static class PipeClient
    {
        /// <summary>
        /// Connects to a pipe on this machine; the connection is not reading until Open.
        /// </summary>
        public static PipeConnection<TRead, TWrite> Connect<TRead, TWrite>(string pipeName, int timeoutMs)
        {
            var stream = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                stream.Connect(timeoutMs);
            }
            catch
            {
                stream.Dispose();
                throw;
            }
            return new PipeConnection<TRead, TWrite>(stream);
        }
    }
}
