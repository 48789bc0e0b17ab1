using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using CalbeTor.Connections.Internal;

namespace CalbeTor.Connections.RS232
{
  public class RS232ConnectionStringBuilder : DeviceConnectionBuilder
  {
    private DefaultValues _defaultValues;

    public override string Interface { get => "COM"; }

    public string PortName { get; set; }

    public int BaudRate { get; set; }

    public StopBits StopBits { get; set; }

    public Parity Parity { get; set; }

    public int DataBits { get; set; }

    public Handshake Handshake { get; set; }

    public bool DTR { get; set; }

    public bool RTS { get; set; }

    public RS232ConnectionStringBuilder(string connectionString)
      : this()
    {
      ParseConnectionString(connectionString);
    }

    /// <summary>
    /// The SerialPort values are recorded in _defaultValues here. The string constructor parses
    /// only after this, so any parsed setting that differs from them counts as a change in Build.
    /// </summary>
    public RS232ConnectionStringBuilder()
    {
      using (var port = new SerialPort())
      {
        BaudRate = port.BaudRate;
        DTR = port.DtrEnable;
        RTS = port.RtsEnable;
        StopBits = port.StopBits;
        DataBits = port.DataBits;
        Parity = port.Parity;
        Handshake = port.Handshake;
      }

      _defaultValues = new DefaultValues();
      _defaultValues.Add(() => BaudRate);
      _defaultValues.Add(() => DTR);
      _defaultValues.Add(() => RTS);
      _defaultValues.Add(() => DataBits);
      _defaultValues.Add(() => StopBits);
      _defaultValues.Add(() => Parity);
      _defaultValues.Add(() => Handshake);
    }

    public override string Build()
    {
      return this.BuildConnectionUri();
    }

    protected override void ParseConnection(string connectionString)
    {
      this.ParseConnectionString(connectionString);
    }

    private void ParseConnectionString(string connectionUri)
    {
      // An empty string keeps every SerialPort default.
      if (string.IsNullOrEmpty(connectionUri))
        return;

      var match = UrlParser.Parse(connectionUri);
      if (match == null)
        throw new ConnectionUriException("Invalid ConnectionUri", connectionUri);

      if (match.Scheme.ToUpper() != "COM")
        throw new ConnectionUriException("Scheme is not for COM port", connectionUri);

      // The host, upper-cased, is the port name, and the URI port is the baud rate. Zero or an
      // absent port keeps the current rate.
      this.PortName = match.Host.ToUpper();
      if (match.Port > 0)
        this.BaudRate = match.Port;

      // Baud rates such as 115200 are beyond the 0-65535 range that Uri accepts for a port. The
      // digits are therefore swapped for 80 before Uri is used, and Uri only reads the query.
      var values = new Uri(UrlParser.SubstitutePort(connectionUri, 80)).DecodeQueryParams();
      if (values.Count > 0)
      {
        // Keys match case-sensitively in lower case, and dtr and rts are true only for "1". Enum
        // values accept the names or numbers that Build writes, and unparsable values are ignored.
        if (values.ContainsKey("dtr"))
          this.DTR = values["dtr"] == "1";

        if (values.ContainsKey("rts"))
          this.RTS = values["rts"] == "1";

        if (values.ContainsKey("stopbits") && Enum.TryParse(values["stopbits"], out StopBits stopBits))
            this.StopBits = stopBits;

          if (values.ContainsKey("parity") && Enum.TryParse(values["parity"], out Parity parity))
            this.Parity = parity;

          if (values.ContainsKey("databits") && int.TryParse(values["databits"], out int databits))
            this.DataBits = databits;

          if (values.ContainsKey("flow") && Enum.TryParse(values["flow"], out Handshake flow))
            this.Handshake = flow;
      }
    }

    private string BuildConnectionUri()
    {
      var builder = new StringBuilder("COM://" + this.PortName);

      if (!_defaultValues.HasDefaultValue(() => BaudRate))
        builder.Append($":{this.BaudRate}");

      var options = new List<string>();
      if (!_defaultValues.HasDefaultValue(() => StopBits))
        options.Add($"stopbits={(int)this.StopBits}");

      if (!_defaultValues.HasDefaultValue(() => Parity))
        options.Add($"parity={this.Parity}");

      if (!_defaultValues.HasDefaultValue(() => DataBits))
        options.Add($"databits={this.DataBits}");

      if (!_defaultValues.HasDefaultValue(() => Handshake))
        options.Add($"flow={(int)this.Handshake}");

      if (!_defaultValues.HasDefaultValue(() => DTR))
        options.Add($"dtr={(this.DTR ? 1 : 0)}");

      if (!_defaultValues.HasDefaultValue(() => RTS))
        options.Add($"rts={(this.RTS ? 1 : 0)}");

      if (options.Count > 0)
        builder.Append("?" + string.Join("&", options));

      return builder.ToString();
    }

    public override DeviceConnection CreateConnection()
    {
      // The settings travel as text: this string is parsed again by a new builder inside
      // RS232Connection.
      return new RS232Connection(this.BuildConnectionUri());
    }
  }
}
