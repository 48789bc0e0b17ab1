using System;

namespace CalbeTor.Package
{
    /// <summary>
    /// An order a provider package sends to the device instance named in Header.TargetInstance.
    /// </summary>
    [Serializable]
    public class LabDeviceOrder
    {
        public DeviceHeader Header { get; set; }
        public DateTime OrderedAt { get; set; }
        public Patient Patient { get; set; }
        public Owner PatientOwner { get; set; }
        public Veterinarian Vet { get; set; }
        public string[] Services { get; set; }
    }

    /// <summary>
    /// Shared by orders and results. A result points back to its order through OrderID.
    /// </summary>
    [Serializable]
    public class DeviceHeader
    {
        public string OrderID { get; set; }
        /// <summary>
        /// Milliseconds since 1970-01-01 UTC (DateTime.ToEpoch).
        /// </summary>
        public long MessageCreated { get; set; }
        public string SourceInstance { get; set; }
        public string SourcePackageID { get; set; }
        public string TargetInstance { get; set; }
    }

    [Serializable]
    public class Patient
    {
        public string PatientID { get; set; }
        public string Name { get; set; }
        public AnimalGenders Gender { get; set; }
        public DateTime? Birth { get; set; }
        public decimal? WeightKg { get; set; }
    }

    public enum AnimalGenders
    {
        Unknown,
        Man,
        Woman,
    }

    [Serializable]
    public class Owner
    {
        public string OwnerID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    [Serializable]
    public class Veterinarian
    {
        public string VetID { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
    }

    public static class DateTimeExtensions
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToEpoch(this DateTime self)
        {
            // The value is converted to UTC first, and a DateTime of kind Unspecified is treated
            // as local. The cast drops fractional milliseconds. For example, 1970-01-01 00:00:01.9
            // UTC gives 1900, and 1970-01-02 00:00 UTC gives 86400000.
            return (long)(self.ToUniversalTime() - Epoch).TotalMilliseconds;
        }
    }
}
