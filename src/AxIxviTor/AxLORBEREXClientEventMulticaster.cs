/*
 * Implements the _DIDEXXClientEvents callback interface and forwards each callback to the
 * AxLORBEREXClient given to the constructor. Each callback packs its arguments into an event
 * object and calls the matching Raise method on that parent.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Windows.Forms;
using AxHost = System.Windows.Forms.AxHost;
using Microsoft.Win32;

namespace AxIxviTor
{
	/// <summary>
	/// Carries the text of one MessageReceived callback; the public field is set only by the
	/// constructor.
	/// </summary>
	public class _DIDEXXClientEvents_MessageReceivedEvent
	{
		public string message;

		public _DIDEXXClientEvents_MessageReceivedEvent(string message)
		{
			this.message = message;
		}

	}
	

}
namespace AxIxviTor
{
	
	[ClassInterface(ClassInterfaceType.None)]
	public class AxLORBEREXClientEventMulticaster : IxviTor._DIDEXXClientEvents
	{
	
		private AxLORBEREXClient parent;
		
		public AxLORBEREXClientEventMulticaster(AxLORBEREXClient parent)
		{
			this.parent = parent;
		}
		
		public virtual void ErrorOccured(short number, string description)
		{
			_DIDEXXClientEvents_ErrorOccuredEvent e = new _DIDEXXClientEvents_ErrorOccuredEvent(number, description);
			// The parent is passed as sender, so handlers see the control rather than this
			// forwarding object.
			parent.RaiseOnErrorOccured(parent, e);
		}
		
		public virtual void MessageReceived(string message)
		{
			_DIDEXXClientEvents_MessageReceivedEvent e = new _DIDEXXClientEvents_MessageReceivedEvent(message);
			parent.RaiseOnMessageReceived(parent, e);
		}
		
		public virtual void FileReceived(string filePath)
		{
			_DIDEXXClientEvents_FileReceivedEvent e = new _DIDEXXClientEvents_FileReceivedEvent(filePath);
			parent.RaiseOnFileReceived(parent, e);
		}
		
	}
	
}
