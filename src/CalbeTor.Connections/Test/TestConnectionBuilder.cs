using System;

namespace CalbeTor.Connections.Test
{
  public class TestConnectionBuilder : DeviceConnectionBuilder
  {
    internal const string InterfaceName = "TEST";
    public override string Interface { get => InterfaceName; }

    public string Name { get; set; }

    public TestConnectionBuilder(string connectionString)
      : base(connectionString)
    { }

    public override string Build()
    {
      return $"{Interface}://{Name}";
    }

    public override DeviceConnection CreateConnection()
    {
      return new TestConnection(Name);
    }

    protected override void ParseConnection(string connectionString)
    {
      // An empty string gets a new GUID as its name.
      Name = Guid.NewGuid().ToString();

      if (string.IsNullOrEmpty(connectionString))
        return;

      var connectionUri = new Uri(connectionString);

      Name = connectionUri.Host;
    }
  }
}
