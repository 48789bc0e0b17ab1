/*
 * Serializable snapshot of one installed package instance, holding its identity, type, run state,
 * version, last failure message, device connection flags, settings flag, install directory and raw
 * image bytes.
 */
using CalbeTor.Package;
using System;

namespace CalbeTor.Domain
{
    [Serializable]
    public class InstalledPackageInformation
    {
        public string InstanceName { get; set; }
        public string PackageId { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public PackageTypes TypeOfPackage { get; set; }
        public PackageState State { get; set; }
        public string Version { get; set; }
        public string LastFailedStateMessage { get; set; }
        public bool HasDeviceConnection { get; set; }
        public bool DeviceConnected { get; set; }
        public bool HasSettings { get; set; }
        public string InstallDir { get; set; }
        public byte[] Image { get; set; }
    }
}
