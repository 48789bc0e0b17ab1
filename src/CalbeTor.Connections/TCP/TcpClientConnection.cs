/*
 * TCP client link. Open connects a TcpClient and starts a background thread that publishes every
 * chunk read from the stream. When the poll interval is positive, Open also starts a timer that
 * checks whether the peer has closed. Either path reacts to a peer close by stopping the timer,
 * closing the socket and calling the registered state callback. Close removes the timer, the
 * thread and the client in that order, and disposal also drops the callback.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace CalbeTor.Connections.TCP
{
  public class TcpClientConnection : DeviceConnection, IChangeState
  {
    public string Host { get; private set; }

    public int Port { get; private set; }

    public long PollSocketInterval { get; private set; }

    public override bool IsConnected
    {
      get { return _socket?.Connected ?? false; }
    }

    private TcpClient _socket;
    private Thread _listenThread;
    private Timer _pollTimer;

    private Action _pollFailedCallback;

    private const int BUFFER_SIZE = 10 * 1024;

    public TcpClientConnection(string connectionString)
    {
      var builder = new TcpConnectionStringBuilder(connectionString);

      Host = builder.Host;
      Port = builder.Port;
      PollSocketInterval = builder.PollInterval;
    }

    public TcpClientConnection(string host, int port)
      : this(host, port, 1000)
    { }

    public TcpClientConnection(string host, int port, long pollSocketIntervalMs)
    {
      Host = host;
      Port = port;
      PollSocketInterval = pollSocketIntervalMs;
    }

    /// <summary>
    /// Disconnect from client
    /// </summary>
    public override void Close()
    {
      if (_pollTimer != null)
      {
        // Timer callbacks are disabled before disposal, so no new Poll is scheduled.
        _pollTimer.Change(Timeout.Infinite, Timeout.Infinite);
        _pollTimer.Dispose();
        _pollTimer = null;
      }

      if (_listenThread != null)
      {
        _listenThread.Abort();
        _listenThread = null;
      }

      if (_socket != null)
        _socket.CloseAndDispose();

      // Until Open is called again, IsConnected is false and Send throws on the null client.
      _socket = null;
    }

    /// <summary>
    /// Connects a new client with the given tcp/ip client socket
    /// Note: client subscribes to the connection not the other way
    /// </summary>
    public override void Open()
    {
      // The TcpClient constructor connects synchronously. If the connection fails, Open throws
      // before any thread or timer is started.
      _socket = new TcpClient(Host, Port);

      _listenThread = new Thread((s) => ListenForData()) { IsBackground = true };
      _listenThread.Start();

      if (PollSocketInterval > 0)
      {
        // The first poll comes 100 ms after Open, then one every PollSocketInterval ms. Zero or a
        // negative interval leaves the zero-length read as the only close detection.
        _pollTimer = new Timer(x => Poll(), null, 100, PollSocketInterval);
      }
    }

    public override void Send(byte[] data)
    {
      NetworkStream stream = _socket.GetStream();
      if (stream.CanWrite)
      {
        stream.Write(data, 0, data.Length);
      }
    }

    public void RegisterStateChangedCallback(Action action)
    {
      // Only one callback is kept; each registration replaces the previous one.
      _pollFailedCallback = action;
    }

    protected override void OnDispose()
    {
      base.OnDispose();

      Close();

      _pollFailedCallback = null;
    }

    private void ListenForData()
    {
      try
      {
        // Each read fills at most BUFFER_SIZE (10240) bytes. The bytes are copied into a new array
        // of exactly that length, so observers may keep the array while the buffer is reused.
        byte[] bytes = new byte[BUFFER_SIZE];
        NetworkStream stream = _socket.GetStream();

        while (true)
        {
          int length = 0;
          while ((length = stream.Read(bytes, 0, bytes.Length)) != 0)
          {
            var data = new byte[length];
            Array.Copy(bytes, 0, data, 0, length);

            base.OnNext(data);
          }

          // A zero-byte read means the peer closed the connection: it is reported as Poll does,
          // and the read loop ends.
          ReportPeerClosed();
          return;
        }
      }
      catch (ThreadAbortException) { /* Used for entire duration of connection thread */}
      catch (SocketException ex)
      {
        OnError(ex);
      }
      catch (IOException ex)
      {
        // An IOException with the COR_E_IO HResult ends the thread quietly. Any other HResult goes
        // to observers through OnError.
        const int COR_E_IO = unchecked((int)0x80131620);

        if (ex.HResult != COR_E_IO)
          OnError(ex);
      }
      catch (Exception ex)
      {
        OnError(ex);
      }
    }

    private void Poll()
    {
      try
      {
        // Poll(5000 µs, SelectRead) is true both for pending data and for a closed peer, and
        // Available being 0 separates the closed case. Exceptions, for example from a socket
        // disposed by Close, are swallowed.
        if (_socket != null && _socket.Connected && _socket.Client.Poll(5000, SelectMode.SelectRead) && (_socket.Available == 0))
        {
          ReportPeerClosed();
        }
      }
      catch
      { }
    }

    private void ReportPeerClosed()
    {
      // Called from the reader thread or the timer thread, and the callback runs on that same
      // thread.
      _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
      _socket.Client.Close();
      _pollFailedCallback?.Invoke();
    }
  }

  public static class TcpClientExtensions
  {
    public static void CloseAndDispose(this TcpClient self)
    {
      self.Close();
      self.Dispose();
    }
  }
}
