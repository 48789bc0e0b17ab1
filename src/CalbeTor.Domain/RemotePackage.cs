// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace CalbeTor.Domain
{
    public class RemotePackage
    {
        public string Name {get;set;}
        /// <summary>
        /// Version strings; synchronisation parses them as SemVersion and keeps only the reference
        /// major.
        /// </summary>
        public string[] Versions {get;set;}
    }

}
