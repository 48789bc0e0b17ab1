using System.Text.RegularExpressions;

namespace CalbeTor.Connections.Internal
{
  public static class UrlParser
  {
    private static readonly Regex UrlMatcher = new Regex(@"(.*):\/\/([A-Za-z0-9\-\.]+):?([0-9]+)?(.*)");

    public class Match
    {
      public string Scheme { get; } // i.e. TCP, DB, COM etc...
      public string Host { get; }
      public int Port { get; }
      public string Path { get; }

      public Match(string scheme, string host, int port, string path)
      {
        this.Scheme = scheme;
        this.Host = host;
        this.Port = port;
        this.Path = path;
      }
    }

    public static Match Parse(string pattern)
    {
      var match = UrlMatcher.Match(pattern);

      if (!match.Success)
        return null;

      // -1 marks an absent port. Digits beyond the int range make int.Parse throw.
      int port = -1;
      if (match.Groups[3].Success)
        port = int.Parse(match.Groups[3].Value);

      return new Match(match.Groups[1].Value, match.Groups[2].Value, port, match.Groups[4].Value);
    }

    public static string SubstitutePort(string pattern, int port)
    {
      var match = UrlMatcher.Match(pattern);
      if (!match.Success)
        return pattern;

      var g = match.Groups[3];
      if (!g.Success)
        return pattern;

      return pattern.Remove(g.Index, g.Length).Insert(g.Index, port.ToString());
    }
  }
}
