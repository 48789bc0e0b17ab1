/*
 * Holds static lookup lists for the serial settings pickers, filled once by the static constructor
 * before the type is first used. Ports is a snapshot of SerialPort.GetPortNames taken at that
 * moment, so ports attached later do not appear. StopBits and Flows pair display text with the
 * matching enum value through TextValue.
 */
using System.Collections.Generic;
using System.IO.Ports;
using CalbeTor.Client.App.Components.Shared;

namespace CalbeTor.Client.App.Components.ConnectionWizard
{
	public class ComOptions
	{
		public ComOptions()
		{
		}

		static ComOptions()
		{
			Ports = new List<string>(SerialPort.GetPortNames());
			BaudRates = new List<int> { 300, 600, 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200, 230400, 460800, 921600 };
			StopBits = new List<TextValue<StopBits>>
			{
				new TextValue<StopBits>("1", System.IO.Ports.StopBits.One),
				new TextValue<StopBits>("1,5", System.IO.Ports.StopBits.OnePointFive),
				new TextValue<StopBits>("2",System.IO.Ports.StopBits.Two)
			};
			// Three Handshake values are offered here; RequestToSendXOnXOff is not among them.
			Flows = new List<TextValue<Handshake>>
			{
				new TextValue<Handshake>("None", Handshake.None),
				new TextValue<Handshake>("RTS/CTS", Handshake.RequestToSend),
				new TextValue<Handshake>("XOn/XOff", Handshake.XOnXOff),
			};
			Parities = new List<Parity> { Parity.None, Parity.Even, Parity.Mark, Parity.Odd, Parity.Space };
			DataBits = new List<int> { 5, 6, 7, 8 };
		}

		public static readonly List<string> Ports;
		public static readonly List<int> BaudRates;
		public static readonly List<Parity> Parities;
		public static readonly List<int> DataBits;
		public static readonly List<TextValue<StopBits>> StopBits;
		public static readonly List<TextValue<Handshake>> Flows;
	}
}
