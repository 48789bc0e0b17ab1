/*
 * Serializable records: a package version with its id, SemVersion and PackageInfo metadata, and an
 * installed instance that adds its name and install folder.
 */
using System;
using CalbeTor.Package;
// ReSharper disable UnusedAutoPropertyAccessor.Global

namespace CalbeTor.Domain
{
    [Serializable]
    public class PackageEntity
    {
        public string PackageID { get; set; }
        public SemVersion Version { get; set; }
        public PackageInfo MetaInfo {get;set;}
    }

    [Serializable]
    public class InstanceEntity : PackageEntity
    {
        public string InstanceName { get; set; }
        public string InstallDir { get; set; }
    }
}
