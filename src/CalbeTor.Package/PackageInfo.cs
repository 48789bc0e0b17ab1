using System;

namespace CalbeTor.Package
{
    [Serializable]
    public class PackageInfo
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public PackageTypes TypeOfPackage { get; set; }
        public byte[] PackageImage { get; set; }
        public bool HasDeviceConnection { get; set; }
        public bool HasSettings { get; set; }
        /// <summary>
        /// The settings JSON an instance starts with until settings are stored for it.
        /// </summary>
        public string DefaultSettings { get; set; }
    }

    public enum PackageTypes
    {
        LabDevice,
        LabProvider,
    }

    /// <summary>
    /// The settings every package with a device connection shares.
    /// </summary>
    [Serializable]
    public class PackageSettings
    {
        public string ConnectionString { get; set; }
    }

    public interface IJsonSerializer
    {
        string Serialize(object value);
        T Deserialize<T>(string json);
    }
}
