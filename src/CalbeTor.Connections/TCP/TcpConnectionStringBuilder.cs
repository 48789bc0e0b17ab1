using System;
using System.Collections.Generic;
using System.Text;

namespace CalbeTor.Connections.TCP
{
  public class TcpConnectionStringBuilder : DeviceConnectionBuilder
  {
    internal const string InterfaceName = "TCP";
    public override string Interface { get => InterfaceName; }

    private static readonly TcpConnectionStringBuilder _defaultValues = new TcpConnectionStringBuilder("localhost", 0, 1000);

    public string Host { get; set; }
    public int Port { get; set; }

    public long PollInterval { get; set; }

    public TcpConnectionStringBuilder(string connectionString)
      : base(connectionString)
    { }

    public TcpConnectionStringBuilder()
      : this($"TCP://{_defaultValues.Host}")
    { }

    public TcpConnectionStringBuilder(string hostName, int port, long pollInterval)
    {
      Host = hostName;
      Port = port;
      PollInterval = pollInterval;
    }

    public override string Build()
    {
      var builder = new StringBuilder($"{Interface}://{Host}:{Port}");
      var options = new List<string>();

      if (_defaultValues.PollInterval != PollInterval)
        options.Add($"poll={(int)PollInterval}");

      if(options.Count > 0)
        builder.Append("?" + string.Join("&", options));

      return builder.ToString();
    }

    public override DeviceConnection CreateConnection()
    {
      return new TcpClientConnection(Host, Port, PollInterval);
    }

    protected override void ParseConnection(string connectionString)
    {
      // Values are reset to the defaults first, so a builder reused by Parse keeps nothing from an
      // earlier string.
      Host = _defaultValues.Host;
      Port = _defaultValues.Port;
      PollInterval = _defaultValues.PollInterval;

      if (string.IsNullOrEmpty(connectionString))
        return;

      var uri = new Uri(connectionString);
      if (uri.Scheme.ToUpper() != Interface.ToUpper())
        throw new ConnectionUriException($"Scheme is not for TCP", connectionString);

      Host = uri.Host;
      // Without a port in the string Uri gives -1 for the TCP scheme, and the default stays.
      if (uri.Port >= 0)
        Port = uri.Port;

      var query = uri.DecodeQueryParams();

      if (query.Count > 0)
      {
        // A poll value that does not parse keeps 1000.
        if (query.ContainsKey("poll") && long.TryParse(query["poll"], out long pollInterval))
          PollInterval = pollInterval;
      }

    }
  }
}
