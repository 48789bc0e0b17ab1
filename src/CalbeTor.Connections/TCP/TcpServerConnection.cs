/*
 * TCP server link. Open starts a background thread that binds a TcpListener and accepts clients,
 * and each client gets its own thread that publishes every chunk it reads to this connection's
 * observers. Send writes the same bytes to every connected client. The client list serves as the
 * lock for binding, stopping and list changes. IsConnected only shows whether Close has been
 * called since Open, not whether anything is bound or connected.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CalbeTor.Connections.TCP
{
  public class TcpServerConnection : DeviceConnection
  {
    public string IPAddress { get; private set; }
    public int Port { get; set; }

    public int ConnectionCount
    {
      get { return _connectedClients.Count; }
    }

    public override bool IsConnected
    {
      get
      {
        return !_serverClosed;
      }
    }

    private TcpListener _listener;
    private Thread _listenThread;
    private bool _serverClosed;
    private List<TcpClient> _connectedClients = new List<TcpClient>();
    private Action _clientChangeNotifier;
    private const int BUFFER_SIZE = 10 * 1024;

    public TcpServerConnection(string ipAddress, int port)
    {
      IPAddress = ipAddress;
      Port = port;
    }

    public override void Close()
    {
      // The flag is set before anything is stopped. Threads that end because of the shutdown then
      // see it and return without reporting errors.
      _serverClosed = true;

      // Stopping unblocks AcceptTcpClient with an Interrupted SocketException, which ends
      // ListenForClients. Under the lock, a listener thread that has not bound yet sees the flag
      // and starts no listener.
      lock (_connectedClients)
      {
        if (_listener != null)
          _listener.Stop();
      }

      if (_listenThread != null)
      {
        // Warning: don't .Abort() the thread (listener)
        // because client thread might stop too early and the shutdown might be incomplete
        _listenThread.Join();

        _listenThread = null;
        _listener = null;
      }

      try
      {
        // Closing each client ends its reader thread; those threads skip RemoveConnection because
        // the list is cleared here. The lock keeps a disconnecting client from changing the list
        // while it is walked.
        lock (_connectedClients)
        {
          foreach (TcpClient client in _connectedClients)
          {
            client.CloseAndDispose();
          }

          _connectedClients.Clear();
        }
      }
      catch (Exception ex)
      {
        // Failures while closing clients are passed to observers and do not escape Close.
        base.OnError(ex);
      }
    }

    public override void Open()
    {
      // Close resets _listenThread and _listener, so a closed server can be opened again with a
      // fresh listener thread.
      _serverClosed = false;

      _listenThread = new Thread((p) => ListenForClients()) { IsBackground = true };
      _listenThread.Start();
    }

    public override void Send(byte[] data)
    {
      // The lock holds the list fixed during the writes. A write that throws leaves Send, and the
      // clients after it get nothing.
      lock (_connectedClients)
      {
        foreach (TcpClient client in _connectedClients)
        {
          NetworkStream stream = client.GetStream();
          if (stream.CanWrite)
          {
            stream.Write(data, 0, data.Length);
          }
        }
      }
    }

    public void RegisterForClientsChanged(Action action)
    {
      // One callback, replaced on each registration. It runs on a client's thread while the list
      // lock is held, and exceptions it throws are swallowed.
      _clientChangeNotifier = action;
    }

    protected override void OnDispose()
    {
      // Close runs only if the server is still open, so disposing after Close does not close
      // twice.
      if (!_serverClosed)
        Close();

      _clientChangeNotifier = null;
    }

    private void ListenForClients()
    {
      try
      {
        lock (_connectedClients)
        {
          if (_serverClosed)
            return;
          this._listener = new TcpListener(System.Net.IPAddress.Parse(IPAddress), Port);
          this._listener.Start();
        }

        while (true)
        {
          // Client threads are created without IsBackground, so unlike the listener thread they
          // are foreground threads.
          TcpClient client = this._listener.AcceptTcpClient();
          Thread thread = new Thread(ListenForClientData);
          thread.Start(client);
        }
      }
      catch (SocketException ex)
      {
        if (ex.SocketErrorCode == SocketError.Interrupted)
          return;

        OnError(ex);
      }
      catch (Exception ex)
      {
        // avoid ObjectDisposedException handling
        if (_serverClosed)
          return;

        OnError(ex);
      }
    }

    private void ListenForClientData(object client)
    {
      TcpClient outerClient = null;

      try
      {
        outerClient = (TcpClient)client;

        byte[] bytes = new byte[BUFFER_SIZE];

        // The client is added before its first read, so it receives Send data and counts in
        // ConnectionCount as soon as its thread starts.
        AddConnection(outerClient);

        NetworkStream stream = outerClient.GetStream();
        while (true)
        {
          int length = 0;
          // A zero-length read means the client closed its side. The loop ends and the client
          // leaves the list.
          if ((length = stream.Read(bytes, 0, bytes.Length)) == 0)
            break;

          var data = new byte[length];
          Array.Copy(bytes, 0, data, 0, length);

          OnNext(data);
        }

        RemoveConnection(outerClient);
        stream?.Dispose();
      }
      catch (Exception ex)
      {
        // we already closed the socket
        if (_serverClosed)
          return;

        OnError(ex);
        // When a read fails while the server is open, observers get the exception, and the client
        // is removed and closed.
        RemoveConnection(outerClient);

        outerClient.CloseAndDispose();
      }
    }

    private void AddConnection(TcpClient client)
    {
      lock (_connectedClients)
      {
        _connectedClients.Add(client);

        try
        {
          _clientChangeNotifier?.Invoke();
        }
        catch
        { }
      }
    }

    private void RemoveConnection(TcpClient client)
    {
      lock (_connectedClients)
      {
        _connectedClients.Remove(client);

        try
        {
          _clientChangeNotifier?.Invoke();
        }
        catch
        { }
      }
    }
  }
}
