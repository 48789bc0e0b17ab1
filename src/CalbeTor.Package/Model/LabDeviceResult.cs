using System;
using System.Collections.Generic;

namespace CalbeTor.Package
{
    /// <summary>
    /// A result a device package sends back for an order (Header.OrderID), handed to every
    /// provider.
    /// </summary>
    [Serializable]
    public class LabDeviceResult
    {
        public DeviceHeader Header { get; set; }
        public ResultState State { get; set; }
        public string SampleNo { get; set; }
        public DateTime? SampleRunAt { get; set; }
        public string OperatorId { get; set; }
        public Veterinarian Vet { get; set; }
        public Owner PatientOwner { get; set; }
        public Patient Patient { get; set; }
        public string Comment { get; set; }
        public InstrumentInformation Instrument { get; set; }
        public InstrumentResult[] Results { get; set; }
        public string[] Attachments { get; set; }
        public Dictionary<string, string> ExtendedValues { get; set; }
        public ErrorInformation Error { get; set; }
    }

    /// <summary>
    /// Final is 0, so a result whose State is never set counts as Final.
    /// </summary>
    public enum ResultState
    {
        Final,
        Failed,
    }

    [Serializable]
    public class InstrumentInformation
    {
        public string Name { get; set; }
        public string ProtocolName { get; set; }
        public string SerialNo { get; set; }
    }

    [Serializable]
    public class InstrumentResult
    {
        public string Parameter { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string AbnormalFlag { get; set; }
        public Range ReferenceRange { get; set; }
        public Range CriticalRange { get; set; }
        public string Comment { get; set; }
    }

    [Serializable]
    public class Range
    {
        /// <summary>
        /// Bounds are kept as the strings the device sent and are never parsed here.
        /// </summary>
        public string High { get; set; }
        public string Low { get; set; }

        /// <summary>
        /// Both builders take high before low and build identical Range objects.
        /// </summary>
        public static Range BuildRef(string high, string low) => new Range { High = high, Low = low };

        public static Range BuildCrit(string high, string low) => new Range { High = high, Low = low };
    }

    [Serializable]
    public class ErrorInformation
    {
        public int ErrorCode { get; set; }
        public string ErrorMessage { get; set; }
    }
}
