/*
 * Turns a Uri query into a key/value dictionary, undoing only the %5C and %20 escapes, and looks
 * up keys with a fallback value.
 */
using System;
using System.Collections.Generic;

namespace CalbeTor.Connections
{
  public static class Extensions
  {
    public static Dictionary<string, string> DecodeQueryParams(this Uri self)
    {
      var p = new Dictionary<string, string>();

      var params_ = self.Query.TrimStart(new[] { '?' }).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries);
      foreach (var part in params_)
      {
        // Empty pieces are dropped, so "a=b=c" keeps "b" and a bare "a" maps to null. A repeated
        // key makes Add throw.
        var item = part.Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

        p.Add(item[0], UnEscape(item.Length > 1 ? item[1] : null));
      }

      return p;
    }

    public static string GetValueOrDefault(this Dictionary<string /* Key */, string /* Value */ > self, string key, string defaultValue)
    {
      if (self.ContainsKey(key))
        return self[key];

      return defaultValue;
    }

    private static string UnEscape(string value)
    {
      if (value == null)
        return null;

      value = value.Replace("%5C", "\\");
      value = value.Replace("%20", " ");

      return value;
    }
  }
}
