using System;
using System.Text;

namespace CalbeTor.Connections.TCP
{
  public class TcpServerConnectionStringBuilder : DeviceConnectionBuilder
  {
    internal const string InterfaceName = "TCP.Server";
    public override string Interface { get => InterfaceName; }

    public string IPAddress { get; set; }

    public int Port { get; set; }

    public TcpServerConnectionStringBuilder()
      :this ("127.0.0.1", 0)
    { }

    public TcpServerConnectionStringBuilder(string connectionString)
      : base(connectionString)
    { }

    public TcpServerConnectionStringBuilder(string ipAddress, int port)
    {
      IPAddress = ipAddress;
      Port = port;
    }

    public override string Build()
    {
      var builder = new StringBuilder($"{Interface}://{IPAddress}:{Port}");
      return builder.ToString();
    }

    public override DeviceConnection CreateConnection()
    {
      return new TcpServerConnection(IPAddress, Port);
    }

    protected override void ParseConnection(string connectionString)
    {
      // Reset first so a reused builder carries nothing over from an earlier string.
      IPAddress = _default.IPAddress;
      Port = _default.Port;

      if (string.IsNullOrEmpty(connectionString))
        return;

      var uri = new Uri(connectionString);
      if (uri.Scheme.ToUpper() != Interface.ToUpper())
        throw new ConnectionUriException($"Scheme is not for {Interface}", connectionString);

      // Host names such as localhost fail here. Only numeric addresses pass, and they are stored
      // in IPAddress.ToString form.
      if (!System.Net.IPAddress.TryParse(uri.Host, out System.Net.IPAddress ipAddress))
        throw new ConnectionUriException($"'{uri.Host}' is not a valid IPv4 address ", connectionString);

      IPAddress = ipAddress.ToString();
      // Without a port in the string Uri gives -1, and the default stays.
      if (uri.Port >= 0)
        Port = uri.Port;
    }

    private static readonly TcpServerConnectionStringBuilder _default = new TcpServerConnectionStringBuilder("127.0.0.1", 0);
  }
}
