/*
 * Wraps two COM controls as Windows Forms controls by deriving from AxHost. Each forwarding
 * property and method first checks the interface in ocx and then passes the call straight to the
 * COM object. AttachInterfaces fills ocx from GetOcx. Until that has happened, every forwarding
 * member throws InvalidActiveXStateException. For AxLORBEREXClient, CreateSink creates an event
 * multicaster and connects it to the control's _DIDEXXClientEvents connection point. DetachSink
 * later disconnects it, and the internal Raise methods fire the three public events. AxApplication
 * forwards only properties. The small argument classes and delegates carry the event data.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Windows.Forms;
using AxHost = System.Windows.Forms.AxHost;

namespace AxIxviTor
{
	/// <summary>
	/// This class represents an ActiveX control.
	/// </summary>
	[ClsidAttribute("{a4aae259-4094-4bfc-96bb-70d6c90053e5}")]
	[DesignTimeVisible(true)]
	[DefaultEvent("ErrorOccured")]
	public class AxLORBEREXClient : AxHost
	{
		/// <summary>
		/// Stays null until AttachInterfaces casts the result of GetOcx successfully. Because that
		/// cast's failure is swallowed, a wrong interface leaves this null, and every member then
		/// reports InvalidActiveXStateException instead of a NullReferenceException.
		/// </summary>
		private IxviTor._DIDEXXClient ocx = null;
		/// <summary>
		/// Sink object handed to the connection point. It is built with a reference to this
		/// wrapper.
		/// </summary>
		private AxLORBEREXClientEventMulticaster eventMulticaster;
		/// <summary>
		/// Connection handle returned when the sink is attached. DetachSink needs it to break the
		/// link again.
		/// </summary>
		private AxHost.ConnectionPointCookie cookie;

		/// <summary>
		/// The GUID string passed to AxHost must match the ClsidAttribute above, because AxHost
		/// creates the COM object from it.
		/// </summary>
		public AxLORBEREXClient() : base("a4aae259-4094-4bfc-96bb-70d6c90053e5")
		{
			// Routes AxHost's about-box request to AboutBox below, which then forwards to the
			// control.
			SetAboutBoxDelegate(new AboutBoxDelegate(AboutBox));
		}
	
		/// <summary>
		/// Hidden stops the designer from writing this runtime-only value into form code. The
		/// DispId must match the control's dispatch member number.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(3)]
		public virtual string GroupAddress
		{
			get
			{
				// Same guard as in every accessor: the PropertyGet kind tells the exception
				// whether a read or a write was attempted before the control was attached.
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("GroupAddress", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.GroupAddress;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("GroupAddress", AxHost.ActiveXInvokeKind.PropertySet);
				}
				// The value is not checked here, so any range or format rules are enforced by the
				// control itself.
				ocx.GroupAddress = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(4)]
		public virtual int GroupPort
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("GroupPort", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.GroupPort;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("GroupPort", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.GroupPort = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(5)]
		public virtual int ServerPort
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("ServerPort", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.ServerPort;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("ServerPort", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.ServerPort = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(6)]
		public virtual int HailingInterval
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("HailingInterval", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.HailingInterval;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("HailingInterval", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.HailingInterval = value;
			}
		}

		/// <summary>
		/// Forwarded as is, with no link made here to the Start and Stop methods below.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(7)]
		public virtual bool Started
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Started", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Started;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Started", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Started = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(8)]
		public virtual bool Hailing
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Hailing", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Hailing;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Hailing", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Hailing = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(13)]
		public virtual bool UsingHailingServer
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("UsingHailingServer", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.UsingHailingServer;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("UsingHailingServer", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.UsingHailingServer = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(15)]
		public virtual int AckTimeout
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("AckTimeout", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.AckTimeout;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("AckTimeout", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.AckTimeout = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(16)]
		public virtual int HealthCheckInterval
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("HealthCheckInterval", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.HealthCheckInterval;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("HealthCheckInterval", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.HealthCheckInterval = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(17)]
		public virtual int VendorId
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("VendorId", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.VendorId;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("VendorId", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.VendorId = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(18)]
		public virtual int FilePort
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("FilePort", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.FilePort;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("FilePort", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.FilePort = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(19)]
		public virtual string FileDirectory
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("FileDirectory", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.FileDirectory;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("FileDirectory", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.FileDirectory = value;
			}
		}

		public event _DIDEXXClientEvents_ErrorOccuredEventHandler ErrorOccured;

		public event _DIDEXXClientEvents_MessageReceivedEventHandler MessageReceived;

		public event _DIDEXXClientEvents_FileReceivedEventHandler FileReceived;

		/// <summary>
		/// The about-box delegate registered in the constructor ends here. It forwards only after
		/// the same null check, so it cannot run before attachment.
		/// </summary>
		public virtual void AboutBox()
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("AboutBox", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			ocx.AboutBox();
		}

		/// <summary>
		/// Returns the control's short result unchanged. This wrapper does not interpret the status
		/// code.
		/// </summary>
		public virtual short Start(string clientId, string connectionName)
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("Start", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.Start(clientId, connectionName);
		}

		/// <summary>
		/// Text comes straight from the control. Nothing here stores or clears it.
		/// </summary>
		public virtual string GetLastErrorMessage()
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("GetLastErrorMessage", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.GetLastErrorMessage();
		}

		public virtual string Register()
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("Register", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.Register();
		}

		public virtual short Unregister(string clientId)
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("Unregister", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.Unregister(clientId);
		}

		public virtual short SendData(string xml)
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("SendData", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.SendData(xml);
		}

		/// <summary>
		/// The COM value is returned typed as object, so callers must cast it to whatever the
		/// control actually supplies.
		/// </summary>
		public virtual object GetApplications()
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("GetApplications", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.GetApplications();
		}

		public virtual short Stop()
		{
			if (ocx == null)
			{
				throw new AxHost.InvalidActiveXStateException("Stop", AxHost.ActiveXInvokeKind.MethodInvoke);
			}
			return this.ocx.Stop();
		}

		/// <summary>
		/// The multicaster must exist before the cookie, because the cookie connects that object to
		/// ocx for the _DIDEXXClientEvents interface. If either step throws, the exception is
		/// dropped, no connection is made and the three events are simply never raised.
		/// </summary>
		protected override void CreateSink()
		{
			try 
			{
				eventMulticaster = new AxLORBEREXClientEventMulticaster(this);
				cookie = new AxHost.ConnectionPointCookie(ocx, eventMulticaster, typeof(IxviTor._DIDEXXClientEvents));
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// If CreateSink failed, cookie is still null here. The resulting exception is caught too,
		/// so detaching never throws.
		/// </summary>
		protected override void DetachSink()
		{
			try 
			{
				cookie.Disconnect();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// GetOcx yields the underlying COM object and the cast selects the _DIDEXXClient
		/// interface. When the cast fails, ocx keeps its previous value.
		/// </summary>
		protected override void AttachInterfaces()
		{
			try 
			{
				this.ocx = (IxviTor._DIDEXXClient)GetOcx();
			}
			catch(Exception)
			{
			}
		}

		/// <summary>
		/// The null check skips the call when nobody has subscribed. The sender argument is passed
		/// through as given rather than replaced with this wrapper.
		/// </summary>
		internal void RaiseOnErrorOccured(object sender, _DIDEXXClientEvents_ErrorOccuredEvent e)
		{
			if (ErrorOccured != null)
			{
				ErrorOccured(sender, e);
			}
		}

		/// <summary>
		/// Same pattern as RaiseOnErrorOccured, but for incoming messages.
		/// </summary>
		internal void RaiseOnMessageReceived(object sender, _DIDEXXClientEvents_MessageReceivedEvent e)
		{
			if (MessageReceived != null)
			{
				MessageReceived(sender, e);
			}
		}

		/// <summary>
		/// Same pattern again. The argument carries the path supplied with the file event.
		/// </summary>
		internal void RaiseOnFileReceived(object sender, _DIDEXXClientEvents_FileReceivedEvent e)
		{
			if (FileReceived != null)
			{
				FileReceived(sender, e);
			}
		}
	}

	/// <summary>
	/// Plain data holder with public fields, not derived from EventArgs. Handlers read number and
	/// description directly.
	/// </summary>
	public class _DIDEXXClientEvents_ErrorOccuredEvent 
	{
		public short number;
		public string description;

		/// <summary>
		/// Copies both values as received. For example, a code of 5 and text "x" arrive as number 5
		/// and description "x".
		/// </summary>
		public _DIDEXXClientEvents_ErrorOccuredEvent(short number, string description)
		{
			this.number = number;
			this.description = description;
		}
	}

	/// <summary>
	/// Carries only the path of a received file. The constructor copies it without checking for
	/// null or existence.
	/// </summary>
	public class _DIDEXXClientEvents_FileReceivedEvent 
	{
		public string filePath;

		public _DIDEXXClientEvents_FileReceivedEvent(string filePath)
		{
			this.filePath = filePath;
		}
	}

	/// <summary>
	/// Wraps a second ActiveX class. Unlike AxLORBEREXClient it has no events and no sink, so only
	/// properties are forwarded.
	/// </summary>
	[ClsidAttribute("{01e3de7e-5e1a-4a5f-b8e7-59e69975cf50}")]
	[DesignTimeVisible(true)]
	public class AxApplication : AxHost
	{
		/// <summary>
		/// Null until this class's own AttachInterfaces succeeds. There is no sink here, so the
		/// guard only protects property access.
		/// </summary>
		private IxviTor.IApplication ocx = null;

		/// <summary>
		/// Uses the second CLSID, which must match the ClsidAttribute on this class.
		/// </summary>
		public AxApplication() : base("01e3de7e-5e1a-4a5f-b8e7-59e69975cf50")
		{
		}

		/// <summary>
		/// DispId 1 and 2 are written in hex but are ordinary dispatch numbers, continuing with 3
		/// and 4 below.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(0x1)]
		public virtual string ID
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("ID", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.ID;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("ID", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.ID = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(0x2)]
		public virtual string CtlName
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("CtlName", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Name;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("CtlName", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Name = value;
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(3)]
		public virtual string Address
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Address", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Address;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Address", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Address = value;
			}
		}

		/// <summary>
		/// An int on both sides, passed through without conversion.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden), DispId(4)]
		public virtual int Version
		{
			get
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Version", AxHost.ActiveXInvokeKind.PropertyGet);
				}
				return ocx.Version;
			}
			set
			{
				if (ocx == null)
				{
					throw new AxHost.InvalidActiveXStateException("Version", AxHost.ActiveXInvokeKind.PropertySet);
				}
				ocx.Version = value;
			}
		}
		/// <summary>
		/// Same attach pattern as the client wrapper, but casts to IApplication. A failed cast is
		/// swallowed, and the properties then throw InvalidActiveXStateException.
		/// </summary>
		protected override void AttachInterfaces()
		{
			try 
			{
				this.ocx = (IxviTor.IApplication)GetOcx();
			}
			catch(Exception)
			{
			}
		}
	}
	/// <summary>
	/// Represents the method that will handle the ErrorOccured event of IxviTor.
	/// </summary>
	public delegate void _DIDEXXClientEvents_ErrorOccuredEventHandler(object sender, _DIDEXXClientEvents_ErrorOccuredEvent e);

	/// <summary>
	/// Represents the method that will handle the FileReceived event of IxviTor.
	/// </summary>
	public delegate void _DIDEXXClientEvents_FileReceivedEventHandler(object sender, _DIDEXXClientEvents_FileReceivedEvent e);

	/// <summary>
	/// Represents the method that will handle the MessageReceived event of IxviTor.
	/// </summary>
	public delegate void _DIDEXXClientEvents_MessageReceivedEventHandler(object sender, _DIDEXXClientEvents_MessageReceivedEvent e);
}
