/*
 * Serializable summary of one package: id, all version strings, package type, display name,
 * description and image bytes.
 */
using System;
using CalbeTor.Package;

namespace CalbeTor.Domain
{
    [Serializable]
    public class PackageInformation
    {
        public string PackageID { get; set; }

        public string[] Versions { get; set; }

        public PackageTypes TypeOfPackage { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }

        public byte[] Image { get; set; }
    }
}
