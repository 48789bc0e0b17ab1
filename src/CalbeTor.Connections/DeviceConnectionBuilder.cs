/*
 * Base for builders that turn a connection URI into settings, write the settings back with Build
 * and create the matching connection. The static Parse picks a builder by scheme, ignoring case:
 * COM, TCP, TCP.Server, DIR and TEST come first, then any builders the caller passes in.
 */
using CalbeTor.Connections.Directory;
using CalbeTor.Connections.RS232;
using CalbeTor.Connections.TCP;
using System;

namespace CalbeTor.Connections
{
  public abstract class DeviceConnectionBuilder
  {
    public abstract string Interface { get; }

    public abstract DeviceConnection CreateConnection();
    
    protected abstract void ParseConnection(string connectionString);

    public abstract string Build();

    protected DeviceConnectionBuilder() { }

    /// <summary>
    /// ParseConnection is called from the base constructor, so it runs before the subclass
    /// constructor body. That body must not overwrite the parsed properties.
    /// </summary>
    public DeviceConnectionBuilder(string connectionString)
    {
      ParseConnection(connectionString);
    }

    public static DeviceConnectionBuilder Parse(string connectionUri, params DeviceConnectionBuilder[] builders)
    {
      if (string.IsNullOrEmpty(connectionUri))
        throw new ConnectionUriException("Connection uri cannot be null or empty", string.Empty);

      try
      {
        // The COM prefix is tested on the raw text before new Uri is called.
        if (connectionUri.ToUpper().StartsWith("COM:"))
          return new RS232ConnectionStringBuilder(connectionUri);

        var uri = new Uri(connectionUri);

        var scheme = uri.Scheme.ToUpper();
        if (scheme == "TCP".ToUpper())
          return new TcpConnectionStringBuilder(connectionUri);

        if (scheme == "TCP.Server".ToUpper())
          return new TcpServerConnectionStringBuilder(connectionUri);

        if (scheme == "DIR".ToUpper())
          return new DirectoryPollConnectionBuilder(connectionUri);

        if (uri.Scheme.ToUpper() == "TEST".ToUpper())
          return new Test.TestConnectionBuilder(connectionUri);

        // Caller builders are tried in order. The first whose Interface equals the scheme,
        // ignoring case, is filled in place and returned, so the caller's own instance is changed.
        foreach (var builder in builders)
        {
          if (string.Compare(builder.Interface, uri.Scheme, true) == 0)
          {
            builder.ParseConnection(connectionUri);
            return builder;
          }
        }

        throw new ConnectionUriException($"Uri scheme '{uri.Scheme}' is not supported as connection", connectionUri);
      }
      catch (ConnectionUriException)
      {
        throw;
      }
      catch (Exception ex)
      {
        throw new ConnectionUriException("Invalid connection Uri", ex);
      }
    }
  }
}
