using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace CalbeTor.Communication.IPC.IO
{
    /// <summary>
    /// One end of a connected pipe. Messages travel as length-prefixed JSON that names the runtime
    /// type of each object, so an object read back has the type it was written with. Reading runs on
    /// its own thread; Disconnected is raised once, when the pipe closes from either side.
    /// </summary>
    public class PipeConnection<TRead, TWrite>
    {
        /// <summary>
        /// Auto writes a type name wherever the runtime type differs from the declared one, so both
        /// ends must be able to load the same types.
        /// </summary>
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto };

        private readonly PipeStream _stream;
        private readonly object _writeLock = new object();
        private int _closed;

        /// <summary>
        /// The name the other end gave itself, if any.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// False after Close even when the stream still reports being connected.
        /// </summary>
        public bool IsConnected => _closed == 0 && _stream.IsConnected;

        public event Action<PipeConnection<TRead, TWrite>, TRead> ReceiveMessage;
        public event Action<PipeConnection<TRead, TWrite>> Disconnected;
        public event Action<PipeConnection<TRead, TWrite>, Exception> Error;

        public PipeConnection(PipeStream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// Reading starts here, so handlers must be attached before Open.
        /// </summary>
        public void Open()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "PipeConnection " + Name }.Start();
        }

        public void PushMessage(TWrite message)
        {
            // Serializing against TWrite makes Auto record the runtime type whenever TWrite is
            // object or a base type.
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, typeof(TWrite), Settings));
            // The lock keeps each length prefix next to its body when several threads write.
            lock (_writeLock)
            {
                // The prefix is 4 bytes in BitConverter's machine byte order: a 300-byte body is
                // written as 2C 01 00 00 on a little-endian machine.
                _stream.Write(BitConverter.GetBytes(data.Length), 0, 4);
                _stream.Write(data, 0, data.Length);
                _stream.Flush();
            }
        }

        public void Close()
        {
            // Close runs once, whether the read loop ends or a caller closes first.
            if (Interlocked.Exchange(ref _closed, 1) != 0)
                return;
            try
            {
                _stream.Dispose();
            }
            catch (Exception)
            {
            }
            Disconnected?.Invoke(this);
        }

        private void ReadLoop()
        {
            try
            {
                var header = new byte[4];
                while (ReadExactly(header))
                {
                    var data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadExactly(data))
                        break;
                    var message = (TRead)JsonConvert.DeserializeObject(Encoding.UTF8.GetString(data), typeof(TRead), Settings);
                    try
                    {
                        // A handler failure is reported through Error, and reading goes on.
                        ReceiveMessage?.Invoke(this, message);
                    }
                    catch (Exception ex)
                    {
                        Error?.Invoke(this, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors after Close come from the disposed stream and are not reported.
                if (_closed == 0)
                    Error?.Invoke(this, ex);
            }
            Close();
        }

        private bool ReadExactly(byte[] buffer)
        {
            var read = 0;
            while (read < buffer.Length)
            {
                var n = _stream.Read(buffer, read, buffer.Length - read);
                // Reading 0 bytes means the other end closed the pipe.
                if (n == 0)
                    return false;
                read += n;
            }
            return true;
        }
    }
}
