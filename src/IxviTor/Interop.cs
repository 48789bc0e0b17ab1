// COM declarations of the analyser client OCX, written from the callers in this folder and in
// AxIxviTor only. The event interface's GUID is the one _DIDEXXClientEvents_EventProvider.Init
// builds; the dispatch ids of the client's properties are the ones AxLORBEREXClient declares.
namespace IxviTor {
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The client control's dispatch interface, as AxLORBEREXClient drives it.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DIDEXXClient {
        [DispId(3)] string GroupAddress { get; set; }
        [DispId(4)] int GroupPort { get; set; }
        [DispId(5)] int ServerPort { get; set; }
        [DispId(6)] int HailingInterval { get; set; }
        [DispId(7)] bool Started { get; set; }
        [DispId(8)] bool Hailing { get; set; }
        [DispId(13)] bool UsingHailingServer { get; set; }
        [DispId(15)] int AckTimeout { get; set; }
        [DispId(16)] int HealthCheckInterval { get; set; }
        [DispId(17)] int VendorId { get; set; }
        [DispId(18)] int FilePort { get; set; }
        [DispId(19)] string FileDirectory { get; set; }
        void AboutBox();
        short Start(string clientId, string connectionName);
        string GetLastErrorMessage();
        string Register();
        short Unregister(string clientId);
        short SendData(string xml);
        object GetApplications();
        short Stop();
    }

    /// <summary>
    /// The outgoing event interface the control sources.
    /// </summary>
    [Guid("fda8ae28-cc9d-43ec-987c-1bc5d1d772b2")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _DIDEXXClientEvents {
        [DispId(1)] void ErrorOccured(short number, string description);
        [DispId(2)] void MessageReceived(string message);
        [DispId(3)] void FileReceived(string filePath);
    }

    public delegate void _DIDEXXClientEvents_ErrorOccuredEventHandler(short number, string description);
    public delegate void _DIDEXXClientEvents_MessageReceivedEventHandler(string message);
    public delegate void _DIDEXXClientEvents_FileReceivedEventHandler(string filePath);

    /// <summary>
    /// The .NET events of the control, served by _DIDEXXClientEvents_EventProvider.
    /// </summary>
    [ComVisible(false)]
    [ComEventInterface(typeof(_DIDEXXClientEvents), typeof(_DIDEXXClientEvents_EventProvider))]
    public interface _DIDEXXClientEvents_Event {
        event _DIDEXXClientEvents_ErrorOccuredEventHandler ErrorOccured;
        event _DIDEXXClientEvents_MessageReceivedEventHandler MessageReceived;
        event _DIDEXXClientEvents_FileReceivedEventHandler FileReceived;
    }

    /// <summary>
    /// One sink per subscription: forwards each event to the delegate it was made for.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class _DIDEXXClientEvents_SinkHelper : _DIDEXXClientEvents {
        public int m_dwCookie;
        public _DIDEXXClientEvents_ErrorOccuredEventHandler m_ErrorOccuredDelegate;
        public _DIDEXXClientEvents_MessageReceivedEventHandler m_MessageReceivedDelegate;
        public _DIDEXXClientEvents_FileReceivedEventHandler m_FileReceivedDelegate;

        internal _DIDEXXClientEvents_SinkHelper() { }

        public void ErrorOccured(short number, string description) {
            m_ErrorOccuredDelegate?.Invoke(number, description);
        }

        public void MessageReceived(string message) {
            m_MessageReceivedDelegate?.Invoke(message);
        }

        public void FileReceived(string filePath) {
            m_FileReceivedDelegate?.Invoke(filePath);
        }
    }

    /// <summary>
    /// An analyser the client reports through GetApplications.
    /// </summary>
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IApplication {
        [DispId(1)] string ID { get; set; }
        [DispId(2)] string Name { get; set; }
        [DispId(3)] string Address { get; set; }
        [DispId(4)] int Version { get; set; }
    }
}
