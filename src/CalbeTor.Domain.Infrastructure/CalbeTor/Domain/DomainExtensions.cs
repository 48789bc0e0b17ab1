/*
 * Overlays values from a JSON settings file onto an existing DomainSettings object in place. It
 * returns null when the file is missing, empty or applied, and returns the error message when
 * parsing fails.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics;

namespace CalbeTor.Domain
{
    public static class DomainExtensions
    {
        public static string Override(this DomainSettings self, string filepath)
        {
            filepath = DomainSettings.ResolveFilePath(filepath);
            if (!System.IO.File.Exists(filepath))
            {
                Trace.WriteLine("No Domain Settings found ("+filepath+")");
                return null;
            }
            var configFileContent = System.IO.File.ReadAllText(filepath);
            if (String.IsNullOrEmpty(configFileContent)) { return null; }
            try
            {
                // PopulateObject sets only the properties present in the JSON, so properties
                // absent from the file keep their current values.
                JsonConvert.PopulateObject(configFileContent, self);
                return null;
            }
            catch (Exception e)
            {
                return e.Message;
            }
            
        }

    }
}
