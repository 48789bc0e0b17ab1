/*
 * Wraps a SerialPort configured from a COM connection string. Each DataReceived burst is forwarded
 * to observers as one byte array, and each ErrorReceived as an exception named after the error
 * type. The port is created and its events are hooked in the constructor; Open only opens it, and
 * disposal unhooks and releases it.
 */
using System;
using System.IO.Ports;

namespace CalbeTor.Connections.RS232
{
  using System.Linq;

  public class RS232Connection : DeviceConnection, IDisposable
  {
    private SerialPort _port;

    public override bool IsConnected
    {
      get
      {
        return _port != null && _port.IsOpen;
      }
    }

    public RS232Connection(string connectionString)
    {
      var builder = new RS232ConnectionStringBuilder(connectionString);
      _port = new SerialPort(builder.PortName, builder.BaudRate, builder.Parity, builder.DataBits, builder.StopBits)
      {
        RtsEnable = builder.RTS,
        DtrEnable = builder.DTR
      };

      _port.DataReceived += port_DataReceived;
      _port.ErrorReceived += port_ErrorReceived;
    }

    public override void Open()
    {
      _port.Open();
    }

    public override void Close()
    {
      if (_port != null)
        _port.Close();
    }

    public override void Send(byte[] data)
    {
      if (_port == null)
        throw new NullReferenceException("port is null");

      _port.Write(data, 0, data.Length);
    }

    private void port_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      // BytesToRead is sampled once. If Read returns fewer bytes, only the bytes actually read are
      // published.
      var buffer = new byte[_port.BytesToRead];
      var read = _port.Read(buffer, 0, buffer.Length);

      base.OnNext(buffer.Take(read).ToArray());
    }

    private void port_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
    {
      base.OnError(new Exception(e.EventType.ToString()));
    }

    protected override void OnDispose()
    {
      if (_port != null)
      {
        if (_port.IsOpen)
          _port.Close();

        _port.DataReceived -= port_DataReceived;
        _port.ErrorReceived -= port_ErrorReceived;
        _port.Dispose();

        // After this, IsConnected is false, Close does nothing and Send throws
        // NullReferenceException.
        _port = null;
      }
    }
  }
}
