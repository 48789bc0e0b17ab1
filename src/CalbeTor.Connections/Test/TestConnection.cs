using System;
using System.Collections.Generic;
using System.Linq;

namespace CalbeTor.Connections.Test
{
  public class TestConnection : DeviceConnection
  {
    private static readonly List<TestConnection> _instances = new List<TestConnection>();

    public string Name { get; }

    public override bool IsConnected
    {
      get
      {
        return _isOpen;
      }
    }

    public TestConnection(string name)
      : this(name, null)
    { }

    public TestConnection(string name, Action<byte[]> sendCallback)
    {
      Name = name;
      _sendCallback = sendCallback;
      lock (typeof(TestConnection))
      {
        _instances.Add(this);
      }
    }

    public void SetSendCallback(Action<byte[]> sendCallback)
    {
      _sendCallback = sendCallback;
    }

    public override void Close()
    {
      _isOpen = false;
    }

    public override void Open()
    {
      _isOpen = true;
    }

    public override void Send(byte[] data)
    {
      _sendCallback?.Invoke(data);
    }

    public static TestConnection FindInstance(string uriHost)
    {
      lock (typeof(TestConnection))
      {
        // If several instances share a name, the earliest one still registered is returned. The
        // result is null when no name matches.
        return _instances.FirstOrDefault(x => x.Name == uriHost);
      }
    }

    public void PushData(byte[] data)
    {
      OnNext(data);
    }

    public void PushError(Exception ex)
    {
      OnError(ex);
    }

    private bool _isOpen;
    private Action<byte[]> _sendCallback;

    protected override void OnDispose()
    {
      lock (typeof(TestConnection))
      {
        _sendCallback = null;
        _instances.Remove(this);
      }
    }
  }
}
