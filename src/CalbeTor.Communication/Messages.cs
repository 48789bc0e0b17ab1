namespace CalbeTor.Communication
{
    /// <summary>
    /// An event a package reports, such as Device.Connected or Settings.Save (EventArgs holds the
    /// settings JSON).
    /// </summary>
    public class EventMessage
    {
        public string EventID { get; set; }
        public string EventArgs { get; set; }
    }

    /// <summary>
    /// An exception a package reports without stopping.
    /// </summary>
    public class PackageExceptionMessage
    {
        public string ExceptionType { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
    }

    /// <summary>
    /// Sent by a package that has to stop because of an error.
    /// </summary>
    public class StopPackageMessage
    {
        public string Error { get; set; }
    }
}
